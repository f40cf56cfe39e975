// Stand-in for UnityEngine: coroutines and yield instructions, stepped once a frame by Engine; not the real library.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> running = new();
        internal MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        object wait;
        double until;
        int frame = -1;
        internal bool done;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            running.Add(c);
            c.Step();
            return c;
        }

        internal void Stop() { done = true; running.Remove(this); }
        internal static void StopWhere(Predicate<Coroutine> match) { foreach (var c in running.FindAll(match)) c.Stop(); }

        internal static void StepAll()
        {
            foreach (var c in running.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.m_go.activeInHierarchy) { c.Stop(); continue; }
                if (c.frame < Time.frameCount && c.Ready()) c.Step();
            }
        }

        /// <summary>
        /// Ready decides when StepAll resumes the coroutine. A WaitForSeconds waits until scaled
        /// Time.timeD reaches its end time, and a yielded Coroutine waits until that coroutine is
        /// done. Any other object, null included, resumes on the first StepAll of a later frame.
        /// Unity instead holds a WaitForEndOfFrame, WaitForFixedUpdate or AsyncOperation until that
        /// object's own event.
        /// </summary>
        bool Ready() => wait switch
        {
            null => true,
            WaitForSeconds _ => Time.timeD >= until - 1e-6,
            Coroutine co => co.done,
            _ => true,
        };

        void Step()
        {
            frame = Time.frameCount;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator nested) { stack.Push(nested); continue; }
                wait = cur;
                if (cur is WaitForSeconds w) until = Time.timeD + w.m_Seconds;
                if (cur is Coroutine co && co.done) continue;
                return;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.unscaledD + waitTime;
                bool wait = Time.unscaledD < until - 1e-6;
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() => until = -1;
    }



}
