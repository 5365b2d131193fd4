// Stand-in for the Unity engine: only the members the plug-in and its host call. No engine runs:
// game objects sit in a list, Frame.Step runs Update then OnGUI (as a Repaint) of live, enabled
// behaviours, and GUI records each square it is asked to draw instead of drawing it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public static implicit operator bool(Object? o) => (object?)o != null && !o._destroyed;

        /// <summary>
        /// Destruction happens at once, with OnDestroy called at once too. Unity delays destroying
        /// an object until after the current Update loop, so there it still tests true for the rest
        /// of that frame.
        /// </summary>
        public static void Destroy(Object? o)
        {
            if (!o) return;
            o!._destroyed = true;
            if (o is GameObject go) { GameObject.Live.Remove(go); foreach (var c in go.Components.ToArray()) Destroy(c); }
            else if (o is Component c) c.gameObject.Components.Remove(c);
            o.Call("OnDestroy");
        }

        /// <summary>A copy of a component that has no game object yet (a prefab), woken at position.</summary>
        public static T Instantiate<T>(T original, Vector3 position) where T : Component
        {
            // The copy is shallow (MemberwiseClone), so its reference fields stay shared with the
            // original. It is also the only component on a new game object, whereas Unity's
            // Instantiate clones the original's whole game object.
            var go = new GameObject();
            go.transform.position = position;
            return (T)go.Attach((Component)original.MemberwiseClone());
        }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform { public Vector3 position; }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        public Transform transform { get; } = new();
        public GameObject() { Live.Add(this); }
        public T AddComponent<T>() where T : Component => (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            component.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }

    public static class Frame
    {
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.time += deltaTime;
            Each("Update");
            // OnGUI runs once a step, and only with a Repaint event. Unity calls OnGUI several
            // times a frame, with a Layout event before the Repaint among others.
            Event.current = new Event { type = EventType.Repaint };
            Each("OnGUI");
        }

        private static void Each(string method)
        {
            foreach (var go in GameObject.Live.ToArray())
                foreach (var c in go.Components.ToArray())
                    if (c && c is Behaviour { enabled: true }) c.Call(method);
        }
    }

    public static class Time { public static float time; public static int frameCount; }
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Null; }
    public static class Screen { public static int height = 1080; }
    public static class GUILayout { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object? o) => o is Rect r && Equals(r);
        public override int GetHashCode() => (x, y, width, height).GetHashCode();
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F2}, {1:F2}, {2:F2}, {3:F2})", r, g, b, a);
    }

    public static class ColorUtility
    {
        /// <summary>Reads #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default;
            // Only #RRGGBB and #RRGGBBAA parse here. Unity's TryParseHtmlString also accepts #RGB,
            // #RGBA and colour names such as "red".
            if (text == null || !text.StartsWith("#") || (text.Length != 7 && text.Length != 9) ||
                !uint.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (text.Length == 7) v = v << 8 | 0xFF;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public enum EventType { Layout, Repaint }
    public class Event { public static Event current = new(); public EventType type; }

    public class Texture : Object { }
    public class Texture2D : Texture { public static Texture2D whiteTexture { get; } = new(); }

    public static class GUI
    {
        public static Color color = Color.white;
        /// <summary>Every square drawn since the host last cleared it, in screen pixels.</summary>
        public static readonly List<(Rect rect, Color color)> Drawn = new();
        private static readonly Stack<Rect> Groups = new();
        public static void BeginGroup(Rect position)
        {
            var outer = Groups.Count == 0 ? default : Groups.Peek();
            Groups.Push(new Rect(outer.x + position.x, outer.y + position.y, position.width, position.height));
        }
        public static void EndGroup() => Groups.Pop();
        public static void DrawTexture(Rect position, Texture image)
        {
            var group = Groups.Count == 0 ? default : Groups.Peek();
            Drawn.Add((new Rect(group.x + position.x, group.y + position.y, position.width, position.height), color));
        }
    }

    /// <summary>A screen rectangle with its origin at the bottom left, as Unity's world corners of a canvas are.</summary>
    public class RectTransform
    {
        public Rect screenRect;
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = screenRect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0); corners[1] = new Vector3(r.xMin, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0); corners[3] = new Vector3(r.xMax, r.yMin, 0);
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage { public Rect uvRect = new(0, 0, 1, 1); public RectTransform rectTransform { get; } = new(); }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
