/*
 * Replaces the game's instant wanted level with a per-frame pipeline that first waits for the game
 * to be loaded and the player in control, and drops or pauses state on death, arrest, missions,
 * cutscenes or a trainer-zeroed wanted cap. Each active tick refreshes one shared world scan
 * cache, lets the wanted suppressor report how the wanted level changed, and then feeds detected
 * crimes either straight into a pursuit when police see them or into a pending crime that a
 * civilian witness may call in. A completed call seeds heat and an investigation, while
 * surveillance alerts, heat updates and investigations can each escalate to an authorized pursuit.
 * Order inside the tick matters because later stages re-read pursuitAuthorized after earlier ones
 * may have set it, and every branch that ends the tick early renders the HUD and clears the error
 * counter first.
 */
namespace GTAVI_DynamicDispatch
{
    using System;
    using System.IO;
    using GTA;
    using GTA.Math;
    using GTA.Native;
    using GTA.UI;
    using GTAVI_DynamicDispatch.Config;
    using GTAVI_DynamicDispatch.Core;
    using GTAVI_DynamicDispatch.Detection;
    using GTAVI_DynamicDispatch.Dispatch;
    using GTAVI_DynamicDispatch.Models;
    using GTAVI_DynamicDispatch.UI;

    /// <summary>
    /// The constructor wires OnTick and OnAborted; all fields are private, so every piece of state
    /// below changes only inside those handlers and the helpers they call.
    /// </summary>
    public sealed class DynamicDispatchScript : Script
    {
        /// <summary>
        /// Loaded once in the constructor and shared by reference with every component built there;
        /// if loading throws, a default-constructed config is used instead.
        /// </summary>
        private readonly ModConfig _config;
        private readonly WantedSuppressor _wantedSuppressor;
        private readonly CrimeDetector _crimeDetector;
        private readonly WitnessScanner _witnessScanner;
        private readonly WitnessCallStateMachine _witnessCall;
        private readonly InvestigationManager _investigation;
        private readonly PlayerProfileTracker _profileTracker;
        private readonly SurveillanceManager _surveillance;
        private readonly HeatManager _heatManager;
        private readonly WitnessHudRenderer _hudRenderer;
        private readonly WantedStarsHud _wantedStarsHud;
        /// <summary>
        /// Refreshed once per active tick before any detector runs and passed to every scanner, so
        /// all checks in one tick read the same snapshot of nearby peds.
        /// </summary>
        private readonly WorldScanCache _scanCache;
        private readonly string _logPath;

        /// <summary>
        /// A crime that police did not see and that no witness has reported yet; while it is
        /// non-null and not past _pendingCrimeExpiresMs, each tick may scan for a witness. Expiry
        /// is 4000 ms after detection, or 6000 ms when re-queued after a failed call.
        /// </summary>
        private CrimeEvent _pendingCrime;
        private int _pendingCrimeExpiresMs;
        /// <summary>
        /// Throttles witness scans to one per config ScanIntervalMs; set to 0 on a new crime so the
        /// first scan can run on the same tick.
        /// </summary>
        private int _nextWitnessScanMs;

        /// <summary>
        /// Most recent detected crime and its trace flags; the crime seeds heat on a pursuit escape
        /// within 180000 ms and is handed to surveillance as a trace within 8000 ms. The two bool
        /// flags are only ever set true by RecordCrimeTraceMetadata and only cleared by
        /// ResetAllHeatAndIncidents.
        /// </summary>
        private CrimeEvent _lastSignificantCrime;
        private int _lastSignificantCrimeMs;
        private bool _lastCrimeWasMasked;
        private bool _lastCrimeHadBodiesOrCasings;
        private bool _lastCrimeHadVehicle;

        // Gameplay-readiness gate — the settle timer restarts whenever
        // the game is loading, switching characters or not faded in.
        private bool _hasEnteredGameplay;
        private float _gameplayReadyTimer;

        // Set after repeated tick failures; stops all further native calls
        // for the rest of the session.
        private bool _fatalDisabled;
        /// <summary>
        /// True while both player noise multipliers are held at zero; RestorePlayerNoiseMultiplier
        /// uses it to skip the native calls when nothing was changed.
        /// </summary>
        private bool _noiseDampened;

        private Vector3 _lastConfirmedSightingPos;    // position at last confirmed cop LoS
        private int _lastCopSightingMs;                // game-time of last confirmed cop LoS
        private Vector3 _prevPlayerPos;                 // player position last confirmed-LoS frame (teleport guard)
        /// <summary>
        /// Heat seconds earned from damage or crime bonuses while heat is inactive; capped at
        /// MaxHeatDurationSeconds and poured into the next heat activation.
        /// </summary>
        private float _pendingDamageHeatBuffer;

        /// <summary>
        /// Counts ticks that threw in a row; every tick that runs to a normal end sets it back to
        /// 0, and reaching 5 disables the script.
        /// </summary>
        private int _consecutiveTickErrors;
        /// <summary>
        /// Game time of the last logged HUD error, so HUD failures are logged at most once every
        /// 30000 ms.
        /// </summary>
        private int _lastHudErrorLogMs;

        // Crime activity tracking — combat state lost within window means fight subsided
        private int _lastCrimeActivityMs;
        /// <summary>
        /// Highest crime severity seen since the last full reset; it only grows, and the clearance
        /// callback in OnTick compares it with 3.
        /// </summary>
        private int _lastCrimeActivitySeverity;

