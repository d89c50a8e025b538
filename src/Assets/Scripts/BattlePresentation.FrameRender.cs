/*
 * Builds each frame's picture of the battle by collecting instance matrices and particles into the
 * batches the other parts of the class own, then submitting them in one pass. Render clears all
 * batches and the per-frame counters, chooses a clock and pose source, and collects friendly
 * squads, enemies, physics debris, effects, mines, area spells, scars and the placement ghost.
 * Only then does it issue the draws. The clear has to come first, because every helper only
 * appends to shared lists. The counters reset here cap how many detailed effects and accents are
 * drawn in one frame.
 */
using UnityEngine;

namespace Pritanor
{
    // The per-frame draw: troops, enemies, corpses, effects and the placement ghost are gathered into the
    // instance groups and particle batches of the other parts, then submitted in one pass.
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Per-frame counts, each checked against its own Max… cap, so only the first few effects
        /// or accents of a kind get the detailed draw. Render zeroes them at the start of every
        /// frame.
        /// </summary>
        int detailedSiege, detailedSapper, detailedSupport, shadowSteps, darkAccents;

        public void Render(CouncilModel council, CanyonTerrain map, BattleSimulation battle, SquadState placing, Vector3 point, bool allowed)
        {
            // These statistics are only ever added to during the frame, so they must start from
            // zero here.
            LastInstances = LastDrawCalls = LastCulledModels = 0;
            LastSubmittedTriangles = LastUnculledModelTriangles = 0;
            detailedSiege = detailedSapper = detailedSupport = shadowSteps = darkAccents = 0;
            friendlyTorchBearers = enemyTorchBearers = 0;
            lightingTerrain = map;
            // Clients draw the buffered, interpolated replica poses; the host draws its own simulation.
            replicaView = snapshotView != null && !snapshotView.IsHost ? snapshotView.Presentation : null;
            Camera camera = viewCamera != null ? viewCamera : Camera.main;
            // Frustum planes are computed only when culling is enabled and a camera exists.
            // Otherwise frustumReady stays false and no frustum test can run.
            frustumReady = EnableCameraCulling && camera != null;
            if (frustumReady) GeometryUtility.CalculateFrustumPlanes(camera, viewPlanes);
            foreach (var group in groups) group.Clear();
            foreach (var group in motionGroups) group.Clear();
            foreach (var group in ownerGroups) group.Clear();
            foreach (var group in particles) group.Clear();
            ghostInstances.Clear();
            torchCohorts.Clear();
            BeginFrostFrame();
            BeginGraveRiseFrame();
            BeginGyrocopterCrashFrame();
            // A new wave drops every cached track, facing, downed pose, ascent and crash, so
            // motion smoothing never blends a unit from the previous wave into this one.
            if (motionWave != council.Wave)
            {
                motionWave = council.Wave;
                motionTracks.Clear(); shownFacings.Clear(); downedPoses.Clear(); dawnAscents.Clear();
                ResetGyrocopterCrashes();
            }
            // A client reads its clock from the replica at the current unscaled time, so attack
            // windows and effect timing line up with the interpolated poses it draws.
            float elapsed = replicaView != null ? replicaView.Elapsed(Time.unscaledTime) : battle.Elapsed;
            nightLights.BeginFrame(council.Wave, Time.deltaTime);

            // In combat or defeat the simulated defenders are drawn with live position, facing,
            // health and members. In any other phase the deployed squads stand at their planned
            // spots, facing 180° at full health.
            if (council.Phase == Phase.Combat || council.Phase == Phase.Defeat)
                foreach (DefenderState defender in battle.Defenders)
                {
                    if (defender.Squad != null)
                        DrawSquad(defender.Squad, defender.Position, defender.Facing, defender.Health, defender.Members, elapsed);
                }
            else
                foreach (SquadState squad in council.DeployedSquads()) DrawSquad(squad, map.GetSquadPosition(squad), 180f, 1f);
            foreach (EnemyState enemy in battle.Enemies) DrawEnemy(enemy, map, elapsed);
            // Physics advances before its bodies are read. A body with a negative Model is a loose
            // fragment and becomes a cube particle in its colour batch; any other body is a corpse
            // model, with its arrows redrawn.
            destruction.Update(council, map, battle, Time.deltaTime);
            foreach (DestructionPhysics.Body body in destruction.Bodies)
            {
                if (!FogOfWarPresentation.IsVisible(body.Position)) continue;
                if (body.Model < 0) { Particle(body.Color, body.Position, Vector3.one * body.Size, body.Rotation); continue; }
                AddModel(body.Model, body.Star, body.Position, body.Rotation, body.Size, Vector4.zero);
                DrawCorpseArrows(body, body.Size, elapsed);
            }
            foreach (BattleEffect effect in battle.Effects) DrawEffect(effect, map, elapsed);
            foreach (FrozenArea patch in battle.FrozenAreas) DrawFrozenGround(patch, map);
            foreach (BlastMine mine in battle.Mines)
            {
                if (!FogOfWarPresentation.IsVisible(mine.Position)) continue;
                Particle(11, mine.Position + Vector3.up * .08f, new Vector3(.42f, .14f, .42f));
                Particle(10, mine.Position + Vector3.up * .2f, Vector3.one * .08f);
            }
            DrawSpellAreas(battle, map);
            DrawBurns(battle, camera);
            DrawBossTelegraphs(battle, map, elapsed);
            DrawAirshipCrashes(battle, elapsed);
            groundScars.Update(map, council.Wave, elapsed, battle.Effects, battle.Running);
            // The ghost is collected with everything else but drawn last, in its own material.
            if (placing != null) DrawPlacementGhost(placing, map, point);

            // Submission starts only after collection is complete: animated groups first, then
            // each non-empty particle batch as cubes.
            for (int group = 0; group < groups.Length; group++) DrawAnimated(group);
            for (int i = 0; i < particles.Length; i++) if (particles[i].Count > 0) Draw(cube, particleMaterials[i], particles[i]);
            DrawGraveRiseVisuals();
            DrawFrostVisuals();
            DrawAirshipFragmentMeshes();
            // ghostInstances is filled only when placing is non-null, so placing is set whenever
            // this draw runs. The material shows whether the spot is allowed.
            if (ghostInstances.Count > 0) Draw(RankMesh((int)placing.Kind, placing.Star), allowed ? ghostGood : ghostBad, ghostInstances);
            LastDrawCalls += groundScars.Draw();
            nightLights.UpdatePointLights(camera, Time.time);
            LastDrawCalls += nightLights.Draw();
        }

