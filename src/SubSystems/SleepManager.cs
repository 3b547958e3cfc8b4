using System;
using System.Collections.Generic;
using System.Threading;

namespace Obdetra.Logic.SubSystems
{
    /// <summary>
    /// Wakes blocks up after a delay by sending an action request for them to the GraphManager.
    /// </summary>
    public class SleepManager : SubSystem
    {
        /// <summary>
        /// The action data of a wake-up: what the block passed to Sleep.
        /// </summary>
        public class WakeUp
        {
            public int ActionID;
            public object ActionData;
        }

        private readonly GraphManager GraphManager;
        private readonly Dictionary<long, Timer> Requests = new Dictionary<long, Timer>();
        private long lastRequestId;

        public SleepManager(GraphManager GraphManager)
        {
            this.GraphManager = GraphManager;
        }

        public long SleepInternal(Block block, int token, int ActionID, object ActionData, TimeSpan time)
        {
            var key = block.BlockKey;
            var data = new WakeUp() { ActionID = ActionID, ActionData = ActionData };
            return Schedule(time, () => GraphManager.RequestInternalGraphAction(key, token, data));
        }

        public long SleepExternal(Block block, int ActionID, object ActionData, TimeSpan time)
        {
            var key = block.BlockKey;
            var data = new WakeUp() { ActionID = ActionID, ActionData = ActionData };
            return Schedule(time, () => GraphManager.RequestExternalGraphAction(key, data));
        }

        /// <returns>False when the request has already fired or is unknown.</returns>
        public bool CancelRequest(long id)
        {
            Timer timer;
            lock (Requests)
            {
                if (!Requests.Remove(id, out timer))
                    return false;
            }
            timer.Dispose();
            return true;
        }

        public override void Deinitialize()
        {
            lock (Requests)
            {
                foreach (var timer in Requests.Values)
                    timer.Dispose();
                Requests.Clear();
            }
            base.Deinitialize();
        }

        private long Schedule(TimeSpan time, Action wakeUp)
        {
            lock (Requests)
            {
                var id = ++lastRequestId;
                // The timer is registered before it can fire, so the callback always finds it.
                var timer = new Timer(_ =>
                {
                    if (CancelRequest(id))
                        wakeUp();
                });
                Requests.Add(id, timer);
                timer.Change(time, Timeout.InfiniteTimeSpan);
                return id;
            }
        }
    }
}
