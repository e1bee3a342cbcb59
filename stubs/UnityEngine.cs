/*
 * Stand-in for the Unity engine core: objects, game objects and components, transforms and UI rectangles,
 * the math types, time, cursor, textures, sprites and particle colours, and the frame loop that the example
 * and the tests drive (StandIn.Engine.Frame). Nothing is rendered; UI rectangles only keep their layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new();
        private bool destroyed;

        public Object() : this(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public string name { get; set; } = "";
        public int GetInstanceID() => (int)Pointer;

        private static bool Alive(Object value) => value is not null && !value.destroyed;
        public static implicit operator bool(Object value) => Alive(value);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction happens at once here, including children and components, whereas Unity
        /// delays the actual destruction of an object until after the current Update loop.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!Alive(value)) return;
            value.destroyed = true;
            Live.Remove(value);
            if (value is GameObject gameObject)
            {
                var transform = gameObject.transform;
                foreach (var child in transform.Children.ToList()) Destroy(child.gameObject);
                transform.SetParent(null);
                foreach (var component in gameObject.Components.ToList()) Destroy(component);
            }
            else if (value is Component component && component is not Transform) component.gameObject.Components.Remove(component);
        }

        /// <summary>
        /// Empty in this stub; Unity keeps the target alive across scene loads, and no scenes exist
        /// here.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Live components of active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the object's behaviours,
        /// which this stub never does.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T GetComponent<T>() where T : Il2CppObjectBase => Components.OfType<T>().FirstOrDefault();

        /// <summary>A RectTransform replaces the plain Transform, as in the engine.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            // Unity calls Awake (and OnEnable) on a newly added behaviour; this stub only
            // constructs it and calls no messages.
            var component = typeof(T).GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance<T>()
                : (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            var added = component as Component;
            added.gameObject = this;
            if (added is Transform transform && Components.Count > 0)
            {
                var old = this.transform;
                transform.position = old.position;
                transform.SetParent(old.parent);
                foreach (var child in old.Children.ToList()) child.SetParent(transform);
                old.SetParent(null);
                Components[0] = transform;
                Live.Remove(old);
            }
            else Components.Add(added);
            return component;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Il2CppObjectBase => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        /// <summary>
        /// Stored as given and never combined with the parent's, unlike Unity, where position is
        /// the world position derived from the hierarchy.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = new(1, 1, 1);
        public Quaternion localRotation { get; set; }

        /// <summary>
        /// worldPositionStays is ignored here; Unity adjusts local position, rotation and scale so
        /// the world placement stays the same when it is true.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            parent?.Children.Remove(this);
            parent = value;
            value?.Children.Add(this);
        }

        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public Transform Find(string name) => Children.FirstOrDefault(c => c.gameObject.name == name);
        public void SetAsFirstSibling()
        {
            // Throws when the transform has no parent, unlike Unity, which reorders among the root
            // objects.
            parent.Children.Remove(this);
            parent.Children.Insert(0, this);
        }

        public void SetAsLastSibling()
        {
            parent.Children.Remove(this);
            parent.Children.Add(this);
        }
    }

    /// <summary>
    /// Layout as the engine computes it: corners from the parent's rectangle, anchors, pivot, anchored position and
    /// size; a rectangle with a Canvas spans the screen in canvas units.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        private Vector2 ParentSize => (parent as RectTransform)?.Size ?? Vector2.zero;
        private Vector2 Size => GetComponent<Canvas>() is { } canvas
            ? new Vector2(Screen.width, Screen.height) / canvas.scaleFactor
            : sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize);
        public Rect rect => new(-Size.x * pivot.x, -Size.y * pivot.y, Size.x, Size.y);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        /// <summary>The pivot's place in the parent's local space, whose origin is the parent's pivot.</summary>
        private Vector2 PivotInParent()
        {
            var parentRect = (parent as RectTransform)?.rect ?? default;
            var reference = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return new Vector2(parentRect.x, parentRect.y) + Vector2.Scale(ParentSize, reference) + anchoredPosition;
        }

        /// <summary>A local point in screen pixels (world space of an overlay canvas).</summary>
        public Vector3 TransformPoint(Vector3 local)
        {
            var scaled = new Vector2(local.x * localScale.x, local.y * localScale.y);
            if (GetComponent<Canvas>() is { } canvas)
                return (scaled + Vector2.Scale(Size, pivot)) * canvas.scaleFactor;
            return (parent as RectTransform)?.TransformPoint(PivotInParent() + scaled) ?? (Vector3)scaled;
        }

        internal Vector2 ScreenToLocal(Vector2 screen)
        {
            Vector2 outer = GetComponent<Canvas>() is { } canvas
                ? screen / canvas.scaleFactor - Vector2.Scale(Size, pivot)
                : (parent as RectTransform)?.ScreenToLocal(screen) - PivotInParent() ?? screen;
            return new Vector2(outer.x / localScale.x, outer.y / localScale.y);
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, object camera, out Vector2 localPoint)
        {
            localPoint = rect.ScreenToLocal(screenPoint);
            return true;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new(1, 1);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : default;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        /// <summary>
        /// Stores the angles as raw components with w fixed at 1, so it is not a real rotation as
        /// Unity's Euler returns.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new() { x = x, y = y, z = z, w = 1 };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new(x + width / 2, y + height / 2);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new(0, 0, 0, 0);
        public static Color white => new(1, 1, 1);
        public static Color Lerp(Color x, Color y, float t) =>
            new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }

    public static class ColorUtility
    {
        private static int Byte(float value) => (int)MathF.Round(Math.Clamp(value, 0, 1) * 255);
        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
    }

    public static class Time
    {
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        /// <summary>
        /// Unscaled here; Unity's Time.time is scaled by Time.timeScale, which this stub lacks.
        /// </summary>
        public static float time => (float)unscaledTimeAsDouble;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub; Unity reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        public static bool isFocused => true;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Starts Locked in this stub, whereas Unity starts with CursorLockMode.None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        /// <summary>
        /// Only checks the count and keeps no pixels, and Apply does nothing, so nothing reaches
        /// any texture.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height) throw new ArgumentException("Wrong pixel count");
        }
        public void Apply() { }
    }

    /// <summary>Also a blank placeholder for the game's art, made with only a name.</summary>
    public sealed class Sprite : Object
    {
        /// <summary>
        /// All arguments are ignored and an empty sprite is returned.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => new();
    }

    public enum ParticleSystemGradientMode { Color, Gradient }

    public sealed class ParticleSystem : Component
    {
        private Color start = Color.white;
        public MainModule main => new(this);

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public MinMaxGradient startColor { get => system.start; set => system.start = value.color; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public static implicit operator MinMaxGradient(Color color) => new() { color = color };
        }
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh { get; set; } = true;
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>The engine's player loop: time, input, then Update and LateUpdate of every live, enabled behaviour.</summary>
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        public static event Action FrameStarted;

        public static void Frame(float seconds)
        {
            Time.unscaledTimeAsDouble += seconds;
            Time.deltaTime = seconds;
            FrameStarted?.Invoke();
            Send("Update");
            Send("LateUpdate");
        }

        private static void Send(string message)
        {
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                var key = (behaviour.GetType(), message);
                if (!messages.TryGetValue(key, out var method))
                    messages[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                method?.Invoke(behaviour, null);
            }
        }
    }
}
