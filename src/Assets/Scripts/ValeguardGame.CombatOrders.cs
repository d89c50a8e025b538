/*
 * Combat-phase command layer for the game: it turns mouse and keyboard input into squad combat
 * orders or shared-cannon orders sent through Online, draws the order panel and world-space target
 * markers, places the range rings, and wipes client state when the debug revision changes.
 * HandleCombatPointer and UpdateCombatShortcuts filter input through CombatUiAvailable and
 * CombatWorldPointerAllowed, then route to SendCannonOrder when a cannon garrison is selected and
 * to SendCombatOrder otherwise. DrawCombatOrders and UpdateCombatRange likewise let the cannon
 * path claim the frame first. Pointer and marker positions use a 1600x1000 virtual canvas, and the
 * selected, selectedCannonGarrison and inspectedEnemy fields tie input and drawing together.
 * Gold-price helpers close the file.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        /// <summary>Priority markers and shared-cannon HUD/input for the open cannon panel.</summary>
        bool DrawCannonOrders()
        {
            var site = SelectedCannonGarrison();
            // Returning false lets DrawCombatOrders fall through to the squad panel.
            if (site == null) return false;
            Panel(CombatControlsRect); Fill(new Rect(16, 902, 702, 2), gold);
            // Any order other than Auto counts as active: it turns the title gold and is the only
            // case where the AUTO button is enabled.
            bool active = site.CannonOrder != GarrisonCannonOrderKind.Auto;
            string state = site.CannonOrder == GarrisonCannonOrderKind.Focus ? "PRIORITY TARGET" : site.CannonOrder == GarrisonCannonOrderKind.Ground ? "BOMBARD GROUND" : "AUTOMATIC FIRE";
            Label(new Rect(28, 910, 498, 21), site.Name.ToUpperInvariant() + " · " + state, small, active ? gold : white);
            Label(new Rect(28, 937, 498, 20), "Right-click an enemy or ground · 40m range · Shared cannon", tiny, dim);
            if (Button(new Rect(544, 916, 160, 35), "AUTO · ⌫", active)) SendCannonOrder(GarrisonCannonOrderKind.Auto, Vector3.zero, -1);
            // In Auto mode there is no marker to draw, but the panel was drawn, so this still
            // reports true.
            if (!active) return true;
            Vector3 point = site.CannonOrderPoint;
            // A Focus marker follows the live enemy, lifted 1.5 units. If that enemy has died or
            // is shadow-concealed, no marker is drawn.
            if (site.CannonOrder == GarrisonCannonOrderKind.Focus)
            {
                var target = Battle.Enemies.Find(e => e.Id == site.CannonTargetId && e.Alive && !e.ShadowConcealed);
                if (target == null) return true;
                point = target.Position + Vector3.up * 1.5f;
            }
            var screenPoint = view.WorldToScreenPoint(point + Vector3.up * .25f);
            // A z of zero or less means the point is behind the camera, and projecting it would
            // mirror the marker onto the screen.
            if (screenPoint.z <= 0) return true;
            // Maps screen pixels into the 1600x1000 GUI canvas and flips y, because screen space
            // grows upward. On 1920x1080, (960, 540) becomes (800, 500).
            var markerPoint = new Vector2(screenPoint.x * 1600 / Screen.width, (Screen.height - screenPoint.y) * 1000 / Screen.height);
            if (!TeamPingViewport().Contains(markerPoint)) return true;
            var color = site.CannonOrder == GarrisonCannonOrderKind.Focus ? new Color(1f,.23f,.19f) : gold;
            // 24 segments of a ring with radius 13 around the marker.
            for (int i = 0; i < 24; i++)
            {
                float a0 = i * Mathf.PI * 2 / 24, a1 = (i + 1) * Mathf.PI * 2 / 24;
                Vector2 v0 = markerPoint + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 13, v1 = markerPoint + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 13;
                PingLine(v0, v1, 2, color);
            }
            // Four crosshair ticks from 8 to 19 units out, cutting across the 13-unit ring.
            PingLine(markerPoint + Vector2.left * 19, markerPoint + Vector2.left * 8, 2, color);
            PingLine(markerPoint + Vector2.right * 8, markerPoint + Vector2.right * 19, 2, color);
            PingLine(markerPoint + Vector2.up * 19, markerPoint + Vector2.up * 8, 2, color);
            PingLine(markerPoint + Vector2.down * 8, markerPoint + Vector2.down * 19, 2, color);
            Label(new Rect(markerPoint.x - 78, markerPoint.y + 22, 156, 19), "CANNON TARGET", new GUIStyle(tiny) { alignment = TextAnchor.MiddleCenter }, color);
            return true;
        }

        /// <summary>
        /// Shares its top edge (y 902) with the coloured stripe both panels draw, so it spans y
        /// 902–964. The pointer filter also uses it to keep panel clicks out of the world.
        /// </summary>
        public static Rect CombatControlsRect => new Rect(16, 902, 702, 62);

        /// <summary>
        /// Closed whenever an overlay is open. The frame checks block it for one extra frame after
        /// detailsBlockFrame or clarityBlockFrame is set, so a click that closes a window is not
        /// read as a world click.
        /// </summary>
        bool CombatUiAvailable =>
            Online != null && Online.CanCombatOrder
                && !debugWindow && !hideHud && !help && !soundSettings && !claritySettings && !UnitDetailsOpen && !recapOpen && !armyDrawer
                && Time.frameCount > detailsBlockFrame && Time.frameCount > clarityBlockFrame;

        /// <summary>
        /// Yields a defender only if the selected squad belongs to the active player and has a slot
        /// of zero or more; anything else gives null.
        /// </summary>
        DefenderState SelectedCombatDefender()
        {
            var defender = Battle == null ? null : Battle.CombatDefender(selected);
            if (defender == null || defender.Squad.Owner != active || defender.Squad.Slot < 0) return null;
            return defender;
        }

        Rect CombatInspectionRect()
        {
            // With no squad the rect is empty, so it never contains the pointer.
            var squad = Council.FindSquad(active, selected);
            if (squad == null) return default(Rect);
            int memberCount = Battle.CombatDefender(selected)?.Members?.Length ?? 0;
            // Uses 60 before styles exist; otherwise the ability text height at width 363, at
            // least 48.
            float abilityHeight = small == null ? 60 : Mathf.Max(48, small.CalcHeight(new GUIContent(CouncilModel.Definitions[(int)squad.Kind].AbilityDescription), 363));
            // For example, a 48-unit ability and 3 members give 117 + 48 + 34 + 42 = 241, so the
            // card spans y 725–966.
            float height = 117 + abilityHeight + (memberCount == 0 ? 0 : 34 + memberCount * 14);
            return new Rect(1198, 966 - height, 388, height);
        }

        bool CombatWorldPointerAllowed(Vector2 point)
        {
            // Holding the ping modifier or the middle mouse button sends no world clicks.
            if (!CombatUiAvailable || TeamPingModifier || Input.GetMouseButton(2)) return false;
            // Bands above y 112 and below y 974 belong to the HUD.
            if (point.y < 112 || point.y > 974) return false;
            // The controls panel blocks clicks only while a squad or cannon is selected, which is
            // when it can be drawn.
            if ((selected >= 0 || selectedCannonGarrison >= 0) && CombatControlsRect.Contains(point)) return false;
            if (selected >= 0 && CombatInspectionRect().Contains(point)) return false;
            foreach (var bounds in outpostUiRects) if (bounds.Contains(point)) return false;
            foreach (var bounds in stragglerRects) if (bounds.Contains(point)) return false;
            return true;
        }

        /// <summary>
        /// A left click on a pointed squad selects it and drops any cannon selection. A left click
        /// on empty space with nothing hovered or inspected clears both selections. A right click
        /// issues an order, and a selected cannon takes precedence over a squad.
        /// </summary>
        void HandleCombatPointer(int pointed)
        {
            var point = new Vector2(Input.mousePosition.x * 1600 / Screen.width, (Screen.height - Input.mousePosition.y) * 1000 / Screen.height);
            if (!CombatWorldPointerAllowed(point)) return;
            if (Input.GetMouseButtonDown(0))
            {
                if (pointed >= 0) { selected = pointed; selectedCannonGarrison = -1; }
                else if (hover < 0 && inspectedEnemy < 0) { selected = -1; selectedCannonGarrison = -1; }
            }
            if (!Input.GetMouseButtonDown(1)) return;
            if (SelectedCannonGarrison() != null)
            {
                if (inspectedEnemy >= 0) { SendCannonOrder(GarrisonCannonOrderKind.Focus, Vector3.zero, inspectedEnemy); return; }
                // If the ray misses the ground, no order is sent.
                if (Map.TryPickGround(view.ScreenPointToRay(Input.mousePosition), out Vector3 cannonPoint)) SendCannonOrder(GarrisonCannonOrderKind.Ground, cannonPoint, -1);
                return;
            }
            var defender = SelectedCombatDefender();
            if (defender == null || !defender.Alive) return;
            // An inspected enemy becomes a focus target. Otherwise the ground hit becomes an
            // attack-move destination.
            if (inspectedEnemy >= 0) SendCombatOrder(CombatOrderKind.Focus, Vector3.zero, inspectedEnemy);
            else if (Map.TryPickGround(view.ScreenPointToRay(Input.mousePosition), out Vector3 destination)) SendCombatOrder(CombatOrderKind.AttackMove, destination, -1);
        }

        void UpdateCombatShortcuts()
        {
            // A non-zero keyboardControl means a GUI control has keyboard focus, so typing into it
            // never triggers shortcuts.
            if (!CombatUiAvailable || TeamPingModifier || GUIUtility.keyboardControl != 0) return;
            if (SelectedCannonGarrison() != null)
            {
                if (Input.GetKeyDown(KeyCode.Backspace)) SendCannonOrder(GarrisonCannonOrderKind.Auto, Vector3.zero, -1);
                return;
            }
            // These keys match the labels on the AUTO and RETURN buttons.
            if (Input.GetKeyDown(KeyCode.Backspace)) SendCombatOrder(CombatOrderKind.Auto, Vector3.zero);
            else if (Input.GetKeyDown(KeyCode.H)) SendCombatOrder(CombatOrderKind.Return, Vector3.zero);
        }

        void SendCombatOrder(CombatOrderKind kind, Vector3 point, int target = -1)
        {
            // Rechecks availability and aliveness so buttons and hotkeys share one set of guards.
            // Online.Notice is then shown as the HUD message, stamped with unscaled time.
            var defender = SelectedCombatDefender();
            if (!CombatUiAvailable || defender == null || !defender.Alive) return;
            Online.CombatOrder(defender.Squad.Id, kind, point, target);
            message = Online.Notice; messageTime = Time.unscaledTime;
        }

        bool UpdateCombatRange()
        {
            // Returns false only outside combat. True means this method handled the rings this
            // frame, including hiding them.
            if (Council.Phase != Phase.Combat) return false;
            // When the cannon range is shown, the squad rings are left alone.
            if (DrawCannonCommandRange()) return true;
            var defender = SelectedCombatDefender();
            bool visible = CombatUiAvailable && defender != null && defender.Alive;
            // The formation ring never shows in combat.
            rangeRing.enabled = bladeRing.enabled = visible; formationRing.enabled = false;
            if (!visible) return true;
            rangeRing.material.color = gold;
            bladeRing.material.color = new Color(.34f,.83f,.80f,.65f);
            // The command ring is centred on the squad's Anchor and the attack ring on its current
            // Position. Scout brigades use rifle range.
            float commandRadius = BattleSimulation.CombatCommandRadius(defender.Squad.Kind);
            float attackRadius = defender.Squad.Kind == UnitKind.ScoutBrigade ? Battle.ScoutRifleRange(defender) : Battle.Range(defender);
            for (int i = 0; i < 80; i++)
            {
                float angle = i * Mathf.PI * 2 / 80;
                Vector3 circleDirection = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                Vector3 command = defender.Anchor + circleDirection * commandRadius;
                // Each point sits on the terrain. Offsets of .22 and .18 keep the two rings from
                // drawing at the same height.
                command.y = Map.GroundHeight(command) + .22f; rangeRing.SetPosition(i, command);
                Vector3 range = defender.Position + circleDirection * attackRadius;
                range.y = Map.GroundHeight(range) + .18f;
                bladeRing.SetPosition(i, range);
            }
            return true;
        }

        void DrawCombatOrders()
        {
            if (!CombatUiAvailable) return;
            // A selected cannon's panel replaces the squad panel.
            if (DrawCannonOrders()) return;
            var defender = SelectedCombatDefender(); if (defender == null) return;
            Panel(CombatControlsRect); Fill(new Rect(16, 902, 702, 2), OwnerColors[active]);
            // An inactive order reads as automatic. An active one reads by kind: Focus, Return, or
            // anything else as attack-move.
            string state = defender.CombatOrder.Active ? defender.CombatOrder.Kind == CombatOrderKind.Focus ? "ATTACK TARGET" : defender.CombatOrder.Kind == CombatOrderKind.Return ? "RETURNING TO POST" : "ATTACK-MOVE" : "AUTOMATIC COMBAT";
            // The radius is rounded for display, so 24.6 shows as 25m.
            Label(new Rect(28, 910, 390, 21), state + " · " + Mathf.RoundToInt(BattleSimulation.CombatCommandRadius(defender.Squad.Kind)) + "m COMMAND CIRCLE", small, defender.CombatOrder.Active ? gold : white);
            Label(new Rect(28, 937, 393, 20), "Right-click: ground = attack-move · enemy = attack target", tiny, dim);
            // AUTO is enabled only while an order is active; RETURN is enabled whenever the squad
            // is alive.
            if (Button(new Rect(435, 916, 123, 35), "AUTO · ⌫", defender.Alive && defender.CombatOrder.Active)) SendCombatOrder(CombatOrderKind.Auto, Vector3.zero);
            if (Button(new Rect(568, 916, 136, 35), "RETURN · H", defender.Alive)) SendCombatOrder(CombatOrderKind.Return, Vector3.zero);
            if (!defender.CombatOrder.Active) return;
            bool attack = defender.CombatOrder.Kind == CombatOrderKind.Focus;
            // Non-focus orders mark their Destination, lifted .35.
            var wp = defender.CombatOrder.Destination + Vector3.up * .35f;
            if (attack)
            {
                var target = Battle.Enemies.Find(e => e.Id == defender.CombatOrder.TargetId && e.Alive && !e.ShadowConcealed);
                if (target == null) return;
                wp = target.Position + Vector3.up * 1.5f;
            }
            var screen = view.WorldToScreenPoint(wp);
            if (screen.z <= 0) return;
            var mark = new Vector2(screen.x * 1600 / Screen.width, (Screen.height - screen.y) * 1000 / Screen.height);
            if (!TeamPingViewport().Contains(mark)) return;
            var color = attack ? new Color(1f, .23f, .19f) : gold;
            // Precedence gives attack ? 15 : (10 + sine). A focus bracket stays at 15, while the
            // destination ring pulses between 8.5 and 11.5.
            float pulse = attack ? 15 : 10 + Mathf.Sin(Time.unscaledTime * 5) * 1.5f;
            if (attack)
            {
                for (int i = 0; i < 4; i++)
                {
                    // i = 0..3 gives the corners (-1,-1), (1,-1), (-1,1), (1,1). Each corner gets
                    // two 7-unit strokes pointing back along the axes.
                    float sx = i % 2 == 0 ? -1 : 1, sy = i < 2 ? -1 : 1;
                    var corner = mark + new Vector2(sx * pulse, sy * pulse);
                    PingLine(corner, corner - new Vector2(sx * 7, 0), 2.5f, color);
                    PingLine(corner, corner - new Vector2(0, sy * 7), 2.5f, color);
                }
            }
            else
            {
                for (int i = 0; i < 28; i++)
                {
                    float a0 = i * Mathf.PI * 2 / 28, a1 = (i + 1) * Mathf.PI * 2 / 28;
                    PingLine(mark + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * pulse, mark + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * pulse, 2, color);
                }
                // A small upward chevron inside the ring.
                PingLine(mark + new Vector2(-4,2), mark + new Vector2(0,-3), 2, color);
                PingLine(mark + new Vector2(0,-3), mark + new Vector2(4,2), 2, color);
            }
            var label = new GUIStyle(tiny) { alignment = TextAnchor.MiddleCenter };
            Label(new Rect(mark.x - 80, mark.y + 20, 160, 19), attack ? "ATTACK TARGET" : defender.CombatOrder.Kind == CombatOrderKind.Return ? "RETURN" : "ATTACK-MOVE", label, color);
        }

        void RefreshDebugUi()
        {
            // Without a started session, the window closes and the click count and seen revision
            // reset. The next session then starts from -1.
            if (Online == null || !Online.Started) { debugWindow = false; debugCrestClicks = 0; seenDebugRevision = -1; return; }
            if (!Online.IsHost) debugWindow = false;
            if (seenDebugRevision == Online.DebugRevision) return;
            // The first revision seen after a reset is only recorded, unless the session is a
            // debug session. Later changes always wipe local state.
            bool applyEnvironment = seenDebugRevision >= 0 || Online.DebugSession;
            seenDebugRevision = Online.DebugRevision; if (!applyEnvironment) return;
            // Clears selection, placement, recap, fusion, presentation, health, markers and pings,
            // then refocuses the camera on the current wave.
            selected = hover = inspectedEnemy = lastLocatedSquad = -1;
            placingFlag = hasPlacement = hasFlagPreview = dragPanning = false; deploymentDrag.Cancel();
            accumulator = 0; shownWave = -1; nextPlacementSearch = 0;
            recapOpen = armyDrawer = false; recapSeenWave = 0; recapRows.Clear();
            if (UnitDetailsOpen) CloseUnitDetails();
            if (ReadyConfirmationOpen) CancelReadyConfirmation();
            xpFeedback.Observe(-1, 0, 1, 0, Time.unscaledTime, false);
            fusionOwner = -1; fusionActiveMask = 0; queuedFusionStar = 0; focusFusionSquad = latestFusionSquad = -1; observedSquadRanks.Clear(); observedSquadKinds.Clear(); fusionGlows.Clear(); fusionEmpowerment?.Clear();
            garrisonPresentation.Reset();
            presentation?.ResetForFreshSetup();
            healthRects.Clear(); friendlyHealthShown = enemyHealthShown = 0;
            formationMarkers.Clear(); traitRefresh = 0;
            waveIntroduction.Observe(false, 0, Phase.Council, Time.unscaledTime);
            // planningOutposts is handed to the notice before being nulled, so this order matters.
            forwardBaseNotice.Observe(false, Council.Wave, true, planningOutposts);
            planningOutposts = null; focusedForwardBase = -1; outpostUiRects.Clear();
            teamPingLabelRects.Clear(); nextLocalPingAt = 0;
            cameraFocus = Map.CouncilFocus(Council.Wave);
        }

        void HandleSecretDebugButton()
        {
            // Only the host with a connected relay, while GUI input is enabled, can open the debug
            // window.
            if (!Online.Started || !Online.IsHost || Online.Relay == null || !Online.Relay.IsConnected || !GUI.enabled) return;
            var ev = Event.current;
            if (ev.type != EventType.MouseDown || ev.button != 0 || !new Rect(10, 5, 42, 44).Contains(ev.mousePosition)) return;
            // Each left click on the crest within 2 s of the previous one adds to the count; a
            // longer gap restarts at 1. Clicks at 0, 1.5, 3, 4.9 and 6.0 s open the window on the
            // fifth; a 2.5 s gap would restart the count.
            debugCrestClicks = Time.unscaledTime - debugLastClick <= 2 ? debugCrestClicks + 1 : 1;
            // Use() consumes the click so later GUI code in this pass does not also act on it.
            debugLastClick = Time.unscaledTime; ev.Use();
            if (debugCrestClicks < 5) return;
            debugCrestClicks = 0; debugWindow = true; hideHud = help = soundSettings = claritySettings = recapOpen = armyDrawer = false;
            debugWave = Council.Wave; debugLevel = Council.Players[active].Level; debugOwner = active;
            // Other overlays and in-progress drags are closed. Debug fields start from the current
            // wave and the active player.
            CloseUnitDetails(); CancelReadyConfirmation(); deploymentDrag.Cancel(); hasPlacement = hasFlagPreview = dragPanning = false; hover = -1; GUIUtility.keyboardControl = 0;
        }

        void CloseDebugWindow()
        {
            debugWindow = false;
            // CombatUiAvailable needs frameCount to exceed this, so combat input stays off this
            // frame and the next. That keeps the closing click from issuing an order.
            detailsBlockFrame = Time.frameCount + 1;
            GUIUtility.keyboardControl = 0;
        }

        GUIStyle CurrencyStyle(GUIStyle source, bool action)
        {
            // Two cached styles, one for actions and one for amounts, are built on first use with
            // padding and margins stripped.
            var style = action ? currencyActionStyle : currencyAmountStyle;
            if (style == null)
            {
                style = new GUIStyle(source) { padding = new RectOffset(), margin = new RectOffset(), contentOffset = Vector2.zero,
                    wordWrap = false, clipping = TextClipping.Clip, fixedWidth = 0, fixedHeight = 0, alignment = action ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft };
                if (action) currencyActionStyle = style; else currencyAmountStyle = style;
            }
            // Font fields are recopied on every call. This undoes the fontSize changes callers
            // make to the shared cached style.
            style.font = source.font; style.fontSize = source.fontSize; style.fontStyle = source.fontStyle;
            return style;
        }
        /// <summary>
        /// Draws an empty button, then overlays the label on the left and a coin with the price on
        /// the right. Returns the button's click result.
        /// </summary>
        bool GoldButton(Rect bounds, string label, int price, bool enabled = true, bool accent = false, Texture2D actionIcon = null)
        {
            actionIcon = actionIcon ?? UiGlyphs.ForLabel(label);
            bool result = Button(bounds, "", enabled, accent, actionIcon);
            // A 35-high button gives 16.8, within the 12–21 clamp.
            float iconSize = Mathf.Clamp(bounds.height * .48f, 12, 21);
            var actionStyle = CurrencyStyle(button, true);
            // The price text is capped at size 14.
            var priceStyle = CurrencyStyle(button, false); priceStyle.fontSize = Mathf.Min(button.fontSize, 14);
            string amount = price.ToString();
            float amountWidth = Mathf.Ceil(priceStyle.CalcSize(new GUIContent(amount)).x) + 2;
            float groupWidth = iconSize + 5 + amountWidth;
            // The price group is right-aligned 8 units from the edge. The label fills what is
            // left, keeping 7 units from the price.
            var priceBounds = new Rect(bounds.xMax - groupWidth - 8, bounds.y, groupWidth, bounds.height);
            float actionLeft = bounds.x + (actionIcon != null ? iconSize + 13 : 8);
            var actionBounds = new Rect(actionLeft, bounds.y, Mathf.Max(1, priceBounds.x - actionLeft - 7), bounds.height);
            while (actionStyle.fontSize > 10 && actionStyle.CalcSize(new GUIContent(label)).x > actionBounds.width) actionStyle.fontSize--;
            Label(actionBounds, label, actionStyle, enabled ? white : dim);
            GoldAmount(priceBounds, amount, priceStyle, enabled ? gold : dim, iconSize);
            return result;
        }
        void GoldAmount(Rect bounds, string amount, GUIStyle style = null, Color? color = null, float iconSize = 16)
        {
            // The coin never grows taller than the bounds and is vertically centred, with the text
            // 5 units to its right.
            iconSize = Mathf.Min(iconSize, bounds.height);
            var textStyle = CurrencyStyle(style ?? small, false);
            var iconBounds = new Rect(bounds.x, bounds.center.y - iconSize * .5f, iconSize, iconSize);
            Glyph(iconBounds, UiGlyphs.Get("coin"));
            var amountBounds = new Rect(bounds.x + iconSize + 5, bounds.y, Mathf.Max(1, bounds.width - iconSize - 5), bounds.height);
            Label(amountBounds, amount, textStyle, color ?? gold);
        }
        void GoldIncome(Rect bounds, string label, int amount, GUIStyle style = null)
        {
            // Fits the label, "+amount", a 13-unit coin and 11 units of spacing into the bounds.
            var labelStyle = style ?? small; int original = labelStyle.fontSize; string value = "+" + amount;
            const float iconSize = 13; float needed = labelStyle.CalcSize(new GUIContent(label)).x + labelStyle.CalcSize(new GUIContent(value)).x + iconSize + 11;
            // Scales the font by the shortfall. With size 16, width 120 and 160 needed, it gets
            // floor(12) = 12, clamped between 10 and the original size.
            labelStyle.fontSize = Mathf.Clamp(Mathf.FloorToInt(original * bounds.width / Mathf.Max(1, needed)), 10, original);
            float labelWidth = labelStyle.CalcSize(new GUIContent(label)).x;
            Label(new Rect(bounds.x, bounds.y, labelWidth + 2, bounds.height), label, labelStyle, dim);
            GoldAmount(new Rect(bounds.x + labelWidth + 5, bounds.y, bounds.width - labelWidth - 5, bounds.height), value, labelStyle, gold, iconSize);
            // The caller's style was changed in place, so its size is restored.
            labelStyle.fontSize = original;
        }
    }
}
