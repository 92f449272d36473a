// Stand-in for the Unity engine's Debug, Application and Time: not Unity, just what this project's code calls.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Application
    {
        // The folder that holds the program and the Resources/ copied beside it.
        public static string dataPath = AppContext.BaseDirectory.TrimEnd('/', '\\');
    }

    public static class Time
    {
        // The last frame's seconds, set by the loop that stands in for Unity's.
        public static float deltaTime;
    }
}
