using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Provides specialized base implementation for a Measurement Object Content that manages a state and a payload.
    /// </summary>
    internal abstract class MeasurementObjectContent<T> : MeasurementObjectContent where T : IPayloadContent
    {
        /// <summary>
        /// Builds a new instance of the payload for the given Measurement Engine.
        /// </summary>
        /// <param name="env">The measurement engine environment</param>
        /// <returns>A new sspecialized IPayloadContent instance that provides the paramters used during object creation.</returns>
        private protected abstract T BuildCreationPayload(Environment env);

        /// <summary>
        /// Constructor that takes the task id of the object.
        /// </summary>
        protected MeasurementObjectContent(uint task = 0) : base(task)
        {
        }

        /// <summary>
        /// Gets or sets the payload that provides the paramters used during object creation.
        /// </summary>
        protected T CreationPayload { get; private protected set; }

        /// <summary>
        /// Instanciates a new measurement object
        /// </summary>
        /// <param name="env">The measurement engine environment</param>
        /// <param name="initialState">The state on create</param>
        internal override ObjectCreateResponse Init(Environment env, ObjectState initialState)
        {
            // The payload is built before Instanciate, because subclasses read CreationPayload
            // while creating the object.
            CreationPayload = BuildCreationPayload(env);
            return base.Init(env, initialState);
        }

        /// <summary>
        /// A pending configuration is pushed while the object is still in PreOp, before it moves on
        /// to SafeOp or Op.
        /// </summary>
        internal override void SetSafeOp(Environment env)
        {
            UpdateConfiguration(env);
            base.SetSafeOp(env);
        }

        internal override void SetOp(Environment env)
        {
            UpdateConfiguration(env);
            base.SetOp(env);
        }

        /// <summary>
        /// Updates the configuration of the measurement engine.
        /// </summary>
        /// <param name="env">The measurement engine environment.</param>
        private void UpdateConfiguration(Environment env)
        {
            // The runtime takes a new configuration only in PreOp, so the write waits until the
            // next move out of PreOp.
            if (State == ObjectState.PreOp && PendingConfigUpdate)
            {
                CreationPayload = BuildCreationPayload(env);
                env.RuntimeClient.SetConfig(Id, CreationPayload);
                PendingConfigUpdate = false;
            }
        }

        /// <summary>
        /// Updates the configuration of the measurement engine.
        /// </summary>
        /// <param name="env">The measurement engine environment.</param>
        protected void UpdateConfig(Environment env)
        {
            PendingConfigUpdate = true;

            // A change requested in Op stays pending; the next move out of PreOp applies it.
            if (State == ObjectState.Op)
            {
                return;
            }

            // In PreOp the flag alone is enough; the next SetSafeOp or SetOp applies it.
            if (State == ObjectState.PreOp)
            {
                return;
            }

            // To change a measurement configuration the object MUST first be set to preop.
            SetPreOp(env);
            // From SafeOp this goes to PreOp and back to SafeOp, and the SafeOp step writes the
            // configuration. An object that was in Op before is not returned to Op.
            SetSafeOp(env);
        }
    }
}
