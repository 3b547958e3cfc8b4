/*
 * Enum of residency values Unkown, Cloud and Node, with Unkown as zero.
 */
namespace Obdetra.Logic
{
    public enum Residency
    {
        Unkown,
        Cloud,
        Node
    }
}
