using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Engine.Config.Helper;
using TwinCAT.Measurement.Engine.Value;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
	/// <summary>
	/// Output that supplies an acquisition symbol and tracks the inputs linked to it.
	/// </summary>
	internal class CustomOutput : CustomMember, ICustomOutput_Internal, IModuleOutput_Internal
	{
        /// <summary>
        /// Override the link related output. This feature is not used in that case.
        /// </summary>
        private CustomOutput _LinkRelatedOutput;

        /// <summary>
        /// The  engine acquisition is used for the runtime information.
        /// It will be first generated after the loading phase.
        /// </summary>
        private EngineAcquisition _EngineAcquisition;

        /// <summary>
        /// A collection of output signals linked to inputs.
        /// </summary>
		private EngineReferenceCollection<ILinkableSink> _LinkedInputsContent;

        /// <summary>
        /// Determine whether the output signal is linked.
        /// </summary>
		private bool _IsLinked;

        /// <summary>
        /// The module parameter containing the dynamic datatype.
        /// </summary>
        private CustomParameter _DataTypeParameter;

        /// <summary>
        /// The full name of the signal (symbol path)
        /// </summary>
        private string _FullName;

        /// <summary>
        /// The customized full name of the signal (symbol path), which can be set by the user.
        /// </summary>
        private string _CustomFullName;

		public CustomOutput(Environment env, uint moduleId, IReflectionProperty prop)
			: base(env, moduleId, prop)
		{
		    this.Value = null;
		}

        /// <summary>
        /// Gets or Sets the name of the root.
        /// </summary>
        public string RootName { get; set; }

        /// <summary>
        /// Gets the symbol name.
        /// </summary>
        public override string SymbolName { get { return this.RootName + "." + this.SymbolShortName; } }

        /// <summary>
        /// <see cref="IModuleOutput.LinkRelatedOutput" />.
        /// </summary>
        public IModuleOutput LinkRelatedOutput
        {
            // Without an explicit override the output is its own link related output.
            get { return this._LinkRelatedOutput ?? this; }
            internal set
            {
                // The cast throws if the value is not a CustomOutput; null clears the override.
                this._LinkRelatedOutput = (CustomOutput)value;
                this.OnLinkRelatedOutputChanged();
            }
        }
        /// <summary>
        /// Called when the [link related output changed].
        /// </summary>
        private protected virtual void OnLinkRelatedOutputChanged()
        {
        }

        /// <summary>
        /// <see cref="IModuleOutput.EngineAcquisition" />.
        /// </summary>
        public IEngineAcquisition EngineAcquisition
        {
            get
            {
                // Created lazily on first access through the EngineAcquisitionOrder event; with no
                // handler the result stays null and is requested again next time.
                if (this._EngineAcquisition == null)
                    this._EngineAcquisition = this.GetAcquisition();
                return this._EngineAcquisition;
            }
        }
        /// <summary>
        /// Occurs when the acquisition of signal is requested.
        /// </summary>
        internal event EventHandler<AcquisitionEventArgs> EngineAcquisitionOrder;

        /// <summary>
        /// Occurs when there was made a change to the is linked status variable.
        /// </summary>
        public event EventHandler IsLinkedChanged;
        /// <summary>
        /// Gets the acquisition.
        /// </summary>
        /// <returns>The acquisition for the signal.</returns>
        private EngineAcquisition GetAcquisition()
        {
            var args = new AcquisitionEventArgs(this);
            // A handler must set Acquisition on the arguments, otherwise null is returned.
            this.EngineAcquisitionOrder?.Invoke(this, args);
            return args.Acquisition;
        }


        /// <summary>
        /// <see cref="IModuleOutput_Internal.RegisterLinkedInput" />.
        /// </summary>
        public void RegisterLinkedInput(ILinkableSink input)
        {
            this.LinkedInputsContent.Add(input);
            this.IsLinked = true;
        }
        /// <summary>
        /// <see cref="IModuleOutput_Internal.UnRegisterLinkedInput" />.
        /// </summary>
        public void UnRegisterLinkedInput(ILinkableSink input)
        {
            this.LinkedInputsContent.Remove(input);
            // IsLinked becomes false only when the last linked input is removed.
            this.IsLinked = this.LinkedInputsContent.SubMember.Any();
        }
        /// <summary>
        /// Lookups the dimension sizes for the signal.
        /// </summary>
        /// <returns>The sizes as unsigned integers.</returns>
        public uint[] LookupDimSizes()
        {
            return this.Env.TypeSystemHelper.LookupDimSizes(this.TypeName);
        }

        /// <summary>
        /// Clears the acquisition.
        /// </summary>
        internal void ClearAcquisition()
        {
            if (this._EngineAcquisition != null)
            {
                // Listeners are told of a symbol change only when an acquisition actually existed.
                this._EngineAcquisition = null;
                this.RaiseExternalRefresh(RefreshType.SymbolChanged);
            }
        }

        /// <summary>
        /// Gets the type of the link.
        /// </summary>
        /// <value>The link type.</value>
        public override LinkMode LinkType { get { return LinkMode.Source; } }

        /// <summary>
        /// <see cref="IModuleOutput.OversamplingMode" />.
        /// </summary>
        public OversamplingMode OversamplingMode { get { return OversamplingMode.None; } }

        /// <summary>
        /// Gets a value indicating whether the acquisition initialization has been completed.
        /// Useful for checking if the EngineAcquisition is available.
        /// </summary>
        /// <value>Acquisition generated.</value>
        public bool IsEngineAcquisitionValid { get { return this._EngineAcquisition != null; } }

        /// <summary>
        /// <see cref="IModuleOutput_Internal.Acquisition" />.
        /// </summary>
        public Symbol Acquisition
        {
            get
            {
                return new Symbol
                {
                    Name = this.SymbolName,
                    IndexGroup = this.Oid,
                    IndexOffset = this.Pid,
                    Size = (uint)this.ByteSize,
                    Comment = this.Comment,
                    TypeName = this.TypeName,
                    TypeGuid = this.TypeGuid
                };
            }
        }

        /// <summary>
        /// Gets the type of the symbol from the TwinCAT 3 system (only online).
        /// </summary>
        /// <value>The symbol type.</value>
        public ITcType SymbolType { get { return this.TcType; } }

        /// <summary>
        /// Gets a value indicating whether this instance can read the type from the <see cref="ISymbolVariable.SymbolType" /> (this works offline too, the result is also saved in the <see cref="ISymbolVariable.TcType" /> property).
        /// </summary>
        /// <value><c>true</c> if this instance can read the type; otherwise, <c>false</c>.</value>
        public bool CanReadType { get { return true; } }

        /// <summary>
        /// Gets the initialized linked inputs collection.
        /// </summary>
        /// <value>The linked inputs content.</value>
        private protected EngineReferenceCollection<ILinkableSink> LinkedInputsContent { get { return LazyInitCollectionHelper.LazyInit(ref this._LinkedInputsContent); } }
        /// <summary>
        /// Gets a value indicating whether is linked to any input.
        /// </summary>
        /// <value><c>true</c> if linked; otherwise, <c>false</c>.</value>
        public bool IsLinked
        {
            get { return this._IsLinked; }
            set
            {
                if (this._IsLinked != value)
                {
                    this._IsLinked = value;
                    this.OnIsLinkedChanged();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the signal has a dynamic data type through a <see cref="DataTypeParameter"/>.
        /// </summary>
        /// <value><c>true</c> if the signal has a dynamic data type; otherwise, <c>false</c>.</value>
        public bool HasDynamicDataType { get { return this.DataTypeParameter != null; } }
        /// <summary>
        /// Gets the size of the signal in bytes (depending on datatype parameter).
        /// </summary>
        /// <value>The size of the data in bytes.</value>
        public long DynamicDataSize
        {
            get
            {
                var size = this.ByteSize;
                if (this.HasDynamicDataType)
                {
                    // Same rule as for inputs: element size from the type name, multiplied by
                    // NumSubSymbols for arrays.
                    size = EAlyDataTypeConverter.GetTypeSize(EAlyDataTypeConverter.FromTcTypeName(
                                (string)this._DataTypeParameter.ReadValue()));
                    if (IsArray)
                        size *= NumSubSymbols;
                }
                return size;
            }
        }

        IModuleParameter IOutputDynamicData.DataTypeParameter { get { return this.DataTypeParameter; } }
        /// <summary>
        /// Gets the module parameter containing the dynamic datatype.
        /// </summary>
        /// <value>THe module parameter.</value>
        [System.Xml.Serialization.XmlIgnore]
        public CustomParameter DataTypeParameter { get { return this._DataTypeParameter; } private set {
            if (this._DataTypeParameter != value) {
                if (this._DataTypeParameter != null)
                    this.OnBeforeDataTypeParameterChanged();
                this._DataTypeParameter = value;
                this.OnDataTypeParameterChanged();
            }
        } }

        /// <summary>
        /// Called before the [data type parameter] changed.
        /// </summary>
        protected virtual void OnBeforeDataTypeParameterChanged() { }
        /// <summary>
        /// Called after the [data type parameter] changed.
        /// </summary>
        protected virtual void OnDataTypeParameterChanged() { }
        /// <summary>
        /// Clears the linked inputs.
        /// </summary>
        public void ClearInputLinks()
        {
            // Nothing to unlink when no input is registered.
            if (this.IsLinked == false)
                return;
            // A copy is iterated because each UnregisterOnBase can lead to this collection being
            // changed.
            foreach (var item in this.LinkedInputs.ToList())
            {
                item.UnregisterOnBase();
            }
        }

        /// <summary>
        /// <see cref="IModuleOutput_Internal.LinkedInputs" />.
        /// </summary>
        public IEnumerable<ILinkableSink> LinkedInputs { get { return this.LinkedInputsContent.SubMember; } }
        /// <summary>
        /// Called when the value for [is linked] changed.
        /// </summary>
        private void OnIsLinkedChanged()
        {
            this.RaiseIsLinkedChanged(this);
        }
        /// <summary>
        /// Raises the <see cref="IsLinkedChanged" /> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        protected void RaiseIsLinkedChanged(Object sender)
        {
            this.IsLinkedChanged?.Invoke(sender, System.EventArgs.Empty);
        }

        /// <summary>
        /// Reads the value of the acquisition (item of value) directly from the server.
        /// </summary>
        /// <returns>The value.</returns>
        public override object ReadValue()
        {
            return base.ReadValue();
        }

        /// <summary>
        /// Reads the value of the acquisition (item of data block).
        /// </summary>
        /// <returns>The value.</returns>
        protected override object _ReadValue()
        {
            // Listeners refresh Value first, then the local value is returned.
            this.RaiseUpdateValueFromServer();
            return this.ReadLocalSymbolValue();
        }
        /// <summary>
        /// Occurs when the value should be updated from the lower layer (server or offline)
        /// </summary>
        public event EventHandler UpdateValueFromServer;
        /// <summary>
        /// Raises the <see cref="UpdateValueFromServer" /> event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        protected void RaiseUpdateValueFromServer(Object sender = null)
        {
            this.UpdateValueFromServer?.Invoke(sender ?? this, System.EventArgs.Empty);
        }

        /// <summary>
        /// <see cref="ISymbolVariable.ReadLocalSymbolValue" />.
        /// </summary>
        private protected object ReadLocalSymbolValue()
        {
            return this.Value;
        }
        /// <summary>
        /// <see cref="ISymbolVariable.SymValType" />.
        /// </summary>
        private protected int SymValType { get { return 2; } }
        /// <summary>
        /// <see cref="ISymbolVariable.WriteLocalSymbolValue(System.Byte[],System.Boolean)" />.
        /// </summary>
        /// <param name="raw">The raw.</param>
        /// <param name="raiseEvent">if set to <c>true</c> [raise event].</param>
        internal virtual void WriteLocalSymbolValue(Byte[] raw, bool raiseEvent)
        {
            // The raw bytes are converted using TcType; raiseEvent is not used here.
            this.Value = ValueExtension.ConvertToAtomic(this.TcType, raw);
        }

        /// <summary>
        /// Gets the full name of the signal (symbol path) as a result of <see cref="ResolveFullName"/>.
        /// </summary>
        /// <value>The name of the full.</value>
        public string FullName { get { return this._FullName; } }

        /// <summary>
        /// Gets the full name of the custom signal (customized symbol path) as a result of <see cref="ResolveFullName"/>.
        /// </summary>
        /// <value>The name of the custom full.</value>
        public string CustomFullName { get { return this._CustomFullName; } }
        /// <summary>
        /// Resolves the full name (path from root to symbol)
        /// </summary>
        public void ResolveFullName(string name, string title)
        {
            // Both names end with SymbolName, which already includes RootName, e.g. "M", root "R",
            // short "x" gives "M.R.x".
            this._FullName = name + "." + this.SymbolName;
            this._CustomFullName = title + "." + this.SymbolName;
        }
    }
}
