/*
 * Tests how the GraphManager loads, solves and saves graphs, and its sleeps, action tokens,
 * resolvers, librarians, subsystems, validation and event broadcasts, through a Host. Sleeper is
 * the probe block for timed work. When its input is touched, its Solve either starts a sleep or
 * takes an action token, and its two handlers record whatever wakes it. Most tests send a port
 * update through the host and then read the graph state of the next save that the host's Saver
 * records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obdetra.API.Logic;
using Obdetra.API.Plegma;
using Obdetra.Logic;
using Obdetra.Logic.Blocks.A2MCU;
using Obdetra.Logic.Blocks.A2MCU.Drivers;
using Obdetra.Logic.Blocks.A2MCU.Drivers.LCD;
using Obdetra.Logic.Blocks.A2MCU.Drivers.Sensors.I2C;
using Obdetra.Logic.SubSystems;
using Xunit;

namespace Obdetra.Logic.Tests
{
    /// <summary>
    /// A host's block that sleeps, or waits on an action token, when its input is touched.
    /// </summary>
    public class Sleeper : Block, IHandleExternalActionRequest
    {
        /// <summary>
        /// External asks for a sleep whose wake-up comes back as an external action; Cancel cancels
        /// the sleep right after it starts.
        /// </summary>
        public bool External, Cancel;
        /// <summary>
        /// When set, Solve takes an action token with this lifetime instead of sleeping.
        /// </summary>
        public TimeSpan? TokenExpire;
        /// <summary>
        /// The last token taken; the test sends a late request with it.
        /// </summary>
        public int Token;
        /// <summary>
        /// Collects the ActionData of every internal or external request that reaches the block.
        /// </summary>
        public readonly BlockingCollection<object> WokeWith = new BlockingCollection<object>();

        public Sleeper() : base(1, 0)
        {
            _Inputs[0].IOType = typeof(string);
        }

        protected override IEnumerable<BlockState> Solve()
        {
            if (Inputs[0].IsTouched)
            {
                // Each touched solve takes a fresh token; the expired-token test uses this to see
                // Solve start over.
                if (TokenExpire != null)
                    Token = GetInternalActionToken(TokenExpire);
                else
                {
                    // Sleeps 50 ms with action id 7 and data "data"; SleepCancel needs the
                    // returned id.
                    var id = Sleep(TimeSpan.FromMilliseconds(50), 7, "data", External);
                    if (Cancel)
                        SleepCancel(id);
                }
                // An external sleep does not hold the graph, so Solve goes straight on to Clean.
                // Otherwise the block yields OnHold, and the tests expect it to finish Clean after
                // the wake-up.
                if (!External)
                    yield return BlockState.OnHold;
            }
            yield return BlockState.Clean;
        }

        public override void HandleInternalActionRequest(InternalActionRequestInfo RequestInfo)
        {
            WokeWith.Add(RequestInfo.ActionData);
        }

        public override void HandleExternalActionRequest(ExternalActionRequestInfo RequestInfo)
        {
            // The base handler runs first, then the data is recorded.
            base.HandleExternalActionRequest(RequestInfo);
            WokeWith.Add(RequestInfo.ActionData);
        }
    }

    public class EngineTests
    {
        [Fact]
        public void PortUpdateIsSolvedThroughTheGraphAndSaved()
        {
            using var host = new Host(("text", typeof(string)), ("echo", typeof(string)));
            // ThingIn's text output goes straight to ThingOut's echo input, with no block between
            // them.
            host.Graph.Connect(host.ThingIn.Outputs[0], host.ThingOut.Inputs[1]);

            var unknown = new BlockKey(new GraphKey(new NodeKey(host.User, "node"), "unknown"), 1);
            // Loader does not know this graph, so the request counts a load but records no save,
            // and the next save is the one for "hi".
            host.Manager.RequestExternalGraphAction(unknown, host.Update(0, "lost"));
            Assert.Equal(GraphState.Clean, host.Send(0, "hi"));

            var sent = Assert.Single(host.Sent);
            Assert.Equal(host.Thing.Ports[1].PortKey, sent.PortKey);
            Assert.Equal("hi", sent.PortState);
            // One load for the unknown graph and one for the host's graph.
            Assert.Equal(2, host.Loads);
            // Send took the only save, so no further save is pending.
            Assert.Empty(host.Saved);
        }

        [Fact]
        public void SimultaneousRequestsLoadSolveAndSaveBothGraphs()
        {
            using var host = new Host(("text", typeof(string)));
            var (second, secondIn, _) = host.NewGraph();

            host.Manager.RequestGraphAction(new[] { host.ThingIn, secondIn }.Select(b => new GraphManager.SimultaneousActionRequest() { BlockKey = b.BlockKey, BlockActionData = host.Update(0, "x") }));

            var saves = new[] { host.NextSave(), host.NextSave() };
            // The save order is not fixed, so both sides are sorted by graph id before comparing.
            Assert.Equal(new[] { host.Graph.GraphKey, second.GraphKey }.OrderBy(k => k.GraphId), saves.Select(s => s.Key).OrderBy(k => k.GraphId));
            Assert.All(saves, s => Assert.Equal(GraphState.Clean, s.State));
            Assert.Equal("x", host.ThingIn.Outputs[0].Value);
            Assert.Equal("x", secondIn.Outputs[0].Value);
        }

        [Fact]
        public void InvalidationUnloadsAndSavesAndTheNextRequestLoadsAgain()
        {
            using var host = new Host(("text", typeof(string)));
            // With the gate reset, Saver records the first save and then blocks.
            host.SaveGate.Reset();
            host.Manager.RequestExternalGraphAction(host.ThingIn.BlockKey, host.Update(0, "a"));
            host.NextSave();
            // The heartbeat is busy in Saver: the invalidation must not need its pulse.
            host.Manager.InvalidateGraph(host.Graph.GraphKey);
            // Releasing the gate lets the held save return; the invalidation then unloads the
            // graph and saves it once more.
            host.SaveGate.Set();

            Assert.Equal(host.Graph.GraphKey, host.NextSave().Key);
            Assert.Null(host.Graph.GraphManager);
            host.Send(0, "b");
            // The send after unloading has to call Loader again, which makes two loads.
            Assert.Equal(2, host.Loads);
        }

        private static (Host, Sleeper) SleeperHost(Action<Sleeper> Setup)
        {
            var host = new Host(("text", typeof(string)));
            var sleeper = new Sleeper();
            // Setup runs before Build, so the flags are set before the graph is deployed; the
            // caller disposes the returned host.
            Setup(sleeper);
            host.Build(new Block[] { sleeper }, (host.ThingIn.Outputs[0], sleeper.Inputs[0]));
            return (host, sleeper);
        }

        [Fact]
        public void SleepHoldsTheGraphUntilTheWakeUpResumesTheBlock()
        {
            var (host, sleeper) = SleeperHost(s => { });
            using (host)
            {
                // The sleeping block holds the graph, so the first save is OnHold. About 50 ms
                // later the wake-up resumes the block, and the second save is Clean.
                Assert.Equal(GraphState.OnHold, host.Send(0, "go"));
                Assert.Equal(GraphState.Clean, host.NextSave().State);
                var wakeUp = Assert.IsType<SleepManager.WakeUp>(Assert.Single(sleeper.WokeWith));
                // The wake-up carries the id and data given to Sleep.
                Assert.Equal((7, "data"), (wakeUp.ActionID, wakeUp.ActionData));
                Assert.Equal(BlockState.Clean, sleeper.State);
            }
        }

        [Fact]
        public void SleepCancelStopsTheWakeUp()
        {
            var (host, sleeper) = SleeperHost(s => s.Cancel = true);
            using (host)
            {
                Assert.Equal(GraphState.OnHold, host.Send(0, "go"));
                // No second save comes within 300 ms, six times the sleep, and no wake-up is
                // recorded.
                Assert.False(host.Saved.TryTake(out _, 300));
                Assert.Empty(sleeper.WokeWith);
            }
        }

        [Fact]
        public void ExternalSleepComesBackAsAnExternalAction()
        {
            var (host, sleeper) = SleeperHost(s => s.External = true);
            using (host)
            {
                // An external sleep does not hold, so the graph saves Clean at once; the wake-up
                // arrives later through HandleExternalActionRequest and is waited for up to 5 s.
                Assert.Equal(GraphState.Clean, host.Send(0, "go"));
                Assert.True(sleeper.WokeWith.TryTake(out var wakeUp, 5000));
                Assert.Equal(7, Assert.IsType<SleepManager.WakeUp>(wakeUp).ActionID);
            }
        }

        [Fact]
        public void ExpiredTokenIsRefusedAndTheBlockResetAndTouched()
        {
            var (host, sleeper) = SleeperHost(s => s.TokenExpire = TimeSpan.FromMilliseconds(1));
            using (host)
            {
                Assert.Equal(GraphState.OnHold, host.Send(0, "go"));
                var expired = sleeper.Token;
                // The token lives 1 ms, so sleeping 20 ms makes sure it has expired before it is
                // used.
                Thread.Sleep(20);
                host.Manager.RequestInternalGraphAction(sleeper.BlockKey, expired, "late");

                // Solve starts over and takes a new token.
                Assert.Equal(GraphState.OnHold, host.NextSave().State);
                Assert.NotEqual(expired, sleeper.Token);
                // The refused request never reaches HandleInternalActionRequest.
                Assert.Empty(sleeper.WokeWith);
            }
        }

        [Fact]
        public void ResolveUsesTheResolverOfTheKeysType()
        {
            var manager = new GraphManager(Residency.Cloud);
            // Resolvers are picked by the key's type: a string key gives its length, an int key
            // has no resolver and gets the default, and a resolver that throws also yields the
            // default.
            manager.Resolvers.Add(typeof(string), key => ((string)key).Length);
            manager.Resolvers.Add(typeof(double), key => throw new InvalidOperationException());

            Assert.Equal(3, manager.Resolve<int>("abc"));
            Assert.Equal(-1, manager.Resolve(5, -1));
            Assert.Equal(-1, manager.Resolve(1.5, -1));
        }

        [Fact]
        public void LibrariansAndSubSystemsAreManagedAndDeinitializedOnStop()
        {
            var manager = new GraphManager(Residency.Cloud);
            // typeof(string) is in the list too; the test checks only that the A2MCU librarian is
            // added, bound to this manager and initialized.
            manager.AddLibrarians(new[] { typeof(string), typeof(BlockLibrary.A2MCU.Librarian) });
            var librarian = manager.GetLibrarian<BlockLibrary.A2MCU.Librarian>();
            Assert.Same(manager, librarian.GraphManager);
            Assert.True(librarian.IsInitialized);

            var subSystem = new SubSystem();
            manager.AddSubSystem(subSystem);
            Assert.Same(subSystem, manager.GetSubsystem<SubSystem>());
            // A new manager already has its SleepManager registered as a subsystem.
            Assert.Same(manager.SleepManager, manager.GetSubsystem<SleepManager>());
            // Removing returns true and deinitializes the subsystem.
            Assert.True(manager.RemoveSubSystem(subSystem));
            Assert.False(subSystem.IsInitialized);
            Assert.Null(manager.GetSubsystem<SubSystem>());

            // Stop deinitializes the librarians added earlier.
            manager.Start();
            manager.Stop();
            Assert.False(librarian.IsInitialized);
        }

        [Fact]
        public void ValidateReportsTheDriversErrorsAndWarnings()
        {
            using var host = new Host(("i2c", typeof(I2CCommand)));
            Block trigger = new I2CReadTrigger(), proximity = new ProximityMax44000(), lcd = new GrovePi2x16LCDDriver(), accelerometer = new AccelerometerBma2x2();
            // Only the accelerometer's input is connected, so it reports nothing. Each other
            // driver gives an error and a warning about its unconnected ports, in block order.
            var results = host.Build(new[] { trigger, proximity, lcd, accelerometer }, (host.ThingIn.Outputs[0], accelerometer.Inputs[0]));

            Assert.Equal(new[]
            {
                (trigger.UID, BuildValidationResult.ResultType.Error, "Output must be connected to at least one ThingOut"),
                (trigger.UID, BuildValidationResult.ResultType.Warning, "ByteLength input needs to be connected"),
                (proximity.UID, BuildValidationResult.ResultType.Error, "Input must be connected to a ThingIn"),
                (proximity.UID, BuildValidationResult.ResultType.Warning, "I2C Response input needs to be connected"),
                (lcd.UID, BuildValidationResult.ResultType.Error, "Output must be connected to at least one ThingOut"),
                (lcd.UID, BuildValidationResult.ResultType.Warning, "both inputs unconnected in LCD driver"),
            }, results.Select(r => (r.BlockId, r.Type, r.Message)));
        }

        [Fact]
        public void SolvesAreBroadcastAndAFailedDependencyReachesTheUser()
        {
            using var host = new Host(("text", typeof(string)));
            var trigger = new I2CReadTrigger();
            host.Build(new Block[] { trigger }, (host.ThingIn.Outputs[0], trigger.ByteLength));
            var solves = new BlockingCollection<LiveExecutionSolve>();
            var errors = new BlockingCollection<string>();
            // The event router is shared by all tests, so these handlers keep only events for this
            // host's graph and user.
            YEventRouter.EventRouter.AddEventHandler<LiveExecutionSolve>((sender, solve) => { if (solve.BlockKey.GraphKey == host.Graph.GraphKey) solves.Add(solve); });
            YEventRouter.EventRouter.AddEventHandler<EvUserGraphException>((target, ev) => { if (Equals(target, host.User)) errors.Add(ev.ErrorMsg); });

            // "not a number" reaches the trigger's ByteLength and fails to convert, yet the graph
            // still saves Clean and the trigger ends Clean.
            Assert.Equal(GraphState.Clean, host.Send(0, "not a number"));

            var solve = solves.Last(s => s.BlockKey == host.ThingIn.BlockKey);
            // ThingIn's solve shows one io, its text output, touched and holding the sent value.
            var io = Assert.Single(solve.Ios);
            Assert.Equal(("not a number", true, true, "text"), (io.Value, io.IsTouched, io.IsOutput, io.IoName));
            // The error event is waited for up to 5 s.
            Assert.True(errors.TryTake(out var error, 5000));
            Assert.Contains("not in a correct format", error);
            Assert.Equal(BlockState.Clean, trigger.State);
        }
    }
}
