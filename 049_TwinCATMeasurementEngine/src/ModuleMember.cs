/*
 * Abstract base for one member of a module that is bound to a symbol from a static or a dynamic
 * data area. Type metadata is read lazily from that symbol and cached, and "WBC_" properties from
 * the init parameters, the symbol and its resolved type set workbench flags and link data. Reads
 * ask the Updater chain (each parent member is its children's IValueUpdater) for a server refresh
 * and then return the cached local value buffer. Writes turn text into bytes, send them up the
 * same chain as a server write, and raise OnWriteValue, which each parent raises again as its own.
 * SetSymbol and SetDynamicSymbol first run ClearSymbol, so every cached getter recomputes against
 * the new symbol; related and effected-by members are linked by matching their symbol short names.
 */
using Privalix.TwinCAT.TypeSystem;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TwinCAT.Measurement.Engine.Config;
using TwinCAT.Measurement.Engine.Config.Helper;
using TwinCAT.Measurement.Engine.Config.Modules.ModuleMember.Base;
using TwinCAT.Measurement.Engine.Helper;
using TwinCAT.Measurement.Engine.Value;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Is a value container and also the IValueUpdater of its own sub members, so value requests
    /// from children pass through each level before leaving the top member.
    /// </summary>
    abstract class ModuleMember : VariableBaseContainer, IModuleMember, IValueUpdater
    {
        #region
        /// <summary>
        /// Passed by ref to ISymbolExtension.GetIndexOffset, so that call may replace the instance
        /// held here without running the disposing Symbol setter.
        /// </summary>
        protected ITcSymbol _Symbol;
        /// <summary>
        /// Value buffer reused across reads and writes, so a new one is not fetched on each access;
        /// sub members receive their SubValues entries from it in WriteValueToSubMember.
        /// </summary>
        private ITcValue _LocalValue;
        #endregion

        #region symbol informations
        /// <summary>
        /// The nullable caches below mean "not computed yet" while null; ClearSymbol sets them back
        /// to null whenever the symbol changes.
        /// </summary>
        private protected uint? _PidValue;
        private bool? _IsArray;
        private long[] _ArrayLength;
        private long? _NumSubSymbols;
        private bool? _IsEnum;
        private IEnumerable<EnumInfo> _EnumInfos;
        private string _TypeName;
        /// <summary>
        /// Uses Guid.Empty instead of null as its not-yet-read marker, so an empty result is looked
        /// up again on each read; ClearSymbol does not reset it.
        /// </summary>
        private Guid _TypeGuid;
        private string _BaseTypeName;
        private string _RootName;
        private string _SymbolName;
        private string _SymbolShortName;
        /// <summary>
        /// Filled from the WBC_DisplayName property and preferred over the symbol's own display
        /// text when building DisplayName.
        /// </summary>
        private protected string _PropertyDisplayName;
        private protected string _DisplayName;
        private protected long? _BitSize;
        private protected long? _BitOffset;
        private protected long? _ByteSize;
        private string _Comment;
        private protected bool? _DisableCodegeneration;
        /// <summary>
        /// Set directly from WBC_Usage in AddProperty, so those assignments raise no UseInWorkbench
        /// change notification.
        /// </summary>
        private protected bool _UseInWorkbench;
        private List<string> _ParameterRelated;
        private string _Description;
        private bool _NeedDisconnect;
        private List<string> _EffectedByParameter;
        private List<ModuleMember> _EffectedByItem;
        private string _AnalyticsEventtype;
        private string _GalleryConnection;
        private string _SizeRelationParameter;
        /// <summary>
        /// Created lazily by LazyInitCollectionHelper; null means no callback has been added yet.
        /// </summary>
        private protected List<SingleCallback> _Callbacks;
        /// <summary>
        /// Keeps its default value unless WBC_ValueAccess is exactly "ReadOnWrite".
        /// </summary>
        private ValueAccess _ValueAccess;
        private string _ParameterDisplayPrefix;
        private bool _IsOrphan;
        private bool _IsVisualizationOnly;
        private List<ModuleMember> _RelatedMember;
        #endregion

        /// <summary>
        /// Init data for child members: same environment, object id and state, with this member's
        /// FullPathName as their root, so a child's path extends this one. Properties stay null, so
        /// the child constructor skips AddProperties.
        /// </summary>
        protected InitParams SubInitParams()
        {
            return new InitParams() { Env = Env, ObjectId = Oid, State = ObjectState, RootName = FullPathName };
        }

        /// <summary>
        /// Constructor input shared by both public construction paths; Properties is optional and
        /// skipped when null.
        /// </summary>
        internal struct InitParams
        {
            public Environment Env;
            public uint ObjectId;
            public string RootName;
            public ObjectState State;
            public IEnumerable<KeyValuePair<string, string>> Properties;
        }

        /// <summary>
        /// Every name/value pair that PropertyHelper.TryAdd accepted, including names AddProperty
        /// does not recognise.
        /// </summary>
        private protected List<KeyValuePair<string, string>> _Properties = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// The defaults here (visible, "Default" category, RuntimeChange true, empty link strings)
        /// hold until a matching WBC_ property overrides them.
        /// </summary>
        private bool _IsVisible = true;
        private string _Category = "Default";
        private string _ParameterScopeRelated = string.Empty;
        private string _ParameterScopeRelatedMethods = string.Empty;
        private string _UseAsLinkVariable = string.Empty;
        private string _DetailedAnalysis = string.Empty;
        private string _AutoAssignLinkName = string.Empty;
        private string _LinkInfo = string.Empty;
        private bool _RuntimeChange = true;

        /// <summary>
        /// Init properties are applied before any symbol exists, so symbol and type properties
        /// processed later can reassign the same fields if TryAdd accepts them.
        /// </summary>
        private ModuleMember(InitParams init) : base(init.Env, "")
        {
            Oid = init.ObjectId;
            _RootName = init.RootName;
            if(init.Properties != null)
            {
                AddProperties(init.Properties);
            }
            ObjectState = init.State;
        }

        /// <summary>
        /// IsDynamic is set before the symbol so that ReadValue() later skips the forced server
        /// refresh for non-array dynamic members; Name is taken from DisplayName only once the
        /// symbol is set.
        /// </summary>
        protected ModuleMember(InitParams init, DynamicDataAreaSymbolInfo dynamicSymbol) : this(init)
        {
            IsDynamic = true;
            SetDynamicSymbol(dynamicSymbol);
            Name = DisplayName;
            AddSymbolProperties();
        }

        /// <summary>
        /// Static-symbol path: Name comes from DisplayName, then symbol and type properties are
        /// applied, in the same order as the dynamic path.
        /// </summary>
        protected ModuleMember(InitParams init, ITcSymbol symbol) : this(init)
        {
            SetSymbol(symbol);
            Name = DisplayName;
            AddSymbolProperties();
        }

        /// <summary>
        /// Filters the direct sub members by type; nested members are not included.
        /// </summary>
        public IEnumerable<T> GetSubMember<T>() where T : IModuleMember
        {
            return SubMember.OfType<T>();
        }

        // nothing to change in child class
        internal DynamicDataAreaSymbolInfo DynamicSymbolInfo { get; private protected set; }

        /// <summary>
        /// Assigning a different instance disposes the previous symbol, and assigning the same
        /// instance keeps it alive, so callers must not dispose a symbol they hand over here.
        /// </summary>
        internal ITcSymbol Symbol { get { return _Symbol; } private set { if (_Symbol != null && _Symbol != value) { _Symbol.Dispose();} _Symbol = value; } }

        /// <summary>
        /// Same ownership rule as Symbol: a replaced value buffer is disposed, which also affects
        /// any holder that shares it.
        /// </summary>
        protected ITcValue LocalValue { get { return _LocalValue; } set { if (_LocalValue != null && _LocalValue != value){ _LocalValue.Dispose();} _LocalValue = value;} }

        /// <summary>
        /// Caches are cleared first so no metadata from the old symbol survives. When the symbol
        /// instance is unchanged, SetSymbol is skipped (the scope-related parameter is not cut
        /// again) but listeners still get SymbolChanged; DynamicIndex is taken from the info either
        /// way.
        /// </summary>
        internal virtual void SetDynamicSymbol(DynamicDataAreaSymbolInfo dynamicSymbolInfo)
        {
            ClearSymbol();

            DynamicSymbolInfo = dynamicSymbolInfo;
            DynamicIndex = dynamicSymbolInfo.Index;
            if (Symbol != dynamicSymbolInfo.Symbol)
            {
                SetSymbol(dynamicSymbolInfo.Symbol);
            }
            else
            {
                RaiseExternalRefresh(RefreshType.SymbolChanged);
            }

        }

        /// <summary>
        /// Order matters: caches are cleared before the new symbol is stored so getters don't mix
        /// old and new data, and the symbol must be set before UpdateScopeRelatedParameter, which
        /// reads its ShortName.
        /// </summary>
        internal virtual void SetSymbol(ITcSymbol symbol)
        {
            ClearSymbol();
            Symbol = symbol;
            UpdateScopeRelatedParameter();
            RaiseExternalRefresh(RefreshType.SymbolChanged);
        }

        /// <summary>
        /// Raises a write event with a value fetched fresh from the symbol, then asks listeners for
        /// a refresh as if an effecting parameter had changed.
        /// </summary>
        internal virtual void RaiseRefresh()
        {
            RaiseOnWriteValue();
            RaiseExternalRefresh(RefreshType.EffectedByParameter);
        }

        /// <summary>
        /// Replaces the stored WBC_ScopeRelated string with the part CleanScopeRelatedData cuts out
        /// for this symbol's short name; on later SetSymbol calls it works on the already cut
        /// string.
        /// </summary>
        private void UpdateScopeRelatedParameter()
        {
            this._ParameterScopeRelated = CleanScopeRelatedData.CutOutVariableRelatedValue(ParameterScopeRelated, Symbol.ShortName);
        }

        /// <summary>
        /// Drops the reference without disposing it, unlike the Symbol setter.
        /// </summary>
        private protected void ResetSymbol()
        {
            _Symbol = null;
        }

        /// <summary>
        /// Resets every lazily cached symbol value; _LocalValue is set to null directly, bypassing
        /// the disposing LocalValue setter, and _TypeGuid is left as it is.
        /// </summary>
        private void ClearSymbol()
        {
            _PidValue = null;
            _IsArray = null;
            _ArrayLength = null;
            _NumSubSymbols = null;
            _TypeName = null;
            _BaseTypeName = null;
            _SymbolName = null;
            _SymbolShortName = null;
            _DisplayName = null;
            _BitSize = null;
            _BitOffset = null;
            _ByteSize = null;
            _Comment = null;
            _LocalValue = null;
            _DisableCodegeneration = null;
            _IsEnum = null;
            _EnumInfos = null;

        }

        /// <summary>
        /// Alias types are resolved so size, array, enum and base-type queries see the underlying
        /// type; everything here is null when there is no symbol.
        /// </summary>
        private protected ITcType ResolvedType => Symbol?.Type.ResolveAliasType();
        private protected ITcTypeRef BaseTypeRef => ResolvedType?.BaseTypeRef;
        private protected ITcArrayInfoCollection ArrayInfos => ResolvedType?.ArrayInfos;
        private ITcEnumInfoCollection TcEnumInfos => ResolvedType?.EnumInfos;

        public uint Oid { get; }

        /// <summary>
        /// Computed once and cached; with no symbol the cached result is uint.MaxValue until
        /// ClearSymbol runs.
        /// </summary>
        public virtual uint Pid
        {
            get
            {
                if (_PidValue.HasValue) return _PidValue.Value;

                var result = GetPidFromSymbol();
                _PidValue = result;
                return result;
            }
        }

        /// <summary>
        /// Subclasses can override how the parameter id is derived; the base reads the symbol's
        /// index offset.
        /// </summary>
        protected virtual uint GetPidFromSymbol()
        {
            if (Symbol == null) return uint.MaxValue;

            return ISymbolExtension.GetIndexOffset(ref _Symbol);
        }

        public virtual bool IsDynamic { get; private set; }

        public virtual long[] DynamicIndex { get; private set; }

        /// <summary>
        /// True only when the resolved type has array infos with a positive size; with no symbol
        /// ArrayInfos is null, the comparison is false, and false is cached.
        /// </summary>
        public virtual bool IsArray
        {
            get
            {
                if (!_IsArray.HasValue) _IsArray = ArrayInfos?.Size > 0;
                return _IsArray.Value;
            }
        }

        /// <summary>
        /// Null for non-arrays; for arrays the result of ToLengthArray is computed once and then
        /// cached.
        /// </summary>
        public long[] ArrayLength
        {
            get
            {
                if (_ArrayLength != null || !IsArray) return _ArrayLength;

                _ArrayLength = ArrayInfos.ToLengthArray();
                return _ArrayLength;
            }
        }

        /// <summary>
        /// Not cached, and reads ArrayInfos directly without the null checks the other getters use.
        /// </summary>
        public long TotalArrayLength => ArrayInfos.TotalElementCount;

        /// <summary>
        /// Takes the symbol's sub-symbol count, or -1 with no symbol. An array symbol that reports
        /// 0 or fewer sub symbols uses TotalArrayLength instead; a non-array with no symbol stays
        /// at -1.
        /// </summary>
        public long NumSubSymbols
        {
            get
            {
                if (!_NumSubSymbols.HasValue)
                {
                    _NumSubSymbols = Symbol?.NumSubSymbols ?? -1;

                    if (_NumSubSymbols <= 0 && IsArray)
                    {
                        _NumSubSymbols = IsArray ? TotalArrayLength : 0;
                    }
                }

                return _NumSubSymbols.Value;
            }
        }

        /// <summary>
        /// True when the resolved type's category is Enum; false with no symbol.
        /// </summary>
        public virtual bool IsEnum
        {
            get
            {
                if (_IsEnum.HasValue) return _IsEnum.Value;

                _IsEnum = ResolvedType?.TypeCategory == TcTypeCategory.Enum;

                return _IsEnum.Value;
            }
        }

        /// <summary>
        /// Wraps each enum info in EnumInfo once and caches the array; non-enums and types without
        /// enum infos get an empty sequence.
        /// </summary>
        public virtual IEnumerable<EnumInfo> EnumInfos
        {
            get
            {
                if (_EnumInfos != null) return _EnumInfos;

                if (!IsEnum || TcEnumInfos == null) _EnumInfos = Enumerable.Empty<EnumInfo>();
                else
                    _EnumInfos = TcEnumInfos.Select(info => new EnumInfo(info)).ToArray();

                return _EnumInfos;
            }
        }

        /// <summary>
        /// Name of the declared type, not the alias-resolved one; a null result is not cached and
        /// is looked up again on the next read.
        /// </summary>
        public virtual string TypeName
        {
            get
            {
                if (_TypeName == null) _TypeName = Symbol?.Type?.Name;
                return _TypeName;
            }
        }

        public virtual Guid TypeGuid
        {
            get
            {
                if (_TypeGuid == Guid.Empty) _TypeGuid = Symbol?.Type?.Guid ?? Guid.Empty;
                return _TypeGuid;
            }
        }

        /// <summary>
        /// Name of the base type of the alias-resolved type, null when there is none.
        /// </summary>
        public virtual string BaseTypeName
        {
            get
            {
                if (_BaseTypeName == null) _BaseTypeName = BaseTypeRef?.TypeName;
                return _BaseTypeName;
            }
        }

        /// <summary>
        /// Only a real change triggers OnRootNameChanged, so propagation to children stops wherever
        /// the value is already current.
        /// </summary>
        internal string RootName
        {
            get
            {
                return _RootName;
            }

            set
            {
                if (_RootName != value)
                {
                    _RootName = value;
                    OnRootNameChanged();
                }
            }
        }


        /// <summary>
        /// Pushes the new path down, because each child's root is this member's FullPathName.
        /// </summary>
        private protected virtual void OnRootNameChanged()
        {
            SubRootNames();            
        }

        /// <summary>
        /// Children get their new root before the base class publishes the name change.
        /// </summary>
        private protected override void OnNameChanged()
        {
            SubRootNames();
            base.OnNameChanged();
        }

        /// <summary>
        /// Each ModuleMember child gets this FullPathName as its root, which recurses through the
        /// child's RootName setter.
        /// </summary>
        private protected virtual void SubRootNames()
        {
            foreach (var sub in SubMember.OfType<ModuleMember>())
            {
                sub.RootName = FullPathName;
            }
        }

        /// <summary>
        /// Built from RootName and SymbolShortName, not Name: for root "Module" and short name
        /// "Value" the result is "Module.Value".
        /// </summary>
        public string FullPathName
        {
            get
            {
                return RootName + "." + SymbolShortName;
            }
        }

        /// <summary>
        /// Caches the first FullPathName it sees, so a later RootName change does not alter it
        /// until ClearSymbol runs.
        /// </summary>
        public virtual string SymbolName
        {
            get
            {
                if (_SymbolName == null) _SymbolName = FullPathName;
                return _SymbolName;
            }
        }
        public virtual string SymbolShortName
        {
            get
            {
                if (_SymbolShortName == null) _SymbolShortName = Symbol?.Name;
                return _SymbolShortName;
            }
        }

        /// <summary>
        /// Priority: the dynamic info's display name (read fresh each time), then WBC_DisplayName,
        /// then the symbol's display text, then the short name. The symbol text is dropped when it
        /// is empty or equals SymbolName, so a text equal to "Module.Value" yields "Value".
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(DynamicSymbolInfo.DisplayName))
                {
                    return DynamicSymbolInfo.DisplayName;
                }
                if (_DisplayName == null)
                {
                    if (!string.IsNullOrEmpty(_PropertyDisplayName))
                    {
                        _DisplayName = _PropertyDisplayName;
                    }
                    else
                    {
                        _DisplayName = Symbol?.DisplayName?.Text;
                        if (string.IsNullOrEmpty(_DisplayName) || _DisplayName == this.SymbolName)
                        {
                            _DisplayName = SymbolShortName;
                        }
                    }
                }
                return _DisplayName;

            }
        }

        /// <summary>
        /// 0 when there is no symbol; WriteLocalSymbolValue uses this as the bit length when
        /// copying raw bytes.
        /// </summary>
        public long BitSize
        {
            get
            {
                if (!_BitSize.HasValue) _BitSize = Symbol?.BitSize ?? 0;
                return _BitSize.Value;
            }
        }
        public long BitOffset
        {
            get
            {
                if (!_BitOffset.HasValue) _BitOffset = Symbol?.BitOffset ?? 0;
                return _BitOffset.Value;
            }
        }
        /// <summary>
        /// Size of the resolved type on this environment's target, 0 without a symbol; a 0 here
        /// makes ReadValue return null.
        /// </summary>
        public virtual long ByteSize
        {
            get
            {
                if (!_ByteSize.HasValue)
                {
                    _ByteSize = ResolvedType?.GetByteSize(Env.Target) ?? 0;
                }

                return _ByteSize.Value;
            }
        }
        /// <summary>
        /// The comment object is disposed right after its text is read; an empty text falls back to
        /// Name. With no symbol it stays null and Description then returns null.
        /// </summary>
        public virtual string Comment
        {
            get
            {
                if (_Comment == null && Symbol != null)
                {
                    using (var cmt = Symbol.Comment)
                    {
                        _Comment = cmt?.Text;
                    }

                    if (string.IsNullOrEmpty(_Comment)) _Comment = Name;
                }
                return _Comment;
            }
        }
        /// <summary>
        /// The flag comes from the symbol's root data area, so every member under that area shares
        /// it; members without a data-area root get false.
        /// </summary>
        public virtual bool DisableCodegeneration
        {
            get
            {
                if (!_DisableCodegeneration.HasValue)
                {
                    // check parent container
                    if (Symbol != null && Symbol.RootSymbol.Is(out ITcDataArea container))
                    {
                        _DisableCodegeneration = (container.Flags & TcStaticDataAreaFlags.DisableCodeGeneration) == TcStaticDataAreaFlags.DisableCodeGeneration;
                    }
                    else
                    {
                        _DisableCodegeneration = false;
                    }
                }

                return _DisableCodegeneration.Value;
            }
        }
        /// <summary>
        /// Alias-resolved type guid, whereas TypeGuid reports the declared type.
        /// </summary>
        public Guid DataTypeGuid
        {
            get
            {
                return ResolvedType?.Guid ?? Guid.Empty;
            }
        }

        public Guid BaseTypeGuid
        {
            get
            {
                return BaseTypeRef?.TypeGuid ?? Guid.Empty;
            }
        }

        public bool CanReadType
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Symbol properties go in before type properties, so for a name TryAdd accepts twice the
        /// type's value is the one last assigned.
        /// </summary>
        protected virtual void AddSymbolProperties()
        {
            using (var Properties = Symbol?.Properties)
            {
                AddProperties(Properties);
            }
            AddTypeProperties();
        }

        protected void AddTypeProperties()
        {
            using (var Properties = ResolvedType?.Properties)
            {
                AddProperties(Properties);
            }
        }

        /// <summary>
        /// Walks the collection by index from 0 to Size - 1 and routes each pair through
        /// AddProperty.
        /// </summary>
        private protected void AddProperties(ITcModulePropertyCollection properties)
        {
            var number = properties.Size;
            for (var n = 0; n < number; n++)
            {
                var item = properties[n];
                AddProperty(item.Name, item.Value);
            }
        }

        private protected void AddProperties(ITcPropertyCollection properties)
        {
            var number = properties.Size;
            for (var n = 0; n < number; n++)
            {
                var item = properties[n];
                AddProperty(item.Name, item.Value);
            }
        }

        private protected void AddProperties(IEnumerable<KeyValuePair<string, string>> properties)
        {
            foreach (var item in properties)
            {
                AddProperty(item.Key, item.Value);
            }
        }

        /// <summary>
        /// State changes only for pairs PropertyHelper.TryAdd accepts. Names are compared exactly
        /// and case-sensitively; names not listed below are only kept in _Properties.
        /// </summary>
        private protected virtual void AddProperty(string name, string value)
        {
            var wasCompat = PropertyHelper.TryAdd(_Properties, name, value);
            if (!wasCompat) return;

            // Example: "Property" sets UseInWorkbench, ShowAsProperty and IsVisible; "Optional"
            // sets UseInWorkbench and OptionalVariable but leaves the member hidden; "CodeGen"
            // sets CodeGenOnly; any other value clears all of them.
            if (name == "WBC_Usage")
            {
                _UseInWorkbench = (value == "Show") || (value == "Optional") || (value == "Property") || (value == "CodeGen");
                OptionalVariable = (value == "Optional");
                ShowAsProperty = (value == "Property");
                CodeGenOnly = (value == "CodeGen");
                _IsVisible = (value == "Show") || ShowAsProperty;
                return;
            }
            // Compared case-insensitively, so "true" and "True" both enable runtime changes;
            // anything else disables them.
            if (name == "WBC_RuntimeChange")
            {
                _RuntimeChange = value.ToUpper().Equals("TRUE");
                return;
            }
            if (name == "WBC_Category")
            {
                _Category = value;
                return;
            }
            // Each occurrence adds one name; a name already present is skipped.
            if (name == "WBC_Related")
            {
                AddParameterRelated(value);
                return;
            }
            if (name == "WBC_Eventtype")
            {
                _AnalyticsEventtype = value;
                return;
            }
            if (name == "WBC_DisplayPrefix")
            {
                _ParameterDisplayPrefix = value;
                return;
            }
            if (name == "WBC_ScopeRelated")
            {
                _ParameterScopeRelated = value;
                return;
            }
            if (name == "WBC_ScopeRelatedMethods")
            {
                _ParameterScopeRelatedMethods = value;
                return;
            }
            if (name == "WBC_Gallery")
            {
                _GalleryConnection = value;
                return;
            }
            if (name == "WBC_SizeRelationParameter")
            {
                _SizeRelationParameter = value;
                return;
            }
            // Case-insensitive "true" check; any other text means false.
            if (name == "WBC_NeedDisconnect")
            {
                _NeedDisconnect = value.ToLower().Equals("true");
                return;
            }

            if (name == "WBC_ExclusiveMapping")
            {
                ExclusiveMapping = value.ToLower().Equals("true");
                return;
            }

            if (name == "WBC_DisplayColor")
            {
                DisplayColor = value;
                return;
            }

            // Only the exact text "ReadOnWrite" is recognised; other values leave the current
            // setting unchanged.
            if (name == "WBC_ValueAccess")
            {
                if (value == "ReadOnWrite") _ValueAccess = ValueAccess.ReadOnWrite;
                return;
            }
            // Each occurrence appends without a duplicate check; TryAddEffectByItem later matches
            // these names against other members' short names.
            if (name == "WBC_EffectedByParameter")
            {
                LazyInitCollectionHelper.Add(ref _EffectedByParameter, value);
                return;
            }
            if (name == "WBC_Description")
            {
                _Description = value;
                return;
            }
            if (name == "WBC_UseAsLinkVariable")
            {
                _UseAsLinkVariable = value;
                return;
            }
            if (name == "WBC_LinkInfo")
            {
                _LinkInfo = value;
                return;
            }
            if (name == "WBC_DisplayName")
            {
                _PropertyDisplayName = value;
                return;
            }
            if (name == "WBC_DetailedAnalysisVariable")
            {
                _DetailedAnalysis = value;
                return;
            }
            if (name == "WBC_AutoAssignLinkName")
            {
                _AutoAssignLinkName = value;
                return;
            }
        }

        /// <summary>
        /// The internal setter notifies only when the value really changes.
        /// </summary>
        public virtual bool UseInWorkbench
        {
            get
            {
                return _UseInWorkbench;
            }

            internal set
            {
                if (_UseInWorkbench != value)
                {
                    _UseInWorkbench = value;
                    OnUseInWorkbenchChanged();
                }
            }
        }

        private protected virtual void OnUseInWorkbenchChanged()
        {
            RaisePropertyChanged(nameof(UseInWorkbench));
        }

        /// <summary>
        /// Searches all nested sub members, not this member itself.
        /// </summary>
        internal bool AnySubUseInWorkbench
        {
            get
            {
                return SubMemberRecursive.OfType<ModuleMember>().Any(m => m.UseInWorkbench);
            }
        }

        public bool ShowAsProperty { get; private set; }

        public bool OptionalVariable { get; private set; }

        public bool CodeGenOnly { get; private set; }

        public bool ExclusiveMapping { get; private set; }

        /// <summary>
        /// Public setter; the change notification fires only on an actual change.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return _IsVisible;
            }

            set
            {
                if (_IsVisible != value)
                {
                    _IsVisible = value;
                    OnIsVisibleChanged();
                }
            }
        }

        private void OnIsVisibleChanged()
        {
            RaisePropertyChanged(nameof(IsVisible));
        }

        public override string Category
        {
            get
            {
                return _Category;
            }
        }

        /// <summary>
        /// Example: category "OversamplingArray" is always true, while "Timestamp" is true only
        /// when the symbol is an array.
        /// </summary>
        public virtual bool IsOversamplingArray
        {
            get
            {
                return Category == "OversamplingArray" || (Category == "Timestamp" && IsArray);
            }
        }

        public ReadOnlyCollection<string> ParameterRelated
        {
            get { return _ParameterRelated.LazyAsReadOnly(); }
        }

        /// <summary>
        /// Keeps names unique, unlike the effected-by list.
        /// </summary>
        private protected void AddParameterRelated(string name)
        {
            if (!_ParameterRelated.LazyContains(name)) LazyInitCollectionHelper.Add(ref _ParameterRelated, name);
        }

        public int ParameterRelatedCount => _ParameterRelated.GetCount();

        /// <summary>
        /// Returns false at once when this side's list is null, even if the other side lists this
        /// member; otherwise, with checkTwoWay, a link recorded on either side counts.
        /// </summary>
        public virtual bool IsRelatedTo(IModuleMember other, bool checkTwoWay = true)
        {
            if (RelatedMember == null) return false;

            if (checkTwoWay)
            {
                // XAE problem: Timings is not marked as related to SCT, but SCT is related to Timings                
                // as workaround always check other side
                return RelatedMember.Contains(other) || other.RelatedMember.Contains(this);
            }
            return RelatedMember.Contains(other);
        }

        /// <summary>
        /// Falls back to Comment, which itself falls back to Name.
        /// </summary>
        public string Description
        {
            get
            {
                return _Description ?? Comment;
            }
        }

        public bool NeedDisconnect
        {
            get
            {
                return _NeedDisconnect;
            }
        }

        public ReadOnlyCollection<string> EffectedByParameter
        {
            get
            {
                return _EffectedByParameter.LazyAsReadOnly();
            }
        }
        public int EffectedByParameterCount => _EffectedByParameter.GetCount();

        public ReadOnlyCollection<ModuleMember> EffectedByItem
        {
            get { return _EffectedByItem.LazyAsReadOnly(); }
        }

        /// <summary>
        /// Links the other member only when its short name appears among this member's
        /// WBC_EffectedByParameter values.
        /// </summary>
        internal virtual void TryAddEffectByItem(ModuleMember moduleMember)
        {
            if (EffectedByParameterCount > 0 && EffectedByParameter.Contains(moduleMember.SymbolShortName))
            {
                AddEffectedByItem(moduleMember);
            }
        }

        /// <summary>
        /// The duplicate check ensures the write handler is attached at most once per linked
        /// member.
        /// </summary>
        internal void AddEffectedByItem(ModuleMember moduleMember)
        {
            if (!_EffectedByItem.LazyContains(moduleMember))
            {
                LazyInitCollectionHelper.Add(ref _EffectedByItem, moduleMember);
                AddedEffectedByItem(moduleMember);
            }
        }

        /// <summary>
        /// After linking, every write on the linked member leads to an external refresh of this
        /// one.
        /// </summary>
        protected virtual void AddedEffectedByItem(ModuleMember moduleMember)
        {
            moduleMember.OnWriteValue += EffectedByItem_OnWriteValue;
        }

        /// <summary>
        /// Detaches the write handler so a removed link no longer triggers refreshes.
        /// </summary>
        internal void RemoveEffectedByItem(ModuleMember moduleMember)
        {
            if (_EffectedByItem.LazyContains(moduleMember))
            {
                _EffectedByItem.Remove(moduleMember);
                RemovedEffectedByItem(moduleMember);
            }
        }

        protected virtual void RemovedEffectedByItem(ModuleMember moduleMember)
        {
            moduleMember.OnWriteValue -= EffectedByItem_OnWriteValue;
        }

        /// <summary>
        /// Removes from the end one item at a time through RemoveEffectedByItem, so every handler
        /// is detached before the list empties.
        /// </summary>
        internal void ClearEffectedByItem()
        {
            while (_EffectedByItem.GetCount() > 0)
            {
                this.RemoveEffectedByItem(_EffectedByItem[_EffectedByItem.Count-1]);
            }
        }

        /// <summary>
        /// The written value itself is not used; the event only signals that dependent views should
        /// refresh.
        /// </summary>
        private void EffectedByItem_OnWriteValue(object sender, ValueEventArgs e)
        {
            RaiseExternalRefresh(RefreshType.EffectedByParameter);
        }
        public string ParameterScopeRelated
        {
            get
            {
                return _ParameterScopeRelated;
            }
        }

        public string ParameterScopeRelatedMethods
        {
            get
            {
                return _ParameterScopeRelatedMethods;
            }
        }

        public string AnalyticsEventtype
        {
            get
            {
                return _AnalyticsEventtype;
            }
        }

        public string GalleryConnection { get { return _GalleryConnection; } }

        public string UseAsLinkVariable { get { return _UseAsLinkVariable; } }

        public string DetailedAnalysis { get { return _DetailedAnalysis; } }

        public bool IsDetailedAnalysisVariable { get { return !string.IsNullOrEmpty(_DetailedAnalysis); } }

        public string AutoAssignLinkName { get { return _AutoAssignLinkName; } }

        public string LinkInfo { get { return _LinkInfo; } }

        public string SizeRelationParameter { get { return _SizeRelationParameter; } }

        /// <summary>
        /// Raised when enumeration of CallbacksSumCall begins, not when the method is called,
        /// because it runs inside an iterator.
        /// </summary>
        internal event EventHandler CallbackInvokation;

        public IEnumerable<ICallback> Callbacks => _Callbacks.LazyAsReadOnly();

        public int CallbackCount => _Callbacks.GetCount();
        public bool HasCallback => _Callbacks.GetCount() > 0;

        /// <summary>
        /// The three slots below are filled by OnAddCallback from callbacks whose Name matches the
        /// property name.
        /// </summary>
        private protected SingleCallback ReadModuleFormatted { get; private set; }

        private protected SingleCallback WriteModuleFormatted { get; private set; }

        private protected SingleCallback EvaluateModuleFormatted { get; private set; }

        /// <summary>
        /// Callbacks are unique by Id; a second callback with an Id already present is ignored.
        /// </summary>
        internal virtual void AddCallback(SingleCallback callback)
        {
            if (_Callbacks.LazyAny(cb => cb.Id == callback.Id)) return;

            LazyInitCollectionHelper.Add(ref _Callbacks, callback);
            OnAddCallback(callback);
        }

        /// <summary>
        /// A later callback with the same Name but a new Id replaces the slot, while both stay in
        /// the callback list.
        /// </summary>
        protected virtual void OnAddCallback(SingleCallback callback)
        {
            switch (callback.Name)
            {
                case nameof(ReadModuleFormatted):
                    ReadModuleFormatted = callback;
                    break;
                case nameof(WriteModuleFormatted):
                    WriteModuleFormatted = callback;
                    break;
                case nameof(EvaluateModuleFormatted):
                    EvaluateModuleFormatted = callback;
                    break;
            }
        }

        /// <summary>
        /// Drops the list and all three slots together, so none keeps pointing at a removed
        /// callback.
        /// </summary>
        internal void ClearCallbacks()
        {
            _Callbacks = null;
            ReadModuleFormatted = null;
            WriteModuleFormatted = null;
            EvaluateModuleFormatted = null;
        }

        /// <summary>
        /// Lazy: nothing runs until enumerated. Each callback's Result entries are flattened into
        /// key/response pairs in list order, and duplicate keys from different callbacks are all
        /// yielded.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> CallbacksSumCall()
        {
            CallbackInvokation?.Invoke(this, EventArgs.Empty);

            if (_Callbacks == null) yield break;

            foreach (var callback in _Callbacks)
            {
                foreach (var kvp in callback.Result)
                {
                    yield return new KeyValuePair<string, object>(kvp.Key, kvp.Value.Response);
                }
            }
        }

        internal ValueAccess ValueAccess { get { return _ValueAccess; } }

        public bool RuntimeChange
        {
            get
            {
                return _RuntimeChange;
            }
        }

        public string ParameterDisplayPrefix
        {
            get
            {
                return _ParameterDisplayPrefix;
            }
        }

        /// <summary>
        /// Enum member names are tried first through the resolved type; numeric text is then
        /// converted through a fresh symbol value. Only FormatException is caught, and a null
        /// conversion result also yields false.
        /// </summary>
        internal bool TryStringToByteArray(string data, out byte[] value)
        {
            // try convert enum names
            if (ValueExtension.TryConvertFromText(ResolvedType, data, out value)) return true;

            // try convert number
            var tempVal = Symbol.GetValue(SymValType);
            try
            {
                value = tempVal.ConvertFromText(data);
            }
            catch(FormatException)
            {
                value = null;
            }

            return (value != null);
        }

        #region 
        /// <summary>
        /// Set by the parent in OnMemberAdded and cleared on removal, so requests bubble up to the
        /// topmost member, whose Updater is assigned elsewhere.
        /// </summary>
        public IValueUpdater Updater { get; set; }

        protected void RaiseWriteValueToServer(ObjectParameterValueEventArgs e) => Updater?.WriteValueToServer(e);
        protected void RaiseUpdateValueFromServer() => Updater?.UpdateValueFromServer(this);

        /// <summary>
        /// Value kind passed to every GetValue and AttachBuffer call in this class; subclasses may
        /// override it.
        /// </summary>
        private protected virtual int SymValType => 2;

        /// <summary>
        /// Non-array dynamic members skip the forced server refresh; arrays and static members
        /// always request one.
        /// </summary>
        public override object ReadValue()
        {
            var forceRead = !IsDynamic || IsArray; // dynamic symbols are read after onAfterflag process
            return ReadValue(forceRead);
        }

        /// <summary>
        /// Returns null for disposed, orphaned or zero-size members before any server request; a
        /// forced read asks the Updater chain first and then returns the local buffer.
        /// </summary>
        protected internal virtual object ReadValue(bool forceRead)
        {
            if (_Disposed) return null;

            if (IsOrphan) return null;

            if (ByteSize == 0) return null;

            if (forceRead) RaiseUpdateValueFromServer();
            return ReadLocalSymbolValue();
        }

        /// <summary>
        /// Creates the local buffer on first use; when there is still no buffer or no data, the
        /// string "empty" is returned instead of null.
        /// </summary>
        private protected object ReadLocalSymbolValue()
        {
            if (LocalValue == null) LocalValue = Symbol.GetValue(SymValType);

            if (LocalValue == null || LocalValue.Data == null) return "empty";

            return LocalValue.GetValueData();
        }

        /// <summary>
        /// When the symbol yields no value, one is created from the raw bytes and attached to the
        /// symbol; otherwise raw is copied in from offset 0 for BitSize bits. Sub members are
        /// updated before the optional event, so handlers see consistent children.
        /// </summary>
        internal virtual void WriteLocalSymbolValue(byte[] raw, bool raiseEvent)
        {
            if (LocalValue == null) LocalValue = Symbol.GetValue(SymValType); //will increase uploadCount, therfore we try to stay with one value instance over time

            if (LocalValue == null)
            {
                LocalValue = (ResolvedType ?? Symbol.Type).CreateValue(Env.Target, raw);
                Symbol.AttachBuffer(SymValType, LocalValue);
            }
            else
            {
                LocalValue.SetDataAt(0, BitSize, raw);
            }
            WriteValueToSubMember();
            
            if (raiseEvent) OnWriteValue?.Invoke(this, new ValueEventArgs(LocalValue));
        }

        /// <summary>
        /// Pairs sub value n with member n by position, stops when fewer members than sub symbols
        /// exist, and skips pairs whose byte sizes differ.
        /// </summary>
        protected virtual void WriteValueToSubMember()
        {
            for (int n = 0; n < NumSubSymbols; n++)
            {
                if (SubMemberCount <= n) break;

                var sub = MemberCollection[n] as ModuleMember;
                var subValue = LocalValue.SubValues[n];

                if (subValue.ByteSize != sub.ByteSize) continue; //should not happen

                sub.SetLocalSymbolValue(subValue);
            }
        }

        /// <summary>
        /// Goes through the LocalValue setter, so a different buffer held before is disposed.
        /// </summary>
        internal void SetLocalSymbolValue(ITcValue tcValue)
        {
            this.LocalValue = tcValue;
        }

        public event EventHandler<ValueEventArgs> OnWriteValue;

        /// <summary>
        /// Without an explicit value, a fresh one is fetched from the symbol; disposed or orphaned
        /// members raise nothing.
        /// </summary>
        protected internal void RaiseOnWriteValue(ITcValue val = null)
        {
            if (_Disposed) return;

            if (IsOrphan) return;

            if (val == null) val = Symbol.GetValue(SymValType);
            OnWriteValue?.Invoke(this, new ValueEventArgs(val));
        }

        /// <summary>
        /// Returns false when writing is not allowed or the write was rejected as invalid; any
        /// other exception goes to Errorhandler and also yields false, so callers never see an
        /// exception from here.
        /// </summary>
        public virtual bool TryWriteValue(string data)
        {
            if (!CanWriteValue()) return false;
            
            try
            {
                return DueTryWriteValue(data);
            }
            catch (EngineException_InvalidWrite)
            {
                return false;
            }
            catch (Exception ex)
            {
                Errorhandler(ex);
                return false;
            }
        }

        /// <summary>
        /// Needs a live, non-orphaned member whose object state permits read/write.
        /// </summary>
        protected virtual bool CanWriteValue()
        {
            return (!_Disposed && IsOrphan == false && ObjectStateConverter.CanReadWrite(ObjectState));
        }

        /// <summary>
        /// The written value is disposed after the event, so handlers must not keep the instance
        /// from the event args; conversion errors propagate to TryWriteValue.
        /// </summary>
        protected virtual bool DueTryWriteValue(string data)
        {
            var dataBytes = ValueExtension.ConvertFromText(ResolvedType, data);
            using (var writtenValue = WriteRaw(dataBytes))
            {
                OnWriteValue?.Invoke(this, new ValueEventArgs(writtenValue));
            }
            return true;
        }

        /// <summary>
        /// The returned value holds the new bytes and belongs to the caller; the server write
        /// happens before it is returned.
        /// </summary>
        private protected ITcValue WriteRaw(byte[] data)
        {
            var tempVal = Symbol.GetValue(SymValType);
            tempVal.Data = data;
            RaiseWriteValueToServer(data);
            return tempVal;
        }

        /// <summary>
        /// Skipped when Oid is uint.MaxValue. An AdsErrorException with code 0x8000 becomes
        /// EngineException_InvalidWrite, which TryWriteValue maps to false; any other becomes
        /// EngineException, which reaches Errorhandler.
        /// </summary>
        protected void RaiseWriteValueToServer(byte[] data)
        {
            if (Oid != uint.MaxValue)
            {
                try
                {
                    RaiseWriteValueToServer(new ObjectParameterValueEventArgs() { ParameterId = Pid, Value = data });
                }
                catch (TwinCAT.Ads.AdsErrorException invWrite) when ((int)invWrite.ErrorCode == 0x8000)
                {
                    throw new EngineException_InvalidWrite($"WriteValue to {Name} failed with internal error");
                }
                catch (TwinCAT.Ads.AdsErrorException ex)
                {
                    throw new EngineException($"WriteValue to {Name} failed ({ex.ErrorCode}): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The success flag is discarded; use TryWriteValue when the outcome matters.
        /// </summary>
        public virtual void WriteValue(string data)
        {
            TryWriteValue(data);
        }

        /// <summary>
        /// A new ModuleMember child has its writes re-raised from this member, routes its server
        /// requests through this member, and takes over this member's visualization-only flag.
        /// </summary>
        protected override void OnMemberAdded(IEngineMember added)
        {
            base.OnMemberAdded(added);

            if (added is ModuleMember member)
            {
                member.OnWriteValue += Sub_OnWriteValue;
                member.Updater = this;

                member.IsVisualizationOnly = IsVisualizationOnly;
            }
        }

        /// <summary>
        /// Reverses OnMemberAdded so a detached child neither raises events here nor sends requests
        /// through this member.
        /// </summary>
        protected override void OnMemberRemoved(IEngineMember removed)
        {
            base.OnMemberRemoved(removed);
            if (removed is ModuleMember member)
            {
                member.OnWriteValue -= Sub_OnWriteValue;
                member.Updater = null;
            }
        }

        /// <summary>
        /// Re-raises the child's event with this member as sender and the child's args unchanged.
        /// </summary>
        private void Sub_OnWriteValue(object sender, ValueEventArgs e)
        {
            OnWriteValue?.Invoke(this, e);
        }

        /// <summary>
        /// Forwards the originally requesting member rather than this one, so the top handler knows
        /// which member to refresh.
        /// </summary>
        public virtual void UpdateValueFromServer(ModuleMember member)
        {
            Updater?.UpdateValueFromServer(member);
        }

        public virtual void WriteValueToServer(ObjectParameterValueEventArgs args)
        {
            RaiseWriteValueToServer(args);
        }

        /// <summary>
        /// Calls ReadValue, so building the status may trigger a server refresh. Example: object[]
        /// {1, 2} with Oid 5 gives "Oid:x00000005, ... = [ 1 2]".
        /// </summary>
        public override string Status
        {
            get
            {
                var value = ReadValue();
                var svalue = "";
                if (value is object[] arr)
                {
                    svalue += "[";
                    foreach (var v in arr)
                    {
                        svalue += $" {v}";
                    }
                    svalue += "]";
                }
                else if (value != null) svalue = value.ToString();
                else svalue = "empty";

                return $"Oid:x{Oid:X8}, Pid:x{Pid:X8} = {svalue}";
            }
        }

        /// <summary>
        /// Example: object[] {1, 2} formats as "Name = [1 2]"; null gives "Name = empty".
        /// </summary>
        protected string FormatStatus(object value)
        {
            string svalue;
            if (value is object[] arr)
            {
                svalue = "[" + string.Join(" ", arr) + "]";
            }
            else if (value != null) svalue = value.ToString();
            else return DisplayName + " = empty";

            return DisplayName + " = " + svalue;
        }

        /// <summary>
        /// Orphaned members return null from reads and refuse writes; the flag is pushed down to
        /// every sub member.
        /// </summary>
        internal bool IsOrphan
        {
            get
            {
                return _IsOrphan;
            }

            set
            {
                if (_IsOrphan != value)
                {
                    _IsOrphan = value;
                    OnIsOrphanChanged();
                }
            }
        }

        private void OnIsOrphanChanged()
        {
            foreach (var child in SubMember.OfType<ModuleMember>())
            {
                child.IsOrphan = IsOrphan;
            }
        }
        #endregion

        /// <summary>
        /// Integer division over NumSubSymbols: ByteSize 8 with 4 sub symbols gives 2, and with no
        /// sub symbols the whole ByteSize is returned.
        /// </summary>
        public virtual long SubSymbolSize
        {
            get
            {
                //assume all subsymbols have the same size
                if (NumSubSymbols <= 0) return ByteSize;
                return ByteSize / this.NumSubSymbols;
            }
        }

        /// <summary>
        /// A change is pushed recursively to all ModuleMember children; new children copy it when
        /// added.
        /// </summary>
        public virtual bool IsVisualizationOnly
        {
            get
            {
                return _IsVisualizationOnly;
            }

            internal set
            {
                if (_IsVisualizationOnly != value)
                {
                    _IsVisualizationOnly = value;
                    OnIsVisualizationOnlyChanged();
                }
            }
        }

        protected virtual void OnIsVisualizationOnlyChanged()
        {
            foreach (var child in SubMember.OfType<ModuleMember>())
            {
                child.IsVisualizationOnly = IsVisualizationOnly;
            }
        }

        public IEnumerable<IModuleMember> RelatedMember { get { return _RelatedMember.LazyAsReadOnly(); } }

        /// <summary>
        /// Links the other member only when its short name is listed in this member's WBC_Related
        /// values.
        /// </summary>
        internal virtual void TryAddRelatedMember(ModuleMember moduleMember)
        {
            if (ParameterRelatedCount > 0 && ParameterRelated.Contains(moduleMember.SymbolShortName))
            {
                if (!_RelatedMember.LazyContains(moduleMember))
                {
                    AddRelatedMember(moduleMember);
                }
            }
        }

        /// <summary>
        /// The duplicate check keeps each member listed once and the AddedRelatedMember hook from
        /// running twice for it.
        /// </summary>
        internal void AddRelatedMember(ModuleMember moduleMember)
        {
            if (!_RelatedMember.LazyContains(moduleMember))
            {
                LazyInitCollectionHelper.Add(ref _RelatedMember, moduleMember);
                AddedRelatedMember(moduleMember);
            }
        }

        /// <summary>
        /// Hook for subclasses, called once per newly linked member; empty here.
        /// </summary>
        private protected virtual void AddedRelatedMember(ModuleMember moduleMember)
        {
        }

        internal void TryRemoveRelatedMember(ModuleMember moduleMember)
        {
            if (_RelatedMember.LazyContains(moduleMember))
            {
                RemoveRelatedMember(moduleMember);
            }
        }

        protected virtual void RemoveRelatedMember(ModuleMember moduleMember)
        {
            if (_RelatedMember == null) return;
            _RelatedMember.Remove(moduleMember);
        }

        /// <summary>
        /// Removes from the end through RemoveRelatedMember so subclass overrides see each removal.
        /// </summary>
        internal void ClearRelatedMember()
        {
            while (_RelatedMember.GetCount() > 0)
            {
                RemoveRelatedMember(_RelatedMember[_RelatedMember.Count - 1]);
            }
        }

        /// <summary>
        /// Filters the related list by type and then by the predicate.
        /// </summary>
        internal IEnumerable<T> GetRelatedMember<T>(Func<T, bool> predicate) where T : ModuleMember
                    => RelatedMember.OfType<T>().Where(predicate);

        public event EventHandler<RefreshEventArgs> ExternalRefresh;

        /// <summary>
        /// Listeners receive the reason as a RefreshType.
        /// </summary>
        protected virtual void RaiseExternalRefresh(RefreshType refreshType)
        {
            ExternalRefresh?.Invoke(this, new RefreshEventArgs(refreshType));
        }

        /// <summary>
        /// Only used by scopeserver to update value and trigger refresh
        /// Invokes an additional refresh request in the end, to force ui updates
        /// </summary>
        /// <param name="data">value as string</param>
        internal virtual void WriteValueWithExtRefresh(string data)
        {
            // The refresh is raised even when the write failed, because WriteValue ignores the
            // result.
            WriteValue(data);
            RaiseExternalRefresh(RefreshType.EffectedByParameter);
        }

        /// <summary>
        /// Base grouping is just this member; subclasses may yield more.
        /// </summary>
        public virtual IEnumerable<IModuleMember> GetGroupingMember()
        {
            yield return this;
        }

        #region Dispose
        /// <summary>
        /// Clears the caches and then sets Symbol to null, which disposes the symbol through the
        /// setter; the local buffer reference is only dropped by ClearSymbol.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_Disposed)
            {
                ClearSymbol();
                Symbol = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The finalizer path passes false, so the symbol is not touched there.
        /// </summary>
        ~ModuleMember()
        {
            Dispose(false);
        }
        #endregion
    }
}
