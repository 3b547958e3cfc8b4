namespace Obdetra.Logic
{
    using Obdetra.API.Plegma;
    
    /// <summary>
    /// State of a block input or output; Pending is the default.
    /// </summary>
    public enum IOState
    {
        Pending,
        Blocked,
        Touched,
        UnTouched
    }
}