        public DynamicDispatchScript()
        {
            // Resolved before the config load so a load failure can already be written to the log.
            this._logPath = ResolveLogPath(this.Filename);

            try
            {
                this._config = ModConfig.Load(this.Filename);
            }
            catch (Exception ex)
            {
                this._config = new ModConfig();
                this.LogError("Config load failed; using defaults", ex);
            }

            // Every component receives the same config object; all are built before Tick is
            // attached, so the first tick never sees a null component.
            this._wantedSuppressor = new WantedSuppressor();
            this._crimeDetector = new CrimeDetector(this._config);
            this._witnessScanner = new WitnessScanner(this._config);
            this._witnessCall = new WitnessCallStateMachine(this._config);
            this._investigation = new InvestigationManager(this._config);
            this._profileTracker = new PlayerProfileTracker();
            this._surveillance = new SurveillanceManager(this._config);
            this._heatManager = new HeatManager(this._config);
            this._hudRenderer = new WitnessHudRenderer(this._config);
            this._wantedStarsHud = new WantedStarsHud(this._config);
            this._scanCache = new WorldScanCache();

            this.Tick += this.OnTick;
            this.Aborted += this.OnAborted;
        }

        private void OnTick(object sender, EventArgs e)
        {
            // _fatalDisabled is never cleared once set, so a disabled script stays idle for the
            // session; Enabled is re-read on every tick.
            if (this._fatalDisabled || !this._config.Enabled)
            {
                return;
            }

            // All native work sits inside this try, so one exception only skips the rest of the
            // current tick and feeds the consecutive-error counter.
            try
            {
                // Loading screens and character switches put the engine in
                // states where touching peds or the wanted level risks
                // native crashes. Bail until they are clear, and wait for
                // the player to have been in control for a short settle
                // period before the first activation.
                if (Game.IsLoading)
                {
                    this._gameplayReadyTimer = 0.0f;
                    return;
                }

                if (Function.Call<bool>(Hash.GET_IS_LOADING_SCREEN_ACTIVE))
                {
                    this._gameplayReadyTimer = 0.0f;
                    return;
                }

                // Frame time is clamped: anything not in (0, 0.25] seconds becomes 0.016, so a 0.5
                // s hitch after a pause counts as one ordinary frame and no timer jumps ahead.
                float readyFrameDt = Game.LastFrameTime;
                if (readyFrameDt <= 0.0f || readyFrameDt > 0.25f)
                {
                    readyFrameDt = 0.016f;
                }

                // The readiness gate only runs until it first passes; _hasEnteredGameplay is never
                // reset, so later fades or switches are handled by the checks further down
                // instead.
                if (!this._hasEnteredGameplay)
                {
                    Player readyPlayer = Game.Player;
                    Ped readyPed = readyPlayer != null ? readyPlayer.Character : null;
                    bool isFadedIn = Screen.IsFadedIn;

                    if (!isFadedIn || readyPlayer == null || !readyPlayer.IsPlaying
                        || readyPed == null || !readyPed.Exists()
                        || Function.Call<bool>(Hash.IS_PLAYER_SWITCH_IN_PROGRESS))
                    {
                        this._gameplayReadyTimer = 0.0f;
                        return;
                    }

                    // At 0.016 s per frame it takes about 125 consecutive ready frames to reach
                    // 2.0 s; any frame that fails the check above starts the count again from
                    // zero.
                    this._gameplayReadyTimer += readyFrameDt;
                    if (this._gameplayReadyTimer < 2.0f)
                    {
                        return;
                    }

                    this._hasEnteredGameplay = true;
                    if (this._config.DebugLogging)
                    {
                        this.LogMessage("Entered gameplay; GTAVI_DynamicDispatch active.");
                    }
                }

                // Re-read every tick because the player's ped can change; a missing ped skips the
                // tick without resetting anything.
                Ped playerPed = Game.Player.Character;
                if (playerPed == null || !playerPed.Exists())
                {
                    return;
                }

                // Death or arrest: drop all heat and incidents.
                if (playerPed.IsDead
                    || !Game.Player.IsPlaying
                    || Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, Game.Player.Handle, true))
                {
                    // The previous position is zeroed so the teleport check in a later pursuit has
                    // no stale baseline; the suppressor is still updated with suppression on and
                    // no callbacks so it can observe the cleared state.
                    this._prevPlayerPos = Vector3.Zero;
                    this.RestorePlayerNoiseMultiplier();
                    this.ResetAllHeatAndIncidents();
                    this._wantedSuppressor.Update(readyFrameDt, true, this._config.TrainerCompatibility, playerPed, null, null);
                    return;
                }

                // Unlike death, a mission or cutscene keeps heat (only paused) and the identity
                // profile, and drops only the live incidents.
                if (this.ShouldPauseForMissionOrCutscene())
                {
                    this._prevPlayerPos = Vector3.Zero;
                    this.RestorePlayerNoiseMultiplier();
                    this.ResetActiveIncidentsOnly();
                    this._heatManager.PauseForMission();
                    this._wantedSuppressor.Update(readyFrameDt, true, this._config.TrainerCompatibility, playerPed, null, null);
                    return;
                }

                // Trainer compatibility: when enabled and the maximum wanted level
                // has been set to zero, kill all dynamic behavior immediately.
                if (this._config.TrainerCompatibility && Function.Call<int>(Hash.GET_MAX_WANTED_LEVEL) <= 0)
                {
                    this._prevPlayerPos = Vector3.Zero;
                    this.RestorePlayerNoiseMultiplier();
                    this.ResetAllHeatAndIncidents();
                    // Trainer compatibility is passed as true directly here, since this branch is
                    // only reached when it is enabled.
                    this._wantedSuppressor.Update(readyFrameDt, true, true, playerPed, null, null);
                    return;
                }

                // Runs before the cache refresh and on every active tick, so the noise multipliers
                // follow the native check frame by frame.
                this.UpdateSuppressedNoiseMultiplier(playerPed);
                // Placed after the early-return branches, so ticks that reset or pause never spend
                // time scanning the world.
                this._scanCache.Refresh(playerPed, true);

                // Block character switching once any wanted level, heat or
                // investigation is active. Called every frame.
                if (Game.Player.WantedLevel > 0 || this._heatManager.State.IsActive || this._investigation.IsActive)
                {
                    DisableCharacterSwitchingThisFrame();
                    // Uses the cache refreshed just above; runs in the same frames as the switch
                    // block.
                    RelativeProtection.SuppressFleeForNearbyRelatives(this._scanCache.NearbyRelatives);
                }

                // Captured once so both suppressor callbacks and all timing checks in this tick
                // use the same clock value.
                int nowMs = Game.GameTime;

                // Track combat activity for forced clearance logic
                if (playerPed.IsShooting || playerPed.IsJacking || playerPed.IsInMeleeCombat)
                {
                    // Only these three combat states count here; a detected crime further down
                    // also refreshes this time.
                    this._lastCrimeActivityMs = nowMs;
                }

                // The suppressor gets two callbacks: one reporting whether police directly see the
                // player (using the loud flag of any pending crime), and one given the current
                // wanted level that returns a bool. The returned transition drives the branches
                // below.
                PursuitTransition transition = this._wantedSuppressor.Update(
                    readyFrameDt,
                    false,
                    this._config.TrainerCompatibility,
                    playerPed,
                    () =>
                    {
                        bool isLoud = this._pendingCrime != null && this._pendingCrime.IsLoud;
                        return this._witnessScanner.FindDirectPoliceWitness(
                            playerPed,
                            this._config.DirectCopDetectionRadius,
                            isLoud,
                            this._scanCache) != null;
                    },
                    wantedNow =>
                    {
                        // The callback returns true when either holds: no combat for over 1500 ms
                        // and no pending crime, witness call or investigation; or wanted is 3 or
                        // more and the highest severity is under 3 or combat has been quiet for
                        // 1500 ms. Example: wanted 3, severity 2, player still shooting gives
                        // false for the first and true for the second.
                        bool noActiveChase = nowMs - this._lastCrimeActivityMs > 1500
                            && this._pendingCrime == null
                            && !this._witnessCall.IsActive
                            && !this._investigation.IsActive;
                        bool forcedClearance = wantedNow >= 3
                            && (this._lastCrimeActivitySeverity < 3 || nowMs - this._lastCrimeActivityMs > 1500);
                        return noActiveChase || forcedClearance;
                    });

                // Death, arrest or a trainer clearing the wanted level ends everything.
                if (transition == PursuitTransition.ClearedByDeathOrArrest
                    || transition == PursuitTransition.ClearedByTrainer)
                {
                    this.ResetAllHeatAndIncidents();
                    return;
                }

                if (transition == PursuitTransition.TrainerLoweredStars)
                {
                    // Heat stars follow the lowered wanted level instead of keeping the higher
                    // pursuit value.
                    this._heatManager.SetHeatStarsFromTrainer(Game.Player.WantedLevel);
                }
                else if (transition == PursuitTransition.EscalatedUnexpected
                         || transition == PursuitTransition.EscalatedByTrainer)
                {
                    // Wanted level was raised outside this script: drop witness and
                    // investigation state and seed heat for the ongoing pursuit.
                    this.ClearWitnessAndInvestigationOnly();
                    this.EnsureHeatSeededForPursuit(playerPed);
                }
                else if (transition == PursuitTransition.EscapedToHeat)
                {
                    // Heat takes the peak pursuit stars, at least 1. It is centred on the last
                    // significant crime if that is under 180000 ms old, else on the last pursuit
                    // position, and on the player if that is still zero. Peak stats are reset
                    // after seeding so the next escape starts fresh.
                    int heatStars = Math.Max(1, this._wantedSuppressor.PeakPursuitStars);
                    Vector3 heatPos = this._lastSignificantCrime != null && nowMs - this._lastSignificantCrimeMs < 180000 ? this._lastSignificantCrime.Position : this._wantedSuppressor.LastPursuitPosition;
                    if (heatPos == Vector3.Zero)
                    {
                        heatPos = playerPed.Position;
                    }
                    bool idConfirmed = this._heatManager.State.IdStatus == IdentificationStatus.Confirmed;
                    this.ActivateHeatAndFlushDamage(heatStars, heatPos, idConfirmed,
                        this._lastSignificantCrime != null ? this._lastCrimeWasMasked : PlayerProfileTracker.IsPlayerMasked(playerPed),
                        this._lastCrimeHadBodiesOrCasings,
                        this._lastCrimeHadVehicle || this._profileTracker.HasAnyHotVehicle,
                        false);
                    this._wantedSuppressor.ResetPeakStats();
                }

                // Recomputed after each step that can authorize a pursuit, because later stages
                // branch on it.
                bool pursuitAuthorized = this._wantedSuppressor.State == WantedSuppressionState.AuthorizedPursuit;

                // Collected every tick; the seconds go straight to active heat or wait in the
                // buffer until heat next activates.
                float heatDamageSeconds = this._crimeDetector.CollectHeatDamageSeconds(playerPed, this._scanCache);
                if (heatDamageSeconds > 0.0f)
                {
                    this.AddOrBufferHeatTime(heatDamageSeconds);
                }

                CrimeEvent crime = this._crimeDetector.Update(readyFrameDt, playerPed, this._scanCache);

                if (crime != null)
                {
                    // A detected crime counts as combat for the clearance callback, and the
                    // severity record can only rise until the next full reset.
                    this._lastCrimeActivityMs = nowMs;
                    this._lastCrimeActivitySeverity = Math.Max(this._lastCrimeActivitySeverity, crime.SeverityStars);

                    // Trace flags are recorded before the crime is handled, so the heat calls
                    // below already include this crime's bodies and vehicle flags.
                    this.RecordCrimeTraceMetadata(crime, playerPed, nowMs);

                    float bonusHeat = this.GetBonusHeatForCrime(crime);
                    if (bonusHeat > 0.0f)
                    {
                        this.AddOrBufferHeatTime(bonusHeat);
                    }

                    // Outside a pursuit the crime goes through the police or witness path; inside
                    // one it raises heat directly to the higher of its severity and the current
                    // wanted level.
                    if (!pursuitAuthorized)
                    {
                        this.HandleDetectedCrime(crime, playerPed);
                        pursuitAuthorized = this._wantedSuppressor.State == WantedSuppressionState.AuthorizedPursuit;
                    }
                    else
                    {
                        this.ActivateHeatAndFlushDamage(
                            Math.Max(crime.SeverityStars, Game.Player.WantedLevel),
                            crime.Position,
                            this._heatManager.State.IdStatus == IdentificationStatus.Confirmed,
                            PlayerProfileTracker.IsPlayerMasked(playerPed),
                            this._lastCrimeHadBodiesOrCasings,
                            this._lastCrimeHadVehicle,
                            false);
                    }
                }

                // The crime is only passed on as a trace for 8000 ms after it was recorded; older
                // crimes give null.
                CrimeEvent heatTrace = this._lastSignificantCrime != null && nowMs - this._lastSignificantCrimeMs <= 8000 ? this._lastSignificantCrime : null;
                bool copInvolvementActive = pursuitAuthorized || this._heatManager.State.IsActive || this._investigation.IsActive;
                SurveillanceAlert alert = this._surveillance.Update(
                    readyFrameDt,
                    playerPed,
                    heatTrace,
                    copInvolvementActive,
                    this._heatManager.State.HasVisualTraceMatch,
                    this._profileTracker,
                    this._scanCache);
                if (alert.Triggered)
                {
                    this.HandleSurveillanceAlert(alert, playerPed, pursuitAuthorized);
                    pursuitAuthorized = this._wantedSuppressor.State == WantedSuppressionState.AuthorizedPursuit;
                }

                // The heat update runs only while heat is active; its result may either escalate
                // straight to a pursuit or name a civilian who recognised the player.
                if (this._heatManager.State.IsActive)
                {
                    HeatUpdateResult heatResult = this._heatManager.Update(
                        readyFrameDt,
                        playerPed,
                        pursuitAuthorized,
                        this._profileTracker,
                        this._witnessScanner,
                        this._scanCache);
                    // Escalation from heat always confirms identity, whatever the mask state.
                    if (!pursuitAuthorized && heatResult.EscalateToPursuitStars > 0)
                    {
                        this.EscalateToPursuit(heatResult.EscalateToPursuitStars, playerPed.Position, true, playerPed);
                        pursuitAuthorized = true;
                    }
                    else if (!pursuitAuthorized && heatResult.RecognizedByCivilian != null && !this._witnessCall.IsActive)
                    {
                        // The recognition becomes a synthetic Brandishing crime at the current
                        // heat stars and BOLO radius, handed to a new witness call. The pending
                        // crime is dropped so the scan below cannot start a second call for an old
                        // crime.
                        CrimeEvent publicRecognitionCrime = new CrimeEvent(
                            CrimeType.Brandishing,
                            this._heatManager.State.HeatStars,
                            this._config.PublicBoloRecognitionRadius,
                            true,
                            false,
                            playerPed.Position,
                            nowMs);
                        this._pendingCrime = null;
                        this._witnessCall.StartCall(heatResult.RecognizedByCivilian, publicRecognitionCrime, playerPed);
                    }
                }

                // The pursuit branch always ends the tick here, so investigation, pending-crime
                // scans and witness calls never run during an authorized pursuit.
                if (pursuitAuthorized)
                {
                    // A jump of more than 120 units (14400 squared) since the last pursuit frame
                    // counts as a teleport; a zero previous position, set after resets, turns the
                    // check off for one frame.
                    bool playerTeleported = this._prevPlayerPos != Vector3.Zero && playerPed.Position.DistanceToSquared(this._prevPlayerPos) > 14400.0f;

                    if (playerTeleported)
                    {
                        // Clearing the sighting time lets the remote-suppression check below act
                        // at once instead of waiting 2500 ms.
                        this._lastCopSightingMs = 0;
                    }

                    bool copSpottedDirect = this._witnessScanner.FindDirectPoliceWitness(
                        playerPed,
                        this._config.CopSpotRadius,
                        false,
                        this._scanCache) != null;

                    // A sighting refreshes the last known position and time and resumes dispatch
                    // there; identity is confirmed only when the player is unmasked, otherwise
                    // only RecordKnownAppearance is called.
                    if (copSpottedDirect)
                    {
                        this._lastConfirmedSightingPos = playerPed.Position;
                        this._lastCopSightingMs = nowMs;
                        this._wantedSuppressor.ResumePursuitDispatch(playerPed.Position);

                        if (!PlayerProfileTracker.IsPlayerMasked(playerPed))
                        {
                            this._heatManager.ConfirmIdentification(this._profileTracker, playerPed);
                        }
                        else
                        {
                            this._profileTracker.RecordKnownAppearance(playerPed, true);
                        }
                    }
                    else if (Game.Player.WantedLevel < 5
                             && this._lastConfirmedSightingPos != Vector3.Zero
                             && (nowMs - this._lastCopSightingMs >= 2500 || playerTeleported))
                    {
                        if (playerPed.Position.DistanceToSquared(this._lastConfirmedSightingPos) > 48400.0f)
                        {
                            this._wantedSuppressor.SuppressRemotePursuitDispatch(this._lastConfirmedSightingPos);
                        }
                    }

                    this._prevPlayerPos = playerPed.Position;

                    // The cop marker stays on for 2000 ms after the last sighting; the witness HUD
                    // is cleaned up and not drawn during pursuit.
                    bool copMarkerActive = nowMs - this._lastCopSightingMs < 2000;
                    this._hudRenderer.Cleanup();
                    this.RenderHudSafe(copMarkerActive, false);
                    this._consecutiveTickErrors = 0;
                    return;
                }

                if (this._investigation.IsActive)
                {
                    int spottedWantedAfterUpgrade;
                    Vector3 investigationHeatCenter;
                    InvestigationOutcome invOutcome = this._investigation.Update(
                        readyFrameDt,
                        playerPed,
                        this._witnessScanner,
                        this._scanCache,
                        out spottedWantedAfterUpgrade,
                        out investigationHeatCenter);

                    // Being spotted by the investigating police starts a pursuit at the upgraded
                    // star count, with identity confirmed only when unmasked.
                    if (invOutcome == InvestigationOutcome.SpottedByPolice)
                    {
                        this.EscalateToPursuit(spottedWantedAfterUpgrade, playerPed.Position, !PlayerProfileTracker.IsPlayerMasked(playerPed), playerPed);
                        this.RenderHudSafe(true, false);
                        this._consecutiveTickErrors = 0;
                        return;
                    }
                    else if (invOutcome == InvestigationOutcome.TimedOut)
                    {
                        // A timed-out investigation turns into heat at the star count and centre
                        // the investigation returned through its out parameters.
                        this.ActivateHeatAndFlushDamage(spottedWantedAfterUpgrade, investigationHeatCenter,
                            this._heatManager.State.IdStatus == IdentificationStatus.Confirmed,
                            PlayerProfileTracker.IsPlayerMasked(playerPed), this._lastCrimeHadBodiesOrCasings, this._lastCrimeHadVehicle,
                            false);
                    }
                }

                // A witness scan needs a live, unexpired pending crime, no active call, no handoff
                // cooldown and an elapsed scan interval. A crime blocked only by cooldown or the
                // interval is kept for a later tick, and expired ones are dropped in the else
                // branch.
                if (this._pendingCrime != null && nowMs <= this._pendingCrimeExpiresMs && !this._witnessCall.IsActive && !this._witnessCall.IsInHandoffCooldown
                    && nowMs >= this._nextWitnessScanMs)
                {
                    this._nextWitnessScanMs = nowMs + this._config.ScanIntervalMs;
                    bool directPoliceVisible = this._witnessScanner.FindDirectPoliceWitness(
                        playerPed,
                        Math.Max(this._config.DirectCopDetectionRadius, this._pendingCrime.Radius),
                        this._pendingCrime.IsLoud,
                        this._scanCache) != null;

                    if (directPoliceVisible)
                    {
                        // Police seeing the pending crime skip the witness stage and start a
                        // pursuit at the crime's severity.
                        this.EscalateToPursuit(this._pendingCrime.SeverityStars, playerPed.Position, !PlayerProfileTracker.IsPlayerMasked(playerPed), playerPed);
                        this.RenderHudSafe(true, false);
                        this._consecutiveTickErrors = 0;
                        return;
                    }

                    Ped witnessPed = this._witnessScanner.FindClosestCivilianWitness(playerPed, this._pendingCrime, this._scanCache);
                    if (witnessPed != null)
                    {
                        // The crime is handed to the call and cleared here, so the same crime
                        // cannot start two calls.
                        this._witnessCall.StartCall(witnessPed, this._pendingCrime, playerPed);
                        this._pendingCrime = null;
                    }
                }
                else if (this._pendingCrime != null && nowMs > this._pendingCrimeExpiresMs)
                {
                    this._pendingCrime = null;
                }

                if (this._witnessCall.IsActive)
                {
                    WitnessUpdateResult witnessResult = this._witnessCall.Update(readyFrameDt, playerPed, this._witnessScanner);
                    switch (witnessResult.Outcome)
                    {
                        case WitnessUpdateOutcome.Completed:
                        {
                            // The identification chance depends only on whether this witness saw
                            // the player unmasked.
                            float witnessIdChance = witnessResult.WitnessSawUnmaskedPlayer
                                ? this._config.UnmaskedWitnessIdChance
                                : this._config.MaskedWitnessIdChance;
                            bool idConfirmed = this._heatManager.TryRollIdentification(
                                witnessIdChance,
                                this._profileTracker,
                                playerPed);
                            // A completed call always counts as exactly one witness for heat.
                            const int witnessCount = 1;
                            this.ActivateHeatAndFlushDamage(witnessResult.SeverityStars, witnessResult.LastKnownPosition,
                                idConfirmed,
                                !witnessResult.WitnessSawUnmaskedPlayer, this._lastCrimeHadBodiesOrCasings, this._lastCrimeHadVehicle,
                                false, witnessCount);
                            // A witness with police on scene and live line of sight starts a
                            // pursuit at once; otherwise an investigation opens at the witness's
                            // last known position.
                            if (witnessResult.OnSceneWithLiveLos)
                            {
                                this.EscalateToPursuit(witnessResult.SeverityStars, playerPed.Position, idConfirmed, playerPed);
                                this.RenderHudSafe(false, false);
                                this._consecutiveTickErrors = 0;
                                return;
                            }

                            this._investigation.StartOrUpdateInvestigation(witnessResult.LastKnownPosition, witnessResult.SeverityStars);
                            break;
                        }
                        case WitnessUpdateOutcome.Interrupted:
                        case WitnessUpdateOutcome.Intimidated:
                            // The call did not go through: queue the crime again so
                            // another witness can be found.
                            this._pendingCrime = new CrimeEvent(
                                CrimeType.Gunfire,
                                Math.Max(1, witnessResult.SeverityStars),
                                witnessResult.IsLoudCrime ? this._config.UnsuppressedGunRadius : this._config.CarjackRadius,
                                !witnessResult.IsLoudCrime,
                                true,
                                playerPed.Position,
                                nowMs);
                            this._pendingCrimeExpiresMs = nowMs + 6000;
                            break;
                    }
                }

                // Stored so the teleport check has a baseline if a pursuit starts on the next
                // tick.
                this._prevPlayerPos = playerPed.Position;

                // Only this path draws the witness HUD; the early returns above render the stars
                // alone.
                this.RenderHudSafe(false, true);
                this._consecutiveTickErrors = 0;
            }
            catch (Exception ex)
            {
                // Only successful ticks reset this counter, so five failures in a row, not five in
                // total, disable the script.
                this._consecutiveTickErrors++;

                // A single bad tick (e.g., a single native failure on a
                // pathological state) is recoverable and retries next
                // frame. Five consecutive failures means something is
                // structurally wrong; we disable and log the diagnostic.
                if (this._consecutiveTickErrors >= 5)
                {
                    this.LogError(
                        "Repeated OnTick exceptions; disabling dynamic dispatch for this session",
                        ex);
                    this._fatalDisabled = true;
                    this.SafeCleanupOnError();
                }
                else
                {
                    this.LogError(
                        string.Format(
                            "Transient OnTick exception ({0}/5)",
                            this._consecutiveTickErrors),
                        ex);
                }
            }
        }

