/*
 * Holds nested helper types and static data for CanyonTerrain, a stateless combat matchup table,
 * and a MonoBehaviour that draws commander territory outlines on the ground. Batch collects quads
 * and triangles into vertex, triangle and UV lists. A Batch built through a Group's indexer keeps
 * nothing itself: it scales and offsets each face, then forwards it into a per-chunk, per-material
 * batch owned by that group. CombatMatchups maps unit and enemy kinds to damage schools, defense
 * classes and armor, and turns them into damage multipliers and tooltip text.
 * CommandZonePresentation needs Initialize before Refresh, and rebuilds its four layer meshes from
 * CommanderInfluence circles only when a state hash changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        sealed class BossSpawnMarker
        {
            public Transform Icon;
            public Vector3 Spawn;
            public string Details;
        }

        /// <summary>
        /// Works in two modes. With no owner it appends faces to its own lists. With an owner,
        /// created only through Group's indexer, it is a writer that routes each face to one of the
        /// group's chunk batches.
        /// </summary>
        class Batch
        {
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<int> triangles = new List<int>();
            public readonly List<Vector2> uv = new List<Vector2>();
            private readonly Group owner;
            private readonly string material;
            public Batch() { }
            public Batch(Group group, string name) { owner = group; material = name; }
            /// <summary>
            /// Winds triangles (a,b,c) and (a,c,d), so the corners must be given in order around
            /// the quad. In writer mode the chunk is picked from the transformed centre, so a quad
            /// that straddles a chunk border goes whole into the chunk holding its centre.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float renderLift = 0f)
            {
                if (owner != null)
                {
                    a = owner.Transform(a); b = owner.Transform(b); c = owner.Transform(c); d = owner.Transform(d);
                    Vector3 center = (a + b + c + d) * 0.25f;
                    // With DecorativePatchDepth set, Corruption at the centre is bucketed into
                    // five lifts from 0 to 0.004. A value of 0.63 gives floor(3.15) = 3 and a lift
                    // of 0.003. Values past the ends are clamped to 0 or 4.
                    owner.Chunk(material, center).Quad(a, b, c, d,
                        owner.DecorativePatchDepth ? Mathf.Clamp(Mathf.FloorToInt(Corruption(center) * 5f), 0, 4) * 0.001f : 0f);
                    return;
                }
                // Only a positive lift raises the points; zero and negative values leave y
                // unchanged.
                if (renderLift > 0f) { a.y += renderLift; b.y += renderLift; c.y += renderLift; d.y += renderLift; }
                // i is the index of the first new vertex, so the indices stay valid however large
                // the lists already are. uv gets one entry per vertex, which keeps it the same
                // length as vertices.
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                uv.Add(SurfaceUV(a)); uv.Add(SurfaceUV(b)); uv.Add(SurfaceUV(c)); uv.Add(SurfaceUV(d));
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
                triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
            }
            /// <summary>
            /// Same as Quad for a single triangle. The chunk is picked by the average of the three
            /// transformed points, and the lift uses the same depth buckets.
            /// </summary>
            public void Tri(Vector3 a, Vector3 b, Vector3 c, float renderLift = 0f)
            {
                if (owner != null)
                {
                    a = owner.Transform(a); b = owner.Transform(b); c = owner.Transform(c);
                    Vector3 center = (a + b + c) / 3f;
                    owner.Chunk(material, center).Tri(a, b, c,
                        owner.DecorativePatchDepth ? Mathf.Clamp(Mathf.FloorToInt(Corruption(center) * 5f), 0, 4) * 0.001f : 0f);
                    return;
                }
                if (renderLift > 0f) { a.y += renderLift; b.y += renderLift; c.y += renderLift; }
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                uv.Add(SurfaceUV(a)); uv.Add(SurfaceUV(b)); uv.Add(SurfaceUV(c));
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
        }
        /// <summary>
        /// Owns two maps: named writers that transform and route faces, and chunk batches, keyed by
        /// grid cell and material, that hold the resulting geometry.
        /// </summary>
        class Group
        {
            public Vector3 Offset;
            public bool DecorativePatchDepth;
            /// <summary>
            /// Scale is applied before Offset. With Scale 2 and Offset (10,0,0), the point (1,0,1)
            /// becomes (12,0,2).
            /// </summary>
            public Vector3 Transform(Vector3 p) { return p * Scale + Offset; }
            public Batch Chunk(string material, Vector3 p)
            {
                // CorruptedMaterial may swap the material for this position before the key is
                // built, so one writer can feed batches of several materials.
                material = CorruptedMaterial(material, p);
                // FloorToInt rounds down, so x = -0.5 falls in cell -1 rather than 0. Chunks
                // therefore keep equal width on both sides of the origin.
                string key = Mathf.FloorToInt(p.x / ChunkSize) + "," + Mathf.FloorToInt(p.z / ChunkSize) + "|" + material;
                Batch result;
                if (!batches.TryGetValue(key, out result))
                {
                    // Chunk batches are created without an owner so that they store geometry
                    // directly instead of routing it again.
                    result = new Batch();
                    batches.Add(key, result);
                }
                return result;
            }
            /// <summary>
            /// Returns the same writer for a given name on every call and creates it on first use.
            /// Its faces still end up in batches, not in the writer.
            /// </summary>
            public Batch this[string name]
            {
                get
                {
                    Batch result;
                    if (!writers.TryGetValue(name, out result))
                    {
                        result = new Batch(this, name);
                        writers.Add(name, result);
                    }
                    return result;
                }
            }
            /// <summary>
            /// Holds the final geometry; writers only route faces into it.
            /// </summary>
            public readonly Dictionary<string, Batch> batches = new Dictionary<string, Batch>();
            private readonly Dictionary<string, Batch> writers = new Dictionary<string, Batch>();
            public float Scale = 1f;
        }
        struct TrailVertex { public Vector3 point; public float roadDistance; public TrailVertex(Vector3 p, float distance) { point = p; roadDistance = distance; } }

        [System.Serializable]
        public struct CaveSpawnAnchor
        {
            public string Name;
            public Vector3 Position;
            public Vector3 RouteConnection;
            public int Route;
            public int Segment;
        }

        struct PlacementObstacle { public Vector3 Position; public float Radius; public float Top; public bool Tree; }

        struct PostCandidate { public Vector3 Position; public float Distance; public bool Ridge; }

        static readonly float[] riverCrossingX = new float[] { -120f, -40f, 40f, 120f };
        static readonly Vector2[] woodlandClearings = new Vector2[]
        {
            new Vector2(-46f, -6f), new Vector2(-35f, 30f), new Vector2(-31f, 66f),
            new Vector2(+34f, -4f), new Vector2(+44f, 29f), new Vector2(+32f, 66f)
        };
        static readonly Vector2[] woodlandOverlooks = new Vector2[]
        {
            new Vector2(-22f, 0f), new Vector2(-60f, 31f), new Vector2(-12f, 59f),
            new Vector2(+61f, 0f), new Vector2(+19f, 30f), new Vector2(+60f, 59f)
        };
        static readonly Vector3[] garrisonSites = GarrisonCoordinates();
        static readonly string[] garrisonNames = new string[]
        {
            "Westwatch", "Eastwatch", "Riverwatch West", "Riverwatch East", "Ashfang Watch", "Blightscar Watch"
        };
        static readonly Vector3[][] mountainControls = CreateMountainPasses();
        /// <summary>
        /// Static fields in one file initialise in textual order, so mountainControls must stay
        /// declared above this line or Smooth would receive null.
        /// </summary>
        static readonly Vector3[][] mountainLines = new Vector3[][] { Smooth(mountainControls[0]), Smooth(mountainControls[1]) };
        public static readonly Vector3 VolcanoCenter = new Vector3(0f, 0f, -246f);

        sealed class CreatureNode { public int Key, Parent; public float Cost, Estimate; public bool Closed; }

        sealed class CritterValleyNode
        {
            public Vector3 Point;
            public float Cost;
            public CritterValleyNode Previous;
        }
        public sealed class CemeteryPlot
        {
            public Vector3 Headstone, Origin, Join;
            public Vector3[] Walkout;
            public int JoinSegment;
            public float WalkoutLength;
        }

        #region Council forecast view model
        /// <summary>
        /// Total sums the four unit counts; Route is an identifier and is not counted.
        /// </summary>
        [System.Serializable] public struct IngressForecast { public int Route, Ground, Harpies, Drakes, Airships; public int Total { get { return Ground + Harpies + Drakes + Airships; } } }
        #endregion
    }

    /// <summary>
    /// Pure lookups with no state. Any kind a switch does not list falls to its default branch.
    /// </summary>
    public static class CombatMatchups
    {
        /// <summary>
        /// Only these two kinds return true.
        /// </summary>
        public static bool BypassesPhalanxShields(UnitKind kind) { return kind == UnitKind.MortarBattery || kind == UnitKind.BombardCannon; }
        /// <summary>
        /// The ability flag changes the result only for Ranger and the Paladin group, and rifle
        /// only for ScoutBrigade. Every other kind ignores both flags.
        /// </summary>
        public static DamageSchool FriendlySchool(UnitKind kind, bool ability = false, bool rifle = false)
        {
            switch (kind)
            {
                case UnitKind.FrostMage: case UnitKind.Alchemist: case UnitKind.Geomancer: case UnitKind.AetherColossus:
                case UnitKind.BattleCleric: case UnitKind.TempestArchon: case UnitKind.Dawnwarden: return DamageSchool.Magic;
                case UnitKind.Ranger: return ability ? DamageSchool.Magic : DamageSchool.Piercing;
                case UnitKind.DwarfEngineer: case UnitKind.Arbalest: case UnitKind.WindrunnerSentinel: case UnitKind.WyrmBane: return DamageSchool.Piercing;
                case UnitKind.BombardCannon: case UnitKind.MortarBattery: case UnitKind.Sapper: case UnitKind.DwarfGyrocopter: return DamageSchool.Siege;
                case UnitKind.ScoutBrigade: return rifle ? DamageSchool.Piercing : DamageSchool.Steel;
                case UnitKind.Paladin: case UnitKind.SunTemplar: case UnitKind.DawnKnight: case UnitKind.IronrootAncient: return ability ? DamageSchool.Magic : DamageSchool.Steel;
                default: return DamageSchool.Steel;
            }
        }
        /// <summary>
        /// Enemy kinds not listed here count as Unarmored.
        /// </summary>
        public static DefenseClass EnemyDefense(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.FrostDrake: case EnemyKind.Skeleton: case EnemyKind.OrcShaman: case EnemyKind.ShadowAssassin: case EnemyKind.SkeletonArcher: return DefenseClass.Warded;
                case EnemyKind.Troll: case EnemyKind.Ram: case EnemyKind.Phalanx: case EnemyKind.Charger: case EnemyKind.Wurm: case EnemyKind.Warboss: case EnemyKind.OrcBrute: case EnemyKind.TimberSiegeTank: case EnemyKind.DeathKnight: case EnemyKind.SkeletonGiant: case EnemyKind.OrcWarAirship: case EnemyKind.FallenVanguard: return DefenseClass.Armored;
                default: return DefenseClass.Unarmored;
            }
        }
        /// <summary>
        /// Kinds not listed get 0 armor. DamageMultiplier clamps armor to at most 0.8 anyway.
        /// </summary>
        public static float BaseArmor(EnemyKind kind) { switch (kind) { case EnemyKind.FallenVanguard: return 0.20f; case EnemyKind.Ram: return 0.50f; case EnemyKind.DeathKnight: return 0.35f; case EnemyKind.SkeletonGiant: return 0.25f; case EnemyKind.TimberSiegeTank: return 0.55f; case EnemyKind.OrcWarAirship: return 0.25f; case EnemyKind.Troll: case EnemyKind.Phalanx: case EnemyKind.Wurm: return 0.20f; case EnemyKind.Charger: return 0.25f; case EnemyKind.Warboss: return 0.30f; case EnemyKind.OrcBrute: return 0.28f; default: return 0f; } }
        /// <summary>
        /// Magic ignores armor and pierce and depends only on the defense class. Other schools
        /// reduce damage by armor × (1 − pierce), then gain 15% against Warded, or 10% for Siege.
        /// Steel at armor 0.20 with pierce 0.5 gives 1 − 0.2 × 0.5 = 0.9. Steel against a Warded
        /// enemy with no armor gives 1.15. Armored grants no physical bonus here; only the armor
        /// argument matters.
        /// </summary>
        public static float DamageMultiplier(DamageSchool school, DefenseClass defense, float armor, float pierce)
        {
            if (school == DamageSchool.Magic) return defense == DefenseClass.Warded ? 0.70f : defense == DefenseClass.Armored ? 1.20f : 1f;
            return (1f - System.Math.Max(0f, System.Math.Min(0.8f, armor)) * (1f - System.Math.Max(0f, System.Math.Min(1f, pierce)))) * (defense == DefenseClass.Warded ? (school == DamageSchool.Siege ? 1.10f : 1.15f) : 1f);
        }
        /// <summary>
        /// Any school not listed, Magic included, is labelled "Magic".
        /// </summary>
        public static string DamageLabel(DamageSchool school) { switch (school) { case DamageSchool.Siege: return "Siege"; case DamageSchool.Piercing: return "Piercing"; case DamageSchool.Steel: return "Steel"; default: return "Magic"; } }
        public static string DefenseLabel(DefenseClass defense) { switch (defense) { case DefenseClass.Warded: return "Magic ward"; case DefenseClass.Armored: return "Armored"; default: return "Unarmored"; } }
        /// <summary>
        /// The percentages in these hints and in DefenseHint repeat the constants in
        /// DamageMultiplier and are not computed from them, so changing one side needs the other
        /// changed too.
        /// </summary>
        public static string AttackHint(DamageSchool school) { switch (school) { case DamageSchool.Magic: return "Bypasses physical armor and deals 20% extra to armored enemies. Magic wards reduce damage by 30%."; case DamageSchool.Piercing: return "Armor penetration cuts through physical defenses. Deals 15% extra to warded enemies; frontal shield walls still block shots."; case DamageSchool.Siege: return "Mortar shells and cannonballs ignore armor, frontal shields, shield HP and nearby Phalanx cover. Light bombs retain their armor-penetration limits and can be blocked. Melee, magic and stuns open the canopy."; default: return "Physical weapon damage can glance off armor. Deals 15% extra to warded enemies; use armor shred or magic against heavy protection."; } }
        public static string DefenseHint(DefenseClass defense) { switch (defense) { case DefenseClass.Armored: return "Magic deals 20% extra and bypasses physical armor. Piercing weapons and armor shred help steel and siege attacks."; case DefenseClass.Warded: return "Takes 30% less magic damage, but 15% extra steel/piercing and 10% extra siege damage."; default: return "No armor or magic ward. Control, reach and splash coverage matter more than damage school."; } }
    }

    /// <summary>
    /// Index i of every four-slot array belongs to commander i, so players past the fourth get no
    /// territory layer.
    /// </summary>
    public sealed class CommandZonePresentation : MonoBehaviour
    {
        readonly Mesh[] meshes = new Mesh[4];
        readonly Material[] materials = new Material[4];
        readonly GameObject[] layers = new GameObject[4];
        readonly WarBannerPresentation[] banners = new WarBannerPresentation[4];
        /// <summary>
        /// Scratch lists reused for each layer rebuild and cleared before every player. Quad
        /// appends to them.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>(); readonly List<int> triangles = new List<int>();
        readonly List<FrontierEdge> frontierEdges = new List<FrontierEdge>();
        /// <summary>
        /// Wave the cached frontier edges were built for; -1 means no cache yet.
        /// </summary>
        int frontierWave = -1;
        /// <summary>
        /// Splits each circle into 120 arcs of 3 degrees.
        /// </summary>
        const int ArcSteps = 120;
        CanyonTerrain map; Color[] ownerColors; int lastHash; bool hasHash;
        /// <summary>
        /// A null or empty colors array falls back to a four-colour palette. Layers already built
        /// are skipped, so repeated calls create no duplicates, but banners made earlier keep their
        /// old colours. If the Range material is missing the method returns early with the arrays
        /// still null, and Refresh skips those slots.
        /// </summary>
        public void Initialize(CanyonTerrain terrain, Color[] colors = null)
        {
            map = terrain;
            ownerColors = colors != null && colors.Length > 0 ? colors : new Color[]
            {
                new Color(1f, 0.71f, 0.27f), new Color(0.21f, 0.79f, 0.83f), new Color(0.8f, 0.53f, 0.92f), new Color(0.96f, 0.47f, 0.38f)
            };
            Material template = Resources.Load<Material>("Art/Range");
            if (template == null) { Debug.LogError("Command territory needs the Art/Range material."); return; }
            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null) continue;
                GameObject layer = new GameObject("Commander " + (i + 1) + " deployment territory");
                layer.transform.SetParent(transform, false); layer.transform.localPosition = Vector3.zero; layer.transform.localRotation = Quaternion.identity; layer.transform.localScale = Vector3.one;
                // UInt32 indices let a mesh exceed 65535 vertices; MarkDynamic suits a mesh that
                // is rebuilt often.
                meshes[i] = new Mesh { name = "Commander influence edge " + i, indexFormat = IndexFormat.UInt32 }; meshes[i].MarkDynamic();
                layer.AddComponent<MeshFilter>().sharedMesh = meshes[i];
                // Each layer gets its own material copy, so setting its colour leaves the template
                // and the other layers untouched.
                materials[i] = new Material(template) { name = "Commander influence color " + i };
                MeshRenderer renderer = layer.AddComponent<MeshRenderer>(); renderer.sharedMaterial = materials[i]; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                layers[i] = layer;
                // Taking the index modulo the palette length repeats colours when fewer than four
                // are supplied.
                banners[i] = WarBannerPresentation.Create(transform, map, ownerColors[i % ownerColors.Length], false);
            }
            // Forces the next Refresh to rebuild the meshes and recompute the frontier.
            hasHash = false; frontierWave = -1;
        }

        /// <summary>
        /// The next Refresh overwrites requestedVisible. Hiding also hides banners, but showing
        /// does not bring them back until Refresh runs.
        /// </summary>
        public void SetVisible(bool visible)
        {
            requestedVisible = visible;
            UpdateLayerVisibility();
            if (!visible) foreach (WarBannerPresentation banner in banners) if (banner != null) banner.Show(Vector3.zero, false, true);
        }

        void UpdateLayerVisibility()
        {
            // A layer shows only if requested, if it is the local owner's or allied view is on,
            // and if its mesh has vertices.
            for (int i = 0; i < layers.Length; i++)
                if (layers[i] != null) layers[i].SetActive(requestedVisible && (alliedTerritories || i == visibleLocalOwner) && meshes[i] != null && meshes[i].vertexCount > 0);
        }

        int visibleLocalOwner = -1;
        bool requestedVisible = true;
        bool alliedTerritories;
        /// <summary>
        /// Banners follow the visible flag in any phase; territory rings appear only in the Council
        /// phase.
        /// </summary>
        public void Refresh(CouncilModel council, int localOwner, bool visible = true, bool showAlliedTerritories = false)
        {
            visibleLocalOwner = localOwner;
            alliedTerritories = showAlliedTerritories;
            bool deploymentVisible = visible && council != null && council.Phase == Phase.Council;
            requestedVisible = deploymentVisible;
            UpdateLayerVisibility();
            if (!visible || council == null || map == null || ownerColors == null)
            {
                foreach (WarBannerPresentation banner in banners) if (banner != null) banner.Show(Vector3.zero, false, true);
                return;
            }
            for (int i = 0; i < banners.Length; i++)
            {
                if (banners[i] == null) continue;
                // player is null only when active is false, so the RallyX read below never
                // dereferences null.
                bool active = i < council.Players.Length && council.Players[i].IsActive && council.Players[i].HasRally;
                CommanderState player = i < council.Players.Length ? council.Players[i] : null;
                banners[i].Show(active ? new Vector3(player.RallyX, 0f, player.RallyZ) : Vector3.zero, active, true);
            }
            if (!deploymentVisible) return;
            int hash = StateHash(council, localOwner, showAlliedTerritories);
            // The hash covers wave, viewer, view mode and each included player's home, rally and
            // squads. A change to anything else does not trigger a rebuild.
            if (hasHash && hash == lastHash) return;
            lastHash = hash; hasHash = true;
            for (int player = 0; player < layers.Length; player++)
            {
                if (meshes[player] == null) continue;
                // With allied view off, other players' meshes are emptied and hidden.
                if (player != localOwner && !showAlliedTerritories) { meshes[player].Clear(); layers[player].SetActive(false); continue; }
                vertices.Clear(); triangles.Clear();
                List<InfluenceCircle> circles = CommanderInfluence.GetCircles(council, player);
                bool localLayer = player == localOwner;
                // A slot beyond council.Players is treated as deployed.
                bool undeployed = player < council.Players.Length ? !council.Players[player].HasRally : false;
                float width = localLayer ? (undeployed ? 0.46f : 0.38f) : 0.16f;
                foreach (InfluenceCircle circle in circles)
                {
                    // Undeployed rings use enough steps to keep each arc near 2.3 units long.
                    // Radius 60 gives ceil(377/2.3) = 164 steps, while radius 30 gives 82, so 120
                    // is kept. Skipping odd steps then draws the ring dashed.
                    int arcSteps = undeployed ? Mathf.Max(ArcSteps, Mathf.CeilToInt(circle.Radius * Mathf.PI * 2f / 2.3f)) : ArcSteps;
                    for (int s = 0; s < arcSteps; s++)
                    {
                        if (undeployed && s % 2 != 0) continue;
                        float a0 = s * Mathf.PI * 2f / arcSteps, a1 = (s + 1) * Mathf.PI * 2f / arcSteps, mid = (a0 + a1) * 0.5f;
                        Vector3 midpoint = new Vector3(circle.X + Mathf.Cos(mid) * circle.Radius, 0f, circle.Z + Mathf.Sin(mid) * circle.Radius);
                        // The arc midpoint is tested first. Arcs on locked ground, or inside
                        // another squad's circle, are dropped, so overlapping circles draw only
                        // the outline of their union.
                        if (!map.IsPositionUnlocked(midpoint, council.Wave) || Covered(midpoint, circle.SquadId, circles)) continue;
                        Vector3 start = new Vector3(circle.X + Mathf.Cos(a0) * circle.Radius, 0f, circle.Z + Mathf.Sin(a0) * circle.Radius);
                        Vector3 end = new Vector3(circle.X + Mathf.Cos(a1) * circle.Radius, 0f, circle.Z + Mathf.Sin(a1) * circle.Radius);
                        // Both endpoints must be unlocked too, so no drawn arc ends inside a
                        // locked area.
                        if (!map.IsPositionUnlocked(start, council.Wave) || !map.IsPositionUnlocked(end, council.Wave)) continue;
                        Edge(circle, a0, a1, width);
                    }
                    // An undeployed player's seed circle also gets the unlocked-area border drawn
                    // inside it.
                    if (circle.IsSeed && undeployed) InitialFrontier(circle, council.Wave, width);
                }
                Mesh m = meshes[player]; m.Clear(); m.SetVertices(vertices); m.SetTriangles(triangles, 0); m.RecalculateBounds();
                Color color = ownerColors[player % ownerColors.Length];
                // Non-local layers keep 36% of the owner colour over a fixed green-grey, so allied
                // outlines look muted.
                if (!localLayer) color = Color.Lerp(new Color(0.24f, 0.35f, 0.27f), color, 0.36f);
                // color sets _Color; _BaseColor is set as well when the shader declares it.
                color.a = 1f; materials[player].color = color; if (materials[player].HasProperty("_BaseColor")) materials[player].SetColor("_BaseColor", color);
                layers[player].SetActive(requestedVisible && vertices.Count > 0);
            }
        }

        /// <summary>
        /// A point counts as covered only if it lies strictly inside another squad's radius minus
        /// 0.06. Points on a shared boundary therefore stay uncovered. Circles with the source
        /// SquadId are ignored.
        /// </summary>
        static bool Covered(Vector3 p, int source, List<InfluenceCircle> circles)
        {
            foreach (InfluenceCircle other in circles)
            {
                if (other.SquadId == source) continue;
                float dx = p.x - other.X, dz = p.z - other.Z;
                if (dx * dx + dz * dz < (other.Radius - 0.06f) * (other.Radius - 0.06f)) return true;
            }
            return false;
        }

        struct FrontierEdge { public Vector3 A, B; public FrontierEdge(Vector3 a, Vector3 b) { A = a; B = b; } }

        /// <summary>
        /// Clips each cached frontier edge to the circle and splits it into pieces of at most 2.3
        /// units, drawing every other piece to match the dashed ring. A clipped length of 7 gives
        /// ceil(3.04) = 4 pieces, of which 0 and 2 are drawn. The band lies 0.24 above ground,
        /// above the rings at 0.19.
        /// </summary>
        void InitialFrontier(InfluenceCircle circle, int wave, float width)
        {
            CacheFrontier(wave);
            foreach (FrontierEdge edge in frontierEdges)
            {
                Vector3 p = edge.A; Vector3 q = edge.B;
                if (!ClipCircle(ref p, ref q, circle)) continue;
                float length = Vector3.Distance(p, q);
                int splits = Mathf.Max(1, Mathf.CeilToInt(length / 2.3f));
                for (int i = 0; i < splits; i += 2)
                {
                    Vector3 start = Vector3.Lerp(p, q, i / (float)splits);
                    Vector3 end = Vector3.Lerp(p, q, (i + 1f) / splits);
                    // A perpendicular in the XZ plane scaled to half the width, so the quad spans
                    // the full width centred on the edge.
                    Vector3 inward = Vector3.Cross(Vector3.up, end - start).normalized * (width * 0.5f);
                    start.y = map.GroundHeight(start) + 0.24f; end.y = map.GroundHeight(end) + 0.24f;
                    Quad(start - inward, end - inward, end + inward, start + inward);
                }
            }
        }

        /// <summary>
        /// Marching squares over a grid from x -164 to 164 and z -216 to 156, spaced 4 units apart:
        /// 83 columns by 94 rows. Each cell side whose corners differ in unlock state yields one
        /// crossing, and crossings are paired in order into segments. A saddle cell with four
        /// crossings pairs them as first–second and third–fourth. All of this is recomputed only
        /// when the wave changes.
        /// </summary>
        void CacheFrontier(int wave)
        {
            if (frontierWave == wave) return;
            frontierWave = wave; frontierEdges.Clear();
            const float min = -164f, max = 164f, front = -216f, back = 156f, spacing = 4f;
            int columns = Mathf.RoundToInt((max - min) / spacing) + 1, rows = Mathf.RoundToInt((back - front) / spacing) + 1;
            var unlocked = new bool[columns, rows];
            for (int c = 0; c < columns; c++) for (int r = 0; r < rows; r++) unlocked[c, r] = map.IsPositionUnlocked(new Vector3(min + c * spacing, 0f, front + r * spacing), wave);
            var crossings = new Vector3[4];
            for (int c = 0; c < columns - 1; c++)
                for (int r = 0; r < rows - 1; r++)
                {
                    Vector3 a = new Vector3(min + c * spacing, 0f, front + r * spacing), b = a + Vector3.right * spacing, d = b + Vector3.forward * spacing, e = a + Vector3.forward * spacing;
                    int found = 0;
                    // Sides are visited around the cell in a→b→d→e order, so consecutive crossings
                    // join into a segment across the cell.
                    if (unlocked[c, r] != unlocked[c + 1, r]) crossings[found++] = FrontierCrossing(a, b, unlocked[c, r], wave);
                    if (unlocked[c + 1, r] != unlocked[c + 1, r + 1]) crossings[found++] = FrontierCrossing(b, d, unlocked[c + 1, r], wave);
                    if (unlocked[c + 1, r + 1] != unlocked[c, r + 1]) crossings[found++] = FrontierCrossing(d, e, unlocked[c + 1, r + 1], wave);
                    if (unlocked[c, r + 1] != unlocked[c, r]) crossings[found++] = FrontierCrossing(e, a, unlocked[c, r + 1], wave);
                    for (int i = 0; i + 1 < found; i += 2) frontierEdges.Add(new FrontierEdge(crossings[i], crossings[i + 1]));
                }
        }

        /// <summary>
        /// Needs a and b in different unlock states. Six bisections shrink a 4-unit side to 4/64 =
        /// 0.0625. The endpoint returned is always the one on the unlocked side.
        /// </summary>
        Vector3 FrontierCrossing(Vector3 a, Vector3 b, bool aInside, int wave)
        {
            for (int i = 0; i < 6; i++)
            {
                Vector3 midpoint = (a + b) * 0.5f;
                if (map.IsPositionUnlocked(midpoint, wave) == aInside) a = midpoint; else b = midpoint;
            }
            return aInside ? a : b;
        }

        /// <summary>
        /// Solves |a + u·d − centre|² = r² in the XZ plane and clamps u to [0,1], then moves a and
        /// b in place to the clipped ends. A segment wholly inside the circle is kept whole. The
        /// method returns false for a near-zero segment, a miss, or a segment wholly outside.
        /// </summary>
        static bool ClipCircle(ref Vector3 a, ref Vector3 b, InfluenceCircle circle)
        {
            Vector3 d = b - a; float fx = a.x - circle.X, fz = a.z - circle.Z;
            float A = d.x * d.x + d.z * d.z, B = 2f * (fx * d.x + fz * d.z), C = fx * fx + fz * fz - circle.Radius * circle.Radius;
            if (A < 0.00001f) return false;
            float discriminant = B * B - 4f * A * C; if (discriminant < 0f) return false;
            float root = Mathf.Sqrt(discriminant), u1 = Mathf.Max(0f, (-B - root) / (2f * A)), u2 = Mathf.Min(1f, (-B + root) / (2f * A));
            if (u1 >= u2) return false;
            Vector3 oldA = a; a = oldA + d * u1; b = oldA + d * u2; return true;
        }

        void Edge(InfluenceCircle circle, float a0, float a1, float width)
        {
            // The band is centred on the radius, extending half the width inward and half outward.
            Vector3 outerStart = Point(circle, a0, circle.Radius - width * 0.5f), outerEnd = Point(circle, a1, circle.Radius - width * 0.5f);
            Vector3 innerEnd = Point(circle, a1, circle.Radius + width * 0.5f), innerStart = Point(circle, a0, circle.Radius + width * 0.5f);
            Quad(outerStart, outerEnd, innerEnd, innerStart);
        }

        Vector3 Point(InfluenceCircle circle, float angle, float radius)
        {
            Vector3 p = new Vector3(circle.X + Mathf.Cos(angle) * radius, 0f, circle.Z + Mathf.Sin(angle) * radius);
            // Points sit 0.19 above the ground height at that spot.
            p.y = map.GroundHeight(p) + 0.19f; return p;
        }
        /// <summary>
        /// doubleSided adds the reverse winding so the quad shows from both sides; callers in this
        /// class leave it off.
        /// </summary>
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, bool doubleSided = false)
        {
            int index = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            triangles.Add(index); triangles.Add(index + 1); triangles.Add(index + 2); triangles.Add(index); triangles.Add(index + 2); triangles.Add(index + 3);
            if (doubleSided) { triangles.Add(index + 2); triangles.Add(index + 1); triangles.Add(index); triangles.Add(index + 3); triangles.Add(index + 2); triangles.Add(index); }
        }
        static int StateHash(CouncilModel council, int localOwner, bool showAlliedTerritories)
        {
            // unchecked lets the multiply-and-add wrap on overflow instead of throwing. Floats are
            // mixed in through GetHashCode.
            unchecked
            {
                int hash = 17 + localOwner * 31 + council.Wave * 397 + (showAlliedTerritories ? 7919 : 0);
                foreach (CommanderState player in council.Players)
                {
                    // With allied view off, only the player whose Id equals localOwner adds to the
                    // hash.
                    if (!showAlliedTerritories && player.Id != localOwner) continue;
                    hash = hash * 31 + (player.IsActive ? 1 : 0);
                    hash = hash * 31 + (player.HasHome ? 1 : 0);
                    hash = hash * 31 + player.HomeX.GetHashCode();
                    hash = hash * 31 + player.HomeZ.GetHashCode();
                    hash = hash * 31 + (player.HasRally ? 1 : 0);
                    hash = hash * 31 + player.RallyX.GetHashCode();
                    hash = hash * 31 + player.RallyZ.GetHashCode();
                    foreach (SquadState squad in player.Squads)
                    {
                        hash = hash * 31 + squad.Id; hash = hash * 31 + squad.Slot; hash = hash * 31 + squad.Star; hash = hash * 31 + (squad.FreePlaced ? 1 : 0);
                        hash = hash * 31 + squad.X.GetHashCode(); hash = hash * 31 + squad.Z.GetHashCode();
                    }
                }
                return hash;
            }
        }
        /// <summary>
        /// Frees the meshes and material copies that Initialize created, since destroying the
        /// component does not free them.
        /// </summary>
        void OnDestroy() { foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh); foreach (Material material in materials) if (material != null) Destroy(material); }
    }
}
