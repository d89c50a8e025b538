/*
 * Turns unit and effect state into draw calls for models and particle effects. It picks a rig
 * style number per model, eases facing and motion per unit id, and queues instance matrices.
 * Facing lives in shownFacings and motion in motionTracks. AddModel appends to three parallel
 * lists per group (matrix, motion, owner appearance), and DrawAnimated reads them by the same
 * index and submits them in batches. Enemy torches are capped with a counter plus a cohort set, so
 * one carrier stands for a block of enemies. Projectiles follow arcs computed by static helpers;
 * the draw methods place layered Particle calls along those arcs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Model indices below FriendlyCount map to CouncilModel definitions, and the rest to enemy
        /// kinds. Specific kinds are tested first, then general fallbacks: an unlisted melee unit
        /// gives 0, Artillery 5, Arcanist 2 and anything else 1. An unlisted enemy kind gives 0.
        /// </summary>
        static float RigStyle(int model)
        {
            if (model < FriendlyCount) { var def=CouncilModel.Definitions[model];
                // Order matters here because IsMelee and Class are only reached when no listed
                // Kind matched. A listed kind that is also melee still gets its own value.
                if(def.Kind==UnitKind.Ironbound) return 28; if(def.Kind==UnitKind.Dawnwarden) return 29; if(def.Kind==UnitKind.Oathblade) return 7; if(def.Kind==UnitKind.DawnKnight) return 8; if(def.Kind==UnitKind.WyrmBane) return 5; if(def.Kind==UnitKind.Sapper) return 13; if(def.Kind==UnitKind.Pikeman) return 15; if(def.Kind==UnitKind.BattleCleric) return 16; if(def.Kind==UnitKind.MortarBattery) return 17; if(def.Kind==UnitKind.ScoutBrigade) return 18; if(def.Kind==UnitKind.DwarfGyrocopter) return 19; if(def.Kind==UnitKind.AetherColossus) return 30; if(def.Kind==UnitKind.IronrootAncient) return 23; if(def.Kind==UnitKind.TempestArchon) return 24; if(def.IsMelee) return 0; if(def.Class=="Artillery") return 5; return def.Class=="Arcanist"?2:1;
            }
            // Enemy models come after the friendly ones, so subtracting FriendlyCount gives the
            // enemy kind. For example, model FriendlyCount+3 becomes EnemyKind value 3.
            EnemyKind kind=(EnemyKind)(model-FriendlyCount);
            if(kind==EnemyKind.TimberSiegeTank || kind==EnemyKind.OrcAirship || kind==EnemyKind.OrcWarAirship || kind==EnemyKind.OrcLightGunship) return 20;
            if(kind==EnemyKind.Wolf || kind==EnemyKind.Charger || kind==EnemyKind.Skitterer || kind==EnemyKind.Parasite) return 3;
            if(kind==EnemyKind.Harpy || kind==EnemyKind.FrostDrake) return 4; if(kind==EnemyKind.Ram) return 5; if(kind==EnemyKind.Wurm) return 6; if(kind==EnemyKind.HuskCarrier) return 9; if(kind==EnemyKind.Phalanx) return 22; if(kind==EnemyKind.OrcBrute) return 11; if(kind==EnemyKind.Troll) return 12; if(kind==EnemyKind.ShadowAssassin) return 14; if(kind==EnemyKind.DeathKnight) return 21; if(kind==EnemyKind.FallenRanger) return 1; if(kind==EnemyKind.SkeletonArcher) return 25; if(kind==EnemyKind.SkeletonGiant) return 26; if(kind==EnemyKind.OrcCatapult) return 27; if(kind==EnemyKind.BlightHurler || kind==EnemyKind.OrcShaman) return 2; return 0;
        }
        /// <summary>
        /// An unseen id starts at the target, and a committed attack snaps straight to it.
        /// Otherwise the facing turns at up to 420 degrees per second, with dt clamped to 0.1. A
        /// 0.016 frame turns at most 6.72 degrees, and a stalled frame turns at most 42. New ids
        /// are stored only while fewer than 6500 are tracked. Past that, an unstored id snaps to
        /// its target on every call.
        /// </summary>
        float ShownFacing(int id,float target,bool committedAttack,float dt){ float current;if(!shownFacings.TryGetValue(id,out current))current=target; float result=committedAttack?target:Mathf.MoveTowardsAngle(current,target,420f*Mathf.Clamp(dt,0,.1f));if(shownFacings.Count<6500 || shownFacings.ContainsKey(id))shownFacings[id]=result; return result; }
        /// <summary>
        /// Packs four values into a Vector4. x is the movement blend, y is the share of the attack
        /// window left (attackUntil−elapsed=.225 with duration .45 gives .5), z is a per-id phase
        /// from id%997, and w runs from 1 to 2 as a hurt pulse decays.
        /// </summary>
        Vector4 Motion(int id,Vector3 point,float attackUntil,float elapsed,float health,float duration=.45f){
            // A new track starts at the current point and health, so its first call registers
            // neither movement nor damage.
            MotionTrack t; if(!motionTracks.TryGetValue(id,out t)){t=new MotionTrack{Position=point,Health=health,LastDamage=-1000};}
            // Any health drop greater than .001 starts a .3 second hurt pulse.
            if(health<t.Health-.001f){t.HurtUntil=Time.time+.3f;t.LastDamage=Time.time;}
            // Motion of more than 0.02 units (squared .0004) keeps the unit marked as moving for
            // .18 seconds, which bridges frames with small or no motion.
            t.Health=health; if((point-t.Position).sqrMagnitude>.0004f)t.MovingUntil=Time.time+.18f;t.Position=point;
            // The blend eases toward 1 or 0 at 8 per second, so a full walk-to-idle change takes
            // 0.125 seconds. The track is written back so the next call sees the updated values.
            t.Blend=Mathf.MoveTowards(t.Blend,Time.time<t.MovingUntil?1:0,Time.deltaTime*8); motionTracks[id]=t;
            float attack=Mathf.Clamp01((attackUntil-elapsed)/duration),hurt=Mathf.Clamp01((t.HurtUntil-Time.time)/.3f);return new Vector4(t.Blend,attack,id%997*.73f,1+hurt);
        }
        /// <summary>
        /// The group index is model*3 plus the star clamped to 1..3, minus 1; model 4 with star 5
        /// gives group 14. All three lists get one entry together, so index i in each describes the
        /// same instance.
        /// </summary>
        void AddModel(int model,int star,Vector3 point,Quaternion rotation,float scale,Vector4 motion,Vector4 ownerAppearance=default,bool alreadyVisible=false)
        { if(!alreadyVisible && !ModelVisible(model,star,point,scale))return; int g=model*3+Mathf.Clamp(star,1,3)-1;groups[g].Add(Matrix4x4.TRS(point,rotation,Vector3.one*scale));motionGroups[g].Add(motion);ownerGroups[g].Add(ownerAppearance); }
        void DrawAnimated(int group)
        {
            // group/3 recovers the model and group%3+1 the rank, which reverses the indexing in
            // AddModel.
            var list=groups[group];if(list.Count==0)return;var motion=motionGroups[group];var owner=ownerGroups[group];int model=group/3;var mesh=RankMesh(model,group%3+1);Vector4 rig=rigInfo[model];
            // Model 15 replaces its rigInfo entry with values read from the mesh bounds: top
            // height, half-width of at least .2, depth, and 7.
            if(model==15){var b=mesh.bounds;rig=new Vector4(b.max.y,Mathf.Max(.2f,b.extents.x),b.size.z,7);}
            // Graphics.DrawMeshInstanced takes at most 1023 instances per call, so 2500 instances
            // go out as 1023, 1023 and 454. The property block is cleared and refilled for each
            // batch. Model FriendlyCount+29 always uses the first rank material. The triangle
            // count is index count/3 times instances, computed as long.
            for(int start=0;start<list.Count;start+=1023){int count=Mathf.Min(1023,list.Count-start);list.CopyTo(start,buffer,0,count);motion.CopyTo(start,motionBuffer,0,count);owner.CopyTo(start,ownerBuffer,0,count);motionProperties.Clear();motionProperties.SetVectorArray(MotionId,motionBuffer);motionProperties.SetVectorArray(OwnerId,ownerBuffer);motionProperties.SetVector(RigId,rig);motionProperties.SetFloat(TorchId,TorchFillForModel(model,nightLights.Strength,nightLights.TorchStrength));Graphics.DrawMeshInstanced(mesh,0,model==FriendlyCount+29?rankMaterials[0]:rankMaterials[group%3],buffer,count,motionProperties,UnityEngine.Rendering.ShadowCastingMode.On,true);LastInstances+=count;LastDrawCalls++;LastSubmittedTriangles+=(long)mesh.GetIndexCount(0)/3*count;}
        }
        public static bool CanCarryEnemyTorch(EnemyKind kind)
        {
            // Exactly five enemy kinds can carry torches.
            return kind==EnemyKind.Orc || kind==EnemyKind.Phalanx || kind==EnemyKind.OrcBrute || kind==EnemyKind.OrcShaman || kind==EnemyKind.Warboss;
        }
        public static float TorchFillForModel(int model,float friendlyStrength,float torchStrength)
        {
            // Friendly models take the friendly strength directly. Torch-capable enemies get 22%
            // of the torch strength, so strength 1 gives .22, and all other enemies get 0.
            if(model<FriendlyCount)return friendlyStrength;
            return CanCarryEnemyTorch((EnemyKind)(model-FriendlyCount))?torchStrength*.22f:0f;
        }
        /// <summary>
        /// A null array returns 0, but an array with no living, unfrozen, non-null member returns
        /// -1. Members are scanned from index 0, so the lowest qualifying index wins.
        /// </summary>
        public static int FirstTorchBearer(MemberCombatState[] members)
        {
            if(members==null)return 0;
            for(int i=0;i<members.Length;i++)if(members[i]!=null && members[i].Alive && !members[i].FrozenForWave)return i;
            return -1;
        }
        bool RegisterEnemyTorch(EnemyState enemy)
        {
            // Registration is refused for a dead enemy, torches at or below .005 strength, 32
            // bearers already registered, or a kind that cannot carry.
            if(!enemy.Alive || nightLights.TorchStrength<=.005f || enemyTorchBearers>=32 || !CanCarryEnemyTorch(enemy.Kind))return false;
            // The route fills the high 32 bits and (Id−1)/24 the low bits. Ids 1–24 on one route
            // share cohort 0 and ids 25–48 share cohort 1, while ids of 0 or less clamp into
            // cohort 0.
            long cohort=((long)enemy.Route<<32)|(uint)(Mathf.Max(0,enemy.Id-1)/24);
            // HashSet.Add returns false for a cohort already present, so only the first enemy
            // registered per cohort gets a torch.
            if(!torchCohorts.Add(cohort))return false;
            enemyTorchBearers++;return true;
        }
        void DrawCarriedTorch(Vector3 point,Quaternion facing,float height,float scale,int id)
        {
            // Torches below .005 strength draw nothing and add no light.
            float strength=nightLights.TorchStrength;
            if(strength<.005f)return;
            Quaternion leanRotation=facing*Quaternion.Euler(-12f,0f,6f);
            Vector3 lean=leanRotation*Vector3.up;
            // The handle offset is expressed in the unit's facing frame and scaled with the unit,
            // so it stays at the same side of the body.
            Vector3 handle=point+facing*new Vector3(.47f,height*.48f,.2f)*scale;
            Vector3 bowl=handle+lean*.57f*scale;
            float flame=FriendlyNightIllumination.Flicker(id,Time.time);
            nightLights.AddLight(bowl+Vector3.up*.15f,id);
            Particle(6,handle+lean*.27f*scale,new Vector3(.075f,.58f,.075f)*scale,leanRotation);
            Particle(8,bowl-lean*.055f*scale,new Vector3(.13f,.1f,.13f)*scale,leanRotation);
            // The two flame layers scale by the flicker and the torch strength, so they shrink as
            // torches dim while the handle and bowl keep full size.
            Particle(5,bowl+lean*.085f*scale,new Vector3(.19f,.27f*flame,.17f)*scale*strength,leanRotation);
            Particle(10,bowl+lean*.11f*scale,new Vector3(.09f,.18f*flame,.095f)*scale*strength,leanRotation);
            // An ember rises .12 over a repeating cycle at 1.8 per second, phase-shifted by id so
            // nearby torches do not pulse together.
            Particle(10,bowl+Vector3.up*(.31f+Mathf.Repeat(Time.time*1.8f+id*.37f,1f)*.12f)*scale,Vector3.one*.045f*scale*strength);
        }
        void DrawBurrowTrail(EnemyState enemy,CanyonTerrain map)
        {
            // The trail runs from the enemy's position away from TelegraphPosition, flattened to
            // the ground plane.
            Vector3 backward=enemy.TelegraphPosition-enemy.Position;
            backward.y=0;
            // When the two points nearly coincide (squared distance under .001), the Facing yaw
            // supplies the direction so Normalize has a non-zero vector.
            if(backward.sqrMagnitude<.001f)backward=Quaternion.Euler(0,enemy.Facing,0)*Vector3.forward;
            backward.Normalize();
            Vector3 side=Vector3.Cross(Vector3.up,backward);
            for(int segment=0;segment<7;segment++)
            {
                // Seven segments .45 apart span 2.7 units, each swaying sideways by up to .12
                // along a sine that shifts per segment and per enemy id.
                float distance=segment*.45f;
                float wave=Mathf.Sin(Time.time*8+enemy.Id+segment*1.7f);
                Vector3 point=enemy.Position-backward*distance+side*wave*.12f;
                // Each segment is placed .055 above the ground height at its own point, so the
                // trail follows uneven terrain.
                point.y=map.GroundHeight(point)+.055f;
                Quaternion burrowFacing=Quaternion.LookRotation(backward)*Quaternion.Euler(0,(segment%2==0?1:-1)*23,0);
                Particle(11,point,new Vector3(.06f,.025f,.62f),burrowFacing);
                Particle(6,point+side*.13f+Vector3.up*(.04f+Mathf.Abs(wave)*.14f),new Vector3(.14f,.12f,.18f)*(1-segment*.055f),burrowFacing);
                Particle(7,point-side*.17f+Vector3.up*(.06f+Mathf.Abs(wave)*.11f),Vector3.one*.1f);
            }
            // The ripple cycles 0 to 1, growing the dust ring's radius from .35 to 1.45 while its
            // particles shrink to 40%.
            float ripple=Mathf.Repeat(Time.time*.9f+enemy.Id*.37f,1f);
            for(int dust=0;dust<10;dust++)
            {
                // Ten dust points at 36 degree steps.
                float angle=dust*Mathf.PI/5;
                Vector3 point=enemy.Position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*(.35f+ripple*1.1f);
                point.y=map.GroundHeight(point)+.06f;
                Particle(6,point,new Vector3(.1f,.07f,.26f)*(1-ripple*.6f),Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0));
            }
        }
        void DrawWurmEruption(Vector3 center,float t)
        {
            // The radius reaches its 4.5 maximum at t=1/3 and holds there. Dust points are snapped
            // to the ground only when lightingTerrain is set.
            float radius=Mathf.Clamp01(t*3)*4.5f;
            for(int dust=0;dust<24;dust++)
            {
                float angle=dust*Mathf.PI/12;
                Vector3 point=center+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius;
                if(lightingTerrain!=null)point.y=lightingTerrain.GroundHeight(point)+.08f;
                Particle(dust%3==0?7:6,point,new Vector3(.28f,.1f,.46f)*(1-t),Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0));
            }
            for(int shard=0;shard<22;shard++)
            {
                // Steps of 2.4 radians spread the 22 shards unevenly around the circle. Their
                // outward speed varies with shard%4 and their height with shard%3, peaking at t=.5
                // through the sine.
                float yaw=shard*2.4f,distance=.4f+t*(1.2f+shard%4*.3f);
                Vector3 point=center+new Vector3(Mathf.Cos(yaw)*distance,Mathf.Sin(t*Mathf.PI)*(1+shard%3*.45f),Mathf.Sin(yaw)*distance);
                Particle(shard%3==0?7:6,point,new Vector3(.16f,.25f,.2f)*(1-t),Quaternion.Euler(t*260,shard*37,t*170));
            }
        }
        void DrawOverclock(BattleEffect e,float t)
        {
            // Only Type 0 draws the stream of nine pulses from From to To. Each pulse is offset by
            // 1/9 and wraps 1.8 times per unit of t. Every type draws the spark ring.
            if(e.Type==0)
            {
                Vector3 path=e.To-e.From;
                Quaternion facing=path.sqrMagnitude>.001f?Quaternion.LookRotation(path):Quaternion.identity;
                for(int p=0;p<9;p++)Particle(p%3==0?10:4,Vector3.Lerp(e.From,e.To,Mathf.Repeat(t*1.8f+p/9f,1f)),new Vector3(.075f,.075f,.25f),facing);
            }
            Vector3 blast=e.To+Vector3.up*.25f;
            for(int spark=0;spark<12;spark++)
            {
                float angle=spark*Mathf.PI/6+t*2;
                // Twelve sparks sit on a vertical ring of radius .65 that turns 2 radians per unit
                // of t.
                Particle(spark%3==0?4:10,blast+new Vector3(Mathf.Cos(angle)*.65f,Mathf.Sin(angle)*.65f),new Vector3(.13f,.2f,.09f)*(1-t*.5f),Quaternion.Euler(0,0,angle*Mathf.Rad2Deg));
            }
        }
        public static Vector3 EnemyProjectilePosition(BattleEffect e,float t,EnemyKind kind)
        {
            t=Mathf.Clamp01(t);
            // The arc height depends on kind. An archer uses 12% of the distance clamped to .75–3,
            // so 20 units gives 2.4. A BlightHurler uses 19% clamped to 3–7, an Orc a fixed 1.1,
            // and all others .25.
            float arc=kind==EnemyKind.SkeletonArcher?Mathf.Clamp(Vector3.Distance(e.From,e.To)*.12f,.75f,3):
                      kind==EnemyKind.BlightHurler?Mathf.Clamp(Vector3.Distance(e.From,e.To)*.19f,3,7):
                      kind==EnemyKind.Orc?1.1f:.25f;
            // sin(tπ) makes the lift zero at both ends and full height at t=.5.
            return Vector3.Lerp(e.From,e.To,t)+Vector3.up*Mathf.Sin(t*Mathf.PI)*arc;
        }
        void DrawEnemyMissile(BattleEffect e,float t,EnemyKind kind)
        {
            // Type 1 is a burst at the target only, spreading outward with t (at least .6 radius)
            // while shrinking, and skips the flight visuals.
            if(e.Type==1)
            {
                for(int p=0;p<10;p++)
                {
                    float angle=p*2.4f;
                    Vector3 offset=new Vector3(Mathf.Cos(angle),Mathf.Sin(angle*2)*.5f,Mathf.Sin(angle))*t*Mathf.Max(.6f,e.Size);
                    Particle(kind==EnemyKind.OrcShaman?9:kind==EnemyKind.Orc?8:13,e.To+offset,Vector3.one*.13f*(1-t));
                }
                return;
            }
            Vector3 point=EnemyProjectilePosition(e,t,kind);
            Vector3 path=e.To-e.From;
            Quaternion facing=path.sqrMagnitude>.001f?Quaternion.LookRotation(path):Quaternion.identity;
            if(kind==EnemyKind.Orc)
            {
                // The spin rotates 1080 degrees over t from 0 to 1, which is three full turns per
                // flight. The eight parts are offsets within that spinning frame, so they turn as
                // one object.
                Quaternion spin=facing*Quaternion.Euler(t*1080,0,-12f);
                Particle(6,point,new Vector3(.12f,1.08f,.12f),spin);Particle(11,point+spin*new Vector3(0,-.32f,0),new Vector3(.17f,.3f,.17f),spin);
                Particle(8,point+spin*new Vector3(0,.33f,0),new Vector3(.26f,.27f,.24f),spin);Particle(8,point+spin*new Vector3(-.22f,.33f,0),new Vector3(.23f,.19f,.22f),spin);
                Particle(8,point+spin*new Vector3(.25f,.31f,0),new Vector3(.36f,.33f,.23f),spin);Particle(8,point+spin*new Vector3(.46f,.2f,0),new Vector3(.23f,.49f,.24f),spin);
                Particle(12,point+spin*new Vector3(.59f,.2f,0),new Vector3(.065f,.49f,.26f),spin);Particle(12,point+spin*new Vector3(.39f,.47f,0),new Vector3(.34f,.055f,.25f),spin);
            }
            else
            {
                // Shaman missiles are smaller (.38) and use material 9, while others are .72 with
                // material 13. Eight shards trail behind along the path at .14 steps and shrink
                // with each step.
                int material=kind==EnemyKind.OrcShaman?9:13;float scale=kind==EnemyKind.OrcShaman?.38f:.72f;
                Particle(11,point,Vector3.one*scale,Quaternion.Euler(t*430,t*270,30));
                for(int shard=0;shard<8;shard++){float a=shard*1.7f+t*11f;Vector3 o=facing*new Vector3(Mathf.Sin(a)*scale*.6f,Mathf.Cos(a)*scale*.6f,-shard*.14f);Particle(material,point+o,Vector3.one*(.16f-shard*.012f));}
            }
            // Launch puffs appear at From only during the first 16% of t and shrink to nothing at
            // t=.16.
            if(t<.16f)for(int puff=0;puff<5;puff++)Particle(kind==EnemyKind.Orc?7:9,e.From+Vector3.up*puff*.08f,Vector3.one*.15f*(1-t/.16f));
        }
        static bool IsHealingEffect(BattleEffect effect)
        {
            // Source 18 heals on Type 0 or 1. Source 16 heals on an ability of Type 1, or on a
            // Type 0 whose green exceeds red by more than .12; a colour with red .3 and green .5
            // qualifies.
            return (effect.SourceKind==18 && (effect.Type==0 || effect.Type==1)) ||
                   (effect.SourceKind==16 && (effect.Type==1 && effect.IsAbility || (effect.Type==0 && effect.Color.g>effect.Color.r+.12f)));
        }
        void DrawHealing(BattleEffect effect,float t)
        {
            float faded=1-t;
            if(effect.Type==0)
            {
                Vector3 travel=effect.To-effect.From;
                Quaternion facing=travel.sqrMagnitude>.001f?Quaternion.LookRotation(travel):Quaternion.identity;
                for(int spark=0;spark<10;spark++)
                {
                    // Each spark trails the one before by .06 in progress. Spark 0 reaches the
                    // target at t≈.714, while spark 9 is only at .86 when t reaches 1.
                    float progress=Mathf.Clamp01(t*1.4f-spark*.06f),swirl=spark*1.5f+t*8;
                    Particle(spark%3==0?10:13,Vector3.Lerp(effect.From,effect.To,progress)+facing*
                        new Vector3(Mathf.Cos(swirl)*.1f,Mathf.Sin(swirl)*.1f,0),
                        new Vector3(.075f,.075f,.25f)*(.35f+.65f*faded),facing);
                }
                // The rising mark smooth-steps in between t .4 and .85, then fades with 1−t.
                float emergence=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.4f,.85f,t))*faded;
                Particle(12,effect.To+Vector3.up*.25f,new Vector3(.09f,.65f,.09f)*emergence);
                Particle(10,effect.To+Vector3.up*.36f,new Vector3(.42f,.09f,.09f)*emergence);
                return;
            }
            // Effects that are not Type 0 draw an expanding ring. Its radius is at least 1,
            // growing from 25% to 100% of that size and lifting up to .3 at mid-life.
            float radius=Mathf.Max(1,effect.Size);
            for(int particle=0;particle<24;particle++)
            {
                float angle=particle*Mathf.PI/12;
                Vector3 offset=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius*(.25f+.75f*t);
                Vector3 point=effect.To+offset+Vector3.up*(.13f+Mathf.Sin(t*Mathf.PI)*.3f);
                Particle(particle%3==0?10:13,point,new Vector3(.12f,.07f,.24f)*faded,Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0));
                if(particle%3==0)Particle(12,point+Vector3.up*(.15f+t*.6f),new Vector3(.06f,.23f,.06f)*faded);
            }
        }
        public static Vector3 WyrmBoltPosition(BattleEffect effect,float progress)
        {
            // A straight, clamped path, so the bolt never overshoots its target.
            return Vector3.Lerp(effect.From,effect.To,Mathf.Clamp01(progress));
        }
        void DrawWyrmBolt(BattleEffect effect,float t)
        {
            Vector3 axis=effect.To-effect.From;
            Quaternion facing=axis.sqrMagnitude>.001f?Quaternion.LookRotation(axis):Quaternion.identity;
            // Ability bolts are longer (3.1 against 2.4), leave nine tapering segments instead of
            // four, and add four orbiting streaks.
            bool ability=effect.IsAbility;float visualLength=ability?3.1f:2.4f;
            if(effect.Type==0)
            {
                Vector3 core=WyrmBoltPosition(effect,t);
                Vector3 head=core+facing*Vector3.forward*(visualLength*.48f);
                Particle(6,core,new Vector3(.12f,.12f,visualLength),facing);
                Particle(10,core,new Vector3(.18f,.18f,.56f),facing);
                Particle(12,head,new Vector3(.2f,.16f,.62f),facing);
                for(int finSide=-1;finSide<=1;finSide+=2)
                {
                    Particle(8,head+facing*new Vector3(finSide*.2f,0,-.19f),
                        new Vector3(.12f,.1f,.48f),facing*Quaternion.Euler(0,finSide*32,0));
                    Particle(10,core+facing*new Vector3(finSide*.15f,0,-visualLength*.35f),
                        new Vector3(.4f,.06f,.33f),facing);
                }
                for(int segment=1;segment<=(ability?9:4);segment++)
                {
                    Vector3 point=core-facing*Vector3.forward*(segment*.34f);
                    float taper=(ability?.11f:.065f)*(1-segment*.065f);
                    Particle(segment%3==0?12:10,point,new Vector3(taper,taper,.5f),facing);
                }
                if(ability)for(int orbit=0;orbit<4;orbit++)
                {
                    float angle=orbit*Mathf.PI*.5f+Time.time*5;
                    Particle(12,core+facing*new Vector3(Mathf.Cos(angle)*.25f,Mathf.Sin(angle)*.25f,-.5f),new Vector3(.045f,.045f,.9f),facing);
                }
                // The launch flash is full when Life equals MaxLife and reaches zero once Life has
                // dropped .16 below it.
                float flash=Mathf.Clamp01(1-(effect.MaxLife-effect.Life)/.16f);
                if(flash>0)for(int sparkle=0;sparkle<6;sparkle++)
                {
                    float angle=sparkle*Mathf.PI/3;
                    Particle(10,effect.From+facing*new Vector3(Mathf.Cos(angle)*.36f,Mathf.Sin(angle)*.36f,0),
                        new Vector3(.06f,.06f,.55f)*flash,facing);
                }
            }
            else
            {
                // On impact the core recedes .3 behind the target and an eight-spoke burst expands
                // by .95 while fading.
                float faded=1-t;Vector3 center=effect.To-facing*Vector3.forward*.3f;
                Particle(12,center,new Vector3(.12f,.12f,.95f)*faded,facing);
                for(int ring=0;ring<8;ring++)
                {
                    float angle=ring*Mathf.PI/4;
                    Vector3 direction=facing*new Vector3(Mathf.Cos(angle),Mathf.Sin(angle),-.2f);
                    Particle(ring%2==0?10:8,effect.To+direction*(.2f+t*.95f),
                        new Vector3(.07f,.07f,.35f)*faded,Quaternion.LookRotation(direction));
                }
            }
        }
        public static Vector3 SiegeProjectilePosition(BattleEffect effect,float progress)
        {
            // Source 20 travels flat. Source 8 uses a sine arc with height 25% of travel clamped
            // to 4.5–10. Others use the parabola 4t(1−t) with 18% of travel clamped to 2.2–8. For
            // example, 30 units of non-cannon travel gives height 5.4, lifted 4.05 at t=.25.
            float t=Mathf.Clamp01(progress),travel=Vector3.Distance(effect.From,effect.To);
            bool cannon=effect.SourceKind==8;
            float height=effect.SourceKind==20?0:cannon?Mathf.Clamp(travel*.25f,4.5f,10):Mathf.Clamp(travel*.18f,2.2f,8);
            return Vector3.Lerp(effect.From,effect.To,t)+Vector3.up*(cannon?Mathf.Sin(t*Mathf.PI):4*t*(1-t))*height;
        }
        public static int SiegeStarAccent(int star)
        {
            // Three or more stars give 10 and two give 4. Every other value, including 1, zero or
            // negative, gives 5.
            return star>=3?10:star==2?4:5;
        }
    }
}
