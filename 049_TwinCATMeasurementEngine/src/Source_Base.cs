/*
 * Base for data sources that own a list of inputs and a set of data contexts, each context
 * grouping inputs that share one sampling. Inputs go into the context whose SamplingRate equals
 * the requested sampling, and a new context is made on demand and gets the timeline input when one
 * is set. A link counter follows the IsLinkedChanged events of the listed inputs, so IsLinked
 * reports whether any of them is linked. Entering Op trims removable contexts and calls SetOp on
 * sub-members; CleanReferences removes unneeded inputs from contexts and drops unlinked contexts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Base class for sources on <see cref="DataContext"/> objects
    /// </summary>
    internal abstract class Source_Base<T> : EngineContainer<MeasurementObjectContent>, ISource_Base, IInputBaseContainer, ILinkableSourceContainer where T : IInputExternalSource
    {
        /// <summary>
        /// ResultHandler resets this to 0 when it lists its symbols; nothing in this class reads
        /// it.
        /// </summary>
        private protected uint AreaSize;

        #region Base classes
        internal abstract long CycleTime { get; }
        internal Source_Base(Environment env, string title, uint timeCapacity, long timeShift) : base(env, title)
        {
            InputsContent = new EngineMemberCollection<T>();
            TimeCapacity = timeCapacity;
            TimeShift = timeShift;
        }
        #endregion

        #region Source_Base members
        public event EventHandler<ContentChangedEventArgs> InputsChanged;
        /// <summary>
        /// Only DataContext sub-members are checked; other sub-members never make the source count
        /// as used.
        /// </summary>
        public bool IsUsed => SubMember.OfType<DataContext>().Any(x => x.IsLinked);
        public bool IsRunning => State == ObjectState.Op;

        private protected EngineMemberCollection<T> InputsContent { get; }
        private IEnumerable<T> Inputs => InputsContent.SubMember;
        /// <summary>
        /// The timeline input of this source
        /// </summary>
        internal T TimelineInput { get; private protected set; }

        /// <summary>
        /// Returns the data contexts of this source
        /// </summary>
        public IEnumerable<IDataContext> DataContexts => SubMember.OfType<IDataContext>();
        internal IEnumerable<ContextContainer> DataContextObjects => SubMember.OfType<ContextContainer>();

        public IEnumerable<DataContextStatusInfo> GetDataContextStatuses()
        {
            return (
                from context in DataContextObjects
                select new DataContextStatusInfo(context, context.GetStatus())
                ).ToArray();
        }

        /// <summary>
        /// Nonzero while at least one listed input reports itself linked; counting starts when
        /// AddInputToList subscribes to the input.
        /// </summary>
        public bool IsLinked => _LinkCounter != 0;        

        internal uint TimeCapacity { get; }

        /// <summary>
        /// a value indicating how much earlier a timestamp is registered on the ringbuffer
        /// </summary>
        internal long TimeShift { get; }
        #endregion

        #region Container implementation        
        public override void Add(IEngineMember add)
        {
            // Only ContextContainer instances may become sub-members; anything else throws
            // ArgumentException.
            if (add is not ContextContainer) { throw new ArgumentException("Invalid type for parameter add. Not derived from DataContext!"); }
            base.Add(add);
        }
        #endregion

        #region IInputExternalSourceContainer implementation
        /// <summary>
        /// Puts the given input into the context for this sampling and returns the same instance;
        /// any failure is wrapped in EngineException, reported through Errorhandler and rethrown.
        /// </summary>
        internal T CreateInput(T input, DataSampling sampling)
        {
            try
            {
                DueFindOrCreateContext(sampling).AddInput(input);
                return input;
            }
            catch (Exception ex)
            {
                EngineException vs_ae = new EngineException("CreateInput failed on InputSource '" + Name + "'.", ex);
                Errorhandler(vs_ae);
                throw vs_ae;
            }
        }
        internal Input_Context AddInput(T externalInput) 
        {
            try
            {
                // AddInput always uses normal sampling and returns the Input_Context made by the
                // context, not the input.
                DataSampling sampling = DataSampling.Normal;
                return DueFindOrCreateContext(sampling).AddInput(externalInput);
            }
            catch (Exception ex)
            {
                EngineException vs_ae = new EngineException($"Add input '{externalInput}' failed on InputSource '{Name}'.", ex);
                Errorhandler(vs_ae);
                throw vs_ae;
            }
        }

        internal Input_Context CreateOversamplingInput(T input)
        {
            try
            {
                // A non-array input is refused with an error message and a null result, not an
                // exception.
                if (input.IsArray == false) { RaiseMessage("Input is no Array", MessageEventArgs.MessageType.Error); return null; }
                // The oversampling factor is the input's NumSubSymbols; e.g. an array input with
                // 10 subsymbols goes to an oversampling context with factor 10.
                DataSampling sampling = new DataSampling(DataSamplingType.Oversampling, (uint)input.NumSubSymbols);
                return DueFindOrCreateContext(sampling).AddInput(input);
            }
            catch (Exception ex)
            {
                EngineException vs_ae = new EngineException("CreateInput failed on InputSource '" + Name + "'.", ex);
                Errorhandler(vs_ae);
                throw vs_ae;
            }
        }
        #endregion

        #region IViewSource Members       
        public IDataContext CreateContext(DataSampling sampling)
        {
            return DueCreateContext(sampling);
        }
        private ContextContainer DueCreateContext(DataSampling sampling)
        {
            try
            {
                // The context's cycle time is derived from this source's CycleTime by the
                // sampling.
                long cycleTime_ns = sampling.ComputeCycleTime(CycleTime);
                ContextContainer context = new ContextContainer(Env, MOC.Id, sampling, cycleTime_ns, TimeCapacity, TimeShift);
                //Timeline is used for results with different cycletime
                if (TimelineInput != null) { context.AddInput(TimelineInput); }
                // Adding goes through Add, so the new context passes the ContextContainer type
                // check.
                Add(context);
                return context;
            }
            catch (Exception ex)
            {
                EngineException ex2 = new EngineException("CreateContext failed on InputSource '" + Name + "'.", ex);
                Errorhandler(ex2);
                throw ex2;
            }
        }
        /// <summary>
        /// looks for a existing DataContext instance with the given sampling rate and returns it. Otherwise it creates a new DataContext.
        /// </summary>
        /// <param name="sampling"></param>
        /// <returns></returns>
        public IDataContext FindOrCreateContext(DataSampling sampling)
        {
            return DueFindOrCreateContext(sampling);
        }

        private protected ContextContainer DueFindOrCreateContext(DataSampling sampling)
        {
            // The first context with an equal SamplingRate is reused; a new one is made and added
            // only when none matches.
            ContextContainer context = (from dc in DataContextObjects where dc.SamplingRate == sampling select dc).FirstOrDefault();
            return context ?? DueCreateContext(sampling);
        }
        #endregion
        protected override void OnAfterStateChange(StateTransition stateTrans)
        {
            if(stateTrans.IsSetOp())
            {
                // Empty contexts are removed before SetOp is passed on, so removed contexts are
                // not switched to Op.
                RemoveEmptyDataContexts();
                foreach (var obj in SubMember)
                {
                    var control = obj as IControlEngineObject;
                    control?.SetOp();
                }
            }
            base.OnAfterStateChange(stateTrans);
        }
        private void RemoveEmptyDataContexts()
        {
            var removables = DataContextObjects.Where(x => x.IsRemoveable).ToArray();
            // A single removable context is left alone; RemoveRange is called only with two or
            // more.
            if (removables.Length > 1)
            {
                //remove leaves 1 if collection has > 1 members
                RemoveRange(removables);
            }
        }
        public void RemoveInput(T input)
        {
            // Inputs not held by this source are ignored without error.
            if (InputsContent.SubMember.Contains(input))
            {
                // A linked input throws EngineException_IsLinked and stays in the list.
                if (!input.IsRemoveable) { throw new EngineException_IsLinked("Can not remove input " + input.Name + " because there are active links to it."); }
                RemoveInputFromList(input);
                // Once only timeline inputs remain, the timeline input is removed too through the
                // same checks; e.g. removing the last signal input also drops TimelineInput and
                // throws if it is linked.
                if (!InputsContent.SubMember.Any(inp => !inp.IsTimeline))
                {
                    RemoveInput(TimelineInput);
                }
            }
        }

        public void Remove(IInputBase input)
        {
            if (input is T ex)
            {
                // After the removal, CleanReferences also takes removable inputs out of the data
                // contexts.
                RemoveInput(ex);
                CleanReferences();
            }
        }

        #region Container members
        protected virtual void AddInputToList(T input)
        {
            InputsContent.Add(input);
            // The subscription feeds the link counter, so an input that is linked while being
            // added counts only after its next change.
            input.IsLinkedChanged += Input_IsLinkedChanged;
            OnInputsContentChanged();
            InputsChanged?.Invoke(this, ContentChangedEventArgs.CreateAdded(input));
        }
        protected virtual void RemoveInputFromList(T input)
        {
            InputsContent.Remove(input);
            // Unsubscribing stops a removed input from changing the counter.
            input.IsLinkedChanged -= Input_IsLinkedChanged;
            OnInputsContentChanged();
            InputsChanged?.Invoke(this, ContentChangedEventArgs.CreateRemoved(input));
        }
        private protected virtual void OnInputsContentChanged() { }
        #endregion
        #region linkcounter implementation
        private uint _LinkCounter;
        private void Input_IsLinkedChanged(object sender, EventArgs e)
        {
            // Input_Base raises IsLinkedChanged only on a real change, so each input alternates
            // between increment and decrement.
            if (sender is Input_Base ext_inp)
            {
                if (ext_inp.IsLinked) { _LinkCounter++; }
                else { _LinkCounter--; }
            }
        }
        #endregion
        #region Remove unused or worthless structures
        public void CleanReferences()
        {
            if (State > ObjectState.Op) { return; }

            // The array fixes the set before contexts start dropping inputs.
            T[] inps = CollectRemoveableVariables().ToArray();

            foreach (DataContext context in DataContexts.OfType<DataContext>().ToArray()) 
            {
                foreach (Input_Base item in inps.OfType<Input_Base>())
                {
                    context.RemoveInput(item);
                }
            }

            // Contexts left without a link are then removed.
            CleanUnlinkedDataContext();
        }
        private IEnumerable<T> CollectRemoveableVariables()
        {
            // While any signal input is still linked, only the unlinked signal inputs are
            // collected and the timeline stays; e.g. {timeline, A linked, B unlinked} gives {B},
            // but {timeline, B unlinked} gives both.
            if (Inputs.Any(x => x.IsTimeline == false && x.IsRemoveable == false))
                return Inputs.Where(x => x.IsTimeline == false && x.IsRemoveable);
            return Inputs.OfType<T>();
        }
        internal void CleanUnlinkedDataContext()
        {
            // The array copy lets RemoveRange change the sub-members without breaking the query.
            RemoveRange(DataContexts.OfType<DataContext>().Where(x => x.IsLinked == false).ToArray());
        }

        public virtual bool Contains(IInputBase input) 
        {
            // Only instances of T can be contained; any other input gives false.
            if (input is T externalInput)
            {
                return InputsContent.SubMember.Contains(externalInput);
            }
            return false;
        }
        #endregion

    }
}
