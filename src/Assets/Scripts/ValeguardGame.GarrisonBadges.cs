/*
 * Draws the garrison outpost badges over the world during the council and combat phases, and
 * records their hit rects and hover state. A later hover banner reads that hover state, and the
 * team-ping pointer check reads the rects, so each sees what the most recent badge pass left
 * behind. It also runs the pre-match lookout camera and its atmosphere. It saves the camera
 * settings when the menu view begins and restores them when a match starts. Team pings are sent on
 * Alt+left-click, and their markers are clamped to an inset track at the viewport edge. GUI work
 * uses a 1600x1000 canvas with a top-left origin, converted from screen pixels.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        private void DrawGarrisonBadges()
        {
            // Both are reset on every call, even when the phase check below returns early, so a
            // fort hovered or drawn last frame never lingers in the banner or in the ping
            // blocking.
            hoveredGarrison = null;
            outpostUiRects.Clear();
            bool menu = Council.Phase == Phase.Council;
            if (!menu && Council.Phase != Phase.Combat)
            {
                return;
            }
            // Minimal mode draws only the badge, glyph and council status text. It skips the
            // pulse, meters, hover ring, banner state and every click handler.
            bool minimal = hideHud && CanHideHud;
            ForwardOutpostState[] states = GarrisonStates();
            if (states == null)
            {
                return;
            }
            foreach (ForwardOutpostState state in states)
            {
                // Outposts unlock by wave; a null entry or one whose UnlockWave is still ahead
                // draws nothing and registers no rect.
                if (state == null || Council.Wave < state.UnlockWave)
                {
                    continue;
                }
                Vector3 basePosition = state.Position;
                // The badge height offset is measured from the terrain under the outpost, not from
                // whatever height the stored position carries.
                basePosition.y = Map.GroundHeight(basePosition);
                Vector3 screen = view.WorldToScreenPoint(
                    basePosition + Vector3.up * GarrisonPresentation.BadgeHeight(state));
                // Unity screen y grows upward, so it is flipped and both axes are scaled to the
                // canvas. For example, on a 1920x1080 screen, pixel (960, 540) maps to canvas
                // point (800, 500).
                Vector2 point = new Vector2(
                    screen.x * 1600f / Screen.width,
                    (Screen.height - screen.y) * 1000f / Screen.height);
                // When minimal, the badge only needs to lie 8 units inside the canvas edges;
                // otherwise WorldLabelVisible decides.
                bool visible = minimal ? new Rect(8f, 8f, 1584f, 984f).Contains(point)
                    : WorldLabelVisible(point);
                // A z of zero or less means the point is behind the camera, where the projected
                // x/y would be mirrored and misleading.
                if (screen.z <= 0f || !visible)
                {
                    continue;
                }
                Vector3 footScreen = view.WorldToScreenPoint(basePosition);
                float footY = (Screen.height - footScreen.y) * 1000f / Screen.height;
                // The hover area runs from just above the badge down past the outpost's foot and
                // is at least 28 high. For example, point.y 300 and footY 360 give height max(28,
                // 74) = 74, covering y 287 to 361.
                Rect hover = new Rect(point.x - 23f, point.y - 13f,
                    46f, Mathf.Max(28f, footY - point.y + 14f));
                bool hovered = hover.Contains(Event.current.mousePosition);
                int guards = state.GuardingSquads;
                int types = state.DistinctTypes;
                // In council the guard count is recomputed from live squad positions. It counts
                // each placed squad (Slot 0 or more) of an active player within 28 flat units of
                // the outpost.
                if (menu)
                {
                    guards = 0;
                    ulong menuKinds = 0ul;
                    foreach (CommanderState player in Council.Players)
                    {
                        if (!player.IsActive)
                        {
                            continue;
                        }
                        foreach (SquadState squad in player.Squads)
                        {
                            if (squad.Slot < 0)
                            {
                                continue;
                            }
                            if (BattleSimulation.FlatDistance(Map.GetSquadPosition(squad), state.Position)
                                <= 28f)
                            {
                                guards++;
                                menuKinds |= 1ul << (int)squad.Kind;
                            }
                        }
                    }
                    types = 0;
                    while (menuKinds != 0ul)
                    {
                        menuKinds &= menuKinds - 1ul;
                        types++;
                    }
                }
                // Building means progress has started but the fort is neither finished nor ruined.
                bool buildingNow = !state.Built && !state.Destroyed &&
                    state.BuildProgress > 0f;
                // Shows the repair meter in combat only, while the fort is below full health and
                // was damaged within the last 5 seconds of battle time.
                bool repairingNow = !menu && state.Health < state.MaxHealth &&
                    Battle.Elapsed - state.LastDamagedAt < 5f;
                // Colour priority is ruined (dim), then contested (orange), then built (teal),
                // then unbuilt (gold); the same colour tints the glyph and the integrity bars.
                Color stateColor = state.Destroyed ? dim :
                    state.Contested ? new Color(0.96f, 0.48f, 0.32f) :
                    state.Built ? teal : gold;
                float outpostBadgeTop = point.y - 15f;
                // In council the badge is 43 tall instead of 30 to hold the status label drawn 23
                // units below its top.
                Rect outpostBadge = new Rect(point.x - 14f, outpostBadgeTop, 28f, menu ? 43f : 30f);
                if (!minimal)
                {
                    DrawForwardBasePulse(state, outpostBadge);
                }
                // Every drawn badge is registered so that TeamPingPointerAllowed refuses pings
                // aimed through it.
                outpostUiRects.Add(outpostBadge);
                Fill(outpostBadge, new Color(0.025f, 0.04f, 0.045f, 0.84f));
                Glyph(new Rect(outpostBadge.x + 4f, outpostBadge.y + 3f, 20f, 20f),
                    UiGlyphs.Get("outpost"), stateColor);
                // Cannon control exists only in combat, for a built, targetable fort at upgrade
                // level 2 or above. Its whole hover column then blocks pings too.
                if (!menu && !minimal && state.Built && state.Targetable && state.UpgradeLevel >= 2)
                {
                    outpostUiRects.Add(hover);
                    // The selected cannon gets a 2-unit gold frame built from four strips around
                    // the badge.
                    if (selectedCannonGarrison == state.Id)
                    {
                        Fill(new Rect(outpostBadge.x - 2f, outpostBadge.y - 2f,
                            outpostBadge.width + 4f, 2f), gold);
                        Fill(new Rect(outpostBadge.x - 2f, outpostBadge.yMax,
                            outpostBadge.width + 4f, 2f), gold);
                        Fill(new Rect(outpostBadge.x - 2f, outpostBadge.y,
                            2f, outpostBadge.height), gold);
                        Fill(new Rect(outpostBadge.xMax, outpostBadge.y,
                            2f, outpostBadge.height), gold);
                    }
                    // An Alt-held click is left to the ping handler. A plain left press inside the
                    // hover area selects this cannon and clears squad selection. Setting
                    // clarityBlockFrame to next frame makes the ping check reject this frame and
                    // the next, and Use() stops later GUI controls from reacting to the same
                    // press.
                    if (CombatUiAvailable && !TeamPingModifier && GUI.enabled
                        && Event.current.type == EventType.MouseDown
                        && Event.current.button == 0 && hover.Contains(Event.current.mousePosition))
                    {
                        selectedCannonGarrison = state.Id;
                        selected = -1;
                        clarityBlockFrame = Time.frameCount + 1;
                        Event.current.Use();
                    }
                }
                if (menu)
                {
                    GUIStyle status = new GUIStyle(tiny) { alignment = TextAnchor.MiddleCenter };
                    // Shows ON once built, otherwise guards capped at 2. For example, 3 nearby
                    // squads show "2/2" in teal, and 1 shows "1/2" in gold.
                    Label(new Rect(outpostBadge.x, outpostBadge.y + 23f, outpostBadge.width, 17f),
                        state.Built ? "ON" : Mathf.Min(guards, 2).ToString() + "/2",
                        status, state.Built || guards >= 2 ? teal : gold);
                    if (!minimal)
                    {
                        outpostUiRects.Add(hover);
                        bool commandClicked = false;
                        // The upgrade button is offered only for an intact, standing, built fort
                        // whose level is still below 2.
                        if (state.Built && !state.Destroyed && state.Health > 0f &&
                            state.UpgradeLevel < 2)
                        {
                            Rect button = new Rect(outpostBadge.xMax + 6f, outpostBadge.y + 2f,
                                104f, 28f);
                            // The button is placed to the right of the badge first and flips to
                            // the left side if its right end is off the visible label area. It is
                            // drawn only if both ends are visible after that.
                            if (!WorldLabelVisible(new Vector2(button.xMax, button.center.y)))
                            {
                                button.x = outpostBadge.x - button.width - 6f;
                            }
                            if (WorldLabelVisible(new Vector2(button.x, button.center.y)) &&
                                WorldLabelVisible(new Vector2(button.xMax, button.center.y)))
                            {
                                outpostUiRects.Add(button);
                                commandClicked = Button(button, "UPGRADE", true, true, UiGlyphs.Get("plus"));
                                // Hovering the button counts as hovering the fort, so the banner
                                // and range ring stay up while the pointer moves onto it.
                                hovered = hovered || button.Contains(Event.current.mousePosition);
                            }
                        }
                        // Either the button or a left press on the fort toggles the upgrade panel
                        // for this fort; clicking the same fort again sets the selection back to
                        // -1.
                        if (commandClicked || (GUI.enabled && Event.current.type == EventType.MouseDown
                            && Event.current.button == 0 && hover.Contains(Event.current.mousePosition)))
                        {
                            selectedUpgradeGarrison = selectedUpgradeGarrison == state.Id
                                ? -1 : state.Id;
                            clarityBlockFrame = Time.frameCount + 1;
                            Event.current.Use();
                        }
                    }
                }
                if (!minimal)
                {
                    // Built forts use their health fraction, with zero MaxHealth treated as empty
                    // to avoid dividing by zero. Unbuilt forts use build progress over a 30-second
                    // build, so 12 seconds gives 0.4. Clamp01 keeps the bars within their width.
                    float integrity = state.Built
                        ? state.MaxHealth > 0f ? state.Health / state.MaxHealth : 0f
                        : state.BuildProgress / 30f;
                    if (!state.Destroyed)
                    {
                        Fill(new Rect(outpostBadge.x + 3f, outpostBadge.yMax - 4f, 22f, 2f), line);
                        Fill(new Rect(outpostBadge.x + 3f, outpostBadge.yMax - 4f,
                            22f * Mathf.Clamp01(integrity), 2f), stateColor);
                    }
                    // The wider meter above the badge appears only while building, repairing, or
                    // hovering a built fort.
                    if (buildingNow || repairingNow || (hovered && state.Built))
                    {
                        Rect meter = new Rect(point.x - 27f, point.y - 22f, 54f, 5f);
                        Fill(meter, new Color(0.025f, 0.04f, 0.045f, 0.88f));
                        Fill(new Rect(meter.x + 1f, meter.y + 1f,
                            52f * Mathf.Clamp01(integrity), 3f), stateColor);
                        if (hovered)
                        {
                            Rect readout = new Rect(point.x - 72f, point.y - 43f, 144f, 18f);
                            // Built forts read out rounded-up HP; unbuilt ones read build seconds
                            // against the fixed 30.
                            string value = state.Built
                                ? Mathf.CeilToInt(state.Health) + " / " +
                                    Mathf.CeilToInt(state.MaxHealth) + " HP"
                                : Mathf.CeilToInt(state.BuildProgress) + " / " +
                                    30f.ToString("0") + "s";
                            Label(readout, value, tiny, white);
                        }
                    }
                    // The hover is saved for DrawGarrisonHoverBanner along with the guard count
                    // and cursor, and the generic tooltip is cleared so the two do not overlap.
                    if (hovered || outpostBadge.Contains(Event.current.mousePosition))
                    {
                        hoveredGarrison = state;
                        hoveredGarrisonGuards = guards;
                        garrisonHoverCursor = Event.current.mousePosition;
                        displayTooltip = null;
                        outpostRing.enabled = true;
                        // The ring traces the 28-unit guard radius used for counting builders, at
                        // 80 evenly spaced points each lifted 0.18 above the local ground.
                        for (int index = 0; index < 80; index++)
                        {
                            float angle = index * Mathf.PI * 2f / 80f;
                            Vector3 ringPosition = state.Position +
                                new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) *
                                28f;
                            ringPosition.y = Map.GroundHeight(ringPosition) + 0.18f;
                            outpostRing.SetPosition(index, ringPosition);
                        }
                    }
                }
            }
            // Drawn after every badge so it sits on top; the flag is true only in council outside
            // minimal mode.
            DrawGarrisonUpgradePanel(menu && !minimal);
        }

        /// <summary>
        /// Renders the detail card for the fort hoveredGarrison saved during the badge pass,
        /// positioned near the cursor recorded then.
        /// </summary>
        private void DrawGarrisonHoverBanner()
        {
            ForwardOutpostState state = hoveredGarrison;
            if (state == null || hideHud)
            {
                return;
            }
            bool menu = Council.Phase == Phase.Council;
            // While an upgrade panel is open, the banner is suppressed when the cursor is inside
            // that panel so the card does not cover it.
            if (selectedUpgradeGarrison >= 0 && garrisonUpgradeBounds.Contains(garrisonHoverCursor))
            {
                return;
            }
            // Conditions are checked in priority order: ruined, contested, built, too few
            // builders, then ready to build in council or build progress in combat.
            string condition = state.Destroyed ? "RUINED · REBUILD NEXT WAVE" :
                state.Contested ? "UNDER ATTACK" :
                state.Built ? ForwardOutposts.EquipmentName(state.UpgradeLevel).ToUpperInvariant() :
                hoveredGarrisonGuards < 2 ? "AWAITING TWO SQUADS" :
                menu ? "READY TO BUILD" : "BUILDING · " +
                    Mathf.CeilToInt(state.BuildProgress) + " / " +
                    30f.ToString("0") + "s";
            string work = state.Built && !state.Destroyed
                ? ForwardOutposts.EquipmentHint(state.UpgradeLevel) :
                "Any two squads build in " + 30f.ToString("0") +
                " game seconds. Work pauses without guards or while contested.";
            float width = 338f;
            // Text heights are measured with the small style at the 338-unit text width, so the
            // card grows to fit wrapped lines.
            float workHeight = small.CalcHeight(new GUIContent(work), width);
            const string quietRule = "Each surviving built fort pays every commander the full reward, " +
                "even on a quiet approach. Two squads are needed only to build or rebuild. " +
                "Weapons and income continue after they leave.";
            float quietHeight = small.CalcHeight(new GUIContent(quietRule), width);
            bool cannonHint = !menu && state.Built && state.Targetable &&
                state.UpgradeLevel >= 2;
            // The fixed 166 covers title, status and reward rows, and 24 more is added for the
            // bottom hint line. For example, a work height of 36 and a rule height of 54 in
            // council give 280.
            float height = 166f + workHeight + quietHeight + (menu || cannonHint
                ? 24 : 0);
            float x = garrisonHoverCursor.x + 20f;
            float y = garrisonHoverCursor.y + 18f;
            // The card starts 20 right and 18 below the cursor. It flips to the left when its 366
            // width would pass 1592 (8 short of the canvas edge) and flips above when its bottom
            // would pass 990.
            if (x + 366f > 1592f)
            {
                x = garrisonHoverCursor.x - 366f - 20f;
            }
            if (y + height > 990f)
            {
                y = garrisonHoverCursor.y - height - 14f;
            }
            // The final clamp keeps x between 8 and 1226 (1600 minus 366 minus 8) and keeps the
            // top at or below 58.
            Rect panel = new Rect(Mathf.Clamp(x, 8f, 1226f), Mathf.Clamp(y, 58f, 990f - height), 366f, height);
            // The translucent black fill offset by (4, 5) acts as a drop shadow behind the panel.
            Fill(new Rect(panel.x + 4f, panel.y + 5f, panel.width, height), new Color(0f, 0f, 0f, 0.24f));
            Panel(panel);
            Color accent = state.Destroyed ? dim : state.Contested ? new Color(0.96f, 0.48f, 0.32f) : gold;
            Fill(new Rect(panel.x, panel.y, panel.width, 2f), accent);
            Glyph(new Rect(panel.x + 14f, panel.y + 12f, 23f, 25f), UiGlyphs.Get("outpost"), accent);
            Label(new Rect(panel.x + 46f, panel.y + 10f, 306f, 26f), state.Name.ToUpperInvariant(), cardTitle, gold);
            Label(new Rect(panel.x + 46f, panel.y + 37f, 306f, 22f), condition, small, state.Contested ? accent : teal);
            float row = panel.y + 65f;
            Label(new Rect(panel.x + 14f, row, width, 22f),
                state.Built ? "ACTIVE · NEARBY " + hoveredGarrisonGuards + " SQUADS" :
                    "BUILDERS " + hoveredGarrisonGuards + " / 2 SQUADS · " +
                    28f.ToString("0") + "m",
                small, state.Built || hoveredGarrisonGuards >= 2 ? teal : white);
            Label(new Rect(panel.x + 14f, row + 23f, width, 21f),
                "DEFENSE  " + Mathf.CeilToInt(state.Health) + " / " + Mathf.CeilToInt(state.MaxHealth) + " HP", small, dim);
            row += 47f;
            Label(new Rect(panel.x + 14f, row, width, workHeight), work, small, white);
            row += workHeight + 8f;
            Fill(new Rect(panel.x + 14f, row, width, 1f), line);
            row += 7f;
            // Rewards are split by the battle's wave player count during combat, or by the
            // council's active player count otherwise.
            int activeCommanders = !menu && Battle != null ? Battle.WavePlayers : Council.ActivePlayerCount;
            Label(new Rect(panel.x + 14f, row, 92f, 22f), "WAVE END", small, dim);
            GoldAmount(new Rect(panel.x + 106f, row, 73f, 22f),
                "+" + ForwardOutposts.GoldPerCommander(state, activeCommanders),
                small, gold, 16f);
            Label(new Rect(panel.x + 187f, row, 165f, 22f),
                "+" + state.Xp + " XP EACH", small, white);
            row += 25f;
            Label(new Rect(panel.x + 14f, row, width, quietHeight), quietRule,
                small, dim);
            row += quietHeight + 6f;
            if (menu)
            {
                bool upgradeable = state.Built && !state.Destroyed && state.UpgradeLevel < 2;
                Label(new Rect(panel.x + 14f, row, width, 20f),
                    upgradeable
                        ? "Click UPGRADE or the fort to improve its defenses."
                        : "Click the fort to inspect its defenses and upgrades.",
                    tiny, gold);
            }
            else if (cannonHint)
            {
                Label(new Rect(panel.x + 14f, row, width, 20f),
                    "Select this cannon, then right-click an enemy or ground.", tiny, gold);
            }
        }

        /// <summary>
        /// The atmosphere object is created once, on the first tick before an online match starts,
        /// and ticked each frame. Once the match has started it is suspended on every call instead.
        /// </summary>
        private void UpdateMenuAtmosphere()
        {
            if (view == null || Online == null)
            {
                return;
            }
            if (Online.Started)
            {
                menuAtmosphere?.Suspend();
                return;
            }
            if (menuAtmosphere == null)
            {
                menuAtmosphere = new MenuLookoutAtmosphere(view, timeOfDay);
            }
            menuAtmosphere.Tick();
        }

        /// <summary>
        /// Gives a slow drift around the lookout origin: up to ±1.6 on x, ±0.12 on y, and z between
        /// -0.5 and 0. At zero elapsed every term is 0, so the camera starts exactly on the origin.
        /// NaN, infinite or negative time is treated as 0.
        /// </summary>
        public static Vector3 MenuCameraOffset(float elapsed)
        {
            float time = float.IsFinite(elapsed) ? Mathf.Max(0f, elapsed) : 0f;
            return new Vector3(
                1.6f * Mathf.Sin(time * 0.025f),
                0.12f * Mathf.Sin(time * 0.019f),
                0.25f * (Mathf.Cos(time * 0.021f) - 1f));
        }

        /// <summary>
        /// Unity's boolean check on the camera also rejects a destroyed one. The camera is forced
        /// to a perspective, non-physical lens with a fixed tilt and heading, so the lookout looks
        /// the same whatever state it was in before.
        /// </summary>
        public static void ApplyMenuLookout(Camera camera, float elapsed)
        {
            if (!camera)
            {
                return;
            }
            Vector3 position = MenuLookoutOrigin + MenuCameraOffset(elapsed);
            Quaternion rotation = Quaternion.Euler(32.85001f, 181.60245f, 0f);
            camera.usePhysicalProperties = false;
            camera.lensShift = Vector2.zero;
            camera.orthographic = false;
            camera.fieldOfView = MenuLookoutFieldOfView;
            camera.nearClipPlane = 0.15f;
            camera.farClipPlane = 750f;
            camera.transform.SetPositionAndRotation(position, rotation);
        }
        private void PositionMenuCamera()
        {
            ApplyMenuLookout(view, menuCameraElapsed);
        }

        /// <summary>
        /// Entering the menu view saves the camera settings once, and starting a match restores
        /// them. Orthographic is not saved; it is set true on restore.
        /// </summary>
        private void UpdateMenuCamera(bool matchStarted, float now)
        {
            if (!view || Map == null)
            {
                return;
            }
            if (!matchStarted)
            {
                if (!menuCameraActive)
                {
                    // Saved only on the first menu frame, so the lookout's own settings are never
                    // captured as the in-game values.
                    menuSavedFieldOfView = view.fieldOfView;
                    menuSavedNearClip = view.nearClipPlane;
                    menuSavedFarClip = view.farClipPlane;
                    menuSavedLensShift = view.lensShift;
                    menuSavedPhysicalCamera = view.usePhysicalProperties;
                    menuCameraActive = true;
                    menuCameraBegan = now;
                    // Any drag pan in progress is dropped on both transitions so it does not
                    // continue under the other camera mode.
                    dragPanning = false;
                }
                // Elapsed time counts from when the menu view began, so the drift restarts from
                // zero each time the menu is re-entered.
                menuCameraElapsed = Mathf.Max(0f, now - menuCameraBegan);
                PositionMenuCamera();
                return;
            }
            if (menuCameraActive)
            {
                menuCameraActive = false;
                dragPanning = false;
                view.fieldOfView = menuSavedFieldOfView;
                view.nearClipPlane = menuSavedNearClip;
                view.farClipPlane = menuSavedFarClip;
                view.usePhysicalProperties = menuSavedPhysicalCamera;
                view.lensShift = menuSavedLensShift;
                view.orthographic = true;
                // After the restore, the orthographic view is recentred on the frontier.
                FocusFrontier(36f);
            }
        }

        private bool TeamPingModifier
        {
            get
            {
                return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            }
        }

        private void UpdateTeamPings()
        {
            if (Online == null) return;
            // Gain is reapplied every frame so volume or mute changes take effect on an existing
            // source.
            if (teamPingAudio) ValeguardAudioSettings.ApplySfxGain(teamPingAudio, 0.16f, muted);
            // A rise in the accepted count plays a cue, while a drop only resyncs the stored
            // count. Either way the cue plays at most once every 0.7 unscaled seconds.
            if (Online.Pings.AcceptedCount != heardTeamPings)
            {
                bool sound = Online.Pings.AcceptedCount > heardTeamPings;
                heardTeamPings = Online.Pings.AcceptedCount;
                if (sound && Online.Started && Time.unscaledTime >= nextPingSoundAt)
                {
                    nextPingSoundAt = Time.unscaledTime + 0.7f;
                    // The 2D, pitched-up source and its clip are created lazily on the first cue
                    // that plays.
                    if (!teamPingAudio)
                    {
                        teamPingAudio = gameObject.AddComponent<AudioSource>();
                        teamPingAudio.playOnAwake = false;
                        teamPingAudio.spatialBlend = 0f;
                        teamPingAudio.pitch = 1.8f;
                        teamPingClip = Resources.Load<AudioClip>("Audio/Shield0");
                    }
                    ValeguardAudioSettings.ApplySfxGain(teamPingAudio, 0.16f, muted);
                    if (teamPingClip) teamPingAudio.PlayOneShot(teamPingClip);
                }
            }
            // A local ping needs Alt plus a left press, an expired local cooldown, and a pointer
            // spot that the gating check accepts.
            if (!TeamPingModifier || !Input.GetMouseButtonDown(0)
                || Time.unscaledTime < nextLocalPingAt || !TeamPingPointerAllowed())
            {
                return;
            }
            // Cancelling the drag and previews keeps the same click from also acting as a
            // deployment or placement.
            deploymentDrag.Cancel();
            hasPlacement = hasFlagPreview = false;
            Vector2 point = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Targets are tried in order: a hovered field squad (type 1), then an enemy near the
            // cursor ray in combat (type 2), then the ground point (type 0).
            int squadId = HoveredFieldSquad(point);
            int enemyId = -1;
            if (squadId < 0 && Council.Phase == Phase.Combat)
            {
                Ray ray = view.ScreenPointToRay(Input.mousePosition);
                // World units per pixel for the orthographic camera, times 20 canvas units
                // converted to pixels. For example, orthographicSize 30, pixelHeight 1080 and
                // Screen.height 1080 give 60/1080 × 21.6 = 1.2 world units.
                float radius = view.orthographicSize * 2f / view.pixelHeight
                    * (20 * Screen.height / 1000f);
                // Starting from the squared radius means only enemies within that distance of the
                // ray can win.
                float best = radius * radius;
                foreach (EnemyState enemy in Battle.Enemies)
                {
                    // Dead, burrowed, concealed or fogged enemies cannot be pinged.
                    if (!enemy.Alive || enemy.Burrowed || enemy.ShadowConcealed ||
                        !FogOfWarPresentation.IsVisible(enemy.Position)) continue;
                    // The aim point sits at half the head height, scaled by at least 1, and is
                    // made relative to the ray origin.
                    Vector3 point3 = presentation.PresentationPosition(-enemy.Id - 1, enemy.Position) +
                        Vector3.up * presentation.HeadHeight(enemy.Kind, enemy.Star) *
                        Mathf.Max(1f, enemy.ContractScale) * 0.5f - ray.origin;
                    // Projecting onto the ray gives the distance along it; points behind the
                    // origin are skipped. The squared perpendicular offset then picks the closest
                    // enemy.
                    float distance = Vector3.Dot(point3, ray.direction);
                    if (distance <= 0f) continue;
                    float off = (point3 - ray.direction * distance).sqrMagnitude;
                    if (off < best) { best = off; enemyId = enemy.Id; }
                }
            }
            bool sent = false;
            if (squadId >= 0) sent = Online.Command("ping", 1, squadId, 0f, 0f, 0f);
            else if (enemyId >= 0) sent = Online.Command("ping", 2, enemyId, 0f, 0f, 0f);
            else
            {
                Vector3 ground;
                if (Map.TryPickGround(view.ScreenPointToRay(Input.mousePosition), out ground))
                    sent = Online.Command("ping", 0, -1, ground.x, ground.y, ground.z);
            }
            // The 1.1-second cooldown starts only when a command was actually sent.
            if (sent) nextLocalPingAt = Time.unscaledTime + 1.1f;
        }

        /// <summary>
        /// Decides whether the pointer may place a ping. It requires a live connected online
        /// session with a local slot, and the council or combat phase. It refuses while overlays
        /// are open or a block frame is pending, while the middle button is held, and over HUD
        /// areas such as the bottom strip in combat.
        /// </summary>
        private bool TeamPingPointerAllowed()
        {
            if (!Online.Started || Online.LocalSlot < 0 || Online.Relay == null || !Online.Relay.IsConnected)
            {
                return false;
            }
            if (Council.Phase != Phase.Council && Council.Phase != Phase.Combat)
            {
                return false;
            }
            if (debugWindow || help || soundSettings || claritySettings || UnitDetailsOpen || recapOpen
                || armyDrawer || Time.frameCount <= detailsBlockFrame
                || Time.frameCount <= clarityBlockFrame || Input.GetMouseButton(2)
                || !view.pixelRect.Contains(Input.mousePosition))
            {
                return false;
            }
            Vector2 point = new Vector2(Input.mousePosition.x * 1600f / Screen.width,
                (Screen.height - Input.mousePosition.y) * 1000f / Screen.height);
            // With the HUD hidden, only the fixed bottom-right rect is refused and every other
            // check is skipped.
            if (hideHud) return !new Rect(1406f, 950f, 176f, 34f).Contains(point);
            // Blueprint clicks select, place, or move squads on the active plane. Pings are for
            // visible shared battlefield locations, so they cannot hide behind that local UI.
            if (Council.Phase == Phase.Council && !PlanningMapPointerAllowed(point))
            {
                return false;
            }
            if (Council.Phase == Phase.Council && BountyContracts.IsMilestone(Council.Wave) && PlanningBossRect.Contains(point))
            {
                return false;
            }
            // The bar across the top is treated as UI only once the contract has moved past
            // offered or accepted.
            if (Council.Phase != Phase.Council && Battle.Contract != null
                && Battle.Contract.Status != BountyContractStatus.Offered
                && Battle.Contract.Status != BountyContractStatus.Accepted
                && new Rect(455f, 63f, 690f, 41f).Contains(point))
            {
                return false;
            }
            // These are the badge, hover and button rects collected by the most recent badge pass.
            foreach (Rect outpostUi in outpostUiRects)
            {
                if (outpostUi.Contains(point))
                {
                    return false;
                }
            }
            // These controls sit over playable ground. Yield so a ping cannot hide them or
            // self-target the squad/enemy under a command card or selector.
            if (Council.Phase != Phase.Council && selected >= 0 &&
                (CombatInspectionRect().Contains(point) || CombatControlsRect.Contains(point)))
            {
                return false;
            }
            if (Council.Phase != Phase.Council)
            {
                Rect command = new Rect(455, 906, 690, 82);
                if (command.Contains(point)) return false;
            }
            // Each formation marker button is 24 units square, drawn 23 right and 5 below the
            // marker's projected point and shifted 27 per offset step.
            foreach (FormationMarker marker in formationMarkers)
            {
                Vector3 item = view.WorldToScreenPoint(marker.Position + Vector3.up * 0.35f);
                if (item.z <= 0f) continue;
                Rect button = new Rect(item.x * 1600f / Screen.width + 23 + marker.Offset * 27,
                    (Screen.height - item.y) * 1000f / Screen.height + 5, 24, 24);
                if (button.Contains(point)) return false;
            }
            // In combat the canvas below y 920 is refused.
            return Council.Phase == Phase.Council || point.y <= 920f;
        }

        private Rect TeamPingViewport()
        {
            // GUI uses the window's top-left origin; the ping tracker must do the same.
            Rect pixels = view.pixelRect;
            // For example, a full 1920x1080 pixel rect maps to (0, 0, 1600, 1000).
            return new Rect(pixels.x * 1600f / Screen.width,
                (Screen.height - pixels.yMax) * 1000f / Screen.height,
                pixels.width * 1600f / Screen.width,
                pixels.height * 1000f / Screen.height);
        }

        /// <summary>
        /// The screen point must already be in the viewport's space. Points inside a track inset 30
        /// from each edge come back unchanged, with edge false. Points outside or behind the camera
        /// are pulled onto the track along the line from the centre.
        /// </summary>
        public static Vector2 TeamPingScreenPoint(Vector3 screen, Rect viewport, out bool edge)
        {
            Vector2 center = viewport.center;
            Vector2 offset = new Vector2(screen.x, screen.y) - center;
            // Projection mirrors points behind the camera, so the offset is flipped to point the
            // right way.
            if (screen.z <= 0f) offset = -offset;
            Vector2 halfTrack = new Vector2(Mathf.Max(1f, viewport.width * 0.5f - 30f),
                Mathf.Max(1f, viewport.height * 0.5f - 30f));
            // Scale is the factor that puts the offset on the track edge. For example, viewport
            // 1600x1000 and point (2000, 500) give offset (1200, 0) and scale 770/1200 ≈ 0.64,
            // placing the result at (1570, 500).
            float scale = Mathf.Min(halfTrack.x / Mathf.Max(0.001f, Mathf.Abs(offset.x)),
                halfTrack.y / Mathf.Max(0.001f, Mathf.Abs(offset.y)));
            edge = screen.z <= 0f || scale < 1f;
            // A point behind the camera and almost at the centre has no usable direction, so it
            // defaults to a unit up vector; the scale is then recomputed from the replaced offset.
            if (screen.z <= 0f && offset.sqrMagnitude < 1f) offset = Vector2.up;
            return center + offset * (edge ? Mathf.Min(halfTrack.x / Mathf.Max(0.001f, Mathf.Abs(offset.x)),
                halfTrack.y / Mathf.Max(0.001f, Mathf.Abs(offset.y))) : 1f);
        }
    }
}
