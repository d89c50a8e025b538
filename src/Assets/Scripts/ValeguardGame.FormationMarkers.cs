/*
 * Draws the formation synergy markers over squads, the end-of-game result panel, short impact
 * sounds and procedurally made audio tones, and releases presentation resources when the component
 * is destroyed. DrawFormations rebuilds its marker list from live defenders or deployed squads at
 * most every quarter second, using FormationSynergies.Evaluate for each member. It then draws the
 * cached markers every call and shows a tooltip plus a 15-unit ground ring for the hovered one.
 * The marker icons come from TraitIcon, which paints each synergy's shape into a small tintable
 * texture. The many instance fields hold shared UI state for this partial class, such as the
 * selection, hover and various cached rect lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        public static readonly Vector3 MenuLookoutOrigin = new Vector3(-0.2f, 24.2f, 170f);
        /// <summary>
        /// Sits 41 units straight above CanyonTerrain.VolcanoCenter.
        /// </summary>
        public static readonly Vector3 MenuVolcanoRim = CanyonTerrain.VolcanoCenter + Vector3.up * 41f;
        public static readonly bool FogOfWarEnabled = false;

        public static readonly string[] ModelNames =
        {
            "Vanguard", "Ranger", "Bombard", "Frostmage", "Engineer", "Paladin", "Arbalest", "Alchemist", "MortarBattery",
            "WindrunnerSentinel", "Geomancer", "WyrmBane", "AetherColossus", "SunTemplar", "Sapper", "Oathblade", "DawnKnight", "Pikeman", "BattleCleric",
            "ScoutBrigade", "DwarfGyrocopter", "IronrootAncient", "TempestArchon", "Ironbound", "Dawnwarden"
        };

        /// <summary>
        /// Five tier colours, indexed by tier.
        /// </summary>
        public static readonly Color[] TierColors =
        {
            new Color(0.7f, 0.76f, 0.71f), new Color(0.38f, 0.77f, 0.52f), new Color(0.4f, 0.69f, 0.96f), new Color(0.79f, 0.52f, 0.96f), new Color(1f, 0.73f, 0.28f)
        };

        /// <summary>
        /// Four owner colours, indexed by owner.
        /// </summary>
        public static readonly Color[] OwnerColors =
        {
            new Color(1f, 0.71f, 0.27f), new Color(0.21f, 0.79f, 0.83f), new Color(0.8f, 0.53f, 0.92f), new Color(0.96f, 0.47f, 0.38f)
        };
        private readonly List<SquadState> fieldRoster = new List<SquadState>(20);
        private int selectedCannonGarrison = -1;
        private int seenDebugRevision = -1;
        private int debugWave = 1;
        private int debugLevel = 1;
        private int debugStars = 1;
        private string debugGold = "100";
        private readonly ForwardBaseNotice forwardBaseNotice = new ForwardBaseNotice();
        private int focusedForwardBase = -1;
        private int selectedUpgradeGarrison = -1;
        private readonly GarrisonPresentation garrisonPresentation = new GarrisonPresentation();
        private readonly List<Rect> teamPingLabelRects = new List<Rect>(8);
        private int readyOwner = -1;
        private int readyPresentedVersion = -1;
        private readonly List<Rect> stragglerRects = new List<Rect>(5);
        private readonly List<EnemyState> stragglers = new List<EnemyState>(4);
        private float stragglersSince = -1f;
        private int stragglerWave = -1;
        private int lastLocatedEnemy = -1;
        private readonly float[] stepTimes = new float[512];
        private readonly WaveIntroduction waveIntroduction = new WaveIntroduction();
        private string flagPreviewReason = "";
        private readonly List<Rect> healthRects = new List<Rect>(24);
        private readonly EnemyRankClarity enemyRankClarity = new EnemyRankClarity();
        /// <summary>
        /// Holds the selected squad id; -1 means nothing is selected, which is the value DrawResult
        /// restores after a restart order.
        /// </summary>
        private int selected = -1;
        private int hover = -1;
        private int inspectedEnemy = -1;
        private int recapOwner = -1;
        private readonly List<SquadWaveStats> recapRows = new List<SquadWaveStats>(80);
        private bool showArmyList = true;
        private int clarityBlockFrame = -1;
        private int lastLocatedSquad = -1;
        private int detailsShop = -1, detailsSquad = -1, detailsOwner = -1;
        private int detailsBlockFrame = -1;
        private int shownWave = 1;
        private readonly List<Rect> outpostUiRects = new List<Rect>(6);
        private int placementSquadId = -1;
        private string placementReason = "";
        private string lastNotice = "";
        private readonly CommanderXpFeedback xpFeedback = new CommanderXpFeedback();
        private readonly DeploymentDrag deploymentDrag = new DeploymentDrag();
        private string commanderName = "", joinCode = "", message = "Welcome to the War Council. Plant your flag and recruit your first defenders.";
        private readonly UnityEngine.Color ink = new UnityEngine.Color(0.045f, 0.072f, 0.082f, 0.97f);
        private readonly UnityEngine.Color panel = new UnityEngine.Color(0.075f, 0.108f, 0.117f, 0.98f);
        private readonly UnityEngine.Color line = new UnityEngine.Color(0.22f, 0.30f, 0.31f);
        private readonly UnityEngine.Color white = new UnityEngine.Color(0.9f, 0.89f, 0.81f);
        private readonly UnityEngine.Color dim = new UnityEngine.Color(0.53f, 0.64f, 0.65f);
        private readonly UnityEngine.Color gold = new UnityEngine.Color(0.91f, 0.69f, 0.34f);
        private readonly UnityEngine.Color teal = new UnityEngine.Color(0.30f, 0.77f, 0.77f);
        /// <summary>
        /// Cache of the markers built by DrawFormations; it is cleared and refilled on each
        /// refresh, and the cached entries are redrawn on every call in between.
        /// </summary>
        private readonly List<FormationMarker> formationMarkers = new List<FormationMarker>(80);
        private readonly Dictionary<int, int> observedSquadRanks = new Dictionary<int, int>();
        private readonly Dictionary<int, UnitKind> observedSquadKinds = new Dictionary<int, UnitKind>();
        private int latestFusionSquad = -1;
        private struct FusionGlow
        {
            public int Star;
            public float Began;
            public bool Recruited;
        }
        private readonly Dictionary<int, FusionGlow> fusionGlows = new Dictionary<int, FusionGlow>();
        private readonly List<int> expiredFusionGlows = new List<int>();
        private int fusionOwner = -1;
        private readonly Texture2D[] oathRankPortraits = new Texture2D[3];
        private readonly Texture2D[] dawnRankPortraits = new Texture2D[3];
        private int focusFusionSquad = -1;

        /// <summary>
        /// Member is the squad the marker currently represents, and Position is a copy of that
        /// squad's position. Offset counts earlier markers owned by the same member, so icons for
        /// one squad sit side by side instead of overlapping.
        /// </summary>
        private sealed class FormationMarker { public FormationMember Member; public TraitStatus Status; public Vector3 Position; public int Trait; public int Offset; }

        private void DrawFormations()
        {
            // Builds one icon per synergy definition on first use and again if the definition
            // count changes. TraitIcon only paints shapes for kinds 0 to 5, so any further index
            // gets a fully transparent texture.
            if (traitIcons == null || traitIcons.Length != FormationSynergies.Definitions.Length)
            { traitIcons = new Texture2D[FormationSynergies.Definitions.Length]; for (int i = 0; i < traitIcons.Length; i++) traitIcons[i] = TraitIcon(i); }
            var selectedSquad = Council.FindSquad(active, selected);
            // The rebuild is throttled to every 0.25 s of unscaled time, so it keeps refreshing
            // while time is scaled or paused. Between rebuilds the markers keep their last
            // positions.
            if (Time.unscaledTime >= traitRefresh)
            {
                traitRefresh = Time.unscaledTime + 0.25f;
                formationMarkers.Clear();
                var members = new List<FormationMember>();
                var positions = new Dictionary<int, Vector3>();
                // In combat a defender counts as engaging only if it is alive, not frozen for the
                // wave, and has at least one living, unfrozen member whose stun has already
                // expired. Defenders that fail this are still added as non-engaging members.
                if (Council.Phase == Phase.Combat)
                    foreach (var d in Battle.Defenders)
                    {
                        bool engaging = false;
                        if (d.Alive && !d.FrozenForWave && d.Members != null)
                            foreach (var soldier in d.Members)
                                if (soldier.Alive && !soldier.FrozenForWave && soldier.StunnedUntil <= Battle.Elapsed) { engaging = true; break; }
                        members.Add(new FormationMember(d.Squad.Id, d.Squad.Kind, d.Squad.Owner, d.Squad.Star, d.Position.x, d.Position.z, engaging));
                        positions[d.Squad.Id] = d.Position;
                    }
                else foreach (var s in Council.DeployedSquads()) { var p = Map.GetSquadPosition(s); members.Add(new FormationMember(s.Id, s.Kind, s.Owner, s.Star, p.x, p.z, true)); positions[s.Id] = p; }
                // While planning with a placement point, the selected squad is swapped for a copy
                // at that point owned by the active player, so the markers preview synergies at
                // the drop location.
                if (selectedSquad != null && hasPlacement && Council.Phase == Phase.Planning)
                {
                    members.RemoveAll(m => m.Id == selectedSquad.Id);
                    members.Add(new FormationMember(selectedSquad.Id, selectedSquad.Kind, active, selectedSquad.Star, placementPoint.x, placementPoint.z, true));
                    positions[selectedSquad.Id] = placementPoint;
                }
                foreach (var m in members)
                {
                    var synergies = FormationSynergies.Evaluate(m, members);
                    for (int trait = 0; trait < synergies.Length; trait++)
                    {
                        var status = synergies[trait];
                        // Statuses that do not apply to their source are skipped. A None tier is
                        // only shown for the selected squad, which lets it see traits it has not
                        // yet activated.
                        if (!status.AppliesToSource || (status.Tier == FormationTier.None && m.Id != selected)) continue;
                        FormationMarker marker = null;
                        // Markers of the same trait within 9 units of flat distance merge into
                        // one, and the first match in list order is used.
                        for (int n = 0; n < formationMarkers.Count; n++)
                            if (formationMarkers[n].Trait == trait && BattleSimulation.FlatDistance(formationMarkers[n].Position, positions[m.Id]) < 9f) { marker = formationMarkers[n]; break; }
                        // A selected squad always takes over a nearby marker, and a marker it
                        // holds is never given away. Otherwise a higher tier wins, or an equal
                        // tier with a larger count, e.g. count 3 beats count 2. The marker moves
                        // to the winner, so later merge checks measure from the new position.
                        if (marker != null && (m.Id == selected || (marker.Member.Id != selected && (status.Tier > marker.Status.Tier || (status.Tier == marker.Status.Tier && status.Count > marker.Status.Count)))))
                        { marker.Member = m; marker.Status = status; marker.Position = positions[m.Id]; }
                        else if (marker == null) formationMarkers.Add(new FormationMarker { Member = m, Status = status, Position = positions[m.Id], Trait = trait });
                    }
                }
                // Quadratic pass: if one member holds markers at indices 0, 2 and 5, they get
                // offsets 0, 1 and 2.
                for (int markerIndex = 0; markerIndex < formationMarkers.Count; markerIndex++)
                {
                    int offsetIndex = 0;
                    for (int compareIndex = 0; compareIndex < markerIndex; compareIndex++)
                        if (formationMarkers[compareIndex].Member.Id == formationMarkers[markerIndex].Member.Id) offsetIndex++;
                    formationMarkers[markerIndex].Offset = offsetIndex;
                }
            }
            FormationMarker hoverMarker = null; Rect hoverRect = new Rect();
            foreach (var marker in formationMarkers)
            {
                var screen = view.WorldToScreenPoint(marker.Position + Vector3.up * 0.35f);
                // Converts the screen point into the 1600 by 1000 virtual GUI space, 23 units
                // right of the squad plus 27 per offset; with 24-unit icons this leaves a 3-unit
                // gap. For example, screen x 960 on a 1920-wide display gives 800 + 23 = 823 at
                // offset 0.
                float x = screen.x * 1600f / Screen.width + 23f + marker.Offset * 27;
                float y = (Screen.height - screen.y) * 1000f / Screen.height + 5f;
                // A z at or below zero means the point is behind the camera.
                if (screen.z <= 0f || !WorldLabelVisible(new Vector2(x, y))) continue;
                var rect = new Rect(x, y, 24f, 24f);
                var status = marker.Status;
                Fill(rect, new Color(0.035f, 0.055f, 0.065f, 0.94f));
                ColorUtility.TryParseHtmlString(status.ColorHex, out Color color);
                // Prismatic icons pulse toward teal with a blend of 0 to 0.56. The phase is
                // shifted by trait index so neighbouring icons do not pulse in step.
                if (status.Tier == FormationTier.Prismatic) color = Color.Lerp(color, teal, (Mathf.Sin(Time.unscaledTime * 2f + marker.Trait) + 1f) * 0.28f);
                Fill(new Rect(x, y + 22f, 24f, 2f), color);
                // The icon pixels are white, so GUI.color tints them; the previous colour is
                // restored so later GUI drawing is unaffected.
                var oldColor = GUI.color; GUI.color = color;
                GUI.DrawTexture(new Rect(x + 3f, y + 3f, 18f, 18f), traitIcons[marker.Trait]);
                GUI.color = oldColor;
                // When icons overlap, the last one drawn under the mouse becomes the hover target.
                if (rect.Contains(Event.current.mousePosition)) { hoverMarker = marker; hoverRect = rect; }
            }
            if (hoverMarker != null)
            {
                // The 353 by 121 tooltip is clamped so it stays fully inside the world label area.
                var status = hoverMarker.Status; var area = WorldLabelArea; float cx = Mathf.Clamp(hoverRect.x + 29f, area.x, area.xMax - 353f), cy = Mathf.Clamp(hoverRect.y - 12f, area.y, area.yMax - 121f);
                Panel(new Rect(cx, cy, 353f, 121f)); ColorUtility.TryParseHtmlString(status.ColorHex, out Color color);
                // The "/ next" part appears only when a further threshold exists, i.e.
                // NextThreshold is above zero.
                Label(new Rect(cx + 12f, cy + 9f, 331f, 24f), $"{status.Name} · {status.Tier.ToString()} · {status.Count}{(status.NextThreshold > 0 ? " / " + status.NextThreshold : "")}", cardTitle, color);
                Label(new Rect(cx + 12f, cy + 37f, 331f, 76f), status.Description + "\nCircle: 15m from this formation. Different squad types count once.", small, white);
                formationRing.enabled = true;
                // Lays 80 evenly spaced points on a 15-unit circle, each lifted 0.18 above the
                // ground so the ring follows the terrain.
                for (int i = 0; i < 80; i++)
                {
                    float angle = i * Mathf.PI * 2f / 80f;
                    var ringPoint = hoverMarker.Position + new Vector3(Mathf.Cos(angle) * 15f, 0f, Mathf.Sin(angle) * 15f);
                    ringPoint.y = Map.GroundHeight(ringPoint) + 0.18f;
                    formationRing.SetPosition(i, ringPoint);
                }
            }
            // The planning selection is drawn after the markers.
            if (selectedSquad != null && Council.Phase == Phase.Planning) DrawPlanningSelection(selectedSquad);
        }

        private static Texture2D TraitIcon(int kind)
        {
            // Point filtering keeps the 32-pixel masks crisp when they are drawn at 18 units.
            var image = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var pixels = new Color[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // Centres coordinates on the middle of the grid and divides by 13, so ±1 lies
                // about 13 pixels from the centre; d is the radial distance in those units.
                float fx = (x - 15.5f) / 13f, fy = (y - 15.5f) / 13f, d = Mathf.Sqrt(fx * fx + fy * fy);
                bool on = kind switch
                {
                    0 => fy < 0.83f && fy > -0.9f && Mathf.Abs(fx) < 0.7f * Mathf.Min(1f, (fy + 1f) * 1.4f) && (Mathf.Abs(fx) > 0.4f * Mathf.Min(1f, (fy + 1f) * 1.6f) || fy > 0.6f || fy < -0.58f),
                    1 => Mathf.Abs(d - 0.63f) < 0.12f || Mathf.Abs(fx) < 0.09f || Mathf.Abs(fy) < 0.09f,
                    2 => (d < 0.58f && fy < 0.45f) || (fx > 0.24f && fx < 0.8f && fy > 0.24f && fy < 0.43f) || (fx > 0.65f && fy > 0.3f && fy < 0.9f),
                    3 => d > 0.31f && (d < 0.68f || (d < 0.91f && Mathf.Sin(Mathf.Atan2(fy, fx) * 8f) > 0.1f)),
                    4 => (Mathf.Abs(fx) < 0.7f && Mathf.Abs(fy) < 0.91f && Mathf.Abs(fx + fy * 0.45f) < 0.22f) || (Mathf.Abs(fx) < 0.72f && Mathf.Abs(fy) < 0.12f),
                    5 => (Mathf.Abs(fx - fy) < 0.13f || Mathf.Abs(fx + fy) < 0.13f) && d < 0.94f || (fy < -0.4f && Mathf.Abs(Mathf.Abs(fx) - 0.5f) < 0.13f),
                    _ => false,
                };
                // Writes the mask row by row. SetPixels treats row 0 as the bottom, so positive fy
                // points up.
                pixels[y * 32 + x] = on ? Color.white : Color.clear;
            }
            // Apply uploads the pixel data to the GPU texture.
            image.SetPixels(pixels); image.Apply(); return image;
        }

        private void DrawResult()
        {
            bool victory = Council.Phase == Phase.Victory;
            string headline = victory ? "THE VALE STILL STANDS" : "THE GATE HAS FALLEN";
            string body = victory
                ? "Twenty-five waves broken against your banners. The mountain stronghold sees another dawn."
                : "The enemy breached the mountain gates. Rebuild your formation and return to the vale together.";
            float titleHeight = resultTitle.CalcHeight(new GUIContent(headline), 772f);
            float bodyHeight = resultText.CalcHeight(new GUIContent(body), 816f);
            // Panel height is 42 top padding, title, a 24 gap, body, a 36 gap, a 53 button and 42
            // bottom padding, with a floor of 304. For example, a 60 title and an 80 body give
            // 337.
            float height = Mathf.Max(304f, 42f + titleHeight + 24f + bodyHeight + 36f + 53f + 42f);
            // Centres the 900-wide panel horizontally in the 1600-unit space and vertically in the
            // 1000-unit space.
            var area = new Rect(350f, (1000f - height) * 0.5f, 900f, height);
            // Preserve most of the command scene while making the conclusion read clearly.
            Fill(new Rect(0f, 54f, 1600f, 946f), new Color(0.015f, 0.025f, 0.03f, 0.72f));
            Panel(area);
            Glyph(new Rect(area.x + 42f, area.y + 42f, 30f, 34f), UiGlyphs.Get(victory ? "ready" : "gate"), gold);
            Label(new Rect(area.x + 42f + 44f, area.y + 42f, 772f, titleHeight), headline, resultTitle, gold);
            Label(new Rect(area.x + 42f, area.y + 42f + titleHeight + 24f, 816f, bodyHeight + 4f), body, resultText, white);
            // Only the host gets an enabled button. Pressing it sends the restart order and also
            // clears the local selection and any drag in progress.
            if (Button(new Rect(area.x + 42f, area.yMax - 42f - 53f, 816f, 53f), Online.IsHost ? "RETURN TO THE WAR COUNCIL" : "WAITING FOR HOST RESTART", Online.IsHost))
            { Order("restart", 0, 0); selected = -1; deploymentDrag.Cancel(); }
        }

        private void Impact(int strength)
        {
            // Nothing plays when battleAudio exists, when the source or clip is missing, or while
            // the cooldown is still above zero.
            if (battleAudio != null || audioSource == null || thud == null || impactCooldown > 0f)
            {
                return;
            }
            // Volume is strength × 0.12 clamped to 0.07 to 0.4, so strength 1 gives 0.12, strength
            // 5 caps at 0.4, and 0 or less plays at 0.07.
            audioSource.PlayOneShot(thud, Mathf.Clamp(strength * 0.12f, 0.07f, 0.4f));
            // Blocks further impact sounds until impactCooldown has dropped to zero or below.
            impactCooldown = 0.12f;
        }

        private void OnDestroy()
        {
            // The presentation objects are released here because they are not cleaned up by
            // destroying the component itself.
            if (menuAtmosphere != null) menuAtmosphere.Dispose();
            garrisonPresentation.Dispose();
            if (presentation != null)
            {
                presentation.ReleaseNightLighting();
            }
        }

        /// <summary>
        /// Builds a mono clip at 22050 Hz: the horn lasts 2.8 s (61740 samples) and the impact 0.2
        /// s (4410 samples).
        /// </summary>
        private static AudioClip MakeTone(bool isHorn)
        {
            float seconds = isHorn ? 2.8f : 0.2f;
            float[] sample = new float[(int)(seconds * 22050)];
            for (int i = 0; i < sample.Length; i++)
            {
                float t = i / 22050f;
                // The horn ramps to full over 0.2 s and fades over its last 0.5 s. The impact
                // decays exponentially at rate 30.
                float env = isHorn ? Mathf.Min(1f, t * 5f) * Mathf.Min(1f, (seconds - t) * 2f) : Mathf.Exp(-t * 30f);
                // The horn holds 146.83 Hz for 1.2 s, then switches to 196 Hz. The impact sweeps
                // linearly from 70 Hz down to 42 Hz at its end.
                float freq = isHorn ? (t < 1.2f ? 146.83f : 196f) : 70f * (1f - t * 2f);
                // Three harmonics weighted 0.52, 0.18 and 0.09 add up to a peak of at most 0.79,
                // so the samples stay within the −1 to 1 range.
                sample[i] = (Mathf.Sin(t * freq * Mathf.PI * 2) * 0.52f + Mathf.Sin(t * freq * Mathf.PI * 4) * 0.18f + Mathf.Sin(t * freq * Mathf.PI * 6) * 0.09f) * env;
            }
            // The clip is created with streaming off, and SetData then fills it from sample offset
            // 0.
            AudioClip clip = AudioClip.Create(isHorn ? "Horn of the Vale" : "Siege impact", sample.Length, 1, 22050, false);
            clip.SetData(sample, 0);
            return clip;
        }
    }
}
