// Stand-in for Unity's render pipeline types (UnityEngine.Rendering, URP, RenderGraph): keeps what is set, renders nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, WebGPU = 25 }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Nothing in this stub raises this event, unlike Unity, whose render pipeline raises it
        /// before each camera renders.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    public class ContextContainer : IDisposable
    {
        readonly Dictionary<Type, object> items = new Dictionary<Type, object>();
        /// <summary>
        /// Get creates and stores a new item for a type that is not yet present, whereas Unity's
        /// ContextContainer throws for a type that was never created.
        /// </summary>
        public T Get<T>() where T : class, new() { if (!items.TryGetValue(typeof(T), out var v)) items[typeof(T)] = v = new T(); return (T)v; }
        public T Create<T>() where T : class, new() { var v = new T(); items[typeof(T)] = v; return v; }
        public bool Contains<T>() where T : class, new() => items.ContainsKey(typeof(T));
        public void Dispose() => items.Clear();
    }

    public class RasterCommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Dispose() { }
    }

    public static class Blitter
    {
        /// <summary>
        /// The body is empty, so nothing is blitted, unlike Unity, which draws the source into the
        /// bound render target with the given material and pass.
        /// </summary>
        public static void BlitTexture(RasterCommandBuffer cmd, RenderGraphModule.TextureHandle source, Vector4 scaleBias, Material material, int pass) { }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }
    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public T value { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class MinFloatParameter : FloatParameter { public float min; public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; } }
    public class ClampedFloatParameter : FloatParameter { public float min, max; public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
        public void SetAllOverridesTo(bool state)
        {
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has(typeof(T))) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.SetAllOverridesTo(overrides);
            components.Add(c);
            return c;
        }
        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));
        public bool Has(Type type) { foreach (var c in components) if (c.GetType() == type) return true; return false; }
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
        internal VolumeProfile Copy()
        {
            var p = CreateInstance<VolumeProfile>(); p.name = name + " (Instance)";
            foreach (var c in components)
            {
                var copy = (VolumeComponent)Activator.CreateInstance(c.GetType(), true);
                copy.active = c.active;
                foreach (var f in c.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                    if (f.GetValue(c) is VolumeParameter src && f.GetValue(copy) is VolumeParameter dst)
                    {
                        dst.overrideState = src.overrideState;
                        var vp = src.GetType().GetProperty("value"); vp?.SetValue(dst, vp.GetValue(src));
                    }
                p.components.Add(copy);
            }
            return p;
        }
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile instance;
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        public VolumeProfile profile
        {
            get
            {
                if (instance == null) { instance = sharedProfile != null ? sharedProfile.Copy() : ScriptableObject.CreateInstance<VolumeProfile>(); }
                return instance;
            }
            set => instance = value;
        }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags] public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, WriteAll = 6, ReadWrite = 3 }

    public struct TextureHandle
    {
        internal int id;
        public bool IsValid() => id != 0;
    }

    public struct TextureDesc
    {
        public int width, height;
        public string name;
        public bool clearBuffer;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public TextureDesc(int width, int height) : this() { this.width = width; this.height = height; name = ""; }
    }

    public class RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; } = new RasterCommandBuffer();
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public interface IRasterRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public class RenderGraph
    {
        readonly Dictionary<int, TextureDesc> textures = new Dictionary<int, TextureDesc>();
        int next;
        public string name { get; set; } = "RenderGraph";

        public TextureHandle CreateTexture(in TextureDesc desc) { var h = new TextureHandle { id = ++next }; textures[h.id] = desc; return h; }
        public TextureDesc GetTextureDesc(in TextureHandle texture) => textures.TryGetValue(texture.id, out var d) ? d : new TextureDesc(Math.Max(1, Screen.width), Math.Max(1, Screen.height));
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            return new RasterBuilder();
        }

        // Records the pass; nothing is ever executed since nothing is drawn.
        sealed class RasterBuilder : IRasterRenderGraphBuilder
        {
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            /// <summary>
            /// The render function is dropped here, so pass code never runs, unlike Unity's render
            /// graph, which keeps it and calls it when the pass executes.
            /// </summary>
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    using UnityEngine.Rendering.RenderGraphModule;

    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150, AfterRenderingPrePasses = 200,
        BeforeRenderingGbuffer = 210, AfterRenderingGbuffer = 220, BeforeRenderingDeferredLights = 230, AfterRenderingDeferredLights = 240,
        BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350, AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550, AfterRenderingPostProcessing = 600, AfterRendering = 1000
    }
    [Flags] public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }

    public class UniversalResourceData : ContextItem
    {
        public bool isActiveTargetBackBuffer { get; set; }
        /// <summary>
        /// This stub always returns cameraColor, while URP returns the back-buffer color when the
        /// active target is the back buffer.
        /// </summary>
        public TextureHandle activeColorTexture => cameraColor;
        public TextureHandle cameraColor { get; set; }
        public TextureHandle cameraDepthTexture { get; set; }
    }
    public abstract class ContextItem { public virtual void Reset() { } }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public bool requiresIntermediateTexture { get; set; }
        public ScriptableRenderPassInput input { get; private set; }
        public void ConfigureInput(ScriptableRenderPassInput passInput) => input = passInput;
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract class ScriptableRenderer
    {
        /// <summary>
        /// Enqueued passes are only stored, and nothing here calls their RecordRenderGraph, unlike
        /// URP, which records each enqueued pass while rendering the camera.
        /// </summary>
        readonly List<ScriptableRenderPass> queued = new List<ScriptableRenderPass>();
        public void EnqueuePass(ScriptableRenderPass pass) { if (pass != null) queued.Add(pass); }
        internal IReadOnlyList<ScriptableRenderPass> QueuedPasses => queued;
    }
    public sealed class UniversalRenderer : ScriptableRenderer { }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool stopNaN { get; set; }
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public LayerMask volumeLayerMask { get; set; } = 1;
        /// <summary>
        /// Each camera data gets its own new renderer here, while in URP this returns the renderer
        /// that the camera uses from the pipeline asset.
        /// </summary>
        public ScriptableRenderer scriptableRenderer { get; } = new UniversalRenderer();
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
        public bool IsActive() => mode.value != TonemappingMode.None;
    }
    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { } }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public MinFloatParameter clamp = new MinFloatParameter(65472f, 0f);
        public ColorParameter tint = new ColorParameter(new Color(1f, 1f, 1f, 1f));
    }
}

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject { }
}
