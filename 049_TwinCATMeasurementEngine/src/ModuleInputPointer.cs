/*
 * Models an input that takes its data from a linked source through a single Link object instead of
 * holding a value of its own. Reads are forwarded to the link's source, writes are refused, and
 * link activation, checking and management are passed to overloads of the same operations that
 * also take Env. Negation and a copy-value flag are mirrored from related parameters whose
 * OnWriteValue events keep the cached flags current and raise PropertyChanged. Enabled follows the
 * current link, and auto-size parameters are locked against changes while the link is valid.
 */
using Privalix.TwinCAT.TypeSystem;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.Value;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// This class represents an input, which takes data from a source.
    /// </summary>
    internal class ModuleInputPointer
        : ModuleMember, IModuleInputPointer_Internal, IDataPointerSink
    {
        /// <summary>
        /// Taken from the data pointer's IndexOffset, or passed in for a DynamicDataAreaSymbolInfo,
        /// where it defaults to 0xffffffff when none is given.
        /// </summary>
        private uint _Pid;

        private IModuleParameter _DataTypeParameter;
        private IModuleParameter _NegationParameter;
        private bool _IsNegated;
        private bool _CanNegate;
        private IModuleParameter _CopyValueParameter;
        private bool _CopyValue;

        /// <summary>
        /// The single current link; replacing it through the Link setter disposes the previous one.
        /// </summary>
        private Link _Link;
        /// <summary>
        /// Callback named OnLinkCallback, kept here instead of being handed to the base.
        /// </summary>
        private SingleCallback _OnLinkCallback;

        internal ModuleInputPointer(InitParams init, ITcDataPointer symbol)
            : base( init, symbol )
        {
            _Pid = symbol.IndexOffset;
        }

        internal ModuleInputPointer( InitParams init, DynamicDataAreaSymbolInfo symbol, uint pid = 0xffffffff ) : base(init, symbol)
        {
            _Pid = pid;
        }

        public override string ToString()
        {
            return "[D] " + Name;
        }

        public override IEnumerable<object> ValuePreview
        {
            get
            {
                yield return ToString();
            }
        }

        /// <summary>
        /// Returns the source's value when linked and the fixed text ptr otherwise, so an unlinked
        /// pointer never reads its own symbol.
        /// </summary>
        public override object ReadValue()
        {
            if (Link != null)
            {
                return Link.Source.ReadValue();
            }
            return "ptr";
        }

        /// <summary>
        /// Direct writes are refused; the value this member reports comes from the link source.
        /// </summary>
        protected override bool CanWriteValue()
        {
            return false;
        }

        public override uint Pid
        {
            get { return _Pid; }
        }

        public bool HasDynamicDataType
        {
            get { return _DataTypeParameter != null; }
        }

        /// <summary>
        /// The type named by the DataType parameter overrides ByteSize and is multiplied by
        /// NumSubSymbols for arrays, e.g. a 2-byte type over 10 elements gives 20.
        /// </summary>
        public long DynamicDataSize
        {
            get
            {
                if (!this.HasDynamicDataType)
                {
                    return this.ByteSize;
                }
                // consider dynamic data type where symbol may have datatype UDINT but the actual data type has a different data type
                long dataSize = EAlyDataTypeConverter.GetTypeSize(EAlyDataTypeConverter.FromTcTypeName((string)_DataTypeParameter.ReadValue()));
                if (this.IsArray)
                {
                    dataSize *= this.NumSubSymbols;
                }

                return dataSize;
            }
        }

        [XmlIgnore]
        public IModuleParameter DataTypeParameter
        {
            get
            {
                return _DataTypeParameter;
            }
            // Only AddedRelatedMember and RemoveRelatedMember assign it; the old parameter is
            // unhooked only when one exists.
            private set
            {
                if (_DataTypeParameter != value)
                {
                    if (_DataTypeParameter != null)
                    {
                        OnBeforeDataTypeParameterChanged();
                    }
                    _DataTypeParameter = value;
                    OnDataTypeParameterChanged();
                }
            }
        }

        /// <summary>
        /// Called while the property still holds the old parameter, so the handler is removed from
        /// the right object.
        /// </summary>
        protected virtual void OnBeforeDataTypeParameterChanged()
        {
            DataTypeParameter.OnWriteValue -= DataTypeParameter_OnWriteValue;
        }

        protected virtual void OnDataTypeParameterChanged()
        {
            if (DataTypeParameter != null)
            {
                DataTypeParameter.OnWriteValue += DataTypeParameter_OnWriteValue;
            }
            UpdateCanNegate();
        }

        [XmlIgnore]
        public IModuleParameter NegationParameter
        {
            get
            {
                return _NegationParameter;
            }
            internal set
            {
                if (_NegationParameter != value)
                {
                    if (_NegationParameter != null)
                    {
                        OnBeforeNegationParameterChanged();
                    }
                    _NegationParameter = value;
                    OnNegationParameterChanged();
                }
            }
        }

        protected virtual void OnBeforeNegationParameterChanged()
        {
            NegationParameter.OnWriteValue -= NegationParameter_OnWriteValue;
        }

        protected virtual void OnNegationParameterChanged()
        {
            if (NegationParameter != null)
            {
                NegationParameter.OnWriteValue += NegationParameter_OnWriteValue;

                // CanNegate is recomputed before the stored flag is read back, because the
                // IsNegated setter ignores changes while CanNegate is false.
                UpdateCanNegate();

                bool negationResult;
                // Text that bool.TryParse rejects leaves the previous flag in place.
                if (bool.TryParse(_NegationParameter.ReadValue().ToString(), out negationResult))
                {
                    IsNegated = negationResult;
                }
            }
            else
            {
                UpdateCanNegate();
            }
        }

        public bool IsNegated
        {
            get
            {
                // A stored true reads as false whenever negation is not possible; it is not reset,
                // so it shows again if CanNegate becomes true.
                return _IsNegated && CanNegate;
            }
            protected set
            {
                if (value != _IsNegated && CanNegate)
                {
                    _IsNegated = value;
                    OnIsNegatedChanged();
                }
            }
        }

        private void OnIsNegatedChanged()
        {
            // Reported through PropertyChanged instead of a dedicated event.
            RaisePropertyChanged("IsNegated");
        }

        public virtual bool CanNegate
        {
            get
            {
                return _CanNegate;
            }
            protected set
            {
                if (value != _CanNegate)
                {
                    _CanNegate = value;
                    OnCanNegateChanged();
                }
            }
        }

        private void OnCanNegateChanged()
        {
            RaisePropertyChanged("CanNegate");
        }

        private void NegationParameter_OnWriteValue(object sender, ValueEventArgs e)
        {
            // Only a sender of the concrete ModuleParameter type is handled, and only the exact
            // text TRUE counts as negated.
            ModuleParameter parameter = sender as ModuleParameter;
            if (parameter != null)
            {
                IsNegated = parameter.ReadValue().ToString() == "TRUE";
            }
        }

        private void DataTypeParameter_OnWriteValue(object sender, ValueEventArgs e)
        {
            UpdateCanNegate();
        }

        private void UpdateCanNegate()
        {
            CanNegate = DueUpdateCanNegate();
        }

        private bool DueUpdateCanNegate()
        {
            // ---------------------------------------------------------------
            // There must be a NegationParameter and it must NOT be an arrayt
            // > otherwise it cannot be negated
            // ---------------------------------------------------------------
            if (NegationParameter == null || NegationParameter.IsArray)
            {
                return false;
            }

            // ---------------------------------------------------------------
            // When there is no DataTypeParameter it only can be negated if 
            // the Negation is not an array
            // ---------------------------------------------------------------
            if (DataTypeParameter == null)
            {
                return true;
            }

            // ---------------------------------------------------------------
            // There is a DataTypeParameter, so check if it is an array and its datatype
            // > if it is an array it cannot be negated
            // > it cannot negated if the datatype is not bool
            // ---------------------------------------------------------------
            return !DataTypeParameter.IsArray
                && EAlyDataTypeConverter.FromTcTypeName(DataTypeParameter.ReadValue().ToString()) == EAlyDataType.BOOL_;
        }

        /// <summary>
        /// Writes TRUE or FALSE to the parameter; IsNegated changes only when the parameter's write
        /// notification comes back.
        /// </summary>
        public void WriteNegation(bool value)
        {
            if (CanNegate)
            {
                NegationParameter.WriteValue(value ? "TRUE" : "FALSE");
            }
        }

        [XmlIgnore]
        public IModuleParameter CopyValueParameter
        {
            get
            {
                return _CopyValueParameter;
            }
            internal set
            {
                if (_CopyValueParameter != value)
                {
                    if (_CopyValueParameter != null)
                    {
                        OnBeforeCopyValueParameterChanged();
                    }
                    _CopyValueParameter = value;
                    OnCopyValueParameterChanged();
                }
            }
        }

        protected virtual void OnBeforeCopyValueParameterChanged()
        {
            CopyValueParameter.OnWriteValue -= CopyValueParameter_OnWriteValue;
        }

        /// <summary>
        /// The initial value is loaded without raising PropertyChanged; later updates come from
        /// CopyValueParameter_OnWriteValue.
        /// </summary>
        protected virtual void OnCopyValueParameterChanged()
        {
            if (CopyValueParameter != null)
            {
                CopyValueParameter.OnWriteValue += CopyValueParameter_OnWriteValue;
                bool copyResult;
                if (bool.TryParse(_CopyValueParameter.ReadValue().ToString(), out copyResult))
                {
                    _CopyValue = copyResult;
                }
            }
        }

        /// <summary>
        /// The getter returns the cached flag; the setter writes TRUE or FALSE to the parameter,
        /// does nothing when there is none, and the cache updates only once the parameter reports
        /// the write.
        /// </summary>
        public bool CopyValue
        {
            get
            {
                return _CopyValue;
            }
            set
            {
                if (CanCopyValue)
                {
                    CopyValueParameter.WriteValue(value ? "TRUE" : "FALSE");
                }
            }
        }

        public bool CanCopyValue
        {
            get
            {
                return CopyValueParameter != null;
            }
        }

        private void CopyValueParameter_OnWriteValue(object sender, ValueEventArgs e)
        {
            bool copyResult;
            // PropertyChanged fires only when the parsed value differs from the cached one; text
            // that cannot be parsed is ignored.
            if (bool.TryParse(_CopyValueParameter.ReadValue().ToString(), out copyResult) && copyResult != CopyValue)
            {
                _CopyValue = copyResult;
                RaisePropertyChanged("CopyValue");
            }
        }

        public bool HasAutoSizeParameter
        {
            get
            {
                return AutoSizeParameters.Any();
            }
        }

        public IEnumerable<ModuleParameter> AutoSizeParameters
        {
            get
            {
                return GetRelatedMember<ModuleParameter>(p =>
                    p.IsAutoSizeParameter
                );
            }
        }

        private protected override void AddedRelatedMember(ModuleMember moduleMember)
        {
            base.AddedRelatedMember(moduleMember);

            // A DataType parameter replaces any earlier one, and every auto-size parameter gets a
            // validation hook tied to this member's link.
            if (moduleMember is ModuleParameter parameter)
            {
                if (moduleMember.Category == "DataType")
                {
                    DataTypeParameter = parameter;
                }

                if (parameter.IsAutoSizeParameter)
                {
                    parameter.ValidateValueChange += AutoSizeParameter_ValidateValueChange;
                }
            }
        }

        /// <summary>
        /// Cancels any change to an auto-size parameter while the current link is valid; with no
        /// link or an invalid one the change goes ahead.
        /// </summary>
        private void AutoSizeParameter_ValidateValueChange(object sender, CancelEventArgs e)
        {
            if (Link?.IsValid == true)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Removes the specified module member from the related container of this instance
        /// </summary>
        /// <param name="moduleMember">The module member to remove</param>
        protected override void RemoveRelatedMember(ModuleMember moduleMember)
        {
            base.RemoveRelatedMember(moduleMember);

            // Undoes both hooks from AddedRelatedMember; DataTypeParameter is cleared only if it
            // is the removed member.
            if (moduleMember is ModuleParameter parameter)
            {
                if (DataTypeParameter == parameter)
                {
                    DataTypeParameter = null;
                }

                if (parameter.IsAutoSizeParameter)
                {
                    parameter.ValidateValueChange -= AutoSizeParameter_ValidateValueChange;
                }
            }
        }

        public override LinkMode LinkType
        {
            get
            {
                return LinkMode.Sink;
            }
        }

        public Link Link
        {
            get
            {
                return _Link;
            }
            set
            {
                // The old link is unhooked and disposed before the new one is stored, and is still
                // passed on so LinkChanged can report it as removed.
                if (_Link != value)
                {
                    if (_Link != null)
                    {
                        OnBeforeLinkChanged();
                    }
                    var removedLink = _Link;
                    _Link = value;
                    OnLinkChanged(removedLink);
                }
            }
        }

        private protected void OnBeforeLinkChanged()
        {
            _Link.PropertyChanged -= Link_EnabledChanged;
            _Link.Dispose();
        }

        public event EventHandler<LinkChangedEventArgs> LinkChanged;

        private protected void OnLinkChanged(Link removed)
        {
            if ( Link != null )
            {
                Link.PropertyChanged += Link_EnabledChanged;
            }
            // Enabled mirrors the link's Enabled flag, and is true when there is no link.
            Enabled = Link?.Enabled ?? true;
            RaiseLinkChanged( this, new LinkChangedEventArgs( _Link, removed ) );
        }

        private protected void RaiseLinkChanged(object sender, LinkChangedEventArgs e)
        {
            LinkChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Any property change on the link re-reads Enabled, not only a change of that property.
        /// </summary>
        private void Link_EnabledChanged(object sender, EventArgs e)
        {
            Enabled = Link?.Enabled ?? true;
        }

        /// <summary>
        /// This and the link operations below forward to overloads of the same name that also take
        /// Env.
        /// </summary>
        public virtual void ActivateLink()
        {
            this.ActivateLink( Env );
        }

        internal void WriteLink(BinaryWriter writer)
        {
            this.WriteLinkEx( writer );
        }

        public virtual void DeactivateLink()
        {
            this.DeactivateLink( Env );
        }

        public ILinkableSource BaseInput
        {
            get
            {
                return this.Link?.Source;
            }
        }

        /// <summary>
        /// Follows the chain of links: when the source is itself a sink, its RootInput is used, so
        /// the result is the first source along the chain that is not a sink, or null when
        /// unlinked.
        /// </summary>
        public ILinkableSource RootInput
        {
            get
            {
                if (Link?.Source is ILinkableSink sink)
                {
                    return sink.RootInput;
                }
                return Link?.Source;
            }
        }

        /// <summary>
        /// Setting Link to null disposes the current link and raises LinkChanged with it as the
        /// removed link.
        /// </summary>
        public void UnregisterOnBase()
        {
            Link = null;
        }

        public bool IsLinkedTo(IDataPointerSource source)
        {
            return Link?.Source == source;
        }

        /// <summary>
        /// A context is returned only for an enabled link whose source is an Input_Mapping; every
        /// other case gives null.
        /// </summary>
        public IDataContext LinkedContext
        {
            get
            {
                if (BaseInput == null)
                {
                    return null;
                }
                if (!Link.Enabled)
                {
                    return null;
                }

                if (BaseInput is Input_Mapping input)
                {
                    return input.DataContext;
                }
                else
                {
                    return null;
                }
            }
        }

        public event EventHandler<ValueEventArgs<List<string>>> LinkCallbackCalled;

        public void RaiseLinkCallbackCalled( List<string> refreshSymbols )
        {
            LinkCallbackCalled?.Invoke(this, new ValueEventArgs<List<string>>( refreshSymbols ) );
        }

        public SingleCallback OnLinkCallback
        {
            get
            {
                return _OnLinkCallback;
            }
            set
            {
                if (value != _OnLinkCallback)
                {
                    _OnLinkCallback = value;
                }
            }
        }

        /// <summary>
        /// A callback named OnLinkCallback is stored in OnLinkCallback and not passed to the base;
        /// every other callback goes to the base.
        /// </summary>
        protected override void OnAddCallback(SingleCallback callback)
        {
            if (callback.Name == "OnLinkCallback")
            {
                this.OnLinkCallback = callback;
                return;
            }

            base.OnAddCallback(callback);
        }

        public Result CheckDataType( ILinkableSource source, bool nosublink = false )
        {
            return this.CheckDataType( Env, source, nosublink );
        }

        public bool SetAutoSizeParameter( ILinkableSource source )
        {
            return this.SetAutoSizeParameter( Env, source );
        }

        public void SetLink(IDataPointerSource source)
        {
            this.SetLink( Env, source );
        }

        /// <summary>
        /// The source must implement IDataPointerSource_Internal, otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        public void SetLink(IDataPointerSource source, long[] index, bool isLoading = false)
        {
            AddLink( (IDataPointerSource_Internal)source, index, isLoading );
        }

        /// <summary>
        /// Forwards with no index and isLoading set to false.
        /// </summary>
        public void AddLink( IDataPointerSource_Internal source, string customSymbolName)
        {
            AddLink( source, null, false );
        }

        public void AddLink( IDataPointerSource_Internal source, long[] index = null, bool isLoading = false )
        {
            this.AddLink( Env, source, index, isLoading );
        }

        public void LinkCallbackRefresh(IDataPointerSource_Internal source, bool isLoading)
        {
            this.LinkCallbackRefreshEx(source, isLoading );
        }

        public void RemoveLink(IDataPointerSource_Internal source)
        {
            this.RemoveLinkEx(source);
        }

        public void RemoveLink()
        {
            this.RemoveLinkEx();
        }

        public void ClearLinks()
        {
            this.ClearLinksEx();
        }

        public bool Fits(string type, long byteSize, bool isArray, long arrayLength, string baseType)
        {
            return this.Fits( Env, type, byteSize, isArray, arrayLength, baseType );
        }

        /// <summary>
        /// Read once from the ITcDataPointer symbol's DisableCodeGen and cached in
        /// _DisableCodegeneration; other symbol kinds give false.
        /// </summary>
        public override bool DisableCodegeneration
        {
            get
            {
                if (!_DisableCodegeneration.HasValue)
                {
                    if (Symbol is ITcDataPointer tcSymbol)
                    {
                        _DisableCodegeneration = tcSymbol.DisableCodeGen;
                    }
                    else
                    {
                        _DisableCodegeneration = false;
                    }
                }
                return _DisableCodegeneration.Value;
            }
        }
    }
}
