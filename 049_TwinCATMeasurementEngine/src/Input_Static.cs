/*
 * Implements a static input: a constant value with a user-selected type that can feed mapping
 * inputs like any other source. Selecting a type name looks the type up and raises
 * ExternalRefresh. For STRING the string length is derived from the current value, so changing the
 * value repeats the lookup. The selected type converts the value to bytes, which are sent as an
 * InitValue property of the source symbol. Linking and unlinking sinks keeps IsLinked current, and
 * IsLinked decides whether the input can be removed.
 */
using System;
using System.Collections.Generic;
using Privalix.TwinCAT.TypeSystem;
using System.Linq;
using System.Text;
using TwinCAT.Measurement.Engine.Value;


namespace TwinCAT.Measurement.Engine
{
    using Server = TwinCAT.Measurement.Server.Client;
    internal class Input_Static : IStaticInput, IInput_Context
    {
        private string _TypeName;
        private readonly TypeSystemHelper _TypeSystem;
        private string _SelectedTypeName;
        private string _Value;
        private bool _IsLinked;

        public Input_Static(InputMapping mapping, string symbolName, TypeSystemHelper typeSystem)
        {
            // Holds the linked sinks; IsLinked is recomputed from this collection after each
            // unregister.
            LinkedInputsContent = new EngineReferenceCollection<ILinkableSink>();
            Mapping = mapping;
            _TypeSystem = typeSystem;
            SymbolName = symbolName;
        }

        public InputMapping Mapping { get; }

        private protected EngineMemberCollection<ILinkableSink> LinkedInputsContent { get; }

        public event EventHandler<RefreshEventArgs> ExternalRefresh;

        public string SelectedTypeName
        {
            get
            {
                return _SelectedTypeName;
            }

            set
            {
                if (_SelectedTypeName != value)
                {
                    _SelectedTypeName = value;
                    OnSelectedTypeNameChanged();
                }
            }
        }

        private void OnSelectedTypeNameChanged()
        {
            // Setting the selection to null keeps the previous Type and TypeName.
            if (SelectedTypeName != null)
                UpdateType();
        }

        private void UpdateType()
        {
            // Type is set first because TypeName and every derived property read it. Listeners are
            // told the symbol changed even when the lookup returned null.
            Type = GetTypeBySelection();
            TypeName = Type?.Name;
            ExternalRefresh?.Invoke(this, new RefreshEventArgs(RefreshType.SymbolChanged));
        }

        private ITcType GetTypeBySelection()
        {
            // Any name other than STRING is looked up directly. STRING needs a length, so the
            // string type is chosen from the size of the value.
            if (SelectedTypeName != "STRING")
                return _TypeSystem.LookupTypeByName(SelectedTypeName);

            var stringLength = GetStringValueLength();
            var roundLength = RoundStringLength(stringLength);
            return _TypeSystem.LookupStringType(roundLength);
        }

        private int RoundStringLength(int length)
        {
            // Lengths up to 80 map to 80, lengths up to 254 map to 255, and longer lengths are
            // used as they are; e.g. 100 gives 255 and 300 gives 300.
            if (length <= 80)
                return 80;
            if (length < 255)
                return 255;
            else
                return length;
        }

        private int GetStringValueLength()
        {
            if (string.IsNullOrEmpty(Value))
                return 0;
            // Counts the UTF-8 bytes plus one, so "abc" gives 4 and "ä" gives 3. An empty or null
            // value gives 0, which rounds to 80.
            return System.Text.Encoding.UTF8.GetBytes(Value).Length + 1;
        }

        public string TypeName
        {
            get
            {
                return _TypeName;
            }
            set
            {
                if (_TypeName != value)
                {
                    _TypeName = value;
                    OnTypeNameChanged();
                }
            }
        }

        private void OnTypeNameChanged()
        {
        }

        internal ITcType Type { get; private set; }

        /// <summary>
        /// With no type selected, every type-derived property falls back to an empty or zero value.
        /// </summary>
        public Guid TypeGuid => Type?.Guid ?? Guid.Empty;
        public string BaseTypeName => Type?.BaseTypeRef?.TypeName ?? string.Empty;
        public Guid BaseTypeGuid => Type?.BaseTypeRef?.TypeGuid != null ? Type.BaseTypeRef.TypeGuid : Guid.Empty;
        public long ByteSize => Type?.GetByteSize() ?? 0;

        public bool IsEnum => Type?.TypeCategory == TcTypeCategory.Enum;
        public IEnumerable<EnumInfo> EnumInfos => Type?.EnumInfos?.Select(info => new EnumInfo(info))
                                                    ?? Enumerable.Empty<EnumInfo>();
        public bool IsTimeline => false;

        public string Comment => string.Empty;

