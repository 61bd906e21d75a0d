// Stand-in for Unity's Debug (UnityEngine): each message is one "[log] ..." line on the console.
using System;

namespace UnityEngine
{
    public static partial class Debug
    {
        // Console.Out is read at each call, so a caller can redirect it.
        public static void Log(object message) => Console.Out.WriteLine("[log] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[log] " + message);
        public static void LogError(object message) => Console.Out.WriteLine("[log] " + message);
    }
}
