// Stand-in for Unity's engine: Application, Screen, Time, Debug and the attributes the game uses.
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform { LinuxPlayer }

    public static class Application
    {
        /// <summary>Set by the player (its --data option or TORRETOR_DATA); a folder under the home directory by default.</summary>
        public static string persistentDataPath { get; internal set; } = DefaultDataPath();
        /// <summary>
        /// A fixed "1.0" here, where Unity gives the version set in the project's player settings.
        /// </summary>
        public static string version => "1.0";
        public static string unityVersion => "stand-in";
        /// <summary>
        /// Always LinuxPlayer here, whatever the machine; Unity reports the platform actually
        /// running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        /// <summary>There is no browser here: the address goes to the log.</summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        public static string DefaultDataPath()
        {
            string fromSetting = Environment.GetEnvironmentVariable("TORRETOR_DATA");
            if (!string.IsNullOrWhiteSpace(fromSetting)) return Path.GetFullPath(fromSetting);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".torretor");
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 unless Engine.Boot is given other sizes; Unity reports the real
        /// window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;

        internal static void Advance(float step) { deltaTime = step; time += step; }
        internal static void Reset() { time = 0f; deltaTime = 0f; }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);

        static void Write(string level, object message)
        {
            string line = level + message;
            lock (Engine.Log) Engine.Log.Add(line);
            Console.Error.WriteLine(line);
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) => this.loadType = loadType;
    }

    /// <summary>AddComponent adds the named component too when the object lacks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }
}
