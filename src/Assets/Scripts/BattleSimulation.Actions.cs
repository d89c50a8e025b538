/*
 * Implements per-tick behaviour and wave-building helpers for several enemy and ability types:
 * tempest storm pulses, light gunships firing shell pairs, orc airships that land troops behind
 * the defenders, Death Knight raises from remembered bones, and overlap of mine damage. On
 * replicas, it also tracks cosmetic arrows stuck in enemies. Each call rebuilds an 8-unit spatial
 * grid of known enemies, pins newly seen arrow effects to a shield or body, and copies that pin
 * state onto death effects. Static helpers rewrite a spawn list in place for a wave, while
 * instance methods read and write shared simulation state such as Effects, Elapsed, Enemies and
 * the SelfDestructed counter.
 */
using System.Collections.Generic;
using UnityEngine;
using BossDefinition = Pritanor.UnitDef;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Selects up to 12 targets from the definition at index 22 into the shared
        /// legendaryTargets buffer, then draws a bolt that falls from 5 units above each target's
        /// chest point and hits it.
        /// </summary>
        private void TickTempestStorm(BattleArea area, DefenderState source, MemberCombatState member)
        {
            // Replicas stop here, so targeting, damage and control from this pulse happen only
            // when replica is false.
            if (replica)
            {
                return;
            }
            BossDefinition b=CouncilModel.Definitions[22];
            // Only the first count entries of legendaryTargets belong to this pulse; later entries
            // are ignored.
            int count=SelectLegendaryTargets(area.Position,area.Radius,b,12,false,null,null,float.PositiveInfinity);
            for(int k=0;k<count;k++){EnemyState target=legendaryTargets[k];Vector3 at=target.Position+Vector3.up*.6f;
                AddEffect(at+Vector3.up*5f,at,TempestColor,.6f,.18f,0,false,-1,default,1,area.SourceKind,true,1f,
                    TempestStrikeSequence,source.Squad.Star);
                // Control is applied only when Hit reports a hit and the target survived. The stun
                // is nonzero only on the pulse where PulsesLeft is 6, while the slow is applied on
                // every qualifying pulse.
                if(Hit(target,area.Damage,source,member,false,false,false,-1f,area.Position)&&target.Alive)
                    ApplyControlCore(target,area.PulsesLeft==6?area.Stun:0f,area.Slow,area.SlowFraction);
            }
        }
        /// <summary>
        /// Unlisted waves get no gunships, for example wave 19 gives 0 and wave 22 gives 6.
        /// </summary>
        public static int LightGunshipCount(int wave)
            => wave switch{25=>8,20 or 22 or 24=>6,18=>8,16=>5,13=>4,10=>3,6=>2,_=>0};
        /// <summary>
        /// For each gunship, starts at an evenly spaced index army.Count*(n+1)/(total+1) and walks
        /// forward with wraparound to the first slot that is not an invasion vehicle, Warboss,
        /// DeathKnight or SkeletonGiant, replacing it. With 20 spawns and 3 gunships the starts are
        /// 5, 10 and 15. If no slot qualifies, that gunship is not placed.
        /// </summary>
        private static void AddLightGunships(List<EnemySpawn> army,int wave)
        {int total=LightGunshipCount(wave);for(int n=0;n<total;n++)
            for(int offset=0;offset<army.Count;offset++){int index=(army.Count*(n+1)/(total+1)+offset)%army.Count;
                if(!InvasionVehicle(army[index].Kind)&&army[index].Kind!=EnemyKind.Warboss&&army[index].Kind!=EnemyKind.DeathKnight&&army[index].Kind!=EnemyKind.SkeletonGiant){
                    army[index]=new EnemySpawn(EnemyKind.OrcLightGunship,wave>=TimberBossWave?2:1);break;}}}
        /// <summary>
        /// Places the ship on the left side for Route below 2 and on the right otherwise, at x
        /// ±215. Id%4 spreads z over -190, -158, -126 and -94. Height is at least 24 and at least 9
        /// above the ground, and the first volley waits 2 seconds.
        /// </summary>
        private void InitializeLightGunship(EnemyState ship)
        {float x=ship.Route<2?-1:1;ship.Position=new Vector3(x*215f,24f,-190+ship.Id%4*32);
            ship.Position.y=Mathf.Max(24f,map.GroundHeight(ship.Position)+9f);ship.Cooldown=2f;ship.HuskBrood=ship.HuskPayloads=0;}

        private void TickLightGunship(EnemyState ship,float dt)
        {
            // Whenever TickFlyingPatrol returns false, the ship heads for its side's exit at z
            // 120. Within 1 unit of that exit it is zeroed and counted as self-destructed rather
            // than killed.
            if(!TickFlyingPatrol(ship,dt)){Vector3 exit=new Vector3(ship.Route<2?-225f:225f,24f,120f);
                Face(ship,exit);ship.Position=Vector3.MoveTowards(ship.Position,exit,EffectiveSpeed(ship)*dt);
                if(FlatSqr(ship.Position,exit)<1f){ship.Health=0f;SelfDestructed++;return;}}
            if(ship.Cooldown>0f)return;
            // With no cluster target in range, the ship retries after 0.4 seconds instead of the
            // full 4.8-second reload.
            var target=BossClusterTarget(ship,LightGunshipRange,true);if(target.Member==null){ship.Cooldown=.4f;return;}
            ship.Cooldown=4.8f;ship.TelegraphPosition=target.Member.Position;ship.AttackUntil=Elapsed+.7f;
            // This offset past the definition table is passed to AddEffect in the slot other calls
            // use for the effect's source kind.
            int targetLine=CouncilModel.Definitions.Length+(int)ship.Kind;
            // Fires one shell per side: side -1 and side +1 leave 1.5 units left or right of the
            // hull and land 0.8 units either side of the target, 0.1 above the ground. The shell
            // list is capped at 28.
            for(int side=-1;side<=1;side+=2)
            {if(warAirshipShells.Count>=28)break;Vector3 from=ship.Position+Quaternion.Euler(0,ship.Facing,0)*new Vector3(side*1.5f,.8f,1.6f);
                Vector3 to=target.Member.Position+Vector3.right*side*.8f;to.y=map.GroundHeight(to)+.10f;int before=Effects.Count;
                AddEffect(from,to,Amber,1.25f,1.7f,0,false,-1,default,1,targetLine,false,1f,8);
                // A shell is registered only if AddEffect actually appended an effect, so damage
                // never lands without its visible effect. It lands 1.25 seconds later, matching
                // the effect's life, with radius 1.7 and damage 10 scaled by the ship's star.
                if(Effects.Count!=before){warAirshipShells.Add(new WarAirshipShell{Source=ship,To=to,At=Elapsed+1.25f,Radius=1.7f,Damage=10f*CouncilModel.StarScale(ship.Star)});
                    ObserveIncomingAreaFire(ship,to,1.7f);}}
        }
        /// <summary>
        /// Setting the wave and elapsed markers to -1 makes the next restore treat its state as
        /// fresh.
        /// </summary>
        private void ClearLocalArrowCosmetics()
        {localArrowActors.Clear();localArrowCells.Clear();localArrowBucketPool.Clear();localArrowExpired.Clear();localArrowEffects.Clear();
            localArrowEffectOrder.Clear();localArrowWave=-1;localArrowElapsed=-1f;localArrowRetiredEffect=-1;}
        /// <summary>
        /// Carries arrow pins from an earlier state object to a new one, clamped to 8 shield arrows
        /// and 2 body arrows. A null source resets all pin fields to zero.
        /// </summary>
        private static void CopyLocalArrowPins(EnemyState from,EnemyState to)
        {to.EmbeddedArrowCount=from==null?0:Mathf.Clamp(from.EmbeddedArrowCount,0,8);to.LastArrowEmbedAt=from?.LastArrowEmbedAt??0f;
            to.EmbeddedBodyArrowCount=from==null?0:Mathf.Clamp(from.EmbeddedBodyArrowCount,0,2);to.LastBodyArrowEmbedAt=from?.LastBodyArrowEmbedAt??0f;
            to.BodyArrowYaw0=from?.BodyArrowYaw0??0f;to.BodyArrowYaw1=from?.BodyArrowYaw1??0f;}
        /// <summary>
        /// Packs x into the high 32 bits and z into the low 32 bits. The uint cast keeps a negative
        /// z from sign-extending over x, so (1,-1) gives 0x1_FFFFFFFF.
        /// </summary>
        private static long LocalArrowCell(int x,int z)=>((long)x<<32)^(uint)z;
        /// <summary>
        /// Runs only on replicas. All cached state is dropped when the wave changes or Elapsed
        /// moves backwards by more than 0.001.
        /// </summary>
        private void RestoreLocalArrowCosmetics()
        {if(!replica)return;if(localArrowWave!=WaveNumber||Elapsed+.001f<localArrowElapsed)ClearLocalArrowCosmetics();
            localArrowWave=WaveNumber;localArrowElapsed=Elapsed;localArrowExpired.Clear();
            // Actors unseen for over 3 seconds are collected first and removed afterwards, because
            // a dictionary cannot be changed while it is being enumerated.
            foreach(var pair in localArrowActors)if(pair.Value.SeenAt<Elapsed-3f)localArrowExpired.Add(pair.Key);
            // A known Id carries its pins onto whatever EnemyState object Enemies now holds for
            // it. A new Id starts with cleared pins and is tracked only while under
            // LocalArrowActorLimit.
            foreach(int id in localArrowExpired)localArrowActors.Remove(id);foreach(EnemyState enemy in Enemies)
            if(localArrowActors.TryGetValue(enemy.Id,out LocalArrowActor existing)){CopyLocalArrowPins(existing.State,enemy);existing.State=enemy;
                existing.SeenAt=Elapsed;existing.DeathEffect=0;}
            else{CopyLocalArrowPins(null,enemy);if(localArrowActors.Count<LocalArrowActorLimit)
                localArrowActors.Add(enemy.Id,new LocalArrowActor{State=enemy,SeenAt=Elapsed});}
            // Buckets are cleared and pooled before the grid is rebuilt from current positions, so
            // lists are reused rather than reallocated every call.
            foreach(List<LocalArrowActor> bucket in localArrowCells.Values){bucket.Clear();localArrowBucketPool.Push(bucket);}
            localArrowCells.Clear();foreach(LocalArrowActor actor in localArrowActors.Values)
            {Vector3 p=actor.State.Position;long key=LocalArrowCell(Mathf.FloorToInt(p.x/8f),Mathf.FloorToInt(p.z/8f));
                if(!localArrowCells.TryGetValue(key,out List<LocalArrowActor> bucket))
                {bucket=localArrowBucketPool.Count>0?localArrowBucketPool.Pop():new List<LocalArrowActor>(8);localArrowCells.Add(key,bucket);}
                bucket.Add(actor);
            }
            foreach(BattleEffect raw in Effects)
            {BattleEffect arrow=raw;
                // Only two shapes of effect count as arrows: skeleton archer effects of type 1
                // with sequence index 42, and type 0 effects from Ranger or GulletChomper
                // structures.
                bool archerDischarge=arrow.SourceKind==(int)EnemyKind.SkeletonArcher&&arrow.Type==1&&arrow.SequenceIndex==42;
                bool towerLaunch=arrow.Type==0&&(arrow.SourceKind==(int)StructureKind.Ranger||arrow.SourceKind==(int)StructureKind.GulletChomper);
                // RememberLocalArrowEffect makes each arrow effect Id pin at most once across
                // calls.
                if(!archerDischarge&&!towerLaunch)continue;if(!RememberLocalArrowEffect(arrow.Id))continue;
                float age=Mathf.Max(0f,arrow.MaxLife-arrow.Life);
                // Skips arrows already expired or more than 1 second old. Summing the three
                // components catches NaN or infinity in any of them.
                if(arrow.Life<=0f||age>1f||!float.IsFinite(arrow.To.x+arrow.To.y+arrow.To.z))continue;
                // Picks the nearest free, unburrowed actor near the landing point; with none, the
                // arrow pins nothing.
                LocalArrowActor hit=LocalArrowTarget(arrow.To,-1,0);if(hit==null)continue;EnemyState resolved=hit.State;
                EnemyState pinSurface=null;Vector3 approach=arrow.From-resolved.Position;approach.y=0f;
                // A Phalanx takes the arrow on its own shield when struck from the front (dot of
                // facing and approach above 0.2) or while its shield has health and time left.
                // Other grounded, unburrowed enemies may instead have the arrow caught by a nearby
                // active canopy.
                if(resolved.Kind==EnemyKind.Phalanx&&(Vector3.Dot(Quaternion.Euler(0,resolved.Facing,0)*Vector3.forward,approach.normalized)>.2f||
                    resolved.EnemyShieldHealth>0f&&resolved.EnemyShieldUntil>Elapsed))pinSurface=resolved;
                else if(!resolved.Flying&&!resolved.Burrowed)pinSurface=LocalArrowGuard(resolved.Position);
                // Backdates the embed time to when the effect started, Elapsed minus its age.
                float at=Elapsed-age;
                // Shield pins cap at 8, and Max keeps an older arrow processed later from moving
                // the embed time backwards.
                if(pinSurface!=null){pinSurface.EmbeddedArrowCount=Mathf.Min(8,pinSurface.EmbeddedArrowCount+1);pinSurface.LastArrowEmbedAt=Mathf.Max(pinSurface.LastArrowEmbedAt,at);}
                else if(resolved.EmbeddedBodyArrowCount<2)
                {float body=approach.sqrMagnitude>0.0001f?Mathf.DeltaAngle(resolved.Facing,Mathf.Atan2(approach.x,approach.z)*Mathf.Rad2Deg):0f;
                    if(resolved.EmbeddedBodyArrowCount==0)resolved.BodyArrowYaw0=body;else resolved.BodyArrowYaw1=body;
                    resolved.EmbeddedBodyArrowCount++;resolved.LastBodyArrowEmbedAt=at;}
            }
            for(int i=0;i<Effects.Count;i++)
            {BattleEffect death=Effects[i];if(death.Type!=2||death.VictimKind<0)continue;
                LocalArrowActor hit=LocalArrowTarget(death.From,death.VictimKind,death.Id);if(hit==null)continue;
                EnemyState resolved=hit.State;hit.DeathEffect=death.Id;death.VictimId=resolved.Id;death.VictimFacing=resolved.Facing;
                death.VictimEmbeddedShieldArrows=resolved.EmbeddedArrowCount;death.VictimEmbeddedBodyArrows=resolved.EmbeddedBodyArrowCount;
                death.VictimBodyArrowYaw0=resolved.BodyArrowYaw0;death.VictimBodyArrowYaw1=resolved.BodyArrowYaw1;
                // Writing death back into Effects[i] is what stores the copied fields in the list
                // entry.
                death.VictimShieldMotion=CorpseShieldMotion(resolved);Effects[i]=death;}
        }
        /// <summary>
        /// Rejects Ids already held or at or below the retired watermark. Past
        /// LocalArrowEffectLimit the oldest Id is dropped and the watermark raised to it. With a
        /// limit of 3, adding 5, 6, 7, 8 drops 5, after which a later Id 4 is rejected.
        /// </summary>
        private bool RememberLocalArrowEffect(int id)
        {if(id<=localArrowRetiredEffect||!localArrowEffects.Add(id))return false;localArrowEffectOrder.Enqueue(id);
            if(localArrowEffectOrder.Count>LocalArrowEffectLimit){int dropped=localArrowEffectOrder.Dequeue();
                localArrowEffects.Remove(dropped);localArrowRetiredEffect=Mathf.Max(localArrowRetiredEffect,dropped);}
            return true;
        }
        /// <summary>
        /// Searches the 3x3 cells around the point. In death mode (deathKind 0 or more) it needs a
        /// matching kind within 4 units. In arrow mode it needs a free, unburrowed actor within
        /// max(1.1, RangerTargetRadius). It returns the flat-nearest actor that also passes the
        /// vertical check of max(3, radius).
        /// </summary>
        private LocalArrowActor LocalArrowTarget(Vector3 point,int deathKind,int deathEffect)
        {LocalArrowActor best=null;float bestDistance=float.MaxValue;int inspected=0;
            int cx=Mathf.FloorToInt(point.x/8f),cz=Mathf.FloorToInt(point.z/8f);
            for(int ring=0;ring<=1;ring++)for(int dx=-ring;dx<=ring;dx++)for(int dz=-ring;dz<=ring;dz++)
                {if(ring>0&&Mathf.Abs(dx)!=ring&&Mathf.Abs(dz)!=ring)continue;
                    if(!localArrowCells.TryGetValue(LocalArrowCell(cx+dx,cz+dz),out List<LocalArrowActor> bucket))continue;
                    foreach(LocalArrowActor actor in bucket)
                    {if(++inspected>96)return best;EnemyState enemy=actor.State;
                        bool deathMatch=deathKind<0?actor.DeathEffect==0:actor.DeathEffect==0||actor.DeathEffect==deathEffect;
                        if(deathKind>=0?enemy.Kind!=(EnemyKind)deathKind||!deathMatch:!deathMatch||enemy.Burrowed)continue;
                        float radius=deathKind>=0?4f:Mathf.Max(1.1f,RangerTargetRadius(enemy));
                        float distance=FlatSqr(point,enemy.Position);if(distance>radius*radius||
                            Mathf.Abs(point.y-enemy.Position.y)>Mathf.Max(3f,radius)||distance>=bestDistance)continue;
                        bestDistance=distance;best=actor;}
                }return best;
        }
        /// <summary>
        /// Returns the first free actor in the surrounding 3x3 cells whose canopy is active within
        /// 5.5 flat units (30.25 squared) and 3 vertical units. This is the first match, not the
        /// nearest, and it returns null once 96 actors have been inspected.
        /// </summary>
        private EnemyState LocalArrowGuard(Vector3 point)
        {int cx=Mathf.FloorToInt(point.x/8f),cz=Mathf.FloorToInt(point.z/8f),inspected=0;
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)
                    if(localArrowCells.TryGetValue(LocalArrowCell(cx+dx,cz+dz),out List<LocalArrowActor> bucket))
                        foreach(LocalArrowActor actor in bucket){if(++inspected>96)return null;EnemyState guard=actor.State;
                            if(actor.DeathEffect==0&&PhalanxCanopyActive(guard,Elapsed)&&FlatSqr(point,guard.Position)<=30.25f&&
                                Mathf.Abs(point.y-guard.Position.y)<=3f)return guard;}
            return null;
        }
        /// <summary>
        /// Expired windows are purged at most once every 0.8 seconds, not on every call.
        /// </summary>
        private float ResolveMineOverlap(int squadId,int enemyId,float damage)
        {if(Elapsed>=nextMineWindowCleanup){expiredMineWindows.Clear();foreach(var pair in mineHitWindows)if(pair.Value.Until<=Elapsed)expiredMineWindows.Add(pair.Key);
            foreach(long k in expiredMineWindows)mineHitWindows.Remove(k);nextMineWindowCleanup=Elapsed+.8f;}
            // Packs squad and enemy into one key, the same way LocalArrowCell packs cells.
            long key=((long)squadId<<32)|(uint)enemyId;
            // Within a live 0.8-second window only damage above the window's highest so far gets
            // through. For example, hits of 30, 20 and 50 return 30, 0 and 20. A raise does not
            // extend Until.
            if(mineHitWindows.TryGetValue(key,out MineHitWindow window)&&window.Until>Elapsed)
            {float extra=Mathf.Max(0f,damage-window.Damage);if(extra>0f){window.Damage=damage;mineHitWindows[key]=window;}
                return extra;}
            mineHitWindows[key]=new MineHitWindow{Until=Elapsed+.8f,Damage=damage};return damage;
        }
        /// <summary>
        /// Records only Skeleton and SkeletonArcher deaths that were not themselves raised, each
        /// usable for 45 seconds. The oldest is dropped once 256 are held.
        /// </summary>
        private void RememberSkeleton(EnemyState fallen)
        {if(fallen.RaisedUndead||(fallen.Kind!=EnemyKind.Skeleton&&fallen.Kind!=EnemyKind.SkeletonArcher))return;
            if(boneRemnants.Count>=256)boneRemnants.RemoveAt(0);
            boneRemnants.Add(new BoneRemnant{Fallen=fallen,Expires=Elapsed+45f});}
        /// <summary>
        /// Returns true while a raise is already channelling. The once-per-second retry is booked
        /// before the 24-raise cap is checked, so a full cap still delays the next try.
        /// </summary>
        private bool TryDeathRaise(EnemyState knight)
        {   if(knight.CreaturePhase==DeathRaisePhase)return true;
            if(Elapsed<knight.NextDeathRaise||knight.ChannelUntil>0f||knight.AttackUntil>Elapsed)return false;
            knight.NextDeathRaise=Elapsed+1f;if(deathRaises.Count>=24)return false;
            var raise=new DeathRaise{Knight=knight,At=Elapsed+DeathRaiseWindup};
            // Gathers up to 8 unclaimed, unexpired bones within 16 units (256 squared). Fewer than
            // 3 abandons the attempt before anything is claimed.
            foreach(BoneRemnant bone in boneRemnants)
                if(bone.Claimed||bone.Expires<=Elapsed||FlatSqr(bone.Fallen.Position,knight.Position)>256f)continue;
                else{raise.Bones.Add(bone);if(raise.Bones.Count==8)break;}
            if(raise.Bones.Count<3)return false;
            foreach(BoneRemnant bone in raise.Bones)
            {bone.Claimed=true;int before=Effects.Count;
                AddEffect(knight.Position,bone.Fallen.Position,DeathViolet,4f,1.2f,1,false,-1,default,
                    1,CouncilModel.Definitions.Length+19,true,1f,6);
                // Assumes a successful AddEffect appended its effect as the last entry.
                if(Effects.Count>before)raise.Effects.Add(Effects[Effects.Count-1].Id);}
            // If any beam failed to appear, all claims and the beams that did appear are rolled
            // back, leaving no partial raise.
            if(raise.Effects.Count!=raise.Bones.Count)
            {foreach(BoneRemnant bone in raise.Bones)bone.Claimed=false;
                foreach(int id in raise.Effects)Effects.RemoveAll(e=>e.Id==id);return false;}
            // On success the knight channels until the raise time and cannot start another raise
            // for 22 seconds.
            knight.CreaturePhase=DeathRaisePhase;knight.ChannelUntil=raise.At;
            knight.NextDeathRaise=Elapsed+22f;
            knight.TelegraphPosition=knight.Position;
            MarkEnemyAttack(knight,knight.Position,4f);deathRaises.Add(raise);
            EventMessage="BONES STIRRING — kill or stun the Death Knight before its resurrection finishes.";
            return true;
        }
        /// <summary>
        /// Iterates backwards so RemoveAt does not skip entries.
        /// </summary>
        private void TickDeathRaises()
        {for(int i=deathRaises.Count-1;i>=0;i--)
            {var raise=deathRaises[i];EnemyState knight=raise.Knight;
                // A raise is cancelled if the knight dies, is stunned, or its channel was cleared.
                // Otherwise it resolves once At passes.
                bool expired=!knight.Alive||knight.StunnedUntil>Elapsed||knight.ChannelUntil<=0f;
                if(!expired&&Elapsed<raise.At)continue;
                foreach(BoneRemnant bone in raise.Bones)
                {bone.Claimed=false;
                    // Each bone raises a copy of its fallen enemy at 55% health with a 1.2-second
                    // rise, within the concurrent-enemy cap. The Expires value of 0 lets the final
                    // RemoveAll purge it. Bones from a cancelled raise, or skipped by the cap, are
                    // unclaimed but kept until their own expiry.
                    if(!expired&&Spawned-Killed-SelfDestructed-Leaked<MaxConcurrentEnemies)
                    {EnemyState fallen=bone.Fallen;EnemyState restored=AddEnemy(fallen.Kind,fallen.Route,fallen.Position,fallen.Segment,true,fallen.Star);
                        restored.RaisedUndead=true;restored.Health=restored.MaxHealth*.55f;restored.GraveRisePosition=restored.Position;
                        restored.GraveRiseStartedAt=Elapsed;restored.GraveRiseUntil=Elapsed+1.2f;
                        bone.Expires=0f;}
                }foreach(int id in raise.Effects)Effects.RemoveAll(e=>e.Id==id);
                knight.ChannelUntil=0f;knight.CreaturePhase=0;knight.AttackUntil=Elapsed;deathRaises.RemoveAt(i);
            }boneRemnants.RemoveAll(b=>!b.Claimed&&b.Expires<=Elapsed);
        }
        /// <summary>
        /// Regroups ShadowAssassin spawns into packs of up to 4 spaced through the wave, keeping
        /// each group's own order. With 30 spawns and 6 assassins, packs is 2 and spacing 10, so
        /// scouts fill slots 5 to 8 and 15 to 16.
        /// </summary>
        private static void ArrangeAssassinPacks(List<EnemySpawn> army,int wave,int players)
        {Queue<EnemySpawn> scouts=new Queue<EnemySpawn>(),others=new Queue<EnemySpawn>();
            foreach(EnemySpawn spawn in army)if(spawn.Kind==EnemyKind.ShadowAssassin)scouts.Enqueue(spawn);else others.Enqueue(spawn);
            if(scouts.Count==0)return;int packs=(scouts.Count+3)/4;
            int spacing=Mathf.Max(5,army.Count/(packs+1));int inserted=0;
            for(int i=0;i<army.Count;i++)
            {if(i%spacing==spacing/2&&scouts.Count>0)inserted=Mathf.Min(4,scouts.Count);
                // Scouts also fill the tail once the non-scout queue runs out. The pack size is
                // capped by the remaining scouts, so Dequeue never runs dry.
                bool needScout=inserted>0||others.Count==0;
                army[i]=needScout?scouts.Dequeue():others.Dequeue();if(needScout)inserted--;}
        }
        /// <summary>
        /// Wave 18 gets 12 airships, wave 25 gets 8, and unlisted waves get none.
        /// </summary>
        public static int OrcAirshipCount(int wave)
            => wave is 11 or 16 or 21 ? 4 : wave is 8 or 10 ? 3 : wave==6 ? 2 : wave==5 ? 1 :
            wave switch{25=>8,20 or 22 or 24=>6,18=>12,13 or 15=>5,_=>0};
        /// <summary>
        /// Waves 5 and 6 carry 3 and 4 troops; all other waves carry 8.
        /// </summary>
        public static int OrcAirshipCargo(int wave) => wave switch{6=>4,5=>3,_=>8};
        /// <summary>
        /// From each evenly spaced start, the first pass replaces the next OrcRaider or Skitterer
        /// with wraparound. Only if none exists does a second pass take a Phalanx. With neither,
        /// that airship is not placed.
        /// </summary>
        private static void AddOrcAirships(List<EnemySpawn> army,int wave)
        {int total=OrcAirshipCount(wave);for(int n=0;n<total;n++)
            {int start=Mathf.Min(army.Count-1,army.Count*(n+1)/(total+1));bool placed=false;
                for(int pass=0;pass<2&&!placed;pass++)for(int offset=0;offset<army.Count;offset++)
                    {int i=(start+offset)%army.Count;bool match=pass==0?army[i].Kind==EnemyKind.OrcRaider||army[i].Kind==EnemyKind.Skitterer
                        :army[i].Kind==EnemyKind.Phalanx;if(!match)continue;
                        army[i]=new EnemySpawn(EnemyKind.OrcAirship,1);placed=true;break;}
            }
        }
        private void InitializeOrcAirship(EnemyState ship)
        {ship.HuskPayloads=ship.HuskBrood=OrcAirshipCargo(WaveNumber);ship.CreaturePhase=0;
            ship.Position.y=Mathf.Max(18f,map.HarpyCruiseHeight(ship.Route,WaveNumber)+10f);
            // zLimit starts at 83 and drops to the lowest z of any live ground defender, or built,
            // targetable, unlocked outpost, near this route.
            ship.CreatureFrom=ship.Position;float zLimit=83f;var road=map.Routes[ship.Route];
            foreach(var defender in Defenders)if(defender.Alive&&!IsFriendlyFlying(defender.Squad.Kind)&&
                defender.Position.z<zLimit&&NearAirshipRoad(road,defender.Position))zLimit=defender.Position.z;
            foreach(var outpost in Outposts.States)if(outpost.Built&&outpost.Targetable&&outpost.UnlockWave<=WaveNumber&&
                outpost.Position.z<zLimit&&NearAirshipRoad(road,outpost.Position))zLimit=outpost.Position.z;
            // Aims 22 units beyond that front, clamped to -155..105. With no defenders the aim is
            // z 105.
            float target=Mathf.Clamp(zLimit+22f,-155f,105f);
            float best=float.MaxValue;int segment=-1;
            // Considers interior road vertices only, so road[i+1] exists. It picks the one closest
            // to the aim whose ground is clear, together with its path to the next vertex.
            for(int i=1;i<road.Length-1;i++)
            {Vector3 point=road[i];if(point.z<-180f||point.z>108f)continue;
                float distance=Mathf.Abs(point.z-target);
                if(distance<best&&map.CombatGroundClear(point,.8f)&&map.CombatGroundSegment(point,road[i+1],.55f))
                    {best=distance;segment=i;}
            }
            // With no usable landing vertex the ship leaves at once and carries no troops.
            if(segment<0){ship.HuskBrood=0;DepartOrcAirship(ship);return;}
            ship.Segment=segment+1;ship.CreatureTo=road[segment];ship.CreatureTo.y=map.GroundHeight(ship.CreatureTo);
            ship.TelegraphPosition=ship.CreatureTo;
            float x=ship.Route<2?-1:1;
            // Starts at x ±218 on its route's side, 65 units short of the landing z plus 0, 18 or
            // 36 by Id%3, clamped to -260..50.
            ship.Position=new Vector3(x*218f,ship.Position.y,Mathf.Clamp(ship.CreatureTo.z-65f-(ship.Id%3)*18,-260f,50f));
            ship.CreatureFrom=ship.Position;Face(ship,ship.CreatureTo);
        }
        /// <summary>
        /// True when any road vertex lies within 12 units in z and 42 in x of the point.
        /// </summary>
        private static bool NearAirshipRoad(Vector3[] road,Vector3 p)
        {foreach(Vector3 vertex in road)if(Mathf.Abs(vertex.z-p.z)<12f&&Mathf.Abs(vertex.x-p.x)<42f)return true;return false;}
        private void TickOrcAirship(EnemyState ship,float dt)
        {
            // Phase 0 flies to the landing point at cruise height, then starts a 4-second
            // telegraph with a message and an effect marking the zone.
            if(ship.CreaturePhase==0)
            {Vector3 brake=ship.CreatureTo;brake.y=ship.CreatureFrom.y;Face(ship,brake);
                ship.Position=Vector3.MoveTowards(ship.Position,brake,EffectiveSpeed(ship)*dt);
                if(FlatDistance(ship.Position,brake)>.2f)return;ship.CreaturePhase=1;ship.CreaturePhaseUntil=Elapsed+4f;
                EventMessage="ORC AIRSHIP — raiders preparing to drop behind the line. Bring anti-air to the marked landing zone!";
                AddEffect(ship.Position,ship.TelegraphPosition,Amber,.8f,4f,1,true,-1,default,1,CouncilModel.Definitions.Length+23);return;
            }
            // Phase 1 does not return after switching, so the same tick falls through into phase
            // 2.
            if(ship.CreaturePhase==1){if(Elapsed<ship.CreaturePhaseUntil)return;ship.CreaturePhase=2;ship.AbilityClock=Elapsed;
                ship.CreaturePhaseUntil=Elapsed+14f;}
            if(ship.CreaturePhase==2)
            {if(ship.HuskBrood<=0){if(Elapsed>=ship.AbilityClock+3f)DepartOrcAirship(ship);return;}
                if(Elapsed>=ship.CreaturePhaseUntil){DepartOrcAirship(ship);return;}
                if(Elapsed<ship.AbilityClock||Spawned-Killed-SelfDestructed-Leaked>=MaxConcurrentEnemies)return;
                int dropped=ship.HuskPayloads-ship.HuskBrood;
                Vector3 target=ship.TelegraphPosition;
                // Lays drops on a 3x3 grid around the landing point, so dropped 0 is (-1.35,
                // -1.25) and dropped 4 is the centre. If the ground path from that offset back to
                // the point is blocked, the drop uses the point itself.
                Vector3 touchdown=new Vector3((dropped%3-1)*1.35f,0f,(dropped/3-1)*1.25f);
                Vector3 attempted=target+touchdown;attempted.y=map.GroundHeight(attempted);
                if(map.CombatGroundSegment(attempted,target,.55f))target=attempted;
                // From wave 7 on, the fourth drop (index 3) is a shaman and the seventh (index 6)
                // a sapper; otherwise drops are raiders.
                EnemyKind payload=WaveNumber<=6?EnemyKind.OrcRaider:dropped switch{6=>EnemyKind.OrcSapper,3=>EnemyKind.OrcShaman,_=>EnemyKind.OrcRaider};
                int payloadStar=WaveNumber>=20?2:1;
                var spawn=AddEnemy(payload,ship.Route,target,ship.Segment,true,payloadStar);
                // Sets the troop up for the 3-second descent that TickAirDrop interpolates from
                // under the ship to its touchdown spot.
                spawn.CreaturePhase=9;spawn.CreatureFrom=ship.Position+touchdown;spawn.CreatureTo=target;spawn.Position=spawn.CreatureFrom;
                spawn.CreaturePhaseUntil=Elapsed+3f;spawn.Facing=ship.Facing;spawn.Lane=0f;
                ship.HuskBrood--;ship.AbilityClock=Elapsed+.7f;return;
            }
            // Phase 3 flies out at 10 units per second and removes the ship as self-destructed on
            // arrival or after its 35-second limit.
            if(ship.CreaturePhase==3){Face(ship,ship.CreatureTo);ship.Position=Vector3.MoveTowards(ship.Position,ship.CreatureTo,10f*dt);
                if(FlatDistance(ship.Position,ship.CreatureTo)<.3f||Elapsed>=ship.CreaturePhaseUntil){ship.Health=0f;SelfDestructed++;}}
        }
        /// <summary>
        /// Clears cargo so no more drops happen, and sets an exit 10 units back in z toward the
        /// nearer side at x ±174.
        /// </summary>
        private void DepartOrcAirship(EnemyState ship)
        {ship.HuskBrood=ship.HuskPayloads=0;ship.CreaturePhase=3;ship.CreaturePhaseUntil=Elapsed+35f;
            ship.CreatureTo=new Vector3(ship.Position.x<0?-174f:174f,ship.Position.y,ship.Position.z-10f);}
        private void TickAirDrop(EnemyState troop)
        {float t=Mathf.Clamp01(1f-(troop.CreaturePhaseUntil-Elapsed)/3f);
            troop.Position=Vector3.Lerp(troop.CreatureFrom,troop.CreatureTo,t);if(t<1f)return;
            troop.CreaturePhase=0;troop.CreaturePhaseUntil=0f;troop.Position=troop.CreatureTo;
            troop.Cooldown=Mathf.Max(troop.Cooldown,.35f);
            AddEffect(troop.Position,troop.Position,new Color(.6f,.51f,.32f),.35f,.8f,1,false,-1);
        }
        public int PendingOrcCatapultStones => catapultStones.Count;
        private void ResetOrcCatapults()
        {
            catapultStones.Clear();
            catapultSites.Clear();
        }
    }
}