        /// <summary>
        /// Draws the witness HUD only when asked, then the star HUD from heat, investigation and
        /// surveillance state. Any exception is caught here, so a drawing failure never reaches
        /// OnTick's error counter.
        /// </summary>
        private void RenderHudSafe(bool copHasRecentLos, bool includeWitnessHud)
        {
            try
            {
                if (includeWitnessHud)
                {
                    this._hudRenderer.Render(this._witnessCall);
                }

                this._wantedStarsHud.Render(
                    this._heatManager,
                    this._investigation,
                    this._surveillance,
                    copHasRecentLos);
            }
            catch (Exception ex)
            {
                // HUD failure must never affect simulation. Log infrequently.
                int now = Game.GameTime;
                if (now - this._lastHudErrorLogMs >= 30000)
                {
                    this._lastHudErrorLogMs = now;
                    this.LogError("HUD render exception (non-fatal)", ex);
                }
            }
        }

        /// <summary>
        /// Routes a crime seen outside a pursuit to one of three outcomes: immediate pursuit if
        /// police see it, an upgrade of the active witness call, or a new pending crime for the
        /// witness scan.
        /// </summary>
        private void HandleDetectedCrime(CrimeEvent crime, Ped playerPed)
        {
            bool directPoliceVisible = this._witnessScanner.FindDirectPoliceWitness(
                playerPed,
                Math.Max(this._config.DirectCopDetectionRadius, crime.Radius),
                crime.IsLoud,
                this._scanCache) != null;

            if (directPoliceVisible)
            {
                bool maskedDirect = PlayerProfileTracker.IsPlayerMasked(playerPed);
                // Heat is seeded at the crime scene before the pursuit starts, so an escape later
                // falls back to heat; identity is confirmed only when the player is unmasked.
                this.ActivateHeatAndFlushDamage(crime.SeverityStars, crime.Position, !maskedDirect, maskedDirect,
                    this._lastCrimeHadBodiesOrCasings, this._lastCrimeHadVehicle, false);
                this.EscalateToPursuit(crime.SeverityStars, playerPed.Position, !maskedDirect, playerPed);
                return;
            }

            if (this._witnessCall.IsActive)
            {
                // An active call absorbs the new crime instead of replacing it, so the caller
                // already on the phone reports it.
                this._witnessCall.UpgradeCrime(crime);
                return;
            }

            // A new crime replaces any older pending one. Since the scan time is zeroed, the
            // pending-crime scan later in the same tick can already look for a witness.
            this._pendingCrime = crime;
            this._pendingCrimeExpiresMs = Game.GameTime + 4000;
            this._nextWitnessScanMs = 0;
        }

