/*
 * A data context that groups further sub-contexts, each sharing its source id, sampling rate,
 * cycle time, time capacity and time shift. An input goes into the container's own area first,
 * then into the first existing sub-context that accepts it, and otherwise into a newly created
 * sub-context. Removing the last input of a sub-context drops that sub-context. Linked state,
 * status, error, membership and FIFO size are answered across the container and all of its
 * sub-contexts. Sub-contexts are started one per StartSubContext call, and on the transition to
 * SafeOp those not yet in Op are folded back into the container by moving their inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class ContextContainer : DataContext, IDataContext
    {
        internal ContextContainer(Environment env, uint inSourceId, DataSampling samplingRate, long cycleTime, uint timeCapacity, long timeShift)
          : base(env, inSourceId, samplingRate, cycleTime, timeCapacity, timeShift)
        { }

        /// <summary>
        /// Gets the timeline input
        /// </summary>
        public IInput Timeline { get => ContextTimeline; }

        /// <summary>
        /// Set by AddInput whenever the input it returns is a timeline, and removed first during
        /// Dispose.
        /// </summary>
        internal Input_Context ContextTimeline { get; private set;}

        /// <summary>
        /// Gets the linkable inputs of the container
        /// </summary>
        public override IEnumerable<IExternalInput> Inputs => base.Inputs.Union(this.SubContexts.SelectMany(c => c.Inputs));

        internal override IEnumerable<Input_Context> Input_Bases => base.Input_Bases.Union(this.SubContexts.SelectMany(c => c.Input_Bases));


        /// <summary>
        /// Both views filter SubMember by type; Add admits only Input_ExternalSource, DataPool and
        /// DataContext members.
        /// </summary>
        internal IEnumerable<DataPool> DataPools => this.SubMember.OfType<DataPool>();

        public override bool IsLinked => base.IsLinked || SubContexts.Any(c => c.IsLinked);

        internal IEnumerable<DataContext> SubContexts => this.SubMember.OfType<DataContext>();


        /// <summary>
        /// Acts only when tarInput is an Input_Mapping, mapping is an InputMapping and the mapping
        /// input's base is an Input_Context; otherwise nothing happens. The context input is taken
        /// out of the mapping before it is removed from whichever context holds it.
        /// </summary>
        public void RemoveMappingInput(IInputMapping mapping, IMappingInput tarInput)
        {
            Input_Mapping mappingInput;
            if ((mappingInput = tarInput as Input_Mapping) != null && mapping is InputMapping m && mappingInput.BaseInput is Input_Context input)
            {

                m.RemoveMappedInput(input);
                RemoveInput(input);
            }
        }

        /// <summary>
        /// Checks the container, then each sub-context in enumeration order, and returns the first
        /// status with a non-zero Error. If none has an error, the container's own status is
        /// returned, so sub-context statuses are not reported.
        /// </summary>
        public DataContextStatus GetStatus()
        {
            var _status = ReadOwnStatus();

            if (_status.Error != 0)
                return _status;

            foreach (var context in this.SubContexts)
            {
                var _ctxStatus = context.ReadOwnStatus();
                if (_ctxStatus.Error != 0)
                    return _ctxStatus;
            }
            return _status;
        }

        /// <summary>
        /// Same order as GetStatus, returning the first non-zero code. ReadOwnError yields 0 when
        /// there is no MOC or the read throws, so such contexts count as error-free.
        /// </summary>
        public int ReadError()
        {
            int _res = ReadOwnError();

            if (_res != 0)
                return _res;

            foreach (var context in this.SubContexts)
            {
                _res = context.ReadOwnError();
            if (_res != 0)
                return _res;
            }
            return 0;
        }

        /// <summary>
        /// The base AddInput returns null when ConfigureInput refuses the input, for example when
        /// the image size or dynamic symbol slots would have to grow while the remote object is in
        /// Op. Each existing sub-context is tried in order, then a new one is created; the method
        /// throws if even that fails.
        /// </summary>
        internal override Input_Context AddInput(IInputExternalSource srcInput)
        {
            var _inputBase = base.AddInput(srcInput);
            if (_inputBase == null)
            {
                foreach (var context in this.SubContexts)
                {
                    _inputBase = context.AddInput(srcInput);
                    if (_inputBase != null)
                        break;
                }
            }
            if (_inputBase == null)
            {
                _inputBase = this.CreateSubContext(srcInput);
                if (_inputBase == null)
                    throw new EngineException($"Create input on subcontext on '{this.Name}' failed.");
            }

            // A timeline input replaces ContextTimeline no matter which context, own or sub, ended
            // up holding it.
            if (_inputBase.IsTimeline)
                ContextTimeline = _inputBase;
            return _inputBase;
        }

        /// <summary>
        /// Rejects every other member type with EngineException.
        /// </summary>
        public override void Add(IEngineMember add)
        {
            if ((add is Input_ExternalSource) || (add is DataPool) || (add is DataContext))
                base.Add(add);
            else throw new EngineException("Invalid type for parameter add. Not derived from BaseInput!");
        }

        /// <summary>
        /// The container's own inputs are searched first. FirstOrDefault stops at the first
        /// sub-context whose RemoveInput succeeds, so the predicate both finds and removes the
        /// input. A sub-context left with no inputs is unsubscribed and removed.
        /// </summary>
        public override bool RemoveInput(Input_Base remInput)
        {
            if (base.RemoveInput(remInput))
                return true;

            var _sub = this.SubContexts.FirstOrDefault(c => c.RemoveInput(remInput));
            if (_sub != null) {
                if (!_sub.Inputs.Any())
                    this.RemoveSubContext(_sub);
                return true; }

            return false;
        }


        /// <summary>
        /// The new sub-context copies the container's settings through the
        /// DataContext(ContextContainer) constructor. Its InputsChanged is forwarded so listeners
        /// on the container see its changes. The result is null when the new context cannot
        /// configure the input.
        /// </summary>
        private Input_Context CreateSubContext(IInputExternalSource srcInput)
        {
            var _subContext = new DataContext(this);
            _subContext.InputsChanged += SubContext_InputsChanged;
            this.Add(_subContext);
            return _subContext.AddInput(srcInput);
        }

        private void RemoveSubContext(DataContext subContext)
        {
            subContext.InputsChanged -= SubContext_InputsChanged;
            base.Remove(subContext);
        }

        private void SubContext_InputsChanged(object sender, ContentChangedEventArgs e) => this.RaiseInputsChanged(e);


        /// <summary>
        /// Does one step per call. If the container itself is below Op, it is taken through SafeOp
        /// to Op and null is returned. Otherwise the first sub-context below Op is started and
        /// returned. A null result therefore means either that the container was just started or
        /// that no sub-context was left to start.
        /// </summary>
        internal DataContext StartSubContext()
        {
            if (this.State < ObjectState.Op)
            {
                SetSafeOp();
                SetOp();
                return null;
            }

            var _nextOp = this.SubContexts.FirstOrDefault(c => c.State < ObjectState.Op);
            if (_nextOp != null)
            {
                _nextOp.SetSafeOp();
                _nextOp.SetOp();
            }

            return _nextOp;
        }

        /// <summary>
        /// The base runs first, so DataContext recomputes the context size before loose
        /// sub-contexts are merged into this container.
        /// </summary>
        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);
            if (stateTrans.IsSetSafeOp())
            {
                this.SquaschSubContexts();
            }
        }

        /// <summary>
        /// Resets the container and every sub-context to SafeOp, then merges every sub-context that
        /// is now below Op into the container.
        /// </summary>
        public void ResetAllToSafeOp()
        {
            this.ResetSafeOp();
            foreach (var context in this.SubContexts)
                context.ResetSafeOp();
            this.SquaschSubContexts();
        }

        /// <summary>
        /// Each pass moves every input of one sub-context below Op into the container and then
        /// removes that sub-context. Move configures each input on the container, which may grow
        /// its image size or throw. The loop ends once every remaining sub-context is in Op.
        /// </summary>
        private void SquaschSubContexts()
        {
            while (FindLooseSubContext(out DataContext context))
            {
                context.Move(this);
                base.Remove(context);
            }
        }

        private bool FindLooseSubContext(out DataContext context)
        {
            context = this.SubContexts.FirstOrDefault(c => c.State < ObjectState.Op);
            return context != null;
        }

        public override bool Contains(IInputBase input)
        {
            if (base.Contains(input))
                return true;

            if (SubContexts.Any(dc => dc.Contains(input)))
                return true;
            return false;
        }

        /// <summary>
        /// While disposing, the timeline input is removed first and then every unlinked own input,
        /// before base disposal. Enabled is cleared after base.Dispose in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_Disposed)
            {
                if (this.ContextTimeline != null)
                {
                    this.RemoveInput(ContextTimeline);
                }

                this.Clean();
            }
            base.Dispose(disposing);
            this.Enabled = false;
        }

        /// <summary>
        /// ToList takes a snapshot because RemoveInput changes InputsContent during the loop; only
        /// the container's own inputs are examined, not those of sub-contexts.
        /// </summary>
        private void Clean()
        {
            //Inputs with no bindings
            foreach (var removable in this.InputsContent.SubMember.Where(inp => !inp.IsLinked).ToList())
                this.RemoveInput(removable);
        }

        /// <summary>
        /// Smallest FIFO size across the container and its sub-contexts; for example 4096 and 256
        /// give 256.
        /// </summary>
        internal uint GetMinFifoSize()
        {
            var _size = this.GetFifoSize();
            if (this.SubContexts.Any())
            {
                var _subSize = this.SubContexts.Select(sc => sc.GetFifoSize()).Min();
                _size = Math.Min(_size, _subSize);
            }
            return _size;
        }

        /// <summary>
        /// Each context derives its own cycle time from the shared base value through its sampling
        /// rate.
        /// </summary>
        internal override void UpdateBaseCycleTime(long cycleTime)
        {
            base.UpdateBaseCycleTime(cycleTime);
            foreach (var context in this.SubContexts)
                context.UpdateBaseCycleTime(cycleTime);
        }

    }
}
