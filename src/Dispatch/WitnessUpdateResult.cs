/*
 * Immutable result of one witness update. It holds the outcome, where and how severely the player
 * was reported, and flags for live on-scene line of sight, a loud crime and an unmasked sighting.
 * None is the empty result, with a zero position, zero severity and every flag false.
 */
using GTA.Math;

namespace GTAVI_DynamicDispatch.Dispatch
{
    public readonly struct WitnessUpdateResult
    {
        public WitnessUpdateOutcome Outcome { get; }
        public Vector3 LastKnownPosition { get; }
        public int SeverityStars { get; }
        public bool OnSceneWithLiveLos { get; }
        public bool IsLoudCrime { get; }
        public bool WitnessSawUnmaskedPlayer { get; }

        public WitnessUpdateResult(
            WitnessUpdateOutcome outcome,
            Vector3 lastKnownPos,
            int severityStars,
            bool onSceneWithLiveLos,
            bool isLoudCrime,
            bool witnessSawUnmaskedPlayer)
        {
            Outcome = outcome;
            LastKnownPosition = lastKnownPos;
            SeverityStars = severityStars;
            OnSceneWithLiveLos = onSceneWithLiveLos;
            IsLoudCrime = isLoudCrime;
            WitnessSawUnmaskedPlayer = witnessSawUnmaskedPlayer;
        }

        public static WitnessUpdateResult None
        {
            get
            {
                return new WitnessUpdateResult(WitnessUpdateOutcome.None, Vector3.Zero, 0, false, false, false);
            }
        }
    }
}
