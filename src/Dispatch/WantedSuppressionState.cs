/*
 * Stages of wanted-level suppression, from uninitialized through mission pause.
 */
namespace GTAVI_DynamicDispatch.Dispatch
{
    public enum WantedSuppressionState
    {
        Uninitialized = 0,
        Suppressed = 1,
        AuthorizedPursuit = 2,
        MissionPaused = 3
    }
}
