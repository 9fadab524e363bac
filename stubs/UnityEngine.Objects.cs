// Stand-in for UnityEngine's object model: Object (with Unity's destroyed-equals-null rule and an IL2CPP-style
// Pointer), GameObject, Component and a real Transform tree (parenting, local/world poses, Find), plus the
// engine's clock (Time) that the host advances each frame, Resources and Random.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static long _next = 0x1000;
        private readonly IntPtr _ptr = new IntPtr(System.Threading.Interlocked.Add(ref _next, 16));
        internal bool _destroyed;
        public string name { get; set; } = "";
        public IntPtr Pointer => _ptr;
        public bool WasCollected => _destroyed;
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => (T)(object)this;
        public int GetInstanceID() => (int)(long)_ptr;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && this == null;
        public override int GetHashCode() => _ptr.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Unity defers destruction of the object until the end of the current frame, but this stub
        /// marks the object destroyed at once, so it compares equal to null straight after the
        /// call.
        /// </summary>
        public static void Destroy(Object o) { if (!(o is null)) o.OnDestroy(); }
        /// <summary>
        /// The delay is ignored, so the object is destroyed at once rather than after the given
        /// number of seconds as in Unity.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        protected virtual void OnDestroy() { _destroyed = true; }

        /// <summary>
        /// For a component, Unity clones its whole GameObject and returns the matching component on
        /// the copy. Here a component is cloned on its own and still points at the original
        /// GameObject. Unity also appends "(Clone)" to the name, which this stub never does.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Clone(parent);
        /// <summary>
        /// worldPositionStays is ignored; the copy always keeps its local pose under the new
        /// parent, as Unity does only when the flag is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)original.Clone(parent);
        internal virtual Object Clone(Transform parent) => (Object)MemberwiseClone();
        /// <summary>
        /// Only components are searched, so asking for GameObject returns an empty array here,
        /// whereas Unity returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => !includeInactive ? FindObjectsOfType<T>() :
            GameObject.All.SelectMany(g => g.Components).Where(c => !c._destroyed).OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _self = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform(); t._go = this; Components.Add(t);
            All.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var c in components) AddComponent(c);
        }
        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _self;
        public bool activeInHierarchy => !_destroyed && _self && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Unity also runs OnEnable or OnDisable on the object's behaviours; this stub only sets
        /// the flag.
        /// </summary>
        public void SetActive(bool v) => _self = v;

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c._go = this; Components.Add(c); c.Awake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : class => Components.Where(c => !c._destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => !c._destroyed && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() where T : class => Components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool inactive = false) where T : class => transform.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>(bool inactive = false) where T : class => transform.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();

        public static GameObject Find(string path)
        {
            string[] parts = path.TrimStart('/').Split('/');
            foreach (var g in All.ToArray())
            {
                if (g._destroyed || !g.activeInHierarchy || g.name != parts[parts.Length - 1]) continue;
                Transform t = g.transform; bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                { t = t.parent; ok = !(t is null) && t.name == parts[i]; }
                if (ok && (parts.Length == 1 || path.StartsWith("/") == false || t.parent is null)) return g;
            }
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Every primitive gets an empty mesh with unit bounds and a BoxCollider. Unity builds
            // real geometry and gives spheres a SphereCollider, capsules and cylinders a
            // CapsuleCollider, and planes and quads a MeshCollider.
            g.AddComponent<MeshFilter>().mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Vector3.one) };
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>();
            return g;
        }
        protected override void OnDestroy()
        {
            foreach (Transform c in transform.Children.ToArray()) Destroy(c.gameObject);
            foreach (var c in Components) c._destroyed = true;
            transform.SetParent(null);
            base.OnDestroy();
            All.Remove(this);
        }
        internal override Object Clone(Transform parent)
        {
            var g = new GameObject(name) { layer = layer, tag = tag, _self = _self };
            foreach (var c in Components.Skip(1))
            {
                var copy = c.CopyTo(g);
                g.Components.Add(copy);
            }
            g.transform.localPosition = transform.localPosition;
            g.transform.localRotation = transform.localRotation;
            g.transform.localScale = transform.localScale;
            foreach (Transform ch in transform.Children.ToArray()) ((GameObject)ch.gameObject.Clone(g.transform)).transform.SetParent(g.transform, false);
            if (!(parent is null)) g.transform.SetParent(parent, false);
            return g;
        }
        /// <summary>Stand-in only: removes every object, as a scene change does.</summary>
        public static void DestroyAll() { foreach (var g in All.ToArray()) if (g.transform.parent is null) Destroy(g); }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public new string name { get => _go?.name ?? ""; set { if (_go != null) _go.name = value; } }
        public string tag { get => _go.tag; set => _go.tag = value; }
        internal virtual void Awake() { }
        internal virtual Component CopyTo(GameObject g) { var c = (Component)MemberwiseClone(); c._go = g; return c; }
        public T GetComponent<T>() where T : class => _go.GetComponent<T>();
        public Component GetComponent(Type t) => _go.GetComponent(t);
        public T[] GetComponents<T>() where T : class => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool inactive = false) where T : class => transform.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>(bool inactive = false) where T : class => transform.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();
        protected override void OnDestroy() { base.OnDestroy(); _go?.Components.Remove(this); }
        public static implicit operator bool(Component c) => c != null;
    }

    public enum Space { World, Self }

    public class Transform : Component, System.Collections.IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _lp = Vector3.zero, _ls = Vector3.one;
        private Quaternion _lr = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent is null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public System.Collections.IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                _ls = new Vector3(ws.x / (ps.x == 0 ? 1 : ps.x), ws.y / (ps.y == 0 ? 1 : ps.y), ws.z / (ps.z == 0 ? 1 : ps.z));
            }
        }
        public bool IsChildOf(Transform p) { for (var t = this; !(t is null); t = t._parent) if (ReferenceEquals(t, p)) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }
        public Matrix4x4 localToWorldMatrix => (_parent is null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(_lp, _lr, _ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => _parent is null ? _lp : _parent.localToWorldMatrix.MultiplyPoint3x4(_lp);
            set => _lp = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _lr : _parent.rotation * _lr;
            set => _lr = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Translate(Vector3 d) => Translate(d, Space.Self);
        public void Translate(Vector3 d, Space s) => position += s == Space.World ? d : TransformDirection(d);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space s) => Rotate(new Vector3(x, y, z), s);
        public void Rotate(Vector3 e, Space s = Space.Self)
        {
            Quaternion q = Quaternion.Euler(e);
            if (s == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle, Space s = Space.Self)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (s == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 p) => rotation = Quaternion.LookRotation(p - position);

        internal IEnumerable<Transform> Self(bool inactive)
        {
            if (!inactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in Children.ToArray()) foreach (var d in c.Self(inactive)) yield return d;
        }
        public new T GetComponentInChildren<T>(bool inactive = false) where T : class => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public new T[] GetComponentsInChildren<T>(bool inactive = false) where T : class =>
            Self(inactive).SelectMany(t => t.gameObject.Components).Where(c => !c._destroyed).OfType<T>().ToArray();
        public new T GetComponentInParent<T>() where T : class
        {
            for (var t = this; !(t is null); t = t._parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
    }

    public static class Time
    {
        public static float time { get; set; }
        /// <summary>
        /// In Unity deltaTime is measured by the engine, read-only and scaled by timeScale. Here it
        /// is whatever the host sets, and changing timeScale leaves it untouched.
        /// </summary>
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Random
    {
        private static readonly System.Random _r = new System.Random();
        public static float value => (float)_r.NextDouble();
        /// <summary>
        /// Unity's float Range can return b, but NextDouble stays below 1, so this stub never does.
        /// </summary>
        public static float Range(float a, float b) => a + (b - a) * value;
        public static int Range(int a, int b) => _r.Next(a, b);
    }

    public static class Resources
    {
        /// <summary>Stand-in only: what the game ships under a resource path.</summary>
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var o) ? o as T : null;
        public static Object Load(string path) => Assets.TryGetValue(path, out var o) ? o : null;
    }

    public class WaitForSeconds
    {
        public readonly float Seconds;
        public WaitForSeconds(float s) { Seconds = s; }
    }
    public class WaitForFixedUpdate { }
    public class WaitForEndOfFrame { }

    public struct LayerMask
    {
        private static readonly Dictionary<string, int> _layers = new Dictionary<string, int>
        { ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5 };
        public int value;
        public static int NameToLayer(string n)
        {
            // An unknown name gets a new layer, 8 plus the number of names already known, and is
            // remembered. Unity returns -1 instead. For example, the first new name becomes 13,
            // since five names are preset.
            if (!_layers.TryGetValue(n, out int l)) { l = 8 + _layers.Count; _layers[n] = l; }
            return l;
        }
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) m |= 1 << NameToLayer(n); return m; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public class RectTransform : Transform { }
}
