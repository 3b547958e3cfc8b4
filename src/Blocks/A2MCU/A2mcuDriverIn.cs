using System.Collections.Generic;
using Obdetra.API.Plegma;
using Obdetra.Logic.Blocks.Things;

namespace Obdetra.Logic.Blocks.A2MCU
{
    /// <summary>
    /// Base Block for the blocks that drive peripherals connected on a MCU that:
    ///     a) receive MCU commands through one InputIO
    ///     b) has a single ThingOut that can send controls to the MCU and recieve replies
    ///     e.g. I2C sensors and I2C LCDs
    /// </summary>
    public abstract class A2mcuDriverIn : A2mcuDriver
    {
        /// <summary>
        /// Slot 0 of the inputs is shared: subclasses that name their own input 0 are reading this
        /// same Commands IO.
        /// </summary>
        protected InputIO Commands
        {
            set { _Inputs[0] = value; }
            get { return _Inputs[0]; }
        }

        /// <summary>
        /// Initializes a new driver block instance with the specified number of I/Os.
        /// </summary>
        /// <param name="InputCount"> Number of input I/O. </param>
        /// <param name="OutputCount"> Number of output I/O. </param>
        public A2mcuDriverIn(int InputCount, int OutputCount) : base(InputCount, OutputCount)
        {
        }

        /// <summary>
        /// Keys are appended, not replaced, so calling Validate more than once adds the same
        /// driving thing key again.
        /// </summary>
        public override void Validate(List<BuildValidationResult> ResultOutput)
        {
            base.Validate(ResultOutput);

            //determine ThingKey
            var drivingThing = Commands.ConnectedOutput?.OwnerBlock as BaseThings;
            // Both conditional accesses let an unconnected input or a non-thing source fall
            // through with a null key instead of throwing.
            var thingKey = drivingThing?.Thing?.ThingKey;
            if (thingKey != null)
            {
                DrivingThingKeys.Add(thingKey);
            }

            //check that a ThingIn drives you
            if (DrivingThingKeys.Count == 0)
            {
                ResultOutput.Add(new BuildValidationResult(BlockKey.BlockId, BuildValidationResult.ResultType.Error, "Input must be connected to a ThingIn"));
            }
        }
    }
}
