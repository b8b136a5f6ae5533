/*
 * Keeps the game's own wanted system switched off unless a pursuit is authorized, and tells the
 * caller how pursuits change. Update runs every frame as a small state machine. MissionPaused
 * restores vanilla behaviour. Suppressed holds dispatch and the wanted multiplier off and wipes
 * new stars, unless a police witness or a trainer override justifies them. AuthorizedPursuit lets
 * stars stand, tracks the peak and classifies how they end. The public methods let other code
 * start a pursuit between frames, or pin and release its wanted centre.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Core;

namespace GTAVI_DynamicDispatch.Dispatch
{
    public sealed class WantedSuppressor
    {
        /// <summary>
        /// Set whenever suppression or pinning natives are in force, so the pause paths restore
        /// vanilla settings only when needed.
        /// </summary>
        private bool _hasModifiedVanillaFlags;
        /// <summary>
        /// True while an authorized pursuit has police dispatch off and its wanted centre pinned at
        /// LastPursuitPosition; Update re-applies both every pursuit frame.
        /// </summary>
        private bool _remoteDispatchSuppressed;
        /// <summary>
        /// Star count from the previous pursuit frame, used to detect stars being lowered.
        /// </summary>
        private int _lastPursuitWantedLevel;
        /// <summary>
        /// How long the stars have flashed without a break. At least 4 s when they reach 0 counts
        /// as an escape rather than a trainer clear.
        /// </summary>
        private float _flashingDurationSeconds;

        public WantedSuppressionState State { get; private set; }
        public int PeakPursuitStars { get; private set; }
        public Vector3 LastPursuitPosition { get; private set; }

        public PursuitTransition Update(
            float dt,
            bool pauseForMission,
            bool trainerCompatEnabled,
            Ped playerPed,
            Func<bool> hasDirectPoliceWitness,
            Func<int, bool> isTrainerStarOverride)
        {
            int playerHandle = Game.Player.Handle;

            // Pausing undoes any changes and resets tracking, but keeps the peak stats.
            if (pauseForMission)
            {
                if (_hasModifiedVanillaFlags)
                {
                    RestoreVanillaInternal(playerHandle);
                    _hasModifiedVanillaFlags = false;
                }
                _remoteDispatchSuppressed = false;
                _lastPursuitWantedLevel = 0;
                _flashingDurationSeconds = 0f;
                State = WantedSuppressionState.MissionPaused;
                return PursuitTransition.None;
            }

            // Leaving Uninitialized or MissionPaused picks the state from the current stars. Stars already
            // present become an authorized pursuit; none means Suppressed.
            if (State == WantedSuppressionState.Uninitialized || State == WantedSuppressionState.MissionPaused)
            {
                if (Game.Player.WantedLevel > 0)
                {
                    State = WantedSuppressionState.AuthorizedPursuit;
                    _lastPursuitWantedLevel = Game.Player.WantedLevel;
                    _flashingDurationSeconds = 0f;
                    PeakPursuitStars = Math.Max(PeakPursuitStars, Game.Player.WantedLevel);
                    if (playerPed != null && playerPed.Exists())
                    {
                        LastPursuitPosition = playerPed.Position;
                    }
                }
                else
                {
                    State = WantedSuppressionState.Suppressed;
                    _lastPursuitWantedLevel = 0;
                    _flashingDurationSeconds = 0f;
                }

                _remoteDispatchSuppressed = false;
            }

            if (State == WantedSuppressionState.AuthorizedPursuit)
            {
                int currentStars = Game.Player.WantedLevel;
                // Stars reaching 0 ends the pursuit and re-applies suppression at once. The reason
                // is tested in order: death or arrest first, then, with trainer compatibility, a
                // drop with less than 4 s of flashing counts as a trainer clear, and otherwise it
                // is an escape. Only EscapedToHeat keeps PeakPursuitStars for the caller.
                if (currentStars <= 0)
                {
                    bool arrested = Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, playerHandle, true);
                    bool dead = playerPed == null || !playerPed.Exists() || playerPed.IsDead;

                    _remoteDispatchSuppressed = false;
                    State = WantedSuppressionState.Suppressed;
                    ApplySuppressionNatives(playerHandle);

                    bool couldEscapeToHeat = _flashingDurationSeconds >= 4.0f;
                    _lastPursuitWantedLevel = 0;
                    _flashingDurationSeconds = 0f;

                    if (dead || arrested)
                    {
                        PeakPursuitStars = 0;
                        return PursuitTransition.ClearedByDeathOrArrest;
                    }

                    if (trainerCompatEnabled && !couldEscapeToHeat)
                    {
                        PeakPursuitStars = 0;
                        return PursuitTransition.ClearedByTrainer;
                    }

                    return PursuitTransition.EscapedToHeat;
                }

                // Only consecutive flashing frames add up; any steady frame resets the total. For
                // example, 3 s flashing, one steady frame, then 2 s more gives 2 s, not 5.
                if (Function.Call<bool>(Hash.ARE_PLAYER_FLASHING_STARS_ABOUT_TO_DROP, playerHandle))
                {
                    _flashingDurationSeconds += dt;
                }
                else
                {
                    _flashingDurationSeconds = 0f;
                }

                PursuitTransition transition = PursuitTransition.None;
                // With trainer compatibility, any drop resets the peak to the new lower value:
                // going from 4 stars to 2 makes the peak 2.
                if (trainerCompatEnabled && _lastPursuitWantedLevel > 0 && currentStars < _lastPursuitWantedLevel)
                {
                    PeakPursuitStars = currentStars;
                    transition = PursuitTransition.TrainerLoweredStars;
                }
                else if (currentStars > PeakPursuitStars)
                {
                    PeakPursuitStars = currentStars;
                }

                _lastPursuitWantedLevel = currentStars;

                // A pinned pursuit re-applies dispatch-off and the fixed centre every frame.
                // Otherwise the centre follows the player and earlier changes are undone.
                if (_remoteDispatchSuppressed)
                {
                    Function.Call(Hash.SET_DISPATCH_COPS_FOR_PLAYER, playerHandle, false);
                    Function.Call(Hash.SET_PLAYER_WANTED_CENTRE_POSITION, playerHandle, LastPursuitPosition.X, LastPursuitPosition.Y, LastPursuitPosition.Z);
                    _hasModifiedVanillaFlags = true;
                }
                else
                {
                    if (playerPed != null && playerPed.Exists())
                    {
                        LastPursuitPosition = playerPed.Position;
                    }
                    if (_hasModifiedVanillaFlags)
                    {
                        RestoreVanillaInternal(playerHandle);
                        _hasModifiedVanillaFlags = false;
                    }
                }

                return transition;
            }

            // Reached only in Suppressed, where both natives are re-applied every frame.
            ApplySuppressionNatives(playerHandle);

            int wanted = Game.Player.WantedLevel;
            // Stars appearing while suppressed stand only if a police witness is reported, which
            // is checked first, or if the trainer check accepts the count; otherwise they are
            // cleared on the same frame.
            if (wanted > 0)
            {
                if (hasDirectPoliceWitness != null && hasDirectPoliceWitness())
                {
                    EnterAuthorizedPursuit(playerHandle, wanted, playerPed);
                    return PursuitTransition.EscalatedUnexpected;
                }

                if (trainerCompatEnabled && isTrainerStarOverride != null && isTrainerStarOverride(wanted))
                {
                    EnterAuthorizedPursuit(playerHandle, wanted, playerPed);
                    return PursuitTransition.EscalatedByTrainer;
                }

                ClearWantedImmediately(playerHandle);
            }

            return PursuitTransition.None;
        }

        /// <summary>
        /// Clamps stars to between 1 and the smaller of 5 and the game maximum, and never lowers
        /// existing stars. For example, 7 requested with a maximum of 5 gives 5, and 2 requested
        /// while the player has 3 keeps 3. Nothing changes if the game maximum is 0 or less.
        /// </summary>
        public void AuthorizePursuit(int stars, Vector3 wantedCenter)
        {
            int playerHandle = Game.Player.Handle;
            int maxStars = Function.Call<int>(Hash.GET_MAX_WANTED_LEVEL);
            if (maxStars <= 0)
            {
                return;
            }

            int applied = Math.Max(1, Math.Min(maxStars, Math.Min(5, stars)));
            int newWanted = Math.Max(Game.Player.WantedLevel, applied);

            RestoreVanillaInternal(playerHandle);
            _hasModifiedVanillaFlags = false;

            _remoteDispatchSuppressed = false;
            State = WantedSuppressionState.AuthorizedPursuit;
            _lastPursuitWantedLevel = newWanted;
            _flashingDurationSeconds = 0f;
            PeakPursuitStars = Math.Max(PeakPursuitStars, newWanted);
            LastPursuitPosition = wantedCenter;

            Function.Call(Hash.SET_PLAYER_WANTED_LEVEL, playerHandle, newWanted, false);
            Function.Call(Hash.SET_PLAYER_WANTED_LEVEL_NOW, playerHandle, false);
            Function.Call(Hash.SET_PLAYER_WANTED_CENTRE_POSITION, playerHandle, wantedCenter.X, wantedCenter.Y, wantedCenter.Z);
        }

        /// <summary>
        /// Acts only during an authorized pursuit with stars. Update keeps this pin in place until
        /// ResumePursuitDispatch or UpdateWantedCentre clears the flag.
        /// </summary>
        public void SuppressRemotePursuitDispatch(Vector3 pinnedLastKnownPos)
        {
            if (State != WantedSuppressionState.AuthorizedPursuit || Game.Player.WantedLevel <= 0)
            {
                return;
            }

            int playerHandle = Game.Player.Handle;
            _remoteDispatchSuppressed = true;
            LastPursuitPosition = pinnedLastKnownPos;

            Function.Call(Hash.SET_DISPATCH_COPS_FOR_PLAYER, playerHandle, false);
            Function.Call(Hash.SET_PLAYER_WANTED_CENTRE_POSITION, playerHandle, pinnedLastKnownPos.X, pinnedLastKnownPos.Y, pinnedLastKnownPos.Z);
            _hasModifiedVanillaFlags = true;
        }

        /// <summary>
        /// Unpins the pursuit, restores vanilla dispatch and moves the wanted centre to the live
        /// position.
        /// </summary>
        public void ResumePursuitDispatch(Vector3 livePos)
        {
            if (State != WantedSuppressionState.AuthorizedPursuit || Game.Player.WantedLevel <= 0)
            {
                return;
            }

            int playerHandle = Game.Player.Handle;
            _remoteDispatchSuppressed = false;
            LastPursuitPosition = livePos;
            RestoreVanillaInternal(playerHandle);
            _hasModifiedVanillaFlags = false;

            Function.Call(Hash.SET_PLAYER_WANTED_CENTRE_POSITION, playerHandle, livePos.X, livePos.Y, livePos.Z);
        }

        /// <summary>
        /// Has the same effect as ResumePursuitDispatch: any pin is released and the centre moves
        /// to the given point.
        /// </summary>
        public void UpdateWantedCentre(Vector3 wantedCenter)
        {
            if (State != WantedSuppressionState.AuthorizedPursuit || Game.Player.WantedLevel <= 0)
            {
                return;
            }

            _remoteDispatchSuppressed = false;
            LastPursuitPosition = wantedCenter;
            RestoreVanillaInternal(Game.Player.Handle);
            _hasModifiedVanillaFlags = false;

            Function.Call(Hash.SET_PLAYER_WANTED_CENTRE_POSITION, Game.Player.Handle, wantedCenter.X, wantedCenter.Y, wantedCenter.Z);
        }

        public void ResetPeakStats()
        {
            PeakPursuitStars = 0;
            LastPursuitPosition = Vector3.Zero;
            _lastPursuitWantedLevel = 0;
            _flashingDurationSeconds = 0f;
        }

        /// <summary>
        /// Clears stars and peak stats and goes straight to Suppressed, bypassing the transition
        /// logic in Update.
        /// </summary>
        public void ForceClearWanted()
        {
            int playerHandle = Game.Player.Handle;
            ClearWantedImmediately(playerHandle);
            ResetPeakStats();
            _remoteDispatchSuppressed = false;
            State = WantedSuppressionState.Suppressed;
            ApplySuppressionNatives(playerHandle);
        }

        /// <summary>
        /// Parks the state in MissionPaused, so the next unpaused Update works the state out again
        /// from the current stars; PeakPursuitStars is kept.
        /// </summary>
        public void RestoreVanilla()
        {
            if (_hasModifiedVanillaFlags)
            {
                RestoreVanillaInternal(Game.Player.Handle);
                _hasModifiedVanillaFlags = false;
            }
            _remoteDispatchSuppressed = false;
            _lastPursuitWantedLevel = 0;
            _flashingDurationSeconds = 0f;
            State = WantedSuppressionState.MissionPaused;
        }

        /// <summary>
        /// Unlike AuthorizePursuit, it takes the game's current stars as they are and replaces any
        /// older peak with them, using at least 1.
        /// </summary>
        private void EnterAuthorizedPursuit(int playerHandle, int wantedStars, Ped playerPed)
        {
            State = WantedSuppressionState.AuthorizedPursuit;
            _lastPursuitWantedLevel = wantedStars;
            _flashingDurationSeconds = 0f;
            PeakPursuitStars = Math.Max(1, wantedStars);
            if (playerPed != null && playerPed.Exists())
            {
                LastPursuitPosition = playerPed.Position;
            }
            RestoreVanillaInternal(playerHandle);
            _hasModifiedVanillaFlags = false;
        }

        /// <summary>
        /// Sets the change flag, so later pause paths know a restore is due.
        /// </summary>
        private void ApplySuppressionNatives(int playerHandle)
        {
            Function.Call(Hash.SET_DISPATCH_COPS_FOR_PLAYER, playerHandle, false);
            Function.Call(Hash.SET_WANTED_LEVEL_MULTIPLIER, 0.0f);
            _hasModifiedVanillaFlags = true;
        }

        private static void RestoreVanillaInternal(int playerHandle)
        {
            Function.Call(Hash.SET_DISPATCH_COPS_FOR_PLAYER, playerHandle, true);
            Function.Call(Hash.SET_WANTED_LEVEL_MULTIPLIER, 1.0f);
        }

        private static void ClearWantedImmediately(int playerHandle)
        {
            Function.Call(Hash.SET_PLAYER_WANTED_LEVEL, playerHandle, 0, false);
            Function.Call(Hash.SET_PLAYER_WANTED_LEVEL_NOW, playerHandle, false);
        }
    }
}