        /// <summary>
        /// Handles plate-reader hits first and camera captures second; an alert that is neither
        /// does nothing. During a pursuit both kinds only move the wanted centre to the alert
        /// position.
        /// </summary>
        private void HandleSurveillanceAlert(SurveillanceAlert alert, Ped playerPed, bool inPursuit)
        {
            if (alert.IsAlprHit)
            {
                bool alprConfirmed = this._heatManager.TryRollIdentification(this._config.AlprIdChance, this._profileTracker, playerPed);
                if (inPursuit)
                {
                    this._wantedSuppressor.UpdateWantedCentre(alert.Position);
                    if (alprConfirmed)
                    {
                        this._heatManager.ConfirmIdentification(this._profileTracker, playerPed);
                    }
                    return;
                }

                // Stars are the larger of the alert's suggestion and current heat stars, or 2 with
                // no heat; for example a suggestion of 1 with no heat gives 2 stars and an
                // immediate pursuit at the reader's position.
                int alprStars = Math.Max(alert.SuggestedStars, this._heatManager.State.IsActive ? this._heatManager.State.HeatStars : 2);
                this.ActivateHeatAndFlushDamage(alprStars, alert.Position, alprConfirmed, alert.PlayerWasMasked,
                    false, true, true);
                this.EscalateToPursuit(alprStars, alert.Position, alprConfirmed, playerPed);
                return;
            }

            if (alert.IsCctvCrimeCapture)
            {
                // The camera identification chance is chosen by whether the player was masked when
                // captured.
                float cctvIdChance = alert.PlayerWasMasked
                    ? this._config.CctvMaskedIdChance
                    : this._config.CctvUnmaskedIdChance;
                bool idConfirmed = this._heatManager.TryRollIdentification(cctvIdChance, this._profileTracker, playerPed);
                if (inPursuit)
                {
                    this._wantedSuppressor.UpdateWantedCentre(alert.Position);
                    return;
                }

                // Stars use the same rule with a floor of 1: a suggestion of 1 while heat sits at
                // 3 gives 3. Heat is flagged as camera-recorded with no witnesses, and an
                // investigation opens at the camera position.
                int cctvStars = Math.Max(alert.SuggestedStars, this._heatManager.State.IsActive ? this._heatManager.State.HeatStars : 1);
                this.ActivateHeatAndFlushDamage(
                    cctvStars,
                    alert.Position,
                    idConfirmed,
                    alert.PlayerWasMasked,
                    this._lastCrimeHadBodiesOrCasings,
                    this._lastCrimeHadVehicle,
                    true,
                    0);
                this._investigation.StartOrUpdateInvestigation(alert.Position, cctvStars);
            }
        }

