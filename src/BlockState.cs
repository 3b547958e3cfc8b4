namespace Obdetra.Logic
{
    using Obdetra.API.Plegma;
    
    /// <summary>
    /// Lifecycle state of a block; Uninitialized is the default value.
    /// </summary>
    public enum BlockState
    {
        Uninitialized,
        Pending,
        OnHold,
        Blocked,
        Clean
    }
}
