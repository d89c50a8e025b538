/*
 * Gives one camera a menu-only look and can hand its settings back. MenuLookoutAtmosphere puts a
 * procedural sky on the camera's Skybox, sets linear horizon-coloured fog, scales the sun-shaft
 * strength down and drives a MenuDistanceBlur. That blur turns on a global volume on its own layer
 * and enables post-processing and depth on the camera. Both classes snapshot the settings they
 * override on the first Tick after being inactive and reapply their overrides on every Tick.
 * Suspend restores the snapshot, and Dispose suspends before destroying what was created.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Pritanor
{
    /// <summary>A menu-only distance-focus volume on the camera; its previous camera settings are restored on suspend.</summary>
    public sealed class MenuDistanceBlur : System.IDisposable
    {
        /// <summary>
        /// The volume object lives on this layer, so the camera only sees it while this bit is
        /// added to its volume mask.
        /// </summary>
        public const int VolumeLayer = 29;
        public const float StartDistance = 135f, EndDistance = 330f, Radius = 1.25f;

        readonly UniversalAdditionalCameraData data;
        readonly Volume volume;
        readonly VolumeProfile profile;
        /// <summary>
        /// Snapshot fields, meaningful only while active is true.
        /// </summary>
        LayerMask previousMask;
        bool previousPost, active;
        CameraOverrideOption previousDepth;

        public bool Active => active;

        /// <summary>
        /// Throws InvalidOperationException when the Resources profile cannot be loaded; the volume
        /// is created disabled until the first Tick.
        /// </summary>
        public MenuDistanceBlur(Camera camera)
        {
            data = camera.GetUniversalAdditionalCameraData();
            var volumeObject = new GameObject("Menu distance focus") { layer = VolumeLayer };
            volumeObject.hideFlags = HideFlags.HideAndDontSave;
            volumeObject.transform.SetParent(camera.transform, false);
            volume = volumeObject.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 100f;
            volume.enabled = false;
            profile = Resources.Load<VolumeProfile>("Art/MenuDistanceFocus");
            if (!profile) throw new System.InvalidOperationException("Menu distance-focus profile is missing.");
            volume.sharedProfile = profile;
        }

        public void Tick()
        {
            if (!data || !volume) return;
            if (!active)
            {
                // Captured only on the inactive-to-active change, so repeated ticks never save
                // their own overrides as the originals.
                previousMask = data.volumeLayerMask;
                previousPost = data.renderPostProcessing;
                previousDepth = data.requiresDepthOption;
                active = true;
            }
            // Built from the saved mask each time rather than the current one, so the result is
            // always the original plus layer 29.
            data.volumeLayerMask = previousMask | (1 << VolumeLayer);
            data.renderPostProcessing = true;
            data.requiresDepthOption = CameraOverrideOption.On;
            volume.enabled = true;
        }

        public void Suspend()
        {
            // Does nothing when inactive, so extra calls never reapply a stale snapshot.
            if (!active) return;
            active = false;
            if (volume) volume.enabled = false;
            if (data)
            {
                data.volumeLayerMask = previousMask;
                data.renderPostProcessing = previousPost;
                data.requiresDepthOption = previousDepth;
            }
        }

        public void Dispose()
        {
            Suspend();
            // Only the created object is destroyed; the profile is a loaded asset shared through
            // sharedProfile.
            if (volume) Destroy(volume.gameObject);
        }

        static void Destroy(Object item)
        {
            // DestroyImmediate outside play mode, where Destroy is not allowed.
            if (Application.isPlaying) Object.Destroy(item);
            else Object.DestroyImmediate(item);
        }
    }

    public sealed class MenuLookoutAtmosphere : System.IDisposable
    {
        public static readonly Color Horizon = new Color(.54f, .66f, .76f);
        /// <summary>
        /// Linear fog runs from 320 to 1150 units, and sun shafts play at 22% of their normal
        /// strength.
        /// </summary>
        public const float HazeStart = 320f, HazeEnd = 1150f, BeamMultiplier = .22f;

        readonly Camera camera;
        readonly ValeguardTimeOfDay lighting;
        readonly Skybox sky;
        /// <summary>
        /// True only when the constructor added the Skybox, so Dispose removes just that one.
        /// </summary>
        readonly bool ownedSky;
        readonly Material material;
        readonly MenuDistanceBlur blur;
        Material previousSky;
        bool active, previousSkyEnabled, previousFog;
        CameraClearFlags previousClear;
        FogMode previousMode;
        Color previousFogColor;
        float previousDensity, previousStart, previousEnd;

        public bool Active => active;
        public Material SkyMaterial => material;

        /// <summary>
        /// Throws if the camera or the sky shader is missing, and the blur throws if its profile
        /// is; an added Skybox starts disabled.
        /// </summary>
        public MenuLookoutAtmosphere(Camera view, ValeguardTimeOfDay day)
        {
            camera = view;
            lighting = day;
            var shader = Resources.Load<Shader>("Art/MenuLookoutSky");
            if (!camera || !shader) throw new System.InvalidOperationException("The lookout sky requires a camera and its sky shader.");
            sky = camera.GetComponent<Skybox>();
            if (!sky)
            {
                sky = camera.gameObject.AddComponent<Skybox>();
                ownedSky = true;
                sky.enabled = false;
            }
            material = new Material(shader) { name = "Castle lookout sky" };
            material.hideFlags = HideFlags.DontSave;
            blur = new MenuDistanceBlur(camera);
        }

        public void Tick()
        {
            if (!camera || !sky || !material) return;
            if (!active)
            {
                previousClear = camera.clearFlags;
                previousSky = sky.material;
                previousSkyEnabled = sky.enabled;
                previousFog = RenderSettings.fog;
                previousMode = RenderSettings.fogMode;
                previousFogColor = RenderSettings.fogColor;
                previousDensity = RenderSettings.fogDensity;
                previousStart = RenderSettings.fogStartDistance;
                previousEnd = RenderSettings.fogEndDistance;
                active = true;
            }
            sky.material = material;
            sky.enabled = true;
            camera.clearFlags = CameraClearFlags.Skybox;
            blur.Tick();
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = Horizon;
            RenderSettings.fogStartDistance = HazeStart;
            RenderSettings.fogEndDistance = HazeEnd;
            // Uses unscaled time so the clouds keep moving when Time.timeScale is zero.
            material.SetFloat("_CloudTime", Time.unscaledTime * .003f);
            var shafts = lighting != null ? lighting.SunShafts : null;
            // Computed from shafts.Strength rather than the material's current value, so calling
            // it every frame does not compound, e.g. 2.0 gives 0.44.
            if (shafts != null && shafts.Material) shafts.Material.SetFloat("_Strength", shafts.Strength * BeamMultiplier);
        }

        public void Suspend()
        {
            // Placed before the active check; the blur's own guard decides whether it has anything
            // to restore.
            blur.Suspend();
            if (!active) return;
            active = false;
            if (camera) camera.clearFlags = previousClear;
            if (sky)
            {
                sky.material = previousSky;
                sky.enabled = previousSkyEnabled;
            }
            RenderSettings.fog = previousFog;
            RenderSettings.fogMode = previousMode;
            RenderSettings.fogColor = previousFogColor;
            RenderSettings.fogDensity = previousDensity;
            RenderSettings.fogStartDistance = previousStart;
            RenderSettings.fogEndDistance = previousEnd;
            var shafts = lighting != null ? lighting.SunShafts : null;
            // Resets the material to the unscaled strength.
            if (shafts != null && shafts.Material) shafts.Material.SetFloat("_Strength", shafts.Strength);
        }

        public void Dispose()
        {
            Suspend();
            blur.Dispose();
            if (material) Destroy(material);
            // A Skybox the camera already had is left in place, with its material and enabled
            // state restored by Suspend.
            if (ownedSky && sky) Destroy(sky);
        }

        static void Destroy(Object value)
        {
            if (Application.isPlaying) Object.Destroy(value); else Object.DestroyImmediate(value);
        }
    }
}
