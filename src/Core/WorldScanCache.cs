/*
 * Keeps lists of the people and vehicles around the player and a highway flag, each rescanned on
 * its own timer so callers can read them often without repeating world queries. Refresh must run
 * before a WitnessScanner reads the lists: peds are rescanned every 180 ms, vehicles every 300 ms
 * only when asked for, and the highway flag every 500 ms. Each ped pass puts every person into
 * exactly one of cops, protected relatives or civilians, and also keeps the full set.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Detection;

namespace GTAVI_DynamicDispatch.Core
{
    /// <summary>
    /// WitnessScanner 전용 주변 세계 캐시.
    /// </summary>
    public sealed class WorldScanCache
    {
        private const int PedRefreshIntervalMs = 180;
        private const int VehicleRefreshIntervalMs = 300;
        private const int HighwayRefreshIntervalMs = 500;
        /// <summary>
        /// Peds come from an 85 m sphere and vehicles from 55 m, so a witness radius above 85 m
        /// still finds only peds within 85 m.
        /// </summary>
        private const float MaxPedScanRadius = 85f;
        private const float MaxVehicleScanRadius = 55f;

        /// <summary>
        /// The list objects are created once and refilled in place, so a held reference always
        /// shows the latest scan rather than a snapshot.
        /// </summary>
        public List<Ped> NearbyAllPeds { get; } = new List<Ped>(64);
        public List<Ped> NearbyCops { get; } = new List<Ped>(24);
        public List<Ped> NearbyCivilians { get; } = new List<Ped>(64);
        public List<Ped> NearbyRelatives { get; } = new List<Ped>(8);
        public List<Vehicle> NearbyVehicles { get; } = new List<Vehicle>(32);

        /// <summary>
        /// Starting at -10000 makes the first Refresh pass every interval check, so all scans run
        /// at once; Clear restores the value for the same reason.
        /// </summary>
        private int _lastPedScanMs = -10000;
        private int _lastVehicleScanMs = -10000;
        private int _lastHighwayCheckMs = -10000;

        public bool IsPlayerOnHighway { get; private set; }

        /// <summary>
        /// Each part runs only when its interval has passed since its last run: with the last ped
        /// scan at 1000 ms, a call at 1100 skips it and a call at 1180 rescans. The vehicle list
        /// keeps its old contents while needVehicles is false, and a missing player empties
        /// everything.
        /// </summary>
        public void Refresh(Ped playerPed, bool needVehicles)
        {
            if (playerPed == null || !playerPed.Exists())
            {
                Clear();
                return;
            }

            int now = Game.GameTime;

            if (now - _lastPedScanMs >= PedRefreshIntervalMs)
            {
                _lastPedScanMs = now;
                RefreshPeds(playerPed);
            }

            if (needVehicles && now - _lastVehicleScanMs >= VehicleRefreshIntervalMs)
            {
                _lastVehicleScanMs = now;
                RefreshVehicles(playerPed);
            }

            if (now - _lastHighwayCheckMs >= HighwayRefreshIntervalMs)
            {
                _lastHighwayCheckMs = now;
                IsPlayerOnHighway = DetectHighway(playerPed.Position);
            }
        }

        /// <summary>탐지 비활성화 시 캐시·보조 상태를 초기화합니다.</summary>
        public void Clear()
        {
            NearbyAllPeds.Clear();
            NearbyCops.Clear();
            NearbyCivilians.Clear();
            NearbyRelatives.Clear();
            NearbyVehicles.Clear();
            IsPlayerOnHighway = false;
            _lastPedScanMs = -10000;
            _lastVehicleScanMs = -10000;
            _lastHighwayCheckMs = -10000;
        }

        private void RefreshPeds(Ped playerPed)
        {
            NearbyAllPeds.Clear();
            NearbyCops.Clear();
            NearbyCivilians.Clear();
            NearbyRelatives.Clear();

            Ped[] peds = World.GetNearbyPeds(playerPed, MaxPedScanRadius);
            if (peds == null || peds.Length == 0)
            {
                return;
            }

            int playerHandle = playerPed.Handle;

            for (int i = 0; i < peds.Length; i++)
            {
                Ped p = peds[i];
                // 사망 엔티티 포함 — IsDead·기절 필터는 WitnessScanner/경찰 순응 로직에서 명시적으로 판단.
                if (p == null || !p.Exists() || p.Handle == playerHandle || p.IsPlayer)
                {
                    continue;
                }

                NearbyAllPeds.Add(p);
                // The order matters: a ped that is both police and protected lands only in
                // NearbyCops, never in NearbyRelatives.
                if (WitnessScanner.IsPolicePed(p))
                {
                    NearbyCops.Add(p);
                }
                else if (RelativeProtection.IsProtectedRelativeOrAlly(p, playerPed))
                {
                    NearbyRelatives.Add(p);
                }
                else
                {
                    NearbyCivilians.Add(p);
                }
            }
        }

        private void RefreshVehicles(Ped playerPed)
        {
            NearbyVehicles.Clear();
            Vehicle[] vehs = World.GetNearbyVehicles(playerPed, MaxVehicleScanRadius);
            if (vehs == null || vehs.Length == 0)
            {
                return;
            }

            for (int i = 0; i < vehs.Length; i++)
            {
                Vehicle v = vehs[i];
                if (v != null && v.Exists())
                {
                    NearbyVehicles.Add(v);
                }
            }
        }

        /// <summary>
        /// Treats bit 64 of the node property flags at the position as highway. If the native call
        /// fails or the bit is clear, it falls back to matching the street name against freeway
        /// words, ignoring case, so any name containing "Hwy" counts. An empty street name gives
        /// false.
        /// </summary>
        private static bool DetectHighway(Vector3 pos)
        {
            OutputArgument nodeDensity = new OutputArgument();
            OutputArgument nodeProps = new OutputArgument();
            if (Function.Call<bool>(
                    Hash.GET_VEHICLE_NODE_PROPERTIES,
                    pos.X,
                    pos.Y,
                    pos.Z,
                    nodeDensity,
                    nodeProps)
                && (nodeProps.GetResult<int>() & 64) != 0)
            {
                return true;
            }

            string street = World.GetStreetName(pos);
            if (!string.IsNullOrEmpty(street))
            {
                if (street.IndexOf("Freeway", StringComparison.OrdinalIgnoreCase) >= 0
                    || street.IndexOf("Fwy", StringComparison.OrdinalIgnoreCase) >= 0
                    || street.IndexOf("Highway", StringComparison.OrdinalIgnoreCase) >= 0
                    || street.IndexOf("Hwy", StringComparison.OrdinalIgnoreCase) >= 0
                    || street.IndexOf("Interstate", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
