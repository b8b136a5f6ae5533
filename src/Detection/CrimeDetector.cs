/*
 * Turns per-frame game state into at most one crime event per update. Update runs a fixed set of
 * detectors, and each one returns either null or a CrimeEvent built through TryCreateDebounced.
 * PickHigherPriority keeps the event with more stars and breaks ties by the larger radius.
 * Explosion and kill scans are throttled to 150 ms and 250 ms, while gunfire, carjacking, melee,
 * reckless driving and brandishing are checked on every call. The detectors keep handle sets, a
 * rolling queue of kill times, vehicle-speed tracking and debounce stamps across calls, and Reset
 * clears all of them. CollectHeatDamageSeconds is a separately throttled entry point that returns
 * heat seconds instead of events.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Models;

namespace GTAVI_DynamicDispatch.Detection
{
    /// <summary>
    /// Detects crimes committed by the player and reports the most severe one per update.
    /// Also accumulates heat seconds from peds and vehicles the player keeps damaging.
    /// </summary>
    public sealed class CrimeDetector
    {
        /// <summary>
        /// Supplies every radius, threshold and heat amount used below; values are read from it on
        /// each call rather than copied into fields.
        /// </summary>
        private readonly ModConfig _config;
        /// <summary>
        /// Handles of dead peds already attributed to the player by DetectHomicides, so each corpse
        /// is counted once; the set is cleared wholesale once it passes 256 entries, after which a
        /// corpse still in range can be attributed again.
        /// </summary>
        private readonly HashSet<int> _recordedKillHandles = new HashSet<int>();
        /// <summary>
        /// Game times of attributed armed kills; entries older than 20 s are dropped at the start
        /// of each homicide scan, so its count is the number of such kills in the last 20 s.
        /// </summary>
        private readonly Queue<int> _recentKillTimestampsMs = new Queue<int>();
        /// <summary>
        /// Speed from the previous reckless-driving check, paired with the handle below; a drop is
        /// only measured when the handle matches, so switching cars never reads as a crash.
        /// </summary>
        private float _lastVehicleSpeed;
        private int _lastVehicleHandle;
        /// <summary>
        /// Seconds the player has kept free-aiming a weapon on foot; it returns to zero whenever
        /// aiming stops, the player enters a vehicle, or the player is dead or missing.
        /// </summary>
        private float _brandishTimer;
        /// <summary>
        /// Stamps for the throttled scans; starting at 0 means the first call after construction or
        /// Reset runs each scan as soon as GameTime reaches the interval.
        /// </summary>
        private int _lastKillScanMs;
        private int _lastExplosionCheckMs;
        private int _lastHeatDamageScanMs;
        /// <summary>
        /// Cooldown stamp that limits solo-crash reactions to one per 4000 ms.
        /// </summary>
        private int _lastSoloCuriosityMs;

        // Per-crime debounce tracking. Keyed by CrimeType — represents the last
        // GameTime (in ms) when the given crime type was surfaced as a winner.
        // Prevents a single-frame latch from a native (e.g. IS_PLAYER_FREE_AIMING)
        // being re-emitted every frame while a dispatch handler is still busy.
        private readonly Dictionary<CrimeType, int> _lastEmitMs = new Dictionary<CrimeType, int>();

        public CrimeDetector(ModConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Returns the detector to its constructed state, so corpses, injured peds and wrecked
        /// vehicles seen before can be counted again and every debounce window starts fresh.
        /// </summary>
        public void Reset()
        {
            _recordedKillHandles.Clear();
            _recentKillTimestampsMs.Clear();
            _heatInjuredPedHandles.Clear();
            _heatKilledPedHandles.Clear();
            _heatDamagedVehicleHandles.Clear();
            _lastVehicleSpeed = 0f;
            _lastVehicleHandle = 0;
            _brandishTimer = 0f;
            _lastKillScanMs = 0;
            _lastExplosionCheckMs = 0;
            _lastHeatDamageScanMs = 0;
            _lastSoloCuriosityMs = 0;
            _lastEmitMs.Clear();
        }


        // ---------------------------------------------------------------------
        // Continuous-crime accumulator for heat (injured / killed peds, damaged vehicles).
        // ---------------------------------------------------------------------
        private readonly HashSet<int> _heatInjuredPedHandles = new HashSet<int>();
        /// <summary>
        /// Kept apart from _recordedKillHandles, so one kill both adds heat here and still produces
        /// a crime event in DetectHomicides.
        /// </summary>
        private readonly HashSet<int> _heatKilledPedHandles = new HashSet<int>();
        private readonly HashSet<int> _heatDamagedVehicleHandles = new HashSet<int>();

        /// <summary>
        /// Walks nearby peds + nearby vehicles at most every 300 ms and accumulates the
        /// configured heat seconds for each newly-killed or newly-injured ped within 55m
        /// and each newly-wrecked vehicle damaged by the player or the player's vehicle.
        /// This keeps heat riding high while the player keeps damaging bystanders / cars
        /// rather than just from a single crime "edge".
        /// </summary>
        public float CollectHeatDamageSeconds(Ped playerPed, GTAVI_DynamicDispatch.Core.WorldScanCache cache)
        {
            // A null or missing player or cache returns zero without touching the throttle stamp.
            if (playerPed == null || !playerPed.Exists() || cache == null) return 0f;

            int nowMs = Game.GameTime;
            // Calls within 300 ms of the last scan return 0, so callers must add up the returned
            // amounts rather than treat them as a running total. Example: calls at 1000, 1200 and
            // 1350 ms scan at 1000 and 1350 only.
            if (nowMs - _lastHeatDamageScanMs < 300) return 0f;
            _lastHeatDamageScanMs = nowMs;

            float accumulated = 0f;
            // Falls back to the last vehicle, so damage done with a car the player has just left
            // still counts.
            var playerVeh = playerPed.IsInVehicle() ? playerPed.CurrentVehicle : playerPed.LastVehicle;
            var playerPos = playerPed.Position;

            // ---- Peds ----
            var allPeds = cache.NearbyAllPeds;
            for (int i = 0; i < allPeds.Count; i++)
            {
                Ped ped = allPeds[i];
                if (ped == null || !ped.Exists() || !ped.IsHuman) continue;

                // Only care about peds within 55m
                if (ped.Position.DistanceToSquared(playerPos) > (55f * 55f)) continue;

                bool isDamagedByUs = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped.Handle, playerPed.Handle, true);
                bool isDamagedByVeh = playerVeh != null && playerVeh.Exists() &&
                                      Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped.Handle, playerVeh.Handle, true);

                // Peds never damaged by the player or that vehicle add nothing, even when they lie
                // dead nearby.
                if (!(isDamagedByUs || isDamagedByVeh)) continue;

                if (ped.IsDead)
                {
                    // Newly killed (not yet counted) — the kill detection handles the
                    // full-crime event; here we add the heat-only increment so the player
                    // doesn't depend on the kill branch alone to keep blues tailing them.
                    if (!_heatKilledPedHandles.Contains(ped.Handle))
                    {
                        _heatKilledPedHandles.Add(ped.Handle);
                        _heatInjuredPedHandles.Add(ped.Handle); // dead peds satisfy injured too
                        // WitnessScanner.IsPolicePed decides whether the cop or the civilian kill
                        // amount is added.
                        accumulated += WitnessScanner.IsPolicePed(ped)
                            ? _config.HeatAddCopKillSeconds
                            : _config.HeatAddCivilianKillSeconds;
                    }
                }
                else if (ped.IsInjured || ped.Health < ped.MaxHealth)
                {
                    // Injured but not dead — bump heat per ped once.
                    if (!_heatInjuredPedHandles.Contains(ped.Handle))
                    {
                        // Each ped adds the injury amount at most once. A ped wounded earlier and
                        // killed later still adds the kill amount, because the killed set is
                        // checked on its own. Example: with 2 s per injury and 10 s per kill,
                        // wounding and then killing one ped yields 2 on one scan and 10 on a later
                        // one.
                        _heatInjuredPedHandles.Add(ped.Handle);
                        accumulated += _config.HeatAddPedInjuredSeconds;
                    }
                }
            }

            // ---- Vehicles ----
            var vehs = cache.NearbyVehicles;
            for (int i = 0; i < vehs.Count; i++)
            {
                Vehicle v = vehs[i];
                if (v == null || !v.Exists()) continue;
                // Vehicles already counted are skipped before any native call.
                if (_heatDamagedVehicleHandles.Contains(v.Handle)) continue;

                bool isDamagedByUs = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, v.Handle, playerPed.Handle, true);
                // The player's own vehicle is left out of the vehicle-on-vehicle test; it can
                // still count through damage done by the player ped.
                bool isDamagedByOurVeh = playerVeh != null && playerVeh.Exists() && v.Handle != playerVeh.Handle &&
                                         Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, v.Handle, playerVeh.Handle, true);

                // A vehicle counts only once it is wrecked: dead, engine health under 200 or body
                // health under 300. Lighter damage adds nothing and leaves it eligible on later
                // scans.
                if ((isDamagedByUs || isDamagedByOurVeh) && (v.IsDead || v.EngineHealth < 200f || v.Health < 300))
                {
                    _heatDamagedVehicleHandles.Add(v.Handle);
                    accumulated += _config.HeatAddVehicleDamageSeconds;
                }
            }

            // Trim the "already counted" lists so they don't grow unbounded.
            if (_heatInjuredPedHandles.Count > 256) _heatInjuredPedHandles.Clear();
            // Each set is cleared whole once it passes 256 handles, after which the same entities
            // can add heat again if they are still nearby and damaged.
            if (_heatKilledPedHandles.Count > 256) _heatKilledPedHandles.Clear();
            if (_heatDamagedVehicleHandles.Count > 256) _heatDamagedVehicleHandles.Clear();

            return accumulated;
        }

        /// <summary>
        /// Returns null when nothing was detected. Every detector still runs after a winner is
        /// found, so each one that fires stamps its debounce time even when it loses the pick and
        /// its event is dropped.
        /// </summary>
        public CrimeEvent Update(float dt, Ped playerPed, GTAVI_DynamicDispatch.Core.WorldScanCache cache)
        {
            // Clears the brandish timer, so aiming has to build up again from zero afterwards.
            if (playerPed == null || !playerPed.Exists() || playerPed.IsDead || cache == null)
            {
                _brandishTimer = 0f;
                return null;
            }

            int nowMs = Game.GameTime;
            CrimeEvent winner = null;

            if (nowMs - _lastExplosionCheckMs >= 150)
            {
                _lastExplosionCheckMs = nowMs;
                CrimeEvent explosion = DetectExplosion(playerPed, nowMs);
                winner = PickHigherPriority(winner, explosion);
            }

            // The kill scan walks every nearby ped with up to two native calls each, so it runs at
            // most every 250 ms.
            if (nowMs - _lastKillScanMs >= 250)
            {
                _lastKillScanMs = nowMs;
                CrimeEvent homicide = DetectHomicides(playerPed, nowMs, cache);
                winner = PickHigherPriority(winner, homicide);
            }

            // On equal stars and radius the earlier event is kept, because PickHigherPriority only
            // replaces on a strictly larger radius, so the order of these calls decides exact
            // ties.
            CrimeEvent gunfire = DetectGunfire(playerPed, nowMs);
            winner = PickHigherPriority(winner, gunfire);

            CrimeEvent carjacking = DetectCarjacking(playerPed, nowMs);
            winner = PickHigherPriority(winner, carjacking);

            CrimeEvent melee = DetectMeleeAssault(playerPed, nowMs, cache);
            winner = PickHigherPriority(winner, melee);

            CrimeEvent reckless = DetectRecklessCollision(playerPed, nowMs, cache);
            winner = PickHigherPriority(winner, reckless);

            CrimeEvent brandishing = DetectBrandishing(dt, playerPed, nowMs);
            winner = PickHigherPriority(winner, brandishing);

            return winner;
        }

        private CrimeEvent DetectExplosion(Ped playerPed, int nowMs)
        {
            Vector3 pos = playerPed.Position;
            // Looks for any explosion within 45 m of the player.
            if (!Function.Call<bool>(Hash.IS_EXPLOSION_IN_SPHERE, new InputArgument[] { -1, pos.X, pos.Y, pos.Z, 45f }))
            {
                return null;
            }

            int owner = Function.Call<int>(Hash.GET_OWNER_OF_EXPLOSION_IN_SPHERE, new InputArgument[] { -1, pos.X, pos.Y, pos.Z, 45f });
            // Owner values that are non-positive or belong to another entity return null; only
            // explosions owned by the player's ped count.
            if (owner <= 0 || owner != playerPed.Handle)
            {
                return null;
            }

            // Three stars and the configured explosion radius, violent, with no strict field of
            // view; repeated at most every 1200 ms.
            return TryCreateDebounced(CrimeType.Explosion, 3, _config.ExplosionRadius, false, true, pos, nowMs, 1200);
        }

        private CrimeEvent DetectHomicides(Ped playerPed, int nowMs, GTAVI_DynamicDispatch.Core.WorldScanCache cache)
        {
            // The queue stays in time order because entries are only ever added with the current
            // time, so trimming from the front is enough.
            while (_recentKillTimestampsMs.Count > 0 && nowMs - _recentKillTimestampsMs.Peek() > 20000)
            {
                _recentKillTimestampsMs.Dequeue();
            }

            IReadOnlyList<Ped> deadPeds = cache.NearbyAllPeds;
            if (deadPeds.Count == 0)
            {
                return null;
            }

            Vector3 playerPos = playerPed.Position;
            Vehicle playerVeh = playerPed.IsInVehicle() ? playerPed.CurrentVehicle : playerPed.LastVehicle;
            Weapon currentWeapon = playerPed.Weapons.Current;
            // Unarmed applies only on foot; any kill made while seated in a vehicle is treated as
            // armed.
            bool unarmed = !playerPed.IsInVehicle() && (currentWeapon == null || currentWeapon.Hash == WeaponHash.Unarmed);

            int homicidesDetected = 0;
            bool meleeOnlyKill = false;

            for (int i = 0; i < deadPeds.Count; i++)
            {
                Ped dead = deadPeds[i];
                if (dead == null || !dead.Exists() || !dead.IsDead || !dead.IsHuman)
                {
                    continue;
                }

                if (dead.Position.DistanceToSquared(playerPos) > (45f * 45f))
                {
                    continue;
                }

                if (_recordedKillHandles.Contains(dead.Handle))
                {
                    continue;
                }

                // Attribution is any recorded damage from the player or from the current or last
                // vehicle.
                bool killedByPlayer = Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, dead.Handle, playerPed.Handle, true);
                bool killedByVehicle = playerVeh != null && playerVeh.Exists() && Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, dead.Handle, playerVeh.Handle, true);
                if (!killedByPlayer && !killedByVehicle)
                {
                    continue;
                }

                // Recorded before the melee split, so an unarmed kill is never examined again on
                // later scans.
                _recordedKillHandles.Add(dead.Handle);

                // Unarmed kills made without the vehicle become melee assault instead of homicide
                // and are kept out of the kill-time queue.
                if (unarmed && !killedByVehicle)
                {
                    meleeOnlyKill = true;
                    continue;
                }

                _recentKillTimestampsMs.Enqueue(nowMs);
                homicidesDetected++;
            }

            if (_recordedKillHandles.Count > 256)
            {
                _recordedKillHandles.Clear();
            }

            // Melee assault is returned only when no armed kill was found in the same scan.
            if (homicidesDetected <= 0)
            {
                if (meleeOnlyKill)
                {
                    return TryCreateDebounced(CrimeType.MeleeAssault, 1, _config.MeleeRadius, true, false, playerPed.Position, nowMs, 1000);
                }
                return null;
            }

            // Three or more armed kills inside 20 s, counting this scan's, escalate to mass
            // violence. Example: kills at 0 s, 8 s and 15 s give a count of 3 at 15 s, while a
            // lone kill at 40 s finds all three aged out and is a plain homicide.
            if (_recentKillTimestampsMs.Count >= 3)
            {
                return TryCreateDebounced(CrimeType.MassViolence, 3, _config.ExplosionRadius, false, true, playerPed.Position, nowMs, 800);
            }

            // The radius is at least 45 m, or the suppressed gun radius when that is larger.
            return TryCreateDebounced(CrimeType.Homicide, 2, Math.Max(45f, _config.SuppressedGunRadius), true, true, playerPed.Position, nowMs, 800);
        }

        private CrimeEvent DetectGunfire(Ped playerPed, int nowMs)
        {
            if (!playerPed.IsShooting)
            {
                return null;
            }

            Weapon currentWeapon = playerPed.Weapons.Current;
            // Shooting while unarmed or with the parachute is not reported as gunfire.
            if (currentWeapon == null || currentWeapon.Hash == WeaponHash.Unarmed)
            {
                return null;
            }

            if (currentWeapon.Hash == WeaponHash.Parachute)
            {
                return null;
            }

            // Suppressed fire suppresses shocking events for the next frame and clears the current
            // ones, and its event uses the smaller suppressed radius plus the configured
            // vision-cone threshold.
            bool isSuppressed = Function.Call<bool>(Hash.IS_PED_CURRENT_WEAPON_SILENCED, playerPed.Handle);
            if (isSuppressed)
            {
                Function.Call(Hash.SUPPRESS_SHOCKING_EVENTS_NEXT_FRAME);
                Function.Call(Hash.REMOVE_ALL_SHOCKING_EVENTS, false);
            }

            float radius = isSuppressed ? _config.SuppressedGunRadius : _config.UnsuppressedGunRadius;
            // The 350 ms debounce lets sustained fire re-emit at most about three times a second.
            return TryCreateDebounced(CrimeType.Gunfire, 2, radius, isSuppressed, true, playerPed.Position, nowMs, 350, isSuppressed ? (float?)_config.SuppressedVisionConeDotThreshold : null);
        }

        private CrimeEvent DetectCarjacking(Ped playerPed, int nowMs)
        {
            bool isCarjacking = playerPed.IsJacking;
            if (!isCarjacking)
            {
                return null;
            }

            // One star, strict field of view, not violent; while the jacking flag stays set it
            // re-emits every 1200 ms.
            return TryCreateDebounced(CrimeType.Carjacking, 1, _config.CarjackRadius, true, false, playerPed.Position, nowMs, 1200);
        }

        private CrimeEvent DetectMeleeAssault(Ped playerPed, int nowMs, GTAVI_DynamicDispatch.Core.WorldScanCache cache)
        {
            if (!playerPed.IsInMeleeCombat)
            {
                return null;
            }

            // An event needs melee combat plus at least one ped within 5.5 m that the player has
            // damaged.
            IReadOnlyList<Ped> peds = cache.NearbyAllPeds;
            if (peds.Count == 0)
            {
                return null;
            }

            Vector3 pos = playerPed.Position;
            const float maxDistSq = 5.5f * 5.5f;
            bool wasInRange = false;

            for (int i = 0; i < peds.Count; i++)
            {
                Ped ped = peds[i];
                if (ped == null || !ped.Exists())
                {
                    continue;
                }

                if (ped.Position.DistanceToSquared(pos) > maxDistSq)
                {
                    continue;
                }

                // The first such ped ends the search; no alive or human check is made here.
                if (Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped.Handle, playerPed.Handle, true))
                {
                    wasInRange = true;
                    break;
                }
            }

            if (!wasInRange)
            {
                return null;
            }

            return TryCreateDebounced(CrimeType.MeleeAssault, 1, _config.MeleeRadius, true, false, playerPed.Position, nowMs, 1000);
        }

        private CrimeEvent DetectRecklessCollision(Ped playerPed, int nowMs, GTAVI_DynamicDispatch.Core.WorldScanCache cache)
        {
            // Leaving the vehicle resets tracking, so the next time the player drives, a fresh
            // baseline is taken.
            if (!playerPed.IsInVehicle())
            {
                _lastVehicleHandle = 0;
                _lastVehicleSpeed = 0f;
                return null;
            }

            Vehicle veh = playerPed.CurrentVehicle;
            // Only the driver is tracked; passengers reset the state just as being on foot does.
            if (veh == null || !veh.Exists() || veh.Driver == null || veh.Driver.Handle != playerPed.Handle)
            {
                _lastVehicleHandle = 0;
                _lastVehicleSpeed = 0f;
                return null;
            }

            float currentSpeed = veh.Speed;
            // The first call in a new vehicle only records a baseline and reports nothing.
            if (_lastVehicleHandle != veh.Handle)
            {
                _lastVehicleHandle = veh.Handle;
                _lastVehicleSpeed = currentSpeed;
                return null;
            }

            // The drop is measured between consecutive calls. Example: 25 m/s last call and 8 m/s
            // now gives a drop of 17.
            float speedDrop = _lastVehicleSpeed - currentSpeed;
            bool wasMoving = _lastVehicleSpeed >= _config.RecklessMinSpeedMps;
            // Stored before the early returns, so the next call always compares against this one.
            _lastVehicleSpeed = currentSpeed;

            if (!wasMoving)
            {
                return null;
            }

            bool hitOccurred = Function.Call<bool>(Hash.HAS_ENTITY_COLLIDED_WITH_ANYTHING, veh.Handle);
            // Goes on with either a collision flag or a drop of at least the configured threshold.
            if (!hitOccurred && speedDrop < _config.RecklessSpeedDropMps)
            {
                return null;
            }

            // Set when a dead human within 12 m of the vehicle has been damaged by this vehicle.
            bool pedStruckDead = false;
            Vector3 vehicleHitPosition = veh.Position;
            IReadOnlyList<Ped> peds = cache.NearbyAllPeds;
            for (int i = 0; i < peds.Count; i++)
            {
                Ped ped = peds[i];
                if (ped == null || !ped.Exists() || !ped.IsDead || !ped.IsHuman)
                {
                    continue;
                }
                if (ped.Position.DistanceToSquared(vehicleHitPosition) > 12f * 12f)
                {
                    continue;
                }
                if (Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped.Handle, veh.Handle, true))
                {
                    pedStruckDead = true;
                    break;
                }
            }

            // Only a fatal strike raises a crime; the 1500 ms debounce keeps one impact from
            // reporting on every call.
            if (pedStruckDead)
            {
                return TryCreateDebounced(CrimeType.RecklessCollision, 1, _config.RecklessCollisionRadius, true, false, playerPed.Position, nowMs, 1500);
            }

            // Solo crash — the vehicle lost a lot of speed without killing anyone.
            // No crime is raised; nearby civilians just take notice of the crash.
            if (speedDrop >= _config.RecklessSpeedDropMps &&
                nowMs - _lastSoloCuriosityMs >= 4000)
            {
                // Stamped before the reaction runs, so the 4000 ms cooldown starts at this crash.
                _lastSoloCuriosityMs = nowMs;
                TriggerSoloCrashCuriosity(veh, cache);
            }

            return null;
        }

        /// <summary>
        /// Makes up to three nearby civilians with line of sight to the crashed vehicle
        /// turn to face it and look at it, so a solo crash doesn't go unnoticed.
        /// </summary>
        private void TriggerSoloCrashCuriosity(Vehicle crashedVeh, GTAVI_DynamicDispatch.Core.WorldScanCache cache)
        {
            IReadOnlyList<Ped> civs = cache.NearbyCivilians;
            if (civs.Count == 0) return;

            Vector3 crashPos = crashedVeh.Position;
            float radSq = _config.SoloCrashCuriosityRadius * _config.SoloCrashCuriosityRadius;
            int triggered = 0;

            // Stops after three peds react; the list order decides which ones.
            for (int i = 0; i < civs.Count && triggered < 3; i++)
            {
                Ped ped = civs[i];
                // Skips peds that are dead, hurt, ragdolled, seated, fighting or not human.
                if (ped == null || !ped.Exists() || ped.IsDead || ped.IsInjured ||
                    ped.IsRagdoll || ped.IsInVehicle() || ped.IsInCombat || !ped.IsHuman)
                {
                    continue;
                }
                if (ped.Position.DistanceToSquared(crashPos) > radSq)
                {
                    continue;
                }
                // Only peds that can actually see the crashed vehicle react.
                if (!Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, ped.Handle, crashedVeh.Handle, 17))
                {
                    continue;
                }
                // Turns for 2200 ms and looks for 2500 ms.
                Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, ped.Handle, crashedVeh.Handle, 2200);
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, ped.Handle, crashedVeh.Handle, 2500, 0, 2);
                triggered++;
            }
        }
        private CrimeEvent DetectBrandishing(float dt, Ped playerPed, int nowMs)
        {
            if (playerPed.IsInVehicle())
            {
                _brandishTimer = 0f;
                return null;
            }

            bool isAiming = Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING, Game.Player.Handle);
            Weapon currentWeapon = playerPed.Weapons.Current;
            // Any weapon other than unarmed, parachute and petrol can counts, melee weapons
            // included.
            bool carryingFirearm = currentWeapon != null && currentWeapon.Hash != WeaponHash.Unarmed && currentWeapon.Hash != WeaponHash.Parachute && currentWeapon.Hash != WeaponHash.PetrolCan;

            if (!isAiming || !carryingFirearm)
            {
                _brandishTimer = 0f;
                return null;
            }

            // Example: with a 2 s hold and 0.5 s frames, the fourth frame reaches 2.0 and emits.
            // The timer keeps growing after that, so every later frame passes and only the 1500 ms
            // debounce spaces the events.
            _brandishTimer += dt;
            if (_brandishTimer < _config.BrandishingHoldSeconds)
            {
                return null;
            }

            return TryCreateDebounced(CrimeType.Brandishing, 1, _config.BrandishingRadius, true, false, playerPed.Position, nowMs, 1500);
        }

        private CrimeEvent TryCreateDebounced(CrimeType type, int severityStars, float radius, bool requiresStrictFov, bool isViolent, Vector3 position, int nowMs, int debounceMs, float? overrideFovDotThreshold = null)
        {
            int lastEmit;
            // The debounce is per crime type, so different types can emit in the same call. The
            // stamp only moves when an event is created, so a rejected call does not extend the
            // window. Example with 350 ms: emits at 1000, rejects 1200, emits at 1350.
            if (_lastEmitMs.TryGetValue(type, out lastEmit) && nowMs - lastEmit < debounceMs)
            {
                return null;
            }
            _lastEmitMs[type] = nowMs;
            return new CrimeEvent(type, severityStars, radius, requiresStrictFov, isViolent, position, nowMs, overrideFovDotThreshold);
        }

        private static CrimeEvent PickHigherPriority(CrimeEvent current, CrimeEvent candidate)
        {
            // A null on either side passes the other through; otherwise the higher star count
            // wins, then the strictly larger radius, and otherwise the current event.
            if (candidate == null)
            {
                return current;
            }
            if (current == null)
            {
                return candidate;
            }
            if (candidate.SeverityStars != current.SeverityStars)
            {
                return candidate.SeverityStars > current.SeverityStars ? candidate : current;
            }
            return candidate.Radius > current.Radius ? candidate : current;
        }
    }
}
