/*
 * Builds each wave's enemy army, its spawn timing and its routes, and reveals explored map areas
 * as the council wave advances and squads move. WaveEntries gives the per-kind entries for a wave,
 * and SoloCounts scales them to one player's headcount. RankedComposition copies that headcount
 * once per player, assigns star ranks, adds extra units, shuffles with a per-wave seed and then
 * reorders the list. BuildPacketPlan cuts WaveSize into timed packets of consecutive spawn
 * indices, and RouteAssignments walks those packets to pick a route for each index. A composition
 * and a packet plan therefore only line up when both are built from the same wave and player
 * count.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        private static Entry E(EnemyKind kind, int n) { return new Entry(kind, n); }

        /// <summary>
        /// A non-authoritative reset sets replica, which makes every later RefreshExploration
        /// return at once. Only an authoritative reset refreshes straight away. Clearing
        /// exploredArmyCells makes each squad reveal again on its next refresh.
        /// </summary>
        public void ResetExploration(bool authoritative = true)
        {
            replica = !authoritative;
            Exploration.Reset(authoritative);
            exploredWave = 0;
            nextExplorationRefresh = 0f;
            exploredArmyCells.Clear();
            if (authoritative) RefreshExploration();
        }
        public void RefreshExploration()
        {
            // Nothing is revealed on a replica, on a non-authoritative Exploration, or before the
            // map and its routes exist.
            if (replica || !Exploration.IsAuthoritative || map == null || map.Routes == null) return;
            // The wave is clamped to 1–25 and revealed only when it exceeds the last revealed
            // wave, so each wave reveals once and a lower wave never undoes earlier reveals.
            int cleared = Mathf.Clamp(council.Wave, 1, 25);
            if (cleared > exploredWave)
            {
                Exploration.RevealWave(map, cleared);
                exploredWave = cleared;
            }
            // During combat only living defenders reveal. During council every slotted squad (Slot
            // >= 0) of an active player reveals from its map position. Any other phase reveals no
            // armies.
            if (council.Phase == Phase.Combat)
            {
                foreach (var defender in Defenders)
                    if (defender.Alive) RevealArmyPosition(defender.Squad.Id, defender.Position);
            }
            else if (council.Phase == Phase.Council)
            {
                foreach (var player in council.Players)
                {
                    if (!player.IsActive) continue;
                    foreach (var squad in player.Squads)
                        if (squad.Slot >= 0) RevealArmyPosition(squad.Id, map.GetSquadPosition(squad));
                }
            }
        }
        private void RevealArmyPosition(int squad, Vector3 point)
        {
            // The flat position is snapped to 5-unit cells offset by 240 on x and 330 on z. For
            // example, x=12, z=7 gives column 50 and row 67, so cell = 51*112 + 68 = 5780. The
            // point (-240, -330) gives cell 113.
            int column = Mathf.FloorToInt((point.x + 240f) / 5f);
            int row = Mathf.FloorToInt((point.z + 330f) / 5f);
            int cell = (column + 1) * 112 + row + 1;
            // A squad that stays in its last cell is skipped, so a stationary army does not call
            // RevealArmy on every refresh.
            if (exploredArmyCells.TryGetValue(squad, out int previous) && previous == cell) return;
            exploredArmyCells[squad] = cell;
            Exploration.RevealArmy(point);
        }
        /// <summary>
        /// Players are clamped to 1–4, so the limit runs from 1000 for one player to 1300 for four.
        /// </summary>
        public static int ScheduledPopulationLimit(int players) { return 900 + 100 * Mathf.Clamp(players, 1, 4); }
        /// <summary>
        /// Falls linearly from 1.5 at wave 1 to 1.35 at wave 25.
        /// </summary>
        private static float ArmyPressure(int wave) { return Mathf.Lerp(1.5f, 1.35f, (Mathf.Clamp(wave, 1, 25) - 1) / 24f); }
        /// <summary>
        /// Step function with breaks at waves 4, 7 and 10: 1, 1.1, 1.22, then 1.36.
        /// </summary>
        public static float OutpostPressure(int wave) { return wave < 4 ? 1f : wave < 7 ? 1.1f : wave < 10 ? 1.22f : 1.36f; }
        /// <summary>
        /// A quadratic curve from 1 at wave 1 to 3.4 at wave 25, times both pressures. Wave 1 gives
        /// 1 * 1.5 * 1 = 1.5, and wave 25 gives 3.4 * 1.35 * 1.36 ≈ 6.24.
        /// </summary>
        private static float CampaignScale(int wave) { return (1f + 2.4f * Mathf.Pow((Mathf.Clamp(wave, 1, 25) - 1) / 24f, 2f)) * ArmyPressure(wave) * OutpostPressure(wave); }
        /// <summary>
        /// Zero for one or two players or for wave 4 and below. Three players give a factor of 0.5
        /// and four give 1. The wave factor reaches 1 at wave 10, so four players at wave 7 give 1
        /// * 0.5 = 0.5.
        /// </summary>
        private static float PartyPressure(int wave, int players) { return Mathf.Clamp01((Mathf.Clamp(players, 1, 4) - 2) / 2f) * Mathf.Clamp01((wave - 4) / 6f); }
        public static float EnemyPressureDamageMultiplier(int wave, int players) { return 1f + .15f * PartyPressure(wave, players); }
        /// <summary>
        /// At full party pressure, armored kinds and the FrostDrake gain 45% health and all other
        /// kinds gain 30%.
        /// </summary>
        public static float EnemyPressureHealthMultiplier(EnemyKind kind, int wave, int players) { bool armored = CombatMatchups.EnemyDefense(kind) == DefenseClass.Armored || kind == EnemyKind.FrostDrake; return 1f + (armored ? 0.45f : 0.3f) * PartyPressure(wave, players); }
        /// <summary>
        /// The bonus applies only while WeakpointUntil is later than Elapsed, and it is clamped to
        /// 0–0.26, so the multiplier stays between 1 and 1.26.
        /// </summary>
        public float WeakpointMultiplier(EnemyState enemy) { return enemy != null && enemy.WeakpointUntil > Elapsed ? 1f + Mathf.Clamp(enemy.WeakpointDamageBonus, 0f, 0.26f) : 1f; }
        /// <summary>
        /// Returns one player's count for each entry of WaveEntries, in the same order. Players
        /// only matters through SoloOpeningArrivalMultiplier. A target headcount is computed first
        /// and then shared out in proportion to the entry counts.
        /// </summary>
        private static int[] SoloCounts(int wave, int players)
        {
            wave = Mathf.Clamp(wave, 1, 25);
            var entries = WaveEntries(wave);
            int base1 = 0;
            foreach (var entry in entries) base1 += entry.Count;
            int base2 = 0;
            foreach (var entry in Waves[wave - 1]) base2 += entry.Count;
            // The target comes from the raw Waves table total, so entries that WaveEntries appends
            // change each kind's share but not the headcount.
            int targetBase = Mathf.RoundToInt(base2 * 0.75f * CampaignScale(wave));
            int target;
            // Waves 1–3 use fixed targets. Waves 4–9 take the larger of 1.2 times the scaled base
            // and 230 + 30 per wave past 3, so wave 4 gets at least 260. Later waves use 1.15
            // times the scaled base.
            if (wave <= 3) target = wave == 1 ? 150 : wave == 2 ? 320 : 230;
            else if (wave <= 9) target = Mathf.Max(Mathf.RoundToInt(targetBase * 1.2f), 230 + (wave - 3) * 30);
            else target = Mathf.RoundToInt(targetBase * 1.15f);
            target = Mathf.RoundToInt(target * CannonStageArrivalMultiplier(wave));
            target = Mathf.RoundToInt(target * EarlyExpansionArrivalMultiplier(wave));
            target = Mathf.RoundToInt(target * SoloOpeningArrivalMultiplier(wave, players));
            // The clamp allows at most 1500 and at least one unit per entry, which the per-entry
            // minimum below needs.
            target = Mathf.Clamp(target, entries.Length, 1500);
            int[] counts = new int[entries.Length];
            float[] remainders = new float[entries.Length];
            int assigned = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                // Each entry gets the floor of its proportional share, but never less than 1. With
                // counts 30 and 10 and a target of 101, the shares are 75.75 and 25.25. That
                // assigns 75 and 25, and the one left over goes to the larger remainder, giving 76
                // and 25. If the minimum of 1 pushes assigned past the target, no extra units are
                // handed out.
                float weighted = (float)entries[i].Count / base1 * target;
                counts[i] = Mathf.Max(1, Mathf.FloorToInt(weighted));
                remainders[i] = weighted - counts[i];
                assigned += counts[i];
            }
            for (; assigned < target; assigned++)
            {
                int best = 0;
                for (int i = 1; i < entries.Length; i++)
                    if (remainders[i] > remainders[best]) best = i;
                counts[best]++;
                // Marking the winner's remainder as -1 stops one entry from receiving two of the
                // leftover units.
                remainders[best] = -1f;
            }
            // The fixed intro counts run after the proportional split. Each one moves the
            // difference to or from the largest other entry, so the wave total is kept.
            if (wave == 2) ExactIntroCount(entries, counts, EnemyKind.Orc, 16);
            if (wave == 4)
            {
                ExactIntroCount(entries, counts, EnemyKind.BlightHurler, 2);
                ExactIntroCount(entries, counts, EnemyKind.HuskCarrier, 8);
            }
            if (wave == 5)
            {
                ExactIntroCount(entries, counts, EnemyKind.Phalanx, 16);
                ExactIntroCount(entries, counts, EnemyKind.OrcShaman, 3);
            }
            if (wave == 6) ExactIntroCount(entries, counts, EnemyKind.Wurm, 2);
            if (wave == 6 || wave == 10) ExactIntroCount(entries, counts, EnemyKind.ShadowAssassin, wave == 6 ? 8 : 12);
            // These apply on every wave but change nothing when the kind is not in the entry list.
            ExactIntroCount(entries, counts, EnemyKind.Ram, wave < 16 ? 1 : 2);
            ExactIntroCount(entries, counts, EnemyKind.Warboss, wave == TimberBossWave ? 4 : wave < 21 ? 1 : 2);
            ExactIntroCount(entries, counts, EnemyKind.FrostDrake, wave < RiftBossWave ? 1 : 2);
            ExactIntroCount(entries, counts, EnemyKind.DeathKnight, wave == 12 ? 8 : wave < 18 ? 3 : wave < 24 ? 5 : 8);
            return counts;
        }
        /// <summary>
        /// TimberBossWave uses its own fixed list. Waves below 5 and wave 12 return the table row
        /// unchanged. Every other wave appends skeletons, and from wave 8 also brutes and shamans
        /// (shamans not on wave 9). Assassins are added when weighted, Death Knights from wave 12,
        /// and giants with archers on waves 14, 17, 20, 23 and 25. The list then goes through
        /// RetuneRangedArmy.
        /// </summary>
        private static Entry[] WaveEntries(int wave)
        {
            if (wave == TimberBossWave) return new[] { E(EnemyKind.Orc, 100), E(EnemyKind.Phalanx, 65), E(EnemyKind.OrcBrute, 12), E(EnemyKind.OrcShaman, 24), E(EnemyKind.Warboss, 5), E(EnemyKind.Charger, 18) };
            Entry[] entries = Waves[wave - 1];
            if (wave >= 5 && wave != 12)
            {
                int population = 0; foreach (var entry in entries) population += entry.Count;
                var list = new List<Entry>(entries);
                // The skeleton share comes from the table population and is never below 8.
                list.Add(E(EnemyKind.Skeleton, Mathf.Max(8, Mathf.RoundToInt(population * RangedArmyShare))));
                if (wave >= 8)
                {
                    list.Add(E(EnemyKind.OrcBrute, Mathf.Max(3, Mathf.RoundToInt(population * 0.06f))));
                    if (wave != 9) list.Add(E(EnemyKind.OrcShaman, Mathf.Max(2, Mathf.RoundToInt(population * 0.025f))));
                }
                int assassins = WaveCatalog.ShadowAssassinWeight(wave, population); if (assassins > 0) list.Add(E(EnemyKind.ShadowAssassin, assassins));
                if (wave >= 12) list.Add(E(EnemyKind.DeathKnight, 2));
                if (wave == 14 || wave == 17 || wave == 20 || wave == 23 || wave == 25)
                {
                    list.Add(E(EnemyKind.SkeletonGiant, wave < 20 ? 4 : wave == 25 ? 8 : 6));
                    list.Add(E(EnemyKind.SkeletonArcher, Mathf.Max(12, population / 12)));
                }
                RetuneRangedArmy(list, wave); return list.ToArray();
            }
            return entries;
        }
        /// <summary>
        /// Picks the last entry of the kind and, as donor, the largest other count, taking the
        /// first on ties. With Orc at 20, a target of 16 and a donor at 50, Orc becomes 16 and the
        /// donor 54. If either entry is missing, nothing changes.
        /// </summary>
        private static void ExactIntroCount(Entry[] entries, int[] counts, EnemyKind kind, int number)
        {
            int target = -1, donor = -1;
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].Kind == kind) target = i;
                else if (donor < 0 || counts[i] > counts[donor]) donor = i;
            }
            if (target < 0 || donor < 0) return;
            counts[donor] += counts[target] - number; counts[target] = number;
        }
        /// <summary>
        /// Lists the indices 0–9 that CanyonTerrain reports as active for the wave. The players
        /// argument does not affect the result.
        /// </summary>
        public static int[] ActiveRoutes(int wave, int players)
        {
            var routes = new List<int>();
            for (int i = 0; i < 10; i++) if (CanyonTerrain.IsRouteActive(i, wave)) routes.Add(i);
            return routes.ToArray();
        }
        /// <summary>
        /// Returns one route per spawn index of the composition. Indices come from BuildPacketPlan
        /// for the same wave and players, so a supplied composition must match that plan's length.
        /// </summary>
        public static int[] RouteAssignments(int wave, int players, EnemySpawn[] composition = null)
        {
            var plan = composition ?? RankedComposition(wave, players);
            int[] result = new int[plan.Length];
            var caveFlanks = new List<int>();
            for (int flank = 6; flank < 10; flank++)
                if (CanyonTerrain.IsRouteActive(flank, wave)) caveFlanks.Add(flank);
            int phalanxes = 0, rangedSupport = 0, catapults = 0, skyships = 0, assassins = 0;
            foreach (var packet in BuildPacketPlan(wave, players))
            {
                for (int i = 0; i < packet.Count; i++)
                {
                    int spawn = packet.FirstSpawn + i;
                    var kind = plan[spawn].Kind;
                    // The default route cycles 0–3 by position within the packet.
                    int route = i % 4;
                    // A preset MarchRoute wins over every rule below.
                    if (plan[spawn].MarchRoute >= 0) result[spawn] = plan[spawn].MarchRoute;
                    else
                    {
                    if (kind == EnemyKind.Phalanx)
                    {
                        // Every nine phalanxes share a pairing number. From the fifth slot of a
                        // packet on, the pairing cycles through routes 0–3 and then the active
                        // cave flanks. With flanks 6 and 7, pairing 5 maps to ordered route 5,
                        // which is flank 7.
                        int pairing = phalanxes++ / 9;
                        if (i >= 4)
                        {
                            int orderedRoute = pairing % (4 + caveFlanks.Count);
                            route = orderedRoute < 4 ? orderedRoute : caveFlanks[orderedRoute - 4];
                        }
                    }
                    else if (i >= 4 && caveFlanks.Count > 0 && i % 5 == 4 && kind != EnemyKind.Ram && kind != EnemyKind.Warboss && kind != EnemyKind.FrostDrake && kind != EnemyKind.TimberSiegeTank) route = caveFlanks[(i / 5 + packet.Number - 1) % caveFlanks.Count];
                    // The checks below override any flank choice. Assassins go in groups of four
                    // per road. On wave 12, every kind except assassins uses the wave 12 rule,
                    // including phalanxes. Skyships step by 3 (0, 3, 2, 1), catapults go
                    // round-robin, skeletons take route 4, shamans go round-robin in ranged-army
                    // waves, and brutes and most other shamans take route 5.
                    if (kind == EnemyKind.ShadowAssassin) route = (assassins++ / 4) % 4;
                    else if (wave == 12)
                    {
                        route = i >= 4 && i % 5 == 4 ? 4 : i % 4;
                    }
                    else if (kind == EnemyKind.OrcAirship || kind == EnemyKind.OrcLightGunship)
                        route = (skyships++ * 3) % 4;
                    else if (kind == EnemyKind.OrcCatapult) route = catapults++ % 4;
                    else if (kind == EnemyKind.Skeleton) route = 4;
                    else if (kind == EnemyKind.OrcShaman && HasRangedArmy(wave)) route = rangedSupport++ % 4;
                    else if (kind == EnemyKind.OrcBrute || kind == EnemyKind.OrcShaman && wave != 9) route = 5;
                    result[spawn] = route;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Divides the wave size by the active spawning time, which is the span minus the
        /// breathers. Wave 1 has an 80 s span, three packets and 10 s breathers, so units spawn
        /// over 60 s.
        /// </summary>
        public static float SpawnRate(int wave, int players) { int packets = PacketCount(wave); return WaveSize(wave, players) / (PacketSpawnSpan(wave) - PacketBreather(wave) * (packets - 1)); }
        public static int PacketCount(int wave) { return wave == 2 ? 4 : wave <= 3 ? 3 : wave <= 15 ? 4 : 5; }
        public static float PacketBreather(int wave) { return wave == 2 ? 8f : wave <= 3 ? 10f : wave <= 15 ? 9f : 12f; }
        /// <summary>
        /// Waves 1–3 take 80, 90 and 100 s. Waves 4–15 rise linearly from 105 to 130 s, and waves
        /// 16–25 from 135 to 160 s.
        /// </summary>
        public static float PacketSpawnSpan(int wave)
        {
            wave = Mathf.Clamp(wave, 1, 25);
            // The opening battle is readable: three evenly spaced packets
            // provide hope and recovery without waiting for a huge wave.
            return wave <= 3 ? 70f + wave * 10f
                : wave <= 15 ? Mathf.Lerp(105f, 130f, (wave - 4) / 11f)
                : Mathf.Lerp(135f, 160f, (wave - 16) / 9f);
        }
        /// <summary>
        /// Splits WaveSize across the packets, giving the first total % packets packets one extra
        /// unit, and numbers the spawn indices back to back. Each packet lasts the active time
        /// divided by the packet count. Wave 1 has (80 − 2 * 10) / 3 = 20 s per packet, so packets
        /// run 0–20, 30–50 and 60–80 s. A total of 302 splits into 101, 101 and 100.
        /// </summary>
        public static WavePacket[] BuildPacketPlan(int wave, int players = 2)
        {
            wave = Mathf.Clamp(wave, 1, 25);
            int packets = PacketCount(wave), total = WaveSize(wave, players), start = 0;
            float breather = PacketBreather(wave), duration = (PacketSpawnSpan(wave) - breather * (packets - 1)) / packets;
            var result = new WavePacket[packets];
            for (int p = 0; p < packets; p++)
            {
                int count = total / packets + (p < total % packets ? 1 : 0);
                result[p] = new WavePacket
                {
                    Number = p + 1, FirstSpawn = start, Count = count,
                    StartAt = p * (duration + breather), EndAt = p * (duration + breather) + duration
                };
                start += count;
            }
            return result;
        }
        /// <summary>
        /// The sum of one player's counts times the clamped player count.
        /// </summary>
        public static int WaveSize(int wave, int players = 2) { int total = 0; foreach (int c in SoloCounts(wave, players)) total += c; return total * Mathf.Clamp(players, 1, 4); }
        /// <summary>
        /// Zero before wave 6. Waves 6–9 climb from 4% by 1.5% per wave, and waves 10–25 rise
        /// linearly from 10% to 32%.
        /// </summary>
        private static float VeteranShare(int wave)
        {
            return wave < 6 ? 0f : wave < 10 ? 0.04f + (wave - 6) * 0.015f : Mathf.Lerp(.10f, .32f, (Mathf.Clamp(wave, 10, 25) - 10) / 15f);
        }
        /// <summary>
        /// Zero before TimberBossWave, then rising from 1% to 3.5% over seven waves. Mathf.Lerp
        /// clamps, so it holds at 3.5% after that.
        /// </summary>
        private static float ChampionShare(int wave)
        {
            return wave < TimberBossWave ? 0f : Mathf.Lerp(0.01f, 0.035f, (Mathf.Clamp(wave, TimberBossWave, 25) - TimberBossWave) / 7f);
        }
        /// <summary>
        /// Builds the wave briefing by joining text segments. Wave 12 returns early with its own
        /// layout. Every other wave appends the rank, outpost, ranged, cave, threat and
        /// packet-timing segments in a fixed order.
        /// </summary>
        public static string Forecast(int wave, int players = 2)
        {
            wave = Mathf.Clamp(wave, 1, 25);
            string rankClue = wave == 1 ? " | RANKS: 1★ host" : wave == 2
                ? " | RANKS: 16 two-star Orc escorts per commander lead the four swarms" : wave == 3
                ? " | RANKS: two 2★ Orc elites per commander join the 1★ host"
                : wave >= TimberBossWave ? " | RANKS: 1★ host, 2★ veterans and rare 3★ champions — focus elite threats" : " | RANKS: 1★ host with growing 2★ veteran cohorts";
            if (wave == 12)
            {
                // The regular invasion retains four road packets while the
                // undead honor guard creates a deliberately larger fifth crypt
                // event.
                return Clues[wave - 1] + rankClue + " | FOUR MAIN ROADS + CRYPT: skeleton screens protect drawn-bow archers; Ossuary Giants and Death Knights threaten nearby garrisons. Defenders intercept their advance. | CYAN: ground paths | " + PacketCount(wave) + " PACKETS across " + Mathf.RoundToInt(PacketSpawnSpan(wave)) + "s; " + PacketBreather(wave) + "s breathers";
            }
            string outpostClue = wave == 7 ? " | OUTPOST STEP: stronger reinforcements arrive; field upgraded formations"
                : wave == 10 ? " | OUTPOST STEP: another reinforcement surge; level and diversify the army"
                : wave == 4 ? " | OUTPOST EXPANSION: a smaller carrier escort introduces parasites while you establish your forward defense" : "";
            // The first matching branch wins, so a ranged-army wave never shows the later brute
            // and shaman text.
            string rangedClue = HasRangedArmy(wave) ? " | GRAVEYARD + ORC CAMP: skeletal levies and armored brutes join from the side trails"
                : wave >= 8 ? " | GRAVEYARD + ORC CAMP: skeletons, armored brutes and healing shamans join. Interrupt brute cleaves; anti-heal counters shamans"
                : wave >= 5 ? " | GRAVEYARD: skeletons rise along the crypt trail" : "";
            string caveFlankClue = wave >= 10 ? " | FOUR CAVE FLANKS OPEN: Mossroot, Highwater, Ashfang and Blightscar"
                : wave >= 7 ? " | CAVE FLANKS: Mossroot and Highwater" : wave >= 4
                ? " | MOSSROOT CAVE OPENS: watch the marked western earthen approach" : "";
            string clue = Clues[wave - 1] + rankClue + outpostClue + rangedClue + caveFlankClue
                + (TimberSiegeCount(wave) > 0 ? " | IRONWOOD DREADNOUGHT: slow armored cannon; marked hilltop bombardment, interrupt the wind-up" : "")
                + (wave >= 12 ? " | DEATH KNIGHTS: life drain and fear coils; holy troops resist fear" : "")
                + (WaveCatalog.ShadowAssassinWeight(wave, 100) > 0 ? " | SHADOW ASSASSINS: charged hill-jump ambushers; protect ranged squads" : "")
                + CoopSpecialistHint(wave, players) + MarchingHint(wave) + RangedArmyHint(wave)
                + (OrcAirshipCount(wave) > 0 ? " | ORC AIRSHIPS: " + OrcAirshipCount(wave) + " transports drop raiders behind defended lines. Reserve anti-air coverage." : "")
                + (BlackwakeWave(wave) ? " | THE BLACKWAKE: ashland fissures reveal an ancient infection. Black meteors mark a landing before bursting into parasites. Infected infantry have stabbing tendrils; a troll's second head fires black orbs. Kill rift horrors by attacking their anchoring tentacles. Late incursions include corrupted Vanguards and Rangers." : "")
                + FlankThreatHint(wave)
                + " | CYAN: ground paths; VIOLET: sweeping air approaches"
                + " | " + PacketCount(wave) + " PACKETS across " + Mathf.RoundToInt(PacketSpawnSpan(wave)) + "s; " + PacketBreather(wave) + "s breathers";
            return clue;
        }
        /// <summary>
        /// Non-zero only on waves 8–11 with three or more players. Four players get 3% at wave 8,
        /// rising to 5.25% at wave 11, and three players get half of that.
        /// </summary>
        public static float CoopSpecialistShare(int wave, int players)
        {
            return wave < 8 || wave >= 12 ? 0f
                : Mathf.Clamp01((players - 2f) / 2f) * (0.03f + (wave - 8) * 0.0075f);
        }
        public static string CoopSpecialistHint(int wave, int players)
        {
            return CoopSpecialistShare(wave, players) <= 0f ? ""
                : " | CO-OP ESCORTS: shielded guards, shamans, blight hurlers and shadow assassins replace some fodder; protect the firing line";
        }
        /// <summary>
        /// Replaces fodder in list order without changing the army size. The budget is the floor of
        /// eligible fodder times the share. The kind cycles brute, brute, phalanx, shaman,
        /// assassin, and every fourth replacement gets 2 stars. This runs before the shuffle, so
        /// the replaced slots get scattered.
        /// </summary>
        private static void AddCoopSpecialists(List<EnemySpawn> army, int wave, int players)
        {
            float share = CoopSpecialistShare(wave, players);
            if (share <= 0f) return;
            int eligible = 0;
            foreach (var spawn in army) if (CoopFodder(spawn.Kind)) eligible++;
            int budget = Mathf.FloorToInt(eligible * share), added = 0;
            for (int i = 0; i < army.Count && added < budget; i++)
            {
                if (!CoopFodder(army[i].Kind)) continue;
                var kind = added % 5 < 2 ? EnemyKind.OrcBrute : added % 5 == 2 ? EnemyKind.Phalanx
                    : added % 5 == 3 ? EnemyKind.OrcShaman : EnemyKind.ShadowAssassin;
                int star = added % 4 == 3 ? 2 : 1;
                army[i] = new EnemySpawn(kind, star);
                added++;
            }
        }
        private static bool CoopFodder(EnemyKind kind)
        {
            return kind == EnemyKind.Orc || kind == EnemyKind.Skitterer || kind == EnemyKind.Wolf;
        }
        /// <summary>
        /// Keeps the order of RankedComposition, so its indices match the packet and route plans.
        /// </summary>
        public static EnemyKind[] Composition(int wave, int players = 2)
        {
            var ranked = RankedComposition(wave, players);
            var result = new EnemyKind[ranked.Length];
            for (int i = 0; i < ranked.Length; i++) result[i] = ranked[i].Kind;
            return result;
        }
        /// <summary>
        /// Expands one player's counts into per-player copies with star ranks, adds the extra
        /// units, keeps one boss, shuffles, then reorders for packet openings and the arrangement
        /// passes.
        /// </summary>
        public static EnemySpawn[] RankedComposition(int wave, int players = 2)
        {
            wave = Mathf.Clamp(wave, 1, 25); players = Mathf.Clamp(players, 1, 4);
            int[] counts = SoloCounts(wave, players);
            var entries = WaveEntries(wave);
            var units = new List<EnemySpawn>();
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                int soloCount = counts[i];
                // Within each copy, the first units are 3-star, the next are 2-star and the rest
                // are 1-star. A solo count of 50 with a 10% veteran share and no champions gives 5
                // two-stars and 45 one-stars per player.
                int three = Mathf.FloorToInt(soloCount * ChampionShare(wave));
                int two = Mathf.FloorToInt(soloCount * VeteranShare(wave));
                if (wave == 2 && entry.Kind == EnemyKind.Orc) two = soloCount;
                if (wave == 3 && entry.Kind == EnemyKind.Orc) two = 2;
                if (wave == 4 && entry.Kind == EnemyKind.HuskCarrier) two = 1;
                if (wave == 5 && entry.Kind == EnemyKind.Phalanx) two = 2;
                bool armorAssignment = CombatMatchups.EnemyDefense(entry.Kind) == DefenseClass.Armored || entry.Kind == EnemyKind.ShadowAssassin || entry.Kind == EnemyKind.OrcShaman || entry.Kind == EnemyKind.BlightHurler;
                // From wave 7 with three or more players, armored-type entries promote 1-star
                // units to 2 stars. The number promoted is the ceiling of 6% of the total times
                // PartyPressure, capped at the units still at 1 star, and the earliest copies are
                // promoted first.
                int armorBudget = wave >= 7 && players >= 3 && armorAssignment ? Mathf.Min(soloCount * players - (three + two) * players, Mathf.CeilToInt(soloCount * players * 0.06f * PartyPressure(wave, players))) : 0;
                for (int copy = 0; copy < players; copy++) for (int n = 0; n < soloCount; n++)
                {
                    int star = n < three ? 3 : n < three + two ? 2 : 1;
                    if (star == 1 && armorBudget > 0) { star = 2; armorBudget--; }
                    units.Add(new EnemySpawn(entry.Kind, star));
                }
            }
            // Wave 12 keeps its composition and only receives Blackwake troops.
            if (wave != 12) { AddCoopSpecialists(units, wave, players); AddTimberSiegeTanks(units, wave); AddOrcCatapults(units, wave); AddOrcAirships(units, wave); AddLightGunships(units, wave); }
            AddBlackwakeTroops(units, wave);
            // A boss wave is one bounded authored encounter, not a recurring
            // monster per party. Keep the designed one-Warboss composition
            // independent of player count and remove any generic extra.
            if (wave == 6)
            {
                // The first Warboss is kept. Any later one becomes a 1-star Orc, so the count does
                // not change.
                bool foundBoss = false;
                for (int i = 0; i < units.Count; i++)
                {
                    if (units[i].Kind != EnemyKind.Warboss) continue;
                    if (foundBoss) units[i] = new EnemySpawn(EnemyKind.Orc, 1);
                    else foundBoss = true;
                }
            }
            // A shuffled army gives every mixed packet lane/catapult/brute
            // signals while preserving the authored totals.
            var random = new System.Random(9201 + wave);
            for (int i = units.Count - 1; i > 0; i--)
            {
                // Fisher–Yates: each slot swaps with a random slot at or before it.
                int j = random.Next(i + 1);
                var unit = units[i]; units[i] = units[j]; units[j] = unit;
            }
            // Wave 2 intentionally opens as a four-volley Orc swarm before the
            // commander's economy begins.  Replace the opening four packets with
            // two-star Orc escorts while leaving the critter pressure later.
            if (wave == 2)
            {
                // Fills the first 4 * players slots of each packet with Orcs in shuffled order and
                // all other slots with the remaining units.
                var escorts = new Queue<EnemySpawn>(); var others = new Queue<EnemySpawn>();
                foreach (var unit in units) if (unit.Kind == EnemyKind.Orc) escorts.Enqueue(unit); else others.Enqueue(unit);
                foreach (var packet in BuildPacketPlan(wave, players))
                    for (int i = 0; i < packet.Count; i++)
                        units[packet.FirstSpawn + i] = i < 4 * players ? escorts.Dequeue() : others.Dequeue();
            }
            // The Wurm is a late finale signal, not a first-wave threat.
            if (wave == 3 || wave == 4 || wave == 6)
            {
                // frontSpawns is the first index of the last packet. Flagged units from earlier
                // packets are swapped with unflagged units taken from the end of the army:
                // BlightHurlers on wave 4, 2-stars on wave 3, and Wurms on wave 6.
                int frontSpawns = BuildPacketPlan(wave, players)[PacketCount(wave) - 1].FirstSpawn;
                int back = units.Count - 1;
                for (int front = 0; front < frontSpawns; front++)
                {
                    if (!(wave == 4 ? units[front].Kind == EnemyKind.BlightHurler : wave == 3 ? units[front].Star == 2 : units[front].Kind == EnemyKind.Wurm)) continue;
                    while (back >= frontSpawns && (wave == 4 ? units[back].Kind == EnemyKind.BlightHurler : wave == 3 ? units[back].Star == 2 : units[back].Kind == EnemyKind.Wurm)) back--;
                    var swap = units[back]; units[back--] = units[front]; units[front] = swap;
                }
            }
            // Keeps branch units out of each packet's first four slots by swapping each one with
            // the first non-branch unit later in the same packet. If there is none, it stays.
            foreach (var packet in BuildPacketPlan(wave, players))
                for (int offset = 0; offset < 4; offset++)
                {
                    int index = packet.FirstSpawn + offset;
                    if (!BranchEnemy(units[index].Kind)) continue;
                    for (int j = packet.FirstSpawn + 4; j < packet.FirstSpawn + packet.Count; j++)
                        if (!BranchEnemy(units[j].Kind)) { var swap = units[index]; units[index] = units[j]; units[j] = swap; break; }
                }
            // These passes run in this order on the same list after the packet fixes.
            ArrangeRangedArmyScreens(units, wave, players);
            ArrangeMarchingAssaults(units, wave, players);
            ArrangeBlightAssaults(units, wave, players);
            ArrangeUndeadAssault(units, wave, players);
            ArrangeInvasion(units, wave, players);
            ArrangeAssassinPacks(units, wave, players);
            return units.ToArray();
        }
        /// <summary>
        /// These are the kinds RouteAssignments sends to routes 4 or 5, or round-robin in the case
        /// of shamans.
        /// </summary>
        private static bool BranchEnemy(EnemyKind kind)
        {
            return kind == EnemyKind.Skeleton || kind == EnemyKind.OrcBrute || kind == EnemyKind.OrcShaman;
        }
        public static float EnemyVisualScale(int star) { return star >= 3 ? 1.38f : star == 2 ? 1.18f : 1f; }
        /// <summary>
        /// Kinds not listed pay 12.
        /// </summary>
        public static int BountyUnits(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Troll:
                case EnemyKind.HuskCarrier: return 120;
                case EnemyKind.Phalanx:
                case EnemyKind.Charger:
                case EnemyKind.Wurm:
                case EnemyKind.OrcBrute:
                case EnemyKind.OrcShaman:
                case EnemyKind.ShadowAssassin: return 120;
                case EnemyKind.BlightHurler: return 600;
                case EnemyKind.DeathKnight: return 480;
                case EnemyKind.SkeletonArcher: return 36;
                case EnemyKind.FallenRanger: return 36;
                case EnemyKind.BlackwakeThrall: return 120;
                case EnemyKind.FallenVanguard: return 120;
                case EnemyKind.RiftHorror: return 1200;
                case EnemyKind.SkeletonGiant: return 240;
                case EnemyKind.OrcWarAirship: return 1200;
                case EnemyKind.OrcLightGunship: return 360;
                case EnemyKind.OrcAirship:
                case EnemyKind.OrcCatapult: return 600;
                case EnemyKind.Ram:
                case EnemyKind.TimberSiegeTank: return 960;
                case EnemyKind.Warboss: return 1200;
                case EnemyKind.FrostDrake: return 1800;
                default: return 12;
            }
        }
        // Melee units keep their original close engagement ranges. Ranged
        // units can defend the squad when an enemy reaches their authored
        // range, but they do not roam after distant targets.
        public static bool IsMelee(UnitKind kind) { return CouncilModel.Definitions[(int)kind].IsMelee; }
        public static bool IsFriendlyFlying(UnitKind kind) { return kind == UnitKind.DwarfGyrocopter; }
        /// <summary>
        /// Melee aggro is the defined radius plus 3, but at least 7.5. Ranged aggro is the unit's
        /// range, or 32 for the gyrocopter, scaled by the wave's friendly range multiplier.
        /// </summary>
        public static float AggroRadius(UnitKind kind, int wave = 1) { return IsMelee(kind) ? Mathf.Max(7.5f, CouncilModel.Definitions[(int)kind].AggroRadius + 3f) : (IsFriendlyFlying(kind) ? 32f : CouncilModel.Definitions[(int)kind].Range) * WaveCatalog.FriendlyRangeMultiplier(wave); }
        /// <summary>
        /// Other units use the wave 1 aggro radius plus 5.
        /// </summary>
        public static float LeashRadius(UnitKind kind) { return kind == UnitKind.DwarfGyrocopter ? 40f : kind == UnitKind.ScoutBrigade ? 38f : AggroRadius(kind) + 5f; }
        /// <summary>
        /// Ranged units on high ground gain 4 before the wave multiplier is applied. Melee range is
        /// never scaled.
        /// </summary>
        public static float EffectiveRange(UnitKind kind, int wave, bool highGround = false, float bonus = 0f) { var definition = CouncilModel.Definitions[(int)kind]; return (definition.Range + bonus + (!definition.IsMelee && highGround ? 4f : 0f)) * (definition.IsMelee ? 1f : WaveCatalog.FriendlyRangeMultiplier(wave)); }
        public static int MemberCount(UnitKind kind, int star) { return CouncilModel.MemberCount(kind, star); }
        /// <summary>
        /// Ignores height and measures on the x–z plane only.
        /// </summary>
        public static float FlatDistance(Vector3 a, Vector3 b) { return Mathf.Sqrt(FlatSqr(a, b)); }
        private static float FlatSqr(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }
        /// <summary>
        /// A defender counts as on high ground when the ground height at its position exceeds 1.5.
        /// </summary>
        public float Range(DefenderState d) { return EffectiveRange(d.Squad.Kind, council.Wave, map.GroundHeight(d.Position) > 1.5f, d.RangeBonus); }
    }
}
