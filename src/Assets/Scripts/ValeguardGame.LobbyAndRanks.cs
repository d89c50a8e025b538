/*
 * Draws the IMGUI overlays on top of the battlefield: the council-phase wave forecast and
 * placement prompts, the paused banner and the performance readout, the online lobby with its text
 * fields, the help screen, and the star badges and health strips over squads and enemies. All
 * layout uses a 1600×1000 canvas, and world points are projected through view.WorldToScreenPoint
 * and rescaled into it with y flipped. DrawFieldRanks resets healthRects and the shown-strip
 * counters on each call, then feeds FieldRank and DrawHealthStrip in priority passes, so strips
 * drawn earlier claim space and later overlapping ones are dropped. enemyRankClarity is filled by
 * Begin, Record and Finish before FieldRank queries Allows.
 */
using UnityEngine;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        void DrawMapLabels()
        {
            // The boss-approach tooltip is only looked up when no help or settings overlay is open
            // and the cursor sits over visible world space.
            if (!help && !soundSettings && !claritySettings && WorldLabelVisible(Event.current.mousePosition))
            {
                Vector2 p = Event.current.mousePosition;
                // Converts the canvas mouse position to Unity screen pixels, where y grows upward.
                // For example, (800, 250) on a 1920×1080 screen becomes (960, 1080 − 270 = 810).
                string motive = Map.BossApproachTooltip(view, new Vector2(p.x * Screen.width / 1600f, Screen.height - p.y * Screen.height / 1000f));
                if (motive != null) displayTooltip = motive;
            }
            if (Council.Phase == Phase.Council)
            {
                // The packet plan is cached and rebuilt only when none exists yet or when the wave
                // or active player count changes, so repeated GUI events within a frame reuse it.
                if (previewPackets == null || previewWave != Council.Wave || previewPlayers != Council.ActivePlayerCount)
                {
                    previewWave = Council.Wave;
                    previewPlayers = Council.ActivePlayerCount;
                    previewPackets = BattleSimulation.BuildPacketPlan(previewWave, previewPlayers);
                }
                // Route count is not cached; it is recomputed on every call for the summary line.
                int routeCount = BattleSimulation.ActiveRoutes(Council.Wave, Council.ActivePlayerCount).Length;
                Label(new Rect(278, 69, 914, 24), BattleSimulation.WaveSize(Council.Wave, Council.ActivePlayerCount) + " INCOMING · " + previewPackets.Length + " ASSAULTS · " + Mathf.RoundToInt(BattleSimulation.PacketSpawnSpan(Council.Wave)) + "s ARRIVALS · " + routeCount + " APPROACHES  ⓘ", small, gold);
                // The hover test uses the same rect as the summary label, so hovering the line
                // rebuilds the full threat tooltip on each event.
                if (new Rect(278, 69, 914, 24).Contains(Event.current.mousePosition))
                {
                    threatTooltip = BattleSimulation.Forecast(Council.Wave, Council.ActivePlayerCount) + "\n";
                    // Adds one line per assault with its enemy count and its arrival window
                    // rounded to whole seconds.
                    foreach (WavePacket packet in previewPackets)
                        threatTooltip += "\nASSAULT " + packet.Number + " · " + packet.Count + " enemies · " + Mathf.RoundToInt(packet.StartAt) + "–" + Mathf.RoundToInt(packet.EndAt) + "s";
                    threatTooltip += "\n\nArmored enemies resist physical weapons: bring magic or armor penetration. Magic wards resist spells: use steel, piercing or siege. Hover an enemy to inspect its defenses.";
                }
                // The prompt depends on whether the local commander, indexed by active, has
                // already planted a rally flag.
                CommanderState command = Council.Players[active];
                Label(new Rect(278, 94, 960, 21), command.HasRally ? "War flag planted · Extend through your own squads · Recall the army to relocate" : "PLANT YOUR WAR FLAG · Choose secured ground within " + CommanderInfluence.FirstDropRadius(Council.Wave).ToString("0") + "m of home", small, teal);
                // Flag and placement feedback come from fields set elsewhere; a disallowed flag
                // shows its reason in orange instead of the radius hint.
                if (hasFlagPreview)
                    Label(new Rect(900, 708, 670, 25), flagPreviewAllowed ? "CLICK TO PLANT · " + CommanderInfluence.FlagRadius(Council.Wave).ToString("0") + "m initial deployment radius" : flagPreviewReason,
                        small, flagPreviewAllowed ? teal : new Color(0.95f, 0.54f, 0.36f));
                if (hasPlacement) Label(new Rect(1120, 708, 448, 25), placementReason, small, placementAllowed ? teal : new Color(0.94f, 0.4f, 0.3f));
            }
            // The paused banner sits outside the council check, so it appears in any phase while
            // the session is paused.
            if (Online.Paused) DrawPausedIndicator();
            // The F3 readout shows step time on the host and the snapshot count on clients.
            // Snapshot bytes are divided by 1024 to give KiB.
            if (stats)
                Label(new Rect(1200, 303, 379, 160), Mathf.RoundToInt(fps) + " FPS · " + Battle.PeakAlive + " PEAK HOSTILES\n" + presentation.LastInstances + " TROOP / FX INSTANCES\n" + presentation.LastDrawCalls + " INSTANCE DRAWS\n" + (Online.IsHost ? "HOST · " + MeanStepMs.ToString("0.0") + " ms / STEP" : "CLIENT · " + Online.SnapshotsReceived + " SNAPSHOTS") + "\n" + (Online.LastSnapshotBytes / 1024f).ToString("0.0") + " KiB / STATE", small);
        }

        void DrawPausedIndicator()
        {
            // The camera viewport rect is normalized from 0 to 1 with y pointing up.
            Rect viewport = view.rect;
            // Centers a 600×68 frame on the viewport in canvas units, flipping y. A full-screen
            // viewport centered at (0.5, 0.5) gives x = 500 and y = 466.
            Rect frame = new Rect(viewport.center.x * 1600f - 300f, (1f - viewport.center.y) * 1000f - 34f, 600f, 68f);
            // The title style is shared, so its alignment is switched to centered only for this
            // label and then restored.
            TextAnchor alignment = title.alignment; title.alignment = TextAnchor.MiddleCenter;
            Label(frame, "BATTLE PAUSED", title, gold);
            title.alignment = alignment;
        }

        void InitializeLobbyInputStyles()
        {
            // Styles are built once, lazily; later calls return immediately.
            if (lobbyInput != null) return;
            lobbyInput = new GUIStyle
            {
                font = text.font,
                fontSize = 18,
                richText = false,
                wordWrap = false,
                alignment = TextAnchor.UpperLeft,
                clipping = TextClipping.Clip,
                padding = new RectOffset(),
                margin = new RectOffset(),
                border = new RectOffset(),
                contentOffset = Vector2.zero
            };
            // Every normal, hover, active, focused and on-state loses its skin background and gets
            // white text, so the field never paints the default box over the frame drawn by Fill.
            GUIStyleState[] states = { lobbyInput.normal, lobbyInput.hover, lobbyInput.active, lobbyInput.focused, lobbyInput.onNormal, lobbyInput.onHover, lobbyInput.onActive, lobbyInput.onFocused };
            foreach (var state in states) { state.background = null; state.textColor = white; }
            // The placeholder style copies the input style so its text lines up exactly; its
            // colour is supplied when the label is drawn.
            lobbyPlaceholder = new GUIStyle(lobbyInput);
        }

        /// <summary>
        /// The host column is at x 415 and the join column at x 807; each action button sits below
        /// its field.
        /// </summary>
        static Rect LobbyFieldRect(bool join) { return new Rect(join ? 807 : 415, 399, 368, 48); }
        static Rect LobbyActionRect(bool join) { return new Rect(join ? 807 : 415, 466, 368, 48); }
        /// <summary>
        /// A blank or whitespace-only name is submitted as "Commander"; anything else is trimmed,
        /// so "  Rook " becomes "Rook".
        /// </summary>
        static string LobbySubmittedName(string value) { return string.IsNullOrWhiteSpace(value) ? "Commander" : value.Trim(); }

        Rect LobbyEditableRect(Rect frame)
        {
            InitializeLobbyInputStyles();
            // Measures one line of text with "Ag", which covers ascenders and descenders, inside
            // the frame minus a 14-pixel inset on each side.
            float height = lobbyInput.CalcHeight(new GUIContent("Ag"), frame.width - 28);
            // Centers that line vertically. A 48-tall frame at y 399 has its center at 423, so the
            // editable rect starts at 423 − height/2.
            return new Rect(frame.x + 14, frame.center.y - height * 0.5f, frame.width - 28, height);
        }

        /// <summary>Paint a real keyboard field and reuse Unity IMGUI's native
        /// clipboard, selection and cursor editing.</summary>
        string LobbyTextEntry(Rect rect, string value, int maxLength, string control, string placeholder)
        {
            InitializeLobbyInputStyles();
            Rect editable = LobbyEditableRect(rect);
            // Focus is detected by the control name, which SetNextControlName attaches to the
            // TextField below.
            bool focused = GUI.GetNameOfFocusedControl() == control;
            // The border is teal when focused, lighter on hover, and dim otherwise.
            Color border = focused ? teal : rect.Contains(Event.current.mousePosition) ? new Color(0.49f, 0.64f, 0.64f) : new Color(0.34f, 0.47f, 0.49f);
            Fill(rect, border);
            Fill(new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2), new Color(0.029f, 0.05f, 0.061f, 1));
            if (focused) Fill(new Rect(rect.x + 1f, rect.yMax - 3f, rect.width - 2f, 2f), teal);

            // A left click inside the padded frame but outside the text area focuses the field and
            // consumes the event. Clicks inside the text area are left to TextField so it can
            // place the cursor itself.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 &&
                rect.Contains(Event.current.mousePosition) && !editable.Contains(Event.current.mousePosition))
            { GUI.FocusControl(control); Event.current.Use(); }
            // This must come directly before GUI.TextField, or the name would attach to a
            // different control.
            GUI.SetNextControlName(control);
            // Cursor and selection colours are global skin settings, so the old values are saved
            // here and restored in finally, even if TextField throws. This keeps other text fields
            // unaffected.
            Color previousCursor = GUI.skin.settings.cursorColor;
            Color previousSelection = GUI.skin.settings.selectionColor;
            string result;
            try
            {
                GUI.skin.settings.cursorColor = white;
                GUI.skin.settings.selectionColor = new Color(teal.r, teal.g, teal.b, 0.48f);
                result = GUI.TextField(editable, value, maxLength, lobbyInput);
            }
            finally
            {
                GUI.skin.settings.cursorColor = previousCursor;
                GUI.skin.settings.selectionColor = previousSelection;
            }
            // The placeholder is drawn only while the field is empty and unfocused, so it
            // disappears as soon as the user starts editing.
            if (string.IsNullOrEmpty(result) && GUI.GetNameOfFocusedControl() != control)
                Label(editable, placeholder, lobbyPlaceholder, new Color(0.57f, 0.67f, 0.68f));
            return result;
        }

        void DrawLobby()
        {
            Panel(new Rect(370, 180, 860, 600));
            Label(new Rect(412, 217, 770, 52), "GATHER THE FOUR BANNERS", title, gold);
            Label(new Rect(415, 280, 764, 65), "A shared valley. Separate armies. One last mountain gate.\nHost an online council and invite up to three friends with your join code.", text);
            // Before the relay connects, the lobby shows the name and code entry; afterwards it
            // shows the room.
            if (!Online.Relay.IsConnected)
            {
                Label(new Rect(415, 367, 368, 26), "COMMANDER NAME", small);
                Label(new Rect(807, 367, 368, 26), "JOIN CODE", small);
                commanderName = LobbyTextEntry(LobbyFieldRect(false), commanderName, 22, "Valeguard.CommanderName", "Commander name");
                // Uppercasing on every pass makes typed letters appear in capitals immediately.
                // Input is capped at 12 characters.
                joinCode = LobbyTextEntry(LobbyFieldRect(true), joinCode, 12, "Valeguard.JoinCode", "Friend's invite code").ToUpperInvariant();
                // Hosting is disabled while the relay is busy, and the button text switches to a
                // connecting notice.
                if (Button(LobbyActionRect(false), Online.Relay.IsBusy ? "CONNECTING…" : "HOST WAR COUNCIL", !Online.Relay.IsBusy, true))
                    Online.Host(LobbySubmittedName(commanderName));
                // Join is enabled only for a non-blank code, and the code is trimmed before it is
                // sent.
                if (Button(LobbyActionRect(true), "JOIN WAR COUNCIL", !Online.Relay.IsBusy && joinCode.Trim().Length > 0, true))
                    Online.Join(joinCode.Trim(), LobbySubmittedName(commanderName));
                Label(new Rect(415, 532, 760, 32), "Choose a name, then host a council or enter a friend's join code.", small);
            }
            else
            {
                Label(new Rect(415, 352, 590, 46), "JOIN CODE: " + Online.Relay.JoinCode, heading, teal);
                // Puts the join code on the system clipboard.
                if (Button(new Rect(1010, 352, 165, 35), "COPY CODE")) GUIUtility.systemCopyBuffer = Online.Relay.JoinCode;
                for (int i = 0; i < 4; i++)
                {
                    CommanderState player = Council.Players[i];
                    // Lays the four slots out in a 2×2 grid, with i % 2 as the column and i / 2 as
                    // the row. Slot 3 lands at (805, 458).
                    Label(new Rect(415 + (i % 2) * 390, 414 + (i / 2) * 44, 375, 38), "◆ " + (player.IsActive ? player.Name : "Waiting for a friend"), heading, player.IsActive ? OwnerColors[i] : dim);
                }
                // Only the host, and only once it holds a slot, can press start, which issues the
                // "start" order.
                if (Button(new Rect(415, 530, 575, 51), Online.IsHost ? "OPEN THE WAR COUNCIL →" : "WAITING FOR THE HOST", Online.IsHost && Online.LocalSlot >= 0, true)) Order("start", 0, 0);
                if (Button(new Rect(1005, 530, 170, 51), "LEAVE")) Online.Leave();
            }
            // The relay notice is shown under both lobby states.
            Label(new Rect(415, 610, 760, 102), Online.Notice, text);
            Label(new Rect(415, 727, 760, 31), "1–4 online commanders · 25 waves · " + CouncilModel.Definitions.Length + " squad types · five cost tiers", small);
        }

        void DrawHelp()
        {
            // Dims the whole canvas with 80% black behind the help panel.
            Fill(new Rect(0, 0, 1600, 1000), new Color(0, 0, 0, 0.8f));
            Panel(new Rect(330, 150, 940, 688));
            Label(new Rect(365, 182, 850, 55), "WELCOME TO THE WAR COUNCIL", title, gold);
            // The deployment radius in the text comes from the current wave, so the number shown
            // matches the live rule.
            Label(new Rect(368, 253, 818, 428), "<b>1. Join your friends.</b> Host with Unity Relay and share the code. Up to four commanders own independent gold, shops, reserves and armies. The host opens the council; everyone readies to begin each wave.\n\n<b>2. Draft a balanced army.</b> Five cost tiers become more likely as you train your commander. Three matching copies become a 2★ veteran; three veterans become a 3★ elite. Rank adds size, trim and an allied command aura.\n\n<b>3. Plant your war flag.</b> Choose a broad opening position inside your coloured banner border, then deploy within " + CommanderInfluence.FlagRadius(Council.Wave).ToString("0") + " metres of the flag. Expand through your own connected squads. Recall the army to relocate the flag. Right-click to undeploy. High ground adds " + 4f.ToString("0.#") + "m ranged reach. Your army and flag stay in place between waves. Hold left-click and drag a field squad; release on clear ground to move it.\n\n<b>4. Read the threat.</b> Air bypasses melee. Armor needs piercing or shred. Swarms punish slow single-target fire. Spread out against siege. Forward watches open at waves 3, 6 and 10; defend their garrisons to earn shared rewards. The deployment frontier expands each wave.", text);
            // Shows the preview-maximize hint inside the editor and the fullscreen keys in a built
            // player.
            Label(new Rect(368, 700, 840, 70), "WASD pan · Wheel zoom · HOME frontier · 1–5 recruit · R reroll · Space ready/pause\n" + (Application.isEditor ? "Shift+Space over the Game tab maximizes the Unity preview." : "F11 / Alt+Enter fullscreen · Drag a window edge to resize.") + "\nALT + CLICK team ping · F3 performance · M sound · Help does not pause your friends' battle.", small);
            if (Button(new Rect(955, 776, 270, 43), "TO THE COUNCIL →", true, true)) help = false;
        }

        public void FocusFrontier(float orthographicSize = 36f)
        {
            cameraFocus = Map.CouncilFocus(Council.Wave);
            // Scales the requested size by viewport height relative to 0.59, so a viewport 0.59 of
            // the screen tall gets exactly that size. A full-height viewport with 36 gives 36 /
            // 0.59 ≈ 61.
            view.orthographicSize = orthographicSize * view.rect.height / 0.59f;
            PositionCamera();
        }

        void DrawFieldRanks()
        {
            // Overlap records and per-kind strip counts start fresh on every call, so the caps in
            // DrawHealthStrip apply per pass.
            healthRects.Clear(); friendlyShieldBarsShown = enemyHealthShown = friendlyHealthShown = 0;
            if (rankBadge == null) rankBadge = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0), wordWrap = false };
            // Combat and defeat draw live squads and enemies and then return; every other phase
            // only badges deployed squads.
            if (Council.Phase == Phase.Combat || Council.Phase == Phase.Defeat)
            {
                // Three passes let hovered or selected squads claim strip space first, then
                // shielded squads, then the rest. Because overlapping or over-cap strips are
                // rejected, this order decides which ones survive.
                for (int priority = 0; priority < 3; priority++)
                {
                    foreach (DefenderState defender in Battle.Defenders)
                    {
                        bool inspected = !help && !claritySettings && (defender.Squad.Id == hover || defender.Squad.Id == selected); float shieldHealth0 = SquadShieldHealth(defender, Battle.Elapsed, out float shieldUntil0);
                        // Maps each defender to one pass: 0 when inspected, 1 when it holds shield
                        // health, 2 otherwise.
                        if (priority == (inspected ? 0 : shieldHealth0 > 0f ? 1 : 2))
                        {
                            float maximumVisibility = 0f; float topY = float.MinValue; Vector3 center = Vector3.zero; int living = 0;
                            // The anchor averages the lifted positions of living members, and its
                            // height is the tallest member top plus head height. maximumVisibility
                            // takes the strongest recent-damage fade among them.
                            if (defender.Members != null) foreach (MemberCombatState member in defender.Members) { if (member.Alive) maximumVisibility = Mathf.Max(maximumVisibility, presentation.DamageVisibility(member.Id)); if (member.Alive) { Vector3 memberTop = presentation.PresentationPosition(member.Id, member.Position) + Vector3.up * presentation.FriendlyBodyLift(defender.Squad.Kind, member); center += memberTop; living++; topY = Mathf.Max(topY, memberTop.y + presentation.HeadHeight(defender.Squad.Kind, defender.Squad.Star)); } }
                            // With no living members, the squad position and head height are used
                            // instead; otherwise the summed position is divided into an average.
                            if (living == 0) { center = defender.Position; topY = center.y + presentation.HeadHeight(defender.Squad.Kind, defender.Squad.Star); } else center /= living;
                            // Health ratios divide by at least 1 so a zero maximum cannot divide
                            // by zero. The squad strip appears only when zoomed out past size 20,
                            // and only when inspected, recently damaged or shielded. Inspected and
                            // shielded squads draw at full opacity.
                            FieldRank(new Vector3(center.x, topY, center.z), defender.Squad.Star, false, defender.Health / Mathf.Max(1f, defender.MaxHealth), defender.Alive && view.orthographicSize > 20f && (inspected || maximumVisibility > 0f || shieldHealth0 > 0f), inspected || shieldHealth0 > 0f ? 1f : maximumVisibility, inspected, shieldHealth0 / Mathf.Max(1f, defender.MaxHealth), shieldUntil0);
                            // At size 20 or below, per-member strips replace the squad strip.
                            if (view.orthographicSize <= 20f && defender.Members != null) foreach (MemberCombatState member in defender.Members)
                                {
                                    float shieldHealth = ActiveFriendlyShield(member, Battle.Elapsed);
                                    if (!member.Alive || !(inspected || shieldHealth > 0f || presentation.RecentlyDamaged(member.Id))) continue;
                                    Vector3 memberScreen = view.WorldToScreenPoint(presentation.PresentationPosition(member.Id, member.Position) + Vector3.up * (presentation.HeadHeight(defender.Squad.Kind, defender.Squad.Star) + presentation.FriendlyBodyLift(defender.Squad.Kind, member)));
                                    // A z of 0 or less means the point is behind the camera, so it
                                    // is skipped along with points outside the visible world area.
                                    float memberX = memberScreen.x * 1600 / Screen.width, memberY = (Screen.height - memberScreen.y) * 1000 / Screen.height; if (memberScreen.z <= 0 || !WorldLabelVisible(new Vector2(memberX, memberY))) continue;
                                    bool memberShown = DrawHealthStrip(memberX, memberY, 26, member.Health / Mathf.Max(1f, member.MaxHealth), false, inspected || shieldHealth > 0f ? 1f : presentation.DamageVisibility(member.Id), inspected, shieldHealth / Mathf.Max(1f, member.MaxHealth), FriendlyShieldPulse(member, Battle.Elapsed));
                                    // For inspected squads, a 1-pixel blue mana line under the
                                    // strip shows 24 × mana ratio pixels.
                                    if (inspected && memberShown) Fill(new Rect(memberX - 12, memberY - 3, 24 * Mathf.Clamp01(member.Mana / Mathf.Max(1f, member.MaxMana)), 1), new Color(0.32f, 0.65f, 1f));
                                }
                        }
                    }
                }
                // Collects the screen positions of visible non-contract enemies with 2 or more
                // stars, so FieldRank can later ask Allows whether each enemy's star badge may be
                // drawn.
                enemyRankClarity.Begin();
                foreach (EnemyState enemy in Battle.Enemies)
                {
                    if (enemy.Star < 2 || enemy.ContractWave > 0 || !enemy.Alive || enemy.Burrowed || enemy.ShadowConcealed || !FogOfWarPresentation.IsVisible(enemy.Position)) continue;
                    // Presentation ids for enemies are −Id − 1, so enemy 0 maps to −1 and enemy 5
                    // to −6.
                    Vector3 enemyScreen = view.WorldToScreenPoint(presentation.PresentationPosition(-enemy.Id - 1, enemy.Position) + Vector3.up * presentation.HeadHeight(enemy.Kind, enemy.Star));
                    Vector2 enemyUi = new Vector2(enemyScreen.x * 1600 / Screen.width, (Screen.height - enemyScreen.y) * 1000 / Screen.height);
                    if (enemyScreen.z > 0 && WorldLabelVisible(enemyUi)) enemyRankClarity.Record(enemyUi, enemy.Star);
                }
                enemyRankClarity.Finish();
                // Two passes draw the inspected enemy first and all others second, giving the
                // inspected enemy first claim on strip space.
                for (int priority = 0; priority < 2; priority++) foreach (EnemyState enemy in Battle.Enemies)
                    {
                        if (!enemy.Alive || enemy.Burrowed || enemy.ShadowConcealed || !FogOfWarPresentation.IsVisible(enemy.Position)) continue;
                        bool isInspected = !help && enemy.Id == inspectedEnemy; if (isInspected != (priority == 0)) continue;
                        if (isInspected)
                        {
                            DefenseClass defense = CombatMatchups.EnemyDefense(enemy.Kind);
                            // The tooltip begins with the name, a star string of length Star, and
                            // the defense class label and hint; the conditional lines below then
                            // append to it.
                            displayTooltip = EnemyDisplayName(enemy.Kind) + " · " + new string('★', enemy.Star) + "\n" + CombatMatchups.DefenseLabel(defense).ToUpperInvariant() + "\n" + CombatMatchups.DefenseHint(defense);
                            // The Death Knight uses its own long description; other kinds take
                            // their hint from the simulation, and an empty hint is skipped.
                            string hint = enemy.Kind == EnemyKind.DeathKnight
                                ? "Necromantic commander: channels for 4 seconds to raise up to eight nearby fallen skeletons at 55% health. Rumbling bones warn of the ritual; kill or stun the knight to cancel it. Each skeleton can be raised once. Drains nearby troops to restore its own health; interrupt its visible Death Coil wind-up. Coils briefly frighten non-holy troops. Paladins, Dawn Knights, Sun Templars and Battle Clerics resist fear; magic and anti-heal break its armor and sustain." : BattleSimulation.CreatureThreatHint(enemy.Kind);
                            if (!string.IsNullOrEmpty(hint)) displayTooltip += "\n" + hint;
                            if (enemy.Kind == EnemyKind.TimberSiegeTank) displayTooltip += "\nMarks ground-based firing nests before launching a slow cannonball. Move out of the marked circle or stun the gun before release.";
                            // The shield line appears only while shield HP is positive and the
                            // shield has not expired.
                            if (enemy.EnemyShieldHealth > 0 && enemy.EnemyShieldUntil > Battle.Elapsed) displayTooltip += "\nSHIELD WALL: " + Mathf.CeilToInt(enemy.EnemyShieldHealth) + " shield HP";
                            if (BattleSimulation.PhalanxCanopyActive(enemy, Battle.Elapsed))
                                displayTooltip += "\nSHIELD CANOPY: nearby ground allies take " + (BattleSimulation.PhalanxCoverReduction(enemy.Star) * 100f).ToString("0") + "% less damage from arrows and light bombs within 5.5m. Mortars, cannonballs, magic and ground mines bypass; heavy artillery also ignores frontal shields and shield HP. Melee, stuns and engineer drills break guard. Only the strongest cover applies.";
                            if (enemy.Kind == EnemyKind.OrcShaman) displayTooltip += "\nRanged caster: holds back and fires three shadow bolts per volley, reaching hilltop troops and aircraft within " + 10.5f.ToString("0") + "m. Heals wounded Orcs and shield guards between attacks. Interrupt its wind-up or reach the back line.";
                            // Burn and exposed lines show the remaining seconds to one decimal
                            // place.
                            if (enemy.BurnUntil > Battle.Elapsed)
                                displayTooltip += "\nBURNING · " + (enemy.BurnUntil - Battle.Elapsed).ToString("0.0") + "s. Flaming Volley burns do not stack.";
                            if (enemy.WeakpointUntil > Battle.Elapsed)
                                displayTooltip += "\nEXPOSED · +" + (enemy.WeakpointDamageBonus * 100f).ToString("0") + "% damage from every commander for " + (enemy.WeakpointUntil - Battle.Elapsed).ToString("0.0") + "s.";
                        }
                        var contract = enemy.ContractWave > 0;
                        // Contract enemies, those with ContractWave above 0, always draw at full
                        // visibility, as does the inspected enemy. Others fade with recent damage.
                        float maximumVisibility = isInspected || contract ? 1f : presentation.DamageVisibility(-enemy.Id - 1);
                        // The anchor height is multiplied by ContractScale, floored at 1, so
                        // scaled-up contract enemies get their badge above the head. Stars show
                        // for 2★ and above and for every contract enemy.
                        FieldRank(presentation.PresentationPosition(-enemy.Id - 1, enemy.Position) + Vector3.up * presentation.HeadHeight(enemy.Kind, enemy.Star) * Mathf.Max(1f, enemy.ContractScale), enemy.Star, true, enemy.Health / Mathf.Max(1f, enemy.MaxHealth), maximumVisibility > 0f, maximumVisibility, isInspected || contract, 0, 0, enemy.Star > 1 || contract);
                    }
                return;
            }
            // Outside combat, deployed squads get a star badge only, with no health strip.
            foreach (SquadState squad in Council.DeployedSquads())
            {
                Vector3 squadAnchor = Map.GetSquadPosition(squad) + Vector3.up * presentation.HeadHeight(squad.Kind, squad.Star);
                bool squadInspected = !help && !claritySettings && (squad.Id == hover || squad.Id == selected);
                // With showHealth false, FieldRank returns true only for an inspected squad whose
                // badge was actually placed. The local commander's own squads then get a fusion
                // glow around that badge rect.
                if (FieldRank(squadAnchor, squad.Star, false, 1, false, 1, squadInspected, 0, 0)) if (squad.Owner == active) { Vector3 focusedScreen = view.WorldToScreenPoint(squadAnchor); DrawFusionGlow(WorldRankRect(focusedScreen.x * 1600 / Screen.width, (Screen.height - focusedScreen.y) * 1000 / Screen.height, squad.Star), squad.Id); }
            }
        }

        /// <summary>
        /// The badge is 16 wide for 1★, 24 for 2★ and 32 for 3★; the clamp keeps any other star
        /// count within that range. It sits 25 canvas units above the anchor.
        /// </summary>
        static Rect WorldRankRect(float x, float y, int star) { float width = 8 + 8 * Mathf.Clamp(star, 1, 3); return new Rect(x - width * 0.5f, y - 25f, width, 12f); }
        bool FieldRank(Vector3 position, int star, bool enemy, float health, bool showHealth, float visibility = 1f, bool inspected = false, float shieldRatio = 0f, float shieldPulse = 0f, bool showStars = false)
        {
            // Returns false without drawing when nothing is requested, when the point is behind
            // the camera, or when it falls outside the visible world area.
            if (!inspected && !showHealth && !showStars) return false; Vector3 screen = view.WorldToScreenPoint(position); if (screen.z <= 0) return false; float x = screen.x * 1600 / Screen.width, y = (Screen.height - screen.y) * 1000 / Screen.height; if (!WorldLabelVisible(new Vector2(x, y))) return false;
            // Enemies use orange tones and friendlies use pale blue, while 3★ units get a brighter
            // accent in each palette.
            Rect badge = WorldRankRect(x, y, star); Color color = enemy ? star == 3 ? new Color(1, 0.45f, 0.27f) : new Color(0.91f, 0.64f, 0.49f) : star == 3 ? new Color(1, 0.8f, 0.34f) : new Color(0.83f, 0.92f, 1);
            // Because && binds tighter than ||, the badge draws when inspected, or when stars are
            // requested and the unit is friendly or clarity allows that enemy position.
            if (inspected || showStars && (!enemy || enemyRankClarity.Allows(new Vector2(x, y), star)))
            {
                Fill(badge, new Color(0.025f, 0.038f, 0.043f, 0.78f)); Label(badge, star >= 3 ? "★★★" : star == 2 ? "★★" : "★", rankBadge, color);
            }
            if (showHealth)
            {
                bool shown = DrawHealthStrip(x, y, enemy ? 22 : 28, health, enemy, visibility, inspected, shieldRatio, shieldPulse);
                // For units that are not inspected, the result reports whether the strip was
                // actually drawn; inspected units always report true.
                if (!inspected) return shown;
            }
            return true;
        }
        bool DrawHealthStrip(float x, float y, float width, float health, bool enemy, float visibility, bool inspected, float shieldRatio = 0f, float shieldPulse = 0f)
        {
            // Grey marks a friendly strip carrying shield; such strips are counted against the
            // separate shield-bar cap.
            bool grey = !enemy && shieldRatio > 0f;
            // Enemy strips cap at 12, plain friendly strips at 10, and shielded friendly strips at
            // MaxFriendlyShieldBars. Inspected units bypass all caps, as do zero-health units,
            // which are rejected earlier.
            if (visibility <= 0f || health <= 0 || !inspected && (enemy ? enemyHealthShown >= 12 : grey ? friendlyShieldBarsShown >= MaxFriendlyShieldBars : friendlyHealthShown >= 10))
                return false;
            // ShieldBarMetrics returns the final bar width in x, the health fill fraction in y and
            // the shield fraction in z. Enemies pass a shield of 0.
            Vector3 shieldMetrics = ShieldBarMetrics(width, health, enemy ? 0f : shieldRatio);
            width = shieldMetrics.x;
            // The exclusion rect pads the 4-pixel bar by 3 on each side and a little more below,
            // and is used for overlap checks.
            Rect bar = new Rect(x - width * 0.5f, y - 9, width, 4), exclusion = new Rect(bar.x - 3, bar.y - 3, bar.width + 6, bar.height + 7);
            // Non-inspected strips that overlap an earlier strip are dropped. Inspected strips are
            // always drawn, but they are still recorded so later strips avoid them.
            if (!inspected) foreach (Rect occupied in healthRects) if (occupied.Overlaps(exclusion)) return false;
            healthRects.Add(exclusion);
            if (enemy) enemyHealthShown++; else { friendlyHealthShown++; if (grey) friendlyShieldBarsShown++; }
            // Friendly health turns orange below 35%. Visibility scales both the backing alpha and
            // the fill alpha.
            Fill(bar, new Color(0.02f, 0.03f, 0.035f, 0.68f * visibility)); Color color = enemy ? new Color(0.9f, 0.28f, 0.2f) : health < 0.35f ? new Color(1, 0.62f, 0.22f) : new Color(0.35f, 0.85f, 0.47f); color.a = visibility;
            // The fill spans the bar minus a 1-pixel border on each side.
            float fillWidth = (width - 2) * shieldMetrics.y;
            Fill(new Rect(bar.x + 1, bar.y + 1, fillWidth, 2), color);
            // The grey shield segment starts where health ends and takes the z fraction of the
            // inner width.
            if (grey) DrawGreyShield(new Rect(bar.x + 1f + fillWidth, bar.y + 1, (width - 2) * shieldMetrics.z, 2), shieldPulse, visibility);
            return true;
        }
    }
}
