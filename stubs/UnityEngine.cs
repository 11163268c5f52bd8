// Stand-in for the Unity engine, which no registry serves: only the types and members the
// plug-in calls, with plain object life, transforms, maths and input, plus what the host needs
// to drive them (hold keys, move the mouse, run a frame). It renders nothing. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, so that frames and FindObjectsOfTypeAll can find them.
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;
        public string name = string.Empty;

        public Object() { Live.Add(this); }

        // Destroys at once (Unity waits for the end of the frame); a destroyed object equals null.
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.Release();
        }

        internal virtual void Release()
        {
            // Removed while still alive, so the list's equality finds this object and no other.
            Live.Remove(this);
            _destroyed = true;
        }

        private static object Alive(Object o) { return o is null || o._destroyed ? null : o; }
        public static bool operator ==(Object a, Object b) { return ReferenceEquals(Alive(a), Alive(b)); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && Alive(this) == null; }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    // Unity adds the named component before the one that carries this.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type Required;
        public RequireComponent(Type requiredComponent) { Required = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        // Awake runs once the object is active, OnEnable whenever an enabled behaviour starts running.
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        private Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(need.Required) == null) AddComponent(need.Required);
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            Wake(c, false);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            RectTransform rt = c as RectTransform;
            if (rt == null) { Components.Add(c); return; }
            // A RectTransform takes the place of the plain Transform, keeping its place and children.
            Transform old = transform;
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.SetParent(old.parent, false);
            foreach (Transform child in old.children.ToArray()) child.SetParent(rt, false);
            old.SetParent(null, false);
            Components[Components.IndexOf(old)] = rt;
            transform = rt;
        }

        internal static void Wake(Component c, bool wasRunning)
        {
            if (c.gameObject.activeInHierarchy && !c.awoken)
            {
                c.awoken = true;
                c.Send("Awake");
            }
            bool running = c.Running;
            if (running != wasRunning) c.Send(running ? "OnEnable" : "OnDisable");
        }

        public void SetActive(bool value)
        {
            Component[] all = GetComponentsInChildren<Component>(true);
            bool[] was = all.Select(c => c.Running).ToArray();
            activeSelf = value;
            for (int i = 0; i < all.Length; i++) Wake(all[i], was[i]);
        }

        private Component GetComponent(Type type) { return Components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }

        internal override void Release()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
            foreach (Component c in Components.ToArray()) c.Release();
            transform.SetParent(null, false);
            base.Release();
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        // An enabled behaviour on an active object, the state that gets OnEnable and Update.
        internal bool Running { get { return this is Behaviour b && b.isActiveAndEnabled; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        // Calls a message method such as Awake or Update by name, private ones included.
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }

        internal override void Release()
        {
            if (Running) Send("OnDisable");
            if (awoken) Send("OnDestroy");
            gameObject.Components.Remove(this);
            base.Release();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                bool was = isActiveAndEnabled;
                _enabled = value;
                GameObject.Wake(this, was);
            }
        }

        public bool isActiveAndEnabled { get { return _enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        // Host: one frame calls Update on every enabled behaviour of an active object, then ends
        // the frame's key presses.
        public static void RunFrame()
        {
            // Only Update is sent here. Unity also calls Start once before a behaviour's first
            // Update, and LateUpdate after Update; this stub calls neither.
            foreach (MonoBehaviour b in Live.OfType<MonoBehaviour>().ToArray())
                if (b != null && b.Running) b.Send("Update");
            Input.EndFrame();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z) + localPosition;
            return parent == null ? v : parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parent != null) p = parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        // Keeps the local position, rotation and scale (the callers pass false).
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored. In Unity, true changes the local values so that the
            // world position stays where it was.
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public static class RectTransformUtility
    {
        // The rect is sizeDelta wide and high, centred on the transform's position.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // The cam argument is never read. Unity uses it to map the rect to screen space for
            // canvases drawn by a camera.
            Vector3 c = rect.position;
            return Math.Abs(screenPoint.x - c.x) <= rect.sizeDelta.x / 2f && Math.Abs(screenPoint.y - c.y) <= rect.sizeDelta.y / 2f;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer
    {
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Sprite : Object
    {
        public Bounds bounds;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Texture : Object { }

    // Keeps what is set on it; a copy starts with the source's values.
    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        internal Material() { }

        public Material(Material source)
        {
            name = source.name;
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture>(source._textures);
            _colors = new Dictionary<int, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords);
        }

        public void SetFloat(int nameID, float value) { _floats[nameID] = value; }
        public float GetFloat(int nameID) { return _floats.TryGetValue(nameID, out float v) ? v : 0f; }
        public void SetTexture(int nameID, Texture value) { _textures[nameID] = value; }
        public Texture GetTexture(int nameID) { return _textures.TryGetValue(nameID, out Texture t) ? t : null; }
        public void SetColor(int nameID, Color value) { _colors[nameID] = value; }
        public Color GetColor(int nameID) { return _colors.TryGetValue(nameID, out Color c) ? c : default(Color); }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }
    }

    // A font file on disk; TMP_FontAsset.CreateFontAsset reads it.
    public class Font : Object
    {
        internal readonly string Path;
        public Font(string name) { this.name = name; Path = name; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }

    public static class SystemInfo
    {
        // Host: Null plays a dedicated server with no graphics device.
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Vulkan;
    }

    /// <summary>
    /// The numeric values are not Unity's (there A is 97 and LeftShift is 304), so only the names
    /// match.
    /// </summary>
    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        // Host: the mouse, in screen pixels, and the wheel's movement (y > 0 is up).
        public static Vector3 mousePosition;
        public static Vector2 mouseScrollDelta;

        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }

        // Host: holds or releases a key; a key that goes down counts as pressed in the next frame.
        public static void SetKey(KeyCode key, bool held)
        {
            if (!held) Held.Remove(key);
            else if (Held.Add(key)) Down.Add(key);
        }

        internal static void EndFrame() { Down.Clear(); }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(params float[] values) { return values.Max(); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 back { get { return new Vector3(0f, 0f, -1f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public Vector3 normalized
        {
            get
            {
                float m = (float)Math.Sqrt(sqrMagnitude);
                return m > 1e-5f ? this * (1f / m) : zero;
            }
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        // The rotation whose z axis points along forward and whose y axis leans to upwards.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward vector gives (0, 0, 1, 0): f, r and u are all zero, so trace is 0,
            // the first three branches fail and t is 2. In that case Unity logs a warning and
            // returns the identity rotation.
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(axis, v);
            return v + q.w * t + Vector3.Cross(axis, t);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size { get { return extents * 2f; } }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = center - extents, hi = center + extents;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public static class ColorUtility
    {
        // Reads "#RRGGBB" or "#RRGGBBAA".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            // Unity also accepts #RGB, #RGBA and colour names such as red, but this stub returns
            // false for them. Example: #FF8000 becomes 0xFF8000FF after the shift, giving r 1, g
            // 128/255 ≈ 0.502, b 0 and a 1.
            if (htmlString == null || (htmlString.Length != 7 && htmlString.Length != 9) || htmlString[0] != '#') return false;
            if (!uint.TryParse(htmlString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (htmlString.Length == 7) v = (v << 8) | 0xFF;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}
