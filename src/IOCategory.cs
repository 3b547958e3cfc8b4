namespace Obdetra.Logic
{
    /// <summary>
    /// A named group of a block's IOs.
    /// </summary>
    public class IOCategory
    {
    }
}
