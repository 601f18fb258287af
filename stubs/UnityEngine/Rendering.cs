// Stand-in for the engine's renderer (see README.md): Blit copies pixels resized, materials and shaders keep the
// values set on them (no shader runs), cameras clear their target and project rays, Physics casts against colliders.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum OpaqueSortMode { Default = 0, FrontToBack = 1 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Color = 2, Depth = 3, Nothing = 4 }
    public enum TransparencySortMode { Default = 0, Perspective = 1, Orthographic = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { Copy(source, dest, Vector2.one, Vector2.zero); }

        // The material's passes are not evaluated: the source is copied, and set as the material's main texture.
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Blit(source, dest, mat, -1); }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            if (mat != null && source != null) mat.mainTexture = source;
            Copy(source, dest, Vector2.one, Vector2.zero);
        }

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { Copy(source, dest, scale, offset); }

        // Each destination pixel samples the source at uv * scale + offset; a null destination is the screen.
        static void Copy(Texture src, RenderTexture dst, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dst;
            if (dst == null || src == null) return;
            Color[] from = src.m_Data;
            if (ReferenceEquals(src, dst) && from != null) from = (Color[])from.Clone();
            Color[] to = dst.Pixels();
            int w = dst.width, h = dst.height;
            bool same = src.width == w && src.height == h && scale.x == 1f && scale.y == 1f && offset.x == 0f && offset.y == 0f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    Color c = same ? (from == null ? new Color(0f, 0f, 0f, 0f) : from[y * w + x])
                        : src.Sample((x + 0.5f) / w * scale.x + offset.x, (y + 0.5f) / h * scale.y + offset.y, from);
                    to[y * w + x] = dst.Fix(c);
                }
            }
        }

        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
        /// <summary>
        /// The body is empty, so nothing is drawn here, whereas Unity draws the mesh at once with
        /// the material pass that is currently set.
        /// </summary>
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<int, float> s_Floats = new Dictionary<int, float>();
        static readonly Dictionary<int, Texture> s_Textures = new Dictionary<int, Texture>();

        public Shader() { }

        public static Shader Find(string name)
        {
            Shader s;
            // Any name gives a shader here: one is made on first request and kept for that name
            // afterwards, whereas Unity returns null for a shader it cannot find.
            if (!s_Found.TryGetValue(name, out s) || s == null) s_Found[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                int id;
                if (!s_Ids.TryGetValue(name, out id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) { SetGlobalFloat(PropertyToID(name), value); }
        public static void SetGlobalFloat(int nameID, float value) { s_Floats[nameID] = value; }
        public static void SetGlobalInt(string name, int value) { SetGlobalFloat(name, value); }
        public static void SetGlobalInt(int nameID, int value) { SetGlobalFloat(nameID, value); }
        public static void SetGlobalTexture(string name, Texture value) { SetGlobalTexture(PropertyToID(name), value); }
        public static void SetGlobalTexture(int nameID, Texture value) { s_Textures[nameID] = value; }
    }

    public class Material : Object
    {
        // Ints are kept as floats and colours as vectors, as the engine does.
        Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        Dictionary<int, Matrix4x4> m_Matrices = new Dictionary<int, Matrix4x4>();
        static readonly int s_Color = Shader.PropertyToID("_Color"), s_MainTex = Shader.PropertyToID("_MainTex"), s_MainTexST = Shader.PropertyToID("_MainTex_ST");

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_Floats = new Dictionary<int, float>(source.m_Floats);
            m_Vectors = new Dictionary<int, Vector4>(source.m_Vectors);
            m_Textures = new Dictionary<int, Texture>(source.m_Textures);
            m_Matrices = new Dictionary<int, Matrix4x4>(source.m_Matrices);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// passCount is fixed at 1, and SetPass only returns true without activating anything;
        /// Unity reports the shader's real pass count, and its SetPass makes that pass current for
        /// immediate drawing.
        /// </summary>
        public int passCount { get { return 1; } }
        public bool SetPass(int pass) { return true; }

        public Color color { get { return GetColor(s_Color); } set { SetColor(s_Color, value); } }
        public Texture mainTexture { get { return GetTexture(s_MainTex); } set { SetTexture(s_MainTex, value); } }
        public Vector2 mainTextureScale
        {
            get { Vector4 v; return m_Vectors.TryGetValue(s_MainTexST, out v) ? new Vector2(v.x, v.y) : Vector2.one; }
            set { Vector4 v; if (!m_Vectors.TryGetValue(s_MainTexST, out v)) v = new Vector4(1f, 1f, 0f, 0f); m_Vectors[s_MainTexST] = new Vector4(value.x, value.y, v.z, v.w); }
        }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_Floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { float v; return m_Floats.TryGetValue(nameID, out v) ? v : 0f; }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int nameID) { return (int)GetFloat(nameID); }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_Textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { Texture t; return m_Textures.TryGetValue(nameID, out t) ? t : null; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { m_Vectors[nameID] = value; }
        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { Vector4 v; return m_Vectors.TryGetValue(nameID, out v) ? v : new Vector4(0f, 0f, 0f, 0f); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { SetVector(nameID, new Vector4(value.r, value.g, value.b, value.a)); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { Vector4 v = GetVector(nameID); return new Color(v.x, v.y, v.z, v.w); }
        public void SetMatrix(string name, Matrix4x4 value) { SetMatrix(Shader.PropertyToID(name), value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { m_Matrices[nameID] = value; }
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector2[] m_Uv = new Vector2[0];
        Vector4[] m_Tangents = new Vector4[0];
        int[] m_Triangles = new int[0];

        // The getters hand out copies, as the engine's do.
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_Uv.Clone(); } set { m_Uv = (Vector2[])value.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])m_Tangents.Clone(); } set { m_Tangents = (Vector4[])value.Clone(); } }
        /// <summary>
        /// Setting triangles here checks no index against the vertex count, unlike Unity, which
        /// rejects indices that point past the vertices with an error.
        /// </summary>
        public int[] triangles { get { return (int[])m_Triangles.Clone(); } set { m_Triangles = (int[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount { get { return m_Vertices.Length; } }
        public Bounds bounds { get; set; }

        internal Vector3[] Vertices { get { return m_Vertices; } }
        internal int[] Triangles { get { return m_Triangles; } }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Uv = new Vector2[0];
            m_Tangents = new Vector4[0];
            m_Triangles = new int[0];
            bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the area-weighted mean of its triangles' normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
            {
                int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
                Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                n[a] += f;
                n[b] += f;
                n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
    }

    // Component state lives in m_ fields, which Instantiate copies; the own-copy marks are not copied.
    public class MeshFilter : Component
    {
        Mesh m_SharedMesh, ownMesh;

        public Mesh sharedMesh { get { return m_SharedMesh; } set { m_SharedMesh = value; } }

        // The first read makes this filter its own copy of a shared mesh, or a new empty one when it has none.
        public Mesh mesh
        {
            get
            {
                if (m_SharedMesh == null) ownMesh = m_SharedMesh = new Mesh();
                if (m_SharedMesh != null && !ReferenceEquals(m_SharedMesh, ownMesh))
                {
                    Mesh s = m_SharedMesh;
                    ownMesh = m_SharedMesh = new Mesh { name = s.name + " Instance", vertices = s.vertices, normals = s.normals, uv = s.uv, tangents = s.tangents, triangles = s.triangles };
                    ownMesh.bounds = s.bounds;
                }
                return m_SharedMesh;
            }
            set { m_SharedMesh = ownMesh = value; }
        }
    }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material m_SharedMaterial, ownMaterial;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public Material sharedMaterial { get { return m_SharedMaterial; } set { m_SharedMaterial = value; } }

        // The first read makes this renderer its own copy of a shared material.
        public Material material
        {
            get
            {
                if (m_SharedMaterial != null && !ReferenceEquals(m_SharedMaterial, ownMaterial))
                {
                    ownMaterial = m_SharedMaterial = new Material(m_SharedMaterial) { name = m_SharedMaterial.name + " (Instance)" };
                }
                return m_SharedMaterial;
            }
            set { m_SharedMaterial = ownMaterial = value; }
        }

        // World-space box around the mesh of this object's MeshFilter.
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                Mesh m = mf != null ? mf.sharedMesh : null;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 w = transform.localToWorldMatrix;
                Vector3 min = m.bounds.min, max = m.bounds.max;
                var b = new Bounds(w.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    b.Encapsulate(w.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Projector : Behaviour
    {
        Material m_Material;

        public Material material { get { return m_Material; } set { m_Material = value; } }
    }

    public class Light : Behaviour
    {
        LightType m_Type = LightType.Point;
        float m_Intensity = 1f;
        Color m_Color = new Color(1f, 1f, 1f, 1f);

        public LightType type { get { return m_Type; } set { m_Type = value; } }
        public float intensity { get { return m_Intensity; } set { m_Intensity = value; } }
        public Color color { get { return m_Color; } set { m_Color = value; } }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Cubemap customReflection { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int defaultReflectionResolution { get; set; } = 128;
    }

    public class Camera : Behaviour
    {
        float m_FieldOfView = 60f, m_OrthographicSize = 5f, m_NearClipPlane = 0.3f, m_FarClipPlane = 1000f, m_Depth;
        bool m_Orthographic, m_AllowMSAA = true, m_ForceIntoRenderTexture;
        int m_CullingMask = -1;
        CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        Color m_BackgroundColor = new Color(0.192f, 0.302f, 0.475f, 0f);
        OpaqueSortMode m_OpaqueSortMode;
        TransparencySortMode m_TransparencySortMode;
        RenderTexture m_TargetTexture;
        Rect m_Rect = new Rect(0f, 0f, 1f, 1f);

        public float fieldOfView { get { return m_FieldOfView; } set { m_FieldOfView = value; } }
        public bool orthographic { get { return m_Orthographic; } set { m_Orthographic = value; } }
        public float orthographicSize { get { return m_OrthographicSize; } set { m_OrthographicSize = value; } }
        public float nearClipPlane { get { return m_NearClipPlane; } set { m_NearClipPlane = value; } }
        public float farClipPlane { get { return m_FarClipPlane; } set { m_FarClipPlane = value; } }
        public float depth { get { return m_Depth; } set { m_Depth = value; } }
        public int cullingMask { get { return m_CullingMask; } set { m_CullingMask = value; } }
        public bool allowMSAA { get { return m_AllowMSAA; } set { m_AllowMSAA = value; } }
        public bool forceIntoRenderTexture { get { return m_ForceIntoRenderTexture; } set { m_ForceIntoRenderTexture = value; } }
        public CameraClearFlags clearFlags { get { return m_ClearFlags; } set { m_ClearFlags = value; } }
        public Color backgroundColor { get { return m_BackgroundColor; } set { m_BackgroundColor = value; } }
        public OpaqueSortMode opaqueSortMode { get { return m_OpaqueSortMode; } set { m_OpaqueSortMode = value; } }
        public TransparencySortMode transparencySortMode { get { return m_TransparencySortMode; } set { m_TransparencySortMode = value; } }
        public RenderTexture targetTexture { get { return m_TargetTexture; } set { m_TargetTexture = value; } }
        public Rect rect { get { return m_Rect; } set { m_Rect = value; } }

        // The camera tagged MainCamera, else the first enabled one.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (var c in FindObjectsOfType<Camera>())
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                // When no enabled camera carries the MainCamera tag, this falls back to the first
                // enabled camera found, unlike Unity, whose Camera.main is null in that case.
                return first;
            }
        }

        // rect in pixels of the target texture, or of the screen when there is none.
        public Rect pixelRect
        {
            get
            {
                float w = TargetWidth, h = TargetHeight;
                Rect r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
            set
            {
                float w = TargetWidth, h = TargetHeight;
                rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        float TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        float TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        // No scene renderer exists: the target is only cleared when the camera clears to a colour.
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
        }

        /// <summary>
        /// Nothing is rendered into the cubemap here, and only a non-null argument is checked
        /// before true is returned; Unity renders all six faces into it.
        /// </summary>
        public bool RenderToCubemap(Cubemap cubemap) { return cubemap != null; }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Ray ScreenPointToRay(Vector3 pos) { return ViewportPointToRay(ScreenToViewportPoint(pos)); }

        // The ray from the near plane through the viewport point, from the transform, fieldOfView and pixelRect.
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Rect r = pixelRect;
            float aspect = r.height > 0f ? r.width / r.height : 1f;
            float x = pos.x * 2f - 1f, y = pos.y * 2f - 1f;
            Quaternion rot = transform.rotation;
            Vector3 p = transform.position;
            if (orthographic)
            {
                return new Ray(p + rot * new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane), rot * Vector3.forward);
            }
            float t = (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
            Vector3 d = rot * new Vector3(x * t * aspect, y * t, 1f);
            return new Ray(p + d * nearClipPlane, d);
        }
    }

    public class Collider : Component
    {
        bool m_Enabled = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        internal virtual bool Cast(Ray ray, out RaycastHit hit) { hit = new RaycastHit(); return false; }
    }

    // Without a size set it takes the box of the object's mesh, as the engine sizes it when added.
    public class BoxCollider : Collider
    {
        internal override bool Cast(Ray ray, out RaycastHit hit)
        {
            hit = new RaycastHit();
            var mf = GetComponent<MeshFilter>();
            Bounds box = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            Matrix4x4 toWorld = transform.localToWorldMatrix, toLocal = toWorld.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), d = toLocal.MultiplyVector(ray.direction);
            Vector3 min = box.min, max = box.max;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (di == 0f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t0 = (lo - oi) / di, t1 = (hi - oi) / di;
                if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                if (t0 > near) { near = t0; axis = i; }
                if (t1 < far) far = t1;
            }
            if (near > far || near < 0f) return false; // missed, or the ray starts inside
            Vector3 p = ray.origin + ray.direction * near;
            float sign = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0f ? -1f : 1f;
            Vector3 n = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            // Normals go to world space by the inverse transpose.
            Vector3 wn = new Vector3(toLocal.m00 * n.x + toLocal.m10 * n.y + toLocal.m20 * n.z,
                toLocal.m01 * n.x + toLocal.m11 * n.y + toLocal.m21 * n.z, toLocal.m02 * n.x + toLocal.m12 * n.y + toLocal.m22 * n.z);
            hit.point = p;
            hit.normal = wn.normalized;
            hit.distance = near;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_SharedMesh;

        public Mesh sharedMesh { get { return m_SharedMesh; } set { m_SharedMesh = value; } }

        // Front faces of the mesh's triangles in world space (Moller-Trumbore).
        internal override bool Cast(Ray ray, out RaycastHit hit)
        {
            hit = new RaycastHit();
            var mf = GetComponent<MeshFilter>();
            Mesh m = sharedMesh != null ? sharedMesh : mf != null ? mf.sharedMesh : null;
            if (m == null) return false;
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Vector3[] v = m.Vertices;
            int[] tri = m.Triangles;
            bool found = false;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = toWorld.MultiplyPoint3x4(v[tri[i]]), e1 = toWorld.MultiplyPoint3x4(v[tri[i + 1]]) - a, e2 = toWorld.MultiplyPoint3x4(v[tri[i + 2]]) - a;
                Vector3 n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, ray.direction) >= 0f) continue;
                Vector3 p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det, t = Vector3.Dot(e2, q) / det;
                if (w < 0f || u + w > 1f || t < 0f || t >= best) continue;
                best = t;
                found = true;
                hit.point = ray.origin + ray.direction * t;
                hit.normal = n.normalized;
                hit.distance = t;
            }
            return found;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray, out hitInfo, float.PositiveInfinity, -5); }

        // The nearest hit of an enabled collider on a layer in layerMask (-5: all but Ignore Raycast).
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            bool found = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                RaycastHit h;
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || !c.Cast(ray, out h)) continue;
                if (h.distance <= maxDistance && (!found || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }
    }
}
