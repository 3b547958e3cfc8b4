using System;

namespace Obdetra.Logic
{
    /// <summary>
    /// An action request that a block asked for itself, with the token it consumed.
    /// </summary>
    public class InternalActionRequestInfo
    {
        public eBlockActionType ActionType;
        public object ActionData;
        public DateTime Timestamp;
        public Block.ActionTokenInfo Token;
    }
}
