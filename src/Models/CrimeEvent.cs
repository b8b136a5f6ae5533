/*
 * Immutable description of one reported crime: its type, star severity, broadcast radius, position
 * and timestamp, plus whether witnesses must see it within a front cone. IsLoud is simply the
 * inverse of RequiresStrictFov, and OverrideFovDotThreshold stays null unless the creator passes a
 * cone for this event alone.
 */
using GTA.Math;

namespace GTAVI_DynamicDispatch.Models
{
    public sealed class CrimeEvent
    {
        public CrimeType Type { get; }
        public int SeverityStars { get; }
        public float Radius { get; }
        public bool RequiresStrictFov { get; }
        public bool IsViolent { get; }
        public Vector3 Position { get; }
        /// <summary>
        /// Millisecond time value supplied by whoever builds the event; nothing here checks or
        /// converts it.
        /// </summary>
        public int TimestampMs { get; }

        /// <summary>
        /// Gunfire / explosions ignore front-cone checks (hearing, not sight).
        /// </summary>
        public bool IsLoud => !RequiresStrictFov;

        /// <summary>
        /// Overrides <see cref="Detection.WitnessScanner.FindClosestCivilianWitness"/> FOV dot for this broadcast
        /// (e.g. powerful high-beams use a much wider cone than the default witness FOV).
        /// </summary>
        public float? OverrideFovDotThreshold { get; }

        public CrimeEvent(
            CrimeType type,
            int severityStars,
            float radius,
            bool requiresStrictFov,
            bool isViolent,
            Vector3 position,
            int timestampMs,
            float? overrideFovDotThreshold = null)
        {
            Type = type;
            SeverityStars = severityStars;
            Radius = radius;
            RequiresStrictFov = requiresStrictFov;
            IsViolent = isViolent;
            Position = position;
            TimestampMs = timestampMs;
            OverrideFovDotThreshold = overrideFovDotThreshold;
        }
    }
}
