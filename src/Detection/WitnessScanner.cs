/*
 * Picks which nearby person, if anyone, sees the player commit a crime, reading only the
 * pre-sorted lists a WorldScanCache holds. Police and civilians go through separate searches, and
 * each keeps the nearest person who passes alive-and-aware checks, a line-of-sight test and, where
 * required, a forward-facing cone test. Civilians seated in vehicles are a fallback that reports
 * only after a random roll against a city or highway chance, and a failed roll silences that
 * person for a few seconds. The silence map is instance state shared by these searches and pruned
 * at most every five seconds, so the cache should be refreshed before the finders run.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Core;
using GTAVI_DynamicDispatch.Models;

namespace GTAVI_DynamicDispatch.Detection
{
    /// <summary>
    /// LOS / FOV 기반 목격자 스캐너.
    /// 전체 월드 순회 대신 <see cref="WorldScanCache"/>만 사용합니다.
    /// </summary>
    public sealed class WitnessScanner
    {
        // COP 그룹 해시 — 모듈 정적으로 캐시해 GenerateHash를 핫패스에서 반복하지 않음
        private static readonly int CopRelationshipGroupHash = Game.GenerateHash("COP");

        /// <summary>
        /// Supplies the vision-cone dot threshold and the two in-vehicle report chances.
        /// </summary>
        private readonly ModConfig _config;
        /// <summary>
        /// One generator per scanner, used only for the in-vehicle witness roll.
        /// </summary>
        private readonly Random _rng = new Random();
        /// <summary>
        /// Maps a ped handle to the game time in milliseconds when its silence ends; IsSilenced
        /// ignores entries past that time and PruneExpiredSilenced removes them later.
        /// </summary>
        private readonly Dictionary<int, int> _silencedWitnessExpiryMs = new Dictionary<int, int>();
        /// <summary>
        /// Starts at zero, so no prune happens until game time reaches 5000 ms.
        /// </summary>
        private int _lastPruneMs;

        public WitnessScanner(ModConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Overwrites any earlier expiry, so a second call can shorten a silence as well as
        /// lengthen it; for example 6 seconds at game time 120000 stores 126000. Missing peds are
        /// ignored.
        /// </summary>
        public void MarkWitnessSilenced(Ped ped, float cooldownSeconds)
        {
            if (ped == null || !ped.Exists())
            {
                return;
            }

            int expiry = Game.GameTime + (int)(cooldownSeconds * 1000f);
            _silencedWitnessExpiryMs[ped.Handle] = expiry;
        }

        /// <summary>
        /// A null or vanished ped counts as silenced so it can never be chosen; otherwise silence
        /// lasts only while game time is strictly before the expiry, so at exactly 126000 the ped
        /// can report again.
        /// </summary>
        public bool IsSilenced(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return true;
            }

            return _silencedWitnessExpiryMs.TryGetValue(ped.Handle, out int expiry) && Game.GameTime < expiry;
        }

        /// <summary>
        /// Drops every silence at once, including ones that have not expired yet.
        /// </summary>
        public void ClearHistory()
        {
            _silencedWitnessExpiryMs.Clear();
        }

        /// <summary>
        /// 경찰 판별: 경찰/SWAT/군 페드 타입 + COP 관계 그룹 + 경찰차량 착석.
        /// </summary>
        public static bool IsPolicePed(Ped ped)
        {
            // A null or vanished ped is never classed as police.
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            // 1) 페드 타입: 경찰(6)·SWAT(27)·군(29)
            int pedType = Function.Call<int>(Hash.GET_PED_TYPE, ped.Handle);
            // Any one of the three checks is enough, and the first match returns at once, so a ped
            // typed as police is never queried further.
            switch (pedType)
            {
                case 6:
                case 27:
                case 29:
                    return true;
            }

            // 2) 관계 그룹 해시를 COP 그룹과 비교
            if (Function.Call<int>(Hash.GET_PED_RELATIONSHIP_GROUP_HASH, ped.Handle) == CopRelationshipGroupHash)
            {
                return true;
            }

            // 3) 경찰차량 착석
            return ped.IsInPoliceVehicle;
        }

        public static bool HasClearLos(Ped observer, Ped target)
        {
            // A missing observer or target means no sight.
            if (observer == null || target == null || !observer.Exists() || !target.Exists())
            {
                return false;
            }

            // 트레이스 플래그 17로 LOS 검사
            if (Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, observer.Handle, target.Handle, 17))
            {
                return true;
            }

            // When the ped's own sight test fails, the test is repeated from the body of the ped's
            // vehicle with the same flags, so a seated observer can still count.
            if (observer.IsInVehicle())
            {
                Vehicle veh = observer.CurrentVehicle;
                if (veh != null && veh.Exists()
                    && Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, veh.Handle, target.Handle, 17))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Normalizes the direction to the target and compares its dot product with the observer's
        /// forward vector; a threshold of 0.5 admits about 60 degrees either side of facing, and 0
        /// admits the whole front half. The comparison is strict, so a target exactly on the edge
        /// is outside.
        /// </summary>
        public static bool IsWithinVisionCone(Ped observer, Vector3 targetPos, float dotThreshold)
        {
            if (observer == null || !observer.Exists())
            {
                return false;
            }

            Vector3 toTarget = targetPos - observer.Position;
            float distSq = toTarget.LengthSquared();
            // Within 1 cm the direction is undefined and the division below would blow up, so such
            // a target counts as seen.
            if (distSq < 0.0001f)
            {
                return true;
            }

            Vector3 dir = toTarget / (float)Math.Sqrt(distSq);

            return Vector3.Dot(observer.ForwardVector, dir) > dotThreshold;
        }

        /// <summary>
        /// Returns the nearest capable cop inside radius who has sight of the player and passes the
        /// facing rule, or null. The cheap distance rejects run before the sight query, and a cop
        /// who is not strictly nearer than the current best is skipped, so a tie keeps the earlier
        /// list entry.
        /// </summary>
        public Ped FindDirectPoliceWitness(Ped playerPed, float radius, bool isLoudCrime, WorldScanCache cache)
        {
            if (playerPed == null || !playerPed.Exists() || cache == null)
            {
                return null;
            }

            // 캐시가 비어 있으면 정찰할 대상이 없으므로, 이후 루프를 건너뛴다.
            // RefreshPeds는 COP 판정된 엔터티만 NearbyCops에 넣으므로 IsPolicePed도 다시 부를 필요가 없다.
            IReadOnlyList<Ped> cops = cache.NearbyCops;
            if (cops.Count == 0)
            {
                return null;
            }

            Ped best = null;
            float bestDistSq = float.MaxValue;
            // Squared distances are compared so no square root is needed per cop.
            float radiusSq = radius * radius;
            Vector3 playerPos = playerPed.Position;
            for (int i = 0; i < cops.Count; i++)
            {
                Ped cop = cops[i];
                if (!IsCapableObserver(cop, playerPed))
                {
                    continue;
                }

                float distSq = cop.Position.DistanceToSquared(playerPos);
                if (distSq > radiusSq || distSq >= bestDistSq)
                {
                    continue;
                }

                if (!HasClearLos(cop, playerPed))
                {
                    continue;
                }

                // These are squared distances: inside 8 m (64) a cop notices regardless of facing,
                // and for a loud crime that zone grows to 15 m (225). A cop 12 m away with his
                // back turned counts for a loud crime, since 144 is at most 225, but not for a
                // quiet one.
                bool relaxedVisionGate = isLoudCrime && distSq <= 225f;
                if (distSq > 64f && !relaxedVisionGate
                    && !IsWithinVisionCone(cop, playerPos, _config.VisionConeDotThreshold))
                {
                    continue;
                }

                best = cop;
                bestDistSq = distSq;
            }

            return best;
        }

        /// <summary>
        /// Keeps the nearest on-foot witness and the nearest in-vehicle witness separately. An
        /// on-foot witness always wins whatever the distance, so a walker 30 m away beats a driver
        /// 5 m away, and the driver gets a chance only when nobody on foot qualifies.
        /// </summary>
        public Ped FindClosestCivilianWitness(Ped playerPed, CrimeEvent crime, WorldScanCache cache)
        {
            if (playerPed == null || !playerPed.Exists() || crime == null || cache == null)
            {
                return null;
            }

            // Runs before the candidate checks; the prune itself runs at most every 5 seconds.
            PruneExpiredSilenced(Game.GameTime);

            IReadOnlyList<Ped> civilians = cache.NearbyCivilians;
            if (civilians.Count == 0)
            {
                return null;
            }

            Ped best = null;
            float bestDistSq = float.MaxValue;
            Ped bestLocal = null;
            float bestLocalDistSq = float.MaxValue;
            float radiusSq = crime.Radius * crime.Radius;
            // A crime can set its own cone threshold, or the configured one is used; either is
            // applied only when the crime requires strict facing.
            float visionDot = crime.OverrideFovDotThreshold ?? _config.VisionConeDotThreshold;
            Vector3 playerPos = playerPed.Position;
            for (int i = 0; i < civilians.Count; i++)
            {
                Ped candidate = civilians[i];
                if (!IsValidCivilianCandidate(candidate, playerPed))
                {
                    continue;
                }

                float distSq = candidate.Position.DistanceToSquared(playerPos);
                if (distSq > radiusSq)
                {
                    continue;
                }

                bool inVehicle = candidate.IsInVehicle();
                // Each group is compared with its own best, so a near driver cannot block a
                // farther walker and a near walker cannot block a farther driver.
                if (inVehicle)
                {
                    if (distSq >= bestLocalDistSq)
                    {
                        continue;
                    }
                }
                else if (distSq >= bestDistSq)
                {
                    continue;
                }

                if (!HasClearLos(candidate, playerPed))
                {
                    continue;
                }

                if (crime.RequiresStrictFov && !IsWithinVisionCone(candidate, playerPos, visionDot))
                {
                    continue;
                }

                if (inVehicle)
                {
                    bestLocal = candidate;
                    bestLocalDistSq = distSq;
                }
                else
                {
                    best = candidate;
                    bestDistSq = distSq;
                }
            }

            if (best != null)
            {
                return best;
            }

            if (bestLocal != null)
            {
                // The chance depends on the cache's last highway reading. NextDouble returns a
                // value in [0,1), so with a chance of 0.35 a roll of 0.20 reports and a roll of
                // 0.50 does not.
                float threshold = cache.IsPlayerOnHighway
                    ? _config.VehicleWitnessHighwayChance
                    : _config.VehicleWitnessCityChance;
                if (_rng.NextDouble() <= threshold)
                {
                    return bestLocal;
                }

                // A failed roll silences that driver for 6 seconds, so scans in the next few
                // seconds do not roll for the same person again; on-foot witnesses are never
                // silenced here.
                MarkWitnessSilenced(bestLocal, 6f);
            }

            return null;
        }

        /// <summary>
        /// The cache sorts peds only when it refreshes, so police and protected status are checked
        /// again at the moment of the scan. Excluded are peds the player aims at or has hurt,
        /// directly or with the current vehicle, peds in a missing or destroyed vehicle, and peds
        /// still silenced.
        /// </summary>
        private bool IsValidCivilianCandidate(Ped ped, Ped playerPed)
        {
            if (!IsCapableObserver(ped, playerPed))
            {
                return false;
            }

            if (IsPolicePed(ped))
            {
                return false;
            }

            if (RelativeProtection.IsProtectedRelativeOrAlly(ped, playerPed))
            {
                return false;
            }

            if (Function.Call<bool>(Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY, Game.Player.Handle, ped.Handle))
            {
                return false;
            }

            if (Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped.Handle, playerPed.Handle, true))
            {
                return false;
            }

            if (playerPed.IsInVehicle())
            {
                Vehicle playerVeh = playerPed.CurrentVehicle;
                if (playerVeh != null && playerVeh.Exists()
                    && Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped.Handle, playerVeh.Handle, true))
                {
                    return false;
                }
            }

            if (ped.IsInVehicle())
            {
                Vehicle pedVeh = ped.CurrentVehicle;
                if (pedVeh == null || !pedVeh.Exists() || pedVeh.IsDead)
                {
                    return false;
                }
            }

            return !IsSilenced(ped);
        }

        /// <summary>
        /// The player's handle is read without a null check, so callers must pass a valid player
        /// ped. The observer must be a living, uninjured human, not a player, and not ragdolling or
        /// stunned.
        /// </summary>
        private static bool IsCapableObserver(Ped ped, Ped playerPed)
        {
            if (ped == null || !ped.Exists() || ped.Handle == playerPed.Handle || ped.IsPlayer)
            {
                return false;
            }

            // 기절·너부러짐·물리 충격 중인 행위자는 시각/청각 관찰자일 수 없습니다
            if (ped.IsDead || ped.IsInjured || ped.IsRagdoll || ped.IsBeingStunned || !ped.IsHuman)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing when under 5000 ms have passed since the last prune or the map is empty;
        /// with the last prune at 10000 and now at 13000, it skips.
        /// </summary>
        private void PruneExpiredSilenced(int nowMs)
        {
            if (nowMs - _lastPruneMs < 5000 || _silencedWitnessExpiryMs.Count == 0)
            {
                return;
            }

            _lastPruneMs = nowMs;
            // Keys are gathered first because a Dictionary cannot be changed while it is
            // enumerated.
            var removeList = new List<int>();
            foreach (var kv in _silencedWitnessExpiryMs)
            {
                if (nowMs >= kv.Value)
                {
                    removeList.Add(kv.Key);
                }
            }

            for (int i = 0; i < removeList.Count; i++)
            {
                _silencedWitnessExpiryMs.Remove(removeList[i]);
            }
        }
    }
}
