/*
 * Models an output symbol that acts as a link source. It tracks the inputs linked to it and marks
 * them to copy values once more than one is linked. It obtains its acquisition lazily by raising
 * an event that a handler must fill. It watches related parameters: a configured oversampling
 * parameter switches the category and oversampling mode, and a parameter in category "DataType"
 * overrides the data size. ReadValue returns null or "offline" for disposed, orphaned or inactive
 * dynamic outputs. The Acquisition property packages name, Oid, Pid, dynamic size and type into a
 * Symbol descriptor.
 */
namespace TwinCAT.Measurement.Engine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    using Privalix.TwinCAT.TypeSystem;
    using TwinCAT.Measurement.Engine.Config.Helper;
    using TwinCAT.Measurement.Server.Client;

    internal class ModuleOutput :
        ModuleMember,
        IModuleOutput_Internal,
        IDataPointerSource_Internal,
        ILinkableSource
    {
        private IModuleOutput _LinkRelatedOutput;
        private EngineAcquisition _EngineAcquisition;
        private ModuleParameter _OversamplingParameter;
        private bool _OversamplingParameterValue;
        private ModuleParameter _DataTypeParameter;

        protected bool _IsVirtual;

        /// <summary>
        /// The dynamic-symbol constructor does not copy data area properties; only the fixed-symbol
        /// constructor does.
        /// </summary>
        internal ModuleOutput(InitParams init, DynamicDataAreaSymbolInfo dynamicSymbol)
            : base(init, dynamicSymbol)
        {
        }

        internal ModuleOutput(InitParams init, ITcSymbol symbol)
            : base(init, symbol)
        {
            AddDataAreaProperties();
        }

        public override string ToString()
        {
            return "[Q] " + Name;
        }

        /// <inheritdoc />
        public override IEnumerable<object> ValuePreview
        {
            get
            {
                yield return ToString();
            }
        }

        public IModuleOutput LinkRelatedOutput
        {
            // Without an explicit related output, the output is its own related output.
            get { return _LinkRelatedOutput ?? this; }
            internal set
            {
                // Any value must be null or a ModuleOutput, because the cast throws
                // InvalidCastException for other IModuleOutput types.
                _LinkRelatedOutput = (ModuleOutput)value;
                OnLinkRelatedOutputChanged();
            }
        }

        private protected virtual void OnLinkRelatedOutputChanged()
        {

        }

        public IEngineAcquisition EngineAcquisition
        {
            get
            {
                // Created on first access only; if no handler fills the acquisition, it stays null
                // and the next access raises the event again.
                if (_EngineAcquisition == null)
                {
                    _EngineAcquisition = GetAcquisition();
                }
                return _EngineAcquisition;
            }
        }

        internal event EventHandler<AcquisitionEventArgs> EngineAcquisitionOrder;

        private EngineAcquisition GetAcquisition()
        {
            // Handlers of EngineAcquisitionOrder are expected to store the acquisition in
            // args.Acquisition.
            AcquisitionEventArgs args = new AcquisitionEventArgs(this);
            RaiseEngineAcqusitionOrder(args);
            return args.Acquisition;
        }

        protected void RaiseEngineAcqusitionOrder(AcquisitionEventArgs args)
        {
            // Without subscribers nothing is raised, and the args come back as constructed.
            EngineAcquisitionOrder?.Invoke(this, args);
        }

        public bool IsEngineAcquisitionValid => _EngineAcquisition != null;

        internal void ClearAcquisition()
        {
            // A refresh is raised only when an acquisition was actually dropped.
            if (_EngineAcquisition != null)
            {
                _EngineAcquisition = null;
                RaiseExternalRefresh(RefreshType.SymbolChanged);
            }
        }

        [XmlIgnore] internal string OversamplingParameterName { get; private set; }

        [XmlIgnore] internal string OversamplingCategory { get; private set; }

        [XmlIgnore] public ModuleParameter OversamplingParameter
        {
            get => _OversamplingParameter;
            set
            {
                // Assigning the same instance does nothing; a previous parameter is unhooked
                // before the field changes.
                if (!ReferenceEquals(_OversamplingParameter, value))
                {
                    if (_OversamplingParameter != null) OnBeforeOversamplingParameterChanged();
                    _OversamplingParameter = value;
                    OnOversamplingParameterChanged();
                }
            }
        }

        protected virtual void OnBeforeOversamplingParameterChanged()
        {
            // Runs while the field still holds the old parameter, so the handler is removed from
            // the old one.
            this.OversamplingParameter.OnWriteValue -= OversamplingParameter_OnWriteValue;
        }

        protected virtual void OnOversamplingParameterChanged()
        {
            if (OversamplingParameter != null)
            {
                OversamplingParameter.OnWriteValue += OversamplingParameter_OnWriteValue;
                // The flag is true only when the parameter's value text equals "TRUE" exactly, so
                // "True" or "1" count as false.
                OversamplingParameterValue = OversamplingParameter.ReadValue().ToString() == "TRUE";
            }
        }

        private void OversamplingParameter_OnWriteValue(object sender, ValueEventArgs e)
        {
            // Each write re-reads the parameter instead of using the event args.
            OversamplingParameterValue = OversamplingParameter.ReadValue().ToString() == "TRUE";
        }

        internal bool OversamplingParameterValue
        {
            get => _OversamplingParameterValue;
            set
            {
                // Change notifications fire only when the flag really flips.
                if (value != _OversamplingParameterValue)
                {
                    _OversamplingParameterValue = value;
                    OversamplingParameterValueChanged();
                }
            }
        }

        protected virtual void OversamplingParameterValueChanged()
        {
            RaiseExternalRefresh(RefreshType.SymbolChanged);
            RaiseCategoryChanged();
        }

        public bool HasDynamicDataType => _DataTypeParameter != null;

        public long DynamicDataSize
        {
            get
            {
                // Without a data type parameter, the size is ByteSize. With one, the type size is
                // multiplied by the element count for arrays, e.g. a 4-byte type on 10 elements
                // gives 40.
                long size = ByteSize;
                if (HasDynamicDataType)
                {
                    // The parameter value is read on every call and must be a string type name.
                    size = EAlyDataTypeConverter.GetTypeSize(EAlyDataTypeConverter.FromTcTypeName((string)_DataTypeParameter.ReadValue()));
                    if (IsArray)
                    {
                        size *= NumSubSymbols;
                    }
                }
                return size;
            }
        }

        IModuleParameter IOutputDynamicData.DataTypeParameter => DataTypeParameter;

        [XmlIgnore]
        public ModuleParameter DataTypeParameter
        {
            get => _DataTypeParameter;
            private set
            {
                if (!ReferenceEquals(_DataTypeParameter, value))
                {
                    if (_DataTypeParameter != null) OnBeforeDataTypeParameterChanged();
                    _DataTypeParameter = value;
                    OnDataTypeParameterChanged();
                }
            }
        }

        protected virtual void OnBeforeDataTypeParameterChanged()
        {
        }

        protected virtual void OnDataTypeParameterChanged()
        {
        }

        /// <summary>
        /// Properties still go to the base first; the two oversampling keys are additionally
        /// captured for later use.
        /// </summary>
        private protected override void AddProperty(string name, string value)
        {
            base.AddProperty(name, value);
            switch (name)
            {
                case "WBC_OversamplingParameter":
                    OversamplingParameterName = value;
                    break;
                case "WBC_OversamplingCategory":
                    OversamplingCategory = value;
                    break;
            }
        }

        private void AddDataAreaProperties()
        {
            // Only symbols that cast to a data area symbol contribute properties; the collection
            // is disposed after copying.
            if (ISymbolExtension.TryDynamicCast(ref _Symbol, out ITcDataAreaSymbol dataArea))
            {
                using (ITcModulePropertyCollection areaProps = dataArea.DataAreaSymbolProperties)
                {
                    AddProperties(areaProps);
                }
            }
        }
        public bool IsVirtual
        {
            get => _IsVirtual;
            internal set
            {
                _IsVirtual = value;
            }
        }

        public override string Category
        {
            get
            {
                // While oversampling is active the category becomes OversamplingCategory, which
                // stays null if that property never appeared.
                if (OversamplingParameterValue)
                    return OversamplingCategory;
                return base.Category;
            }
        }

        protected override uint GetPidFromSymbol()
        {
            if (IsDynamic)
            {
                // Dynamic outputs take the PID from the root symbol's address info and add the
                // byte offset. For example, PID 100 with BitOffset 24 gives 103; a BitOffset of 12
                // truncates to 101.
                if (Symbol?.RootSymbol?.AddressInfos != null)
                {
                    object pid = Symbol.RootSymbol?.AddressInfos.LookupValueByName("PID");

                    if (pid != null)
                    {
                        return ((uint)pid) + (uint)(Symbol.BitOffset / 8);
                    }
                }
            }

            // Used when the output is not dynamic or no PID entry is found.
            return base.GetPidFromSymbol();
        }

        public override bool IsOversamplingArray => OversamplingParameterValue || base.IsOversamplingArray;

        public OversamplingMode OversamplingMode
        {
            get
            {
                // Non-arrays have no oversampling mode; arrays are forced oversampling when
                // flagged, otherwise normal arrays.
                if (IsArray)
                {
                    if (IsOversamplingArray)
                        return OversamplingMode.ForcedOversampling;
                    else
                        return OversamplingMode.NormalArray;
                }
                return OversamplingMode.None;
            }
        }

        private protected override void AddedRelatedMember(ModuleMember moduleMember)
        {
            base.AddedRelatedMember(moduleMember);
            if ((moduleMember is ModuleParameter parameter))
                AddedRelatedParameter(parameter);
        }

        private void AddedRelatedParameter(ModuleParameter parameter)
        {
            // Every related parameter's writes trigger a refresh; a later "DataType" parameter
            // replaces an earlier one.
            parameter.OnWriteValue += RelatedParameter_OnWriteValue;
            if (parameter.Category == "DataType")
            {
                DataTypeParameter = parameter;
            }
        }

        private void RelatedParameter_OnWriteValue(object sender, ValueEventArgs e)
        {
            RaiseExternalRefresh(RefreshType.EffectedByParameter);
        }

        protected override void RemoveRelatedMember(ModuleMember moduleMember)
        {
            base.RemoveRelatedMember(moduleMember);
            if (moduleMember is ModuleParameter parameter)
            {
                RemovedRelatedParameter(parameter);
            }
        }

        private void RemovedRelatedParameter(ModuleParameter parameter)
        {
            parameter.OnWriteValue -= RelatedParameter_OnWriteValue;
            // The data type link is cleared only when the removed parameter is the one in use.
            if (ReferenceEquals(DataTypeParameter, parameter))
            {
                DataTypeParameter = null;
            }
        }

        public override LinkMode LinkType => LinkMode.Source;

        public ITcType SymbolType => ResolvedType;

        // internal list of linked inputs
        private EngineReferenceCollection<ILinkableSink> _LinkedInputsContent;
        /// <summary>
        /// Created on first access through LazyInitCollectionHelper.
        /// </summary>
        private protected EngineReferenceCollection<ILinkableSink> LinkedInputsContent => LazyInitCollectionHelper.LazyInit(ref _LinkedInputsContent);

        private bool _IsLinked;
        public bool IsLinked
        {
            get => _IsLinked;
            set
            {
                if (_IsLinked != value)
                {
                    _IsLinked = value;
                    OnIsLinkedChanged();
                }
            }
        }

        public event EventHandler IsLinkedChanged;

        private void OnIsLinkedChanged()
        {
            this.RaiseIsLinkedChanged(this);
        }

        protected void RaiseIsLinkedChanged(object sender)
        {
            IsLinkedChanged?.Invoke(sender, EventArgs.Empty);
        }

        public IEnumerable<ILinkableSink> LinkedInputs => LinkedInputsContent.SubMember;

        public virtual void RegisterLinkedInput(ILinkableSink input)
        {
            // The count taken before Add detects a duplicate: if the collection did not grow, only
            // IsLinked is set. The first input keeps CopyValue unchanged. The second sets
            // CopyValue on both inputs, and later ones only on the new input.
            int currentCount = LinkedInputsContent.Count;
            LinkedInputsContent.Add(input);
            IsLinked = true;

            if (currentCount == LinkedInputsContent.Count)
                return;

            if (currentCount == 0)
            {
                // nothing to name
            }
            else if (currentCount > 1)
            {
                // only the new input to name
                if (input is ICopyValueSink valueSink)
                {
                    valueSink.CopyValue = true;
                }
            }
            else
            {
                // rename all inputs 
                foreach (var item in LinkedInputsContent.SubMember.OfType<ICopyValueSink>())
                {
                    item.CopyValue = true;
                }
            }
        }

        public virtual void UnRegisterLinkedInput(ILinkableSink input)
        {
            // The removed input loses CopyValue. An empty collection clears IsLinked, and a single
            // remaining input also loses CopyValue.
            LinkedInputsContent.Remove(input);
            if (input is ICopyValueSink valueSink)
            {
                valueSink.CopyValue = false;
            }

            int currentcount = LinkedInputsContent.Count;

            if (currentcount == 0)
            {
                // unname all
                IsLinked = false;
            }

            if (currentcount == 1)
            {
                // unname single item
                if (LinkedInputsContent.SubMember.First() is ICopyValueSink valueSink2)
                {
                    valueSink2.CopyValue = false;
                }
            }

        }

        public bool IsRemoveable => false;

        public void ClearInputLinks()
        {
            if (!IsLinked)
                return;

            // A copied list is iterated so that changes to the collection made while unregistering
            // do not break enumeration.
            foreach (ILinkableSink item in LinkedInputs.ToList())
            {
                item.UnregisterOnBase();
            }
        }

        public virtual uint[] LookupDimSizes()
        {
            return Env.TypeSystemHelper.LookupDimSizes(this.TypeName);
        }

        public Symbol Acquisition
        {
            get
            {
                // A new descriptor is built on each access, and the long data size is cast to
                // uint.
                return new Symbol()
                {
                    Name = this.SymbolName,
                    IndexGroup = Oid,
                    IndexOffset = Pid,
                    Size = (uint)DynamicDataSize,
                    Comment = Comment,
                    TypeName = TypeName,
                    TypeGuid = TypeGuid
                };
            }
        }

        private protected override int SymValType => 2;

        public override object ReadValue()
        {
            // Disposed or orphaned outputs read as null; dynamic outputs below the Op state read
            // as "offline".
            if (Disposed)
            {
                return null;
            }
            if (IsOrphan)
                return null;
            else if (IsDynamic && this.ObjectState < ObjectState.Op)
            {
                return "offline";
            }
            return base.ReadValue();
        }

        public string FullName => _FullName;

        private string _FullName;
        private string _CustomFullName;

        public string CustomFullName => _CustomFullName;

        public void ResolveFullName(string name, string title)
        {
            // For example, name "Mod1" with FullPathName "Area.Out" gives "Mod1.Area.Out".
            _FullName = name + "." + FullPathName;
            // The custom name uses the title in place of the name.
            _CustomFullName = title + "." + FullPathName;
        }
    }
}