        /// <summary>
        /// Gives a pursuit raised outside this script a starting heat and sighting record: at least
        /// 1 star, sighting set to now and here, and either the unmasked appearance recorded or the
        /// current vehicle flagged.
        /// </summary>
        private void EnsureHeatSeededForPursuit(Ped playerPed)
        {
            int stars = Math.Max(1, Game.Player.WantedLevel);
            this._lastConfirmedSightingPos = playerPed.Position;
            this._lastCopSightingMs = Game.GameTime;

            bool maskedPursuit = PlayerProfileTracker.IsPlayerMasked(playerPed);
            if (!maskedPursuit)
            {
                this._profileTracker.RecordKnownAppearance(playerPed, true);
            }
            else
            {
                this._profileTracker.FlagCurrentVehicleHot(playerPed);
            }

            this.ActivateHeatAndFlushDamage(
                stars,
                playerPed.Position,
                !maskedPursuit,
                maskedPursuit,
                this._lastCrimeHadBodiesOrCasings,
                playerPed.IsInVehicle(),
                false);
        }

        /// <summary>
        /// Activates or raises heat, then pours any buffered damage seconds into it and empties the
        /// buffer, so buffered time is added exactly once and only after heat is running.
        /// </summary>
        private void ActivateHeatAndFlushDamage(
            int stars,
            Vector3 crimeScenePos,
            bool idConfirmed,
            bool playerWasMasked,
            bool hasBodiesOrCasings,
            bool hasVehicleTrace,
            bool recordedByCctv,
            int witnessCount = 0)
        {
            this._heatManager.ActivateOrEscalateHeat(
                stars,
                crimeScenePos,
                idConfirmed,
                playerWasMasked,
                hasBodiesOrCasings,
                hasVehicleTrace,
                recordedByCctv,
                witnessCount);

            if (this._pendingDamageHeatBuffer > 0.0f)
            {
                this._heatManager.AddHeatTime(this._pendingDamageHeatBuffer);
                this._pendingDamageHeatBuffer = 0.0f;
            }
        }

