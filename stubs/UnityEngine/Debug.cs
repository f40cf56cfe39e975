// Stand-in for UnityEngine: Debug (the log goes to standard output), Time (advanced only by Engine.Frame) and Application; not the real library.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static void Write(string type, object message) => Console.WriteLine(type + (message?.ToString() ?? "Null"));
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogException(Exception exception) => Write("[Exception] ", exception);
    }

    public static class Time
    {
        internal const float FrameDelta = 1f / 30f;
        internal static double timeD, unscaledD;
        public static float timeScale { get; set; } = 1f;
        public static float time => (float)timeD;
        public static float deltaTime => FrameDelta * timeScale;
        public static float unscaledDeltaTime => FrameDelta;
        internal static int frameCount;
        internal static void Advance() { frameCount++; timeD += deltaTime; unscaledD += FrameDelta; }
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, whereas Unity reports true only when the player was started in
        /// batch mode.
        /// </summary>
        public static bool isBatchMode => true;
    }
}
