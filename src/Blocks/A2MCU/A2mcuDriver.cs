using System.Collections.Generic;
using Obdetra.API.Plegma;

namespace Obdetra.Logic.Blocks.A2MCU
{
    /// <summary>
    /// Base Block for the blocks that drive peripherals connected on a MCU that:
    ///     a) receive MCU commands through one InputIO or transmit trough one OutputIO
    ///     b) has a one or more ThingOuts that can send controls to the MCU and recieve replies
    ///     e.g. I2C sensors , LCDs and OnOffSwitches
    /// </summary>
    public abstract class A2mcuDriver : Block, IHandleExternalActionRequest
    {
        /// <summary>
        /// Init and Deinit hold command sequences; subclasses fill Init when deployed.
        /// </summary>
        public DriverKey DriverKey;
        public A2mcuSequencedCommands Init, Deinit;

        /// <summary>
        /// Read-only view of the keys gathered during validation; it stays empty until Validate has
        /// run.
        /// </summary>
        public IEnumerable<ThingKey> ConnectedThingKeys
        {
            get { return this.DrivingThingKeys; }
        }

        /// <summary>
        /// Filled by the Validate overrides in the In and Out subclasses.
        /// </summary>
        protected List<ThingKey> DrivingThingKeys = new List<ThingKey>();

        /// <summary>
        /// Initializes a new driver block instance with the specified number of I/Os.
        /// </summary>
        /// <param name="InputCount"> Number of input I/O. </param>
        /// <param name="OutputCount"> Number of output I/O. </param>
        public A2mcuDriver(int InputCount, int OutputCount) : base(InputCount, OutputCount) { }

        /// <summary>
        /// Requests of type Ctrl are handed on to HandleCtrlMsg.
        /// </summary>
        public override void HandleExternalActionRequest(ExternalActionRequestInfo RequestInfo)
        {
            base.HandleExternalActionRequest(RequestInfo);
            if (RequestInfo.ActionType == eBlockActionType.Ctrl)
                HandleCtrlMsg(RequestInfo);
        }

        /// <summary>
        /// Does nothing by default; drivers that react to control messages override it.
        /// </summary>
        public virtual void HandleCtrlMsg(ExternalActionRequestInfo RequestInfo)
        {
        }
    }
}
