using System.Collections.Generic;
using Obdetra.API.Plegma;
using Obdetra.Logic.Blocks.Things;

namespace Obdetra.Logic.Blocks.A2MCU
{
    /// <summary>
    /// Base Block for the blocks that drive peripherals connected on a MCU that:
    ///     a) produce MCU commands through one or more OutputIOs
    ///     b) has one or more ThingIn that can recieve MCU replies
    ///     e.g. I2C sensors and I2C LCDs
    /// </summary>
    public abstract class A2mcuDriverOut : A2mcuDriver
    {
        /// <summary>
        /// Output 0 is always the command output, so subclasses must keep their other outputs at
        /// index 1 and above.
        /// </summary>
        protected OutputIO Commands
        {
            set { _Outputs[0] = value; }
            get { return _Outputs[0]; }
        }

        /// <summary>
        /// Initializes a new driver block instance with the specified number of I/Os.
        /// </summary>
        /// <param name="InputCount"> Number of input I/O. </param>
        /// <param name="OutputCount"> Number of output I/O. </param>
        public A2mcuDriverOut(int InputCount, int OutputCount) : base(InputCount, OutputCount)
        {
        }

        public override void Validate(List<BuildValidationResult> ResultOutput)
        {
            base.Validate(ResultOutput);

            //determine ThingKey
            foreach (var connectedInput in Commands.ConnectedInput)
            {
                if (connectedInput.OwnerBlock.IsThingOut)
                {
                    // IsThingOut is assumed to mean the owner is a BaseThings with a Thing; if
                    // either is null this line throws.
                    var drivingThing = connectedInput.OwnerBlock as BaseThings;
                    var thingKey = drivingThing.Thing.ThingKey;
                    DrivingThingKeys.Add(thingKey);
                }
            }

            //check how many ThingOuts are driven by you
            if (DrivingThingKeys.Count == 0)
            {
                ResultOutput.Add(new BuildValidationResult(BlockKey.BlockId, BuildValidationResult.ResultType.Error, "Output must be connected to at least one ThingOut"));
            }
        }
    }
}
