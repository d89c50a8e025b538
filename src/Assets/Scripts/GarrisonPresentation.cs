/*
 * Builds and animates the 3D models for up to six forward garrison sites, driven by per-site
 * ForwardOutpostState data. Initialize generates 21 shared flat-shaded meshes from boxes, beams,
 * tubes and fire cards. CreateSite then builds one pooled hierarchy of parts per site that reuses
 * those meshes and two materials. Each Refresh advances a private visual clock, shows or hides
 * each site's parts and poses them from build progress, upgrade level, damage stage, attack timers
 * and night state. RefreshDamage adds fires, smoke and falling masonry on top. A new terrain,
 * Reset or Dispose destroys every owned object, and the next Refresh rebuilds everything from
 * scratch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor
{
    /// <summary>Pooled four-crossbow garrison visuals for up to six sites.</summary>
    public sealed class GarrisonPresentation : IDisposable
    {
        /// <summary>
        /// Refresh sets this to min(Capacity, states.Length). Null entries inside that range still
        /// count, even though their sites are hidden.
        /// </summary>
        public int SiteCount { get; private set; }
        public int SharedMeshCount { get { return meshes.Count; } }
        /// <summary>
        /// Keep sums this once per generated mesh, so it measures the shared geometry, not the
        /// total drawn across all sites.
        /// </summary>
        public int SharedTriangleCount { get; private set; }
        /// <summary>
        /// This and the two counters below are zeroed at the start of every Refresh and counted up
        /// while sites are posed, so they describe only the latest call.
        /// </summary>
        public int ActiveBeaconCount { get; private set; }
        public int ActiveDamageFireCount { get; private set; }
        public int ActiveFallingChunkCount { get; private set; }
        public const float FootprintRadius = 4.6f;
        public const float EquippedHeight = 9.6f;
        /// <summary>
        /// Sets both the number of falling fragment objects per site and the number of rubble boxes
        /// AddCriticalRubble lays down.
        /// </summary>
        private const int DamageChunks = 8;
        /// <summary>
        /// How long each falling fragment lives, in visual-clock seconds, before it is hidden
        /// again.
        /// </summary>
        private const float DamageFallSeconds = 1.25f;

        /// <summary>
        /// Maps health to 0 (intact), 1 or 2. Unbuilt, destroyed, null or zero-max-health states
        /// report 0. Example: 50 of 100 health gives 0.5, which is below 0.6, so stage 1; 20 of 100
        /// gives 0.2, which is below 0.3, so stage 2.
        /// </summary>
        public static int DamageStage(ForwardOutpostState state)
        {
            if (state == null || !state.Built || state.Destroyed || state.MaxHealth <= 0f) return 0;
            float fraction = state.Health / state.MaxHealth;
            if (fraction < 0.3f) return 2;
            return fraction < 0.6f ? 1 : 0;
        }
        /// <summary>
        /// Height for a marker above the site. While building it rises with progress normalised
        /// over 30 units: BuildProgress 15 gives 1.4 + 0.5 * 7.2 = 5.0. Built sites use 10.8, or
        /// 8.9 from upgrade level 2 on.
        /// </summary>
        public static float BadgeHeight(ForwardOutpostState state)
        {
            if (state == null) return 1f;
            if (state.Destroyed) return 1.2f;
            if (!state.Built) return 1.4f + Mathf.Clamp01(state.BuildProgress / 30f) * 7.2f;
            return state.UpgradeLevel >= 2 ? 8.9f : 10.8f;
        }
        /// <summary>
        /// Refresh ignores any states beyond this many entries.
        /// </summary>
        private const int Capacity = 6;
        /// <summary>
        /// The X offset of the torch post inside the ground standard mesh. It is reused to place
        /// the ground flame and to probe ground flatness under the post.
        /// </summary>
        private const float GroundTorchX = 0.95f;
        private GameObject root;
        private CanyonTerrain owner;
        /// <summary>
        /// Every mesh made by Keep, so Reset can destroy them. The capacity matches the 21 meshes
        /// Initialize creates.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>(21);
        /// <summary>
        /// One pooled visual per site slot. Slots are created lazily and only hidden, never
        /// destroyed, until Reset.
        /// </summary>
        private readonly SiteVisual[] sites = new SiteVisual[Capacity];
        private Material material;
        private Material fireMaterial;
        /// <summary>
        /// These mesh fields are built once per Initialize and shared by every site through Part.
        /// Destroying one would affect all sites.
        /// </summary>
        private Mesh foundation;
        private Mesh scaffold;
        private Mesh frame;
        private Mesh equipped;
        private Mesh damaged;
        private Mesh cannonBastion;
        private Mesh damagedBastion;
        private Mesh ruin;
        private Mesh crossbow;
        private Mesh banner;
        private Mesh hammer;
        private Mesh sparks;
        private Mesh smoke;
        private Mesh flame;
        private Mesh groundStandard;
        private Mesh reinforcedDeck;
        private Mesh cannonCarriage;
        private Mesh cannon;
        private Mesh criticalTower;
        private Mesh criticalBastion;
        private Mesh damageChunk;
        /// <summary>
        /// lastElapsed is the previous game time passed to Refresh. visualClock is a separate
        /// animation clock that keeps running during planning, when game time may not advance.
        /// </summary>
        private float lastElapsed;
        private float visualClock;
        /// <summary>
        /// These anchors are shared by mesh construction (pole and brazier placement) and by
        /// runtime positioning of the banner and flame, so the moving parts stay attached to their
        /// modelled supports.
        /// </summary>
        private static readonly Vector3 TowerBannerAnchor = new Vector3(-0.2f, 8.9f, -1.5f);
        private static readonly Vector3 BastionBannerAnchor = new Vector3(-3.2f, 8f, 0f);
        private static readonly Vector3 TowerFlameAnchor = new Vector3(0f, 8.65f, -2.5f);
        private static readonly Vector3 BastionFlameAnchor = new Vector3(3.55f, 7.72f, 0f);
        /// <summary>
        /// Per-site state for damage effects: the last seen damage stage, the start time and stage
        /// of the current masonry burst, and the pooled critical models, fires and fragments.
        /// </summary>
        private sealed class DamageVisual
        {
            /// <summary>
            /// -1 marks that no stage has been recorded yet. RefreshDamage uses it to skip a burst
            /// on its first call.
            /// </summary>
            public int PreviousStage = -1;
            /// <summary>
            /// Kept far in the past so the computed burst age is about 100 seconds, well beyond
            /// DamageFallSeconds, and no fragment shows until a real burst sets it.
            /// </summary>
            public float BurstAt = -100f;
            public int BurstStage;
            public Transform CriticalTower;
            public Transform CriticalBastion;
            public readonly Transform[] Fires = new Transform[3];
            public readonly Transform[] Chunks = new Transform[DamageChunks];
        }
        /// <summary>
        /// The transforms and bookkeeping for one site. Each Transform is a child of Root, toggled
        /// with Show and posed every Refresh.
        /// </summary>
        private sealed class SiteVisual
        {
            public Transform Root;
            public Transform Foundation, Scaffold, Frame, Equipped, Damaged, CannonBastion, DamagedBastion, Ruin, Banner, Hammer, Sparks, Flame, ReinforcedDeck, CannonCarriage, Cannon;
            public readonly Transform[] Weapons = new Transform[4];
            public readonly Transform[] Puffs = new Transform[3];
            public readonly Transform[] GroundStandards = new Transform[2];
            public readonly Transform[] GroundPennants = new Transform[2];
            public readonly Transform[] GroundFlames = new Transform[2];
            /// <summary>
            /// True when PlaceGroundStandards found acceptable ground for that standard slot.
            /// Unsafe slots keep their standard and torch hidden and are left out of the beacon
            /// position.
            /// </summary>
            public readonly bool[] GroundSafe = new bool[2];
            public Light Beacon;
            /// <summary>
            /// -1 marks that no build progress has been seen yet, so the first Refresh cannot start
            /// the hammer animation.
            /// </summary>
            public float LastBuild = -1f;
            /// <summary>
            /// Both deadlines below are measured on visualClock, not on game time.
            /// </summary>
            public float BuildMotionUntil;
            public float CollapseUntil;
            public bool WasBuilt, WasDestroyed;
            public Vector3 Position;
            public DamageVisual Damage;
        }
        /// <summary>
        /// Accumulates vertices, triangles and UVs for one mesh. Every primitive gets its own
        /// vertices, so RecalculateNormals gives flat per-face shading.
        /// </summary>
        private sealed class Geometry
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<int> triangles = new List<int>();
            private readonly List<Vector2> uv = new List<Vector2>();
            /// <summary>
            /// Created only by FireCard. Its presence tells Create to add a second UV channel and a
            /// fixed bounding box.
            /// </summary>
            private List<Vector2> fireData;
            /// <summary>
            /// Appends four new vertices and two triangles (a,b,c) and (a,c,d). All four vertices
            /// share one palette UV, so the face has a single flat colour.
            /// </summary>
            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int palette)
            {
                int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                // Samples the centre of one of 32 equal columns of the palette texture. For
                // example, palette 29 gives u = 29.5 / 32 = 0.921875.
                Vector2 color = new Vector2((palette + .5f) / 32f, .5f); for (int u = 0; u < 4; u++) uv.Add(color);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2); triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
            }
            /// <summary>
            /// Same as Quad for one triangle, with its own three vertices and palette UV.
            /// </summary>
            private void Tri(Vector3 a, Vector3 b, Vector3 c, int palette)
            {
                int i = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                Vector2 color = new Vector2((palette + .5f) / 32f, .5f);
                uv.Add(color); uv.Add(color); uv.Add(color);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
            /// <summary>
            /// Yaw is in degrees around Y. Box is the primitive most of the meshes here are
            /// assembled from.
            /// </summary>
            public void Box(Vector3 center, Vector3 size, int palette, float yaw = 0f) { BoxRotation(center, size, palette, Quaternion.Euler(0, yaw, 0)); }
            private void BoxRotation(Vector3 center, Vector3 size, int palette, Quaternion rotation)
            {
                // Maps a unit-cube corner (each axis ±1) to half the size, applies the rotation,
                // then offsets by the centre. Each Quad below is one face of the box.
                Vector3 P(float x, float y, float z) { return center + rotation * Vector3.Scale(new Vector3(x, y, z), size) * .5f; }
                Quad(P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), palette);
                Quad(P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), palette);
                Quad(P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), palette);
                Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), palette);
                Quad(P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), palette);
                Quad(P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), palette);
            }
            /// <summary>
            /// A square-section box stretched from a to b. Its height equals the distance between
            /// them, and the box is turned from +Y onto the a-to-b direction.
            /// </summary>
            public void Beam(Vector3 a, Vector3 b, float width, int palette)
            {
                BoxRotation((a + b) * .5f, new Vector3(width, Vector3.Distance(a, b), width), palette, Quaternion.FromToRotation(Vector3.up, b - a));
            }
            /// <summary>
            /// Builds an eight-sided prism along local Z from `from` to `to`, with both ends capped
            /// by triangle fans. The cannon barrel is assembled from several of these, so its bore
            /// points along +Z.
            /// </summary>
            public void Tube(float from, float to, float radius, int palette)
            {
                const int sides = 8;
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                    Vector3 b0 = new Vector3(Mathf.Sin(a0) * radius, Mathf.Cos(a0) * radius, from), b1 = new Vector3(Mathf.Sin(a1) * radius, Mathf.Cos(a1) * radius, from);
                    Vector3 t0 = b0 + Vector3.forward * (to - from), t1 = b1 + Vector3.forward * (to - from);
                    Quad(b0, t0, t1, b1, palette);
                    // The start and end caps list their vertices in opposite order, so the two
                    // caps face opposite ways.
                    Tri(new Vector3(0, 0, from), b0, b1, palette);
                    Tri(new Vector3(0, 0, to), t1, t0, palette);
                }
            }
            /// <summary>
            /// A flat card in the XY plane with full 0 to 1 UVs instead of a palette colour. Ember
            /// 0 is the main flame card, and 1 and up are ember cards.
            /// </summary>
            public void FireCard(Vector2 center, Vector2 size, int ember)
            {
                if (fireData == null) fireData = new List<Vector2>();
                int i = vertices.Count;
                vertices.Add(new Vector3(center.x - size.x * .5f, center.y - size.y * .5f, 0f));
                vertices.Add(new Vector3(center.x - size.x * .5f, center.y + size.y * .5f, 0f));
                vertices.Add(new Vector3(center.x + size.x * .5f, center.y + size.y * .5f, 0f));
                vertices.Add(new Vector3(center.x + size.x * .5f, center.y - size.y * .5f, 0f));
                uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(1f, 0f));
                // The second UV channel stores (ember index, 1 if this is an ember else 0) on each
                // of the card's four vertices.
                for (int part = 0; part < 4; part++) fireData.Add(new Vector2(ember, ember > 0 ? 1 : 0));
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2); triangles.Add(i); triangles.Add(i + 2); triangles.Add(i + 3);
            }
            /// <summary>
            /// DontSave keeps these runtime meshes out of saved scenes. DestroyOwned removes them
            /// when the presentation is reset.
            /// </summary>
            public Mesh Create(string name)
            {
                Mesh m = new Mesh { name = name, hideFlags = HideFlags.DontSave };
                m.SetVertices(vertices); m.SetTriangles(triangles, 0); m.SetUVs(0, uv); m.RecalculateNormals(); m.RecalculateBounds();
                // For fire meshes, the vertex-derived bounds are replaced with a fixed 2.8 × 4 ×
                // 2.8 box centred 1.8 units up. The tiny ember cards all sit at the origin, so
                // this box, not the raw vertices, decides culling.
                if (fireData != null) { m.SetUVs(1, fireData); m.bounds = new Bounds(new Vector3(0, 1.8f, 0), new Vector3(2.8f, 4f, 2.8f)); }
                return m;
            }
        }
        /// <summary>
        /// Call once per frame with the current terrain, site states, wave number and game time. A
        /// null map tears everything down, and a different map rebuilds all shared assets before
        /// any site is posed.
        /// </summary>
        public void Refresh(CanyonTerrain map, ForwardOutpostState[] states, int wave, float elapsed, bool planning)
        {
            if (map == null) { Reset(); return; }
            // Reset clears owner, so Initialize always runs against the new map. It also runs
            // after a Reset or if the root object is missing.
            if (owner != map || root == null) { Reset(); owner = map; Initialize(); }
            // Game-time step for this call, capped at 0.25 s. Example: elapsed jumping from 10.0
            // to 10.6 advances animation by only 0.25. A backwards jump, such as a restart, gives
            // 0.
            float frame = elapsed >= lastElapsed ? Mathf.Min(.25f, elapsed - lastElapsed) : 0f;
            // While planning, animation follows real time capped at 0.06 s per call, so banners
            // and flames keep moving even when game time stands still.
            visualClock += planning ? Mathf.Min(Time.unscaledDeltaTime, .06f) : frame;
            lastElapsed = elapsed;
            fireMaterial.SetFloat("_FireTime", visualClock);
            ActiveBeaconCount = ActiveDamageFireCount = ActiveFallingChunkCount = 0;
            // Slots at or past count, and slots with null states, are deactivated but kept for
            // reuse.
            int count = Mathf.Min(Capacity, states == null ? 0 : states.Length);
            SiteCount = count;
            for (int i = 0; i < Capacity; i++)
            {
                if (i >= count || states[i] == null) { if (sites[i] != null) sites[i].Root.gameObject.SetActive(false); continue; }
                ForwardOutpostState sitePlan = states[i];
                // Sites are created lazily the first time their slot has a state.
                SiteVisual visual = sites[i] ?? (sites[i] = CreateSite(i));
                visual.Root.gameObject.SetActive(true);
                // CreateSite seeds Position with float.MaxValue, so the first Refresh always snaps
                // the root to the terrain and places the ground standards. Later moves re-run the
                // terrain probes only when the position changes.
                if (visual.Position != sitePlan.Position)
                {
                    visual.Position = sitePlan.Position;
                    Vector3 anchor = sitePlan.Position; anchor.y = map.GroundHeight(anchor) + .035f;
                    visual.Root.position = anchor;
                    PlaceGroundStandards(map, visual);
                }
                // Until the unlock wave, the site counts as neither built, destroyed nor
                // constructing. Only the foundation shows, because that part is hidden only when
                // the site is destroyed.
                bool unlocked = wave >= sitePlan.UnlockWave;
                bool built = unlocked && sitePlan.Built && !sitePlan.Destroyed;
                int upgrade = Mathf.Clamp(sitePlan.UpgradeLevel, 0, 2);
                bool destroyed = unlocked && sitePlan.Destroyed;
                // Here critical means stage 1 or 2. RefreshDamage later swaps the stage-2 case to
                // the critical models.
                bool critical = built && DamageStage(sitePlan) > 0;
                // A collapse starts only on the transition into destroyed from a built state
                // outside planning. It runs 0.65 s of visual time.
                if (destroyed && !visual.WasDestroyed && visual.WasBuilt && !planning) visual.CollapseUntil = visualClock + .65f;
                bool collapsing = destroyed && visualClock < visual.CollapseUntil;
                visual.WasBuilt = built; visual.WasDestroyed = destroyed;
                // Build progress is normalised over 30 units, the same scale BadgeHeight uses.
                float progress = unlocked ? Mathf.Clamp01(sitePlan.BuildProgress / 30f) : 0f;
                bool constructing = unlocked && !built && !destroyed && progress > 0f;
                // Any rise in BuildProgress extends the hammer animation for 0.7 s. The LastBuild
                // >= 0 guard ignores the first value seen.
                if (sitePlan.BuildProgress > visual.LastBuild + .001f && visual.LastBuild >= 0f && !planning)
                    visual.BuildMotionUntil = visualClock + .7f;
                visual.LastBuild = sitePlan.BuildProgress;
                // The hammer and flecks only play while construction is actively advancing, the
                // site is uncontested and at least two squads guard it.
                bool animateBuild = constructing && !planning && !sitePlan.Contested && sitePlan.GuardingSquads >= 2 && visualClock < visual.BuildMotionUntil;
                // Upgrade level 2 switches every built model from the watchtower to the cannon
                // bastion. The damaged variants also show during a collapse so they can be
                // flattened.
                Show(visual.Foundation, !destroyed);
                Show(visual.Scaffold, constructing);
                Show(visual.Frame, constructing && progress > .28f);
                Show(visual.Equipped, built && !critical && upgrade < 2);
                Show(visual.Damaged, (critical || collapsing) && upgrade < 2);
                Show(visual.CannonBastion, built && !critical && upgrade >= 2);
                Show(visual.DamagedBastion, (critical || collapsing) && upgrade >= 2);
                Show(visual.Ruin, destroyed);
                // Collapse runs from 0 to 1 over the 0.65 s window. Example: with 0.325 s left,
                // collapse = 0.5, the damaged model is squashed to a Y scale of Lerp(1, 0.06,
                // 0.25) = 0.765 and tilted 8.5°, and the ruin grows to 0.79.
                float collapse = collapsing ? Mathf.Clamp01(1f - (visual.CollapseUntil - visualClock) / .65f) : 1f;
                visual.Damaged.localScale = collapsing ? new Vector3(1f, Mathf.Lerp(1f, .06f, collapse * collapse), 1f) : Vector3.one;
                visual.Damaged.localRotation = collapsing ? Quaternion.Euler(0f, 0f, collapse * 17f) : Quaternion.identity;
                visual.DamagedBastion.localScale = visual.Damaged.localScale;
                visual.DamagedBastion.localRotation = visual.Damaged.localRotation;
                visual.Ruin.localScale = Vector3.one * Mathf.Lerp(.58f, 1f, collapse);
                // The scaffold grows early. At progress 0.3, SmoothStep(0, 1, 0.48) ≈ 0.47, giving
                // a height scale of about 0.60. It reaches full height at progress 0.625.
                visual.Scaffold.localScale = new Vector3(1f, Mathf.Lerp(.24f, 1f, Mathf.SmoothStep(0f, 1f, progress * 1.6f)), 1f);
                // The brace frame grows between progress 0.28 and 0.88. At 0.58, InverseLerp gives
                // 0.5 and the height scale is 0.18 + 0.82 * 0.5 = 0.59.
                visual.Frame.localScale = new Vector3(1f, Mathf.SmoothStep(.18f, 1f, Mathf.InverseLerp(.28f, .88f, progress)), 1f);
                Show(visual.Banner, built);
                // On a bastion the pennant is flipped 180° to face outward from its pole. The site
                // index offsets the sway phase so neighbouring banners don't move in unison.
                visual.Banner.localRotation = Quaternion.Euler(0f, upgrade >= 2 ? 180f : 0f, 0f) * Quaternion.Euler(Mathf.Sin(visualClock * 1.8f + i) * 3f, Mathf.Sin(visualClock * 1.4f + i) * 7f, Mathf.Sin(visualClock * 2.4f) * 2f);
                visual.Banner.localPosition = upgrade >= 2 ? BastionBannerAnchor : TowerBannerAnchor; visual.Banner.localScale = Vector3.one * (upgrade >= 2 ? .8f : 1f);
                Show(visual.Hammer, animateBuild); Show(visual.Sparks, animateBuild);
                // A 0-to-1 hammer cycle about 0.43 s long, phase-shifted per site.
                float strike = Mathf.Repeat(visualClock * 2.3f + i * .27f, 1f);
                visual.Hammer.localPosition = new Vector3(-3.05f, 1.2f + progress * 3.8f, -.2f);
                // The power of 0.38 makes most of the swing happen early in the cycle, before the
                // head settles at the strike angle.
                visual.Hammer.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(-72f, 24f, Mathf.Pow(strike, .38f)));
                visual.Sparks.localPosition = visual.Hammer.localPosition + new Vector3(.4f, -.35f, 0f);
                // Flecks burst only in the last 22% of each cycle. Example: strike 0.89 gives
                // sin(0.5π) * 0.8 = 0.8 at full size, fading to 0 at the cycle's end.
                visual.Sparks.localScale = Vector3.one * (strike > .78f ? Mathf.Sin((strike - .78f) / .22f * Mathf.PI) * .8f : 0f);
                Show(visual.ReinforcedDeck, built && upgrade >= 1);
                for (int square = 0; square < 4; square++)
                {
                    // Two crossbows are always fitted. Stations 2 and 3 need upgrade level 1 or
                    // more, when the layout moves to the four corners of the reinforced deck.
                    Show(visual.Weapons[square], built && (square < 2 || upgrade >= 1));
                    // Recoil is a 0.32 s window before AttackUntil, with each station 0.065 s
                    // behind the previous one. Example: 0.16 s left gives station 0 a fraction of
                    // 0.5 and a full 0.34 recoil, and station 1 about 0.30 and a recoil of about
                    // 0.27.
                    float firing = planning ? 0f : Mathf.Clamp01((sitePlan.AttackUntil - elapsed - square * .065f) / .32f);
                    visual.Weapons[square].localRotation = Quaternion.Euler(0f, sitePlan.AttackFacing, 0f);
                    Vector3 gun = upgrade >= 1 ? new Vector3(square % 2 == 0 ? -2.2f : 2.2f, 6.3f, square < 2 ? -1.9f : 1.9f) : new Vector3(square == 0 ? -1.9f : 1.9f, 6.08f, -1.25f);
                    visual.Weapons[square].localPosition = gun - visual.Weapons[square].forward * (Mathf.Sin(firing * Mathf.PI) * .34f);
                }
                Show(visual.CannonCarriage, built && upgrade >= 2);
                Show(visual.Cannon, built && upgrade >= 2);
                visual.CannonCarriage.localRotation = Quaternion.Euler(0f, sitePlan.CannonFacing, 0f);
                visual.Cannon.localRotation = Quaternion.Euler(-20f, sitePlan.CannonFacing, 0f);
                // Same recoil scheme for the cannon over a 0.48 s window with up to 0.52 of travel
                // along the barrel. The barrel is pitched 20° and turned to CannonFacing.
                float cannonFire = planning ? 0f : Mathf.Clamp01((sitePlan.CannonAttackUntil - elapsed) / .48f);
                visual.Cannon.localPosition = new Vector3(0f, 5.8f, 0f) - visual.Cannon.forward * (Mathf.Sin(cannonFire * Mathf.PI) * .52f);
                for (int puff = 0; puff < 3; puff++)
                {
                    // Shown while critical, or while destroyed and damaged within the last 6 s of
                    // game time. For built, damaged sites, RefreshDamage re-poses these puffs
                    // above the active fires.
                    Show(visual.Puffs[puff], critical || destroyed && elapsed - sitePlan.LastDamagedAt < 6f);
                    // Each puff loops through a 0-to-1 rise of about 3.3 s. The scale follows a
                    // sine, so each puff appears and vanishes at zero size.
                    float drift = Mathf.Repeat(visualClock * .30f + puff * .33f + i * .17f, 1f);
                    visual.Puffs[puff].localPosition = new Vector3(.9f + drift * .9f, (critical ? 7.1f : .5f) + drift * 2.1f, -.7f + Mathf.Sin(drift * 4f + puff) * .2f);
                    visual.Puffs[puff].localScale = Vector3.one * (Mathf.Sin(drift * Mathf.PI) * (.22f + drift * .58f));
                    visual.Puffs[puff].localRotation = Quaternion.Euler(drift * 37f, puff * 42f + drift * 50f, drift * 18f);
                }
                // RefreshDamage runs after the base models are chosen because at stage 2 it hides
                // the damaged models again and shows the critical ones instead.
                RefreshDamage(visual, sitePlan, built, destroyed, upgrade, planning, i);
                // The beacon, tower flame and ground torches only light on night waves, and only
                // while the site is built.
                bool night = built && WaveCatalog.IsNight(wave);
                visual.Flame.localPosition = upgrade >= 2 ? BastionFlameAnchor : TowerFlameAnchor;
                Vector3 beaconCenter = Vector3.zero; int safeStandards = 0;
                for (int standard = 0; standard < 2; standard++)
                {
                    Show(visual.GroundStandards[standard], built && visual.GroundSafe[standard]);
                    Show(visual.GroundFlames[standard], night && visual.GroundSafe[standard]);
                    visual.GroundPennants[standard].localRotation = Quaternion.Euler(Mathf.Sin(visualClock * 1.9f + i + standard) * 4f, Mathf.Sin(visualClock * 1.3f + standard) * 8f, Mathf.Sin(visualClock * 2.7f + i) * 3f);
                    // Sums the world positions of the torch flames on safely placed standards, so
                    // the light can sit between them.
                    if (visual.GroundSafe[standard]) { beaconCenter += visual.GroundFlames[standard].position; safeStandards++; }
                }
                // With no safe standard, the light falls back to 2.6 units above the site root.
                // This replaces the local position set in CreateSite on every Refresh.
                visual.Beacon.transform.position = safeStandards > 0 ? beaconCenter / safeStandards : visual.Root.position + Vector3.up * 2.6f;
                Show(visual.Flame, night);
                visual.Beacon.enabled = night;
                if (night)
                {
                    ActiveBeaconCount++;
                    // Flicker stays between 0.8 and 1.0. The flame widens by the inverse as it
                    // shortens, and the light intensity follows the same factor.
                    float upward = .9f + Mathf.Sin(visualClock * 9.3f + i) * .065f + Mathf.Sin(visualClock * 15.7f) * .035f;
                    visual.Flame.localScale = new Vector3(1f / upward, upward, 1f);
                    visual.Beacon.intensity = 2.8f * upward;
                    for (int standard = 0; standard < 2; standard++)
                    {
                        // Each torch flickers between 0.84 and 1.0 on its own phase, using the
                        // same inverse-width stretch.
                        float dance = .92f + Mathf.Sin(visualClock * 12.4f + standard * 2.7f + i) * .08f;
                        visual.GroundFlames[standard].localScale = new Vector3(.34f / dance, .39f * dance, .34f / dance);
                    }
                }
            }
        }
        /// <summary>
        /// Destroys everything this instance created and returns it to its initial empty state. A
        /// later Refresh with a map rebuilds it all.
        /// </summary>
        public void Reset()
        {
            if (root != null) root.SetActive(false);
            // Destroying the root also destroys every site hierarchy under it, so clearing the
            // pooled site references is enough for them.
            DestroyOwned(root); root = null; owner = null;
            for (int i = 0; i < Capacity; i++) sites[i] = null;
            foreach (Mesh item in meshes) DestroyOwned(item);
            meshes.Clear();
            DestroyOwned(material); DestroyOwned(fireMaterial); material = fireMaterial = null;
            SiteCount = SharedTriangleCount = ActiveBeaconCount = ActiveDamageFireCount = ActiveFallingChunkCount = 0;
            lastElapsed = visualClock = 0f;
        }
        public void Dispose() { Reset(); }
        /// <summary>
        /// Destroy defers removal until the end of the frame and only works in play mode. Outside
        /// play mode, DestroyImmediate is needed.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
        }
        /// <summary>
        /// Skips SetActive when the state already matches, so per-frame toggling costs nothing for
        /// unchanged parts.
        /// </summary>
        private static void Show(Transform part, bool visible) { if (part.gameObject.activeSelf != visible) part.gameObject.SetActive(visible); }
        /// <summary>
        /// Registers the mesh for teardown and adds its triangle count, each triangle taking three
        /// indices.
        /// </summary>
        private Mesh Keep(Geometry g, string name) { Mesh m = g.Create(name); meshes.Add(m); SharedTriangleCount += m.triangles.Length / 3; return m; }
        /// <summary>
        /// Requires owner to be set. Creates the root under the terrain, the two materials and all
        /// 21 shared meshes, which CreateSite then instantiates per site.
        /// </summary>
        private void Initialize()
        {
            root = new GameObject("Valeguard persistent forward garrisons"); root.transform.SetParent(owner.transform, false);
            material = new Material(Resources.Load<Material>("Art/PaletteShader")) { name = "Garrison shared army palette", hideFlags = HideFlags.DontSave };
            material.enableInstancing = true;
            material.SetTexture("_BaseMap", Resources.Load<Texture2D>("Art/palette")); material.SetColor("_BaseColor", Color.white); material.SetFloat("_Smoothness", .12f);
            Shader beaconShader = Resources.Load<Shader>("Art/GarrisonBeacon");
            // The fire material has no fallback: a missing beacon shader stops initialisation
            // here, after the root and palette material already exist.
            if (beaconShader == null) throw new InvalidOperationException("Garrison beacon requires its bundled palette shader.");
            fireMaterial = new Material(beaconShader) { name = "Garrison layered flame tongues and embers", hideFlags = HideFlags.DontSave };
            fireMaterial.enableInstancing = true; fireMaterial.SetTexture("_BaseMap", Resources.Load<Texture2D>("Art/palette"));
            Geometry g = new Geometry();
            g.Box(new Vector3(0, .13f, 0), new Vector3(6.7f, .25f, 6.2f), 29);
            // Two courses of five stones on each of four sides, 40 blocks in all, each rotated
            // with its side so it lies along that wall.
            for (int tier = 0; tier < 2; tier++) for (int side = 0; side < 4; side++) for (int stone = 0; stone < 5; stone++)
                {
                    Vector3 center = Quaternion.Euler(0f, side * 90f, 0f) * new Vector3(-2.5f + stone * 1.25f, .4f + tier * .46f, -2.7f);
                    g.Box(center, new Vector3(1.19f, .43f, .72f), stone % 3 == 0 ? 28 : 31, side * 90f);
                }
            for (int log = 0; log < 5; log++) g.Box(new Vector3(2.75f, .25f + log * .14f, 2.2f), new Vector3(.75f, .12f, 1.8f), 11);
            foundation = Keep(g, "Garrison dressed stone foundation and stacked timber");
            g = new Geometry();
            // For side = -1 and then 1, posts, three deck levels and a diagonal brace are mirrored
            // on both X sides. The ladder below stands on the -Z face.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int sz = -1; sz <= 1; sz += 2) g.Box(new Vector3(side * 3.15f, 3f, sz * 2.8f), new Vector3(.22f, 6f, .22f), 11);
                for (int level = 1; level <= 3; level++) { g.Box(new Vector3(side * 3.15f, level * 1.85f, 0), new Vector3(.25f, .19f, 5.9f), 11); g.Box(new Vector3(side * 2.92f, level * 1.85f + .14f, 0), new Vector3(.8f, .12f, 5.4f), 10); }
                g.Beam(new Vector3(side * 3.17f, .5f, -2.8f), new Vector3(side * 3.17f, 5.5f, 2.8f), .13f, 11);
            }
            for (int rung = 0; rung < 11; rung++) g.Box(new Vector3(-2.9f, .7f + rung * .45f, -3.05f), new Vector3(.8f, .1f, .16f), 11);
            scaffold = Keep(g, "Construction scaffold, working decks and ladder");
            // The equipped tower mesh and its damaged variant both include this brace frame, so
            // the structure keeps its frame once built.
            g = new Geometry(); AddFrame(g); frame = Keep(g, "Rising timber brace frame");
            g = new Geometry(); AddTower(g, false); equipped = Keep(g, "Equipped stone watchtower, parapets, beacon and roof");
            g = new Geometry(); AddTower(g, true); damaged = Keep(g, "Damaged watchtower with breached parapets and scorched roof");
            g = new Geometry(); AddCannonBastion(g, false); cannonBastion = Keep(g, "Roofless reinforced cannon bastion, open gun deck and iron turret bearing");
            g = new Geometry(); AddCannonBastion(g, true); damagedBastion = Keep(g, "Battered roofless cannon bastion with breached stone and torn iron bands");
            g = new Geometry();
            // Rubble blocks spread in a spiral. Block 0 sits 0.5 from centre, block 23 about 3.6
            // out. Yaws of block * 37° scatter their orientation.
            for (int block = 0; block < 24; block++) { float angle = block * 2.4f; float radius = .5f + Mathf.Sqrt(block) * .65f; g.Box(new Vector3(Mathf.Sin(angle) * radius, .2f + block % 3 * .13f, Mathf.Cos(angle) * radius), new Vector3(.65f, .36f, .55f), block % 2 == 0 ? 29 : 31, block * 37); }
            for (int beam = 0; beam < 8; beam++) g.Box(new Vector3(Mathf.Sin(beam * 2f) * 2.1f, .38f + beam * .055f, Mathf.Cos(beam * 3f) * 1.6f), new Vector3(.2f, .18f, 2.7f), 12, beam * 39);
            g.Beam(new Vector3(-1f, .2f, 1f), new Vector3(-.2f, 2.2f, 1f), .3f, 12); ruin = Keep(g, "Collapsed garrison stone and broken timbers");
            g = new Geometry();
            // The crossbow is built pointing along +Z, so turning its transform to AttackFacing
            // aims it and recoil pulls it back along its forward axis.
            g.Box(new Vector3(0, -.1f, 0), new Vector3(.62f, .5f, .62f), 2);
            g.Box(new Vector3(0, .16f, .05f), new Vector3(.3f, .25f, 2.25f), 10);
            g.Box(new Vector3(0, .32f, .32f), new Vector3(.1f, .12f, 2.45f), 3);
            g.Box(new Vector3(0, .12f, -.55f), new Vector3(.64f, .16f, .4f), 6);
            for (int side = -1; side <= 1; side += 2) { g.Beam(new Vector3(0f, .19f, .74f), new Vector3(side * .85f, .19f, .54f), .17f, 10); g.Beam(new Vector3(side * .85f, .19f, .54f), new Vector3(side * 1.18f, .19f, .17f), .14f, 2); g.Beam(new Vector3(side * 1.18f, .23f, .17f), new Vector3(0f, .23f, -.64f), .035f, 20); }
            g.Box(new Vector3(0, .33f, 1.42f), new Vector3(.2f, .15f, .28f), 3); crossbow = Keep(g, "Garrison heavy twin crossbow carriage");
            // Edge beams, four corner posts with bases and caps, diagonal braces and small
            // standards on each corner make up the deck shown from upgrade level 1.
            g = new Geometry();
            for (int side = -1; side <= 1; side += 2)
            {
                g.Box(new Vector3(side * 2.85f, 5.18f, 0f), new Vector3(.42f, .45f, 6f), 11);
                g.Box(new Vector3(0f, 5.18f, side * 2.75f), new Vector3(6f, .45f, .42f), 10);
                for (int end = -1; end <= 1; end += 2)
                {
                    g.Box(new Vector3(side * 2.7f, 3.15f, end * 2.5f), new Vector3(.54f, 4.05f, .54f), 10);
                    g.Box(new Vector3(side * 2.7f, 1.38f, end * 2.5f), new Vector3(.92f, .78f, .92f), 28);
                    g.Box(new Vector3(side * 2.7f, 4.92f, end * 2.5f), new Vector3(.65f, .2f, .65f), 5);
                    g.Box(new Vector3(side * 2.7f, 5.54f, end * 2.5f), new Vector3(1.1f, .24f, 1.1f), 11);
                    g.Beam(new Vector3(side * 2.7f, 2.1f, end * 2.5f), new Vector3(side * 1.15f, 4.9f, end * 2.5f), .28f, 11);
                    g.Box(new Vector3(side * 2.98f, 4.48f, end * 2.5f), new Vector3(.08f, .75f, .58f), 7);
                    g.Box(new Vector3(side * 3.03f, 4.49f, end * 2.5f), new Vector3(.05f, .47f, .12f), 5);
                }
            }
            reinforcedDeck = Keep(g, "Reinforced four-station archery platform and army standards");
            g = new Geometry();
            g.Box(new Vector3(0f, 5.42f, 0f), new Vector3(1.95f, .28f, 2.15f), 10);
            g.Box(new Vector3(0f, 5.57f, -.1f), new Vector3(1.98f, .12f, 2.12f), 2);
            for (int side = -1; side <= 1; side += 2)
            {
                g.Box(new Vector3(side * .65f, 5.7f, -.15f), new Vector3(.24f, .72f, 1.45f), 11);
                g.Box(new Vector3(side * .79f, 5.71f, -.23f), new Vector3(.12f, .48f, .58f), 2);
                g.Box(new Vector3(side * .5f, 5.95f, -.6f), new Vector3(.12f, .22f, .32f), 5);
                g.Box(new Vector3(side * .93f, 5.66f, -.69f), new Vector3(.18f, .26f, .64f), 3);
                g.Box(new Vector3(side * .96f, 5.68f, -.7f), new Vector3(.1f, .1f, .3f), 5);
            }
            cannonCarriage = Keep(g, "Fort cannon iron-bound timber trunnion carriage");
            g = new Geometry();
            // The barrel runs from z -0.9 to 2.65, with four wider rings for bands. A thin box
            // caps the muzzle at about z 2.775.
            g.Tube(-.9f, 2.65f, .49f, 2);
            g.Tube(-.72f, -.4f, .57f, 5);
            g.Tube(.25f, .46f, .54f, 3);
            g.Tube(1.74f, 1.97f, .53f, 5);
            g.Tube(2.52f, 2.76f, .6f, 3);
            g.Box(new Vector3(0f, 0f, 2.775f), new Vector3(.71f, .71f, .025f), 0);
            g.Box(new Vector3(0f, .52f, -.38f), new Vector3(.18f, .15f, .33f), 5);
            cannon = Keep(g, "Heavy garrison cannon faceted barrel and dark muzzle");
            // The pennant hangs from its local origin, so rotations in Refresh sway it around the
            // attachment point.
            g = new Geometry(); g.Box(new Vector3(.76f, -.82f, 0), new Vector3(1.55f, 1.7f, .09f), 7); g.Box(new Vector3(.76f, -1.62f, -.01f), new Vector3(1.56f, .1f, .13f), 5); g.Box(new Vector3(.76f, -.67f, -.065f), new Vector3(.15f, .8f, .06f), 5); g.Box(new Vector3(.76f, -.61f, -.065f), new Vector3(.66f, .14f, .06f), 5); banner = Keep(g, "Valeguard teal and gold garrison pennant");
            g = new Geometry();
            g.Box(new Vector3(0f, .27f, 0f), new Vector3(.13f, .72f, .13f), 11);
            g.Box(new Vector3(0f, .61f, 0f), new Vector3(.58f, .29f, .3f), 2);
            hammer = Keep(g, "Construction hammer");
            g = new Geometry();
            // Five small flecks placed with sine and cosine offsets around the hammer's striking
            // point.
            for (int i = 0; i < 5; i++) g.Box(new Vector3(Mathf.Sin(i * 3f) * .5f, .12f + i * .08f, Mathf.Cos(i * 3f) * .35f), new Vector3(.07f, .08f, .06f), 20, i * 23);
            sparks = Keep(g, "Five bounded timber construction flecks");
            g = new Geometry(); g.Box(Vector3.zero, new Vector3(.63f, .45f, .55f), 29); g.Box(new Vector3(.18f, .22f, .08f), new Vector3(.42f, .4f, .4f), 31); smoke = Keep(g, "Small faceted damage smoke puff");
            g = new Geometry();
            // One large flame card stands 0.975 units above its base, with three tiny ember cards
            // at the origin identified by their ember index.
            g.FireCard(new Vector2(0f, .975f), new Vector2(1.44f, 1.95f), 0);
            for (int ember = 1; ember <= 3; ember++) g.FireCard(Vector2.zero, new Vector2(.065f, .12f), ember);
            flame = Keep(g, "Pointed layered garrison fire and three rising embers");
            g = new Geometry();
            // The pennant pole stands at x -0.65 and the torch post at GroundTorchX. CreateSite
            // places the pennant and torch flame on these poles, and PlaceGroundStandards probes
            // the ground under both.
            g.Box(new Vector3(-.65f, 1.6f, 0f), new Vector3(.16f, 3.2f, .16f), 11);
            g.Box(new Vector3(-.65f, 3.26f, 0f), new Vector3(.25f, .23f, .25f), 5);
            g.Box(new Vector3(-.65f, .15f, 0f), new Vector3(.3f, .3f, .3f), 28);
            g.Box(new Vector3(GroundTorchX, 1.17f, 0f), new Vector3(.22f, 2.34f, .22f), 11);
            g.Box(new Vector3(GroundTorchX, 2.3f, 0f), new Vector3(.53f, .28f, .53f), 2);
            g.Box(new Vector3(GroundTorchX, .16f, 0f), new Vector3(.34f, .32f, .34f), 28);
            for (int side = 0; side < 4; side++) g.Box(new Vector3(GroundTorchX, 2.51f, 0f) + Quaternion.Euler(0f, side * 90f, 0f) * new Vector3(0f, 0f, .23f), new Vector3(.47f, .27f, .09f), 2, side * 90f);
            groundStandard = Keep(g, "Ground-staked garrison standard and iron torch post");
            InitializeDamageMeshes();
        }
        /// <summary>
        /// Builds the stage-2 models and the one fragment mesh shared by all falling masonry.
        /// </summary>
        private void InitializeDamageMeshes()
        {
            Geometry g = new Geometry(); AddTower(g, true, true); criticalTower = Keep(g, "Critical watchtower with collapsed walls and broken roof");
            g = new Geometry(); AddCannonBastion(g, true, true); criticalBastion = Keep(g, "Critical cannon bastion with open wall breaches and fallen masonry");
            g = new Geometry(); g.Box(Vector3.zero, new Vector3(.64f, .43f, .55f), 28); damageChunk = Keep(g, "One shared falling garrison masonry fragment");
        }
        /// <summary>
        /// Adds the damage-effect parts under an existing site root. They start active and are
        /// toggled by the first RefreshDamage.
        /// </summary>
        private void InitializeDamageSite(SiteVisual site)
        {
            DamageVisual damage = site.Damage = new DamageVisual();
            damage.CriticalTower = Part(site.Root, "Critical damaged watchtower", criticalTower);
            damage.CriticalBastion = Part(site.Root, "Critical damaged cannon bastion", criticalBastion);
            for (int i = 0; i < 3; i++) damage.Fires[i] = Part(site.Root, "Structural fire " + i, flame, fireMaterial);
            for (int i = 0; i < DamageChunks; i++) damage.Chunks[i] = Part(site.Root, "Falling masonry " + i, damageChunk);
        }
        /// <summary>
        /// Fixed fire positions on the +X wall (index 0 high, 2 low) and on the -Z wall (index 1).
        /// Walls sit farther out on the bastion.
        /// </summary>
        private static Vector3 DamageFirePoint(int index, int upgrade)
        {
            float x = upgrade >= 2 ? 2.94f : 2.42f;
            float z = upgrade >= 2 ? -2.78f : -2.22f;
            if (index == 1) return new Vector3(1.75f, 1.64f, z);
            if (index == 0) return new Vector3(x, 3.02f, .72f);
            return new Vector3(x, 1.23f, -1.07f);
        }
        /// <summary>
        /// Even indices lie along the -Z wall and odd ones along the +X wall. The stage-2 burst
        /// packs them with reach 0.9 + (index % 4) * 0.43; stage 1 uses 1.7 + (index % 3) * 0.26.
        /// </summary>
        private static Vector3 DamageChunkPoint(int index, int upgrade, int stage)
        {
            bool wide = (index & 1) == 0;
            float wall = upgrade >= 2 ? 2.8f : 2.43f;
            float reach = stage == 2 ? .9f + index % 4 * .43f : 1.7f + index % 3 * .26f;
            if (!wide) return new Vector3(wall, 5.5f - index % 3 * .73f, -reach + .8f);
            return new Vector3(reach, 5.65f - index % 3 * .52f, -wall);
        }
        /// <summary>
        /// Called by Refresh after base visibility is set. It depends on Refresh having already
        /// toggled the Damaged and DamagedBastion models and on visualClock being current.
        /// </summary>
        private void RefreshDamage(SiteVisual site, ForwardOutpostState state, bool built, bool destroyed, int upgrade, bool planning, int index)
        {
            DamageVisual d = site.Damage;
            // A site that is not built is treated as stage 0, which hides every fire and fragment
            // below.
            int stage = built ? DamageStage(state) : 0;
            bool first = d.PreviousStage < 0;
            // Losing the building or dropping to a lower stage, as when repaired, cancels any
            // burst in progress.
            if (!built || stage < d.PreviousStage) { d.BurstAt = -100f; d.BurstStage = 0; }
            // A burst fires only when the stage rises between two recorded calls outside planning.
            // A site first seen already damaged shows fires but no falling masonry.
            if (!first && built && d.PreviousStage >= 0 && stage > d.PreviousStage && !planning) { d.BurstAt = visualClock; d.BurstStage = stage; }
            d.PreviousStage = stage;
            Show(d.CriticalTower, built && stage == 2 && upgrade < 2);
            Show(d.CriticalBastion, built && stage == 2 && upgrade >= 2);
            // At stage 2 the critical models replace the ordinary damaged ones.
            if (built && stage == 2) { Show(site.Damaged, false); Show(site.DamagedBastion, false); }
            // Stage 1 lights two of the three fires and stage 2 lights all three.
            int active = stage == 2 ? 3 : stage == 1 ? 2 : 0;
            for (int i = 0; i < 3; i++)
            {
                Show(d.Fires[i], built && i < active);
                if (built && i < active)
                {
                    ActiveDamageFireCount++;
                    Transform fx = d.Fires[i];
                    fx.localPosition = DamageFirePoint(i, upgrade);
                    // Per-fire flicker from 0.88 to 1.0, phased by site and fire index. The width
                    // is divided and the height multiplied by it.
                    float dance = .94f + Mathf.Sin(visualClock * 8.7f + index + i * 2.3f) * .06f;
                    float scale = stage == 2 ? .86f : .48f;
                    fx.localScale = new Vector3(scale / dance, scale * dance, scale);
                }
            }
            for (int i = 0; i < 3; i++)
            {
                // For non-built or undamaged sites this loop leaves the puffs as Refresh posed
                // them.
                if (built && stage != 0)
                {
                    Show(site.Puffs[i], true);
                    float rise = Mathf.Repeat(visualClock * (stage == 2 ? .36f : .25f) + i * .333f + index * .17f, 1f);
                    // The modulo cycles the three puffs over the active fires. At stage 1 only
                    // fires 0 and 1 burn, so puff 2 rises from fire 0.
                    Vector3 gauge = DamageFirePoint(i % active, upgrade);
                    site.Puffs[i].localPosition = gauge + new Vector3(rise * .75f, 1f + rise * (stage == 2 ? 4.5f : 3f), rise * .3f);
                    site.Puffs[i].localScale = Vector3.one * Mathf.Sin(rise * Mathf.PI) * (stage == 2 ? .75f : .45f) * (1f + rise * 1.7f);
                    site.Puffs[i].localRotation = Quaternion.Euler(rise * 24f, i * 47f + rise * 61f, rise * 17f);
                }
            }
            // Stage-2 bursts drop all eight fragments and stage-1 bursts drop five.
            float age = visualClock - d.BurstAt;
            int chunks = d.BurstStage == 2 ? DamageChunks : 5;
            for (int i = 0; i < DamageChunks; i++)
            {
                // Each fragment starts 0.037 s after the previous one and is visible for
                // DamageFallSeconds from its own start.
                float local = age - i * .037f;
                bool falling = built && stage > 0 && i < chunks && local >= 0f && local < DamageFallSeconds;
                Show(d.Chunks[i], falling);
                if (!falling) continue;
                ActiveFallingChunkCount++;
                Vector3 gauge = DamageChunkPoint(i, upgrade, d.BurstStage);
                Vector3 outward = new Vector3(gauge.x, 0f, gauge.z).normalized;
                Vector3 travel = gauge + outward * (.15f + local * .48f);
                // A small upward kick then gravity-like falling. Example: at local 0.5 the
                // fragment has moved 0.39 outward and dropped 0.975. The floor at 0.38 keeps it
                // resting on the ground.
                travel.y += local * .45f - local * local * 4.8f;
                travel.y = Mathf.Max(.38f, travel.y);
                d.Chunks[i].localPosition = travel;
                // Fragments shrink to nothing over the last 12% of their life, between about 1.1 s
                // and 1.25 s.
                float settle = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.88f, 1f, local / DamageFallSeconds));
                d.Chunks[i].localScale = Vector3.one * (.8f + i % 3 * .13f) * settle;
                d.Chunks[i].localRotation = Quaternion.Euler(local * (65 + i * 9), i * 43 + local * 54, local * (i % 2 == 0 ? 81 : -73));
            }
        }
        /// <summary>
        /// Static rubble baked into the critical meshes: four boxes along the +X wall and four
        /// along the -Z wall, the same walls used by fires and falling fragments.
        /// </summary>
        private static void AddCriticalRubble(Geometry g, bool bastion)
        {
            float wall = bastion ? 2.92f : 2.55f;
            for (int i = 0; i < DamageChunks; i++)
            {
                Vector3 center = i < DamageChunks / 2 ? new Vector3(wall + i % 2 * .22f, .48f + i % 3 * .11f, -1.15f + i * .42f) : new Vector3(.7f + (i - DamageChunks / 2) * .53f, .46f + i % 2 * .17f, -wall - .1f);
                g.Box(center, new Vector3(.62f, .4f, .57f), i % 3 == 0 ? 29 : 28, i * 37);
            }
            g.Beam(new Vector3(wall - .2f, 1.9f, -.9f), new Vector3(wall + .42f, .52f, .6f), .25f, 12);
            g.Beam(new Vector3(.85f, .65f, -wall), new Vector3(2.05f, 2.32f, -wall + .15f), .18f, bastion ? 2 : 12);
        }
        /// <summary>
        /// Four corner posts, diagonal braces on all four faces and an 11-plank deck at height
        /// 5.24.
        /// </summary>
        private static void AddFrame(Geometry g)
        {
            for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2) g.Box(new Vector3(sx * 2.2f, 3f, sz * 2.1f), new Vector3(.45f, 4.4f, .45f), 10);
            for (int end = -1; end <= 1; end += 2) { g.Beam(new Vector3(end * 2.2f, 1f, -2.1f), new Vector3(end * 2.2f, 4.9f, 2.1f), .23f, 11); g.Beam(new Vector3(-2.2f, 1f, end * 2.1f), new Vector3(2.2f, 4.9f, end * 2.1f), .23f, 11); }
            for (int plank = 0; plank < 11; plank++) g.Box(new Vector3(-2.5f + plank * .5f, 5.24f, 0f), new Vector3(.46f, .23f, 5.3f), plank % 3 == 0 ? 11 : 10);
        }
        /// <summary>
        /// Damaged and critical flags remove extra wall stones, parapets and roof braces. Critical
        /// also adds rubble. Critical meshes are always built with damaged set too.
        /// </summary>
        private static void AddTower(Geometry g, bool damaged, bool critical = false)
        {
            AddFrame(g);
            for (int level = 0; level < 6; level++) for (int side = 0; side < 4; side++) for (int stone = 0; stone < 4; stone++)
                {
                    // This gap on side 0, levels 0 to 3, is the opening that the dark panel below
                    // fills.
                    if (side == 0 && stone == 1 && level < 4) continue;
                    if (damaged && (side == 1 && stone == 2 && level > 3 || side == 3 && stone == 1 && level > 3)) continue;
                    if (critical && (side == 0 && stone >= 2 && level >= 2 || side == 3 && stone < 3 && level >= 1 || side == 2 && stone == 2 && level > 3)) continue;
                    Vector3 center = Quaternion.Euler(0, side * 90f, 0) * new Vector3(-1.65f + stone * 1.1f, 1.23f + level * .55f, -1.85f);
                    g.Box(center, new Vector3(1.04f, .51f, .46f), (level + stone) % 4 == 0 ? 28 : 31, side * 90f);
                }
            // Fills the gap left in the first wall side: stone 1 of side 0 is centred at x -0.55,
            // z -1.85.
            g.Box(new Vector3(-.55f, 1.78f, -1.97f), new Vector3(.91f, 1.6f, .2f), 12);
            for (int side = 0; side < 4; side++) for (int parapet = 0; parapet < 5; parapet++)
                {
                    if (damaged && (side == 1 && parapet > 1 || side == 0 && parapet == 4 || side == 3 && parapet == 1)) continue;
                    if (critical && (side == 3 && parapet >= 4 || side == 0 && parapet < 3 || side == 2 && parapet == 2)) continue;
                    Vector3 center = Quaternion.Euler(0, side * 90f, 0) * new Vector3(-2.2f + parapet * 1.1f, 5.76f, -2.5f);
                    g.Box(center, new Vector3(1.02f, .82f, .4f), parapet % 2 == 0 ? 28 : 31, side * 90f);
                    // Even parapets get a raised merlon on top.
                    if (parapet % 2 == 0) g.Box(center + Vector3.up * .62f, new Vector3(.62f, .43f, .46f), 28, side * 90f);
                }
            for (int side = -1; side <= 1; side += 2)
            {
                // Two roof posts carry six stepped braces on each side. The damaged variant uses
                // one palette for all roof pieces and drops the upper braces on one side.
                g.Box(new Vector3(side * .82f, 6.75f, .8f), new Vector3(.2f, 3f, .2f), damaged ? 12 : 10);
                for (int brace = 0; brace < 6; brace++)
                {
                    if (damaged && side == 1 && brace > 2) continue;
                    if (critical && (side == 1 || brace < 2)) continue;
                    g.Box(new Vector3(side * (1.34f - brace * .2f), 7.65f + brace * .14f, .8f), new Vector3(.43f, .19f, 2.85f), damaged ? 12 : brace % 2 == 0 ? 7 : 9);
                }
            }
            g.Box(new Vector3(0, 8.49f, .8f), new Vector3(.42f, .17f, 3.02f), damaged ? 12 : 5);
            g.Box(new Vector3(-.2f, 7.4f, -1.5f), new Vector3(.13f, 3.7f, .13f), 11);
            g.Box(new Vector3(-.2f, 9.28f, -1.5f), new Vector3(.24f, .27f, .24f), 5);
            // The brazier pole, tray and four side plates are placed from TowerFlameAnchor so the
            // animated flame sits inside them.
            g.Box(new Vector3(0f, 7.1f, TowerFlameAnchor.z), new Vector3(.24f, 2.8f, .24f), 2);
            g.Box(TowerFlameAnchor + Vector3.down * .16f, new Vector3(1.22f, .28f, 1.02f), 1);
            for (int side = 0; side < 4; side++) g.Box(TowerFlameAnchor + Vector3.up * .08f + Quaternion.Euler(0f, side * 90f, 0f) * new Vector3(0f, 0f, .48f), new Vector3(1f, .33f, .14f), 2, side * 90f);
            if (damaged)
            {
                g.Box(new Vector3(2.2f, .9f, 1), new Vector3(.26f, .22f, 3.4f), 12, 27);
                g.Box(new Vector3(2.7f, .7f, -1.6f), new Vector3(.75f, .45f, .65f), 29, 32);
            }
            if (critical) AddCriticalRubble(g, false);
        }
        /// <summary>
        /// Same layering scheme as AddTower, with thicker walls, buttresses, iron bands, an open
        /// gun deck, and banner and flame poles built from their shared anchors.
        /// </summary>
        private static void AddCannonBastion(Geometry g, bool battered, bool critical = false)
        {
            AddFrame(g);
            for (int side = 0; side < 4; side++)
            {
                Quaternion rotation = Quaternion.Euler(0f, side * 90f, 0f);
                for (int level = 0; level < 7; level++) for (int slot = 0; slot < 5; slot++)
                    {
                        // An opening in side 0, slot 2, across the lowest three courses.
                        if (side == 0 && slot == 2 && level < 3) continue;
                        if (battered && (side == 1 && slot >= 2 && level >= 4 || side == 3 && slot == 1 && level >= 5)) continue;
                        if (critical && (side == 0 && slot >= 3 && level >= 2 || side == 3 && slot >= 4 && level >= 1 || side == 2 && slot == 2 && level >= 4)) continue;
                        Vector3 center = rotation * new Vector3(-2.1f + slot * 1.05f, 1.15f + level * .55f, -2.35f);
                        g.Box(center, new Vector3(1f, .51f, .64f), (level + slot) % 4 == 0 ? 28 : 31, side * 90f);
                    }
                for (int buttress = -1; buttress <= 1; buttress += 2)
                {
                    Vector3 center = rotation * new Vector3(buttress * 2.58f, 2.95f, -2.48f);
                    g.Box(center, new Vector3(.72f, 3.9f, .78f), 28, side * 90f);
                    g.Box(center + Vector3.up * 1.55f, new Vector3(.8f, .22f, .87f), 2, side * 90f);
                }
                for (int band = 0; band < 2; band++)
                {
                    if (battered && side == 1 && band == 1) continue;
                    if (critical && (side == 3 || side == 0 && band == 1)) continue;
                    g.Box(rotation * new Vector3(0f, 2f + band * 2f, -2.71f), new Vector3(5.7f, .2f, .12f), 2, side * 90f);
                    for (int bolt = -2; bolt <= 2; bolt++) g.Box(rotation * new Vector3(bolt * 1.12f, 2f + band * 2f, -2.8f), new Vector3(.1f, .1f, .09f), 3, side * 90f);
                }
                g.Box(rotation * new Vector3(0f, 5.17f, -2.84f), new Vector3(6.12f, .34f, .56f), 2, side * 90f);
                for (int parapet = 0; parapet < 5; parapet++)
                {
                    if (battered && (side == 1 && parapet > 1 || side == 0 && parapet == 4 || side == 3 && parapet == 1)) continue;
                    if (critical && (side == 3 && parapet >= 4 || side == 0 && parapet < 3 || side == 2 && parapet == 2)) continue;
                    Vector3 center = rotation * new Vector3(-2.4f + parapet * 1.2f, 5.57f, -2.91f);
                    g.Box(center, new Vector3(1.12f, .56f, .57f), parapet % 2 == 0 ? 28 : 31, side * 90f);
                    g.Box(center + Vector3.up * .31f, new Vector3(1.16f, .12f, .64f), 2, side * 90f);
                    g.Box(center + rotation * Vector3.back * .32f, new Vector3(.14f, .13f, .08f), 3, side * 90f);
                }
            }
            g.Box(new Vector3(0f, 5.34f, 0f), new Vector3(5.6f, .16f, 5.6f), 11);
            // Sixteen blocks around a 1.52-radius circle on the deck. The yaw of -angle in degrees
            // turns each block's long Z edge along the circle's tangent. Every second block
            // carries a stud.
            for (int rune = 0; rune < 16; rune++)
            {
                float angle = rune * Mathf.PI / 8f; Vector3 center = new Vector3(Mathf.Cos(angle) * 1.52f, 5.49f, Mathf.Sin(angle) * 1.52f);
                g.Box(center, new Vector3(.26f, .2f, .65f), 2, -angle * Mathf.Rad2Deg);
                if (rune % 2 == 0) g.Box(center + Vector3.up * .12f, new Vector3(.11f, .05f, .11f), 5);
            }
            g.Box(new Vector3(-2.96f, 5.17f, 0f), new Vector3(.64f, .2f, .36f), 2);
            // The banner pole is braced from the wall out to BastionBannerAnchor.x. The flame pole
            // on the opposite side uses BastionFlameAnchor the same way.
            g.Beam(new Vector3(-2.71f, 4.28f, 0f), new Vector3(BastionBannerAnchor.x, 5.17f, 0f), .18f, 2);
            g.Box(new Vector3(BastionBannerAnchor.x, 6.48f, 0f), new Vector3(.17f, 3.36f, .17f), 2);
            g.Box(BastionBannerAnchor + Vector3.up * .25f, new Vector3(.28f, .24f, .28f), 5);
            g.Box(new Vector3(3.14f, 5.17f, 0f), new Vector3(.99f, .2f, .4f), 2);
            g.Beam(new Vector3(2.71f, 4.28f, 0f), new Vector3(BastionFlameAnchor.x, 5.17f, 0f), .2f, 2);
            g.Box(new Vector3(BastionFlameAnchor.x, 6.35f, 0f), new Vector3(.28f, 2.64f, .28f), 2);
            g.Box(BastionFlameAnchor + Vector3.down * .15f, new Vector3(1.03f, .25f, 1.03f), 1);
            for (int side = 0; side < 4; side++) g.Box(BastionFlameAnchor + Vector3.up * .02f + Quaternion.Euler(0f, side * 90f, 0f) * new Vector3(0f, 0f, .44f), new Vector3(.9f, .25f, .13f), 2, side * 90f);
            if (battered)
            {
                g.Box(new Vector3(2.58f, 3.2f, .5f), new Vector3(.13f, 1.4f, .85f), 12, 18);
                g.Beam(new Vector3(2.78f, 4.08f, -.3f), new Vector3(3.22f, 3.29f, .75f), .16f, 2);
                g.Box(new Vector3(2.92f, .69f, .9f), new Vector3(.8f, .41f, .63f), 29, 27);
                g.Box(new Vector3(2.65f, .91f, 1.6f), new Vector3(.58f, .45f, .85f), 28, 48);
            }
            if (critical) AddCriticalRubble(g, true);
        }
        /// <summary>
        /// Places the two ground standards behind the site, trying up to 20 positions per slot. If
        /// none pass, that slot stays unsafe and hidden. Requires the site root to be at its final
        /// position already.
        /// </summary>
        private static void PlaceGroundStandards(CanyonTerrain map, SiteVisual site)
        {
            // With no routes on the map, every candidate is accepted, so the first attempt always
            // wins.
            bool openLocal = map.Routes == null || map.Routes.Length == 0;
            for (int slot = 0; slot < 2; slot++)
            {
                site.GroundSafe[slot] = false;
                float centerAngle = slot == 0 ? 140f : 220f;
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    // Attempts sweep five angles at offsets of -18°, -9°, 0°, 9° and 18° from the
                    // slot centre, then step the radius outward: 6.5, 7.2, 7.9, 8.6.
                    float angle = (centerAngle + ((attempt % 5) - 2) * 9f) * Mathf.Deg2Rad;
                    float radius = 6.5f + (attempt / 5) * .7f;
                    Vector3 standard = site.Root.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                    standard.y = map.GroundHeight(standard);
                    // A candidate must pass CombatGroundClear with radius 1.3. The ground under
                    // the torch post and the pennant pole must also be within 0.13 of the base
                    // height.
                    if (!openLocal && (!map.CombatGroundClear(standard, 1.3f) || Mathf.Abs(map.GroundHeight(standard + Vector3.right * GroundTorchX) - standard.y) > .13f || Mathf.Abs(map.GroundHeight(standard + Vector3.left * .65f) - standard.y) > .13f)) continue;
                    site.GroundStandards[slot].position = standard + Vector3.up * .015f;
                    site.GroundSafe[slot] = true;
                    break;
                }
            }
        }
        /// <summary>
        /// Creates the full part hierarchy for one slot. Initialize must have run, since every part
        /// refers to the shared meshes and materials.
        /// </summary>
        private SiteVisual CreateSite(int index)
        {
            SiteVisual visual = new SiteVisual();
            // The impossible start position forces Refresh to place the root and standards on
            // first use.
            visual.Root = new GameObject("Forward garrison " + index).transform; visual.Root.SetParent(root.transform, false); visual.Position = new Vector3(float.MaxValue, 0f, 0f);
            visual.Foundation = Part(visual.Root, "Stone foundation", foundation); visual.Scaffold = Part(visual.Root, "Construction scaffold", scaffold); visual.Frame = Part(visual.Root, "Construction frame", frame);
            visual.Equipped = Part(visual.Root, "Equipped watchtower", equipped); visual.Damaged = Part(visual.Root, "Damaged watchtower", damaged); visual.Ruin = Part(visual.Root, "Ruined watchtower", ruin); visual.CannonBastion = Part(visual.Root, "Roofless cannon bastion", cannonBastion); visual.DamagedBastion = Part(visual.Root, "Damaged roofless cannon bastion", damagedBastion);
            for (int i = 0; i < 4; i++) visual.Weapons[i] = Part(visual.Root, "Built-in crossbow " + (i + 1), crossbow); visual.ReinforcedDeck = Part(visual.Root, "Reinforced archery platform", reinforcedDeck); visual.CannonCarriage = Part(visual.Root, "Cannon carriage", cannonCarriage); visual.Cannon = Part(visual.Root, "Fort cannon", cannon); visual.Banner = Part(visual.Root, "Animated army pennant", banner); visual.Banner.localPosition = TowerBannerAnchor; visual.Hammer = Part(visual.Root, "Construction hammer", hammer); visual.Sparks = Part(visual.Root, "Construction flecks", sparks);
            for (int i = 0; i < 3; i++) visual.Puffs[i] = Part(visual.Root, "Bounded damage smoke " + i, smoke);
            visual.Flame = Part(visual.Root, "Night fire beacon", flame, fireMaterial); visual.Flame.localPosition = TowerFlameAnchor;
            for (int i = 0; i < 2; i++)
            {
                Transform standard = new GameObject("Ground banner and torch " + (i + 1)).transform; standard.SetParent(visual.Root, false);
                visual.GroundStandards[i] = standard;
                Part(standard, "Staked standard and torch post", groundStandard);
                visual.GroundPennants[i] = Part(standard, "Ground army pennant", banner); visual.GroundPennants[i].localPosition = new Vector3(-.65f, 3.02f, 0f); visual.GroundPennants[i].localScale = Vector3.one * .63f;
                visual.GroundFlames[i] = Part(standard, "Ground torch flame", flame, fireMaterial);
                visual.GroundFlames[i].localPosition = new Vector3(GroundTorchX, 2.52f, 0f);
                visual.GroundFlames[i].localScale = new Vector3(.34f, .39f, .34f);
            }
            // A warm point light without shadows. It starts disabled and is switched on only for
            // night waves.
            GameObject lightObject = new GameObject("Night beacon warm light"); lightObject.transform.SetParent(visual.Root, false); lightObject.transform.localPosition = new Vector3(0f, 9.1f, .1f);
            visual.Beacon = lightObject.AddComponent<Light>(); visual.Beacon.type = LightType.Point; visual.Beacon.color = new Color(1f, .57f, .22f); visual.Beacon.range = 15f; visual.Beacon.shadows = LightShadows.None; visual.Beacon.enabled = false;
            InitializeDamageSite(visual);
            return visual;
        }
        /// <summary>
        /// Creates a child with a mesh renderer using the shared mesh. Without an override it uses
        /// the shared palette material; with an override (the fire material) it casts and receives
        /// no shadows. Light and reflection probes are always off.
        /// </summary>
        private Transform Part(Transform parent, string label, Mesh mesh, Material overrideMaterial = null)
        {
            GameObject go = new GameObject(label); go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = overrideMaterial != null ? overrideMaterial : material;
            renderer.shadowCastingMode = overrideMaterial != null ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = overrideMaterial == null;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return go.transform;
        }
    }
}
