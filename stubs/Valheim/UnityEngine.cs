// Stand-in for the Unity engine (UnityEngine.dll): only what WeldaVex calls, plain. Nothing is rendered or
// played: GUI.Label writes to a list that stands for the screen, sounds are printed, the host sets the clock.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // every live Object, for Resources.FindObjectsOfTypeAll
        internal static readonly List<Object> s_live = new List<Object>();

        public Object() { s_live.Add(this); }

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => o != null && s_live.Contains(o);

        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Removal is immediate, so the bool check turns false at once; Unity defers Destroy to the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            s_live.Remove(o);
            if (o is GameObject go)
                foreach (var c in go.m_components) s_live.Remove(c);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Object.s_live)
                if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Awake runs at once as in Unity, but OnEnable and Start are never called here.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            m_components.Add(c);
            Call(c, "Awake");
            return c;
        }

        // Unity calls Update, FixedUpdate and OnGUI on each component of a live object, private ones too.
        public void SendMessage(string method)
        {
            if (!this) return;
            foreach (var c in m_components.ToArray()) Call(c, method);
        }

        /// <summary>
        /// A method that no type in the chain declares is skipped in silence, where Unity's
        /// SendMessage by default logs an error for a message with no receiver.
        /// </summary>
        private static void Call(Component c, string method)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(c, null); }
                    catch (TargetInvocationException e) { throw e.InnerException; }
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion { }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    // The host advances the clock.
    public static class Time
    {
        /// <summary>
        /// In Unity time and deltaTime are read-only and advance by themselves each frame; here
        /// they change only when set.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Random
    {
        private static readonly System.Random s_rng = new System.Random();
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color x, Color y, float t) =>
            new Color(Mathf.Lerp(x.r, y.r, t), Mathf.Lerp(x.g, y.g, t), Mathf.Lerp(x.b, y.b, t), Mathf.Lerp(x.a, y.a, t));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { UpperCenter, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill }
    public enum TextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; font = other.font;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        // what a frame's labels would show, in order; the host reads and clears it
        public static readonly List<string> s_screen = new List<string>();

        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect r, string text, GUIStyle style) => s_screen.Add(text);

        public static List<string> TakeScreen()
        {
            var shown = new List<string>(s_screen);
            s_screen.Clear();
            return shown;
        }
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alphaBlend, float aspect, Color c, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect texCoords) { }
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        /// <summary>
        /// Pixels set here are dropped and Apply does nothing, unlike Unity, which keeps and
        /// uploads them.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public class Font : Object { }
    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float spatialBlend, volume = 1f, pitch = 1f;
        public bool loop;
        public AudioClip clip;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop, even for a clip that would have ended; Unity clears it
        /// when a non-looping clip finishes.
        /// </summary>
        public void Play() { isPlaying = true; Console.WriteLine("sound: " + clip.name); }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float volumeScale) => Console.WriteLine("sound: " + c.name);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size; Unity reports the real window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
