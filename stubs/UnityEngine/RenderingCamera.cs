// Stand-in for Unity's Camera: keeps what is set, draws nothing, and does real projection math with Unity's conventions.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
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

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool usePhysicalProperties { get; set; }
        public Vector2 lensShift { get; set; }
        public RenderTexture targetTexture { get; set; }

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
        public int pixelHeight => (int)Math.Round(viewport.height * ScreenH);
        public float aspect
        {
            get { if (aspectOverride.HasValue) return aspectOverride.Value; var r = pixelRect; return r.height > 0f ? r.width / r.height : 1f; }
            set => aspectOverride = value;
        }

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

        /// <summary>
        /// Render is empty in this stub, so nothing is drawn and targetTexture is never filled,
        /// unlike Unity, where Render draws the camera's view into its target at once.
        /// </summary>
        public void Render() { }
    }
    public static class GeometryUtility
    {
        // Unity's order: left, right, bottom, top, near, far; normals point into the frustum.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            float n = camera.nearClipPlane, f = camera.farClipPlane;
            Vector3 C(float x, float y, float z) => camera.ViewportToWorldPoint(new Vector3(x, y, z));
            Vector3 n00 = C(0, 0, n), n10 = C(1, 0, n), n01 = C(0, 1, n), n11 = C(1, 1, n);
            Vector3 f00 = C(0, 0, f), f10 = C(1, 0, f), f01 = C(0, 1, f), f11 = C(1, 1, f);
            Vector3 centre = (n00 + n11 + f00 + f11) * 0.25f;
            Plane P(Vector3 a, Vector3 b, Vector3 c)
            {
                var plane = new Plane(Vector3.Cross(b - a, c - a), a);
                return plane.GetDistanceToPoint(centre) < 0f ? new Plane(-plane.normal, a) : plane;
            }
            planes[0] = P(n00, n01, f00); planes[1] = P(n10, f10, n11); planes[2] = P(n00, f00, n10);
            planes[3] = P(n01, n11, f01); planes[4] = P(n00, n10, n01); planes[5] = P(f00, f01, f10);
        }
    }
}
