/*
 * Runs a timed police search around a last-known position. It marks the zone with map blips and
 * opens a native police incident there. If no police are near the centre after a configured delay,
 * it spawns its own two-officer cruiser, which drives in and wanders the zone once it arrives. The
 * caller starts or refreshes a search with StartOrUpdateInvestigation and then calls Update every
 * frame. Update counts the timer down, flashes the blips, drives the fallback patrol and checks
 * cached nearby police for sight of the player. It reports TimedOut or SpottedByPolice with the
 * stars to apply, and has already run Cleanup, which removes the incident, the blips and the
 * spawned units.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Core;
using GTAVI_DynamicDispatch.Detection;

namespace GTAVI_DynamicDispatch.Dispatch
{
    public sealed class InvestigationManager
    {
        private readonly ModConfig _config;
        /// <summary>
        /// Officers spawned by SpawnFallbackPatrol. They stay tracked here until
        /// ReleaseFallbackEntities marks them no longer needed and empties the list.
        /// </summary>
        private readonly List<Ped> _fallbackCops = new List<Ped>();

        private Vehicle _fallbackCruiser;
        /// <summary>
        /// Set once the delayed fallback check has run, whether or not a car was actually spawned,
        /// so the check happens at most once per search.
        /// </summary>
        private bool _fallbackDispatched;
        /// <summary>
        /// Latched when the cruiser first comes within 22 units of the centre, so the officers are
        /// re-tasked only once.
        /// </summary>
        private bool _fallbackArrived;
        /// <summary>
        /// Handle of the open native incident; 0 means none is open, and DeleteIncidentOnly skips
        /// deletion in that case.
        /// </summary>
        private int _incidentId;

        private Blip _radiusBlip;
        private Blip _centerBlip;
        private float _elapsedSeconds;
        /// <summary>
        /// Game time in milliseconds of the last police-sight check, used to limit checks to one
        /// per 150 ms.
        /// </summary>
        private int _lastCopScanMs;
        /// <summary>
        /// Seconds since the last blip colour toggle; _blipIsRed tracks which of the two colours is
        /// showing.
        /// </summary>
        private float _blipFlashTimer;
        private bool _blipIsRed = true;

        public bool IsActive { get; private set; }
        public Vector3 SearchCenter { get; private set; }
        public int ReportedSeverity { get; private set; }
        public float RemainingSeconds { get; private set; }

        public InvestigationManager(ModConfig config)
        {
            _config = config;
        }

        public void StartOrUpdateInvestigation(Vector3 lastKnownPos, int severity)
        {
            SearchCenter = lastKnownPos;
            // Severity only ratchets up while a search runs and is never below 1. A report of 2
            // during a 3-star search keeps 3, and a report of 0 on a fresh search gives 1. Cleanup
            // resets it to 0, so each new search starts from its first report.
            ReportedSeverity = Math.Max(ReportedSeverity, Math.Max(1, severity));
            // Every report, new or repeated, restarts the full countdown at the new centre.
            RemainingSeconds = _config.SearchDurationSeconds;
            _elapsedSeconds = 0f;

            // A new search resets the fallback flags. A refresh keeps them, so a patrol already
            // sent is not sent twice and one still driving in is sent on to the new centre, but
            // the old incident and blips are removed so only one of each exists at the new centre.
            if (!IsActive)
            {
                IsActive = true;
                _fallbackDispatched = false;
                _fallbackArrived = false;
            }
            else
            {
                DeleteIncidentOnly();
                RemoveBlips();
                Ped driver = _fallbackArrived || _fallbackCruiser == null || !_fallbackCruiser.Exists() ? null : _fallbackCruiser.Driver;
                if (driver != null && driver.Exists())
                {
                    driver.Task.DriveTo(_fallbackCruiser, SearchCenter, 12f, 22f, DrivingStyle.Rushed);
                }
            }

            CreateBlips(SearchCenter);
            CreatePoliceIncident(SearchCenter);
        }

        public InvestigationOutcome Update(
            float dt,
            Ped playerPed,
            WitnessScanner scanner,
            WorldScanCache cache,
            out int reportedStars,
            out Vector3 searchCenter)
        {
            reportedStars = 0;
            searchCenter = SearchCenter;

            // With no search running or no player ped, Update reports Ongoing with zero stars;
            // searchCenter is still filled from the stored centre.
            if (!IsActive || playerPed == null || !playerPed.Exists())
            {
                return InvestigationOutcome.Ongoing;
            }

            _elapsedSeconds += dt;
            RemainingSeconds -= dt;

            // On expiry the out parameters carry the result because Cleanup then resets
            // ReportedSeverity to 0; callers must read the stars from reportedStars, not from the
            // property.
            if (RemainingSeconds <= 0f)
            {
                reportedStars = Math.Max(1, ReportedSeverity);
                searchCenter = SearchCenter;
                if (_config.EnableAudioCues)
                {
                    Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Goal_Reached", "DLC_HEIST_HACKING_SNAKE_SOUNDS", true);
                }
                Cleanup();
                return InvestigationOutcome.TimedOut;
            }

            UpdateBlipFlash(dt);
            UpdateFallbackPatrol();

            // Sight checks are throttled to once per 150 ms of game time, while the timer,
            // flashing and patrol still update every frame.
            int now = Game.GameTime;
            if (now - _lastCopScanMs >= 150)
            {
                _lastCopScanMs = now;
                if (IsPlayerSpottedByPolice(playerPed, cache))
                {
                    reportedStars = Math.Max(1, ReportedSeverity);
                    searchCenter = SearchCenter;
                    Cleanup();
                    return InvestigationOutcome.SpottedByPolice;
                }
            }

            return InvestigationOutcome.Ongoing;
        }

        /// <summary>
        /// Can be called when no search is running: every step first checks for a null blip, a zero
        /// incident id or an empty officer list.
        /// </summary>
        public void Cleanup()
        {
            IsActive = false;
            ReportedSeverity = 0;
            RemainingSeconds = 0f;
            _elapsedSeconds = 0f;
            DeleteIncidentOnly();
            RemoveBlips();
            ReleaseFallbackEntities();
        }

        /// <summary>
        /// Does nothing when the zone blip is disabled in config, which leaves both blip fields
        /// null and turns UpdateBlipFlash and RemoveBlips into no-ops.
        /// </summary>
        private void CreateBlips(Vector3 center)
        {
            if (!_config.ShowSearchZoneBlip)
            {
                return;
            }

            // Each new pair of blips restarts flashing on the first colour.
            _blipFlashTimer = 0f;
            _blipIsRed = true;

            _radiusBlip = World.CreateBlip(center, _config.SearchBlipRadius);
            if (_radiusBlip != null && _radiusBlip.Exists())
            {
                _radiusBlip.IsShortRange = false;
                Function.Call(Hash.SET_BLIP_HIGH_DETAIL, _radiusBlip.Handle, true);
                Function.Call(Hash.SET_BLIP_DISPLAY, _radiusBlip.Handle, 4);
                Function.Call(Hash.SET_BLIP_ALPHA, _radiusBlip.Handle, 120);
                Function.Call(Hash.SET_BLIP_COLOUR, _radiusBlip.Handle, 1);
            }

            _centerBlip = World.CreateBlip(center);
            if (_centerBlip != null && _centerBlip.Exists())
            {
                _centerBlip.Sprite = BlipSprite.PoliceStation;
                _centerBlip.Scale = 0.9f;
                _centerBlip.IsShortRange = false;
                _centerBlip.Name = "Police Search Area";
                Function.Call(Hash.SET_BLIP_DISPLAY, _centerBlip.Handle, 4);
                Function.Call(Hash.SET_BLIP_COLOUR, _centerBlip.Handle, 1);
            }
        }

        /// <summary>
        /// Swaps both blips between colour values 1 and 3 every 0.45 s. The timer resets to 0
        /// rather than subtracting, so one long frame (dt 1.0 s) still gives a single toggle.
        /// </summary>
        private void UpdateBlipFlash(float dt)
        {
            _blipFlashTimer += dt;
            if (_blipFlashTimer < 0.45f)
            {
                return;
            }

            _blipFlashTimer = 0f;
            _blipIsRed = !_blipIsRed;
            int color = _blipIsRed ? 1 : 3;
            if (_radiusBlip != null && _radiusBlip.Exists())
            {
                Function.Call(Hash.SET_BLIP_COLOUR, _radiusBlip.Handle, color);
            }

            if (_centerBlip != null && _centerBlip.Exists())
            {
                Function.Call(Hash.SET_BLIP_COLOUR, _centerBlip.Handle, color);
            }
        }

        private void RemoveBlips()
        {
            if (_radiusBlip != null)
            {
                if (_radiusBlip.Exists())
                {
                    _radiusBlip.Delete();
                }
                _radiusBlip = null;
            }

            if (_centerBlip != null)
            {
                if (_centerBlip.Exists())
                {
                    _centerBlip.Delete();
                }
                _centerBlip = null;
            }
        }

        /// <summary>
        /// On success stores the incident id and sets its ideal spawn distance to 95 units. On
        /// failure it stores 0, so later deletes are skipped.
        /// </summary>
        private void CreatePoliceIncident(Vector3 center)
        {
            OutputArgument result = new OutputArgument();
            bool ok = Function.Call<bool>(
                Hash.CREATE_INCIDENT,
                7,
                center.X,
                center.Y,
                center.Z,
                _config.DispatchUnitsCount,
                _config.SearchBlipRadius,
                result,
                0,
                0);
            if (ok)
            {
                _incidentId = result.GetResult<int>();
                Function.Call(Hash.SET_IDEAL_SPAWN_DISTANCE_FOR_INCIDENT, _incidentId, 95.0f);
            }
            else
            {
                _incidentId = 0;
            }
        }

        /// <summary>
        /// Removes only the incident and leaves blips and patrol alone, which lets a refresh
        /// replace it. The id is zeroed even when the game no longer considers the incident valid.
        /// </summary>
        private void DeleteIncidentOnly()
        {
            if (_incidentId == 0)
            {
                return;
            }

            if (Function.Call<bool>(Hash.IS_INCIDENT_VALID, _incidentId))
            {
                Function.Call(Hash.DELETE_INCIDENT, _incidentId);
            }
            _incidentId = 0;
        }

        private void UpdateFallbackPatrol()
        {
            // Runs once, after FallbackSpawnDelaySeconds. It looks for police within the blip
            // radius plus 40 units (radius 150 gives 190) and spawns a cruiser only if none are
            // found. The flag is set even if spawning fails, so there is no retry.
            if (!_fallbackDispatched && _elapsedSeconds >= _config.FallbackSpawnDelaySeconds)
            {
                if (!HasAnyPoliceNearSearchCenter(_config.SearchBlipRadius + 40f))
                {
                    SpawnFallbackPatrol();
                }
                _fallbackDispatched = true;
            }

            if (_fallbackDispatched && !_fallbackArrived && _fallbackCruiser != null && _fallbackCruiser.Exists())
            {
                float distSq = _fallbackCruiser.Position.DistanceToSquared(SearchCenter);
                // Squared distances avoid a square root: 22 × 22 = 484. On arrival each living
                // officer drops its tasks, leaves the car and wanders within 70% of the blip
                // radius.
                if (distSq <= 22f * 22f)
                {
                    _fallbackArrived = true;
                    for (int i = 0; i < _fallbackCops.Count; i++)
                    {
                        Ped cop = _fallbackCops[i];
                        if (cop != null && cop.Exists() && !cop.IsDead)
                        {
                            cop.Task.ClearAll();
                            if (cop.IsInVehicle())
                            {
                                // In one sequence, so the wander waits until the officer is out.
                                using (TaskSequence seq = new TaskSequence())
                                {
                                    seq.AddTask.LeaveVehicle(LeaveVehicleFlags.None);
                                    seq.AddTask.WanderAround(SearchCenter, _config.SearchBlipRadius * 0.7f);
                                    seq.Close();
                                    cop.Task.PerformSequence(seq);
                                }
                            }
                            else
                            {
                                cop.Task.WanderAround(SearchCenter, _config.SearchBlipRadius * 0.7f);
                            }
                        }
                    }
                }
            }
        }

        private bool HasAnyPoliceNearSearchCenter(float radius)
        {
            // A null result counts as no police; only living peds that WitnessScanner.IsPolicePed
            // accepts count.
            Ped[] peds = World.GetNearbyPeds(SearchCenter, radius);
            if (peds == null)
            {
                return false;
            }

            for (int i = 0; i < peds.Length; i++)
            {
                Ped p = peds[i];
                if (p != null && p.Exists() && !p.IsDead && WitnessScanner.IsPolicePed(p))
                {
                    return true;
                }
            }
            return false;
        }

        private void SpawnFallbackPatrol()
        {
            // The spawn point is offset (85, 45, 0) from the centre, about 96 units away, and then
            // snapped to the nearest vehicle node with its heading; if no node is found, no patrol
            // spawns.
            Vector3 spawn = SearchCenter + new Vector3(85f, 45f, 0f);
            OutputArgument roadOut = new OutputArgument();
            OutputArgument headingOut = new OutputArgument();
            bool found = Function.Call<bool>(
                Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
                spawn.X,
                spawn.Y,
                spawn.Z,
                roadOut,
                headingOut,
                1,
                3.0f,
                0);

            if (!found)
            {
                return;
            }

            Vector3 roadPos = roadOut.GetResult<Vector3>();
            float heading = headingOut.GetResult<float>();

            Model cruiserModel = new Model(VehicleHash.Police);
            Model pedModel = new Model(PedHash.Cop01SMY);
            if (!cruiserModel.IsValid || !pedModel.IsValid)
            {
                return;
            }

            // Each model gets up to 250 ms to load. If either is still not loaded, the spawn is
            // abandoned for the whole search, since UpdateFallbackPatrol does not call again.
            cruiserModel.Request(250);
            pedModel.Request(250);

            if (!cruiserModel.IsLoaded || !pedModel.IsLoaded)
            {
                cruiserModel.MarkAsNoLongerNeeded();
                pedModel.MarkAsNoLongerNeeded();
                return;
            }

            _fallbackCruiser = World.CreateVehicle(cruiserModel, roadPos, heading);
            cruiserModel.MarkAsNoLongerNeeded();
            if (_fallbackCruiser == null || !_fallbackCruiser.Exists())
            {
                pedModel.MarkAsNoLongerNeeded();
                return;
            }

            _fallbackCruiser.IsSirenActive = true;

            // Officers are added to _fallbackCops only if they were created. Clearing
            // BlockPermanentEvents lets both react to world events.
            Ped driver = _fallbackCruiser.CreatePedOnSeat(VehicleSeat.Driver, pedModel);
            Ped passenger = _fallbackCruiser.CreatePedOnSeat(VehicleSeat.Passenger, pedModel);
            pedModel.MarkAsNoLongerNeeded();

            if (driver != null && driver.Exists())
            {
                _fallbackCops.Add(driver);
                driver.BlockPermanentEvents = false;
                // Only the driver gets a task, driving the cruiser toward the centre; the
                // passenger rides along until arrival re-tasks both.
                driver.Task.DriveTo(_fallbackCruiser, SearchCenter, 12f, 22f, DrivingStyle.Rushed);
            }

            if (passenger != null && passenger.Exists())
            {
                _fallbackCops.Add(passenger);
                passenger.BlockPermanentEvents = false;
            }
        }

        /// <summary>
        /// Hands the officers and car back to the game by marking them no longer needed instead of
        /// deleting them. It also turns the siren off and resets both dispatch flags, so a later
        /// search can spawn again.
        /// </summary>
        private void ReleaseFallbackEntities()
        {
            for (int i = 0; i < _fallbackCops.Count; i++)
            {
                Ped cop = _fallbackCops[i];
                if (cop != null && cop.Exists())
                {
                    cop.MarkAsNoLongerNeeded();
                }
            }
            _fallbackCops.Clear();

            if (_fallbackCruiser != null)
            {
                if (_fallbackCruiser.Exists())
                {
                    _fallbackCruiser.IsSirenActive = false;
                    _fallbackCruiser.MarkAsNoLongerNeeded();
                }
                _fallbackCruiser = null;
            }

            _fallbackDispatched = false;
            _fallbackArrived = false;
        }

        /// <summary>
        /// Uses the cached nearby-cop list and skips dead, injured or ragdolled cops. A cop within
        /// CopSpotRadius must have line of sight to the player, from the ped or else from its
        /// vehicle. It then spots the player either by being within CopCloseSpotRadius, whatever
        /// its facing, or by having the player in its vision cone.
        /// </summary>
        private bool IsPlayerSpottedByPolice(Ped playerPed, WorldScanCache cache)
        {
            if (cache == null)
            {
                return false;
            }

            IReadOnlyList<Ped> cops = cache.NearbyCops;
            if (cops.Count == 0)
            {
                return false;
            }

            Vector3 playerPos = playerPed.Position;
            float closeSq = _config.CopCloseSpotRadius * _config.CopCloseSpotRadius;
            float spotSq = _config.CopSpotRadius * _config.CopSpotRadius;

            for (int i = 0; i < cops.Count; i++)
            {
                Ped cop = cops[i];
                if (cop == null || !cop.Exists() || cop.IsDead || cop.IsInjured || cop.IsRagdoll)
                {
                    continue;
                }

                float distSq = cop.Position.DistanceToSquared(playerPos);
                if (distSq > spotSq)
                {
                    continue;
                }

                bool clear = WitnessScanner.HasClearLos(cop, playerPed);
                Vehicle armed = cop.IsInVehicle() ? cop.CurrentVehicle : null;
                if (!clear && armed != null && armed.Exists())
                {
                    clear = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, armed.Handle, playerPed.Handle, 17);
                }

                if (!clear)
                {
                    continue;
                }

                // When the ped's own cone fails, the vehicle's forward direction is tested with
                // the same threshold. A dot threshold of 0.5 means the player must be within about
                // 60 degrees of straight ahead.
                bool sees = WitnessScanner.IsWithinVisionCone(cop, playerPos, _config.CopVisionDotThreshold);
                if (!sees && armed != null && armed.Exists())
                {
                    Vector3 toPlayer = playerPos - armed.Position;
                    float lenSq = toPlayer.LengthSquared();
                    // A near-zero vector, with the player at the car's position, is skipped rather
                    // than normalised.
                    if (lenSq > 0.0001f)
                    {
                        toPlayer /= (float)Math.Sqrt(lenSq);
                        float dot = Vector3.Dot(armed.ForwardVector, toPlayer);
                        sees = dot > _config.CopVisionDotThreshold;
                    }
                }

                if (distSq <= closeSq || sees)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
