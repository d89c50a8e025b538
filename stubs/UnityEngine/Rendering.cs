// Stand-in for Unity's rendering types: keeps what is set, draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, BGRA32 = 20 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();

        public Shader() { }
        public Shader(string shaderName) { name = shaderName; }

        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        public int maximumLOD { get; set; } = -1;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;

        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (found)
            {
                if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader(name);
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = idNames.Count; ids[name] = id; idNames.Add(name); }
                return id;
            }
        }
        internal static string IDToName(int id) { lock (ids) return id >= 0 && id < idNames.Count ? idNames[id] : null; }

        static T Global<T>(int id) { lock (globals) return globals.TryGetValue(id, out var v) && v is T t ? t : default; }
        static void SetGlobal(int id, object value) { lock (globals) globals[id] = value; }
        public static void SetGlobalFloat(string name, float value) => SetGlobal(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => SetGlobal(id, value);
        public static void SetGlobalInt(string name, int value) => SetGlobal(PropertyToID(name), (float)value);
        public static void SetGlobalInt(int id, int value) => SetGlobal(id, (float)value);
        public static void SetGlobalInteger(string name, int value) => SetGlobal(PropertyToID(name), (float)value);
        public static void SetGlobalColor(string name, Color value) => SetGlobal(PropertyToID(name), new Vector4(value.r, value.g, value.b, value.a));
        public static void SetGlobalColor(int id, Color value) => SetGlobal(id, new Vector4(value.r, value.g, value.b, value.a));
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobal(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => SetGlobal(id, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => SetGlobal(PropertyToID(name), value);
        public static void SetGlobalTexture(string name, Texture value) => SetGlobal(PropertyToID(name), value);
        public static void SetGlobalTexture(int id, Texture value) => SetGlobal(id, value);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => SetGlobal(PropertyToID(name), (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(int id, Vector4[] values) => SetGlobal(id, (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(string name, List<Vector4> values) => SetGlobal(PropertyToID(name), values.ToArray());
        public static void SetGlobalFloatArray(string name, float[] values) => SetGlobal(PropertyToID(name), (float[])values.Clone());
        public static float GetGlobalFloat(string name) => Global<float>(PropertyToID(name));
        public static int GetGlobalInt(string name) => (int)Global<float>(PropertyToID(name));
        public static Vector4 GetGlobalVector(string name) => Global<Vector4>(PropertyToID(name));
        public static Color GetGlobalColor(string name) { var v = Global<Vector4>(PropertyToID(name)); return new Color(v.x, v.y, v.z, v.w); }
        public static Texture GetGlobalTexture(string name) => Global<Texture>(PropertyToID(name));
        public static Vector4[] GetGlobalVectorArray(string name) => Global<Vector4[]>(PropertyToID(name));
        public static void EnableKeyword(string keyword) { lock (globalKeywords) globalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (globalKeywords) globalKeywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (globalKeywords) return globalKeywords.Contains(keyword); }
    }

    // Shared property storage for Material and MaterialPropertyBlock, keyed by Shader.PropertyToID.
    sealed class ShaderPropertyStore
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        internal ShaderPropertyStore() { }
        internal T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        internal void Set(int id, object value) => values[id] = value;
        internal bool Has(int id) => values.ContainsKey(id);
        internal static int Id(string name) => Shader.PropertyToID(name);
        internal static Vector4 V(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        internal static Color C(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public class Material : Object
    {
        static readonly HashSet<string> litProperties = new HashSet<string> { "_BaseColor", "_Color", "_BaseMap", "_MainTex", "_Metallic", "_Smoothness", "_Glossiness", "_EmissionColor", "_EmissionMap", "_Cutoff", "_BumpMap", "_BumpScale", "_OcclusionMap", "_OcclusionStrength", "_SpecColor", "_Surface", "_Cull", "_ZWrite" };
        readonly ShaderPropertyStore store = new ShaderPropertyStore();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material() { shader = Shader.Find("Universal Render Pipeline/Lit"); }
        public Material(Shader shader) { this.shader = shader; if (shader != null) name = shader.name; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source);
            renderQueue = source.renderQueue; enableInstancing = source.enableInstancing; doubleSidedGI = source.doubleSidedGI;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int passCount => 1;

        public Color color
        {
            get => HasSet("_BaseColor") ? GetColor("_BaseColor") : HasSet("_Color") ? GetColor("_Color") : new Color(1f, 1f, 1f, 1f);
            set { SetColor("_Color", value); SetColor("_BaseColor", value); }
        }
        public Texture mainTexture
        {
            get => HasSet("_BaseMap") ? GetTexture("_BaseMap") : GetTexture("_MainTex");
            set { SetTexture("_MainTex", value); SetTexture("_BaseMap", value); }
        }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public string[] shaderKeywords
        {
            get { var r = new string[keywords.Count]; keywords.CopyTo(r); return r; }
            set { keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k); }
        }

        bool HasSet(string name) => store.Has(Shader.PropertyToID(name));
        public bool HasProperty(string name) => HasSet(name) || litProperties.Contains(name);
        public bool HasProperty(int id) => store.Has(id) || litProperties.Contains(Shader.IDToName(id) ?? "");
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasVector(string name) => HasProperty(name);

        public void SetFloat(string name, float value) => store.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => store.Set(id, value);
        public void SetInt(string name, int value) => store.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int id, int value) => store.Set(id, (float)value);
        public void SetInteger(string name, int value) => store.Set(Shader.PropertyToID(name), (float)value);
        public void SetInteger(int id, int value) => store.Set(id, (float)value);
        public void SetColor(string name, Color value) => store.Set(Shader.PropertyToID(name), ShaderPropertyStore.V(value));
        public void SetColor(int id, Color value) => store.Set(id, ShaderPropertyStore.V(value));
        public void SetVector(string name, Vector4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => store.Set(id, value);
        public void SetTexture(string name, Texture value) => store.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => store.Set(id, value);
        public void SetMatrix(string name, Matrix4x4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => store.Set(id, value);
        public void SetFloatArray(string name, float[] values) => store.Set(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetFloatArray(int id, float[] values) => store.Set(id, (float[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => store.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int id, Vector4[] values) => store.Set(id, (Vector4[])values.Clone());
        public void SetVectorArray(string name, List<Vector4> values) => store.Set(Shader.PropertyToID(name), values.ToArray());
        public void SetTextureScale(string name, Vector2 value) => store.Set(Shader.PropertyToID(name + "_ST.scale"), value);
        public void SetTextureOffset(string name, Vector2 value) => store.Set(Shader.PropertyToID(name + "_ST.offset"), value);

        public float GetFloat(string name) => store.Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int id) => store.Get<float>(id);
        public int GetInt(string name) => (int)store.Get<float>(Shader.PropertyToID(name));
        public int GetInt(int id) => (int)store.Get<float>(id);
        public int GetInteger(string name) => GetInt(name);
        public Color GetColor(string name) => ShaderPropertyStore.C(store.Get<Vector4>(Shader.PropertyToID(name)));
        public Color GetColor(int id) => ShaderPropertyStore.C(store.Get<Vector4>(id));
        public Vector4 GetVector(string name) => store.Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => store.Get<Vector4>(id);
        public Texture GetTexture(string name) => store.Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => store.Get<Texture>(id);
        public Matrix4x4 GetMatrix(string name) => store.Get<Matrix4x4>(Shader.PropertyToID(name));
        public float[] GetFloatArray(string name) => store.Get<float[]>(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(string name) => store.Get<Vector4[]>(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(string name) { int id = Shader.PropertyToID(name + "_ST.scale"); return store.Has(id) ? store.Get<Vector2>(id) : new Vector2(1f, 1f); }
        public Vector2 GetTextureOffset(string name) => store.Get<Vector2>(Shader.PropertyToID(name + "_ST.offset"));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetKeyword(string keyword, bool value) { if (value) keywords.Add(keyword); else keywords.Remove(keyword); }

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var kv in source.store.values) store.values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
            keywords.Clear(); foreach (var k in source.keywords) keywords.Add(k);
        }
        public bool SetPass(int pass) => true;
        public void SetShaderPassEnabled(string passName, bool enabled) { }
    }

    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        readonly ShaderPropertyStore store = new ShaderPropertyStore();
        public bool isEmpty => store.values.Count == 0;
        public void Clear() => store.values.Clear();
        public bool HasProperty(string name) => store.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => store.Has(id);
        public void SetFloat(string name, float value) => store.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => store.Set(id, value);
        public void SetInt(string name, int value) => store.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int id, int value) => store.Set(id, (float)value);
        public void SetColor(string name, Color value) => store.Set(Shader.PropertyToID(name), ShaderPropertyStore.V(value));
        public void SetColor(int id, Color value) => store.Set(id, ShaderPropertyStore.V(value));
        public void SetVector(string name, Vector4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => store.Set(id, value);
        public void SetTexture(string name, Texture value) => store.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => store.Set(id, value);
        public void SetMatrix(string name, Matrix4x4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => store.Set(id, value);
        public void SetFloatArray(string name, float[] values) => store.Set(Shader.PropertyToID(name), (float[])values.Clone());
        public void SetFloatArray(int id, float[] values) => store.Set(id, (float[])values.Clone());
        public void SetFloatArray(int id, List<float> values) => store.Set(id, values.ToArray());
        public void SetVectorArray(string name, Vector4[] values) => store.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int id, Vector4[] values) => store.Set(id, (Vector4[])values.Clone());
        public void SetVectorArray(string name, List<Vector4> values) => store.Set(Shader.PropertyToID(name), values.ToArray());
        public void SetVectorArray(int id, List<Vector4> values) => store.Set(id, values.ToArray());
        public void SetMatrixArray(int id, Matrix4x4[] values) => store.Set(id, (Matrix4x4[])values.Clone());
        public float GetFloat(string name) => store.Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int id) => store.Get<float>(id);
        public int GetInt(int id) => (int)store.Get<float>(id);
        public Color GetColor(string name) => ShaderPropertyStore.C(store.Get<Vector4>(Shader.PropertyToID(name)));
        public Color GetColor(int id) => ShaderPropertyStore.C(store.Get<Vector4>(id));
        public Vector4 GetVector(string name) => store.Get<Vector4>(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => store.Get<Vector4>(id);
        public Texture GetTexture(int id) => store.Get<Texture>(id);
        public Matrix4x4 GetMatrix(int id) => store.Get<Matrix4x4>(id);
        public float[] GetFloatArray(int id) => store.Get<float[]>(id);
        public Vector4[] GetVectorArray(string name) => store.Get<Vector4[]>(Shader.PropertyToID(name));
        public Vector4[] GetVectorArray(int id) => store.Get<Vector4[]>(id);
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            store.values.Clear();
            if (other != null) foreach (var kv in other.store.values) store.values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
        }
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] instanced = new bool[0];
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool isVisible => false;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool staticShadowCaster { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int lightmapIndex { get; set; } = -1;
        public Transform probeAnchor { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) { shared = new Material[1]; instanced = new bool[1]; } shared[0] = value; instanced[0] = false; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value == null ? new Material[0] : (Material[])value.Clone(); instanced = new bool[shared.Length]; }
        }
        public Material material
        {
            get
            {
                if (shared.Length == 0) return null;
                if (!instanced[0] && shared[0] != null) { shared[0] = Instance(shared[0]); instanced[0] = true; }
                return shared[0];
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < shared.Length; i++) if (!instanced[i] && shared[i] != null) { shared[i] = Instance(shared[i]); instanced[i] = true; }
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }
        static Material Instance(Material source) { var m = new Material(source); m.name = source.name + " (Instance)"; return m; }

        public void GetSharedMaterials(List<Material> result) { result.Clear(); result.AddRange(shared); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => block.CopyFrom(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
        public bool HasPropertyBlock() => !block.isEmpty;

        public virtual Bounds localBounds { get => LocalMeshBounds(); set { } }
        public virtual Bounds bounds
        {
            get
            {
                var local = LocalMeshBounds();
                var t = transform;
                if (t == null) return local;
                Matrix4x4 m = t.localToWorldMatrix;
                Vector3 c = local.center, e = local.extents;
                float cx = m.m00 * c.x + m.m01 * c.y + m.m02 * c.z + m.m03, cy = m.m10 * c.x + m.m11 * c.y + m.m12 * c.z + m.m13, cz = m.m20 * c.x + m.m21 * c.y + m.m22 * c.z + m.m23;
                float ex = Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z;
                float ey = Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z;
                float ez = Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z;
                return new Bounds(new Vector3(cx, cy, cz), new Vector3(ex * 2f, ey * 2f, ez * 2f));
            }
            set { }
        }
        internal virtual Bounds LocalMeshBounds() => default;
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        internal override Bounds LocalMeshBounds()
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : default;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalMeshBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared; bool instanced;
        public Mesh sharedMesh { get => shared; set { shared = value; instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (shared == null) { shared = new Mesh(); instanced = true; }
                else if (!instanced) { var copy = shared.Copy(); copy.name = shared.name + " Instance"; shared = copy; instanced = true; }
                return shared;
            }
            set => sharedMesh = value;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public LineRenderer() { }
        public int positionCount { get => points.Length; set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(points.Length, p.Length)); points = p; } }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { if (positions == null) return; if (positions.Length > points.Length) positionCount = positions.Length; Array.Copy(positions, points, positions.Length); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public bool generateLightingData { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public int positionCount => 0;
        public void Clear() { }
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Flare flare { get; set; }
    }

    public sealed class Flare : Object { }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public bool isReadable => true;
        public Vector2 texelSize => new Vector2(w > 0 ? 1f / w : 0f, h > 0 ? 1f / h : 0f);
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;
        public void IncrementUpdateCount() { updateCount++; }
        public uint updateCount { get; private set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        int mips = 1;
        static Texture2D white, black, gray, red, normal;

        Texture2D() : this(1, 1, TextureFormat.RGBA32, false, false) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D dimensions must be non-negative");
            w = width; h = height; format = textureFormat; linearColorSpace = linear;
            mips = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            pixels = new Color[width * height];
            // Unity fills a fresh texture with opaque white for RGBA-like formats; keep it simple and uniform.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear) { }

        public TextureFormat format { get; private set; }
        public bool linearColorSpace { get; }
        public override int width { get => w; set => throw new NotSupportedException("Texture2D width can't be set; use Reinitialize"); }
        public override int height { get => h; set => throw new NotSupportedException("Texture2D height can't be set; use Reinitialize"); }
        public override int mipmapCount => mips;
        public bool alphaIsTransparency { get; set; }

        static Texture2D Solid(ref Texture2D cache, Color c, string n)
        {
            if (cache == null) { cache = new Texture2D(4, 4, TextureFormat.RGBA32, false); for (int i = 0; i < 16; i++) cache.pixels[i] = c; cache.name = n; }
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref white, new Color(1f, 1f, 1f, 1f), "UnityWhite");
        public static Texture2D blackTexture => Solid(ref black, new Color(0f, 0f, 0f, 0f), "UnityBlack");
        public static Texture2D grayTexture => Solid(ref gray, new Color(0.5f, 0.5f, 0.5f, 0.5f), "UnityGrey");
        public static Texture2D redTexture => Solid(ref red, new Color(1f, 0f, 0f, 1f), "UnityRed");
        public static Texture2D normalTexture => Solid(ref normal, new Color(0.5f, 0.5f, 1f, 0.5f), "UnityNormalMap");

        int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (size <= 0) return 0;
            switch (mode)
            {
                case TextureWrapMode.Repeat: return ((i % size) + size) % size;
                case TextureWrapMode.Mirror: { int p = ((i % (2 * size)) + 2 * size) % (2 * size); return p < size ? p : 2 * size - 1 - p; }
                case TextureWrapMode.MirrorOnce: { int a = i < 0 ? -i - 1 : i; return Math.Min(a, size - 1); }
                default: return Math.Clamp(i, 0, size - 1);
            }
        }

        public Color GetPixel(int x, int y) => w == 0 || h == 0 ? default : pixels[Wrap(y, h, wrapModeV) * w + Wrap(x, w, wrapModeU)];
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * w - 0.5f, fy = v * h - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x0 + 1, y0), c = GetPixel(x0, y0 + 1), d = GetPixel(x0 + 1, y0 + 1);
            return new Color(
                (a.r * (1 - tx) + b.r * tx) * (1 - ty) + (c.r * (1 - tx) + d.r * tx) * ty,
                (a.g * (1 - tx) + b.g * tx) * (1 - ty) + (c.g * (1 - tx) + d.g * tx) * ty,
                (a.b * (1 - tx) + b.b * tx) * (1 - ty) + (c.b * (1 - tx) + d.b * tx) * ty,
                (a.a * (1 - tx) + b.a * tx) * (1 - ty) + (c.a * (1 - tx) + d.a * tx) * ty);
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color[] GetPixels(int mipLevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = pixels[(y + j) * w + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must match texture size (" + w + "x" + h + ")");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least blockWidth*blockHeight");
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => GetPixels32(0);
        public Color32[] GetPixels32(int miplevel) { var r = new Color32[pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = To32(pixels[i]); return r; }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must match texture size (" + w + "x" + h + ")");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel = 0)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) { var c = colors[j * blockWidth + i]; SetPixel(x + i, y + j, new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f)); }
        }
        public void Apply() { IncrementUpdateCount(); }
        public void Apply(bool updateMipmaps) { IncrementUpdateCount(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { IncrementUpdateCount(); }
        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mips > 1);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            w = width; h = height; this.format = format; pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);

        // The "screen" and every render texture are blank: what is read back is opaque black.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            int rw = (int)source.width, rh = (int)source.height;
            for (int y = 0; y < rh; y++) for (int x = 0; x < rw; x++) SetPixel(destX + x, destY + y, new Color(0f, 0f, 0f, 1f));
        }

        static byte B(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
        static Color32 To32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        bool HasAlpha => format != TextureFormat.RGB24 && format != TextureFormat.RGB565 && format != TextureFormat.R8 && format != TextureFormat.R16 && format != TextureFormat.DXT1 && format != TextureFormat.RHalf && format != TextureFormat.RFloat && format != TextureFormat.RG16 && format != TextureFormat.RGHalf && format != TextureFormat.RGFloat;

        public byte[] EncodeToPNG()
        {
            bool alpha = HasAlpha; int channels = alpha ? 4 : 3;
            var raw = new byte[h * (1 + w * channels)];
            int at = 0;
            for (int row = h - 1; row >= 0; row--)
            {
                raw[at++] = 0;
                for (int x = 0; x < w; x++)
                {
                    var c = pixels[row * w + x];
                    raw[at++] = B(c.r); raw[at++] = B(c.g); raw[at++] = B(c.b);
                    if (alpha) raw[at++] = B(c.a);
                }
            }
            return Png.Encode(w, h, alpha, raw);
        }
    }

    static class Png
    {
        static readonly uint[] table = MakeTable();
        static uint[] MakeTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        static uint Crc(byte[] data, int offset, int count, uint crc = 0xFFFFFFFFu)
        {
            for (int i = 0; i < count; i++) crc = table[(crc ^ data[offset + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
        static void BE(System.IO.Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            BE(s, (uint)data.Length);
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(t, 0, 4); s.Write(data, 0, data.Length);
            BE(s, Crc(data, 0, data.Length, Crc(t, 0, 4)) ^ 0xFFFFFFFFu);
        }
        internal static byte[] Encode(int width, int height, bool alpha, byte[] filteredRows)
        {
            var ms = new System.IO.MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            ihdr[0] = (byte)(width >> 24); ihdr[1] = (byte)(width >> 16); ihdr[2] = (byte)(width >> 8); ihdr[3] = (byte)width;
            ihdr[4] = (byte)(height >> 24); ihdr[5] = (byte)(height >> 16); ihdr[6] = (byte)(height >> 8); ihdr[7] = (byte)height;
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(ms, "IHDR", ihdr);
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) zs.Write(filteredRows, 0, filteredRows.Length);
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        bool created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public bool IsCreated() => created;
        public void DiscardContents() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            lock (pool)
                for (int i = 0; i < pool.Count; i++)
                {
                    var p = pool[i];
                    if (p.w == width && p.h == height && p.depth == depthBuffer && p.format == format && p.antiAliasing == antiAliasing) { pool.RemoveAt(i); return p; }
                }
            var rt = new RenderTexture(width, height, depthBuffer, format) { antiAliasing = antiAliasing, name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) lock (pool) if (!pool.Contains(temp)) pool.Add(temp); }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1)
        {
            var t = new Texture2D(Math.Max(1, Screen.width * superSize), Math.Max(1, Screen.height * superSize), TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0f, 0f, t.width, t.height), 0, 0);
            return t;
        }
        public static void CaptureScreenshot(string filename, int superSize = 1) => System.IO.File.WriteAllBytes(filename, CaptureScreenshotAsTexture(superSize).EncodeToPNG());
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat; matProps = null; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; layer = 0; camera = null;
            worldBounds = default; lightProbeUsage = LightProbeUsage.BlendProbes; reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            renderingLayerMask = 1; rendererPriority = 0; motionVectorMode = MotionVectorGenerationMode.Object; instanceID = 0;
        }
        public Material material;
        public MaterialPropertyBlock matProps;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public int layer;
        public Camera camera;
        public Bounds worldBounds;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
        public uint renderingLayerMask;
        public int rendererPriority;
        public MotionVectorGenerationMode motionVectorMode;
        public int instanceID;
    }

    public static class Graphics
    {
        static void Check(Mesh mesh, int submesh, int count = 0)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (submesh < 0 || submesh >= mesh.subMeshCount) throw new IndexOutOfRangeException("submeshIndex out of bounds");
            if (count > 1023) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to 1023.");
        }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) => Check(mesh, submeshIndex);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) => Check(mesh, submeshIndex);
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) => Check(mesh, submeshIndex);
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
            => Check(mesh, submeshIndex, count < 0 ? matrices.Length : count);
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
            => Check(mesh, submeshIndex, matrices.Count);
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) => Check(mesh, submeshIndex);
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged => Check(mesh, submeshIndex);
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged => Check(mesh, submeshIndex);
        // The game also passes RenderParams with 'ref', which C# 9 does not allow for 'in' parameters: these twins (told apart by a trailing optional flag) take it.
        public static void RenderMesh(ref RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null, bool byRef = true) => Check(mesh, submeshIndex);
        public static void RenderMeshInstanced<T>(ref RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0, bool byRef = true) where T : unmanaged => Check(mesh, submeshIndex);
        public static void RenderMeshInstanced<T>(ref RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0, bool byRef = true) where T : unmanaged => Check(mesh, submeshIndex);
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void CopyTexture(Texture src, Texture dst) { }
    }

    public sealed class LightProbeProxyVolume : Behaviour { }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static float ambientIntensity { get; set; } = 1f;
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f, 1f);
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static int defaultReflectionResolution { get; set; } = 128;
        public static float haloStrength { get; set; } = 0.5f;
        public static float flareStrength { get; set; } = 1f;
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static int shadowCascades { get; set; } = 4;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int globalTextureMipmapLimit { get; set; }
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static bool softParticles { get; set; } = true;
        public static int maxQueuedFrames { get; set; } = 2;
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int level = 5;
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = Math.Clamp(index, 0, names.Length - 1);
        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        static string cpu;
        public static string processorType
        {
            get
            {
                if (cpu != null) return cpu;
                string arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(), armVersion = null;
                try
                {
                    if (System.IO.File.Exists("/proc/cpuinfo"))
                        foreach (var line in System.IO.File.ReadLines("/proc/cpuinfo"))
                        {
                            int c = line.IndexOf(':'); if (c < 0) continue;
                            string key = line.Substring(0, c).Trim(), value = line.Substring(c + 1).Trim();
                            if (key == "model name" || key == "Model Name") return cpu = value;
                            if (key == "CPU architecture" && armVersion == null) armVersion = "ARMv" + value;
                        }
                }
                catch (Exception) { }
                return cpu = armVersion != null ? armVersion + " " + arch : arch;
            }
        }
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX : OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux : OperatingSystemFamily.Other;
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
        public static string deviceUniqueIdentifier => unsupportedIdentifier;
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "Unity Technologies";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static int graphicsDeviceID => 0;
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 50;
        public static bool graphicsMultiThreaded => false;
        public static bool graphicsUVStartsAtTop => false;
        public static bool supportsInstancing => true;
        public static bool supportsComputeShaders => false;
        public static bool supportsShadows => true;
        public static bool supportsAudio => true;
        public static int maxTextureSize => 16384;
        public static int supportedRenderTargetCount => 8;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public ulong firstSubmitTimestamp;
        public ulong cpuTimePresentCalled;
        public ulong cpuTimeFrameComplete;
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuMainThreadPresentWaitTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
        public float heightScale;
        public float widthScale;
        public uint syncInterval;
    }

    public static class FrameTimingManager
    {
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
        public static float GetVSyncsPerSecond() => 60f;
        public static ulong GetGpuTimerFrequency() => 0;
        public static ulong GetCpuTimerFrequency() => (ulong)System.Diagnostics.Stopwatch.Frequency;
    }
}
