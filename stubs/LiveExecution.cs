// Stand-in for the maker's API (Logic live execution): what a block's solve step shows a viewer.
using Obdetra.API.Plegma;

namespace Obdetra.API.Logic
{
    public class LiveExecutionSolve
    {
        public BlockKey BlockKey;
        public LiveExecutionSolveIo[] Ios;
    }

    public class LiveExecutionSolveIo
    {
        public object Value;
        public bool IsTouched;
        public bool IsDirty;
        public int Index;
        public bool IsOutput;
        public bool IsInput;
        public bool IsConnected;
        public string IoName;
    }
}
