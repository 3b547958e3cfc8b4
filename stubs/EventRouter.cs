// Stand-in for the maker's tools library (YEventRouter): routes an event to the handlers
// subscribed for its type.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Obdetra.YEventRouter
{
    public static class EventRouter
    {
        private static readonly Dictionary<Type, List<Action<object, object>>> Handlers = new Dictionary<Type, List<Action<object, object>>>();

        public static void AddEventHandler<T>(Action<object, T> Handler)
        {
            lock (Handlers)
            {
                if (!Handlers.TryGetValue(typeof(T), out var list))
                    Handlers.Add(typeof(T), list = new List<Action<object, object>>());
                list.Add((sender, ev) => Handler(sender, (T)ev));
            }
        }

        /// <summary>Calls the handlers of the event's type at once, on this thread.</summary>
        public static void TriggerEvent(object Sender, object Ev)
        {
            Action<object, object>[] list;
            lock (Handlers)
            {
                if (!Handlers.TryGetValue(Ev.GetType(), out var found))
                    return;
                list = found.ToArray();
            }
            foreach (var handler in list)
                handler(Sender, Ev);
        }

        /// <summary>Calls the handlers of the event's type on the thread pool.</summary>
        public static void TriggerEventAsync(object Target, object Ev)
        {
            ThreadPool.QueueUserWorkItem(_ => TriggerEvent(Target, Ev));
        }
    }
}
