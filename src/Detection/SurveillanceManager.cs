/*
 * Runs one surveillance scan at a time against the player: a cruiser or traffic camera reading a
 * hot vehicle, or a CCTV prop capturing a crime or a recognisable player. Update is meant to run
 * every tick. While no scan is active it polls every 300 ms, trying cruiser ALPR first, then
 * traffic cameras, then CCTV, and StartScan stores the chosen source. Later ticks go to
 * UpdateActiveScan, which aborts when range, sight or conditions are lost and otherwise adds up
 * time until completion returns a triggered SurveillanceAlert. Completed sources get a cooldown
 * per handle, and broken cameras are remembered until Reset.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Models;
using GTAVI_DynamicDispatch.Core;

namespace GTAVI_DynamicDispatch.Detection
{
    /// <summary>
    /// Read-only snapshot returned by the surveillance scanner when a scan completes.
    /// </summary>
    public readonly struct SurveillanceAlert
    {
        /// <summary>
        /// Only a completed scan sets this. Every other return from Update is None, with this
        /// false.
        /// </summary>
        public bool Triggered { get; }
        public bool IsAlprHit { get; }
        public bool IsCctvCrimeCapture { get; }
        /// <summary>
        /// Holds the player's position at completion, not the position of the camera or cruiser.
        /// </summary>
        public Vector3 Position { get; }
        /// <summary>
        /// At least 1 for any triggered alert, because StartScan clamps it.
        /// </summary>
        public int SuggestedStars { get; }
        /// <summary>
        /// Read when the scan completes, so masking up during a scan still counts.
        /// </summary>
        public bool PlayerWasMasked { get; }

        public SurveillanceAlert(
            bool triggered,
            bool isAlprHit,
            bool isCctvCrimeCapture,
            Vector3 position,
            int suggestedStars,
            bool playerWasMasked)
        {
            Triggered = triggered;
            IsAlprHit = isAlprHit;
            IsCctvCrimeCapture = isCctvCrimeCapture;
            Position = position;
            SuggestedStars = suggestedStars;
            PlayerWasMasked = playerWasMasked;
        }

        /// <summary>
        /// The all-false, zero-star value returned on every tick that does not complete a scan.
        /// </summary>
        public static SurveillanceAlert None => new SurveillanceAlert(
            false, false, false, Vector3.Zero, 0, false);
    }

    /// <summary>
    /// Simulates municipal surveillance infrastructure:
    /// 1. Cruiser ALPR: police units in vehicles near a player driving a hot vehicle.
    /// 2. Traffic Camera ALPR: traffic camera props near a player driving a hot vehicle.
    /// 3. Building CCTV: camera props capturing recent crimes or a recognisable, unmasked player during heat.
    /// Breaking line of sight, leaving range or damaging a camera aborts the scan.
    /// </summary>
    public sealed class SurveillanceManager
    {
        // Standard GTA V CCTV and traffic camera models
        private static readonly Model[] CctvModels = new Model[]
        {
            new Model("prop_cctv_cam_01a"),
            new Model("prop_cctv_cam_01b"),
            new Model("prop_cctv_cam_02a"),
            new Model("prop_cctv_cam_03a"),
            new Model("prop_cctv_cam_04a"),
            new Model("prop_cctv_cam_04b"),
            new Model("prop_cctv_cam_04c"),
            new Model("prop_cctv_cam_05a"),
            new Model("prop_cctv_cam_06a"),
            new Model("prop_cctv_cam_07a"),
            new Model("ba_prop_battle_cctv_cam_01a")
        };

        /// <summary>
        /// Traffic camera props are used only for ALPR scans and are not checked for damage when
        /// chosen. A running scan on one is still cancelled once it is found damaged.
        /// </summary>
        private static readonly Model[] TrafficCameraModels = new Model[]
        {
            new Model("prop_traffic_01a"),
            new Model("prop_traffic_01b"),
            new Model("prop_traffic_01d"),
            new Model("prop_traffic_02a"),
            new Model("prop_traffic_02b"),
            new Model("prop_traffic_03a"),
            new Model("prop_traffic_03b")
        };

        private readonly ModConfig _config;
        /// <summary>
        /// Game time before which no new source is searched. It starts at zero, so the first Update
        /// polls at once.
        /// </summary>
        private int _nextPropScanMs;

        /// <summary>
        /// Seconds added up from dt while the current scan holds. Reset to zero on start and on
        /// clear.
        /// </summary>
        private float _scanElapsed;
        private float _scanDuration;
        /// <summary>
        /// Handle of the camera prop or cruiser cop. Zero means no scan, which IsScanning and
        /// ScanProgressNormalized rely on.
        /// </summary>
        private int _activeSourceHandle;
        /// <summary>
        /// For CCTV scans this can only rise during the scan, following more severe crimes.
        /// </summary>
        private int _activeSuggestedStars;

        // Handles to destroyed or disabled infrastructure to prevent redundant scanning
        private readonly HashSet<int> _disabledCameraHandles = new HashSet<int>();

        // Cooldown expiry (game time in ms) per source handle
        private readonly Dictionary<int, int> _sourceCooldownUntilMs = new Dictionary<int, int>();

        /// <summary>
        /// World position of the active scan source.
        /// </summary>
        public Vector3 ActiveScanPosition { get; private set; }
        /// <summary>
        /// Null for cruiser scans, which track _activeCruiserCop instead. Update and
        /// UpdateActiveScan use this to tell camera scans apart.
        /// </summary>
        public Prop ActiveScanCamera { get; private set; }
        public bool IsActiveScanAlpr { get; private set; }
        /// <summary>
        /// Set only for cruiser ALPR scans.
        /// </summary>
        private Ped _activeCruiserCop;

        /// <summary>
        /// Progress of the scan [0.0 - 1.0].
        /// </summary>
        public float ScanProgressNormalized
        {
            get
            {
                // The small-duration guard avoids dividing by zero after ClearActiveScan zeroes
                // the duration. For example, 0.6 s elapsed of a 1.2 s traffic camera scan gives
                // 0.5, and the result is clamped to 0..1.
                if (_activeSourceHandle == 0 || _scanDuration <= 0.01f)
                {
                    return 0f;
                }
                float ratio = _scanElapsed / _scanDuration;
                return ratio < 0f ? 0f : (ratio > 1f ? 1f : ratio);
            }
        }

        public bool IsScanning => _activeSourceHandle != 0;

        public SurveillanceManager(ModConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Besides dropping the active scan, forgets all cooldowns and disabled cameras, so
        /// previously broken props become eligible again.
        /// </summary>
        public void Reset()
        {
            ClearActiveScan();
            _sourceCooldownUntilMs.Clear();
            _disabledCameraHandles.Clear();
        }

        /// <summary>
        /// Updates infrastructure scanning state. Evaluates active pursuit units for ALPR grid hits and
        /// surveillance cameras for evidence captures.
        /// </summary>
        public SurveillanceAlert Update(
            float dt,
            Ped playerPed,
            CrimeEvent recentCrime,
            bool isHeatedOrPursuit,
            bool hasMatchingVisualTraces,
            PlayerProfileTracker profile,
            WorldScanCache cache)
        {
            // With no player, or with both features off, any running scan is dropped without the
            // cancel sound.
            if (playerPed == null || !playerPed.Exists() || (!_config.EnableCctv && !_config.EnableAlpr))
            {
                ClearActiveScan();
                return SurveillanceAlert.None;
            }

            int nowMs = Game.GameTime;

            // 1. Validate the active scan camera still exists and is intact
            if (ActiveScanCamera != null)
            {
                // Short-circuits so IsCameraDisabled only runs on a prop that still exists, and
                // only such a prop is added to the disabled set. This applies to traffic and CCTV
                // cameras but not to cruiser scans, where ActiveScanCamera is null.
                if (!ActiveScanCamera.Exists() || IsCameraDisabled(ActiveScanCamera, playerPed))
                {
                    if (ActiveScanCamera.Exists())
                    {
                        _disabledCameraHandles.Add(ActiveScanCamera.Handle);
                    }
                    // Only this damage-or-disappearance path plays the cancel cue. Aborts for
                    // range, sight or lost conditions are silent.
                    PlayAudioCue("CANCEL", "HUD_FRONTEND_DEFAULT_SOUNDSET");
                    ClearActiveScan();
                    return SurveillanceAlert.None;
                }
            }

            // 2. Update active scan progress or scan for new candidates
            if (_activeSourceHandle != 0)
            {
                // No new sources are searched while a scan runs, so at most one scan exists at a
                // time.
                return UpdateActiveScan(dt, playerPed, recentCrime, isHeatedOrPursuit, hasMatchingVisualTraces, profile, nowMs);
            }

            // 3. Poll every 300ms for new camera/cruiser scan targets
            if (nowMs < _nextPropScanMs)
            {
                return SurveillanceAlert.None;
            }
            // Limits the prop and cop searches, which call a line-of-sight native per candidate,
            // to once every 300 ms of game time.
            _nextPropScanMs = nowMs + 300;

            // As a side effect, IsCurrentVehicleHot also drops the record of a repainted car.
            bool anyAlprActive = _config.EnableAlpr && profile.IsCurrentVehicleHot(playerPed, out _);

            // Cruiser ALPR (if the player is in a hot vehicle)
            if (anyAlprActive)
            {
                // Cruisers are tried before traffic cameras. A found cop starts a 1.0 s, 2-star
                // scan and returns at once, so only one source is chosen per poll.
                Ped alprCop = FindAlprPoliceUnit(playerPed, nowMs, cache);
                if (alprCop != null)
                {
                    StartScan(null, alprCop, alprCop.Handle, alprCop.Position, true, 1.0f, 2);
                    return SurveillanceAlert.None;
                }
            }

            // Traffic Camera ALPR
            if (anyAlprActive)
            {
                // Traffic cameras give a 1.2 s, 2-star scan. checkDisabled is false, so damage is
                // not checked at selection.
                Prop alprCam = FindNearestValidProp(playerPed, TrafficCameraModels, _config.TrafficCamScanRadius, nowMs, checkDisabled: false);
                if (alprCam != null)
                {
                    StartScan(alprCam, null, alprCam.Handle, alprCam.Position, true, 1.2f, 2);
                    return SurveillanceAlert.None;
                }
            }

            // Building CCTV (capturing evidence of crimes or a recognisable player during heat)
            if (_config.EnableCctv)
            {
                // A recent crime alone is enough. Otherwise CCTV needs heat or pursuit, plus
                // matching visual traces and no mask.
                bool activeCrimeOrPursuit = recentCrime != null || (isHeatedOrPursuit && hasMatchingVisualTraces && !PlayerProfileTracker.IsPlayerMasked(playerPed));
                if (activeCrimeOrPursuit)
                {
                    Prop cctvProp = FindNearestValidProp(playerPed, CctvModels, _config.CctvScanRadius, nowMs, checkDisabled: true);
                    if (cctvProp != null)
                    {
                        // Without a crime, a capture based only on heat suggests 1 star.
                        int stars = recentCrime?.SeverityStars ?? 1;
                        StartScan(cctvProp, null, cctvProp.Handle, cctvProp.Position, false, _config.CctvScanDurationSeconds, stars);
                    }
                }
            }

            return SurveillanceAlert.None;
        }

        private SurveillanceAlert UpdateActiveScan(
            float dt,
            Ped playerPed,
            CrimeEvent recentCrime,
            bool isHeatedOrPursuit,
            bool hasMatchingVisualTraces,
            PlayerProfileTracker profile,
            int nowMs)
        {
            // Each tick re-checks the conditions that started the scan. Any failure clears it with
            // no alert and no cooldown, so the same source can be picked again on the next poll.
            if (IsActiveScanAlpr)
            {
                // The player is not in a hot vehicle anymore. Abort.
                if (!profile.IsCurrentVehicleHot(playerPed, out _))
                {
                    ClearActiveScan();
                    return SurveillanceAlert.None;
                }

                // If it's a traffic camera, check distance
                if (ActiveScanCamera != null)
                {
                    Vector3 camPos = ActiveScanCamera.Position;
                    float distToPlayer = camPos.DistanceToSquared(playerPed.Position);
                    // The margin of 5 beyond the search radius keeps a scan alive through small
                    // movement at the edge. Squared distances avoid a square root: for example, a
                    // radius of 30 aborts beyond 35, a squared distance over 1225.
                    float abortRadius = _config.TrafficCamScanRadius + 5.0f;
                    if (!ActiveScanCamera.Exists() || distToPlayer > abortRadius * abortRadius || !Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ActiveScanCamera.Handle, playerPed.Handle, 17))
                    {
                        ClearActiveScan();
                        return SurveillanceAlert.None;
                    }
                    ActiveScanPosition = camPos;
                }
                else
                {
                    // It's a police cruiser camera. Check distance and cop validity
                    if (_activeCruiserCop == null || !_activeCruiserCop.Exists() || _activeCruiserCop.IsDead || _activeCruiserCop.Position.DistanceToSquared(playerPed.Position) > (_config.AlprCruiserScanRadius + 5.0f) * (_config.AlprCruiserScanRadius + 5.0f) || !Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, _activeCruiserCop.Handle, playerPed.Handle, 17))
                    {
                        ClearActiveScan();
                        return SurveillanceAlert.None;
                    }
                    ActiveScanPosition = _activeCruiserCop.Position;
                }
            }
            else
            {
                // CCTV scan target validity check
                bool crimeActive = recentCrime != null;
                // Mirrors the start condition in Update, so a CCTV scan survives as long as either
                // reason holds.
                bool heatActive = isHeatedOrPursuit && hasMatchingVisualTraces && !PlayerProfileTracker.IsPlayerMasked(playerPed);

                if (!crimeActive && !heatActive)
                {
                    ClearActiveScan();
                    return SurveillanceAlert.None;
                }

                if (ActiveScanCamera == null || !ActiveScanCamera.Exists())
                {
                    ClearActiveScan();
                    return SurveillanceAlert.None;
                }

                Vector3 camPos = ActiveScanCamera.Position;
                float distToPlayer = camPos.DistanceToSquared(playerPed.Position);
                // CCTV uses a margin of 4 beyond its search radius.
                float abortRadius = _config.CctvScanRadius + 4.0f;
                if (distToPlayer > abortRadius * abortRadius || !Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ActiveScanCamera.Handle, playerPed.Handle, 17))
                {
                    ClearActiveScan();
                    return SurveillanceAlert.None;
                }

                // Update stars to the maximum value if a more severe crime was committed mid-scan
                if (recentCrime != null && recentCrime.SeverityStars > _activeSuggestedStars)
                {
                    _activeSuggestedStars = recentCrime.SeverityStars;
                }
                ActiveScanPosition = camPos;
            }

            // With a 1.0 s cruiser scan and a dt of about 0.016 per tick, completion comes after
            // roughly 63 ticks of unbroken tracking.
            _scanElapsed += dt;
            if (_scanElapsed < _scanDuration)
            {
                return SurveillanceAlert.None;
            }

            // Scan completed!
            int sourceHandle = _activeSourceHandle;
            bool isAlpr = IsActiveScanAlpr;
            int stars = _activeSuggestedStars;
            bool wasMasked = PlayerProfileTracker.IsPlayerMasked(playerPed);

            // Place 15s internal cooldown on this specific source to avoid immediate duplicate scans
            _sourceCooldownUntilMs[sourceHandle] = nowMs + 15000;

            ClearActiveScan();

            // The capture cue plays only on completion, and only if EnableAudioCues is set.
            PlayAudioCue("5_SEC_WARNING", "HUD_MINI_GAME_SOUNDSET");

            return new SurveillanceAlert(
                triggered: true,
                isAlprHit: isAlpr,
                isCctvCrimeCapture: !isAlpr,
                position: playerPed.Position,
                suggestedStars: stars,
                playerWasMasked: wasMasked);
        }

        private void StartScan(Prop camProp, Ped cruiserCop, int handle, Vector3 pos, bool isAlpr, float duration, int suggestedStars)
        {
            ActiveScanCamera = camProp;
            _activeCruiserCop = cruiserCop;
            _activeSourceHandle = handle;
            ActiveScanPosition = pos;
            IsActiveScanAlpr = isAlpr;
            _scanElapsed = 0f;
            // Durations below 0.4 s are raised to 0.4, so even a configured CCTV duration of zero
            // takes several ticks. Stars below 1 are raised to 1.
            _scanDuration = Math.Max(0.4f, duration);
            _activeSuggestedStars = Math.Max(1, suggestedStars);
        }

        private void ClearActiveScan()
        {
            ActiveScanCamera = null;
            _activeCruiserCop = null;
            _activeSourceHandle = 0;
            ActiveScanPosition = Vector3.Zero;
            IsActiveScanAlpr = false;
            _scanElapsed = 0f;
            _scanDuration = 0f;
            _activeSuggestedStars = 0;
        }

        /// <summary>
        /// Finds the nearest, valid, active surveillance prop of the specified model types.
        /// </summary>
        private Prop FindNearestValidProp(Ped playerPed, Model[] models, float radius, int nowMs, bool checkDisabled)
        {
            // Returns null when nothing is found. Otherwise it picks the closest prop that passes
            // every check.
            Prop[] nearby = World.GetNearbyProps(playerPed.Position, radius, models);
            if (nearby == null || nearby.Length == 0)
            {
                return null;
            }

            Prop best = null;
            float bestDist = float.MaxValue;
            Vector3 playerPos = playerPed.Position;

            for (int i = 0; i < nearby.Length; i++)
            {
                Prop p = nearby[i];
                if (p == null || !p.Exists())
                {
                    continue;
                }

                int propHandle = p.Handle;

                // 1. Check if the prop is permanently disabled via previous scan
                if (_disabledCameraHandles.Contains(propHandle))
                {
                    continue;
                }

                // 2. Check if the source is on cooldown
                if (_sourceCooldownUntilMs.TryGetValue(propHandle, out int cooldownUntilMs) && nowMs < cooldownUntilMs)
                {
                    continue;
                }

                // 3. Check if the camera was broken, destroyed or damaged by the player
                if (checkDisabled && IsCameraDisabled(p, playerPed))
                {
                    // Only CCTV searches record damage here. The handle stays disabled until
                    // Reset.
                    _disabledCameraHandles.Add(propHandle);
                    continue;
                }

                float dist = p.Position.DistanceToSquared(playerPos);
                // Distance is compared before the line-of-sight native, so that call is skipped
                // for props farther than the current best. A closer prop without sight does not
                // lower bestDist, so a farther visible one can still win.
                if (dist >= bestDist)
                {
                    continue;
                }

                // Native line-of-sight test from the camera to the player
                bool inLineOfSight = Function.Call<bool>(
                    Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
                    p.Handle,
                    playerPed.Handle,
                    17);

                if (!inLineOfSight)
                {
                    continue;
                }

                best = p;
                bestDist = dist;
            }

            return best;
        }

        /// <summary>
        /// Returns the first qualifying cop in the cache's order, not the nearest one.
        /// </summary>
        private Ped FindAlprPoliceUnit(Ped playerPed, int nowMs, WorldScanCache cache)
        {
            if (cache == null)
            {
                return null;
            }

            IReadOnlyList<Ped> nearby = cache.NearbyCops;
            if (nearby.Count == 0)
            {
                return null;
            }

            Vector3 playerPos = playerPed.Position;
            float radiusSq = _config.AlprCruiserScanRadius * _config.AlprCruiserScanRadius;

            for (int i = 0; i < nearby.Count; i++)
            {
                Ped ped = nearby[i];
                // Only cops that are alive and seated in a vehicle count as cruisers.
                if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsInVehicle())
                {
                    continue;
                }

                if (ped.Position.DistanceToSquared(playerPos) > radiusSq)
                {
                    continue;
                }

                // Check cooldown per police cruiser
                if (_sourceCooldownUntilMs.TryGetValue(ped.Handle, out int cooldownUntilMs) && nowMs < cooldownUntilMs)
                {
                    continue;
                }

                // Line-of-sight check from the cruiser to the player
                Vehicle veh = ped.CurrentVehicle;
                if (veh != null && veh.Exists() && Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, veh.Handle, playerPed.Handle, 17))
                {
                    return ped;
                }
            }

            return null;
        }

        /// <summary>
        /// Any one of these disables the camera: broken, zero health, or damaged by the player.
        /// Damage caused by others does not count.
        /// </summary>
        private static bool IsCameraDisabled(Prop cam, Ped playerPed)
        {
            // Native broken check
            if (Function.Call<bool>(Hash.HAS_OBJECT_BEEN_BROKEN, cam.Handle))
            {
                return true;
            }

            // Native destroyed check
            if (Function.Call<int>(Hash.GET_ENTITY_HEALTH, cam.Handle) <= 0)
            {
                return true;
            }

            // Native damaged-by-player check
            if (Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, cam.Handle, playerPed.Handle, true))
            {
                return true;
            }

            return false;
        }

        private void PlayAudioCue(string soundName, string soundSet)
        {
            // Both the cancel and capture cues are silent when EnableAudioCues is off.
            if (!_config.EnableAudioCues)
            {
                return;
            }

            Function.Call(
                Hash.PLAY_SOUND_FRONTEND,
                -1,
                soundName,
                soundSet,
                true);
        }
    }
}
