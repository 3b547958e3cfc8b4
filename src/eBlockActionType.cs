namespace Obdetra.Logic
{
    using Obdetra.API.Plegma;

    /// <summary>
    /// Kind of block action: event or control.
    /// </summary>
    public enum eBlockActionType
    {
        Event,
        Ctrl,
    }
}
