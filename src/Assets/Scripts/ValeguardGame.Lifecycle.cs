/*
 * Runs the main game object's frame lifecycle. Start builds the terrain, council model, battle
 * simulation, online coordinator, audio and presentation helpers in a dependent order: the camera
 * reads the terrain, fog reads the camera, and the coordinator receives the council, battle and
 * map. Update gates hotkeys behind open panels, pans and zooms the commander camera, and on a
 * started host advances the battle in fixed 0.05 s steps; otherwise it only ticks visuals.
 * LateUpdate then renders the presentation from the state Update left. Per-step timings fill a
 * ring buffer that backs MeanStepMs and P95StepMs.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Pritanor
{
    public sealed partial class ValeguardGame : MonoBehaviour
    {
        public CanyonTerrain Map { get; private set; }
        public OnlineCoordinator Online { get; private set; }
        /// <summary>
        /// Exponential moving average of battle step time in milliseconds. Each host tick moves it
        /// 3% toward the newest sample, starting from 0.
        /// </summary>
        public float MeanStepMs { get; private set; }
        /// <summary>
        /// Copies the filled part of the step-time ring buffer, sorts the copy and reads index
        /// floor(count × 0.95), clamped to the last element. With 20 samples, floor(19) = 19 gives
        /// the slowest step; with 100 samples it gives index 95. Returns 0 before any step has run.
        /// </summary>
        public float P95StepMs
        {
            get
            {
                if (stepCount <= 0) return 0f;
                var samples = new float[stepCount];
                Array.Copy(stepTimes, samples, stepCount);
                Array.Sort(samples);
                return samples[Mathf.Min(stepCount - 1, Mathf.FloorToInt(stepCount * 0.95f))];
            }
        }
        public float FramesPerSecond => fps;
        public bool UnitDetailsOpen => unitDetails != null;
        public UnitDetailsContent InspectedUnitDetails => unitDetails;

        private void Start()
        {
            // Both clarity toggles are stored as ints, and any nonzero value means on. They
            // default to off.
            fadeAlliedUnits = PlayerPrefs.GetInt("Valeguard.FadeAlliedUnits", 0) != 0;
            showAlliedTerritories = PlayerPrefs.GetInt("Valeguard.ShowAlliedTerritories", 0) != 0;
            Application.targetFrameRate = 120; QualitySettings.vSyncCount = 1;
            Council = new CouncilModel(7319, 1);
            // The map must be built before SetupCamera, because the camera focus comes from
            // Map.CouncilFocus.
            Map = new GameObject("Canyon of the Last Light").AddComponent<CanyonTerrain>(); Map.Build(); Map.SetWave(1); Map.SetPlanning(true);
            SetupCamera(); SetupLighting();
            presentation = new BattlePresentation();
            Battle = new BattleSimulation(Council, Map);
            // Fog exists only when enabled; otherwise the field stays null, which Update and
            // OnDisable check for.
            if (FogOfWarEnabled)
            {
                fog = gameObject.AddComponent<FogOfWarPresentation>();
                fog.Initialize(view);
            }
            Battle.OnImpact = Impact;
            Online = gameObject.AddComponent<OnlineCoordinator>(); Online.Initialize(Council, Battle, Map);
            // On every online state change, nextPlacementSearch is zeroed and the debug UI and
            // fusion feedback are refreshed immediately instead of waiting for the next Update.
            Online.StateChanged += () => { nextPlacementSearch = 0f; RefreshDebugUi(); ObserveFusionFeedback(); };
                audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.volume = 0.32f;
            battleAudio = gameObject.AddComponent<BattleAudio>(); battleAudio.Initialize(view);
            presentation.AirshipGroundImpact = battleAudio.PlayAirshipGroundImpact;
            fusionEmpowerment = gameObject.AddComponent<FusionEmpowerment>();
            music = gameObject.AddComponent<ValeguardMusic>(); music.Initialize(muted);
            Online.LocalOrderSucceeded += OnLocalOrderSucceeded;
            commandZones = gameObject.AddComponent<CommandZonePresentation>(); commandZones.Initialize(Map, OwnerColors);
            flagGhost = WarBannerPresentation.Create(transform, Map, OwnerColors[0], true);
            // If the horn clip cannot be loaded, a generated tone is used in its place.
            horn = Resources.Load<AudioClip>("Audio/WarHorn") ?? MakeTone(true);
            thud = MakeTone(false);
            // Each ring gets its own copy of the range material, so tinting it leaves the shared
            // asset untouched. Every ring is an 80-point closed loop and starts hidden until
            // UpdateRange enables it.
            rangeRing = new GameObject("Order range").AddComponent<LineRenderer>(); rangeRing.material = new Material(Resources.Load<Material>("Art/Range")); rangeRing.material.color = teal;
            rangeRing.startWidth = rangeRing.endWidth = .07f; rangeRing.loop = true; rangeRing.positionCount = 80; rangeRing.enabled = false;
            bladeRing = new GameObject("Scout blade reach").AddComponent<LineRenderer>(); bladeRing.material = new Material(Resources.Load<Material>("Art/Range")); bladeRing.material.color = gold;
            bladeRing.startWidth = bladeRing.endWidth = .075f; bladeRing.loop = true; bladeRing.positionCount = 80; bladeRing.enabled = false;
            outpostRing = new GameObject("Forward outpost garrison radius").AddComponent<LineRenderer>(); outpostRing.material = new Material(Resources.Load<Material>("Art/Range")); outpostRing.material.color = gold;
            outpostRing.startWidth = outpostRing.endWidth = .09f; outpostRing.loop = true; outpostRing.positionCount = 80; outpostRing.enabled = false;
            formationRing = new GameObject("Nearby trait radius").AddComponent<LineRenderer>(); formationRing.material = new Material(Resources.Load<Material>("Art/Range")); formationRing.material.color = new Color(.76f, .64f, .94f, .6f);
            formationRing.startWidth = formationRing.endWidth = .06f; formationRing.loop = true; formationRing.positionCount = 80; formationRing.enabled = false;
            // Portraits are indexed in parallel with ModelNames.
            portraits = new Texture2D[ModelNames.Length];
            for (int i = 0; i < portraits.Length; i++) portraits[i] = Resources.Load<Texture2D>("Art/Portraits/" + ModelNames[i]);
            // Rank portraits for ranks 1 to 3 are stored at index rank − 1.
            for (int i = 1; i <= 3; i++) oathRankPortraits[i - 1] = Resources.Load<Texture2D>("Art/Portraits/" + BattlePresentation.RankModelName("Oathblade", i));
            for (int i = 1; i <= 3; i++) dawnRankPortraits[i - 1] = Resources.Load<Texture2D>("Art/Portraits/" + BattlePresentation.RankModelName("Dawnwarden", i));
            // Seeding the smoothed frame rate at 60 stops it from climbing slowly up from zero
            // over the first frames.
            fps = 60;
            gameObject.AddComponent<OnlinePlaytest>().Initialize(this);
        }
        private void SetupCamera()
        {
            // Reuses the scene's main camera when one exists; otherwise it creates a camera with
            // an audio listener.
            view = Camera.main; if (view == null) view = new GameObject("Commander view", typeof(Camera), typeof(AudioListener)).GetComponent<Camera>();
            view.tag = "MainCamera";
            view.orthographic = true; view.orthographicSize = 61.016953f;
            cameraFocus = Map.CouncilFocus(1);
            PositionCamera();
            view.clearFlags = CameraClearFlags.SolidColor; view.backgroundColor = new Color(0.06f, 0.105f, 0.12f); view.farClipPlane = 750; view.nearClipPlane = .1f; view.rect = new Rect(0f, 0f, 1f, 1f);
            // Enables post-processing so the volume built in SetupLighting takes effect.
            var urp = view.GetUniversalAdditionalCameraData(); urp.renderPostProcessing = true; urp.stopNaN = true;
        }
        /// <summary>
        /// CommanderCameraBounds clamps both the focus and the zoom for the current aspect before
        /// the camera is placed. The offset grows only beyond size 43: at size 86 the camera sits
        /// twice as far back, while at size 30 the scale stays 1.
        /// </summary>
        private void PositionCamera()
        {
            // While the menu camera is active it owns the transform, and the commander bounds are
            // skipped.
            if (menuCameraActive)
            {
                PositionMenuCamera();
                return;
            }
            float targetSize = view.orthographicSize;
            CommanderCameraBounds.Constrain(ref cameraFocus, ref targetSize, view.aspect);
            view.orthographicSize = targetSize;
            float zoomScale = Mathf.Max(1f, view.orthographicSize / 43f);
            view.transform.SetPositionAndRotation(
                cameraFocus + CommanderCameraBounds.Offset * zoomScale,
                CommanderCameraBounds.Rotation);
        }
        /// <summary>
        /// Every existing light in the scene is destroyed first, so the created sun is the only
        /// light and the time-of-day component drives it.
        /// </summary>
        private void SetupLighting()
        {
            foreach (Light old in FindObjectsByType<Light>(FindObjectsSortMode.None)) Destroy(old.gameObject);
            var sun = new GameObject("Late summer sun").AddComponent<Light>(); sun.type = LightType.Directional;
            sun.transform.rotation = Quaternion.Euler(48, -35, 0); sun.color = new Color(1f, .88f, .7f); sun.intensity = 2f; sun.shadows = LightShadows.Soft;
            timeOfDay = gameObject.AddComponent<ValeguardTimeOfDay>(); timeOfDay.Initialize(sun, 1, null);
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.48f, 0.64f, 0.67f);
            RenderSettings.ambientEquatorColor = new Color(0.3f, 0.4f, 0.4f);
            RenderSettings.ambientGroundColor = new Color(0.15f, 0.2f, 0.18f);
            RenderSettings.fog = false;
            // A global volume with a fresh profile. Add with false leaves each component's
            // parameters un-overridden, so only the values explicitly overridden below apply.
            var volume = new GameObject("Vale light grading").AddComponent<Volume>();
            volume.isGlobal = true;
            volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var tonemap = volume.profile.Add<Tonemapping>(false);
            tonemap.mode.Override(TonemappingMode.ACES);
            var grade = volume.profile.Add<ColorAdjustments>(false);
            grade.postExposure.Override(.25f);
            grade.contrast.Override(8);
            grade.saturation.Override(7);
            var bloom = volume.profile.Add<Bloom>(false);
            bloom.intensity.Override(.025f);
            bloom.threshold.Override(2f);
            bloom.clamp.Override(3f);
            bloom.scatter.Override(.25f);
        }
        /// <summary>
        /// Does nothing until Start has created the council. A negative local slot is treated as
        /// slot 0.
        /// </summary>
        private void Update()
        {
            if (Council == null) return; active = Mathf.Max(0, Online.LocalSlot);
            RefreshDebugUi();
            RefreshForwardBaseNotice();
            RefreshReadyConfirmation();
            // typing blocks hotkeys while any modal panel is open. The check also covers the frame
            // after a details or clarity panel closes, because the block frames are set to
            // frameCount + 1, so the keypress that closed a panel cannot also trigger a shortcut.
            bool typing = debugWindow || ReadyConfirmationOpen || UnitDetailsOpen || recapOpen || armyDrawer || Time.frameCount <= detailsBlockFrame || claritySettings || Time.frameCount <= clarityBlockFrame;
            if (!CanHideHud) hideHud = false;
            RefreshUnitDetails();
            ObserveXpFeedback(false);
            ObserveFusionFeedback();
            if (queuedFusionStar > 0 && Time.unscaledTime >= fusionSoundAt) { battleAudio.PlayFusion(queuedFusionStar, muted); queuedFusionStar = 0; }
            // The viewport is full screen before the session starts or while the HUD is hidden. It
            // uses a 0.92-high band outside council and the planning layout during council.
            Rect targetViewport = !Online.Started || hideHud ? new Rect(0f, 0f, 1f, 1f) : Council.Phase != Phase.Council ? new Rect(0f, 0.026f, 1f, 0.92f) : PlanningViewport;
            if (view.rect != targetViewport)
            {
                // Orthographic size is scaled by the ratio of viewport heights to keep world units
                // per pixel constant. Going from a height of 1 to 0.92 multiplies the size by
                // 0.92.
                view.orthographicSize *= targetViewport.height / view.rect.height;
                view.rect = targetViewport;
                PositionCamera();
            }
            UpdateMenuCamera(Online.Started, Time.unscaledTime);
            UpdateTeamPings();
            if (Online.Notice != lastNotice) { lastNotice = Online.Notice; message = lastNotice; messageTime = Time.unscaledTime; }
            // Frame rate is smoothed by 3% per frame toward 1 / deltaTime. The 1 ms floor caps the
            // instant sample at 1000.
            fps = Mathf.Lerp(fps, 1f / Mathf.Max(.001f, Time.unscaledDeltaTime), .03f); impactCooldown -= Time.unscaledDeltaTime;
            if (!typing && Input.GetKeyDown(KeyCode.F1)) help = !help;
            if (!debugWindow && Input.GetKeyDown(KeyCode.F3)) stats = !stats;
            if (!debugWindow && !recapOpen && !UnitDetailsOpen && Input.GetKeyDown(KeyCode.F4)) ToggleHud();
            if (!debugWindow && Input.GetKeyDown(KeyCode.M)) ToggleSound();
            // Each Escape press closes only the top-most open layer, in this priority order. It
            // clears selection only when nothing else is open.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (debugWindow) CloseDebugWindow();
                else if (ReadyConfirmationOpen) CancelReadyConfirmation();
                else if (UnitDetailsOpen) CloseUnitDetails();
                else if (recapOpen) CloseRecap();
                else if (armyDrawer) { armyDrawer = false; clarityBlockFrame = Time.frameCount + 1; }
                else if (hideHud) hideHud = false;
                else if (claritySettings) ToggleClarityPanel();
                else if (!typing) { if (soundSettings) ToggleSoundPanel(); else if (help) help = false; else { selected = -1; placingFlag = false; } }
            }
            // A deployment drag is abandoned whenever input is blocked, ordering is disallowed, or
            // Escape or middle-click is pressed.
            if (typing || help || soundSettings || !Online.CanOrder || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(2)) deploymentDrag.Cancel();

            if (Online.Started && !typing && !help && !soundSettings)
            {
                if (Input.GetKeyDown(KeyCode.F2)) LocateOwnSquad();
                if (Council.Phase == Phase.Council)
                {
                    if (Input.GetKeyDown(KeyCode.Space)) HandlePlanningReadyKey(KeyCode.Space);
                    if (!ReadyConfirmationOpen)
                    {
                        // Number keys 1 to 5 buy shop entries 0 to 4.
                        for (int i = 0; i < 5; i++) if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i))) Buy(i);
                        if (Input.GetKeyDown(KeyCode.R)) Order("reroll", 0, 0);
                    }
                }
                else if (Council.Phase == Phase.Combat && Input.GetKeyDown(KeyCode.Space)) Order("pause", 0, 0);
                UpdateCombatShortcuts();
                UpdatePointer();
                // Keyboard pan speed scales with zoom, so it feels the same at any size; Shift
                // doubles it.
                float speed = Time.unscaledDeltaTime * view.orthographicSize * 0.9f;
                // Both axes are flattened onto the ground plane, so W moves toward screen-up and D
                // toward screen-right regardless of camera tilt.
                Vector3 forward = view.transform.right; forward.y = 0; forward.Normalize();
                Vector3 upOnGround = Vector3.ProjectOnPlane(view.transform.up, Vector3.up).normalized;
                int strafe = Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1 : Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? -1 : 0;
                int advance = Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1 : Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? -1 : 0;
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) speed *= 2f;
                cameraFocus += (forward * strafe + upOnGround * advance) * speed;
                // Maps the pointer into a 1600 × 1000 layout space with a top-left origin, the
                // space the planning rectangles use.
                Vector2 mouse = new Vector2(Input.mousePosition.x * 1600f / Screen.width, (Screen.height - Input.mousePosition.y) * 1000f / Screen.height);
                // && binds tighter than ||. Outside council, any pointer inside the camera rect
                // counts as hovering the world. In council, the pointer must also be over
                // map-allowed space and, on milestone waves, off the boss panel.
                bool worldHover = view.pixelRect.Contains(Input.mousePosition) &&
                    (Council.Phase != Phase.Council || PlanningMapPointerAllowed(mouse) &&
                    (!BountyContracts.IsMilestone(Council.Wave) || !PlanningBossRect.Contains(mouse)));
                if (Input.GetMouseButtonDown(2) && worldHover)
                {
                    dragPanning = true; lastPanMouse = Input.mousePosition;
                }
                if (!Input.GetMouseButton(2)) dragPanning = false;
                if (dragPanning)
                {
                    // Middle-drag intersects the previous and current pointer rays with the y = 0
                    // plane and shifts the focus by their difference, so the ground point under
                    // the cursor stays under it.
                    var ground = new Plane(Vector3.up, Vector3.zero);
                    Ray last = view.ScreenPointToRay(lastPanMouse), now = view.ScreenPointToRay(Input.mousePosition);
                    if (ground.Raycast(last, out float a) && ground.Raycast(now, out float b))
                        cameraFocus += last.GetPoint(a) - now.GetPoint(b);
                    lastPanMouse = Input.mousePosition;
                }
                if (Input.GetKeyDown(KeyCode.Home))
                {
                    cameraFocus = Map.CouncilFocus(Council.Wave);
                    // Home resets to the current wave's focus at size 36, scaled by viewport
                    // height relative to 0.59.
                    view.orthographicSize = 36f * view.rect.height / 0.59f;
                }
                if (worldHover)
                {
                    // Each scroll notch changes the size by 9% of its current value.
                    // PositionCamera below then clamps the result.
                    view.orthographicSize -= Input.mouseScrollDelta.y * view.orthographicSize * 0.09f;
                }
            }
            PositionCamera();
            // On a wave change, the map, selection, flag placement and drag are reset once, and a
            // wave hint is shown.
            if (shownWave != Council.Wave)
            {
                shownWave = Council.Wave; Map.SetWave(shownWave); selected = -1; placingFlag = false; deploymentDrag.Cancel();
                message = Council.Players[active].HasRally ? "Your army holds its positions. Drag squads to refine the line, recruit and expand forward." : "Plant your war flag, then deploy your first army.";
                messageTime = Time.unscaledTime;
            }
            // Only a started host simulates. Clients, and a host before the start, only advance
            // visuals.
            if (Online.IsHost && Online.Started)
            {
                // Combat begins once, on the first frame the phase is Combat while the battle is
                // not yet running.
                if (Council.Phase == Phase.Combat && !Battle.Running) { Battle.Begin(); selected = -1; accumulator = 0; }
                if (!Online.Paused)
                {
                    // Fixed 0.05 s steps, scaled by online speed. At most three steps run per
                    // frame, and stepping stops after 12 ms of wall time. Leftover time is capped
                    // at one step, so backlog is dropped rather than replayed. With speed 2 and
                    // deltaTime 0.1, accumulator 0.2 runs 3 steps, and the remaining 0.05 is kept.
                    accumulator += Time.deltaTime * Online.Speed;
                    int steps = 0; long began = Stopwatch.GetTimestamp();
                        while (accumulator >= .05f && steps++ < 3)
                    {
                        long started = Stopwatch.GetTimestamp();
                        Battle.Tick(.05f);
                        float elapsed = (float)((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
                        // stepSample keeps increasing and wraps by modulo. stepCount stops at the
                        // buffer length, which is what P95StepMs reads.
                        stepTimes[stepSample++ % stepTimes.Length] = elapsed;
                        stepCount = Mathf.Min(stepTimes.Length, stepCount + 1);
                        MeanStepMs = Mathf.Lerp(MeanStepMs, elapsed, .03f); accumulator -= .05f;
                        if ((Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency >= 12) break;
                    }
                    accumulator = Mathf.Min(accumulator, .05f);
                }
            }
            else Battle.TickVisuals(Time.deltaTime);
                // Leaving the session clears the seen-recap wave, so the next session shows its
                // recaps again.
                if (!Online.Started)
                {
                    recapSeenWave = 0;
                    recapOpen = false;
                }
                // A recap opens once per wave, and only outside combat.
                if (Online.Started && Battle.LastRecap != null && Battle.LastRecap.Wave != recapSeenWave && Council.Phase != Phase.Combat)
                {
                    recapSeenWave = Battle.LastRecap.Wave;
                    OpenRecap();
                }
                timeOfDay.Tick(Online.Started ? Council.Wave : 1);
                // The horn plays when the wave introduction reports a new start; gain is applied
                // first so the current mute state holds.
                if (waveIntroduction.Observe(Online.Started, Council.Wave, Council.Phase, Time.unscaledTime))
                {
                    ValeguardAudioSettings.ApplySfxGain(audioSource, 0.32f, muted);
                    audioSource.PlayOneShot(horn);
                }
                if (fog != null) fog.Tick(Battle.Exploration, Online.Started && FogOfWarEnabled, Time.unscaledDeltaTime);
                battleAudio.Tick(Council, Battle, muted, Online.Paused, cameraFocus);
                // SFX gain is reapplied every frame so settings changes take effect immediately.
                ValeguardAudioSettings.ApplySfxGain(audioSource, 0.32f, muted);
                music.Tick(Online.Started && Council.Phase == Phase.Combat, muted, Battle, Council.Wave);
            Map.SetPlanning(Online.Started && Council.Phase == Phase.Council);
            Map.SetBossApproachesVisible(Online.Started && (Council.Phase == Phase.Council || Council.Phase == Phase.Combat));
            Map.SetForecastParty(Council.ActivePlayerCount);
            commandZones.Refresh(Council, active, Online.Started && !hideHud, showAlliedTerritories);
            flagGhost.SetOwnerColor(OwnerColors[active]);
            flagGhost.Show(flagPreviewPoint, Online.CanOrder && hasFlagPreview, flagPreviewAllowed);
            UpdateRange();
            // This runs after UpdateRange, so a hidden HUD overrides any ring UpdateRange enabled
            // this frame.
            if (hideHud) rangeRing.enabled = bladeRing.enabled = outpostRing.enabled = formationRing.enabled = false;
        }
        /// <summary>
        /// Runs after Update, so it renders the selection, hover and placement decided this frame.
        /// Hover is passed as −1 while any overlay panel is open. The placement squad is passed
        /// only when ordering is allowed and a placement exists.
        /// </summary>
        private void LateUpdate()
        {
            UpdateMenuAtmosphere();
            if (presentation == null) return;
            presentation.SetSnapshotView(Online);
            bool hoverOpen = debugWindow || claritySettings || help || UnitDetailsOpen;
            presentation.SetCommanderView(active, fadeAlliedUnits, hoverOpen ? -1 : hover, selected, view);
            presentation.Render(Council, Map, Battle, Online.CanOrder && hasPlacement ? Council.FindSquad(active, selected) : null, placementPoint, placementAllowed);
            RefreshGarrisonPresentation();
        }
        /// <summary>
        /// Suspends menu atmosphere and music, and ticks fog with no data and disabled so it turns
        /// off.
        /// </summary>
        private void OnDisable()
        {
            menuAtmosphere?.Suspend();
            if (music != null) music.Suspend();
            if (fog != null) fog.Tick(null, false, 0f);
        }
        /// <summary>
        /// If either channel is unmuted, both are muted; only when both are already muted are both
        /// unmuted. The local muted flag is cleared, and the choice is saved.
        /// </summary>
        private void ToggleSound()
        {
            muted = false;
            bool mute = !ValeguardAudioSettings.SfxMuted || !ValeguardAudioSettings.MusicMuted;
            ValeguardAudioSettings.MusicMuted = mute;
            ValeguardAudioSettings.SfxMuted = mute;
            ValeguardAudioSettings.Save();
        }
        /// <summary>
        /// The sound panel is exclusive with the clarity panel, and settings are saved when it
        /// closes.
        /// </summary>
        private void ToggleSoundPanel()
        {
            soundSettings = !soundSettings;
            if (soundSettings) claritySettings = false;
            if (!soundSettings) ValeguardAudioSettings.Save();
        }
        /// <summary>
        /// Prefs are written on every toggle, both opening and closing. Opening also closes sound
        /// and help, cancels the drag, and clears placement and hover.
        /// </summary>
        private void ToggleClarityPanel()
        {
            claritySettings = !claritySettings;
            clarityBlockFrame = Time.frameCount + 1;
            if (claritySettings) { soundSettings = false; help = false; deploymentDrag.Cancel(); hasPlacement = false; hover = -1; }
            PlayerPrefs.SetInt("Valeguard.FadeAlliedUnits", fadeAlliedUnits ? 1 : 0);
            PlayerPrefs.SetInt("Valeguard.ShowAlliedTerritories", showAlliedTerritories ? 1 : 0);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// The HUD may be hidden during combat, or during council once the local player is ready.
        /// </summary>
        private bool CanHideHud => Online != null && Online.Started && (Council.Phase == Phase.Combat || Council.Phase == Phase.Council && Council.Players[active].Ready);
        private void ToggleHud()
        {
            if (!CanHideHud)
            {
                message = "Ready up first to hide the HUD. F4 brings it back.";
                messageTime = Time.unscaledTime;
                return;
            }
            hideHud = !hideHud;
            if (hideHud) { claritySettings = soundSettings = help = false; deploymentDrag.Cancel(); hasPlacement = false; }
        }
        /// <summary>
        /// Opening a recap closes every other panel and placement, and lists that wave's squads
        /// sorted by damage, highest first.
        /// </summary>
        private void OpenRecap()
        {
            if (Battle.LastRecap == null) return;
            hideHud = claritySettings = soundSettings = help = false;
            recapOpen = true; recapOwner = -1; recapScroll = Vector2.zero;
            deploymentDrag.Cancel(); hasPlacement = false; hover = -1;
            recapRows.Clear();
            recapRows.AddRange(Battle.LastRecap.Squads);
            recapRows.Sort((a, b) => b.Damage.CompareTo(a.Damage));
        }
        /// <summary>
        /// Blocks shortcuts on the next frame so the closing key does not fall through.
        /// </summary>
        private void CloseRecap()
        {
            recapOpen = false;
            clarityBlockFrame = Time.frameCount + 1;
        }
        /// <summary>
        /// Cycles through deployed squads (Slot ≥ 0) by ascending Id, picking the smallest Id above
        /// the last one located and wrapping to the smallest. With Ids 3, 7 and 9: after 7 it picks
        /// 9; after 9 none is larger, so it picks 3.
        /// </summary>
        private void LocateOwnSquad()
        {
            SquadState first = null, next = null;
            foreach (SquadState squad in Council.Players[active].Squads)
            {
                if (squad.Slot < 0) continue;
                if (first == null || squad.Id < first.Id) first = squad;
                if (squad.Id > lastLocatedSquad && (next == null || squad.Id < next.Id)) next = squad;
            }
            SquadState found = next ?? first;
            if (found == null)
            {
                message = "Your army is in staging. Recruit or deploy a squad first.";
                messageTime = Time.unscaledTime;
                return;
            }
            SelectFieldSquad(found);
        }
        /// <summary>
        /// Ignores null, other players' squads and squads still in staging. Outside council, the
        /// focus moves to the live defender's position when one matches; otherwise it uses the map
        /// slot position.
        /// </summary>
        private void SelectFieldSquad(SquadState found)
        {
            if (found == null || found.Owner != active || found.Slot < 0) return;
            selected = lastLocatedSquad = found.Id;
            placingFlag = false; hasPlacement = false; deploymentDrag.Cancel();
            cameraFocus = Map.GetSquadPosition(found);
            if (Council.Phase != Phase.Council)
                foreach (DefenderState defender in Battle.Defenders)
                    if (defender.Squad.Id == found.Id) { cameraFocus = defender.Position; break; }
            // Zooms to size 28, scaled by viewport height relative to 0.59.
            view.orthographicSize = 28f * view.rect.height / 0.59f;
            PositionCamera();
            message = CouncilModel.Definitions[(int)found.Kind].Name + " · Your " + found.Star + "★ squad · F2 finds the next squad";
            messageTime = Time.unscaledTime;
        }
        /// <summary>
        /// Returns the Id of the squad whose projected body point is nearest the pointer within 22
        /// px at 1600 width, scaled to screen width, or −1 if none. mouse is in screen pixels with
        /// a top-left origin, matching Screen.height − s.y.
        /// </summary>
        private int HoveredFieldSquad(Vector2 mouse)
        {
            int found = -1; float nearest = 22 * Screen.width / 1600f;
            // Each point is raised by 0.8 toward body height. Points behind the camera or outside
            // the viewport are skipped. Any closer hit replaces the current best.
            void Consider(Vector3 point, int id)
            {
                Vector3 s = view.WorldToScreenPoint(point + Vector3.up * .8f);
                if (s.z <= 0 || !view.pixelRect.Contains(new Vector2(s.x, s.y))) return;
                float d = Vector2.Distance(mouse, new Vector2(s.x, Screen.height - s.y));
                if (d < nearest) { nearest = d; found = id; }
            }
            // During combat and defeat, live defender positions and their living members are
            // tested.
            if (Council.Phase == Phase.Combat || Council.Phase == Phase.Defeat)
            {
                foreach (DefenderState defender in Battle.Defenders)
                {
                    Consider(defender.Position, defender.Squad.Id);
                    if (defender.Members != null) foreach (MemberCombatState members in defender.Members) if (members.Alive)
                                Consider(presentation.PresentationPosition(members.Id, members.Position) + Vector3.up * presentation.FriendlyBodyLift(defender.Squad.Kind, members), defender.Squad.Id);
                }
            }
            else foreach (SquadState squad in Council.DeployedSquads())
                {
                    Vector3 point = Map.GetSquadPosition(squad);
                    Consider(point, squad.Id);
                    int members = CouncilModel.MemberCount(squad.Kind, squad.Star);
                    for (int i = 0; i < members; i++)
                    {
                        Vector3 local = BattleSimulation.MemberOffset(i, members, squad.Kind);
                        Vector3 world = point + Quaternion.Euler(0, 180, 0) * local;
                        world.y = Map.GroundHeight(world) + (squad.Kind == UnitKind.DwarfGyrocopter ? 7 : 0);
                        Consider(world, squad.Id);
                    }
                }
            return found;
        }
    }
}
