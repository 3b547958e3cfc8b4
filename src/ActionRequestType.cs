namespace Obdetra.Logic
{
    using Obdetra.API.Plegma;
    
    /// <summary>
    /// Whether an action request came from outside or from within.
    /// </summary>
    public enum ActionRequestType
    {
        External,
        Internal
    }
}
