namespace Obdetra.Logic.Blocks.Things
{
    /// <summary>
    /// Describes the group of things a group block stands for.
    /// </summary>
    public class ThingGroupDescriptor
    {
    }
}
