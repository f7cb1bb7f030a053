// Stand-in for the Unity engine (UnityEngine): only the members this mod calls. Objects live in one
// in-memory scene; a destroyed Object compares == null, like Unity's.
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o is null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        internal Object Copy()
        {
            var o = (Object)MemberwiseClone();
            o.Copied();
            return o;
        }

        protected virtual void Copied() { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return (T)(Object)GameObject.CloneTree(g, parent);
            if (original is Component c)
            {
                var go = GameObject.CloneTree(c.gameObject, parent);
                return (T)(Object)go.comps[c.gameObject.comps.IndexOf(c)];
            }
            return (T)original.Copy();
        }

        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            // Destruction takes effect at once here, whereas Unity defers Destroy until the end of
            // the current frame. Passing a Transform destroys its whole GameObject here, while
            // Unity refuses to destroy a Transform component and logs an error.
            if (o is GameObject g) g.Kill();
            else if (o is Transform t) t.gameObject.Kill();
            else if (o is Component c) { c.gameObject.comps.Remove(c); c.destroyed = true; }
            else o.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var r = new List<T>();
            // Only components on active objects are gathered, so asking for GameObject, Material
            // or ScriptableObject types yields an empty array here, unlike Unity, which also
            // returns those loaded objects.
            foreach (var g in GameObject.All.ToArray())
                if (g.activeInHierarchy)
                    foreach (var c in g.comps) if (c is T t) r.Add(t);
            return r.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> comps = new();
        internal bool keep;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            comps.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)comps[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) => activeSelf = on;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            comps.Add(c);
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Collect(transform, includeInactive, r);
            return r.ToArray();
        }

        static void Collect<T>(Transform t, bool inactive, List<T> r)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            r.AddRange(t.gameObject.comps.OfType<T>());
            foreach (var k in t.kids) Collect(k, inactive, r);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c && c != null) return c;
            return default;
        }

        internal void Kill()
        {
            foreach (var k in transform.kids.ToArray()) k.gameObject.Kill();
            transform.parent?.kids.Remove(transform);
            foreach (var c in comps) c.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }

        // Copies a hierarchy; component fields pointing into the copied tree are pointed at the copies.
        internal static GameObject CloneTree(GameObject src, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var go = CloneOne(src, map);
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var o in map.Values)
                if (o is Component c && o is not Transform)
                    for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (f.GetValue(c) is Object v && map.TryGetValue(v, out var nv)) f.SetValue(c, nv);
            return go;
        }

        static GameObject CloneOne(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, activeSelf = src.activeSelf, hideFlags = src.hideFlags };
            map[src] = go;
            map[src.transform] = go.transform;
            var st = src.transform;
            go.transform.localPosition = st.localPosition;
            go.transform.localRotation = st.localRotation;
            go.transform.localScale = st.localScale;
            foreach (var c in src.comps.Skip(1))
            {
                var k = (Component)c.Copy();
                k.gameObject = go;
                go.comps.Add(k);
                map[c] = k;
            }
            foreach (var kid in st.kids) CloneOne(kid.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> kids = new();
        Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => kids.Count;
        public Transform GetChild(int i) => kids[i];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, sc = lossyScale;
            Quaternion rot = rotation;
            _parent?.kids.Remove(this);
            _parent = p;
            p?.kids.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new(sc.x / ps.x, sc.y / ps.y, sc.z / ps.z);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x._parent) if (x == t) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Unscaled time simply mirrors scaled time here, whereas in Unity the two differ whenever
        /// Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 here, while Unity reports the actual window or
        /// display resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new();
        internal static Vector2 Mouse;
        internal static bool Clicked;

        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => Up.Contains(k);
        public static Vector3 mousePosition => new(Mouse.x, Screen.height - Mouse.y, 0);
        /// <summary>
        /// Only button 0 can ever report a press here. In Unity, buttons 1 and 2 are also tracked.
        /// </summary>
        public static bool GetMouseButtonDown(int b) => b == 0 && Clicked;
    }

    // --- Rendering: components that hold values. ---

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                // If no enabled camera is tagged MainCamera, this stub falls back to any enabled
                // camera, whereas Unity returns null.
                var all = FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
                return all.FirstOrDefault(c => c.tag == "MainCamera") ?? all.FirstOrDefault();
            }
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// A new Shader is returned for any name, so an unknown name still yields an object here.
        /// Unity returns null when the shader is not found.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new(source._colors);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// A property counts as present here only after SetColor has stored it, whereas Unity
        /// answers from the properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string p) => _colors.ContainsKey(p);
        public Color GetColor(string p) => _colors.TryGetValue(p, out var c) ? c : Color.white;
        public void SetColor(string p, Color c) => _colors[p] = c;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; } = Array.Empty<int>();
        public Bounds bounds { get; set; }

        /// <summary>
        /// The body is empty, so normals stay as they were, while Unity computes them from the
        /// triangles and vertices.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            var b = vertices.Length > 0 ? new Bounds(vertices[0], Vector3.zero) : new Bounds();
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _mats = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set => _mats = new[] { value }; }
        protected override void Copied() => _mats = (Material[])_mats.Clone();
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Terrain : Behaviour { }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour { }

    public enum NavMeshObstacleShape { Capsule, Box }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }
}
