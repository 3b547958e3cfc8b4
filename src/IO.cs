using System;

namespace Obdetra.Logic
{
    /// <summary>
    /// An input or output of a block: a typed value with the flags a solve round reads.
    /// </summary>
    public abstract class IO
    {
        public readonly Block OwnerBlock;
        protected internal int _Index;
        public Type IOType;
        public string Name = "";
        public string Description = "";
        public IOState State;

        /// <summary>Written since the last Clean.</summary>
        protected internal bool _ValueTouched;
        private bool _ValueDirty;
        private object _Value;

        protected IO(Block OwnerBlock)
        {
            this.OwnerBlock = OwnerBlock;
        }

        public int Index { get { return _Index; } }

        /// <summary>
        /// Every write touches the IO; a write of a value unequal to the one before also makes it
        /// dirty.
        /// </summary>
        public object Value
        {
            get { return _Value; }
            set
            {
                if (!Equals(_Value, value))
                    _ValueDirty = true;
                _Value = value;
                _ValueTouched = true;
            }
        }

        public bool IsTouched { get { return _ValueTouched; } }
        public bool IsDirty { get { return _ValueDirty; } }
        public bool IsInput { get { return this is InputIO; } }
        public bool IsOutput { get { return this is OutputIO; } }
        public abstract bool IsConnected { get; }

        public void Clean()
        {
            _ValueTouched = false;
            _ValueDirty = false;
            State = IOState.UnTouched;
        }
    }
}
