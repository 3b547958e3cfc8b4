/*
 * Value struct bundling a port's key, state string, revision number and IO index.
 */
using Obdetra.API.Plegma;

namespace Obdetra.Logic.Blocks.Things
{
    public struct PortUpdateMessage
    {
        public PortKey PortKey;
        public string PortState;
        public uint RevNum;
        public int IoIndex;
    }
}
