// Stand-in for the maker's API (Plegma keys): keys with value equality.
namespace Obdetra.API.Plegma
{
    public record UserKey(string UserId);

    public record NodeKey(UserKey UserKey, string NodeId);

    public record GraphKey(NodeKey NodeKey, string GraphId);

    public record BlockKey(GraphKey GraphKey, int BlockId);

    public record ThingKey(NodeKey NodeKey, string ThingId);

    public record PortKey(ThingKey ThingKey, string PortId);

    public record DriverKey(string DriverId);
}
