/*
 * States of a witness call, and the results one update of it can report.
 */
namespace GTAVI_DynamicDispatch.Dispatch
{
    public enum WitnessCallState
    {
        Idle = 0,
        Reacting = 1,
        Dialing = 2
    }

    public enum WitnessUpdateOutcome
    {
        None = 0,
        Completed = 1,
        Interrupted = 2,
        Intimidated = 3
    }
}
