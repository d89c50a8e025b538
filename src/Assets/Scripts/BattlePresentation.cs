/*
 * Draws short-lived battlefield effects: a skeleton climbing out of a grave, a downed gyrocopter
 * tumbling to the ground and burning out, a holy blade light, and jagged lightning beams. The
 * grave effect builds its meshes once, on first use. It cuts the skeleton model into five part
 * meshes by clipping its triangles against axis planes, then adds a hand mesh and a soil rim mesh.
 * Each frame it collects part matrices and star ranks through AddGravePart, and
 * DrawGraveRiseVisuals later submits them as instanced batches. A gyrocopter crash works out its
 * fall path and first ground contact when the member is first seen downed, then replays that path
 * from elapsed time. Counters limit how many effects receive the detailed treatment.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// Returns false, drawing nothing, when no grave rise is under way for this enemy;
        /// otherwise it draws the rise and returns true.
        /// </summary>
        private bool DrawGraveEmergence(EnemyState enemy, float scale, float elapsed)
        {
            // Also rejects a rise window of zero or negative length, which would divide by zero in
            // the progress calculation below.
            if (!enemy.Alive || enemy.Kind != EnemyKind.Skeleton || enemy.GraveRiseUntil <= elapsed || enemy.GraveRiseUntil <= enemy.GraveRiseStartedAt)
                return false;
            // r is the progress through the rise, from 0 to 1; for example, start 10, end 12 and
            // elapsed 11 give r = 0.5.
            float r = Mathf.Clamp01((elapsed - enemy.GraveRiseStartedAt) / (enemy.GraveRiseUntil - enemy.GraveRiseStartedAt));
            Vector3 origin = enemy.GraveRisePosition;
            Quaternion turn = Quaternion.Euler(0f, enemy.Facing, 0f);
            // Past 32 detailed rises, the whole skeleton model simply slides up from 1.55 units
            // below its spot; at r = 0.5 it sits 0.775 × scale below.
            if (LastDetailedGraveRises >= 32)
            {
                AddModel(FriendlyCount + 14, enemy.Star, origin + Vector3.up * Mathf.Lerp(-1.55f, 0f, r) * scale,
                    turn, scale, new Vector4(0, 0, 0, 1), default(Vector4), true);
                return true;
            }
            LastDetailedGraveRises++;
            // Builds the part meshes and materials the first time a detailed rise is drawn.
            EnsureGraveRiseMeshes();
            // Maps r into a 0 to 1 value across the window [from, to] with smoothstep easing.
            // InverseLerp clamps, so the value is 0 before the window and 1 after it.
            float Lift(float from, float to) { return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, r)); }
            // Stars 1 to 3 become ranks 0 to 2, which pick one of three tinted materials; other
            // star values clamp to the ends.
            int rank = Mathf.Clamp(enemy.Star - 1, 0, 2);
            Matrix4x4 placement = Matrix4x4.TRS(origin, turn, Vector3.one * scale);
            float riseLift = Lift(0.19f, 0.96f);
            // The body leans forward 18° at first, deepens to 32° by r = 0.58, then straightens
            // back to 0 between r = 0.66 and r = 1.
            float sagAngle = r < 0.66f
                ? Mathf.Lerp(18f, 32f, Lift(0.22f, 0.58f))
                : Mathf.Lerp(32f, 0f, Lift(0.66f, 1f));
            // The body starts 1.34 units (times scale) underground and reaches the surface once
            // riseLift hits 1, at r = 0.96.
            float verticalOffset = Mathf.Lerp(-1.34f, 0f, riseLift);
            // A half sine that goes 0, then 1, then 0 across r = 0.52 to 0.98, peaking when the
            // eased lift is 0.5; it drives the leg swing.
            float bodyWeight = Mathf.Sin(Lift(0.52f, 0.98f) * Mathf.PI);
            // Matrices apply right to left: the lean around a point 0.55 up comes first, then the
            // sink, then world placement. Parts multiplied onto body inherit both the sink and the
            // lean.
            Matrix4x4 body = placement
                * Matrix4x4.Translate(Vector3.up * verticalOffset)
                * Pivot(new Vector3(0f, .55f, 0f), Quaternion.Euler(sagAngle, 0f, 0f));
            // Part 6 is the disturbed soil rim. It is always drawn, with the rank 0 material, and
            // never moves with the body.
            AddGravePart(6, placement * Matrix4x4.TRS(new Vector3(0f, .025f, 0f), Quaternion.identity,
                new Vector3(1f, 1f, 1f)), 0);
            // The torso and legs appear only after r = 0.22, so the hands show first.
            if (r > 0.22f)
            {
                AddGravePart(0, body, rank);
                // Parts 3 and 4 pivot at height 0.42, the same height the mesh builder uses to cut
                // the legs from the body. They swing by up to 58° and 43°, scaled by bodyWeight.
                AddGravePart(3, body * Pivot(new Vector3(-0.17f, .42f, 0f), Quaternion.Euler(-58f * bodyWeight, 0f, -5f * bodyWeight)), rank);
                AddGravePart(4, body * Pivot(new Vector3(0.17f, .42f, 0f), Quaternion.Euler(-43f * bodyWeight, 0f, 5f * bodyWeight)), rank);
            }
            // The arms, parts 1 and 2, start tilted by −72° and unfold to 0 by r = 0.97; part 2
            // turns only 83% as far.
            float skullLift = Lift(.7f, .97f);
            if (r >= .74f)
            {
                float tilt = (1f - skullLift) * -72f;
                AddGravePart(1, body * Pivot(new Vector3(-.28f, 1.05f, 0f), Quaternion.Euler(tilt, 0f, 0f)), rank);
                AddGravePart(2, body * Pivot(new Vector3(.28f, 1.05f, 0f), Quaternion.Euler(tilt * .83f, 0f, 0f)), rank);
            }
            // Before r = 0.74, part 5 hands grip the ground. Their scale, emerge × buried, shrinks
            // to 0 between r = 0.68 and 0.74, so AddGravePart drops them just as the arms appear.
            if (r < .74f)
            {
                float emerge = Lift(0f, .12f), open = Lift(.17f, .42f), buried = 1f - Lift(.68f, .74f);
                // As open rises, the hand lowers from height 0.13 to 0.045 and rotates from −78°
                // to 2°, so it comes out and lays flat.
                Vector3 hand = new Vector3(-.36f, .045f + (1f - open) * .085f, .58f);
                AddGravePart(5, placement * Matrix4x4.TRS(hand, Quaternion.Euler(Mathf.Lerp(-78f, 2f, open), -9f, 0f), Vector3.one * (emerge * buried)), rank);
                // The second hand starts emerging at r = 0.29 and turns over between r = 0.36 and
                // 0.55.
                if (r > .29f)
                {
                    float emerge2 = Lift(.29f, .42f), turn2 = Lift(.36f, .55f);
                    AddGravePart(5, placement * Matrix4x4.TRS(new Vector3(.37f, .055f, .48f),
                        Quaternion.Euler(Mathf.Lerp(-68f, 0f, turn2), 11f, 0f), Vector3.one * (emerge2 * buried)), rank);
                }
            }
            // Five dirt clods, each starting 0.055 later in r and living for 0.24 of r; clod 2,
            // for example, spans r = 0.11 to 0.35. Each is spread by a fixed angle step, arcs up
            // by a sine and shrinks toward zero.
            if (r < 0.54f)
            {
                for (int i = 0; i < 5; i++)
                {
                    float age = Mathf.Clamp01((r - i * .055f) / .24f);
                    // Skips a clod before its start and after its end.
                    if (age <= 0f || age >= 1f) continue;
                    Vector3 local = new Vector3(Mathf.Sin(i * 2.4f) * (.42f + age * .26f),
                        Mathf.Sin(age * Mathf.PI) * .26f, Mathf.Cos(i * 2.4f) * (.5f + age * .25f));
                    Particle(11, origin + turn * local * scale, Vector3.one * ((1f - age) * .07f * scale),
                        turn * Quaternion.Euler(age * 100f, i * 33f, 0f));
                }
            }
            return true;
        }
        /// <summary>
        /// Rotates about a given point by moving that point to the origin, rotating, and moving it
        /// back.
        /// </summary>
        private static Matrix4x4 Pivot(Vector3 pivot, Quaternion rotation)
        {
            return Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(rotation) * Matrix4x4.Translate(-pivot);
        }
        /// <summary>
        /// Drops collapsed transforms, such as a hand at zero scale. Parts and ranks stay parallel
        /// lists, with matching indices for each part.
        /// </summary>
        private void AddGravePart(int part, Matrix4x4 matrix, int rank)
        {
            if (matrix.lossyScale.sqrMagnitude < 1E-06f)
                return;
            graveParts[part].Add(matrix);
            graveRanks[part].Add(rank);
        }
        /// <summary>
        /// For each part and each of the three ranks, copies the matching matrices into the shared
        /// buffer and issues one instanced draw. That is at most 21 draws, and empty pairs are
        /// skipped. Triangle counts use long arithmetic.
        /// </summary>
        private void DrawGraveRiseVisuals()
        {
            // Nothing is drawn until EnsureGraveRiseMeshes has built the meshes.
            if (this.graveMeshes == null)
                return;
            for (int part = 0; part < this.graveParts.Length; part++)
            {
                for (int rank = 0; rank < 3; rank++)
                {
                    int count = 0;
                    for (int i = 0; i < this.graveParts[part].Count; i++)
                        if (this.graveRanks[part][i] == rank)
                            this.buffer[count++] = this.graveParts[part][i];
                    if (count == 0)
                        continue;
                    var gravePack = new RenderParams(this.graveMaterials[rank])
                    {
                        shadowCastingMode = ShadowCastingMode.On,
                        receiveShadows = true
                    };
                    Graphics.RenderMeshInstanced(ref gravePack, this.graveMeshes[part], 0, this.buffer, count);
                    this.LastDrawCalls++;
                    this.LastInstances += count;
                    this.LastSubmittedTriangles += this.graveMeshes[part].GetIndexCount(0) / 3L * count;
                }
            }
        }
        /// <summary>
        /// Runs once; the null check on graveMeshes guards it, and ReleaseGraveRiseVisuals clears
        /// it so a later call rebuilds. It produces seven meshes: five skeleton parts, a hand and a
        /// soil rim.
        /// </summary>
        private void EnsureGraveRiseMeshes()
        {
            if (this.graveMeshes != null)
                return;
            this.graveMeshes = new Mesh[7];
            this.graveMaterials = new Material[3];
            for (int rank = 0; rank < 3; rank++)
            {
                // Each rank gets its own instanced copy of the palette material, tinted white,
                // pale blue or warm gold for ranks 0, 1 and 2.
                var material = new Material(Resources.Load<Material>("Art/PaletteShader"))
                {
                    name = "Grave emergence shared army palette " + (rank + 1),
                    enableInstancing = true
                };
                material.SetTexture("_BaseMap", Resources.Load<Texture2D>("Art/palette"));
                material.SetColor("_BaseColor", rank == 2 ? new Color(1f, 0.86f, 0.55f) : (rank == 1 ? new Color(0.84f, 0.93f, 1f) : Color.white));
                this.graveMaterials[rank] = material;
            }
            // Cuts up the same skeleton model that the simple fallback path draws whole.
            var skeleton = meshes[FriendlyCount + 14];
            var vertices = skeleton.vertices;
            var uvs = skeleton.uv;
            var triangles = skeleton.triangles;
            var builders = new GraveGeometry[5];
            for (int i = 0; i < builders.Length; i++) builders[i] = new GraveGeometry();

            for (int index = 0; index < triangles.Length; index += 3)
            {
                int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2];
                Vector3 centroid = (vertices[a] + vertices[b] + vertices[c]) / 3f;

                // A triangle whose first UV lies in palette column 13 of 32 and whose centroid is
                // below 0.6 goes whole into the torso builder, without clipping.
                if (Mathf.FloorToInt(uvs[a].x * 32f) == 13 && centroid.y < 0.6f)
                {
                    builders[0].Triangle(vertices[a], vertices[b], vertices[c], uvs[a], uvs[b], uvs[c]);
                    continue;
                }
                var boundaryTriangle = new List<GraveVertex>(3)
                {
                    new GraveVertex(vertices[a], uvs[a]),
                    new GraveVertex(vertices[b], uvs[b]),
                    new GraveVertex(vertices[c], uvs[c])
                };

                // The plane y = 0.42 separates the legs. Below it, x = 0 splits the triangle into
                // the left leg (builder 3, x ≤ 0) and the right leg (builder 4, x ≥ 0).
                var belowShoulder = ClipGravePolygon(boundaryTriangle, 1, .42f, false);
                var aboveShoulder = ClipGravePolygon(boundaryTriangle, 1, .42f, true);
                AddGravePolygon(builders[3], ClipGravePolygon(belowShoulder, 0, 0, false));
                AddGravePolygon(builders[4], ClipGravePolygon(belowShoulder, 0, 0, true));

                // Despite their names, skull holds the band from y = 0.42 to 1.14 and torso holds
                // everything above 1.14. In the band, x beyond −0.29 or 0.29 goes to the arm
                // builders 1 and 2, and the middle goes to builder 0. Above 1.14 the split uses
                // ±0.36, so the pieces together tile the triangle.
                var skull = ClipGravePolygon(aboveShoulder, 1, 1.14f, false);
                var torso = ClipGravePolygon(aboveShoulder, 1, 1.14f, true);
                AddGravePolygon(builders[1], ClipGravePolygon(skull, 0, -.29f, false));
                AddGravePolygon(builders[2], ClipGravePolygon(skull, 0, .29f, true));
                AddGravePolygon(builders[0], ClipGravePolygon(ClipGravePolygon(skull, 0, -.29f, true), 0, .29f, false));
                AddGravePolygon(builders[0], ClipGravePolygon(ClipGravePolygon(torso, 0, -.36f, true), 0, .36f, false));
                AddGravePolygon(builders[1], ClipGravePolygon(torso, 0, -.36f, false));
                AddGravePolygon(builders[2], ClipGravePolygon(torso, 0, .36f, true));
            }
            var names = new[]
            {
                "Actual skeleton torso and skull", "Actual skeleton shield arm",
                "Actual skeleton sword arm", "Actual skeleton left leg",
                "Actual skeleton right leg"
            };
            // Builders 0 to 4 become graveMeshes 0 to 4, the indices that DrawGraveEmergence uses.
            for (int i = 0; i < 5; i++)
                graveMeshes[i] = builders[i].Create(names[i]);

            // The hand is built from boxes: a palm and a wrist, then four fingers at x = −0.081,
            // −0.027, 0.027 and 0.081. The outer fingers are 0.16 long and the inner ones 0.21.
            // Each finger has a tip box placed at 0.13 + 0.53 × length.
            var hand = new GraveGeometry();
            hand.Box(new Vector3(0f, 0f, 0f), new Vector3(.22f, .085f, .2f), 20, 0);
            hand.Box(new Vector3(0f, -.012f, -.17f), new Vector3(.075f, .065f, .23f), 20, 0);
            for (int finger = 0; finger < 4; finger++)
            {
                float x = -.081f + finger * .054f, length = finger == 0 || finger == 3 ? .16f : .21f;
                hand.Box(new Vector3(x, .018f, .13f), new Vector3(.038f, .047f, length), 20, 0);
                hand.Box(new Vector3(x, -.025f, .13f + length * .53f), new Vector3(.036f, .088f, .043f), 20, 0);
            }
            // A single thumb makes the primitive a recognisable grasping hand rather
            // than a flat slab while keeping the artwork lightweight.
            hand.Box(new Vector3(-.145f, -.008f, .013f), new Vector3(.14f, .058f, .049f), 20, -27f);
            graveMeshes[5] = hand.Create("Skeletal palm, wrist and five grasping fingers");

            // A flat slab plus 11 clods spaced evenly around an ellipse with radii 0.62 and 0.92.
            // Every third clod passes 10 instead of 12, and 57.29578 converts each clod's angle
            // from radians to degrees.
            var disturbance = new GraveGeometry();

            // The broken sod rim immediately around the grave.
            disturbance.Box(new Vector3(0f, .007f, 0f), new Vector3(1.1f, .035f, 1.7f), 12, 0);
            for (int seam = 0; seam < 11; seam++)
            {
                float angle = seam * Mathf.PI * 2f / 11f;
                disturbance.Box(new Vector3(Mathf.Sin(angle) * .62f, .035f, Mathf.Cos(angle) * .92f),
                    new Vector3(.22f, .095f, .3f), seam % 3 == 0 ? 10 : 12, angle * 57.29578f);
            }
            graveMeshes[6] = disturbance.Create("Disturbed grave soil and broken sod rim");
        }

        /// <summary>
        /// Clips a convex polygon against one axis plane, walking each edge from the last vertex.
        /// It keeps the side where the coordinate is ≥ plane when greater is true, or ≤ plane
        /// otherwise, and interpolates UVs along with positions. An empty input gives an empty
        /// output.
        /// </summary>
        private static List<GraveVertex> ClipGravePolygon(List<GraveVertex> source, int axis, float plane, bool greater)
        {
            var result = new List<GraveVertex>(5);
            if (source.Count == 0)
                return result;

            GraveVertex previous = source[source.Count - 1];
            float previousDistance = previous.Position[axis] - plane;
            // Flipping the sign lets the single ≥ 0 test below serve both sides.
            if (!greater)
                previousDistance = -previousDistance;

            foreach (var item in source)
            {
                GraveVertex current = item;
                float distance = current.Position[axis] - plane;
                if (!greater)
                    distance = -distance;

                // Proving the signs differ avoids phantom corner vertices when a vertex
                // lies exactly on the clipping plane.
                if ((previousDistance >= 0f) != (distance >= 0f))
                {
                    // t is where the edge crosses the plane. For example, distances −0.22 and 0.18
                    // give t = 0.55, and an edge from y = 0.2 to y = 0.6 then crosses at y = 0.42.
                    float t = previousDistance / (previousDistance - distance);
                    result.Add(new GraveVertex(Vector3.LerpUnclamped(previous.Position, current.Position, t),
                        Vector2.LerpUnclamped(previous.Uv, current.Uv, t)));
                }
                // A vertex lying exactly on the plane counts as inside for both sides, so both
                // halves keep it.
                if (distance >= 0f)
                    result.Add(current);
                previous = current;
                previousDistance = distance;
            }
            return result;
        }

        /// <summary>
        /// Fans the polygon into triangles from vertex 0, which works because clipping a convex
        /// shape keeps it convex. It skips slivers whose cross product is near zero, and a polygon
        /// of fewer than three vertices adds nothing.
        /// </summary>
        private static void AddGravePolygon(GraveGeometry target, List<GraveVertex> polygon)
        {
            for (int i = 1; i + 1 < polygon.Count; i++)
            {
                var a = polygon[0]; var b = polygon[i]; var c = polygon[i + 1];
                if (Vector3.Cross(b.Position - a.Position, c.Position - a.Position).sqrMagnitude < 1E-10f)
                    continue;
                target.Triangle(a.Position, b.Position, c.Position, a.Uv, b.Uv, c.Uv);
            }
        }

        /// <summary>
        /// Destroys the generated meshes and materials and nulls both fields, so the next detailed
        /// rise rebuilds them.
        /// </summary>
        private void ReleaseGraveRiseVisuals()
        {
            if (this.graveMeshes != null)
                foreach (var mesh in this.graveMeshes)
                    DestroyGraveAsset(mesh);
            if (this.graveMaterials != null)
                foreach (var material in this.graveMaterials)
                    DestroyGraveAsset(material);
            this.graveMeshes = null;
            this.graveMaterials = null;
            BeginGraveRiseFrame();
        }

        /// <summary>
        /// Unity's bool check skips missing or already destroyed objects. Destroy is deferred to
        /// the end of the frame in play mode, while edit mode needs DestroyImmediate.
        /// </summary>
        private static void DestroyGraveAsset(Object asset)
        {
            if (!asset)
                return;
            if (Application.isPlaying)
                Object.Destroy(asset);
            else
                Object.DestroyImmediate(asset);
        }
        /// <summary>
        /// Counts the crashes that received particle effects since the last reset, compared against
        /// MaxDetailedGyrocopterCrashes.
        /// </summary>
        public int LastDetailedGyrocopterCrashes { get; private set; }
        private void BeginGyrocopterCrashFrame()
        {
            LastDetailedGyrocopterCrashes = 0;
        }
        private void ResetGyrocopterCrashes()
        {
            gyrocopterCrashes.Clear();
            BeginGyrocopterCrashFrame();
        }
        /// <summary>
        /// Ground height comes from the lighting terrain, or 0 when there is none.
        /// </summary>
        private float GyrocopterFloor(Vector3 point)
        {
            return lightingTerrain == null ? 0f : lightingTerrain.GroundHeight(point);
        }
        /// <summary>
        /// Pitch rises to 24° and yaw turns by 155° × sign, both eased by phase²; roll reaches 78°
        /// × sign with smoothstep. At phase 1 the result is (24, facing + 155 × sign, 78 × sign).
        /// </summary>
        private static Quaternion GyrocopterCrashRotation(float facing, float sign, float phase)
        {
            float smooth = phase * phase;
            return Quaternion.Euler(Mathf.Lerp(0f, 24f, smooth), facing + sign * 155f * smooth,
                sign * Mathf.Lerp(0f, 78f, Mathf.SmoothStep(0f, 1f, phase)));
        }
        /// <summary>
        /// Half the height of the rotated bounding box of mesh 20: for each local axis, its
        /// vertical share times its extent. With no rotation this is just extents.y.
        /// </summary>
        private float GyrocopterSupportHeight(Quaternion rotation, float scale)
        {
            Vector3 extents = meshes[20].bounds.extents * scale;
            return Mathf.Abs((rotation * Vector3.right).y) * extents.x
                + Mathf.Abs((rotation * Vector3.up).y) * extents.y
                + Mathf.Abs((rotation * Vector3.forward).y) * extents.z;
        }
        /// <summary>
        /// Sideways movement follows smoothstep, while height follows phase², so the drop speeds up
        /// like a fall.
        /// </summary>
        private static Vector3 GyrocopterFallCenter(GyrocopterCrash crash, float phase)
        {
            Vector3 center = Vector3.Lerp(crash.StartCenter, crash.EndCenter, Mathf.SmoothStep(0f, 1f, phase));
            center.y = Mathf.Lerp(crash.StartCenter.y, crash.EndCenter.y, phase * phase);
            return center;
        }
        /// <summary>
        /// Even ids veer one way and odd ids the other. The default end point is 1.25 units
        /// sideways and 3.2 forward, resting on the ground with 0.04 clearance. The default impact
        /// age is the full fall time unless a sample below finds contact sooner.
        /// </summary>
        private GyrocopterCrash CreateGyrocopterCrash(DownedPose downed, int id, float scale)
        {
            var crash = new GyrocopterCrash
            {
                Facing = downed.Facing,
                Sign = (id % 2) == 0 ? 1 : -1,
                ImpactAge = GyrocopterCrashFallSeconds
            };
            Quaternion baseTurn = Quaternion.Euler(0f, downed.Facing, 0f);
            // World position of mesh 20's bounds center at the downed spot, which is the point the
            // fall path moves.
            crash.StartCenter = downed.Position + baseTurn * (meshes[20].bounds.center * scale);
            crash.ImpactRotation = GyrocopterCrashRotation(crash.Facing, crash.Sign, 1f);
            crash.EndCenter = crash.StartCenter + baseTurn * new Vector3(crash.Sign * 1.25f, 0f, 3.2f);
            crash.EndCenter.y = GyrocopterFloor(crash.EndCenter) + GyrocopterSupportHeight(crash.ImpactRotation, scale) + .04f;
            crash.ImpactCenter = crash.EndCenter;

            // Sample the same authored transform as the draw path. The first contact
            // becomes the rest state.
            const int samples = 32;
            // Steps progress through 1/32 up to 1. The first sample within 0.001 of the ground
            // becomes the impact, and the last sample always counts as contact.
            for (int sample = 1; sample <= samples; sample++)
            {
                float progress = sample / (float)samples;
                Vector3 center = GyrocopterFallCenter(crash, progress);
                Quaternion rotation = GyrocopterCrashRotation(crash.Facing, crash.Sign, progress);
                float floor = GyrocopterFloor(center) + GyrocopterSupportHeight(rotation, scale) + .04f;
                if (center.y > floor + .001f && sample < samples)
                    continue;
                center.y = floor;
                crash.ImpactCenter = center;
                crash.ImpactRotation = rotation;
                crash.ImpactAge = progress * GyrocopterCrashFallSeconds;
                break;
            }
            return crash;
        }
        /// <summary>
        /// The first call for a member records its downed pose. A full crash is created only while
        /// fewer than MaxGyrocopterCrashes are tracked; beyond that cap a static wreck is drawn.
        /// Once the lifetime ends, the crash record is removed and nothing is drawn.
        /// </summary>
        private void DrawGyrocopterCrash(SquadState squad, MemberCombatState member, float elapsed, float scale, Vector4 appearance)
        {
            if (!downedPoses.TryGetValue(member.Id, out DownedPose downed))
            {
                downed = new DownedPose { Position = PresentationPosition(member.Id, member.Position), Facing = PresentationFacing(member.Id, member.Facing), Time = elapsed };
                downedPoses[member.Id] = downed;
                if (gyrocopterCrashes.Count < MaxGyrocopterCrashes)
                    gyrocopterCrashes[member.Id] = CreateGyrocopterCrash(downed, member.Id, scale);
            }
            float growAge = Mathf.Max(0f, elapsed - downed.Time);
            if (growAge >= GyrocopterCrashLifetime)
            {
                gyrocopterCrashes.Remove(member.Id);
                return;
            }
            // The wreck shrinks only during the final second; with 0.25 seconds left it draws at a
            // quarter of its scale.
            float fade = Mathf.Clamp01(GyrocopterCrashLifetime - growAge), renderScale = scale * fade;
            // With no crash record, the wreck is posed at the final crash angles and lifted so its
            // rotated bounds sit on the ground.
            if (!gyrocopterCrashes.TryGetValue(member.Id, out GyrocopterCrash crash))
            {
                Quaternion wreckRotation = Quaternion.Euler(24f, downed.Facing, 78f);
                Vector3 wreckPosition = downed.Position;
                wreckPosition.y = GyrocopterFloor(wreckPosition) + GyrocopterSupportHeight(wreckRotation, renderScale) + .04f;
                wreckPosition -= wreckRotation * (meshes[20].bounds.center * renderScale);
                AddModel(20, squad.Star, wreckPosition, wreckRotation, renderScale,
                    new Vector4(0, 0, 0, -1), appearance, false);
                return;
            }

            // Before impact, the sampled curve is replayed. After impact, the contact pose is held
            // and re-snapped to the ground using the fading scale, so the shrinking wreck stays
            // grounded.
            bool impacted = growAge >= crash.ImpactAge;
            float phase = Mathf.Clamp01(growAge / GyrocopterCrashFallSeconds);
            Quaternion rotation = impacted ? crash.ImpactRotation : GyrocopterCrashRotation(crash.Facing, crash.Sign, phase);
            Vector3 center = impacted ? crash.ImpactCenter : GyrocopterFallCenter(crash, phase);
            if (impacted)
            {
                float floor = GyrocopterFloor(center) + GyrocopterSupportHeight(rotation, renderScale) + .04f;
                center.y = floor;
            }
            // Turns the bounds center back into the model origin for the current rotation.
            Vector3 position = center - rotation * (meshes[20].bounds.center * renderScale);
            float freeFallAge = Mathf.Min(growAge, crash.ImpactAge);
            // Integrates a rate that starts at 30 and falls linearly toward 0 over the fall time,
            // freezing at impact, with id % 17 as an offset. With a fall time of 1 and t = 0.5
            // this gives 11.25 plus the offset.
            float wreckSpin = member.Id % 17 + 30f * (freeFallAge - 0.5f * freeFallAge * freeFallAge / GyrocopterCrashFallSeconds);
            AddModel(20, squad.Star, position, rotation, renderScale,
                new Vector4(0, 0, wreckSpin, -1), appearance, false);
            // Particles are added only for visible crashes within the detail cap; the wreck itself
            // is drawn either way.
            if (!Visible(center, 5f) || LastDetailedGyrocopterCrashes >= MaxDetailedGyrocopterCrashes)
                return;
            LastDetailedGyrocopterCrashes++;

            // During the fall, eight trailing particles follow the path, each lagging 0.085
            // seconds more and stacked higher.
            if (!impacted)
            {
                for (int i = 0; i < 8; i++)
                {
                    float localAge = Mathf.Max(0f, growAge - i * .085f);
                    Vector3 shardCenter = GyrocopterFallCenter(crash, Mathf.Clamp01(localAge / GyrocopterCrashFallSeconds));
                    shardCenter += new Vector3(Mathf.Sin(member.Id + i * 2.1f) * .11f, .45f + i * .1f, Mathf.Cos(member.Id + i) * .09f);
                    Particle(i < 2 ? 7 : 11, shardCenter, Vector3.one * (.18f + i * .038f) * scale, null);
                }
                return;
            }

            // After impact there is a flash and a 12-piece burst for 0.6 seconds, six fragments
            // throughout, and smoke for 3.5 seconds.
            float age = growAge - crash.ImpactAge;
            Vector3 impactCenter = crash.ImpactCenter;
            impactCenter.y = GyrocopterFloor(impactCenter) + .1f;
            if (age < .6f)
            {
                float t = age / .6f;
                Particle(10, impactCenter + Vector3.up * .55f, Vector3.one * (1.4f * (1f - t)) * scale, null);
                for (int i = 0; i < 12; i++)
                {
                    float angle = i * 2.39996f;
                    Vector3 local = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (.3f + t * 2.2f);
                    local.y = .2f + Mathf.Sin(t * Mathf.PI) * (.5f + (i % 3) * .22f);
                    Particle(i % 3 == 0 ? 5 : 7, impactCenter + local, new Vector3(.3f, .24f, .36f) * (1f - t * 0.7f) * scale,
                        Quaternion.Euler(i * 31f, t * 220f, i * 17f));
                }
            }
            for (int i = 0; i < 6; i++)
            {
                float angle = i * 2.39996f + member.Id;
                Vector3 fragment = impactCenter + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) *
                    (.45f + Mathf.Min(1f, age * 1.6f) * (1f + i * .13f));
                // Each fragment spreads outward, hops once over 0.85 seconds, then rests on the
                // ground.
                fragment.y = GyrocopterFloor(fragment) + .06f + Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01(age / .85f) * Mathf.PI)) * (.5f + i * .07f);
                Particle(i % 2 == 0 ? 11 : 8, fragment,
                    new Vector3(.12f, .08f, .32f) * scale * fade,
                    Quaternion.Euler(age < .85f ? age * 220f : 24f, i * 57f, 32f));
            }

            if (age < 3.5f)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five smoke puffs loop upward, staggered by 0.2 of a cycle, and shrink to
                    // nothing by 3.5 seconds.
                    float t = Mathf.Repeat(age * 0.7f + i * .2f, 1f);
                    Particle(11, impactCenter + new Vector3(Mathf.Sin(i * 2.1f + age) * .24f,
                        .55f + t * 1.8f, Mathf.Cos(i) * .2f), Vector3.one * (.24f + t * .3f) * (1f - age / 3.5f) * scale, null);
                }
            }
        }
        /// <summary>
        /// On first use, finds the blade center by averaging the vertices of mesh 16 whose uv2.x
        /// rounds to 2 and whose palette region is 3 or 25. If none match, it uses a fixed point,
        /// and the result is cached.
        /// </summary>
        private void DrawHolyBladeLight(int id, Vector3 point, Quaternion turn, float scale, Vector4 motion, float ignition)
        {
            if (!holyBladeLocated)
            {
                holyBladeLocated = true;
                Mesh blade = meshes[16];
                var vertices = blade.vertices;
                var uv = blade.uv;
                var uv2 = blade.uv2;
                int count = 0;
                Vector3 sum = Vector3.zero;
                for (int index = 0; index < vertices.Length && index < uv2.Length && index < uv.Length; index++)
                {
                    int region = Mathf.FloorToInt(uv[index].x * 32f);
                    if (Mathf.RoundToInt(uv2[index].x) != 2) continue;
                    if (region != 3 && region != 25) continue;
                    sum += vertices[index];
                    count++;
                }
                holyBladeCenter = count > 0 ? sum / count : new Vector3(-.46f, 1.92f, .62f);
            }
            const float Enter = .3f, Raised = .56f;
            // motion.y counts down from 1, so age runs upward from 0. Pitch goes from 0 to −0.85
            // radians by age 0.3, up to 1.5 by 0.56, then back to 0. When motion.y ≤ 0, pitch
            // stays 0.
            float age = Mathf.Clamp01(1f - motion.y), pitch = 0f;
            if (motion.y > 0f)
                pitch = age < Enter ? Mathf.Lerp(0f, -0.85f, Mathf.SmoothStep(0f, 1f, age / Enter))
                    : age < Raised ? Mathf.Lerp(-0.85f, 1.5f, Mathf.SmoothStep(0f, 1f, (age - Enter) / (Raised - Enter)))
                    : Mathf.Lerp(1.5f, 0f, Mathf.SmoothStep(0f, 1f, (age - Raised) / (1f - Raised)));
            Vector3 pivot = new Vector3(-.28f, 1.67f, 0f);
            // Swings the blade center about a shoulder pivot by 95% of the pitch, converted to
            // degrees, around the x axis.
            Vector3 targetCenter = pivot + Quaternion.AngleAxis(pitch * .95f * Mathf.Rad2Deg, Vector3.right) * (holyBladeCenter - pivot);
            // A bob in time, with amplitude motion.x × 0.028 and phase offset motion.z.
            targetCenter.y += Mathf.Abs(Mathf.Sin((Time.time * 9f + motion.z) * 2f)) * motion.x * .028f;
            nightLights.AddHolyBlade(lightingTerrain, point, point + turn * targetCenter * scale, id, ignition);
        }
        /// <summary>
        /// Draws one particle stretched along its z axis from the midpoint. Near-zero lengths are
        /// skipped because LookRotation needs a direction.
        /// </summary>
        private void LegendaryBeam(int color, Vector3 from, Vector3 to, float width)
        {
            Vector3 delta = to - from;
            if (delta.sqrMagnitude < .0001f) return;
            Particle(color, (from + to) * .5f, new Vector3(width, width, delta.magnitude), Quaternion.LookRotation(delta));
        }
        /// <summary>
        /// Seven segments joined end to end. The inner points are jittered sideways and vertically
        /// by sines of seed and phase, while both endpoints stay exact. Each segment gets a wide
        /// outer beam and a thin core.
        /// </summary>
        private void Lightning(Vector3 from, Vector3 to, float width, int seed, float phase)
        {
            Vector3 axis = to - from;
            Vector3 side = Vector3.Cross(axis.normalized, Vector3.up);
            // A vertical axis makes the cross product with up vanish, so a fixed sideways
            // direction stands in.
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            Vector3 previous = from;
            for (int i = 1; i <= 7; i++)
            {
                float t = i / 7f;
                Vector3 point = Vector3.Lerp(from, to, t);
                if (i < 7) point += side * (Mathf.Sin(seed * .31f + i * 7.13f + phase) * .32f)
                                   + Vector3.up * (Mathf.Sin(i * 3.8f + seed) * .16f);
                LegendaryBeam(i % 3 == 0 ? 9 : 4, previous, point, width * 1.8f);
                LegendaryBeam(8, previous, point, width * .6f); previous = point;
            }
        }
    }
}
