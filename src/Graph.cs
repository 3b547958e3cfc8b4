using System;
using System.Collections.Generic;
using System.Linq;
using Obdetra.API.Plegma;

namespace Obdetra.Logic
{
    /// <summary>
    /// A set of connected blocks. The host builds it (AddBlock, Connect), validates and deploys it,
    /// then hands it to a GraphManager through its Loader.
    /// </summary>
    public class Graph
    {
        public readonly GraphKey GraphKey;
        public readonly List<Block> Blocks = new List<Block>();
        public readonly Dictionary<int, Block> BlockLookup = new Dictionary<int, Block>();
        internal GraphState _State = GraphState.Clean;
        public bool IsWarmupSolve { get; private set; }
        public DateTime ExternalActionRequestTimestamp;
        public DateTime InternalActionRequestTimestamp;
        internal readonly Queue<GraphManager.ActionRequest[]> ExternalActionQueue = new Queue<GraphManager.ActionRequest[]>();
        internal readonly Queue<GraphManager.ActionRequest> InternalActionQueue = new Queue<GraphManager.ActionRequest>();

        private GraphManager _GraphManager;
        private int lastBlockUID;
        private bool isSolving;

        public Graph(GraphKey GraphKey)
        {
            this.GraphKey = GraphKey;
        }

        public GraphManager GraphManager { get { return _GraphManager; } }
        public Residency Residency { get { return _GraphManager != null ? _GraphManager.Residency : Residency.Unkown; } }
        public GraphState State { get { return _State; } }

        public void AddBlock(Block block)
        {
            block._UID = ++lastBlockUID;
            block._Graph = this;
            Blocks.Add(block);
            BlockLookup.Add(block._UID, block);
            block.OnBuild();
        }

        public void Connect(OutputIO output, InputIO input)
        {
            input.ConnectedOutput = output;
            output.ConnectedInput.Add(input);
        }

        public List<BuildValidationResult> Validate()
        {
            var results = new List<BuildValidationResult>();
            foreach (var block in Blocks)
                block.Validate(results);
            return results;
        }

        public void Deploy(bool isFirstDeploy, object User)
        {
            foreach (var block in Blocks)
                block.OnDeploy(isFirstDeploy, User);
        }

        /// <summary>Marks the graph as having solve work.</summary>
        public void Touch()
        {
            _State = GraphState.Pending;
        }

        /// <summary>
        /// One pass over the blocks. A block OnHold waits for its wake-up, which touches it. The
        /// graph stays Pending while any block is, then OnHold while any block is; otherwise the
        /// round ends and the graph is Clean.
        /// </summary>
        public void SolveStep()
        {
            if (!isSolving)
            {
                isSolving = true;
                foreach (var block in Blocks)
                    block.OnGraphSolveBegin();
            }

            foreach (var block in Blocks)
                if (block.State != BlockState.OnHold)
                    block.ProcessStep();

            if (Blocks.Any(b => b.State == BlockState.Pending))
                _State = GraphState.Pending;
            else if (Blocks.Any(b => b.State == BlockState.OnHold))
                _State = GraphState.OnHold;
            else
            {
                foreach (var block in Blocks)
                    block.OnGraphSolveEnd();
                isSolving = false;
                _State = GraphState.Clean;
            }
        }

        /// <summary>Drops all solve work: every block is reset and the graph is Clean.</summary>
        public void Reset()
        {
            foreach (var block in Blocks)
                block.ResetState();
            isSolving = false;
            _State = GraphState.Clean;
        }

        /// <summary>
        /// Binds the graph to its manager, then solves it once as a warm-up, which leaves it Clean.
        /// </summary>
        internal void OnLoadedIntoGraphManager(GraphManager GraphManager)
        {
            _GraphManager = GraphManager;
            foreach (var block in Blocks)
                block.OnLoadedIntoGraphManager(GraphManager);

            IsWarmupSolve = true;
            try
            {
                // In order, a pass settles at least one more block, so Blocks.Count passes suffice.
                _State = GraphState.Pending;
                for (int i = 0; i <= Blocks.Count && _State != GraphState.Clean; i++)
                    SolveStep();
            }
            finally
            {
                IsWarmupSolve = false;
            }
        }

        internal void OnUnloadedFromGraphManager(GraphManager GraphManager)
        {
            foreach (var block in Blocks)
                block.OnUnloadedFromGraphManager(GraphManager);
            _GraphManager = null;
        }
    }
}
