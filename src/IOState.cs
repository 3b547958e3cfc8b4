/*
 * Enumerates four IO states: Pending, Blocked, Touched and UnTouched.
 */
namespace Obdetra.Logic
{
    public enum IOState
    {
        Pending,
        Blocked,
        Touched,
        UnTouched
    }
}
