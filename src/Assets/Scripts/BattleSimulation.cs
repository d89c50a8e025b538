/*
 * Manages two systems inside the battle simulation: timed Aether artillery shots from friendly
 * squads, and automatic return fire for squads that come under enemy attack. An Aether shot is
 * queued, shows a ground reticle, is released as a projectile, and then resolves through
 * DamageArea. TickAetherShots must run every combat tick to move each shot through those stages.
 * For return fire, ObserveIncomingFire and ObserveIncomingAreaFire record the attacker per squad
 * in autoResponses. TickAutoResponse then checks that record, and where needed
 * BuildAutoResponseNavigation produces per-member paths that either close to firing range or back
 * away, kept inside the squad's anchor radius. Static helpers scale enemy arrival timing by wave.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// AetherReticleSequence tags the reticle effect; MaxPendingAetherShots caps the queue, and
        /// QueueAetherShot refuses new shots once it is full.
        /// </summary>
        public const int AetherReticleSequence = 86, MaxPendingAetherShots = 128;
        /// <summary>
        /// Timeline of one shot measured from Started: the reticle appears at .3s, the projectile
        /// launches at .62s and lands .28s later (about .9s). The member's attack pose is held for
        /// 1.75s.
        /// </summary>
        public const float AetherPoseSeconds = 1.75f, AetherReticleDelay = .3f, AetherReleaseDelay = .62f, AetherFlightSeconds = .28f;
        /// <summary>
        /// Shared by all squads: the earliest time any squad may rebuild its auto-response path.
        /// Each rebuild pushes it .15s ahead, so replanning is spread across ticks.
        /// </summary>
        private float nextAutoResponsePlanAt;
        /// <summary>
        /// AutoResponseMemory is how many seconds a threat stays valid after its last shot (see
        /// ValidAutoThreat). AutoRetreatDistance is the length of each withdrawal step from a
        /// member's retreat origin.
        /// </summary>
        const float AutoResponseMemory=8f, AutoRetreatDistance=4f;
        public const int RiftBossWave=23, BlackwakeOrbSequence=96, BlackwakeMeteorSequence=97, BlackwakeLashSequence=98;
        int blackwakeMeteors; float nextBlackwakeMeteor;
        public const string BlackwakeHint="THE BLACKWAKE: ashland fissures reveal an ancient infection. Black meteors mark a landing before bursting into parasites. Infected infantry have stabbing tendrils; a troll's second head fires black orbs. Kill rift horrors by attacking their anchoring tentacles. Late incursions include corrupted Vanguards and Rangers.";
        public const int BossMeleePhase=74;
        Vector3[] bridgebreakerPath; int bridgebreakerWaypoint;
        public const float BridgebreakerChaseSeconds=6f,BridgebreakerChaseLeash=10f,BridgebreakerMarchCommitment=8f;
        float bridgebreakerChaseTime,bridgebreakerCommittedDistance;
        bool bridgebreakerPursuing,bridgebreakerReturning; Vector3 bridgebreakerPursuitOrigin;
        public const float ChampionRecruitCooldown = 12f;
        public const float DawnwardenShieldBudget=300f, DawnwardenPoseSeconds=1.25f, DawnwardenReleaseDelay=.32f;
        public const int DawnwardenHealSequence=2, DawnwardenBeamSequence=3;
        public const int MaxColumnCoverMembers=32,MaxColumnCoverGuards=6;
        public const float ColumnCoverReplanInterval=1.25f;
        public const float CombatOrderCooldown = .3f;
        public const float SkittererWindup = .65f, SkittererLeapSeconds=.42f, SkittererLeapHeight=1.35f, SkittererLeapRange=4.25f;
        public const float SkittererAcidRadius=1.65f, SkittererAcidDamage=2.4f;
        public const float HuskThrowWindup=.75f, HuskThrowRange=11f, HuskBurstRadius=1.5f;
        public const int HuskVolleyCount=6;
        public const float ParasiteLifetime=7f, ParasiteSeekRange=9f, ParasiteContactRange=.85f, ParasiteFuse=.25f;
        public const float ParasiteBurstRadius=1.2f, ParasiteBurstDamage=5f, ParasiteAcidSeconds=3f;
        public const int ParasiteBurstTargets=3;
        public const float WolfPounceRange=4.5f, WolfPounceWindup=.6f, WolfPounceSeconds=.4f, WolfPounceHeight=1.15f;
        public const float WolfPounceRecovery=.55f, WolfPounceCooldown=5.5f, WolfPounceDamage=18f;
        public const float WingBuffetRadius=4.5f, WingBuffetWindup=.4f, WingBuffetPoseSeconds=.95f;
        public const int WingBuffetSequence=6;
        public const float DaybreakChannelSeconds=3f, DaybreakRadius=30f;
        public const int DaybreakRaiseSequence=4, DaybreakPrayerSequence=5;
        public const float DeathDrainRadius=5f, DeathDrainInterval=.8f, DeathCoilRange=14f, DeathCoilWindup=.8f, DeathCoilCooldown=8f,DeathFearSeconds=1.4f;
        public const string DeathKnightHint="Necromantic commander: channels for 4 seconds to raise up to eight nearby fallen skeletons at 55% health. Rumbling bones warn of the ritual; kill or stun the knight to cancel it. Each skeleton can be raised once. Drains nearby troops to restore its own health; interrupt its visible Death Coil wind-up. Coils briefly frighten non-holy troops. Paladins, Dawn Knights, Sun Templars and Battle Clerics resist fear; magic and anti-heal break its armor and sustain.";
        public const float WolfNestSense=18f, WolfInterceptRange=3.6f, WolfBiteRange=1.75f, HarpyLaunchStagger=.12f;
        private bool[]wolfFlankSchedule;
        public const float MarchSpeed = 1.65f, MarchColumnSpacing = 1.55f, MarchRowSpacing = 2.5f;
        public const float PhalanxShieldHp = 80f, PhalanxShieldDuration = 5f, PhalanxShieldCooldown = 8f;
        public const float PhalanxCanopyRadius=5.5f,PhalanxCanopyReduction=.65f,PhalanxShieldTriggerRange=30f;
        bool resolvingBlastCanopy;
        public const float MarchFollowerGap = 3f;
        public const float GarrisonCannonReload = 5.5f, GarrisonCannonRadius = 3f, GarrisonCannonEdgeDamage = .45f, GarrisonCannonRange=40f;
        public const int GarrisonCannonMaxTargets = 8;
        float nextGarrisonPrune;
        public const float GarrisonRecoilSeconds = .3f, GarrisonRecoilImmunity = 3f;
        float nextGarrisonRecoilCleanup;
        public const int GarrisonBoltFlightSequence = 91, GarrisonBoltImpactSequence=92;
        public const float GarrisonBallistaReload = 3.6f, GarrisonBallistaPierce = .45f, SkeletonGraveRiseSeconds=3.6f;
        int cemeterySkeletons;
        public const float DrakeFreezeSeconds = 12f, IronCounterRange = 42f, IronCounterWindup = 1.6f, IronCounterCooldown = 10f, IronCounterDamage = 320f;
        float ironCounterAt,ironCounterReadyAt;
        public const int LegendaryChainSequence = 81, IronrootBastionSequence = 82, TempestStormSequence = 83;
        public const int TempestStrikeSequence = 84, IronrootCleaveSequence = 85;
        public const float IronrootRadius = 6f, IronrootSlow = 1f, IronrootRootSeconds = 3f;
        public const float IronrootShieldFraction = .25f, IronrootShieldSeconds = 4f, IronrootCleaveFraction = .5f;
        public const int IronrootRootTargets = 16, IronrootShieldTargets = 24, IronrootCleaveTargets = 3;
        public const float TempestJumpRadius = 4.5f, TempestJumpFalloff = .6f, TempestStormRadius = 5.5f;
        public const float TempestStormDelay=.45f, TempestStormInterval=.5f;
        public const float TempestStormDamageFraction=.55f, TempestStormSlow=.35f, TempestStormSlowSeconds=.7f, TempestStormFirstStun=.35f;
        public const int TempestChainTargets = 3, TempestStormPulses=6, TempestStormTargets=12;
        public const float LightGunshipRange=19f,LightGunshipReload=4.8f;
        public const string LightGunshipHint="Orc sky raider: a small attack airship with twin swivel guns. Sweeps the mountain flanks and lower battlefields, firing paired explosive rounds at exposed ground troops within 19m. Its marked shots can be dodged; it carries no troops. Less durable than the reinforced transport.";
        public const int LocalArrowActorLimit=8192,LocalArrowEffectLimit=4096;
        const float LocalArrowCellSize=8f,LocalArrowRetention=3f;
        public const float SapperMineOverlapSeconds=.8f;
        float nextMineWindowCleanup;
        const int DeathRaisePhase=73; const float DeathRaiseWindup=4f, DeathRaiseRadius=16f;
        public const int AirDropPhase=9,AirshipCargoSize=8;
        public const float AirshipWarningSeconds=4f,AirDropSeconds=3f,AirshipDropInterval=.7f;
        public const string OrcAirshipHint="Orc raider airship: a heavily reinforced transport entering from alternating mountain flanks. Early ships carry three or four Orcs; later ships carry six Orcs, one Phalanx and one Shaman. Frequent transports force defenders to cover several landing zones. Hovers for 4 seconds before lowering troops; concentrated anti-air destroys cargo still aboard. Empty ships withdraw without damaging the gate.";
        public const float OrcCatapultRange=34f,OrcCatapultWindup=2.2f,OrcCatapultRelease=.18f,OrcCatapultRecovery=.7f,OrcCatapultReload=7.5f;
        public const float OrcCatapultSplash=4f,OrcCatapultDamage=38f,OrcCatapultFortDamage=160f,OrcCatapultMeleeInterrupt=4f;
        public const string OrcCatapultHint="Orc catapult: an unarmored timber engine with 34m opening range. Winds up for 2.2s and lobs a heavy stone into a fixed 4m circle. Advances while reloading; without a nearby infantry screen it closes to 18m before setting up again. Deals 38 damage to ground troops or 160 to forts before rank scaling. Move clear, stun it, or engage within 4m to interrupt.";
        public const float OrcSeekRange=8f,OrcPursuitRange=12f,OrcMeleeRange=1.9f,OrcAxeRange=9.5f;
        public const int OrcContactStations=8;
        public const float OrcContactRadius=1.65f,OrcContactClearance=.8f,OrcContactArrival=.25f;
        const int OrcContactNeighborBudget=96;
        EnemyState orcContactPopulation;
        public const int WarAirshipWave=13;
        public const float WarAirshipRange=36f,WarAirshipWindup=2.6f,WarAirshipReload=8f,WarAirshipOrbitRadius=22f;
        public const float WarAirshipSplash=3.3f,WarAirshipBombardSplash=5.5f;
        public const string WarAirshipHint="The Iron Tempest hunts constructed garrisons across the valley, opening with its bow cannon before circling for naval broadsides. Separate short-range deck mortars bombard infantry within 24m without diverting its course. When no forts remain it sweeps both riverbanks and lower fronts before approaching the Stone Seal. Dodge the marked blasts and intercept with anti-air. No regeneration or troop drops.";
        public const float RangedArmyShare = .14f;
        public const float ShamanBoltRange = 10.5f, ShamanBoltDamage = 7f, ShamanVolleyCooldown = 3.6f, ShamanBoltWindup = .35f, ShamanBoltSpacing = .28f,ShamanVolleyDuration=1.15f;
        public const int ShamanVolleyCount = 3;
        public const float BlightThrowRange = 17f;
        public const float RangerArrowSpeed = 28f, RangerArrowLead = .65f;
        public const int RangerFlightSequence = 41, RangerHitSequence = 42, RangerMissSequence = 43;
        public const int MaxPendingRangerArrows = 512;
        public const float LateRoadShoulderWidth=6f,LateRoadClearance=.75f;
        public const int MaxShoulderSamples=320;
        public const float ShadowDetectionRadius=3.2f;
        public const int MaxEmbeddedShieldArrows=8,MaxEmbeddedBodyArrows=2;
        public const float TrollRegenerationDelay=3f,HolyHealingCooldown=8f;
        public const float VanguardMeleeReduction=.30f,VanguardShieldFraction=.5f,DawnKnightMeleeReduction=.15f;
        public const float ScoutRecoverySeconds=35f, ScoutRecoveryRadius=14f, ScoutStandUpSeconds=3f;
        public const float TimberSiegeRange=30f, TimberSiegeWindup=1.6f, TimberSiegeReload=6.5f;
        public const float TimberSiegeSplash=3.3f, TimberSiegeDamage=40f;
        public const int TimberBossWave=18;
        int trollSearches;
        public const int UndeadAssaultWave=12;
        public const float SkeletonArcherRange=21f,SkeletonArcherDraw=.65f,SkeletonArcherReload=2.6f,SkeletonArcherDamage=11f;
        public const float SkeletonGiantWindup=1.2f, SkeletonGiantAttackDuration=1.95f, SkeletonGiantSlamRadius=3.6f, SkeletonGiantSlamDamage=34f;
        public const float WarbossCommandRadius=12f, WarbossCleaveRadius=5.5f, WarbossCleaveWindup=1.1f, WarbossCleaveCooldown=2.8f, WarbossCleaveDamage=30f;
        public const float OrcCommandChargeRange=11f, OrcCommandChargeWindup=.45f, OrcCommandChargeSpeed=9f, OrcCommandChargeCooldown=10f, OrcCommandStunImmunity=5f;
        public const int MaxOrcCommandCharges=6;
        public const int WarbossCleaveWarningSequence=41, WarbossCleaveImpactSequence=42, OrcChargeWarningSequence=43, OrcChargeImpactSequence=44;
        public const float WurmEruptionRadius = 4.5f, WurmEruptionPush = 2f, WurmEruptionStun = .9f, WurmEruptionSlide = .3f, WurmEruptionControlImmunity = 4f;
        public const int WurmEruptionMaxSoldiers = 12;
        public const int MaxActiveAreas = 2048;
        public Action<int> OnImpact;
        readonly CouncilModel council;
        readonly CanyonTerrain map;
        public const int MaxPendingSiegeRounds = 2048;
        public const float ScoutRifleDamageMultiplier = 1.6f;
        public const float ScoutRifleInterval = 1f;
        public const float ScoutReloadSeconds = 7f;
        public const float ScoutFlankDamageMultiplier = 2f;
        public const float GyroBombDamageMultiplier = 2.4f;
        public const float GyroFiringHalfAngle = 65f;
        public const int MaxPendingSapperBombs = 2048;
        public const float SapperThrowDuration=.75f,SapperReleaseDelay=.3f;
        public const float RangerBurnDuration = 3f, RangerBurnInterval = .5f, RangerBurnFraction = .10f;
        public const float ShadowStepRange=14f,ShadowStepWindup=.35f,ShadowStabDuration=.6f,ShadowStabContact=.25f;
        public const float RallySeconds=20f,RallyRadius=9f,RallyHealthFraction=.4f,RevivalCooldownSeconds=12f;
        const float FriendlyCellSize = 3f;
        EnemySpawn[] schedule; int[] waveRoutes;
        int scheduledSpawned, nextEnemyId, nextEffectId, nextMineId, skitterersSpawned, phalanxesSpawned;
        bool replica, stressMode, abilityEffects;
        float spawnClock, nextFormationRefresh, arrivalDelay;
        int exploredWave; float nextExplorationRefresh;
        const float CellSize = 5f;
        public const int MaxScheduledEnemies = 6000;
        public const int MaxConcurrentEnemies = 1600;
        public const float AssistanceRadius = 12f, HighGroundRangeBonus = 4f, AwarenessRadius = 42f;
        public const float TrollSlamRadius = 4.8f, TrollSlamWindup = 1.35f, WhirlwindRadius = 2.35f;

        /// <summary>
        /// True while the member has a queued shot that has not yet been released, so callers can
        /// hold off other attacks during the wind-up.
        /// </summary>
        private bool AetherWindingUp(MemberCombatState member)
        {
            for(int i=0;i<aetherShots.Count;i++)if(aetherShots[i].Member==member&&!aetherShots[i].Released)return true;
            return false;
        }

        /// <summary>
        /// Returns false, and queues nothing, when the target is missing or dead, the queue is
        /// full, or this member already has an unreleased shot, so each member has at most one
        /// pending wind-up. The landing point is fixed at the target's current position, so a
        /// moving target can leave the circle.
        /// </summary>
        private bool QueueAetherShot(DefenderState source,MemberCombatState member,EnemyState target,float damage,bool ability=false)
        {
            if(target==null||!target.Alive||aetherShots.Count>=MaxPendingAetherShots)return false;
            for(int i=0;i<aetherShots.Count;i++)if(aetherShots[i].Member==member&&!aetherShots[i].Released)return false;
            var definition=CouncilModel.Definitions[(int)source.Squad.Kind];
            // Radius example: a basic shot with SplashRadius 2 at star 3 and SplashMultiplier 1
            // gives 2 × 1.3 = 2.6. Ability shots use 5.8 instead, still scaled by the multiplier.
            aetherShots.Add(new AetherShot{Source=source,Member=member,Origin=member.Position,Landing=target.Position,
                Damage=damage,Radius=(ability?5.8f:(definition.SplashRadius*(source.Squad.Star==3?1.3f:1f)))*source.Bonuses.SplashMultiplier,
                Started=Elapsed,Ability=ability});
            // Keeps the member in its attack pose for the full wind-up and release.
            member.AttackUntil=Elapsed+AetherPoseSeconds;return true;
        }

        /// <summary>
        /// Moves each queued shot through reticle, release and impact. The loop runs backwards so
        /// RemoveAt does not skip entries.
        /// </summary>
        private void TickAetherShots()
        {
            // Outside active combat, and on replicas, pending shots are dropped without dealing
            // damage.
            if(replica||!Running||council.Phase!=Phase.Combat){aetherShots.Clear();return;}
            for(int i=aetherShots.Count-1;i>=0;i--)
            {
                var shot=aetherShots[i];var member=shot.Member;
                if(!shot.Released)
                {
                    // A wind-up is cancelled, and its reticle removed, if the squad or member
                    // dies, or the member is frozen, stunned, feared, or has moved more than 1.5
                    // units (2.25 squared) from where it began.
                    if(!shot.Source.Alive||!member.Alive||member.FrozenForWave||member.StunnedUntil>Elapsed||member.FearUntil>Elapsed||
                        FlatSqr(member.Position,shot.Origin)>2.25f)
                    {
                        for(int e=Effects.Count-1;e>=0;e--)if(Effects[e].Id==shot.ReticleId)Effects.RemoveAt(e);
                        aetherShots.RemoveAt(i);continue;
                    }
                    if(!shot.Marked&&Elapsed>=shot.Started+AetherReticleDelay)
                    {
                        // The reticle is placed just above the ground at the landing point.
                        // ReticleId is recorded only if AddEffect actually added an effect, but
                        // Marked is set either way so the reticle is tried once.
                        var ground=shot.Landing;ground.y=map.GroundHeight(ground)+.1f;int before=Effects.Count;
                        AddEffect(member.Position,ground,new Color(.65f,.24f,1f),.59999996f,shot.Radius,1,false,-1,default,1,12,shot.Ability,1f,AetherReticleSequence,shot.Source.Squad.Star);
                        if(Effects.Count>before)shot.ReticleId=Effects[Effects.Count-1].Id;shot.Marked=true;
                    }
                    // Before the release time the updated shot is written back into its slot, so
                    // Marked and ReticleId persist to the next tick.
                    if(Elapsed<shot.Started+AetherReleaseDelay){aetherShots[i]=shot;continue;}
                    float scale=BattlePresentation.FriendlyScale(shot.Source.Squad.Star);
                    // The muzzle offset is rotated by the member's facing and scaled by star size,
                    // so the projectile leaves from the raised arm rather than the feet.
                    var origin=member.Position+Quaternion.Euler(0,member.Facing,0)*new Vector3(-.93f,2.08f,1.15f)*scale;
                    var landing=shot.Landing+Vector3.up*.5f;
                    AddEffect(origin,landing,new Color(.68f,.25f,1f),.28f,.4f,0,false,-1,default,1,12,shot.Ability,1f,0,shot.Source.Squad.Star);
                    // After release, ImpactAt is set and the shot is written back. Later ticks
                    // only wait for ImpactAt.
                    shot.Released=true;shot.ImpactAt=Elapsed+AetherFlightSeconds;aetherShots[i]=shot;continue;
                }
                if(Elapsed<shot.ImpactAt)continue;
                // DamageArea reads the shared abilityEffects and abilitySourceKind fields. They
                // are set for this shot and restored in finally, so an exception cannot leave them
                // changed for later damage calls.
                bool previousEffects=abilityEffects;int previousKind=abilitySourceKind;
                abilityEffects=shot.Ability;abilitySourceKind=(int)UnitKind.ShadowCompany;
                bool hit;
                try{hit=DamageArea(shot.Source,member,shot.Landing,shot.Radius,shot.Damage,true,shot.Ability?1.2f:0f,0f);}
                finally{abilityEffects=previousEffects;abilitySourceKind=previousKind;}
                // Only a basic shot that hits something grants mana, and only if the firing member
                // is still alive.
                if(hit&&!shot.Ability&&member.Alive)GrantBasicMana(shot.Source,member);
                aetherShots.RemoveAt(i);
            }
        }

        /// <summary>
        /// Wave-specific arrival time multipliers for waves 4 to 8, such as .82 for wave 5. Every
        /// other wave gets 1.
        /// </summary>
        public static float EarlyExpansionArrivalMultiplier(int wave)
        {
            switch(wave)
            {
                case 8:return .96f;case 7:return .92f;case 6:return .88f;
                case 5:return .82f;case 4:return .8f;default:return 1f;
            }
        }
        /// <summary>
        /// Applies only to one player. Players is clamped to 1 to 4 first, so 0 or a negative count
        /// is also treated as solo. Waves up to 2 give 1.08, waves 3 to 4 give 1.1, waves 5 to 7
        /// taper from 1.12 to 1.04, and later waves give 1.
        /// </summary>
        public static float SoloOpeningArrivalMultiplier(int wave,int players)
        {
            if(Mathf.Clamp(players,1,4)==1)
            {
                if(wave<=2)return 1.08f;
                if(wave<=4)return 1.1f;
                switch(wave)
                {
                    case 5:return 1.12f;case 6:return 1.08f;case 7:return 1.04f;
                }
            }
            return 1f;
        }
        /// <summary>
        /// Before wave 10 the multiplier is 1. Waves 10 to 12 rise by .05 per wave (wave 11 gives
        /// 1.15). After that it climbs linearly over 8 waves to a cap of 1.5: wave 16 gives 1.2 +
        /// .3 × .5 = 1.35, and wave 20 and later give 1.5.
        /// </summary>
        public static float CannonStageArrivalMultiplier(int wave)
        {
            if(wave<10)return 1f;
            if(wave<=12)return 1.1f+(wave-10)*.05f;
            return 1.2f+.3f*Mathf.Clamp01((wave-12)/8f);
        }
        /// <summary>
        /// Records which enemy is hitting a squad. The first report creates the response and saves
        /// each member's current body position as its retreat origin.
        /// </summary>
        void ObserveIncomingFire(DefenderState squad,EnemyState attacker)
        {
            if(replica||squad==null||!squad.Alive||attacker==null||!attacker.Alive)return;
            AutoResponse response;
            if(!autoResponses.TryGetValue(squad.Squad.Id,out response))
            {
                response=new AutoResponse{RetreatOrigins=new Vector3[squad.Members.Length]};
                for(int i=0;i<squad.Members.Length;i++)response.RetreatOrigins[i]=squad.Members[i].BodyPosition;
                autoResponses.Add(squad.Squad.Id,response);
            }
            // A different attacker does not take focus while the current threat is alive and has
            // fired within the last 2.5s, so squads do not flip between attackers.
            if(response.Threat!=null&&response.Threat!=attacker&&response.Threat.Alive&&Elapsed-response.LastFireAt<2.5f)return;
            if(response.Threat!=attacker)
            {
                // A new threat clears the old path and resets NextPlanAt to 0, so the next
                // TickAutoResponse may replan at once, subject to the global throttle.
                response.Threat=attacker;response.Navigation=null;response.NextPlanAt=0f;
            }
            response.LastFireAt=Elapsed;
        }
        /// <summary>
        /// First a cheap check: is the squad centre within the blast radius plus the squad's reach?
        /// Only then is each member tested exactly. The break ensures a squad is reported once,
        /// however many members are inside.
        /// </summary>
        void ObserveIncomingAreaFire(EnemyState attacker,Vector3 point,float radius)
        {
            foreach(var squad in Defenders)
            {
                if(!squad.Alive||FlatSqr(squad.Position,point)>(radius+squad.MemberReach)*(radius+squad.MemberReach))continue;
                foreach(var member in squad.Members)
                    if(member.Alive&&FlatSqr(member.Position,point)<=radius*radius){ObserveIncomingFire(squad,attacker);break;}
            }
        }
        /// <summary>
        /// A threat stays valid only while it is alive, visible (not burrowed or shadow-concealed),
        /// and fired within AutoResponseMemory seconds.
        /// </summary>
        bool ValidAutoThreat(AutoResponse response)
        {
            return response.Threat!=null&&response.Threat.Alive&&!response.Threat.Burrowed&&!response.Threat.ShadowConcealed&&
                Elapsed-response.LastFireAt<=AutoResponseMemory;
        }
        /// <summary>
        /// Battle Clerics never return fire. Melee squads without a loaded rifle also need a ground
        /// target within 1.6 units of height. All other kinds only need CanHit and horizontal
        /// range.
        /// </summary>
        bool CanReturnFire(DefenderState squad,Vector3 position,EnemyState enemy,float range,bool rifle=false)
        {
            var definition=CouncilModel.Definitions[(int)squad.Squad.Kind];
            return squad.Squad.Kind!=UnitKind.BattleCleric&&enemy!=null&&enemy.Alive&&!enemy.Burrowed&&!enemy.ShadowConcealed&&
                CanHit(definition,enemy)&&FlatSqr(position,enemy.Position)<=range*range&&
                (!definition.IsMelee||rifle||(!enemy.Flying&&Mathf.Abs(position.y-enemy.Position.y)<=1.6f));
        }
        /// <summary>
        /// Returns null while a manual combat order is active, so player orders always take
        /// priority over automatic targeting.
        /// </summary>
        EnemyState AutoResponseTarget(DefenderState squad,Vector3 position,float range,bool rifle=false)
        {
            AutoResponse response;
            if(squad.CombatOrder.Active||!autoResponses.TryGetValue(squad.Squad.Id,out response)||!ValidAutoThreat(response))return null;
            return CanReturnFire(squad,position,response.Threat,range,rifle)?response.Threat:null;
        }
        /// <summary>
        /// Called per squad each tick. It drops the response when the squad dies or the threat
        /// expires, and otherwise decides whether the current path is still good or a new one is
        /// needed.
        /// </summary>
        void TickAutoResponse(DefenderState squad)
        {
            AutoResponse response;
            if(!autoResponses.TryGetValue(squad.Squad.Id,out response))return;
            if(!squad.Alive||!ValidAutoThreat(response)){autoResponses.Remove(squad.Squad.Id);return;}
            // While a combat order is active, the automatic path is dropped and retreat origins
            // follow the members. A later retreat then starts from where the order left them.
            if(squad.CombatOrder.Active){response.Navigation=null;for(int i=0;i<squad.Members.Length;i++)response.RetreatOrigins[i]=squad.Members[i].BodyPosition;return;}
            squad.CombatStation=squad.Position;bool actionable=false;
            foreach(var member in squad.Members)
                if(member.Alive&&!member.FrozenForWave&&member.StunnedUntil<=Elapsed&&member.FearUntil<=Elapsed){actionable=true;break;}
            // If every living member is frozen, stunned or feared, no plan is made, and the
            // existing path and timers are kept.
            if(!actionable)return;
            var path=response.Navigation;bool stalled=false,lostTarget=false;
            if(path!=null)
            {
                for(int i=0;i<squad.Members.Length;i++)
                {
                    var member=squad.Members[i];
                    bool rifle=squad.Squad.Kind==UnitKind.ScoutBrigade&&member.RifleAmmo>0;
                    // lostTarget: an engaging member has reached the end of its path but still
                    // cannot fire at the threat, for example because the threat moved or went out
                    // of height range.
                    if(member.Alive&&response.Engaging[i]&&path.Paths[i]!=null&&path.Next[i]>=path.Paths[i].Length&&!CanReturnFire(squad,member.Position,response.Threat,rifle?ScoutRifleRange(squad):Range(squad),rifle))
                    {lostTarget=true;break;}
                }
                // stalled: no progress for 2.5s while some living member still has waypoints left.
                // A stalled squad replans as a withdrawal.
                if(Elapsed-path.LastProgressAt>2.5f)
                    for(int i=0;i<squad.Members.Length;i++)if(squad.Members[i].Alive&&path.Paths[i]!=null&&path.Next[i]<path.Paths[i].Length){stalled=true;break;}
                // The path is kept if it is neither stalled nor lost and the threat is still
                // within 1.5 units of where the path aimed.
                if(!stalled&&!lostTarget&&FlatSqr(path.Target,response.Threat.Position)<2.25f)return;
            }
            if(Elapsed<response.NextPlanAt||Elapsed<nextAutoResponsePlanAt)return;
            // Two throttles: each squad replans at most every 1.5s, and across all squads at most
            // one plan is built per .15s.
            response.NextPlanAt=Elapsed+1.5f;nextAutoResponsePlanAt=Elapsed+.15f;
            response.Navigation=BuildAutoResponseNavigation(squad,response,stalled);
            squad.HasCombatStation=true;
        }
        /// <summary>
        /// Builds one path per member, in this order of preference: fire from where it stands, move
        /// to a nearby firing spot, or step away from the threat. Dead or frozen members get no
        /// path. Engaging marks members that have, or are heading to, a firing position.
        /// </summary>
        SquadNavigation BuildAutoResponseNavigation(DefenderState squad,AutoResponse response,bool withdraw)
        {
            var enemy=response.Threat;int count=squad.Members.Length;
            var path=new SquadNavigation{Paths=new Vector3[count][],Next=new int[count],Target=enemy.Position,LastProgressAt=Elapsed};
            response.Engaging=new bool[count];bool flying=IsFriendlyFlying(squad.Squad.Kind);bool melee=IsMelee(squad.Squad.Kind);
            float radius=CombatCommandRadius(squad.Squad.Kind);float body=CanyonTerrain.MemberBodyRadius(squad.Squad.Kind,squad.Squad.Star)*.86f;
            for(int i=0;i<count;i++)
            {
                var member=squad.Members[i];
                if(!member.Alive||member.FrozenForWave)continue;
                bool rifle=squad.Squad.Kind==UnitKind.ScoutBrigade&&member.RifleAmmo>0;
                float reach=rifle?ScoutRifleRange(squad):Range(squad);
                if(CanReturnFire(squad,member.Position,enemy,reach,rifle)){path.Paths[i]=new[]{member.BodyPosition};response.Engaging[i]=true;continue;}
                // The direction away from the enemy is flattened to the ground. If the member
                // stands on the enemy, Vector3.back is used so Normalize has a usable vector.
                var away=member.BodyPosition-enemy.Position;away.y=0;if(away.sqrMagnitude<.01f)away=Vector3.back;away.Normalize();
                bool canEngage=squad.Squad.Kind!=UnitKind.BattleCleric&&CanHit(CouncilModel.Definitions[(int)squad.Squad.Kind],enemy)&&(!melee||rifle||!enemy.Flying);
                // An approach is tried only when not withdrawing, the squad can actually hit this
                // enemy, and the enemy lies within the leash radius plus reach (less body radius)
                // of the anchor.
                if(!withdraw&&canEngage&&FlatDistance(enemy.Position,squad.Anchor)<=radius+reach-body)
                {
                    // Scouts retain a distant-interference range, while melee units
                    // approach only enough to regain their existing reach.
                    for(int side=0;side<3;side++)
                    {
                        // Members are fanned 10° apart around the away direction, then offset 0,
                        // +35 or -35° per attempt. Example: count 3 and i=0 give -10°, then 25°,
                        // then -45°. The goal sits at 78% of reach (at least .8) from the enemy.
                        float fan=(i-(count-1)*.5f)*10f+(side==0?0:side==1?35:-35);
                        var goal=enemy.Position+Quaternion.Euler(0,fan,0)*away*Mathf.Max(.8f,reach*.78f);
                        goal=BoundResponsePoint(squad,goal,radius,body,flying);
                        // A candidate is accepted only if it gives line of fire at 96% of reach,
                        // leaving a margin against small drift, and a path to it exists.
                        if(CanReturnFire(squad,goal,enemy,reach*.96f,rifle)&&TryAutoResponsePath(squad,member,goal,radius,body,flying,out path.Paths[i]))break;
                    }
                    if(path.Paths[i]!=null){response.Engaging[i]=true;continue;}
                }
                for(int side=0;side<3;side++)
                {
                    // Withdrawal goals are AutoRetreatDistance from the retreat origin, along the
                    // away direction rotated 0, 45 or -45°. A goal counts only if it ends at least
                    // 1 unit farther from the enemy than the origin was.
                    var goal=response.RetreatOrigins[i]+Quaternion.Euler(0,side==0?0:side==1?45:-45,0)*away*AutoRetreatDistance;
                    goal=BoundResponsePoint(squad,goal,radius,body,flying);
                    if(FlatDistance(goal,enemy.Position)>=FlatDistance(response.RetreatOrigins[i],enemy.Position)+1f
                        &&TryAutoResponsePath(squad,member,goal,radius,body,flying,out path.Paths[i]))break;
                }
                // If no goal works, the member holds its current position without being marked as
                // engaging.
                if(path.Paths[i]==null)path.Paths[i]=new[]{member.BodyPosition};
            }
            return path;
        }
        /// <summary>
        /// Clamps a goal to the leash circle around the anchor. Example: radius 10, body .5, goal
        /// 12 units out: the goal is pulled in to 9.5 units along the same heading. Height is set
        /// to ground level, plus 7 for flying kinds and .02 otherwise.
        /// </summary>
        Vector3 BoundResponsePoint(DefenderState squad,Vector3 goal,float radius,float body,bool flying)
        {
            var fromAnchor=goal-squad.Anchor;fromAnchor.y=0;
            if(fromAnchor.magnitude>radius-body)goal=squad.Anchor+fromAnchor.normalized*(radius-body);
            goal.y=map.GroundHeight(goal)+(flying?7f:.02f);return goal;
        }
    }
}
