/*
 * Runs one bystander's police call at a time, from the moment a crime is witnessed until it ends
 * as completed, interrupted or intimidated. StartCall loads the witness's snapshot of the crime.
 * It then either sends a pedestrian into a short cover-seeking reaction or goes straight to
 * dialing, and a caller already in a vehicle always dials at once. Update must then be called
 * every frame with the frame time: it checks for harm and vehicle threats, refreshes sight of the
 * player and the intimidation meter, advances the reaction or the call timer, and returns a
 * WitnessUpdateResult once the call ends. Every ending releases the ped, removes the phone prop
 * and sets State back to Idle, so a new StartCall is needed for further results.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Detection;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Models;

namespace GTAVI_DynamicDispatch.Dispatch
{
    /// <summary>
    /// State is Idle between calls, Reacting while a pedestrian seeks cover, and Dialing while the
    /// call timer runs; only StartCall leaves Idle, and only the release methods return to it.
    /// </summary>
    public sealed class WitnessCallStateMachine
    {
        /// <summary>
        /// Animation pairs for the call pose: in-car callers prefer the in-car set, pedestrians the
        /// primary set, and the fallback set is used when the preferred dictionary has not loaded
        /// yet.
        /// </summary>
        private const string PrimaryAnimDict = "cellphone@";
        private const string PrimaryAnimName = "cellphone_call_listen_base";
        private const string InCarAnimDict = "cellphone@in_car@ds";
        private const string InCarAnimName = "cellphone_call_listen_base";
        private const string FallbackAnimDict = "amb@world_human_stand_mobile@male@text@base";
        private const string FallbackAnimName = "base";

        private readonly ModConfig _config;
        private Prop _phoneProp;
        /// <summary>
        /// Time spent in Reacting and the limit after which dialing begins even without cover.
        /// </summary>
        private float _reactElapsedSeconds;
        private float _reactTargetSeconds;
        /// <summary>
        /// Countdown between animation checks; EnsureDialingAnimation resets it to 0.25 s each time
        /// it runs a check.
        /// </summary>
        private float _animRetryTimer;

        /// <summary>
        /// These let the per-frame Ensure methods stop retrying once the prop is attached and the
        /// loop has started.
        /// </summary>
        private bool _phoneAttached;
        private bool _animStarted;
        /// <summary>
        /// Guards the run-away fallback in Reacting so it is issued at most once per call.
        /// </summary>
        private bool _coverFallbackIssued;
        private bool _isInCover;
        /// <summary>
        /// True while a pedestrian caller flees during dialing; Update then reapplies the move-rate
        /// override every frame.
        /// </summary>
        private bool _isRunningWhileDialing;

        // Vehicle caller tracking and state
        private bool _isVehicleCaller = false;
        /// <summary>
        /// Values from the previous frame; Update compares the current speed and health against
        /// them to spot hard braking and sudden damage.
        /// </summary>
        private Vehicle _callerVehicle = null;
        private float _lastCallerVehSpeed;
        private int _lastCallerVehHealth;

        public WitnessCallState State { get; private set; }
        public Ped ActiveWitness { get; private set; }
        public int CrimeSeverity { get; private set; }
        public bool IsLoudCrime { get; private set; }
        /// <summary>
        /// Seeded from the mask check in StartCall; during the call Update can only turn it from
        /// false to true, whenever the witness sees an unmasked player.
        /// </summary>
        public bool WitnessSawUnmaskedPlayer { get; private set; }
        /// <summary>
        /// Refreshed only while the witness can see the player, so after sight is lost it holds the
        /// last seen position.
        /// </summary>
        public Vector3 LastKnownPlayerPos { get; private set; }
        public bool WitnessHasCurrentLos { get; private set; }
        public float CallElapsedSeconds { get; private set; }
        public float CallDurationSeconds { get { return _config.CallDurationSeconds; } }
        /// <summary>
        /// Fills from 0 toward 1 while the player aims at the witness; reaching 1 ends the call as
        /// Intimidated.
        /// </summary>
        public float IntimidateProgress { get; private set; }
        /// <summary>
        /// Game time in milliseconds until which IsInHandoffCooldown is true; only the interrupted
        /// and intimidated endings set it.
        /// </summary>
        public int HandoffCooldownUntilMs { get; private set; }

        public float CallProgressNormalized
        {
            get
            {
                // A near-zero duration counts as a finished call, which also avoids dividing by
                // zero.
                if (_config.CallDurationSeconds <= 0.01f)
                    return 1f;

                // Clamped to 0..1; for example, 5 s elapsed of a 20 s call gives 0.25, and 25 s
                // clamps to 1.
                float ratio = CallElapsedSeconds / _config.CallDurationSeconds;
                if (ratio < 0f) return 0f;
                if (ratio > 1f) return 1f;
                return ratio;
            }
        }

        public bool IsActive
        {
            get { return State != WitnessCallState.Idle; }
        }

        public bool IsInHandoffCooldown
        {
            get { return Game.GameTime < HandoffCooldownUntilMs; }
        }

        private readonly Random _rng = new Random();
        /// <summary>
        /// Move-rate override for a fleeing caller; StartCall sets it again for each call.
        /// </summary>
        private float _runningMoveRate = 0.85f;

        public WitnessCallStateMachine(ModConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Always clears any previous call first, so an invalid witness, crime or player leaves the
        /// machine Idle with no witness.
        /// </summary>
        public void StartCall(Ped witness, CrimeEvent crime, Ped playerPed)
        {
            Cleanup();

            if (witness == null || !witness.Exists() || crime == null || playerPed == null || !playerPed.Exists())
                return;

            ActiveWitness = witness;
            CrimeSeverity = crime.SeverityStars;
            IsLoudCrime = crime.IsLoud;
            WitnessSawUnmaskedPlayer = !PlayerProfileTracker.IsPlayerMasked(playerPed);
            LastKnownPlayerPos = playerPed.Position;
            WitnessHasCurrentLos = true;
            CallElapsedSeconds = 0f;
            IntimidateProgress = 0f;
            _reactElapsedSeconds = 0f;
            _animRetryTimer = 0f;
            _phoneAttached = false;
            _animStarted = false;
            _coverFallbackIssued = false;
            _isInCover = false;
            _isRunningWhileDialing = false;
            // Violent crimes use the configured rate; other crimes run 0.08 slower but never below
            // 0.65, so 0.85 gives 0.77 and 0.70 gives 0.65.
            _runningMoveRate = crime.IsViolent
                ? _config.RunningCallerMoveRate
                : Math.Max(0.65f, _config.RunningCallerMoveRate - 0.08f);

            // Detect if caller is driving a vehicle to bypass React/cover states
            _isVehicleCaller = witness.IsInVehicle() && witness.CurrentVehicle != null && witness.CurrentVehicle.Exists();
            // The vehicle and its current speed and health become the starting point for the
            // per-frame threat checks in Update.
            _callerVehicle = _isVehicleCaller ? witness.CurrentVehicle : null;
            _lastCallerVehSpeed = _isVehicleCaller ? _callerVehicle.Speed : 0f;
            _lastCallerVehHealth = _isVehicleCaller ? _callerVehicle.Health : 0;

            // Clearing the witness's last damage source here keeps damage taken before the call
            // from counting as the player harming the caller on the first Update.
            Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, ActiveWitness.Handle);

            // Persistence and blocked events keep the game from removing the ped or replacing its
            // tasks with ambient reactions while the call runs; every release path undoes both.
            ActiveWitness.IsPersistent = true;
            ActiveWitness.BlockPermanentEvents = true;
            // Runs after the vehicle flag is set, because the in-car dictionary is requested only
            // for vehicle callers.
            RequestPhoneAssets();

            // Vehicle callers keep their current task untouched; pedestrians have their tasks
            // cleared before cover or flight is assigned.
            if (_isVehicleCaller)
            {
                // Skip React/cover logic for vehicle callers
                ActiveWitness.AlwaysKeepTask = false;
                EnterDialingPhase(playerPed);
            }
            else
            {
                ActiveWitness.AlwaysKeepTask = true;
                ActiveWitness.Task.ClearAll();

                // A violent crime with a configured step-back time has a 45 percent chance of a
                // cover reaction before dialing; everything else dials at once.
                if (crime.IsViolent &&
                    _config.ViolentStepBackSeconds > 0.05f &&
                    _rng.NextDouble() < 0.45)
                {
                    State = WitnessCallState.Reacting;
                    // The reaction is capped at 2.2 s, and the cover task gets that time plus 1.5
                    // s in milliseconds, so a 3 s setting yields 2.2 s and a 3700 ms task.
                    _reactTargetSeconds = Math.Min(_config.ViolentStepBackSeconds, 2.2f);
                    Function.Call(Hash.SET_PED_CAN_COWER_IN_COVER, ActiveWitness.Handle, true);
                    Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, ActiveWitness.Handle, playerPed.Handle, (int)(_reactTargetSeconds * 1000f) + 1500, false);
                }
                else
                {
                    EnterDialingPhase(playerPed);
                }
            }

            // Plays only when audio cues are enabled, and only for a call that actually started.
            PlayAudioCue("Highlight_Move", "DLC_HEIST_PLANNING_BOARD_SOUNDS");
        }

        /// <summary>
        /// Raises the stored severity only while a call is active, so a lesser crime during the
        /// call never lowers what will be reported.
        /// </summary>
        public void UpgradeCrime(CrimeEvent crime)
        {
            if (crime == null || !IsActive)
                return;

            if (crime.SeverityStars > CrimeSeverity)
            {
                CrimeSeverity = crime.SeverityStars;
            }
        }

        /// <summary>
        /// dt is in seconds; returns WitnessUpdateResult.None on every frame that does not end the
        /// call, including every frame while Idle.
        /// </summary>
        public WitnessUpdateResult Update(float dt, Ped playerPed, WitnessScanner scanner)
        {
            if (!IsActive)
                return WitnessUpdateResult.None;

            // A vanished witness or player ends the call quietly through Cleanup with no result,
            // unlike the interrupted path.
            if (ActiveWitness == null || !ActiveWitness.Exists() || playerPed == null || !playerPed.Exists())
            {
                Cleanup();
                return WitnessUpdateResult.None;
            }

            // Any damage from the player since the witness's damage source was last cleared counts
            // as an interruption.
            bool damagedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ActiveWitness.Handle, playerPed.Handle, true);

            // Vehicle caller integrity check (threat monitoring)
            bool hardAbort = false;
            // For a caller in a vehicle, leaving or losing the vehicle, or any sign that the
            // player is attacking it, ends the call the same way as harming the caller.
            if (_isVehicleCaller)
            {
                if (_callerVehicle == null || !_callerVehicle.Exists() || _callerVehicle.IsDead || !ActiveWitness.IsInVehicle())
                {
                    hardAbort = true;
                }
                else
                {
                    bool vehDamagedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, _callerVehicle.Handle, playerPed.Handle, true);
                    // The player's current vehicle, or the last one used when on foot, so ramming
                    // with a car the player has just left still counts.
                    Vehicle targetVeh = playerPed.IsInVehicle() ? playerPed.CurrentVehicle : playerPed.LastVehicle;
                    bool vehDamagedByTargetVeh = targetVeh != null && targetVeh.Exists() && Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, _callerVehicle.Handle, targetVeh.Handle, true);

                    // Braking threat: speed falling by at least 8 since the previous frame with
                    // the player's vehicle within 10 m, for example 20 to 11. Collision threat:
                    // health falling by more than 40 in one frame, for example 1000 to 955.
                    float curSpeed = _callerVehicle.Speed;
                    int curHealth = _callerVehicle.Health;

                    // Threat: hard braking with the player's vehicle close by
                    bool closingInBrakingThreat = _lastCallerVehSpeed - curSpeed >= 8f &&
                                                  targetVeh != null && targetVeh.Exists() &&
                                                  targetVeh.Position.DistanceToSquared(_callerVehicle.Position) <= 100f; // Within 10m

                    // Threat: sudden loss of vehicle health from a collision or gunfire
                    bool sustainedCollisionThreat = curHealth < _lastCallerVehHealth - 40;

                    // Updated every frame, so both checks compare consecutive frames and a slow
                    // decline never triggers them.
                    _lastCallerVehSpeed = curSpeed;
                    _lastCallerVehHealth = curHealth;

                    // Clearing the vehicle's damage source stops the same hit from being reported
                    // again.
                    if (vehDamagedByPlayer || vehDamagedByTargetVeh || closingInBrakingThreat || sustainedCollisionThreat)
                    {
                        hardAbort = true;
                        Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, _callerVehicle.Handle);
                    }
                }
            }

            // Any of these ends the call as Interrupted, with the immediate-pursuit flag false.
            if (ActiveWitness.IsDead ||
                ActiveWitness.IsInjured ||
                ActiveWitness.IsRagdoll ||
                ActiveWitness.IsBeingStunned ||
                damagedByPlayer ||
                hardAbort)
            {
                if (damagedByPlayer)
                {
                    Function.Call(Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, ActiveWitness.Handle);
                }

                // Captured before release because DropPhoneAndReleasePed resets call fields such
                // as IsLoudCrime.
                bool keepLoud = IsLoudCrime;
                int keepSeverity = CrimeSeverity;
                bool keepMask = WitnessSawUnmaskedPlayer;

                // The scanner is told to treat this ped as silenced for the configured time.
                scanner.MarkWitnessSilenced(ActiveWitness, _config.IntimidatedCooldownSeconds);
                DropPhoneAndReleasePed(null);
                // Starts the handoff cooldown; for example, 4 s sets a deadline 4000 ms past the
                // current game time.
                HandoffCooldownUntilMs = Game.GameTime + (int)(_config.HandoffCooldownSeconds * 1000f);
                PlayAudioCue("CANCEL", "HUD_FRONTEND_DEFAULT_SOUNDSET");

                return new WitnessUpdateResult(
                    WitnessUpdateOutcome.Interrupted,
                    LastKnownPlayerPos,
                    keepSeverity,
                    false,
                    keepLoud,
                    keepMask);
            }

            // Line of sight is checked every frame in both Reacting and Dialing, so the reported
            // position and the unmasked flag keep updating while the caller can see the player.
            WitnessHasCurrentLos = WitnessScanner.HasClearLos(ActiveWitness, playerPed);
            if (WitnessHasCurrentLos)
            {
                LastKnownPlayerPos = playerPed.Position;
                if (!PlayerProfileTracker.IsPlayerMasked(playerPed))
                {
                    WitnessSawUnmaskedPlayer = true;
                }
            }

            if (IsPlayerIntimidatingWitness(playerPed))
            {
                // Progress per second is 1 divided by the hold time, with the hold floored at 0.1
                // s; a 2 s hold at 60 fps adds about 0.0083 per frame and fills in about 120
                // frames.
                IntimidateProgress += dt / Math.Max(0.1f, _config.IntimidateHoldSeconds);
                if (IntimidateProgress >= 1f)
                {
                    IntimidateProgress = 1f;
                    bool keepLoud = IsLoudCrime;
                    int keepSeverity = CrimeSeverity;
                    bool keepMask = WitnessSawUnmaskedPlayer;
                    scanner.MarkWitnessSilenced(ActiveWitness, _config.IntimidatedCooldownSeconds);
                    // Passing the player makes the released ped raise its hands and then flee from
                    // them.
                    DropPhoneAndReleasePed(playerPed);
                    HandoffCooldownUntilMs = Game.GameTime + (int)(_config.HandoffCooldownSeconds * 1000f);
                    PlayAudioCue("CANCEL", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                    return new WitnessUpdateResult(
                        WitnessUpdateOutcome.Intimidated,
                        LastKnownPlayerPos,
                        keepSeverity,
                        false,
                        keepLoud,
                        keepMask);
                }
            }
            else if (IntimidateProgress > 0f)
            {
                // Without aiming, the meter drains at 1.5 per second, so a full meter empties in
                // about 0.67 s.
                IntimidateProgress = Math.Max(0f, IntimidateProgress - dt * 1.5f);
            }

            // During Reacting the call timer does not run and the phone is not attached; this
            // branch always returns None.
            if (State == WitnessCallState.Reacting)
            {
                _reactElapsedSeconds += dt;

                _isInCover = Function.Call<bool>(Hash.IS_PED_IN_COVER, ActiveWitness.Handle, false);

                // If the witness is not in cover after 0.7 s and is almost still (squared speed
                // under 0.25, so under 0.5), it is sent running once to a point 12 units directly
                // away from the player.
                if (!_isInCover &&
                    !_coverFallbackIssued &&
                    _reactElapsedSeconds >= 0.7f &&
                    ActiveWitness.Velocity.LengthSquared() < 0.25f)
                {
                    // When witness and player nearly overlap there is no usable direction, so the
                    // direction opposite the witness's facing is used instead.
                    Vector3 away = ActiveWitness.Position - playerPed.Position;
                    if (away.LengthSquared() < 0.01f)
                    {
                        away = -ActiveWitness.ForwardVector;
                    }
                    else
                    {
                        away.Normalize();
                    }

                    Vector3 fallbackTarget = ActiveWitness.Position + (away * 12f);
                    OutputArgument coverResult = new OutputArgument();
                    // Asks the game for a nearby position for the ped; if none is returned, the
                    // raw point is used.
                    Vector3 result = Function.Call<bool>(
                        Hash.GET_SAFE_COORD_FOR_PED,
                        fallbackTarget.X,
                        fallbackTarget.Y,
                        fallbackTarget.Z,
                        true,
                        coverResult,
                        16) ? coverResult.GetResult<Vector3>() : fallbackTarget;

                    ActiveWitness.Task.RunTo(result, false, 3500);
                    _coverFallbackIssued = true;
                }

                // Dialing starts once the witness reaches cover, has reacted for at least 1 s
                // without seeing the player, or reaches the reaction limit.
                bool terrifyExit = _reactElapsedSeconds >= 1.0f && !WitnessHasCurrentLos;
                if (_isInCover || terrifyExit || _reactElapsedSeconds >= _reactTargetSeconds)
                {
                    EnterDialingPhase(playerPed);
                }

                return WitnessUpdateResult.None;
            }

            // Runner Locomotion moderation reinforcement
            if (_isRunningWhileDialing && !ActiveWitness.IsDead)
            {
                // Reapplied every frame while fleeing; once intimidation progress passes 0.05 the
                // rate drops to 0.35, slowing the caller while a weapon is aimed at them.
                float currentMoveRate = IntimidateProgress > 0.05f ? 0.35f : _runningMoveRate;
                Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ActiveWitness.Handle, currentMoveRate);
            }

            // Both Ensure calls retry each frame until the prop exists and the loop plays, so the
            // call goes on even when assets load late.
            EnsurePhoneAttached();
            EnsureDialingAnimation(dt);
            // Call time counts only in Dialing, after any reaction phase.
            CallElapsedSeconds += dt;

            if (CallElapsedSeconds >= _config.CallDurationSeconds)
            {
                // Captured because FinishCallAndReleasePed zeroes the severity and the loud flag.
                Vector3 retainedPos = LastKnownPlayerPos;
                int retainedCrime = CrimeSeverity;
                bool retainedLoud = IsLoudCrime;
                bool retainedMask = WitnessSawUnmaskedPlayer;
                // Immediate pursuit is reported only if the witness still sees the player at the
                // end and is within the configured on-scene radius.
                bool immediatePursuit = WitnessHasCurrentLos &&
                    ActiveWitness.Position.DistanceTo(playerPed.Position) <= _config.OnSceneInstantPursuitRadius;

                FinishCallAndReleasePed(playerPed);

                PlayAudioCue("CONFIRM_BEEP", "HUD_MINI_GAME_SOUNDSET");

                return new WitnessUpdateResult(
                    WitnessUpdateOutcome.Completed,
                    retainedPos,
                    retainedCrime,
                    immediatePursuit,
                    retainedLoud,
                    retainedMask);
            }

            return WitnessUpdateResult.None;
        }

        /// <summary>
        /// Deletes the phone outright rather than dropping it, restores the ped's normal behaviour
        /// and resets every call field; StartCall runs it first, and Update runs it when the
        /// witness or player no longer exists.
        /// </summary>
        public void Cleanup()
        {
            DeletePhoneProp();

            if (ActiveWitness != null && ActiveWitness.Exists())
            {
                ActiveWitness.BlockPermanentEvents = false;
                ActiveWitness.AlwaysKeepTask = false;
                if (!ActiveWitness.IsDead)
                {
                    Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ActiveWitness.Handle, 1f);
                    ActiveWitness.Task.ClearSecondary();
                }
                ActiveWitness.MarkAsNoLongerNeeded();
            }

            ActiveWitness = null;
            State = WitnessCallState.Idle;
            CrimeSeverity = 0;
            IsLoudCrime = false;
            CallElapsedSeconds = 0f;
            IntimidateProgress = 0f;
            _reactElapsedSeconds = 0f;
            _phoneAttached = false;
            _animStarted = false;
            _coverFallbackIssued = false;
            _isInCover = false;
            _isRunningWhileDialing = false;
            _isVehicleCaller = false;
            _callerVehicle = null;
        }

        /// <summary>
        /// Moves to Dialing and picks how the caller behaves on the phone: a vehicle caller keeps
        /// driving, a pedestrian already in cover stays there, otherwise the pedestrian flees the
        /// player, and with no player its tasks are just cleared.
        /// </summary>
        private void EnterDialingPhase(Ped playerPed)
        {
            State = WitnessCallState.Dialing;

            if (ActiveWitness != null && ActiveWitness.Exists() && !ActiveWitness.IsDead)
            {
                if (_isVehicleCaller)
                {
                    _isRunningWhileDialing = false;
                }
                else
                {
                    _isInCover = Function.Call<bool>(Hash.IS_PED_IN_COVER, ActiveWitness.Handle, false);
                    if (_isInCover)
                    {
                        _isRunningWhileDialing = false;
                        Function.Call(Hash.TASK_STAY_IN_COVER, ActiveWitness.Handle);
                    }
                    else if (playerPed != null && playerPed.Exists())
                    {
                        _isRunningWhileDialing = true;
                        // Starts flight from the player and applies the fleeing rate at once;
                        // Update then reapplies that rate every frame.
                        Function.Call(Hash.TASK_SMART_FLEE_PED, ActiveWitness.Handle, playerPed.Handle, 140f, -1, false, false);
                        Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ActiveWitness.Handle, _runningMoveRate);
                    }
                    else
                    {
                        _isRunningWhileDialing = false;
                        ActiveWitness.Task.ClearAll();
                    }
                }
            }

            EnsurePhoneAttached();
            // Passing 0.5 as the elapsed time expires any pending 0.25 s wait, so the animation
            // check runs right away.
            EnsureDialingAnimation(0.5f);
        }

        /// <summary>
        /// Intimidation counts only when the player is on foot, holds a weapon other than unarmed
        /// or a parachute, is within the configured distance and is free-aiming at the witness; a
        /// vehicle caller must also be moving slower than 4.
        /// </summary>
        private bool IsPlayerIntimidatingWitness(Ped playerPed)
        {
            if (ActiveWitness == null || !ActiveWitness.Exists() || playerPed.IsInVehicle())
                return false;

            // Vehicle callers ignore intimidation while their vehicle is moving
            if (_isVehicleCaller)
            {
                if (_callerVehicle == null || !_callerVehicle.Exists() || _callerVehicle.Speed >= 4f)
                {
                    return false;
                }
            }

            Weapon w = playerPed.Weapons.Current;
            if (w == null || w.Hash == WeaponHash.Unarmed || w.Hash == WeaponHash.Parachute)
                return false;

            // Compared as squared distances, so a 10 m setting means a limit of 100.
            if (ActiveWitness.Position.DistanceToSquared(playerPed.Position) > _config.IntimidateDistance * _config.IntimidateDistance)
                return false;

            // Uses the local player's handle rather than playerPed for the aiming check.
            return Function.Call<bool>(
                Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY,
                Game.Player.Handle,
                ActiveWitness.Handle);
        }

        /// <summary>
        /// Starts the loads early so the Ensure methods are more likely to find the assets ready;
        /// nothing here waits for them to finish.
        /// </summary>
        private void RequestPhoneAssets()
        {
            Model propModel = new Model("prop_npc_phone");
            if (propModel.IsValid)
            {
                propModel.Request();
            }

            // Request the animation dictionaries up front
            if (_isVehicleCaller)
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, InCarAnimDict);
            }
            Function.Call(Hash.REQUEST_ANIM_DICT, PrimaryAnimDict);
            Function.Call(Hash.REQUEST_ANIM_DICT, FallbackAnimDict);
        }

        /// <summary>
        /// Creates and attaches the phone at most once per call. If the usual phone model is not
        /// loaded it tries a second model, and if neither is loaded or the prop cannot be created,
        /// it returns with _phoneAttached still false so the next frame tries again.
        /// </summary>
        private void EnsurePhoneAttached()
        {
            if (_phoneAttached || ActiveWitness == null || !ActiveWitness.Exists() || ActiveWitness.IsDead)
                return;

            Model phoneModel = new Model("prop_npc_phone");
            if (!phoneModel.IsLoaded)
            {
                phoneModel.Request();
                if (!phoneModel.IsLoaded)
                {
                    Model handheld = new Model("prop_phone_ing");
                    if (handheld.IsValid && !handheld.IsLoaded)
                    {
                        handheld.Request();
                    }

                    if (handheld.IsLoaded)
                    {
                        phoneModel = handheld;
                    }
                    else
                    {
                        return;
                    }
                }
            }

            _phoneProp = World.CreateProp(
                phoneModel,
                ActiveWitness.Position,
                false,
                false);

            // The model is released once the prop has been created from it.
            phoneModel.MarkAsNoLongerNeeded();

            if (_phoneProp == null || !_phoneProp.Exists())
                return;

            // The prop is attached to a fixed bone with zero offset and zero rotation.
            int boneIndex = Function.Call<int>(
                Hash.GET_PED_BONE_INDEX,
                ActiveWitness.Handle,
                28422);

            Function.Call(
                Hash.ATTACH_ENTITY_TO_ENTITY,
                _phoneProp.Handle,
                ActiveWitness.Handle,
                boneIndex,
                0f, 0f, 0f,
                0f, 0f, 0f,
                true, true, false, false, 2, true);

            _phoneAttached = true;
        }

        /// <summary>
        /// Once a loop has started, the check runs at most every 0.25 s; until then it runs on
        /// every call.
        /// </summary>
        private void EnsureDialingAnimation(float dt)
        {
            if (ActiveWitness == null || !ActiveWitness.Exists() || ActiveWitness.IsDead)
                return;

            _animRetryTimer -= dt;
            if (_animStarted && _animRetryTimer > 0f)
                return;

            _animRetryTimer = 0.25f;

            // Primary pick: vehicle caller uses in-car dictionary; pedestrian uses direct call context
            string animDict = _isVehicleCaller ? InCarAnimDict : PrimaryAnimDict;
            string animName = _isVehicleCaller ? InCarAnimName : PrimaryAnimName;

            // If the preferred dictionary is missing, it is requested and whichever of the primary
            // or fallback set is already loaded is used for now; with neither loaded, both are
            // requested and a later call tries again.
            if (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
            {
                Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
                if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, PrimaryAnimDict))
                {
                    animDict = PrimaryAnimDict;
                    animName = PrimaryAnimName;
                }
                else if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, FallbackAnimDict))
                {
                    animDict = FallbackAnimDict;
                    animName = FallbackAnimName;
                }
                else
                {
                    Function.Call(Hash.REQUEST_ANIM_DICT, PrimaryAnimDict);
                    Function.Call(Hash.REQUEST_ANIM_DICT, FallbackAnimDict);
                    return;
                }
            }

            // The task is issued again only when the chosen animation is not playing, so a loop
            // that was interrupted comes back within about 0.25 s.
            if (!Function.Call<bool>(
                Hash.IS_ENTITY_PLAYING_ANIM,
                ActiveWitness.Handle,
                animDict,
                animName,
                3))
            {
                // A looping upper-body animation, so the caller can still walk, flee or drive
                // while holding the phone.
                ActiveWitness.Task.PlayAnimation(
                    animDict,
                    animName,
                    4f,
                    -4f,
                    -1,
                    AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.AllowRotation,
                    0f);
                _animStarted = true;
            }
        }

        /// <summary>
        /// Ends interrupted and intimidated calls: the phone is detached and left in the world
        /// instead of deleted, and the ped is released.
        /// </summary>
        private void DropPhoneAndReleasePed(Ped fleeFrom)
        {
            if (_phoneProp != null && _phoneProp.Exists())
            {
                _phoneProp.Detach();
                _phoneProp.MarkAsNoLongerNeeded();
                _phoneProp = null;
            }

            if (ActiveWitness != null && ActiveWitness.Exists())
            {
                ActiveWitness.BlockPermanentEvents = false;
                ActiveWitness.AlwaysKeepTask = false;
                if (!ActiveWitness.IsDead)
                {
                    Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ActiveWitness.Handle, 1f);

                    // Keep a driving caller's driving task intact
                    if (_isVehicleCaller && ActiveWitness.IsInVehicle())
                    {
                        // A driving caller has only its secondary tasks cleared, so its main task
                        // keeps the vehicle going.
                        ActiveWitness.Task.ClearSecondary();
                    }
                    else
                    {
                        ActiveWitness.Task.ClearAll();
                        if (fleeFrom != null && fleeFrom.Exists())
                        {
                            // With a ped to flee from, which only the intimidation path passes,
                            // the witness raises its hands for 2500 ms and then flees; the
                            // interrupted path passes null and only clears tasks.
                            using (TaskSequence seq = new TaskSequence())
                            {
                                seq.AddTask.HandsUp(2500);
                                seq.AddTask.ReactAndFlee(fleeFrom);
                                seq.Close();
                                ActiveWitness.Task.PerformSequence(seq);
                            }
                        }
                    }
                }
                ActiveWitness.MarkAsNoLongerNeeded();
            }

            // LastKnownPlayerPos, WitnessSawUnmaskedPlayer and the handoff deadline are left for
            // the caller of this method to read or set.
            ActiveWitness = null;
            State = WitnessCallState.Idle;
            CrimeSeverity = 0;
            IsLoudCrime = false;
            CallElapsedSeconds = 0f;
            IntimidateProgress = 0f;
            _phoneAttached = false;
            _animStarted = false;
            _isRunningWhileDialing = false;
            _isVehicleCaller = false;
            _callerVehicle = null;
        }

        /// <summary>
        /// Ends a completed call: the phone is deleted, and a pedestrian caller flees the player
        /// for 15000 ms, or wanders when there is no player.
        /// </summary>
        private void FinishCallAndReleasePed(Ped playerPed)
        {
            DeletePhoneProp();

            if (ActiveWitness != null && ActiveWitness.Exists())
            {
                ActiveWitness.BlockPermanentEvents = false;
                ActiveWitness.AlwaysKeepTask = false;
                if (!ActiveWitness.IsDead)
                {
                    Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, ActiveWitness.Handle, 1f);

                    // A caller in a vehicle keeps driving
                    if (_isVehicleCaller && ActiveWitness.IsInVehicle())
                    {
                        ActiveWitness.Task.ClearSecondary();
                    }
                    else
                    {
                        ActiveWitness.Task.ClearAll();
                        if (playerPed != null && playerPed.Exists())
                        {
                            ActiveWitness.Task.FleeFrom(playerPed, 15000);
                        }
                        else
                        {
                            ActiveWitness.Task.WanderAround();
                        }
                    }
                }
                ActiveWitness.MarkAsNoLongerNeeded();
            }

            ActiveWitness = null;
            State = WitnessCallState.Idle;
            CrimeSeverity = 0;
            IsLoudCrime = false;
            CallElapsedSeconds = 0f;
            IntimidateProgress = 0f;
            _phoneAttached = false;
            _animStarted = false;
            _isRunningWhileDialing = false;
            _isVehicleCaller = false;
            _callerVehicle = null;
        }

        /// <summary>
        /// Can run any number of times, and the reference is cleared even when the prop no longer
        /// exists in the world.
        /// </summary>
        private void DeletePhoneProp()
        {
            if (_phoneProp != null)
            {
                if (_phoneProp.Exists())
                {
                    _phoneProp.Detach();
                    _phoneProp.Delete();
                }
                _phoneProp = null;
            }
        }

        /// <summary>
        /// Plays a frontend sound only when EnableAudioCues is set in the config.
        /// </summary>
        private void PlayAudioCue(string soundName, string soundSet)
        {
            if (!_config.EnableAudioCues)
                return;

            Function.Call(
                Hash.PLAY_SOUND_FRONTEND,
                -1,
                soundName,
                soundSet,
                true);
        }
    }
}