        /// <summary>
        /// Ignores non-positive amounts, adds straight to active heat, and otherwise buffers up to
        /// MaxHeatDurationSeconds; a buffer of 290 plus 20 with a cap of 300 stores 300.
        /// </summary>
        private void AddOrBufferHeatTime(float seconds)
        {
            if (seconds <= 0.0f)
            {
                return;
            }

            if (this._heatManager.State.IsActive)
            {
                this._heatManager.AddHeatTime(seconds);
                return;
            }

            this._pendingDamageHeatBuffer = Math.Min(this._config.MaxHeatDurationSeconds, this._pendingDamageHeatBuffer + seconds);
        }

        /// <summary>
        /// Maps crime types to their configured extra heat seconds; every type not listed, such as
        /// Homicide or MassViolence, adds none.
        /// </summary>
        private float GetBonusHeatForCrime(CrimeEvent crime)
        {
            switch (crime.Type)
            {
                case CrimeType.Explosion:
                    return this._config.HeatAddExplosionSeconds;
                case CrimeType.Gunfire:
                    return this._config.HeatAddGunfireSeconds;
                case CrimeType.RecklessCollision:
                case CrimeType.MeleeAssault:
                case CrimeType.Brandishing:
                case CrimeType.Carjacking:
                    return this._config.HeatAddMinorCrimeSeconds;
                default:
                    return 0.0f;
            }
        }

