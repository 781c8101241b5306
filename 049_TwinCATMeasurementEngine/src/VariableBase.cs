namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Base class for all Variable implementations of <see cref="IVariable"/> and '<see cref="IFilter"/> interface that
    /// expose Category and Enabled as a bindable property.
    /// </summary>
    internal abstract class VariableBase : EngineMemberBase, ICategoryMember
    {
        internal VariableBase(Environment env, string name)
        {
            Env = env;
            Name = name;
            Enabled = true;
            // New variables start in PreOp, not Invalid, so they are usable before any state
            // change arrives.
            ObjectState = ObjectState.PreOp;
        }

        private protected Environment Env { get; private set; }


        public virtual string Category => null;


        protected virtual void RaiseCategoryChanged()
        {
            RaisePropertyChanged(nameof(Category));
        }
        public string DisplayColor { get; private protected set; }
        /// <summary>
        /// Gets the current state of the object
        /// </summary>
        internal ObjectState ObjectState { get; private protected set; }
        /// <summary>
        /// Sets the state of the object.
        /// </summary>
        /// <param name="prevState">The previous state.</param>
        /// <param name="newState">The new state.</param>
        internal virtual void ChangeObjectState(ObjectState prevState, ObjectState newState)
        {
            // prevState is not checked; the new state always overwrites the current one.
            ObjectState = newState;
        }
        public abstract LinkMode LinkType { get; }
        public abstract object ReadValue();
        public abstract System.Collections.Generic.IEnumerable<object> ValuePreview { get; }
    }
}
