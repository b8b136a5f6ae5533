/*
 * Mutable record of the player's heat after a crime. It holds whether heat is active, its star
 * level, identification status, matching evidence traces, timers and situational flags, plus the
 * lists of search zones and crime scenes. Reset returns every field to its idle value.
 */
using System.Collections.Generic;

namespace GTAVI_DynamicDispatch.Models
{
    public sealed class HeatState
    {
        public bool IsActive { get; set; }
        public int HeatStars { get; set; }

        /// <summary>
        /// True while heat is active at five stars or more.
        /// </summary>
        public bool IsMapWideLockdown => IsActive && HeatStars >= 5;
        public IdentificationStatus IdStatus { get; set; }
        public PoliceEvidenceFlags ActiveMatchingTraces { get; set; }
        public int ActiveMatchingTraceCount { get; set; }
        /// <summary>
        /// True when any of the face, haircut, outfit or mask flags is set in the active traces.
        /// </summary>
        public bool HasVisualTraceMatch =>
            (ActiveMatchingTraces & (PoliceEvidenceFlags.Face | PoliceEvidenceFlags.Haircut | PoliceEvidenceFlags.Outfit | PoliceEvidenceFlags.Mask)) != 0;
        public bool PlayerExposedInPublic { get; set; }
        public float RemainingSeconds { get; set; }
        public List<HeatZone> Zones { get; } = new List<HeatZone>();
        public List<CrimeSceneRecord> CrimeScenes { get; } = new List<CrimeSceneRecord>();
        public float InitialDurationSeconds { get; set; }
        public bool IsCoolingPausedByCrowd { get; set; }
        public bool IsDisguisedDecayBoost { get; set; }
        public bool CopsNearbyOrSurrounding { get; set; }
        public bool PlayerInsideAnyZone { get; set; }

        public void Reset()
        {
            IsActive = false;
            HeatStars = 0;
            IdStatus = IdentificationStatus.Unknown;
            ActiveMatchingTraces = PoliceEvidenceFlags.None;
            ActiveMatchingTraceCount = 0;
            PlayerExposedInPublic = false;
            RemainingSeconds = 0f;
            InitialDurationSeconds = 0f;
            IsCoolingPausedByCrowd = false;
            IsDisguisedDecayBoost = false;
            CopsNearbyOrSurrounding = false;
            PlayerInsideAnyZone = false;

            // Zone blips are deleted before the list is cleared; otherwise they would stay on the
            // map with no reference left to remove them.
            for (int i = 0; i < Zones.Count; i++)
            {
                Zones[i].DeleteBlips();
            }

            Zones.Clear();
            CrimeScenes.Clear();
        }
    }
}
