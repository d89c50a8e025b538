// Stand-in for Unity's physics queries: ray casts with real intersection against the box and mesh colliders
// that the game creates. No rigid bodies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        protected Collider() { All.Add(this); }
        public bool enabled { get; set; } = true;
        // Intersection in the collider's local space; t is the local ray parameter.
        internal abstract bool Intersect(Vector3 origin, Vector3 direction, float maxT, out float t, out Vector3 normal);
        internal abstract void LocalBounds(out Vector3 min, out Vector3 max);

        // World matrices and bounds, kept while no transform and no local bounds have changed.
        int cachedVersion = -1; Vector3 cachedMin, cachedMax;
        internal Matrix4x4 ToWorld, ToLocal;
        internal Vector3 WorldMin, WorldMax;
        internal void Refresh()
        {
            LocalBounds(out Vector3 min, out Vector3 max);
            if (cachedVersion == Transform.Version && min == cachedMin && max == cachedMax) return;
            cachedVersion = Transform.Version; cachedMin = min; cachedMax = max;
            ToWorld = transform.localToWorldMatrix; ToLocal = ToWorld.inverse;
            WorldMin = Vector3.positiveInfinity; WorldMax = -Vector3.positiveInfinity;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 p = ToWorld.MultiplyPoint3x4(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z));
                WorldMin = Vector3.Min(WorldMin, p); WorldMax = Vector3.Max(WorldMax, p);
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void LocalBounds(out Vector3 min, out Vector3 max) { min = center - size * 0.5f; max = center + size * 0.5f; }

        internal override bool Intersect(Vector3 o, Vector3 d, float maxT, out float t, out Vector3 normal) =>
            Slab(center - size * 0.5f, center + size * 0.5f, o, d, maxT, out t, out normal);

        internal static bool Slab(Vector3 min, Vector3 max, Vector3 o, Vector3 d, float maxT, out float t, out Vector3 normal)
        {
            float near = 0f, far = maxT; int axis = -1; float sign = 0f;
            t = 0; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > near) { near = t1; axis = i; sign = s; }
                far = Mathf.Min(far, t2);
                if (near > far) return false;
            }
            t = near;
            if (axis >= 0) { Vector3 n = Vector3.zero; n[axis] = sign; normal = n; } else normal = -d.normalized;
            return true;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // Triangles binned on a grid over the mesh's local x/z extent, so long thin queries test few triangles.
        sealed class Shape
        {
            public Vector3[] source, v; public int[] tri; public int count; public Vector3 min, max;
            public const int Cells = 48; public List<int>[] grid = new List<int>[Cells * Cells];
            public int Cell(float value, float lo, float hi) => Mathf.Clamp((int)((value - lo) / Mathf.Max(1e-6f, hi - lo) * Cells), 0, Cells - 1);
        }
        static readonly ConditionalWeakTable<Mesh, Shape> shapes = new ConditionalWeakTable<Mesh, Shape>();
        static int stamp;
        static int[] seen = new int[0];

        static Shape ShapeOf(Mesh mesh)
        {
            if (shapes.TryGetValue(mesh, out Shape s) && s.source == mesh.VertexArray && s.tri.Length == mesh.IndexTotal) return s;
            Vector3[] vertices = mesh.vertices; int[] triangles = mesh.triangles;
            s = new Shape { source = mesh.VertexArray, v = vertices, tri = triangles, count = triangles.Length / 3 };
            s.min = s.max = vertices.Length > 0 ? vertices[0] : Vector3.zero;
            foreach (Vector3 p in vertices) { s.min = Vector3.Min(s.min, p); s.max = Vector3.Max(s.max, p); }
            for (int i = 0; i < s.count; i++)
            {
                Vector3 a = vertices[triangles[i * 3]], b = vertices[triangles[i * 3 + 1]], c = vertices[triangles[i * 3 + 2]];
                int x0 = s.Cell(Mathf.Min(a.x, Mathf.Min(b.x, c.x)), s.min.x, s.max.x), x1 = s.Cell(Mathf.Max(a.x, Mathf.Max(b.x, c.x)), s.min.x, s.max.x);
                int z0 = s.Cell(Mathf.Min(a.z, Mathf.Min(b.z, c.z)), s.min.z, s.max.z), z1 = s.Cell(Mathf.Max(a.z, Mathf.Max(b.z, c.z)), s.min.z, s.max.z);
                for (int x = x0; x <= x1; x++) for (int z = z0; z <= z1; z++) (s.grid[x * Shape.Cells + z] ??= new List<int>()).Add(i);
            }
            shapes.AddOrUpdate(mesh, s);
            return s;
        }

        internal override void LocalBounds(out Vector3 min, out Vector3 max)
        {
            Shape s = sharedMesh == null ? null : ShapeOf(sharedMesh);
            min = s == null ? Vector3.zero : s.min; max = s == null ? Vector3.zero : s.max;
        }

        internal override bool Intersect(Vector3 o, Vector3 d, float maxT, out float t, out Vector3 normal)
        {
            t = float.MaxValue; normal = Vector3.zero;
            if (sharedMesh == null) return false;
            Shape s = ShapeOf(sharedMesh);
            if (s.count == 0) return false;
            // Clip the ray to the mesh bounds (slightly grown) before walking the grid.
            Vector3 lo = s.min - Vector3.one * 0.005f, hi = s.max + Vector3.one * 0.005f;
            if (!BoxCollider.Slab(lo, hi, o, d, maxT, out float enter, out _)) return false;
            float exit = maxT;
            for (int i = 0; i < 3; i++)
                if (Mathf.Abs(d[i]) > 1e-12f)
                    exit = Mathf.Min(exit, Mathf.Max((lo[i] - o[i]) / d[i], (hi[i] - o[i]) / d[i]));
            Vector3 p0 = o + d * enter, p1 = o + d * exit;
            int cx0 = s.Cell(Mathf.Min(p0.x, p1.x), s.min.x, s.max.x), cx1 = s.Cell(Mathf.Max(p0.x, p1.x), s.min.x, s.max.x);
            int cz0 = s.Cell(Mathf.Min(p0.z, p1.z), s.min.z, s.max.z), cz1 = s.Cell(Mathf.Max(p0.z, p1.z), s.min.z, s.max.z);
            if (seen.Length < s.count) seen = new int[s.count];
            stamp++;
            bool hit = false;
            for (int x = cx0; x <= cx1; x++)
                for (int z = cz0; z <= cz1; z++)
                {
                    List<int> cell = s.grid[x * Shape.Cells + z];
                    if (cell == null) continue;
                    foreach (int i in cell)
                    {
                        if (seen[i] == stamp) continue;
                        seen[i] = stamp;
                        Vector3 a = s.v[s.tri[i * 3]], b = s.v[s.tri[i * 3 + 1]], c = s.v[s.tri[i * 3 + 2]];
                        Vector3 e1 = b - a, e2 = c - a, pv = Vector3.Cross(d, e2);
                        float det = Vector3.Dot(e1, pv);
                        // Only near-parallel triangles are skipped, so faces are hit from either
                        // side. With Physics.queriesHitBackfaces at its default of false, Unity
                        // does not hit mesh-collider triangles from behind.
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        float inv = 1f / det;
                        Vector3 tv = o - a;
                        float u = Vector3.Dot(tv, pv) * inv;
                        if (u < 0f || u > 1f) continue;
                        Vector3 qv = Vector3.Cross(tv, e1);
                        float w = Vector3.Dot(d, qv) * inv;
                        if (w < 0f || u + w > 1f) continue;
                        float at = Vector3.Dot(e2, qv) * inv;
                        if (at < 0f || at > maxT || at >= t) continue;
                        t = at; normal = Vector3.Cross(e1, e2).normalized; hit = true;
                    }
                }
            return hit;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Does nothing here, unlike Unity, which applies pending transform changes to the physics
        /// scene. Each query in this stub instead calls Refresh, which rereads the matrices
        /// whenever Transform.Version has changed.
        /// </summary>
        public static void SyncTransforms() { }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = ~0,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// The default mask ~0 includes the Ignore Raycast layer, which Unity's default of
        /// Physics.DefaultRaycastLayers leaves out. queryTriggerInteraction is ignored, because no
        /// collider here is a trigger.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            Collider.All.RemoveAll(c => c.destroyed);
            foreach (Collider c in Collider.All)
            {
                GameObject g = c.gameObject;
                if (!c.enabled || !g.activeInHierarchy || ((1 << g.layer) & layerMask) == 0) continue;
                c.Refresh();
                float maxT = float.IsPositiveInfinity(maxDistance) ? float.MaxValue : maxDistance;
                if (!BoxCollider.Slab(c.WorldMin - Vector3.one * 0.01f, c.WorldMax + Vector3.one * 0.01f, origin, direction, maxT, out _, out _)) continue;
                Matrix4x4 toWorld = c.ToWorld, toLocal = c.ToLocal;
                Vector3 lo = toLocal.MultiplyPoint3x4(origin), ld = toLocal.MultiplyVector(direction);
                if (ld.sqrMagnitude < 1e-24f) continue;
                // The transform is affine, so the local parameter t is also the world distance along the ray.
                if (!c.Intersect(lo, ld, maxT, out float t, out Vector3 n)) continue;
                hits.Add(new RaycastHit { point = origin + direction * t, normal = toWorld.MultiplyVector(n).normalized, distance = t, collider = c });
            }
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }
    }
}
