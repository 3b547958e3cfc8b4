using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Obdetra.API.Plegma;

namespace Obdetra.Logic.Blocks.Things
{
    /// <summary>
    /// The block of a Thing. A ThingIn has one output per port and brings the port's updates into
    /// the graph; a ThingOut has one input per port and hands what reaches them on to the thing.
    /// </summary>
    public class BaseThings : Block, IHandleExternalActionRequest
    {
        private Thing _Thing;
        private uint RevNum;

        public BaseThings(Thing Thing, bool IsThingIn)
            : base(IsThingIn ? 0 : Thing.Ports.Count, IsThingIn ? Thing.Ports.Count : 0)
        {
            this.Thing = Thing;
            this.IsThing = true;
            this.IsThingIn = IsThingIn;
            this.IsThingOut = !IsThingIn;
            foreach (var io in Inputs.Concat<IO>(Outputs))
            {
                var port = Thing.Ports[io.Index];
                io.IOType = port.Type;
                io.Name = port.PortKey.PortId;
            }
        }

        public override Thing Thing
        {
            get { return _Thing; }
            protected set { _Thing = value; }
        }

        /// <summary>
        /// A ThingIn writes the PortState of a PortUpdateMessage into output IoIndex, as that
        /// output's type (JSON unless it is a string).
        /// </summary>
        public override void HandleExternalActionRequest(ExternalActionRequestInfo RequestInfo)
        {
            base.HandleExternalActionRequest(RequestInfo);
            if (IsThingIn && RequestInfo.ActionData is PortUpdateMessage msg)
            {
                var output = _Outputs[msg.IoIndex];
                output.Value = output.IOType == typeof(string) ? msg.PortState : JsonConvert.DeserializeObject(msg.PortState, output.IOType);
            }
        }

        /// <summary>
        /// A ThingOut sends each touched input to the thing as a PortUpdateMessage (a ThingIn has no
        /// inputs).
        /// </summary>
        protected override IEnumerable<BlockState> Solve()
        {
            foreach (var input in Inputs.Where(io => io.IsTouched))
            {
                var msg = new PortUpdateMessage()
                {
                    PortKey = Thing.Ports[input.Index].PortKey,
                    PortState = input.Value as string ?? input.Value.ToJSON(),
                    RevNum = ++RevNum,
                    IoIndex = input.Index,
                };
                YEventRouter.EventRouter.TriggerEvent(this, msg);
            }
            yield return BlockState.Clean;
        }
    }
}
