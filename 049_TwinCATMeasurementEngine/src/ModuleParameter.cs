/*
 * Wraps one module parameter symbol so it can be read, written and validated as text, linked as a
 * source to sink inputs, and described as an acquisition symbol. Reads go through the base class
 * cache unless a force-read flag is set. Invalidate, object-state changes and refreshes caused by
 * another parameter set that flag, and the next ReadValue then fetches fresh data. Writes first
 * try the WriteModuleFormatted callback and otherwise convert the text to bytes through the
 * resolved type and write them raw. Named callbacks also drive visibility and read-only state,
 * which are re-evaluated whenever a callback is added or an external refresh arrives.
 */
using Privalix.TwinCAT.TypeSystem;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TwinCAT.Measurement.Engine.Config;
using TwinCAT.Measurement.Engine.Config.Helper;
using TwinCAT.Measurement.Engine.Extensions;
using TwinCAT.Measurement.Engine.Helper;
using TwinCAT.Measurement.Engine.Value;
using TwinCAT.Measurement.Server.Client;

#nullable enable
namespace TwinCAT.Measurement.Engine
{
    internal class ModuleParameter : ModuleMember, IModuleParameter
        , ILinkableSource, IParameterPointerSource, IDataPointerSource_Internal
    {
        /// <summary>
        /// When true, the next ReadValue goes through ForceReadValue instead of
        /// base.ReadValue(false).
        /// </summary>
        private protected bool _ForceRead = false;
        private bool _IsReadOnly = false;
        public override string ToString()
        {
            return $"[P] {this.Name}";
        }
        /// <summary>
        /// Backing field for LinkedInputsContent, which hands it by reference to the lazy-init
        /// helper.
        /// </summary>
        EngineReferenceCollection<ILinkableSink>? _LinkedInputsContent;
        internal ModuleParameter(InitParams init, DynamicDataAreaSymbolInfo dynamicSymbol)
            : base(init, dynamicSymbol)
        {
            // Uses the ReadOnly callback result when one is available. Otherwise the parameter is
            // read-only if it is an auto-size parameter or if AllowWrite rejects writing.
            CallReadonly(this.IsAutoSizeParameter || !this.AllowWrite);
        }

        internal ModuleParameter(InitParams init, ITcSymbol symbol)
            : base(init, symbol)
        {
            CallReadonly(this.IsAutoSizeParameter || !this.AllowWrite);
        }

        public override IEnumerable<object>? ValuePreview
        {
            get
            {
                return this.ResolvedType?.GetValuePreview();
            }
        }

        protected override bool CanWriteValue()
        {
            // IsValueLocked raises ValidateValueChange on every call, so subscribers are asked
            // before the AllowWrite and base checks run.
            return !this.IsValueLocked() && this.AllowWrite && base.CanWriteValue();
        }


        public object? ForceReadValue()
        {
            // The flag is cleared before reading, so one forced read satisfies the pending
            // invalidation.
            this._ForceRead = false;
            return this.ReadValue(true);
        }

        public void Invalidate()
        {
            this._ForceRead = true;
        }

        public override object? ReadValue()
        {
            // In an invalid object state nothing is read and null is returned. Otherwise a pending
            // invalidation forces a fresh read, and without one the base non-forced read is used.
            if (!ObjectStateConverter.IsInvalid(this.ObjectState))
            {
                if (this._ForceRead)
                {
                    return this.ForceReadValue();
                }
                else
                {
                    return base.ReadValue(false);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Runs ReadModuleFormatted and takes the first result entry keyed Value that has a
        /// non-null response, converted with ToString. It returns false when there is no callback,
        /// no such entry, or when the call throws, which lets ReadParameterValue fall back to the
        /// converted raw value.
        /// </summary>
        internal bool TryReadModuleFormattedByCallback(out string? value)
        {
            value = null;

            if (this.ReadModuleFormatted != null)
            {
                try
                {
                    this.ReadModuleFormatted.Call();
                    foreach (var output in this.ReadModuleFormatted.Result)
                    {
                        if (output.Key == "Value")
                        {
                            var valueType = output.Value;
                            if (valueType != null && valueType.Response != null)
                            {
                                value = valueType.Response.ToString();
                                return true;
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            return false;
        }

        /// <summary>
        /// Sends the text as the Value argument and returns the Value response cast to string. Null
        /// means there was no callback, no Value entry, a null response, or an exception, and
        /// DueTryWriteValue treats null as "fall back to a raw write".
        /// </summary>
        internal string? WriteModuleFormattedByCallback(string data)
        {
            string? value = null;

            if (this.WriteModuleFormatted != null)
            {
                try
                {
                    // Clearing first ensures only this call's Value argument is passed to the
                    // shared callback object.
                    this.WriteModuleFormatted.Arguments.Clear();
                    this.WriteModuleFormatted.Arguments.Add("Value", data);
                    this.WriteModuleFormatted.Call();
                    foreach (var output in this.WriteModuleFormatted.Result)
                    {
                        if (output.Key == "Value")
                        {
                            var valueType = output.Value;
                            if (valueType != null)
                            {
                                if (valueType.Response != null)
                                {
                                    return (string)valueType.Response;
                                }
                                else
                                {
                                    return null;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            return value;
        }

        /// <summary>
        /// Asks EvaluateModuleFormatted whether the text is acceptable and casts the Value response
        /// to bool. With no callback, no Value entry or an exception during the call, the result is
        /// false. Argument setup sits outside the try, so only failures of the call and of reading
        /// its result are absorbed.
        /// </summary>
        internal bool EvaluateModuleFormattedByCallback(string data)
        {
            bool value = false;
            if (this.EvaluateModuleFormatted != null)
            {
                this.EvaluateModuleFormatted.Arguments.Clear();
                this.EvaluateModuleFormatted.Arguments.Add("Value", data);
                try
                {
                    this.EvaluateModuleFormatted.Call();
                    foreach (var output in this.EvaluateModuleFormatted.Result)
                    {
                        if (output.Key == "Value")
                        {
                            var valueType = output.Value;
                            if (valueType != null && valueType.Response != null)
                            {
                                return (bool)valueType.Response;
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }

            }
            return value;
        }

        public override bool TryWriteValue(string data)
        {
            var valueWrite = base.TryWriteValue(data);
            // After a failed write, or in ReadOnWrite mode, the value is re-read from the device
            // so the local copy matches it. The original write result is still returned. A
            // successful write in any other mode returns true without reading back.
            if (!valueWrite || this.ValueAccess == ValueAccess.ReadOnWrite)
            {
                this.ForceReadValue();
                return valueWrite;
            }

            return true;
        }
        protected override bool DueTryWriteValue(string data)
        {
            // The callback path wins when it returns non-null text. In that case the write event
            // gets no value and a server update is requested, since no raw value was produced
            // locally.
            if (this.WriteModuleFormatted != null &&
                this.WriteModuleFormattedByCallback(data) != null)
            {
                this.RaiseOnWriteValue(null);
                this.RaiseUpdateValueFromServer();
                return true;
            }
            else
            {
                // Text the resolved type cannot convert fails the write before anything is sent.
                if (!this.ResolvedType.TryConvertFromText(data, out byte[]? bytes))
                {
                    return false;
                }

                // The written value is disposed when the using block ends, so write-event handlers
                // only have it for the duration of the call.
                using (ITcValue? tcValue = WriteRaw(bytes))
                {
                    if (tcValue == null)
                    {
                        return false;
                    }
                    else
                    {
                        this.RaiseOnWriteValue(tcValue);
                    }
                }
                return true;
            }

        }


        internal override void ChangeObjectState(ObjectState prevState, ObjectState newState)
        {
            base.ChangeObjectState(prevState, newState);
            // Any state change invalidates the cached value so the next ReadValue fetches it
            // again.
            this._ForceRead = true;
        }



        internal event EventHandler<ParameterValueEventArgs>? ParameterValueValidation;
        /// <summary>
        /// Validity starts from the EvaluateModuleFormatted result, then every
        /// ParameterValueValidation handler may overwrite args.Valid and the last one wins. For
        /// example, a callback returning true followed by a handler setting Valid to false yields
        /// false.
        /// </summary>
        public bool ValidateParameterValue(object value)
        {
            ParameterValueEventArgs args = new ParameterValueEventArgs(value, true);

            args.Valid = this.EvaluateModuleFormattedByCallback(value.ToString());
            

            this.ParameterValueValidation?.Invoke(this, args);

            return args.Valid;
        }

        public void WriteParameterValue(object value)
        {
            ParameterValueEventArgs args = new ParameterValueEventArgs(value, false);
            // Nothing is written to the device here. Handlers decide validity, and if Valid stays
            // true only the write event is raised, with no value.
            this.ParameterValueValidation?.Invoke(this, args);
            if (args.Valid)
            {
                this.RaiseOnWriteValue(null);
            }
        }

        public string? ReadParameterValue()
        {
            string? text;
            // Module-formatted text from the callback is preferred. Otherwise the value from
            // ReadValue, which may be freshly read or null, is converted to text.
            if (this.TryReadModuleFormattedByCallback(out text))
            {
                return text;
            }
            else
            {
                return this.ReadValue().ConvertToText();
            }
        }

        public override bool DisableCodegeneration
        {
            get
            {
                // Computed once from the parameter's DisabledCodeGen flag and cached. A symbol
                // that is not a parameter, or no symbol, counts as not disabled.
                if (!this._DisableCodegeneration.HasValue)
                {
                    if (this.Symbol != null && Symbol.Is(out ITcParameter? param) == true)
                    {
                        this._DisableCodegeneration = (param!.Flags & ParameterFlags.DisabledCodeGen) == ParameterFlags.DisabledCodeGen;
                    }
                    else
                    {
                        this._DisableCodegeneration = false;
                    }
                   
                }
                return this._DisableCodegeneration.Value;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return this._IsReadOnly;
            }
            set
            {
                // Notification fires only on an actual change, so repeated callback evaluations
                // with the same result stay silent.
                if (this._IsReadOnly != value)
                {
                    this._IsReadOnly = value;
                    this.OnIsReadOnlyChanged();
                }
            }
        }

        private void OnIsReadOnlyChanged()
        {
            this.RaisePropertyChanged(nameof(IsReadOnly));
        }

        
        public bool AllowWrite
        {
            get
            {
                // Writing is refused in object states that do not allow reading and writing, and
                // for parameter symbols flagged read-only. Any other symbol, or no symbol, allows
                // writing.
                if (!ObjectStateConverter.CanReadWrite(this.ObjectState)) return false;
                if (this.Symbol != null)
                {
                    if (Symbol.Is(out ITcParameter param))
                    {
                        return !param.IsReadOnly;
                    }
                }
                return true;
            }
        }


        protected override void AddSymbolProperties()
        {
            // A parameter symbol contributes its parameter properties and then its type
            // properties, and the property collection is disposed after copying. Any other symbol
            // uses the base behavior.
            if (Symbol.Is(out ITcParameter? param) == true)
            {
                using (ITcModulePropertyCollection c = param!.ParameterProperties)
                {
                    this.AddProperties(c);
                }
                this.AddTypeProperties();
            }
            else
            {
                base.AddSymbolProperties();
            }
        }

        protected override void RaiseExternalRefresh(RefreshType refreshType)
        {
            // A refresh caused by another parameter invalidates the cached value. Every refresh
            // re-runs the Visibility and ReadOnly callbacks, with the current values as fallbacks.
            if (refreshType == RefreshType.EffectedByParameter)
            {
                this._ForceRead = true;
            }
            base.RaiseExternalRefresh(refreshType);
            CallVisibility();
            CallReadonly();
        }

        /// <summary>
        /// A null Category counts as not auto-size.
        /// </summary>
        internal bool IsAutoSizeParameter => this.Category?.Equals("AutoSizeParameter") ?? false;

        internal event EventHandler<CancelEventArgs>? ValidateValueChange;

        
        /// <summary>
        /// Raises ValidateValueChange with a fresh CancelEventArgs, and the final Cancel value
        /// decides. Without subscribers the value is never locked.
        /// </summary>
        internal bool IsValueLocked()
        {
            if (this.ValidateValueChange != null)
            {
                var cncle = new CancelEventArgs();
                this.ValidateValueChange.Invoke(this, cncle);
                return cncle.Cancel;
            }
            return false;
        }

        internal override void AddCallback(SingleCallback callback)
        {
            // The new callback may be a Visibility or ReadOnly callback, so both are re-evaluated
            // right away.
            base.AddCallback(callback);
            this.CallVisibility();
            this.CallReadonly();
        }

        private void CallVisibility()
        {
            this.IsVisible = this.CallCallBack<bool>("Visibility", "IsVisible", this.IsVisible);
        }

        private void CallReadonly()
        {
            this.CallReadonly(this.IsReadOnly);
        }
        private void CallReadonly(bool fallback)
        {
            this.IsReadOnly = this.CallCallBack<bool>("ReadOnly", "IsReadOnly", fallback);
        }

        /// <summary>
        /// Calls the first callback whose Name matches and casts the response stored under
        /// resultKey to T. If there are no callbacks, no match, or no such key, defaultValue is
        /// returned unchanged.
        /// </summary>
        private T CallCallBack<T>(string callbackName, string resultKey, T defaultValue)
        {
            if (!this.HasCallback) return defaultValue;

            var callback = this._Callbacks.LazyFirstOrDefault(cb => cb.Name == callbackName);

            if (callback == null) return defaultValue;

            callback.Call();

            if (callback.Result.TryGetValue(resultKey, out CallbackType? result))
            {
                return (T)result.Response;
            }
            return defaultValue;
        }

        public bool IsNegation => this.Category == "Negation";

        public override LinkMode LinkType => LinkMode.Source;

        public ITcType SymbolType => this.ResolvedType;

        public bool IsTimeline => false;

        private protected EngineReferenceCollection<ILinkableSink> LinkedInputsContent => LazyInitCollectionHelper.LazyInit<EngineReferenceCollection<ILinkableSink>>(ref _LinkedInputsContent);

        bool _IsLinked;
        public bool IsLinked
        {
            get
            {
                return this._IsLinked;
            }
            set
            {
                if (this._IsLinked != value)
                {
                    this._IsLinked = value;
                    this.OnIsLinkedChanged();
                }
            }
        }

        public event EventHandler? IsLinkedChanged;
        private void OnIsLinkedChanged()
        {
            this.IsLinkedChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<ILinkableSink> LinkedInputs => this.LinkedInputsContent.SubMember;

        /// <summary>
        /// Any added input marks the parameter linked, and IsLinkedChanged fires only on the
        /// transition from unlinked.
        /// </summary>
        public virtual void RegisterLinkedInput(ILinkableSink input)
        {
            this.LinkedInputsContent.Add(input);
            this.IsLinked = true;
        }

        public virtual void UnRegisterLinkedInput(ILinkableSink input)
        {
            this.LinkedInputsContent.Remove(input);
            // Linked status is recomputed from the remaining inputs, so it drops to false only
            // when the last one is removed.
            this.IsLinked = this.LinkedInputsContent.SubMember.Any();
        }

        public bool IsRemoveable => false;

        public uint[] LookupDimSizes()
        {
            return Env.TypeSystemHelper.LookupDimSizes(this.TypeName);
        }

        /// <summary>
        /// A new Symbol is built on each access: Oid maps to IndexGroup, Pid to IndexOffset, and
        /// ByteSize is cast to uint for Size.
        /// </summary>
        public Symbol Acquisition => new Symbol()
        {
            Name= this.SymbolName,
            IndexGroup= this.Oid,
            IndexOffset= this.Pid,
            Size= (uint)this.ByteSize,
            Comment= this.Comment,
            TypeName= this.TypeName, 
            TypeGuid = this.TypeGuid
        };
    }
}
