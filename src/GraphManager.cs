/*
 * Runs graphs keyed by GraphKey through a cycle of action handling, solving and saving, driven by
 * one background heartbeat thread and a pool of solver tasks. Callers enqueue action requests
 * under heartbeatLocker and pulse it. The heartbeat drains them, loads missing graphs through
 * Loader, routes the requests into each graph's own queues, serves them and queues dirty graphs in
 * PendingSolve. Solver tasks repeat SolveStep, requeue graphs that are still Pending and hand
 * Clean or OnHold ones back through FinishedSolve, where the heartbeat saves them through Saver.
 * Invalidation and Stop unload graphs and save them once more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obdetra.API.Plegma;
using Obdetra.Logic.SubSystems;

namespace Obdetra.Logic
{
    public class GraphManager
    {
        #region Data Structures

        /// <summary>
        /// One unit of solve work for a single graph. The same instance moves from PendingSolve to
        /// a solver task, then either back into PendingSolve or on to FinishedSolve, and solver
        /// tasks lock on it while solving.
        /// </summary>
        private class SolverWorkItem
        {
            public Graph Graph;
        };
        public class GraphLoadRequestData
        {
            public GraphKey GraphKey;
        }
        public class GraphSaveRequestData
        {
            public GraphKey GraphKey;
            public Graph Graph;
        }
        /// <summary>
        /// One queued request. InternalActionToken matters only for internal requests; external
        /// ones carry 0. Timestamp is UTC at enqueue time and is copied onto the graph once a
        /// handler accepts the request.
        /// </summary>
        internal class ActionRequest
        {
            public BlockKey BlockKey;
            public int InternalActionToken;
            public ActionRequestType ActionRequestType;
            public eBlockActionType BlockActionType;
            public object BlockActionData;
            public DateTime Timestamp;
        }
        /// <summary>
        /// Input item for RequestGraphAction(IEnumerable). Items that share a GraphKey are packed
        /// into one array, so they are dequeued and served together in one pass.
        /// </summary>
        public class SimultaneousActionRequest
        {
            public BlockKey BlockKey;
            public eBlockActionType BlockActionType;
            public object BlockActionData;
        }

        #endregion

        #region Delegates
        /// <summary>
        /// Returning false, or true with a null graph, makes _RouteActionRequest drop the request
        /// that triggered the load.
        /// </summary>
        public delegate bool GraphLoaderDelegate(GraphManager.GraphLoadRequestData request, out Graph Graph);
        /// <summary>
        /// Invoked on the heartbeat thread after each finished solve, on invalidation, and for
        /// every remaining graph at shutdown.
        /// </summary>
        public delegate void GraphSaverDelegate(GraphManager.GraphSaveRequestData request);
        #endregion

        #region Public Members
        /// <summary>
        /// Used only to build the heartbeat thread's name, so it must be set before Start to show
        /// up there.
        /// </summary>
        public string Name;
        public readonly Residency Residency;
        /// <summary>Instance is started</summary>
        private bool _IsStarted;
        public bool IsStarted { get { return _IsStarted; } }
        public GraphLoaderDelegate Loader;
        public GraphSaverDelegate Saver;
        /// <summary>
        /// Keyed by the exact runtime type of a resolution key; Resolve&lt;T&gt; looks up by that
        /// type and does not walk base types.
        /// </summary>
        public readonly DictionaryTS<Type, Func<object, object>> Resolvers = new DictionaryTS<Type, Func<object, object>>();
        #endregion

        #region Private Members
        Thread HeartBeatTask;
        /// <summary>
        /// Loaded graphs. Changes happen under lock(Graphs), and the Loader call also runs while
        /// that lock is held.
        /// </summary>
        Dictionary<GraphKey, Graph> Graphs = new Dictionary<GraphKey, Graph>();
        //queue of solve work that needs to be performed
        Queue<SolverWorkItem> PendingSolve = new Queue<SolverWorkItem>();
        //set of graphs that are pending solve work
        HashSetTS<Graph> PendingSolveGraphs = new HashSetTS<Graph>();
        //queue of completed solver work
        Queue<SolverWorkItem> FinishedSolve = new Queue<SolverWorkItem>();
        //set of graphs that have pending api action requests
        HashSetTS<Graph> PendingActionGraphSet = new HashSetTS<Graph>();
        //set of graphs that received invalidation notice
        HashSetTS<GraphKey> InvalidatedGraphs = new HashSetTS<GraphKey>();
        /// <summary>
        /// Guards ActionRequestQueue and FinishedSolve and is the monitor the heartbeat waits on.
        /// Every producer changes its queue and pulses while holding it.
        /// </summary>
        private object heartbeatLocker = new object();
        /// <summary>
        /// Cleared by Stop and never set again. The heartbeat checks it at the top of each pass and
        /// before waiting.
        /// </summary>
        bool isRunning = true;
        //number of solvers currently active
        int ActiveSolvers = 0;

        /// <summary>
        /// Each entry is an array whose requests all target one GraphKey. A single request is
        /// wrapped in a one-element array, so every entry has the same shape.
        /// </summary>
        Queue<ActionRequest[]> ActionRequestQueue = new Queue<ActionRequest[]>();

        /// <summary>
        /// Keyed by the concrete type, so at most one subsystem per type is registered; duplicates
        /// are ignored by AddSubSystem.
        /// </summary>
        readonly DictionaryTS<Type, SubSystem> SubSystems = new DictionaryTS<Type, SubSystem>();
        readonly DictionaryTS<Type, Librarian> Librarians = new DictionaryTS<Type, Librarian>();
        /// <summary>
        /// Created and registered in the constructor, initialized in Start before the heartbeat
        /// runs, and deinitialized in Stop.
        /// </summary>
        public readonly Obdetra.Logic.SubSystems.SleepManager SleepManager;
        #endregion

        #region Constructors
        public GraphManager(Residency Residency)
        {
            this.Residency = Residency;

            this.SleepManager = new SubSystems.SleepManager(this);
            this.SubSystems.Add(typeof(Obdetra.Logic.SubSystems.SleepManager), SleepManager);
        }
        #endregion

        #region Start/Stop
        /// <summary>
        /// Idempotent: a second call returns at once. Stop does not clear _IsStarted, so an
        /// instance cannot be started again after Stop. The thread is a background thread and does
        /// not keep the process alive.
        /// </summary>
        public void Start()
        {
            // lock(this) is shared with Stop, so a Start and a Stop cannot interleave.
            lock (this)
            {
                if (_IsStarted)
                    return;
                _IsStarted = true;

                SleepManager.Initialize();

                //start heartbeat thread
                HeartBeatTask = new Thread(HeartBeatEntryPoint);
                HeartBeatTask.Name = "Graph Manager " + Name + " heartbeat";
                HeartBeatTask.IsBackground = true;
                HeartBeatTask.Start();
            }
        }
        #endregion

        #region Graph Domain methods
        /// <summary>
        /// External requests need no token, so 0 is passed.
        /// </summary>
        public bool RequestExternalGraphAction(BlockKey BlockKey, object BlockActionData, eBlockActionType BlockActionType = eBlockActionType.Event)
        {
            return RequestGraphAction(BlockKey, ActionRequestType.External, 0, BlockActionType, BlockActionData);
        }
        public bool RequestInternalGraphAction(BlockKey BlockKey, int InternalActionToken, object BlockActionData, eBlockActionType BlockActionType = eBlockActionType.Event)
        {
            return RequestGraphAction(BlockKey, ActionRequestType.Internal, InternalActionToken, BlockActionType, BlockActionData);
        }
        /// <summary>
        /// Only queues the request; loading and validation happen later on the heartbeat thread.
        /// That is why it returns true even for a key whose graph can never load.
        /// </summary>
        public bool RequestGraphAction(BlockKey BlockKey, ActionRequestType ActionRequestType, int InternalActionToken, eBlockActionType BlockActionType, object BlockActionData)
        {
            var Request = new ActionRequest()
            {
                BlockKey = BlockKey,
                ActionRequestType = ActionRequestType,
                InternalActionToken = InternalActionToken,
                BlockActionType = BlockActionType,
                BlockActionData = BlockActionData,
                Timestamp = DateTime.UtcNow,
            };

            lock (heartbeatLocker)
            {
                // A one-element array keeps single requests in the same array form as grouped
                // ones.
                ActionRequestQueue.Enqueue(new [] { Request });
                Monitor.PulseAll(heartbeatLocker);
            }

            return true;
        }
        /// <summary>
        /// Null input returns false; empty input returns true with nothing queued. The sequence is
        /// enumerated up to three times (Count, First or foreach), so it must yield the same items
        /// each time.
        /// </summary>
        public bool RequestGraphAction(IEnumerable<SimultaneousActionRequest> Requests)
        {
            if (Requests == null) { DebugEx.Assert("Null Requests"); return false; }
            var Count = Requests.Count();
            if (Count == 0)
            {
                return true;
            }
            if (Count == 1)
            {
                var Request = Requests.First();
                var Action = new ActionRequest()
                {
                    BlockKey = Request.BlockKey,
                    ActionRequestType = ActionRequestType.External,
                    BlockActionType = Request.BlockActionType,
                    BlockActionData = Request.BlockActionData,
                    Timestamp = DateTime.UtcNow,
                };
                lock (heartbeatLocker)
                {
                    ActionRequestQueue.Enqueue(new[] { Action });
                    Monitor.PulseAll(heartbeatLocker);
                }
            }
            else
            {
                // Groups requests by graph. For example, blocks in graphs A, B, A give two arrays,
                // [A1, A2] and [B1], so each graph receives its share as one unit.
                var action_group = new Dictionary<GraphKey, List<ActionRequest>>();

                foreach (var Request in Requests)
                {
                    var Action = new ActionRequest()
                    {
                        BlockKey = Request.BlockKey,
                        ActionRequestType = ActionRequestType.External,
                        BlockActionType = Request.BlockActionType,
                        BlockActionData = Request.BlockActionData,
                        Timestamp = DateTime.UtcNow,
                    };
                    List<ActionRequest> list;
                    if (!action_group.TryGetValue(Request.BlockKey.GraphKey, out list))
                    {
                        list = new List<ActionRequest>();
                        action_group.Add(Request.BlockKey.GraphKey, list);
                    }
                    list.Add(Action);
                }

                if (action_group.Count == 0 || action_group.Sum(g => g.Value.Count) == 0)
                {
                    return true;
                }
                
                // All groups are enqueued under one lock with a single PulseAll, so the heartbeat
                // drains them all in the same pass.
                lock (heartbeatLocker)
                {
                    foreach (var group in action_group.Values)
                    {
                        if (group.Count > 0)
                        {
                            ActionRequestQueue.Enqueue(group.ToArray());
                        }
                    }
                    Monitor.PulseAll(heartbeatLocker);
                }
            }    
            return true;
        }

        /// <summary>Make this request part of the action queue of its associated graph</summary>
        void _RouteActionRequest(ActionRequest[] req)
        {
            // The first element's GraphKey and ActionRequestType stand for the whole array. That
            // holds because arrays are built per graph and grouped requests are always External.
            var key = req[0].BlockKey.GraphKey;
            Graph g;

            // The check, the load and the insert happen under one lock, so a key is loaded at most
            // once while it is in Graphs.
            lock (Graphs)
            {
                if (!Graphs.TryGetValue(key, out g))
                {
                    DebugEx.Assert(Loader != null, "Loader callback is not set!");
                    if (Loader == null)
                    {
                        DebugEx.Assert("Loader callback is not set!");
                        return;
                    }

                    try
                    {
                        // Loader failures of any kind end in a return, so the whole request array
                        // is discarded and the graph is not marked pending.
                        var loaded = Loader(new GraphLoadRequestData() { GraphKey = key }, out g);
                        if (!loaded || g == null)
                        {
                            if (loaded && g == null)
                                DebugEx.Assert("Loader failed to return a graph");
                            return;
                        }
                        // The graph is attached to this manager before it becomes visible in
                        // Graphs.
                        g.OnLoadedIntoGraphManager(this);
                    }
                    catch (Exception ex)
                    {
                        DebugEx.Assert(ex, "Caught unhandled exception from Loader");
                        return;
                    }

                    // The graph is stored under the requested key even if its own GraphKey
                    // differs; the assertion only reports it.
                    DebugEx.Assert(g.GraphKey.Equals(key), "GraphKey in graph doesn't match key from load request");
                    Graphs.Add(key, g);
                }
            }

            //process actions
            if (req[0].ActionRequestType == ActionRequestType.External)
            {
                lock (g.ExternalActionQueue)
                {
                    g.ExternalActionQueue.Enqueue(req);
                }
            }
            else if (req[0].ActionRequestType == ActionRequestType.Internal)
            {
                lock (g.InternalActionQueue)
                {
                    // Internal requests are queued one at a time, so only the first element is
                    // taken; internal arrays are built with exactly one element.
                    g.InternalActionQueue.Enqueue(req[0]);
                }
            }
            else
            {
                // The throw propagates to the heartbeat's catch. This request is lost, but
                // requests still in requestsToRoute stay queued for the next pass.
                DebugEx.AssertAndThrow("Could not handle request type");
            }

            //mark graph as having pending actions
            PendingActionGraphSet.Add(g);
        }

        /// <summary>
        /// Services any queued external action requests for this graph as long as graph state permits it.
        /// Graph is not marked as dirty unless a successful external action request was serviced
        /// </summary>
        /// <param name="graph">Graph on which to service actions. Mustn't be locked by caller</param>        
        /// <returns>True if ALL graph information has been handled for this graph (no more actions are requested) otherwise clean</returns>
        bool _ServeGraphActionRequests(Graph graph)
        {
            // PendingActions starts true, but it is always reassigned from the external queue
            // before returning.
            Block b;
            var PendingActions = true;
            var dirty = false;

            //this graph is already being solved, let it do it's thing
            if (PendingSolveGraphs.Contains(graph))
            {
                // Returning false keeps the graph in PendingActionGraphSet. It is retried on a
                // later pass, after its finished work removes it from PendingSolveGraphs.
                return false;
            }

            // ***** Graphs on hold *****
            if (graph.State == GraphState.OnHold)
            {
                // The whole internal queue is consumed and then cleared. Entries for unknown
                // blocks, for blocks not on hold, or with tokens that cannot be consumed are
                // discarded, not retried.
                lock (graph.InternalActionQueue)
                {
                    //select blocks that are on hold
                    var onHoldBlocks = graph.Blocks.Where(p => p.State == BlockState.OnHold).ToHashSet();
                    // Taken once before the loop, so a block that leaves OnHold after one request
                    // still passes this check for later requests; token consumption then decides.
                    foreach (var i in graph.InternalActionQueue)
                    {
                        if (!graph.BlockLookup.TryGetValue(i.BlockKey.BlockId, out b))
                        {
                            DebugEx.Assert("Block is not valid");
                            continue;
                        }
                        if (!onHoldBlocks.Contains(b))
                        {
                            DebugEx.Assert("Block received an internal event while not being on hold", true, true);
                            continue;
                        }
                        Block.ActionTokenInfo tok;
                        if (!b.ConsumeInternalActionToken(i.InternalActionToken, out tok))
                        {
                            //Graph is actively waiting for an action token, but someone else got to it first
                            // An expired token has reset and touched the block: it is solved again.
                            dirty |= b.State == BlockState.Pending;
                            continue;
                        }

                        // Carries the consumed token info so the block can tell which wait this
                        // action answers.
                        var ainfo = new InternalActionRequestInfo()
                        {
                            ActionType = i.BlockActionType,
                            ActionData = i.BlockActionData,
                            Timestamp = i.Timestamp,
                            Token = tok,
                        };
                        try
                        {
                            //invoke library
                            b.HandleInternalActionRequest(ainfo);
                            // Set only after the handler returns. A thrown handler leaves dirty
                            // untouched for this request and resets the block instead.
                            dirty = true;
                            b.Touch();
                            // Records the timestamp of the latest handled request, since requests
                            // are taken in queue order.
                            graph.InternalActionRequestTimestamp = i.Timestamp;
                        }
                        catch (Exception Ex)
                        {
                            DebugEx.Assert(Ex, "Block handle Internal Action Request failed");
                            b.ResetState();
                        }
                    }
                    graph.InternalActionQueue.Clear();
                }
            }

            // ***** Normal graphs *****
            if (graph._State == GraphState.Clean)
            {
                lock (graph.ExternalActionQueue)
                {
                    //handle all external graph action requests
                    while (graph.State == GraphState.Clean && graph.ExternalActionQueue.Count != 0)
                    {
                        foreach (var request in graph.ExternalActionQueue.Dequeue())
                        {
                            if (!graph.BlockLookup.TryGetValue(request.BlockKey.BlockId, out b))
                            {
                                DebugEx.Assert("Block is not valid");
                                continue;
                            }

                            // Blocks that do not implement the handler interface ignore external
                            // requests without any assertion.
                            var handler = b as IHandleExternalActionRequest;
                            if (handler != null)
                            {
                                var info = new ExternalActionRequestInfo()
                                {
                                    ActionType = request.BlockActionType,
                                    ActionData = request.BlockActionData,
                                    Timestamp = request.Timestamp,
                                };
                                try
                                {
                                    //invoke library
                                    handler.HandleExternalActionRequest(info);
                                    dirty = true;
                                    b.Touch();
                                    graph.ExternalActionRequestTimestamp = request.Timestamp;
                                }
                                catch (Exception Ex)
                                {
                                    DebugEx.Assert(Ex, "Block handle External Action Request failed");
                                    b.ResetState();
                                }
                            }
                        }
                    }
                }
            }

            // Solve work is only submitted after at least one handler ran without throwing or an
            // expired token touched its block. A graph whose handlers all failed is neither solved
            // nor saved here.
            if (dirty)
                submitSolverWork(graph);

            //check remainder
            lock (graph.ExternalActionQueue)
            {
                // Only the external queue decides the result. Internal entries left on a graph
                // that is not OnHold do not keep it in the pending set.
                PendingActions = graph.ExternalActionQueue.Count != 0;
            }

            return !PendingActions;
        }

        /// <summary>
        /// Wraps the graph in a fresh work item; the overload below does the actual queueing.
        /// </summary>
        void submitSolverWork(Graph graph)
        {
            var work = new SolverWorkItem()
            {
                Graph = graph,
            };

            submitSolverWork(work);
        }
        void submitSolverWork(SolverWorkItem work)
        {
            // The graph is marked in PendingSolveGraphs under the same lock as the enqueue, so no
            // solver can take the item before the mark exists. Marks are removed only by the
            // heartbeat when finished work is processed.
            lock (PendingSolve)
            {
                PendingSolveGraphs.Add(work.Graph);
                PendingSolve.Enqueue(work);
            }
        }
        #endregion

        /// <summary>
        /// Each pass waits, drains both shared queues, handles invalidations, saves finished work,
        /// routes and serves requests, and then spawns solvers. Finished work is processed before
        /// serving so that graphs just solved can accept new actions in the same pass.
        /// </summary>
        void HeartBeatEntryPoint()
        {
            // Thread-local and kept across passes, so items left over after an exception are
            // handled on the next pass.
            var finishedWork = new Queue<SolverWorkItem>();
            var requestsToRoute = new Queue<ActionRequest[]>();

            while (isRunning)
            {
                try
                {
                    // ** heartbeat part of main
                    lock (heartbeatLocker)
                    {
                        // Sleep only while running and when neither queue nor the invalidation set
                        // has work. Waiting inside the lock releases it, and a pulse sent between
                        // checks cannot be lost because producers, and Stop, set their work or flag
                        // before pulsing under this same lock.
                        if (isRunning
                            && FinishedSolve.Count == 0
                            && ActionRequestQueue.Count == 0
                            && InvalidatedGraphs.Count == 0)
                            Monitor.Wait(heartbeatLocker);

                        // Both queues are drained into the thread-local requestsToRoute and
                        // finishedWork so that routing, serving and saving below run without
                        // holding heartbeatLocker. Producers and solvers are therefore never
                        // blocked behind a Loader or Saver call.
                        if (ActionRequestQueue.Count > 0)
                        {
                            // Copied in FIFO order, so requests are routed in the order they were
                            // enqueued.
                            foreach (var item in ActionRequestQueue)
                                requestsToRoute.Enqueue(item);
                            ActionRequestQueue.Clear();
                        }
                        if (FinishedSolve.Count > 0)
                        {
                            foreach (var item in FinishedSolve)
                                finishedWork.Enqueue(item);
                            FinishedSolve.Clear();
                        }
                    }

                    // ** move over any invalidated graph **
                    foreach (var key in InvalidatedGraphs.GetAndClear())
                    {
                        // A key whose graph is not loaded is ignored; the invalidation is consumed
                        // anyway.
                        var graph = Graphs.TryGetOrDefault(key);
                        if (graph != null)
                        {
                            //invalidate, remove from managed graphs & reschedule any pending solver work... task continues
                            lock (Graphs)
                            {
                                Graphs.Remove(key);
                            }

                            // Drops the instance from the pending set so that its queued requests
                            // are not served after unload.
                            PendingActionGraphSet.RemoveWhere(g => g.GraphKey == key);

                            // finishedWork is only rebuilt when it holds work for this key. For
                            // example, with work for keys A, B, A and B invalidated, the queue
                            // becomes A, A and keeps its order.
                            var wk = finishedWork.FirstOrDefault(wi => wi.Graph.GraphKey == key);
                            if (wk != null)
                            {
                                var tmp = finishedWork.ToArray();
                                finishedWork.Clear();

                                foreach (var item in tmp)
                                    if (item.Graph.GraphKey != key)
                                        finishedWork.Enqueue(item);
                            }

                            //unload & save
                            graph.OnUnloadedFromGraphManager(this);
                            // Saver is read into a local so that the null check and the call use
                            // the same delegate even if the field is reassigned concurrently.
                            var unloadSaver = this.Saver;
                            if (unloadSaver != null)
                                unloadSaver(new GraphManager.GraphSaveRequestData() { GraphKey = graph.GraphKey, Graph = graph });
                        }
                    }

                    // ** Go over any finished solver tasks 
                    while (finishedWork.Count > 0)
                    {
                        var work = finishedWork.Dequeue();
                        // Clearing the mark lets _ServeGraphActionRequests serve this graph again.
                        PendingSolveGraphs.Remove(work.Graph);

                        // Every finished item triggers a save, so a graph that completes several
                        // solves is saved once per completion.
                        var Request = new GraphSaveRequestData()
                        {
                            GraphKey = work.Graph.GraphKey,
                            Graph = work.Graph,
                        };
                        var Saver = this.Saver;
                        if (Saver != null)
                            Saver(Request);
                    }

                    // ** Serve any action requests
                    while (requestsToRoute.Count > 0)
                    {
                        _RouteActionRequest(requestsToRoute.Dequeue());
                    }

                    // ** serve action requests
                    if (PendingActionGraphSet.Count > 0)
                    {
                        // _ServeGraphActionRequests returns true when a graph has no external
                        // requests left, which removes it from the set; graphs that are still busy
                        // stay for the next pass.
                        PendingActionGraphSet.RemoveWhere(_ServeGraphActionRequests);
                    }

                    // ** Spawn local solving tasks work
                    lock (PendingSolve)
                    {
                        if (PendingSolve.Count > 0)
                        {
                            // Extensions.ClampCeil derives the task count from the queue length
                            // and four times the processor count. Each task drains PendingSolve
                            // until it is empty, so surplus tasks exit at once. Tasks already
                            // running from earlier passes are not counted here.
                            for (int i = 0; i < Extensions.ClampCeil(PendingSolve.Count, Environment.ProcessorCount * 4); i++)
                            {
                                Task.Run(solverEntryPoint);
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    // Errors are traced and the loop goes on, so one failing graph or callback
                    // does not stop the heartbeat.
                    DebugEx.TraceError(Ex, "GraphManager Heartbeat error");
                }
            }

            //invalidate, remove from managed graphs & reschedule any pending solver work... task continues
            Graph[] toUnload;
            // After the loop, every remaining graph is detached under the lock and then unloaded
            // and saved outside it.
            lock (Graphs)
            {
                toUnload = Graphs.Values.WhereNotNull().ToArray();
                Graphs.Clear();
            }
            var saver = Saver;
            foreach (var g in toUnload)
            {
                //unload & save
                g.OnUnloadedFromGraphManager(this);
                if (saver != null)
                    saver(new GraphManager.GraphSaveRequestData() { GraphKey = g.GraphKey, Graph = g });
            }
        }
        /// <summary>
        /// Each task keeps taking items until PendingSolve is empty. A graph that stays Pending is
        /// put back and may be solved again by this task or by another one.
        /// </summary>
        void solverEntryPoint()
        {
            // Paired with the decrement in finally, so the count also drops when the loop ends by
            // an exception.
            Interlocked.Increment(ref ActiveSolvers);
            try
            {
                while (true)
                {
                    //get new work
                    SolverWorkItem Wk = null;
                    lock (PendingSolve)
                    {
                        if (PendingSolve.Count > 0)
                        {
                            Wk = PendingSolve.Dequeue();
                        }
                    }
                    if (Wk == null)
                        break;

                    // Each item is solved under its own lock, so one work item is handled by one
                    // solver at a time.
                    lock (Wk)
                    {
                        try
                        {
                            Wk.Graph.SolveStep();
                        }
                        catch (Exception Ex)
                        {
                            DebugEx.Assert(Ex, "SolveStep() failed for graph " + Wk.Graph.GraphKey);
                            try
                            {
                                // After a failed SolveStep the graph is reset, and its state after
                                // Reset decides where the item goes next. If Reset also throws,
                                // the current state is used as it is.
                                Wk.Graph.Reset();
                            }
                            catch (Exception Ex1)
                            {
                                DebugEx.Assert(Ex1, "Graph.Reset() failed for graph " + Wk.Graph.GraphKey);
                            }
                        }

                        // The state is read after SolveStep, or after Reset on failure. Clean and
                        // OnHold results go back to the heartbeat to be saved. Pending results are
                        // queued again without waking the heartbeat.
                        switch (Wk.Graph.State)
                        {
                            case GraphState.Clean:
                            case GraphState.OnHold:
                                lock (heartbeatLocker)
                                {
                                    FinishedSolve.Enqueue(Wk);
                                    Monitor.PulseAll(heartbeatLocker);
                                }
                                break;
                            case GraphState.Pending:
                                // Pending items bypass the heartbeat; PendingSolveGraphs still
                                // holds the graph, so action serving keeps waiting.
                                submitSolverWork(Wk);
                                break;
                            default:
                                DebugEx.Assert("Should not be here");
                                break;
                        }
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref ActiveSolvers);
            }
        }

        #region Public Methods
        /// <summary>
        /// The key is added outside the lock. The heartbeat's wait condition also checks
        /// InvalidatedGraphs, so a key added while it is busy is picked up on the next pass.
        /// </summary>
        public void InvalidateGraph(GraphKey key)
        {
            //schedule invalidation in next heartbeat pump
            InvalidatedGraphs.Add(key);

            //pump actions
            lock (heartbeatLocker)
            {
                //wake heartbeat thread to unload graph
                Monitor.Pulse(heartbeatLocker);
            }
        }
        /// <summary>
        /// Returns Default when the key is null, when no resolver is registered for the key's exact
        /// runtime type, or when the resolver throws or its result cannot be cast to T. For
        /// example, a resolver that returns a boxed int, called through Resolve&lt;string&gt;,
        /// fails the cast and yields Default.
        /// </summary>
        public T Resolve<T>(object ResolutionKey, T Default = default(T))
        {
            if (ResolutionKey == null)
            {
                DebugEx.Assert("Null detected");
                return Default;
            }
            var resolver = Resolvers.TryGetOrDefault(ResolutionKey.GetType(), null);
            if (resolver == null)
            { 
                return Default;
            }

            try
            {
                var res = resolver(ResolutionKey);
                return (T)res;
            }
            catch (Exception ex)
            {
                DebugEx.Assert(ex, "Resolver failed");
                return Default;
            }
        }
        /// <summary>
        /// Each type must derive from Librarian and have a constructor that takes a GraphManager.
        /// Types already registered are skipped. Failures are caught one type at a time, and a
        /// librarian whose Initialize throws is not registered.
        /// </summary>
        public void AddLibrarians(Type[] librarians)
        {
            foreach (var type in librarians)
            {
                try
                {
                    if (!typeof(Librarian).IsAssignableFrom(type))
                    {
                        DebugEx.Assert("Invalid librarian of type " + type);
                        continue;
                    }
                    if (Librarians.ContainsKey(type))
                        continue;
                    
                    //create instance
                    var Lib = Activator.CreateInstance(type, this) as Librarian;
                    if (Lib == null)
                    {
                        DebugEx.Assert("Failed to create instance for librarian type " + type);
                        continue;
                    }

                    //do the init dance
                    Lib.Initialize();

                    //add librarian
                    Librarians.Add(type, Lib);

                    //scan for librarian specific Attributes
                    TypeCache.AddEntryAssembly(type);
                }
                catch (Exception Ex)
                {
                    DebugEx.Assert(Ex, "Could not initialize librarian " + type.FullName);
                }
            }
        }
        /// <summary>
        /// Unlike AddLibrarians, a librarian whose Initialize throws is still registered. An
        /// already registered type returns early without initializing the given instance.
        /// </summary>
        public void AddLibrarian(Librarian librarian)
        {
            if (librarian == null)
            {
                DebugEx.Assert("Null librarian detected");
                return;
            }
            if (Librarians.ContainsKey(librarian.GetType()))
            {
                return;
            }

            //initialize
            if (!librarian.IsInitialized)
            {
                try { librarian.Initialize(); }
                catch (Exception Ex) { DebugEx.Assert(Ex, "Librarian.Initialize failed"); }
            }

            //add librarian
            Librarians.Add(librarian.GetType(), librarian);
        }
        /// <summary>
        /// A subsystem whose Initialize throws is not registered. An instance of a type already
        /// present is ignored without being initialized.
        /// </summary>
        public void AddSubSystem(SubSystem SubSystem)
        {
            if (SubSystem == null)
            {
                DebugEx.Assert("Null librarian detected");
                return;
            }
            if (this.SubSystems.ContainsKey(SubSystem.GetType()))
            {
                return;
            }

            //initialize
            if (!SubSystem.IsInitialized)
            {
                try { SubSystem.Initialize(); }
                catch (Exception Ex) { DebugEx.Assert(Ex, "SubSystem.Initialize failed"); return; }
            }

            //add subsystem
            this.SubSystems.Add(SubSystem.GetType(), SubSystem);
        }
        /// <summary>
        /// Deinitializes the given instance, then removes whatever is registered under its type,
        /// even if that is a different instance. Deinitialize failures do not prevent the removal.
        /// </summary>
        public bool RemoveSubSystem(SubSystem SubSystem)
        {
            if (SubSystem == null)
            {
                DebugEx.Assert("Null SubSystem detected");
                return false;
            }

            //deinitialize
            if (SubSystem.IsInitialized)
            {
                try { SubSystem.Deinitialize(); }
                catch (Exception Ex) { DebugEx.Assert(Ex, "SubSystem.Deinitialize failed"); }
            }

            return this.SubSystems.Remove(SubSystem.GetType());
        }
        /// <summary>
        /// Exact-type lookup: asking for a base type returns null unless an instance was registered
        /// under that exact type.
        /// </summary>
        public T GetLibrarian<T>() where T : Librarian
        {
            return Librarians.TryGetOrDefault(typeof(T)) as T;
        }
        public T GetSubsystem<T>() where T : SubSystem
        {
            return SubSystems.TryGetOrDefault(typeof(T)) as T;
        }

        /// <summary>
        /// The heartbeat is given 2000 ms to exit. Its shutdown unload and save run on that thread,
        /// so after the timeout Stop deinitializes SleepManager and the librarians while that work
        /// may still be running.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                // Set before the pulse so that the woken heartbeat sees it when its wait returns,
                // and so that a heartbeat not yet waiting skips the wait.
                isRunning = false;

                //wake up heartbeat thread & pass exit flag
                lock (heartbeatLocker)
                {
                    Monitor.Pulse(heartbeatLocker);
                }

                //wait for heartbeat thread to exit
                HeartBeatTask?.Join(2000);
                HeartBeatTask = null;

                SleepManager.Deinitialize();

                //deinitialize librarians
                foreach (var l in Librarians.Values)
                {
                    try { l.Deinitialize(); }
                    catch (Exception Ex) { DebugEx.Assert(Ex, "Librarian deinit failed"); }
                }
            }
        }

        #endregion
    }
}
