/*
 * Draws the host's playtest workshop, the forward-base unlock notice and its map highlights, the
 * fusion callouts, and the garrison upgrade panel. It also supplies the outpost states these
 * panels read. Debug and upgrade choices never change game state here; they go out as
 * Online.Command calls. Shared fields carry state between frames: the debug selections,
 * focusedForwardBase with its expiry time, and the lazily cached planningOutposts. GarrisonStates
 * returns the live battle outposts when a battle has any, and otherwise the planning sites built
 * from Map.
 */
using UnityEngine;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        void DrawDebugWindow()
        {
            // The workshop is drawn only while its window is open and this machine hosts a started
            // online session.
            if (!debugWindow || !Online.IsHost || !Online.Started) return;
            // Falls back to the local slot when the chosen commander is out of range or inactive;
            // the clamp maps a negative LocalSlot to 0.
            if (debugOwner < 0 || debugOwner >= Council.Players.Length || !Council.Players[debugOwner].IsActive) debugOwner = Mathf.Clamp(Online.LocalSlot, 0, Council.Players.Length - 1);
            // Dims the whole 1600×1000 GUI canvas behind the window.
            Fill(new Rect(0, 0, 1600, 1000), new Color(0, 0, 0, .66f));
            Rect r = new Rect(320, 158, 960, 682);
            Panel(r); Fill(new Rect(r.x, r.y, r.width, 3), gold);
            // Every rect until EndGroup is relative to the window's top-left corner.
            GUI.BeginGroup(r);
            Label(new Rect(28, 22, 770, 35), "PLAYTEST WORKSHOP", heading, gold);
            Label(new Rect(28, 58, 820, 27), "Host controls · Changes apply to the whole online session", small, dim);
            if (Button(new Rect(846, 22, 86, 34), "CLOSE", true, false)) CloseDebugWindow();
            Fill(new Rect(28, 97, 904, 1), line);
            if (!Online.DebugSession)
            {
                Label(new Rect(28, 118, 600, 50), "Enable testing to unlock wave jumps and free recruits. Everyone will see that this is a debug session.", text, white);
                if (Button(new Rect(656, 119, 276, 42), "ENABLE DEBUG SESSION", true, true)) Online.Command("debug-enable", 0, 0, 0, 0, 0);
            }
            else Label(new Rect(28, 121, 904, 30), "DEBUG SESSION ACTIVE · Leave the session to return to a normal game", small, gold);

            Label(new Rect(28, 193, 410, 27), "FRESH WAVE SETUP", cardTitle, gold);
            Label(new Rect(28, 227, 410, 22), "WAVE", small, dim);
            // The enabled flag keeps the wave between 1 and 25, so neither button can step past a
            // bound.
            if (Button(new Rect(28, 255, 46, 35), "−", debugWave > 1, false)) debugWave--;
            Label(new Rect(84, 255, 294, 35), debugWave + " / " + 25 + " · " + WaveCatalog.Name(debugWave), small, white);
            if (Button(new Rect(388, 255, 46, 35), "+", debugWave < 25, false)) debugWave++;
            Label(new Rect(28, 302, 406, 23), WaveCatalog.TimeOfDay(debugWave).ToString().ToUpperInvariant() + " · All commanders start in planning", small, teal);

            Label(new Rect(28, 345, 406, 23), "GOLD PER COMMANDER", small, dim);
            // The style is created once; the text colour for all four states is then reapplied
            // every frame.
            if (debugInput == null) debugInput = new GUIStyle { font = text.font, fontSize = 18, alignment = TextAnchor.UpperLeft, wordWrap = false, richText = false, padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), clipping = TextClipping.Clip };
            debugInput.normal.textColor = debugInput.focused.textColor = debugInput.hover.textColor = debugInput.active.textColor = white;
            Rect money = new Rect(28, 376, 126, 38);
            Fill(money, ink); Fill(new Rect(28, 413, 126, 1), teal);
            // Measuring "Ag" gives one line's height, including ascenders and descenders, so the
            // field can be centred vertically in the 38-pixel box; with a height of 22 the field
            // starts at 395 − 11 = 384.
            float moneyHeight = debugInput.CalcHeight(new GUIContent("Ag"), money.width - 16);
            Rect moneyField = new Rect(money.x + 8, money.center.y - moneyHeight * .5f, money.width - 16, moneyHeight);
            GUI.SetNextControlName("debug-gold");
            // The field accepts at most four characters, and only digits are kept, so "1a2"
            // becomes "12". If nothing is left, parsing fails and the start button stays disabled.
            string editedGold = GUI.TextField(moneyField, debugGold, 4, debugInput); debugGold = "";
            foreach (char c in editedGold) if (c >= '0' && c <= '9') debugGold += c;
            if (Button(new Rect(166, 376, 79, 38), "50", true, false)) debugGold = "50";
            if (Button(new Rect(256, 376, 79, 38), "100", true, false)) debugGold = "100";
            if (Button(new Rect(346, 376, 88, 38), "500", true, false)) debugGold = "500";

            Label(new Rect(28, 437, 406, 23), "COMMANDER LEVEL", small, dim);
            if (Button(new Rect(28, 468, 46, 35), "−", debugLevel > 1, false)) debugLevel--;
            Label(new Rect(84, 468, 294, 35), "LEVEL " + debugLevel + " / " + 9, button, white);
            if (Button(new Rect(388, 468, 46, 35), "+", debugLevel < 9, false)) debugLevel++;
            Label(new Rect(28, 526, 406, 66), "Replaces armies, flags and shops. Restores gates and terrain. Keeps your connected party. No skipped-wave rewards.", small, dim);
            // The four-digit limit keeps the parsed gold between 0 and 9999.
            bool editedMoney = int.TryParse(debugGold, out int host);
            // Sends the chosen wave, the gold per commander and the commander level as the first
            // three arguments.
            if (Button(new Rect(28, 604, 406, 43), "START FRESH TEST WAVE", Online.DebugSession && editedMoney, true)) Online.Command("debug-jump", debugWave, host, debugLevel, 0, 0);

            Fill(new Rect(458, 193, 1, 454), line);
            Label(new Rect(484, 193, 448, 27), "ADD A SQUAD TO THE BENCH", cardTitle, gold);
            CommanderState commander = Council.Players[debugOwner];
            if (Button(new Rect(484, 227, 448, 34), commander.Name + " · CHOOSE COMMANDER", true, false))
            { for (int i = 1; i <= 4; i++) { int candidate = (debugOwner + i) % 4; if (Council.Players[candidate].IsActive) { debugOwner = candidate; break; } } }
            commander = Council.Players[debugOwner];
            Rect list = new Rect(484, 276, 448, 248);
            // Each definition gets 43 pixels of scroll content: a 40-pixel row plus a 3-pixel gap.
            debugUnitScroll = GUI.BeginScrollView(list, debugUnitScroll, new Rect(0, 0, 427, CouncilModel.Definitions.Length * 43));
            for (int i = 0; i < CouncilModel.Definitions.Length; i++)
            { UnitDef def = CouncilModel.Definitions[i]; Rect row = new Rect(0, i * 43, 425, 40); if (Button(row, def.Name + " · TIER " + def.Cost, true, i == debugKind)) debugKind = i; }
            GUI.EndScrollView();
            // Three buttons 151 pixels apart choose the rank of the granted squad; the selected
            // one is highlighted.
            for (int star = 1; star <= 3; star++) if (Button(new Rect(484 + (star - 1) * 151, 539, 146, 34), new string('★', star), true, debugStars == star)) debugStars = star;
            // Granting recruits is allowed only during the council (planning) phase, and only in a
            // debug session.
            bool planning = Council.Phase == Phase.Council;
            Label(new Rect(484, 580, 448, 29), planning ? "Bench " + commander.BenchCount + " / " + 8 + " · Free recruit at chosen rank" : "Start a fresh test wave to add recruits during planning", small, dim);
            if (Button(new Rect(484, 613, 448, 34), "ADD " + CouncilModel.Definitions[debugKind].Name.ToUpperInvariant(), Online.DebugSession && planning, true)) Online.Command("debug-grant", debugKind, debugStars, debugOwner, 0, 0);
            GUI.EndGroup();
            // Drawn after EndGroup, so the notice uses absolute canvas coordinates below the
            // window.
            Label(new Rect(348, 848, 904, 46), Online.Notice, small, gold);
        }

        /// <summary>
        /// The notice shows only for the wave it was recorded on, and only when at least one site
        /// was unlocked.
        /// </summary>
        bool ForwardBaseNoticeVisible => Online != null && Online.Started && Council.Phase == Phase.Council && forwardBaseNotice.Wave == Council.Wave && forwardBaseNotice.Unlocked.Count > 0;
        /// <summary>
        /// Items sit two per 40-pixel row, plus 28 pixels of padding, with a minimum height of 76.
        /// For example, 3 sites give ceil(1.5) = 2 rows, so 28 + 80 = 108. On milestone waves the
        /// panel moves down to y = 188.
        /// </summary>
        Rect ForwardBaseNoticeRect => new Rect(278, BountyContracts.IsMilestone(Council.Wave) ? 188 : 116, 1294, Mathf.Max(76, 28 + Mathf.CeilToInt(forwardBaseNotice.Unlocked.Count / 2f) * 40));
        void RefreshForwardBaseNotice()
        {
            if (Council == null || Online == null) return;
            forwardBaseNotice.Observe(Online.Started, Council.Wave, Council.Phase == Phase.Council, GarrisonStates());
            // Outside a started planning phase, any focused base is cleared, so its pulse and ring
            // stop.
            if (!Online.Started || Council.Phase != Phase.Council) focusedForwardBase = -1;
        }
        void DrawForwardBaseNotice()
        {
            // Refreshing first lets the visibility check below use this frame's wave and phase.
            RefreshForwardBaseNotice();
            if (!ForwardBaseNoticeVisible) return;
            Rect r = ForwardBaseNoticeRect;
            // Oscillates smoothly between 0 and 1 in unscaled time, so it keeps running while the
            // game is paused or slowed.
            float pulse = .5f + .5f * Mathf.Sin(Time.unscaledTime * 1.8f);
            // Three translucent rects, 6, 4 and 2 pixels outside the panel, overlap so the gold
            // glow is strongest near the edge.
            for (int glow = 3; glow >= 1; glow--)
            {
                float spread = glow * 2f;
                Fill(new Rect(r.x - spread, r.y - spread, r.width + spread * 2, r.height + spread * 2),
                    new Color(gold.r, gold.g, gold.b, .018f + pulse * .008f));
            }
            Fill(new Rect(r.x + 4, r.y + 5, r.width, r.height), new Color(0, 0, 0, .2f));
            Panel(r); Fill(new Rect(r.x, r.y, 3, r.height), gold);
            Fill(new Rect(r.x + 3, r.y, r.width - 3, 1), new Color(gold.r, gold.g, gold.b, .25f + pulse * .1f));
            Glyph(new Rect(r.x + 13, r.y + 12, 25, 27), UiGlyphs.Get("outpost"), gold);
            Label(new Rect(r.x + 50, r.y + 9, 406, 25), "NEW FORWARD BASES · " + forwardBaseNotice.Unlocked.Count + " UNLOCKED", cardTitle, gold);
            Label(new Rect(r.x + 50, r.y + 36, 406, 33), "Build lasting watchtowers. Hold them for shared gold and XP.", small, white);
            for (int i = 0; i < forwardBaseNotice.Unlocked.Count; i++)
            {
                ForwardOutpostState site = forwardBaseNotice.Unlocked[i];
                // Item i goes in column i % 2 and row i / 2; for example, i = 3 lands at x + 856,
                // y + 57.
                Rect item = new Rect(r.x + 470 + i % 2 * 386, r.y + 17 + i / 2 * 40, 374, 34);
                bool hot = item.Contains(Event.current.mousePosition);
                // A clicked base stays highlighted for five seconds of unscaled time.
                bool focused = focusedForwardBase == site.Id && Time.unscaledTime < focusedForwardBaseUntil;
                if (Button(item, site.Name.ToUpperInvariant(), true, focused, UiGlyphs.Get("outpost")))
                {
                    // Centres the camera on the site's ground-plane position at orthographic size
                    // 40.
                    cameraFocus = site.Position; cameraFocus.y = 0; view.orthographicSize = 40; PositionCamera();
                    focusedForwardBase = site.Id; focusedForwardBaseUntil = Time.unscaledTime + 5;
                    clarityBlockFrame = Time.frameCount + 1;
                    // Cancels any deployment drag in progress and clears the placement and flag
                    // previews, so they do not linger at the new camera position.
                    deploymentDrag.Cancel(); hasPlacement = hasFlagPreview = false;
                }
                // The border alpha favours hover, then focus, and otherwise follows the pulse.
                Color ok = new Color(gold.r, gold.g, gold.b, hot ? .82f : focused ? .62f : .25f + pulse * .1f);
                Fill(new Rect(item.x, item.y, item.width, 1), ok);
                Fill(new Rect(item.x, item.yMax - 1, item.width, 1), ok);
                Fill(new Rect(item.x, item.y, 2, item.height), ok);
                Fill(new Rect(item.xMax - 1, item.y, 1, item.height), ok);
                Glyph(new Rect(item.x + 7, item.y + 8, 18, 18), UiGlyphs.Get("outpost"),
                    hot ? new Color(1f, .83f, .49f) : gold);
                if (item.Contains(Event.current.mousePosition))
                    displayTooltip = site.Name.ToUpperInvariant() + " · AVAILABLE THIS WAVE\nClick to locate the foundation and its deployment area. Deploy here directly after planting your war flag; no chain of squads is required.\n\nAny two squads automatically build here during battle. Construction takes " + 30f.ToString("0") + " game seconds and pauses while contested or unguarded. Completed towers persist and can be upgraded during planning.\n\n" + ForwardOutposts.RewardHint(site, Council.ActivePlayerCount);
            }
            Rect close = new Rect(r.xMax - 39, r.y + 8, 28, 28);
            // Dismissing only hides the notice; the unlocked list is left to forwardBaseNotice.
            if (Button(close, "", true, false)) { forwardBaseNotice.Dismiss(); clarityBlockFrame = Time.frameCount + 1; }
            Glyph(new Rect(close.x + 7, close.y + 7, 14, 14), UiGlyphs.Get("close"), dim);
            if (close.Contains(Event.current.mousePosition))
                displayTooltip = "Dismiss this announcement. The unlocked bases remain marked on the map.";
        }

        void DrawForwardBasePulse(ForwardOutpostState site, Rect badge)
        {
            bool focused = site.Id == focusedForwardBase && Time.unscaledTime < focusedForwardBaseUntil;
            // Returns outside planning. In planning it also returns when the site is neither
            // focused nor listed in the visible notice.
            if (Council.Phase != Phase.Council || !focused && (!ForwardBaseNoticeVisible || !forwardBaseNotice.Contains(site.Id))) return;
            float wave = (Mathf.Sin(Time.unscaledTime * 3.8f) + 1f) * .5f;
            // The outset swings between 3 and 8 pixels. Edge alpha is highest at the tightest
            // outset: 0.76 at wave 0 and 0.26 at wave 1.
            float outset = 3f + wave * 5f;
            Rect lift = new Rect(badge.x - outset, badge.y - outset, badge.width + outset * 2, badge.height + outset * 2);
            Color edge = new Color(gold.r, gold.g, gold.b, .26f + (1f - wave) * .5f);
            Fill(new Rect(lift.x, lift.y, lift.width, 2), edge);
            Fill(new Rect(lift.x, lift.yMax - 2, lift.width, 2), edge);
            Fill(new Rect(lift.x, lift.y, 2, lift.height), edge); Fill(new Rect(lift.xMax - 2, lift.y, 2, lift.height), edge);
            // The world-space ring is drawn only for the focused site, and only when a ring
            // renderer exists.
            if (!focused || outpostRing == null) return;
            outpostRing.enabled = true;
            const int points = 80;
            for (int i = 0; i < points; i++)
            {
                float angle = i * Mathf.PI * 2f / points;
                // Places 80 points on a circle of radius 28 around the site. Each point is lifted
                // 0.18 above the terrain height at that spot, so the line follows the ground.
                Vector3 point = site.Position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 28f;
                point.y = Map.GroundHeight(point) + .18f;
                outpostRing.SetPosition(i, point);
            }
        }

        void DrawFusionCallouts()
        {
            // No callouts are drawn while any overlay or drawer is open, or before the map and
            // camera exist.
            if (help || soundSettings || claritySettings || UnitDetailsOpen || recapOpen || armyDrawer || ReadyConfirmationOpen || Map == null || view == null) return;
            int shown = 0;
            foreach (CommanderState commander in Council.Players)
                foreach (SquadState candidate in commander.Squads)
                    if (candidate.Slot >= 0 && fusionGlows.TryGetValue(candidate.Id, out FusionGlow glow))
                    {
                        float timeInCeremony = Time.unscaledTime - glow.Began;
                    // Skips glows outside their ceremony window, and stops adding callouts once 8
                    // are shown.
                    if (timeInCeremony < 0 || timeInCeremony > FusionDuration(glow.Star) || shown >= 8) continue;
                        Vector3 local = view.WorldToScreenPoint(Map.GetSquadPosition(candidate) + Vector3.up * (presentation.HeadHeight(candidate.Kind, candidate.Star) + 3.5f));
                        // Converts screen pixels to the 1600×1000 GUI space and flips y, because
                        // screen coordinates start at the bottom. On 1920×1080, the point (960,
                        // 540) becomes (800, 500).
                        Vector2 guipoint = new Vector2(local.x * 1600f / Screen.width, (Screen.height - local.y) * 1000f / Screen.height);
                        // z ≤ 0 means the point is behind the camera.
                        if (local.z <= 0f || !WorldLabelVisible(guipoint)) continue;
                        Color started = glow.Star >= 3 ? new Color(1f, .81f, .32f) : new Color(.77f, .9f, 1f);
                        Rect r = new Rect(guipoint.x - 65, guipoint.y - 14, 130, 28);
                        Fill(r, ink); Fill(new Rect(r.x, r.y, 3, r.height), OwnerColors[commander.Id]);
                        Label(new Rect(r.x + 6, r.y + 2, r.width - 12, 24), new string('★', glow.Star) + (glow.Recruited ? "  READY" : "  FUSED"), button, started);
                        shown++;
                    }
            // The latest-fusion banner lasts 9 seconds for rank three or higher, and 7 seconds
            // otherwise.
            if (latestFusionSquad < 0 || Time.unscaledTime - latestFusionAt > (latestFusionStar >= 3 ? 9 : 7)) return;
            SquadState latest = Council.FindSquad(active, latestFusionSquad);
            if (latest == null) return;
            Color color = latest.Star >= 3 ? new Color(1f, .81f, .32f) : new Color(.77f, .9f, 1f);
            // Centres the banner within the camera's normalised viewport; a full-width viewport
            // gives a left edge of (1600 − 420) / 2 = 590.
            float width = 420; float screenLeft = view.rect.x * 1600f + (view.rect.width * 1600 - width) * .5f;
            // Places the banner 124 pixels above the viewport's bottom edge in GUI space, clamped
            // to 150–775. With view.rect.y = 0 this gives 876, which is clamped to 775.
            float top = Mathf.Clamp((1f - view.rect.y) * 1000f - 124f, 150f, 775f);
            Rect rr = new Rect(screenLeft, top, width, 60);
            Fill(rr, ink); Fill(new Rect(screenLeft, top, 3, 60), color);
            Glyph(new Rect(screenLeft + 12, top + 15, 28, 28), UiGlyphs.Get("star"), color);
            Label(new Rect(screenLeft + 51, top + 6, width - 62, 25), CouncilModel.Definitions[(int)latest.Kind].Name + "  " + new string('★', latest.Star), heading, color);
            // The text tells a ranked recruit from a fusion, and for a fusion it reports whether
            // the squad holds a slot or sits in reserve.
            Label(new Rect(screenLeft + 51, top + 32, width - 62, 20), latestRankRecruited ? "RANKED RECRUIT · Your upgraded squad is ready." : latest.Slot >= 0 ? "FUSED · Combined copies; upgraded at the same post." : "FUSED · Combined copies; upgraded squad is in reserve.", small, white);
        }

        void DrawGarrisonUpgradePanel(bool show)
        {
            // The bounds are reset every call, so they stay empty on any frame the panel is not
            // drawn.
            garrisonUpgradeBounds = new Rect();
            if (!show) { selectedUpgradeGarrison = -1; return; }
            ForwardOutpostState[] sites = GarrisonStates();
            if (selectedUpgradeGarrison < 0 || sites == null || selectedUpgradeGarrison >= sites.Length) return;
            ForwardOutpostState site = sites[selectedUpgradeGarrison];
            // Sites that unlock in a later wave get no panel, even when selected.
            if (site.UnlockWave > Council.Wave) return;
            int next = site.UpgradeLevel + 1;
            // Upgrade level 2 is the maximum; both texts describe the next level.
            string description = site.UpgradeLevel >= 2
                ? "Fully equipped. Keep two squads nearby to defend this shared bastion."
                : ForwardOutposts.EquipmentName(next) + ": " + ForwardOutposts.EquipmentHint(next) + (next == 2 ? " Adds 100% of the original tower's HP, for 240% total." : " Adds 40% of the original tower's HP.") + " Paid from your bank; all commanders benefit.";
            // The panel grows to fit the description wrapped at 422 pixels, and is never shorter
            // than 83.
            float panelHeight = Mathf.Max(83f, small.CalcHeight(new GUIContent(description), 422f));
            Rect rr = new Rect(1126, 144, 454, 163 + panelHeight); garrisonUpgradeBounds = rr; outpostUiRects.Add(rr); Panel(rr);
            Glyph(new Rect(rr.x + 16, rr.y + 16, 25, 25), UiGlyphs.Get("outpost"), gold);
            Label(new Rect(rr.x + 52, rr.y + 14, 350, 25), site.Name.ToUpperInvariant() + " · UPGRADES", cardTitle, gold);
            if (Button(new Rect(rr.xMax - 37, rr.y + 10, 26, 26), "", true, false, UiGlyphs.Get("close"))) { selectedUpgradeGarrison = -1; return; }
            Label(new Rect(rr.x + 16, rr.y + 49, 422, 24), ForwardOutposts.EquipmentName(site.UpgradeLevel).ToUpperInvariant() + " · " + Mathf.CeilToInt(site.Health) + " / " + Mathf.CeilToInt(site.MaxHealth) + " HP", small, white);
            Label(new Rect(rr.x + 16, rr.y + 79, 422, panelHeight), description, small, white);
            int spend = ForwardOutposts.UpgradeCost(site.UpgradeLevel);
            bool built = site.Built && !site.Destroyed && site.Health > 0;
            // Uses the active commander's gold, or 0 when active is not a valid slot.
            int money = active >= 0 && active < Council.Players.Length ? Council.Players[active].Gold : 0;
            bool paid = money >= spend;
            Rect button = new Rect(rr.x + 16, rr.y + 86 + panelHeight, 422, 43);
            // Maxed or unbuilt towers get a disabled button. Otherwise the gold button is enabled
            // only when orders are allowed and the bank covers the cost. A click sends the site id
            // and its current level, then shows Online.Notice as the message.
            if (site.UpgradeLevel >= 2 || !built ? Button(button, site.UpgradeLevel >= 2 ? "FULLY EQUIPPED" : "BUILD THE WATCHTOWER FIRST", false, false, UiGlyphs.Get("outpost")) : GoldButton(button, ForwardOutposts.EquipmentName(next).ToUpperInvariant(), spend, Online.CanOrder && paid, false, UiGlyphs.Get("outpost"))) { Online.Command("garrison-upgrade", site.Id, site.UpgradeLevel, 0, 0, 0); message = Online.Notice; messageTime = Time.unscaledTime; clarityBlockFrame = Time.frameCount + 1; }
            // Reports the shortfall only for an affordable-level upgrade of a built tower; a cost
            // of 150 with 90 gold reads "Need 60 more gold".
            string footer = built && site.UpgradeLevel < 2 && !paid ? "Need " + (spend - money) + " more gold. Upgrades benefit the whole team." : "Upgrades persist through waves and rebuilding.";
            Label(new Rect(rr.x + 16, button.yMax + 6, 422, 20), footer, tiny, dim);
        }
        ForwardOutpostState[] GarrisonStates()
        {
            // Live battle outposts take precedence whenever the battle has any. Otherwise planning
            // sites are built once from Map and cached; they stay null until a map exists.
            if (Battle != null && Battle.Outposts.States.Length > 0) return Battle.Outposts.States;
            if (planningOutposts == null && Map) planningOutposts = ForwardOutposts.Sites(Map);
            return planningOutposts;
        }
        void RefreshGarrisonPresentation()
        {
            if (Map == null || Council == null) return;
            // The map and the garrison presentation receive the same state array; elapsed battle
            // time is 0 when no battle is running.
            Map.GunshipForecastForts = GarrisonStates();
            garrisonPresentation.Refresh(Map, GarrisonStates(), Council.Wave, Battle == null ? 0 : Battle.Elapsed, Council.Phase == Phase.Council);
        }
    }
}
