/*
 * Keeps a police search going after each reported crime. A crime either merges into a nearby
 * crime-scene record and search zone or adds new ones, and it raises the star level and countdown
 * but never lowers them. Update is meant to run every frame. It rebuilds identification from the
 * traces the player still matches, runs throttled checks for nearby police, scene forensics and
 * civilian recognition, and lets the countdown decay. It also spawns and prunes patrol cars and
 * reports whether a patrol or an eyewitness spotted the player. All steps share one HeatState and
 * the private patrol lists, which ClearAll and mission pauses release.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Core;
using GTAVI_DynamicDispatch.Detection;
using GTAVI_DynamicDispatch.Models;

namespace GTAVI_DynamicDispatch.Dispatch
{
    public sealed class HeatManager
    {
        private readonly ModConfig _config;
        /// <summary>
        /// One generator is shared by identification rolls, crowd recognition rolls and patrol
        /// spawn placement.
        /// </summary>
        private readonly Random _rng = new Random();

        /// <summary>
        /// Seconds counted toward the next patrol spawn attempt. It only grows while patrols are
        /// allowed, and it resets after every attempt, whether or not a car is created.
        /// </summary>
        private float _patrolSpawnTimer;
        /// <summary>
        /// Game.GameTime stamps in milliseconds for each throttled check. Because they start at
        /// zero, every check runs on the first Update.
        /// </summary>
        private int _lastCopCheckMs;
        private int _lastForensicsCheckMs;
        private int _lastSurroundingCheckMs;
        private int _lastCrowdRecognitionMs;
        /// <summary>
        /// Set by PauseForMission so the next Update rebuilds zone blips. It also keeps a repeated
        /// pause from releasing patrols a second time.
        /// </summary>
        private bool _missionPausedBlipsRemoved;

        public HeatState State { get; } = new HeatState();
        /// <summary>
        /// Patrol entities spawned here and held until they are pruned or released. Peds and
        /// vehicles are tracked apart because either can die or drift away on its own.
        /// </summary>
        private readonly List<Vehicle> _patrolVehicles = new List<Vehicle>();
        private readonly List<Ped> _patrolPeds = new List<Ped>();

        public HeatManager(ModConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Stars are clamped to 1–5, and the state level only rises. The duration for the resulting
        /// level replaces the initial and remaining times only where it is longer, capped at the
        /// configured maximum. Example: the state is at 3 stars with 40 s left and a 1-star crime
        /// arrives. The level stays at 3, and remaining is refilled to the 3-star duration because
        /// that exceeds 40 s.
        /// </summary>
        public void ActivateOrEscalateHeat(int stars, Vector3 crimeScenePos, bool idConfirmed, bool playerWasMasked, bool hasBodiesOrCasings, bool hasVehicleTrace, bool recordedByCctv, int witnessCount = 0)
        {
            int clampedStars = ClampStars(stars);
            int previousStars = State.HeatStars;

            State.IsActive = true;
            State.HeatStars = Math.Max(State.HeatStars, clampedStars);
            float duration = ComputeDurationForStars(State.HeatStars);
            // Initial and remaining are raised independently. After AddHeatTime the initial value
            // can already exceed this duration while remaining has decayed below it.
            if (duration > State.InitialDurationSeconds)
                State.InitialDurationSeconds = Math.Min(_config.MaxHeatDurationSeconds, duration);
            if (duration > State.RemainingSeconds)
                State.RemainingSeconds = Math.Min(_config.MaxHeatDurationSeconds, duration);

            // A false flag never clears a confirmation that already exists.
            if (idConfirmed)
                State.IdStatus = IdentificationStatus.Confirmed;

            // The scene stores this crime's own clamped stars, not the escalated state level, so
            // each scene keeps its own severity.
            AddOrUpdateCrimeScene(crimeScenePos, clampedStars, playerWasMasked, hasBodiesOrCasings, hasVehicleTrace, witnessCount, recordedByCctv);

            // During lockdown no zone is added and existing zone blips are removed. The cue plays
            // only if the level before this call was below five.
            if (State.IsMapWideLockdown)
            {
                ClearZoneBlipsOnly();
                if (previousStars < 5)
                {
                    PlayAudioCue("5_SEC_WARNING", "HUD_MINI_GAME_SOUNDSET");
                }
                return;
            }

            // The zone uses the escalated state level, so a minor crime committed during high heat
            // still gets the large radius.
            AddOrMergeHeatZone(crimeScenePos, State.HeatStars);
        }

        /// <summary>
        /// A zero or negative chance fails before the confirmed check, so it never refreshes the
        /// profile. If identity is already confirmed, this succeeds without a roll. NextDouble
        /// returns values in [0,1), so a chance of 1 or more always succeeds and a chance of 0.3
        /// succeeds about three times in ten. Both success paths record the player's current
        /// appearance.
        /// </summary>
        public bool TryRollIdentification(float chance, PlayerProfileTracker profile, Ped playerPed)
        {
            if (chance <= 0f)
                return false;

            if (State.IdStatus == IdentificationStatus.Confirmed)
            {
                RefreshKnownProfile(profile, playerPed);
                return true;
            }

            if (_rng.NextDouble() > chance)
                return false;

            State.IdStatus = IdentificationStatus.Confirmed;
            RefreshKnownProfile(profile, playerPed);
            return true;
        }

        /// <summary>
        /// Ignored while heat is inactive or when the amount is not positive. Example: max 600,
        /// remaining 580, add 50 gives 600. If initial was 500 it is raised to 600, so after the
        /// call remaining never exceeds initial.
        /// </summary>
        public void AddHeatTime(float additionalSeconds)
        {
            if (!State.IsActive || additionalSeconds <= 0f)
                return;

            State.RemainingSeconds = Math.Min(_config.MaxHeatDurationSeconds, State.RemainingSeconds + additionalSeconds);
            if (State.RemainingSeconds > State.InitialDurationSeconds)
                State.InitialDurationSeconds = State.RemainingSeconds;
        }

        public void ConfirmIdentification(PlayerProfileTracker profile, Ped playerPed)
        {
            State.IdStatus = IdentificationStatus.Confirmed;
            RefreshKnownProfile(profile, playerPed);
        }

        /// <summary>
        /// Unlike escalation, this can lower the level. Zones get the new stars, their matching
        /// radius and fresh blips only when blips are enabled and no lockdown is active. Otherwise
        /// the zones keep their old stars and radius.
        /// </summary>
        public void SetHeatStarsFromTrainer(int stars)
        {
            if (!State.IsActive)
                return;

            int clamped = ClampStars(stars);
            State.HeatStars = clamped;

            if (!State.IsMapWideLockdown && State.Zones.Count > 0 && _config.ShowHeatZoneBlip)
            {
                for (int i = 0; i < State.Zones.Count; i++)
                {
                    State.Zones[i].Stars = clamped;
                    State.Zones[i].Radius = GetRadiusForStars(clamped);
                    CreateZoneBlips(State.Zones[i]);
                }
            }
            else if (State.IsMapWideLockdown)
            {
                ClearZoneBlipsOnly();
            }
        }

        /// <summary>
        /// Returns None without acting when heat is inactive, the player ped is gone or the cache
        /// is missing. The steps run in a fixed order: restore blips, rebuild identification, run
        /// the surrounding and forensics checks, set exposure, handle a vanilla pursuit (which
        /// skips the rest), then crowd recognition, cooling, patrols and the patrol sighting check.
        /// </summary>
        public HeatUpdateResult Update(
            float dt,
            Ped playerPed,
            bool isInActiveVanillaPursuit,
            PlayerProfileTracker profile,
            WitnessScanner scanner,
            WorldScanCache cache)
        {
            if (!State.IsActive || playerPed == null || !playerPed.Exists() || cache == null)
                return HeatUpdateResult.None;

            if (_missionPausedBlipsRemoved)
                RestoreBlipsAfterMission();

            // Identification is recomputed on every call. As soon as no trace matches, status
            // drops back to Unknown, overriding any confirmation set earlier by a crime, a roll or
            // ConfirmIdentification.
            PoliceEvidenceFlags activeTraces = profile.EvaluateActiveMatchingTraces(playerPed, out bool inHotVehicle);
            State.ActiveMatchingTraces = activeTraces;
            State.ActiveMatchingTraceCount = PlayerProfileTracker.CountFlags(activeTraces);
            State.IdStatus = activeTraces == PoliceEvidenceFlags.None
                ? IdentificationStatus.Unknown
                : IdentificationStatus.Confirmed;

            int now = Game.GameTime;

            // The surrounding check runs at most every 250 ms and the forensics pass at most every
            // 2500 ms. Each stamp is taken before its check runs.
            if (now - _lastSurroundingCheckMs >= 250)
            {
                _lastSurroundingCheckMs = now;
                State.CopsNearbyOrSurrounding = AreCopsSurrounding(playerPed, cache);
            }

            if (now - _lastForensicsCheckMs >= 2500)
            {
                _lastForensicsCheckMs = now;
                UpdateCrimeSceneForensics(now, profile, playerPed);
            }

            bool insideZone = IsPlayerInsideAnyZone(playerPed.Position);
            State.PlayerInsideAnyZone = insideZone;
            int nearbyCivilians = CountNearbyCivilians(playerPed, 25f, cache);
            // Example: outside every zone, no cops close, and two civilians within 25 m still
            // counts as exposed. One civilian does not.
            State.PlayerExposedInPublic = insideZone || State.CopsNearbyOrSurrounding || nearbyCivilians >= 2;

            // While a vanilla pursuit runs, stars are pulled up to the wanted level but never
            // down. Remaining time is held at or above the baseline for that level, so the
            // countdown cannot expire. Both cooling flags are cleared, and the early return skips
            // decay, patrols and recognition.
            if (isInActiveVanillaPursuit)
            {
                int vanillaWanted = Game.Player.WantedLevel;
                if (vanillaWanted > State.HeatStars)
                {
                    State.HeatStars = ClampStars(vanillaWanted);
                    if (State.IsMapWideLockdown)
                        ClearZoneBlipsOnly();
                }

                float baseline = ComputeDurationForStars(State.HeatStars);
                if (State.RemainingSeconds < baseline)
                    State.RemainingSeconds = Math.Min(_config.MaxHeatDurationSeconds, baseline);
                State.IsCoolingPausedByCrowd = false;
                State.IsDisguisedDecayBoost = false;
                return HeatUpdateResult.None;
            }

            Ped eyewitnessToOfferBolo = null;
            // An interval of zero makes the crowd poll run on every Update where a visual trace
            // matches.
            int crowdPollMs = (int)(_config.PublicBoloIntervalSeconds * 1000f);

            if (State.HasVisualTraceMatch && now - _lastCrowdRecognitionMs >= crowdPollMs)
            {
                _lastCrowdRecognitionMs = now;

                int visualFlags = PlayerProfileTracker.CountVisualFlags(activeTraces);
                // Two matching visual flags give 0.35, one gives 0.12, and any other count gives
                // 0.6. Example: one flag with 5 civilians within 25 m gives 0.12 + 0.15 = 0.27. If
                // the recognizer is in a car, that is then multiplied by the city or highway
                // chance.
                float crowdChance = visualFlags == 2 ? 0.35f
                    : visualFlags == 1 ? 0.12f
                    : 0.6f;

                if (nearbyCivilians >= 4)
                    crowdChance += 0.15f;
                // The 0.85 cap is applied before the vehicle multiplier.
                crowdChance = Math.Min(0.85f, crowdChance);

                var recognizer = FindRecognizingCivilian(playerPed, cache, scanner);
                if (recognizer != null)
                {
                    if (recognizer.IsInVehicle())
                    {
                        float vehicleWitnessChance = cache.IsPlayerOnHighway
                            ? _config.VehicleWitnessHighwayChance
                            : _config.VehicleWitnessCityChance;
                        crowdChance *= vehicleWitnessChance;
                    }

                    // The eyewitness is only handed to the caller through the result. No state
                    // changes here, and the result is dropped if a patrol spots the player later
                    // in this Update.
                    if (_rng.NextDouble() <= crowdChance)
                        eyewitnessToOfferBolo = recognizer;
                }
            }

            // The crowd test counts civilians within the fixed 25 m radius against the configured
            // threshold.
            bool huntedByCrowd = nearbyCivilians >= _config.CrowdPedThreshold;

            // Only a crowd that can match the player's visual traces pauses cooling.
            if (huntedByCrowd && State.HasVisualTraceMatch)
            {
                State.IsCoolingPausedByCrowd = true;
                State.IsDisguisedDecayBoost = false;
            }
            else
            {
                State.IsCoolingPausedByCrowd = false;

                float decayMultiplier = 1f;
                // Being inside a zone blocks the disguised boost only outside lockdown, because
                // during lockdown zones have no effect here.
                bool heatLockedToPlayerZone = insideZone && !State.IsMapWideLockdown;
                bool blocksDisguisedDecay = heatLockedToPlayerZone || huntedByCrowd;
                // The boost needs no blocker and no matching trace at all. Example: multiplier 3
                // and dt 0.016 remove 0.048 s per frame instead of 0.016 s.
                if (!blocksDisguisedDecay && activeTraces == PoliceEvidenceFlags.None)
                {
                    decayMultiplier = _config.DisguisedDecayMultiplier;
                    State.IsDisguisedDecayBoost = true;
                }
                else
                {
                    State.IsDisguisedDecayBoost = false;
                }

                State.RemainingSeconds -= dt * decayMultiplier;

                // On expiry the cue plays and ClearAll resets the state and releases the patrols,
                // so nothing after this point runs.
                if (State.RemainingSeconds <= 0f)
                {
                    PlayAudioCue("Goal_Reached", "DLC_HEIST_HACKING_SNAKE_SOUNDS");

                    ClearAll();
                    return HeatUpdateResult.None;
                }
            }

            // Patrols are still managed while cooling is paused by a crowd.
            UpdatePatrols(dt, playerPed, insideZone);

            // Every 200 ms the patrol sighting check runs. A sighting refreshes the recorded
            // appearance and reports the current stars with no eyewitness.
            if (now - _lastCopCheckMs >= 200)
            {
                _lastCopCheckMs = now;
                if (IsPlayerRecognizedByPatrol(playerPed, inHotVehicle, insideZone, cache))
                {
                    RefreshKnownProfile(profile, playerPed);
                    return new HeatUpdateResult(State.HeatStars, null);
                }
            }

            return new HeatUpdateResult(escalateToPursuitStars: 0, eyewitnessToOfferBolo);
        }

        /// <summary>
        /// Only the first call while paused acts. Zones, scenes and the countdown stay in place, so
        /// the heat resumes when Update next runs.
        /// </summary>
        public void PauseForMission()
        {
            if (!State.IsActive)
                return;

            if (!_missionPausedBlipsRemoved)
            {
                ClearZoneBlipsOnly();
                ReleaseAllPatrols();
                _missionPausedBlipsRemoved = true;
            }
        }

        /// <summary>
        /// Also clears the pause flag, so the next activation does not try to restore blips for
        /// zones that no longer exist.
        /// </summary>
        public void ClearAll()
        {
            State.Reset();
            ReleaseAllPatrols();
            _patrolSpawnTimer = 0f;
            _missionPausedBlipsRemoved = false;
        }

        /// <summary>
        /// The flag is cleared before the early return, so this runs once per pause even when no
        /// blips can be rebuilt.
        /// </summary>
        private void RestoreBlipsAfterMission()
        {
            _missionPausedBlipsRemoved = false;
            if (!State.IsActive || State.IsMapWideLockdown || !_config.ShowHeatZoneBlip)
                return;

            for (int i = 0; i < State.Zones.Count; i++)
                CreateZoneBlips(State.Zones[i]);
        }

        /// <summary>
        /// Stars outside 2–5 use the 1-star base. The result is the base clamped to at least 30 s
        /// and at most the maximum. Example: a base of 20 gives 30, and a base of 900 with a
        /// maximum of 600 gives 600. Because Min is applied last, a maximum below 30 wins over the
        /// 30 s floor.
        /// </summary>
        private float ComputeDurationForStars(int stars)
        {
            float baseSeconds;
            switch (stars)
            {
                case 5: baseSeconds = _config.HeatBaseSeconds5Star; break;
                case 4: baseSeconds = _config.HeatBaseSeconds4Star; break;
                case 3: baseSeconds = _config.HeatBaseSeconds3Star; break;
                case 2: baseSeconds = _config.HeatBaseSeconds2Star; break;
                default: baseSeconds = _config.HeatBaseSeconds1Star; break;
            }

            return Math.Min(_config.MaxHeatDurationSeconds, Math.Max(30f, baseSeconds));
        }

        /// <summary>
        /// Four, five or any other value use the 4-star radius.
        /// </summary>
        private float GetRadiusForStars(int stars)
        {
            switch (stars)
            {
                case 1: return _config.HeatRadius1Star;
                case 2: return _config.HeatRadius2Star;
                case 3: return _config.HeatRadius3Star;
                default: return _config.HeatRadius4Star;
            }
        }

        /// <summary>
        /// The first scene within 50 m absorbs the crime. Severity takes the higher value, evidence
        /// flags are OR-ed, witness counts add up, and the masked flag stays true only if every
        /// merged crime was masked.
        /// </summary>
        private void AddOrUpdateCrimeScene(Vector3 pos, int stars, bool playerWasMasked, bool hasBodiesOrCasings, bool hasVehicleTrace, int witnessCount, bool recordedByCctv)
        {
            const float mergeRadius = 50f;
            const float mergeRadiusSq = mergeRadius * mergeRadius;

            for (int i = 0; i < State.CrimeScenes.Count; i++)
            {
                var c = State.CrimeScenes[i];
                if (c.Position.DistanceToSquared(pos) <= mergeRadiusSq)
                {
                    c.SeverityStars = Math.Max(c.SeverityStars, stars);
                    c.HasBodiesOrCasings |= hasBodiesOrCasings;
                    c.HasVehicleTrace |= hasVehicleTrace;
                    c.WitnessCount += witnessCount;
                    c.RecordedByCctv |= recordedByCctv;
                    if (!playerWasMasked)
                        c.PlayerWasMasked = false;
                    return;
                }
            }

            // Scenes are appended in order, so index 0 is the oldest. At eight scenes it is
            // dropped to make room.
            if (State.CrimeScenes.Count >= 8)
                State.CrimeScenes.RemoveAt(0);

            State.CrimeScenes.Add(new CrimeSceneRecord(
                pos,
                Game.GameTime,
                stars,
                playerWasMasked,
                hasBodiesOrCasings,
                hasVehicleTrace,
                witnessCount,
                recordedByCctv));
        }

        /// <summary>
        /// A crime within 150 m of an existing zone centre grows that zone to the larger stars and
        /// radius, and its blips are rebuilt. The centre itself does not move.
        /// </summary>
        private void AddOrMergeHeatZone(Vector3 center, int stars)
        {
            const float mergeRadius = 150f;
            const float mergeRadiusSq = mergeRadius * mergeRadius;

            float radius = GetRadiusForStars(stars);

            for (int i = 0; i < State.Zones.Count; i++)
            {
                var zone = State.Zones[i];
                if (zone.Center.DistanceToSquared(center) <= mergeRadiusSq)
                {
                    zone.Stars = Math.Max(zone.Stars, stars);
                    zone.Radius = Math.Max(zone.Radius, radius);
                    zone.DeleteBlips();
                    if (_config.ShowHeatZoneBlip)
                        CreateZoneBlips(zone);
                    return;
                }
            }

            // At four zones the oldest is evicted. Its blips are deleted before removal so no map
            // marker is left without an owner.
            if (State.Zones.Count >= 4)
            {
                State.Zones[0].DeleteBlips();
                State.Zones.RemoveAt(0);
            }

            var newZone = new HeatZone
            {
                Center = center,
                Radius = radius,
                Stars = stars
            };

            if (_config.ShowHeatZoneBlip)
                CreateZoneBlips(newZone);

            State.Zones.Add(newZone);
        }

        /// <summary>
        /// Existing blips are deleted first, so calling this again replaces rather than duplicates
        /// them. Each of the two blips is stored only if it was created, so a zone may end up
        /// holding just one.
        /// </summary>
        private static void CreateZoneBlips(HeatZone zone)
        {
            zone.DeleteBlips();

            Blip radiusBlip = World.CreateBlip(zone.Center, zone.Radius);
            if (radiusBlip != null && radiusBlip.Exists())
            {
                // The radius area stays visible at any distance, while the centre icon below is
                // short-range.
                radiusBlip.IsShortRange = false;
                Function.Call(Hash.SET_BLIP_HIGH_DETAIL, radiusBlip.Handle, true);
                Function.Call(Hash.SET_BLIP_DISPLAY, radiusBlip.Handle, 4);
                Function.Call(Hash.SET_BLIP_ALPHA, radiusBlip.Handle, 75);
                Function.Call(Hash.SET_BLIP_COLOUR, radiusBlip.Handle, 1);
                zone.ZoneBlip = radiusBlip;
            }

            Blip centerBlip = World.CreateBlip(zone.Center);
            if (centerBlip != null && centerBlip.Exists())
            {
                centerBlip.Sprite = BlipSprite.PoliceStation;
                centerBlip.Scale = 0.75f;
                centerBlip.IsShortRange = true;
                centerBlip.Name = "Active Heat Zone";
                Function.Call(Hash.SET_BLIP_COLOUR, centerBlip.Handle, 1);
                zone.CenterBlip = centerBlip;
            }
        }

        private void ClearZoneBlipsOnly()
        {
            for (int i = 0; i < State.Zones.Count; i++)
                State.Zones[i].DeleteBlips();
        }

        /// <summary>
        /// Skipped entirely while identity is confirmed.
        /// </summary>
        private void UpdateCrimeSceneForensics(int nowMs, PlayerProfileTracker profile, Ped playerPed)
        {
            if (State.IdStatus == IdentificationStatus.Confirmed)
                return;

            for (int i = 0; i < State.CrimeScenes.Count; i++)
            {
                var scene = State.CrimeScenes[i];
                if (scene.ForensicsExamined)
                    continue;

                // A scene is examined once police are within 28 m of it or 35 s have passed since
                // it was recorded, whichever comes first.
                bool policeOnScene = HasPoliceNearPoint(scene.Position, 28f);
                bool examinationGraceElapsed = nowMs - scene.CreatedAtMs >= 35000;

                if (!policeOnScene && !examinationGraceElapsed)
                    continue;

                // The examined flag is set before the roll, so each scene gets exactly one roll
                // even when it fails.
                scene.ForensicsExamined = true;
                float chance = scene.ComputeEvidenceIdChance(_config);
                if (TryRollIdentification(chance, profile, playerPed))
                {
                    PlayAudioCue("Highlight_Move", "DLC_HEIST_PLANNING_BOARD_SOUNDS");
                    // Stops at the first success. Identity is now confirmed, so the remaining
                    // scenes would be skipped on the next pass anyway.
                    break;
                }
            }
        }

        /// <summary>
        /// Dead or distant patrols are pruned before any spawn decision, so the vehicle cap below
        /// counts only live, nearby cars.
        /// </summary>
        private void UpdatePatrols(float dt, Ped playerPed, bool insideZone)
        {
            PruneDeadOrDistantPatrols(playerPed.Position);

            // Two thresholds apply. Beyond 280 m past every zone edge, all patrols are released.
            // New spawns need the player inside a zone, within 100 m of one, or a lockdown.
            // Between 100 m and 280 m, existing patrols stay but none spawn and the timer does not
            // advance.
            const float patrolActivationRadius = 280f;
            if (!State.IsMapWideLockdown && !IsNearAnyZone(playerPed.Position, patrolActivationRadius))
            {
                if (_patrolVehicles.Count > 0 || _patrolPeds.Count > 0)
                    ReleaseAllPatrols();
                return;
            }

            if (_config.MaxHeatPatrolVehicles <= 0)
                return;

            bool allowPatrols = State.IsMapWideLockdown || insideZone || IsNearAnyZone(playerPed.Position, 100f);
            if (!allowPatrols)
                return;

            _patrolSpawnTimer += dt;
            if (_patrolSpawnTimer < _config.PatrolSpawnIntervalSeconds)
                return;

            _patrolSpawnTimer = 0f;

            // The cap is checked after the timer reset, so at the cap the full interval must pass
            // again before the next try.
            if (_patrolVehicles.Count >= _config.MaxHeatPatrolVehicles)
                return;

            TrySpawnHeatPatrol(playerPed.Position);
        }

        /// <summary>
        /// Picks a random point 105–140 m from the player and snaps it to the closest road node. A
        /// node closer than 60 m is rejected. Any failure simply waits for the next spawn interval.
        /// </summary>
        private void TrySpawnHeatPatrol(Vector3 playerPos)
        {
            double angle = _rng.NextDouble() * Math.PI * 2.0;
            float dist = 105f + (float)(_rng.NextDouble() * 35.0);
            Vector3 approx = playerPos + new Vector3((float)Math.Cos(angle) * dist, (float)Math.Sin(angle) * dist, 0f);

            OutputArgument nodePosOut = new OutputArgument();
            OutputArgument nodeHeadingOut = new OutputArgument();
            if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING, approx.X, approx.Y, approx.Z, nodePosOut, nodeHeadingOut, 1, 3.0f, 0))
                return;

            Vector3 spawnPos = nodePosOut.GetResult<Vector3>();
            float spawnHeading = nodeHeadingOut.GetResult<float>();
            if (spawnPos.DistanceToSquared(playerPos) < 60f * 60f)
                return;

            bool useLockdownCarbine = false;
            Model vehModel;
            Model pedModel;

            if (State.IsMapWideLockdown)
            {
                // In lockdown the type alternates by the parity of the current vehicle count: an
                // even count gives the first pair, an odd count gives the second.
                bool military = (_patrolVehicles.Count % 2) != 0;
                vehModel = military ? new Model(VehicleHash.Crusader) : new Model(VehicleHash.FBI2);
                pedModel = military ? new Model(PedHash.Marine03SMY) : new Model(PedHash.Swat01SMY);
                useLockdownCarbine = true;
            }
            else if (State.HeatStars >= 3)
            {
                vehModel = new Model(VehicleHash.Police3);
                pedModel = new Model(PedHash.Cop01SMY);
            }
            else
            {
                vehModel = new Model(VehicleHash.Police);
                pedModel = new Model(PedHash.Cop01SMY);
            }

            if (!vehModel.IsValid || !pedModel.IsValid)
                return;

            // Request is not waited on. If a model is not yet loaded the attempt ends here, and a
            // later interval retries once loading has finished.
            if (!vehModel.IsLoaded) vehModel.Request();
            if (!pedModel.IsLoaded) pedModel.Request();
            if (!vehModel.IsLoaded || !pedModel.IsLoaded)
                return;

            Vehicle patrolVehicle = World.CreateVehicle(vehModel, spawnPos, spawnHeading);
            vehModel.MarkAsNoLongerNeeded();
            if (patrolVehicle == null || !patrolVehicle.Exists())
            {
                pedModel.MarkAsNoLongerNeeded();
                return;
            }

            // The vehicle is registered before its crew is created, so it is tracked and pruned
            // even if no ped is seated.
            patrolVehicle.IsSirenActive = State.IsMapWideLockdown;
            _patrolVehicles.Add(patrolVehicle);

            // Outside lockdown the car drives to the zone centre nearest the player rather than to
            // the player.
            Vector3 target = State.IsMapWideLockdown ? playerPos : GetNearestZoneCenter(playerPos);

            Ped driver = patrolVehicle.CreatePedOnSeat(VehicleSeat.Driver, pedModel);
            Ped passenger = patrolVehicle.CreatePedOnSeat(VehicleSeat.Passenger, pedModel);
            pedModel.MarkAsNoLongerNeeded();

            ConfigurePatrolPed(driver, useLockdownCarbine);
            ConfigurePatrolPed(passenger, useLockdownCarbine);

            // Only the driver gets a task; the passenger rides along.
            if (driver != null && driver.Exists())
                driver.Task.DriveTo(patrolVehicle, target, 15f, 18f, DrivingStyle.Normal);
        }

        /// <summary>
        /// Peds that failed to spawn are never added, so the ped list holds only entities that
        /// existed at creation.
        /// </summary>
        private void ConfigurePatrolPed(Ped ped, bool armWithRifle)
        {
            if (ped == null || !ped.Exists())
                return;

            Function.Call(Hash.SET_PED_AS_COP, ped.Handle, true);
            if (armWithRifle)
                ped.Weapons.Give(WeaponHash.CarbineRifle, 120, equipNow: true, isAmmoLoaded: true);

            _patrolPeds.Add(ped);
        }

        /// <summary>
        /// Both loops run backwards so that RemoveAt does not skip the next element. Distance is
        /// measured from the player, not from any zone. Vehicles have their siren turned off before
        /// release.
        /// </summary>
        private void PruneDeadOrDistantPatrols(Vector3 playerPos)
        {
            const float despawnDist = 280f;
            float despawnDistSq = despawnDist * despawnDist;

            for (int i = _patrolPeds.Count - 1; i >= 0; i--)
            {
                var ped = _patrolPeds[i];
                if (ped == null || !ped.Exists() || ped.IsDead || ped.Position.DistanceToSquared(playerPos) > despawnDistSq)
                {
                    if (ped != null && ped.Exists())
                        ped.MarkAsNoLongerNeeded();
                    _patrolPeds.RemoveAt(i);
                }
            }

            for (int i = _patrolVehicles.Count - 1; i >= 0; i--)
            {
                var veh = _patrolVehicles[i];
                if (veh == null || !veh.Exists() || veh.IsDead || veh.Position.DistanceToSquared(playerPos) > despawnDistSq)
                {
                    if (veh != null && veh.Exists())
                    {
                        veh.IsSirenActive = false;
                        veh.MarkAsNoLongerNeeded();
                    }
                    _patrolVehicles.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Unlike pruning, this releases every tracked patrol regardless of its state or distance.
        /// </summary>
        private void ReleaseAllPatrols()
        {
            for (int i = 0; i < _patrolPeds.Count; i++)
            {
                var ped = _patrolPeds[i];
                if (ped != null && ped.Exists())
                    ped.MarkAsNoLongerNeeded();
            }
            _patrolPeds.Clear();

            for (int i = 0; i < _patrolVehicles.Count; i++)
            {
                var veh = _patrolVehicles[i];
                if (veh != null && veh.Exists())
                {
                    veh.IsSirenActive = false;
                    veh.MarkAsNoLongerNeeded();
                }
            }
            _patrolVehicles.Clear();
        }

        /// <summary>
        /// Picks the spotting radii first. Outside lockdown and outside zones, no matching trace
        /// means no sighting. A hot vehicle uses the config radii; on foot the radius is 26 m with
        /// two or more visual flags, otherwise 14 m, with an 8 m close radius. With no trace inside
        /// a zone or in lockdown, the config radii are scaled by the disguise multiplier and
        /// floored at 10 m and 4 m.
        /// </summary>
        private bool IsPlayerRecognizedByPatrol(Ped playerPed, bool inHotVehicle, bool insideZone, WorldScanCache cache)
        {
            float spotRadius;
            float closeSpotRadius;
            if (!State.IsMapWideLockdown && !insideZone)
            {
                if (State.ActiveMatchingTraces == PoliceEvidenceFlags.None)
                    return false;

                if (inHotVehicle)
                {
                    spotRadius = _config.CopSpotRadius;
                    closeSpotRadius = _config.CopCloseSpotRadius;
                }
                else
                {
                    spotRadius = PlayerProfileTracker.CountVisualFlags(State.ActiveMatchingTraces) >= 2 ? 26f : 14f;
                    closeSpotRadius = 8f;
                }
            }
            else if (State.ActiveMatchingTraces != PoliceEvidenceFlags.None)
            {
                spotRadius = _config.CopSpotRadius;
                closeSpotRadius = _config.CopCloseSpotRadius;
            }
            else
            {
                spotRadius = Math.Max(10f, _config.CopSpotRadius * _config.DisguisedCopSpotMultiplier);
                closeSpotRadius = Math.Max(4f, _config.CopCloseSpotRadius * _config.DisguisedCopSpotMultiplier);
            }

            // During lockdown the spot radius grows by 10 m when the player is in a hot vehicle or
            // unmasked.
            if (State.IsMapWideLockdown && (inHotVehicle || !PlayerProfileTracker.IsPlayerMasked(playerPed)))
                spotRadius += 10f;

            IReadOnlyList<Ped> cops = cache.NearbyCops;
            if (cops.Count == 0)
                return false;

            Vector3 playerPos = playerPed.Position;
            float spotR2 = spotRadius * spotRadius;
            float closeR2 = closeSpotRadius * closeSpotRadius;
            for (int i = 0; i < cops.Count; i++)
            {
                var cop = cops[i];
                // Dead, injured or ragdolled cops cannot spot the player.
                if (cop == null || !cop.Exists() || cop.IsDead || cop.IsInjured || cop.IsRagdoll)
                    continue;

                float distSq = cop.Position.DistanceToSquared(playerPos);
                if (distSq > spotR2)
                    continue;

                // Line of sight is tried from the cop first, then from the cop's vehicle.
                bool hasLos = WitnessScanner.HasClearLos(cop, playerPed);

                Vehicle vehicle = cop.IsInVehicle() ? cop.CurrentVehicle : null;
                if (!hasLos && vehicle != null && vehicle.Exists())
                    hasLos = Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, vehicle.Handle, playerPed.Handle, 17);

                if (!hasLos)
                    continue;

                // The vision test uses the cop's own cone, then falls back to the vehicle's
                // forward direction. The near-zero length guard avoids dividing by zero when the
                // player is at the vehicle's position.
                bool rearCheck = WitnessScanner.IsWithinVisionCone(cop, playerPos, _config.CopVisionDotThreshold);
                if (!rearCheck && vehicle != null && vehicle.Exists())
                {
                    Vector3 toPlayer = playerPos - vehicle.Position;
                    float len2 = toPlayer.LengthSquared();
                    if (len2 > 0.0001f)
                    {
                        toPlayer /= (float)Math.Sqrt(len2);
                        rearCheck = Vector3.Dot(vehicle.ForwardVector, toPlayer) > _config.CopVisionDotThreshold;
                    }
                }

                // Within the close radius a cop spots the player even when facing away, but line
                // of sight is still required.
                if (distSq <= closeR2 || rearCheck)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A single live cop within the configured radius is enough; the players position relative
        /// to several cops is never checked.
        /// </summary>
        private bool AreCopsSurrounding(Ped playerPed, WorldScanCache cache)
        {
            IReadOnlyList<Ped> cops = cache.NearbyCops;
            if (cops.Count == 0)
                return false;

            Vector3 playerPos = playerPed.Position;
            float radiusSq = _config.CopsSurroundingRadius * _config.CopsSurroundingRadius;
            for (int i = 0; i < cops.Count; i++)
            {
                var cop = cops[i];
                if (cop == null || !cop.Exists() || cop.IsDead)
                    continue;

                if (cop.Position.DistanceToSquared(playerPos) <= radiusSq)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Queries the world around the scene position directly rather than using the
        /// player-centred cache.
        /// </summary>
        private static bool HasPoliceNearPoint(Vector3 pos, float radius)
        {
            Ped[] peds = World.GetNearbyPeds(pos, radius);
            if (peds == null)
                return false;

            for (int i = 0; i < peds.Length; i++)
            {
                var ped = peds[i];
                if (ped == null || !ped.Exists() || ped.IsDead)
                    continue;

                if (WitnessScanner.IsPolicePed(ped))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts only living human peds within the given radius of the player.
        /// </summary>
        private static int CountNearbyCivilians(Ped playerPed, float radius, WorldScanCache cache)
        {
            IReadOnlyList<Ped> civilians = cache.NearbyCivilians;
            if (civilians.Count == 0)
                return 0;

            Vector3 pos = playerPed.Position;
            float r2 = radius * radius;
            int count = 0;
            for (int i = 0; i < civilians.Count; i++)
            {
                var ped = civilians[i];
                if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsHuman)
                    continue;
                if (ped.Position.DistanceToSquared(pos) <= r2)
                    count++;
            }
            return count;
        }

        private bool IsPlayerInsideAnyZone(Vector3 pos)
        {
            for (int i = 0; i < State.Zones.Count; i++)
            {
                var zone = State.Zones[i];
                if (pos.DistanceToSquared(zone.Center) <= zone.Radius * zone.Radius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The margin is added to each zone's radius, so 100 means within 100 m of the zone edge.
        /// </summary>
        private bool IsNearAnyZone(Vector3 pos, float extraMargin)
        {
            for (int i = 0; i < State.Zones.Count; i++)
            {
                var zone = State.Zones[i];
                float r = zone.Radius + extraMargin;
                if (pos.DistanceToSquared(zone.Center) <= r * r)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// With no zones, the given position is returned unchanged.
        /// </summary>
        private Vector3 GetNearestZoneCenter(Vector3 pos)
        {
            if (State.Zones.Count == 0)
                return pos;

            Vector3 best = State.Zones[0].Center;
            float bestDist = pos.DistanceToSquared(best);
            for (int i = 1; i < State.Zones.Count; i++)
            {
                float d = pos.DistanceToSquared(State.Zones[i].Center);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = State.Zones[i].Center;
                }
            }
            return best;
        }

        /// <summary>
        /// The nearest on-foot witness always wins over any witness in a vehicle, whatever their
        /// distances. Distance and ranking are checked before line of sight and vision, so those
        /// costlier tests run only for peds that would improve a current best. Peds the scanner
        /// reports as silenced never count.
        /// </summary>
        private Ped FindRecognizingCivilian(Ped playerPed, WorldScanCache cache, WitnessScanner scanner)
        {
            IReadOnlyList<Ped> civilians = cache.NearbyCivilians;
            if (civilians.Count == 0)
                return null;

            Vector3 pos = playerPed.Position;
            float r2 = _config.PublicBoloRecognitionRadius * _config.PublicBoloRecognitionRadius;

            Ped bestOnFoot = null;
            float bestOnFootDistSq = float.MaxValue;
            Ped bestInCar = null;
            float bestInCarDistSq = float.MaxValue;
            for (int i = 0; i < civilians.Count; i++)
            {
                var ped = civilians[i];
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInjured || ped.IsRagdoll || ped.IsBeingStunned || !ped.IsHuman)
                    continue;
                if (scanner.IsSilenced(ped))
                    continue;

                float distSq = ped.Position.DistanceToSquared(pos);
                if (distSq > r2)
                    continue;

                bool inVehicle = ped.IsInVehicle();
                if (inVehicle)
                {
                    Vehicle carriedBy = ped.CurrentVehicle;
                    // A witness in a destroyed or missing vehicle is ignored.
                    if (carriedBy == null || !carriedBy.Exists() || carriedBy.IsDead)
                        continue;
                    if (distSq >= bestInCarDistSq)
                        continue;
                }
                else if (distSq >= bestOnFootDistSq)
                {
                    continue;
                }

                if (!WitnessScanner.HasClearLos(ped, playerPed))
                    continue;
                if (!WitnessScanner.IsWithinVisionCone(ped, pos, _config.VisionConeDotThreshold))
                    continue;

                if (inVehicle)
                {
                    bestInCar = ped;
                    bestInCarDistSq = distSq;
                }
                else
                {
                    bestOnFoot = ped;
                    bestOnFootDistSq = distSq;
                }
            }

            return bestOnFoot ?? bestInCar;
        }

        private static void RefreshKnownProfile(PlayerProfileTracker profile, Ped playerPed)
        {
            // Missing profile or player ped makes this a no-op, so callers need no guard of their
            // own.
            if (profile == null || playerPed == null || !playerPed.Exists())
                return;

            profile.RecordKnownAppearance(playerPed, includeVehicle: true);
        }

        private static int ClampStars(int stars)
        {
            if (stars < 1) return 1;
            if (stars > 5) return 5;
            return stars;
        }

        /// <summary>
        /// Every cue in this class goes through here, so disabling audio cues in the config
        /// silences all of them.
        /// </summary>
        private void PlayAudioCue(string soundName, string soundSet)
        {
            if (!_config.EnableAudioCues)
                return;

            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, soundName, soundSet, true);
        }
    }
}
