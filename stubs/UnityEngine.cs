// STAND-IN for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems).
// The engine cannot be had here, so this file holds a plain replacement written from the
// members the plug-in calls: objects and components, a frame loop (EngineLoop.Step), sphere
// physics, and UI types that keep their values but draw nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextID;
        private readonly int m_instanceID = ++s_nextID;
        private string m_name;
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_instanceID;

        /// <summary>Destroys at once: OnDestroy runs, then the object compares equal to null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                if (go.m_destroyed) return;
                // Only this object's components are destroyed here, and objects parented to it
                // live on, unlike Unity, which destroys the whole hierarchy under a destroyed
                // GameObject.
                foreach (var c in go.m_components.ToArray()) Destroy(c);
                go.m_destroyed = true;
                GameObject.s_live.Remove(go);
            }
            else if (obj is Component c && !c.m_destroyed)
            {
                (c as MonoBehaviour)?.SendMessage("OnDestroy");
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
            }
        }

        /// <summary>There are no scenes here, so every object already outlives a load.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            // Inactive objects are searched too, unlike Unity, whose FindAnyObjectByType skips
            // inactive objects by default.
            foreach (var go in GameObject.s_live)
            {
                if (go is T self) return self;
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => m_instanceID;
    }

    public enum HideFlags { None, HideAndDontSave }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            s_live.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer;
        public HideFlags hideFlags;
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable runs, and a child of an inactive
        /// parent still updates, unlike Unity, where deactivating a parent deactivates its
        /// hierarchy.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Finds a live GameObject by name.</summary>
        public static GameObject Find(string name) => s_live.Find(go => go.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Attaches the component and runs its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            // Awake runs at once even when the GameObject is inactive, unlike Unity, which holds
            // Awake back until the object is activated.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            (c as MonoBehaviour)?.SendMessage("Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components)
                if (c is T found) return found;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>UI graphics swap the plain Transform for a RectTransform, as the engine does.</summary>
        internal RectTransform UseRectTransform()
        {
            if (transform is RectTransform rect) return rect;
            rect = new RectTransform { gameObject = this, position = transform.position, forward = transform.forward };
            rect.SetParent(transform.parent, false);
            transform = rect;
            return rect;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls Awake, Update or OnDestroy by name, public or private, as the engine does;
        /// an exception is logged and the frame goes on.</summary>
        internal void SendMessage(string message)
        {
            var key = (GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError(ex.InnerException);
            }
        }
    }

    /// <summary>The host's frame loop: one call advances one frame of dt seconds.</summary>
    public static class EngineLoop
    {
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var go in GameObject.s_live.ToArray())
            {
                if (go.m_destroyed || !go.activeSelf) continue;
                // Only Update is sent each frame, unlike Unity, which also sends Start before the
                // first Update, along with LateUpdate and FixedUpdate.
                foreach (var c in go.m_components.ToArray())
                    if (!c.m_destroyed && c is MonoBehaviour mb) mb.SendMessage("Update");
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and no position, rotation or scale is recalculated, unlike
        /// Unity, which keeps the world pose when it is true and tracks the child in the parent's
        /// child list.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        /// <summary>A vector too short to have a direction normalizes to zero.</summary>
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        /// <summary>Equal within a hair, as the engine compares vectors.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => Dot(a - b, a - b) < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color blue => new Color(0f, 0f, 1f);
        public static Color yellow => new Color(1f, 1f, 0f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(Mathf.Lerp(from.r, to.r, t), Mathf.Lerp(from.g, to.g, t), Mathf.Lerp(from.b, to.b, t), Mathf.Lerp(from.a, to.a, t));
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F2}, {1:F2}, {2:F2}, {3:F2})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    /// <summary>A light; its transform.forward is the direction it shines in.</summary>
    public class Light : Component
    {
        public float intensity = 1f;
    }

    public static class RenderSettings
    {
        public static Light sun;
        public static float fogDensity;
        public static float ambientIntensity = 1f;
    }

    // ---------------- Physics: sphere colliders ----------------

    /// <summary>A sphere collider centred at its transform's position, on its GameObject's layer.</summary>
    public class Collider : Component
    {
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer numbers come from this fixed list, unlike Unity, which reads them from the
        /// project's layer settings.
        /// </summary>
        private static readonly string[] s_layers = { "Default", "terrain", "piece", "piece_nonsolid", "static_solid", "vegetation", "character" };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            foreach (var go in GameObject.s_live)
            {
                if (!go.activeSelf || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (var c in go.m_components)
                    if (c is Collider col) yield return col;
            }
        }

        /// <summary>Nearest collider that a sphere of the given radius (0 for a ray) meets moving from
        /// origin along direction within maxDistance; colliders holding the origin are not hit.</summary>
        private static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = default;
            float nearest = float.MaxValue;
            Vector3 d = direction.normalized;
            foreach (var col in Colliders(layerMask))
            {
                float r = col.radius + radius;
                Vector3 oc = origin - col.transform.position;
                float c = Vector3.Dot(oc, oc) - r * r;
                if (c <= 0f) continue;
                float b = Vector3.Dot(oc, d);
                float disc = b * b - c;
                if (disc < 0f) continue;
                float t = -b - (float)Math.Sqrt(disc);
                if (t < 0f || t > maxDistance || t >= nearest) continue;
                nearest = t;
                hit.collider = col;
            }
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, out _);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) =>
            Cast(start, end - start, 0f, Vector3.Distance(start, end), layerMask, out hitInfo);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Cast(origin, direction, radius, maxDistance, layerMask, out hitInfo);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1)
        {
            var found = new List<Collider>();
            foreach (var col in Colliders(layerMask))
                if (Vector3.Distance(position, col.transform.position) <= radius + col.radius) found.Add(col);
            return found.ToArray();
        }
    }

    // ---------------- Textures and sprites ----------------

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        /// <summary>
        /// The format and mip-chain flag are ignored, and no pixel memory is held.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Reads the size from a PNG's IHDR header into the texture; false when the bytes
        /// are not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only the PNG header is read: no pixels are decoded, markNonReadable is ignored, and
            // JPEG data returns false where Unity accepts it.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    /// <summary>A sprite cut from a texture; nothing draws it here.</summary>
    public class Sprite : Object
    {
        /// <summary>
        /// Returns an empty sprite that keeps neither the texture, the rect nor the pivot, unlike
        /// Unity's Sprite.Create.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }
}

namespace UnityEngine.UI
{
    /// <summary>Keeps its sprite and colour; nothing is drawn.</summary>
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => gameObject.UseRectTransform();

        private void Awake() => gameObject.UseRectTransform();
    }

    public class CanvasScaler : Component
    {
        public enum ScaleMode { ScaleWithScreenSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
    }

    public class GraphicRaycaster : Component { }
}

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The body is empty, so no input is read and no pointer or drag events are sent, unlike
    /// Unity's, which routes pointer events to handlers such as IDragHandler.
    /// </summary>
    public class EventSystem : MonoBehaviour { }

    public class StandaloneInputModule : MonoBehaviour { }

    public class PointerEventData
    {
        public Vector2 delta;
    }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }

    public interface IDragHandler { void OnDrag(PointerEventData eventData); }

    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}