        /// <summary>
        /// Records the crime, its time and the current mask state. The bodies and vehicle flags
        /// only switch on, so one gunfight keeps them true until a full reset even after quieter
        /// crimes follow.
        /// </summary>
        private void RecordCrimeTraceMetadata(CrimeEvent crime, Ped playerPed, int nowMs)
        {
            this._lastSignificantCrime = crime;
            this._lastSignificantCrimeMs = nowMs;
            this._lastCrimeWasMasked = PlayerProfileTracker.IsPlayerMasked(playerPed);

            if (crime.Type == CrimeType.Gunfire || crime.Type == CrimeType.Homicide
                || crime.Type == CrimeType.Explosion || crime.Type == CrimeType.MassViolence)
            {
                this._lastCrimeHadBodiesOrCasings = true;
            }

            if (playerPed.IsInVehicle())
            {
                this._lastCrimeHadVehicle = true;
                this._profileTracker.FlagCurrentVehicleHot(playerPed);
            }
        }

        /// <summary>
        /// Clears witness and investigation state first so neither can finish after the pursuit
        /// exists, records the centre as a fresh sighting, then confirms identity or flags the
        /// current vehicle before authorizing the pursuit at the given stars.
        /// </summary>
        private void EscalateToPursuit(int stars, Vector3 wantedCenter, bool confirmId, Ped playerPed)
        {
            this.ClearWitnessAndInvestigationOnly();
            this._lastConfirmedSightingPos = wantedCenter;
            this._lastCopSightingMs = Game.GameTime;
            if (confirmId)
            {
                this._heatManager.ConfirmIdentification(this._profileTracker, playerPed);
            }
            else
            {
                this._profileTracker.FlagCurrentVehicleHot(playerPed);
            }

            this._wantedSuppressor.AuthorizePursuit(stars, wantedCenter);
        }

        /// <summary>
        /// Lightest reset, used when a pursuit takes over: leaves crime detection, surveillance and
        /// heat untouched.
        /// </summary>
        private void ClearWitnessAndInvestigationOnly()
        {
            this._pendingCrime = null;
            this._witnessCall.Cleanup();
            this._investigation.Cleanup();
            this._hudRenderer.Cleanup();
        }

        /// <summary>
        /// Reset for missions and cutscenes: also clears the crime detector and surveillance, but
        /// keeps heat and the identity profile.
        /// </summary>
        private void ResetActiveIncidentsOnly()
        {
            this._pendingCrime = null;
            this._crimeDetector.Reset();
            this._witnessCall.Cleanup();
            this._investigation.Cleanup();
            this._surveillance.Reset();
            this._hudRenderer.Cleanup();
        }

