/*
 * Results of a police investigation: still running, player spotted, or timed out.
 */
namespace GTAVI_DynamicDispatch.Dispatch
{
    public enum InvestigationOutcome
    {
        Ongoing = 0,
        SpottedByPolice = 1,
        TimedOut = 2
    }
}
