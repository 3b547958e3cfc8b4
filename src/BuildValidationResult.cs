/*
 * Carries one finding from Graph.Validate, whose fields are readonly and set only by the
 * constructor.
 */
namespace Obdetra.Logic
{
    /// <summary>
    /// One finding of a block's topology check.
    /// </summary>
    public class BuildValidationResult
    {
        /// <summary>
        /// Only these two severities exist.
        /// </summary>
        public enum ResultType
        {
            Error,
            Warning
        }

        public readonly int BlockId;
        public readonly ResultType Type;
        public readonly string Message;

        public BuildValidationResult(int BlockId, ResultType Type, string Message)
        {
            this.BlockId = BlockId;
            this.Type = Type;
            this.Message = Message;
        }
    }
}
