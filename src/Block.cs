/*
 * Base class for a graph node whose work is done step by step. ProcessStep reads the states of the
 * connected inputs and then does one of four things: it waits, it marks the block Blocked, it
 * skips the block as Clean, or it advances the Solve() iterator by one step and takes the yielded
 * BlockState as the new state. Touch puts the block and its outputs back to Pending so the next
 * solve visits it again. Internal action tokens are kept in a lock-guarded dictionary keyed by a
 * running counter. They let later requests such as sleeps be matched and checked for expiry.
 * OnBuild, OnDeploy and OnLoadedIntoGraphManager refresh the cached hasConnectedInputs flag that
 * ProcessStep relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obdetra.Logic
{
    public abstract class Block
    {
        #region Public Members
        /// <summary>
        /// Record kept for each issued token. ID is the counter value at issue time. Expire is an
        /// optional lifetime measured from Timestamp, which is taken in UTC. The custom fields are
        /// handed back unchanged to whoever consumes the token.
        /// </summary>
        public class ActionTokenInfo
        {
            public int ID;
            public TimeSpan? Expire;
            public int CustomIdentifier;
            public object CustomObject;
            public DateTime Timestamp;
        }
        public class GenerateDescriptorsRequest
        {
            public object User;
            public object Context;
        }
        #endregion

        #region Protected/Internal Members
        protected internal Graph _Graph;
        /// <summary>
        /// Stays -1 until assigned. It is combined with the graph key to build BlockKey.
        /// </summary>
        protected internal int _UID = -1;
        protected internal InputIO[] _Inputs;
        protected internal OutputIO[] _Outputs;
        [UIBasicInfo(IsVisible = true, FriendlyName = "Name", InspectorCategory = UIInspectorCategory.Appearance)]
        public string Name = "";
        [UIBasicInfo(IsVisible = true, FriendlyName = "My Description", InspectorCategory = UIInspectorCategory.Appearance)]
        public string Description = "";
        public bool IsVolatile;
        public List<IOCategory> IOCategories = new List<IOCategory>();
        #endregion

        #region Private Members
        /// <summary>
        /// Incremented only under the PendingEventTokens lock, so the first token is 1. Nothing in
        /// this class resets it, including ResetState, so IDs keep rising across resets.
        /// </summary>
        private int tokenCnt;
        /// <summary>
        /// Kept across ProcessStep calls so Solve can yield part way and resume on the next step.
        /// When it is null, the next step starts Solve from the beginning.
        /// </summary>
        protected IEnumerator<BlockState> solvingEnumerator;
        /// <summary>
        /// Set by HandleExternalActionRequest. It makes ProcessStep run Solve even when no
        /// connected input was touched, and it is cleared once the block goes Clean.
        /// </summary>
        private bool _gotExternalAction = false;
        /// <summary>
        /// Pending tokens keyed by ID. Every read and write of this dictionary takes a lock on it,
        /// and tokenCnt shares the same lock.
        /// </summary>
        private Dictionary<int, ActionTokenInfo> PendingEventTokens = new Dictionary<int, ActionTokenInfo>();
        private BlockState _State = BlockState.Pending;
        #endregion

        #region Public Methods
        /// <summary>
        /// Each IO gets a reference back to this block and an _Index equal to its array position.
        /// </summary>
        public Block(int InputCount, int OutputCount)
        {
            //initialize inputs
            _Inputs = new InputIO[InputCount];
            for (int i = 0; i < _Inputs.Length; i++)
                _Inputs[i] = new InputIO(this) { _Index = i };
            //initialize outputs
            _Outputs = new OutputIO[OutputCount];
            for (int i = 0; i < _Outputs.Length; i++)
                _Outputs[i] = new OutputIO(this) { _Index = i };
        }

        /// <summary>
        /// Perform a validation topology check. Notify user if any problems were detected
        /// where usability would suffer
        /// </summary>
        public virtual void Validate(List<BuildValidationResult> ResultOutput)
        {
        }

        public virtual IEnumerable<Descriptors.BlockDescriptor> GenerateDescriptors(GenerateDescriptorsRequest req)
        {
            yield return new Descriptors.BlockDescriptor(this, false);
        }

        /// <summary>
        /// Marks the owning graph as touched when there is one. It also switches the outputs to
        /// pending so downstream blocks wait for this block's new result.
        /// </summary>
        public virtual void Touch()
        {
            if (this.Graph != null) this.Graph.Touch();
            _State = BlockState.Pending;
            foreach (var io in _Outputs)
                io._SwitchToPending();
        }
        #endregion

        #region Protected/Internal Methods
        protected internal virtual bool ExamineVolatility()
        {
            return true;
        }

        internal void OnGraphSolveBegin()
        {
        }
        /// <summary>
        /// A block left Uninitialized keeps that state. Every other block is expected to be Clean
        /// here; this is asserted, and the block is then forced to Clean before its IOs, external
        /// flag and tokens are cleared.
        /// </summary>
        internal void OnGraphSolveEnd()
        {
            if (_State == BlockState.Uninitialized)
                return;

            DebugEx.Assert(_State == BlockState.Clean, "Block must be clean by the end, BlockKey: " + BlockKey + " Type: " + GetType().Name);

            _State = BlockState.Clean;
            foreach (var r in Inputs)
                r.Clean();
            foreach (var r in Outputs)
                r.Clean();

            _gotExternalAction = false;
            lock (PendingEventTokens)
                if (PendingEventTokens.Count > 0)
                    PendingEventTokens.Clear();
        }


        /// <summary>
        /// After a Clean result the IO flags are reset. After OnHold or Blocked, all outputs are
        /// set to Blocked so downstream blocks also become Blocked instead of waiting.
        /// </summary>
        internal void ProcessStep()
        {
            // Clean and Blocked blocks have nothing left to do in this solve.
            if (_State == BlockState.Clean || _State == BlockState.Blocked)
                return;

            //If some ports are in uninitialized state, block is considered uninitialized
            if (Inputs.Any(io => io.IsConnected && io.ConnectedOutput.OwnerBlock._State == BlockState.Uninitialized))
            {
                // Uninitialized spreads downstream. If any connected upstream block is
                // Uninitialized, this block becomes Uninitialized without solving.
                _State = BlockState.Uninitialized;
                return;
            }


            //validate that block has fresh inputs from all its connected inputs before proceeding
            try
            {
                foreach (var input in _Inputs)
                    input.ValidateDependencies();
            }
            catch (Exception ex)
            {
                // A dependency failure is reported to the user asynchronously. ResetState then
                // leaves the block Clean so the solve can still finish.
                YEventRouter.EventRouter.TriggerEventAsync(BlockKey.GraphKey.NodeKey.UserKey, new Obdetra.API.Plegma.EvUserGraphException() { ErrorMsg = ex.Message });
                DebugEx.Assert(ex, "Block ValidateDependencies failed");
                ResetState();
                return;
            }

            bool HasInputs = Inputs.Count > 0;
            var HasPending_ConnectedIO = Inputs.Any(io => io.IsConnected && io.State == IOState.Pending);
            var HasBlocked_ConnectedIO = Inputs.Any(io => io.IsConnected && io.State == IOState.Blocked);
            var HasTouched_ConnectedIO = Inputs.Any(io => io.IsConnected && io.State == IOState.Touched);
            // Pending is checked before Blocked, so it takes priority. For example, connected
            // inputs [Pending, Blocked] return here and leave the state unchanged.
            if (HasInputs && HasPending_ConnectedIO)
                return; //waiting for some inputs, wait
            if (HasInputs && HasBlocked_ConnectedIO)
            {   //blocked!
                _State = BlockState.Blocked;
                return;
            }

            // Uses the cached hasConnectedInputs, not a live check. A block with no connected
            // inputs never takes this skip and runs Solve on every visit.
            if (!_gotExternalAction && hasConnectedInputs && !HasTouched_ConnectedIO)
            {
                _State = BlockState.Clean;

                //no changed inputs, mark as clean and skip
                foreach (var io in Inputs)
                    io.Clean();
                foreach (var io in Outputs)
                    io.Clean();
                return;
            }
            // The first step creates the iterator; later steps resume the same one.
            if (solvingEnumerator == null)
                solvingEnumerator = Solve().GetEnumerator();

            try
            {
                // MoveNext runs Solve up to its next yield. Outputs are broadcast after every
                // step, including steps that are not yet Clean. The assert fires if Solve ends
                // without yielding.
                bool r = solvingEnumerator.MoveNext();
                BroadcastNewValues();
                DebugEx.Assert(r, "Block solver finished without reporting clean, BlockKey: " + BlockKey + " Type: " + GetType().Name);
                _State = solvingEnumerator.Current;

                // During a warmup solve a block must settle in a single step. Any other state
                // resets the block and forces it to Clean.
                if (Graph.IsWarmupSolve && State != BlockState.Uninitialized && State != BlockState.Clean)
                {
                    DebugEx.Assert("Block " + GetType().Name + " finished warmup without setting State to Clean or Uninitialized (State=" + State + "). Block will be reset");
                    ResetState();
                    _State = BlockState.Clean;
                }
            }
            catch (Exception ex)
            {
                // An exception from the solver resets the block and marks it Clean so one failing
                // block does not stall the graph.
                DebugEx.Assert(ex, "Block solver failed (BlockKey:" + BlockKey + " , Type:" + GetType().Name + ")");
                ResetState();
                _State = BlockState.Clean;
            }

            // After Clean, one more MoveNext checks that Solve has no further steps. Dispose runs
            // any pending finally blocks in Solve, and nulling the iterator makes the next solve
            // start fresh. Exceptions from either call are swallowed.
            if (_State == BlockState.Clean && solvingEnumerator != null)
            {
                try { DebugEx.Assert(!solvingEnumerator.MoveNext(), "Block solver cannot have any more steps after reporting clean"); }
                catch { }
                try { solvingEnumerator.Dispose(); }
                catch { }
                solvingEnumerator = null;
            }

            //Reset IO states 
            if (_State == BlockState.Clean)
            {
                foreach (var io in Inputs.Concat<IO>(Outputs)) {
                    // Read before Clean() so that a change made during this step survives as
                    // Touched, which downstream blocks see. An IO with no change becomes
                    // UnTouched.
                    bool wasTouched = io._ValueTouched;
                    io.Clean();
                    io.State = wasTouched ? IOState.Touched : IOState.UnTouched;
                }

                _gotExternalAction = false;
                lock (PendingEventTokens)
                    if (PendingEventTokens.Count > 0)
                        PendingEventTokens.Clear();
            }
            else if (_State == BlockState.OnHold || _State == BlockState.Blocked)
                foreach (var io in Outputs)
                    io.State = IOState.Blocked;
        }

        /// <summary>
        /// Each yield is one ProcessStep. The last value yielded should be Clean, or Uninitialized
        /// via MarkUninitialized. The base version finishes in one step.
        /// </summary>
        protected virtual IEnumerable<BlockState> Solve()
        {
            yield return BlockState.Clean;
        }

        /// <summary>
        /// Puts the block and all of its IOs back to an idle state. Clearing the dictionary makes
        /// every outstanding token invalid, so a later ConsumeInternalActionToken with one of them
        /// returns false. Failures in InternalResetState are asserted, not thrown.
        /// </summary>
        public void ResetState()
        {
            _State = BlockState.Clean;
            _gotExternalAction = false;
            foreach (var input in Inputs)
                input.State = IOState.UnTouched;
            foreach (var io in Outputs)
                io.State = IOState.UnTouched;
            lock (PendingEventTokens)
                PendingEventTokens.Clear();
            try { InternalResetState(); }
            catch (Exception ex) { DebugEx.Assert(ex, "InternalResetState() failed"); }
        }

        /// <summary>
        /// Overrides should call the base so the solver iterator is disposed and dropped.
        /// </summary>
        public virtual void InternalResetState()
        {
            if (solvingEnumerator != null)
            {
                solvingEnumerator.Dispose();
                solvingEnumerator = null;
            }
        }

        public int GetInternalActionToken(TimeSpan? expire = null, int CustomIdentifier = -1, object CustomObject = null)
        {
            return GetInternalActionToken(out _, expire, CustomIdentifier, CustomObject);
        }
        /// <summary>
        /// Two calls in a row return 1 and then 2. With a null expire the token never times out.
        /// </summary>
        public int GetInternalActionToken(out ActionTokenInfo tokenInfo, TimeSpan? expire = null, int CustomIdentifier = -1, object CustomObject = null)
        {
            lock (PendingEventTokens)
            {
                tokenCnt++;
                tokenInfo = new ActionTokenInfo()
                {
                    ID = tokenCnt,
                    Expire = expire,
                    CustomIdentifier = CustomIdentifier,
                    CustomObject = CustomObject,
                    Timestamp = DateTime.UtcNow,
                };
                PendingEventTokens.Add(tokenCnt, tokenInfo);
                return tokenCnt;
            }
        }

        /// <returns>True if token was consumed successfully, False if token has expired or is invalid</returns>
        public bool ConsumeInternalActionToken(int tokenID, out ActionTokenInfo tokenInfo)
        {
            // An unknown ID returns false, and TryGetValue leaves tokenInfo null. The token is
            // removed before the expiry check, so even an expired token cannot be consumed twice.
            lock (PendingEventTokens)
            {
                //check
                if (!PendingEventTokens.TryGetValue(tokenID, out tokenInfo))
                {
                    DebugEx.Assert("Block received an internal event with invalid token");
                    return false;
                }

                //consume
                PendingEventTokens.Remove(tokenID);

                //check for token timeout
                if (tokenInfo.Expire.HasValue && (DateTime.UtcNow - tokenInfo.Timestamp) > tokenInfo.Expire.Value)
                {
                    // For example, with Expire = 5 s and consumption 7 s after Timestamp, 7 > 5,
                    // so this path is taken and the call returns false.
                    HandleTokenExpiration(tokenInfo);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Called while ConsumeInternalActionToken still holds the lock; the re-entry works because
        /// C# locks are re-entrant. The expired token has already been removed, so a count of 0
        /// means it was the last one pending. The block is then reset and touched so it solves
        /// again.
        /// </summary>
        protected virtual void HandleTokenExpiration(ActionTokenInfo tokenInfo)
        {
            lock (PendingEventTokens)
                if (PendingEventTokens.Count == 0)
                {
                    ResetState();
                    Touch();
                }
        }

        public virtual void HandleInternalActionRequest(InternalActionRequestInfo RequestInfo)
        {
        }

        /// <summary>
        /// Generates a sleep request to the sleep manager
        /// </summary>
        /// <param name="sleepTime">Sleep duration</param>
        /// <param name="ActionID">Action identifier</param>
        /// <param name="ActionData">Action object</param>
        /// <param name="isExternal">Uses the External action request mechanism (blocks are immediately reactivated)</param>
        /// <returns>Sleep request identifier on which you can call SleepCancel()</returns>
        protected long Sleep(TimeSpan sleepTime, int ActionID = 0, object ActionData = null, bool isExternal = false)
        {
            //sanity check
            if (sleepTime < TimeSpan.Zero)
            {
                // A negative time returns 0 and creates no request. A zero time only logs a
                // warning and proceeds.
                DebugEx.Assert("Negative sleep time detected");
                return 0;
            }
            if (sleepTime == TimeSpan.Zero)
            {
                DebugEx.TraceWarning("Zero sleep time detected");
            }

            //create either external or internal sleep request
            if (!isExternal)
            {
                // The internal path takes a token so the wake-up can be validated later through
                // ConsumeInternalActionToken. The external path uses no token.
                int token = this.GetInternalActionToken();
                return GraphManager.SleepManager.SleepInternal(this, token, ActionID, ActionData, sleepTime);
            }
            else
                return GraphManager.SleepManager.SleepExternal(this, ActionID, ActionData, sleepTime);

        }

        public void SleepCancel(long id)
        {
            GraphManager.SleepManager.CancelRequest(id);
        }

        /// <summary>
        /// This function should be called at the end of a block's constructor
        /// </summary>
        public virtual void OnBuild()
        {
            // Gives every input a starting value. A string gets empty, object or a null type gets
            // null, and other types are built with Activator.CreateInstance, which gives zero for
            // value types. If construction fails the value is left unchanged. Clean() then keeps
            // the starting value from counting as a change.
            foreach (var io in _Inputs)
            {
                var t = io.IOType;
                if (t == typeof(String)) { io.Value = String.Empty; }
                else if (t == typeof(object)) { io.Value = default(object); }
                else if (t != null)
                {
                    try { io.Value = Activator.CreateInstance(io.IOType); }
                    catch { }
                }
                else
                    io.Value = default(object);
                io.Clean();
            }

            // Caches whether any input is connected, for the skip check in ProcessStep.
            hasConnectedInputs = Inputs.Any(io => io.IsConnected);
        }

        public virtual void OnDeploy(bool isFirstDeploy, object User)
        {
            hasConnectedInputs = Inputs.Any(io => io.IsConnected);
        }

        public virtual void OnUndeploy(object User)
        {
        }

        public virtual void HandleExternalActionRequest(ExternalActionRequestInfo RequestInfo)
        {
            // Makes the next ProcessStep run Solve even when no input changed.
            _gotExternalAction = true;
        }

        /// <summary>
        /// Converts a PinID to an actual block IO object
        /// <para/> Should be overrided for multiple IOs per pin
        /// </summary>
        public virtual IEnumerable<IO> PortUid2IO(string id)
        {
            return Enumerable.Empty<IO>();
        }
        public virtual IEnumerable<IO> PortUid2IO_Group(string id, API.Plegma.ThingKey forThing)
        {
            return Enumerable.Empty<IO>();
        }

        public virtual IEnumerable<string> IO2PortUid(IO io)
        {
            return Enumerable.Empty<string>();
        }

        public virtual IEnumerable<string> IO2PortUid_Group(IO io, API.Plegma.ThingKey forThing)
        {
            return Enumerable.Empty<string>();
        }

        internal virtual void OnLoadedIntoGraphManager(GraphManager GraphManager)
        {
            hasConnectedInputs = Inputs.Any(io => io.IsConnected);
        }
        internal virtual void OnUnloadedFromGraphManager(GraphManager GraphManager)
        {
        }

        protected void MarkUninitialized()
        {
            _State = BlockState.Uninitialized;
        }

        /// <summary>
        /// Sends a snapshot of the current output values and flags through the event router. It is
        /// called after each solver step.
        /// </summary>
        private void BroadcastNewValues()
        {
            var solve = new API.Logic.LiveExecutionSolve()
            {
                BlockKey = BlockKey,
                Ios = Outputs.Select(x => new API.Logic.LiveExecutionSolveIo()
                {
                    Value = x.Value,
                    IsTouched = x.IsTouched,
                    IsDirty = x.IsDirty,
                    Index = x.Index,
                    IsOutput = x.IsOutput,
                    IsInput = x.IsInput,
                    IsConnected = x.IsConnected,
                    IoName = x.Name,
                }).ToArray(),
            };
            YEventRouter.EventRouter.TriggerEvent(this, solve);
        }
        #endregion

        #region Properties

        public bool IsThing;
        public bool IsThingIn;
        public bool IsThingOut;
        public bool IsOwnThing;
        public bool IsGroup;
        public bool IsGroupIn;
        public bool IsGroupOut;
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public Graph Graph { get { return _Graph; } }
        public GraphManager GraphManager
        {
            get
            {
                return _Graph != null ? _Graph.GraphManager : null;
            }
        }
        public int UID { get { return _UID; } }
        /// <summary>
        /// A new key is built on every call. It throws NullReferenceException if the block is not
        /// in a graph.
        /// </summary>
        public API.Plegma.BlockKey BlockKey { get { return new API.Plegma.BlockKey(Graph.GraphKey, _UID); } }
        public IReadOnlyList<InputIO> Inputs { get { return _Inputs; } }
        public IReadOnlyList<OutputIO> Outputs { get { return _Outputs; } }

        public BlockState State { get { return _State; } internal set { _State = value; } }

        public virtual bool IsEndpoint { get { return IsEndpointIn || IsEndpointOut; } }
        public virtual bool IsEndpointIn { get { return false; } }
        public virtual bool IsEndpointOut { get { return false; } }

        /// <summary>
        /// Falls back to Cloud when the block has no graph.
        /// </summary>
        public Residency Residency { get { return _Graph != null ? _Graph.Residency : Residency.Cloud; } }

        /// <summary>
        /// If Block is IsThingIn or IsThingOut returns the Thing registration block's thingKey (otherwise null)
        /// </summary>
        public virtual API.Plegma.Thing Thing
        {
            get { return null; }
            protected set { }
        }

        public virtual Blocks.Things.ThingGroupDescriptor GroupDescriptor
        {
            get { return null; }
            protected set { }
        }

        [UIBasicInfo(IsVisible = false, IsAdvanced = true, FriendlyName = "Trace output in UserTrace", InspectorCategory = UIInspectorCategory.Configuration)]
        public bool TraceThis = false;

        /// <summary>
        /// Refreshed by OnBuild, OnDeploy and OnLoadedIntoGraphManager. Connections made after the
        /// last refresh are not reflected until one of these runs again.
        /// </summary>
        bool hasConnectedInputs;
        #endregion
    }
}
