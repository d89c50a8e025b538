/*
 * Draws the procedural Blackwake enemy bodies, the Rift horror, their projectile and burst
 * effects, predator wind-ups, and arrows stuck in living enemies and corpses. Actors and effects
 * are built from many Particle and LegendaryBeam calls placed relative to a position, facing yaw
 * and scale. Both arrow entry points feed DrawBodyArrowPins, which snaps each arrow's yaw to one
 * of 16 sectors and gets a cached surface contact from BodyArrowContact. BodyArrowPoint then bends
 * that contact to follow the current pose. BodyArrowContact must run before BodyArrowPoint for a
 * kind, because it creates the layout that BodyArrowPoint reads; a per-frame shaft counter caps
 * how many shafts are drawn.
 */
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Stacks seven cube copies 0.38 apart from height 11.9, each scaled by an elliptical
        /// profile, then merges them into one mesh. For i=0, d=-3 gives 1-(3/3.8)^2=0.377 and a
        /// scale of about 0.614, so that layer is 2.39 wide; the middle layer (d=0) is the full 3.9
        /// by 3.1. The smallest value is 0.377, so the 0.12 floor is never reached for these seven
        /// layers.
        /// </summary>
        Mesh BlackwakeCoreMesh()
        {
            var components = new CombineInstance[7];
            for (int i = 0; i < 7; i++)
            {
                float d = i - 3;
                float scale = Mathf.Sqrt(Mathf.Max(0.12f, 1f - Mathf.Pow(d / 3.8f, 2f)));
                components[i] = new CombineInstance { mesh = cube,
                    transform = Matrix4x4.TRS(new Vector3(0, 11.9f + i * .38f, 0), Quaternion.identity,
                    new Vector3(3.9f * scale, .42f, 3.1f * scale)) };
            }
            var m = new Mesh { name = "Rift horror — stepped carapace" };
            // Both flags are true, so the layers merge into a single submesh and each TRS matrix
            // is baked into the vertices.
            m.CombineMeshes(components, true, true);
            var uv = new Vector2[m.vertexCount];
            // Every vertex gets the same UV, so the whole carapace samples one point of its
            // texture.
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(.015625f, .5f);
            m.uv = uv; m.RecalculateBounds(); return m;
        }
        void DrawBlackwakeActor(EnemyState e, Vector3 p, float scale, float clock, bool detailed)
        {
            var yaw = Quaternion.Euler(0, e.Facing, 0);
            // The Rift horror is drawn entirely by DrawRiftHorror and never uses the mesh-derived
            // sizes below.
            if (e.Kind == EnemyKind.RiftHorror) { DrawRiftHorror(e, p, clock, scale); return; }
            bool troll = e.Kind == EnemyKind.Troll;
            // Enemy meshes follow the friendly ones, so the kind is offset by FriendlyCount. The
            // body sits at 56% of the mesh top, and bigness is half the top clamped to 0.35–1.3.
            // For example, a top of 1 gives 0.5, and a top of 4 clamps to 1.3.
            float top = meshes[FriendlyCount + (int)e.Kind].bounds.max.y;
            float beam = top * .56f; float bigness = Mathf.Clamp(top / 2f, .35f, 1.3f);
            Particle(14, p + Vector3.up * beam * scale,
                new Vector3(.62f, .6f, .55f) * scale * bigness, yaw);
            Particle(9, p + yaw * new Vector3(0, beam + .22f, .36f) * scale,
                new Vector3(.1f, .15f, .05f) * scale, yaw);
            // Without detail, only the two particles above are drawn.
            if (!detailed) return;
            // s takes -1 and then 1, giving two mirrored limbs.
            for (int s = -1; s <= 1; s += 2)
            {
                var root = p + yaw * new Vector3(s * .34f * bigness, beam + top * .05f, -.1f * bigness) * scale;
                var prev = root;
                for (int j = 1; j <= 5; j++)
                {
                    float t = j / 5f;
                    // Each limb has five tapering segments, with width going from 0.22 to 0.04.
                    // The sine phase adds clock and side, so the two limbs wave out of step.
                    var next = root + yaw * new Vector3(s * t * 1.35f * bigness,
                        Mathf.Sin(t * 3f + clock * 2f + s) * t * .45f * bigness, t * .7f * bigness) * scale;
                    LegendaryBeam(14, prev, next, Mathf.Lerp(.22f, .04f, t) * scale * bigness);
                    prev = next;
                }
                Particle(12, prev, new Vector3(.065f, .16f, .065f) * scale, yaw * Quaternion.Euler(0, 0, s * 25));
            }
            // Trolls get an extra part on the negative-x side near the top of the mesh.
            if (troll)
            {
                var eye = p + yaw * new Vector3(-.43f * bigness, top * .91f, .12f * bigness) * scale;
                LegendaryBeam(14, p + yaw * new Vector3(-.2f * bigness, beam, .05f) * scale, eye, .28f * scale * bigness);
                Particle(14, eye, new Vector3(.55f, .48f, .56f) * scale * bigness, yaw * Quaternion.Euler(0, 0, -10));
                Particle(15, eye + Vector3.up * .12f * scale, new Vector3(.45f, .27f, .42f) * scale * bigness, yaw);
                for (int s = -1; s <= 1; s += 2) Particle(12, eye + yaw * new Vector3(s * .15f, .07f, .29f) * scale, new Vector3(.12f, .08f, .04f) * scale, yaw);
                Particle(9, eye + yaw * new Vector3(0, -.12f, .3f) * scale, new Vector3(.19f, .12f, .05f) * scale, yaw);
            }
        }
        void DrawRiftHorror(EnemyState e, Vector3 p, float clock, float scale)
        {
            // The core hangs 13 scaled units above the actor position.
            var core = p + Vector3.up * (13f * scale);
            // Thirty-two rim points are spaced π/16 apart on a radius-5 circle in the XY plane,
            // and every third point uses a different particle.
            for (int r = 0; r < 32; r++)
            {
                float a = r * Mathf.PI / 16f;
                var rim = core + new Vector3(Mathf.Cos(a) * 5f, Mathf.Sin(a) * 5f, 0) * scale;
                Particle(r % 3 == 0 ? 15 : 14, rim, new Vector3(.7f, .85f, 1.1f) * scale,
                    Quaternion.Euler(0, 0, a * Mathf.Rad2Deg));
                // Two extra particles sit on each spoke, one at 90% of the way to the rim and one
                // at 104%, just past it.
                Particle(9, Vector3.Lerp(core, rim, .9f), new Vector3(.08f, .25f, .09f) * scale,
                    Quaternion.Euler(0, 0, a * Mathf.Rad2Deg));
                Particle(9, Vector3.Lerp(core, rim, 1.04f), new Vector3(.12f, .45f, .16f) * scale,
                    Quaternion.Euler(0, 0, a * Mathf.Rad2Deg));
            }
            Particle(12, core + Vector3.forward * (1.7f * scale), new Vector3(1.4f, .55f, .2f) * scale);
            Particle(14, core + Vector3.forward * (1.85f * scale), new Vector3(.18f, .52f, .06f) * scale);
            // Eight tendrils are spaced 45° apart and run from a radius-2 ring on the core to a
            // radius-6 circle at ground level around p.
            for (int n = 0; n < 8; n++)
            {
                float a = n * Mathf.PI / 4f;
                var from = core + new Vector3(Mathf.Cos(a) * 2f, Mathf.Sin(a) * 2f, 0) * scale;
                var to = p + new Vector3(Mathf.Cos(a) * 6f, .1f, Mathf.Sin(a) * 6f) * scale;
                // While channelling, the first tendril is redirected to a point 5 units above the
                // telegraph position; this offset is not scaled.
                if (e.ChannelUntil > clock && n == 0) to = e.TelegraphPosition + Vector3.up * 5f;
                var prev = from;
                for (int j = 1; j <= 10; j++)
                {
                    float t = j / 10f;
                    var bend = new Vector3(Mathf.Sin(t * 7f + clock + n) * 2f, 0, Mathf.Cos(t * 6f + clock + n)) *
                        Mathf.Sin(t * Mathf.PI) * scale;
                    var next = Vector3.Lerp(from, to, t) + bend;
                    LegendaryBeam(14, prev, next, Mathf.Lerp(.7f, .13f, t) * scale);
                    if (j % 2 == 0) Particle(9, next + Vector3.forward * .2f, Vector3.one * (.13f * scale));
                    prev = next;
                    // Joints 3 to 8 get an extra particle, and the ends stay bare.
                    if (j > 2 && j < 9) Particle(8, next + Vector3.forward * (.27f * scale), new Vector3(.15f, .1f, .08f) * scale);
                }
            }
        }
        void DrawBlackwakeEffect(BattleEffect effect, float t)
        {
            // Type 0 is a travelling projectile; any other type is a ring burst that expands at
            // To.
            if (effect.Type == 0)
            {
                if (effect.SequenceIndex == 98)
                {
                    // For sequence 98, the projectile is an arc whose midpoint rises by sin(tπ),
                    // peaking one unit up at t=0.5. Both beam halves thin toward zero as t reaches
                    // 1.
                    var crest = Vector3.Lerp(effect.From, effect.To, .5f) + Vector3.up * Mathf.Sin(t * Mathf.PI);
                    LegendaryBeam(14, effect.From, crest, .2f * (1 - t));
                    LegendaryBeam(14, crest, effect.To, .1f * (1 - t));
                    return;
                }
                var p = Vector3.Lerp(effect.From, effect.To, t);
                float size = effect.SequenceIndex == 97 ? 2.6f : .6f;
                Particle(14, p, Vector3.one * size, Quaternion.Euler(t * 140, t * 90, 25));
                Particle(9, p, Vector3.one * size * .4f, Quaternion.Euler(45, t * 230, 0));
                // Six trail particles are sampled 0.02 further back in t per step, clamped at the
                // start point. Their size shrinks from 0.53 to 0.18 of the head size.
                for (int i = 1; i <= 6; i++) Particle(i % 3 == 0 ? 9 : 11, Vector3.Lerp(effect.From, effect.To, Mathf.Max(0, t - i * .02f)), Vector3.one * size * (.6f - i * .07f));
                // The landing spot is marked at To on every frame of travel.
                GroundThreat(effect.To, effect.Size, 9, 24);
            }
            else
            {
                // The radius eases from 0 to Size with SmoothStep, while fade drops linearly.
                float r = effect.Size * Mathf.SmoothStep(0, 1, t), fade = 1 - t;
                if (effect.SequenceIndex == 98) LegendaryBeam(14, effect.From, effect.To, .75f * fade);
                int spokes = 22;
                for (int i = 0; i < spokes; i++)
                {
                    // The step of 2.3999 radians is close to the golden angle, so the 22 points
                    // spread around the circle without lining up.
                    float a = i * 2.3999f;
                    // The height is sin(tπ)·(i%4)·0.5, so points rise to between 0 and 1.5 at
                    // mid-burst and settle back.
                    var point = effect.To + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(t * Mathf.PI) * (i % 4) * .5f, Mathf.Sin(a) * r);
                    Particle(i % 5 == 0 ? 9 : 11, point, new Vector3(.4f, .35f, .5f) * fade,
                        Quaternion.Euler(i * 17, t * 120, 20));
                }
            }
        }
        void DrawBodyArrows(EnemyState e, Vector3 position, Quaternion turn, float scale,
            float elapsed, Vector4 motion)
        {
            // Dead enemies draw nothing here; their arrows are drawn through DrawCorpseArrows. The
            // pose clock is Time.time.
            if (!e.Alive || e.EmbeddedBodyArrowCount <= 0) return;
            DrawBodyArrowPins(e.Kind, e.EmbeddedBodyArrowCount, e.BodyArrowYaw0, e.BodyArrowYaw1,
                position, turn, scale, motion, Time.time);
        }
        void DrawCorpseArrows(DestructionPhysics.Body body, float scale, float elapsed)
        {
            // Bodies with no life left, or whose model index is outside the enemy range, are
            // skipped. The enemy kind is recovered by subtracting FriendlyCount.
            if (body.Life <= 0 || body.Model < FriendlyCount || body.Model >= meshes.Length) return;
            var kind = (EnemyKind)(body.Model - FriendlyCount);
            // A zero motion gives zero speed, impact and settle in BodyArrowPoint, so corpse pins
            // use the rest pose.
            DrawBodyArrowPins(kind, body.EmbeddedBodyArrows,
                body.BodyArrowYaw0, body.BodyArrowYaw1, body.Position, body.Rotation, scale,
                Vector4.zero, Time.time);
            // Phalanx corpses also draw the arrows stuck in their shield.
            if (kind == EnemyKind.Phalanx && body.EmbeddedShieldArrows > 0)
                DrawShieldArrowPins(body.Id, body.EmbeddedShieldArrows, elapsed - 1f,
                    body.Position, body.Rotation, scale, body.ShieldMotion, elapsed);
        }
        void DrawBodyArrowPins(EnemyKind kind, int arrows, float yaw0, float yaw1,
            Vector3 position, Quaternion turn, float scale, Vector4 motion, float clock)
        {
            if (arrows <= 0 || scale <= 0) return;
            // The shaft counter resets on the first call in a new frame. From then on, every call
            // in that frame shares the MaxShieldArrowShaftsPerFrame budget.
            if (shieldArrowFrame != Time.frameCount) { shieldArrowFrame = Time.frameCount; shieldArrowShafts = 0; }
            const float AttachmentAngle = 14f, AttachmentSectorDegrees = 22.5f;
            // At most two pins are drawn; the first uses yaw0 and the second uses yaw1.
            int shown = Mathf.Min(2, arrows);
            for (int i = 0; i < shown && shieldArrowShafts < MaxShieldArrowShaftsPerFrame; i++)
            {
                float yaw = i == 0 ? yaw0 : yaw1;
                if (!float.IsFinite(yaw)) yaw = 0f;
                // The yaw is wrapped to 0–360 and snapped to one of 16 sectors of 22.5°. For
                // example, 350 gives 15.56, which rounds to 16 and wraps to 0; -30 becomes 330,
                // giving 14.67 and sector 15.
                int sector = Mathf.RoundToInt(Mathf.Repeat(yaw, 360) / AttachmentSectorDegrees) % 16;
                // A negative X angle tilts the outward ray 14° upward.
                var pitch = Quaternion.Euler(-AttachmentAngle, sector * AttachmentSectorDegrees, 0);
                var outward = pitch * Vector3.forward;
                var contactDirection = BodyArrowContact(kind, i, sector, outward);
                var contact = BodyArrowPoint(kind, contactDirection, motion, clock);
                // Forward and up are found by deforming points nudged 0.01 from the contact, so
                // the shaft follows the bent surface and not the rest-pose direction.
                var forward = (BodyArrowPoint(kind, contactDirection + outward * .01f, motion, clock) -
                    contact).normalized;
                var up = (BodyArrowPoint(kind, contactDirection + pitch * Vector3.up * .01f, motion, clock) -
                    contact).normalized;
                pitch = Quaternion.LookRotation(forward, up);
                var rotation = turn * pitch;
                // The shaft centre sits 0.18 outside the contact along forward, then is turned,
                // scaled and placed at the actor position.
                var shaftCenter = position + turn * (contact + forward * .18f) * scale;
                Particle(6, shaftCenter, new Vector3(.029f, .029f, .52f) * scale, rotation);
                // The head sits 0.2 further along the shaft and is drawn as two crossed flat
                // particles.
                var head = shaftCenter + (rotation * Vector3.forward) * .2f * scale;
                Particle(12, head, new Vector3(.115f, .023f, .14f) * scale, rotation);
                Particle(12, head, new Vector3(.023f, .115f, .14f) * scale, rotation);
                shieldArrowShafts++;
            }
        }
        /// <summary>
        /// The value in rigInfo[model].w selects a deformation band, and values within ±0.5 of
        /// particular numbers pick each branch. motion.x is speed, motion.y is the impact
        /// remaining, motion.z is the stride phase and motion.w is read by some bands. The branch
        /// order matters, because later range tests also cover values that earlier branches already
        /// took.
        /// </summary>
        Vector3 BodyArrowPoint(EnemyKind kind, Vector3 p, Vector4 motion, float clock)
        {
            int model = FriendlyCount + (int)kind;
            float usableHeight = rigInfo[model].w;
            float bodyHeight = Mathf.Max(.1f, rigInfo[model].x);
            float stride = clock * 9 + motion.z, speed = motion.x;
            float fade = Mathf.Clamp01(1 - motion.y);
            // impact is sin(fade·π), which peaks when motion.y is 0.5 and is zero once motion.y
            // reaches 0.
            float impact = motion.y > 0 ? Mathf.Sin(fade * Mathf.PI) : 0;
            // settle follows a piecewise curve in fade: it dips to -0.85 at 0.3, rises to 1.5 at
            // 0.56, and returns to 0 at 1.
            float settle = motion.y <= 0 ? 0 : fade < .3f ? Mathf.Lerp(0, -.85f, ArrowSmooth(0, .3f, fade)) :
                fade < .56f ? Mathf.Lerp(-.85f, 1.5f, ArrowSmooth(.3f, .56f, fade)) :
                Mathf.Lerp(1.5f, 0, ArrowSmooth(.56f, 1f, fade));
            // This reads the layout that BodyArrowContact creates, so BodyArrowContact must have
            // run for this kind first.
            bool authoredTorso = bodyArrowLayouts[(int)kind].AuthoredTorso;
            if (authoredTorso && (usableHeight < .5f || usableHeight > 10.5f && usableHeight < 11.5f))
            {
                bool head = usableHeight > 10.5f; var c = Vector3.up * (bodyHeight * (head ? .24f : .3f));
                p = ArrowTurnX(p - c, impact * (head ? .1f : .06f)) + c;
                p = ArrowTurnY(p, head ? 0 : settle * .06f);
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(stride)) * speed * .035f, impact * (head ? .18f : .24f));
            }
            else if (authoredTorso && usableHeight > 21.5f && usableHeight < 22.5f)
            {
            }
            else if (authoredTorso && usableHeight > 20.5f && usableHeight < 21.5f)
            {
                p.y += Mathf.Abs(Mathf.Sin(stride)) * speed * .02f;
            }
            else if (authoredTorso && usableHeight > 13.5f && usableHeight < 14.5f)
            {
                // The bow curve is divided by its 0.88 peak and clamped, so its negative dip is
                // cut to 0.
                float bow = Mathf.Clamp01((motion.y <= 0 ? 0 : fade < .28f ? Mathf.Lerp(0, -.32f, ArrowSmooth(0, .28f, fade)) :
                    fade < .52f ? Mathf.Lerp(-.32f, .88f, ArrowSmooth(.28f, .52f, fade)) :
                    Mathf.Lerp(.88f, 0, ArrowSmooth(.52f, 1f, fade))) / .88f);
                var lean = Vector3.up * (bodyHeight * .35f);
                p = ArrowTurnX(p - lean, bow * .18f) + lean;
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(stride)) * speed * .03f, bow * .18f);
            }
            else if (authoredTorso && usableHeight > 19.5f && usableHeight < 20.5f)
            {
                p.y += Mathf.Abs(Mathf.Sin(stride * .55f)) * speed * .025f;
            }
            else if (authoredTorso && usableHeight > 4.5f && usableHeight < 5.5f)
            {
                p.y += Mathf.Abs(Mathf.Sin(stride * .7f)) * speed * .02f;
            }
            else if (usableHeight > 11.5f && usableHeight < 12.5f)
            {
                // A negative motion.w pitches points about 27% of the body height; otherwise the
                // settle curve yaws them.
                if (motion.w < 0) { var hold = Vector3.up * (bodyHeight * .27f); p = ArrowTurnX(p - hold, impact * .14f) + hold; }
                else p = ArrowTurnY(p, settle * .1f);
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(stride * .72f)) * speed * .025f, impact * .15f);
            }
            else if (usableHeight < 2.5f || usableHeight > 8.5f && usableHeight < 10.5f)
            {
                bool upper = usableHeight < .5f || usableHeight > 8.5f;
                // braced is 1 once |w| reaches 2.5, and bearing is max(0, |w|-1-2·braced). For
                // example, w=2 gives a bearing of 1 and pushes points back by 0.1, while w=3 gives
                // 0.
                float shoulderMotion = Mathf.Abs(motion.w), braced = shoulderMotion >= 2.5f ? 1 : 0,
                    bearing = Mathf.Max(0f, shoulderMotion - 1f - braced * 2f);
                if (upper) p = ArrowTurnY(p, usableHeight > 8.5f && usableHeight < 9.5f ? impact * .035f : settle * .06f);
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(stride)) * speed * .035f, impact * (upper ? .24f : -.07f) - bearing * .1f);
            }
            else if (usableHeight < 3.5f)
            {
                // reset is 1 below 28% of the height and 0 above 57%, so only the lower points
                // twist. The phase flips by π when x·z>0, so diagonal quadrants move opposite each
                // other.
                float reset = 1 - ArrowSmooth(bodyHeight * .28f, bodyHeight * .57f, p.y);
                float torsoImpact = Mathf.Sin(stride + (p.x * p.z > 0 ? Mathf.PI : 0)) * speed * .65f;
                var axis = new Vector3(p.x, bodyHeight * .5f, p.z);
                p = Vector3.Lerp(p, ArrowTurnX(p - axis, torsoImpact) + axis, reset);
                p += new Vector3(0f, Mathf.Abs(Mathf.Sin(stride)) * speed * .05f, impact * .22f);
            }
            else if (usableHeight < 4.5f)
            {
                float armHeight = Mathf.Max(.15f, rigInfo[model].y);
                // drop grows with |x| from 20% to 72% of the arm height. Points far from the
                // centre line swing about a pivot at 60% of the body height, with the sign set by
                // their side.
                float drop = ArrowSmooth(armHeight * .2f, armHeight * .72f, Mathf.Abs(p.x));
                float swing = Mathf.Sin(clock * 6f + motion.z) * (p.x < 0 ? -1 : 1) * .55f * Mathf.Clamp01(motion.w);
                var pivot = Vector3.up * (bodyHeight * .6f);
                p = Vector3.Lerp(p, ArrowTurnZ(p - pivot, swing) + pivot, drop);
                p.y += Mathf.Sin(clock * 3f + motion.z) * .07f * Mathf.Clamp01(motion.w);
                float curlImpact = impact * ArrowSmooth(bodyHeight * .45f, bodyHeight * .7f, p.y) * (1 - drop);
                p.z += curlImpact * .25f;
                p.y -= curlImpact * .1f;
            }
            else if (usableHeight < 5.5f)
            {
                p.z -= impact * .24f * ArrowSmooth(bodyHeight * .25f, bodyHeight * .55f, p.y);
                p.y -= impact * .07f;
                p.y += Mathf.Abs(Mathf.Sin(stride)) * speed * .025f;
            }
            else
            {
                // In the default band, points sway sideways in a wave along z, and upper points
                // bend forward on impact.
                p.x += Mathf.Sin(p.z * 3 + stride) * speed * .11f;
                float bendImpact = impact * ArrowSmooth(bodyHeight * .35f, bodyHeight * .75f, p.y);
                p.z += bendImpact * .34f;
                p.y -= bendImpact * .12f;
            }
            return p;
        }
        static float ArrowSmooth(float from, float to, float value)
        {
            // Clamped smoothstep: a value halfway between from and to returns 0.5, values below
            // from return 0, and values above to return 1.
            float t = Mathf.Clamp01((value - from) / (to - from)); return t * t * (3 - 2 * t);
        }
        static Vector3 ArrowTurnX(Vector3 p, float angle)
        {
            // Rotates p about the X axis by angle in radians.
            float s = Mathf.Sin(angle), c = Mathf.Cos(angle); return new Vector3(p.x, p.y * c - p.z * s, p.y * s + p.z * c);
        }
        static Vector3 ArrowTurnY(Vector3 p, float angle)
        {
            // Rotates p about the Y axis by angle in radians.
            float s = Mathf.Sin(angle), c = Mathf.Cos(angle); return new Vector3(p.x * c + p.z * s, p.y, -p.x * s + p.z * c);
        }
        static Vector3 ArrowTurnZ(Vector3 p, float angle)
        {
            // Rotates p about the Z axis by angle in radians.
            float s = Mathf.Sin(angle), c = Mathf.Cos(angle); return new Vector3(p.x * c - p.y * s, p.x * s + p.y * c, p.z);
        }
        Vector3 BodyArrowContact(EnemyKind kind, int pin, int sector, Vector3 outward)
        {
            int model = FriendlyCount + (int)kind;
            if (model < FriendlyCount || model >= meshes.Length) return Vector3.up;
            // The layout array and each kind's layout are created lazily on first use from that
            // kind's mesh.
            if (bodyArrowLayouts == null) bodyArrowLayouts = new BodyArrowLayout[meshes.Length - FriendlyCount];
            var layout = bodyArrowLayouts[(int)kind];
            if (layout == null)
            {
                var mesh = meshes[model];
                layout = new BodyArrowLayout {
                    Vertices = mesh.vertices, Groups = mesh.uv2, Triangles = mesh.triangles,
                    Torso = mesh.bounds
                };
                // The torso bounds cover vertices whose uv2.x rounds to 1. They are used only if
                // they span more than 0.05 in height; otherwise the whole mesh bounds stay and
                // AuthoredTorso is false.
                bool any = false; Bounds b = default;
                for (int i = 0; i < layout.Vertices.Length && i < layout.Groups.Length; i++)
                    if (Mathf.RoundToInt(layout.Groups[i].x) == 1) {
                        if (!any) { b = new Bounds(layout.Vertices[i], Vector3.zero); any = true; }
                        else b.Encapsulate(layout.Vertices[i]);
                    }
                if (any && b.size.y > .05f) { layout.Torso = b; layout.AuthoredTorso = true; }
                bodyArrowLayouts[(int)kind] = layout;
            }
            // Contacts are cached per pin and sector, in slots 0–15 for the first pin and 16–31
            // for the second.
            int slot = pin * 16 + sector;
            if (layout.Ready[slot]) return layout.Contacts[slot];
            var center = layout.Torso.center;
            // The first pin aims at 38% of the torso height and the second at 57%.
            center.y = Mathf.Lerp(layout.Torso.min.y, layout.Torso.max.y, pin == 0 ? .38f : .57f);
            // The ray starts one unit plus the torso diagonal outside the centre, so it begins
            // outside the mesh.
            float extent = layout.Torso.size.magnitude + 1f;
            var origin = center + outward * extent; float nearest = float.MaxValue;
            // Up to three rays are tried until one hits: the second is raised by 9% of the torso
            // height, and the third ends 9% below the first.
            for (int attempt = 0; attempt < 3 && nearest == float.MaxValue; attempt++)
            {
                if (attempt > 0) origin.y += layout.Torso.size.y * (attempt == 1 ? .09f : -.18f);
                for (int t = 0; t < layout.Triangles.Length; t += 3)
                {
                    int a = layout.Triangles[t], b = layout.Triangles[t + 1], c = layout.Triangles[t + 2];
                    // With an authored torso, only triangles whose three vertices are all in group
                    // 1 are tested.
                    if (layout.AuthoredTorso && (Mathf.RoundToInt(layout.Groups[a].x) != 1 ||
                        Mathf.RoundToInt(layout.Groups[b].x) != 1 || Mathf.RoundToInt(layout.Groups[c].x) != 1)) continue;
                    if (!ArrowTriangleDistance(origin, -outward, layout.Vertices[a], layout.Vertices[b],
                        layout.Vertices[c], out float hit)) continue;
                    nearest = Mathf.Min(nearest, hit);
                }
            }
            // If all three rays miss, the torso centre at the chosen height is cached instead.
            layout.Contacts[slot] = nearest < float.MaxValue ? origin - outward * nearest : center;
            layout.Ready[slot] = true;
            return layout.Contacts[slot];
        }
        /// <summary>
        /// Möller–Trumbore ray–triangle test. It returns false for near-parallel rays, for hits
        /// outside the triangle, and for hits behind the origin. Otherwise distance is measured in
        /// units of direction's length.
        /// </summary>
        static bool ArrowTriangleDistance(Vector3 from, Vector3 direction, Vector3 a, Vector3 b, Vector3 c,
            out float distance)
        {
            distance = 0f;
            var ab = b - a; var ac = c - a; var pvec = Vector3.Cross(direction, ac);
            float det = Vector3.Dot(ab, pvec);
            if (Mathf.Abs(det) < 1e-6f) return false;
            float inv = 1f / det; var tvec = from - a; float u = Vector3.Dot(tvec, pvec) * inv;
            if (u < 0 || u > 1) return false;
            var qvec = Vector3.Cross(tvec, ab); float v = Vector3.Dot(direction, qvec) * inv;
            if (v < 0 || u + v > 1) return false;
            distance = Vector3.Dot(ac, qvec) * inv; return distance >= 0;
        }
        void DrawPredatorActor(EnemyState e, Vector3 shown, float elapsed, ref Vector3 body, ref Vector4 motion)
        {
            // Phase 0 draws nothing and leaves body and motion untouched.
            if (e.CreaturePhase == 0) return;
            bool wolf = e.Kind == EnemyKind.Wolf;
            var yaw = Quaternion.Euler(0, e.Facing, 0);
            if (e.CreaturePhase == 1)
            {
                float windup = wolf ? .6f : .25f;
                // rise goes from 0 to 1 over the final windup seconds before CreaturePhaseUntil.
                // For example, a wolf with 0.3 s left gives 1-0.3/0.6=0.5.
                float rise = Mathf.Clamp01(1 - (e.CreaturePhaseUntil - elapsed) / windup);
                // Writes go into the caller's motion and body, replacing the speed and impact
                // values set there.
                motion.x = 0f;
                motion.y = wolf ? .7f : .5f;
                body.y -= wolf ? rise * .14f : 0;
                GroundThreat(e.CreatureTo, wolf ? 1.35f : 1.2f, wolf ? 10 : 13, 12);
                if (wolf)
                {
                    for (int i = 0; i < 4; i++)
                        Particle(6, shown + yaw * new Vector3(i % 2 == 0 ? -.2f : .2f, .05f, -.15f - i * .14f),
                            new Vector3(.07f, .035f, .18f + rise * .13f), yaw);
                }
                else for (int i = 0; i < 5; i++)
                {
                    // Five particles are spaced by the golden angle on a 0.22 ring, and rise and
                    // grow as the wind-up builds.
                    float a = i * 2.39996f;
                    Particle(13, shown + new Vector3(Mathf.Cos(a) * .22f, .22f + rise * .22f, Mathf.Sin(a) * .22f),
                        Vector3.one * (.1f + rise * .1f));
                }
            }
            else if (wolf && e.CreaturePhase == 2)
            {
                // Phases 2 and 3 apply only to wolves; other kinds keep their motion unchanged.
                motion.x = 0f;
                motion.y = .4f;
                for (int i = 0; i < 3; i++) Particle(6, shown + yaw * new Vector3(0, .1f, -.4f - i * .2f),
                    new Vector3(.05f, .035f, .23f), yaw);
            }
            else if (wolf && e.CreaturePhase == 3)
            {
                motion.x = 0f;
                motion.y = .18f;
            }
        }
    }
}
