// Stand-in for the game's engine: only the members the mods call, so that they build and run here.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>The game's data folder, with '/' separators; the game's part sets it here.</summary>
        public static string dataPath { get; set; } = "";

        public static event Action quitting;

        public static void Quit() => quitting?.Invoke();
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>A float from 0 to 1, both included.</summary>
        public static float value => (float)Source.NextDouble();

        /// <summary>An int from min to max, max excluded.</summary>
        public static int Range(int min, int max) => Source.Next(min, max);
    }
}
