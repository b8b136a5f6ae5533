/*
 * Outcome of one heat update: the stars to escalate to a pursuit, and the civilian who recognized
 * the player.
 */
using GTA;

namespace GTAVI_DynamicDispatch.Dispatch
{
    public readonly struct HeatUpdateResult
    {
        public int EscalateToPursuitStars { get; }
        public Ped RecognizedByCivilian { get; }

        public HeatUpdateResult(int escalateToPursuitStars, Ped recognizedByCivilian)
        {
            EscalateToPursuitStars = escalateToPursuitStars;
            RecognizedByCivilian = recognizedByCivilian;
        }

        /// <summary>
        /// None means zero stars and no recognizing ped.
        /// </summary>
        public static HeatUpdateResult None => new HeatUpdateResult(0, null);
    }
}
