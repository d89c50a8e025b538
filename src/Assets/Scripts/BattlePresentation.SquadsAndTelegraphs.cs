/*
 * Draws per-frame battle visuals from simulation state as particles and models: boss attack
 * telegraphs for an active bounty contract, lingering spell areas, and friendly squads with their
 * members, banners and rank marks. Ground-hugging points take their height from the terrain's
 * GroundHeight so markers follow slopes. DrawSquad keeps per-member pose state in dictionaries,
 * creating a downed pose the first time a member reads as dead and dropping it once that member is
 * alive again. The scale helpers and HeadHeight turn mesh bounds into heights for overhead
 * elements, and DamageVisibility reads motion tracks to fade a damage indicator.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Pritanor {
public sealed partial class BattlePresentation {
    /// <summary>
    /// Draws only while the contract is active and a cast or aftershock time is still ahead of
    /// elapsed. For example, BossCastAt 12 at elapsed 10 counts as a pending cast, and a stamp of
    /// zero or below never counts. Wave 15 draws in colour 4 and other waves in colour 5.
    /// </summary>
    private void DrawBossTelegraphs(BattleSimulation battle, CanyonTerrain map, float elapsed) {
        BountyContractState b = battle.Contract;
        if (b == null || b.Status != BountyContractStatus.Active) return;
        bool cast = b.BossCastAt > elapsed && b.BossCastAt > 0f;
        bool quake = b.BossAftershockAt > elapsed && b.BossAftershockAt > 0f;
        if(!cast && !quake) return;
        int color=b.Wave==15?4:5;
        // Pulses between 0.7 and 1.0 using unscaled time, so the warning keeps moving when the
        // time scale is slowed or zero.
        float pulse=0.85f+0.15f*Mathf.Sin(Time.unscaledTime*8f);
        // Wave 5 outlines a capsule from origin to aim: two dashed edge lines offset by the boss
        // radius on each side, plus a half-circle cap at each end. The return skips the ring
        // telegraphs used by other waves.
        if(b.Wave==5){
            Vector3 route=b.BossAim-b.BossOrigin;
            route.y=0f;
            // When origin and aim are within 0.1 units, the code uses forward so that it never
            // normalises a near-zero vector.
            Vector3 dirR=route.sqrMagnitude>0.01f?route.normalized:Vector3.forward;
            Vector3 sideR=Vector3.Cross(Vector3.up,dirR);
            float radiusR=BountyContracts.BossRadius(b.Wave);
            // One dash per 0.65 units of route, and at least 2. A 6.5-unit route gives 10 segments
            // and 11 dashes per side, and each 0.66-long dash slightly overlaps the next.
            int segments=Mathf.Max(2,Mathf.CeilToInt(route.magnitude/0.65f));
            for(int i=0;i<=segments;i++) for(int side=-1;side<=1;side+=2){
                Vector3 p=Vector3.Lerp(b.BossOrigin,b.BossAim,(float)i/segments)+sideR*(side*radiusR);
                p.y=map.GroundHeight(p)+0.12f;
                Particle(color,p,new Vector3(0.12f,0.035f,0.66f),Quaternion.LookRotation(dirR));
            }
            // Each cap has 17 points over half a turn. At angle π/2 the origin cap sits a radius
            // behind the origin and the aim cap a radius past the aim, so both caps bulge outward.
            // Each dash is rotated along the cap's tangent.
            for(int cap=0;cap<2;cap++) for(int i=0;i<=16;i++){
                float angle=i*Mathf.PI/16f;
                Vector3 p=(cap==0?b.BossOrigin:b.BossAim)+sideR*Mathf.Cos(angle)*radiusR+dirR*Mathf.Sin(angle)*radiusR*(cap==0?-1:1);
                p.y=map.GroundHeight(p)+0.12f;
                Particle(color,p,new Vector3(0.16f,0.035f,0.3f)*pulse,Quaternion.LookRotation(sideR*Mathf.Sin(angle)-dirR*Mathf.Cos(angle)*(cap==0?-1:1)));
            }
            return;
        }
        // Other waves ring the aim point. Waves of 15 and above add two side rings and, during the
        // windup, a falling chunk over each ring.
        BossCircle(map,b.BossAim,BountyContracts.BossRadius(b.Wave),color,pulse,quake);
        if(b.Wave>=15){
            BossCircle(map,b.BossSideA,BountyContracts.BossRadius(b.Wave),color,pulse,quake);
            BossCircle(map,b.BossSideB,BountyContracts.BossRadius(b.Wave),color,pulse,quake);
            if(cast){
                // Progress runs from 0 at windup start to 1 at impact. With a 2 s windup and 0.5 s
                // left it is 0.75. The 0.1 floor keeps a zero windup from dividing by zero.
                float progress=1f-Mathf.Clamp01((b.BossCastAt-elapsed)/Mathf.Max(0.1f,BountyContracts.BossWindup(b.Wave)));
                BossFallingChunk(b.BossAim,progress,b.Wave==15);
                BossFallingChunk(b.BossSideA,progress,b.Wave==15);
                BossFallingChunk(b.BossSideB,progress,b.Wave==15);
            }
        }
    }
    /// <summary>
    /// The chunk drops from 14.6 units above the ground at progress 0 to 0.6 units at progress 1,
    /// tumbling up to 180 and 240 degrees. Three trail particles above it shrink to 0.185, 0.15 and
    /// 0.115. Ice styling applies only to wave 15.
    /// </summary>
    private void BossFallingChunk(Vector3 ground,float progress,bool ice){
        Vector3 p=ground+Vector3.up*((1f-progress)*14f+.6f);
        if(!Visible(p,3f)) return;
        Quaternion rot=Quaternion.Euler(progress*180f,progress*240f,25f);
        Particle(ice?4:11,p,new Vector3(ice?.65f:1.05f,ice?1.55f:1.15f,ice?.65f:1.05f),rot);
        Particle(ice?12:5,p+rot*Vector3.up*.28f,new Vector3(.2f,ice?1.05f:.8f,.22f),rot);
        for(int i=1;i<=3;i++)Particle(ice?4:10,p+Vector3.up*i*.6f,Vector3.one*(.22f-i*.035f),rot);
    }
    /// <summary>
    /// Forty dashes are placed round the ring. Each dash is as long as the arc between neighbouring
    /// points (2πr/40) plus 0.03, so the ring reads as closed: radius 4 gives dashes about 0.66
    /// long. A centre cross turns to colour 10 during an aftershock.
    /// </summary>
    private void BossCircle(CanyonTerrain map,Vector3 center,float radius,int color,float pulse,bool aftershock){
        if(!Visible(center,radius+2f)) return;
        // n/2 is the integer 20, so i*π/20 steps a full turn over 40 points.
        int n=40;
        for(int i=0;i<n;i++){float a=i*Mathf.PI/(n/2);Vector3 p=center+new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius);p.y=map.GroundHeight(p)+.13f;Particle(color,p,new Vector3(.12f,.035f,Mathf.PI*radius/(n/2)+.03f)*pulse,Quaternion.Euler(0,-a*Mathf.Rad2Deg,0));}
        center.y=map.GroundHeight(center)+.16f;
        Particle(aftershock?10:color,center,new Vector3(.12f,.04f,.9f)); Particle(aftershock?10:color,center,new Vector3(.9f,.04f,.12f));
    }
    /// <summary>
    /// Skips areas that are expired, out of pulses, fogged, behind the camera (z&lt;0), or more
    /// than 12% outside the viewport. Areas are counted only after this culling, and without a main
    /// camera the viewport test is skipped.
    /// </summary>
    private void DrawSpellAreas(BattleSimulation battle, CanyonTerrain map){
        int drawn=0; var camera=Camera.main;
        foreach(var area in battle.Areas){
            if(area.ExpiresAt<=battle.Elapsed||area.PulsesLeft<=0) continue;
            if(!FogOfWarPresentation.IsVisible(area.Position)) continue;
            if(camera!=null){ Vector3 s=camera.WorldToViewportPoint(area.Position); if(s.z<0||s.x<-.12f||s.x>1.12f||s.y<-.12f||s.y>1.12f) continue; }
            // The post-increment lets exactly 96 areas draw; the 97th visible area ends the whole
            // pass.
            if(drawn++ >= 96) return;
            if(area.SourceKind == 22){ DrawTempestArea(area,battle.Elapsed,map); continue; }
            // Repose styling needs the source kind and a positive interval. Barrier takes
            // precedence over repose and dragon in the branch below.
            bool rain=area.SourceKind == 10; bool barrier=area.SourceKind == 8; bool dragon=area.SourceKind == 7; bool repose=area.SourceKind == 3 && area.Interval>0f;
            // Colour precedence is barrier 5, dragon 13, rain 9, otherwise 4. The area Id offsets
            // the pulse phase so that nearby areas do not pulse together.
            int color=barrier?5:dragon?13:rain?9:4; float pulse=.85f+.15f*Mathf.Sin(Time.time*4f+area.Id);
            // Each ring point follows the terrain under the effect, so glows
            // beside cliffs do not float.
            for(int i=0;i<16;i++){float a=i*Mathf.PI/8;Vector3 p=area.Position+new Vector3(Mathf.Cos(a)*area.Radius,.11f,Mathf.Sin(a)*area.Radius);p.y=map.GroundHeight(p)+.11f;Particle(color,p,new Vector3(.13f,.035f,.38f)*pulse,Quaternion.Euler(0,-a*Mathf.Rad2Deg,0));}
            // Eighteen sparks step by a fixed angle, with radius growing as the square root of
            // their index, so they spread evenly over 85% of the disc. Each spark's height cycles
            // between 0.16 and 0.5.
            if(barrier) for(int i=0;i<18;i++){float a=i*2.39996f,r=area.Radius*Mathf.Sqrt((i+.5f)/18)*.85f;Vector3 p=area.Position+new Vector3(Mathf.Cos(a)*r,0,Mathf.Sin(a)*r);p.y=map.GroundHeight(p)+.1f;float h=.16f+Mathf.Repeat(Time.time*1.5f+i*.317f,1)*.34f;Particle(11,p,new Vector3(.38f,.035f,.33f));Particle(i%3==0?10:5,p+Vector3.up*h*.5f,new Vector3(.16f,h,.13f)*pulse);}
            else if(repose) for(int i=0;i<24;i++){float cycle=Mathf.Repeat(Time.time*.68f+i*.38197f+area.Id*.13f,1),phase=i*2.39996f-Time.time*(.8f+i%3*.12f),r=area.Radius*Mathf.Sqrt((i+.5f)/24)*.94f;Vector3 p=area.Position+new Vector3(Mathf.Cos(phase)*r,.16f+(1-cycle)*2.7f,Mathf.Sin(phase)*r);p.y=map.GroundHeight(p)+.16f+(1-cycle)*2.7f;Particle(i%4==0?8:4,p,new Vector3(.075f,.16f,.075f),Quaternion.Euler(18,phase*Mathf.Rad2Deg,25));}
            else if(dragon) {
                // A flat tile 1.22 radii wide, turned 45 degrees, marks the burning ground.
                Particle(13,area.Position+Vector3.up*.06f,new Vector3(area.Radius*1.22f,.028f,area.Radius*1.22f),Quaternion.Euler(0,45,0));
                // Five embers rise 0.6 units per cycle and shrink from 0.125 to 0.025, each with
                // its own phase.
                for(int i=0;i<5;i++){float cycle=Mathf.Repeat(Time.time*.65f+i*.21f+area.Id*.13f,1),angle=i*2.39996f+area.Id;Particle(13,area.Position+new Vector3(Mathf.Cos(angle)*area.Radius*.58f,.12f+cycle*.6f,Mathf.Sin(angle)*area.Radius*.58f),Vector3.one*(.1f*(1-cycle)+.025f));}
            } else Particle(color,area.Position+Vector3.up*.14f,new Vector3(.8f,.06f,.8f),Quaternion.Euler(0,Time.time*45f,0));
        }
    }
    /// <summary>
    /// Draws one model per member slot from MemberCount. When members is null or shorter than the
    /// count, the extra slots use the formation offset around position. Dead members get an eased
    /// lying pose, and living ones get motion and status overlays. The squad banner and rank marks
    /// are drawn last at position.
    /// </summary>
    private void DrawSquad(SquadState s, Vector3 position, float facing, float health, MemberCombatState[] members=null, float elapsed=0f){
        bool siege=s.Kind == UnitKind.BombardCannon || s.Kind == UnitKind.MortarBattery || s.Kind == UnitKind.WyrmBane || s.Kind == UnitKind.AetherColossus || s.Kind == UnitKind.DwarfGyrocopter || s.Kind == UnitKind.IronrootAncient; int members_=CouncilModel.MemberCount(s.Kind,s.Star); float scale=FriendlyScale(s.Star); Quaternion frame=Quaternion.Euler(0,facing,0); var appearance=CommanderAppearance(s.Owner,s.Id); bool stars=ShowSquadRank(s.Id);
        int firstTorch=FirstTorchBearer(members);
        for(int m=0;m<members_;m++){Vector3 offset=frame*BattleSimulation.MemberOffset(m,members_,s.Kind); MemberCombatState mc=members!=null&&m<members.Length?members[m]:null;
            if(mc!=null&&mc.Health<=0f){if(s.Kind == UnitKind.DwarfGyrocopter) DrawGyrocopterCrash(s,mc,elapsed,scale,appearance); else {
                // The pose is recorded once per member Id, using Time.time, so the fall plays from
                // the frame the death was first seen.
                if(!downedPoses.TryGetValue(mc.Id,out var downed)){downed=new DownedPose{Position=mc.Position,Facing=mc.Facing,Time=Time.time,Lift=FriendlyBodyLift(s.Kind,mc)};downedPoses[mc.Id]=downed;dawnAscents.Remove(mc.Id);}
                // Settling takes 0.48 s. At 0.24 s, SmoothStep gives 0.5.
                float settle=Mathf.SmoothStep(0,1,(Time.time-downed.Time)/.48f);
                // Siege kinds take a fixed 12/7 degree tilt at once, while other kinds roll
                // towards an 82-degree pitch.
                Quaternion fall=Quaternion.Euler(0,downed.Facing,0)*Quaternion.Euler(siege?12:82*settle,0,siege?7f:-12*settle);
                // The body drops from its stored lift to 0.14 units and slides 0.3 units backward
                // as it settles.
                Vector3 dead=downed.Position+Vector3.up*(.14f*settle+downed.Lift*(1-settle))+Quaternion.Euler(0,downed.Facing,0)*Vector3.back*(.3f*settle);
                AddModel((int)s.Kind,s.Star,dead,fall,scale,Vector4.zero,appearance,false);
            }
            } else { if(mc!=null){downedPoses.Remove(mc.Id);if(s.Kind == UnitKind.DwarfGyrocopter)gyrocopterCrashes.Remove(mc.Id);}
                Vector3 p=mc!=null?PresentationPosition(mc.Id,mc.Position):position+offset;
                // A lunge overrides the position. Duration is 0.42 s for scouts, 0.4 s for dawn
                // knights and 0.28 s for others, so with 0.14 s left of 0.28 s the member is
                // halfway; SmoothStep clamps the range.
                if(mc!=null&&mc.LungeUntil>elapsed){float duration=s.Kind==UnitKind.ScoutBrigade?.42f:s.Kind==UnitKind.DawnKnight?.4f:.28f;p=Vector3.Lerp(mc.LungeFrom,mc.LungeTo,Mathf.SmoothStep(0,1,1f-(mc.LungeUntil-elapsed)/duration));}
                // A newly produced member may draw before the next combat step.
                // Holding a free spawn at the formation origin places its model
                // beneath the terrain, so it is set onto the ground here.
                if(mc==null&&lightingTerrain!=null)p.y=lightingTerrain.GroundHeight(p)+.02f+(s.Kind==UnitKind.DwarfGyrocopter?7f:0);
                float lift=s.Kind==UnitKind.Dawnwarden?UpdateDawnwardenLift(mc,elapsed):0f; Vector3 rendered=p+Vector3.up*lift;
                // A culled member skips every overlay below, including the owner marker and torch.
                if(!ModelVisible((int)s.Kind,s.Star,rendered,scale))continue;
                Quaternion rot=mc!=null?Quaternion.Euler(0,ShownFacing(mc.Id,PresentationFacing(mc.Id,mc.Facing),mc.AttackUntil>elapsed,Time.deltaTime),0):frame;
                // Members without state get a fixed motion vector seeded by squad Id and slot,
                // with w=1.
                float disturbance=s.Kind == UnitKind.Dawnwarden?1.25f:s.Kind == UnitKind.AetherColossus?1.75f:s.Kind == UnitKind.Ironbound?1.1f:s.Kind == UnitKind.IronrootAncient?.8f:s.Kind == UnitKind.TempestArchon?.5f:s.Kind == UnitKind.ScoutBrigade&&mc!=null&&mc.RifleAttackUntil>elapsed?.45f:s.Kind == UnitKind.MortarBattery?1.1f:s.Kind == UnitKind.BombardCannon?.5f:s.Kind == UnitKind.BattleCleric?.65f:s.Kind == UnitKind.Sapper?.75f:CouncilModel.Definitions[(int)s.Kind].IsMelee?.6f:.45f; Vector4 motion=mc==null?new Vector4(0,0,(s.Id*10+m)%73*.37f,1):Motion(mc.Id,p,mc.AttackUntil,elapsed,mc.Health/Mathf.Max(1,mc.MaxHealth),disturbance);
                // motion.w selects a pose. For scouts it is rifle fire 10, melee 11, or reload 12,
                // with y holding the part of a 6 s reload still left.
                if(mc!=null&&s.Kind == UnitKind.ScoutBrigade){ if(mc.RifleAttackUntil>elapsed)motion.w=10f;else if(mc.AttackUntil>elapsed)motion.w=11f;else if(mc.RifleReloadUntil>elapsed){motion.w=12f;motion.y=Mathf.Clamp01((mc.RifleReloadUntil-elapsed)/6f);} }
                // Decay stays at 1 while more than 5 s of empowerment remain and falls to 0 as the
                // remaining time drops to 4.55 s.
                if(mc!=null&&s.Kind == UnitKind.DawnKnight&&mc.HolyEmpowerUntil>elapsed){float decay=Mathf.Clamp01((mc.HolyEmpowerUntil-elapsed-4.55f)/.45f);motion.w=20f+decay;DrawHolyBladeLight(mc.Id,p,rot,scale,motion,decay);}
                if(mc!=null&&mc.OverclockUntil>elapsed&&mc.OverclockShield>0){Vector3 core=p+Vector3.up*.8f*scale;for(int i=0;i<8;i++){float a=i*Mathf.PI/4f+Time.time;Particle(i%2==0?10:4,core+rot*new Vector3(Mathf.Cos(a)*.46f,Mathf.Sin(a)*.46f,-.18f),new Vector3(.11f,.16f,.07f),rot*Quaternion.Euler(0,0,a*Mathf.Rad2Deg));}}
                if(mc!=null&&s.Kind == UnitKind.Vanguard&&mc.ShieldHealth>0&&mc.ShieldUntil>elapsed)motion.w+=2;
                // Later assignments replace earlier ones, so a hover pose overrides a cast, and a
                // wing buffet overrides both.
                if(mc!=null&&(s.Kind==UnitKind.IronrootAncient||s.Kind==UnitKind.TempestArchon||s.Kind==UnitKind.Ironbound||s.Kind==UnitKind.Dawnwarden)&&mc.CastUntil>elapsed)motion.w=40f+Mathf.Clamp01(1f-(mc.CastUntil-elapsed)/(s.Kind==UnitKind.Dawnwarden?1.25f:.85f));
                if(lift>.001f){motion.x=0;motion.w=50f+Mathf.Clamp01(lift/DaybreakHoverHeight);}
                if(mc!=null&&s.Kind == UnitKind.Dawnwarden&&mc.WingBuffetUntil>elapsed){motion.x=0;motion.w=60f+Mathf.Clamp01(1-(mc.WingBuffetUntil-elapsed)/.95f);}
                if(mc!=null&&s.Kind == UnitKind.Oathblade&&mc.ParryUntil>elapsed)motion.w=5f+Mathf.Clamp01((mc.ParryUntil-elapsed)/.32f);
                AddModel((int)s.Kind,s.Star,rendered,rot,scale,motion,appearance,true);
                if(s.Kind==UnitKind.Dawnwarden)DrawDaybreakHalo(mc,p,rendered,rot,scale,elapsed);
                if(mc!=null&&s.Kind == UnitKind.Vanguard)DrawVanguardShieldwall(mc,p,rot,scale,motion,elapsed);
                if(s.Kind==UnitKind.Ironbound||s.Kind==UnitKind.Dawnwarden)DrawChampionRecruit(s,mc,p,rot,scale,elapsed);
                if(s.Kind==UnitKind.IronrootAncient||s.Kind==UnitKind.TempestArchon||s.Kind == UnitKind.AetherColossus)DrawLegendaryPresence(s,mc,p,rot,scale,elapsed);
                // Only squads owned by the local player get the two ground chevrons.
                if(mc!=null)DrawFear(mc,rendered,scale,elapsed); if(s.Owner==localOwner){
                    Vector3 marker=p;
                    marker.y=lightingTerrain!=null?lightingTerrain.GroundHeight(p)+.08f:p.y+.08f;
                    Particle(Mathf.Clamp(s.Owner,0,3),marker+new Vector3(-.18f,0,-.28f),new Vector3(.085f,.025f,.4f),Quaternion.Euler(0,-40,0));
                    Particle(Mathf.Clamp(s.Owner,0,3),marker+new Vector3(.18f,0,-.28f),new Vector3(.085f,.025f,.4f),Quaternion.Euler(0,40,0));
                }
                // A torch is drawn only on the squad's first torch bearer while night torches are
                // lit. The shared counter caps torches at MaxFriendlyTorchBearers per frame.
                if(m==firstTorch && nightLights.TorchStrength > .005f && friendlyTorchBearers<MaxFriendlyTorchBearers){friendlyTorchBearers++;DrawCarriedTorch(rendered,rot,meshes[(int)s.Kind].bounds.max.y,scale,s.Id*10+m);nightLights.AddPool(lightingTerrain,p,siege?3.1f:2.7f);}
                // Two- and three-star members wear shoulder marks, and three-star members add a
                // crest. Dawnwardens are excluded.
                if(s.Star>=2 && s.Kind!=UnitKind.Dawnwarden){int fx=s.Star==3?10:8;Particle(fx,p+rot*new Vector3(-.35f,1.03f,0)*scale,new Vector3(.22f,.11f,.2f)*scale,rot);Particle(fx,p+rot*new Vector3(.35f,1.03f,0)*scale,new Vector3(.22f,.11f,.2f)*scale,rot);if(s.Star==3)Particle(10,p+rot*new Vector3(0,1.48f,.01f)*scale,new Vector3(.16f,.19f,.31f),rot);}
                if(mc!=null){
                    bool archerCast=mc.CastUntil>elapsed&&(s.Kind==UnitKind.Ranger||s.Kind==UnitKind.WindrunnerSentinel);
                    // Rangers and windrunners get a dedicated archer cast, and other casting kinds
                    // except the Vanguard get six orbiting sparks.
                    if(archerCast)DrawArcherCast(s.Kind,p,rot,scale,mc.CastUntil-elapsed);
                    else if(mc.CastUntil>elapsed&&s.Kind!=UnitKind.Vanguard)for(int i=0;i<6;i++){float a=i*Mathf.PI/3f+Time.time*3;int c=s.Kind==UnitKind.Ranger||s.Kind==UnitKind.Oathblade||s.Kind==UnitKind.DawnKnight?10:s.Kind==UnitKind.Vanguard||s.Kind==UnitKind.FrostMage?4:s.Kind==UnitKind.Alchemist?13:9;Particle(c,p+new Vector3(Mathf.Cos(a)*.55f,.3f,Mathf.Sin(a)*.55f),Vector3.one*.12f);}
                    DrawFriendlyFrost(mc,p,scale);
                }
            }
        }
        // The owner index is clamped to 0–3 so it maps onto the player colour particles.
        int colour=Mathf.Clamp(s.Owner,0,3);
        // A defeated squad shows a fallen banner, and a gyrocopter squad shows none.
        if(health<=0){
            if(s.Kind==UnitKind.DwarfGyrocopter) return;
            Particle(colour,position+Vector3.up*.12f,new Vector3(1.8f,.07f,.08f),Quaternion.Euler(0,35,0));
            Particle(colour,position+new Vector3(.65f,.12f,.12f),new Vector3(.6f,.05f,.38f));return;
        }
        Particle(colour,position+new Vector3(-1.1f,1.05f,0),new Vector3(.055f,2.1f,.055f));Particle(colour,position+new Vector3(-.8f,1.83f,0),new Vector3(.6f,.38f,.06f));
        // Rank stars are centred over the banner. Three stars sit at offsets -0.18, 0 and 0.18.
        if(stars)for(int r=0;r<s.Star;r++)Particle(s.Star==1?7:s.Star==2?8:10,position+new Vector3((r-(s.Star-1)*.5f)*.18f,3.1f,0),Vector3.one*.12f,Quaternion.Euler(0,0,45));
        if(s.Star>=2){int fx=s.Star==2?8:10;Particle(fx,position+new Vector3(-.36f,1.7f,0),new Vector3(.22f,.14f,.24f));Particle(fx,position+new Vector3(.36f,1.7f,0),new Vector3(.22f,.14f,.24f));}
        // Three-star squads also get a 36-point ring of radius 3.5.
        if(s.Star==3&&stars)for(int r=0;r<36;r++){float a=r*Mathf.PI/18;Particle(10,position+new Vector3(Mathf.Cos(a)*3.5f,.12f,Mathf.Sin(a)*3.5f),new Vector3(.22f,.04f,.22f));}
    }
    public static float FriendlyScale(int star)=>star>=3?1.34f:star==2?1.08f:.88f;
    /// <summary>
    /// Unlisted kinds use 0.95.
    /// </summary>
    public static float EnemyBodyScale(EnemyKind kind){
        switch(kind){
            case EnemyKind.OrcLightGunship: return .7f;
            case EnemyKind.OrcWarAirship: return 1.35f;
            case EnemyKind.OrcAirship: return 1f;
            case EnemyKind.OrcCatapult: return 1f;
            case EnemyKind.SkeletonGiant: return 1.28f;
            case EnemyKind.DeathKnight: return 1.12f;
            case EnemyKind.Warboss: return 1.18f;
            case EnemyKind.TimberSiegeTank: return 1.45f;
            case EnemyKind.FrostDrake: return 2.1f;
            case EnemyKind.Wurm: return 1.42f;
            case EnemyKind.Ram: return 1.45f;
            case EnemyKind.Troll: return 1.75f;
            case EnemyKind.Skitterer:
            case EnemyKind.Parasite: return .62f;
            default: return .95f;
        }
    }
    public float HeadHeight(UnitKind kind,int star)=>RankMesh((int)kind,star).bounds.max.y*FriendlyScale(star)+.15f;
    /// <summary>
    /// Enemy rank meshes are indexed after the FriendlyCount friendly entries, and their height
    /// combines body scale with the star scale.
    /// </summary>
    public float HeadHeight(EnemyKind kind,int star)=>RankMesh(FriendlyCount+(int)kind,star).bounds.max.y*EnemyBodyScale(kind)*BattleSimulation.EnemyVisualScale(star)+.15f;
    /// <summary>
    /// Gives 1 until 0.6 s after the last damage and then fades to 0 by 0.95 s; at 0.8 s it is
    /// about 0.43. It returns 0 when there is no track, or when track health is zero or below or at
    /// least 0.999.
    /// </summary>
    public float DamageVisibility(int id)=>motionTracks.TryGetValue(id,out var track)&&track.Health>0&&track.Health<.999f?Mathf.Clamp01((.95f-(Time.time-track.LastDamage))/.35f):0;
    public bool RecentlyDamaged(int id)=>DamageVisibility(id)>0;
}
}
