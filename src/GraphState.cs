/*
 * Enumerates three graph states: Pending, OnHold and Clean, in that order.
 */
namespace Obdetra.Logic
{
    public enum GraphState
    {
        Pending,
        OnHold,
        Clean
    }
}
