/*
 * Two block action types, Event and Ctrl, with Event as the default value.
 */
namespace Obdetra.Logic
{
    public enum eBlockActionType
    {
        Event,
        Ctrl,
    }
}
