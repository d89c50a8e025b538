/*
 * Draws the planning-phase bottom bar: the XP bar, the buy, reroll and lock buttons, the income
 * readout, five shop cards, a scrollable strip of reserve squads and a status line. It also gates
 * readying up behind a confirmation modal when deployment slots are still open. RequestReady takes
 * a snapshot of the council, online session, owner, wave and deployment counts.
 * RefreshReadyConfirmation runs before every draw or confirm and closes the modal if any
 * snapshotted value drifts. A version counter makes sure "READY ANYWAY" only sends an order for
 * numbers that were actually shown on screen. The remaining members compute friendly shield bar
 * values and, late in combat, mark the last few enemies and cycle the camera through them.
 */
using System;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        public CouncilModel Council { get; private set; }
        public BattleSimulation Battle { get; private set; }

        private void DrawCompactBottom()
        {
            // Captured once so every order button and the interest readout in this draw use the
            // same answer. When orders are unavailable, interest falls back to the bank recorded
            // at wave start instead of live gold.
            bool localOrderable = Online.CanOrder;
            CommanderState player = Council.Players[active];
            Fill(new Rect(0f, 840f, 1600f, 160f), ink);
            Fill(new Rect(0f, 840f, 1600f, 1f), line);
            int level, barTarget, barRemaining; float barQuantity, barFill;
            // The bar values come from xpFeedback rather than straight from the player. They are
            // sampled at unscaled time, so the fill and pulse animations keep running even when
            // Time.timeScale is changed.
            xpFeedback.Bar(Time.unscaledTime, out level, out barQuantity, out barTarget, out barFill, out barRemaining);
            float impactPulse = xpFeedback.Pulse(Time.unscaledTime);
            bool levelFlashing = xpFeedback.LevelFlash(Time.unscaledTime);
            // The bar turns gold while the level-up flash is active. Otherwise it shifts from teal
            // toward white by up to 55% of the impact pulse; for example, a pulse of 1 gives a
            // 0.55 blend.
            Color barColor = levelFlashing ? gold : Color.Lerp(teal, white, impactPulse * 0.55f);
            // There are three captions. Below level 9 it shows level progress. At level 9 with a
            // nonzero target it shows reinforcement progress. A zero target at level 9 means no
            // further slots can be bought.
            string progress = level < 9
                ? "LEVEL " + level + " · " + Mathf.FloorToInt(barQuantity) + " / " + barTarget + " XP"
                : barTarget != 0
                    ? "REINFORCE · " + Mathf.FloorToInt(barQuantity) + " / " + barTarget + " XP"
                    : "LEVEL 9 · 32 SQUAD CAP";
            Label(new Rect(22f, 851f, 226f, 22f), progress, small, barColor);
            Fill(new Rect(22f, 875f, 226f, 6f), line);
            // A faint halo one pixel larger than the track, at alpha pulse × 0.2, is drawn under
            // the fill only while a pulse is running.
            if (impactPulse > 0f)
                Fill(new Rect(21f, 874f, 228f, 8f), new Color(barColor.r, barColor.g, barColor.b, impactPulse * 0.2f));
            Fill(new Rect(22f, 875f, 226f * barFill, 6f), barColor);
            // The tick uses 224 instead of 226 so its 2px width stays inside the track. For
            // example, barFill 0.5 puts it at x = 22 + 112 = 134, and a full bar puts it at
            // 246–248.
            if (impactPulse > 0f && barFill > 0f) Fill(new Rect(22f + 224f * barFill, 873f, 2f, 10f), new Color(1f, 0.95f, 0.77f, impactPulse * 0.8f));
            // This is disabled once XpToNextLevel reaches 0, so a fully reinforced commander
            // cannot spend gold on XP that would go nowhere.
            if (GoldButton(new Rect(22f, 888f, 226f, 33f), "BUY +4 XP", 4, localOrderable && player.Gold >= 4 && player.XpToNextLevel > 0, false))
                Order("xp", 0, 0);
            // The hover area spans the caption, the bar and the buy button (y 851 to 921), so the
            // tooltip appears over any of them.
            Rect xpHover = new Rect(22f, 851f, 226f, 70f);
            if (xpHover.Contains(Event.current.mousePosition))
                displayTooltip = player.Level >= 9
                    ? player.XpToNextLevel != 0 ? "LEVEL 9 · " + player.DeploymentCap + " squad slots. Next reinforcement adds one slot for " + player.XpToNextLevel + " XP. Wave, outpost and purchased XP all contribute. Slots 21–24 cost 12 XP each; 25–28 cost 16; 29–32 cost 20. Shop rarity stays at level 9." : "Fully reinforced: 32 squads per commander."
                    : "Train your commander to increase squad capacity and shop rarity. At level 9, XP continues into reinforcements for more army slots.";
            if (GoldButton(new Rect(22f, 931f, 111f, 33f), "REROLL", 2, localOrderable && player.Gold >= 2, false)) Order("reroll", 0, 0);
            if (Button(new Rect(142f, 931f, 106f, 33f), player.ShopLocked ? "LOCKED" : "LOCK SHOP", localOrderable, player.ShopLocked)) Order("lock", 0, 0);
            GoldIncome(new Rect(22f, 974f, 104f, 23f), "SURVIVE", CouncilModel.BaseIncome(Council.Wave), null);
            // Interest is integer gold / 10, capped at 5. For example, 37 gold gives 3 and 80 gold
            // gives 5.
            GoldIncome(new Rect(135f, 974f, 98f, 23f), "INTEREST", Mathf.Min(5, (localOrderable ? player.Gold : Council.WaveStartBank(active)) / 10), null);
            Glyph(new Rect(237f, 980f, 10f, 10f), UiGlyphs.Get("help"), dim);
            // One hover rectangle covers both income tiles and the help glyph, so a single tooltip
            // explains the whole row.
            Rect incomeRect = new Rect(22f, 974f, 226f, 23f);
            if (incomeRect.Contains(Event.current.mousePosition))
            {
                incomeTooltip = "Survive this wave: +" + CouncilModel.BaseIncome(Council.Wave) + " gold and +" + CouncilModel.PassiveExperience(Council.Wave) + " XP. Shared kills reward every commander equally. Bounty has diminishing returns, approaching " + CouncilModel.BountyLimitCoins(Council.Wave) + " gold. Fractional coins carry forward.\nInterest uses gold held when combat starts. Flawless defense adds 1–3 gold. Secured forward outposts add shared gold and XP.";
                // This breakdown is only appended after a wave that paid gold. Bounty is kept as a
                // raw count and shown divided by 120 with two decimals; for example, 300 shows as
                // "2.50".
                if (player.LastWaveIncome > 0) incomeTooltip += "\nLAST WAVE +" + player.LastWaveIncome + " GOLD / +" + player.LastWaveXp + " XP · Base " + player.LastWaveBaseIncome + " + outposts " + player.LastWaveOutpostGold + " + interest " + player.LastWaveInterest + " + flawless " + player.LastWaveFlawless + " + bounty " + (player.LastWaveBountyUnits / 120f).ToString("0.00") + ". Outposts supplied " + player.LastWaveOutpostXp + " of that XP.";
            }
            // Exactly five shop slots are drawn. A negative kind marks a slot that has already
            // been bought, and it shows only a "RECRUITED" placeholder.
            for (int shopIndex = 0; shopIndex < 5; shopIndex++)
            {
                Rect card = PlanningShopCard(shopIndex); float x = card.x;
                int kind = player.Shop[shopIndex];
                Fill(card, panel);
                if (kind < 0)
                    Label(new Rect(x + 15f, 899f, 220f, 28f), "RECRUITED", button, dim);
                else
                {
                    HandleUnitDetailsCard(Event.current, card, shopIndex, -1);
                    DrawUnitCard(card, kind, false);
                    UnitDef def = CouncilModel.Definitions[kind];
                    Color color = UnitColor(kind);
                    int star = player.ShopStars[shopIndex];
                    int price = Council.ShopPrice(active, shopIndex);
                    // A positive result means buying this card would fuse copies. It drives the
                    // gold rim, the FUSE label with that many stars and the button highlight.
                    int fusionStreak = Council.PurchaseFusionStar(active, (UnitKind)kind, star);
                    if (fusionStreak > 0)
                    {
                        // The rim alpha oscillates between 0.2 and 0.6. Four 3px strips are drawn
                        // just outside the card edges.
                        Color rim = new Color(gold.r, gold.g, gold.b, 0.4f + 0.2f * Mathf.Sin(Time.unscaledTime * 2.6f));
                        Fill(new Rect(x - 3f, card.y - 3f, card.width + 6f, 3f), rim);
                        Fill(new Rect(x - 3f, card.yMax, card.width + 6f, 3f), rim);
                        Fill(new Rect(x - 3f, card.y, 3f, card.height), rim);
                        Fill(new Rect(card.xMax, card.y, 3f, card.height), rim);
                    }
                    string name = def.Name.ToUpperInvariant();
                    int savedTitleSize = cardTitle.fontSize;
                    // The title font shrinks so long names fit in 190px. For example, size 20 with
                    // a measured width of 250 gives floor(3800 / 250) = 15. The result is clamped
                    // to 11..original, and the shared style is restored straight after the label.
                    cardTitle.fontSize = Mathf.Clamp(Mathf.FloorToInt(savedTitleSize * 190 / Mathf.Max(190f, cardTitle.CalcSize(new GUIContent(name)).x)), 11, savedTitleSize);
                    Label(new Rect(x + 12f, 860f, 190f, 24f), name, cardTitle, color);
                    cardTitle.fontSize = savedTitleSize;
                    Glyph(new Rect(x + 206f, 862f, 17f, 17f), UiGlyphs.Get("coin"));
                    Label(new Rect(x + 225f, 860f, 21f, 25f), price.ToString(), text, gold);
                    Texture2D sportrait = PortraitFor((UnitKind)kind, star);
                    if (sportrait != null) GUI.DrawTexture(new Rect(x + 7f, 889f, 86f, 86f), sportrait, ScaleMode.ScaleToFit, true);
                    // Only 2★ shop offers get the veteran badge, the top stripe and the
                    // price-breakdown tooltip.
                    if (star == 2)
                    {
                        Color bronze = new Color(0.78f, 0.91f, 1f);
                        Fill(new Rect(x + 7f, 943f, 86f, 25f), ink);
                        Label(new Rect(x + 10f, 944f, 82f, 22f), "★★ VETERAN", tiny, bronze);
                        Fill(new Rect(x + 3f, card.y + 3f, card.width - 6f, 2f), bronze);
                        if (card.Contains(Event.current.mousePosition)) displayTooltip = "2★ " + def.Name + " · " + price + " gold. Original cost tier " + def.Cost + ". Three copies already combined, plus 1 gold recruitment fee. Three matching veterans fuse into 3★. Right-click for actual veteran stats.";
                    }
                    Label(new Rect(x + 102f, 893f, 143f, 42f), def.Faction + "\n" + def.Class, small, color);
                    if (Button(new Rect(x + 99f, 947f, 100f, 30f), fusionStreak > 0 ? "FUSE " + new string('★', fusionStreak) : "RECRUIT", localOrderable && player.Gold >= price, fusionStreak > 0))
                        Buy(shopIndex);
                    DrawCombatRole(new Rect(x + 229f, 953f, 19f, 19f), def, false);
                }
            }
            Panel(PlanningStagingRect);
            Label(new Rect(280f, 759f, 146f, 22f), "ARMY STAGING", small, gold);
            Label(new Rect(280f, 803f, 146f, 18f), "Right-click for details", tiny);
            Label(new Rect(280f, 780f, 146f, 20f), player.StagingCount + " staging · " + player.BenchCount + " / 8 bench", small);
            // The reserve count sets the scroll content width at 196px per card. The width never
            // drops below the 1103px view width.
            int reserveCount = player.StagingCount + player.BenchCount;
            benchLabel ??= new GUIStyle(small) { fontSize = 13, wordWrap = true, clipping = TextClipping.Clip };
            // This is a one-shot request to scroll a squad into view. It finds the card's index in
            // the same -2-then-(-1) slot order used for drawing and scrolls so the card sits about
            // 480px from the left. For example, index 8 with 10 reserves gives 1568 - 480 = 1088,
            // clamped to 1960 - 1103 = 857. The request is then cleared.
            if (focusFusionSquad >= 0)
            {
                int reserveCard = 0;
                // This loop order must match the drawing loop below, otherwise the computed index
                // would point at a different card.
                for (int slot = -2; slot <= -1; slot++) foreach (SquadState squad in player.Squads) if (squad.Slot == slot)
                        {
                            if (squad.Id == focusFusionSquad) reserveScroll.x = Mathf.Clamp(reserveCard * 196 - 480, 0, Mathf.Max(0, reserveCount * 196 - 1103));
                            reserveCard++;
                        }
                focusFusionSquad = -1;
            }
            reserveScroll = GUI.BeginScrollView(new Rect(441f, 757f, 1118f, 73f), reserveScroll, new Rect(0, 0, Mathf.Max(1103, reserveCount * 196), 57));
            int r = 0;
            for (int slot = -2; slot <= -1; slot++) foreach (SquadState squad in player.Squads) if (squad.Slot == slot)
                    {
                        Rect rr = new Rect(r++ * 196f, 0f, 188f, 57f);
                        HandleUnitDetailsCard(Event.current, rr, -1, squad.Id);
                        // An empty button is laid down first as the click target, and the card
                        // artwork is drawn over it. Its return value is acted on only after the
                        // card has been drawn.
                        bool reserveRequest = Button(rr, "", localOrderable, selected == squad.Id);
                        DrawUnitCard(rr, (int)squad.Kind, selected == squad.Id, squad.Id);
                        Texture2D portrait = PortraitFor(squad.Kind, squad.Star);
                        if (portrait != null) GUI.DrawTexture(new Rect(rr.x + 2f, rr.y + 1f, 55f, 55f), portrait, ScaleMode.ScaleToFit, true);
                        Label(new Rect(rr.x + 59f, rr.y + 3f, 123f, 31f), CouncilModel.Definitions[(int)squad.Kind].Name, benchLabel, UnitColor((int)squad.Kind));
                        Label(new Rect(rr.x + 59f, rr.y + 33f, 99f, 20f), new string('★', squad.Star), text, gold);
                        tiny ??= new GUIStyle(small) { fontSize = 10 };
                        DrawCombatRole(new Rect(rr.x + 168f, rr.y + 36f, 14f, 16f), CouncilModel.Definitions[(int)squad.Kind], true);
                        // A click with a slot -1 squad selected on a slot -2 card sends a swap and
                        // clears the selection. Any other click toggles selection of the clicked
                        // squad.
                        if (!reserveRequest) continue;
                        var moving = Council.FindSquad(active, selected);
                        if (moving != null && moving.Slot == -1 && squad.Slot == -2)
                        {
                            Order("swap", moving.Id, squad.Id);
                            selected = -1;
                        }
                        else selected = selected == squad.Id ? -1 : squad.Id;
                    }
            // Coordinates here are inside the scroll view, so the empty-state hint scrolls with
            // the strip.
            if (reserveCount == 0) Label(new Rect(10, 18, 980, 34), "Your army is on the field, or waiting to be recruited. Use the shop below.", small);
            GUI.EndScrollView();
            // A message set within the last 7 seconds takes priority. Otherwise the line shows a
            // planning hint during planning, or the battle's event message in other phases.
            string status = Time.unscaledTime - messageTime < 7f ? message
                : Council.Phase == Phase.Planning ? "Refine your formation. Upgrade through fusion. Secure the next outpost together." : Battle.EventMessage;
            Label(new Rect(280f, 731f, 1277f, 21f), status, small, white);
        }
        private bool ReadyConfirmationOpen { get { return readyConfirmation; } }
        /// <summary>
        /// Clamped to zero so the summary and modal never show negative open slots if deployment
        /// exceeds capacity.
        /// </summary>
        private int ReadyOpenSlots { get { return Mathf.Max(0, readyCap - readyDeployed); } }
        private string ReadyConfirmationSummary
        {
            get
            {
                return readyDeployed + " / " + readyCap + " deployed · " + ReadyOpenSlots + " open " + (ReadyOpenSlots == 1 ? "slot" : "slots");
            }
        }
        /// <summary>
        /// Readying is only available outside the debug window, for the local player's own active
        /// slot, while orders are allowed. The order of the conditions checks for null and checks
        /// the index bounds before indexing Players.
        /// </summary>
        private bool LocalReadinessAvailable
        {
            get
            {
                return !debugWindow && Council != null && Online != null && Online.CanOrder && active == Online.LocalSlot &&
                    active >= 0 && active < Council.Players.Length && Council.Players[active].IsActive;
            }
        }
        /// <summary>
        /// Opening the modal while it is already open just revalidates it. A commander who is
        /// already ready (recalling) or fully deployed sends "ready" directly with no prompt.
        /// Otherwise the context and counts are snapshotted, and readyPresentedVersion is set to -1
        /// so the modal cannot be confirmed before it has been drawn once.
        /// </summary>
        private void RequestReady()
        {
            if (ReadyConfirmationOpen) { RefreshReadyConfirmation(); return; }
            if (!LocalReadinessAvailable) return;
            CommanderState player = Council.Players[active];
            if (player.Ready || player.DeployedCount >= player.DeploymentCap) { Order("ready", 0, 0); return; }
            readyConfirmation = true; readyOwner = active; readyWave = Council.Wave; readyCouncil = Council; readyOnline = Online;
            readyDeployed = player.DeployedCount; readyCap = player.DeploymentCap; readyVersion++; readyPresentedVersion = -1;
            readyDeploymentChanged = false;
            // In-progress drags, placement previews, hover and keyboard focus are cleared so that
            // input started under the modal does not carry on behind it.
            deploymentDrag.Cancel();
            dragPanning = false;
            hasPlacement = hasFlagPreview = false;
            hover = -1;
            hideHud = false;
            GUIUtility.keyboardControl = 0;
        }
        /// <summary>
        /// Space returns true while the modal is open, which consumes it without acting, so Space
        /// cannot confirm readiness through the modal. It returns false while other overlays are
        /// open or on frames up to a block frame, so a Space press tied to closing another panel is
        /// not taken as readying.
        /// </summary>
        private bool HandlePlanningReadyKey(KeyCode key)
        {
            if (key != KeyCode.Space) return false;
            if (ReadyConfirmationOpen) return true;
            if (!LocalReadinessAvailable || UnitDetailsOpen || recapOpen || armyDrawer || help || soundSettings || claritySettings ||
                Time.frameCount <= detailsBlockFrame || Time.frameCount <= clarityBlockFrame)
                return false;
            Ready();
            return true;
        }
        /// <summary>
        /// The modal is closed if the council, online session, owner, wave or local slot changed,
        /// or the player became ready elsewhere. Unchanged counts leave it as is. Changed counts
        /// bump the version and switch the text to the "deployment changed" notice.
        /// </summary>
        private void RefreshReadyConfirmation()
        {
            if (!ReadyConfirmationOpen) return;
            if (!LocalReadinessAvailable || Council != readyCouncil || Online != readyOnline || active != readyOwner || Council.Wave != readyWave || Council.Players[active].Ready)
            {
                CancelReadyConfirmation();
                return;
            }
            CommanderState player = Council.Players[active];
            if (player.DeployedCount == readyDeployed && player.DeploymentCap == readyCap) return;
            readyDeployed = player.DeployedCount;
            readyCap = player.DeploymentCap;
            readyVersion++;
            readyDeploymentChanged = true;
            // If the change filled every slot, the prompt no longer applies. The modal closes and
            // a status message is shown instead for the usual 7-second window.
            if (readyDeployed >= readyCap)
            {
                CancelReadyConfirmation();
                message = "All deployment slots are filled. Ready up when your formation is set.";
                messageTime = Time.unscaledTime;
            }
        }
        /// <summary>
        /// The order is only sent if the modal is still open after revalidation and the last
        /// repaint showed the current version. A count change on this same frame therefore blocks
        /// confirmation until the new numbers have been drawn.
        /// </summary>
        private void ConfirmReadyAnyway()
        {
            RefreshReadyConfirmation();
            if (!ReadyConfirmationOpen || readyPresentedVersion != readyVersion) return;
            CancelReadyConfirmation();
            Order("ready", 0, 0);
        }
        private void CancelReadyConfirmation()
        {
            readyConfirmation = false;
            readyOwner = -1;
            readyCouncil = null;
            readyOnline = null;
            readyPresentedVersion = -1;
            // This blocks HandlePlanningReadyKey for this frame and the next, so the key event
            // that closed the modal cannot immediately ready up.
            clarityBlockFrame = Time.frameCount + 1;
            deploymentDrag.Cancel();
            dragPanning = false;
            hasPlacement = hasFlagPreview = false;
            GUIUtility.keyboardControl = 0;
        }
        private void DrawPlanningReadyButton(Rect bounds)
        {
            CommanderState player = Council.Players[active];
            // The button is enabled only while the relay is connected. Its label turns into a
            // recall prompt once the player is ready.
            if (Button(bounds, player.Ready ? "READY ✓ · RECALL" : "READY UP →", Online.Relay.IsConnected, true)) Ready();
        }
        /// <summary>
        /// The panel is at most 620×348, keeps a 16px margin on each side, is never smaller than
        /// 1px, and is centered. For example, a 500px-wide screen gives width 468 at x = 16.
        /// </summary>
        public static Rect ReadyConfirmationPanelRect(float width, float height)
        {
            float panelWidth = Mathf.Min(620f, Mathf.Max(1f, width - 32f));
            float panelHeight = Mathf.Min(348f, Mathf.Max(1f, height - 32f));
            return new Rect((width - panelWidth) * 0.5f, (height - panelHeight) * 0.5f, panelWidth, panelHeight);
        }
        /// <summary>
        /// The two buttons share the width left after 24px outer margins and a 12px gap. For
        /// example, a 620px panel gives (620 - 60) / 2 = 280 each, and the confirm button starts at
        /// x + 24 + 292.
        /// </summary>
        private static Rect ReadyConfirmationActionRect(Rect bounds, bool confirm)
        {
            float gap = 12f, width = (bounds.width - 60f) * 0.5f, left = bounds.x + 24f + (confirm ? width + gap : 0f);
            return new Rect(left, bounds.yMax - 76f, width, 44f);
        }
        private void DrawReadyConfirmation()
        {
            RefreshReadyConfirmation();
            if (!ReadyConfirmationOpen) return;
            Event interfaceEvent = Event.current;
            // Escape closes the modal and uses the event so nothing further down this GUI pass
            // sees it.
            if (interfaceEvent.type == EventType.KeyDown && interfaceEvent.keyCode == KeyCode.Escape)
            {
                CancelReadyConfirmation();
                interfaceEvent.Use();
                return;
            }
            // Space is forwarded and then used. With the modal open, HandlePlanningReadyKey only
            // reports it as handled, so Space is swallowed instead of reaching other controls.
            if (interfaceEvent.type == EventType.KeyDown && interfaceEvent.keyCode == KeyCode.Space)
            {
                HandlePlanningReadyKey(interfaceEvent.keyCode);
                interfaceEvent.Use();
            }
            // The four modal styles are created together the first time the modal is drawn, since
            // they derive from styles that already exist by then.
            if (readyHeading == null)
            {
                readyHeading = new GUIStyle(heading) { fontSize = 25, wordWrap = false };
                readyBody = new GUIStyle(text) { fontSize = 16, wordWrap = true };
                readyNumber = new GUIStyle(heading) { fontSize = 32, alignment = TextAnchor.MiddleCenter };
                readyCaption = new GUIStyle(small) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            }
            Rect bounds = ReadyConfirmationPanelRect(Screen.width, Screen.height);
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0.025f, 0.045f, 0.055f, 0.83f));
            Panel(bounds);
            Fill(new Rect(bounds.x, bounds.y, bounds.width, 3f), gold);
            Glyph(new Rect(bounds.x + 24f, bounds.y + 24f, 31f, 31f), UiGlyphs.Get("muster"), gold);
            Label(new Rect(bounds.x + 68f, bounds.y + 21f, bounds.width - 92f, 36f), "READY WITH OPEN SLOTS?", readyHeading, gold);
            Label(new Rect(bounds.x + 24f, bounds.y + 69f, bounds.width - 48f, 44f), readyDeploymentChanged ? "Your deployment changed. Review the updated count before readying up." : "Your commander has room for " + ReadyOpenSlots + " more " + (ReadyOpenSlots == 1 ? "squad." : "squads."), readyBody, white);
            float tileWidth = (bounds.width - 72f) / 3f;
            int[] values = { readyDeployed, readyCap, ReadyOpenSlots };
            string[] labels = { "DEPLOYED", "CAPACITY", "OPEN SLOTS" };
            for (int index = 0; index < 3; index++)
            {
                Rect tile = new Rect(bounds.x + 24f + index * (tileWidth + 12f), bounds.y + 121f, tileWidth, 77f);
                Fill(tile, ink);
                Label(new Rect(tile.x, tile.y + 4f, tile.width, 43f), values[index].ToString(), readyNumber, index == 2 ? gold : white);
                Label(new Rect(tile.x, tile.y + 49f, tile.width, 20f), labels[index], readyCaption, dim);
            }
            Label(new Rect(bounds.x + 24f, bounds.y + 212f, bounds.width - 48f, 44f), "Squads in staging or reserves will sit out. Fusion can free deployment slots.", readyBody, dim);
            if (Button(ReadyConfirmationActionRect(bounds, false), "RETURN TO DEPLOYMENT", true, true)) { CancelReadyConfirmation(); }
            if (Button(ReadyConfirmationActionRect(bounds, true), "READY ANYWAY", ReadyConfirmationOpen, false)) ConfirmReadyAnyway();
            Label(new Rect(bounds.x + 24f, bounds.yMax - 26f, bounds.width - 48f, 18f), "Esc returns to deployment.", readyCaption, dim);
            // The shown version is only recorded on Repaint. ConfirmReadyAnyway compares against
            // it, so a click can only confirm counts that have already been painted.
            if (interfaceEvent.type == EventType.Repaint && ReadyConfirmationOpen) readyPresentedVersion = readyVersion;
        }

        /// <summary>
        /// Returns the member's current shield minus any shieldwall or overclock layers whose end
        /// time has passed. For example, ShieldHealth 50 with an expired 20 shieldwall and a
        /// still-running overclock gives 30. Dead or shieldless members return 0.
        /// </summary>
        private static float ActiveFriendlyShield(MemberCombatState member, float elapsed)
        {
            if (member == null || !member.Alive || member.ShieldHealth <= 0f) return 0f;
            float ownLayers = (member.ShieldUntil <= elapsed ? Mathf.Max(0f, member.ShieldwallHealth) : 0f) + (member.OverclockUntil <= elapsed ? Mathf.Max(0f, member.OverclockShield) : 0f);
            return Mathf.Max(0f, member.ShieldHealth - ownLayers);
        }

        private static float FriendlyShieldPulse(MemberCombatState member, float elapsed)
        {
            // The pulse begins 0.85s before CastUntil and fades out over 0.6s with smoothstep. For
            // example, age 0.3 gives a clamp of 0.5, a smoothstep of 0.5 and a pulse of 0.5.
            // Before the start it stays 0, and with no active shield it is always 0.
            if (ActiveFriendlyShield(member, elapsed) <= 0f || member.CastUntil <= 0f) return 0f;
            float age = elapsed - (member.CastUntil - 0.85f);
            return age < -0.001f ? 0f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.6f));
        }

        /// <summary>
        /// Sums the active shields across all members and keeps the strongest pulse. A null member
        /// list gives 0 health and 0 pulse.
        /// </summary>
        private static float SquadShieldHealth(DefenderState squad, float elapsed, out float pulse)
        {
            float health = 0f; pulse = 0f;
            if (squad.Members != null) foreach (MemberCombatState member in squad.Members)
            {
                health += ActiveFriendlyShield(member, elapsed);
                pulse = Mathf.Max(pulse, FriendlyShieldPulse(member, elapsed));
            }
            return health;
        }

        /// <summary>
        /// Packs three results: x is the bar width widened by at most 12px, y is the health
        /// fraction, and z is the shield fraction. Health and shield are rescaled so that full
        /// health plus the shield fills the bar. For example, width 60, full health and ratio 0.5
        /// give x 72, y 0.667 and z 0.333.
        /// </summary>
        private static Vector3 ShieldBarMetrics(float width, float health, float shieldRatio)
        {
            shieldRatio = Mathf.Max(0f, shieldRatio);
            return new Vector3(width + Mathf.Min(12f, (width - 2f) * shieldRatio), Mathf.Clamp01(health) / (1f + shieldRatio), shieldRatio / (1f + shieldRatio));
        }

        /// <summary>
        /// A grey fill with a top highlight that brightens with the pulse. While the pulse is
        /// positive, a 2px glint moves from the left edge (pulse 1) to the right edge (pulse 0).
        /// </summary>
        private void DrawGreyShield(Rect rect, float pulse, float visibility)
        {
            if (rect.width <= 0f) return;
            Fill(rect, new Color(0.63f, 0.67f, 0.70f, visibility));
            Fill(new Rect(rect.x, rect.y, rect.width, 1f), new Color(0.85f, 0.88f, 0.90f, visibility * (0.45f + 0.35f * pulse)));
            if (pulse <= 0f) return; float width = Mathf.Min(2f, rect.width);
            Fill(new Rect(rect.x + (rect.width - width) * (1f - pulse), rect.y, width, rect.height), new Color(0.970f, 0.98f, 1f, visibility * pulse * 0.85f));
        }

        /// <summary>
        /// Stragglers show only in a running battle with 1 to 4 enemies left and every spawn
        /// already out. In waves with meteors, they also wait until 34s plus 26s per additional
        /// meteor; for example, 2 meteors means 60s.
        /// </summary>
        public static bool ShowStragglers(BattleSimulation battle)
        {
            return battle != null && battle.Running && battle.AliveCount > 0 && battle.AliveCount <= 4 &&
                battle.Spawned >= battle.Total &&
                (BattleSimulation.BlackwakeMeteorCount(battle.WaveNumber) == 0 ||
                    battle.Elapsed >= 34f + (BattleSimulation.BlackwakeMeteorCount(battle.WaveNumber) - 1) * 26f);
        }

        private void DrawStragglers()
        {
            stragglerRects.Clear();
            // Clearing the timer whenever the condition fails means each new straggler phase has
            // to last its own 3 seconds.
            if (Council.Phase != Phase.Combat || !ShowStragglers(Battle)) { stragglersSince = -1f; return; }

            // A new wave restarts the timer even if the previous phase never ended cleanly.
            if (stragglersSince < 0f || stragglerWave != Council.Wave) { stragglersSince = Time.unscaledTime; stragglerWave = Council.Wave; }
            if (Time.unscaledTime - stragglersSince < 3f || !CombatUiAvailable) return;
            stragglers.Clear();
            foreach (EnemyState enemy in Battle.Enemies) if (enemy.Alive) stragglers.Add(enemy);
            // Each call records the panel and every marker hit rect in stragglerRects, and the
            // list is cleared at the start of the call.
            Rect viewport = TeamPingViewport();
            Rect panel = new Rect(viewport.center.x - 150f, Mathf.Max(116f, viewport.y + 12f), 300f, 36f);
            stragglerRects.Add(panel);
            if (Button(panel, "LAST " + stragglers.Count + " ENEMIES · FIND NEXT", true))
            {
                EnemyState next = null;
                // "Find next" picks the smallest Id above the last located one and wraps to the
                // first listed straggler when none is higher. For example, with Ids 4, 9 and 12
                // and last 9, it picks 12; after that it wraps to 4.
                foreach (EnemyState enemy in stragglers) if (enemy.Id > lastLocatedEnemy && (next == null || enemy.Id < next.Id)) next = enemy;
                if (next == null && stragglers.Count > 0) next = stragglers[0];
                if (next != null) LocateStraggler(next);
            }
            foreach (EnemyState enemy in stragglers)
            {
                // The point is lifted 2 units above the enemy, projected to screen pixels, then
                // scaled into the 1600×1000 GUI space with Y flipped. For example, on a 1920×1080
                // screen the pixel (960, 540) maps to (800, 500).
                Vector3 raw = view.WorldToScreenPoint(enemy.Position + Vector3.up * 2f);
                Vector2 point = TeamPingScreenPoint(new Vector3(raw.x * 1600f / Screen.width, (Screen.height - raw.y) * 1000f / Screen.height, raw.z), viewport, out bool offscreen);
                float pulse = 13f + Mathf.Sin(Time.unscaledTime * 5f) * 2f;
                Color amber = new Color(1f, 0.44f, 0.18f);
                // Four inward ticks at 90° steps around the point, on a radius that pulses between
                // 11 and 15.
                for (int i = 0; i < 4; i++) {
                    float angle = i * Mathf.PI * 0.5f; Vector2 inner = point + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * pulse;
                    PingLine(inner, inner + (point - inner).normalized * 6f, 3f, amber);
                }
                Rect hit = new Rect(point.x - 18f, point.y - 18f, 36f, 36f); stragglerRects.Add(hit);
                Glyph(new Rect(point.x - 8f, point.y - 8f, 16f, 16f), UiGlyphs.Get(offscreen ? "arrow" : "target"), amber);
                if (offscreen) {
                    Vector2 direction = new Vector2(raw.x * 1600f / Screen.width, (Screen.height - raw.y) * 1000f / Screen.height) - viewport.center;
                    // A non-positive depth means the enemy is behind the camera, where the
                    // projected direction is mirrored, so it is flipped before the arrowhead is
                    // drawn 22px out from the clamped point.
                    if (raw.z <= 0f) direction = -direction; direction.Normalize(); Vector2 arrow = point + direction * 22f, side = new Vector2(-direction.y, direction.x);
                    PingLine(arrow, arrow - direction * 8f + side * 5f, 3f, amber); PingLine(arrow, arrow - direction * 8f - side * 5f, 3f, amber);
                }
                // A left-click on a marker's 36px hit area focuses that enemy and uses the event
                // so the click does not also reach the world.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && hit.Contains(Event.current.mousePosition)) { LocateStraggler(enemy); Event.current.Use(); }
            }
        }

        private void LocateStraggler(EnemyState enemy)
        {
            lastLocatedEnemy = enemy.Id;
            // Recording the Id makes the next "find next" continue after this enemy. The focus is
            // flattened to y = 0, and the zoom scales with the viewport height; for example, a
            // full-height viewport gives 24 / 0.59 ≈ 40.7.
            cameraFocus = enemy.Position; cameraFocus.y = 0f; view.orthographicSize = 24f * view.rect.height / (1f - 0.41f); PositionCamera();
        }
    }
}
