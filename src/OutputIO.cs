using System.Collections.Generic;

namespace Obdetra.Logic
{
    public class OutputIO : IO
    {
        /// <summary>The inputs this output feeds.</summary>
        public readonly List<InputIO> ConnectedInput = new List<InputIO>();

        public OutputIO(Block OwnerBlock) : base(OwnerBlock) { }

        public override bool IsConnected { get { return ConnectedInput.Count > 0; } }

        /// <summary>
        /// Makes everything downstream wait for this output again: each fed block that is Clean or
        /// Blocked returns to Pending with its own outputs pending. Touched flags stay.
        /// </summary>
        internal void _SwitchToPending()
        {
            State = IOState.Pending;
            foreach (var input in ConnectedInput)
            {
                var block = input.OwnerBlock;
                if (block.State != BlockState.Clean && block.State != BlockState.Blocked)
                    continue;
                block.State = BlockState.Pending;
                foreach (var output in block.Outputs)
                    output._SwitchToPending();
            }
        }
    }
}
