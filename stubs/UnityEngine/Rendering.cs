// Stand-in for the game engine: shaders, materials, renderers, meshes and lights as plain data.
//
// HOST-ONLY API: Shader.Define(name) makes (or returns) the shader Shader.Find gives for that name, and
// shader.AddProperty(name, type, default) lists a property on it, so HasProperty, GetPropertyCount, etc.
// answer from that list. Renderer bounds: set renderer.localBounds (moves with the object), or
// renderer.bounds for a fixed world box; otherwise they come from the mesh. Mesh.isReadable can be set.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates the engine's rendering types as plain data. Shaders are registered by name and hold
    /// listed properties with defaults. Materials store values under run-wide property ids and fall
    /// back to their shader's defaults. Renderers hand out their own copies of shared materials and
    /// work out world bounds from set or mesh bounds. Meshes keep cloned arrays whose reads check
    /// isReadable.
    /// </summary>
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum VertexAttribute
    {
        Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7,
        BlendWeight, BlendIndices
    }

    public partial struct SubMeshDescriptor
    {
        public int indexStart, indexCount;
        public SubMeshDescriptor(int indexStart, int indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; }
    }
}

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        private readonly List<string> m_props = new List<string>();
        private readonly List<ShaderPropertyType> m_types = new List<ShaderPropertyType>();
        internal readonly Dictionary<int, object> m_defaults = new Dictionary<int, object>();

        private Shader() { }

        // One id per name for the whole run, the same for every shader and material.
        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        internal static string NameOf(int id)
        {
            foreach (var kv in s_ids) if (kv.Value == id) return kv.Key;
            return null;
        }

        public static Shader Find(string name) => name != null && s_shaders.TryGetValue(name, out Shader s) ? s : null;
        // Host-only.
        public static Shader Define(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        // Host-only; the default is what a material of this shader reads until it is set.
        public Shader AddProperty(string property, ShaderPropertyType type, object defaultValue = null)
        {
            if (!m_props.Contains(property))
            {
                m_props.Add(property);
                m_types.Add(type);
            }
            if (defaultValue != null) m_defaults[PropertyToID(property)] = defaultValue;
            return this;
        }

        public int GetPropertyCount() => m_props.Count;
        public string GetPropertyName(int index) => m_props[index];
        public int GetPropertyNameId(int index) => PropertyToID(m_props[index]);
        public ShaderPropertyType GetPropertyType(int index) => m_types[index];
        internal bool Has(int id) => m_props.Exists(p => PropertyToID(p) == id);
    }

    public partial class Material : Object
    {
        private Shader m_shader;
        private Dictionary<int, object> m_values = new Dictionary<int, object>();
        private List<string> m_keywords = new List<string>();
        /// <summary>
        /// Reads -1 until it is set. Unity's renderQueue getter gives the shader's queue in that
        /// case instead.
        /// </summary>
        public int renderQueue = -1;

        public Material(Shader shader) { m_shader = shader; name = ""; }
        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get { return m_shader; } set { m_shader = value; } }

        public void CopyPropertiesFromMaterial(Material m)
        {
            m_values = new Dictionary<int, object>(m.m_values);
            m_keywords = new List<string>(m.m_keywords);
            renderQueue = m.renderQueue;
        }
        internal override Object CloneAsset()
        {
            var c = (Material)base.CloneAsset();
            c.CopyPropertiesFromMaterial(this);
            return c;
        }

        // A property the shader lists, or one set on the material when the shader lists none.
        public bool HasProperty(int id) => m_shader != null && m_shader.GetPropertyCount() > 0 ? m_shader.Has(id) : m_values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        private T Get<T>(int id, T fallback)
        {
            if (m_values.TryGetValue(id, out object v) && v is T t) return t;
            if (m_shader != null && m_shader.m_defaults.TryGetValue(id, out object d) && d is T dt) return dt;
            return fallback;
        }

        public Color GetColor(int id) => Get(id, Color.clear);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) { m_values[id] = c; }
        public void SetColor(string name, Color c) { SetColor(Shader.PropertyToID(name), c); }
        public float GetFloat(int id) => Get(id, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int id, float f) { m_values[id] = f; }
        public void SetFloat(string name, float f) { SetFloat(Shader.PropertyToID(name), f); }
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int id, Texture t) { m_values[id] = t; }
        public void SetTexture(string name, Texture t) { SetTexture(Shader.PropertyToID(name), t); }

        // Scale and offset of a texture live beside it, as the engine's "_ST" vector.
        private static int ST(int id) => Shader.PropertyToID(Shader.NameOf(id) + "_ST");
        public Vector2 GetTextureScale(int id) { Vector4 v = Get(ST(id), new Vector4(1f, 1f, 0f, 0f)); return new Vector2(v.x, v.y); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int id) { Vector4 v = Get(ST(id), new Vector4(1f, 1f, 0f, 0f)); return new Vector2(v.z, v.w); }
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public void SetTextureScale(int id, Vector2 s) { Vector2 o = GetTextureOffset(id); m_values[ST(id)] = new Vector4(s.x, s.y, o.x, o.y); }
        public void SetTextureScale(string name, Vector2 s) { SetTextureScale(Shader.PropertyToID(name), s); }
        public void SetTextureOffset(int id, Vector2 o) { Vector2 s = GetTextureScale(id); m_values[ST(id)] = new Vector4(s.x, s.y, o.x, o.y); }
        public void SetTextureOffset(string name, Vector2 o) { SetTextureOffset(Shader.PropertyToID(name), o); }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public void EnableKeyword(string k) { if (!m_keywords.Contains(k)) m_keywords.Add(k); }
        public void DisableKeyword(string k) { m_keywords.Remove(k); }
        public bool IsKeywordEnabled(string k) => m_keywords.Contains(k);
        public string[] shaderKeywords { get { return m_keywords.ToArray(); } set { m_keywords = new List<string>(value ?? new string[0]); } }
    }

    public partial class Renderer : Component
    {
        private Material[] m_shared = new Material[0];
        // The copies this renderer made for itself; a copied renderer makes its own again.
        [NonSerialized] private HashSet<Material> m_owned = new HashSet<Material>();
        [NonSerialized] private Bounds? m_worldBounds;
        private Bounds? m_localBounds;
        private bool m_enabled = true;
        public int sortingOrder;

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }

        public Material sharedMaterial
        {
            get { return m_shared.Length > 0 ? m_shared[0] : null; }
            set { if (m_shared.Length == 0) m_shared = new Material[1]; else m_shared = (Material[])m_shared.Clone(); m_shared[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])m_shared.Clone(); }
            set { m_shared = value != null ? (Material[])value.Clone() : new Material[0]; }
        }
        // Reading gives the renderer its own copy of each material it does not own yet.
        public Material[] materials
        {
            get
            {
                if (m_owned == null) m_owned = new HashSet<Material>();
                for (int i = 0; i < m_shared.Length; i++)
                {
                    Material m = m_shared[i];
                    if (m == null || m_owned.Contains(m)) continue;
                    var copy = new Material(m) { name = m.name + " (Instance)" };
                    m_owned.Add(copy);
                    m_shared[i] = copy;
                }
                return (Material[])m_shared.Clone();
            }
            set
            {
                sharedMaterials = value;
                if (m_owned == null) m_owned = new HashSet<Material>();
                foreach (Material m in m_shared) if (m != null) m_owned.Add(m);
            }
        }
        public Material material
        {
            get { Material[] ms = materials; return ms.Length > 0 ? ms[0] : null; }
            set { sharedMaterial = value; if (m_owned == null) m_owned = new HashSet<Material>(); if (value != null) m_owned.Add(value); }
        }

        // A fixed world box when the host set one, else the local box (set, or the mesh's) carried into the world.
        public Bounds bounds
        {
            get
            {
                if (m_worldBounds.HasValue) return m_worldBounds.Value;
                Bounds? lb = m_localBounds ?? MeshBounds();
                if (!lb.HasValue) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 mn = lb.Value.min, mx = lb.Value.max;
                var b = new Bounds(m.MultiplyPoint3x4(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
                }
                return b;
            }
            set { m_worldBounds = value; }
        }
        public Bounds localBounds
        {
            get { return m_localBounds ?? MeshBounds() ?? default(Bounds); }
            set { m_localBounds = value; }
        }

        internal virtual Bounds? MeshBounds()
        {
            MeshFilter mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        internal override Bounds? MeshBounds() => sharedMesh != null ? sharedMesh.bounds : (Bounds?)null;
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        [NonSerialized] private Mesh m_own;
        // Reading gives the filter its own copy of the shared mesh.
        public Mesh mesh
        {
            // With no shared mesh this returns null. Unity instead creates a new empty mesh,
            // assigns it and returns it.
            get
            {
                if (sharedMesh != null && sharedMesh != m_own)
                {
                    m_own = Object.Instantiate(sharedMesh);
                    sharedMesh = m_own;
                }
                return sharedMesh;
            }
            set { sharedMesh = m_own = value; }
        }
    }

    public partial struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color32[] m_colors = new Color32[0];
        private BoneWeight[] m_boneWeights = new BoneWeight[0];
        private Matrix4x4[] m_bindposes = new Matrix4x4[0];
        // Eight UV channels of up to four components each.
        private Vector4[][] m_uv = new Vector4[8][];
        private List<int[]> m_sub = new List<int[]> { new int[0] };
        private Bounds m_bounds;

        public Mesh() { name = ""; }

        // Host-only setter: the engine's meshes are readable unless imported otherwise.
        public bool isReadable { get; set; } = true;
        /// <summary>
        /// Always 0 here, since this stub keeps no blend shapes. Unity reports the mesh's real
        /// count.
        /// </summary>
        public int blendShapeCount => 0;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get { return m_bounds; } set { m_bounds = value; } }

        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.CopyFrom(this);
            return m;
        }
        internal void CopyFrom(Mesh s)
        {
            m_vertices = (Vector3[])s.m_vertices.Clone();
            m_normals = (Vector3[])s.m_normals.Clone();
            m_tangents = (Vector4[])s.m_tangents.Clone();
            m_colors = (Color32[])s.m_colors.Clone();
            m_boneWeights = (BoneWeight[])s.m_boneWeights.Clone();
            m_bindposes = (Matrix4x4[])s.m_bindposes.Clone();
            m_uv = new Vector4[8][];
            for (int i = 0; i < 8; i++) m_uv[i] = s.m_uv[i] != null ? (Vector4[])s.m_uv[i].Clone() : null;
            m_sub = new List<int[]>();
            foreach (int[] t in s.m_sub) m_sub.Add((int[])t.Clone());
            m_bounds = s.m_bounds;
            isReadable = s.isReadable;
        }

        private void Readable()
        {
            if (!isReadable) throw new UnityException("Not allowed to access vertices on mesh '" + name + "' (isReadable is false)");
        }
        private T[] Out<T>(T[] a) { Readable(); return (T[])a.Clone(); }

        public Vector3[] vertices { get { return Out(m_vertices); } set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector3[] normals { get { return Out(m_normals); } set { m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); } }
        public Vector4[] tangents { get { return Out(m_tangents); } set { m_tangents = (Vector4[])(value ?? new Vector4[0]).Clone(); } }
        public Color32[] colors32 { get { return Out(m_colors); } set { m_colors = (Color32[])(value ?? new Color32[0]).Clone(); } }
        public BoneWeight[] boneWeights { get { return Out(m_boneWeights); } set { m_boneWeights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])m_bindposes.Clone(); } set { m_bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); } }

        public Vector2[] uv { get { return UV2(0); } set { SetUVs(0, value); } }
        private Vector2[] UV2(int ch)
        {
            Readable();
            return m_uv[ch] == null ? new Vector2[0] : Array.ConvertAll(m_uv[ch], v => (Vector2)v);
        }

        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(UV2(channel)); }
        public void GetUVs(int channel, List<Vector4> uvs)
        {
            Readable();
            uvs.Clear();
            if (m_uv[channel] != null) uvs.AddRange(m_uv[channel]);
        }
        private void SetUV(int channel, Vector4[] v) { m_uv[channel] = v != null && v.Length > 0 ? v : null; }
        public void SetUVs(int channel, Vector2[] uvs) { SetUV(channel, uvs == null ? null : Array.ConvertAll(uvs, v => (Vector4)v)); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUV(channel, uvs?.ConvertAll(v => (Vector4)v).ToArray()); }
        public void SetUVs(int channel, List<Vector4> uvs) { SetUV(channel, uvs?.ToArray()); }

        public void SetVertices(List<Vector3> v) { m_vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { m_normals = n.ToArray(); }
        public void SetTangents(List<Vector4> t) { m_tangents = t.ToArray(); }
        public void SetColors(List<Color32> c) { m_colors = c.ToArray(); }

        public bool HasVertexAttribute(VertexAttribute a)
        {
            switch (a)
            {
                case VertexAttribute.Position: return m_vertices.Length > 0;
                case VertexAttribute.Normal: return m_normals.Length > 0;
                case VertexAttribute.Tangent: return m_tangents.Length > 0;
                case VertexAttribute.Color: return m_colors.Length > 0;
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return m_boneWeights.Length > 0;
                default: return m_uv[a - VertexAttribute.TexCoord0] != null;
            }
        }

        // ---- Sub-meshes ----

        public int subMeshCount
        {
            get { return m_sub.Count; }
            set
            {
                while (m_sub.Count < value) m_sub.Add(new int[0]);
                if (m_sub.Count > value) m_sub.RemoveRange(value, m_sub.Count - value);
            }
        }
        // Every sub-mesh's triangles, one after the other; setting it makes a single sub-mesh.
        public int[] triangles
        {
            get
            {
                Readable();
                var l = new List<int>();
                foreach (int[] t in m_sub) l.AddRange(t);
                return l.ToArray();
            }
            set
            {
                m_sub = new List<int[]> { (int[])(value ?? new int[0]).Clone() };
                RecalculateBounds();
            }
        }
        public int[] GetTriangles(int submesh) { Readable(); return (int[])m_sub[submesh].Clone(); }
        public void SetTriangles(int[] t, int submesh) { SetTriangles(t, submesh, true); }
        public void SetTriangles(int[] t, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_sub.Count) throw new ArgumentException("Failed setting triangles. Submesh index is out of bounds.");
            foreach (int i in t) if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            m_sub[submesh] = (int[])t.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> t, int submesh) { SetTriangles(t.ToArray(), submesh, true); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) { SetTriangles(t.ToArray(), submesh, calculateBounds); }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += m_sub[i].Length;
            return new SubMeshDescriptor(start, m_sub[index].Length);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default(Bounds); return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            m_bounds = b;
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

    public enum LightType { Spot, Directional, Point, Area }
}
