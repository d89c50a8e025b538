/*
 * Handles per-frame mouse input over the battlefield and provides the immediate-mode GUI helpers
 * that the rest of this partial class draws with. UpdatePointer clears its hover and placement
 * outputs, drops clicks that land on overlay UI, and then takes one of three paths: enemy
 * inspection when orders can't be issued, rally-flag placement, or squad selection, staging and
 * drag-to-redeploy. UpdateRange reads the placement fields that UpdatePointer leaves behind to lay
 * out the range rings. ObserveFusionFeedback compares squad ranks with its previous snapshot to
 * start rank-up glows, which DrawFusionGlow paints on unit cards. Fill, Glyph and Button put back
 * the GUI color and style fields they change, and Label puts back the font size it shrinks.
 */
#pragma warning disable CS0414
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        /// <summary>
        /// Runs once per frame. It writes hover, inspectedEnemy, hasPlacement, placementPoint and
        /// the flag-preview fields for UpdateRange and the HUD, and it issues orders through Online
        /// on clicks and drag releases.
        /// </summary>
        private void UpdatePointer()
        {
            // Input.mousePosition has its origin at the bottom-left, so y is flipped here to the
            // top-left origin that GUI rects use.
            Vector2 rawMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // These outputs are cleared before any early return, so a preview or hover from an
            // earlier frame never survives into a frame whose input is ignored.
            hasPlacement = false;
            hasFlagPreview = false;
            hover = -1;
            inspectedEnemy = -1;
            if (TeamPingModifier) { deploymentDrag.Cancel(); return; }
            // The block-frame checks ignore input up to and including the stored frame number. A
            // click that closes a panel on frame N therefore can't also act on the map during that
            // frame.
            if (debugWindow || ReadyConfirmationOpen || UnitDetailsOpen || recapOpen || hideHud || Time.frameCount <= detailsBlockFrame || Time.frameCount <= clarityBlockFrame)
                return;
            bool releasedThisFrame = Input.GetMouseButtonUp(0);
            // If a drag is active but the button is up and wasn't released this frame, the release
            // happened while input was being ignored, so the drag is dropped.
            if (deploymentDrag.Active && !Input.GetMouseButton(0) && !releasedThisFrame) deploymentDrag.Cancel();
            if (Input.GetMouseButton(2)) { deploymentDrag.Cancel(); return; }
            // pixelRect is in bottom-left screen pixels, like Input.mousePosition, so the
            // unflipped position is tested here.
            if (!view.pixelRect.Contains(Input.mousePosition))
            {
                if (releasedThisFrame) deploymentDrag.Cancel();
                return;
            }
            // Maps the cursor into the fixed 1600x1000 GUI space. On a 1920x1080 screen, a flipped
            // cursor at (960, 540) becomes (800, 500).
            Vector2 mouse = new Vector2(rawMouse.x * 1600f / Screen.width, rawMouse.y * 1000f / Screen.height);
            // This check and the overlay checks after it return early so clicks on HUD rects never
            // reach the map. A release over the HUD also cancels any drag in progress.
            if (Council.Phase == Phase.Planning && !PlanningMapPointerAllowed(mouse)) { if (releasedThisFrame) deploymentDrag.Cancel(); return; }
            if (Council.Phase == Phase.Planning && BountyContracts.IsMilestone(Council.Wave) && PlanningBossRect.Contains(mouse)) { if (releasedThisFrame) deploymentDrag.Cancel(); return; }
            foreach (Rect rect in outpostUiRects)
            {
                if (rect.Contains(mouse)) { if (releasedThisFrame) deploymentDrag.Cancel(); return; }
            }
            if (Council.Phase != Phase.Planning && selected >= 0 && CombatInspectionRect().Contains(mouse)) { if (releasedThisFrame) deploymentDrag.Cancel(); return; }
            foreach (FormationMarker marker in formationMarkers)
            {
                // Markers projected behind the camera have screen z <= 0 and are skipped.
                Vector3 screen = view.WorldToScreenPoint(marker.Position + Vector3.up * 0.35f);
                if (screen.z <= 0f) continue;
                // Each marker's click target is 24x24 in GUI space, placed 23 units right of and 5
                // units below the projected point, plus 27 units per Offset. For example, Offset 1
                // starts 50 units to the right.
                Rect target = new Rect(screen.x * 1600f / Screen.width + 23 + marker.Offset * 27,
                    (Screen.height - screen.y) * 1000f / Screen.height + 5, 24, 24);
                if (target.Contains(mouse)) { if (releasedThisFrame) deploymentDrag.Cancel(); return; }
            }
            hover = HoveredFieldSquad(rawMouse);
            // fieldTarget is kept only when the hovered squad belongs to the local commander
            // `active`; any other hover gives -1.
            int fieldTarget = Council.FindSquad(active, hover) == null ? -1 : hover;
            SquadState selectedWorldUnit = Council.FindSquad(active, selected);
            bool selectedGarrisonAimRight = Council.Phase == Phase.Combat && selectedCannonGarrison >= 0 && Input.GetMouseButtonDown(1);
            // A click on another commander's squad is consumed here, unless a benched squad (Slot
            // < 0) is selected, in which case it falls through to placement. The exception is a
            // right-click used for cannon-garrison aiming in combat.
            if (hover >= 0 && fieldTarget < 0 && (selectedWorldUnit == null || selectedWorldUnit.Slot >= 0)
                && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !selectedGarrisonAimRight) return;
            // When orders can't be issued, the pointer only inspects enemies, hands combat input
            // to HandleCombatPointer, or selects own squads.
            if (!Online.CanOrder)
            {
                Ray ray = view.ScreenPointToRay(Input.mousePosition);
                // The pick radius is 14 GUI-height units turned into world units.
                // orthographicSize*2/pixelHeight gives world units per pixel, and
                // 14*Screen.height/1000 gives the pixel count. It is squared on the next line so
                // it can be compared with sqrMagnitude.
                float bestDistance = view.orthographicSize * 2f / view.pixelHeight * (14f * Screen.height / 1000f);
                bestDistance *= bestDistance;
                foreach (EnemyState enemy in Battle.Enemies)
                {
                    if (!enemy.Alive || enemy.Burrowed || enemy.ShadowConcealed || !FogOfWarPresentation.IsVisible(enemy.Position)) continue;
                    // Enemies use presentation key -Id-1 (enemy 0 maps to -1). The aim point is
                    // half the head height, scaled up by ContractScale but never below 1.
                    Vector3 target = presentation.PresentationPosition(-enemy.Id - 1, enemy.Position)
                        + Vector3.up * presentation.HeadHeight(enemy.Kind, enemy.Star) * Mathf.Max(1f, enemy.ContractScale) * 0.5f - ray.origin;
                    // `along` is the projection onto the ray; negative means the enemy is behind
                    // the origin.
                    float along = Vector3.Dot(target, ray.direction);
                    if (along < 0f) continue;
                    // This is the squared perpendicular distance from the ray. The nearest enemy
                    // inside the radius wins, because bestDistance shrinks as each closer enemy is
                    // found.
                    float sqrDistance = (target - ray.direction * along).sqrMagnitude;
                    if (sqrDistance >= bestDistance) continue;
                    bestDistance = sqrDistance;
                    inspectedEnemy = enemy.Id;
                }
                if (Council.Phase == Phase.Combat) { HandleCombatPointer(fieldTarget); return; }
                if (Input.GetMouseButtonDown(0) && fieldTarget >= 0) selected = fieldTarget;
                return;
            }
            // A commander without a rally point is held in flag mode every frame until a flag is
            // placed. A right-click only leaves that mode when HasRally is already true.
            if (placingFlag || !Council.Players[active].HasRally)
            {
                Ray ray = view.ScreenPointToRay(Input.mousePosition);
                if (Map.TryPickGround(ray, out Vector3 point))
                {
                    hasFlagPreview = true;
                    // CanPlaceFlag may return an adjusted flagPreviewPoint, and that point, not
                    // the raw pick, is what gets placed.
                    flagPreviewAllowed = Online.CanPlaceFlag(active, point, out flagPreviewPoint, out flagPreviewReason);
                    if (Input.GetMouseButtonDown(0))
                    {
                        if (flagPreviewAllowed) { Online.PlaceFlag(flagPreviewPoint); placingFlag = false; }
                        message = flagPreviewAllowed ? Online.Notice : flagPreviewReason; messageTime = Time.unscaledTime;
                    }
                }
                if (Input.GetMouseButtonDown(1)) { placingFlag = false; selected = -1; }
                return;
            }
            // A right-click first cancels an active drag. Otherwise it stages the own squad under
            // the cursor, or it clears the selection.
            if (Input.GetMouseButtonDown(1))
            {
                if (deploymentDrag.Active)
                {
                    deploymentDrag.Cancel();
                    hasPlacement = false;
                    return;
                }
                deploymentDrag.Cancel();
                if (fieldTarget >= 0)
                {
                    Order("stage", fieldTarget);
                    if (selected == fieldTarget) selected = -1;
                }
                else selected = -1;
                return;
            }
            SquadState selectedSquad = Council.FindSquad(active, selected);
            // While a benched squad is selected, clicks on own field squads don't reselect them,
            // so the left click below places the benched squad.
            if (selectedSquad != null && selectedSquad.Slot < 0) fieldTarget = -1;
            if (Input.GetMouseButtonDown(0) && fieldTarget >= 0)
            {
                selected = fieldTarget;
                // nextPlacementSearch is reset to 0 so the first moved frame runs a fresh
                // placement search.
                deploymentDrag.Begin(fieldTarget, Input.mousePosition);
                nextPlacementSearch = 0f;
                return;
            }
            if (deploymentDrag.Active)
            {
                selected = deploymentDrag.SquadId;
                selectedSquad = Council.FindSquad(active, selected);
                if (selectedSquad == null || selectedSquad.Slot < 0)
                {
                    deploymentDrag.Cancel();
                    return;
                }
                // The drag threshold is max(6, 8*height/1000) pixels, which is 8.64 at 1080p.
                deploymentDrag.Move(Input.mousePosition, Mathf.Max(6f, 8f * Screen.height / 1000f));
                // A release before the threshold counts as a plain click: the drag ends and the
                // squad stays selected.
                if (!deploymentDrag.HasMoved)
                {
                    if (releasedThisFrame) deploymentDrag.Cancel();
                    return;
                }
            }
            // A preview is computed when placing a benched squad or when a drag has passed the
            // threshold.
            if (selectedSquad != null && (selectedSquad.Slot < 0 || deploymentDrag.HasMoved))
            {
                Ray ray = view.ScreenPointToRay(Input.mousePosition);
                if (Map.TryPickGround(ray, out Vector3 point))
                {
                    hasPlacement = true;
                    // Re-search at most every 0.12 s, unless the squad changes or the cursor moves more than 0.3 units.
                    if (selectedSquad.Id != placementSquadId || selectedSquad.Star != placementStar
                        || Time.unscaledTime >= nextPlacementSearch || (point - lastPlacementCursor).sqrMagnitude > 0.09f)
                    {
                        // Results are cached, so on frames where the search is skipped, the last
                        // verdict and reason are copied out below.
                        cachedPlacementAllowed = Online.TryFindPlacement(selectedSquad, point, out cachedPlacement, out cachedPlacementReason);
                        lastPlacementCursor = point; placementSquadId = selectedSquad.Id; placementStar = selectedSquad.Star;
                        nextPlacementSearch = Time.unscaledTime + 0.12f;
                    }
                    placementPoint = cachedPlacement;
                    placementAllowed = cachedPlacementAllowed;
                    placementReason = cachedPlacementReason;
                    if (deploymentDrag.HasMoved && placementAllowed) placementReason = "Release to redeploy · Right-click or Esc cancels the drag";
                }
                else
                {
                    // Off the map, the preview falls back to the y = 0 plane so the ring still
                    // follows the cursor, but it is marked as not allowed.
                    Plane plane = new Plane(Vector3.up, Vector3.zero);
                    if (plane.Raycast(ray, out float distance)) { hasPlacement = true; placementPoint = ray.GetPoint(distance); }
                    placementAllowed = false;
                    placementReason = "Point at open valley ground or a level overlook.";
                }
            }
            // Redeployment is drag → hover → release.
            if (releasedThisFrame && deploymentDrag.Active)
            {
                // Release returns the squad id only when the preview is valid, and a negative
                // value otherwise.
                int released = deploymentDrag.Release(hasPlacement && placementAllowed);
                if (released >= 0) Online.Place(released, placementPoint);
                else message = hasPlacement ? placementReason : "Move cancelled; the squad remains at its post.";
                if (released >= 0) message = Online.Notice;
                messageTime = Time.unscaledTime;
                hasPlacement = false;
                return;
            }
            if (Input.GetMouseButtonDown(0))
            {
                // A left click on an own field squad selects it. Otherwise a selected benched
                // squad with a preview is placed, and the selection is cleared when Place
                // succeeds.
                if (fieldTarget >= 0) { selected = fieldTarget; return; }
                if (selectedSquad != null && hasPlacement)
                {
                    if (placementAllowed)
                    {
                        if (Online.Place(selectedSquad.Id, placementPoint)) selected = -1;
                        message = Online.Notice;
                        messageTime = Time.unscaledTime;
                    }
                    else
                    {
                        message = placementReason;
                        messageTime = Time.unscaledTime;
                    }
                }
            }
        }

        /// <summary>
        /// Runs each frame after UpdatePointer and draws rings around the selected squad or its
        /// placement preview. UpdateCombatRange returning true means it already handled the rings.
        /// </summary>
        private void UpdateRange()
        {
            outpostRing.enabled = false;
            if (UpdateCombatRange()) return;
            bladeRing.material.color = gold;
            SquadState squad = Council.FindSquad(active, selected);
            // Rings appear only when orders are possible, a squad is selected, and there is either
            // a placement preview or the squad is already on the field.
            bool show = Online.CanOrder && squad != null && (hasPlacement || squad.Slot >= 0);
            rangeRing.enabled = formationRing.enabled = show;
            // ScoutBrigade gets a second ring, drawn with the non-elevated EffectiveRange for its
            // blade.
            bool split = show && squad.Kind == UnitKind.ScoutBrigade;
            bladeRing.enabled = split;
            if (!show) return;
            Vector3 center = hasPlacement ? placementPoint : Map.GetSquadPosition(squad);
            // Ground higher than 1.5 counts as elevated, which feeds the range calculations.
            bool elevated = Map.GroundHeight(center) > 1.5f;
            Vector3 origin = center + Vector3.up * 0.2f;
            UnitDef def = CouncilModel.Definitions[(int)squad.Kind];
            // Scouts use the rifle range, melee kinds use their aggro radius, and everything else
            // uses the effective range.
            float range = split ? BattleSimulation.ScoutRifleRange(Council.Wave, elevated, 0f)
                : BattleSimulation.IsMelee(squad.Kind) ? BattleSimulation.AggroRadius(squad.Kind, Council.Wave)
                : BattleSimulation.EffectiveRange(squad.Kind, Council.Wave, elevated, 0f);
            rangeRing.material.color = hasPlacement && !placementAllowed ? new Color(0.94f, 0.36f, 0.25f) : teal;
            // Each ring gets 80 points spaced 4.5 degrees apart. The formation ring always has
            // radius 15.
            for (int i = 0; i < 80; i++)
            {
                float angle = i * Mathf.PI * 2f / 80f;
                Vector3 p = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                rangeRing.SetPosition(i, origin + p * range);
                if (split) bladeRing.SetPosition(i, origin + p * BattleSimulation.EffectiveRange(squad.Kind, Council.Wave, false, 0f));
                formationRing.SetPosition(i, origin + p * 15f);
            }
        }
        /// <summary>
        /// Sends a command with the extra arguments zeroed, shows Online.Notice whatever the
        /// result, and calls Impact(1) on failure.
        /// </summary>
        private bool Order(string command, int a = 0, int b = 0)
        {
            bool ok = Online.Command(command, a, b, 0, 0, 0);
            message = Online.Notice;
            messageTime = Time.unscaledTime;
            if (!ok) Impact(1);
            return ok;
        }
        private void Buy(int index) => Order("buy", index);

        /// <summary>
        /// Plays the audio cue for a successful local order. An xp purchase also records the
        /// training feedback before its sound.
        /// </summary>
        private void OnLocalOrderSucceeded(string command)
        {
            if (command == "buy" || command == "garrison-upgrade")
                battleAudio.PlayPurchase(muted);
            else if (command == "reroll")
                battleAudio.PlayReroll(muted);
            else if (command == "xp")
            {
                ObserveXpFeedback(true);
                battleAudio.PlayTraining(Online.LastTrainingLeveledUp, muted);
            }
        }

        /// <summary>
        /// Without a started session or a valid local slot, it reports slot -1 with level 1 and
        /// zero xp.
        /// </summary>
        private bool ObserveXpFeedback(bool purchased = false)
        {
            int slot = Online != null && Online.Started ? Online.LocalSlot : -1;
            if (slot < 0 || slot >= Council.Players.Length)
                return xpFeedback.Observe(-1, 0, 1, 0, Time.unscaledTime, false, 0);
            var player = Council.Players[slot];
            return xpFeedback.Observe(slot, Council.Wave, player.Level, player.Xp,
                Time.unscaledTime, purchased, player.Reinforcements);
        }

        /// <summary>
        /// Detects rank-ups by comparing each squad's Star with the snapshot taken on the previous
        /// call, then refreshes that snapshot. Without a valid local slot, all fusion state is
        /// cleared.
        /// </summary>
        private void ObserveFusionFeedback()
        {
            int slot = Online != null && Online.Started ? Online.LocalSlot : -1;
            if (slot < 0 || slot >= Council.Players.Length)
            {
                fusionOwner = -1;
                fusionActiveMask = 0;
                observedSquadRanks.Clear();
                observedSquadKinds.Clear();
                fusionGlows.Clear();
                queuedFusionStar = 0;
                focusFusionSquad = -1;
                latestFusionSquad = -1;
                if (fusionEmpowerment != null) fusionEmpowerment.Clear();
                return;
            }
            // A lower wave than the one last seen, or a different local slot, resets all tracking,
            // so old ranks never produce glows.
            bool ownerOrWaveChanged = fusionOwner != slot || Council.Wave < fusionWave;
            fusionOwner = slot; fusionWave = Council.Wave;
            if (ownerOrWaveChanged)
            {
                observedSquadRanks.Clear(); observedSquadKinds.Clear(); fusionGlows.Clear(); queuedFusionStar = 0;
                focusFusionSquad = -1; latestFusionSquad = -1; fusionActiveMask = 0;
                if (fusionEmpowerment != null) fusionEmpowerment.Clear();
            }
            int bestStar = 0;
            int arrivedMask = 0;
            bool selectedSquadPending = selected >= 0 && Council.FindSquad(slot, selected) == null
                && observedSquadKinds.ContainsKey(selected);
            UnitKind selectedFusionKind = selectedSquadPending ? observedSquadKinds[selected] : default(UnitKind);
            foreach (CommanderState player in Council.Players)
            {
                if (!player.IsActive) continue;
                int bit = 1 << player.Id;
                arrivedMask |= bit;
                // A commander seen for the first time since a reset, or newly active, only has a
                // baseline recorded, so existing squads don't all glow at once.
                bool arrivalUseIsBaseline = ownerOrWaveChanged || (fusionActiveMask & bit) == 0;
                foreach (SquadState squad in player.Squads)
                {
                    bool seenBefore = observedSquadRanks.TryGetValue(squad.Id, out int previousStar);
                    // Glows require Star >= 2 and either an unseen id or a higher rank. If squad 7
                    // was at 1 and is now 2, it glows with Recruited false; a new id 9 at 2 glows
                    // with Recruited true.
                    if (arrivalUseIsBaseline || squad.Star < 2 || (seenBefore && squad.Star <= previousStar)) continue;
                    fusionGlows[squad.Id] = new FusionGlow { Star = squad.Star, Began = Time.unscaledTime, Recruited = !seenBefore };
                    if (squad.Slot >= 0 && Map != null && fusionEmpowerment != null)
                        fusionEmpowerment.Play(Map.GetSquadPosition(squad), squad.Star, squad.Owner, squad.Id);
                    if (player.Id != slot) continue;
                    // If the selected id has vanished, the selection moves to the local
                    // commander's rank-up squad of the same kind.
                    if (selectedSquadPending && squad.Kind == selectedFusionKind) { selected = squad.Id; selectedSquadPending = false; }
                    // Using >= means a later squad with an equal star replaces an earlier one as
                    // the latest fusion.
                    if (squad.Star < bestStar) continue;
                    bestStar = squad.Star;
                    focusFusionSquad = squad.Slot < 0 ? squad.Id : -1;
                    latestFusionSquad = squad.Id; latestFusionStar = squad.Star;
                    latestFusionAt = Time.unscaledTime; latestRankRecruited = !seenBefore;
                }
            }
            fusionActiveMask = arrivedMask;
            // The snapshot is rebuilt from scratch, so squads that disappeared drop out of it.
            observedSquadRanks.Clear(); observedSquadKinds.Clear();
            foreach (CommanderState player in Council.Players)
                if (player.IsActive) foreach (SquadState squad in player.Squads)
                {
                    observedSquadRanks[squad.Id] = squad.Star;
                    observedSquadKinds[squad.Id] = squad.Kind;
                }
            expiredFusionGlows.Clear();
            foreach (KeyValuePair<int, FusionGlow> glow in fusionGlows)
                if (!observedSquadRanks.ContainsKey(glow.Key) || Time.unscaledTime - glow.Value.Began > FusionDuration(glow.Value.Star)) expiredFusionGlows.Add(glow.Key);
            foreach (int expired in expiredFusionGlows) fusionGlows.Remove(expired);
            if (bestStar > 0)
            {
                // The fusion sound is scheduled 0.08 s after the first queued rank-up. Later
                // rank-ups only raise the queued star.
                if (queuedFusionStar == 0) fusionSoundAt = Time.unscaledTime + 0.08f;
                queuedFusionStar = Mathf.Max(queuedFusionStar, bestStar);
            }
        }

        private static float FusionDuration(int star) => star >= 3 ? 3.4f : 2.6f;

        /// <summary>
        /// The glow fades over its last 0.85 s. For a 2-star glow at age 2.0, fade = (2.6 -
        /// 2.0)/0.85 ≈ 0.71. The pulse swings between 0.42 and 0.90.
        /// </summary>
        private void DrawFusionGlow(Rect rect, int squadId)
        {
            if (!fusionGlows.TryGetValue(squadId, out FusionGlow glow)) return;
            float age = Mathf.Max(0f, Time.unscaledTime - glow.Began);
            float duration = FusionDuration(glow.Star);
            if (age >= duration) return;
            float fade = Mathf.Clamp01((duration - age) / 0.85f);
            float pulse = 0.66f + 0.24f * Mathf.Cos(age * 8f);
            Color color = glow.Star >= 3 ? new Color(1f, 0.81f, 0.32f) : new Color(0.77f, 0.9f, 1f);
            Rect r = new Rect(rect.x + 4, rect.y + 4, rect.width - 8, rect.height - 8);
            Color fill = color;
            fill.a = (glow.Star >= 3 ? 0.12f : 0.085f) * fade * pulse;
            Fill(r, fill);
            Color edge = color;
            edge.a = fade * pulse;
            Fill(new Rect(r.x, r.y, r.width, 1.5f), edge);
            Fill(new Rect(r.x, r.yMax - 1.5f, r.width, 1.5f), edge);
            Fill(new Rect(r.x, r.y, 1.5f, r.height), edge);
            Fill(new Rect(r.xMax - 1.5f, r.y, 1.5f, r.height), edge);
            float perimeter = 2f * (r.width + r.height);
            int sparks = glow.Star >= 3 ? 6 : 4;
            for (int index = 0; index < sparks; index++)
            {
                // Sparks are spaced evenly by index and go round the perimeter once every 1/0.34 ≈
                // 2.94 s: along the top, down the right side, back along the bottom, then up the
                // left side.
                float travel = Mathf.Repeat(age * 0.34f + (float)index / sparks, 1f) * perimeter;
                Vector2 point;
                if (travel < r.width) point = new Vector2(r.x + travel, r.y);
                else if ((travel -= r.width) < r.height) point = new Vector2(r.xMax, r.y + travel);
                else if ((travel -= r.height) < r.width) point = new Vector2(r.xMax - travel, r.yMax);
                else point = new Vector2(r.x, r.yMax - (travel - r.width));
                Color spark = Color.Lerp(color, Color.white, 0.65f);
                spark.a = fade;
                float size = glow.Star >= 3 ? 7f : 5f;
                Glyph(new Rect(point.x - size * 0.5f, point.y - size * 0.5f, size, size), UiGlyphs.Get("star"), spark);
            }
        }

        /// <summary>
        /// Returns the smallest horizontal distance from the position to any route segment. A
        /// zero-length segment measures to its start point. With no segments it returns
        /// float.MaxValue.
        /// </summary>
        private float GroundRouteDistance(Vector3 position)
        {
            float best = float.MaxValue;
            foreach (Vector3[] route in Map.Routes)
                for (int i = 1; i < route.Length; i++)
                {
                    Vector3 segment = route[i] - route[i - 1]; segment.y = 0f;
                    Vector3 rel = position - route[i - 1]; rel.y = 0f;
                    float t = segment.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(rel, segment) / segment.sqrMagnitude) : 0f;
                    best = Mathf.Min(best, (rel - segment * t).magnitude);
                }
            return best;
        }
        private void Ready() => RequestReady();
        /// <summary>
        /// Unit cost 1–5 picks the tier color at index 0–4, and other costs are clamped into that
        /// range.
        /// </summary>
        private Color UnitColor(int kind) => TierColors[Mathf.Clamp(CouncilModel.Definitions[kind].Cost - 1, 0, 4)];
        /// <summary>
        /// Star 1–3 picks a rank portrait for these two kinds. A null rank entry falls back to the
        /// base portrait.
        /// </summary>
        private Texture2D PortraitFor(UnitKind kind, int star)
        {
            switch (kind)
            {
                case UnitKind.Dawnwarden: return dawnRankPortraits[Mathf.Clamp(star - 1, 0, 2)] ?? portraits[(int)kind];
                case UnitKind.Oathblade: return oathRankPortraits[Mathf.Clamp(star - 1, 0, 2)] ?? portraits[(int)kind];
                default: return portraits[(int)kind];
            }
        }

        private void DrawUnitCard(Rect r, int kind, bool selectedCard = false, int squadId = -1)
        {
            Color c = UnitColor(kind);
            // The card background is tinted more strongly under the cursor, and a selected card
            // gets a thicker border with two white corner marks.
            float alpha = r.Contains(Event.current.mousePosition) ? 0.38f : 0.30f;
            Fill(r, Color.Lerp(ink, c, alpha));
            float border = selectedCard ? 3f : 2f;
            Fill(new Rect(r.x, r.y, r.width, border), c);
            Fill(new Rect(r.x, r.yMax - border, r.width, border), c);
            Fill(new Rect(r.x, r.y, border, r.height), c);
            Fill(new Rect(r.xMax - border, r.y, border, r.height), c);
            if (selectedCard)
            {
                Fill(new Rect(r.x + 5, r.y + 5, 5, 5), white);
                Fill(new Rect(r.xMax - 10, r.y + 5, 5, 5), white);
            }
            if (squadId >= 0) DrawFusionGlow(r, squadId);
        }
        private void InitializeStyles()
        {
            // Runs only once, because `text` stays non-null afterwards. Missing fonts fall back
            // from display to body to the built-in font.
            if (text != null) return;
            Font dynamic = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            Font body = Resources.Load<Font>("Fonts/Body") ?? dynamic;
            Font display = Resources.Load<Font>("Fonts/Display") ?? body;
            text = new GUIStyle(GUI.skin.label) { font = body, fontSize = 16, richText = true, wordWrap = true };
            text.normal.textColor = white;
            small = new GUIStyle(text) { fontSize = 13 };
            small.normal.textColor = dim;
            tiny = new GUIStyle(small) { fontSize = 10 };
            title = new GUIStyle(text) { font = display, fontSize = 34, fontStyle = FontStyle.Normal };
            heading = new GUIStyle(text) { fontSize = 19, fontStyle = FontStyle.Bold };
            crest = new GUIStyle(heading) { font = display, fontSize = 22, fontStyle = FontStyle.Normal };
            cardTitle = new GUIStyle(text) { fontSize = 16, fontStyle = FontStyle.Bold };
            button = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            resultText = new GUIStyle(text) { wordWrap = true, fontSize = 23 };
            resultTitle = new GUIStyle(title) { wordWrap = true, fontSize = 38 };
        }
        private void Fill(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private void Label(Rect r, string s, GUIStyle style = null, Color? c = null)
        {
            GUIStyle st = style ?? text;
            Color color = c ?? (st == small || st == tiny || st == benchLabel ? dim : white);
            // The style is shared, so the color is written to every state to stop an earlier
            // call's color from showing on hover or focus.
            st.normal.textColor = st.hover.textColor = st.active.textColor = st.focused.textColor = color;
            st.onNormal.textColor = st.onHover.textColor = st.onActive.textColor = st.onFocused.textColor = color;
            int baseSize = st.fontSize;
            if (!string.IsNullOrEmpty(s) && r.width > 0f)
            {
                GUIContent content = new GUIContent(s);
                while (st.fontSize > 10 && st.CalcHeight(content, r.width) > r.height + 1f) st.fontSize--;
            }
            GUI.Label(r, s, st);
            st.fontSize = baseSize;
        }
        private void Glyph(Rect r, Texture2D texture, Color? tint = null)
        {
            if (texture == null) return;
            Color old = GUI.color;
            GUI.color = tint ?? Color.white;
            GUI.DrawTexture(r, texture, ScaleMode.ScaleToFit, true);
            GUI.color = old;
        }
        private void DrawCombatRole(Rect rect, UnitDef def, bool compact = false)
        {
            bool melee = def.IsMelee;
            Color roleColor = melee ? new Color(0.95f, 0.72f, 0.48f) : new Color(0.48f, 0.81f, 0.87f);
            float size = compact ? 14f : 19f;
            Glyph(new Rect(rect.x, rect.y + 1, size, size), UiGlyphs.Get(melee ? "melee" : "ranged"), roleColor);
            // Tooltip anchors are stored in the 1600x1000 GUI space, converted from the live mouse
            // position.
            if (new Rect(rect.x - 3, rect.y - 2, size + 6, size + 5).Contains(Event.current.mousePosition))
            {
                roleTooltip = def.Kind == UnitKind.BattleCleric ? "Support · Heals allies; does not attack enemies"
                    : def.Kind == UnitKind.ScoutBrigade ? "Rifle: ground + air, 3 shots · Blade: ground only"
                    : def.Kind == UnitKind.DwarfGyrocopter ? "Flying gunship · Cannon: ground + air · Bombs: ground only · 32m mobile response"
                    : melee ? "Melee · Ground only" : "Ranged · " + (def.CanTargetAir ? "Ground and air" : "Ground only");
                roleTooltipAnchor = new Rect(Input.mousePosition.x * 1600f / Screen.width,
                    (Screen.height - Input.mousePosition.y) * 1000f / Screen.height, 0, 0);
            }
            // Melee kinds and BattleCleric stop here, but ScoutBrigade continues and gets the
            // air-or-ground glyph to the left.
            if ((melee || def.Kind == UnitKind.BattleCleric) && def.Kind != UnitKind.ScoutBrigade) return;
            Rect ground = new Rect(rect.x - size - 5, rect.y + 1, size, size);
            Glyph(ground, UiGlyphs.Get(def.CanTargetAir ? "air" : "ground-only"), def.CanTargetAir ? teal : gold);
            if (ground.Contains(Event.current.mousePosition))
            {
                roleTooltip = def.Kind == UnitKind.BattleCleric ? "Heals allied ground and flying squads"
                    : def.Kind == UnitKind.ScoutBrigade ? "Rifle targets ground and air · Blades cannot hit flyers"
                    : def.Kind == UnitKind.DwarfGyrocopter ? "Cannon targets ground and air · Bombs hit ground only"
                    : def.CanTargetAir ? "Targets ground and air" : "Ground only · Cannot attack flyers";
                roleTooltipAnchor = new Rect(Input.mousePosition.x * 1600f / Screen.width,
                    (Screen.height - Input.mousePosition.y) * 1000f / Screen.height, 0, 0);
            }
        }
        /// <summary>
        /// GUI.Button is given no content, so the icon and label are drawn separately. The result
        /// is false whenever the button is disabled, even if it was clicked.
        /// </summary>
        private bool Button(Rect r, string s, bool enabled = true, bool accent = false, Texture2D iconOverride = null)
        {
            bool hover = r.Contains(Event.current.mousePosition);
            Fill(r, !enabled ? new Color(.10f, .14f, .15f) : accent ? (hover ? new Color(.33f, .62f, .58f) : new Color(.18f, .43f, .40f)) : (hover ? new Color(.19f, .27f, .28f) : new Color(.12f, .18f, .19f)));
            Fill(new Rect(r.x, r.yMax - 1, r.width, 1), accent ? teal : line);
            Color oldButtonText = button.normal.textColor;
            button.normal.textColor = enabled ? white : dim;
            bool clicked = GUI.Button(r, GUIContent.none, button);
            Texture2D icon = iconOverride != null ? iconOverride : UiGlyphs.ForLabel(s);
            float iconSize = Mathf.Clamp(r.height * 0.48f, 12f, 21f);
            if (icon != null)
                Glyph(new Rect(r.x + 7f, r.y + (r.height - iconSize) * 0.5f, iconSize, iconSize), icon, enabled ? accent ? teal : white : dim);
            Rect labelRect = new Rect(r.x + (icon != null ? iconSize + 14f : 3f), r.y, r.width - (icon != null ? iconSize + 20f : 6f), r.height);
            int previousSize = button.fontSize;
            float labelWidth = button.CalcSize(new GUIContent(s)).x;
            // The font scales down so the label fits the width, but never below 10 or above the
            // original. For example, size 16 with a 200-wide label in a 150-wide rect becomes 12.
            button.fontSize = Mathf.Clamp(Mathf.FloorToInt(previousSize * labelRect.width / Mathf.Max(1f, labelWidth)), 10, previousSize);
            Label(labelRect, s, button, enabled ? white : dim);
            button.fontSize = previousSize;
            button.normal.textColor = oldButtonText;
            return enabled && clicked;
        }
        private void Panel(Rect r) { Fill(r, panel); Fill(new Rect(r.x, r.y, 2, r.height), line); }
    }
}
