/*
 * Maintains a data area whose array type, main symbol and list of per-element symbols are rebuilt
 * from dimension definitions read out of XML. Parse reads the name, display name, dimensions, base
 * type and extra properties, then looks up the base type. Related module parameters are attached
 * through RegisterRelatedItem, and the area subscribes to their write and refresh events. When
 * UpdateRelationals reports a change, or a DataType-category parameter is written, UpdateDataArea
 * rebuilds the array type, lets the subclass create the area symbol, lists one symbol info per
 * index combination and raises ContentChanged with the new and the removed infos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.Value;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Class representing a data area for an ALY project that has dynamically sized symbols
    /// </summary>
    internal abstract class DynamicDataArea : IDisposable
    {
        /// <summary>
        /// Members whose OnWriteValue and ExternalRefresh events this area is subscribed to;
        /// AddMemberToRegistered keeps each member in the list at most once.
        /// </summary>
        private protected List<ModuleMember> _RegisteredMembers;
        private protected Environment _Env;
        /// <summary>
        /// Element type of the area; it is replaced, with the old one disposed first, by
        /// CreateBaseType or when the dynamic type parameter selects another type.
        /// </summary>
        private ITcType _BaseType;

        internal DynamicDataArea(Environment env, string rootName, string areaName)
        {
            _RegisteredMembers = new List<ModuleMember>();
            _Env = env;
            // Starting empty means the first UpdateDataArea reports no removed symbols.
            CurrentSymbolInfos = Array.Empty<DynamicDataAreaSymbolInfo>();

            RootName = rootName;
            AreaName = areaName;
        }

        /// <summary>
        /// Event fired when content changed during an update has taken place
        /// </summary>
        internal event EventHandler<DynamicDataAreaContentChangedEventArgs> ContentChanged;

        /// <summary>
        /// Array type built from _BaseType and ArrayInfos; CreateArrayType disposes and replaces it
        /// on every rebuild.
        /// </summary>
        internal ITcType AreaType { get; private set; }

        /// <summary>
        /// Name of the area
        /// </summary>
        internal string AreaName { get; }

        /// <summary>
        /// Main symbol for the area
        /// </summary>
        internal ITcSymbol MainSymbol { get; private protected set; }

        #region Properties Area

        /// <summary>
        /// Name of the project area
        /// </summary>
        public string RootName { get; }

        /// <summary>
        /// Name for the symbol
        /// </summary>
        public string Name { get; private protected set; }
        /// <summary>
        /// Name to display to the user
        /// </summary>
        public DynamicName DisplayName { get; private protected set; }
        /// <summary>
        /// GUID of the base type
        /// </summary>
        public Guid BaseTypeId { get; private protected set; }
        /// <summary>
        /// Name of the base type
        /// </summary>
        public string BaseTypeName { get; private protected set; }

        /// <summary>
        /// Dimensions defined for this data area
        /// </summary>
        private protected DynamicDataAreaDimension[] _Dimensions = Array.Empty<DynamicDataAreaDimension>();
        /// <summary>
        /// Parameters for other properties
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _Properties = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Result of the last UpdateDataArea, kept so the next rebuild can work out which symbols
        /// disappeared.
        /// </summary>
        internal DynamicDataAreaSymbolInfo[] CurrentSymbolInfos { get; private protected set; }

        internal IEnumerable<KeyValuePair<string, string>> Properties => _Properties;
        /// <summary>
        /// Flattens the names from every dimension; duplicates across dimensions are not removed.
        /// </summary>
        internal IEnumerable<string> RelatedParameterNames => _Dimensions.SelectMany(d => d.RelatedParameterNames);

        public DimensionInfo[] Dimensions => _Dimensions.Select(d => d.DimensionInfo).ToArray();
        /// <summary>
        /// If there is only one dimension and it is of array type
        /// </summary>
        public bool IsSingleArray => _Dimensions.Any() && _Dimensions[0].SymbolType == DynamicDataAreaSymbolType.Array;
        /// <summary>
        /// Owned by this area: disposed and recreated in CreateArrayInfos and disposed in Dispose.
        /// </summary>
        internal ITcArrayInfoCollection ArrayInfos { get; private set; }

        /// <summary>
        /// Parameter name for the dynamic type
        /// </summary>
        private protected string DynamicTypeParameterName { get; private set; }
        /// <summary>
        /// Parameter for the dynamic type
        /// </summary>
        private protected ModuleParameter DynamicTypeParameter { get; set; }
        /// <summary>
        /// Id of a dynamically typed item
        /// </summary>
        public Guid DynamicTypeId { get; private protected set; }
        #endregion

        #region Parsing & Updating Content

        /// <summary>
        /// Parse the xml element for dynamic data area
        /// </summary>
        /// <param name="dataAreaElement">element to parse</param>
        private protected void Parse(XElement dataAreaElement)
        {
            var nameElement = dataAreaElement.Element("Name");
            if (nameElement != null)
            {
                Name = nameElement.Value;
            }

            var displayNameElement = dataAreaElement.Element("DisplayName");
            if (displayNameElement != null)
            {
                DisplayName = Definition.DynamicName.FromString(displayNameElement.Value);
            }

            var dimensionsElements = dataAreaElement.Elements("Dimension");
            _Dimensions = DynamicDataAreaDimension.FromXElements(dimensionsElements).ToArray();

            // Fallback order for the display name: an explicit DisplayName element, then the names
            // of the dimensions combined, and finally the plain Name.
            if (DisplayName.IsEmpty)
            {
                DisplayName = Definition.DynamicName.FromEnumerable(_Dimensions.Select(x => x.DisplayName));
                if (DisplayName.IsEmpty)
                {
                    DisplayName = Definition.DynamicName.FromString(Name);
                }
            }

            var baseTypeElement = dataAreaElement.Element("BaseType");
            if (baseTypeElement != null)
            {
                // A missing GUID attribute throws on .Value, and a malformed GUID string throws in
                // Guid.Parse.
                BaseTypeId = Guid.Parse(baseTypeElement.Attribute("GUID").Value);
                BaseTypeName = baseTypeElement.Value;
                // For this base type the concrete element type is chosen at run time by the
                // parameter named in DynamicTypeParameter; until that parameter is registered,
                // DynamicTypeId equals the base type id.
                if (BaseTypeName == "TcAlyDynamicDataType")
                {
                    DynamicTypeId = BaseTypeId;
                    var dynamicTypeParameterElement = dataAreaElement.Element("DynamicTypeParameter");
                    if (dynamicTypeParameterElement != null)
                    {
                        DynamicTypeParameterName = dynamicTypeParameterElement.Value;
                    }
                }
            }

            var propertyElements = dataAreaElement.Elements("Properties");
            if (propertyElements != null)
            {
                // A property is kept only when both its Name and its Value are non-empty; repeated
                // names are all kept, in document order.
                foreach (var property in propertyElements.Elements("Property"))
                {
                    var propertyName = property.Element("Name")?.Value;
                    if (!string.IsNullOrEmpty(propertyName))
                    {
                        var propertyValue = property.Element("Value")?.Value;
                        if (!string.IsNullOrEmpty(propertyValue))
                        {
                            _Properties.Add(new KeyValuePair<string, string>(propertyName, propertyValue));
                        }
                    }
                }
            }
            CreateBaseType();
        }

        /// <summary>
        /// Update the base type for the data area
        /// </summary>
        private protected void CreateBaseType()
        {
            _BaseType?.Dispose();
            _BaseType = _Env.TypeSystemHelper.LookupTypeByGuid(BaseTypeId);
        }

        /// <summary>
        /// Update the dynamic type for the data area
        /// </summary>
        private bool UpdateDynamicType()
        {
            // Without a registered dynamic type parameter there is nothing to read, so the type
            // counts as unchanged.
            if (DynamicTypeParameter == null)
            {
                return false;
            }
            // Reads the parameter text, converts it to an ALY data type and maps that to the ADS
            // type GUID used for lookup.
            var dynamicTypeId = EAlyDataTypeConverter.ToAdsTypeGuid(DynamicTypeParameter.ReadParameterValue().EAlyDataTypeFromText());

            // The type is looked up again only when the id really differs, so UpdateRelationals
            // reports true only for a real type change.
            if (dynamicTypeId != DynamicTypeId)
            {
                DynamicTypeId = dynamicTypeId;
                _BaseType?.Dispose();
                _BaseType = _Env.TypeSystemHelper.LookupTypeByGuid(DynamicTypeId);
                return true;
            }
            return false;

        }
        /// <summary>
        /// Update all relationals and return if something was indeed changed
        /// </summary>
        /// <returns>if something changed or not</returns>
        internal bool UpdateRelationals()
        {
            var changed = false;
            foreach (var dim in _Dimensions)
            {
                // The |= operator does not short-circuit, so every dimension is updated even after
                // one of them has reported a change.
                changed |= dim.UpdateRelationals();
            }
            changed |= UpdateDynamicType();
            return changed;
        }

        /// <summary>
        /// Register another module as a relationship to this data area
        /// </summary>
        /// <param name="members">collection of module members to register</param>
        internal void RegisterRelatedItem(IEnumerable<ModuleParameter> members)
        {
            foreach (var item in members)
            {
                RegisterRelatedItem(item);
            }
        }

        /// <summary>
        /// Register another module as a relationship to this data area
        /// </summary>
        /// <param name="member">module member to register</param>
        internal bool RegisterRelatedItem(ModuleParameter member)
        {
            // A member is registered when any dimension claims it or when it is the dynamic type
            // parameter; the return value tells the caller which of the two happened.
            var needRegister = false;
            foreach (var dim in _Dimensions)
            {
                if (dim.RegisterRelatedItem(member))
                {
                    needRegister = true;
                }
            }
            if (!string.IsNullOrEmpty(DynamicTypeParameterName) && member.SymbolShortName == DynamicTypeParameterName)
            {
                DynamicTypeParameter = member;
                // Applies the parameter's current value right away instead of waiting for its
                // first write event.
                UpdateDynamicType();
                needRegister = true;
            }
            if (needRegister)
            {
                AddMemberToRegistered(member);
            }
            return needRegister;
        }

        /// <summary>
        /// Remove registration of related modules member
        /// </summary>
        /// <param name="member">module member to remove registration</param>
        internal void UnRegisterRelatedItem(ModuleParameter member)
        {
            foreach (var dim in _Dimensions)
            {
                dim.UnRegisterRelatedItem(member);
            }
            // Removal and unsubscription happen whether or not any dimension used the member; an
            // unknown member is ignored.
            RemoveMemberFromRegistered(member);
        }

        /// <summary>
        /// Remove registration of all related modules members
        /// </summary>
        internal void UnRegisterAllRelatedItems()
        {
            foreach (var dim in _Dimensions)
            {
                dim.UnRegisterAllRelatedItems();
            }
            ClearRegisteredMembers();
        }

        private void AddMemberToRegistered(ModuleMember member)
        {
            // The Contains check prevents a second subscription, which would make each handler run
            // twice per event.
            if (!_RegisteredMembers.Contains(member))
            {
                _RegisteredMembers.Add(member);
                member.OnWriteValue += RegisteredMember_OnWriteValue;
                member.ExternalRefresh += RegisteredMember_ExternalRefresh;
            }
        }

        private void RemoveMemberFromRegistered(ModuleMember member)
        {
            if (_RegisteredMembers.Contains(member))
            {
                _RegisteredMembers.Remove(member);
                member.OnWriteValue -= RegisteredMember_OnWriteValue;
                member.ExternalRefresh -= RegisteredMember_ExternalRefresh;
            }
        }

        private void ClearRegisteredMembers()
        {
            while (_RegisteredMembers.Count > 0)
            {
                // Removes from the end, one member at a time, so the list is never changed inside
                // a foreach; each removal also unsubscribes the handlers.
                RemoveMemberFromRegistered(_RegisteredMembers[_RegisteredMembers.Count - 1]);
            }
        }

        private void RegisteredMember_OnWriteValue(object sender, ValueEventArgs e)
        {
            // UpdateRelationals always runs first; a write to a DataType-category parameter forces
            // a rebuild even when no relation changed.
            if (UpdateRelationals() || (sender is ModuleParameter parameter && parameter.Category == "DataType"))
            {
                UpdateDataArea();
            }
        }

        private void RegisteredMember_ExternalRefresh(object sender, RefreshEventArgs e)
        {
            // Only refreshes of type EffectedByParameter are considered, and a rebuild follows
            // only when a relation really changed.
            if (e.RefreshType == RefreshType.EffectedByParameter && UpdateRelationals())
            {
                UpdateDataArea();
            }
        }

        #endregion

        /// <summary>
        /// Counts the leading dimensions before the first Array dimension. For dimensions
        /// [non-Array, Array, non-Array] it returns 1 with isArray true; the Array dimension and
        /// every later one stay inside each element symbol.
        /// </summary>
        private int DimensionsCount(out bool isArray)
        {
            for (int i = 0; i < _Dimensions.Length; i++)
            {
                if (_Dimensions[i].SymbolType == DynamicDataAreaSymbolType.Array)
                {
                    isArray = true;
                    return i;
                }
            }
            isArray = false;
            return _Dimensions.Length;
        }

        private DynamicDataAreaSymbolInfo[] BuildDimensionSymbolInfos()
        {
            // The index buffer has one slot per leading dimension; with no leading dimensions the
            // recursion yields a single info with an empty index, which resolves to MainSymbol.
            return BuildDimensionSymbolInfos(0, new long[DimensionsCount(out var isArray)], isArray).ToArray();
        }

        /// <summary>
        /// Walks every index combination depth-first, with the last dimension varying fastest. For
        /// two dimensions with Lower 1, Size 2 and Lower 0, Size 3, it yields 6 infos: (1,0),
        /// (1,1), (1,2), (2,0), (2,1), (2,2).
        /// </summary>
        private IEnumerable<DynamicDataAreaSymbolInfo> BuildDimensionSymbolInfos(int currentDim, long[] currentIndex, bool isArray)
        {
            if (currentDim == currentIndex.Length)
            {
                // The buffer is copied because later iterations overwrite currentIndex in place.
                yield return BuildSymInfo(currentIndex.ToArray(), isArray);
            }
            else
            {
                for (var i = 0L; i < _Dimensions[currentDim].Size; i++)
                {
                    // Stores the declared index, not the offset, so display names and symbol infos
                    // use the user's bounds.
                    currentIndex[currentDim] = i + _Dimensions[currentDim].Lower;
                    foreach (var symInfo in BuildDimensionSymbolInfos(currentDim + 1, currentIndex, isArray))
                    {
                        yield return symInfo;
                    }
                }
            }
        }

        private ITcSymbol GetSymbolForIndex(long[] idx)
        {
            if (idx.Length == 0) return MainSymbol;

            // LookupSubSymbolByIndex is given zero-based offsets, so each index is shifted by its
            // dimension's Lower bound; for example Lower 1 and index 2 gives offset 1. A new array
            // is used so the caller's index keeps the declared values.
            if (_Dimensions.Any(x => x.Lower != 0))
            {
                var idx2 = new long[idx.Length];
                for (int i = 0; i < idx.Length; i++)
                {
                    idx2[i] = idx[i] - _Dimensions[i].Lower;
                }
                idx = idx2;
            }
            return _Env.TypeSystemHelper.LookupSubSymbolByIndex(MainSymbol, idx);
        }

        private DynamicDataAreaSymbolInfo BuildSymInfo(long[] currentIndex, bool isArray)
        {
            var symbol = GetSymbolForIndex(currentIndex);
            // Gives a full path such as Root.Area.Sym; when AreaName is empty the area part is
            // dropped so the path has no empty segment.
            string symbolName = $"{RootName}.{AreaName}.{symbol.Name}";
            if (string.IsNullOrEmpty(AreaName))
                symbolName = RootName + "." + symbol.Name;

            var symbolShortName = symbol.ShortName;
            var displayName = DisplayName.GetDisplayNameForIndex(currentIndex);

            return new DynamicDataAreaSymbolInfo(symbol, symbolShortName, symbolName, displayName, currentIndex, isArray);
        }

        /// <summary>
        /// Update all parts of the dynamic data area
        /// </summary>
        public void Update()
        {
            UpdateDataArea();
        }

        private void UpdateDataArea()
        {
            // Sub-symbols are looked up in MainSymbol, so the type and the area symbol must be
            // rebuilt before the infos are built.
            CreateArrayType();
            CreateAreaSymbol();
            var newSymbolInfos = BuildDimensionSymbolInfos();

            // Except runs lazily, but it already holds the old array, because the argument was
            // read before the property is reassigned below; it yields each old info that has no
            // match in the new set, with duplicates removed.
            IEnumerable<DynamicDataAreaSymbolInfo> removedSymbols = CurrentSymbolInfos.Except(newSymbolInfos, DynamicSymboInfoComparer.INSTANCE);

            CurrentSymbolInfos = newSymbolInfos;
            ContentChanged?.Invoke(this, new DynamicDataAreaContentChangedEventArgs(CurrentSymbolInfos, removedSymbols));
        }

        private protected virtual void CreateArrayInfos()
        {
            ArrayInfos?.Dispose();
            ArrayInfos = new TcArrayInfoCollection();
            var isArray = false;
            for (int i = 0; i < _Dimensions.Length; i++)
            {
                // Once an Array dimension has been seen, isArray stays true, so that dimension and
                // every later one are built with isArray set.
                isArray |= _Dimensions[i].SymbolType == DynamicDataAreaSymbolType.Array;
                _Dimensions[i].UpdateArrayInfo(ArrayInfos, i, isArray);
            }
        }

        private protected abstract void CreateAreaSymbol();

        private protected virtual void CreateArrayType()
        {
            CreateArrayInfos();
            // Uses the current _BaseType, so CreateBaseType or UpdateDynamicType must have set it
            // before a rebuild; the old AreaType is disposed only after the new type reference
            // exists.
            ITcTypeRef baseTypeRef = _Env.TypeSystemHelper.CreateTypeRef(_BaseType);
            AreaType?.Dispose();
            AreaType = _Env.TypeSystemHelper.CreateArrayType(baseTypeRef, ArrayInfos);
        }

        #region IDisposable Support

        protected bool _Disposed;

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing, so calling Dispose twice or running the finalizer after
            // Dispose is harmless.
            if (_Disposed) return;

            // From the finalizer (disposing false) the managed objects and event subscriptions are
            // left alone, because they may already have been finalized.
            if (disposing)
            {
                ClearRegisteredMembers();
                _BaseType?.Dispose();
                MainSymbol?.Dispose();
                ArrayInfos?.Dispose();
                AreaType?.Dispose();
            }
            _Disposed = true;
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        ~DynamicDataArea() { Dispose(false); }
        #endregion
    }
}
