/*
 * Builds and animates decorative valley detail: meadow and reed tufts, flowers, butterflies,
 * timber and stone accents, trail signs and a river surface strip, all laid out from fixed
 * positions, terrain queries and the river path. Build gathers candidate sites, searches each with
 * FindGround for a flat free foothold, then emits geometry into two Batch buffers that are written
 * to a ground mesh and a butterfly mesh, while BuildRiverSurface fills the river mesh. Tick
 * advances a shared clock, feeds day/night and ambient values to the three materials, and reruns
 * Build whenever the terrain's route array object changes. Dispose releases every created Unity
 * object once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    /// <summary>Subtle day-night life seeded from the generated valley.</summary>
    public sealed class ValleyEnvironmentDetails : System.IDisposable
    {
        /// <summary>
        /// Caps on how many patches, butterflies and accents Build emits; MaxTriangles is only
        /// compared against the finished meshes to log an error, it does not stop generation.
        /// </summary>
        public const int MaxPatches = 96, MaxButterflies = 80, MaxAccents = 24, MaxTriangles = 45000;
        private readonly CanyonTerrain map;
        private readonly ValleyNightAtmosphere ecology;
        private readonly GameObject root;
        private readonly Mesh groundMesh, butterflyMesh;
        private readonly MeshRenderer groundRenderer, butterflyRenderer;
        private readonly Material groundMaterial, butterflyMaterial;
        /// <summary>
        /// signSites holds the accepted trail-sign positions and patchSites the accepted patch
        /// centres; FindGround reads patchSites to keep new patches apart, so it must be cleared
        /// before each rebuild.
        /// </summary>
        private readonly List<Vector3> signSites = new List<Vector3>(), patchSites = new List<Vector3>();
        /// <summary>
        /// Reused result buffer for Physics.RaycastNonAlloc in FindGround, so at most 16 hits are
        /// examined per probe.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        private Mesh riverMesh;
        private Material riverMaterial;
        private MeshRenderer riverRenderer;
/// <summary>
/// Reference to the route array the current meshes were built from; Tick compares it by reference
/// with map.Routes to detect a rebuild.
/// </summary>
private Vector3[][] builtRoutes;
        /// <summary>
        /// Accumulated, never-decreasing time in seconds, uploaded as _Clock to all three
        /// materials.
        /// </summary>
        private float clock;
        private bool disposed;
        public int TrailSigns => signSites.Count;
        public Vector3 SignSite(int index) { return signSites[index]; }

public Mesh RiverMesh => riverMesh;
        public Material RiverMaterial => riverMaterial;
        public MeshRenderer RiverRenderer => riverRenderer;

        /// <summary>
        /// Creates the river mesh, material and renderer; the constructor must call this before
        /// Build, because Build ends by filling riverMesh through BuildRiverSurface.
        /// </summary>
        private void InitializeRiver()
        {
            riverMesh = new Mesh { name = "Continuous river current" };
            riverMesh.hideFlags = HideFlags.HideAndDontSave;
            riverMaterial = new Material(Resources.Load<Shader>("Art/ValleyRiverFlow"));
            riverMaterial.name = "Soft moving river ripples";
            riverMaterial.hideFlags = HideFlags.HideAndDontSave;
            riverRenderer = MakeRenderer("Living river surface", riverMesh, riverMaterial);
            riverRenderer.receiveShadows = false;
        }

        /// <summary>
        /// Fills sites with ten fixed clearings, then walks the river path and drops a pair of bank
        /// sites every time at least 32 units of path length have accumulated.
        /// </summary>
        private void AddReworkedSites(List<Vector3> sites)
        {
            // Fixed clearings, plus sites which follow both river banks.
            sites.AddRange(new[] {
                new Vector3(-46f,0,-6f), new Vector3(-35f,0,30f), new Vector3(-31f,0,66f),
                new Vector3(34f,0,-4f), new Vector3(44f,0,29f), new Vector3(32f,0,66f),
                new Vector3(-173f,0,28f), new Vector3(175f,0,29f), new Vector3(-190f,0,4f), new Vector3(192f,0,3f) });

            var path = map.RiverPath;
            // Without a river path only the fixed clearings are returned.
            if (path == null) return;
            float along = 0f;
            // The loop skips the first and last points so path[i - 1] and path[i + 1] both exist
            // for the flow direction; a path of fewer than three points adds no bank sites.
            for (int i = 1; i < path.Count - 1; i++)
            {
                along += Vector3.Distance(path[i], path[i - 1]);
                if (along < 32f) continue;
                along = 0f;
                // Crossing up with the horizontal flow direction gives a sideways unit vector, so
                // the two sites land 10 units to either side of the centreline.
                Vector3 side = Vector3.Cross(Vector3.up, (path[i + 1] - path[i - 1]).normalized);
                sites.Add(path[i] + side * 10f);
                sites.Add(path[i] - side * 10f);
            }
        }

        /// <summary>
        /// Rebuilds the river as a ribbon of two vertices per path point, 4.55 units either side of
        /// the centreline, and triangulates consecutive pairs into quads; an absent path leaves the
        /// mesh cleared and empty.
        /// </summary>
        private void BuildRiverSurface()
        {
            var path = map.RiverPath;
            var points = new List<Vector3>();
            var uv = new List<Vector2>();
            var indices = new List<int>();
            float along = 0f;
            if (path != null)
            {
                for (int i = 0; i < path.Count; i++)
                {
                    if (i > 0) along += Vector3.Distance(path[i], path[i - 1]);
                    // Flow uses the neighbours on both sides, clamped at the ends, so the first
                    // and last points use a one-sided difference.
                    Vector3 flow = path[Mathf.Min(i + 1, path.Count - 1)] - path[Mathf.Max(i - 1, 0)];
                    Vector3 side = Vector3.Cross(Vector3.up, flow.normalized);
                    for (int edge = 0; edge < 2; edge++)
                    {
                        Vector3 surface = path[i] + side * ((edge * 2 - 1) * 4.55f);
                        // Every river vertex sits at a fixed world height of 0.14, whatever the
                        // path's own heights.
                        surface.y = 0.14f;
                        // Vertices are stored relative to the terrain transform, matching the
                        // renderer's parenting under the terrain with an identity local transform.
                        points.Add(map.transform.InverseTransformPoint(surface));
                        // U is the running distance along the river in world units and V is 0 on
                        // one bank and 1 on the other, giving the flow shader a continuous
                        // coordinate.
                        uv.Add(new Vector2(along, edge));
                    }
                    if (i == 0) continue;
                    // Point i owns vertices 2i and 2i+1, so each step joins the previous pair
                    // (start-2, start-1) to the current pair with two triangles.
                    int start = i * 2;
                    indices.Add(start - 2); indices.Add(start); indices.Add(start + 1);
                    indices.Add(start - 2); indices.Add(start + 1); indices.Add(start - 1);
                }
            }
            riverMesh.Clear();
            riverMesh.SetVertices(points);
            riverMesh.SetUVs(0, uv);
            riverMesh.SetTriangles(indices, 0);
            riverMesh.RecalculateBounds();
        }

        /// <summary>
        /// Places up to twelve signposts at fixed desired spots, searching each with FindGround in
        /// sign mode, and appends post, boards, arrow wings and marks to the ground batch.
        /// </summary>
        private void BuildTrailSigns(Batch batch)
        {
            signSites.Clear();
            Vector3[] desired = {
                new Vector3(-130f,0,-72f), new Vector3(-50f,0,-72f), new Vector3(50f,0,-72f), new Vector3(130f,0,-72f),
                new Vector3(-112f,0,24f), new Vector3(112f,0,24f),
                new Vector3(-26f,0,40f), new Vector3(28f,0,39f), new Vector3(-163f,0,38f), new Vector3(163f,0,38f),
                new Vector3(-161f,0,-184f), new Vector3(161f,0,-184f) };
            for (int i = 0; i < desired.Length; i++)
            {
                // Seeds 371 + i keep each sign's search spiral distinct and repeatable between
                // rebuilds; a spot with no foothold is silently skipped.
                if (!FindGround(desired[i], 371 + i, out Vector3 site, true)) continue;
                // No marker is allowed to crowd another.
                bool crowded = false;
                // 81 is 9 squared, so a sign within 9 units of an accepted one is dropped.
                foreach (var existing in signSites) if ((existing - site).sqrMagnitude < 81f) crowded = true;
                if (crowded) continue;
                signSites.Add(site);
                // Hash returns a value in [0, 1), so the yaw spans -35 to 35 degrees around the
                // world axes.
                float yaw = Hash(i + 938) * 70f - 35f;
                var quat = Quaternion.Euler(0, yaw, 0);
                Color preserved = new Color(0.40f, 0.27f, 0.14f), pale = new Color(0.64f, 0.47f, 0.26f),
                    rune = new Color(0.85f, 0.76f, 0.48f);
                // A timber post supports two broad sign boards.
                batch.Box(site + Vector3.up * 1.1f, new Vector3(.23f, 2.2f, .23f), yaw, preserved);
                // Region 0 is the upper board at 1.9 units, shifted to +x local side; region 1
                // sits 0.65 lower and shifted the other way, so the two boards point in opposite
                // directions.
                for (int region = 0; region < 2; region++)
                {
                    float side = region == 0 ? 1 : -1;
                    Vector3 pos = site + Vector3.up * (1.9f - region * .65f) +
                        quat * new Vector3(side * .28f, 0, 0);
                    batch.Box(pos, new Vector3(1.7f, .42f, .18f), yaw, pale);
                    // The wing triangle runs from the board end at 0.85 to a point at 1.18 along
                    // the side, sitting just in front of the board face.
                    Vector3 outer = pos + quat * new Vector3(side * 1.18f, 0, -.095f);
                    Vector3 top = pos + quat * new Vector3(side * .85f, .21f, -.095f);
                    Vector3 bottom = pos + quat * new Vector3(side * .85f, -.21f, -.095f);
                    // Solid tapered wing, drawn from both sides.
                    batch.Tri(top, outer, bottom, pale);
                    // The same triangle with reversed winding, since single triangles are
                    // one-sided.
                    batch.Tri(bottom, outer, top, pale);
                    for (int mark = 0; mark < 3; mark++)
                        batch.Box(pos + quat * new Vector3(mark * .23f - .4f, 0, -.1f), new Vector3(.13f, .075f, .025f),
                            yaw, rune);
                    batch.Box(pos + quat * new Vector3(-side * .55f, 0, -.12f), new Vector3(.08f, .08f, .03f),
                        yaw, new Color(.23f, .24f, .22f));
                }
                // Low base block around the foot of the post.
                batch.Box(site + Vector3.up * .13f, new Vector3(.55f, .26f, .49f), yaw, preserved);
            }
        }

        /// <summary>
        /// The counters below are reset and recounted on every Build, so they always describe the
        /// latest meshes.
        /// </summary>
        public int Patches { get; private set; } = 0;
        public int Butterflies { get; private set; }
        public int Accents { get; private set; }
        public int MeadowPatches { get; private set; }
        public int ReedPatches { get; private set; }
        public int Stumps { get; private set; }
        public int FallenBranches { get; private set; }
        public int RuinAccents { get; private set; }
        /// <summary>
        /// Incremented once per Build, including the one run by the constructor.
        /// </summary>
        public int Rebuilds { get; private set; }
        public float Daylight { get; private set; }
        public Mesh GroundMesh => groundMesh;
        public Mesh ButterflyMesh => butterflyMesh;
        public MeshRenderer GroundRenderer => groundRenderer;
        public MeshRenderer ButterflyRenderer => butterflyRenderer;
        public Material GroundMaterial => groundMaterial;
        public Material ButterflyMaterial => butterflyMaterial;
        public Vector3 PatchSite(int index) { return patchSites[index]; }

        public float Clock => clock;

        /// <summary>
        /// Creates a hidden root under the terrain on the terrain's layer, the ground and butterfly
        /// meshes, materials and renderers, then the river objects, and finally runs the first
        /// Build.
        /// </summary>
        public ValleyEnvironmentDetails(CanyonTerrain terrain, ValleyNightAtmosphere nightEcology)
        {
            map = terrain; ecology = nightEcology;
            root = new GameObject("Living valley meadow details"); root.hideFlags = HideFlags.HideAndDontSave;
            root.layer = map.gameObject.layer;
            root.transform.SetParent(map.transform, false);
            groundMesh = new Mesh { name = "Batched meadow, reeds and weathered wood" }; groundMesh.hideFlags = HideFlags.HideAndDontSave;
            butterflyMesh = new Mesh { name = "Batched meadow butterflies" }; butterflyMesh.hideFlags = HideFlags.HideAndDontSave;
            groundMaterial = new Material(Resources.Load<Shader>("Art/ValleyGroundDetails")) { name = "Warm valley detail palette" };
            groundMaterial.hideFlags = HideFlags.HideAndDontSave;
            butterflyMaterial = new Material(Resources.Load<Shader>("Art/ValleyNightAtmosphere")) { name = "Daylight butterfly wings" };
            butterflyMaterial.hideFlags = HideFlags.HideAndDontSave;
            groundRenderer = MakeRenderer("Grounded landscape frills", groundMesh, groundMaterial);
            butterflyRenderer = MakeRenderer("Day butterflies", butterflyMesh, butterflyMaterial);
            InitializeRiver();
            Build();
        }

        /// <summary>
        /// Creates a hidden child of the root holding only a MeshFilter and MeshRenderer, with no
        /// collider, on the terrain's layer; shadow casting and probes are off while shadow
        /// receiving stays on.
        /// </summary>
        private MeshRenderer MakeRenderer(string name, Mesh mesh, Material material)
        {
            var child = new GameObject(name); child.hideFlags = HideFlags.HideAndDontSave;
            child.layer = map.gameObject.layer;
            child.transform.SetParent(root.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return renderer;
        }

        /// <summary>
        /// Per-frame update: night is clamped to 0..1 and Daylight is its complement, e.g. night
        /// 0.25 gives Daylight 0.75 and _Night 0.25.
        /// </summary>
        public void Tick(float night, float deltaTime)
        {
            // Does nothing after Dispose or once the root or terrain object has been destroyed.
            if (disposed || !root || !map) return;
            // Non-finite inputs are replaced by zero so the clock and shader values never become
            // NaN; negative deltas are ignored by the Max below.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)) deltaTime = 0f;
            if (float.IsNaN(night) || float.IsInfinity(night)) night = 0f;
            clock += Mathf.Max(0f, deltaTime);
            Daylight = 1f - Mathf.Clamp01(night);
            // The comparison is by reference, so a new Routes array triggers a full rebuild even
            // if its contents are equal.
            if (builtRoutes != map.Routes) Build();
// Butterflies are hidden once daylight drops to 0.001 or less.
butterflyRenderer.enabled = Daylight > .001f;
            groundRenderer.enabled = true;
            butterflyMaterial.SetFloat("_Night", 1f - Daylight);
            butterflyMaterial.SetFloat("_Clock", clock);
            // URP SampleSH ignores dynamic RenderSettings ambient fields in a
            // player unless the same authored colours are uploaded to shaders.
            groundMaterial.SetColor("_AmbientSky", RenderSettings.ambientSkyColor);
            groundMaterial.SetColor("_AmbientGround", RenderSettings.ambientGroundColor);
            groundMaterial.SetFloat("_Clock", clock);
            riverMaterial.SetFloat("_Clock", clock);
            riverMaterial.SetFloat("_Night", 1f - Daylight);
        }

        /// <summary>
        /// Regenerates the ground and butterfly meshes and the river surface from scratch: builds
        /// an ordered site list, turns each site into up to two patches with their blades, flowers,
        /// accents and butterflies, then adds trail signs and writes all meshes.
        /// </summary>
        private void Build()
        {
            builtRoutes = map.Routes; Rebuilds++;
Patches = Butterflies = Accents = MeadowPatches = ReedPatches = Stumps = FallenBranches = RuinAccents = 0;
            patchSites.Clear();
            var batch = new Batch();
            var butterflies = new Batch();
            var sites = new List<Vector3>();
            var points = new[] {
                new Vector3(-115,0,-34), new Vector3(-106,0,-18), new Vector3(95,0,-155),
                new Vector3(118,0,-161), new Vector3(-23,0,-128), new Vector3(1,0,-139),
                new Vector3(-95,0,80), new Vector3(-113,0,70), new Vector3(102,0,-116),
                new Vector3(119,0,-131) };
            int pointIndex = 0;
            // One fixed point is inserted after every third preferred site (indices 0, 3, 6 and so
            // on) until the ten points run out.
            for (int i = 0; i < ValleyNightAtmosphere.PreferredSites.Count; i++)
            {
                sites.Add(ValleyNightAtmosphere.PreferredSites[i]);
                if (i % 3 == 0 && pointIndex < points.Length) sites.Add(points[pointIndex++]);
            }
            while (pointIndex < points.Length) sites.Add(points[pointIndex++]);
            var reworkedSites = new List<Vector3>(); AddReworkedSites(reworkedSites);
            var correctedSites = sites; sites = new List<Vector3>();
            // Interleaves the two lists one by one, corrected then reworked, continuing with
            // whichever list is longer, so both sources get early slots before the patch cap is
            // reached.
            int width = Mathf.Max(correctedSites.Count, reworkedSites.Count);
            for (int i = 0; i < width; i++)
            {
                if (i < correctedSites.Count) sites.Add(correctedSites[i]);
                if (i < reworkedSites.Count) sites.Add(reworkedSites[i]);
            }
// Two patches per site group, offset diagonally by (-3.5, 0, 3) and (3.5, 0, -3); the loops stop
// as soon as MaxPatches patches have been accepted.
for (int group = 0; group < sites.Count && Patches < MaxPatches; group++)
            for (int patchInGroup = 0; patchInGroup < 2 && Patches < MaxPatches; patchInGroup++)
            {
                Vector3 desired = sites[group] + new Vector3(patchInGroup == 0 ? -3.5f : 3.5f, 0, patchInGroup == 0 ? 3 : -3);
                if (!FindGround(desired, group * 13 + patchInGroup, out Vector3 pos)) continue;
                // Patches within 13 units of the river surface become reeds, all others meadow.
                bool reed = map.RiverSurfaceDistance(pos) < 13f;
                if (reed) ReedPatches++; else MeadowPatches++;
                patchSites.Add(pos); Patches++;
                // Corruption grows southward: z = 95 gives 0, z = -50 gives 145 / 290 = 0.5, and z
                // = -195 or lower gives 1; it fades colours towards greyer, purpler tones.
                float corruption = Mathf.Clamp01((95 - pos.z) / 290);
                Color green = Color.Lerp(new Color(.30f,.47f,.13f), new Color(.33f,.33f,.22f), corruption);
                Color blossom = Color.Lerp(new Color(.95f,.71f,.27f), new Color(.55f,.34f,.49f), corruption);
                // Group 0, 3, 6 and so on keep the warm blossom; groups with remainder 1 or 2 get
                // the other two palettes.
                if (group % 3 == 1) blossom = Color.Lerp(new Color(.84f,.48f,.42f), new Color(.47f,.35f,.49f), corruption);
                if (group % 3 == 2) blossom = Color.Lerp(new Color(.88f,.87f,.62f), new Color(.62f,.52f,.48f), corruption);
                // Reeds get 11 blades, 0.6 to 1.2 tall; meadow patches get 15 blades, 0.26 to 0.61
                // tall.
                int bladeCount = reed ? 11 : 15;
                for (int blade = 0; blade < bladeCount; blade++)
                {
                    float h = Hash(group * 43 + blade * 11 + patchInGroup * 137);
                    // 2.399963 radians is the golden angle, and radius grows with the square root
                    // of the blade index, giving an even sunflower spread; blade 14 lands about
                    // 3.74 * 0.62 ≈ 2.3 units out.
                    float angle = blade * 2.399963f + group;
                    Vector3 p = pos + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * Mathf.Sqrt(blade) * .62f;
                    p.y = map.GroundHeight(p) + .09f;
                    float height = (reed ? .6f : .26f) + h * (reed ? .6f : .35f);
                    // Three narrow crossed cards make each cheap tuft read as volume
                    // from the third-person camera instead of as a pasted square.
                    batch.Wind(p.y, reed ? .17f : .055f, group + blade * .2f);
                    for (int card = 0; card < 3; card++)
                    {
                        float cardAngle = angle + card * 2.1f;
                        Vector3 dir = new Vector3(Mathf.Cos(cardAngle), 0, Mathf.Sin(cardAngle));
                        Vector3 side = dir * (.13f + h * .11f);
                        Vector3 tip = p + Vector3.up * height + side;
                        batch.Tri(p - dir * .065f, p + dir * .065f, tip, Tint(green, .78f + h * .38f));
                        // Each card is emitted twice with opposite winding and slightly different
                        // shade, so both faces are visible.
                        batch.Tri(p + dir * .065f, p - dir * .065f, tip, Tint(green, .72f + h * .32f));
                    }
                    if (reed)
                    {
                        // Every third reed blade gets a seed-head box just above its tip.
                        if (blade % 3 == 0) batch.Box(p + new Vector3(.04f, height + .08f, 0), new Vector3(.13f,.29f,.13f), 0,
                            Color.Lerp(new Color(.45f,.32f,.16f), new Color(.31f,.28f,.25f), corruption));
                    }
                    else if (blade % 2 == 0)
                    {
                        // Every even meadow blade gets a flower of two crossed flat boxes and a
                        // small centre box.
                        Vector3 head = p + Vector3.up * (height * .86f); float radius = .18f + h * .07f;
                        batch.Box(head, new Vector3(radius * 2, .1f, radius * .66f), h * 90, Tint(blossom, .82f + h * .28f));
                        batch.Box(head + Vector3.up * .008f, new Vector3(radius * .66f, .11f, radius * 2), h * 90, Tint(blossom, .92f + h * .18f));
                        batch.Box(head + Vector3.up * .075f, new Vector3(.09f,.07f,.09f), 0, new Color(.63f,.39f,.13f));
                    }
                    // Clears the wind data so later boxes and signs are written with zero sway
                    // data.
                    batch.EndWind();
                }

                // Timber, stones and snapped branches are group-owned set pieces,
                // placed beside the first patch of every other group.
                if (patchInGroup == 0 && group % 2 == 0 && Accents < MaxAccents)
                {
                    Vector3 geometry = pos + new Vector3(2.7f,0,2.1f); geometry.y = map.GroundHeight(geometry) + .12f;
                    // The accent is only placed if it is more than 6 units from a road and its
                    // ground lies below 0.8.
                    if (ecology.RoadClearance(geometry) > 6f && geometry.y < 0.8f)
                    {
                        if (group % 6 == 0) { Stump(batch, geometry, corruption, group); Stumps++; }
                        else if (group >= 22 || group % 5 == 2) { Rubble(batch, geometry, corruption, group); RuinAccents++; }
                        else { Branch(batch, geometry, corruption, group); FallenBranches++; }
                        Accents++;
                    }
                }
                // Uncorrupted meadow brings butterflies out only during the day.
                if (corruption < .6f && Butterflies < MaxButterflies)
                {
                    for (int butterfly = 0; butterfly < 2 && Butterflies < MaxButterflies; butterfly++)
                    {
                        float h = Hash(group * 29 + patchInGroup * 173 + butterfly * 19);
                        // The two butterflies sit about 1.6 units apart; the y here is overwritten
                        // on the next line to hover 1.3 to 1.9 above the local ground.
                        Vector3 p = pos + new Vector3(butterfly * 1.6f - 1, 1.3f + h * .6f, .8f - butterfly);
                        p.y = map.GroundHeight(p) + 1.3f + h * .6f;
                        butterflies.Butterfly(p, .36f + h * .15f, h, blossom);
                        Butterflies++;
                    }
                }
            }
// Signs go into the same ground batch, after the patches, so they share the ground mesh and
// material.
BuildTrailSigns(batch);

            BuildRiverSurface();

            // Ground bounds grow by 1 and butterfly bounds by 5, leaving room for the shader to
            // move the swaying blades and unfolding wings beyond their stored positions.
            batch.Write(groundMesh, map.transform, 1);
            butterflies.Write(butterflyMesh, map.transform, 5);
            // Counts the triangles of both finished meshes, each index triple being one triangle.
            if (groundMesh.triangles.Length / 3 + butterflyMesh.triangles.Length / 3 > MaxTriangles)
                Debug.LogError("Valley decoration triangle budget exceeded.");
        }

        /// <summary>
        /// Probes up to 18 candidates (36 for signs) on a golden-angle spiral whose radius grows as
        /// 2.2 times the square root of the attempt, starting at the desired spot itself; the first
        /// candidate passing every test is returned with its ground height, otherwise result stays
        /// the desired spot and false is returned.
        /// </summary>
        private bool FindGround(Vector3 desired, int seed, out Vector3 result, bool sign = false)
        {
            // Spiral outwards from the desired spot until a flat, unoccupied,
            // reachable foothold clear of roads, river and scenery is found.
            result = desired;
            for (int attempt = 0; attempt < (sign ? 36 : 18); attempt++)
            {
                float angle = attempt * 2.399963f + seed;
                Vector3 candidate = desired + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * Mathf.Sqrt(attempt) * 2.2f;
                // Rejects points outside the valley box (|x| over 204, z outside -185..142),
                // closer than 8.1 to a road or 7.4 to the river surface, or not clear of scenery
                // within 2.8.
                if (Mathf.Abs(candidate.x) > 204 || candidate.z > 142 || candidate.z < -185 ||
                    ecology.RoadClearance(candidate) < 8.1f || map.RiverSurfaceDistance(candidate) < 7.4f ||
                    !map.SceneryClear(candidate, 2.8f)) continue;
                candidate.y = map.GroundHeight(candidate);
                // Ground above 2.5 is treated as too high.
                if (candidate.y > 2.5f) continue;
                bool occupied = false;
                // Patches keep 6.5 units apart (42.25 is 6.5 squared); signs skip this test.
                if (!sign) foreach (var current in patchSites) if ((current - candidate).sqrMagnitude < 42.25f) occupied = true;
                if (occupied) continue;
                // Keeps 4.6 units (21.16 squared) from every terrain slot.
                if (map.Slots != null) foreach (var slot in map.Slots) if ((slot - candidate).sqrMagnitude < 21.16f) occupied = true;
                if (occupied) continue;
                foreach (var around in new[]{Vector3.left,Vector3.right,Vector3.forward,Vector3.back})
                    if (Mathf.Abs(map.GroundHeight(candidate + around * 2.8f) - candidate.y) > .35f) occupied = true;
                if (occupied) continue;
                // Casts 8 units down from 8 above against the terrain's layer only; any hit on an
                // object under the terrain that lies more than 0.7 above the ground means
                // something already stands there.
                int hitCount = Physics.RaycastNonAlloc(candidate + Vector3.up * 8, Vector3.down, hits, 8, 1 << map.gameObject.layer,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hitCount; i++)
                    if (hits[i].transform.IsChildOf(map.transform) && hits[i].point.y > candidate.y + .7f) occupied = true;
                if (occupied) continue;
                result = candidate;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a stump from a bark trunk box, a lighter end-grain top and inner ring, and three
        /// flat root boxes spaced about 120 degrees apart around the base.
        /// </summary>
        private static void Stump(Batch batch, Vector3 p, float corruption, int seed)
        {
            var bark = Color.Lerp(new Color(.37f,.26f,.14f), new Color(.27f,.25f,.25f), corruption);
            var end = Color.Lerp(new Color(.64f,.48f,.28f), new Color(.43f,.35f,.31f), corruption);
            batch.Box(p + Vector3.up*.24f, new Vector3(.9f,.48f,.9f), seed * 17, bark);
            batch.Box(p + Vector3.up*.49f, new Vector3(.8f,.055f,.8f), seed * 17, end);
            batch.Box(p + Vector3.up*.524f, new Vector3(.45f,.02f,.43f), seed * 17, Tint(end,.77f));
            for (int roundOff = 0; roundOff < 3; roundOff++)
                batch.Box(p + new Vector3(Mathf.Cos(roundOff*2.1f)*.48f,.055f,Mathf.Sin(roundOff*2.1f)*.48f),
                    new Vector3(.72f,.1f,.2f), -roundOff*120, bark);
        }
        /// <summary>
        /// Builds a fallen branch as a long log turned seed * 47 degrees, a thinner limb offset to
        /// one side and turned 39 degrees further, and a thin green-tinted strip on top.
        /// </summary>
        private static void Branch(Batch batch, Vector3 p, float corruption, int seed)
        {
            var wood = Color.Lerp(new Color(.41f,.30f,.16f), new Color(.28f,.27f,.29f), corruption);
            float yaw = seed * 47;
            batch.Box(p + Vector3.up*.13f, new Vector3(2.25f,.26f,.34f), yaw, wood);
            Vector3 split = Quaternion.Euler(0, yaw, 0) * new Vector3(.62f,0,.28f);
            batch.Box(p + split + Vector3.up*.09f, new Vector3(1.05f,.16f,.19f), yaw + 39, Tint(wood, .87f));
            batch.Box(p + Vector3.up*.28f, new Vector3(.67f,.055f,.29f), yaw,
                Color.Lerp(new Color(.34f,.44f,.16f), new Color(.31f,.30f,.23f), corruption));
        }
        /// <summary>
        /// Scatters five stone boxes on an ellipse 1.2 wide and 0.8 deep, alternating raised by
        /// 0.12, each turned differently and shaded by Hash.
        /// </summary>
        private static void Rubble(Batch batch, Vector3 p, float corruption, int seed)
        {
            var stone = Color.Lerp(new Color(.57f,.58f,.44f), new Color(.38f,.35f,.39f), corruption);
            for (int i = 0; i < 5; i++)
            {
                Vector3 off = new Vector3(Mathf.Sin(i * 2.4f + seed) * 1.2f, i % 2 * .12f, Mathf.Cos(i * 2.4f + seed) * .8f);
                batch.Box(p + off + Vector3.up*.16f, new Vector3(.73f,.31f,.41f), i * 37 + seed*13,
                    Tint(stone, .84f + Hash(seed + i) * .25f));
            }
        }
        /// <summary>
        /// Scales RGB by amount, clamps each channel at 1 and forces full alpha.
        /// </summary>
        private static Color Tint(Color color, float amount) { return new Color(Mathf.Min(1,color.r*amount), Mathf.Min(1,color.g*amount), Mathf.Min(1,color.b*amount), 1); }
        /// <summary>
        /// Deterministic pseudo-random value in [0, 1): the fractional part of a large scaled sine
        /// of the seed, so equal seeds always give equal results across rebuilds.
        /// </summary>
        private static float Hash(int seed)
        {
            float sine = Mathf.Sin(seed * 127.1f + 311.7f) * 43758.5453f;
            return sine - Mathf.Floor(sine);
        }

        /// <summary>
        /// Safe to call repeatedly; renderers are disabled first, then the root with its children
        /// and every mesh and material this object created are destroyed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (groundRenderer) groundRenderer.enabled = false;
            if (butterflyRenderer) butterflyRenderer.enabled = false;
            Destroy(root); Destroy(groundMesh); Destroy(butterflyMesh); Destroy(groundMaterial); Destroy(butterflyMaterial);
            Destroy(riverMesh); Destroy(riverMaterial);
        }

        private static void Destroy(Object value)
        {
            // The Unity null check skips missing or already destroyed objects; outside play mode
            // DestroyImmediate is used because deferred Destroy is only for play mode.
            if (!value) return; if (Application.isPlaying) Object.Destroy(value); else Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Accumulates world-space, unshared triangle geometry with per-vertex normal, colour, UV0
        /// and a Vector4 in UV1, then writes it into a Mesh in one step.
        /// </summary>
        private sealed class Batch
        {
            private readonly List<Vector3> points = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Color> colors = new List<Color>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<Vector4> data = new List<Vector4>();
            private readonly List<int> indices = new List<int>();
            /// <summary>
            /// Current per-vertex value for UV1; zero outside a Wind/EndWind pair.
            /// </summary>
            private Vector4 wind = Vector4.zero;

            public void Wind(float ground, float amplitude, float phase)
            {
                wind = new Vector4(ground, amplitude, phase, 1f);
            }

            public void EndWind() { wind = Vector4.zero; }
            public void Tri(Vector3 a, Vector3 b, Vector3 c, Color color)
            {
                // Every triangle gets three fresh vertices with one flat normal from the winding
                // order, so normals and colours are never shared between triangles.
                int start = points.Count; var normal = Vector3.Cross(b-a, c-a).normalized;
                foreach (var point in new[]{a,b,c}) { points.Add(point); normals.Add(normal); colors.Add(color); uv.Add(Vector2.zero); data.Add(wind); }
                indices.Add(start); indices.Add(start+1); indices.Add(start+2);
            }
            private void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color) { Tri(a,b,c,color); Tri(a,c,d,color); }
            public void Box(Vector3 center, Vector3 size, float yaw, Color color)
            {
                // Half-extent vectors: x and z are rotated by yaw around the vertical, y stays
                // upright, so boxes never tilt.
                Quaternion rotation = Quaternion.Euler(0, yaw, 0); Vector3 x = rotation*Vector3.right*size.x*.5f, y = Vector3.up*size.y*.5f, z = rotation*Vector3.forward*size.z*.5f;
                Vector3 nbl = center-x-y-z, nbr = center+x-y-z, nfr = center+x-y+z, nfl = center-x-y+z;
                Vector3 top0 = center-x+y-z, top1 = center+x+y-z, top2 = center+x+y+z, top3 = center-x+y+z;
                // Each of the six faces is two triangles with a fixed brightness (top 1.06, bottom
                // 0.73, sides 0.85 to 1), baking simple directional shading into vertex colours; a
                // box costs 12 triangles and 36 vertices.
                Face(top0, top3, top2, top1, Tint(color,1.06f)); Face(nbl, nbr, nfr, nfl, Tint(color,.73f));
                Face(nbl, top0, top1, nbr, Tint(color,.91f)); Face(nbr, top1, top2, nfr, color);
                Face(nfr, top2, top3, nfl, Tint(color,.85f)); Face(nfl, top3, top0, nbl, color);
            }
            public void Butterfly(Vector3 center, float size, float seed, Color color)
            {
                // Each wing is a quad collapsed on the centre; the shader unfolds it
                // using the wing UVs and the per-vertex size and seed data.
                for (int wing = 0; wing < 2; wing++)
                {
                    // Wing 0 spans U 0 to 0.5 and wing 1 spans U 0.5 to 1, so the shader can tell
                    // the two wings apart.
                    int start = points.Count; float side = wing * .5f, inner = side + .5f;
                    foreach (var wingUv in new[]{new Vector2(side,0),new Vector2(inner,0),
                        new Vector2(inner,1),new Vector2(side,1)})
                    { points.Add(center); normals.Add(Vector3.up); colors.Add(color); uv.Add(wingUv); data.Add(new Vector4(3, size, seed, 0)); }
                    indices.Add(start); indices.Add(start+1); indices.Add(start+2);
                    indices.Add(start); indices.Add(start+2); indices.Add(start+3);
                }
            }
            public void Write(Mesh mesh, Transform parent, float expansion)
            {
                // Converts the stored world-space vertices and normals into the terrain's local
                // space, matching the renderers parented under it; Write should be called once per
                // Batch because the lists are converted in place.
                for (int i = 0; i < points.Count; i++) { points[i] = parent.InverseTransformPoint(points[i]); normals[i] = parent.InverseTransformDirection(normals[i]); }
                // Switches to 32-bit indices only when there are more than 65535 vertices, the
                // 16-bit limit.
                mesh.Clear(); mesh.indexFormat = points.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.SetVertices(points); mesh.SetNormals(normals); mesh.SetColors(colors); mesh.SetUVs(0, uv); mesh.SetUVs(1, data);
                mesh.SetTriangles(indices, 0); mesh.RecalculateBounds(); var bounds = mesh.bounds; bounds.Expand(expansion); mesh.bounds = bounds;
            }
        }
    }
}
