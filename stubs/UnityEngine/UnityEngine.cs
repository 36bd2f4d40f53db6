// Stand-in for the game: the plain part of UnityEngine that the mod calls. There is no renderer;
// drawing calls record what they would show in GUI.drawn, so a caller can read the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        /// <summary>
        /// Exact comparison; Unity's operator counts two vectors as equal when their difference is
        /// very small.
        /// </summary>
        public static bool operator ==(Vector2 lhs, Vector2 rhs) => lhs.x == rhs.x && lhs.y == rhs.y;
        public static bool operator !=(Vector2 lhs, Vector2 rhs) => !(lhs == rhs);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set { x = value.x - width / 2f; y = value.y - height / 2f; }
        }
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        /// <summary>
        /// Plain invariant numbers with no labels; Unity prints labels and fixed decimals, as in
        /// (x:0.00, y:0.00, width:1.00, height:1.00), and the drawn records that callers parse
        /// carry this shorter form.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", x, y, width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f);
        public static Color gray => grey;
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        /// <summary>
        /// Trims to at most three decimals, so 0.5 shows as 0.5; Unity always prints three.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.###}, {1:0.###}, {2:0.###}, {3:0.###})", r, g, b, a);
    }

    public struct Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>
        /// An empty array throws here, where Unity returns 0.
        /// </summary>
        public static float Max(params float[] values) { float m = values[0]; foreach (float v in values) m = Math.Max(m, v); return m; }
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
    }

    /// <summary>Key/value preferences kept in a text file (one "key\ttype\tvalue" line each); Save writes it.</summary>
    public sealed class PlayerPrefs
    {
        /// <summary>
        /// Unity keeps preferences in a platform store (the registry on Windows) and also writes
        /// them on quit; here nothing reaches the file until Save is called.
        /// </summary>
        public static string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PlayerPrefs.txt");
        private static Dictionary<string, object> values;
        private static string loadedPath;

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values != null && loadedPath == path) return values;
                values = new Dictionary<string, object>();
                loadedPath = path;
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] p = line.Split('\t');
                        if (p.Length != 3) continue;
                        values[p[0]] = p[1] == "f" ? float.Parse(p[2], CultureInfo.InvariantCulture) : p[1] == "i" ? (object)int.Parse(p[2]) : p[2];
                    }
                return values;
            }
        }

        public static void SetFloat(string key, float value) { Values[key] = value; }
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void SetString(string key, string value) { Values[key] = value; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { Values.Remove(key); }

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in Values)
            {
                string type = kv.Value is float ? "f" : kv.Value is int ? "i" : "s";
                lines.Add(kv.Key + "\t" + type + "\t" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }

    public sealed class Texture2D
    {
        public int width;
        public int height;
        public string name;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture = new Texture2D(4, 4) { name = "whiteTexture" };
    }

    public class GUI
    {
        /// <summary>What the drawing calls would have shown, in call order; the caller clears it.</summary>
        public static readonly List<string> drawn = new List<string>();
        public static Color color { get; set; } = Color.white;
        private static float rotation;

        public static void Record(string what, Rect rect)
        {
            drawn.Add(what + " " + rect + (rotation != 0f ? " rot " + rotation.ToString(CultureInfo.InvariantCulture) : "") + " " + color);
        }

        public static void DrawTexture(Rect position, Texture2D image) { DrawTexture(position, image, ScaleMode.StretchToFill); }
        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode) { DrawTexture(position, image, scaleMode, true); }
        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode, bool alphaBlend) { Record("Texture " + image?.name, position); }

        internal static void RotateBy(float angle) { rotation += angle; if (Math.Abs(rotation % 360f) < 0.0001f) rotation = 0f; }
    }

    public class GUIUtility
    {
        /// <summary>
        /// The pivot is ignored and only the angle is summed for the drawn record; Unity rotates
        /// GUI.matrix around the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { GUI.RotateBy(angle); }
    }

    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }

    public sealed class Event
    {
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
        public int button;
        public int clickCount;
        public KeyCode keyCode;
        public char character;
        public Vector2 mousePosition;
        public Vector2 delta;
        public void Use() { type = EventType.Used; }
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Used }

    /// <summary>Raw input for this frame; the host sets it and clears the per-frame presses after each frame.</summary>
    public class Input
    {
        public static Vector3 mousePosition;
        public static readonly HashSet<int> buttonsDown = new HashSet<int>();
        public static readonly HashSet<int> buttonsUp = new HashSet<int>();
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetMouseButtonUp(int button) => buttonsUp.Contains(button);
        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static void EndFrame() { buttonsDown.Clear(); buttonsUp.Clear(); keysDown.Clear(); }
    }

    public enum KeyCode { None, Escape, Return }

    public sealed class Screen
    {
        /// <summary>
        /// Fixed size; Unity reports the real screen.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public class Time
    {
        /// <summary>
        /// Fixed step; Unity measures each frame, and time here moves only when the host sets it.
        /// </summary>
        public static float deltaTime = 1f / 60f;
        public static float time;
    }
}