        public string SymbolName { get; }

        public uint TaskId => 0;

        public string Category => "Static";

        public IEnumerable<object> ValuePreview => Enumerable.Empty<object>();

        public LinkMode LinkType => LinkMode.Source;

        public string DisplayColor => "";

        public string Name => SymbolName;

        public string Status => Mapping.Status;

        /// <summary>
        /// Always reports enabled, and assignments are ignored.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set { }
        }

        /// <summary>
        /// Static values never raise messages or property changes, so subscriptions are not stored.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageEvent
        {
            add { }
            remove { }
        }

        public event EventHandler<PropertyChangedArgs> PropertyChanged
        {
            add { }
            remove { }
        }

        public object ReadValue()
        {
            // Without a type the text is returned as it is; otherwise the type converts it.
            if (Type == null)
                return Value;

            return Type.ConvertToAtomic(Value);
        }

        /// <summary>
        /// A static value needs no sampling, so the same instance serves every data context and the
        /// normal context. Only oversampling is refused.
        /// </summary>
        public IInput_Context AddToDataContext(IDataContext dataContext)
        {
            // same as normal sampling context
            return this;
        }

        public IInput_Context AddToNormalContext()
        {
            return this;
        }

        public IInput_Context AddToOversamplingContext()
        {
            throw new EngineException("Could not use static values as oversampling!");
        }

        public Server.Symbol Symbol => CreateSourceSymbol(new InputMappingAreaSize());

        public Server.Symbol CreateSourceSymbol(InputMappingAreaSize areaSize)
        {
            // Index group 0, with the offset taken from the given area size. Symbol passes a new
            // InputMappingAreaSize on every read.
            return new Server.Symbol
                {
                    Name = SymbolName,
                    Size = (uint)ByteSize,
                    TypeName = TypeName,
                    Comment = Comment,
                    IndexGroup = 0,
                    IndexOffset = areaSize.AppendIdxOffset(4, (uint)ByteSize),

                    Properties = new Server.PayloadCollection<Server.Property>()
                    {
                        new Server.Property
                        {
                            // The value's bytes reach the runtime Base64-encoded as the initial
                            // value; with no type the encoded array is empty.
                            Name = "InitValue",
                            Value = Convert.ToBase64String(RawValue),
                        }
                    },
                };
        }

        public void RegisterLinkedInput(ILinkableSink input)
        {
            LinkedInputsContent.Add(input);
            // Any registration marks the input as linked, and only unregistering recomputes the
            // flag from the remaining sinks.
            IsLinked = true;
        }

        public void UnRegisterLinkedInput(ILinkableSink input)
        {
            LinkedInputsContent.Remove(input);
            IsLinked = LinkedInputsContent.SubMember.Any();
        }

        public uint[] LookupDimSizes()
        {
            return Array.Empty<uint>();
        }

        public void UnregisterOnBase()
        {
        }

        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                if (_Value != value)
                {
                    _Value = value;
                    OnValueChanged();
                }
            }
        }

        private void OnValueChanged()
        {
            if (SelectedTypeName == "STRING")
                UpdateType();
        }

        public byte[] RawValue
        {
            get
            {
                if (Type == null)
                    return Array.Empty<byte>();

                // Converted with the selected type on every read, so the bytes always follow the
                // latest Value.
                return Type.ConvertFromText(Value);
            }
        }

        public string Namespace => "Static";
        public string FullName => Namespace + "." + SymbolName;

        /// <summary>
        /// A linked static input cannot be removed.
        /// </summary>
        public bool IsRemoveable => !IsLinked;

        public ITcType SymbolType => Type;

        public bool IsArray => false;

        public long[] ArrayLength => null;

        public long NumSubSymbols => 0;

        public bool CanReadType => true;

        public IEnumerable<ILinkableSink> LinkedInputs => LinkedInputsContent.SubMember;

        public bool IsLinked
        {
            get
            {
                return _IsLinked;
            }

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
        /// <summary>
        /// Raised only when IsLinked actually changes, because the setter skips equal values.
        /// </summary>
        private void OnIsLinkedChanged()
        {
            IsLinkedChanged?.Invoke(this, EventArgs.Empty);
        }
        #region IInput

        /// <summary>
        /// No data context, so an Input_Mapping fed by this value falls back to its handler's base
        /// sampling context.
        /// </summary>
        public IDataContext DataContext => null;
        public DataSamplingType SamplingType => DataSamplingType.Normalsampling;

        public IExternalSource Source => null;

        #endregion

        #region IMappingInput things

        /// <summary>
        /// The static input is its own base and root input.
        /// </summary>
        public ILinkableSource BaseInput => this;
        public ILinkableSource RootInput => this;
        public void ValidateRemove()
        {
        }
        #endregion


    }

}
