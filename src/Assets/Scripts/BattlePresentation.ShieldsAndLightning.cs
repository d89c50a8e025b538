/*
 * Draws shield details, lightning, siege telegraphs and shells, undead effects and boss or charge
 * poses for the battle view by sending scaled, rotated particles to Particle, whose first argument
 * picks a color pool. Shield poses are pure functions of a Vector4 motion: y is read as remaining
 * attack progress (t = 1 - y), and |w| past fixed thresholds switches to cover or extra brace.
 * Per-frame budgets for arrow shafts and shieldwall outlines live in fields that reset when
 * Time.frameCount changes, so each budget caps the total across every actor drawn in that frame.
 * Ground effects read CanyonTerrain.GroundHeight to sit just above the terrain.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Rotates a shield-space point about the grip at (.36, 1.02, 0) and then lifts it. Cover
        /// (|w| ≥ 2.5) adds .65 up and .02 back, and the attack brace adds up to .1 up and .05
        /// forward. The two offsets never stack because the brace returns 0 in cover.
        /// </summary>
        public static Vector3 EmbeddedShieldPose(Vector3 point, Vector4 motion)
        {
            float cover=Mathf.Abs(motion.w)>=2.5f ? 1 : 0;
            float attackBrace = EmbeddedShieldAttackBrace(motion);
            Vector3 grip=new Vector3(.36f,1.02f,0);
            return EmbeddedShieldRotation(motion) * (point-grip) + grip
                + new Vector3(0,.65f*cover + .1f*attackBrace,-.02f*cover+.05f*attackBrace);
        }

        /// <summary>
        /// Returns a 0..1 weight for the attack lift. With t = 1 - y it eases in over t 0..0.22,
        /// holds at 1, and eases out over t 0.76..1. Example: y = .9 gives t = .1, t/.22 ≈ .45 and
        /// SmoothStep ≈ .43, while y = .5 gives 1.
        /// </summary>
        static float EmbeddedShieldAttackBrace(Vector4 motion)
        {
            if (motion.y<=0 || Mathf.Abs(motion.w)>=2.5f) return 0;
            float t=Mathf.Clamp01(1-motion.y);
            return Mathf.SmoothStep(0,1,Mathf.Clamp01(t/.22f))
                * (1-Mathf.SmoothStep(0,1,Mathf.Clamp01((t-.76f)/.24f)));
        }

        /// <summary>
        /// Pitch is computed in radians and then converted: -1.35 rad (about -77°) in cover, or up
        /// to -.12 rad (about -7°) scaled by the brace. It uses the same 2.5 threshold as
        /// EmbeddedShieldPose, so rotation and offset stay in step.
        /// </summary>
        public static Quaternion EmbeddedShieldRotation(Vector4 motion) =>
            Quaternion.Euler((-1.35f*(Mathf.Abs(motion.w)>=2.5f?1:0)-.12f*EmbeddedShieldAttackBrace(motion)) * Mathf.Rad2Deg,0,0);

        /// <summary>
        /// Only living Phalanx enemies with at least one embedded arrow get pins, and the last
        /// embed time drives the impact wobble.
        /// </summary>
        void DrawShieldArrows(EnemyState enemy, Vector3 bodyPosition, Quaternion bodyTurn,
            float scale, Vector4 motion, float elapsed)
        {
            if (enemy.Kind!=EnemyKind.Phalanx || !enemy.Alive || enemy.EmbeddedArrowCount<=0) return;
            DrawShieldArrowPins(enemy.Id, enemy.EmbeddedArrowCount, enemy.LastArrowEmbedAt,
                bodyPosition, bodyTurn, scale, motion, elapsed);
        }

        void DrawShieldArrowPins(
            int id, int arrowCount, float impactAt, Vector3 bodyPosition, Quaternion bodyTurn,
            float scale, Vector4 motion, float elapsed)
        {
            // shieldArrowShafts counts shafts across all calls in the current frame. Resetting it
            // on a new frame number makes MaxShieldArrowShaftsPerFrame a shared cap rather than a
            // per-enemy one.
            if (shieldArrowFrame!=Time.frameCount)
            { shieldArrowFrame=Time.frameCount; shieldArrowShafts=0; }
            // shieldArrowFace is read below as the shield's front bounds.
            EnsureShieldArrowFace();
            // At most eight pins are shown, however many arrows are stuck, using eight of the nine
            // grid slots.
            int outerCount=Mathf.Min(8,arrowCount);
            Quaternion shieldMotion = EmbeddedShieldRotation(motion);
            float arrowImpactAge = elapsed-impactAt;
            for (int underside=0; underside<outerCount &&
                shieldArrowShafts<MaxShieldArrowShaftsPerFrame; underside++)
            {
                // Column index % 3 gives u = .2, .49 or .78, and row index / 3 gives v = .18, .47
                // or .76. Example: index 4 is column 1, row 1, which lands at (.49, .47), the
                // middle of the face.
                float u=.2f + underside%3*.29f, v = .18f + underside/3 * .29f;
                // The jitter depends only on enemy id and slot, so pins hold still across frames.
                // The ±.035 becomes ±3.5° of yaw after the ×100 below.
                float jitter=Mathf.Sin(id*1.71f + underside*2.4f) * .035f;
                Vector3 shieldPoint=new Vector3(
                    Mathf.Lerp(shieldArrowFace.min.x,shieldArrowFace.max.x,u),
                    Mathf.Lerp(shieldArrowFace.min.y,shieldArrowFace.max.y,v),
                    shieldArrowFace.max.z-.09f);
                // Only the newest pin, in the last slot, wobbles, and only for .3 s after the
                // impact. It follows a fast sine in degrees whose amplitude falls linearly from 5
                // to 0. Negative ages are excluded.
                float impactFlex = underside==outerCount-1 && arrowImpactAge>=0 && arrowImpactAge<.3f
                    ? Mathf.Sin(arrowImpactAge*73f)*(1-arrowImpactAge/.3f)*5f : 0f;
                // Per column, pitch is -10°, -2° or 6° and yaw is -13°, 0° or 13°, which fans the
                // shafts outward.
                Quaternion orientation=Quaternion.Euler(
                    -10+underside%3*8+impactFlex,((underside%3)-1)*13+jitter*100,0);
                Vector3 normal=orientation*Vector3.forward;
                float shaftLength=.62f+underside%3*.065f;
                // The shaft centre sits half a shaft out along its own direction, less .035 that
                // stays buried in the face, and then follows the shield motion.
                Vector3 pinnedPoint=EmbeddedShieldPose(
                    shieldPoint+normal*(shaftLength*.5f-.035f),motion);
                // The rotation chains body turn, shield swing and pin angle in that order. The
                // position already carries the same swing through EmbeddedShieldPose.
                Quaternion world=bodyTurn*shieldMotion*orientation;
                Vector3 shaftCenter=bodyPosition+bodyTurn*pinnedPoint*scale;
                Particle(6,shaftCenter,
                    new Vector3(.036f,.036f,shaftLength)*scale,world);
                // This point lies at the shaft's outer end, away from the shield and .07 in from
                // the end, and two crossed flat pieces are drawn there.
                Vector3 tip=shaftCenter+world*Vector3.forward*(shaftLength*.5f-.07f)*scale;
                Particle(12,tip,
                    new Vector3(.15f,.027f,.18f)*scale,world);
                Particle(12,tip,
                    new Vector3(.027f,.15f,.18f)*scale,world);
                shieldArrowShafts++;
            }
        }

        /// <summary>
        /// Locates the shield face on the first rig mesh and caches it in vanguardShieldFace. The
        /// first pass finds the frontmost z among shield vertices. The second pass encapsulates
        /// only those within .2 of that front. Both loops stop at the shorter of the vertex and UV
        /// arrays.
        /// </summary>
        void EnsureVanguardShieldFace()
        {
            if (vanguardShieldReady) return;
            // The flag is set before scanning, so later calls reuse the cached bounds without
            // rereading the mesh.
            vanguardShieldReady=true;
            Mesh source=meshes[0];
            Vector3[] points=source.vertices; Vector2[] uv=source.uv;
            float h=rigInfo[0].x; float maximumZ=float.MinValue;
            for (int i=0;i<points.Length && i<uv.Length;i++)
                if (VanguardShieldVertex(points[i],uv[i],h)) maximumZ=Mathf.Max(maximumZ,points[i].z);
            bool found=false;
            for (int i=0;i<points.Length && i<uv.Length;i++)
            {
                if (!VanguardShieldVertex(points[i],uv[i],h) || points[i].z<maximumZ-.2f) continue;
                if (!found) { vanguardShieldFace=new Bounds(points[i],Vector3.zero); found=true; }
                else vanguardShieldFace.Encapsulate(points[i]);
            }
            // This fallback box is used when no vertex matched, so the drawing code still gets a
            // rectangle.
            if (!found) vanguardShieldFace=new Bounds(new Vector3(.47f,.86f,.4f),new Vector3(.64f,1.02f,.1f));
        }

        /// <summary>
        /// A vertex counts as shield when x &gt; .11h, z &gt; .15h and .22h &lt; y &lt; .76h, and
        /// its uv.x falls in one of the listed 1/32-wide columns. Example: h = 2 needs x &gt; .22,
        /// z &gt; .3 and .44 &lt; y &lt; 1.52, and uv.x = .1 gives column 3, which passes.
        /// </summary>
        static bool VanguardShieldVertex(Vector3 point, Vector2 uv, float height)
        {
            int column=Mathf.FloorToInt(uv.x*32);
            return point.x>height*.11f && point.z>height*.15f && point.y<height*.76f &&
                point.y>height*.22f && (column==2 || column==3 || column==5 || column==6 || column==9);
        }

        /// <summary>
        /// With t = 1 - y, brace = sin(πt) pushes the face forward by up to .24 at mid-attack.
        /// guard is a three-stage sweep (0 → -.85 by t = .3, → 1.5 by t = .56, → 0 at t = 1)
        /// applied as a yaw of guard × .06 rad. Example: t = .5 gives brace 1, guard ≈ 1.18 and yaw
        /// ≈ 4°.
        /// </summary>
        public static Vector3 VanguardShieldwallPose(Vector3 point, float height, Vector4 motion,
            float clock)
        {
            float t=Mathf.Clamp01(1-motion.y);
            float brace=motion.y>0 ? Mathf.Sin(t*Mathf.PI) : 0;
            float guard = motion.y<=0 ? 0 :
                t<.3f ? Mathf.Lerp(0,-.85f,Mathf.SmoothStep(0,1,t/.3f)) :
                t<.56f ? Mathf.Lerp(-.85f,1.5f,Mathf.SmoothStep(0,1,(t-.3f)/.26f)) :
                Mathf.Lerp(1.5f,0,Mathf.SmoothStep(0,1,(t-.56f)/.44f));
            Vector3 pivot=new Vector3(height*.25f,height*.66f,0);
            // The fixed tilt turns about the pivot at (.25h, .66h, 0), but the yaw on the next
            // line turns about the origin.
            point=Quaternion.Euler(-64.74423f,0,0)*(point-pivot)+pivot;
            point=Quaternion.Euler(0,guard*.06f*Mathf.Rad2Deg,0)*point;
            // Only |w| above 3 pulls the face back, by .1 per unit of excess.
            float braceExcess=Mathf.Max(0,Mathf.Abs(motion.w)-3);
            point.z += brace*.24f-braceExcess*.1f;
            // The bob scales with motion.x and takes its phase from motion.z. The absolute value
            // keeps it from dropping below the rest height.
            point.y += Mathf.Abs(Mathf.Sin(clock*9+motion.z))*motion.x*.035f;
            return point;
        }

        /// <summary>
        /// Draws the shield outline while the shieldwall has both health and time left, and a crest
        /// while the cast is charging; the two can show together. The per-frame counters limit
        /// outlines to 96 calls and crests to 32.
        /// </summary>
        void DrawVanguardShieldwall(MemberCombatState member, Vector3 position, Quaternion turn,
            float scale, Vector4 motion, float elapsed)
        {
            if (!member.Alive) return;
            bool active=member.ShieldwallHealth>0 && member.ShieldUntil>elapsed;
            bool charging = member.CastUntil>elapsed;
            if (!active && !charging) return;
            if (shieldwallFrame!=Time.frameCount) { shieldwallFrame=Time.frameCount; shieldwallDetails=shieldwallCrests=0; }
            if (shieldwallDetails>=96) return;
            shieldwallDetails++;
            EnsureVanguardShieldFace();
            float height=rigInfo[0].x;
            if (active)
            {
                Vector3 ll=vanguardShieldFace.min, ur=vanguardShieldFace.max;
                // forward sits .025 in front of the face so the mesh does not hide the outline.
                // Charging thickens the lines.
                float forward=ur.z+.025f, width=(charging?.065f:.042f)*scale;
                for (int edge=0; edge<4; edge++)
                {
                    // Corners run (ll.x,ll.y) → (ur.x,ll.y) → (ur.x,ur.y) → (ll.x,ur.y), and next
                    // wraps 3 back to 0 to close the rectangle. Each corner is posed before
                    // scaling, so the outline follows the shield.
                    Vector3 a=new Vector3(edge==0 || edge==3 ? ll.x : ur.x,edge<2 ? ll.y : ur.y,forward);
                    int next=(edge+1)%4;
                    Vector3 b=new Vector3(next==0 || next==3 ? ll.x : ur.x,next<2 ? ll.y : ur.y,forward);
                    a=position+turn*VanguardShieldwallPose(a,height,motion,Time.time)*scale;
                    b=position+turn*VanguardShieldwallPose(b,height,motion,Time.time)*scale;
                    // While charging, the bottom edge (0) and top edge (2) switch to color 8.
                    ShieldwallLine(charging && edge%2==0 ? 8 : 4, a, b, width);
                }
            }
            if (!charging || shieldwallCrests>=32) return;
            shieldwallCrests++;
            Vector3 crest=position+Vector3.up*(height+.31f)*scale;
            // The crest faces the main camera when one exists, and otherwise uses the body turn.
            Quaternion facing = Camera.main!=null ? Camera.main.transform.rotation : turn;
            for (int corner=0; corner<5; corner++)
            {
                Vector3 nextCorner=ShieldwallCrestCorner((corner+1)%5);
                ShieldwallLine(4,
                    crest+facing*ShieldwallCrestCorner(corner)*scale,
                    crest+facing*nextCorner*scale,.035f*scale);
            }
        }

        /// <summary>
        /// Gives the five crest outline points in drawing order. Any index other than 0–3 returns
        /// the last point.
        /// </summary>
        static Vector3 ShieldwallCrestCorner(int corner)=>corner switch
        {
            0=>new Vector3(-.17f,.17f,0),
            1=>new Vector3(.17f,.17f,0),
            2=>new Vector3(.15f,-.05f,0),
            3=>new Vector3(0,-.2f,0),
            _=>new Vector3(-.15f,-.05f,0)
        };

        /// <summary>
        /// Stretches one particle along its local z to the segment length. Segments shorter than
        /// about .003 are skipped because their direction is undefined.
        /// </summary>
        void ShieldwallLine(int color, Vector3 a, Vector3 b, float width)
        {
            Vector3 delta=b-a;
            if (delta.sqrMagnitude<.00001f) return;
            Particle(color,(a+b)*.5f,new Vector3(width,width,delta.magnitude),
                Quaternion.FromToRotation(Vector3.forward,delta));
        }

        /// <summary>
        /// Each call loads the shader and returns a new Material with instancing enabled and the
        /// given color and _Shape.
        /// </summary>
        static Material TempestMaterial(int shape, Color color)
        {
            Material material=new Material(Resources.Load<Shader>("Art/TempestLightning")) { enableInstancing=true };
            material.SetColor("_BaseColor",color);
            material.SetFloat("_Shape",shape);
            return material;
        }

        /// <summary>
        /// Draws one lightning segment as a flat ribbon. LookRotation puts local z along the
        /// segment and the thin local y axis toward the camera, so the wide face turns to the
        /// viewer. Nothing is drawn once pool 16 holds MaxTempestSegments.
        /// </summary>
        void TempestBeam(Vector3 from, Vector3 to, float width)
        {
            Vector3 delta=to-from;
            if (delta.sqrMagnitude<.0001f || particles[16].Count>=MaxTempestSegments) return;
            Vector3 center=(from+to)*.5f;
            Camera cast = viewCamera!=null ? viewCamera : Camera.main;
            Vector3 lookAxis = cast!=null ? cast.transform.position-center : Vector3.up;
            // When the segment points almost at the camera, the up hint is parallel to it and
            // LookRotation is ill-defined. A world axis that is not parallel to the segment
            // replaces the hint.
            if (Vector3.Cross(delta,lookAxis).sqrMagnitude<.001f)
                lookAxis=Mathf.Abs(delta.normalized.y)<.9f ? Vector3.up : Vector3.right;
            // The length gains 7% of the width, so neighbouring segments overlap at their joints.
            Particle(16,center,new Vector3(width,.012f,delta.magnitude+width*.07f),
                Quaternion.LookRotation(delta,lookAxis));
        }

        /// <summary>
        /// Points are spaced evenly from from to to and pushed sideways by two sines keyed on seed
        /// and phase. The push is scaled by sin(πt), so the bolt stays pinned at both ends and the
        /// last point is exactly to. amplitude is 10% of the length, capped at .5 (.85 when grand):
        /// a 3-unit bolt gets .3, a 20-unit bolt gets .5.
        /// </summary>
        void TempestBolt(Vector3 from, Vector3 to, float width, int seed, float phase, bool grand)
        {
            Vector3 delta=to-from;
            float length=delta.magnitude;
            if (length<.01f) return;
            Vector3 direction=delta/length, side=Vector3.Cross(direction,Vector3.up);
            // side is horizontal and perpendicular to the bolt. For a near-vertical bolt the cross
            // product with up collapses, so world right is used instead.
            if (side.sqrMagnitude<.01f) side=Vector3.right; else side.Normalize();
            Vector3 up=Vector3.Cross(direction,side).normalized, previous=from;
            int steps=grand?10:8;
            float amplitude=Mathf.Min(length*.1f,grand?.85f:.5f);
            for (int step=1; step<=steps; step++)
            {
                float t=step/(float)steps;
                Vector3 point=Vector3.Lerp(from,to,t);
                if (step<steps)
                    point+=(side*Mathf.Sin(seed*.71f+step*7.13f+phase)
                        + up*Mathf.Sin(seed*.39f+step*3.8f+phase*.7f))
                        * (amplitude*Mathf.Sin(t*Mathf.PI));
                TempestBeam(previous,point,width);
                // Forks leave at step 3, plus steps 5 and 7 when grand. Each fork is a kinked
                // two-piece branch, first at 47% and then at 19% of the main width.
                if (step<steps && (step==3 || (grand && (step==5 || step==7))))
                {
                    float giantSign = (step&1)==0 ? -1 : 1;
                    Vector3 fork=point + side*(giantSign*amplitude*1.3f)
                        + up*(amplitude*.6f) + direction*length*.06f;
                    Vector3 split=fork + side*(giantSign*amplitude*.45f) -
                        up*(amplitude*.7f) + direction*length*.09f;
                    TempestBeam(point,fork,width*.47f);
                    TempestBeam(fork,split,width*.19f);
                }
                previous=point;
            }
        }

        void TempestGroundHalo(Vector3 point, float diameter, float thickness, CanyonTerrain map,
            int color=17)
        {
            // A halo is skipped once its pool holds 192 particles. The disc sits .14 above the
            // terrain, and its thickness is floored at .002.
            if (particles[color].Count>=192) return;
            point.y=map.GroundHeight(point)+.14f;
            Particle(color,point,new Vector3(diameter,Mathf.Max(.002f,thickness),diameter),null);
        }

        void DrawTempestEffect(BattleEffect effect, float t, CanyonTerrain map)
        {
            // giant means SourceStar ≥ 3, and SequenceIndex 84 selects the grand variant. Type 0
            // is a strike; any other type draws a charge column.
            bool giant = effect.SourceStar>=3;
            bool grand = effect.SequenceIndex==84;
            // Visibility stays full until t = .55 and then fades smoothly to 0 at t = 1.
            float visibility=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.55f,1,t));
            // floor(t·5) changes at t = .2, .4, .6 and .8, so the zigzag jumps between fixed
            // shapes instead of crawling.
            float pulse=Mathf.Floor(t*5)*1.9f;
            if (effect.Type==0)
            {
                // Base width is 1.25 at star 3+, .85 at star 2 and .65 otherwise, then ×1.15 when
                // grand and faded by visibility.
                float width=(giant?1.25f:effect.SourceStar==2?.85f:.65f)
                    * (grand ? 1.15f : 1f) * visibility;
                // The cosine flicker varies the width between .72 and 1.0 of that value.
                width *= .86f+.14f*Mathf.Cos(t*26f);
                Vector3 cloud=effect.From;
                if (grand)
                {
                    cloud=effect.To + Vector3.up*(giant ? 12 : 7) +
                        new Vector3(Mathf.Sin(effect.Id)*1.1f,0,Mathf.Cos(effect.Id)*.8f);
                }
                // giant is passed as the bolt's grand argument, so giant strikes get ten steps and
                // extra forks.
                TempestBolt(cloud,effect.To,width,effect.Id,pulse,giant);
                if (t<.65f)
                {
                    // flash runs from 1 to 0 over t 0..0.65. Example, giant at t = .3: flash ≈
                    // .54, so the halo diameter is 4.2 × 1.105 × .54 ≈ 2.5.
                    float flash=1-t/.65f;
                    Vector3 contactPoint=effect.To;
                    contactPoint.y=map.GroundHeight(contactPoint)+.18f;
                    TempestGroundHalo(contactPoint,(giant?4.2f:2.5f)*(1+.35f*t)*flash,.02f,map);
                    int branches=giant?7:4;
                    for (int leg=0; leg<branches; leg++)
                    {
                        // Legs are evenly spaced and rotated by Id × .73, so neighbouring strikes
                        // do not line up. Each leg's end snaps to the ground.
                        float angle=leg*Mathf.PI*2/branches+effect.Id*.73f;
                        Vector3 outer=contactPoint+new Vector3(Mathf.Cos(angle),0,
                            Mathf.Sin(angle))*(giant?2.1f:1.15f)*(1+.3f*t);
                        outer.y=map.GroundHeight(outer)+.18f;
                        TempestBeam(contactPoint,outer,width*.22f*flash);
                    }
                    if (giant && grand)
                        TempestGroundHalo(contactPoint,2.2f+t*4,.02f,map,18);
                }
                return;
            }
            float radius=effect.Size;
            // The halos reach full size at t = .5.
            float charge=Mathf.SmoothStep(0,1,Mathf.Clamp01(t*2));
            Vector3 cloudTerminal=effect.To+Vector3.up*(giant?12:7);
            TempestBolt(effect.From,cloudTerminal,(giant?.62f:.31f)*visibility,
                effect.Id,pulse,giant);
            // The downward bolt uses seed Id + 19, so its zigzag differs from the upward bolt.
            if (t>.16f) TempestBolt(cloudTerminal,effect.To,(giant?1.45f:.67f)*visibility,
                effect.Id+19,pulse,giant);
            TempestGroundHalo(effect.To,radius*2*charge,.025f,map,18);
            TempestGroundHalo(effect.To,radius*1.8f*charge,.02f,map,17);
            if (giant)
            {
                // Four extra bolts, at 90° steps offset by .35 rad, land on a ring at 72% of the
                // radius.
                for (int branch=0; branch<4; branch++)
                {
                    float angle=branch*Mathf.PI*.5f+.35f;
                    Vector3 end=effect.To+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius*.72f;
                    end.y=map.GroundHeight(end)+.15f;
                    TempestBolt(cloudTerminal,end,.3f*visibility,effect.Id+branch+31,pulse,false);
                }
            }
        }

        void DrawTimberBossGuns(Vector3 point, float angle, float scale)
        {
            Quaternion turn=Quaternion.Euler(0,angle,0);
            // Mounts are mirrored at x = ±1.15, and each is built from four particles placed along
            // the facing.
            for (int side=-1; side<=1; side+=2)
            {
                Vector3 mount=point+turn*new Vector3(side*1.15f,1.05f,.65f)*scale;
                Particle(8,mount,new Vector3(.55f,.52f,.7f)*scale,turn);
                Particle(11,mount+turn*Vector3.forward*.46f*scale,new Vector3(.35f,.35f,.46f)*scale,turn);
                Particle(10,mount+Vector3.up*.29f*scale,new Vector3(.61f,.08f,.75f)*scale,turn);
                Particle(11,mount+turn*Vector3.forward*.7f*scale,new Vector3(.19f,.19f,.02f)*scale,turn);
            }
        }

        void DrawTimberSiegeWarning(EnemyState tank, CanyonTerrain map, float clock)
        {
            // The telegraph shows only while the channel is running: a dashed ring of radius 3.3
            // around the locked target and a dotted line from the gun mouth.
            if (tank.ChannelUntil<=clock) return;
            const float telegraphRadius=3.3f;
            for (int boss=0; boss<32; boss++)
            {
                // 32 steps of π/16 cover the full circle, and each dash's long axis points out
                // from the centre.
                float angle=boss*Mathf.PI/16f;
                Vector3 position=tank.TelegraphPosition+new Vector3(Mathf.Sin(angle)*telegraphRadius,0,
                    Mathf.Cos(angle)*telegraphRadius);
                position.y=map.GroundHeight(position)+.13f;
                Particle(5,position,new Vector3(.18f,.045f,.32f),Quaternion.Euler(0,angle*Mathf.Rad2Deg,0));
            }
            // Aim from the authored gun mouth to the locked ground placement.
            Vector3 sightDelta=tank.TelegraphPosition-tank.Position;
            sightDelta.y=0;
            // When the target is at the tank itself, a fixed forward gives Normalize a direction.
            if (sightDelta.sqrMagnitude<.01f) sightDelta=Vector3.forward;
            sightDelta.Normalize();
            // ContractScale only enlarges the body; values below 1 count as 1.
            float creatureScale=EnemyBodyScale(tank.Kind) * BattleSimulation.EnemyVisualScale(tank.Star)
                * Mathf.Max(1f, tank.ContractScale);
            Vector3 mouth=tank.Position+Vector3.up*(2.66f*creatureScale)
                +sightDelta*(1.7f*creatureScale);
            Vector3 aim=tank.TelegraphPosition-mouth;
            // Eight ticks sit at 1/9 … 8/9 of the way, leaving both ends clear.
            for (int tick=1; tick<9; tick++)
                Particle(10,Vector3.Lerp(mouth,tank.TelegraphPosition,tick/9f),new Vector3(.055f,.055f,.4f),
                    Quaternion.LookRotation(aim));
        }

        void DrawTimberSiegeProjectile(BattleEffect effect, float t)
        {
            // Type 0 follows BattleSimulation.TimberSiegeShellPosition, so the drawn shell matches
            // the simulated path. Type 1 is the impact burst, and other types draw nothing.
            if (effect.Type==0)
            {
                Vector3 shell=BattleSimulation.TimberSiegeShellPosition(
                    effect.From, effect.To, t);
                Particle(11,shell,Vector3.one*.65f,
                    Quaternion.Euler(t*220,t*160,25));
                Particle(10,shell,Vector3.one*.22f,null);
                for (int trail=1; trail<=5; trail++)
                {
                    // Embers sample the path slightly earlier (t minus .035 per step, clamped at
                    // 0). The first two use color 5 and the rest color 6, each a little larger
                    // than the one before.
                    Vector3 ember=BattleSimulation.TimberSiegeShellPosition(
                        effect.From, effect.To, Mathf.Max(0, t-trail*.035f));
                    Particle(trail<3 ? 5 : 6,ember,Vector3.one*(.19f+trail*.025f),null);
                }
                // t × MaxLife turns progress back into time, so the flash is gone .22 time units
                // after launch. Example: MaxLife 1.1 and t = .1 give 1 - .11/.22 = .5.
                float muzzle=Mathf.Clamp01(1-t*effect.MaxLife/.22f);
                if (muzzle>0)
                {
                    Particle(10,effect.From,Vector3.one*(1.6f*muzzle),null);
                    Particle(12,effect.From,Vector3.one*(.8f*muzzle),null);
                }
            }
            else if (effect.Type==1)
            {
                float radius=effect.Size;
                for (int spark=0; spark<16; spark++)
                {
                    // Angles step by about 137.5°, scattering the 16 sparks around the circle.
                    // Heights cycle .25, .6 and .95 by index.
                    float angle=spark*2.39996f;
                    Vector3 offset=new Vector3(Mathf.Sin(angle),.25f+spark%3*.35f,Mathf.Cos(angle));
                    // Every fourth spark takes color 10, other multiples of 3 take 5, and the rest
                    // take 11. Spark 12 takes 10 because the %4 test comes first.
                    int color = spark%4==0 ? 10 : spark%3==0 ? 5 : 11;
                    Particle(color,effect.To+offset*t*radius,Vector3.one*(.32f*(1-t)),
                        Quaternion.Euler(spark*22,t*160,32));
                }
                for (int ring=0; ring<24; ring++)
                {
                    float angle=ring*Mathf.PI/12;
                    Particle(5,effect.To+new Vector3(Mathf.Sin(angle),.05f,Mathf.Cos(angle))*t*radius,
                        new Vector3(.25f,.06f,.38f)*(1-t),Quaternion.Euler(0,angle*Mathf.Rad2Deg,0));
                }
            }
        }

        void DrawUndeadWindup(EnemyState giant, float elapsed)
        {
            // a climbs from 0 to 1 over the last 1.2 s before ChannelUntil, shrinking the inner
            // ring from 3.6 to .25 inside the fixed outer ring.
            float a=Mathf.Clamp01(1-(giant.ChannelUntil-elapsed)/1.2f);
            GroundThreat(giant.TelegraphPosition,3.6f,8,20);
            GroundThreat(giant.TelegraphPosition,Mathf.Lerp(3.6f,.25f,a),12,12);
        }

        void DrawUndeadEffect(BattleEffect effect, float t)
        {
            // These two source kinds, offset past FriendlyCount, draw a dart in flight for type 0
            // and a small puff at the target for any other type.
            if (effect.SourceKind==FriendlyCount+20 ||
                effect.SourceKind==FriendlyCount+28)
            {
                if (effect.Type==0)
                {
                    Vector3 dart=EnemyProjectilePosition(effect,t,EnemyKind.SkeletonArcher);
                    Vector3 previous=EnemyProjectilePosition(effect,Mathf.Max(0,t-.02f),EnemyKind.SkeletonArcher);
                    Vector3 next=EnemyProjectilePosition(effect,Mathf.Min(1,t+.02f),EnemyKind.SkeletonArcher);
                    // Direction comes from positions .02 before and after t, clamped to 0..1, so
                    // the dart follows the curve right up to both ends.
                    Quaternion orientation=Quaternion.LookRotation((next-previous).normalized);
                    Particle(6,dart,new Vector3(.055f,.055f,.92f),orientation);
                    // The head sits .5 ahead and the tail piece .34 behind the centre along the
                    // flight direction.
                    Particle(12,dart+orientation*Vector3.forward*.5f,new Vector3(.13f,.045f,.2f),orientation);
                    Particle(4,dart-orientation*Vector3.forward*.34f,new Vector3(.2f,.04f,.19f),orientation);
                }
                else for (int i=0; i<4; i++)
                    Particle(4,effect.To+new Vector3(Mathf.Sin(i*2.4f),.35f,Mathf.Cos(i*2.4f))*t*.4f,
                        Vector3.one*.08f*(1-t),null);
                return;
            }
            // Other kinds draw a ground marker widening from .4 to Size. Fourteen fragments fly
            // out to .9 × Size and arc up by sin(πt), to heights of .5, .7 or .9 by index.
            GroundThreat(effect.To,Mathf.Lerp(.4f,effect.Size,t),8,20);
            for (int i=0; i<14; i++)
            {
                float angle=i*2.39996f;
                Vector3 point=effect.To+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*effect.Size*t*.9f;
                point.y+=Mathf.Sin(t*Mathf.PI)*(.5f+i%3*.2f);
                Particle(i%3==0?12:11,point,Vector3.one*(.18f*(1-t)),
                    Quaternion.Euler(t*170,i*31,t*240));
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. The result is true for source FriendlyCount + 12 with
        /// sequence 41 or 42, or for source FriendlyCount with 43 or 44.
        /// </summary>
        static bool WarbossCombatEffect(BattleEffect fx)=>
            fx.SourceKind==FriendlyCount+12 &&
                (fx.SequenceIndex==41 || fx.SequenceIndex==42) ||
            fx.SourceKind==FriendlyCount &&
                (fx.SequenceIndex==43 || fx.SequenceIndex==44);

        /// <summary>
        /// First marks a wide ground threat, then adjusts the caller's body and motion by
        /// CreaturePhase. Phase 1 winds up, phase 2 recovers, and other phases leave both as
        /// passed.
        /// </summary>
        void DrawWarbossActor(EnemyState enemy, Vector3 shown, float elapsed,
            ref Vector3 body, ref Vector4 motion)
        {
            GroundThreat(shown,12,10,24);
            if (enemy.CreaturePhase==2)
            {
                motion.x=0;
                // motion.y holds at .7 until .5 s before CreaturePhaseUntil, then eases to 0 by
                // that time.
                motion.y=Mathf.Lerp(.7f,0,Mathf.Clamp01(
                    1-(enemy.CreaturePhaseUntil-elapsed)/.5f));
                return;
            }
            if (enemy.CreaturePhase!=1) return;
            // phase goes from 0 to 1 over the final 1.1 s. Over that time motion.y falls from 1 to
            // .7, the body dips by up to .1, and the cleave fan and muzzle glints grow.
            float phase=Mathf.Clamp01(1-(enemy.CreaturePhaseUntil-elapsed)/1.1f);
            motion.x=0;
            motion.y=Mathf.Lerp(1,.7f,phase); body.y-=.1f*phase;
            DrawCleaveFan(enemy.CreatureFrom,enemy.CreatureTo,5.5f,10,
                .08f+.04f*phase);
            Quaternion facing=Quaternion.Euler(0,enemy.AttackFacing,0);
            for (int muzzle=0;muzzle<4;muzzle++)
                Particle(muzzle%2==0 ? 10 : 12,shown+facing*
                    new Vector3(.65f,1.6f+muzzle*.17f,-.28f),Vector3.one*(.06f+.04f*phase),null);
        }

        void DrawCommandChargeActor(EnemyState enemy, Vector3 shown, float elapsed,
            ref Vector3 body, ref Vector4 motion)
        {
            // Motion is overwritten before the path check, so the stance applies even when the
            // path is too short to draw. Phase 1 draws the planned dash line and landing marker;
            // other phases draw trailing afterimages.
            motion.y=.76f; motion.x= enemy.CreaturePhase==2 ? 1 : 0; motion.w=0;
            Vector3 planned=enemy.CreatureTo-enemy.CreatureFrom;
            planned.y=0;
            if (planned.sqrMagnitude<.001f) return;
            planned.Normalize();
            Quaternion aim=Quaternion.LookRotation(planned);
            if (enemy.CreaturePhase==1)
            {
                for (int p=1; p<=7; p++)
                {
                    Vector3 dash=Vector3.Lerp(enemy.CreatureFrom,enemy.CreatureTo,p/7f);
                    // Dashes hug lightingTerrain when it is set, and otherwise sit .1 above the
                    // straight line. p runs to 7, so the last dash lands on CreatureTo.
                    dash.y=lightingTerrain!=null ? lightingTerrain.GroundHeight(dash)+.1f : dash.y+.1f;
                    Particle(10,dash,new Vector3(.14f,.035f,.3f),aim);
                }
                GroundThreat(enemy.CreatureTo,.7f,10,8);
                return;
            }
            // Five streaks, spaced .28 apart behind the shown position and opposite the planned
            // direction, shrink and rise with each step.
            for (int streak=0; streak<5; streak++)
                Particle(7,shown-planned*(streak*.28f)+Vector3.up*(.12f+streak*.035f),
                    Vector3.one*(.22f-streak*.025f),null);
        }
    }
}