        // The squad being placed follows the pointer as its formation, facing the enemy like a deployed squad.
        void DrawPlacementGhost(SquadState squad, CanyonTerrain map, Vector3 point)
        {
            int count = CouncilModel.MemberCount(squad.Kind, squad.Star);
            float scale = FriendlyScale(squad.Star);
            Quaternion frame = Quaternion.Euler(0f, 180f, 0f);
            for (int m = 0; m < count && ghostInstances.Count < 7; m++)
            {
                Vector3 p = point + frame * BattleSimulation.MemberOffset(m, count, squad.Kind);
                p.y = map.GroundHeight(p) + (squad.Kind == UnitKind.DwarfGyrocopter ? 7f : 0f);
                ghostInstances.Add(Matrix4x4.TRS(p, frame, Vector3.one * scale));
            }
        }

        void DrawEnemy(EnemyState e, CanyonTerrain map, float elapsed)
        {
            // Dead, shadow-concealed or fogged enemies are not drawn at all. A burrowed enemy
            // shows only its trail, and an enemy still emerging from a grave is drawn by
            // DrawGraveEmergence in place of its body.
            if (!e.Alive || e.ShadowConcealed || !FogOfWarPresentation.IsVisible(e.Position)) return;
            if (e.Burrowed) { DrawBurrowTrail(e, map); return; }
            // The model index follows the friendly models. Negating the id keeps enemy keys below
            // zero, so id 5 becomes key -6.
            int model = FriendlyCount + (int)e.Kind, id = -e.Id - 1;
            float scale = EnemyBodyScale(e.Kind) * BattleSimulation.EnemyVisualScale(e.Star) * Mathf.Max(1f, e.ContractScale);
            if (DrawGraveEmergence(e, scale, elapsed)) return;
            Vector3 shown = PresentationPosition(id, e.Position);
            bool attacking = e.AttackUntil > elapsed;
            // While an attack is running (AttackUntil ahead of elapsed), the body turns toward
            // AttackFacing rather than its walking facing.
            float facing = ShownFacing(id, PresentationFacing(id, attacking ? e.AttackFacing : e.Facing), attacking, Time.deltaTime);
            Vector4 motion = Motion(id, shown, e.AttackUntil, elapsed, e.Health / Mathf.Max(1f, e.MaxHealth));
            Vector3 body = shown;
            // Dark-army actors may shift the body position and the motion vector by reference
            // before any kind-specific detail is drawn from them.
            DrawDarkArmyActor(e, shown, elapsed, ref body, ref motion);
            switch (e.Kind)
            {
                case EnemyKind.OrcAirship: DrawOrcAirshipWarning(e, map, elapsed); DrawOrcAirshipDetails(e, body, facing, scale, elapsed); break;
                case EnemyKind.OrcWarAirship: DrawWarAirshipWarning(e, map, elapsed); DrawWarAirshipDetails(e, body, facing, scale, elapsed); break;
                case EnemyKind.OrcLightGunship: DrawLightGunship(e, body, facing, scale, elapsed); break;
                case EnemyKind.OrcCatapult: DrawOrcCatapultWarning(e, map, elapsed); DrawOrcCatapultLoad(e, body, facing, scale, elapsed, ref motion); break;
                case EnemyKind.TimberSiegeTank: DrawTimberSiegeWarning(e, map, elapsed); DrawTimberBossGuns(body, facing, scale); break;
                case EnemyKind.SkeletonGiant: if (e.ChannelUntil > elapsed) DrawUndeadWindup(e, elapsed); break;
            }
            if (e.CreaturePhase == BattleSimulation.AirDropPhase) DrawAirDropRopes(e, body, elapsed);
            Quaternion turn = DarkArmyBodyTurn(e, facing, elapsed);
            // The post-increment counts every Blackwake actor in the frame, but only the first
            // MaxDarkArmyAccents get accents. A RiftHorror is drawn only through this path, never
            // as a body model.
            if (e.Kind == EnemyKind.RiftHorror || e.Kind == EnemyKind.BlackwakeThrall || e.BlackwakeInfected)
                DrawBlackwakeActor(e, body, scale, elapsed, darkAccents++ < MaxDarkArmyAccents);
            if (e.Kind != EnemyKind.RiftHorror) AddModel(model, e.Star, body, turn, scale, motion);
            DrawShieldArrows(e, body, turn, scale, motion, elapsed);
            DrawBodyArrows(e, body, turn, scale, elapsed, motion);
            DrawEnemyFrost(e, body, scale, elapsed);
            // Ironroot roots hold their targets completely (a full slow).
            if (e.SlowUntil > elapsed && e.SlowFraction >= BattleSimulation.IronrootSlow) DrawRootBindings(body, scale, elapsed);
            // A torch-bearing enemy carries a torch placed at the top of its mesh bounds and
            // lights a pool of radius 2.7 on the ground.
            if (RegisterEnemyTorch(e))
            {
                DrawCarriedTorch(body, turn, meshes[model].bounds.max.y, scale, id);
                nightLights.AddPool(map, body, 2.7f);
            }
        }

