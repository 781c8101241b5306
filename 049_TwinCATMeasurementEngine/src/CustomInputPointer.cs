using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.Config;
using TwinCAT.Measurement.Engine.Config.Helper;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Represent a custom defined input.
    /// </summary>
	internal class CustomInputPointer : CustomMember, ICustomInputPointer_Internal
	{
        /// <summary>
        /// Determine whether the input should be negated.
        /// </summary>
        private bool _IsNegated;

        /// <summary>
        /// Determine whether the input can be negated.
        /// </summary>
        private bool _CanNegate;

        /// <summary>
        /// The module parameter containing the data type name of linked input signal,.
        /// </summary>
        private IModuleParameter _DataTypeParameter;
        
        /// <summary>
        /// The link to the source.
        /// </summary>
		private Link _Link;
        /// <summary>
        /// Determine whether the input has static value. This property is only used in the offline evaluation.
        /// </summary>
        private bool _IsStaticValue;
        /// <summary>
        /// The symbol name used for loading behaviour.
        /// </summary>
        private string _CustomSymbolName;

        /// <summary>
        /// A callback which is called when the link is modified (AddLink)
        /// </summary>
        private SingleCallback _OnLinkCallback;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomInputPointer"/> class.
        /// </summary>
        /// <param name="env">The engine.</param>
        /// <param name="moduleId">The module id.</param>
        /// <param name="prop">The reflection property.</param>
        /// <param name="pid">The parameter id of linked input signal.</param>
		public CustomInputPointer(Environment env, uint moduleId, IReflectionProperty prop, uint pid)
            : base(env, moduleId, prop)
        {
            // A new input starts enabled; once a link is set, Enabled follows the link's own
            // Enabled flag instead.
            this.Enabled = true;
            this.Pid = pid;
        }

        /// <summary>
        /// Always null here, so DueUpdateCanNegate always yields false and CanNegate stays false
        /// for custom inputs.
        /// </summary>
        public IModuleParameter NegationParameter { get { return null; } }
        /// <summary>
        /// Gets a value indicating whether to negate the input.
        /// </summary>
        /// <value><c>true</c> if it is negated; otherwise, <c>false</c>.</value>
        public bool IsNegated
        {
            get { return _IsNegated; }
            set
            {
                // Only a real change raises PropertyChanged, so setting the same value again stays
                // silent.
                if (_IsNegated != value)
                {
                    _IsNegated = value;
                    this.OnIsNegatedChanged();
                }
            }
        }
        private void OnIsNegatedChanged()
        {
            this.RaisePropertyChanged("IsNegated");
        }

        /// <summary>
        /// Gets a value indicating whether the input can be negated.
        /// </summary>
        /// <value><c>true</c> if the input can be negated; otherwise, <c>false</c>.</value>
        public bool CanNegate
        {
            get { return _CanNegate; }
            set
            {
                if (_CanNegate != value)
                {
                    _CanNegate = value;
                    this.OnCanNegateChanged();
                }
            }
        }
        private void OnCanNegateChanged()
        {
            this.RaisePropertyChanged("CanNegate");
        }

        /// <summary>
        /// Gets a value indicating whether the link is active. This feature is not used in the custom mode.
        /// </summary>
        /// <value><c>true</c> if the link is active; otherwise, <c>false</c>.</value>
        public bool CanCopyValue { get { return false; } }
        /// <summary>
        /// <see cref="CanCopyValue"/>
        /// </summary>
        public bool CopyValue
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// Gets a value indicating whether the input has a dynamic data type through a <see cref="DataTypeParameter"/>.
        /// </summary>
        /// <value><c>true</c> if the input has a dynamic data type; otherwise, <c>false</c>.</value>
        public bool HasDynamicDataType { get { return this.DataTypeParameter != null; } }
        /// <summary>
        /// Gets the size of the input in bytes (depending on datatype parameter).
        /// </summary>
        /// <value>The size of the data in bytes.</value>
        public long DynamicDataSize
        {
            get
            {
                // Without a data type parameter the static ByteSize is used unchanged.
                var size = this.ByteSize;
                if (this.HasDynamicDataType)
                {
                    // The size comes from the type name currently held by the parameter, e.g. a
                    // 4-byte type on an array input with 10 sub symbols gives 40.
                    size = EAlyDataTypeConverter.GetTypeSize(EAlyDataTypeConverter.FromTcTypeName(
                                (string)this._DataTypeParameter.ReadValue()));
                    // NumSubSymbols is copied from the source in AddLink, so the array size
                    // reflects the last linked source.
                    if (IsArray)
                        size *= NumSubSymbols;
                }
                return size;
            }
        }

        /// <summary>
        /// Gets the module parameter containing the data type name of linked input signal.
        /// </summary>
        /// <value>THe module parameter.</value>
        [System.Xml.Serialization.XmlIgnore]
        public IModuleParameter DataTypeParameter
        {
            get { return this._DataTypeParameter; }
            protected set
            {
                if (this._DataTypeParameter != value)
                {
                    // Unsubscribe from the old parameter first so it stops calling UpdateCanNegate
                    // after being replaced.
                    if (this._DataTypeParameter != null)
                        this.OnBeforeDataTypeParameterChanged();
                    this._DataTypeParameter = value;
                    // Runs for a null value as well, so CanNegate is recomputed when the parameter
                    // is removed.
                    this.OnDataTypeParameterChanged();
                }
            }
        }
        /// <summary>
        /// Called before the [data type parameter] changed.
        /// </summary>
        protected virtual void OnBeforeDataTypeParameterChanged()
        {
            this.DataTypeParameter.OnWriteValue -= DataTypeParameter_OnWriteValue;
        }
        /// <summary>
        /// Called after the [data type parameter] changed.
        /// </summary>
        protected virtual void OnDataTypeParameterChanged()
        {
            // Every write to the data type parameter recomputes CanNegate, because negation
            // depends on the current type name.
            if (this.DataTypeParameter != null)
                this.DataTypeParameter.OnWriteValue += DataTypeParameter_OnWriteValue;
            this.UpdateCanNegate();
        }
        private void DataTypeParameter_OnWriteValue(object sender, ValueEventArgs e)
        {
            this.UpdateCanNegate();
        }
        /// <summary>
        /// Updates the <see cref="CanNegate"/> property.
        /// </summary>
        private void UpdateCanNegate()
        {
            this.CanNegate = this.DueUpdateCanNegate();
        }
        private bool DueUpdateCanNegate()
        {
            // With no negation parameter, or an array one, negation is never possible.
            if (NegationParameter == null || NegationParameter.IsArray)
                return false;

            // Without a data type parameter the input keeps its declared type and may be negated.
            if (this._DataTypeParameter == null)
                return true;

            // Only a scalar data type parameter whose value names BOOL allows negation.
            return
                !this._DataTypeParameter.IsArray
                && EAlyDataTypeConverter.FromTcTypeName(this._DataTypeParameter.ReadValue().ToString()) == EAlyDataType.BOOL_;
        }

        /// <summary>
        /// Raises the [remove link] event.
        /// </summary>
        /// <param name="input">The input.</param>
        protected void RaiseRemoveLink(IModuleInputPointer input)
        {
            this.RemoveLink?.Invoke(this, input);
            return;
        }

        internal void Unlink()
        {
            // Negation is reset only where it is possible, so an unnegatable input is left
            // untouched.
            if (this.NegationParameter != null && this.CanNegate)
                this.WriteNegation(false);
        }

        /// <summary>
        /// Gets or Sets the <see cref="Link"/>.
        /// </summary>
        public Link Link
        {
            get { return this._Link; }
            set
            {
                if (this._Link != value)
                {
                    // The old link is detached and disposed before the field is replaced; removed
                    // still holds it for the event arguments.
                    if (this._Link != null)
                        this.OnBeforeLinkChanged();
                    // The previous link is kept so LinkChanged can report both the new and the
                    // removed link.
                    var removed = this._Link;
                    this._Link = value;
                    this.OnLinkChanged(removed);
                }
            }
        }
        /// <summary>
        /// Gets or sets a value indicating whether it has a static value. This feature is not used in the custom mode.
        /// </summary>
        /// <value>It has a static value.</value>
        public bool IsStaticValue
        {
            get { return this._IsStaticValue; }
            set { this._IsStaticValue = value; }
        }
        /// <summary>
        /// Gets the base source of the link or null if no link exists.
        /// This feature is not used in the custom mode.
        /// </summary>
        /// <value>The base source.</value>
        public ILinkableSource BaseInput { get { return this.Link?.Source; } }
        /// <summary>
        /// Gets the root source of the link or null if no link exists. 
        /// Recursive property (goes up in the hierarchy until the Root is found)
        /// This feature is not used in the custom mode.
        /// </summary>
        /// <value>The root source.</value>
        public ILinkableSource RootInput
        {
            get
            {
                // A source that is itself a sink is followed up the chain until a non-sink source
                // is reached.
                var sink = this.Link?.Source as ILinkableSink;
                if (sink != null)
                    return sink.RootInput;
                return this.Link?.Source;
            }
        }
        /// <summary>
        /// Gets the name of the link type.
        /// </summary>
        /// <value>The name of the link type.</value>
        public override LinkMode LinkType { get { return LinkMode.Sink; } }

        /// <summary>
        /// Gets or sets the symbol name of the customized variable that will be displayed in the PLC project. This property allows you to specify a custom name for the symbol.
        /// </summary>
        /// <value>The custom symbol name.</value>
        public string CustomSymbolName
        {
            get { return this._CustomSymbolName; }
            set
            {
                if (this._CustomSymbolName != value)
                {
                    this._CustomSymbolName = value;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this input has related auto size parameters.
        /// </summary>
        /// <value><c>true</c> if this input has related auto size parameters; otherwise, <c>false</c>.</value>
        public bool HasAutoSizeParameter { get { return this.AutoSizeParameters.Any(); } }
        /// <summary>
        /// Gets the AutoSizeParameters
        /// </summary>
        /// <value>The AutoSizeParameters as <see cref="IEnumerable{ModuleParameter}"/>.</value>
        public IEnumerable<ModuleParameter> AutoSizeParameters { get { return this.GetRelatedMember<ModuleParameter>(p => p.IsAutoSizeParameter); } }

        /// <summary>
        /// Gets the full path name.
        /// </summary>
        /// <value>The full path name.</value>
        public string FullPathName { get { return this.Name; } }

        public SingleCallback OnLinkCallback
        {
            get { return this._OnLinkCallback; }
            set
            {
                if (value != this._OnLinkCallback)
                {
                    this._OnLinkCallback = value;
                }
            }
        }
        /// <summary>
        /// Called before the [link changed].
        /// </summary>
        private protected void OnBeforeLinkChanged()
        {
            // Unsubscribe before disposing so the disposed link raises no further Enabled updates
            // here.
            this._Link.PropertyChanged -= this.Link_EnabledChanged;
            this._Link.Dispose();
        }
        /// <summary>
        /// Called after the [link changed].
        /// </summary>
        /// <param name="removed">The removed.</param>
        private protected void OnLinkChanged(Link removed)
        {
            if (this.Link != null)
                this.Link.PropertyChanged += this.Link_EnabledChanged;
            // With no link the input falls back to enabled.
            this.Enabled = this.Link?.Enabled ?? true;
            this.LinkChanged?.Invoke(this, new LinkChangedEventArgs(this._Link, removed));
        }
        /// <summary>
        /// Called [link enabled changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void Link_EnabledChanged(object sender, PropertyChangedArgs e)
        {
            // Only the Enabled property is mirrored; other link property changes are ignored.
            if (e.PropertyName == "Enabled")
                this.Enabled = this.Link?.Enabled ?? true;
        }

        public virtual void ActivateLink() { this.ActivateLink(this.Env); }
        internal void WriteLink(BinaryWriter writer) { this.WriteLinkEx(writer); }
        public virtual void DeactivateLink() { this.DeactivateLink(this.Env); }

        /// <summary>
        /// Occurs when the link should be removed.
        /// </summary>
        public event EventHandler<IModuleInputPointer> RemoveLink;

        /// <summary>
        /// Occurs when the link changes.
        /// </summary>
        public event EventHandler<LinkChangedEventArgs> LinkChanged;
        /// <summary>
        /// Occurs when the link has been changed (AddLink/RemoveLink).
        /// </summary>
        public event EventHandler<ValueEventArgs<List<string>>> LinkCallbackCalled;
        /// <summary>
        /// Raises the <see cref="LinkCallbackCalled"/> event.
        /// </summary>
        /// <param name="refreshSymbols"></param>
        public void RaiseLinkCallbackCalled(List<string> refreshSymbols)
        {
            this.LinkCallbackCalled?.Invoke(this, new ValueEventArgs<List<string>>(refreshSymbols));
        }

        /// <summary>
        /// Writes the negation.
        /// </summary>
        /// <param name="value">if set to <c>true</c> [value].</param>
        public void WriteNegation(bool value)
        {

        }

        /// <summary>
        /// Adds the parameter.
        /// </summary>
        /// <param name="moduleMember">The module member.</param>
        public void AddParameter(ICustomMember moduleMember) { this.AddParameterRelated(moduleMember); }
        /// <summary>
        /// Adds the parameter related.
        /// </summary>
        protected override void AddParameterRelated(ICustomMember moduleMember)
        {
            base.AddParameterRelated(moduleMember);
            var module_parameter = moduleMember as ICustomParameter;
            // Only a parameter in the DataType category becomes the data type parameter; a later
            // one replaces the earlier.
            if (module_parameter != null && moduleMember.Category == "DataType")
            {
                this.DataTypeParameter = module_parameter;
            }
        }

        /// <summary>
        /// Sets the link and adds a new <see cref="Link" /> to this custom input.
        /// </summary>
        /// <param name="source">The data source.</param>
        public void SetLink(IDataPointerSource source)
        {
            this.AddLink((IDataPointerSource_Internal)source, null, false);
        }

        /// <summary>
        /// Sets the link and adds a new <see cref="Link" /> to this custom input (using a index).
        /// </summary>
        /// <param name="source">The data source.</param>
        /// <param name="index">The dimensional index</param>
        public void SetLink(IDataPointerSource source, long[] index)
        {
            this.AddLink((IDataPointerSource_Internal)source, index, false);
        }

        void IModuleInputPointer.RemoveLink()
        {
            this.Link = null;
        }

        public void UnregisterOnBase()
        {
            this.Link = null;
        }

        public bool IsLinkedTo(IDataPointerSource source)
        {
            // Reference comparison, so an equal but distinct source does not count as linked.
            return ReferenceEquals(this.Link?.Source, source);
        }

        /// <summary>
        /// Adds a <see cref="Link" /> to this custom input.
        /// </summary>
        public void AddLink(IDataPointerSource_Internal source, string customSymbolName) { this.CustomSymbolName = customSymbolName; this.AddLink(source, (long[])null); }
        /// <summary>
        /// Removes the link of this custom input.
        /// </summary>
        void IDataPointerSink.RemoveLink(IDataPointerSource_Internal source) { this.Link = null; }

        /// <summary>
        /// Removes the link of this custom input.
        /// </summary>
        public void ClearLinks()
        {
            this.Link = null;
        }

        /// <summary>
        /// Create the symbol for writing to the PLC project.
        /// </summary>
        /// <returns></returns>
        public Symbol CreateConfigSymbol()
        {
            // Without a linked source or its acquisition there is no symbol to write, so null is
            // returned.
            var acq = this.Link?.Source?.Acquisition;
            if (acq == null) return null;
            return new Symbol
            {
                Name = this.CustomSymbolName ?? acq.Name,
                IndexGroup = acq.IndexGroup,
                IndexOffset = acq.IndexOffset,
                Size = acq.Size,
                Comment = acq.Comment,
                TypeName = acq.TypeName,
                TypeGuid = acq.TypeGuid
            };
        }
        /// <summary>
        /// Sets the link and adds a new <see cref="Link" /> to this custom input (using a index),
        /// no callback is called if isLoading {true}/
        /// </summary>
        /// <param name="source">The data source.</param>
        /// <param name="index">The dimensional index</param>
        /// <param name="isLoading">Is loading context</param>

        public void SetLink(IDataPointerSource source, long[] index, bool isLoading = false)
        {
            this.AddLink((IDataPointerSource_Internal)source, index, isLoading);
        }
        /// <summary>
        /// Adds a <see cref="Link" /> to this custom input.
        /// </summary>
        /// <param name="source"></param>
        public void AddLink(IDataPointerSource_Internal source, long[] index = null, bool isLoading = false)
        {
            // Array shape is taken from the source before linking so DynamicDataSize uses the new
            // source's dimensions.
            this.IsArray = source.IsArray;
            this.NumSubSymbols = source.NumSubSymbols;
            this.AddLink(this.Env, source, index, isLoading);
        }

        public bool Fits(string type, long byteSize, bool isArray, long arrayLength, string baseType)
        {
            return this.Fits(this.Env, type, byteSize, isArray, arrayLength, baseType);
        }

        /// <summary>
        /// Checks whether the data type of the source fits this custom input.
        /// </summary>
        public Result CheckDataType(ILinkableSource source, bool nosublink = false)
        {
            return this.CheckDataType(this.Env, source, nosublink);
        }

        /// <summary>
        /// CustomInput does not implement the interface <see cref="ICustomInputPointer" />.
        /// </summary>
        public void LinkCallbackRefresh(IDataPointerSource_Internal source, bool isLoading)
        {
        }

        /// <summary>
        /// Sets the auto size parameters to the specified source, if any exist.
        /// </summary>
        /// <returns>Returns <c>true</c> if any auto size parameter was set, otherwise <c>false</c></returns>
        public bool SetAutoSizeParameter(ILinkableSource source) { return this.SetAutoSizeParameter(this.Env, source); }
    }
}
