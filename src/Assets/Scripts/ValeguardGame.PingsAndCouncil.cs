/*
 * Draws the team ping markers over the battle map, the war council side panel and the
 * selected-squad detail strip, all in Unity's immediate-mode GUI using a fixed 1600×1000 virtual
 * coordinate space. DrawTeamPings takes the online session's active pings for the current wave and
 * finds each one's world position. It projects that position to virtual screen space and draws a
 * terrain ring or an edge chevron, then a pulsing diamond and a label moved so it does not overlap
 * other labels. PingLine draws every segment by rotating the GUI matrix. The static planning rects
 * set the panel layout, and PlanningMapPointerAllowed uses them so map clicks do not pass through
 * panels. The council panel and selection strip read Council state and send player actions through
 * Order.
 */
using UnityEngine;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        // Shared command markers are presentation-only and cannot influence another player's simulation or authority.
        private void DrawTeamPings()
        {
            // Nothing is drawn without a started online session or a camera, or while any overlay
            // screen is open, so markers never paint over those screens.
            if (Online == null || !Online.Started || view == null || help || UnitDetailsOpen || recapOpen || armyDrawer || claritySettings || soundSettings) { return; }
            // The label style is built on the first draw and then reused, and it is derived from
            // the existing small style.
            if (pingLabel == null)
            {
                pingLabel = new GUIStyle(small)
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                    richText = false
                };
            }
            Rect mapViewport = TeamPingViewport();
            // Cleared on every call, so overlap avoidance only compares against labels already
            // placed in this same pass.
            teamPingLabelRects.Clear();
            foreach (var authoredPing in Online.Pings.Active)
            {
                // Pings left from an earlier wave, or with no time remaining, are skipped.
                if (authoredPing.Wave != Council.Wave || authoredPing.SecondsRemaining <= 0f) { continue; }
                Vector3 authored = authoredPing.Position;
                // When the target resolves, the marker follows it; otherwise the position stored
                // on the ping is used. Enemy pings ask the presentation layer with key -TargetId -
                // 1, which is negative for any non-negative id (TargetId 4 gives -5).
                if (BattlePings.ResolveTarget(authoredPing, Council, Battle, Map, out Vector3 target, out _))
                {
                    authored = authoredPing.Kind == BattlePingKind.Enemy
                        ? presentation.PresentationPosition(-authoredPing.TargetId - 1, target)
                        : target;
                }
                // Lifted 2 units so the diamond and label sit above the ground point rather than
                // on it.
                Vector3 world = authored + Vector3.up * 2f;
                Vector3 projected = view.WorldToScreenPoint(world);
                // Converts pixel coordinates to the virtual 1600×1000 space and flips y, because
                // Unity screen space starts at the bottom-left and GUI space at the top-left. On a
                // 1920×1080 screen, pixel (960, 540) becomes (800, 500).
                Vector2 screen = TeamPingScreenPoint(new Vector3(projected.x * 1600f / Screen.width, (Screen.height - projected.y) * 1000f / Screen.height, projected.z), mapViewport, out bool offViewport);
                // The sender index is clamped to the four owner colours, so an out-of-range sender
                // cannot index past the array.
                Color ownerColor = OwnerColors[Mathf.Clamp(authoredPing.Sender, 0, 3)];
                // Fades out over the last 1.2 seconds: 0.6 seconds left gives alpha 0.5, and
                // anything above 1.2 stays fully opaque.
                ownerColor.a = Mathf.Clamp01(authoredPing.SecondsRemaining / 1.2f);
                // Age is measured against a 6-second lifetime, and the pulse swings the marker
                // scale between 0.88 and 1.12.
                float age = 6f - authoredPing.SecondsRemaining;
                float pulse = 1f + Mathf.Sin(age * 7f) * 0.12f;

                if (!offViewport)
                {
                    Vector3 groundWorld = authored;
                    // The ring centre and each of its 25 points (24 segments, with the last point
                    // closing the loop) are set to ground height plus 0.15, so the ring follows
                    // the terrain instead of lying in a flat plane.
                    groundWorld.y = Map.GroundHeight(groundWorld) + 0.15f;
                    Vector2 previous = default;
                    bool havePrevious = false;
                    for (int point = 0; point <= 24; point++)
                    {
                        float angle = point * Mathf.PI * 2f / 24;
                        Vector3 ringWorld = groundWorld + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (2.7f * pulse);
                        ringWorld.y = Map.GroundHeight(ringWorld) + 0.15f;
                        Vector3 projectedRingPoint = view.WorldToScreenPoint(ringWorld);
                        Vector2 ringPoint = new Vector2(projectedRingPoint.x * 1600f / Screen.width, (Screen.height - projectedRingPoint.y) * 1000f / Screen.height);
                        bool visibleRingPoint = projectedRingPoint.z > 0f && mapViewport.Contains(ringPoint);
                        // A segment is drawn only when both of its ends are in front of the camera
                        // and inside the map viewport. A ring that is partly hidden therefore
                        // shows as broken arcs rather than lines clipped at the edge.
                        if (point > 0 && visibleRingPoint && havePrevious) { PingLine(previous, ringPoint, 1.4f, ownerColor); }
                        previous = ringPoint;
                        havePrevious = visibleRingPoint;
                    }
                }
                else
                {
                    // A chevron makes even a fully hidden upright ping legible at the fixed map's edge.
                    Vector2 direction = (screen - mapViewport.center).normalized;
                    // Side is the direction turned 90 degrees. Both strokes start 14 units out
                    // along the direction, so the chevron tip points away from the viewport
                    // centre, toward the hidden ping.
                    Vector2 side = new Vector2(-direction.y, direction.x);
                    PingLine(screen + direction * 14f, screen + direction * 5f + side * 6f, 2f, ownerColor);
                    PingLine(screen + direction * 14f, screen + direction * 5f - side * 6f, 2f, ownerColor);
                }

                // The diamond has a half-size of 8 virtual units, scaled by the same pulse as the
                // ring.
                float half = 8f * pulse;
                Vector2 top = screen + Vector2.up * half, right = screen + Vector2.right * half, bottom = screen - Vector2.up * half, left = screen - Vector2.right * half;
                PingLine(top, right, 2f, ownerColor);
                PingLine(right, bottom, 2f, ownerColor);
                PingLine(bottom, left, 2f, ownerColor);
                PingLine(left, top, 2f, ownerColor);

                // The player's own pings read YOU; other pings use that seat's council name.
                string sender = authoredPing.Sender == active ? "YOU" : Council.Players[authoredPing.Sender].Name;
                string kind = authoredPing.Kind == BattlePingKind.Enemy ? "TARGET" : authoredPing.Kind == BattlePingKind.Squad ? "SQUAD" : "LOOK HERE";
                string text = sender + " · " + kind;
                // Width is the measured text plus 16 units of padding, capped at 180.
                float width = Mathf.Min(180f, pingLabel.CalcSize(new GUIContent(text)).x + 16f);
                // The label is centred 14 units below the marker and kept at least 6 units inside
                // the viewport. Its bottom limit of yMax - 25 fits the 21-unit height.
                Rect label = new Rect(Mathf.Clamp(screen.x - width * 0.5f, mapViewport.x + 6f, mapViewport.xMax - width - 6f),
                                      Mathf.Clamp(screen.y + 14f, mapViewport.y + 6f, mapViewport.yMax - 25f), width, 21f);
                Rect preferredLabel = label;
                // Same-kind pings can land on effectively the same vertical pylon. Keep each name
                // legible by placing later callouts in a short deterministic stack instead of one
                // overlapping pile or visually muting one player's ping.
                for (int attempt = 0; attempt < 16; attempt++)
                {
                    bool overlaps = false;
                    foreach (Rect placed in teamPingLabelRects)
                    {
                        if (!label.Overlaps(placed)) { continue; }
                        overlaps = true;
                        break;
                    }
                    if (!overlaps) { break; }
                    // Tries alternate sides of the preferred spot: attempt 0 moves up 23, attempt
                    // 1 down 23, attempt 2 up 46, and so on. 23 is the 21-unit height plus a
                    // 2-unit gap. Clamping at the edges can repeat a position, and after 16
                    // attempts the last position is used even if it still overlaps.
                    int step = attempt / 2 + 1;
                    float direction = attempt % 2 == 0 ? -1f : 1f;
                    label.y = Mathf.Clamp(preferredLabel.y + step * 23f * direction, mapViewport.y + 6f, mapViewport.yMax - 25f);
                }
                teamPingLabelRects.Add(label);
                // The backing panel fades together with the ping.
                Fill(label, new Color(.025f, .055f, .06f, .86f * ownerColor.a));
                Label(label, text, pingLabel, ownerColor);
            }
            // While the ping modifier is held, a hint explaining how to place a ping is shown
            // along the bottom of the viewport.
            if (TeamPingModifier) { Label(new Rect(mapViewport.x + 18f, mapViewport.yMax - 24f, 420f, 20f), "ALT + CLICK · Mark a unit or location for your team", small, OwnerColors[active]); }
        }

        private void PingLine(Vector2 from, Vector2 to, float width, Color color)
        {
            // Draws only during Repaint, so layout and input passes add no fills.
            if (Event.current.type != EventType.Repaint) { return; }
            Vector2 delta = to - from;
            Matrix4x4 previous = GUI.matrix;
            // Moves the origin to from and rotates by the segment's angle. A horizontal rect as
            // long as the segment and centred on y = 0 then becomes the line. Multiplying onto the
            // previous matrix keeps any outer GUI scaling, and restoring that matrix afterwards
            // leaves later GUI calls untouched.
            GUI.matrix = previous * Matrix4x4.TRS(new Vector3(from.x, from.y, 0f), Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg), Vector3.one);
            Fill(new Rect(0f, -width * 0.5f, delta.magnitude, width), color);
            GUI.matrix = previous;
        }

        /// <summary>
        /// This rect is in normalized 0–1 units; the rects below are in virtual 1600×1000 units.
        /// </summary>
        public static Rect PlanningViewport => new Rect(0f, .16f, 1f, .786f);
        public static Rect PlanningMapRect => new Rect(0f, 54f, 1600f, 786f);
        public static Rect PlanningCouncilRect => new Rect(18f, 92f, 238f, 631f);
        public static Rect PlanningBossRect => new Rect(278f, 116f, 1294f, 64f);
        public static Rect PlanningStagingRect => new Rect(268f, 754f, 1304f, 78f);
        /// <summary>
        /// Shop cards are spaced 263 apart and are 251 wide, leaving a 12-unit gap between them.
        /// </summary>
        public static Rect PlanningShopCard(int index) => new Rect(268 + index * 263, 852, 251, 135);
        public static Rect PlanningSelectionRect => new Rect(278f, 697f, 1294f, 31f);
        /// <summary>
        /// Map clicks count only inside the map and outside the council and staging panels. The
        /// selection strip blocks clicks only while a squad is selected, and the forward-base
        /// notice only while it is visible. No click counts while the debug window is open.
        /// </summary>
        private bool PlanningMapPointerAllowed(Vector2 point) => !debugWindow && PlanningMapRect.Contains(point)
            && !PlanningCouncilRect.Contains(point) && !PlanningStagingRect.Contains(point)
            && (selected < 0 || !PlanningSelectionRect.Contains(point)) && (!ForwardBaseNoticeVisible || !ForwardBaseNoticeRect.Contains(point));

        private void DrawCompactCouncil()
        {
            CommanderState me = Council.Players[active];
            bool ready = Online.CanOrder;
            Rect panel = PlanningCouncilRect;
            Fill(new Rect(panel.x + 5f, panel.y + 7f, panel.width, panel.height), new Color(0f, 0f, 0f, .22f));
            Panel(panel);
            Fill(new Rect(panel.x, panel.y, panel.width, 1f), line);
            // Child rects are in group-local space: with the group shifted by (-14, -66), local x
            // 28 lands 14 units inside the panel's left edge.
            GUI.BeginGroup(new Rect(panel.x - 14f, panel.y - 66f, 252f, 697f));
            Label(new Rect(28f,77f,208f,23f),"WAR COUNCIL",cardTitle,gold);
            for (int i = 0; i < 4; i++)
            {
                // All four seats are always listed, 23 units apart, including empty ones.
                CommanderState commander = Council.Players[i]; Rect row = new Rect(29f,106+i*23f,206f,22f);
                // Names longer than 20 characters are cut to 19 plus an ellipsis, so no more than
                // 20 characters are shown.
                string commanderName = commander.IsActive ? commander.Name : "Open seat"; if (commanderName.Length > 20) { commanderName = commanderName.Substring(0,19)+"…"; }
                Label(row,"◆ " + commanderName + (i == active ? " · YOU" : "") + (commander.Ready ? " ✓" : ""),small,commander.IsActive ? OwnerColors[i] : dim);
                if (row.Contains(Event.current.mousePosition)) { displayTooltip = commander.IsActive ? commander.Name + (commander.Ready ? " · Ready" : " · Planning") : "Invite a friend with the code in the top bar."; }
            }
            Glyph(new Rect(29,208,24,24), UiGlyphs.Get("coin")); Label(new Rect(58,206,67,31),me.Gold.ToString(),heading,gold);
            Glyph(new Rect(124,210,19,20), UiGlyphs.Get("muster"), white); Label(new Rect(151,207,86,29),me.DeployedCount + " / " + me.DeploymentCap,heading,white);
            if (new Rect(124,205,112,32).Contains(Event.current.mousePosition)) { displayTooltip = "Deployed squads / commander deployment cap"; }
            // Clicking enters flag placement mode and clears the squad selection, so the next map
            // interaction is about the flag.
            if (Button(new Rect(28,248,210,34),me.HasRally ? "RELOCATE FLAG" : "PLANT WAR FLAG", ready && me.DeployedCount == 0, placingFlag || !me.HasRally))
            { placingFlag = true; selected = -1; message = "Choose open secured ground inside your banner border. Your army expands from that flag."; messageTime = Time.unscaledTime; }
            if (me.PendingContractRewards.Count > 0)
            {
                // Only the first queued reward is described, and the claim order sends zeros for
                // both arguments.
                UnitDef rewardName = CouncilModel.Definitions[me.PendingContractRewards[0]];
                if (Button(new Rect(28,292,210,31),"CLAIM BOSS RECRUIT", ready, true)) { Order("claim",0,0); }
                if (new Rect(28,292,210,31).Contains(Event.current.mousePosition)) { threatTooltip = "BOUNTY RECRUIT · " + rewardName.Name + "\nTier " + rewardName.Cost + " · Free to claim. Can fuse with matching copies. Reserves full? The recruit stays queued safely."; }
            }
            else Label(new Rect(29,298,204,22),"STANDARD ODDS · TIER",small,dim);
            // The odds array is read at indices 0–4, which are tiers 1–5.
            int[] odds = CouncilModel.GetShopOdds(me.Level);
            for (int tier = 0; tier < 5; tier++)
            {
                GoldAmount(new Rect(29+tier*42,330,39,18),(tier+1).ToString(),small,TierColors[tier],13);
                Label(new Rect(29+tier*42,349,42,20),odds[tier] + "%",small,TierColors[tier]);
            }
            // From wave 3 the reinforcement line replaces the veteran line, whatever the player's
            // level.
            if (Council.Wave >= 3)
            {
                Label(new Rect(29,366,210,17),"5TH SLOT · " + CouncilModel.ReinforcementOfferChance(Council.Wave) + "% REINFORCE",tiny,white);
            }
            else if (me.Level >= 6)
            {
                Label(new Rect(29,366,210,17),"5TH SLOT · " + CouncilModel.VeteranOfferChance(me.Level) + "% VETERAN",tiny,white);
            }
            if (new Rect(29,298,210,83).Contains(Event.current.mousePosition)) { displayTooltip = "Normal cards use these cost-tier odds. From wave 3 the fifth slot has a 25% chance to reinforce a 1–2 cost unit already in your army, favoring the most copies toward its next upgrade. From wave 5 this becomes 35%, and an existing 2★ core unit gets a matching 2★ offer for 4 / 7 gold. Buy and fuse three veterans to finish a 3★. Otherwise normal and level-based veteran offers apply. Completed 3★ units alone do not attract reinforcements. Locking preserves the exact offer."; }
            // Null when no squad is selected, which selects the hint text below.
            SquadState squad = Council.FindSquad(active, selected);
            if (Button(new Rect(28,382,101,31),"ARMY " + me.DeployedCount,true,showArmyList)) showArmyList=true;
            if (Button(new Rect(137,382,101,31),"ORDERS",true,!showArmyList)) showArmyList=false;
            if (showArmyList) { DrawArmyRoster(new Rect(28,421,210,207),false); }
            else if (squad != null)
            {
                Label(new Rect(29,425,205,44),CouncilModel.Definitions[(int)squad.Kind].Name + "  " + new string('★',squad.Star),cardTitle,UnitColor((int)squad.Kind));
                // Cycles through three priorities with +1 mod 3, so priority 2 wraps to 0.
                if (Button(new Rect(28,477,210,34),"TARGET: " + squad.Priority.ToString().ToUpperInvariant(), ready, false)) Order("priority",squad.Id,((int)squad.Priority+1)%3);
                // A slot of 0 or above means deployed and sends stage. A slot of -1 disables the
                // button. Any other value sends reserve.
                if (Button(new Rect(28,522,101,33),squad.Slot>=0?"UNDEPLOY":"RESERVES", ready && squad.Slot!=-1, false)) Order(squad.Slot>=0?"stage":"reserve",squad.Id,0);
                // The selection is cleared after selling so no panel keeps pointing at the squad
                // that was sold.
                if (Button(new Rect(137,522,101,33),"SELL", ready, false)) { Order("sell",squad.Id,0); selected=-1; }
                Label(new Rect(29,566,202,55),"Drag your squad to reposition. Hover its detail strip for stats and abilities.",small,dim);
            }
            else Label(new Rect(29,426,202,102),"Select a squad for orders.\n\nDifferent squad types within 15m share their local trait bonuses.",small,dim);
            DrawPlanningReadyButton(new Rect(28,644,210,40));
            // Open slots are clamped at zero, so a count above the cap never shows a negative
            // number.
            if (new Rect(28,644,210,40).Contains(Event.current.mousePosition)) { displayTooltip = "Every commander must ready. You have " + me.DeployedCount + " / " + me.DeploymentCap + " squads deployed and " + Mathf.Max(0, me.DeploymentCap - me.DeployedCount) + " open slots. Your army and war flag keep their posts between waves."; }
            GUI.EndGroup();
        }

        private void DrawPlanningSelection(SquadState squad)
        {
            UnitDef definition = CouncilModel.Definitions[(int)squad.Kind];
            // While a placement is being dragged, the preview point is used, so range and
            // high-ground readouts update before the drop.
            Vector3 terrainPosition = hasPlacement ? placementPoint : Map.GetSquadPosition(squad);
            bool scout = definition.Kind == UnitKind.ScoutBrigade;
            // High ground applies only to ranged units or scouts, only when placed or deployed,
            // and only on ground higher than 1.5.
            bool highGroundEffective = (!definition.IsMelee || scout) && (hasPlacement || squad.Slot >= 0) && Map.GroundHeight(terrainPosition) > 1.5f;
            // Health and damage use the same star multiplier.
            float healthScale = CouncilModel.StarScale(squad.Star);
            float damageScale = CouncilModel.StarScale(squad.Star);
            float effectiveRange = scout ? BattleSimulation.ScoutRifleRange(Council.Wave, highGroundEffective, 0f) : BattleSimulation.EffectiveRange(definition.Kind, Council.Wave, highGroundEffective, 0f);
            float deploymentDistance = !definition.IsMelee && (hasPlacement || squad.Slot >= 0) ? GroundRouteDistance(terrainPosition) : 0f;
            // Ranged squads placed farther from the route than their effective range get a
            // warning. Melee squads are never flagged.
            bool tooFarFromRoutes = !definition.IsMelee && (hasPlacement || squad.Slot >= 0) && deploymentDistance > effectiveRange;
            Rect panel = PlanningSelectionRect;
            Panel(panel);
            Glyph(new Rect(panel.x + 8f, panel.y + 7f, 17f, 17f), UiGlyphs.Get(definition.IsMelee ? "melee" : "ranged"), definition.IsMelee ? gold : teal);
            // Melee units other than scouts show reach and charge radius. All other units show
            // range with high-ground and distance tags.
            string role = definition.IsMelee && !scout ? "Reach " + effectiveRange.ToString("0.#") + "m · Charge " + BattleSimulation.AggroRadius(definition.Kind, Council.Wave).ToString("0.#") + "m" : "Range " + effectiveRange.ToString("0.#") + "m" + (highGroundEffective ? " · HIGH GROUND" : "") + (tooFarFromRoutes ? " · MOVE CLOSER TO ROUTES" : "");
            // The text colour favours the gold distance warning over the teal high-ground
            // highlight.
            Label(new Rect(panel.x + 32f, panel.y + 5f, panel.width - 46f, 24f), definition.Name + " · " + new string('★',squad.Star) + "   " + role + "   " + (definition.Health * healthScale).ToString("0") + " HP   " + definition.AbilityNameAtRank(squad.Star) + " · " + definition.ManaCostAtRank(squad.Star) + " mana  ⓘ", small, tooFarFromRoutes ? gold : highGroundEffective ? teal : white);
            // DPS is scaled damage divided by attack interval: 12 damage at a 1.5 star scale with
            // a 1.2-second interval gives 15.
            if (panel.Contains(Event.current.mousePosition)) { displayTooltip = definition.Name + "\n" + definition.AbilityNameAtRank(squad.Star) + " · " + definition.ManaCostAtRank(squad.Star) + " MANA PER SOLDIER\n" + definition.AbilityDescription + "\n\n" + (definition.Kind == UnitKind.BattleCleric ? "Heals allied ground and flying soldiers; does not attack enemies." : (scout ? "Rifle targets ground and air; blade targets ground only." : definition.Kind == UnitKind.DwarfGyrocopter ? "Cannon targets ground and air; bombs target ground only." : definition.CanTargetAir ? "Targets ground and air." : "Targets ground only.")) + "\n" + (definition.Kind == UnitKind.BattleCleric ? "Base healing/sec: " : "Base DPS: ") + (definition.Damage * damageScale / definition.AttackInterval).ToString("0.#") + (WaveCatalog.IsNight(Council.Wave) && (!definition.IsMelee || scout) ? "\nNight reduces ranged reach by " + NightRangePenalty + "%." : ""); }
        }
    }
}
