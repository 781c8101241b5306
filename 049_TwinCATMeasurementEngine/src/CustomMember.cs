/*
 * Gives a measurement module member its metadata, a value store and change notifications, filled
 * from attribute key/value pairs taken from a reflected property or from a caller's dictionary.
 * SetByProperties reads those attributes into backing fields. A WBC_DefaultValue attribute goes
 * through WriteValue, which converts text to the type named by TypeName and keeps it in Value for
 * ReadValue and Status. The type-system description is looked up lazily from the type GUID and
 * feeds size and enum data. Related members form a graph that IsRelatedTo walks with a visited
 * set.
 */
using TwinCAT.Measurement.Server.Client;
using Newtonsoft.Json.Linq;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Several setters raise PropertyChanged only on a real change. SetByProperties writes most
    /// backing fields directly, so loading attributes raises no events for them.
    /// </summary>
    internal abstract class CustomMember : ICustomMember
    {        
        private bool _UseInWorkbench;
        private bool _ShowAsProperty;
        private bool _OptionalVariable;
        private bool _CodeGenOnly;
        private bool _IsVisible;
        private List<IModuleMember> _RelatedMembers;
        private bool _IsVisualizationOnly;
        private uint _Oid;
        private string _DisplayName;
        private string _Description;
        private bool _NeedDisconnect;
        private readonly List<string> _ParameterRelated;
        public readonly List<string> _EffectedByParameter = new List<string>();
        private string _DetailedAnalysis;
        private string _ParameterScopeRelated;
        private string _ParameterScopeRelatedMethods;
        private string _GalleryConnection;
        private string _AnalyticsEventtype;
        private string _AutoAssignLinkName;
        private string _UseAsLinkVariable;
        private string _LinkInfo;
        private string _TypeName;
        public Guid _TypeGuid;
        private Privalix.TwinCAT.TypeSystem.ITcType _TcType;
        private string _SymbolShortName;
        private string _Category;
        private string _Name;
        private bool _Enabled;
        private bool _WriteFailed;

        /// <summary>
        /// Enabled starts false, so assigning true goes through the setter and runs
        /// OnEnabledChanged here. A derived override of it runs before the derived constructor's
        /// body.
        /// </summary>
        public CustomMember(Environment env, uint moduleId)
        { 
            _ParameterRelated = new List<string>();
            _RelatedMembers = new List<IModuleMember>();
            _ParameterScopeRelatedMethods = string.Empty;
            _ParameterScopeRelated = string.Empty;
            _GalleryConnection = string.Empty;
            Env = env;
            _Oid = moduleId;
            Enabled = true;
        }

        /// <summary>
        /// The key/value pairs are applied as the member's attributes, as the reflected ones are
        /// in the constructor below; each value is read as its string.
        /// </summary>
        public CustomMember(Environment env, uint moduleId, IEnumerable<KeyValuePair<string, object>> values) : this(env, moduleId)
        {
            // Convert.ToString turns a null value into an empty string, so every key still reaches
            // SetByProperties.
            SetByProperties(values.Select(v => new KeyValuePair<string, string>(v.Key, Convert.ToString(v.Value))));
        }

        /// <summary>
        /// TypeName and the type GUID are set before SetByProperties, so a WBC_DefaultValue
        /// attribute is converted to the reflected type. A non-empty DisplayName attribute then
        /// replaces Name, while SymbolShortName and SymbolName keep the reflected name.
        /// </summary>
        public CustomMember(Environment env, uint moduleId, IReflectionProperty prop) : this(env, moduleId)
        {
            ReflectionProperty = prop;
            _Name = ReflectionProperty.Name;
            _TypeName = ReflectionProperty.TypeName;
            _TypeGuid = GetTypeGuid(ReflectionProperty);
            _SymbolShortName = ReflectionProperty.Name;
            SetByProperties(ReflectionProperty.Properties);
            if(!string.IsNullOrEmpty(DisplayName))
            {
                _Name = DisplayName;
                _DisplayName = DisplayName;
            }
        }

        /// <summary>
        /// The name is first read as a .NET type name. For a TcReflectionProperty it is read again
        /// as a TwinCAT type name, replacing the first result before the ADS type GUID is derived.
        /// </summary>
        internal static Guid GetTypeGuid(IReflectionProperty property)
        {
            var type = EAlyDataTypeConverter.FromDotNetTypeName(property.TypeName);
            if (property is TcReflectionProperty) {
                type = EAlyDataTypeConverter.FromTcTypeName(property.TypeName);
            }
            return EAlyDataTypeConverter.ToAdsTypeGuid(type);
        }

        protected Environment Env { get; private set; }
        public IReflectionProperty ReflectionProperty { get; private set; }
        /// <summary>
        /// UseInWorkbench, IsVisible, Category, Name and Enabled notify only when the value
        /// differs. The compare-and-store setters of IsVisualizationOnly, DetailedAnalysis and the
        /// link properties raise nothing.
        /// </summary>
        public bool UseInWorkbench { get {
                return _UseInWorkbench;
            }
            protected set
            {
                if (_UseInWorkbench != value)
                {
                    _UseInWorkbench = value;
                    OnUseInWorkbenchChanged();
                }
            }
        }
        private void OnUseInWorkbenchChanged()
        {
            RaisePropertyChanged(nameof(UseInWorkbench));
        }

        public bool ShowAsProperty { get => _ShowAsProperty; }
        public bool OptionalVariable { get => _OptionalVariable; }
        public bool CodeGenOnly { get => _CodeGenOnly; }
        public bool IsVisible
        {
            get => _IsVisible; protected set
            {
                if (_IsVisible != value)
                {
                    _IsVisible = value;
                    OnIsVisibleChanged();
                }
            }
        }

        protected internal virtual void OnIsVisibleChanged()
        {
            RaisePropertyChanged(nameof(IsVisible));
        }

        /// <summary>
        /// Exposes the live list. It grows only through AddParameterRelated with a member, because
        /// "Related" attributes add names only.
        /// </summary>
        public IEnumerable<IModuleMember> RelatedMember => _RelatedMembers;
        public bool IsVisualizationOnly { get => _IsVisualizationOnly;
            set
            {
                if (_IsVisualizationOnly != value)
                {
                    _IsVisualizationOnly = value;
                }
            }
        }

        public uint Oid => _Oid;
        public uint Pid { get; set; }
        public virtual bool IsDynamic { get; }
        public long[] DynamicIndex { get; protected set; }
        public bool IsArray { get; protected set; }
        public long[] ArrayLength { get; }
        public long NumSubSymbols { get; protected set; }
        public string DisplayName => _DisplayName;
        public long BitSize =>  TcType.GetBitSize(Privalix.TwinCAT.TypeSystem.TcTarget.Device);
        public long BitOffset => 0;
        public bool DisableCodegeneration => true;
        public Guid DataTypeGuid => _TypeGuid;
        public Guid BaseTypeGuid => _TypeGuid;
        public string Description => _Description;
        public bool NeedDisconnect => _NeedDisconnect;
        public bool ExclusiveMapping { get; private set; }
        /// <summary>
        /// Each read wraps the current list in a new read-only view, so later additions show
        /// through a view taken earlier.
        /// </summary>
        public ReadOnlyCollection<string> ParameterRelated => new ReadOnlyCollection<string>(_ParameterRelated);
        public int ParameterRelatedCount { get => 0; }
        public string DetailedAnalysis { get => _DetailedAnalysis;
            set
            {
                if (_DetailedAnalysis != value)
                {
                    _DetailedAnalysis = value;
                }
            }
        }
        public bool IsDetailedAnalysisVariable => false;
        public ReadOnlyCollection<string> EffectedByParameter => new ReadOnlyCollection<string>(_EffectedByParameter);
        public int EffectedByParameterCount { get => 0; }

        public string ParameterScopeRelated => _ParameterScopeRelated;
        public string ParameterScopeRelatedMethods => _ParameterScopeRelatedMethods;
        public string GalleryConnection => _GalleryConnection;
        public string AnalyticsEventtype { get => _AnalyticsEventtype; set
            {
                if(_AnalyticsEventtype != value)
                {
                    _AnalyticsEventtype = value;
                }
            }
        }
        public string AutoAssignLinkName
        {
            get => _AutoAssignLinkName; set
            {
                if (_AutoAssignLinkName != value)
                {
                    _AutoAssignLinkName = value;
                }
            }
        }
        public string UseAsLinkVariable {
            get => _UseAsLinkVariable; set
            {
                if (_UseAsLinkVariable != value)
                {
                    _UseAsLinkVariable = value;
                }
            }
        }
        public string LinkInfo {
            get => _LinkInfo; set
            {
                if (_LinkInfo != value)
                {
                    _LinkInfo = value;
                }
            }
        }

        public string TypeName => _TypeName;
        public Guid TypeGuid => _TypeGuid;
        public string BaseTypeName => string.Empty;
        public Privalix.TwinCAT.TypeSystem.ITcType TcType
        {
            get
            {
                // The lookup result is kept only when it is non-null, so an unknown GUID is looked
                // up again on every access.
                _TcType ??= Env.TypeSystemHelper.LookupTypeByGuid(this.TypeGuid);
                return _TcType;
            }
        }
        /// <summary>
        /// Gives 0 when the type system knows no type for the GUID; otherwise the size is taken for
        /// the environment's target.
        /// </summary>
        public long ByteSize
        {
            get
            {
                if (this.TcType == null)
                {
                    return 0;
                }
                return this.TcType.GetByteSize(Env.Target);
            }
        }
        public string Comment => string.Empty;
        public virtual string SymbolName => _SymbolShortName;
        public bool IsEnum => this.TcType?.TypeCategory == Privalix.TwinCAT.TypeSystem.TcTypeCategory.Enum;
        /// <summary>
        /// Entries appear only for an enum type with enum info, and each enumeration wraps every
        /// entry in a new EnumInfo; otherwise the sequence is empty.
        /// </summary>
        public IEnumerable<EnumInfo> EnumInfos => this.IsEnum && this.TcType?.EnumInfos != null ? this.TcType.EnumInfos.Select(info => new EnumInfo(info)) : Enumerable.Empty<EnumInfo>();
        public string SymbolShortName =>  _SymbolShortName;
        public uint TaskId => 0;

        public string Category { get => _Category; 
            protected set
            {
                if (_Category != value)
                {
                    _Category = value;
                    OnCategoryChanged();
                }
            }
        }
        
        private void OnCategoryChanged()
        {
            RaisePropertyChanged(nameof(Category));
        }
        /// <summary>
        /// Each read builds a new one-element array holding the current Value.
        /// </summary>
        public IEnumerable<object> ValuePreview => new[] { Value };
        public virtual LinkMode LinkType { get; }
        public string DisplayColor { get; set; }

        public string Name
        {
            get
            {
                return _Name;
            }
            protected set
            { 
                if(_Name != value) {
                    _Name = value;
                    OnNameChanged();
                };
            }
        }
        private void OnNameChanged()
        {
            RaisePropertyChanged(nameof(Name));
        }

        /// <summary>
        /// Reads through ReadValue, so derived overrides show here. An object[] with 1 and 2 prints
        /// "[ 1 2]", null prints "empty", and an int[] is not object[] and uses ToString. With Oid
        /// 26, Pid 0 and value 5 the text is "Oid:x0000001A, Pid:x00000000 = 5".
        /// </summary>
        public string Status 
        { 
            get {
                var v = ReadValue();
                string s = "";
                if (v is object[] a)
                {
                    s += "[";
                    foreach(var v2  in a)
                    {
                        s += $" {v2}";
                    }
                    s += "]";
                }
                else if (v != null)
                {
                    s = v.ToString();
                }
                else
                { 
                    s = "empty";
                }
                return $"Oid:x{Oid:X8}, Pid:x{Pid:X8} = {s}"; 
            } 
        }

        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                if (_Enabled != value)
                {
                    _Enabled = value;
                    OnEnabledChanged();
                }
            }
        }
        private protected virtual void OnEnabledChanged()
        {
            RaisePropertyChanged(nameof(Enabled));
        }

        public bool HasCallback => false;
        public IEnumerable<ICallback> Callbacks => null;
        public int CallbackCount => 0;
        protected object Value { get; set; }
        public virtual bool IsOversamplingArray => Category == "OversamplingArray" || (Category == "Timestamp" && IsArray);

        public event EventHandler<RefreshEventArgs> ExternalRefresh;
        /// <summary>
        /// Handlers added to this event are not stored, so it never calls them.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageEvent
        {
            add
            {
            }
            remove
            {
            }
        }
        public event EventHandler<PropertyChangedArgs> PropertyChanged;

        protected virtual void RaiseExternalRefresh(RefreshType refreshType)
        {
            ExternalRefresh?.Invoke(this, new RefreshEventArgs(refreshType));
        }
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedArgs(propertyName));
        }
        /// <summary>
        /// Each name is kept once. The member overload below adds the member even when it is
        /// already listed; only its name is deduplicated.
        /// </summary>
        private protected void AddParameterRelated(string name)
        {
            if (!_ParameterRelated.Contains(name))
                _ParameterRelated.Add(name);
        }

        protected virtual void AddParameterRelated(ICustomMember member)
        {
            _RelatedMembers.Add(member);
            this.AddParameterRelated(member.Name);
        }
        public IEnumerable<KeyValuePair<string, object>> CallbacksSumCall()
        {
            return null;
        }

        /// <summary>
        /// ReadValue and _ReadValue are both virtual, so a derived class can change the public read
        /// or only the value source behind it.
        /// </summary>
        public virtual object ReadValue()
        {
            return _ReadValue();
        }
        protected virtual object _ReadValue()
        {
            return Value;
        }

        public bool TryWriteValue(string data)
        {
            try
            {
                // Gives false when WriteValue throws, or when a conversion of a known type fails
                // inside WriteValue and the value was not changed.
                WriteValue(data);
                return !_WriteFailed;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public event EventHandler<ValueEventArgs<string>> OnWriteValueString;
        /// <summary>
        /// The failure flag is reset first, so TryWriteValue reports only this call. With TypeName
        /// "System.Int32", Convert.ChangeType turns "42" into the int 42 using the current culture.
        /// With "abc" the conversion throws inside: Value stays unchanged, the flag is set and
        /// OnWriteValueString is skipped. When the name resolves to no type, the raw string is
        /// stored without an event.
        /// </summary>
        public virtual void WriteValue(string data)
        {
            _WriteFailed = false;
            var t = Type.GetType(TypeName);
            if (t != null)
            {
                try
                {
                    Value = Convert.ChangeType(data, t);
                    OnWriteValueString?.Invoke(this, new ValueEventArgs<string>(data));
                }
                catch (Exception)
                {
                    _WriteFailed = true;
                }
            }
            else
            {
                Value = data;
            }
        }

        /// <summary>
        /// Attributes apply in order, so a repeated key keeps its last value, except "Related",
        /// whose names accumulate; unknown keys are ignored. Usage "Show" sets workbench use and
        /// visibility, and "Optional" also marks the member optional and visible. "Property" and
        /// "CodeGen" set workbench use and their own flag but leave the member hidden. Any other
        /// Usage text clears all five flags.
        /// </summary>
        private void SetByProperties(IEnumerable<KeyValuePair<string, string>> properties)
        {
            Enabled = true;
            foreach (var pair in properties)
            {
                var attrName = pair.Key;
                var attrValue = pair.Value;
                if (attrName == "Usage")
                {
                    this._UseInWorkbench = attrValue == "Show" || attrValue == "Optional" || attrValue == "Property" || attrValue == "CodeGen";
                    this._OptionalVariable = attrValue == "Optional";
                    this._ShowAsProperty = attrValue == "Property";
                    this._CodeGenOnly = attrValue == "CodeGen";
                    this._IsVisible = (attrValue == "Show") || (this._OptionalVariable);
                }
                else if (attrName == "Category")
                    _Category = attrValue;
                else if (attrName == "Related")
                {
                    this.AddParameterRelated(attrValue);
                }
                else if (attrName == "NeedDisconnect")
                {
                    // Lowered first, so "True" and "TRUE" also set the flag and any other text
                    // clears it.
                    this._NeedDisconnect = attrValue.ToLower().Equals("true");
                }
                else if (attrName == "Description")
                {
                    this._Description = attrValue;
                }
                else if (attrName == "DisplayName")
                {
                    this._DisplayName = attrValue;
                }
                else if (attrName == "WBC_DefaultValue")
                {
                    // The default goes through WriteValue and so is converted to TypeName's type.
                    // A failed conversion only sets the failure flag.
                    this.WriteValue(attrValue);
                }
            }
        }

        public bool IsRelatedTo(IModuleMember other, bool checkTwoWay = true) => IsRelatedTo(other, checkTwoWay, new HashSet<IModuleMember>());

        /// <summary>
        /// A depth-first search: true when this member lists other directly, or, with checkTwoWay,
        /// when other lists this member. Otherwise the search continues only through related
        /// members that are CustomMember. The visited set is shared by every branch, so cycles end
        /// and a member reached twice is searched once. For A→B→C, A.IsRelatedTo(C) is found while
        /// visiting B.
        /// </summary>
        private bool IsRelatedTo(IModuleMember other, bool checkTwoWay, HashSet<IModuleMember> visited)
        {
            if (this.RelatedMember == null || other == null)
            {
                return false;
            }
            if (!visited.Add(this))
            {
                return false;
            }
            if (this.RelatedMember.Contains(other))
            {
                return true;
            }
            if (checkTwoWay && other.RelatedMember != null && other.RelatedMember.Contains(this))
            {
                return true;
            }
            foreach (var member in this.RelatedMember)
            {
                if (member is CustomMember cm && cm.IsRelatedTo(other, checkTwoWay, visited))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Filters the related members lazily by type T and the predicate.
        /// </summary>
        internal IEnumerable<T> GetRelatedMember<T>(Func<T, bool> predicate) where T : ModuleMember => 
            this.RelatedMember.OfType<T>().Where(predicate);

        public IEnumerable<IModuleMember> GetGroupingMember()
        {
            yield return this;
        }

        public void ValidateRemove()
        {
        }
    }
}
