// Stand-in for UnityEngine's rendering and physics types. Rendering draws nothing (Graphics keeps the frame's draws): meshes, materials and
// textures only keep their data (textures keep real pixel arrays). Physics casts test rays against the world
// boxes of the enabled colliders that exist; bodies only keep their values.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape { Capsule, Box }
    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public int subMeshCount { get; set; } = 1;
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Every normal is set to Vector3.up, whereas Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { normals = vertices.Select(_ => Vector3.up).ToArray(); }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _all = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name creates and caches a new Shader here, whereas Unity returns null.
        /// </summary>
        public static Shader Find(string n) { if (!_all.TryGetValue(n, out var s)) _all[n] = s = new Shader { name = n }; return s; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Material(Shader s) { shader = s; name = s?.name ?? ""; }
        public Material(Material m)
        {
            shader = m.shader; name = m.name; renderQueue = m.renderQueue;
            foreach (var p in m._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(m._keywords);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>Stand-in only: the property names a shader of the game declares on this material.</summary>
        public void Declare(params string[] names) { foreach (var n in names) if (!_props.ContainsKey(n)) _props[n] = null; }
        /// <summary>
        /// True for any name that was set or declared, whereas Unity answers from the properties
        /// the shader defines.
        /// </summary>
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public void SetColor(string n, Color c) => _props[n] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string n, float f) => _props[n] = f;
        public void SetOverrideTag(string tag, string value) => _props["tag:" + tag] = value;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual int mipmapCount => 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        private readonly int _mips;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat format, bool mipChain)
            : this(w, h, format, mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) : 1) { }
        public Texture2D(int w, int h, TextureFormat format, int mipCount, bool linear = false) : this(w, h, format, mipCount) { }
        private Texture2D(int w, int h, TextureFormat format, int mips)
        {
            width = w; height = h; this.format = format; _mips = Math.Max(1, mips);
            _pixels = new Color32[w * h];
        }
        public TextureFormat format { get; }
        public override int mipmapCount => _mips;
        public bool isReadable { get; set; } = true;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> GetPixels32() => _pixels;
        public void SetPixels32(Color32[] p) { if (p.Length != _pixels.Length) throw new ArgumentException("pixel count"); _pixels = (Color32[])p.Clone(); }
        /// <summary>Takes RGBA32 bytes, level 0 first; further mip levels are accepted and ignored.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < width * height * 4) throw new ArgumentException("not enough data");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public void Apply() { }
        /// <summary>
        /// updateMipmaps is ignored and nothing is uploaded; pixel changes are already visible
        /// through GetPixels32.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>
        /// The rectangle's position and the destination offset x, y are ignored. Pixels are written
        /// from the corner (0, 0) by sampling the texture last blitted into the active render
        /// texture, scaled to this texture's size. Unity copies the given screen rectangle to (x,
        /// y).
        /// </summary>
        public void ReadPixels(Rect r, int x, int y)
        {
            var src = RenderTexture.active?.Source;
            if (src == null) return;
            for (int j = 0; j < Math.Min((int)r.height, height); j++)
                for (int i = 0; i < Math.Min((int)r.width, width); i++)
                    _pixels[j * width + i] = src.Sample(i * src.width / Math.Max(1, width), j * src.height / Math.Max(1, height));
        }
        internal Color32 Sample(int x, int y) => _pixels[Math.Min(y, height - 1) * width + Math.Min(x, width - 1)];
    }

    public class RenderTexture : Texture
    {
        internal Texture2D Source;
        public static RenderTexture active { get; set; }
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
        public static RenderTexture GetTemporary(int w, int h, int depth = 0) => new RenderTexture(w, h, depth);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f) => new RenderTexture(w, h, depth);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat f, RenderTextureReadWrite rw) => new RenderTexture(w, h, depth);
        public static void ReleaseTemporary(RenderTexture rt) { }
    }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is ignored and not kept, unlike in Unity.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r };
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
    }

    public class MaterialPropertyBlock { }

    public static class Graphics
    {
        private static readonly List<(Mesh Mesh, Matrix4x4 Matrix, Material Material, int SubMesh)> _drawn = new List<(Mesh, Matrix4x4, Material, int)>();
        private static int _frame = -1;
        /// <summary>Stand-in only: nothing is rendered; the meshes drawn in this frame are kept, with where and how.</summary>
        public static IReadOnlyList<(Mesh Mesh, Matrix4x4 Matrix, Material Material, int SubMesh)> Drawn =>
            _frame == Time.frameCount ? _drawn : new List<(Mesh, Matrix4x4, Material, int)>();
        private static void Draw(Mesh mesh, Matrix4x4 m, Material mat, int sub)
        {
            if (_frame != Time.frameCount) { _drawn.Clear(); _frame = Time.frameCount; }
            _drawn.Add((mesh, m, mat, sub));
        }
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer) => Draw(mesh, m, mat, 0);
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub) => Draw(mesh, m, mat, sub);
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub,
            MaterialPropertyBlock props, bool castShadows, bool receiveShadows = true) => Draw(mesh, m, mat, sub);
        /// <summary>
        /// Only a Texture2D source is recorded; any other source leaves the target with nothing for
        /// ReadPixels to sample.
        /// </summary>
        public static void Blit(Texture src, RenderTexture dst) { dst.Source = src as Texture2D; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>Stand-in only: set by a scene that combines static meshes.</summary>
        public bool isPartOfStaticBatch { get; set; }
        public Transform staticBatchRootTransform { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new[] { value }; else { var m = (Material[])sharedMaterials.Clone(); m[0] = value; sharedMaterials = m; } }
        }
        /// <summary>
        /// Unity's materials and material give this renderer its own instantiated copies, but here
        /// they return the shared ones, so changes reach every renderer using them.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        protected virtual Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds();
        public Bounds localBounds => LocalBounds;
        /// <summary>World axis-aligned box of the local bounds.</summary>
        public Bounds bounds => Physics.WorldBox(transform, LocalBounds);
    }
    public class MeshRenderer : Renderer { public int subMeshStartIndex { get; set; } }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        protected override Bounds LocalBounds => sharedMesh?.bounds ?? new Bounds();
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
    public class LODGroup : Component { public bool enabled { get; set; } = true; }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public float mass { get; set; } = 1f;
        public RigidbodyInterpolation interpolation { get; set; }
        public bool detectCollisions { get; set; } = true;
        public void AddForce(Vector3 f, ForceMode m = ForceMode.Force)
        { if (!isKinematic) velocity += m == ForceMode.VelocityChange || m == ForceMode.Acceleration ? f * (m == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f) : f * ((m == ForceMode.Impulse ? 1f : Time.fixedDeltaTime) / mass); }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds => Physics.WorldBox(transform, LocalBox);
        /// <summary>
        /// ClosestPoint and Raycast use the collider's world axis-aligned box, not its actual shape
        /// as in Unity.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float max) => Physics.Cast(this, ray.origin, ray.direction, 0f, max, out hit);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>
        /// The capsule is always treated as upright along local Y, since this stub has no direction
        /// setting.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox => sharedMesh?.bounds ?? new Bounds();
    }
    public struct JointSpring { public float spring, damper, targetPosition; }
    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.4f;
        public float suspensionDistance { get; set; } = 0.3f;
        public JointSpring suspensionSpring { get; set; } = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }
        public Vector3 center { get; set; }
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
        /// <summary>
        /// The pose always sits at half the suspension distance and ignores wheel spin, whereas
        /// Unity uses the simulated compression and rotation.
        /// </summary>
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            pos = transform.TransformPoint(center - Vector3.up * suspensionDistance * 0.5f);
            quat = transform.rotation * Quaternion.Euler(0f, steerAngle, 0f);
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 o, Vector3 d) { origin = o; direction = d.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static class Physics
    {
        private static readonly HashSet<(IntPtr, IntPtr)> _ignored = new HashSet<(IntPtr, IntPtr)>();
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            var k = a.Pointer.ToInt64() < b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer);
            if (ignore) _ignored.Add(k); else _ignored.Remove(k);
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) =>
            _ignored.Contains(a.Pointer.ToInt64() < b.Pointer.ToInt64() ? (a.Pointer, b.Pointer) : (b.Pointer, a.Pointer));

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            if (t is null) return local;
            Matrix4x4 m = t.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                b.Encapsulate(m.MultiplyPoint3x4(c));
            }
            return b;
        }

        // Slab test of a ray, fattened by radius, against the collider's world box.
        internal static bool Cast(Collider c, Vector3 o, Vector3 d, float radius, float max, out RaycastHit hit)
        {
            hit = default;
            Bounds b = c.bounds; b.Expand(radius * 2f);
            float tmin = 0f, tmax = max; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < b.min[i] || o[i] > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            // A ray that starts inside a box hits it at distance 0 with a zero normal. Unity's
            // raycasts do not detect colliders that contain the origin.
            Vector3 n = Vector3.zero; if (axis >= 0) n[axis] = sign;
            hit = new RaycastHit { collider = c, distance = tmin, point = o + d * tmin, normal = n };
            return true;
        }

        private static IEnumerable<RaycastHit> Hits(Vector3 o, Vector3 d, float radius, float max, int mask, QueryTriggerInteraction q)
        {
            d = d.normalized;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (q == QueryTriggerInteraction.Ignore && c.isTrigger)) continue;
                if ((mask & (1 << c.gameObject.layer)) == 0) continue;
                if (Cast(c, o, d, radius, max, out var h)) yield return h;
            }
        }
        public static RaycastHit[] RaycastAll(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = -1,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Hits(o, d, 0f, max, mask, q).ToArray();
        public static RaycastHit[] SphereCastAll(Vector3 o, float radius, Vector3 d, float max = float.PositiveInfinity,
            int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Hits(o, d, radius, max, mask, q).ToArray();
        public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float max = float.PositiveInfinity, int mask = -1,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Hits(o, d, 0f, max, mask, q).OrderBy(h => h.distance).ToArray();
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 o, Vector3 d, float max = float.PositiveInfinity, int mask = -1) => Raycast(o, d, out _, max, mask);
    }
}
