/*
 * Kinds of change between pursuit states, including changes caused by a trainer.
 */
namespace GTAVI_DynamicDispatch.Dispatch
{
    public enum PursuitTransition
    {
        None = 0,
        EscalatedUnexpected,
        EscapedToHeat,
        ClearedByDeathOrArrest,
        ClearedByTrainer,
        EscalatedByTrainer,
        TrainerLoweredStars
    }
}
