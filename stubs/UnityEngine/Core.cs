// Stand-in for Unity's core types (Time, Debug, Application, SystemInfo, Screen, vectors,
// Matrix4x4, TextAsset and the inspector attributes): plain values, printing to the console.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            // Writes to standard output, where Unity sends the message to its Console window and
            // log.
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Application
    {
        /// <summary>
        /// All three paths sit under the system temp folder here, where Unity picks them for each
        /// platform.
        /// </summary>
        private static readonly string root = Path.Combine(Path.GetTempPath(), "UnityStandIn");

        public static string streamingAssetsPath => Path.Combine(root, "StreamingAssets");
        public static string persistentDataPath => Path.Combine(root, "PersistentData");
        public static string temporaryCachePath => Path.Combine(root, "TemporaryCache");
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This machine's processor name, or its architecture where the name cannot be read.
        /// </summary>
        public static string processorType =>
            (File.Exists("/proc/cpuinfo")
                ? File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("model name"))
                    .Select(l => l.Split(':')[1].Trim()).FirstOrDefault()
                : null) ?? RuntimeInformation.ProcessArchitecture.ToString();
    }

    public static class Screen
    {
        /// <summary>
        /// These can be set here and start at 1920 by 1080, where Unity's are read-only and give
        /// the current window or screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public override string ToString()
        {
            return $"({x:0.###}, {y:0.###}, {z:0.###}, {w:0.###})";
        }
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// Only one of Unity's sixteen element fields.
        /// </summary>
        public float m30;

        public static Matrix4x4 zero => new Matrix4x4();
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class InspectorNameAttribute : Attribute
    {
        public InspectorNameAttribute(string displayName)
        {
        }
    }
}
