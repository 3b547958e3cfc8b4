using System;
using System.Globalization;

namespace Obdetra.Logic
{
    public class InputIO : IO
    {
        public OutputIO ConnectedOutput { get; internal set; }

        public InputIO(Block OwnerBlock) : base(OwnerBlock) { }

        public override bool IsConnected { get { return ConnectedOutput != null; } }

        /// <summary>
        /// Takes the state of the connected output and, when it was touched, its value, converted
        /// to this input's type where it is not one already. A value that can't be converted
        /// throws.
        /// </summary>
        public void ValidateDependencies()
        {
            if (ConnectedOutput == null)
                return;
            State = ConnectedOutput.State;
            if (State != IOState.Touched)
                return;
            var value = ConnectedOutput.Value;
            if (value != null && IOType != null && !IOType.IsInstanceOfType(value))
                value = Convert.ChangeType(value, IOType, CultureInfo.InvariantCulture);
            Value = value;
        }
    }
}
