// Stand-in for Unity's Camera: keeps what is set, draws nothing, and does real projection math with Unity's conventions.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TransparencySortMode { Default = 0, Perspective = 1, Orthographic = 2, CustomAxis = 3 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        float? aspectOverride;
        Rect viewport = new Rect(0f, 0f, 1f, 1f);

        public Camera() { lock (cameras) cameras.Add(this); }

        static IEnumerable<Camera> Live()
        {
            Camera[] snapshot;
            lock (cameras) { cameras.RemoveAll(c => c == null); snapshot = cameras.ToArray(); }
            foreach (var c in snapshot)
                if (c.gameObject != null && c.enabled && c.gameObject.activeInHierarchy) yield return c;
        }
        public static Camera main { get { foreach (var c in Live()) if (c.gameObject.tag == "MainCamera") return c; return null; } }
        public static Camera current => null;
        public static Camera[] allCameras { get { var r = new List<Camera>(Live()); r.Sort((a, b) => a.depth.CompareTo(b.depth)); return r.ToArray(); } }
        public static int allCamerasCount => allCameras.Length;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public DepthTextureMode depthTextureMode { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public bool usePhysicalProperties { get; set; }
        public Vector2 lensShift { get; set; }
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public float focalLength
        {
            get => (float)(sensorSize.y * 0.5 / Math.Tan(fieldOfView * Math.PI / 360.0));
            set => fieldOfView = (float)(2.0 * Math.Atan(sensorSize.y * 0.5 / value) * 180.0 / Math.PI);
        }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool stereoEnabled => false;

        int ScreenW => targetTexture != null ? targetTexture.width : Math.Max(1, Screen.width);
        int ScreenH => targetTexture != null ? targetTexture.height : Math.Max(1, Screen.height);

        public Rect rect
        {
            get => viewport;
            set
            {
                float x0 = Math.Clamp(value.xMin, 0f, 1f), y0 = Math.Clamp(value.yMin, 0f, 1f);
                float x1 = Math.Clamp(value.xMax, 0f, 1f), y1 = Math.Clamp(value.yMax, 0f, 1f);
                viewport = new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
            }
        }
        public Rect pixelRect
        {
            get => new Rect(viewport.x * ScreenW, viewport.y * ScreenH, viewport.width * ScreenW, viewport.height * ScreenH);
            set => rect = new Rect(value.x / ScreenW, value.y / ScreenH, value.width / ScreenW, value.height / ScreenH);
        }
        public int pixelWidth => (int)Math.Round(viewport.width * ScreenW);
        public int pixelHeight => (int)Math.Round(viewport.height * ScreenH);
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public float aspect
        {
            get { if (aspectOverride.HasValue) return aspectOverride.Value; var r = pixelRect; return r.height > 0f ? r.width / r.height : 1f; }
            set => aspectOverride = value;
        }
        public void ResetAspect() => aspectOverride = null;

        Vector2 Shift => usePhysicalProperties && !orthographic ? lensShift : new Vector2(0f, 0f);
        float TanHalf => (float)Math.Tan(fieldOfView * Math.PI / 360.0);

        // Camera space here is Unity's transform space: +x right, +y up, +z forward (along transform.forward).
        Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = ToLocal(position);
            if (orthographic)
                return new Vector3(0.5f + l.x / (2f * orthographicSize * aspect), 0.5f + l.y / (2f * orthographicSize), l.z);
            float t = TanHalf; Vector2 s = Shift;
            return new Vector3(0.5f + l.x / (2f * t * aspect * l.z) - s.x, 0.5f + l.y / (2f * t * l.z) - s.y, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            if (orthographic)
                return ToWorld(new Vector3((position.x - 0.5f) * 2f * orthographicSize * aspect, (position.y - 0.5f) * 2f * orthographicSize, z));
            float t = TanHalf; Vector2 s = Shift;
            return ToWorld(new Vector3((position.x - 0.5f + s.x) * 2f * t * aspect * z, (position.y - 0.5f + s.y) * 2f * t * z, z));
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.width != 0f ? (position.x - r.x) / r.width : 0f, r.height != 0f ? (position.y - r.y) / r.height : 0f, position.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            if (orthographic)
            {
                Vector3 origin = new Vector3((position.x - 0.5f) * 2f * orthographicSize * aspect, (position.y - 0.5f) * 2f * orthographicSize, nearClipPlane);
                return new Ray(ToWorld(origin), transform.rotation * new Vector3(0f, 0f, 1f));
            }
            float t = TanHalf; Vector2 s = Shift;
            Vector3 dir = new Vector3((position.x - 0.5f + s.x) * 2f * t * aspect, (position.y - 0.5f + s.y) * 2f * t, 1f);
            return new Ray(ToWorld(dir * nearClipPlane), transform.rotation * dir);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector2 position) => ScreenPointToRay(new Vector3(position.x, position.y, 0f));

        public void Render() { }
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; depth = other.depth; cullingMask = other.cullingMask; backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags; rect = other.rect; usePhysicalProperties = other.usePhysicalProperties; lensShift = other.lensShift; targetTexture = other.targetTexture;
        }
    }
}