        /// <summary>
        /// Full reset for death, arrest and trainer clears: builds on ResetActiveIncidentsOnly and
        /// also wipes heat, profile, cache, trace metadata, sighting record, buffer and combat
        /// tracking.
        /// </summary>
        private void ResetAllHeatAndIncidents()
        {
            this.ResetActiveIncidentsOnly();
            this._heatManager.ClearAll();
            this._profileTracker.ClearAll();
            this._scanCache.Clear();
            this._wantedSuppressor.ResetPeakStats();
            this._lastSignificantCrime = null;
            this._lastCrimeHadBodiesOrCasings = false;
            this._lastCrimeHadVehicle = false;
            this._lastConfirmedSightingPos = Vector3.Zero;
            this._lastCopSightingMs = 0;
            this._pendingDamageHeatBuffer = 0.0f;
            this._lastCrimeActivityMs = 0;
            this._lastCrimeActivitySeverity = 0;
        }

        /// <summary>
        /// Must be called every frame the block is wanted, since disabled controls come back on the
        /// next frame.
        /// </summary>
        private static void DisableCharacterSwitchingThisFrame()
        {
            // Block the character wheel and the direct character-select inputs.
            Game.DisableControlThisFrame(Control.CharacterWheel);
            Game.DisableControlThisFrame(Control.SelectCharacterMichael);
            Game.DisableControlThisFrame(Control.SelectCharacterFranklin);
            Game.DisableControlThisFrame(Control.SelectCharacterTrevor);
            Game.DisableControlThisFrame(Control.SelectCharacterMultiplayer);
        }

        /// <summary>
        /// Cutscenes and character switches always pause; missions pause only when
        /// PauseDuringMissions is set, checked through both the mission flag and the game's mission
        /// state.
        /// </summary>
        private bool ShouldPauseForMissionOrCutscene()
        {
            if (Game.IsCutsceneActive
                || Function.Call<bool>(Hash.IS_PLAYER_SWITCH_IN_PROGRESS))
            {
                return true;
            }

            if (this._config.PauseDuringMissions)
            {
                bool mission = Game.IsMissionActive
                    || Function.Call<bool>(Hash.GET_MISSION_FLAG);
                if (mission)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks each tick whether the player's current weapon is silenced; while it is, both noise
        /// multipliers are held at zero and the flag is set, and on the first tick it is not they
        /// are restored.
        /// </summary>
        private void UpdateSuppressedNoiseMultiplier(Ped playerPed)
        {
            bool weaponSilenced = Function.Call<bool>(Hash.IS_PED_CURRENT_WEAPON_SILENCED, playerPed.Handle);

            if (weaponSilenced)
            {
                Function.Call(Hash.SET_PLAYER_NOISE_MULTIPLIER, Game.Player.Handle, 0.0f);
                Function.Call(Hash.SET_PLAYER_SNEAKING_NOISE_MULTIPLIER, Game.Player.Handle, 0.0f);
                this._noiseDampened = true;
                return;
            }

            if (this._noiseDampened)
            {
                this.RestorePlayerNoiseMultiplier();
            }
        }

        /// <summary>
        /// Returns at once if nothing was dampened, so the reset branches in OnTick can call it
        /// every frame; otherwise both multipliers go back to 1.0.
        /// </summary>
        private void RestorePlayerNoiseMultiplier()
        {
            if (!this._noiseDampened)
            {
                return;
            }

            Function.Call(Hash.SET_PLAYER_NOISE_MULTIPLIER, Game.Player.Handle, 1.0f);
            Function.Call(Hash.SET_PLAYER_SNEAKING_NOISE_MULTIPLIER, Game.Player.Handle, 1.0f);
            this._noiseDampened = false;
        }

        /// <summary>
        /// Runs once when the script disables itself. State is reset first; noise restore and
        /// handing the wanted system back to the game are skipped while loading.
        /// </summary>
        private void SafeCleanupOnError()
        {
            try
            {
                // Reset our dispatch/heat state on a hard disable and hand
                // the wanted system back to the game when it is safe to do so.
                this.ResetAllHeatAndIncidents();
                if (!Game.IsLoading)
                {
                    this.RestorePlayerNoiseMultiplier();
                    this._wantedSuppressor.RestoreVanilla();
                }
            }
            catch
            {
                // Intentional swallow — we are already on the error path.
            }
        }

        /// <summary>
        /// Cleans up when the script is aborted, clearing the witness scanner's history as well;
        /// noise and vanilla wanted restore are skipped while loading, and failures are logged
        /// instead of thrown.
        /// </summary>
        private void OnAborted(object sender, EventArgs e)
        {
            try
            {
                this._witnessCall.Cleanup();
                this._investigation.Cleanup();
                this._heatManager.ClearAll();
                this._profileTracker.ClearAll();
                this._surveillance.Reset();
                this._hudRenderer.Cleanup();

                this._witnessScanner.ClearHistory();
                this._scanCache.Clear();

                if (!Game.IsLoading)
                {
                    this.RestorePlayerNoiseMultiplier();

                    // Restore native awareness
                    this._wantedSuppressor.RestoreVanilla();
                }
            }
            catch (Exception ex)
            {
                this.LogError("OnAborted exception", ex);
            }
        }

        /// <summary>
        /// Places the log beside the script file: a script named Foo.dll logs to Foo.log in the
        /// same folder. Without a file name it falls back to a fixed name under scripts.
        /// </summary>
        private static string ResolveLogPath(string scriptFilename)
        {
            if (!string.IsNullOrWhiteSpace(scriptFilename))
            {
                return Path.ChangeExtension(scriptFilename, ".log");
            }

            return Path.Combine("scripts", "GTAVI_DynamicDispatch.log");
        }

        /// <summary>
        /// Appends one timestamped line per message; any write failure is swallowed so logging can
        /// never break a tick.
        /// </summary>
        private void LogMessage(string message)
        {
            try
            {
                File.AppendAllText(
                    this._logPath,
                    string.Format(
                        "[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}",
                        DateTime.Now,
                        message,
                        Environment.NewLine));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats the exception with its full string form, which includes the type, message and
        /// stack trace.
        /// </summary>
        private void LogError(string context, Exception ex)
        {
            this.LogMessage(string.Format("ERROR: {0}: {1}", context, ex));
        }
    }
}
