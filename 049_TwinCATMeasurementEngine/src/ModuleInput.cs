/*
 * Models a sink-side module input whose value can be written from text and whose negation state is
 * driven by two related parameters. A related parameter in the DataType category becomes
 * DataTypeParameter, while NegationParameter is assigned from outside. Both parameter setters
 * unhook the old parameter's OnWriteValue handler, hook the new one and recompute CanNegate. As a
 * result, every later write to either parameter keeps CanNegate and IsNegated current and raises
 * CanNegateChanged or IsNegatedChanged. DueTryWriteValue also writes the inferred data type name
 * into the DataType related member before storing the value.
 */
using Privalix.TwinCAT.TypeSystem;
using System.ComponentModel;
using System.Xml.Serialization;
using TwinCAT.Measurement.Engine.Value;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// This class represents an input, which it can set.
    /// </summary>
    [Obsolete]
    internal class ModuleInput
        : ModuleMember
    {
        /// <summary>
        /// Parameter whose text names the input's actual data type; while it is set,
        /// DynamicDataSize and CanNegate depend on it.
        /// </summary>
        private ModuleParameter _DataTypeParameter;
        private ModuleParameter _NegationParameter;
        /// <summary>
        /// Raw negation flag; IsNegated exposes it only while _CanNegate is true, so a stored value
        /// can outlast a period where negation is unavailable.
        /// </summary>
        private bool _IsNegated;
        private bool _CanNegate;

        protected string _DataAreaShortName;
        public event EventHandler<EventArgs> IsNegatedChanged;

        internal ModuleInput(InitParams init, ITcSymbol symbol)
            : base(init, symbol)
        {

        }

        /// <summary>
        /// The text is the prefix [I] plus Name, and ValuePreview shows this same text instead of
        /// the current value.
        /// </summary>
        public override string ToString()
        {
            return "[I] " + Name;
        }

        public override IEnumerable<object> ValuePreview
        {
            get
            {
                yield return ToString();
            }
        }

        /// <summary>
        /// Always returns false
        /// </summary>
        public override bool UseInWorkbench
        {
            get
            {
                return false;
            }
        }

        public override LinkMode LinkType
        {
            get
            {
                return LinkMode.Sink;
            }
        }

        /// <summary>
        /// Returns null without reading while the member is disposed or orphaned, or while it is
        /// dynamic and its state is ordered before Op; only otherwise does the base read run.
        /// </summary>
        public override object ReadValue()
        {
            if (Disposed)
            {
                return null;
            }

            if (IsOrphan)
            {
                return null;
            }

            if (IsDynamic && this.ObjectState < ObjectState.Op)
            {
                return null;
            }

            return base.ReadValue();
        }

        /// <summary>
        /// Writes a value on the current adress
        /// </summary>
        /// <param name="data">The data to write.</param>
        protected override bool DueTryWriteValue(string data)
        {
            // Infers a type name from the text itself; the result is used both to reject a
            // mismatch below and to update the DataType related member.
            string dataTypeForCast = EAlyDataTypeConverter.DatatTypeFromDataValue(data);
            // Text whose inferred type is LINT_ or LREAL_ is refused for symbols whose type name
            // starts with STRING or is BOOL, and false is returned without writing anything.
            if (dataTypeForCast == "LINT_" || dataTypeForCast == "LREAL_")
            {
                if (Symbol.TypeName.StartsWith("STRING") || Symbol.TypeName == "BOOL")
                {
                    return false;
                }
            }

            // A dynamic input in PreOp reports success without touching the symbol or the DataType
            // member, so no OnWriteValue is raised.
            if (IsDynamic)
            {
                if (this.ObjectState == ObjectState.PreOp)
                {
                    return true;
                }
            }

            // The first related member in the DataType category receives the inferred type name,
            // so the declared type follows the written value.
            ModuleMember dataTypeContainer = (ModuleMember)RelatedMember.FirstOrDefault( rm => rm.Category.Equals( "DataType" ) );
            if (dataTypeContainer != null)
            {
                dataTypeContainer.WriteValue( dataTypeForCast );
            }

            EAlyDataType dataType;
            Enum.TryParse<EAlyDataType>( dataTypeForCast, out dataType );

            ITcValue tcValue = Symbol.GetValue( this.SymValType );
            // ConvertFromText gives raw bytes when it can convert the text; a null result falls
            // back to storing the text through SetValueString.
            byte[] retVal = tcValue.ConvertFromText( data );

            if (retVal != null)
            {
                tcValue.Data = retVal;
            }
            else
            {
                tcValue.SetValueString( data );
            }

            // Listeners of OnWriteValue are notified only after one of the two paths above has
            // stored the value.
            RaiseOnWriteValue( tcValue );

            return true;
        }

        public bool HasDynamicDataType
        {
            get { return _DataTypeParameter != null; }
        }

        internal long DynamicDataSize
        {
            get
            {
                // Without a DataType parameter the size is simply the symbol's own ByteSize.
                long dataSize = this.ByteSize;
                // With a DataType parameter the size comes from the type it names instead of the
                // symbol type, and for an array it is multiplied by the element count, e.g. a
                // 4-byte type over 8 sub-symbols gives 32.
                if (this.HasDynamicDataType)
                {
                    // consider dynamic data type where symbol may have datatype UDINT but the actual data type has a different data type
                    dataSize = EAlyDataTypeConverter.GetTypeSize(EAlyDataTypeConverter.FromTcTypeName((string)_DataTypeParameter.ReadValue()));
                    if (this.IsArray)
                    {
                        dataSize *= this.NumSubSymbols;
                    }
                }
                return dataSize;
            }
        }

        [XmlIgnore]
        public ModuleParameter DataTypeParameter
        {
            get
            {
                return _DataTypeParameter;
            }
            private set
            {
                // The hooks run only on a real change; the old parameter is unhooked only when one
                // exists, since OnBeforeDataTypeParameterChanged dereferences it.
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
        /// Runs while the property still returns the old parameter, which is why the handler can be
        /// removed through DataTypeParameter.
        /// </summary>
        protected virtual void OnBeforeDataTypeParameterChanged()
        {
            DataTypeParameter.OnWriteValue -= DataTypeParameter_OnWriteValue;
        }

        /// <summary>
        /// CanNegate is recomputed even when the new value is null, so removing the DataType
        /// parameter lets a scalar negation parameter be used again.
        /// </summary>
        protected virtual void OnDataTypeParameterChanged()
        {
            if (DataTypeParameter != null)
            {
                DataTypeParameter.OnWriteValue += DataTypeParameter_OnWriteValue;
            }
            UpdateCanNegate();
        }

        [XmlIgnore]
        public ModuleParameter NegationParameter
        {
            get
            {
                return _NegationParameter;
            }
            set
            {
                // Same change pattern as DataTypeParameter: unhook the old parameter only if there
                // is one, then hook the new one.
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

                // CanNegate must be computed before IsNegated is assigned, because the IsNegated
                // setter ignores values while CanNegate is false.
                UpdateCanNegate();

                bool negationResult;
                // bool.TryParse accepts true or false in any letter case; text it cannot parse
                // leaves IsNegated unchanged.
                if (bool.TryParse(NegationParameter.ReadValue().ToString(), out negationResult))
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
                // A stored true reads as false while CanNegate is false, and shows again if
                // CanNegate becomes true, since _IsNegated is not reset.
                return _IsNegated && CanNegate;
            }
            protected set
            {
                // Changes are dropped while negation is not possible, and IsNegatedChanged fires
                // only on an actual change.
                if (value != _IsNegated && CanNegate)
                {
                    _IsNegated = value;
                    OnIsNegatedChanged();
                }
            }
        }

        private void OnIsNegatedChanged()
        {
            IsNegatedChanged?.Invoke(this, EventArgs.Empty);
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

        public event EventHandler<EventArgs> CanNegateChanged;

        private void OnCanNegateChanged()
        {
            CanNegateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void NegationParameter_OnWriteValue(object sender, ValueEventArgs e)
        {
            ModuleParameter parameter = sender as ModuleParameter;
            if (parameter != null)
            {
                // Unlike the initial read through bool.TryParse, only the exact text TRUE counts
                // as negated here; any other text, including True, clears IsNegated.
                IsNegated = parameter.ReadValue().ToString() == "TRUE";
            }
        }

        /// <summary>
        /// A write to the DataType parameter can change whether its type is BOOL_, so CanNegate is
        /// recomputed on each write.
        /// </summary>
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
        /// Writes TRUE or FALSE to the negation parameter instead of the flag; IsNegated follows
        /// through NegationParameter_OnWriteValue when the parameter raises OnWriteValue. Does
        /// nothing while CanNegate is false.
        /// </summary>
        public void WriteNegation(bool value)
        {
            if (CanNegate)
            {
                NegationParameter.WriteValue(value ? "TRUE" : "FALSE");
            }
        }

        public string DataAreaShortName
        {
            get
            {
                return _DataAreaShortName;
            }
        }

        internal bool HasAutoSizeParameter
        {
            get
            {
                // True when at least one related parameter reports IsAutoSizeParameter.
                return AutoSizeParameters.Any();
            }
        }

        internal IEnumerable<ModuleParameter> AutoSizeParameters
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
            ModuleParameter parameter = moduleMember as ModuleParameter;
            if (parameter != null)
            {
                // A DataType parameter replaces any earlier one; other related members get no
                // special handling here.
                if (moduleMember.Category == "DataType")
                {
                    DataTypeParameter = parameter;
                }
            }
        }

        /// <summary>
        /// Removes the specified module member from the related container of this instance
        /// </summary>
        /// <param name="moduleMember">The module member to remove</param>
        protected override void RemoveRelatedMember(ModuleMember moduleMember)
        {
            base.RemoveRelatedMember(moduleMember);
            ModuleParameter parameter = moduleMember as ModuleParameter;
            // DataTypeParameter is cleared only when the removed member is the current one, which
            // unhooks it and recomputes CanNegate.
            if (parameter != null && DataTypeParameter == parameter)
            {
                DataTypeParameter = null;
            }
        }
    }
}
