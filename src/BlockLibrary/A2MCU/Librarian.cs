/*
 * Subclasses the base Librarian, passing GraphManager through unchanged and adding nothing.
 */
namespace Obdetra.Logic.BlockLibrary.A2MCU
{
    public class Librarian : Obdetra.Logic.Librarian {
        public Librarian(GraphManager GraphManager) : base(GraphManager) { }
    }
}
