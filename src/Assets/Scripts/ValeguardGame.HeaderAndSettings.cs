/*
 * Draws the game's IMGUI overlays in a fixed 1600×1000 layout: the top header bar, a fading wave
 * title card, the view and sound settings panels, rally badges over defenders, the combat status
 * strip with the selected squad's roster, and the milestone boss contract banner. Every method
 * reads the shared Council, Battle and Online state and the local player index active on each GUI
 * pass. Hover text goes into displayTooltip or threatTooltip instead of being drawn on the spot.
 * World points are projected through the view camera and rescaled from screen pixels into the
 * 1600×1000 layout before they are hit-tested. The two settings panels close on a click below the
 * header that falls outside them.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Unity.Services.Core;
using Unity.Services.Authentication;
using System;
using System.Linq;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        /// <summary>
        /// Lays out the header left to right at fixed coordinates. Each hover check only replaces
        /// displayTooltip when the pointer is inside its own rect, so the last matching control in
        /// this pass sets the text.
        /// </summary>
        void DrawHeader()
        {
            Fill(new Rect(0, 0, 1600, 54), ink);
            Fill(new Rect(0, 53, 1600, 1), line);
            Glyph(new Rect(14, 8, 34, 36), UiGlyphs.Logo);
            HandleSecretDebugButton();
            // In a debug session the title moves up from y 14 to y 7, which leaves room for the
            // DEBUG SESSION caption drawn beneath it at y 35.
            Label(new Rect(56, Online.DebugSession ? 7 : 14, 165, 29), "VALEGUARD", crest, gold);
            if (Online.DebugSession) Label(new Rect(57, 35, 153, 16), "DEBUG SESSION", tiny, gold);

            // Any phase other than Planning counts as combat here, which switches the counters to
            // hostiles and leaks and enables the pause and speed buttons.
            bool combat = Council.Phase != Phase.Planning;
            Label(new Rect(230, 5, 277, 25), WaveCatalog.Name(Council.Wave), cardTitle, gold);
            // The wave total is fixed at 25. Night waves show the range penalty in place of the
            // phase word, in pale blue instead of teal; for example a friendly range multiplier of
            // 0.8 yields "−20% RANGED".
            Label(new Rect(230, 31, 277, 20), "WAVE " + Council.Wave + " / " + 25 + "  ·  " + WaveCatalog.TimeOfDay(Council.Wave).ToString().ToUpperInvariant() + (WaveCatalog.IsNight(Council.Wave) ? "  ·  −" + NightRangePenalty + "% RANGED" : "  ·  " + (combat ? "CARNAGE" : "COUNCIL")), small, WaveCatalog.IsNight(Council.Wave) ? new Color(.66f, .71f, 1) : teal);
            // The high ground bonus is a constant 4 formatted with "0.#", so it reads "4m" in the
            // night tooltip.
            if (new Rect(225, 0, 285, 54).Contains(Event.current.mousePosition)) displayTooltip = WaveCatalog.Name(Council.Wave) + " · " + WaveCatalog.TimeOfDay(Council.Wave) + "\n" + (WaveCatalog.IsNight(Council.Wave) ? "Night reduces ranged attack and acquisition reach by " + NightRangePenalty + "%. Melee reach is unchanged. High ground adds " + 4f.ToString("0.#") + "m before the night penalty." : "Normal friendly ranges. Time of day is fixed for this wave; plan before readying up.");

            // Gate health is rounded up, so 0.2 remaining reads as 1% and only a true zero shows
            // 0%.
            Glyph(new Rect(516, 15, 22, 24), UiGlyphs.Get("gate"), teal); Label(new Rect(546, 13, 139, 23), "GATES " + Mathf.CeilToInt(Council.FortressHealth) + "%", small, null);
            // The bar width is 119 px times health/100 clamped to 0..1, so 50 health gives 59.5
            // px. The bar turns red once health is 35 or lower.
            Fill(new Rect(547, 38, 119, 3), line); Fill(new Rect(547, 38, 119 * Mathf.Clamp01(Council.FortressHealth / 100f), 3), Council.FortressHealth > 35 ? teal : new Color(.9f, .3f, .2f));
            Label(new Rect(693, 18, 174, 24), combat ? Battle.AliveCount + " HOSTILES · " + Battle.Leaked + " LEAKS" : Council.ActivePlayerCount + " COMMANDERS", small);
            // Gold always comes from the local player's slot, Council.Players[active].
            Glyph(new Rect(873, 16, 20, 22), UiGlyphs.Get("coin")); Label(new Rect(901, 17, 64, 24), Council.Players[active].Gold.ToString(), text, gold);

            Rect relayCode = new Rect(970, 11, 114, 32);
            // Clicking the Relay join code copies it to the system clipboard. The button and its
            // tooltip exist only after Online has started.
            if (Online.Started && Button(relayCode, Online.Relay.JoinCode, true)) GUIUtility.systemCopyBuffer = Online.Relay.JoinCode;
            if (Online.Started && relayCode.Contains(Event.current.mousePosition)) displayTooltip = "Copy your Relay join code: " + Online.Relay.JoinCode;
            // Pause is sent as an order instead of being flipped locally, and the label follows
            // the Online.Paused state that comes back.
            if (Online.Started && combat && Button(new Rect(1092, 11, 82, 32), Online.Paused ? "RESUME" : "PAUSE", true)) Order("pause");
            // Every client sees the current pace, but the button is enabled only for the host, who
            // sends the "speed" order.
            Rect speed = new Rect(1182, 11, 75, 32); if (Online.Started && combat && Button(speed, BattlePace.Label(Online.Speed), Online.IsHost)) Order("speed");
            if (combat && speed.Contains(Event.current.mousePosition)) displayTooltip = "Battle pace · 1× is the faster standard pace (previously 2×). The host cycles 0.5× / 1× / 1.5× / 2× for everyone. Music keeps its normal tempo.";
            if (Button(new Rect(1265, 11, 80, 32), "VIEW", true, claritySettings)) ToggleClarityPanel();
            if (Button(new Rect(1353, 11, 86, 32), "SOUND", true, soundSettings)) ToggleSoundPanel();
            if (Button(new Rect(1447, 11, 65, 32), "HELP", true)) help = !help;
            Rect focus = new Rect(1520, 11, 30, 32);
            // The focus button has an empty caption. Its home glyph is drawn afterwards so it is
            // painted over the button; FocusFrontier receives 36.
            if (Button(focus, "", true)) FocusFrontier(36);
            Glyph(new Rect(focus.x + 6, focus.y + 6, 18, 20), UiGlyphs.Get("home"), white);
            if (focus.Contains(Event.current.mousePosition)) displayTooltip = "Return to the frontier · Home";
            DrawDisplayButton(new Rect(1556, 11, 30, 32));
        }

        /// <summary>
        /// The card only shows during Combat, and never while help or the sound panel is open. It
        /// lasts 5.5 seconds from waveIntroduction.Began on unscaled time, so pausing or changing
        /// battle pace does not stretch it.
        /// </summary>
        void DrawWaveIntroduction()
        {
            if (Council.Phase != Phase.Combat || help || soundSettings) return;
            float age = Time.unscaledTime - waveIntroduction.Began;
            if (age < 0 || age >= 5.5f) return;
            // Fades in over 0.35 s and out over the last 1.1 s by taking the smaller ramp. Age 0.2
            // gives about 0.57, age 2 gives 1, and age 5 gives about 0.45.
            float alpha = Mathf.Min(Mathf.Clamp01(age / .35f), Mathf.Clamp01((5.5f - age) / 1.1f));
            // The centred heading and subheading styles are built from title and small once, then
            // cached in fields for later passes.
            if (waveHeading == null) { waveHeading = new GUIStyle(title) { fontSize = 30, alignment = TextAnchor.MiddleCenter, wordWrap = false }; waveSubheading = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter }; }
            Color previous = GUI.color;
            // Scaling the alpha of GUI.color fades every fill and label below together. The
            // previous colour must be restored at the end, or later drawing this pass would
            // inherit the fade.
            GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * alpha);
            Color accent = WaveCatalog.IsNight(Council.Wave) ? new Color(.65f, .7f, 1) : gold;
            // The card slides down 8 px into place over the first half second with smoothstep: y
            // is 70 at age 0 and 78 from age 0.5 on.
            float y = 78 - 8 * (1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / .5f)));
            Fill(new Rect(486, y, 628, 98), new Color(ink.r, ink.g, ink.b, .88f * alpha)); Fill(new Rect(558, y, 484, 1), new Color(accent.r, accent.g, accent.b, alpha));
            Label(new Rect(508, y + 7, 584, 22), "WAVE " + Council.Wave + "  /  " + WaveCatalog.TimeOfDay(Council.Wave).ToString().ToUpperInvariant(), waveSubheading, accent);
            Label(new Rect(502, y + 28, 596, 40), WaveCatalog.Name(Council.Wave), waveHeading, white);
            Label(new Rect(508, y + 72, 584, 22), WaveCatalog.IsNight(Council.Wave) ? "NIGHTFALL  ·  Ranged reach −" + NightRangePenalty + "% · Melee unchanged" : "Hold the approaches. Protect the gates.", waveSubheading, accent);
            GUI.color = previous;
        }

        void DrawDisplayButton(Rect rect)
        {
            // Fullscreen switching is disabled inside the Editor. There the button greys out and
            // the tooltip explains how to maximize the Game tab instead.
            bool enabled = !Application.isEditor;
            bool fullscreen = ValeguardDisplay.IsFullscreen;
            if (Button(rect, "", enabled)) ValeguardDisplay.ToggleFullscreen();
            // The glyph shows the state a click leads to: a window icon while fullscreen, a
            // fullscreen icon while windowed.
            Glyph(new Rect(rect.x + 6, rect.y + 6, 18, 20), UiGlyphs.Get(fullscreen ? "windowed" : "fullscreen"), enabled ? white : dim);
            if (rect.Contains(Event.current.mousePosition)) displayTooltip = Application.isEditor ? "Unity Editor: hover the Game tab and press Shift+Space to maximize it." : (fullscreen ? "Return to a resizable window" : "Enter fullscreen") + " · F11 / Alt+Enter";
        }

        /// <summary>
        /// Shows commander slots, display toggles and shortcuts in a 446×560 panel at the right
        /// edge.
        /// </summary>
        void DrawClaritySettings()
        {
            Rect panel = new Rect(1140, 60, 446, 560);
            // A mouse-down below the 54 px header and outside the panel closes it and consumes the
            // event, so that click does not also act on controls drawn later. Clicks on the header
            // are left alone so its buttons still receive them.
            if (Event.current.type == EventType.MouseDown && Event.current.mousePosition.y > 54 && !panel.Contains(Event.current.mousePosition)) { ToggleClarityPanel(); Event.current.Use(); return; }
            Panel(panel); Fill(new Rect(panel.x, panel.y, panel.width, 2), teal);
            Label(new Rect(1160, 76, 365, 29), "BATTLEFIELD VIEW", heading, gold);
            // Returning right after closing skips the rest of the panel for this pass.
            if (Button(new Rect(1544, 70, 28, 28), "")) { ToggleClarityPanel(); return; }
            Glyph(new Rect(1551, 77, 14, 14), UiGlyphs.Get("close"), white);

            // One row per player slot, 27 px apart. OwnerColors is indexed by slot, so it needs at
            // least as many entries as Council.Players.
            for (int i = 0; i < Council.Players.Length; i++)
            {
                var commander = Council.Players[i]; Color color = OwnerColors[i];
                Glyph(new Rect(1160, 117 + i * 27, 20, 20), UiGlyphs.Get("flag"), commander.IsActive ? color : dim);
                Label(new Rect(1190, 115 + i * 27, 366, 24), commander.IsActive ? commander.Name + (i == active ? " · YOUR ARMY" : " · ALLIED ARMY") : "Waiting for a commander", small, commander.IsActive ? color : dim);
            }

            // Each display toggle is stored in PlayerPrefs as 1 or 0 and saved at once, so the
            // choice survives a restart.
            if (Button(new Rect(1160, 236, 406, 36), "FADE ALLIED UNITS: " + (fadeAlliedUnits ? "ON" : "OFF"), true, fadeAlliedUnits)) { fadeAlliedUnits = !fadeAlliedUnits; PlayerPrefs.SetInt("Valeguard.FadeAlliedUnits", fadeAlliedUnits ? 1 : 0); PlayerPrefs.Save(); }
            if (Button(new Rect(1160, 282, 406, 36), "ALLIED TERRITORY: " + (showAlliedTerritories ? "SHOWN" : "HIDDEN"), true, showAlliedTerritories)) { showAlliedTerritories = !showAlliedTerritories; PlayerPrefs.SetInt("Valeguard.ShowAlliedTerritories", showAlliedTerritories ? 1 : 0); PlayerPrefs.Save(); }
            // Only available once Online has started; it finds the squad and then closes the
            // panel.
            if (Button(new Rect(1160, 333, 406, 38), "FIND MY NEXT SQUAD · F2", Online.Started, true)) { LocateOwnSquad(); ToggleClarityPanel(); return; }
            if (Button(new Rect(1160, 381, 406, 36), "MY DEPLOYED ARMY", Online.Started)) { ToggleClarityPanel(); armyDrawer = true; return; }
            if (Button(new Rect(1160, 427, 406, 36), "HIDE HUD · F4", CanHideHud)) { ToggleClarityPanel(); ToggleHud(); return; }
            // Disabled until a recap exists in Battle.LastRecap.
            if (Button(new Rect(1160, 473, 406, 36), "LAST WAVE RECAP", Battle.LastRecap != null)) { OpenRecap(); return; }
            Label(new Rect(1160, 526, 406, 80), "Hover for commander and stars. Your troops stay solid when allies fade. Ready up to hide the HUD.\nDisplay choices affect only your view.", small, dim);
        }

        void DrawSoundSettings()
        {
            Rect panel = new Rect(1140, 60, 446, 228);
            if (Event.current.type == EventType.MouseDown && Event.current.mousePosition.y > 54 && !panel.Contains(Event.current.mousePosition)) { ToggleSoundPanel(); Event.current.Use(); return; }
            // A translucent shadow offset by 5 px is drawn before the panel so it sits underneath
            // it.
            Fill(new Rect(1145, 65, 446, 228), new Color(0, 0, 0, .25f));
            Panel(panel); Fill(new Rect(1140, 60, 446, 2), teal);
            Label(new Rect(1160, 76, 340, 29), "AUDIO MIX", heading, gold);
            // The click is read before the close glyph is drawn but acted on after, so the X icon
            // is still painted on the pass that closes the panel.
            bool close = Button(new Rect(1544, 70, 28, 28), "");
            Glyph(new Rect(1551, 77, 14, 14), UiGlyphs.Get("close"), white);
            if (close) { ToggleSoundPanel(); return; }

            DrawVolumeRow(112, "SOUND EFFECTS", "sound", false);
            DrawVolumeRow(182, "MUSIC", "music", true);
            Label(new Rect(1160, 263, 410, 21), "Saved automatically · M toggles both · Esc closes", small, dim);
        }

        /// <summary>
        /// Draws one mixer row for either the music or the effects bus. The row reads the current
        /// volume and mute state, then writes any change back through the matching
        /// ValeguardAudioSettings property.
        /// </summary>
        void DrawVolumeRow(float y, string name, string icon, bool musicBus)
        {
            float volume = musicBus ? ValeguardAudioSettings.MusicVolume : ValeguardAudioSettings.SfxVolume;
            bool mute = musicBus ? ValeguardAudioSettings.MusicMuted : ValeguardAudioSettings.SfxMuted;
            Glyph(new Rect(1160, y + 3, 20, 20), UiGlyphs.Get(icon), mute ? dim : teal);
            Label(new Rect(1190, y, 224, 26), name, small, white);
            // The volume is shown as a rounded percent, so 0.456 reads as 46%.
            Label(new Rect(1400, y, 65, 26), Mathf.RoundToInt(volume * 100) + "%", small, mute ? dim : gold);
            // Muting only flips the mute flag; the stored volume stays untouched, so unmuting
            // brings back the previous level.
            if (Button(new Rect(1476, y - 3, 92, 29), mute ? "UNMUTE" : "MUTE", true, mute)) { mute = !mute; if (musicBus) ValeguardAudioSettings.MusicMuted = mute; else ValeguardAudioSettings.SfxMuted = mute; }

            // The slider styles are invisible and exist only to handle input; the track, fill and
            // thumb are painted below with Fill. The 14 px thumb width matches the 14 px removed
            // from travel.
            if (volumeTrack == null) { volumeTrack = new GUIStyle(GUIStyle.none) { fixedHeight = 24, padding = new RectOffset(0, 0, 0, 0) }; volumeThumb = new GUIStyle(GUIStyle.none) { fixedWidth = 14, fixedHeight = 24 }; }
            Rect sliderRect = new Rect(1160, y + 30, 408, 24);
            float next = GUI.HorizontalSlider(sliderRect, volume, 0, 1, volumeTrack, volumeThumb);
            // Travel is 408 − 14 = 394 px and the thumb centre is 1167 + 394 × value, so a value
            // of 0.5 puts it at x 1364.
            float travel = sliderRect.width - 14, x = sliderRect.x + 7 + travel * next;
            Fill(new Rect(sliderRect.x + 7, sliderRect.y + 10, travel, 4), line);
            Fill(new Rect(sliderRect.x + 7, sliderRect.y + 10, travel * next, 4), mute ? dim : teal);
            Fill(new Rect(x - 6, sliderRect.y + 3, 12, 18), mute ? dim : white); Fill(new Rect(x - 2, sliderRect.y + 7, 4, 10), mute ? line : teal);
            // Changes of 0.0001 or less are ignored, so the audio settings are only written when
            // the slider actually moves.
            if (Mathf.Abs(next - volume) > .0001f) { if (musicBus) ValeguardAudioSettings.MusicVolume = next; else ValeguardAudioSettings.SfxVolume = next; }
        }

        /// <summary>
        /// During combat the area reaches y 966; in planning it stops at y 832.
        /// </summary>
        Rect WorldLabelArea { get { return Council.Phase != Phase.Planning ? new Rect(8, 66, 1584, 900) : new Rect(8, 66, 1584, 766); } }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so in planning a point must pass
        /// PlanningMapPointerAllowed and, on milestone waves, also lie outside the boss banner
        /// rect.
        /// </summary>
        bool WorldLabelVisible(Vector2 point) { return WorldLabelArea.Contains(point) && (Council.Phase != Phase.Planning || PlanningMapPointerAllowed(point) && !(BountyContracts.IsMilestone(Council.Wave) && PlanningBossRect.Contains(point))); }

        /// <summary>
        /// Converts the wave's friendly range multiplier into a whole percent; a multiplier of 0.75
        /// gives 25.
        /// </summary>
        int NightRangePenalty => Mathf.RoundToInt((1 - WaveCatalog.FriendlyRangeMultiplier(Council.Wave)) * 100);
        void DrawOutposts() { DrawGarrisonBadges(); }

        /// <summary>
        /// Puts a badge only over defenders that have at least one dead member, and shows either
        /// the time left to rally or a blocked marker.
        /// </summary>
        void DrawRecoveryIndicators()
        {
            foreach (var defender in Battle.Defenders)
            {
                bool needsRally = false;
                if (defender.Members != null) foreach (var member in defender.Members) if (!member.Alive) { needsRally = true; break; }
                if (!needsRally) continue;
                // The anchor is dropped onto the terrain height plus 0.12 so the badge tracks the
                // ground under the post.
                var position = defender.Anchor; position.y = Map.GroundHeight(position) + .12f;
                var point = view.WorldToScreenPoint(position);
                // Screen pixels are scaled into the 1600×1000 layout, with y flipped from a
                // bottom-left to a top-left origin. On a 1920×1080 screen the point (960, 540)
                // maps to (800, 500).
                var ui = new Vector2(point.x * 1600 / Screen.width, (Screen.height - point.y) * 1000 / Screen.height);
                // A z of zero or below means the point is behind the camera, so no badge is drawn.
                if (point.z <= 0 || !WorldLabelVisible(ui)) continue;
                var rect = new Rect(ui.x - 22, ui.y - 10, 44, 23);
                Color color = defender.RallyBlocked ? gold : teal;
                Fill(rect, new Color(.025f, .04f, .045f, .83f)); Glyph(new Rect(rect.x + 2, rect.y + 2, 16, 16), UiGlyphs.Get("recovery"), color);
                float required = BattleSimulation.RecoverySeconds(defender); bool scout = defender.Squad.Kind == UnitKind.ScoutBrigade;
                // A blocked rally shows "!". Otherwise it shows the remaining seconds rounded up
                // and never negative: with 35 required and 12.3 done it reads "23s".
                string status = defender.RallyBlocked ? "!" : Mathf.CeilToInt(Mathf.Max(0, required - defender.RallyProgress)) + "s";
                Label(new Rect(rect.x + 18, rect.y + 1, 26, 19), status, tiny, color);
                Fill(new Rect(rect.x + 2, rect.yMax - 3, 40, 2), line); Fill(new Rect(rect.x + 2, rect.yMax - 3, 40 * BattleSimulation.RecoveryFraction(defender), 2), color);
                // Scout brigades get their own wording for reset and recovery. Every other squad
                // gets the shorter note about returning with 40% health.
                if (rect.Contains(Event.current.mousePosition)) displayTooltip = CouncilModel.Definitions[(int)defender.Squad.Kind].Name + " · " + (defender.RallyBlocked ? scout ? "Scout recovery reset: combat, nearby enemies or frozen riders." : "Rally paused: nearby enemies or frozen soldiers." : "Rallying: " + defender.RallyProgress.ToString("0") + " / " + required.ToString("0") + " safe seconds.") + "\n" + (scout ? "Scouts need 35 uninterrupted safe seconds. Keep enemies 14 m from fallen riders and 9 m from their posts; fighting or taking hits resets recovery. Clerics heal survivors but cannot shorten this wait. Riders return where they fell with 40% health and need 3 seconds to stand up." : "Fallen soldiers return with " + 40 + "% health. Keep the post clear to recover.");
            }
        }

        void DrawCombatOverlay()
        {
            Fill(new Rect(0, 974, 1600, 26), ink);
            // The status is empty when there is no packet plan. During a break it counts down to
            // the next attack; otherwise it shows the current assault, shown as at least 1, out of
            // the plan length.
            string status = Battle.PacketPlan == null || Battle.PacketPlan.Length == 0 ? "" : Battle.InPacketBreak ? "REGROUP · NEXT ATTACK IN " + Mathf.CeilToInt(Mathf.Max(0, Battle.NextPacketAt - Battle.Elapsed)) + "s" : "ASSAULT " + Mathf.Max(1, Battle.CurrentPacket) + " / " + Battle.PacketPlan.Length;
            // A local message stays for 5 seconds after messageTime, then the battle's own event
            // message takes its place.
            Label(new Rect(15, 978, 1280, 20), status + "   ·   " + (Time.unscaledTime - messageTime < 5 ? message : Battle.EventMessage), small);
            Label(new Rect(1330, 978, 260, 20), "Middle-drag / WASD pan · Scroll zoom", small);

            // Without a selected squad of the local player, only the bottom strip is drawn.
            var squad = Council.FindSquad(active, selected); if (squad == null) return;
            var def = CouncilModel.Definitions[(int)squad.Kind];
            int memberCount = 0;
            // The member count comes from the first defender instance for this squad, the same
            // instance the roster loop below stops at, so the height and the rows agree.
            foreach (var defender in Battle.Defenders) if (defender.Squad.Id == squad.Id && defender.Members != null) { memberCount = defender.Members.Length; break; }
            // The ability text is measured at the 363 px width it is drawn with, but never counts
            // as less than 48 px.
            var rules = Mathf.Max(48, small.CalcHeight(new GUIContent(def.AbilityDescription), 363));
            // Keep the complete ability and every member inside the authored parchment.
            float height = 105 + rules + (memberCount > 0 ? 34 + memberCount * 14 : 0) + 12;
            // The panel bottom is fixed at 966 and it grows upward. With rules at 48 and 4 members
            // the height is 105 + 48 + 34 + 56 + 12 = 255, so y is 711.
            float y = 966 - height; Panel(new Rect(1198, y, 388, height));
            Label(new Rect(1211, y + 13, 320, 30), def.Name + "  " + new string('★', squad.Star), heading, UnitColor((int)squad.Kind));
            bool close = Button(new Rect(1548, y + 9, 25, 25), ""); Glyph(new Rect(1554, y + 15, 13, 13), UiGlyphs.Get("close"), white);
            // Closing clears the selection by setting it to −1.
            if (close) { selected = -1; return; }
            DrawCombatRole(new Rect(1236, y + 50, 20, 22), def);
            Label(new Rect(1264, y + 48, 307, 41), def.AbilityNameAtRank(squad.Star) + " · " + def.ManaCostAtRank(squad.Star) + " MANA", small, gold);
            Label(new Rect(1211, y + 94, 363, rules), def.AbilityDescription, small);
            float rosterY = y + rules + 108;
            foreach (var instance in Battle.Defenders)
            {
                if (instance.Squad.Id != squad.Id || instance.Members == null) continue;
                Label(new Rect(1211, rosterY, 364, 19), "SOLDIER     HEALTH                         MANA", small);
                for (int i = 0; i < instance.Members.Length; i++)
                {
                    var member = instance.Members[i]; float rowY = rosterY + 27 + i * 14;
                    Label(new Rect(1211, rowY - 4, 81, 17), "#" + (i + 1) + (member.Alive ? "" : " DOWN"), small, member.Alive ? white : dim);
                    // Dividing by at least 1 guards against a zero maximum, and clamping keeps
                    // each bar inside its 125 px or 127 px track.
                    Fill(new Rect(1300, rowY, 125, 3), line); Fill(new Rect(1300, rowY, 125 * Mathf.Clamp01(member.Health / Mathf.Max(1, member.MaxHealth)), 3), teal);
                    Fill(new Rect(1440, rowY, 127, 3), line); Fill(new Rect(1440, rowY, 127 * Mathf.Clamp01(member.Mana / Mathf.Max(1, member.MaxMana)), 3), new Color(.47f, .59f, .95f));
                }
                break;
            }
        }

        void DrawCouncil() { DrawCompactCouncil(); }
        /// <summary>
        /// In planning, this shows the milestone boss offer with camera jump buttons, and only on
        /// milestone waves. In other phases it shows the live contract status from Battle.Contract,
        /// plus a marker over the objective while the contract is active.
        /// </summary>
        void DrawBountyContract()
        {
            if (Council.Phase == Phase.Planning)
            {
                if (!BountyContracts.IsMilestone(Council.Wave)) return;
                var offer = BountyContracts.Offer(Council.Wave, Map);
                Panel(PlanningBossRect); Glyph(new Rect(291, 127, 24, 28), UiGlyphs.Get("contract"), gold); Label(new Rect(329, 123, 750, 25), "MILESTONE BOSS · " + offer.Name.ToUpperInvariant(), cardTitle, gold);
                string reward = BountyContracts.RewardSummary(Council.Wave); Label(new Rect(329, 151, 750, 23), reward + " · Breach: −15 GATE HP · Assault 2", small, white);
                // Both jump buttons flatten the focus to y 0, zoom the orthographic camera to size
                // 40 and then reposition it.
                if (Button(new Rect(1102, 128, 149, 37), "SHOW SPAWN", true)) { cameraFocus = Map.SpawnPosition(offer.Route, Council.Wave, offer.Kind); cameraFocus.y = 0; view.orthographicSize = 40; PositionCamera(); }
                if (Button(new Rect(1262, 128, 294, 37), "SHOW BOSS OBJECTIVE", true)) { cameraFocus = offer.ObjectivePosition; cameraFocus.y = 0; view.orthographicSize = 40; PositionCamera(); }
                if (new Rect(278, 116, 805, 64).Contains(Event.current.mousePosition)) threatTooltip = offer.Objective + "\n\nSPAWN: " + CanyonTerrain.RouteName(offer.Route) + " · Arrives with Assault 2. Follow the thick red route from the skull entrance marker. The route remains visible during combat. " + (offer.Kind == EnemyKind.OrcWarAirship ? "This gunship hunts constructed garrisons, moving to the next surviving fort after each falls." : offer.Kind == EnemyKind.FrostDrake ? "This boss flies directly to the gates." : "This boss follows the marked road and stops to fight nearby soldiers.") + "\n\n" + offer.SkillSummary + "\n\nThis boss is part of the wave. Reward: " + reward + ". Recruit rewards wait safely until claimed during planning.\nCrossing the marked objective damages the shared gates by 15% of maximum health, once.";
                return;
            }
            // No banner is shown without a contract, or while its status is None or Offered.
            var contract = Battle.Contract; if (contract == null || contract.Status == BountyContractStatus.None || contract.Status == BountyContractStatus.Offered) return;
            bool active = contract.Status == BountyContractStatus.Active;
            Panel(new Rect(455, 63, 690, 41)); Glyph(new Rect(466, 71, 22, 24), UiGlyphs.Get("contract"), gold);
            // An active contract whose EnemyId is still negative has no spawned boss yet, so it
            // reads as arriving in Assault 2.
            string result = active ? contract.EnemyId < 0 ? "ARRIVES IN ASSAULT 2" : "STOP THE MARKED BOSS" : contract.Status == BountyContractStatus.Succeeded ? "DEFEATED" : "BREACHED · −15 GATE HP";
            Label(new Rect(500, 72, 632, 27), contract.Name.ToUpperInvariant() + " · " + result, small, active ? gold : contract.Status == BountyContractStatus.Succeeded ? teal : new Color(.96f, .46f, .32f));
            if (active)
            {
                // The objective marker is projected from 2 units above the objective and scaled
                // into the layout the same way as the rally badges. It is skipped when the point
                // is behind the camera.
                var point = view.WorldToScreenPoint(contract.ObjectivePosition + Vector3.up * 2); if (point.z > 0)
                {
                    var rect = new Rect(point.x * 1600 / Screen.width - 15, (Screen.height - point.y) * 1000 / Screen.height - 15, 30, 30); Glyph(rect, UiGlyphs.Get("contract"), gold); if (rect.Contains(Event.current.mousePosition)) threatTooltip = "DEFEND THIS LANDMARK · " + contract.Landmark + "\n" + contract.Objective;
                }
            }
        }
        void DrawBottom() { DrawCompactBottom(); }
    }
}