        void DrawEffect(BattleEffect e, CanyonTerrain map, float elapsed)
        {
            // Deaths become corpses (DestructionPhysics) and airship crashes, not effect particles.
            if (e.Type == (int)EffectType.Death || e.MaxLife <= 0f) return;
            if (!FogOfWarPresentation.IsVisible(e.To) && !FogOfWarPresentation.IsVisible(e.From)) return;
            // t is progress from 0 at spawn to 1 at expiry, clamped.
            float t = Mathf.Clamp01(1f - e.Life / e.MaxLife);
            int kind = e.SourceKind, enemy = kind - FriendlyCount;
            // The order of the checks below decides which drawer claims an effect. A capped
            // support or sapper effect that is over its cap is not drawn at all.
            if (IsHealingEffect(e)) { if (detailedSupport++ < MaxDetailedSupportEffects) DrawHealing(e, t); return; }
            if (kind == (int)UnitKind.Ironbound || kind == (int)UnitKind.Dawnwarden) { DrawChampionRecruitEffect(e, t); return; }
            if (kind == (int)UnitKind.IronrootAncient || kind == (int)UnitKind.TempestArchon) { DrawLegendaryEffect(e, t, map); return; }
            if (kind == (int)UnitKind.AetherColossus && e.SequenceIndex == BattleSimulation.AetherReticleSequence) { DrawAetherReticle(e, t); return; }
            if (kind == (int)UnitKind.AetherColossus && e.Type == (int)EffectType.Explosion) { DrawAetherBurst(e, t); return; }
            if (kind == (int)UnitKind.DwarfEngineer && e.IsAbility) { if (detailedSupport++ < MaxDetailedSupportEffects) DrawOverclock(e, t); return; }
            if (kind == (int)UnitKind.Ranger && e.SequenceIndex >= BattleSimulation.RangerFlightSequence
                && e.SequenceIndex <= BattleSimulation.RangerMissSequence) { DrawRangerArrow(e, t, map); return; }
            if (kind == (int)UnitKind.WyrmBane) { DrawWyrmBolt(e, t); return; }
            bool siege = kind == (int)UnitKind.BombardCannon || kind == (int)UnitKind.MortarBattery || kind == (int)UnitKind.DwarfGyrocopter && e.IsAbility;
            // A siege effect over the cap is not dropped. It falls through to the generic
            // projectile or impact paths below.
            if (siege && detailedSiege++ < MaxDetailedSiegeEffects)
            {
                if (e.Type == (int)EffectType.Projectile) DrawSiegeFlight(e, t); else DrawSiegeImpact(e, t);
                return;
            }
            if (kind == (int)UnitKind.Sapper && e.Type == (int)EffectType.Explosion)
            { if (detailedSapper++ < MaxDetailedSapperEffects) DrawSapperImpact(e, t); return; }
            // Ability effects from this source kind stop being drawn once MaxShadowStepEffects
            // have been shown this frame. Those under the cap continue down the chain.
            if (kind == FriendlyCount + 17 && e.IsAbility && shadowSteps++ >= MaxShadowStepEffects) return;
            if (e.SequenceIndex == BattleSimulation.BossMeleePhase) { DrawBossMeleeImpact(e); return; }
            if (e.SequenceIndex >= BattleSimulation.BlackwakeOrbSequence && e.SequenceIndex <= BattleSimulation.BlackwakeLashSequence
                || enemy == (int)EnemyKind.RiftHorror || enemy == (int)EnemyKind.BlackwakeThrall) { DrawBlackwakeEffect(e, t); return; }
            if (DarkArmyEffect(e)) { DrawDarkArmyEffect(e, t); return; }
            switch (enemy)
            {
                case (int)EnemyKind.TimberSiegeTank: DrawTimberSiegeProjectile(e, t); return;
                case (int)EnemyKind.OrcCatapult: DrawOrcCatapultProjectile(e, t); return;
                case (int)EnemyKind.OrcWarAirship: case (int)EnemyKind.OrcLightGunship: DrawWarAirshipEffect(e, t); return;
                // Only orc airship effects of size 5 or more get the burst. Smaller ones fall
                // through to the generic handling.
                case (int)EnemyKind.OrcAirship: if (e.Size >= 5f) { DrawOrcAirshipBurst(e); return; } break;
                case (int)EnemyKind.SkeletonArcher: case (int)EnemyKind.SkeletonGiant: case (int)EnemyKind.FallenRanger: DrawUndeadEffect(e, t); return;
                case (int)EnemyKind.Wurm: if (e.Type == (int)EffectType.Explosion) DrawWurmEruption(e.To, t); return;
                case (int)EnemyKind.BlightHurler: DrawEnemyMissile(e, t, EnemyKind.BlightHurler); return;
            }
            if (e.Type == (int)EffectType.Projectile) { DrawProjectile(e, t, EffectColor(e.Color)); return; }
            if (DrawSpellImpact(e, t)) return;
            // Any other impact: a small burst in the effect's own colour, sized by its radius.
            int color = EffectColor(e.Color); float radius = Mathf.Max(.5f, e.Size) * t;
            // Explosions get 12 particles, every third one in batch 10, and other impacts get 6.
            // Spacing them by the golden angle (about 2.4 rad) spreads them around the ring
            // without lining up. They rise and fall with sin(tπ) and shrink to nothing as t
            // reaches 1.
            for (int i = 0; i < (e.Explosion ? 12 : 6); i++)
            {
                float angle = i * 2.39996f;
                Particle(e.Explosion && i % 3 == 0 ? 10 : color, e.To + new Vector3(Mathf.Cos(angle) * radius,
                    .2f + Mathf.Sin(t * Mathf.PI) * .4f, Mathf.Sin(angle) * radius), Vector3.one * .14f * (1f - t));
            }
        }

        // The particle batch (4-13, the effect palette) whose colour is nearest to the effect's colour.
        int EffectColor(Color color)
        {
            // Alpha is ignored: the distance is squared RGB only. A colour exactly matching a
            // palette entry returns that batch, and on ties the lower index wins.
            int best = 10; float nearest = float.MaxValue;
            for (int i = 4; i <= 13; i++)
            {
                Color c = particleMaterials[i].color;
                float d = (c.r - color.r) * (c.r - color.r) + (c.g - color.g) * (c.g - color.g) + (c.b - color.b) * (c.b - color.b);
                if (d < nearest) { nearest = d; best = i; }
            }
            return best;
        }
    }
}
