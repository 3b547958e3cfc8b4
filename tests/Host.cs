/*
 * Sets up a GraphManager on a node with one MCU thing and with graphs that each hold that thing's
 * ThingIn and ThingOut. It records what the manager saves and what this host's blocks send. The
 * manager's Loader hands out the host's graphs by key and counts loads. Its Saver records each
 * graph's key and state, then waits on SaveGate so tests can hold it. Tests build a graph, call
 * Send to push a port update in and wait for the next save, and dispose the host to release the
 * gate and stop the manager; the assembly runs its tests one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Obdetra;
using Obdetra.API.Plegma;
using Obdetra.Logic;
using Obdetra.Logic.Blocks.Things;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obdetra.Logic.Tests
{
    /// <summary>
    /// The host's part: one MCU thing, graphs of its ThingIn and ThingOut handed out by Loader, and a
    /// started GraphManager whose Saver and ThingOut messages are recorded.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Shared by all hosts, so each new graph gets an id that is unique in the process: graph1,
        /// graph2 and so on.
        /// </summary>
        private static int graphCount;
        public readonly UserKey User = new UserKey("user");
        public readonly Thing Thing;
        public readonly Graph Graph;
        public readonly BaseThings ThingIn, ThingOut;
        public readonly GraphManager Manager = new GraphManager(Residency.Node);
        /// <summary>
        /// Every graph made by NewGraph; Loader and the port-update handler look graphs up here.
        /// </summary>
        public readonly Dictionary<GraphKey, Graph> Graphs = new Dictionary<GraphKey, Graph>();
        /// <summary>
        /// Each save's key and the graph's state at that moment, taken in order by NextSave.
        /// </summary>
        public readonly BlockingCollection<(GraphKey Key, GraphState State)> Saved = new BlockingCollection<(GraphKey, GraphState)>();
        /// <summary>
        /// Port updates sent by blocks of this host's graphs.
        /// </summary>
        public readonly BlockingCollection<PortUpdateMessage> Sent = new BlockingCollection<PortUpdateMessage>();
        /// <summary>
        /// Starts set, so Saver returns at once; a test resets it to hold Saver and sets it to let
        /// Saver go.
        /// </summary>
        public readonly ManualResetEventSlim SaveGate = new ManualResetEventSlim(true);
        /// <summary>
        /// Incremented by Loader on each load attempt, including attempts for unknown graphs.
        /// </summary>
        public int Loads;

        public Host(params (string Id, Type Type)[] Ports)
        {
            var thingKey = new ThingKey(new NodeKey(User, "node"), "mcu");
            Thing = new Thing() { ThingKey = thingKey };
            // Ports keep the given order, so a port's index in Thing.Ports is the index that
            // Update and Send take.
            foreach (var (id, type) in Ports)
                Thing.Ports.Add(new Port() { PortKey = new PortKey(thingKey, id), Type = type });
            (Graph, ThingIn, ThingOut) = NewGraph();
            // The router is shared, so only messages whose sending block sits in one of this
            // host's graphs are kept.
            YEventRouter.EventRouter.AddEventHandler<PortUpdateMessage>((sender, msg) =>
            {
                if (Graphs.ContainsKey(((Block)sender).Graph.GraphKey))
                    Sent.Add(msg);
            });
            Manager.Loader = (GraphManager.GraphLoadRequestData request, out Graph graph) =>
            {
                Interlocked.Increment(ref Loads);
                // An unknown key gives false and a null graph.
                return Graphs.TryGetValue(request.GraphKey, out graph);
            };
            Manager.Saver = request =>
            {
                // The save is recorded before the wait, so NextSave sees it even while the gate
                // holds Saver.
                Saved.Add((request.GraphKey, request.Graph.State));
                SaveGate.Wait();
            };
            Manager.Start();
        }

        public (Graph, BaseThings, BaseThings) NewGraph()
        {
            var graph = new Graph(new GraphKey(new NodeKey(User, "node"), "graph" + Interlocked.Increment(ref graphCount)));
            var thingIn = new BaseThings(Thing, true);
            var thingOut = new BaseThings(Thing, false);
            graph.AddBlock(thingIn);
            graph.AddBlock(thingOut);
            Graphs.Add(graph.GraphKey, graph);
            return (graph, thingIn, thingOut);
        }

        /// <summary>Adds the blocks to the graph, connects each pair, validates and deploys it.</summary>
        public List<BuildValidationResult> Build(Block[] Blocks, params (OutputIO, InputIO)[] Connections)
        {
            foreach (var block in Blocks)
                Graph.AddBlock(block);
            foreach (var (output, input) in Connections)
                Graph.Connect(output, input);
            // Validation runs before deployment, and its results are returned for tests to check.
            var results = Graph.Validate();
            Graph.Deploy(true, null);
            return results;
        }

        public PortUpdateMessage Update(int Port, object State)
        {
            // A string state is sent as it is and any other state as its JSON; IoIndex is the
            // port's index.
            return new PortUpdateMessage() { PortKey = Thing.Ports[Port].PortKey, PortState = State as string ?? State.ToJSON(), IoIndex = Port };
        }

        /// <summary>Sends a port update to the ThingIn and waits for the graph to be saved.</summary>
        public GraphState Send(int Port, object State)
        {
            Manager.RequestExternalGraphAction(ThingIn.BlockKey, Update(Port, State));
            // Returns the state of the next save recorded, which is this request's save unless an
            // earlier save is still waiting to be taken.
            return NextSave().State;
        }

        public (GraphKey Key, GraphState State) NextSave()
        {
            // Fails the test if no save arrives within 5 seconds.
            Assert.True(Saved.TryTake(out var saved, 5000), "no save");
            return saved;
        }

        public static void WaitFor(Func<bool> Condition)
        {
            // Checks the condition every 10 ms and fails the test once 5 seconds pass without it
            // holding.
            var watch = Stopwatch.StartNew();
            while (!Condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "condition not met");
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // The gate is set first, so a Saver still waiting on it is released before the manager
            // stops.
            SaveGate.Set();
            Manager.Stop();
        }
    }
}
