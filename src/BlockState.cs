/*
 * Enumerates five block states: Uninitialized, Pending, OnHold, Blocked and Clean.
 */
namespace Obdetra.Logic
{
    public enum BlockState
    {
        Uninitialized,
        Pending,
        OnHold,
        Blocked,
        Clean
    }
}
