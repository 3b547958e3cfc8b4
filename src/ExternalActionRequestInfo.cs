using System;

namespace Obdetra.Logic
{
    /// <summary>
    /// An action request from outside the graph, as handed to the block.
    /// </summary>
    public class ExternalActionRequestInfo
    {
        public eBlockActionType ActionType;
        public object ActionData;
        public DateTime Timestamp;
    }
}
