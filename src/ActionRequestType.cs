/*
 * Names the two action request kinds, External and Internal, as an enum.
 */
namespace Obdetra.Logic
{
    public enum ActionRequestType
    {
        External,
        Internal
    }
}
