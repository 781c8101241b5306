using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Engine.Config.Helper;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
	/// <summary>
	/// User-defined parameter whose value is stored locally as a string and which can be linked to
	/// inputs.
	/// </summary>
	internal class CustomParameter : CustomMember, ICustomParameter_Internal
	{
        /// <summary>
        /// A collection of signals linked to inputs.
        /// </summary>
		private EngineReferenceCollection<ILinkableSink> _LinkedInputsContent;

        /// <summary>
        /// Determine whether the output signal is linked.
        /// </summary>
        private bool _IsLinked;

		public CustomParameter(Environment env, UInt32 moduleId, IReflectionProperty prop)
			: base(env, moduleId, prop)
		{
		}

	    public string ParameterDisplayPrefix { get { return String.Empty; } }

	    public bool IsNegation { get { return false; } }

	    public bool IsReadOnly { get { return false; } }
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
        /// <see cref="IModuleOutput_Internal.LinkedInputs" />.
        /// </summary>
        public IEnumerable<ILinkableSink> LinkedInputs { get { return this.LinkedInputsContent.SubMember; } }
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
            IsLinkedChanged?.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when [on write value].
        /// </summary>
        public event EventHandler<ValueEventArgs> OnWriteValue;

        /// <summary>
        /// Occurs when the linked state has been changed.
        /// </summary>
        public event EventHandler IsLinkedChanged;

        /// <summary>
        /// Raises the <see cref="ExternalRefreshRequest" /> event.
        /// </summary>
        /// <param name="refreshType">Type of the refresh.</param>
        protected override void RaiseExternalRefresh(RefreshType refreshType)
        {
            base.RaiseExternalRefresh(refreshType);
        }

        /// <summary>
        /// Notifies the external refresh if the symbol has been changed.
        /// </summary>
        public void ExternalRefreshOnSymbolChange()
        {
            this.RaiseExternalRefresh(RefreshType.SymbolChanged);
        }
        /// <summary>
        /// Forces to read the value.
        /// </summary>
        /// <returns></returns>
        public object ForceReadValue()
        {
            return this.Value;
        }
        /// <summary>
        /// Reads the parameter value.
        /// </summary>
        /// <returns>The value as string.</returns>
        public string ReadParameterValue()
        {
            // An unset value reads as an empty string rather than null.
            if(this.Value != null)
                return this.Value.ToString();
            return string.Empty;
        }

        /// <summary>
        /// Validates the parameter value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>Returns true if parameter value is valid; otherwise false.</returns>
        public bool ValidateParameterValue(object value)
        {
            // Any non-null value is accepted; content and type are not checked.
            return value != null;
        }
        /// <summary>
        /// Raises the <see cref="OnWriteValue" />.
        /// </summary>
        /// <param name="e">The <see cref="ValueEventArgs"/> instance containing the event data.</param>
        private void RaiseOnWriteValue(ValueEventArgs e)
        {
            this.OnWriteValue?.Invoke(this, e);
        }

        /// <summary>
        /// Writes the parameter value.
        /// </summary>
        /// <param name="value">The value.</param>
        public void WriteParameterValue(object value)
        {
            // The value is stored in its string form; a null value throws here.
            this.WriteValue(value.ToString());
        }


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
        /// <see cref="IModuleOutput_Internal.RegisterLinkedInput" />.
        /// </summary>
        public void RegisterLinkedInput(ILinkableSink input)
        {
            // Registering always marks the parameter as linked, and IsLinkedChanged fires only on
            // the first one.
            this.LinkedInputsContent.Add(input);
            this.IsLinked = true;
        }
        /// <summary>
        /// <see cref="IModuleOutput_Internal.UnRegisterLinkedInput" />.
        /// </summary>
        public void UnRegisterLinkedInput(ILinkableSink input)
        {
            this.LinkedInputsContent.Remove(input);
            // Stays linked while any other input remains registered.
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

        void ICustomParameter_Internal.AddParameterRelated(ICustomMember member)
        {
            this.AddParameterRelated(member);
        }
    }
}
