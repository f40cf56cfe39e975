// Stand-in for UnityEngine.AI: the whole plane y = 0 is walkable; an agent walks straight to its destination at its speed; not the real library.
using System;
using System.Linq;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float d = Math.Abs(sourcePosition.y);
            if (d > maxDistance || (areaMask & 1) == 0) { hit = new NavMeshHit { position = Vector3.one * float.PositiveInfinity }; return false; }
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 m_destination;
        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public float height { get; set; } = 2f;
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => isActiveAndEnabled && Math.Abs(transform.position.y) <= height;

        static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            m_destination = new Vector3(target.x, 0f, target.z);
            hasPath = true;
            return true;
        }
        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition) { transform.position = new Vector3(newPosition.x, 0f, newPosition.z); ResetPath(); return true; }

        internal static void StepAll()
        {
            foreach (var a in Object.Alive<NavMeshAgent>().ToArray()) if (a.isOnNavMesh) a.Step();
        }

        void Step()
        {
            if (!hasPath || isStopped) { velocity = Vector3.zero; return; }
            var pos = transform.position;
            var to = Flat(m_destination - pos);
            float left = to.magnitude - stoppingDistance, step = speed * Time.deltaTime;
            if (left <= 1e-4f) { hasPath = false; velocity = Vector3.zero; return; }
            var dir = to / to.magnitude;
            float move = Math.Min(step, left);
            // Velocity jumps straight to the speed needed and the facing snaps to the new
            // direction, while a Unity agent speeds up and slows down by its acceleration and
            // turns at its angular speed.
            velocity = dir * (move / Time.deltaTime);
            transform.position = new Vector3(pos.x, 0f, pos.z) + dir * move;
            transform.rotation = Quaternion.LookRotation(dir);
            if (move >= left) { hasPath = false; velocity = Vector3.zero; }
        }
    }
}
