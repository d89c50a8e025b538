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
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        public Shader() { }
        public Shader(string shaderName) { name = shaderName; }

        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Any non-null name gives a shader here, created and cached on first request. Unity
        /// returns null for a shader it cannot find.
        /// </summary>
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
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count;
                return id;
            }
        }

        static void SetGlobal(int id, object value) { lock (globals) globals[id] = value; }
        public static void SetGlobalInt(string name, int value) => SetGlobal(PropertyToID(name), (float)value);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => SetGlobal(PropertyToID(name), (Vector4[])values.Clone());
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
            renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }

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

        bool HasSet(string name) => store.Has(Shader.PropertyToID(name));
        /// <summary>
        /// Gives true for any property set on this material, or named in a fixed list of URP Lit
        /// names, whatever the shader. Unity asks the material's shader instead.
        /// </summary>
        public bool HasProperty(string name) => HasSet(name) || litProperties.Contains(name);

        public void SetFloat(string name, float value) => store.Set(Shader.PropertyToID(name), value);
        public void SetInt(string name, int value) => store.Set(Shader.PropertyToID(name), (float)value);
        public void SetColor(string name, Color value) => store.Set(Shader.PropertyToID(name), ShaderPropertyStore.V(value));
        public void SetVector(string name, Vector4 value) => store.Set(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => store.Set(Shader.PropertyToID(name), value);
        public void SetVectorArray(string name, Vector4[] values) => store.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int id, Vector4[] values) => store.Set(id, (Vector4[])values.Clone());

        /// <summary>
        /// An unset property reads as 0 here, and likewise as a zero colour or a null texture.
        /// Unity gives the shader's default value instead.
        /// </summary>
        public float GetFloat(string name) => store.Get<float>(Shader.PropertyToID(name));
        public int GetInt(string name) => (int)store.Get<float>(Shader.PropertyToID(name));
        public Color GetColor(string name) => ShaderPropertyStore.C(store.Get<Vector4>(Shader.PropertyToID(name)));
        public Texture GetTexture(string name) => store.Get<Texture>(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void CopyPropertiesFromMaterial(Material source)
        {
            foreach (var kv in source.store.values) store.values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
            keywords.Clear(); foreach (var k in source.keywords) keywords.Add(k);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly ShaderPropertyStore store = new ShaderPropertyStore();
        public void Clear() => store.values.Clear();
        public bool HasProperty(string name) => store.Has(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => store.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => store.Set(id, value);
        public void SetInt(string name, int value) => store.Set(Shader.PropertyToID(name), (float)value);
        public void SetColor(string name, Color value) => store.Set(Shader.PropertyToID(name), ShaderPropertyStore.V(value));
        public void SetVector(int id, Vector4 value) => store.Set(id, value);
        public void SetTexture(string name, Texture value) => store.Set(Shader.PropertyToID(name), value);
        public void SetVectorArray(string name, Vector4[] values) => store.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int id, Vector4[] values) => store.Set(id, (Vector4[])values.Clone());
        public float GetFloat(string name) => store.Get<float>(Shader.PropertyToID(name));
        public int GetInt(int id) => (int)store.Get<float>(id);
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool[] instanced = new bool[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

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

        /// <summary>
        /// The setter ignores its value, and so does the bounds setter below. In Unity, setting
        /// localBounds or bounds overrides the computed bounds.
        /// </summary>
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
        /// <summary>
        /// Every renderer other than MeshRenderer, LineRenderer included, reports empty bounds at
        /// the local origin. Unity computes them from the drawn geometry, such as a line's points.
        /// </summary>
        internal virtual Bounds LocalMeshBounds() => default;
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalMeshBounds()
        {
            var filter = GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : default;
        }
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
        public int positionCount { get => points.Length; set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(points.Length, p.Length)); points = p; } }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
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
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public Flare flare { get; set; }
    }

    public sealed class Flare : Object { }

    public class Texture : Object
    {
        protected int w, h;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;

        Texture2D() : this(1, 1, TextureFormat.RGBA32, false, false) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D dimensions must be non-negative");
            w = width; h = height; format = textureFormat;
            pixels = new Color[width * height];
            // Unity fills a fresh texture with opaque white for RGBA-like formats; keep it simple and uniform.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
        }

        public TextureFormat format { get; private set; }
        public override int width { get => w; set => throw new NotSupportedException("Texture2D width can't be set; use Reinitialize"); }
        public override int height { get => h; set => throw new NotSupportedException("Texture2D height can't be set; use Reinitialize"); }

        static Texture2D Solid(ref Texture2D cache, Color c, string n)
        {
            if (cache == null) { cache = new Texture2D(4, 4, TextureFormat.RGBA32, false); for (int i = 0; i < 16; i++) cache.pixels[i] = c; cache.name = n; }
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref white, new Color(1f, 1f, 1f, 1f), "UnityWhite");

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must match texture size (" + w + "x" + h + ")");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public Color32[] GetPixels32() { var r = new Color32[pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = To32(pixels[i]); return r; }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Array size must match texture size (" + w + "x" + h + ")");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height)
        {
            w = width; h = height; pixels = new Color[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, 1f, 1f, 1f);
            return true;
        }

        // The "screen" and every render texture are blank: what is read back is opaque black.
        public void ReadPixels(Rect source, int destX, int destY)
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
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; this.depth = depth; this.format = format; }
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        /// <summary>
        /// Create allocates nothing and always reports success, and Release frees nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            lock (pool)
                for (int i = 0; i < pool.Count; i++)
                {
                    var p = pool[i];
                    if (p.w == width && p.h == height && p.depth == depthBuffer && p.format == format) { pool.RemoveAt(i); return p; }
                }
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        /// <summary>
        /// A texture handed back stays in the pool until a GetTemporary call with matching size,
        /// depth and format takes it. Unity frees temporaries that go unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) lock (pool) if (!pool.Contains(temp)) pool.Add(temp); }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Leaves the target untouched, whereas Unity copies the current screen into it.
        /// </summary>
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat; matProps = null; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; layer = 0; camera = null;
            lightProbeUsage = LightProbeUsage.BlendProbes; reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        }
        public Material material;
        public MaterialPropertyBlock matProps;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public int layer;
        public Camera camera;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;
    }

    public static class Graphics
    {
        static void Check(Mesh mesh, int submesh, int count = 0)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (submesh < 0 || submesh >= mesh.subMeshCount) throw new IndexOutOfRangeException("submeshIndex out of bounds");
            if (count > 1023) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to 1023.");
        }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
            => Check(mesh, submeshIndex, count < 0 ? matrices.Length : count);
        public static void RenderMesh(ref RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld) => Check(mesh, submeshIndex);
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged => Check(mesh, submeshIndex);
        // The game also passes RenderParams with 'ref', which C# 9 does not allow for 'in' parameters: this twin (told apart by a trailing optional flag) takes it.
        public static void RenderMeshInstanced<T>(ref RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0, bool byRef = true) where T : unmanaged => Check(mesh, submeshIndex);
    }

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
        public static Light sun { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        static string cpu;
        /// <summary>
        /// The value is read from the model name line of /proc/cpuinfo. Where that file or line is
        /// missing, the result is only the runtime's architecture name, prefixed with an ARM
        /// version when the file lists one. Unity reports the processor model on every platform.
        /// The result is computed once and cached.
        /// </summary>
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
        public static string graphicsDeviceName => "Null Device";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static bool graphicsUVStartsAtTop => false;
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp;
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    public static class FrameTimingManager
    {
        /// <summary>
        /// Frame timing is reported as unsupported, and GetLatestTimings fills nothing and gives 0.
        /// Unity returns real timings where the platform supports them.
        /// </summary>
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
