namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// An engine member backed by an object of the runtime (its <see cref="MeasurementObjectContent"/>): its id and state,
    /// and the state transitions PreOp - SafeOp - Op with their hooks.
    /// </summary>
    internal abstract class EngineMember<T> : EngineMemberBase, IEngineObject, IControlEngineObject, IDisposable where T : MeasurementObjectContent
    {
        protected bool _Disposed;

        internal EngineMember(Environment env, string title)
        {
            Env = env;
            Name = title;
        }

        internal Environment Env { get; }

        internal T MOC { get; private set; }

        public uint Id => MOC?.Id ?? 0;

        /// <summary>Reads the object's info from the runtime (and takes over the state reported there).</summary>
        public ObjectInfo GetObjectInfo() => MOC?.GetObjectInfo(Env);

        public ObjectState State => MOC?.State ?? ObjectState.Invalid;

        /// <summary>Set by a set-module-state action while it switches this object.</summary>
        public bool IsDynamicStatus { get; set; }

        /// <summary>The container that drives this object.</summary>
        internal IEngineContainer Caller { get; private set; }

        public void SetCaller(IEngineContainer caller) => Caller = caller;

        private protected abstract T CreateMOC();

        /// <summary>
        /// Creates the content; with initNow the object is created in the runtime (in its initial state) at once.
        /// </summary>
        internal void InitMOC(bool initNow)
        {
            MOC = CreateMOC();
            // the variables of the object (module parameters, inputs, outputs) follow its state
            MOC.StateChanged += (_, e) =>
            {
                if (this is IEngineContainer container)
                    foreach (var variable in container.SubMember.OfType<VariableBase>()) variable.ChangeObjectState(e.OldState, e.NewState);
            };
            if (initNow) EnsureCreated();
        }

        /// <summary>The state the object is created in at the runtime.</summary>
        private protected virtual ObjectState InitialState => ObjectState.PreOp;

        private void EnsureCreated()
        {
            if (MOC != null && MOC.Id == 0)
            {
                MOC.Init(Env, InitialState);
                if (_SortPriority is uint priority && MOC.Id != 0) Env.RuntimeClient.WriteObjectSortOrder(MOC.Id, priority);
            }
        }

        private uint? _SortPriority;

        /// <summary>
        /// Place of the object in the execution order of its container; written to the runtime (at once, or when
        /// the object is created there).
        /// </summary>
        public uint SortPriority
        {
            get => _SortPriority ?? 0;
            set
            {
                _SortPriority = value;
                if (Id != 0) Env.RuntimeClient.WriteObjectSortOrder(Id, value);
            }
        }

        protected virtual bool CanSetSafeOp() => true;

        protected virtual bool CanSetOp() => true;

        protected virtual void OnBeforeStateChange(StateTransition stateTrans)
        {
        }

        protected virtual void OnAfterStateChange(StateTransition stateTrans)
        {
            RaisePropertyChanged(nameof(State));
        }

        private void Transit(ObjectState newState, Action<Environment> transition)
        {
            var stateTrans = new StateTransition(State, newState);
            OnBeforeStateChange(stateTrans);
            transition(Env);
            OnAfterStateChange(stateTrans);
        }

        /// <summary>PreOp to SafeOp (creating the object first if needed); skipped where the object refuses.</summary>
        public void SetSafeOp()
        {
            if (MOC == null || _Disposed) return;
            EnsureCreated();
            if (State != ObjectState.PreOp || !CanSetSafeOp()) return;
            Transit(ObjectState.SafeOp, MOC.SetSafeOp);
        }

        /// <summary>To Op (through SafeOp); skipped where the object refuses.</summary>
        public void SetOp()
        {
            if (MOC == null || _Disposed) return;
            if (State == ObjectState.PreOp) SetSafeOp();
            if (State != ObjectState.SafeOp || !CanSetOp()) return;
            Transit(ObjectState.Op, MOC.SetOp);
        }

        /// <summary>Op back to SafeOp.</summary>
        public void ResetSafeOp()
        {
            if (MOC == null || State != ObjectState.Op) return;
            Transit(ObjectState.SafeOp, MOC.SetSafeOp);
        }

        /// <summary>Back to PreOp (through SafeOp).</summary>
        public void ResetPreOp()
        {
            if (MOC == null) return;
            ResetSafeOp();
            if (State != ObjectState.SafeOp) return;
            Transit(ObjectState.PreOp, MOC.SetPreOp);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_Disposed) return;
            if (disposing && MOC != null && Env?.RuntimeClient != null)
            {
                try
                {
                    ResetPreOp();
                    MOC.RemoveObject(Env);
                }
                catch (TwinCAT.Ads.AdsErrorException ex)
                {
                    Errorhandler(ex);
                }
            }
            _Disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
