// Stand-in for Unity's engine assemblies (UnityEngine, UnityEngine.SceneManagement): the few
// types that the mod uses. There is no screen, so drawing prints what is drawn.
using System;
using System.IO;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Prints w and h unrounded; Unity's Rect prints width and height to two decimals.
        /// </summary>
        public override string ToString() => $"(x:{x}, y:{y}, w:{width}, h:{height})";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class Texture
    {
        public string name;
    }

    public class Texture2D : Texture
    {
        public Texture2D(string name)
        {
            this.name = name;
        }
    }

    public static class GUI
    {
        public static void DrawTexture(Rect position, Texture2D image)
        {
            Console.WriteLine($"  Texture {image?.name} {position}");
        }
    }

    public static class GUIUtility
    {
        private static string _copyBuffer = "";

        public static string systemCopyBuffer
        {
            get => _copyBuffer;
            set
            {
                // Stores and prints the text; Unity's uses the system clipboard.
                _copyBuffer = value;
                Console.WriteLine($"  Copied to clipboard: {value}");
            }
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier =>
            File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
