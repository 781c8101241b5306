/*
 * Abstract base for modules built from an IModuleInfo, holding their inputs, parameters and
 * outputs as child members and wiring those members to module-level behaviour. Add sorts each new
 * member into input, parameter or output groups and subscribes to events on outputs and on the
 * channel-count parameter. Output events are turned into pipeline invocations, link counting for
 * IsLinked, or server reads. Writing the channel-count parameter grows or shrinks every dynamic
 * input pointer array through the SymbolCreator, which must be assigned before parameters are
 * added. SerializerHelper converts payloads to and from MessagePack.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Engine
{
    internal abstract class CustomModule<T> : EngineContainer<T>, ICustomModule_Internal
        where T : MeasurementObjectContent
    {
        protected bool _IsInitialized;

        private IModuleInfo _ModuleInfo;
        protected ObservableCollection<Guid> _InterfaceGuids;
        protected SamplingContext _SamplingContext;
        protected ObservableCollection<ICallback> _Callbacks;

        /// <summary>
        /// Add fills the input, parameter and output collections, and each is exposed only as a
        /// read-only view.
        /// </summary>
        private MemberGroupCollection _InputGroups = new MemberGroupCollection();
        private MemberGroupCollection _ParameterGroups = new MemberGroupCollection();
        private MemberGroupCollection _OutputGroups = new MemberGroupCollection();
        private MemberGroupCollection _MethodGroups = new MemberGroupCollection();

        private List<Guid> _LicenseIds;

        protected abstract void SetSymbolCreator();
        public abstract byte[] GetInitData();
        public abstract void Reset();

        public abstract IEnumerable<KeyValuePair<string, object>> CallbacksSumCall();

        public abstract void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port);

        /// <summary>
        /// The two handlers are created once and kept in properties, so every output is subscribed
        /// with the same delegate instance.
        /// </summary>
        internal CustomModule(Environment env, IModuleInfo moduleInfo, uint taskId)
            : base(env, moduleInfo.Name)
        {            
            CustomOutput_IsLinkedChanged = new EventHandler(OnCustomOutput_IsLinkedChanged);
            Member_UpdateValueFromServer = new EventHandler(OnMember_UpdateValueFromServer);
            _ModuleInfo = moduleInfo;
            Name = moduleInfo.Name;
            TaskId = taskId;
            _LinkedContexts = new List<IDataContext>();
            InputConnections = new EngineMemberCollection<IInput>();
            _InterfaceGuids = new ObservableCollection<Guid>();
            _Callbacks = new ObservableCollection<ICallback>();
            _LicenseIds = new List<Guid>();
        }
        
        private protected EngineMemberCollection<IInput> InputConnections {get; set;}
        
        public uint TaskId { get; protected set; }

        public IModuleInfo ModuleInfo
        {
            get { return _ModuleInfo; }
        }
        public IReadOnlyCollection<Guid> InterfaceGuids { get { return _InterfaceGuids; } }
        public virtual LambdaState LambdaState { get { return LambdaState.None; } }

        public abstract ModuleErrorInfo ErrorInfo { get; }

        public SamplingContext SamplingContext
        {
            get { return _SamplingContext; }
            set
            {
                // Assigning an equal context does nothing: no event is raised and no acquisition
                // is cleared.
                if (!_SamplingContext.Equals(value))
                {
                    _SamplingContext = value;
                    OnSamplingContextChanged();
                }
            }
        }

        public event EventHandler<ValueEventArgs<SamplingContext>> SamplingContextChanged;

        /// <summary>
        /// Subscribers are told first, then every CustomOutput in the whole member subtree drops
        /// its acquisition, since it was taken under the old context.
        /// </summary>
        private void OnSamplingContextChanged()
        {
            SamplingContextChanged?.Invoke(this, new ValueEventArgs<SamplingContext>(SamplingContext));
            foreach (CustomOutput item in SubMemberRecursive.OfType<CustomOutput>())
            {
                item.ClearAcquisition();
            }
        }

        public virtual bool HasCallback { get { return false; } }
        public virtual int CallbackCount { get { return 0; } }
        public IEnumerable<ICallback> Callbacks { get { return _Callbacks; } }
        
        public abstract bool IsVisualizationOnly { get; }

        protected ICustomSymbolCreator SymbolCreator { get; set; }

        public abstract bool IsHelperModule { get; }
        
        public IReadOnlyCollection<IModuleMemberGroup> InputGroups { get { return _InputGroups.AsReadOnly(); } }
        public IReadOnlyCollection<IModuleMemberGroup> ParameterGroups { get { return _ParameterGroups.AsReadOnly(); } }
        public IReadOnlyCollection<IModuleMemberGroup> OutputGroups { get { return _OutputGroups.AsReadOnly(); } }
        public IEnumerable<ICustomInputPointerArray> DynamicModuleInputPointer { get { return SubMember.OfType<ICustomInputPointerArray>(); } }
        public IReadOnlyCollection<Guid> LicenseIds { get { return _LicenseIds.AsReadOnly(); } }
        
        /// <summary>
        /// The base container takes the member first; then the checks run in order input pointer,
        /// parameter, output, and the first match returns, so a member matching several kinds joins
        /// only one group.
        /// </summary>
        public override void Add(IEngineMember add)
        {
            base.Add(add);
            if (add is ICustomInputPointer cInputPointer)
            {
                _InputGroups.AddGroupMember(cInputPointer);
                return;
            }
            if (add is ICustomParameter cParameter)
            {
                _ParameterGroups.AddGroupMember(cParameter);
                // SymbolCreator is dereferenced here, so it must be set before any parameter is
                // added; only the parameter that is the creator's NumChannelParameter gets the
                // resize handler.
                if (cParameter is CustomParameter param && cParameter == SymbolCreator.NumChannelParameter)
                {
                    param.OnWriteValueString += NumChannelParameter_OnWriteValueString;
                }
                return;
            }
            if (add is ICustomOutput cOutput)
            {
                _OutputGroups.AddGroupMember(cOutput);
                if (add is CustomOutput output)
                {
                    output.EngineAcquisitionOrder += Output_EngineAcquisitionOrder;
                    output.IsLinkedChanged += CustomOutput_IsLinkedChanged;
                    // Outputs take the module's MOC title as their root name.
                    output.RootName = MOC.Title;
                    output.UpdateValueFromServer += Member_UpdateValueFromServer;
                }
            }
        }

        private EventHandler CustomOutput_IsLinkedChanged { get; }

        private uint _LinkCounter;
        /// <summary>
        /// Counts linked outputs: +1 when a ModuleOutput reports linked, -1 when it reports
        /// unlinked; other senders are ignored, and IsLinked is true while the count is nonzero.
        /// </summary>
        private void OnCustomOutput_IsLinkedChanged(object sender, EventArgs e)
        {
            if (sender is ModuleOutput moduleOutput)
            {
                if (moduleOutput.IsLinked)
                {
                    _LinkCounter++;
                }
                else
                {
                    _LinkCounter--;
                }
            }
        }
        private EventHandler Member_UpdateValueFromServer { get; }

        /// <summary>
        /// Refreshes an output from the server by reading ByteSize bytes of the parameter addressed
        /// by this module's Id and the output's Pid, then writing them into the local symbol.
        /// </summary>
        private void OnMember_UpdateValueFromServer(object sender, EventArgs e)
        {
            if (sender is CustomOutput cOut)
            {
                byte[] data = Env.ReadObjectParameter(Id, cOut.Pid, (int)cOut.ByteSize, cOut.Name);
                cOut.WriteLocalSymbolValue(data, false);
            }
        }

        /// <summary>
        /// Forwards an output's acquisition request as a GetAcquisition pipeline invocation,
        /// passing the same args object on as the argument.
        /// </summary>
        private void Output_EngineAcquisitionOrder(object sender, AcquisitionEventArgs e)
        {
            InvokePipeline(PipelineInvokation.GetAcquisition, e);
        }

        protected virtual void NumChannelParameter_OnWriteValueString(object sender, ValueEventArgs<string> e)
        {
            // uint.Parse throws on non-numeric or negative text; a value of 0 leaves all arrays
            // unchanged.
            uint channelCount = uint.Parse(e.Value);
            if (channelCount < 1)
            {
                return;
            }

            // Each array is resized to match the first dimension's size: with length 2 and 4
            // channels, pointers for indexes 2 and 3 are added; with 1 channel, one pointer is
            // removed from the end.
            foreach (ICustomInputPointerArray cArray in DynamicModuleInputPointer)
            {
                uint arrayLength = cArray.Dimensions.FirstOrDefault().Size;
                if (channelCount > arrayLength)
                {
                    for (uint i = arrayLength; i < channelCount; i++)
                    {
                        AddInputPointerTo(cArray, i);
                    }
                }
                else if (channelCount < arrayLength)
                {
                    uint remove = arrayLength - channelCount;
                    for (uint i = 0; i < remove; i++)
                    {
                        RemoveInputPointerFrom(cArray);
                    }
                }
            }
            // The parameter is refreshed once, after all arrays have been adjusted.
            OnSymbolsChanged();
        }

        /// <summary>
        /// The index is passed as the new pointer's index, which is used in its name, and each
        /// member returned by the creator is added to the array.
        /// </summary>
        private void AddInputPointerTo(ICustomInputPointerArray inputArray, uint arrayLength)
        {            
            foreach (var item in SymbolCreator.AddNewInputPointer(SymbolCreator.InputSymbolProperty, SymbolCreator.InputSymbolProperty.Name, arrayLength))
            {
                inputArray.Add(item);              
            }            
        }

        private void RemoveInputPointerFrom(ICustomInputPointerArray inputArray)
        {
            // Only the last input pointer is removed; an array with none is left as it is.
            var lastCPtr = inputArray.SubMember.OfType<ICustomInputPointer>().LastOrDefault();
            if (lastCPtr == null)
            {
                return;
            }
            inputArray.Remove(lastCPtr);
        }

        private void OnSymbolsChanged()
        {
            // Nothing to refresh when the creator has no channel-count parameter.
            if (SymbolCreator.NumChannelParameter == null)
            {
                return;
            }
            SymbolCreator.NumChannelParameter.ExternalRefreshOnSymbolChange();            
        }

        public bool Implement_Reset { get { return true; } }
        public event EventHandler<InvokePipelineArgs> PipelineInvoke;
        
        public event EventHandler LinkedContextsChanged;
        private void RaiseLinkedContextsChanged()
        {
            LinkedContextsChanged?.Invoke(this, EventArgs.Empty);
        }

        private protected List<IDataContext> _LinkedContexts;
        public IEnumerable<IDataContext> LinkedContexts { get { return _LinkedContexts.AsEnumerable<IDataContext>(); } }

        /// <summary>
        /// One reason with an optional argument, or several reason/argument pairs in a single
        /// event.
        /// </summary>
        public void InvokePipeline(PipelineInvokation reason, object arg = null)
        {
            PipelineInvoke?.Invoke(this, new InvokePipelineArgs(reason, arg));
        }
        public void InvokePipeline(params KeyValuePair<PipelineInvokation, object>[] args)
        {
            PipelineInvoke?.Invoke(this, new InvokePipelineArgs(args));
        }
        
        /// <summary>
        /// Relays another invoker's event, keeping that invoker as the sender.
        /// </summary>
        private void PipelineInvoker_PipelineInvoke(object sender, InvokePipelineArgs e)
        {
            PipelineInvoke?.Invoke(sender, e);
        }

        public IReadOnlyCollection<IModuleMemberGroup> MethodGroups { get { return _MethodGroups.AsReadOnly(); } }
        public bool IsLinked { get { return _LinkCounter != 0; } }

        public void ActivateLinks()
        {            
            this.ActivateLinksEx();
        }

        public void DeactivateLinks()
        {            
            this.DeactivateLinksEx();
        }

        public void ClearOutVariableLinks()
        {            
            this.ClearOutVariableLinksEx();
        }

        
        /// <summary>
        /// Variable links are cleared only on an explicit dispose that has not already run, and
        /// before the base disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && !_Disposed)
            {
                ClearOutVariableLinks();
            }
                    
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Both directions use MessagePack; Deserialize casts the result to Logger_Base, so any other
    /// result type throws InvalidCastException.
    /// </summary>
    internal class SerializerHelper
    {
        internal static byte[] Serialize(IPayloadContent payload)
        {
            var serializer = SerializerFactory.Create(SerializerType.MessagePack);
            return serializer.SerializeBinary(payload, null);
        }

        internal static Logger_Base Deserialize(Type type, byte[] payload)
        {
            ReadOnlyMemory<byte> meshMemory = new ReadOnlyMemory<byte>(payload);
            var serializer = SerializerFactory.Create(SerializerType.MessagePack);
            return (Logger_Base)serializer.Deserialize(type, meshMemory, null);
        }
    }
}
