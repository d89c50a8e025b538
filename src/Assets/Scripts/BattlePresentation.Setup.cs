/*
 * Builds the battle renderer's fixed resources and per-battle state. The constructor loads each
 * friendly and enemy model prefab from Resources and merges its child meshes into one mesh,
 * falling back to a cube. It records per-model bounds, builds the palette, rank and particle
 * materials, and preallocates the instance lists. Rank meshes for six model kinds are loaded next
 * to the base meshes so RankMesh can pick one by star level. SetCommanderView stores viewer state
 * that CommanderAppearance, ShowSquadRank and frustum culling read, and ResetForFreshSetup clears
 * the per-battle caches between battles.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        public bool EnableCameraCulling { get; set; } = true;
        int localOwner = -1;
        /// <summary>
        /// Sized at 1023 like buffer and motionBuffer, the most instances Unity accepts in one
        /// DrawMeshInstanced call.
        /// </summary>
        readonly Vector4[] ownerBuffer = new Vector4[1023];
        /// <summary>
        /// The six frustum planes tested by Visible; only consulted once frustumReady is true.
        /// </summary>
        readonly Plane[] viewPlanes = new Plane[6];
        /// <summary>
        /// -1 means no squad is hovered or selected; CommanderAppearance and ShowSquadRank compare
        /// squad ids against these.
        /// </summary>
        int hoveredSquad = -1, selectedSquad = -1;
        readonly Vector4[] motionBuffer = new Vector4[1023];
        readonly MaterialPropertyBlock motionProperties = new MaterialPropertyBlock();
        readonly Dictionary<int, MotionTrack> motionTracks = new(6500);
        readonly Dictionary<int, float> shownFacings = new(6500);
        readonly Dictionary<int, DownedPose> downedPoses = new(560);
        int motionWave = -1;
        readonly Matrix4x4[] buffer = new Matrix4x4[1023];
        /// <summary>
        /// One list per particle material slot (particleMaterials also has 22 entries); the
        /// constructor fills every slot with a list presized to 1023.
        /// </summary>
        readonly List<Matrix4x4>[] particles = new List<Matrix4x4>[22];
        readonly List<Matrix4x4> ghostInstances = new(7);
        readonly DestructionPhysics destruction = new();
        readonly FriendlyNightIllumination nightLights = new();
        readonly HashSet<long> torchCohorts = new();
        readonly ArtilleryGroundScars groundScars = new();
        readonly Dictionary<int, AirshipSection[]> airshipSections = new();
        readonly List<AirshipFragmentDraw> airshipFragmentDraws = new(144);
        readonly List<AirshipCrash> airshipCrashes = new(8);
        readonly HashSet<int> seenAirshipDeaths = new();
        readonly Queue<int> recentAirshipDeaths = new();
        int airshipCrashWave = -1;
        float lastAirshipSimulationClock = -1f;
        int acidStatusFrame = -1;
        readonly Dictionary<int, DawnAscent> dawnAscents = new();
        readonly List<Matrix4x4>[] frostInstances = new[]
        {
            new List<Matrix4x4>(192), new List<Matrix4x4>(384), new List<Matrix4x4>(216)
        };
        /// <summary>
        /// Seven lists, matched slot for slot by graveRanks below with the same capacities.
        /// </summary>
        readonly List<Matrix4x4>[] graveParts = new[]
        {
            new List<Matrix4x4>(32), new List<Matrix4x4>(32), new List<Matrix4x4>(32),
            new List<Matrix4x4>(32), new List<Matrix4x4>(32), new List<Matrix4x4>(64),
            new List<Matrix4x4>(32)
        };
        readonly List<int>[] graveRanks = new[]
        {
            new List<int>(32), new List<int>(32), new List<int>(32), new List<int>(32),
            new List<int>(32), new List<int>(64), new List<int>(32)
        };
        readonly Dictionary<int, GyrocopterCrash> gyrocopterCrashes = new(32);
        int shieldArrowFrame = -1, shieldwallFrame = -1;
        /// <summary>
        /// Each rank array is indexed by star minus one: slot 0 is the base model mesh, slots 1 and
        /// 2 the veteran and elite meshes or the base again when none loaded.
        /// </summary>
        readonly Mesh[] oathRankMeshes = new Mesh[3];
        readonly Mesh[] orcRankMeshes = new Mesh[3];
        readonly Mesh[] phalanxRankMeshes = new Mesh[3];
        readonly Mesh[] aetherRankMeshes = new Mesh[3];
        readonly Mesh[] tempestRankMeshes = new Mesh[3];
        readonly Mesh[] dawnwardenRankMeshes = new Mesh[3];

        static Material MakeMaterial(Color color)
        {
            var material = new Material(Resources.Load<Material>("Art/PaletteShader")) { color = color, enableInstancing = true };
            material.SetFloat("_Smoothness", 0.12f);
            return material;
        }

        /// <summary>
        /// Star 3 or more gives a gold base, a warm sheen and sheen strength 0.65. Star 2 gives a
        /// pale blue base with strength 0.45. Any other star, including 1, 0 or negatives, gives a
        /// white base and strength 0, so its sheen colour has no effect.
        /// </summary>
        public static void ConfigureRankMaterial(Material material, int star)
        {
            material.SetColor("_BaseColor", star >= 3 ? new Color(1f, 0.86f, 0.55f)
                : star == 2 ? new Color(0.84f, 0.93f, 1f) : Color.white);
            material.SetColor("_SheenColor", star >= 3 ? new Color(1f, 0.77f, 0.29f)
                : new Color(0.84f, 0.94f, 1f));
            material.SetFloat("_RankSheen", star >= 3 ? 0.65f : star == 2 ? 0.45f : 0f);
        }

        static Material MakeParticleMaterial(Color color) =>
            new(Resources.Load<Material>("Art/Range")) { color = color, enableInstancing = true };

        public BattlePresentation()
        {
            // Friendly models occupy indices 0 to FriendlyCount-1 and enemy models follow, in the
            // same order as the names array built below.
            meshes = new Mesh[FriendlyCount + EnemyNames.Length];
            // Three matrix lists per model; motionGroups and ownerGroups are parallel arrays of
            // the same length and are filled alongside.
            groups = new List<Matrix4x4>[meshes.Length * 3];
            motionGroups = new List<Vector4>[groups.Length];
            ownerGroups = new List<Vector4>[groups.Length];
            rigInfo = new Vector4[meshes.Length];
            paletteMaterial = new Material(Resources.Load<Shader>("Art/VoxelMotion")) { enableInstancing = true };
            paletteMaterial.SetColor("_BaseColor", Color.white);
            ghostGood = MakeParticleMaterial(new Color(0.26f, 0.79f, 0.62f));
            ghostBad = MakeParticleMaterial(new Color(0.89f, 0.29f, 0.20f));
            var palette = Resources.Load<Texture2D>("Art/palette");
            if (palette != null) { palette.filterMode = FilterMode.Point; paletteMaterial.SetTexture("_BaseMap", palette); }
            // Slot 0 is paletteMaterial itself, so configuring it for star 1 also sets the shared
            // material's _BaseColor to white and _RankSheen to 0. Slots 1 and 2 are copied after
            // the palette texture is assigned, so they inherit _BaseMap.
            rankMaterials = new Material[3] { paletteMaterial, new Material(paletteMaterial), new Material(paletteMaterial) };
            for (int i = 0; i < 3; i++) ConfigureRankMaterial(rankMaterials[i], i + 1);
            particleMaterials = new Material[22];
            // Slots 0 to 3 take the owner colours, so OwnerColors needs at least four entries.
            for (int i = 0; i < 4; i++) particleMaterials[i] = MakeParticleMaterial(ValeguardGame.OwnerColors[i]);
            particleMaterials[4] = MakeParticleMaterial(new Color(0.42f, 0.83f, 0.92f));
            particleMaterials[5] = MakeParticleMaterial(new Color(0.95f, 0.38f, 0.10f));
            particleMaterials[6] = MakeParticleMaterial(new Color(0.68f, 0.59f, 0.37f));
            particleMaterials[7] = MakeParticleMaterial(new Color(0.77f, 0.48f, 0.25f));
            particleMaterials[8] = MakeParticleMaterial(new Color(0.7f, 0.78f, 0.85f));
            particleMaterials[9] = MakeParticleMaterial(new Color(0.72f, 0.52f, 0.9f));
            particleMaterials[10] = MakeParticleMaterial(new Color(1f, 0.77f, 0.28f));
            particleMaterials[11] = MakeParticleMaterial(new Color(0.16f, 0.20f, 0.22f));
            particleMaterials[12] = MakeParticleMaterial(new Color(0.91f, 0.89f, 0.75f));
            particleMaterials[13] = MakeParticleMaterial(new Color(0.39f, 0.80f, 0.37f));
            // Slots 14 to 21 come from the BlackwakeSurface and TempestMaterial helpers; the
            // Tempest slots form two triplets with variants 0, 1 and 2, one blue and one amber.
            particleMaterials[14] = BlackwakeSurface(new Color(0.12f, 0.16f, 0.22f));
            particleMaterials[15] = BlackwakeSurface(new Color(0.32f, 0.20f, 0.43f));
            particleMaterials[16] = TempestMaterial(0, new Color(0.16f, 0.48f, 1f));
            particleMaterials[17] = TempestMaterial(1, new Color(0.10f, 0.26f, 0.52f));
            particleMaterials[18] = TempestMaterial(2, new Color(0.24f, 0.55f, 1f));
            particleMaterials[19] = TempestMaterial(0, new Color(1f, 0.68f, 0.16f));
            particleMaterials[20] = TempestMaterial(1, new Color(0.60f, 0.38f, 0.09f));
            particleMaterials[21] = TempestMaterial(2, new Color(0.90f, 0.62f, 0.18f));
            // A temporary cube primitive is created only to borrow its shared mesh, then
            // destroyed; DestroyImmediate is used outside play mode because Unity does not allow
            // deferred Destroy there.
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube = primitive.GetComponent<MeshFilter>().sharedMesh;
            if (Application.isPlaying) Object.Destroy(primitive);
            else Object.DestroyImmediate(primitive);
            var names = new string[meshes.Length];
            ValeguardGame.ModelNames.CopyTo(names, 0);
            EnemyNames.CopyTo(names, FriendlyCount);
            // Every group list starts with room for 700 entries to limit reallocations during the
            // first frames.
            for (int g = 0; g < groups.Length; g++)
            { groups[g] = new List<Matrix4x4>(700); motionGroups[g] = new List<Vector4>(700); ownerGroups[g] = new List<Vector4>(700); }
            for (int i = 0; i < names.Length; i++)
            {
                var prefab = Resources.Load<GameObject>("Models/" + names[i]);
                if (prefab != null)
                {
                    // Each child mesh is placed through the root's worldToLocalMatrix times the
                    // child's localToWorldMatrix, which expresses it in the prefab root's local
                    // space wherever the root sits.
                    var filters = prefab.GetComponentsInChildren<MeshFilter>();
                    var combines = new List<CombineInstance>();
                    foreach (var filter in filters)
                        if (filter.sharedMesh != null)
                            combines.Add(new CombineInstance
                            { mesh = filter.sharedMesh, transform = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix });
                    if (combines.Count > 0)
                    {
                        int vertices = 0;
                        foreach (var combine in combines) vertices += combine.mesh.vertexCount;
                        // 16-bit indices can address at most 65535 vertices. For example, two
                        // parts of 40000 vertices total 80000 and switch the mesh to 32-bit
                        // indices.
                        var combined = new Mesh { name = names[i] + " Instance", indexFormat = vertices <= 65535
                            ? UnityEngine.Rendering.IndexFormat.UInt16 : UnityEngine.Rendering.IndexFormat.UInt32 };
                        // mergeSubMeshes is true, so the result has a single submesh; ModelVisible
                        // relies on this when it reads GetIndexCount(0) as the whole triangle
                        // count.
                        combined.CombineMeshes(combines.ToArray(), true, true);
                        combined.RecalculateBounds();
                        meshes[i] = combined;
                        LoadedModels++;
                    }
                }
                // RiftHorror always uses the procedural BlackwakeCoreMesh, replacing any mesh
                // merged from a prefab above.
                if (names[i] == "RiftHorror")
                {
                    meshes[i] = BlackwakeCoreMesh();
                    LoadedModels++;
                }
                // The cube fallback means no meshes entry stays null, so RankMesh and the bounds
                // read below can use any index.
                if (meshes[i] == null) meshes[i] = cube;
                var bounds = meshes[i].bounds;
                // rigInfo packs the top height, the half width (at least 0.2, so a half width of
                // 0.1 becomes 0.2), the depth and the RigStyle code of each model.
                rigInfo[i] = new Vector4(bounds.max.y, Mathf.Max(0.2f, bounds.extents.x), bounds.size.z, RigStyle(i));
            }
            // Model 15 is the Oathblade base; unlike LoadRankMeshes, this loop names its variants
            // through RankModelName and picks the index format from the vertex count.
            oathRankMeshes[0] = meshes[15];
            for (int star = 2; star <= 3; star++)
            {
                var rankName = RankModelName("Oathblade", star);
                var prefab = Resources.Load<GameObject>("Models/" + rankName);
                var combines = new List<CombineInstance>();
                if (prefab != null)
                    foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>())
                        if (filter.sharedMesh != null)
                            combines.Add(new CombineInstance
                            { mesh = filter.sharedMesh, transform = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix });
                if (combines.Count > 0)
                {
                    int vertices = 0;
                    foreach (var combine in combines) vertices += combine.mesh.vertexCount;
                    var combined = new Mesh { name = rankName + " Instance", indexFormat = vertices <= 65535
                        ? UnityEngine.Rendering.IndexFormat.UInt16 : UnityEngine.Rendering.IndexFormat.UInt32 };
                    combined.CombineMeshes(combines.ToArray(), true, true);
                    combined.RecalculateBounds();
                    oathRankMeshes[star - 1] = combined;
                }
                else oathRankMeshes[star - 1] = oathRankMeshes[0];
            }
            // The orc rank set is keyed to the first enemy model (index FriendlyCount) and the
            // phalanx to FriendlyCount+8; the others use fixed friendly indices.
            LoadRankMeshes(orcRankMeshes, FriendlyCount, "Orc");
            LoadRankMeshes(phalanxRankMeshes, FriendlyCount + 8, "Phalanx");
            LoadRankMeshes(aetherRankMeshes, 12, "AetherColossus");
            LoadRankMeshes(tempestRankMeshes, 22, "TempestArchon");
            LoadRankMeshes(dawnwardenRankMeshes, 24, "Dawnwarden");
            for (int i = 0; i < particles.Length; i++) particles[i] = new List<Matrix4x4>(1023);
        }
        /// <summary>
        /// Builds the star 2 and 3 meshes from assets named base plus "Veteran" or "Elite", always
        /// with 32-bit indices, and reuses the base mesh for any star whose prefab is missing or
        /// has no meshes.
        /// </summary>
        void LoadRankMeshes(Mesh[] ranks, int model, string baseName)
        {
            ranks[0] = meshes[model];
            for (int star = 2; star <= 3; star++)
            {
                var rankName = baseName + (star == 2 ? "Veteran" : "Elite");
                var prefab = Resources.Load<GameObject>("Models/" + rankName);
                var combines = new List<CombineInstance>();
                if (prefab != null)
                    foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>())
                        if (filter.sharedMesh != null)
                            combines.Add(new CombineInstance
                            { mesh = filter.sharedMesh, transform = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix });
                if (combines.Count <= 0) { ranks[star - 1] = ranks[0]; continue; }
                var combined = new Mesh
                { name = rankName + " Instance", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                combined.CombineMeshes(combines.ToArray(), true, true);
                combined.RecalculateBounds();
                ranks[star - 1] = combined;
            }
        }
        /// <summary>
        /// Dawnwarden and Oathblade get Veteran at star 2 and Elite at 3 or more. AetherColossus
        /// and TempestArchon change only at 3 or more, so ("TempestArchon", 2) returns
        /// "TempestArchon". Every other name comes back unchanged.
        /// </summary>
        public static string RankModelName(string baseName, int star) =>
            baseName == "Dawnwarden" && star >= 3 ? "DawnwardenElite"
            : baseName == "Dawnwarden" && star >= 2 ? "DawnwardenVeteran"
            : (baseName == "AetherColossus" || baseName == "TempestArchon") && star >= 3
            ? baseName + "Elite"
            : baseName == "Oathblade" && star >= 3 ? "OathbladeElite"
            : baseName == "Oathblade" && star >= 2 ? "OathbladeVeteran"
            : baseName;
        /// <summary>
        /// Stars are clamped, so star 0 uses the base mesh and star 7 the elite mesh (index 2);
        /// models without a rank set ignore star.
        /// </summary>
        Mesh RankMesh(int model, int star) =>
            model == 15 ? oathRankMeshes[Mathf.Clamp(star - 1, 0, 2)] :
            model == 24 ? dawnwardenRankMeshes[Mathf.Clamp(star - 1, 0, 2)] :
            model == 22 ? tempestRankMeshes[Mathf.Clamp(star - 1, 0, 2)] :
            model == 12 ? aetherRankMeshes[Mathf.Clamp(star - 1, 0, 2)] :
            model == FriendlyCount ? orcRankMeshes[Mathf.Clamp(star - 1, 0, 2)] :
            model == FriendlyCount + 8 ? phalanxRankMeshes[Mathf.Clamp(star - 1, 0, 2)] :
            meshes[model];
        /// <summary>
        /// Draws a 120 degree arc of 25 segments, from -60 to +60 degrees in 5 degree steps at the
        /// given radius, each turned 90 degrees to lie along the arc. It then adds two edge lines
        /// of six segments at plus and minus 60 degrees, reaching from radius/6 out to radius.
        /// </summary>
        void DrawCleaveFan(Vector3 origin, Vector3 aim, float radius, int color, float width)
        {
            Vector3 direction = aim - origin; direction.y = 0f;
            // A near-zero horizontal aim would give LookRotation no usable direction, so nothing
            // is drawn.
            if (direction.sqrMagnitude < 0.001f) return;
            var rotation = Quaternion.LookRotation(direction);
            for (int step = 0; step <= 24; step++)
            {
                float angle = -60f + step * 5f;
                Vector3 point = origin + rotation * Quaternion.Euler(0, angle, 0) * Vector3.forward * radius;
                point.y = (lightingTerrain != null ? lightingTerrain.GroundHeight(point) : origin.y) + 0.1f;
                Particle(color, point, new Vector3(width, 0.03f, 0.23f), rotation * Quaternion.Euler(0, angle + 90f, 0));
            }
            for (int side = -1; side <= 1; side += 2)
                for (int step = 1; step <= 6; step++)
                {
                    Vector3 point = origin + rotation * Quaternion.Euler(0, side * 60f, 0)
                        * Vector3.forward * (radius * step / 6f);
                    point.y = (lightingTerrain != null ? lightingTerrain.GroundHeight(point) : origin.y) + 0.1f;
                    Particle(color, point, new Vector3(width, 0.03f, 0.25f),
                        rotation * Quaternion.Euler(0, side * 60f, 0));
                }
        }
        /// <summary>
        /// Sequences 41 and 43 draw nothing here. Sequence 44 draws a spark burst at the target.
        /// Every other sequence draws a fan of 24 petals from the source toward the target across
        /// 120 degrees, plus a streak ring during the first half of t.
        /// </summary>
        void DrawWarbossCombatEffect(BattleEffect fx, float t)
        {
            if (fx.SequenceIndex is 41 or 43) return;
            if (fx.SequenceIndex == 44)
            {
                for (int spark = 0; spark < 9; spark++)
                {
                    // Sparks are spaced by about 2.399 radians so nine of them spread evenly
                    // around the target. Their size shrinks from 0.17 at t=0 to 0.02 at t=1.
                    float angle = spark * 2.399f;
                    Particle(spark % 3 == 0 ? 10 : 7, fx.To + new Vector3(
                        Mathf.Cos(angle) * t, Mathf.Sin(t * Mathf.PI) * 0.5f, Mathf.Sin(angle) * t),
                        Vector3.one * (0.15f * (1f - t) + 0.02f));
                }
                return;
            }
            var direction = fx.To - fx.From; direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f) return;
            var direction_rotation = Quaternion.LookRotation(direction);
            for (int petal = 0; petal < 24; petal++)
            {
                // Petal 0 sits at -60 degrees and petal 23 at +60, since 23 × 120/23 = 120.
                float relative = -60f + petal * 120f / 23f;
                var forward = direction_rotation * Quaternion.Euler(0, relative, 0) * Vector3.forward;
                // Petal distance grows from 0.55 × Size at t=0 to the full Size at t=1.
                Vector3 point = fx.From + forward * (fx.Size * (0.55f + 0.45f * t));
                point.y = (lightingTerrain != null ? lightingTerrain.GroundHeight(point) : fx.From.y) + 0.15f;
                Particle(7, point + Vector3.up * (Mathf.Sin(t * Mathf.PI) * (0.4f + petal % 3 * 0.14f)),
                    new Vector3(0.22f, 0.18f, 0.35f) * (1f - t * 0.75f),
                    direction_rotation * Quaternion.Euler(0, relative, 0));
                // Only the first 18 petals get a streak, and only while t is below 0.5.
                if (t < 0.5f && petal < 18)
                    Particle(petal % 4 == 0 ? 12 : 10,
                        fx.From + forward * (fx.Size * 0.82f) + Vector3.up * (0.65f + 0.35f * Mathf.Sin(t * Mathf.PI)),
                        new Vector3(0.09f, 0.06f, 0.42f) * (1f - t),
                        direction_rotation * Quaternion.Euler(0, relative + 90f, 0));
            }
        }
        public void SetSnapshotView(OnlineCoordinator coordinator) => snapshotView = coordinator;
        /// <summary>
        /// Without a replica view the caller's position is returned. Otherwise it is sampled at
        /// Time.unscaledTime, so Time.timeScale does not affect it.
        /// </summary>
        public Vector3 PresentationPosition(int actorId, Vector3 fallback) =>
            replicaView == null ? fallback : replicaView.Position(actorId, fallback, Time.unscaledTime);
        float PresentationFacing(int actorId, float fallback) =>
            replicaView == null ? fallback : replicaView.Facing(actorId, fallback, Time.unscaledTime);

        public int LastCulledModels { get; private set; }
        public long LastSubmittedTriangles { get; private set; }
        public long LastUnculledModelTriangles { get; private set; }
        /// <summary>
        /// Stores the viewer's owner, the ally fade flag and the hovered and selected squads for
        /// the appearance and rank queries. viewCamera is null unless the caller passes a camera.
        /// </summary>
        public void SetCommanderView(int localOwner, bool fadeAllies,
            int hoveredSquadId = -1, int selectedSquadId = -1, Camera viewCamera = null)
        {
            this.localOwner = localOwner;
            this.fadeAllies = fadeAllies;
            hoveredSquad = hoveredSquadId;
            selectedSquad = selectedSquadId;
            this.viewCamera = viewCamera;
        }

        /// <summary>
        /// The owner is clamped to 0..3, so owner -1 gets colour 0. Alpha drops to AlliedOpacity
        /// only when fading is on, the local owner is known and differs from owner, and the squad
        /// is neither hovered nor selected. For example, local owner 0 viewing owner 2's unhovered
        /// squad gets AlliedOpacity, and the same squad hovered gets 1.
        /// </summary>
        public Vector4 CommanderAppearance(int owner, int squadId)
        {
            var color = ValeguardGame.OwnerColors[Mathf.Clamp(owner, 0, 3)];
            bool allied = fadeAllies && localOwner >= 0 && owner != localOwner
                && squadId != hoveredSquad && squadId != selectedSquad;
            return new Vector4(color.r, color.g, color.b, allied ? AlliedOpacity : 1f);
        }

        public bool ShowSquadRank(int squadId) =>
            squadId == hoveredSquad || squadId == selectedSquad;
        /// <summary>
        /// Until frustumReady is set every sphere counts as visible. A sphere is culled only when
        /// it lies wholly behind one plane, so the test errs toward drawing.
        /// </summary>
        bool Visible(Vector3 center, float radius)
        {
            if (!frustumReady) return true;
            for (int plane = 0; plane < 6; plane++)
                if (viewPlanes[plane].GetDistanceToPoint(center) < -radius) return false;
            return true;
        }
        /// <summary>
        /// Triangles are added before culling, so LastUnculledModelTriangles counts every model
        /// tested. The radius covers the mesh's offset centre plus a 3 unit margin. For example,
        /// extents (1,1,1) and centre (0,1,0) at scale 2 give (1.732 + 1) × 2 + 3 ≈ 8.46.
        /// </summary>
        bool ModelVisible(int model, int star, Vector3 point, float scale)
        {
            var mesh = RankMesh(model, star);
            LastUnculledModelTriangles += mesh.GetIndexCount(0) / 3;
            float radius = (mesh.bounds.extents.magnitude + mesh.bounds.center.magnitude) * scale + 3f;
            bool visible = Visible(point, radius);
            if (!visible) LastCulledModels++;
            return visible;
        }
        /// <summary>
        /// Enemy model indices start at this value in meshes and rigInfo.
        /// </summary>
        public static int FriendlyCount => ValeguardGame.ModelNames.Length;
        public int LastInstances { get; private set; }
        public int LastDrawCalls { get; private set; }
        public int LoadedModels { get; private set; }
        public float FriendlyNightStrength => nightLights.Strength;
        public int LastTorchPools => nightLights.Count;
        public int LastTorchPointLights => nightLights.ActivePointLights;
        /// <summary>
        /// Besides the night lights, this disposes the frost, grave-rise, airship fragment and
        /// ground scar helpers.
        /// </summary>
        public void ReleaseNightLighting()
        {
            nightLights.Dispose();
            ReleaseFrostVisuals();
            ReleaseGraveRiseVisuals();
            ReleaseAirshipFragments();
            groundScars.Dispose();
        }
        /// <summary>
        /// Clears per-battle caches and instance lists but keeps the loaded meshes and materials.
        /// The lists keep their capacities, and the replica view is dropped, so positions fall back
        /// to the simulation's values.
        /// </summary>
        public void ResetForFreshSetup()
        {
            motionWave = -1;
            motionTracks.Clear();
            downedPoses.Clear();
            shownFacings.Clear();
            dawnAscents.Clear();
            ResetGyrocopterCrashes();
            ResetAirshipCrashes();
            replicaView = null;
            selectedSquad = hoveredSquad = -1;
            ghostInstances.Clear();
            torchCohorts.Clear();
            friendlyTorchBearers = enemyTorchBearers = 0;
            foreach (var group in groups) group.Clear();
            foreach (var group in motionGroups) group.Clear();
            foreach (var group in ownerGroups) group.Clear();
            foreach (var group in particles) group.Clear();
            BeginFrostFrame();
            BeginGraveRiseFrame();
            destruction.ResetForFreshSetup();
            groundScars.Reset();
        }
    }
}
