/*
 * Builds the valley's shared material palette and the low-level mesh primitives that the other
 * CanyonTerrain parts use to make scenery. CreatePalette fills the name-keyed palette; AddMaterial
 * picks a shader and attaches the cached SurfaceVariation texture to world surfaces; and
 * blight-eligible materials get four decay tiers cloned from them. Box, Rock, Cylinder, Cone,
 * Ring, Ribbon and WornTrail add geometry to a Group's per-material batches, which Emit then turns
 * into meshes, renderers and colliders. The distance helpers measure against Routes and Slots, and
 * Rock records placement obstacles while recordingObstacles is set.
 */
using Unity.Collections;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    // A contained stone valley, not an endless canyon. Every professional-demo
    // route, altar approach, spawn ledge, build pit and terrace is derived from
    // one coordinate plan and each asset carries its own mesh collider.
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        /// <summary>
        /// Base colours must all be added before the tier loop, because each tier is mixed from the
        /// "char" and "blightCrack" entries looked up by name.
        /// </summary>
        void CreatePalette()
        {
            AddMaterial("deep", "101f29"); AddMaterial("stoneDark", "263d48"); AddMaterial("stone", "405761"); AddMaterial("stoneLight", "697c7d");
            AddMaterial("ground", "60824f"); AddMaterial("roadEdge", "a3895c"); AddMaterial("road", "bf9c68"); AddMaterial("roadStone", "d0b184");
            AddMaterial("trailEarth", "978263"); AddMaterial("trailDust", "92926b"); AddMaterial("trailVerge", "6f8354"); AddMaterial("trailJunction", "b29c72"); AddMaterial("trailJunctionSoft", "9d996d"); AddMaterial("trailSupport", "574536");
            AddMaterial("pad", "394d53"); AddMaterial("gold", "d7b35e"); AddMaterial("goldStone", "a89261"); AddMaterial("roof", "216967");
            AddMaterial("roofLight", "368784"); AddMaterial("banner", "24a79c"); AddMaterial("wood", "574536"); AddMaterial("pine", "19473e"); AddMaterial("pineLight", "326150");
            AddMaterial("grass", "8b9a60"); AddMaterial("metal", "667678"); AddMaterial("cyan", "6ce7d7", 0.7f);
            AddMaterial("routeDim", "31887c", .30f); AddMaterial("goldGlow", "ffd16b", .6f); AddMaterial("airRoute", "c3a0f5", .3f);
            AddMaterial("airBossRoute", "a8d8ef", .30f); AddMaterial("bossRoute", "ff4b50", .30f); AddMaterial("contractRoute", "ff4b50", .3f); AddMaterial("window", "ffc675", 1.3f); AddMaterial("fire", "ffd27b", 1.7f);
            AddMaterial("groundLight", "6d874d"); AddMaterial("meadow", "859754");
            AddMaterial("moss", "50784a"); AddMaterial("leaves", "427d43"); AddMaterial("leavesLight", "86a75b"); AddMaterial("leavesYoung", "abc373");
            AddMaterial("autumn", "c9a04f"); AddMaterial("riverBank", "57766c"); AddMaterial("riverDeep", "155267"); AddMaterial("water", "268b9c", .08f);
            AddMaterial("waterLight", "58b5b7", .12f); AddMaterial("foam", "b7e1ce", .2f); AddMaterial("reeds", "9a9453");
            AddMaterial("flowers", "e2c47e"); AddMaterial("flowerRose", "b47f87"); AddMaterial("woodLight", "b18a57"); AddMaterial("char", "25212d"); AddMaterial("blightCrack", "8760a3", .25f);
            AddMaterial("cityStone", "92988b"); AddMaterial("cityStoneShade", "62746e"); AddMaterial("cityTrim", "ced0b6"); AddMaterial("cityPlaster", "c2b697");
            AddMaterial("cityDoor", "785537"); AddMaterial("cityDoorLight", "a67c48");
            AddMaterial("deployBoundaryShade", "236f65", .12f); AddMaterial("deployBoundary", "a2efd3", .45f);
            // Content appended for the swamp / cave wings (named by intent for greppability).
            AddMaterial("swampMud", "655b46"); AddMaterial("swampMurk", "414940");
            AddMaterial("caveShadow", "0b1519"); AddMaterial("caveBlight", "1a1122");
            AddMaterial("enemyRust", "874e40"); AddMaterial("oldBone", "bcb7a4"); AddMaterial("campHide", "51433e");
            // Every blight-eligible material gets four colour tiers of decay, from
            // smoky graphite to violet corruption. The source material remains the
            // pristine reconstruction; affected props choose an adjacent named tier.
            var baseMaterials = new List<KeyValuePair<string, Material>>(palette);
            foreach (var source in baseMaterials)
            {
                // A material counts as blight-eligible only if CorruptedMaterial, probed at this
                // fixed point, gives back a different name; otherwise it gets no tiers.
                if (CorruptedMaterial(source.Key, new Vector3(0f, 0f, -200f)) == source.Key) continue;
                for (int tier = 1; tier <= 4; tier++)
                {
                    string tierName = source.Key + "_blight" + tier;
                    // If a tier name already exists it is skipped, so a second call adds no
                    // duplicates; Dictionary.Add would throw on a duplicate key.
                    if (palette.ContainsKey(tierName)) continue;
                    var clone = new Material(source.Value); clone.name = "Canyon " + tierName;
                    clone.enableInstancing = true;
                    // The target shade moves from char toward blightCrack as the tier rises, and
                    // the blend weight rises with it: tier 1 takes 20% of pure char, tier 2 takes
                    // 40% of a third of the way to blightCrack, and tier 4 takes 80% of pure
                    // blightCrack.
                    Color decay = Color.Lerp(source.Value.color, Color.Lerp(palette["char"].color, palette["blightCrack"].color, (tier - 1) / 3f), tier / 5f);
                    clone.color = decay; if (clone.HasProperty("_BaseColor")) clone.SetColor("_BaseColor", decay);
                    palette.Add(tierName, clone);
                }
            }
        }
        /// <summary>
        /// Lazily builds a single static 128×128 tint texture and caches it, so every world
        /// material shares one instance.
        /// </summary>
        static Texture2D SurfaceVariation()
        {
            if (surfaceVariation != null) return surfaceVariation;
            int size = 128;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)(size - 1), v = y / (float)(size - 1);
                    // Offset repeats for the large and small grain fields keep
                    // vertex seams from appearing in either axis.
                    float broad = TileNoise(u, v, 4.2f), fine = TileNoise(u, v, 21f);
                    // Broad noise mostly decides the grain and fine noise only nudges it. For
                    // broad = .5 and fine = .5 the grain is (.27 × 1.7) + 0 ≈ .46, which is just
                    // under halfway from cool to warm.
                    float grain = Mathf.Clamp01((broad - .23f) * 1.7f + (fine - .5f) * .19f);
                    var cool = new Color(.70f, .82f, .85f); var warm = new Color(1f, .98f, .8f);
                    var value = Color.Lerp(cool, warm, grain);
                    // Fine noise also darkens the tint by up to 12%, and alpha is forced to 1 so
                    // the multiplied colour stays opaque.
                    value *= Mathf.Lerp(.88f, 1f, fine); value.a = 1f;
                    pixels[y * size + x] = value;
                }
            surfaceVariation = new Texture2D(size, size, TextureFormat.RGBA32, false, false);
            surfaceVariation.name = "Valeguard seamless world surface variation";
            surfaceVariation.filterMode = FilterMode.Bilinear;
            surfaceVariation.wrapMode = TextureWrapMode.Repeat;
            surfaceVariation.anisoLevel = 2;
            surfaceVariation.SetPixels(pixels);
            // Mipmaps are not regenerated, and the CPU pixel copy is released, so the texture
            // cannot be read back or edited after this call.
            surfaceVariation.Apply(false, true);
            return surfaceVariation;
        }
        /// <summary>
        /// Returns a noise value that repeats over u and v in [0, 1]. At u = 1 the b and d samples
        /// read the same coordinates that a and c read at u = 0, so the left and right edges match,
        /// and the v term does the same for top and bottom.
        /// </summary>
        static float TileNoise(float u, float v, float frequency)
        {
            // Sample four continuously offset Perlin fields and interpolate
            // between them.
            float a = Mathf.PerlinNoise(37f + u * frequency, 19f + v * frequency);
            float b = Mathf.PerlinNoise(37f + (u - 1f) * frequency, 19f + v * frequency);
            float c = Mathf.PerlinNoise(37f + u * frequency, 19f + (v - 1f) * frequency);
            float d = Mathf.PerlinNoise(37f + (u - 1f) * frequency, 19f + (v - 1f) * frequency);
            return Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
        }
        /// <summary>
        /// If a name is already present the call returns and the first colour stays, so re-adding a
        /// name changes nothing.
        /// </summary>
        void AddMaterial(string name, string hex, float emission = 0)
        {
            if (palette.ContainsKey(name)) return;
            // This is the same CorruptedMaterial probe CreatePalette uses. Only blight-eligible
            // materials count as world surfaces and get the valley shader and the variation
            // texture.
            bool worldAsset = CorruptedMaterial(name, new Vector3(0, 0, -200f)) != name;
            var shader = worldAsset ? Shader.Find("Valeguard/ValleyTerrain") : null;
            // Each shader is tried in turn from the custom one down to Unlit/Color, and the first
            // one that Shader.Find resolves is used.
            if (shader == null) shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Unlit/Color");
            var m = new Material(shader); m.name = "Canyon " + name; m.enableInstancing = true;
            ColorUtility.TryParseHtmlString("#" + hex, out var c); m.color = c;
            if (worldAsset)
            {
                m.mainTexture = SurfaceVariation();
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", surfaceVariation);
                // Water-family names and rocky-ground names turn on different keywords of the
                // valley shader. Other world surfaces keep its default path.
                if (name.Contains("water") || name.StartsWith("river") || name == "foam") m.EnableKeyword("_VALE_WATER");
                else if (name == "ground" || name == "groundLight" || name == "meadow" || name == "moss") m.EnableKeyword("_VALE_ROCKY_GROUND");
            }
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", .12f);
            // Emission is the base colour scaled by the given factor. For example, "fire" at 1.7
            // glows brighter than its albedo, and a zero factor leaves emission off.
            if (emission > 0) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * emission); }
            palette.Add(name, m);
        }
        /// <summary>
        /// Makes one GameObject and mesh for each non-empty batch in the group, and parents each
        /// one under the given parent.
        /// </summary>
        void Emit(Group g, Transform parent, string name, bool shadows = true, bool collisions = true)
        {
            foreach (var kv in g.batches)
            {
                if (kv.Value.vertices.Count == 0) continue;
                var mesh = new Mesh { name = name + " " + kv.Key };
                // Above 65535 vertices the default 16-bit index buffer can't address every vertex,
                // so the mesh switches to 32-bit indices.
                if (kv.Value.vertices.Count > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(kv.Value.vertices); mesh.SetTriangles(kv.Value.triangles, 0); mesh.SetUVs(0, kv.Value.uv);
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                var go = new GameObject(mesh.name); go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                // Batch keys hold the material name after the first '|'. If a key has no '|',
                // IndexOf returns -1 and the whole key is used.
                string materialName = kv.Key.Substring(kv.Key.IndexOf('|') + 1);
                // Geometry parented directly to the planning or boss-approach root gets the
                // overlay copy of its material rather than the shared palette entry.
                bool planningAsset = planningRoot != null && parent == planningRoot.transform || bossApproachRoot != null && parent == bossApproachRoot.transform;
                mr.sharedMaterial = planningAsset ? PlanningOverlayMaterial(materialName) : palette[materialName];
                // Stripping the "_blight" suffix lets decay tiers share their source material's
                // visibility and collider rules.
                string family = materialName.Split(new[] { "_blight" }, StringSplitOptions.None)[0];
                if (family == "trailSupport")
                    mr.enabled = false;
                // A collider is added only when both collisions and shadows are on and the family
                // counts as solid, and it is registered in surfaces.
                if (collisions && shadows && IsSolidMaterial(family)) { var col = go.AddComponent<MeshCollider>(); col.sharedMesh = mesh; surfaces.Add(col); }
                mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = shadows;
            }
        }
        /// <summary>
        /// Makes an axis-aligned box centred on p, turned only about the vertical axis by angle
        /// degrees, as six quads over eight corners.
        /// </summary>
        static void Box(Group g, string material, Vector3 p, Vector3 size, float angle = 0)
        {
            var b = g[material];
            var r = Quaternion.Euler(0, angle, 0);
            var e = size * .5f;
            var v = new[] {
                p + r*new Vector3(-e.x,-e.y,-e.z), p + r*new Vector3(e.x,-e.y,-e.z),
                p + r*new Vector3(e.x,-e.y,e.z), p + r*new Vector3(-e.x,-e.y,e.z),
                p + r*new Vector3(-e.x,e.y,-e.z), p + r*new Vector3(e.x,e.y,-e.z),
                p + r*new Vector3(e.x,e.y,e.z), p + r*new Vector3(-e.x,e.y,e.z) };
            b.Quad(v[4], v[7], v[6], v[5]); b.Quad(v[0], v[1], v[2], v[3]);
            b.Quad(v[0], v[4], v[5], v[1]); b.Quad(v[1], v[5], v[6], v[2]);
            b.Quad(v[2], v[6], v[7], v[3]); b.Quad(v[3], v[7], v[4], v[0]);
        }
        void Rock(Group g, string material, Vector3 p, float radius, float height, int sides)
        {
            // A stone rock adds a placement obstacle only when its world base sits within .5 above
            // ground height and it is more than .25 tall. The obstacle radius gets a 10% margin
            // and is scaled into world units like the top.
            if (recordingObstacles && g.Transform(p).y < GroundHeight(g.Transform(p)) + .5f && height > .25f &&
                (material == "stone" || material == "stoneLight" || material == "stoneDark"))
                obstacles.Add(new PlacementObstacle { Position = g.Transform(p), Radius = radius * 1.1f * g.Scale, Top = (p.y + height) * g.Scale + g.Offset.y });
            var offsets = new float[sides];
            // Each rock uses sides + 1 draws from the shared random sequence, so changing a rock's
            // side count or call order shifts every later random layout.
            float start = Range(0f, Mathf.PI * 2f);
            for (int i = 0; i < sides; i++) offsets[i] = radius * Range(.85f, 1.12f);
            var b = g[material];
            for (int i = 0; i < sides; i++)
            {
                int n = (i + 1) % sides;
                float a0 = start + Mathf.PI * 2f * i / sides, a1 = start + Mathf.PI * 2f * n / sides;
                var c0 = p + new Vector3(Mathf.Cos(a0) * offsets[i], 0, Mathf.Sin(a0) * offsets[i]);
                var c1 = p + new Vector3(Mathf.Cos(a1) * offsets[n], 0, Mathf.Sin(a1) * offsets[n]);
                // The top ring sits at 78% of each jittered base radius, so the rock tapers, and a
                // fan of triangles to the centre closes the cap.
                var t0 = p + new Vector3(Mathf.Cos(a0) * offsets[i] * .78f, height, Mathf.Sin(a0) * offsets[i] * .78f);
                var t1 = p + new Vector3(Mathf.Cos(a1) * offsets[n] * .78f, height, Mathf.Sin(a1) * offsets[n] * .78f);
                b.Quad(c0, t0, t1, c1);
                b.Tri(p + Vector3.up * height, t1, t0);
            }
        }
        /// <summary>
        /// Makes an open-bottom prism with a flat fan cap on top.
        /// </summary>
        static void Cylinder(Group g, string material, Vector3 p, float radius, float height, int sides)
        {
            var b = g[material];
            for (int i = 0; i < sides; i++)
            {
                float a0 = Mathf.PI * 2f * i / sides, a1 = Mathf.PI * 2f * (i + 1) / sides;
                var c0 = p + new Vector3(Mathf.Sin(a0) * radius, 0, Mathf.Cos(a0) * radius);
                var c1 = p + new Vector3(Mathf.Sin(a1) * radius, 0, Mathf.Cos(a1) * radius);
                var t0 = c0 + Vector3.up * height; var t1 = c1 + Vector3.up * height;
                b.Quad(c1, t1, t0, c0); b.Tri(p + Vector3.up * height, t0, t1);
            }
        }
        /// <summary>
        /// Makes a cone with no base, from a fan of triangles between the rim and the apex.
        /// </summary>
        static void Cone(Group g, string material, Vector3 p, float radius, float height, int sides)
        {
            for (int i = 0; i < sides; i++)
            {
                float a0 = Mathf.PI * 2f * i / sides, a1 = Mathf.PI * 2f * (i + 1) / sides;
                var c0 = p + new Vector3(Mathf.Cos(a0) * radius, 0, Mathf.Sin(a0) * radius);
                var c1 = p + new Vector3(Mathf.Cos(a1) * radius, 0, Mathf.Sin(a1) * radius);
                g[material].Tri(c0, p + Vector3.up * height, c1);
            }
        }
        /// <summary>
        /// Makes a flat annulus in the XZ plane at p's height, one quad per side.
        /// </summary>
        static void Ring(Batch b, Vector3 p, float outer, float inner, int sides = 36)
        {
            for (int i = 0; i < sides; i++)
            {
                float a0 = Mathf.PI * 2f * i / sides, a1 = Mathf.PI * 2f * (i + 1) / sides;
                var d0 = new Vector3(Mathf.Sin(a0), 0, Mathf.Cos(a0)); var d1 = new Vector3(Mathf.Sin(a1), 0, Mathf.Cos(a1));
                b.Quad(p + d0 * inner, p + d0 * outer, p + d1 * outer, p + d1 * inner);
            }
        }
        /// <summary>
        /// Gives the flat (XZ) distance from p to the nearest segment of the first six routes, or
        /// of all routes if there are fewer. For example, with a segment from (0,0,0) to (10,0,0)
        /// and p = (5,0,3), t is .5 and the result is 3.
        /// </summary>
        float MainRoadDistance(Vector3 p)
        {
            float best = float.MaxValue, mainRouteCount = Mathf.Min(6, Routes.Length);
            for (int route = 0; route < mainRouteCount; route++)
                for (int i = 0; i < Routes[route].Length - 1; i++)
                {
                    var a = Routes[route][i]; var ab = Routes[route][i + 1] - a; ab.y = 0;
                    var ap = p - a; ap.y = 0;
                    // The tiny minimum divisor keeps a zero-length segment from dividing by zero.
                    // In that case t becomes 0 and the distance is measured to the segment's start
                    // point.
                    float t = Mathf.Clamp01(Vector3.Dot(ap, ab) / Mathf.Max(.00001f, ab.sqrMagnitude));
                    best = Mathf.Min(best, (ap - ab * t).sqrMagnitude);
                }
            return Mathf.Sqrt(best);
        }
        static float TrailNoise(int row, int side, int route)
        {
            // A sine-based hash that gives a repeatable value in [0, 1) for each (row, side,
            // route), so trails look the same on every build.
            return Mathf.Repeat(Mathf.Sin((row * 12.9898f) + (side * 78.233f) + (route * 37.719f)) * 43758.5453f, 1f);
        }
        /// <summary>
        /// Lays a ragged seven-vertex-wide dirt trail along the controls. It narrows where the
        /// trail nears a main road, and the part over the road is cut away by TrailTriangle.
        /// </summary>
        void WornTrail(Group g, Vector3[] controls, int route)
        {
            var points = new List<Vector3>();
            for (int i = 0; i < controls.Length - 1; i++)
            {
                // Resamples each control span to steps of at most 1.15 m, and always at least one
                // step.
                int subdivisions = Mathf.Max(1, Mathf.CeilToInt(FlatDistance(controls[i], controls[i + 1]) / 1.15f));
                for (int s = 0; s < subdivisions; s++) points.Add(Vector3.Lerp(controls[i], controls[i + 1], (float)s / subdivisions));
            }
            points.Add(controls[controls.Length - 1]);
            var field = new TrailVertex[points.Count, 7];
            for (int row = 0; row < points.Count; row++)
            {
                var tangent = points[Mathf.Min(row + 1, points.Count - 1)] - points[Mathf.Max(0, row - 1)]; tangent.y = 0;
                tangent.Normalize();
                var lateral = Vector3.Cross(Vector3.up, tangent);
                // Width ramps up with distance from the main road. Below 2.35 m the trail is at
                // 30% width and from 8.85 m it is at full width. At 5.6 m the ramp input is .5,
                // smoothstep gives .5, and the width becomes 65%.
                float mainJoin = Mathf.SmoothStep(0, 1, Mathf.Clamp01((MainRoadDistance(points[row]) - 2.35f) / 6.5f));
                for (int index = 0; index < 7; index++)
                {
                    // Index 3 is the centreline and ring 3 is the outer edge on either side, at a
                    // nominal 2.15 m before jitter.
                    int ring = Mathf.Abs(index - 3);
                    int side = index < 3 ? -1 : 1;
                    float nominal = ring == 0 ? 0f : ring == 1 ? .9f : ring == 2 ? 1.48f : 2.15f;
                    // Keep the deterministic sides matched at every shared
                    // sample to avoid T-junction seams; variation is retained by
                    // using the actual continuous offset for displacement and
                    // material selection.
                    var distortion = TrailNoise(row / 2, side, route);
                    float offset = nominal * Mathf.Lerp(.8f, 1.18f, distortion);
                    offset *= Mathf.Lerp(.3f, 1f, mainJoin);
                    var point = points[row] + lateral * (side * offset);
                    // The small lift keeps the trail just above the ground surface it lies on.
                    point.y += .087f;
                    field[row, index] = new TrailVertex(point, MainRoadDistance(point));
                }
            }
            for (int row = 0; row < points.Count - 1; row++)
                for (int segment = 0; segment < 6; segment++)
                {
                    // Strip rings count inward here: ring 0 is the two outermost strips and ring 2
                    // is the two centre strips.
                    int ring = Mathf.Min(segment, 5 - segment);
                    float distortion = TrailNoise(row, segment, route);
                    // Just under half the outer strips are dropped and most of the rest draw only
                    // one triangle, which gives the trail its frayed edge.
                    if (ring == 0 && distortion < .52f) continue;
                    var a = field[row, segment]; var b = field[row + 1, segment]; var c = field[row + 1, segment + 1]; var d = field[row, segment + 1];
                    float centre = (a.roadDistance + b.roadDistance + c.roadDistance + d.roadDistance) * .25f;
                    string surface = ring == 1 ? "trailDust" : ring == 0 ? "trailVerge" : "trailEarth";
                    // Closer to a main road, the surface switches to junction and road-edge
                    // materials so the trail blends into the road. Within 4.5 m that means
                    // roadEdge, apart from outer strips, which take the soft junction material.
                    if (centre < 8.5f) surface = ring == 1 ? "trailJunctionSoft" : ring == 0 ? "trailVerge" : "trailJunction";
                    if (centre < 4.5f) surface = ring == 0 ? "trailJunctionSoft" : "roadEdge";
                    if (ring == 2 && distortion > .86f) surface = centre < 8.5f ? "trailJunctionSoft" : "trailDust";
                    TrailTriangle(g[surface], a, b, c);
                    if (ring > 0 || distortion > .73f) TrailTriangle(g[surface], a, c, d);
                }
        }
        /// <summary>
        /// Makes one overlay clone of a palette material on first request and caches it in the
        /// palette under a prefixed name.
        /// </summary>
        Material PlanningOverlayMaterial(string materialName)
        {
            var overlayName = "planningOverlay_" + materialName;
            if (!palette.TryGetValue(overlayName, out var overlay))
            {
                overlay = new Material(palette[materialName]);
                overlay.name = "Canyon " + overlayName;
                overlay.enableInstancing = true;
                // Queue 3001 draws the overlay just after Unity's default Transparent queue of
                // 3000.
                overlay.renderQueue = 3001;
                palette.Add(overlayName, overlay);
            }
            return overlay;
        }
        /// <summary>
        /// Clips a triangle to the region at least 2.45 m from the main roads. It keeps the whole
        /// triangle, drops it, or trims it to that region.
        /// </summary>
        void TrailTriangle(Batch batch, TrailVertex a, TrailVertex b, TrailVertex c)
        {
            // The road receives one soft, feathered marque. This removes
            // unreadable triangle stair steps without becoming an attention-
            // seeking drawn path or obscuring its base-road widths.
            if (a.roadDistance < 2.45f && b.roadDistance < 2.45f && c.roadDistance < 2.45f) return;
            if (a.roadDistance >= 2.45f && b.roadDistance >= 2.45f && c.roadDistance >= 2.45f) { batch.Tri(a.point, b.point, c.point); return; }
            var vertices = new[] { a, b, c };
            var result = new List<Vector3>(4);
            var previous = vertices[2];
            foreach (var current in vertices)
            {
                // Here "inside" means the kept side, away from the road. The loop walks each edge
                // from the previous vertex to the current one.
                bool previousInside = previous.roadDistance >= 2.45f, currentInside = current.roadDistance >= 2.45f;
                if (previousInside != currentInside)
                {
                    var inside = previousInside ? previous.point : current.point;
                    var outside = previousInside ? current.point : previous.point;
                    // Ten bisection steps place the cut point within 1/1024 of the edge length of
                    // the 2.45 m boundary. The end that stays on the kept side is used.
                    for (int iteration = 0; iteration < 10; iteration++)
                    {
                        var middle = (inside + outside) * .5f;
                        if (MainRoadDistance(middle) >= 2.45f) inside = middle; else outside = middle;
                    }
                    result.Add(inside);
                }
                if (currentInside) result.Add(current.point);
                previous = current;
            }
            // The clipped polygon has at most four points, and a fan from its first point turns it
            // into one or two triangles.
            for (int i = 1; i < result.Count - 1; i++) batch.Tri(result[0], result[i], result[i + 1]);
        }
        /// <summary>
        /// Makes a flat strip of the given width that follows the points, raised by y. Each point's
        /// side direction comes from its neighbours, so the strip bends smoothly at joints.
        /// </summary>
        static void Ribbon(Batch b, Vector3[] points, float width, float y)
        {
            var left = new Vector3[points.Length]; var right = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                var direction = points[Mathf.Min(i + 1, points.Length - 1)] - points[Mathf.Max(i - 1, 0)];
                direction.y = 0; var side = Vector3.Cross(Vector3.up, direction.normalized) * width * .5f;
                var center = new Vector3(points[i].x, points[i].y + y, points[i].z);
                left[i] = center - side; right[i] = center + side;
            }
            for (int i = 0; i < points.Length - 1; i++) b.Quad(left[i], left[i + 1], right[i + 1], right[i]);
        }
        /// <summary>
        /// Catmull-Rom interpolation through the controls, with the end controls repeated so the
        /// curve starts and ends on them. Each span gets at least four samples, and more beyond 10
        /// m: for example, a 12 m span gets ceil(4.8) = 5.
        /// </summary>
        static Vector3[] Smooth(Vector3[] controls)
        {
            var list = new List<Vector3>();
            for (int i = 0; i < controls.Length - 1; i++)
            {
                var p0 = controls[Mathf.Max(0, i - 1)]; var p1 = controls[i]; var p2 = controls[i + 1];
                var p3 = controls[Mathf.Min(controls.Length - 1, i + 2)];
                int subdivisions = Mathf.Max(4, Mathf.CeilToInt(Vector3.Distance(p1, p2) / 2.5f));
                for (int s = 0; s < subdivisions; s++)
                {
                    float t = (float)s / subdivisions, t2 = t * t, t3 = t2 * t;
                    var p = .5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
                    // Heights are held at .06 or above, which matches the floor height P gives
                    // away from the river.
                    p.y = Mathf.Max(.06f, p.y); list.Add(p);
                }
            }
            // The sample loop stops short of t = 1, so the last control is appended to close the
            // curve.
            list.Add(controls[controls.Length - 1]); return list.ToArray();
        }
        /// <summary>
        /// Gives the flat distance to the nearest route vertex, not to segments, so the result can
        /// exceed the true distance to the path between vertices.
        /// </summary>
        float DistanceToRoutes(Vector3 p)
        {
            float best = float.MaxValue;
            foreach (var path in Routes) foreach (var q in path) best = Mathf.Min(best, new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude);
            return Mathf.Sqrt(best);
        }
        float DistanceToSlots(Vector3 p)
        {
            float best = float.MaxValue;
            foreach (var q in Slots) best = Mathf.Min(best, new Vector2(p.x - q.x, p.z - q.z).sqrMagnitude);
            return Mathf.Sqrt(best);
        }
        /// <summary>
        /// A uniform value in [min, max) from the shared random sequence. Each call moves that
        /// sequence forward.
        /// </summary>
        float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
        static Vector3 P(float x, float z)
        {
            // River surface height, or the valley floor where there's no river.
            float y = (RiverCrossingIndex(new Vector3(x, 0, z), .1f, 10f) >= 0) ? 1.2f : .06f;
            return new Vector3(x, y, z);
        }
    bool bossApproachesVisible = true;
        readonly List<BossSpawnMarker> bossSpawnMarkers = new List<BossSpawnMarker>();
        public Vector3 BarrierPosition = new Vector3(0f, 0f, 117f);
        public float WorldSize = 475;
        /// <summary>
        /// Spans x from -260 to 260, y from -25 to 75 and z from -290 to 185. The z depth equals
        /// WorldSize.
        /// </summary>
        public Bounds WorldBounds = new Bounds(new Vector3(0, 25, -52.5f), new Vector3(520, 100, 475));
        readonly List<Vector3> cemeteryGraves = new List<Vector3>(24);
        readonly List<Vector3> ashlandBoulders = new List<Vector3>();
        readonly List<CaveSpawnAnchor> caveSpawnAnchors = new List<CaveSpawnAnchor>();
        readonly Dictionary<int, Vector3[]> wolfRoutes = new Dictionary<int, Vector3[]>();
        readonly Dictionary<int, int> wolfHuntStarts = new Dictionary<int, int>();
        readonly Dictionary<int, int> critterRejoinSegments = new Dictionary<int, int>();
        readonly Dictionary<int, bool> creatureClearance = new Dictionary<int, bool>();
        readonly Dictionary<int, float> harpyCruiseHeights = new Dictionary<int, float>();
        readonly Dictionary<int, List<PlacementObstacle>> creatureObstacles = new Dictionary<int, List<PlacementObstacle>>();
        readonly List<Transform> labels = new List<Transform>();
        readonly List<int> labelSlots = new List<int>();
        /// <summary>
        /// Holds the base colours, their _blightN tiers and the cached planningOverlay_ clones
        /// under one name key.
        /// </summary>
        readonly Dictionary<string, Material> palette = new Dictionary<string, Material>();
        readonly List<Vector3> terraceCenters = new List<Vector3>();
        int currentWave = 1;
        int forecastPlayers = 1;
        bool planning = true;
        /// <summary>
        /// Colliders made by Emit for solid materials.
        /// </summary>
        readonly HashSet<Collider> surfaces = new HashSet<Collider>();
        /// <summary>
        /// Filled by Rock only while recordingObstacles is true.
        /// </summary>
        readonly List<PlacementObstacle> obstacles = new List<PlacementObstacle>();
        /// <summary>
        /// A preallocated buffer for up to 128 raycast hits.
        /// </summary>
        readonly RaycastHit[] pickHits = new RaycastHit[128];
        bool recordingObstacles = true;
    }
}
