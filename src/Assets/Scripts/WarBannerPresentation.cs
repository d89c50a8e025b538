/*
 * Builds and animates a standard on a pole as one procedural mesh, either as a shadow-casting army
 * banner or as a tinted placement ghost. Create builds the mesh and this instance's own materials
 * once, then leaves the object inactive. Show snaps it to terrain height and activates it, or
 * hides it. Update rewrites vertex positions from a stored rest pose about twenty times a second
 * using per-vertex flutter weights, so only the cloth moves. Colors come from a six-entry palette
 * indexed the same way as the submeshes, and OnDestroy frees the mesh and materials this component
 * created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    public sealed class WarBannerPresentation : MonoBehaviour
    {
        private CanyonTerrain map;
        private Mesh mesh;
        private Material[] materials;
        /// <summary>
        /// rest holds the unanimated vertex positions, posed is the buffer that Update rewrites
        /// each tick, and flutter holds one weight per vertex in the same order.
        /// </summary>
        private Vector3[] rest;
        private Vector3[] posed;
        private float[] flutter;
        private Color ownerColor;
        private bool ghost;
        /// <summary>
        /// This starts true, matching the default argument of Show, so a first Show with valid true
        /// does not recolor.
        /// </summary>
        private bool valid = true;
        private float nextClothUpdate;

        /// <summary>
        /// Build runs before the object is deactivated, so a new banner stays hidden until Show
        /// receives a finite point.
        /// </summary>
        public static WarBannerPresentation Create(Transform parent, CanyonTerrain map, Color ownerColor, bool ghost = false)
        {
            GameObject holder = new GameObject(ghost ? "War flag placement preview" : "Army war standard");
            holder.transform.SetParent(parent, false);
            WarBannerPresentation banner = holder.AddComponent<WarBannerPresentation>();
            banner.map = map;
            banner.ownerColor = ownerColor;
            banner.ghost = ghost;
            banner.Build();
            holder.SetActive(false);
            return banner;
        }

        public void Show(Vector3 groundPoint, bool visible = true, bool valid = true)
        {
            // A NaN or infinite coordinate forces the banner to hide instead of moving it to an
            // unusable position.
            visible &= IsFinite(groundPoint.x) && IsFinite(groundPoint.y) && IsFinite(groundPoint.z);
            if (!visible)
            {
                gameObject.SetActive(false);
                return;
            }
            // Only the height comes from the terrain. x and z are kept, and the 0.04 offset lifts
            // the base just above the ground surface.
            if (map != null) groundPoint.y = map.GroundHeight(groundPoint);
            transform.position = groundPoint + Vector3.up * 0.04f;
            // Colors are rebuilt only when validity changes, so calling Show every frame with the
            // same flag writes nothing to the materials.
            if (this.valid != valid)
            {
                this.valid = valid;
                UpdateColors();
            }
            gameObject.SetActive(true);
        }

        public void SetOwnerColor(Color color)
        {
            if (ownerColor == color) return;
            ownerColor = color;
            UpdateColors();
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void Build()
        {
            // The ghost prefers Art/Range and the full banner prefers Art/PaletteShader, and both
            // fall back to Art/Range. If that is also missing, materials and mesh stay null, so
            // Update and UpdateColors return at once and nothing renders.
            Material source = Resources.Load<Material>(ghost ? "Art/Range" : "Art/PaletteShader");
            if (source == null) source = Resources.Load<Material>("Art/Range");
            if (source == null)
            {
                Debug.LogError("War banner needs the retained Art/Range material.");
                return;
            }
            // Each banner clones its own six materials, so recoloring one banner leaves the shared
            // asset and other banners unchanged. Index 1 (gold) gets the higher smoothness and
            // metallic values.
            materials = new Material[6];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = new Material(source) { name = "War standard surface " + i };
                if (materials[i].HasProperty("_BaseMap")) materials[i].SetTexture("_BaseMap", Texture2D.whiteTexture);
                if (materials[i].HasProperty("_Smoothness")) materials[i].SetFloat("_Smoothness", i == 1 ? 0.55f : 0.15f);
                if (materials[i].HasProperty("_Metallic")) materials[i].SetFloat("_Metallic", i == 1 ? 0.60f : 0f);
            }
            // These indices pick both the submesh and the palette entry in UpdateColors, so their
            // order must match that palette.
            const int mat = 0, gold = 1, teal = 2, cream = 3, owner = 4, stone = 5;
            List<Vector3> vertices = new List<Vector3>();
            List<float> cloth = new List<float>();
            List<int>[] triangles = new List<int>[6];
            for (int i = 0; i < triangles.Length; i++) triangles[i] = new List<int>();
            // The pole, base, collars and crossbar are boxes. The crossbar, centred at x 1.31 with
            // width 2.73, spans about x -0.05 to 2.68, which covers the cloth's x range of 0.14 to
            // 2.57.
            Box(vertices, cloth, triangles[mat], new Vector3(0, 2.73f, 0), new Vector3(0.14f, 5.46f, 0.14f));
            Box(vertices, cloth, triangles[stone], new Vector3(0, 0.12f, 0), new Vector3(0.76f, 0.24f, 0.66f));
            Box(vertices, cloth, triangles[gold], new Vector3(0, 0.28f, 0), new Vector3(0.26f, 0.15f, 0.26f));
            Box(vertices, cloth, triangles[gold], new Vector3(0, 4.98f, 0), new Vector3(0.24f, 0.14f, 0.24f));
            Box(vertices, cloth, triangles[gold], new Vector3(1.31f, 5.18f, 0), new Vector3(2.73f, 0.12f, 0.12f));
            Box(vertices, cloth, triangles[gold], new Vector3(0, 5.44f, 0), new Vector3(0.26f, 0.19f, 0.26f));
            Vector3 p0 = new Vector3(0.0f, 5.91f, 0f);
            Vector3 p1 = new Vector3(-0.18f, 5.50f, -0.13f);
            Vector3 p2 = new Vector3(0.18f, 5.50f, -0.13f);
            Vector3 p3 = new Vector3(0.18f, 5.50f, 0.13f);
            Vector3 p4 = new Vector3(-0.18f, 5.50f, 0.13f);
            // Four triangles from apex p0 to a small rectangle form a pyramid finial. Tri gives
            // these vertices flutter weight 0, so the finial stays still.
            Tri(vertices, cloth, triangles[gold], p1, p0, p2);
            Tri(vertices, cloth, triangles[gold], p2, p0, p3);
            Tri(vertices, cloth, triangles[gold], p3, p0, p4);
            Tri(vertices, cloth, triangles[gold], p4, p0, p1);
            // Each of the 20 by 16 cells adds 8 vertices as two quads with opposite winding, so
            // both sides render and RecalculateNormals never averages front and back normals
            // together. That gives 2560 cloth vertices, plus 144 from six boxes and 12 from the
            // finial, for 2716 in total, below the 65535 limit of a 16-bit index buffer.
            const int columns = 20, rows = 16;
            for (int column = 0; column < columns; column++)
                for (int row = 0; row < rows; row++)
                {
                    float plateau = (column + .5f) / columns;
                    float height = (row + .5f) / rows;
                    // Column 0 (the pole edge) and the top row are gold trim, columns 17 to 19 use
                    // the owner color, and all other cells are teal.
                    int material = column == 0 || row == rows - 1 ? gold : column >= 17 ? owner : teal;
                    // mx and my place the cell centre in emblem space around (0.43, 0.57) of the
                    // cloth. A teal cell turns cream inside a circle of radius 0.26 (0.0676 is
                    // 0.26 squared), a vertical bar or a horizontal bar. For example, column 8,
                    // row 9 gives mx of about -0.014 and my of about 0.051, which is inside the
                    // circle, so the cell is cream.
                    float mx = (plateau - .43f) * 2.7f, my = (height - .57f) * 2.15f;
                    bool avalon = mx * mx + my * my < .0676f;
                    bool sword = Mathf.Abs(mx) < .07f && my > -.65f && my < .52f;
                    bool cross = Mathf.Abs(my) < .055f && Mathf.Abs(mx) < .49f;
                    if (material == teal && (avalon || sword || cross)) material = cream;
                    float u0 = column / (float)columns, u1 = (column + 1) / (float)columns;
                    float v0 = row / (float)rows, v1 = (row + 1) / (float)rows;
                    int before = vertices.Count;
                    ClothPoint(vertices, cloth, u0, v0);
                    ClothPoint(vertices, cloth, u1, v0);
                    ClothPoint(vertices, cloth, u1, v1);
                    ClothPoint(vertices, cloth, u0, v1);
                    QuadIndices(triangles[material], before);
                    before = vertices.Count;
                    ClothPoint(vertices, cloth, u0, v1);
                    ClothPoint(vertices, cloth, u1, v1);
                    ClothPoint(vertices, cloth, u1, v0);
                    ClothPoint(vertices, cloth, u0, v0);
                    QuadIndices(triangles[material], before);
                }
            // rest keeps the original layout, and posed starts as a separate copy for Update to
            // overwrite.
            rest = vertices.ToArray();
            posed = (Vector3[])rest.Clone();
            flutter = cloth.ToArray();
            mesh = new Mesh { name = "War standard with bounded cloth flutter" };
            mesh.MarkDynamic();
            mesh.vertices = rest;
            mesh.subMeshCount = triangles.Length;
            for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            // The ghost neither casts nor receives shadows. The real banner casts two-sided
            // shadows so the thin cloth shadows from either face.
            renderer.shadowCastingMode = ghost ? ShadowCastingMode.Off : ShadowCastingMode.TwoSided;
            renderer.receiveShadows = !ghost;
            UpdateColors();
        }

        /// <summary>
        /// Maps u (0 at the pole, 1 at the free edge) and v (0 at the bottom, 1 at the top) onto a
        /// 2.43 by 2.17 rectangle starting at x 0.14, y 2.93. In the lowest 8 percent of the
        /// height, the bottom edge is lifted in a peak at u 0.5: by 0.27 at v 0, fading to 0 at v
        /// 0.08 and at u 0.25 or 0.75. The weight is 0 along the pole edge; at u 1 it is 1.0 when v
        /// is 0 and 0.2 when v is 1, so the lower outer corner moves most.
        /// </summary>
        private static void ClothPoint(List<Vector3> points, List<float> weights, float u, float v)
        {
            float droop = v < .08f ? Mathf.Max(0, 1 - Mathf.Abs(u - .5f) * 4) * .27f * (1 - v / .08f) : 0;
            points.Add(new Vector3(.14f + u * 2.43f, 2.93f + v * 2.17f + droop, .03f));
            weights.Add(u * (1 - v) * .8f + u * .2f);
        }

        private void Update()
        {
            // The 0.05 s throttle uses unscaled time, so the flutter continues while the time
            // scale is zero.
            if (mesh == null || Time.unscaledTime < nextClothUpdate) return;
            nextClothUpdate = Time.unscaledTime + 0.05f;
            float phase = Time.unscaledTime * 2.8f;
            for (int i = 0; i < posed.Length; i++)
            {
                Vector3 point = rest[i];
                float weight = flutter[i];
                // Two sine waves travel along x and are scaled by each vertex's weight: up to 0.16
                // in z and 0.025 in y. Vertices with zero weight never move.
                point.z += Mathf.Sin(phase - point.x * 2.9f + point.y * .35f) * .16f * weight;
                point.y += Mathf.Sin(phase * .83f - point.x * 2.3f) * .025f * weight;
                posed[i] = point;
            }
            mesh.vertices = posed;
            mesh.RecalculateNormals();
            // Fixed bounds replace RecalculateBounds on each tick. They span about x -0.35 to
            // 2.75, y -0.07 to 6.03 and z -0.5 to 0.5, which covers the finial top at 5.91 and the
            // cloth's z range of 0.03 plus or minus 0.16.
            mesh.bounds = new Bounds(new Vector3(1.2f, 2.98f, 0), new Vector3(3.1f, 6.1f, 1f));
        }

        private void UpdateColors()
        {
            if (materials == null) return;
            // The entries line up with the submesh constants in Build, and entry 4 is the current
            // owner color.
            Color[] palette = { new Color(.13f, .18f, .20f), new Color(.78f, .57f, .23f), new Color(.08f, .36f, .36f), new Color(.94f, .91f, .76f), ownerColor, new Color(.36f, .40f, .36f) };
            for (int i = 0; i < materials.Length; i++)
            {
                Color color = palette[i];
                // A valid ghost blends 28 percent toward the owner color and an invalid one 72
                // percent toward red. Alpha is forced to 1 either way.
                if (ghost) color = valid ? Color.Lerp(color, ownerColor, .28f) : Color.Lerp(color, new Color(1f, .12f, .08f), .72f);
                color.a = 1;
                materials[i].color = color;
                // Both the legacy color and _BaseColor are set, so a shader reading either one
                // picks up the tint.
                if (materials[i].HasProperty("_BaseColor")) materials[i].SetColor("_BaseColor", color);
            }
        }

        private static void Tri(List<Vector3> v, List<float> w, List<int> t, Vector3 a, Vector3 b, Vector3 c)
        {
            int n = v.Count;
            v.Add(a); v.Add(b); v.Add(c);
            w.Add(0); w.Add(0); w.Add(0);
            t.Add(n); t.Add(n + 1); t.Add(n + 2);
        }

        /// <summary>
        /// The two triangles (n, n+1, n+2) and (n, n+2, n+3) cover four consecutive vertices. When
        /// both is true, the reversed pair is added as well.
        /// </summary>
        private static void QuadIndices(List<int> t, int n, bool both = false)
        {
            t.Add(n); t.Add(n + 1); t.Add(n + 2); t.Add(n); t.Add(n + 2); t.Add(n + 3);
            if (both) { t.Add(n + 2); t.Add(n + 1); t.Add(n); t.Add(n + 3); t.Add(n + 2); t.Add(n); }
        }

        /// <summary>
        /// Each of the six faces gets its own four corner vertices, 24 per box, so normals stay
        /// flat per face instead of being averaged across edges.
        /// </summary>
        private static void Box(List<Vector3> v, List<float> w, List<int> t, Vector3 center, Vector3 size)
        {
            Vector3 h = size * .5f;
            Vector3[] c = {
                center + new Vector3(-h.x, -h.y, -h.z), center + new Vector3(h.x, -h.y, -h.z), center + new Vector3(h.x, h.y, -h.z), center + new Vector3(-h.x, h.y, -h.z),
                center + new Vector3(-h.x, -h.y, h.z), center + new Vector3(h.x, -h.y, h.z), center + new Vector3(h.x, h.y, h.z), center + new Vector3(-h.x, h.y, h.z)
            };
            int[] faces = { 0,3,2,1, 5,6,7,4, 4,7,3,0, 1,2,6,5, 3,7,6,2, 4,0,1,5 };
            for (int f = 0; f < faces.Length; f += 4)
            {
                int n = v.Count;
                for (int i = 0; i < 4; i++) { v.Add(c[faces[f + i]]); w.Add(0); }
                QuadIndices(t, n);
            }
        }

        /// <summary>
        /// This component created the mesh and materials, so it destroys them itself.
        /// DestroyImmediate is used outside play mode, where Destroy is not allowed.
        /// </summary>
        private void OnDestroy()
        {
            if (mesh != null)
            {
                if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh);
            }
            if (materials != null) foreach (Material material in materials)
                if (material != null)
                {
                    if (Application.isPlaying) Destroy(material); else DestroyImmediate(material);
                }
        }
    }
}
