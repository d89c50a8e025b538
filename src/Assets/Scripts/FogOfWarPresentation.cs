/*
 * Keeps a 96 by 110 grid of reveal values drawn from a SharedExploration and feathers its edges
 * with a distance transform. Each frame it eases the shown values toward that target and uploads
 * them to a texture. A Universal Render Pipeline render-graph pass then draws the camera colour
 * through a mist material. Initialize must give the camera before Tick can turn active, and Tick
 * is then called every frame. The last instance to tick while active becomes the static owner that
 * other code reads through ActiveExploration and IsVisible.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Pritanor
{
    /// <summary>
    /// Runs in edit mode too, which is why OnDestroy picks Destroy or DestroyImmediate by
    /// Application.isPlaying.
    /// </summary>
    [ExecuteAlways]
    public sealed class FogOfWarPresentation : MonoBehaviour
    {
        /// <summary>
        /// Time in seconds for a cell to fade fully between 0 and 1. Each settling tick moves a
        /// cell by the clamped deltaTime divided by this value.
        /// </summary>
        public const float RevealSeconds = 0.8f;
        /// <summary>
        /// Only one instance is published at a time. Tick claims it while active, and Tick,
        /// OnDisable and OnDestroy release it only if this instance holds it.
        /// </summary>
        private static FogOfWarPresentation owner;
        public static SharedExploration ActiveExploration => owner != null && owner.active && owner.isActiveAndEnabled ? owner.exploration : null;
        /// <summary>
        /// With no active owner, every point counts as visible.
        /// </summary>
        public static bool IsVisible(Vector3 point) => ActiveExploration == null || ActiveExploration.IsRevealed(point);
        public Texture2D RevealTexture { get; private set; }
        public int TextureUploads { get; private set; }
        public bool Active => active;
        public int RenderedPasses { get; private set; }

        Camera view;
        Material material;
        MistPass pass;
        SharedExploration exploration;
        Color32[] pixels;
        /// <summary>
        /// Every array uses index row * 96 + column. reveal holds the values shown now, target
        /// holds the feathered goal, and distance is scratch space measured in cells.
        /// </summary>
        float[] reveal, target, distance;
        /// <summary>
        /// Records whether the exploration reports each cell revealed. Upload writes the green
        /// channel only for these cells.
        /// </summary>
        bool[] known;
        float sinceUpload;
        bool active, settling;
        /// <summary>
        /// A value of -1 never matches a real revision, so the next active Tick rebuilds the
        /// targets.
        /// </summary>
        int revision = -1;
        bool textureDirty;
        /// <summary>
        /// Subscribes on every call, because Subscribe is safe to repeat. Resources are created
        /// only once, guarded by material. Throws if the shader resource cannot be loaded.
        /// </summary>
        public void Initialize(Camera camera)
        {
            view = camera; Subscribe();
            if (material != null)
                return;
            Shader shader = Resources.Load<Shader>("Art/ExplorationMist");
            if (shader == null) throw new InvalidOperationException("Exploration mist shader is missing.");
            material = new Material(shader) { name = "Valeguard shared exploration mist", hideFlags = HideFlags.HideAndDontSave };
            // A linear texture (last argument true) with no mipmaps, matching the grid size used
            // by every array below.
            RevealTexture = new Texture2D(96, 110, TextureFormat.RGBA32, false, true) { name = "Shared exploration visibility", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            const int pixelCount = 96 * 110;
            pixels = new Color32[pixelCount]; reveal = new float[pixelCount]; target = new float[pixelCount]; distance = new float[pixelCount]; known = new bool[pixelCount];
            material.SetTexture("_RevealTex", RevealTexture);
            // Two offsets and two reciprocals. 480 / 96 and 550 / 110 both give 5, so the grid
            // keeps the same cell extent on both axes.
            material.SetVector("_RevealBounds", new Vector4(-240f, -330f, 1f / 480f, 1f / 550f));
            material.SetFloat("_FriendlyRearClearZ", 125f);
            // The pass holds this instance so it can read active and count RenderedPasses.
            pass = new MistPass(this, material);
        }
        /// <summary>
        /// restarted is true when the previous tick was inactive or the exploration object changed.
        /// It forces reveal to snap to target and the texture to upload at once.
        /// </summary>
        public void Tick(SharedExploration state, bool running, float deltaTime)
        {
            bool restarted = !active || exploration != state;
            // Active only with running true, a state, the component enabled and a camera from
            // Initialize.
            active = running && state != null && isActiveAndEnabled && view != null;
            if (!active)
            {
                // Going inactive gives up ownership and sets revision to -1, so the next active
                // tick rebuilds from scratch.
                if (owner == this) owner = null;
                exploration = null; revision = -1;
                return;
            }
            // Recreates the material, texture and pass if they are gone while the camera is still
            // set.
            if (material == null)
                Initialize(view);
            owner = this; exploration = state;
            if (restarted || revision != state.Revision)
            {
                revision = state.Revision; settling = false;
                BuildFeather(state);
                for (int row = 0; row < 110; row++)
                    for (int column = 0; column < 96; column++)
                    {
                        int index = row * 96 + column;
                        // A restart shows the new targets at once. Otherwise cells keep their
                        // current value and fade toward the new target.
                        if (restarted) reveal[index] = target[index];
                        if (reveal[index] != target[index]) settling = true;
                    }
                textureDirty = true;
            }
            if (settling)
            {
                settling = false;
                // deltaTime is clamped to 0.1 so a long frame cannot jump. At 0.016 the step is
                // 0.02, so a full fade takes about 50 ticks. At 0.5 the step is only 0.125.
                float amount = Mathf.Clamp(deltaTime, 0f, .1f) / RevealSeconds;
                for (int index = 0; index < reveal.Length; index++)
                {
                    reveal[index] = Mathf.MoveTowards(reveal[index], target[index], amount);
                    // MoveTowards lands exactly on the target, so settling turns false once every
                    // cell has arrived.
                    if (reveal[index] != target[index]) settling = true;
                }
                textureDirty = true;
            }
            sinceUpload += Mathf.Max(0f, deltaTime);
            // While fading, uploads are held to about 30 per second. A restart uploads at once,
            // and so does the end of a fade, so the final values always reach the texture.
            if (textureDirty && (restarted || sinceUpload >= 1f / 30f || !settling)) Upload();
        }
        /// <summary>
        /// Two-pass chamfer distance transform, with weight 1 for straight neighbours and 1.414214
        /// for diagonals. It then maps each cell's distance to a target opacity.
        /// </summary>
        void BuildFeather(SharedExploration state)
        {
            const int columns = 96, rows = 110;
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    // Revealed cells start at distance 0. Others start at 10000, which is larger
                    // than any path across the grid.
                    int index = row * columns + column; known[index] = state.IsCellRevealed(column, row); distance[index] = known[index] ? 0f : 10000f;
                }
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    int index = row * columns + column; float value = distance[index];
                    // The forward pass reads only neighbours already visited: left, up, up-left
                    // and up-right.
                    if (column > 0) value = Mathf.Min(value, distance[index - 1] + 1f);
                    if (row > 0)
                    {
                        value = Mathf.Min(value, distance[index - columns] + 1f);
                        if (column > 0) value = Mathf.Min(value, distance[index - columns - 1] + 1.414214f); if (column + 1 < columns) value = Mathf.Min(value, distance[index - columns + 1] + 1.414214f);
                    }
                    distance[index] = value;
                }
            for (int row = rows - 1; row >= 0; row--)
                for (int column = columns - 1; column >= 0; column--)
                {
                    // The backward pass mirrors it with right, down, down-left and down-right, so
                    // distances spread in every direction.
                    int index = row * columns + column; float value = distance[index]; if (column + 1 < columns) value = Mathf.Min(value, distance[index + 1] + 1f);
                    if (row + 1 < rows)
                    {
                        value = Mathf.Min(value, distance[index + columns] + 1f);
                        if (column > 0) value = Mathf.Min(value, distance[index + columns - 1] + 1.414214f); if (column + 1 < columns) value = Mathf.Min(value, distance[index + columns + 1] + 1.414214f);
                    }
                    // blend = (5d - 5) / 20. At d ≤ 1 this gives target 1, at d = 3 it gives
                    // SmoothStep(0.5) = 0.5, and at d ≥ 5 it gives target 0. The feather therefore
                    // spans cells 1 to 5 away from revealed ground.
                    distance[index] = value; float blend = Mathf.Clamp01((value * 5f - 5f) / 20f); target[index] = 1f - Mathf.SmoothStep(0f, 1f, blend);
                }
        }
        /// <summary>
        /// Red holds reveal quantised to a byte, so 1 gives 255 and 0.2 gives 51. Green repeats
        /// that value only for known cells and is 0 elsewhere. Alpha is always 255.
        /// </summary>
        void Upload()
        {
            for (int index = 0; index < pixels.Length; index++)
            {
                byte value = (byte)Mathf.RoundToInt(reveal[index] * 255f);
                pixels[index] = new Color32(value, known[index] ? value : (byte)0, 0, 255);
            }
            RevealTexture.SetPixels32(pixels);
            // Apply(false, false) skips mipmaps and keeps the texture readable for later
            // SetPixels32 calls.
            RevealTexture.Apply(false, false); TextureUploads++; textureDirty = false; sinceUpload = 0f;
        }
        /// <summary>
        /// Removing before adding keeps a single registration however often Initialize and OnEnable
        /// run.
        /// </summary>
        void Subscribe()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
        }
        void OnEnable() => Subscribe();
        /// <summary>
        /// Clears state so the next Tick after re-enabling counts as restarted.
        /// </summary>
        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            active = false; exploration = null; revision = -1; if (owner == this) owner = null;
        }
        /// <summary>
        /// Enqueues the pass only for the owning instance's own camera, only for Game cameras, and
        /// only while active.
        /// </summary>
        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            if (!active || !isActiveAndEnabled || owner != this || camera != view || camera.cameraType != CameraType.Game || pass == null) return;
            camera.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(pass);
        }
        void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            if (owner == this) owner = null;
            if (material != null) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
            if (RevealTexture != null) { if (Application.isPlaying) Destroy(RevealTexture); else DestroyImmediate(RevealTexture); }
        }

        /// <summary>
        /// Runs before transparents and asks for the depth texture. It requires an intermediate
        /// colour texture so the camera colour is not the back buffer.
        /// </summary>
        private sealed class MistPass : ScriptableRenderPass
        {
            private readonly FogOfWarPresentation owner;
            private readonly Material material;

            public MistPass(FogOfWarPresentation owner, Material material)
            {
                this.owner = owner;
                this.material = material;
                renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;
                ConfigureInput(ScriptableRenderPassInput.Depth);
                requiresIntermediateTexture = true;
            }

            /// <summary>
            /// Does nothing when the target is the back buffer or there is no valid depth texture.
            /// Otherwise it blits the camera colour through material pass 0 into a new texture of
            /// the same description. Setting cameraColor to that output makes later passes,
            /// including transparents, draw on the misted image.
            /// </summary>
            public override void RecordRenderGraph(RenderGraph graph, ContextContainer context)
            {
                if (!owner.active)
                    return;
                UniversalResourceData resources = context.Get<UniversalResourceData>();
                if ((resources.isActiveTargetBackBuffer || !resources.cameraDepthTexture.IsValid()))
                    return;
                TextureHandle source = resources.activeColorTexture;
                TextureDesc destination = graph.GetTextureDesc(source);
                destination.name = "Valeguard exploration mist"; destination.clearBuffer = false;
                TextureHandle output = graph.CreateTexture(destination);
                using var builder = graph.AddRasterRenderPass<Data>("Valeguard shared exploration mist", out Data data);
                data.Source = source; data.Material = material;
                builder.UseTexture(source, AccessFlags.Read);
                builder.UseTexture(resources.cameraDepthTexture, AccessFlags.Read);
                builder.SetRenderAttachment(output, 0, AccessFlags.Write);
                // Scale (1, 1) and offset 0 sample the whole source. The lambda reads its Data
                // argument rather than captured fields.
                builder.SetRenderFunc((Data pass, RasterGraphContext frame) => Blitter.BlitTexture(frame.cmd, pass.Source, new Vector4(1f, 1f, 0f, 0f), pass.Material, 0));
                resources.cameraColor = output;
                owner.RenderedPasses++;
            }

            /// <summary>
            /// Per-pass data that the render graph hands to the render function when it executes.
            /// </summary>
            private sealed class Data
            {
                public TextureHandle Source;
                public Material Material;
            }
        }
    }
}
