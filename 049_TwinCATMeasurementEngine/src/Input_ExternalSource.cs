/*
 * Input owned by an external source. It describes one data item through a Symbol built from its
 * configuration. Building the symbol resolves the type through the environment's type system,
 * loading types from the configuration's XML description when needed. It also records whether the
 * type is an array, an enum or readable. The input can then be joined to a given data context, to
 * the source's normal context, or (for arrays) to its oversampling context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
namespace TwinCAT.Measurement.Engine
{
    internal class Input_ExternalSource : Input_Base<InputSource_Base>, IInputExternalSource
    {
        internal Input_ExternalSource(Environment env, InputConfiguration_Base inputConfig, InputSource_Base source) :
                        base(env, inputConfig.Name, source)
        {
            // InputConfig and Symbol must be set before CreateNamespace, which reads Symbol.Name
            // and the container name.
            InputConfig = inputConfig;
            Symbol = CreateSymbol(inputConfig);

            CreateNamespace();
        }

        #region local fields
        private protected string _BaseTypeName;
        private protected string _SymbolName;
        bool _CanReadType;

        ITcType _SymbolType;
        bool _IsEnum;
        IEnumerable<EnumInfo> _EnumInfos = Enumerable.Empty<EnumInfo>();
        #endregion


        public string CustomSymbolName => String.Empty;


        public Symbol Symbol { get; private set; }

        public uint IndexGroup { get { return Symbol.IndexGroup; } set { Symbol.IndexGroup = value; } }
        public uint IndexOffset { get { return Symbol.IndexOffset; } set { Symbol.IndexOffset = value; } }

        /// <summary>
        /// An unlinked input is always removable. A linked one is blocked by any linked member that
        /// is not an IInputBase; otherwise every linked input must itself be removable.
        /// </summary>
        public override bool IsRemoveable
        {
            get
            {
                if (!IsLinked)
                {
                    return true;
                }
                if (LinkedInputsContent.SubMember.Any(x => !(x is IInputBase)))
                {
                    return false;
                }
                return LinkedInputsContent.SubMember.OfType<IInputBase>().All(inp => inp.IsRemoveable);
            }
        }

        public InputConfiguration_Base InputConfig { get; private protected set; }

        public override string Status
        {
            // The index group is shown as eight hex digits, so 0xF020 appears as "x0000F020",
            // followed by the container status.
            get { return $"Src: x{Symbol.IndexGroup:X8} {Container?.Status}"; }
        }

        /// <summary>
        /// External-source inputs do not read values themselves, so a fixed text is returned.
        /// </summary>
        public override object ReadValue()
        {
            return "not readable";
        }

        /// <summary>
        /// Dynamic-size types get a symbol with size uint.MaxValue and no type resolution. Any
        /// other type is first looked up by name, then again when it resolves as an array type, and
        /// finally after one more XML load. The resolved type sets the base type name, the enum and
        /// array properties, and the symbol size for the target.
        /// </summary>
        private protected virtual Symbol CreateSymbol(InputConfiguration_Base inputConfig)
        {
            if (!string.IsNullOrEmpty(inputConfig.DataTypeDescription))
            {
                Env.TypeSystemHelper.LoadTypesFromXmlString(inputConfig.DataTypeDescription);
            }

            #region EALY: load dynamic sized external data
            if (EAlyDataTypeConverter.IsDynamicSizeInputType(inputConfig.TypeName))
            {
                var symbol = new Symbol()
                {
                    Name = inputConfig.Name,
                    Size = uint.MaxValue,
                    TypeName = inputConfig.TypeName,
                };
                if (EAlyDataTypeConverter.IsAdsImageType(inputConfig.TypeName))
                {
                    // Image types also get a ReadOffs property attached to the symbol.
                    symbol.Properties = new PayloadCollection<Property>()
                    {
                        new Property()
                        {
                            Name = "ReadOffs",
                            Value = "12"
                        }
                    };
                }
                return symbol;
            }
            #endregion

            _SymbolType = Env.TypeSystemHelper.LookupTypeByName(inputConfig.TypeName);
            if (SymbolType is null)
            {
                if (!string.IsNullOrEmpty(inputConfig.DataTypeDescription))
                {
                    Env.TypeSystemHelper.LoadTypesFromXmlString(inputConfig.DataTypeDescription);
                }
                var arrayInfo = Env.TypeSystemHelper.LookupArrayType(inputConfig.TypeName, true);
                if (arrayInfo.BaseType != EAlyDataType.NotInitialized)
                {
                    _SymbolType = Env.TypeSystemHelper.LookupTypeByName(inputConfig.TypeName);
                }
            }
            if (SymbolType is null)
            {
                Env.TypeSystemHelper.LoadTypesFromXmlString(inputConfig.DataTypeDescription);
                _SymbolType = Env.TypeSystemHelper.LookupTypeByName(inputConfig.TypeName);
            }

            // Defaults for a non-enum type; UpdateTypeProperties overwrites them when the resolved
            // type calls for it.
            _BaseTypeName = inputConfig.TypeName;
            _IsEnum = false;
            _EnumInfos = Enumerable.Empty<EnumInfo>();
            UpdateTypeProperties(SymbolType);
            var symb = new Symbol()
            {
                Comment = inputConfig.Comment,
                Name = inputConfig.Name,
                Size = (uint)SymbolType.GetByteSize(Env.Target),
                TypeGuid = SymbolType.Guid,
                TypeName = inputConfig.TypeName
            };
            // Only an input named exactly "Timeline" (ordinal, case-sensitive) is flagged as the
            // timeline.
            IsTimeline = inputConfig.Name.Equals(InputConfiguration_Base.TIMELINE_NAME);

            return symb;
        }

        /// <summary>
        /// Recurses into the base type of sub-ranges and arrays, so the readable flag comes from
        /// the innermost type. For an array of INT, the array case sets IsArray, the element count,
        /// the lengths and the base name "INT", and the recursion into INT sets _CanReadType. An
        /// enum sets the enum fields but leaves _CanReadType unchanged.
        /// </summary>
        private void UpdateTypeProperties(ITcType symbolType)
        {
            switch (symbolType.TypeCategory)
            {
                case TcTypeCategory.BaseType:
                case TcTypeCategory.Struct:
                case TcTypeCategory.Union:
                case TcTypeCategory.FunctionBlock:
                    _CanReadType = true;
                    break;
                case TcTypeCategory.Enum:
                    _IsEnum = true;
                    _BaseTypeName = SymbolType.BaseTypeRef?.TypeName ?? string.Empty;
                    _EnumInfos = symbolType.EnumInfos.Select(info => new EnumInfo(info)).ToArray();
                    break;
                case TcTypeCategory.SubRange:
                    _BaseTypeName = symbolType.BaseTypeRef.TypeName;
                    var subType = symbolType.BaseTypeRef.ResolveType(symbolType.TypeSystem, false, false);
                    UpdateTypeProperties(subType);
                    break;
                case TcTypeCategory.Array:
                    _BaseTypeName = symbolType.BaseTypeRef.TypeName;
                    IsArray = true;
                    NumSubSymbols = symbolType.ArrayInfos.TotalElementCount;
                    ArrayLength = SymbolInfoHelper.ToLengthArray(symbolType.ArrayInfos);
                    var baseType = symbolType.BaseTypeRef.ResolveType(symbolType.TypeSystem, false, false);
                    UpdateTypeProperties(baseType);
                    break;
                case TcTypeCategory.Unknown:
                case TcTypeCategory.MappingInfo:
                default:
                    _CanReadType = false;
                    break;
            }
        }

        /// <summary>
        /// Compares the configuration with the built Symbol rather than with InputConfig, using the
        /// same three fields as InputConfiguration_Base.Equals. string.Compare is case-sensitive,
        /// and two nulls count as equal.
        /// </summary>
        internal virtual bool MatchConfig(InputConfiguration_Base config)
        {
            if (Symbol == null)
            {
                return false;
            }

            if (string.Compare(config.TypeName, Symbol.TypeName) != 0)
            {
                return false;
            }
            if (string.Compare(config.Name, Symbol.Name) != 0)
            {
                return false;
            }
            if (string.Compare(config.Comment, Symbol.Comment) != 0)
            {
                return false;
            }
            return true;
        }

        public override string Comment => Symbol?.Comment ?? string.Empty;

        public override long ByteSize => Symbol?.Size ?? 0;
        public override string TypeName => Symbol?.TypeName ?? string.Empty;
        public override Guid TypeGuid => Symbol?.TypeGuid ?? Guid.Empty;
        public override string BaseTypeName => _BaseTypeName;
        public override string SymbolName => _SymbolName;
        public override bool CanReadType => _CanReadType;
        public override ITcType SymbolType => _SymbolType;
        #region local methods
        /// <summary>
        /// FullName joins the source name and the symbol name with a dot; for example, source
        /// "Src1" and symbol "Temp" give "Src1.Temp".
        /// </summary>
        private protected override void CreateNamespace()
        {
            _SymbolName = Symbol.Name;
            Namespace = Container.Name;
            FullName = Container.Name + "." + SymbolName;
        }

        /// <summary>
        /// Connect the input to an existing DataContext.
        /// </summary>
        /// <param name="dataContext">The data context.</param>
        public Input_Context AddToDataContext(ContextContainer dataContext)
        {
            if (dataContext != null)
            {
                return dataContext.AddInput(this);
            }
            return null;
        }

        IInput_Context IInputExternalSource.AddToDataContext(IDataContext dataContext)
        {
            return AddToDataContext(dataContext as ContextContainer);
        }
        /// <summary>
        /// Connect the input to the normal DataContext of the root.
        /// </summary>
        public IInput_Context AddToNormalContext()
        {
            return Container.AddInput(this);
        }
        /// <summary>
        /// Connect the input to the oversampling DataContext of the root.
        /// </summary>
        public IInput_Context AddToOversamplingContext()
        {
            if (IsArray && NumSubSymbols > 0)
            {
                return Container.CreateOversamplingInput(this);
            }
            return null;
        }

        public IExternalSource Source => Container;

        public override bool IsEnum => _IsEnum;

        public override IEnumerable<EnumInfo> EnumInfos => _EnumInfos;
    }
    #endregion
}
