/*
 * Runs two battle-side systems: six forward fort sites, and night torch lighting for friendly
 * units. ForwardOutposts creates the sites with Sites/Begin and resets per-wave fields in
 * BeginWave. Tick then counts guarding squads near each site, builds or rebuilds forts and passes
 * capped gold and XP totals to the council. Damage wears forts down, CompleteWave repairs
 * survivors once per wave, and Export/Apply copy site states out and validate states coming in.
 * FriendlyNightIllumination is driven once per frame: BeginFrame fades strength and clears the
 * frame's lists, Add* calls collect ground pools and light candidates, then UpdatePointLights and
 * Draw publish and render them.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed class ForwardOutposts
    {
        /// <summary>
        /// Radius is the horizontal guard circle used in Tick and BuildSeconds the hold time needed
        /// to build a fort. SecureSeconds is the scale SecureProgress maps build progress onto, and
        /// RepairFraction is the share of maximum health CompleteWave restores.
        /// </summary>
        public const float Radius = 28f, SecureSeconds = 12f, BuildSeconds = 30f, TowerRange = 24f, RepairFraction = 0.15f;
        /// <summary>
        /// Caps on the summed per-wave totals that Tick hands to the council.
        /// </summary>
        public const int MaxGold = 42, MaxXp = 8;
        /// <summary>
        /// Site gold plus 2, plus a small-group bonus with players clamped to 1..4: +2 solo, +1 for
        /// two players, nothing for three or four. Example: site 2 has Gold 3, so solo it pays
        /// 3+2+2=7 and with four players it pays 5.
        /// </summary>
        public static int GoldPerCommander(ForwardOutpostState site, int players) => site.Gold + 2 + (Mathf.Clamp(players, 1, 4) == 1 ? 2 : Mathf.Clamp(players, 1, 4) == 2 ? 1 : 0);

        /// <summary>
        /// Indexed by site Id. It stays empty until Begin or an accepted Apply.
        /// </summary>
        public ForwardOutpostState[] States { get; private set; } = Array.Empty<ForwardOutpostState>();
        /// <summary>
        /// -1 means none. waveStarted stops BeginWave from resetting the same wave twice, and
        /// repairedWave limits CompleteWave to one repair per started wave.
        /// </summary>
        private int waveStarted = -1, repairedWave = -1;
        /// <summary>
        /// Accumulates frame time so Tick evaluates sites in steps of at least 0.25s.
        /// </summary>
        private float clock;
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Uses the same GoldPerCommander that Tick sums, so the quoted gold matches one site's
        /// per-wave payout before Tick's cap.
        /// </summary>
        public static string RewardHint(ForwardOutpostState site, int players) =>
            $"Wave-end reward: +{GoldPerCommander(site, players)} gold and +{site.Xp} XP EACH. Every commander receives the full amount, not a divided pool. Each surviving built fort pays, even on a quiet approach. Two squads are needed only to build or rebuild; weapons and income continue after they leave.";

        /// <summary>
        /// Level 0 costs 8 and level 1 costs 14. Level 2 or any other value, including negatives,
        /// returns 0.
        /// </summary>
        public static int UpgradeCost(int level) => level == 0 ? 8 : level == 1 ? 14 : 0;

        /// <summary>
        /// Negative levels fall through to the watchtower name.
        /// </summary>
        public static string EquipmentName(int level) =>
            level >= 2 ? "Cannon bastion" : level == 1 ? "Archer keep" : "Watchtower";

        /// <summary>
        /// Any level other than 0 or 1, including negatives, gets the cannon text.
        /// </summary>
        public static string EquipmentHint(int level) => level switch
        {
            0 => "Two heavy ballistas fire iron-tipped stakes at ground and air targets within 24m every 3.6s.",
            1 => "Four heavy ballistas fire iron-tipped stakes at ground and air targets within 24m every 3.6s.",
            _ => "Four ballistas (24m) and a rotating cannon (40m): 180–240 damage through armor and shields, 3m blast, up to 8 ground targets every 5.5s. Heavy units resist knockback.",
        };

        // Health grows with each pair of sites, with the player count and with the upgrade level.
        public static float HealthForSite(int id, int players, int upgradeLevel = 0) => (700 + 450 * (Mathf.Clamp(id, 0, 5) / 2))
            * (1 + 0.2f * (Mathf.Clamp(players, 1, 4) - 1))
            * (upgradeLevel >= 2 ? 2.4f : upgradeLevel == 1 ? 1.4f : 1);

        /// <summary>
        /// Builds six fresh states. Example, id 3: fallback position (100, 0, -20), Gold 2+1=3, Xp
        /// 1, MaxHealth (700+450·1)=1150. BeginWave later rescales that health for the real player
        /// count and upgrade level.
        /// </summary>
        public static ForwardOutpostState[] Sites(CanyonTerrain map)
        {
            // The name count fixes the site count at six, which BeginWave and Apply check against.
            string[] names = { "Westwatch", "Eastwatch", "Riverwatch West", "Riverwatch East", "Ashfang Watch", "Blightscar Watch" };
            ForwardOutpostState[] sites = new ForwardOutpostState[names.Length];
            for (int i = 0; i < sites.Length; i++)
            {
                // Without a map, even ids sit at x=-100 and odd ids at x=100, and each pair steps
                // 80 along z: ids 0/1 at z=60, 2/3 at -20, 4/5 at -100.
                Vector3 position = map != null ? map.GarrisonPosition(i)
                    : new Vector3(i % 2 == 0 ? -100f : 100f, 0f, 60 - i / 2 * 80);
                // MaxHealth starts at the single-player, level-0 value.
                sites[i] = new ForwardOutpostState
                {
                    Id = i,
                    Name = names[i],
                    UnlockWave = GarrisonLayout.UnlockWave(i),
                    Position = position,
                    Gold = 2 + i / 2,
                    Xp = i >= 4 ? 2 : 1,
                    MaxHealth = HealthForSite(i, 1),
                    AttackFacing = 180f,
                };
            }
            return sites;
        }

        /// <summary>
        /// Full reset that discards Built, Destroyed and all progress. Clearing both wave guards
        /// lets the next BeginWave and CompleteWave run.
        /// </summary>
        public void Begin(CanyonTerrain map)
        {
            States = Sites(map);
            clock = 0f;
            waveStarted = repairedWave = -1;
        }

        /// <summary>
        /// Resets per-wave fields but keeps Built, Destroyed, BuildProgress, DestroyedWave and
        /// UpgradeLevel, so forts carry across waves.
        /// </summary>
        public void BeginWave(CanyonTerrain map, int wave, int players)
        {
            // Recreates the sites when the array is not exactly six long, for example after Apply
            // cleared it or accepted a shorter array.
            if (States.Length != 6) Begin(map);
            // Repeated calls for the same wave number do nothing.
            if (waveStarted == wave) return;
            waveStarted = wave;
            clock = 0f;
            foreach (ForwardOutpostState site in States)
            {
                // Upgrading a fort mid-hold scales stored health without resetting it;
                // the new maximum cannot heal a fort and cannot bypass Destroyed.
                float maximum = HealthForSite(site.Id, players, site.UpgradeLevel);
                // Keeps the health fraction. Example: 575 of 1150 when the player count goes from
                // 1 to 3 gives a maximum of 1150·1.4=1610 and health 805. Zero stays zero, and the
                // MaxHealth check avoids dividing by zero.
                if (site.MaxHealth > 0f) site.Health = site.Health / site.MaxHealth * maximum;
                site.MaxHealth = maximum;
                // Moves the site only when a map is present; otherwise the previous position
                // stays.
                site.Position = map != null ? map.GarrisonPosition(site.Id) : site.Position;
                site.GuardingSquads = 0;
                site.DistinctTypes = 0;
                site.Kills = 0;
                site.DamageDealt = 0f;
                site.Engaged = site.Contested = site.Secured = false;
                // Sets the last-damage time far in the past so Tick's 2.5s damage window starts
                // out expired.
                site.LastDamagedAt = -100f;
                site.AttackCooldown = site.AttackUntil = 0f;
                // Server-only manual cannon state must not survive into the next
                // wave; another player would otherwise inherit a latch.
                site.CannonCooldown = site.CannonAttackUntil = 0f;
                site.CannonOrder = GarrisonCannonOrderKind.Auto;
                site.CannonTargetId = site.CannonCommander = -1;
                site.CannonOrderPoint = Vector3.zero;
            }
        }

        /// <summary>
        /// Tops up each surviving built fort. Example: MaxHealth 1000 and Health 900 give min(1000,
        /// 900+150)=1000. Destroyed or unbuilt forts get nothing.
        /// </summary>
        public void CompleteWave(bool survived)
        {
            // Skips lost waves, calls with no wave started, and a second call for the same wave.
            if (!survived || waveStarted < 0 || repairedWave == waveStarted) return;
            repairedWave = waveStarted;
            foreach (ForwardOutpostState site in States)
            {
                if (site.Built && !site.Destroyed && site.Health > 0f)
                    site.Health = Mathf.Min(site.MaxHealth, site.Health + site.MaxHealth * RepairFraction);
            }
        }

        /// <summary>
        /// Returns true only for the hit that destroys the fort. Every other outcome, including
        /// rejected input, returns false.
        /// </summary>
        public bool Damage(int id, float amount, float elapsed, int wave)
        {
            // Rejects out-of-range ids, non-positive or non-finite amounts, and negative or
            // non-finite times.
            if (id < 0 || id >= States.Length || !Finite(amount) || amount <= 0f || !Finite(elapsed) || elapsed < 0f)
                return false;
            ForwardOutpostState site = States[id];
            if (!site.Targetable || wave < site.UnlockWave) return false;
            // Health is clamped so it never goes below zero.
            site.Health = Mathf.Max(0f, site.Health - amount);
            site.LastDamagedAt = elapsed;
            // Marks the site contested and unsecured at once. Tick later recomputes Contested from
            // LastDamagedAt.
            site.Contested = true;
            site.Secured = false;
            if (site.Health > 0f) return false;
            site.Destroyed = true;
            site.Built = false;
            // Tick reads DestroyedWave so a rebuild can only start in a later wave. BuildProgress
            // is left as is until that rebuild resets it.
            site.DestroyedWave = wave;
            site.SecureProgress = 0f;
            // Clears ordinary attack timing on the destroyed fort.
            site.AttackCooldown = site.AttackUntil = 0f;
            return true;
        }

        public void Tick(CouncilModel council, BattleSimulation battle, CanyonTerrain map,
            float dt, bool settleWave = false)
        {
            // Acts only during combat with a running battle and a positive, finite dt.
            if (council.Phase != Phase.Combat || !battle.Running || !Finite(dt) || dt <= 0f) return;
            // Lazy setup for when no sites exist yet or Apply cleared them.
            if (States.Length == 0) BeginWave(map, council.Wave, battle.WavePlayers);
            clock += dt;
            // Throttle: d is the whole accumulated time. Example: frames of 0.1s trigger on the
            // third frame with d≈0.3.
            if (clock < 0.25f) return;
            float d = clock;
            clock = 0;
            // Totals across all secured sites for this evaluation.
            int secured = 0, gold = 0, xp = 0;
            foreach (ForwardOutpostState site in States)
            {
                // Locked sites are skipped and keep their fields untouched.
                if (council.Wave < site.UnlockWave) continue;
                // types holds one bit per squad Kind value, so Kind values must stay below 64.
                ulong types = 0; int active = 0;
                foreach (DefenderState defender in battle.Defenders)
                {
                    // Dead or frozen defenders and defenders whose owner is inactive do not count.
                    if (!defender.Alive || defender.FrozenForWave || !council.Players[defender.Squad.Owner].IsActive)
                        continue;
                    // The squad anchor is tested on x/z only, as a quick reject before checking
                    // its members.
                    Vector3 delta = defender.Anchor - site.Position;
                    float defendedRadius = Radius;
                    if (delta.x * delta.x + delta.z * delta.z > defendedRadius * defendedRadius)
                        continue;
                    // A defender contributes once a living member stands inside the
                    // 28m circle; squad movement remains server-authoritative.
                    bool covered = false;
                    if (defender.Members != null)
                    {
                        foreach (MemberCombatState member in defender.Members)
                        {
                            if (!member.Alive || member.FrozenForWave) continue;
                            Vector3 memberDelta = member.Position - site.Position;
                            if (memberDelta.x * memberDelta.x + memberDelta.z * memberDelta.z <=
                                defendedRadius * defendedRadius)
                            {
                                covered = true;
                                break;
                            }
                        }
                    }
                    if (!covered) continue;
                    active++;
                    // A squad of an already-seen kind sets the same bit again.
                    types |= 1UL << (int)defender.Squad.Kind;
                }
                int distinct = 0;
                // Each pass clears the lowest set bit. Example: 0b1011 takes three passes, so
                // distinct is 3.
                while (types != 0) { types &= types - 1; distinct++; }
                site.GuardingSquads = active;
                site.DistinctTypes = distinct;
                // Damage within the last 2.5s keeps the site contested unless the wave is settling.
                site.Contested = !settleWave && battle.Elapsed - site.LastDamagedAt < 2.5f;
                // Enemies within 40m mark the site hostile, and living ground enemies within 8m
                // contest it.
                bool hostile = false;
                foreach (EnemyState enemy in battle.Enemies)
                {
                    if (!enemy.Alive) continue;
                    // Horizontal distance squared, compared against squared radii below.
                    float d2 = FlatSquared(enemy.Position, site.Position);
                    // Enemies within 40m count as hostile.
                    if (d2 < 40f * 40f) hostile = true;
                    // Aerial enemies count as hostile but never contest the site.
                    if (!enemy.Flying && d2 < 8f * 8f) site.Contested = true;
                    // Stops scanning once both flags are already set.
                    if (hostile && site.Contested) break;
                }
                // Counts guarding squads of any kind, so two squads of one kind pass.
                bool twoDistinct = active >= 2;
                // Engaged latches for the rest of the wave; only BeginWave clears it.
                if (twoDistinct && hostile) site.Engaged = true;
                // Example: a fort destroyed in wave 5 can begin rebuilding in wave 6 once two
                // squads hold it uncontested.
                if (site.Destroyed && site.DestroyedWave < council.Wave && twoDistinct && !site.Contested)
                {
                    // Rebuild requires two authoritative squads and a clean wave,
                    // not merely "not in this particular wave's hostile check".
                    site.Destroyed = false;
                    // Zero progress and zero health make the build branch below start again at 25%
                    // health.
                    site.BuildProgress = 0f;
                    site.Health = 0f;
                }
                if (!site.Destroyed && !site.Built && twoDistinct && !site.Contested)
                {
                    // A fresh hold restores a partial keep. Any interruption or
                    // slow health loss now delays Built instead of leaving a fort
                    // that is simultaneously Contested and can secure.
                    if (site.BuildProgress == 0f) site.Health = site.MaxHealth * 0.25f;
                    // The contribution is capped at the remaining build time. Example with
                    // MaxHealth 1000 and d=0.25: health starts at 250 and gains
                    // 1000·0.75·0.25/30=6.25, reaching 1000 after 30s of uninterrupted hold.
                    float contribution = Mathf.Min(BuildSeconds - site.BuildProgress, d);
                    // The remaining 75% builds uniformly as the remaining hold
                    // time completes, rather than after the HP has crawled.
                    site.BuildProgress += contribution;
                    site.Health = Mathf.Min(site.MaxHealth,
                        site.Health + site.MaxHealth * 0.75f * contribution / BuildSeconds);
                    // Clamps the overshoot and marks the fort built.
                    if (site.BuildProgress >= BuildSeconds)
                    {
                        site.BuildProgress = BuildSeconds;
                        site.Built = true;
                    }
                }
                // Reports build progress on a 12s scale. Example: BuildProgress 15 gives
                // SecureProgress 6. A destroyed fort reports 0.
                site.SecureProgress = site.Destroyed ? 0 : SecureSeconds * Mathf.Clamp01(site.BuildProgress / BuildSeconds);
                // Only built, living, uncontested forts pay.
                site.Secured = site.Built && !site.Destroyed && site.Health > 0f && !site.Contested;
                if (!site.Secured) continue;
                secured++;
                // Example: six solo secured sites pay 6+6+7+7+8+8=42 gold and 1+1+1+1+2+2=8 XP,
                // exactly the caps.
                gold += GoldPerCommander(site, battle.WavePlayers);
                xp += site.Xp;
            }
            // Sent on every evaluation, including zero totals.
            council.SetForwardOutpostRewards(secured,
                Mathf.Min(MaxGold, gold),
                Mathf.Min(MaxXp, xp));
        }

        /// <summary>
        /// Returns a new array, never States itself, with each element passed through
        /// SnapshotWireCopy.Copy.
        /// </summary>
        public ForwardOutpostState[] Export()
        {
            ForwardOutpostState[] copy = new ForwardOutpostState[States.Length];
            for (int i = 0; i < copy.Length; i++) copy[i] = SnapshotWireCopy.Copy(States[i]);
            return copy;
        }
        /// <summary>
        /// Accepts an incoming array only if every element passes validation.
        /// </summary>
        public void Apply(ForwardOutpostState[] states)
        {
            // Null or more than six entries clears the sites and both wave guards, so the next
            // Tick reinitialises them.
            if (states == null || states.Length > 6)
            {
                States = Array.Empty<ForwardOutpostState>();
                waveStarted = repairedWave = -1;
                return;
            }
            ForwardOutpostState[] copy = new ForwardOutpostState[states.Length];
            for (int i = 0; i < states.Length; i++)
            {
                ForwardOutpostState s = states[i];
                // Any bad element returns before States is assigned, leaving the current sites
                // untouched. Ids must equal their index. Built requires full progress, no
                // destruction and positive health, and Destroyed requires zero health, with a 0.01
                // tolerance.
                if (s == null || s.Id != i || s.UpgradeLevel is < 0 or > 2
                    || !Finite(s.CannonCooldown) || !Finite(s.CannonAttackUntil) || !Finite(s.CannonFacing)
                    || !Finite(s.Health) || !Finite(s.MaxHealth) || !Finite(s.BuildProgress)
                    || !Finite(s.LastDamagedAt) || !Finite(s.AttackUntil) || !Finite(s.AttackFacing)
                    || !Finite(s.AttackCooldown) || !Finite(s.DamageDealt)
                    || s.Health < 0f || s.MaxHealth <= 0f || s.Health > s.MaxHealth + 0.01f
                    || s.BuildProgress < 0f || s.BuildProgress > BuildSeconds + 0.01f
                    || s.Built && (s.Destroyed || s.BuildProgress < BuildSeconds || s.Health <= 0f)
                    || s.Destroyed && s.Health > 0f) return;
                // The cannon order must lie in the enum range Auto..AttackGround, and the
                // commander must be -1 or 0..3.
                if (s.CannonOrder is < GarrisonCannonOrderKind.Auto or > GarrisonCannonOrderKind.AttackGround
                    || s.CannonCommander is < -1 or > 3
                    || !Finite(s.CannonOrderPoint.x) || !Finite(s.CannonOrderPoint.y) || !Finite(s.CannonOrderPoint.z))
                    return;
                copy[i] = SnapshotWireCopy.Copy(s);
            }
            // An array shorter than six is accepted here, but the next BeginWave replaces it
            // through Begin.
            States = copy;
        }
        /// <summary>
        /// Ignores height; the result is squared distance on the x/z plane.
        /// </summary>
        private static float FlatSquared(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }
    }

    public sealed class FriendlyNightIllumination : IDisposable
    {
        /// <summary>
        /// Per frame, at most 96 ground pools, 8 real point lights and 160 light candidates.
        /// </summary>
        public const int MaxPools = 96, MaxPointLights = 8, MaxLightCandidates = 160;
        private readonly Light[] pointLights = new Light[MaxPointLights];
        /// <summary>
        /// Candidate arrays are parallel and indexed below candidateCount.
        /// </summary>
        private readonly Vector3[] lightCandidates = new Vector3[MaxLightCandidates];
        private readonly int[] lightIds = new int[MaxLightCandidates];
        private readonly Vector4[] candidateColors = new Vector4[MaxLightCandidates];
        private readonly bool[] candidateHoly = new bool[MaxLightCandidates];
        private readonly bool[] lightSelected = new bool[MaxLightCandidates];
        /// <summary>
        /// Per-slot values published as shader globals: xyz plus range, and rgb plus intensity.
        /// </summary>
        private readonly Vector4[] lightPositions = new Vector4[MaxPointLights], lightColors = new Vector4[MaxPointLights];
        /// <summary>
        /// Pool arrays are parallel and valid below Count.
        /// </summary>
        private readonly Matrix4x4[] matrices = new Matrix4x4[MaxPools];
        private readonly Vector3[] centers = new Vector3[MaxPools];
        private readonly Vector4[] poolColors = new Vector4[MaxPools];
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        private int candidateCount;
        private Mesh mesh;
        private Material material;
        private ValeTimeOfDay period;
        /// <summary>
        /// Fade endpoints for Strength and TorchStrength, with elapsed measured in seconds into the
        /// 2.4s fade.
        /// </summary>
        private float from, target, fromTorch, targetTorch, elapsed;
        private bool initialized;
        public int ActivePointLights { get; private set; }
        /// <summary>
        /// Out-of-range indexes return null. An in-range slot is also null until it is first used.
        /// </summary>
        public Light GetPointLight(int index) => index < 0 || index >= MaxPointLights ? null : pointLights[index];
        public float Strength { get; private set; }
        public float TorchStrength { get; private set; }
        public int Count { get; private set; }
        public Mesh PoolMesh => mesh;
        public Material PoolMaterial => material;
        /// <summary>
        /// Exposes the full array; only the first Count entries are valid this frame.
        /// </summary>
        public Matrix4x4[] PoolMatrices => matrices;

        /// <summary>
        /// Must be called before the Add* methods each frame, because it empties the pool and
        /// candidate lists.
        /// </summary>
        public void BeginFrame(int wave, float deltaTime)
        {
            ValeTimeOfDay current = WaveCatalog.TimeOfDay(wave);
            // A newly created renderer snaps to the current wave. Only later wave
            // starts fade, as they coincide with the 2.4s shared-sun transition.
            if (!initialized)
            {
                initialized = true;
                period = current;
                Strength = from = target = ForPeriod(current);
                TorchStrength = fromTorch = targetTorch = current == ValeTimeOfDay.Night ? 1f : 0f;
                // Starts with the fade already complete, so the first frame does not fade in.
                elapsed = 2.4f;
            }
            // A change during a fade starts from the current values rather than from the old
            // target.
            if (current != period)
            {
                period = current;
                from = Strength;
                target = ForPeriod(current);
                fromTorch = TorchStrength;
                targetTorch = current == ValeTimeOfDay.Night ? 1f : 0f;
                elapsed = 0f;
            }
            // Bad frame times count as zero and negative ones are clamped.
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)) deltaTime = 0f;
            elapsed = Mathf.Min(2.4f, elapsed + Mathf.Max(0f, deltaTime));
            // Example: elapsed 1.2 gives t=0.5 and a smoothstep of 0.5, so a fade from 0.3 to 1
            // sits at 0.65.
            Strength = Mathf.Lerp(from, target, Mathf.SmoothStep(0f, 1f, elapsed / 2.4f));
            TorchStrength = Mathf.Lerp(fromTorch, targetTorch, Mathf.SmoothStep(0f, 1f, elapsed / 2.4f));
            Count = 0;
            candidateCount = 0;
        }

        /// <summary>
        /// Night 1, Dusk 0.3, otherwise 0. TorchStrength, by contrast, targets 1 only at night.
        /// </summary>
        public static float ForPeriod(ValeTimeOfDay period) => period == ValeTimeOfDay.Night ? 1f : period == ValeTimeOfDay.Dusk ? 0.3f : 0f;

        // Surface points and normals are supplied by the caller.
        public bool AddPool(Vector3 surface, Vector3 normal, float radius)
        {
            // Refuses pools once torches have faded out or capacity is full. NaN or infinity in
            // any component makes the sum non-finite.
            if (TorchStrength < 0.005f || Count >= MaxPools || !float.IsFinite(surface.x + surface.y + surface.z)) return false;
            // Reject a pool whose centre lies within 2.8m of an existing one.
            for (int i = 0; i < Count; i++) if ((centers[i] - surface).sqrMagnitude < 7.84f) return false;
            // Pool radius is kept between 1.8 and 3.1.
            radius = Mathf.Clamp(radius, 1.8f, 3.1f);
            // A near-zero normal falls back to straight up.
            normal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            centers[Count] = surface;
            // Alpha stores TorchStrength as it was when the pool was added. AddHolyBlade treats
            // the red value 0.115, below 0.2, as an ordinary pool.
            poolColors[Count] = new Vector4(0.115f, 0.052f, 0.014f, TorchStrength);
            // The quad is unit-sized, so scaling x/z by radius·2 gives the diameter. It is lifted
            // 0.045 along the normal and turned so its up axis matches the normal.
            matrices[Count++] = Matrix4x4.TRS(surface + normal * 0.045f,
                Quaternion.FromToRotation(Vector3.up, normal), new Vector3(radius * 2f, 1f, radius * 2f));
            return true;
        }
        /// <summary>
        /// Drops the point onto the terrain and derives a normal before calling the main overload.
        /// </summary>
        public bool AddPool(CanyonTerrain map, Vector3 point, float radius)
        {
            if (map == null || TorchStrength < 0.005f || Count >= MaxPools) return false;
            point.y = map.GroundHeight(point);
            // The normal comes from a local finite difference of the ground height.
            float dhdx = map.GroundHeight(point + Vector3.right * 0.35f) - map.GroundHeight(point - Vector3.right * 0.35f);
            float dhdz = map.GroundHeight(point + Vector3.forward * 0.35f) - map.GroundHeight(point - Vector3.forward * 0.35f);
            return AddPool(point, new Vector3(-dhdx, 0.7f, -dhdz), radius);
        }

        /// <summary>
        /// Intensity is 2.35·TorchStrength, so torch lights vanish by day.
        /// </summary>
        public void AddLight(Vector3 flame, int bearerId)
        {
            if (TorchStrength <= 0.005f || candidateCount >= MaxLightCandidates ||
                !float.IsFinite(flame.x + flame.y + flame.z)) return;
            lightCandidates[candidateCount] = flame;
            lightIds[candidateCount] = bearerId;
            candidateColors[candidateCount] = new Vector4(1f, 0.58f, 0.25f, 2.35f * TorchStrength);
            candidateHoly[candidateCount] = false;
            candidateCount++;
        }

        // A steadier light source at the blade. The id seeds its flicker phase.
        public void AddHolyBlade(CanyonTerrain map, Vector3 ground, Vector3 blade, int id, float ignition)
        {
            // Non-finite input adds nothing.
            if (!float.IsFinite(ground.x + ground.y + ground.z + blade.x + blade.y + blade.z)) return;
            // Ignition raises light intensity by up to 55% and pool alpha by up to 60%.
            ignition = Mathf.Clamp01(ignition);
            // Added regardless of TorchStrength. Example: Strength 1 and ignition 1 give
            // 5.2·1.55=8.06.
            if (candidateCount < MaxLightCandidates)
            {
                lightCandidates[candidateCount] = blade;
                lightIds[candidateCount] = id;
                candidateHoly[candidateCount] = true;
                candidateColors[candidateCount++] = new Vector4(1f, 0.79f, 0.38f,
                    Mathf.Lerp(3.4f, 5.2f, Strength) * (1f + ignition * 0.55f));
            }
            // The light candidate above is kept even when the pool list is full.
            if (Count >= MaxPools) return;
            // Snaps the pool to the terrain when a map is present.
            ground.y = map != null ? map.GroundHeight(ground) : ground.y;
            Vector3 normal = Vector3.up;
            // The same normal as the map overload of AddPool, with the sign folded into the
            // operand order and normalised here.
            if (map != null)
                normal = new Vector3(map.GroundHeight(ground - Vector3.right * 0.35f) -
                    map.GroundHeight(ground + Vector3.right * 0.35f), 0.7f,
                    map.GroundHeight(ground - Vector3.forward * 0.35f) -
                    map.GroundHeight(ground + Vector3.forward * 0.35f)).normalized;

            // Reuse a pool within 3.2m, unless it already holds a holy blade's light.
            int mergeIndex = Count;
            // The first pool within 3.2m (10.24 = 3.2²) is the merge target.
            for (int i = 0; i < Count; i++)
                if ((centers[i] - ground).sqrMagnitude < 10.24f)
                {
                    mergeIndex = i;
                    break;
                }
            // A red value of 0.30 marks a holy pool and 0.115 an ordinary one, so a nearby
            // ordinary torch pool is overwritten by this larger 3.8m pool.
            if (mergeIndex < Count && poolColors[mergeIndex].x > 0.2f) return;
            float radius = 3.8f;
            centers[mergeIndex] = ground;
            poolColors[mergeIndex] = new Vector4(0.30f, 0.19f, 0.055f,
                Mathf.Lerp(0.7f, 1.2f, Strength) * (1f + ignition * 0.6f));
            matrices[mergeIndex] = Matrix4x4.TRS(ground + normal * 0.065f,
                Quaternion.FromToRotation(Vector3.up, normal), new Vector3(radius * 2f, 1f, radius * 2f));
            // Count grows only when the pool was appended rather than merged.
            if (mergeIndex == Count) Count++;
        }
        /// <summary>
        /// The fixed phase step spreads bearers apart. The result stays within 0.84±0.18, that is
        /// 0.66 to 1.02.
        /// </summary>
        public static float Flicker(int id, float time)
        {
            float phase = id * 0.6180339f;
            return 0.84f + 0.11f * Mathf.Sin(time * 7.7f + phase) + 0.07f * Mathf.Sin(time * 13.1f + phase * 2.3f);
        }

        /// <summary>
        /// Fills each slot greedily with the nearest unchosen visible candidate.
        /// </summary>
        public void UpdatePointLights(Camera camera, float time)
        {
            ActivePointLights = 0;
            Array.Clear(lightSelected, 0, lightSelected.Length);
            // With no camera, all candidates count as visible and distances are measured from the
            // origin.
            Vector3 cameraPosition = camera != null ? camera.transform.position : Vector3.zero;
            for (int slot = 0; slot < MaxPointLights; slot++)
            {
                int bestIndex = -1;
                float bestDistance = float.MaxValue;
                for (int i = 0; i < candidateCount; i++)
                {
                    if (lightSelected[i]) continue;
                    if (camera != null)
                    {
                        // Rejects points behind the camera or more than 15% outside the viewport.
                        Vector3 viewport = camera.WorldToViewportPoint(lightCandidates[i]);
                        if (viewport.z < 0f || viewport.x < -0.15f || viewport.x > 1.15f ||
                            viewport.y < -0.15f || viewport.y > 1.15f) continue;
                    }
                    // A holy light within 3.2m of one already chosen is redundant.
                    bool redundant = false;
                    if (candidateHoly[i])
                        for (int selected = 0; selected < candidateCount; selected++)
                        {
                            if (!lightSelected[selected] || !candidateHoly[selected]) continue;
                            if ((lightCandidates[i] - lightCandidates[selected]).sqrMagnitude < 10.24f)
                            {
                                redundant = true;
                                break;
                            }
                        }
                    // Holy blades are ranked as if they were half as far away.
                    float distance = (lightCandidates[i] - cameraPosition).sqrMagnitude / (candidateHoly[i] ? 4f : 1f);
                    // On equal distance the earlier candidate wins.
                    if (!redundant && distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }
                // An empty slot disables its light and zeroes its shader entries.
                if (bestIndex < 0)
                {
                    if (pointLights[slot] != null) pointLights[slot].enabled = false;
                    lightPositions[slot] = lightColors[slot] = Vector4.zero;
                    continue;
                }
                lightSelected[bestIndex] = true;
                ActivePointLights++;
                Light source = pointLights[slot];
                // HideAndDontSave keeps pooled lights out of the hierarchy and saved scenes.
                if (source == null)
                {
                    // Created once per slot and reused on later frames.
                    GameObject holder = new GameObject($"Valeguard pooled torch {slot}");
                    holder.hideFlags = HideFlags.HideAndDontSave;
                    source = holder.AddComponent<Light>();
                    pointLights[slot] = source;
                    source.type = LightType.Point;
                    source.shadows = LightShadows.None;
                    source.renderMode = LightRenderMode.ForcePixel;
                    source.range = 6.8f;
                    source.color = new Color(1f, 0.58f, 0.25f);
                    source.bounceIntensity = 0f;
                }
                Vector4 color = candidateColors[bestIndex];
                bool holy = candidateHoly[bestIndex];
                // Colour and range are rewritten each frame from the chosen candidate.
                source.color = new Color(color.x, color.y, color.z);
                // A touch larger than the 3.8m terrain pool.
                source.range = holy ? 8.4f : 6.8f;
                // Holy lights vary only between 0.92 and 1.0; torches use Flicker.
                float flicker = holy ? 0.96f + 0.04f * Mathf.Sin(time * 6f + lightIds[bestIndex]) :
                    Flicker(lightIds[bestIndex], time);
                source.transform.position = lightCandidates[bestIndex];
                source.intensity = color.w * flicker;
                source.enabled = true;
                Vector3 p = source.transform.position;
                lightPositions[slot] = new Vector4(p.x, p.y, p.z, source.range);
                lightColors[slot] = new Vector4(source.color.r, source.color.g, source.color.b, source.intensity);
            }
            // Tells shaders how many of the 8 published entries are filled.
            Shader.SetGlobalInt("_ValeTorchCount", ActivePointLights);
            Shader.SetGlobalVectorArray("_ValeTorchPositions", lightPositions);
            Shader.SetGlobalVectorArray("_ValeTorchColors", lightColors);
        }

        /// <summary>
        /// Idempotent once the mesh exists. It throws if the shader resource is absent.
        /// </summary>
        public void PrepareResources()
        {
            if (mesh != null) return;
            Shader shader = Resources.Load<Shader>("Art/FriendlyTorchPool");
            if (shader == null) throw new InvalidOperationException("Friendly torch pool shader is missing.");
            material = new Material(shader) { name = "Shared friendly torch pools", enableInstancing = true, hideFlags = HideFlags.HideAndDontSave };
            mesh = new Mesh { name = "Shared friendly torch pool quad", hideFlags = HideFlags.HideAndDontSave };
            // A unit quad centred on the x/z plane, matching the pool matrices' scale.
            mesh.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(-0.5f, 0, 0.5f) };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Returns the number of instanced draws issued: 0 with no pools, otherwise 1.
        /// </summary>
        public int Draw()
        {
            if (Count == 0) return 0;
            PrepareResources();
            properties.Clear();
            properties.SetFloat("_TorchStrength", TorchStrength);
            // The whole 96-entry colour array goes into the block, but only the first Count
            // matrices are drawn.
            properties.SetVectorArray("_PoolLight", poolColors);
            Graphics.DrawMeshInstanced(mesh, 0, material, matrices, Count, properties,
                UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, null,
                UnityEngine.Rendering.LightProbeUsage.Off);
            return 1;
        }
        /// <summary>
        /// Uses Destroy in play mode and DestroyImmediate outside it, where Unity disallows
        /// Destroy. The fade state is left as it is.
        /// </summary>
        public void Dispose()
        {
            if (mesh != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(mesh); else UnityEngine.Object.DestroyImmediate(mesh); }
            if (material != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(material); else UnityEngine.Object.DestroyImmediate(material); }
            mesh = null; material = null; Count = 0;
            ActivePointLights = 0;
            candidateCount = 0;
            for (int i = 0; i < pointLights.Length; i++)
                if (pointLights[i] != null)
                {
                    if (Application.isPlaying) UnityEngine.Object.Destroy(pointLights[i].gameObject);
                    else UnityEngine.Object.DestroyImmediate(pointLights[i].gameObject);
                    pointLights[i] = null;
                }
            // Zeroes the global count so shaders stop reading torch entries.
            Shader.SetGlobalInt("_ValeTorchCount", 0);
        }
    }
}
