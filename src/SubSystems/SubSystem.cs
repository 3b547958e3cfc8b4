namespace Obdetra.Logic.SubSystems
{
    /// <summary>
    /// A service of the GraphManager, looked up by its type.
    /// </summary>
    public class SubSystem
    {
        public bool IsInitialized { get; protected set; }

        public virtual void Initialize()
        {
            IsInitialized = true;
        }

        public virtual void Deinitialize()
        {
            IsInitialized = false;
        }
    }
}
