namespace Obdetra.Logic
{
    /// <summary>
    /// Entry point of a block library; the GraphManager creates, initializes and deinitializes it.
    /// </summary>
    public class Librarian
    {
        public readonly GraphManager GraphManager;

        public bool IsInitialized { get; protected set; }

        public Librarian(GraphManager GraphManager)
        {
            this.GraphManager = GraphManager;
        }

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
