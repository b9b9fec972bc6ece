// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and transforms that compute
// what the mod reads back (rects from anchors, points through the parents, deep copies), and plain value types.
// There is no renderer and no GPU: textures keep only their size, a screenshot is only recorded as asked for.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

#pragma warning disable CS0660, CS0661 // == as Unity has it, Equals left as it is

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal bool _dead;
        public string name;

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => a is null || a._dead ? b is null || b._dead : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal Object Clone()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Pointer = Next();
            return copy;
        }

        // A destroyed game object leaves its parent at once (Unity waits for the end of the frame).
        public static void Destroy(Object obj)
        {
            // The object also equals null from this point on, whereas in Unity a destroyed object
            // still compares as alive until the end of the frame.
            if (obj is null || obj._dead) return;
            obj._dead = true;
            if (obj is GameObject go)
            {
                GameObject.All.Remove(go);
                go.transform.SetParent(null, false);
                foreach (Component c in go.components) c._dead = true;
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
            }
            else if (obj is Component c) c.gameObject.components.Remove(c);
        }

        // A deep copy: the object, its components and its children in order, each with a new Pointer.
        public static GameObject Instantiate(GameObject original) => GameObject.Copy(original, null);

        /// <summary>
        /// Only components on active game objects are searched, and their enabled flags are not
        /// checked. Unity also returns other loaded objects of the asked type, such as game
        /// objects, textures and sprites, which this stub never finds.
        /// </summary>
        public static Il2CppArrayBase<Object> FindObjectsOfType(Il2CppSystem.Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.All)
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (type.Managed.IsInstanceOfType(c)) found.Add(c);
            return new Il2CppArrayBase<Object>(found.ToArray());
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(transform = new Transform { gameObject = this });
            All.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only sets the flag and no component is told, whereas Unity sends OnEnable and
        /// OnDisable to the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        // A RectTransform takes the place of the plain Transform, and a canvas brings one that covers the
        // 1920x1080 screen.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            if (c is Transform t) components[0] = transform = t;
            else components.Add(c);
            if (c is Canvas && !(transform is RectTransform)) AddComponent<RectTransform>().sizeDelta = new Vector2(1920f, 1080f);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        // Depth first: this object's components, then each child's in order.
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T t) found.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Components are copied field by field, so a reference from a copied component to another
        /// object in the source tree still points into the source. Unity's Instantiate redirects
        /// such references to the matching copies. The top copy also keeps the source's name here,
        /// where Unity adds "(Clone)" to it.
        /// </summary>
        internal static GameObject Copy(GameObject src, Transform parent)
        {
            GameObject go = new GameObject(src.name) { layer = src.layer, _active = src._active };
            go.components.Clear();
            foreach (Component c in src.components)
            {
                Component k = (Component)c.Clone();
                k.gameObject = go;
                go.components.Add(k);
                if (k is Transform t) { go.transform = t; t.parent = null; t.children = new List<Transform>(); }
            }
            go.transform.SetParent(parent, false);
            foreach (Transform child in src.transform.children) Copy(child.gameObject, go.transform);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    // Positions are turned about z only (the UI's turn); the x and y turns are only stored.
    public class Transform : Component
    {
        internal Transform parent;
        internal List<Transform> children = new List<Transform>();
        private Vector3 _localPosition;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 localEulerAngles { get; set; }
        public Quaternion localRotation { set => localEulerAngles = value.euler; }
        public int childCount => children.Count;

        /// <summary>
        /// Angles are added and subtracted as plain numbers, so the result can leave 0..360: a
        /// parent at 350 and a child at 20 give 370. Unity composes the rotations and reports each
        /// angle within 0..360.
        /// </summary>
        public Vector3 eulerAngles
        {
            get => parent is null ? localEulerAngles : parent.eulerAngles + localEulerAngles;
            set => localEulerAngles = parent is null ? value : value - parent.eulerAngles;
        }

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        // The local values stay as they are, as Unity does with worldPositionStays false.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(parent.children.Count - 1);

        /// <summary>
        /// A transform without a parent throws here, whereas Unity orders a root object among the
        /// scene's root objects.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(index, this);
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            float a = localEulerAngles.z * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            float x = p.x * localScale.x, y = p.y * localScale.y;
            Vector3 v = localPosition + new Vector3(x * c - y * s, x * s + y * c, p.z * localScale.z);
            return parent is null ? v : parent.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = (parent is null ? p : parent.InverseTransformPoint(p)) - localPosition;
            float a = -localEulerAngles.z * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
            return new Vector3((v.x * c - v.y * s) / localScale.x, (v.x * s + v.y * c) / localScale.y, v.z / localScale.z);
        }
    }

    // The rect follows from the parent's rect, the anchors, the pivot and sizeDelta; anchoredPosition is the
    // pivot's place from the anchors' reference point, and localPosition follows from it.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;

        public Rect rect
        {
            get
            {
                Vector2 ps = parent is RectTransform p ? p.rect.size : Vector2.zero;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 r = AnchorPoint(); return new Vector3(r.x + anchoredPosition.x, r.y + anchoredPosition.y, base.localPosition.z); }
            set { Vector2 r = AnchorPoint(); base.localPosition = value; anchoredPosition = new Vector2(value.x - r.x, value.y - r.y); }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Mul(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Mul(d, pivot); }
        }

        private Vector2 AnchorPoint()
        {
            Rect pr = parent is RectTransform p ? p.rect : default;
            return new Vector2(pr.x + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                pr.y + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
        }

        private static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        public void SetPixels32(Color32[] colors) { } // nothing reads the pixels back
        public void Apply() { } // no GPU to send the pixels to
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot argument is dropped, whereas a Unity sprite keeps its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => Mathf.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    // Holds Euler angles; the mod only sets the identity.
    public struct Quaternion
    {
        internal Vector3 euler;

        public static Quaternion identity => default;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMin => x;
        public float xMax => x + width;
        public float yMin => y;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = System.MathF.PI / 180f, Rad2Deg = 180f / System.MathF.PI;

        public static float Abs(float f) => System.MathF.Abs(f);
        public static float Max(float a, float b) => System.MathF.Max(a, b);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Sqrt(float f) => System.MathF.Sqrt(f);
        public static float Sin(float f) => System.MathF.Sin(f);
        public static float Cos(float f) => System.MathF.Cos(f);
        public static float Exp(float f) => System.MathF.Exp(f);
        public static float Atan2(float y, float x) => System.MathF.Atan2(y, x);
        public static float Lerp(float a, float b, float t) => a + (b - a) * System.Math.Clamp(t, 0f, 1f);
        public static int RoundToInt(float f) => (int)System.MathF.Round(f);
    }

    public enum KeyCode
    {
        None = 0,
        /// <summary>
        /// Only None and the letters exist, with Unity's numbers for them. Unity defines many more
        /// keys, so a cfg that names any other key makes Enum.Parse in the preferences stub throw.
        /// </summary>
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    // The host adds the keys pressed in a frame and clears them after it.
    public static class Input
    {
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState;
    }

    public static class Time
    {
        public static float unscaledTime, unscaledDeltaTime;
    }

    // No renderer: a screenshot is only recorded as asked for.
    public static class ScreenCapture
    {
        public static readonly List<string> Requests = new List<string>();

        public static void CaptureScreenshot(string filename) => Requests.Add(filename);
    }
}
