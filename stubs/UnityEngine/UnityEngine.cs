// A stand-in for the Unity engine (a host program that is not rebuilt here), with only the members
// that Galdevio and its example call. It plays an Android player: native libraries are ELF .so files.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only seven platforms exist in this stub, numbered 0 to 6 in the order written, while Unity's
    /// enum has many more members whose values are not consecutive.
    /// </summary>
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogWarningFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    /// <summary>
    /// Unlike Unity, where Application.platform is read-only and reports the running player, this
    /// stub lets callers set it.
    /// </summary>
    public static class Application
    {
        /// <summary>Android by default; a test may choose another platform.</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;

        public static string persistentDataPath =>
            Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "unity3d", AppDomain.CurrentDomain.FriendlyName)).FullName;
    }

    public class Object
    {
        public string name { get; set; }
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; set; }
    }

    /// <summary>Reads the files under the Resources folder in the program's base directory.</summary>
    public static class Resources
    {
        static readonly string Root = Path.Combine(AppContext.BaseDirectory, "Resources");

        static TextAsset Asset(string file) =>
            new TextAsset { name = Path.GetFileNameWithoutExtension(file), bytes = File.ReadAllBytes(file) };

        /// <summary>
        /// Unity loads assets that are packed into the build, but this stub reads the file from
        /// disk on every call. If several files share the name with different extensions, whichever
        /// one Directory.GetFiles lists first is used.
        /// </summary>
        public static Object Load(string path)
        {
            var folder = Path.GetDirectoryName(Path.Combine(Root, path));
            if (!Directory.Exists(folder))
                return null;
            var file = Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault();
            return file == null ? null : Asset(file);
        }

        public static Object[] LoadAll(string path)
        {
            var folder = Path.Combine(Root, path);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Asset).ToArray() : new Object[0];
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
    }

    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }

    /// <summary>
    /// Exactly 16 floats, column by column (m00, m10, m20, m30, m01, …), so that float i of native
    /// memory is this[i]. mRC is row R, column C.
    /// </summary>
    public unsafe struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        /// <summary>
        /// Unity's indexer can also set elements, but this stub only reads them.
        /// </summary>
        public float this[int index]
        {
            get
            {
                if ((uint)index >= 16)
                    throw new IndexOutOfRangeException();
                fixed (float* m = &m00)
                    return m[index];
            }
        }

        public Matrix4x4 transpose
        {
            get
            {
                var t = new Matrix4x4();
                float* m = &t.m00;
                for (int i = 0; i < 16; i++)
                    m[i] = this[i / 4 + i % 4 * 4];
                return t;
            }
        }

        /// <summary>The unit quaternion of the upper-left 3x3.</summary>
        public Quaternion rotation
        {
            get
            {
                float trace = m00 + m11 + m22;
                if (trace > 0)
                {
                    float s = (float)Math.Sqrt(trace + 1) * 2;
                    return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4);
                }
                else if (m00 > m11 && m00 > m22)
                {
                    float s = (float)Math.Sqrt(1 + m00 - m11 - m22) * 2;
                    return new Quaternion(s / 4, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
                }
                else if (m11 > m22)
                {
                    float s = (float)Math.Sqrt(1 + m11 - m00 - m22) * 2;
                    return new Quaternion((m01 + m10) / s, s / 4, (m12 + m21) / s, (m02 - m20) / s);
                }
                else
                {
                    float s = (float)Math.Sqrt(1 + m22 - m00 - m11) * 2;
                    return new Quaternion((m02 + m20) / s, (m12 + m21) / s, s / 4, (m10 - m01) / s);
                }
            }
        }
    }
}
