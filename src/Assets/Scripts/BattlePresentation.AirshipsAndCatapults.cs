/*
 * Draws particle-only visuals for legendary units, tempest areas, orc and war airships, orc
 * catapults, ranger arrows and archer casts, built from calls to Particle, LegendaryBeam,
 * GroundThreat and Lightning. Effect methods take a progress value t and grow, rise or fade with
 * it, while enemy warning methods read phase fields against the clock and shrink an inner
 * GroundThreat ring toward the target as a phase deadline nears. Projectile arcs, airship marks
 * and the catapult arm come from BattleSimulation helpers instead of being recomputed here.
 * EnsureShieldArrowFace measures a shield mesh once and caches the result in the shieldArrowFace
 * and shieldArrowLayoutReady fields.
 */
using System.Buffers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Tempest Archon effects are handed off whole to DrawTempestEffect. Type 0 draws nine
        /// particles in an arc in front of To that rises and falls with sin(t·π). Any other type
        /// draws sixteen ground-hugging spokes that expand from To out to radius Size.
        /// </summary>
        void DrawLegendaryEffect(BattleEffect effect, float t, CanyonTerrain map)
        {
            float fade = Mathf.Clamp01(1f - t);
            float area = (0.075f + 0.018f * effect.SourceStar) * fade;
            if (effect.SourceStar==3) area *= 1.65f;
            if(effect.SourceKind==(int)UnitKind.TempestArchon){DrawTempestEffect(effect,t,map);return;}
            if (effect.Type==0){
                Vector3 forward=effect.To-effect.From;forward.y=0;
                // LookRotation is used only when the flat direction is longer than 0.1 (squared
                // length above 0.01); otherwise the arc falls back to world axes.
                Quaternion turn=forward.sqrMagnitude>0.01f?Quaternion.LookRotation(forward):Quaternion.identity;
                // The angle runs from -1.1 to 1.1 radians over i = 0..8, and i = 0, 3 and 6 use
                // particle 13 instead of 6.
                for(int i=0;i<9;i++){float angle=Mathf.Lerp(-1.1f,1.1f,i/8f);Particle(i%3==0?13:6,effect.To+turn*new Vector3(Mathf.Sin(angle)*1.2f,0.25f+Mathf.Sin(t*Mathf.PI)*0.35f,Mathf.Cos(angle)*.5f),new Vector3(.16f,.18f,.22f)*fade);}
                return;
            }
            // Ease-out that reaches 1 at t = 1/1.8 ≈ 0.556 and holds there; for example, t = 0.25
            // gives sin(0.45·π/2) ≈ 0.65 of the final radius.
            float eased=Mathf.Sin(Mathf.Clamp01(t*1.8f)*Mathf.PI*.5f);
            for(int i=0;i<16;i++)
            {
                // π/8 steps give sixteen directions 22.5° apart, a full circle.
                float angle=i*Mathf.PI/8f;
                Vector3 final=effect.To+new Vector3(Mathf.Cos(angle)*effect.Size,0,Mathf.Sin(angle)*effect.Size);
                Vector3 p=Vector3.Lerp(effect.To,final,eased);p.y=map.GroundHeight(p)+.06f;
                // With fade = 1 the post is 0.83 tall, or 0.83 × 2.1 ≈ 1.74 for a three-star
                // source.
                Vector3 top=p+Vector3.up*(.35f+.48f*fade)*(effect.SourceStar==3?2.1f:1);
                LegendaryBeam(6,p,top,.2f*fade);LegendaryBeam(13,top,top+(effect.To-p).normalized*.45f,.1f*fade);
            }
        }

        /// <summary>
        /// The whole area fades during the last 0.6 s before ExpiresAt. It draws a 24-piece
        /// tangential ring on the ground, eight markers orbiting 5.4 units up, and a halo that
        /// swells as the next pulse nears.
        /// </summary>
        void DrawTempestArea(BattleArea area,float elapsed,CanyonTerrain map)
        {
            float fade=Mathf.Clamp01((area.ExpiresAt-elapsed)/.6f);
            for(int i=0;i<24;i++)
            {
                float angle=i*Mathf.PI/12f;
                Vector3 p=area.Position+new Vector3(Mathf.Cos(angle)*area.Radius,0,Mathf.Sin(angle)*area.Radius);p.y=map.GroundHeight(p)+.1f;
                // A yaw of -angle turns each particle's long z side along the circle's tangent, so
                // the pieces join into a ring.
                Particle(i%4==0?8:9,p,new Vector3(.1f,.035f,.42f)*fade,Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0));
            }
            for(int i=0;i<8;i++)
            {
                // Eight markers 45° apart orbit at 0.6 × Radius, turning 0.65 rad/s with elapsed
                // time.
                float angle=i*Mathf.PI/4+elapsed*.65f;
                Vector3 p=area.Position+new Vector3(Mathf.Cos(angle)*area.Radius*.6f,5.4f,Mathf.Sin(angle)*area.Radius*.6f);
                Particle(4,p,new Vector3(.1f,.23f,.1f)*fade,Quaternion.Euler(0,0,45));
            }
            // Rises from 0 to 1 as NextAt approaches, and Max keeps a zero Interval from dividing
            // by zero. With Interval 2 and 0.5 s left, pulse = 0.75 and the halo radius is 1.95 ×
            // Radius.
            float pulse=1-Mathf.Clamp01((area.NextAt-elapsed)/Mathf.Max(.01f,area.Interval));
            TempestGroundHalo(area.Position,area.Radius*(1.8f+.2f*pulse),.02f,map,17);
        }

        /// <summary>
        /// A null member draws for the squad as a whole, while a dead member draws nothing. Because
        /// the else binds to the Tempest test, three-star Tempest Archons can still show the shield
        /// ring.
        /// </summary>
        void DrawLegendaryPresence(SquadState squad,MemberCombatState member,Vector3 point,Quaternion facing,float scale,float elapsed)
        {
            if(member!=null&&!member.Alive)return;
            if(squad.Star==3)DrawAscendedLegendary(squad.Kind,point,facing,scale,member!=null&&member.CastUntil>elapsed);
            if(squad.Kind==UnitKind.TempestArchon&&squad.Star<3)
                for(int i=0;i<4;i++)
                {
                    // Four particles 90° apart orbit by Time.time, not elapsed, so they keep
                    // turning whatever the battle clock does.
                    float angle=Time.time*.9f+i*Mathf.PI*.5f;
                    Vector3 p=new Vector3(Mathf.Cos(angle)*.62f,1.65f,Mathf.Sin(angle)*.62f);
                    Particle(i%2==0?4:9,point+facing*p*scale,new Vector3(.095f,.2f,.095f)*scale,Quaternion.Euler(0,0,45));
                }
            else if(member!=null&&member.ShieldHealth>0&&member.ShieldUntil>elapsed)
                for(int i=0;i<8;i++)
                {
                    float angle=i*Mathf.PI/4;
                    // The shield ring offset is scaled but not rotated by facing, so its eight
                    // posts stay fixed in world space.
                    Vector3 p=point+new Vector3(Mathf.Cos(angle)*1.25f,.35f,Mathf.Sin(angle)*1.25f)*scale;
                    Particle(13,p,new Vector3(.15f,.45f,.09f)*scale,Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0));
                }
        }

        /// <summary>
        /// Aether Colossus and Tempest Archon get nothing here. The origin is the top of the unit's
        /// mesh bounds (meshes indexed by kind) times scale. Ironroot Ancient gets a clawed beam
        /// arm on each side, and other kinds get eight orbiting lanterns. Every kind that gets this
        /// far ends with twelve ground marks.
        /// </summary>
        void DrawAscendedLegendary(UnitKind kind,Vector3 point,Quaternion facing,float scale,bool casting)
        {
            if(kind==UnitKind.AetherColossus||kind==UnitKind.TempestArchon)return;
            float num=meshes[(int)kind].bounds.max.y;Vector3 origin=point+Vector3.up*(num*scale);
            int symbol=kind==UnitKind.IronrootAncient?13:4;
            if(kind==UnitKind.IronrootAncient)
                for(int side=-1;side<=1;side+=2)
                {
                    // side is -1 or +1, so the arm offsets mirror across the unit's local x.
                    Vector3 wrist=origin+facing*new Vector3(side*.25f,-.35f,0)*scale,claw=origin+facing*new Vector3(side*.9f,.4f,0)*scale;
                    LegendaryBeam(6,wrist,claw,.22f*scale);
                    for(int i=0;i<3;i++){Vector3 talon=claw+facing*new Vector3(side*(.15f+i*.27f),.35f+i*.14f,(i-1)*.32f)*scale;LegendaryBeam(6,claw,talon,.12f*scale);Particle(13,talon,Vector3.one*.26f*scale);}
                    Particle(10,wrist,Vector3.one*.3f*scale,facing);
                }
            else
                for(int i=0,lanterns=8;i<lanterns;i++)
                {
                    // The eight lanterns are spaced 45° apart and the ring turns 0.42 rad/s; each
                    // lantern also bobs by 0.08 with its own phase i.
                    float angle=i*Mathf.PI*2f/lanterns+Time.time*.42f;
                    Vector3 p=new Vector3(Mathf.Cos(angle)*1.05f,.32f+Mathf.Sin(Time.time*1.3f+i)*.08f,Mathf.Sin(angle)*1.05f)*scale;
                    Particle(8,origin+p,new Vector3(.16f,.48f,.16f)*scale,Quaternion.Euler(0,-angle*Mathf.Rad2Deg,20));
                    Particle(symbol,origin+p+Vector3.up*.3f*scale,Vector3.one*.17f*scale);
                    // While casting, each lantern arcs lightning down to half the mesh height
                    // above point.
                    if(casting)Lightning(origin+p,point+Vector3.up*num*.5f*scale,.035f*scale,i,Time.time*3);
                }
            const int count = 12;
            // π/6 steps put twelve marks round a circle of radius 1.5 × scale, each yawed to lie
            // along the tangent.
            for(int i=0;i<count;i++){float angle=i*Mathf.PI/6;Vector3 tail=point+new Vector3(Mathf.Cos(angle)*1.5f,.1f,Mathf.Sin(angle)*1.5f)*scale;Particle(symbol,tail,new Vector3(.12f,.05f,.32f)*scale,Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0));}
        }

        /// <summary>
        /// Phase 3 shows nothing, and phase 0 shows nothing until the ship is within 70 flat units
        /// of its telegraph point. In phase 1 an inner ring shrinks from 4 to 0.6 over the last 4
        /// s; with 1 s left, f = 0.75 and the radius is 1.45.
        /// </summary>
        void DrawOrcAirshipWarning(EnemyState ship,CanyonTerrain map,float clock)
        {
            if(ship.CreaturePhase==3)return;
            if(ship.CreaturePhase==0&&BattleSimulation.FlatDistance(ship.Position,ship.TelegraphPosition)>70)return;
            GroundThreat(ship.TelegraphPosition,4f,5,28);
            if(ship.CreaturePhase==1)
            {
                float f=Mathf.Clamp01(1-(ship.CreaturePhaseUntil-clock)/4);
                GroundThreat(ship.TelegraphPosition,Mathf.Lerp(4,.6f,f),6,20);
            }
        }

        /// <summary>
        /// Two crossed propeller bars spin at each side mount, tilted by the banked body rotation.
        /// Two flat panels then slide apart and tilt with splay, and the shared airship damage
        /// layer is drawn last.
        /// </summary>
        void DrawOrcAirshipDetails(EnemyState ship,Vector3 shown,float facing,float scale,float clock)
        {
            Quaternion bank=AirshipBodyTurn(ship,facing,clock);
            for(int side=-1;side<=1;side+=2)
            {
                Vector3 mount=shown+bank*new Vector3(side*3.05f,1.45f,0)*scale;
                Quaternion propeller=bank*Quaternion.Euler(0,0,AirshipPropellerAngle(ship,clock,650)+side*45);
                Particle(8,mount,new Vector3(1.9f,.14f,.16f)*scale,propeller);
                Particle(8,mount,new Vector3(.14f,1.9f,.16f)*scale,propeller);
                Particle(11,mount,Vector3.one*.32f*scale,bank);
            }
            // Splay ramps from 0 to 1 over the final 4 s of phase 1, is fully 1 in phase 2 and 0
            // otherwise. At full splay each panel sits 0.84 from centre, tilted 55°.
            float splay=ship.CreaturePhase==1?Mathf.Clamp01(1-(ship.CreaturePhaseUntil-clock)/4):ship.CreaturePhase==2?1:0;
            foreach(int side in new[]{-1,1})
                Particle(11,shown+bank*new Vector3(side*(.4f+splay*.44f),.23f,0)*scale,new Vector3(.78f,.12f,1.4f)*scale,bank*Quaternion.Euler(0,0,-side*splay*55));
            DrawAirshipDamage(ship,shown,bank,scale,clock);
        }

        /// <summary>
        /// Drawn only until CreaturePhaseUntil passes. The rope is one particle centred between the
        /// anchor and the hands, stretched along z by the rope length.
        /// </summary>
        void DrawAirDropRopes(EnemyState troop,Vector3 shown,float clock)
        {
            if(troop.CreaturePhaseUntil<=clock)return;
            Vector3 anchor=troop.CreatureFrom+Vector3.up*.2f,hands=shown+Vector3.up*1.3f;
            // Ropes shorter than 0.1 are skipped, which also keeps LookRotation away from a
            // near-zero vector.
            Vector3 rope=hands-anchor;float length=rope.magnitude;if(length<.1f)return;
            Particle(8,(anchor+hands)*.5f,new Vector3(.045f,.045f,length),Quaternion.LookRotation(rope));
            Particle(11,shown+Vector3.up*.8f,new Vector3(.72f,.1f,.4f),Quaternion.Euler(0,troop.Facing,0));
        }

        void DrawOrcAirshipBurst(BattleEffect effect)
        {
            // Fraction of life used up, from 0 at spawn to 1 at expiry; Max guards a zero MaxLife.
            float fraction=1-effect.Life/Mathf.Max(.01f,effect.MaxLife);
            if(effect.Size<5)return;
            for(int i=0;i<18;i++)
            {
                // 2.39996 rad (≈137.5°) steps scatter the flames round the circle without lining
                // them up into spokes.
                float angle=i*2.39996f;
                Vector3 flame=effect.To+new Vector3(Mathf.Cos(angle),.2f+i%3*.3f,Mathf.Sin(angle))*fraction*5;
                // Size (0.5 + sin(fraction·π)) × (1 − fraction) peaks early and reaches 0 at
                // expiry; at fraction 0.5 flames are 0.75 across at radius 2.5.
                Particle(i%3==0?5:11,flame,Vector3.one*(.5f+Mathf.Sin(fraction*Mathf.PI))*(1-fraction),Quaternion.Euler(i*21,fraction*170,i*32));
            }
        }

        void DrawOrcCatapultWarning(EnemyState enemy,CanyonTerrain map,float clock)
        {
            // Shown only in phase 1 while the channel runs. The inner ring shrinks from 4 to 0.4
            // over the last 2.2 s of ChannelUntil.
            if(enemy.CreaturePhase!=1||enemy.ChannelUntil<=clock)return;
            GroundThreat(enemy.TelegraphPosition,4,5,32);float a=Mathf.Clamp01(1-(enemy.ChannelUntil-clock)/2.2f);
            GroundThreat(enemy.TelegraphPosition,Mathf.Lerp(4,.4f,a),6,16);
        }

        /// <summary>
        /// Writes the arm angle in radians into motion.y and clears motion.x once the phase is
        /// above 0. The loaded stone sits in the cup only in phase 1.
        /// </summary>
        void DrawOrcCatapultLoad(EnemyState enemy,Vector3 shown,float facing,float scale,float clock,ref Vector4 motion)
        {
            motion.y=BattleSimulation.OrcCatapultArmAngle(enemy,clock)*Mathf.Deg2Rad;
            if(enemy.CreaturePhase>0)motion.x=0;
            if(enemy.CreaturePhase!=1)return;
            // OrcCatapultCup takes degrees, so the radians just stored are converted back.
            Vector3 cup=BattleSimulation.OrcCatapultCup(shown,facing,scale,motion.y*Mathf.Rad2Deg);
            DrawCatapultStone(cup,0.7f*scale,Quaternion.Euler(12,facing+18,24));
        }

        void DrawCatapultStone(Vector3 point,float size,Quaternion rotation)
        {
            // Three overlapping particles form the stone, with the two lumps placed in the stone's
            // own rotated frame.
            Particle(11,point,new Vector3(.92f,.78f,1)*size,rotation);
            Particle(6,point+rotation*new Vector3(-.2f,.18f,.1f)*size,new Vector3(.58f,.4f,.73f)*size,rotation*Quaternion.Euler(15,24,12));
            Particle(8,point+rotation*new Vector3(.2f,.16f,-.15f)*size,new Vector3(.35f,.32f,.44f)*size,rotation*Quaternion.Euler(-12,10,16));
        }

        void DrawOrcCatapultProjectile(BattleEffect effect,float t)
        {
            // Type 0 is the stone in flight, with four trail samples each 0.018 of t behind, plus
            // a ground ring at the target. Type 1 is the impact; any other type draws nothing.
            if(effect.Type==0)
            {
                Vector3 stone=BattleSimulation.OrcCatapultStonePosition(effect.From,effect.To,t);
                DrawCatapultStone(stone,.74f,Quaternion.Euler(t*340,25+t*180,35));
                for(int trail=1;trail<=4;trail++)
                {
                    Vector3 p=BattleSimulation.OrcCatapultStonePosition(effect.From,effect.To,Mathf.Max(0,t-trail*.018f));
                    // Trail pieces shrink from 0.88 to 0.52 of base size as they fall further
                    // behind.
                    Particle(6,p,new Vector3(.075f,.09f,.12f)*(1-trail*.12f),Quaternion.Euler(trail*37,t*130,16));
                }
                GroundThreat(effect.To,4,5,24);return;
            }
            if(effect.Type!=1)return;
            for(int i=0;i<16;i++)
            {
                float angle=i*2.39996f;
                // Debris spreads to Size × t times 0.5, 0.73 or 0.96 by i%3 and arcs up and back
                // down with sin(t·π).
                Vector3 p=effect.To+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*effect.Size*t*(.5f+i%3*.23f);
                p.y+=Mathf.Sin(t*Mathf.PI)*(.8f+i%4*.35f);
                Particle(i%3==0?8:11,p,Vector3.one*(.27f*(1-t)+.025f),Quaternion.Euler(i*23+t*340,i*48,35));
            }
            for(int i=0;i<20;i++)
            {
                float angle=i*Mathf.PI/10;
                Vector3 p=effect.To+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*effect.Size*t;
                // The ring follows lightingTerrain's ground height when it is set, and otherwise
                // sits flat at To.y.
                p.y=lightingTerrain!=null?lightingTerrain.GroundHeight(p)+.13f:effect.To.y+.13f;
                Particle(6,p,new Vector3(.45f,.12f,.7f)*(1-t),Quaternion.Euler(0,-angle*Mathf.Rad2Deg,0));
            }
            for(int i=0;i<9;i++)
            {
                float angle=i*2.39996f;
                Vector3 p=effect.To+new Vector3(Mathf.Cos(angle)*t*1.8f,.25f+t*(.8f+i%3*.25f),Mathf.Sin(angle)*t*1.8f);
                Particle(i%3==0?7:6,p,Vector3.one*(.35f+t*.7f)*(1-t),Quaternion.Euler(20,i*37,t*45));
            }
        }

        void DrawWarAirshipWarning(EnemyState ship,CanyonTerrain map,float clock)
        {
            // Only phases 1 and 2 are telegraphed. A bombard shows one 5.5-radius mark, and any
            // other attack shows three 3.3-radius marks indexed 0..2.
            if(ship.CreaturePhase!=1&&ship.CreaturePhase!=2)return;
            bool bomb=BattleSimulation.WarAirshipBombard(ship);
            float radius=bomb?5.5f:3.3f;int count=bomb?1:3;
            for(int i=0;i<count;i++)
            {
                Vector3 mark=BattleSimulation.WarAirshipMark(ship,i,map);
                GroundThreat(mark,radius,5,32);
                if(ship.CreaturePhase==1)
                {
                    // Progress through the windup; the inner ring shrinks from the mark radius
                    // down to 0.45 as phase 1 ends.
                    float f=Mathf.Clamp01(1-(ship.CreaturePhaseUntil-clock)/BattleSimulation.WarAirshipWindup);
                    GroundThreat(mark,Mathf.Lerp(radius,.45f,f),10,24);
                }
            }
        }

        /// <summary>
        /// Per side it draws a turret block with an angled barrel, a rear propeller on its hub, and
        /// four smoke puffs. The shared damage layer comes last, as with the orc airship.
        /// </summary>
        void DrawWarAirshipDetails(EnemyState ship,Vector3 shown,float facing,float scale,float clock)
        {
            Quaternion bank=AirshipBodyTurn(ship,facing,clock);
            for(int side=-1;side<=1;side+=2)
            {
                Vector3 turretBase=shown+bank*new Vector3(side*2.8f,2.15f,2.5f)*scale;
                Particle(11,turretBase,new Vector3(.9f,.45f,1.1f)*scale,bank);
                Particle(8,turretBase+bank*new Vector3(side*.3f,.38f,0)*scale,new Vector3(.35f,1.15f,.35f)*scale,bank*Quaternion.Euler(0,0,-side*38));
                Particle(11,turretBase+bank*new Vector3(side*.6f,.75f,0)*scale,new Vector3(.24f,.035f,.24f)*scale,bank*Quaternion.Euler(0,0,-side*38));
                Vector3 propBase=shown+bank*new Vector3(side*3.05f,2.2f,-3.3f)*scale;
                Particle(11,propBase,new Vector3(.4f,.4f,.55f)*scale,bank);
                Vector3 axis=bank*new Vector3(side*1.25f,0,0)*scale;
                Particle(8,propBase-axis*.5f,new Vector3(1.4f,.18f,.18f)*scale,bank);
                Quaternion spin=bank*Quaternion.Euler(0,0,AirshipPropellerAngle(ship,clock,450)+side*45);
                Particle(8,propBase,new Vector3(2.1f,.15f,.18f)*scale,spin);
                Particle(8,propBase,new Vector3(.15f,2.1f,.18f)*scale,spin);
                for(int smoke=0;smoke<4;smoke++)
                {
                    // Each puff loops its age from 0 to 1 every 1/0.45 ≈ 2.2 s, staggered by a
                    // quarter cycle, rising 2.8 units and drifting back as it ages.
                    float age=Mathf.Repeat(clock*.45f+smoke*.25f,1);
                    Vector3 puff=shown+bank*new Vector3(side*.7f,2.4f+age*2.8f,-2.5f-age)*scale;
                    // Size (0.22 + 0.48·age)(1 − age) is 0.22 at birth, 0.23 at mid-life and 0
                    // when the puff wraps.
                    Particle(11,puff,Vector3.one*(.22f+age*.48f)*(1-age)*scale,Quaternion.Euler(smoke*25,clock*18,20));
                }
            }
            DrawAirshipDamage(ship,shown,bank,scale,clock);
        }

        void DrawWarAirshipEffect(BattleEffect effect,float t)
        {
            // SequenceIndex 9 reuses the orc airship burst and nothing else is drawn.
            if(effect.SequenceIndex==9){DrawOrcAirshipBurst(effect);return;}
            if(effect.Type==0)
            {
                Vector3 shell=BattleSimulation.WarAirshipShellPosition(effect.From,effect.To,t);
                // SequenceIndex 8 takes precedence and gives the smallest shell, 0.3. Ability
                // shells are 0.9 and the rest 0.55.
                float size=effect.SequenceIndex==8?.3f:effect.IsAbility?.9f:.55f;
                Particle(11,shell,Vector3.one*size,Quaternion.Euler(t*250,t*160,20));
                for(int trail=1;trail<=5;trail++)
                {
                    Vector3 p=BattleSimulation.WarAirshipShellPosition(effect.From,effect.To,Mathf.Max(0,t-trail*.025f));
                    Particle(trail<3?5:6,p,Vector3.one*(.13f+trail*.05f),Quaternion.Euler(trail*17,t*80,20));
                }
                // Muzzle flash strength: with MaxLife 2 it fades out by t = 0.125; with MaxLife
                // 0.2 it is still 0.2 at t = 1.
                float impact=Mathf.Clamp01(1-t*effect.MaxLife/.25f);
                if(impact>0)
                {
                    Vector3 direction=(effect.To-effect.From).normalized;
                    Particle(10,effect.From+direction*.4f,new Vector3(1.1f,1.1f,2.4f)*impact,Quaternion.LookRotation(direction));
                    Particle(5,effect.From+direction*.8f,Vector3.one*2*impact);Particle(12,effect.From,Vector3.one*.85f*impact);
                }
                GroundThreat(effect.To,effect.Size,5,32);return;
            }
            // Every non-zero type goes through DrawTimberSiegeProjectile first, and type 1 adds
            // twelve shards on top.
            DrawTimberSiegeProjectile(effect,t);
            if(effect.Type!=1)return;
            for(int i=0;i<12;i++)
            {
                float angle=i*2.39996f;
                Vector3 shard=new Vector3(Mathf.Cos(angle),.35f+i%3*.3f,Mathf.Sin(angle));
                Particle(i<4?5:11,effect.To+shard*t*effect.Size*.7f,Vector3.one*(.5f+t)*Mathf.Max(0,1-t),Quaternion.Euler(i*37,t*160,25));
            }
        }

        /// <summary>
        /// SequenceIndex 41 draws the arrow in flight, while other indices draw a landed arrow and
        /// dust at To.
        /// </summary>
        void DrawRangerArrow(BattleEffect effect,float t,CanyonTerrain map)
        {
            bool live=effect.SequenceIndex==41;
            Vector3 direction=effect.To-effect.From;
            // The upward term is positive before t = 0.5, zero there and negative after, so the
            // flying arrow pitches up and then noses down.
            if(live)direction+=Vector3.up*(4*effect.LaunchVelocity.x*(1-2*t));
            else direction+=Vector3.down*Mathf.Max(.7f,direction.magnitude*.18f);
            // LookRotation only gets a non-negligible direction; otherwise the identity rotation
            // is used.
            Quaternion look=direction.sqrMagnitude>.0001f?Quaternion.LookRotation(direction):Quaternion.identity;
            if(live)
            {
                Vector3 arrow=BattleSimulation.RangerArrowPoint(effect.From,effect.To,effect.LaunchVelocity.x,t);
                RangerArrowModel(arrow,look,1);
                if(effect.IsAbility)
                {
                    Particle(10,arrow+look*Vector3.forward*.5f,new Vector3(.11f,.13f,.34f),look);
                    for(int trail=1;trail<=3;trail++)
                    {
                        // Trail samples lag 0.035 of t each and never go before the start.
                        float past=Mathf.Max(0,t-trail*.035f);
                        Vector3 p=BattleSimulation.RangerArrowPoint(effect.From,effect.To,effect.LaunchVelocity.x,past);
                        Particle(trail==1?10:5,p,new Vector3(.055f,.055f,.22f)*(1-trail*.16f),look);
                    }
                }
                return;
            }
            // Impact holds at 1 until t = 2/3, then drops linearly to 0 at t = 1.
            bool island=effect.SequenceIndex==42;float impact=Mathf.Clamp01((1-t)*3);
            // Counts as grounded when To is no more than 0.25 above the terrain at that point.
            bool grounded=effect.To.y<=map.GroundHeight(effect.To)+.25f;
            // The model is pulled back 0.34 along its heading so that its tip ends at To.
            if(!island&&grounded)RangerArrowModel(effect.To-look*Vector3.forward*.34f,look,impact);
            // Index 42 gives five dust specks, a grounded arrow three and an airborne one none.
            int dust=island?5:grounded?3:0;
            for(int i=0;i<dust;i++){float angle=i*2.39996f;Vector3 p=new Vector3(Mathf.Cos(angle),.4f,Mathf.Sin(angle))*t*(island?.45f:.25f);Particle(effect.IsAbility&&island?(i%2==0?10:5):island?8:6,effect.To+p,new Vector3(.03f,.03f,island?.13f:.065f)*(1-t),Quaternion.Euler(i*37,t*260,i*53));}
        }

        /// <summary>
        /// Ranger and other archers use different hand offsets and particle colours. The band fades
        /// over the final 0.16 of remaining.
        /// </summary>
        void DrawArcherCast(UnitKind kind,Vector3 point,Quaternion turn,float scale,float remaining)
        {
            bool ranger=kind==UnitKind.Ranger;Vector3 band=point+turn*new Vector3(ranger?-.58f:-.68f,ranger?.94f:1.13f,.4f)*scale;
            float fade=Mathf.Clamp01(remaining/.16f);
            Particle(ranger?5:4,band,new Vector3(.065f,.08f,.33f)*scale*fade,turn);
            Particle(ranger?10:12,band+turn*new Vector3(0,.055f,.18f)*scale,new Vector3(.04f,.12f,.2f)*scale*fade,turn*Quaternion.Euler(-18,0,0));
        }

        void RangerArrowModel(Vector3 point,Quaternion turn,float scale)
        {
            // A 1.05-long shaft along local z, a head 0.55 forward, and two crossed fletching
            // planes 0.41 behind.
            Particle(6,point,new Vector3(.037f,.037f,1.05f)*scale,turn);
            Particle(8,point+turn*Vector3.forward*.55f,new Vector3(.1f,.06f,.22f)*scale,turn);
            Particle(12,point-turn*Vector3.forward*.41f,new Vector3(.19f,.025f,.22f)*scale,turn);
            Particle(12,point-turn*Vector3.forward*.41f,new Vector3(.025f,.19f,.22f)*scale,turn);
        }

        /// <summary>
        /// Runs once: the flag is set before any work, so a later call returns at once even if the
        /// mesh lacked the tagged vertices.
        /// </summary>
        void EnsureShieldArrowFace()
        {
            if(shieldArrowLayoutReady)return;
            shieldArrowLayoutReady=true;
            // Reads the shield mesh at slot FriendlyCount + 8 and matches vertices to uv2 entries
            // by index, stopping at the shorter of the two arrays.
            Mesh shield=meshes[FriendlyCount+8];
            Vector3[] vertices=shield.vertices;Vector2[] coordinates=shield.uv2;
            float frontZ=float.MinValue;
            for(int i=0;i<vertices.Length&&i<coordinates.Length;i++)
                if(Mathf.RoundToInt(coordinates[i].x)==3)frontZ=Mathf.Max(frontZ,vertices[i].z);
            bool found=false;
            for(int i=0;i<vertices.Length&&i<coordinates.Length;i++)
                if(Mathf.RoundToInt(coordinates[i].x)==3&&vertices[i].z>=frontZ-.22f)
                {
                    if(!found){shieldArrowFace=new Bounds(vertices[i],Vector3.zero);found=true;}
                    else shieldArrowFace.Encapsulate(vertices[i]);
                }
            // When no vertex carries the tag, fixed bounds are used instead.
            if(!found)shieldArrowFace=new Bounds(new Vector3(.48f,.81f,.57f),new Vector3(.6f,1.12f,.08f));
        }
    }
}
