// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
// Module classes of TMC files and their instances. A module in a TMC file reads:
//   <Module GUID="{class guid}">
//     <Name>TcSample</Name> <DisplayName>..</DisplayName>
//     <CLSID ClassFactory="Factory">{clsid}</CLSID>
//     <Licenses><License><LicenseId>{guid}</LicenseId></License></Licenses>
//     <Interfaces><Interface><Type GUID="{iid}">Factory.ITcSample</Type></Interface></Interfaces>
//     <Parameters><Parameter><Name>n</Name><Comment>..</Comment><BaseType GUID="{..}">UDINT</BaseType><PTCID>#x00000001</PTCID>
//                 <Default><Value>5</Value></Default><Properties><Property><Name>..</Name><Value>..</Value></Property></Properties></Parameter></Parameters>
//     <DataAreas><DataArea><AreaNo AreaType="OutputSrc">0</AreaNo><Name>Outputs</Name>
//                <Symbol><Name>out</Name><BaseType GUID="{..}">LREAL</BaseType><BitOffs>0</BitOffs></Symbol></DataArea></DataAreas>
//     <DataPointers><Parameter> .. as a parameter .. </Parameter></DataPointers>
//     <Properties><Property><Name>..</Name><Value>..</Value></Property></Properties>
//   </Module>
// Data types and interface types (DataType elements, with Method elements) of the file are loaded as well.
// Parameters and data pointers of an instance are addressed by object id and PTCID, data area symbols by
// object id and the data area parameter id (area number in bits 16..23, byte offset in bits 0..15).
using System.Collections;
using System.Text;
using System.Xml;

namespace Privalix.TwinCAT.TypeSystem
{
    internal sealed class TcMethodParam : ITcMethodParam
    {
        public string Name { get; init; }
        public ITcLangTxt Comment { get; init; }
        public ITcPropertyCollection Properties { get; init; }
        public ITcTypeRef TypeRef { get; init; }
        public TcDefault Default { get; init; }
    }

    internal sealed class TcMethodParamCollection : List<ITcMethodParam>, ITcMethodParamCollection
    {
        public int Size => Count;
    }

    internal sealed class TcMethod : ITcMethod
    {
        public string Name { get; private init; }
        public ITcLangTxt Comment { get; private init; }
        public ITcPropertyCollection Properties { get; private init; }
        public ITcTypeRef RetTypeRef { get; private init; }
        public ITcMethodParamCollection Parameters { get; private init; }

        internal static TcMethod Read(TcTypeSystem typeSystem, XmlElement element)
        {
            var parameters = new TcMethodParamCollection();
            foreach (XmlElement p in element.SelectNodes("Parameter"))
            {
                parameters.Add(new TcMethodParam
                {
                    Name = p["Name"]?.InnerText.Trim(),
                    Comment = new TcLangTxt(p["Comment"]?.InnerText.Trim()),
                    Properties = TcModuleXml.Properties(p),
                    TypeRef = typeSystem.XmlTypeRef(p["Type"] ?? p["BaseType"]),
                    Default = new TcDefault(p["Default"]?.InnerText.Trim()),
                });
            }
            return new TcMethod
            {
                Name = element["Name"]?.InnerText.Trim(),
                Comment = new TcLangTxt(element["Comment"]?.InnerText.Trim()),
                Properties = TcModuleXml.Properties(element),
                RetTypeRef = typeSystem.XmlTypeRef(element["ReturnType"]) ?? new TcTypeRef("DINT", Guid.Empty),
                Parameters = parameters,
            };
        }
    }

    internal static class TcModuleXml
    {
        internal const uint DataAreaPid = 0x0A000000;

        internal static uint DataAreaParameterId(uint areaNo, uint byteOffset) => DataAreaPid | ((areaNo & 0xFF) << 16) | (byteOffset & 0xFFFF);

        internal static TcPropertyCollection Properties(XmlElement element)
        {
            var properties = new TcPropertyCollection();
            foreach (XmlElement property in element.SelectNodes("Properties/Property"))
            {
                properties.CreateItem(property["Name"]?.InnerText.Trim(), property["Value"]?.InnerText.Trim() ?? string.Empty);
            }
            return properties;
        }

        internal static uint Ptcid(XmlElement element)
        {
            string text = element["PTCID"]?.InnerText.Trim() ?? "0";
            return text.StartsWith("#x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(text.Substring(2), 16)
                : text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(text.Substring(2), 16)
                : uint.Parse(text);
        }
    }

    internal sealed class TcGroupInfo : ITcGroupInfo
    {
        public string Name { get; init; }
        public string DisplayName { get; init; }
    }

    internal sealed class TcModuleInterface : ITcModuleInterface
    {
        public Guid Iid { get; init; }
        public ITcTypeRef TypeRef { get; init; }
    }

    internal sealed class TcClassDependency : ITcClassDependency
    {
        public string LibId { get; init; }
    }

    internal sealed class TcStringCollection : List<string>, ITcStringCollection
    {
        internal TcStringCollection(IEnumerable<string> items) : base(items) { }
        public string[] ToStringArray() => ToArray();
    }

    /// <summary>A module class of a TMC file.</summary>
    internal sealed class TcModuleInfo : ITcModuleInfo
    {
        internal XmlElement Element { get; init; }
        public Guid Guid { get; init; }
        public Guid Clsid { get; init; }
        public Guid ConfigId => Guid;
        public string Name { get; init; }
        public ITcLangTxt DisplayName { get; init; }
        public string ClassFactory { get; init; }
        public string ClassFactoryVersion { get; init; }
        public string TcSmClass { get; init; }
        public string Path { get; init; }
        public bool IsHidden { get; init; }
        public ITcGroupInfo GroupInfo { get; init; }
        public ITcPropertyCollection Properties { get; init; }
    }

    internal sealed class TcModuleClassManager : ITcModuleClassManager
    {
        private readonly TcTypeSystem typeSystem;
        private readonly List<TcModuleInfo> modules = new List<TcModuleInfo>();

        internal TcModuleClassManager(TcTypeSystem typeSystem) { this.typeSystem = typeSystem; }

        public IEnumerable<ITcModuleInfo> ModuleInfos
        {
            get
            {
                lock (modules) return modules.ToList();
            }
        }

        public void ReLoadTmcDescs(string folder, string installDir)
        {
            lock (modules) modules.Clear();
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.EnumerateFiles(folder, "*.tmc", SearchOption.AllDirectories))
            {
                ImportModuleClassFromTmcFile(file);
            }
        }

        public void ImportModuleClassFromTmcFile(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            typeSystem.LoadTypesFromXmlString(document.OuterXml, path);
            var groups = document.SelectNodes("//Groups/Group").Cast<XmlElement>()
                .Select(g => new TcGroupInfo { Name = g["Name"]?.InnerText.Trim(), DisplayName = g["DisplayName"]?.InnerText.Trim() ?? g["Name"]?.InnerText.Trim() })
                .ToList();
            foreach (XmlElement module in document.SelectNodes("//Modules/Module"))
            {
                XmlElement clsid = module["CLSID"];
                string groupName = module.GetAttribute("Group");
                string name = module["Name"]?.InnerText.Trim() ?? string.Empty;
                var info = new TcModuleInfo
                {
                    Element = module,
                    Guid = TcTypeSystem.XmlGuid(module) ?? Guid.Empty,
                    Clsid = Guid.TryParse(clsid?.InnerText.Trim(), out Guid id) ? id : Guid.Empty,
                    Name = name,
                    DisplayName = new TcLangTxt(module["DisplayName"]?.InnerText.Trim() ?? name),
                    ClassFactory = clsid?.GetAttribute("ClassFactory") ?? string.Empty,
                    ClassFactoryVersion = clsid?.GetAttribute("ClassFactoryVersion") is { Length: > 0 } version ? version : null,
                    TcSmClass = module.GetAttribute("TcSmClass"),
                    Path = path,
                    IsHidden = module.GetAttribute("Hide") == "true",
                    GroupInfo = groups.FirstOrDefault(g => g.Name == groupName),
                    Properties = TcModuleXml.Properties(module),
                };
                lock (modules)
                {
                    modules.RemoveAll(m => m.Guid == info.Guid);
                    modules.Add(info);
                }
            }
        }

        public ITcModuleInst LoadModuleInstance(ITcModuleInfo moduleInfo, uint objectId, string instanceName, bool withDefaults)
        {
            if (moduleInfo is not TcModuleInfo info) throw new ArgumentException("The module class was not read by this manager.", nameof(moduleInfo));
            return new TcModuleInst(typeSystem, info, objectId, instanceName);
        }

        public void Dispose() { }
    }

    /// <summary>An instance of a module class: its parameters, data pointers and data areas as symbols.</summary>
    internal sealed class TcModuleInst : ITcModuleInst
    {
        private const int InitStreamHeaderSize = 180;
        private readonly TcTypeSystem typeSystem;
        private readonly TcModuleInfo info;
        private readonly List<(TcParameter Parameter, byte[] Default)> parameters = new List<(TcParameter, byte[])>();
        private readonly List<TcDataPointer> dataPointers = new List<TcDataPointer>();
        private readonly List<TcDataArea> dataAreas = new List<TcDataArea>();

        internal TcModuleInst(TcTypeSystem typeSystem, TcModuleInfo info, uint objectId, string instanceName)
        {
            this.typeSystem = typeSystem;
            this.info = info;
            ObjectId = objectId;
            InstanceName = string.IsNullOrEmpty(instanceName) ? info.Name : instanceName;
            foreach (XmlElement p in info.Element.SelectNodes("Parameters/Parameter"))
            {
                TcParameter parameter = TcParameter.Read(this, p);
                string text = p["Default"]?["Value"]?.InnerText.Trim() ?? p["Default"]?.InnerText.Trim();
                parameters.Add((parameter, !string.IsNullOrEmpty(text) && parameter.Type.TryConvertFromText(text, out byte[] data) ? data : null));
            }
            foreach (XmlElement p in info.Element.SelectNodes("DataPointers/Parameter"))
            {
                dataPointers.Add(TcDataPointer.Read(this, p));
            }
            foreach (XmlElement a in info.Element.SelectNodes("DataAreas/DataArea"))
            {
                dataAreas.Add(TcDataArea.Read(this, a));
            }
        }

        internal TcTypeSystem TypeSystem => typeSystem;
        public string InstanceName { get; }
        public uint ObjectId { get; }
        public string ClassFactory => info.ClassFactory;
        public IEnumerable<ITcParameter> Parameters => parameters.Select(p => p.Parameter);
        public IEnumerable<ITcDataPointer> DataPointers => dataPointers;
        public IEnumerable<ITcDataArea> DataAreas => dataAreas;

        public IEnumerable<ITcModuleInterface> Interfaces =>
            info.Element.SelectNodes("Interfaces/Interface").Cast<XmlElement>().Select(i => new TcModuleInterface
            {
                Iid = TcTypeSystem.XmlGuid(i["Type"]) ?? Guid.Empty,
                TypeRef = typeSystem.XmlTypeRef(i["Type"]),
            });

        public IEnumerable<ITcClassDependency> ClassDependencies =>
            info.Element.SelectNodes("ClassDependencies/ClassDependency").Cast<XmlElement>()
                .Select(d => new TcClassDependency { LibId = d.GetAttribute("LibId") is { Length: > 0 } libId ? libId : d.InnerText.Trim() });

        public ITcStringCollection LicenseIds =>
            new TcStringCollection(info.Element.SelectNodes("Licenses/License/LicenseId").Cast<XmlElement>().Select(l => l.InnerText.Trim()));

        internal TcDataType Resolve(TcTypeRef reference) =>
            (TcDataType)(reference?.ResolveType(typeSystem) ?? throw new FormatException($"Module '{info.Name}' uses the type '{reference?.TypeName}', which no type file holds."));

        /// <summary>
        /// Header (180 bytes: zeros but the object id at 0 and the init data offset at 4), then the init data:
        /// size, entry count, reserved; per parameter default: index group (object id), PTCID, size and the bytes padded to 4.
        /// </summary>
        public byte[] CreateInitStream()
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream, Encoding.UTF8);
            writer.Write(ObjectId);
            writer.Write((uint)InitStreamHeaderSize);
            writer.Write(new byte[InitStreamHeaderSize - 8]);
            var defaults = parameters.Where(p => p.Default != null).ToList();
            using var entries = new MemoryStream();
            using (var entryWriter = new BinaryWriter(entries, Encoding.UTF8, true))
            {
                foreach (var (parameter, data) in defaults)
                {
                    entryWriter.Write(ObjectId);
                    entryWriter.Write(parameter.Ptcid);
                    entryWriter.Write((uint)data.Length);
                    entryWriter.Write(data);
                    entryWriter.Write(new byte[(4 - data.Length % 4) % 4]);
                }
            }
            writer.Write((uint)(12 + entries.Length));
            writer.Write((ushort)defaults.Count);
            writer.Write((ushort)0);
            writer.Write(0u);
            writer.Write(entries.ToArray());
            writer.Flush();
            return stream.ToArray();
        }

        public void Dispose() { }
    }

    internal class TcParameter : TcSymbol, ITcParameter, ITcAdsSymbol
    {
        internal TcParameter(TcModuleInst owner, string name, TcDataType type, uint ptcid, ParameterFlags flags, ITcLangTxt comment, TcPropertyCollection properties)
            : base(name, type, owner.TypeSystem.Target, comment, properties)
        {
            Owner = owner;
            Ptcid = ptcid;
            Flags = flags;
            Parent = null;
            AddressInfos.CreateItem("IndexGroup", owner.ObjectId);
            AddressInfos.CreateItem("IndexOffset", ptcid);
            ShortNameText = name;
        }

        internal TcModuleInst Owner { get; }
        internal string ShortNameText { get; set; }
        public ParameterFlags Flags { get; }
        public bool IsReadOnly => (Flags & ParameterFlags.ReadOnly) != 0;
        public uint Ptcid { get; set; }
        public ITcModulePropertyCollection ParameterProperties => (ITcModulePropertyCollection)Properties;
        public byte[] NetId => null;
        public string NetIdStr => string.Empty;
        public ushort Port => 0;
        uint ITcAdsSymbol.IndexGroup => IndexGroup;
        uint ITcAdsSymbol.IndexOffset => IndexOffset;
        public string AdsSymbolName => Name;
        public new string ShortName => ShortNameText;
        public new uint IndexOffset => base.IndexOffset;

        internal static TcParameter Read(TcModuleInst owner, XmlElement element)
        {
            string name = element["Name"]?.InnerText.Trim();
            TcDataType type = owner.Resolve(owner.TypeSystem.XmlTypeRef(element["BaseType"] ?? element["Type"]));
            var flags = (element.GetAttribute("ReadOnly") == "true" ? ParameterFlags.ReadOnly : 0)
                      | (element.GetAttribute("DisableCodeGen") == "true" ? ParameterFlags.DisabledCodeGen : 0);
            var comment = new TcLangTxt(element["Comment"]?.InnerText.Trim());
            return type.Unaliased().TypeCategory == TcTypeCategory.Array
                ? new TcArrayParameter(owner, name, type, TcModuleXml.Ptcid(element), flags, comment, TcModuleXml.Properties(element))
                : new TcParameter(owner, name, type, TcModuleXml.Ptcid(element), flags, comment, TcModuleXml.Properties(element));
        }
    }

    internal sealed class TcArrayParameter : TcParameter, ITcArrayParameter
    {
        internal TcArrayParameter(TcModuleInst owner, string name, TcDataType type, uint ptcid, ParameterFlags flags, ITcLangTxt comment, TcPropertyCollection properties)
            : base(owner, name, type, ptcid, flags, comment, properties) { }

        public TcDimData GetDim(int dimension)
        {
            ITcArrayInfo info = ((TcDataType)Type).Unaliased().Dimensions[dimension];
            return new TcDimData { lBound = info.LowerBound, Elements = (int)info.Elements };
        }

        /// <summary>Gives the parameter an array type with the dimension replaced.</summary>
        public void SetDim(int dimension, TcDimData info)
        {
            TcDataType array = ((TcDataType)Type).Unaliased();
            var dimensions = new TcArrayInfoCollection();
            for (int i = 0; i < array.Dimensions.Size; i++)
            {
                ITcArrayInfo d = array.Dimensions[i];
                if (i == dimension) dimensions.CreateItem(info.lBound, (uint)info.Elements, d.Level);
                else dimensions.CreateItem(d.LowerBound, d.Elements, d.Level);
            }
            ChangeType((TcDataType)Owner.TypeSystem.CreateArrayType(array.Resolve(array.BaseRef), dimensions));
        }
    }

    internal class TcDataPointer : TcParameter, ITcDataPointer
    {
        private readonly List<TcDataPtrData> defaults = new List<TcDataPtrData>();

        internal TcDataPointer(TcModuleInst owner, string name, TcDataType type, uint ptcid, ParameterFlags flags, ITcLangTxt comment, TcPropertyCollection properties, string xml)
            : base(owner, name, type, ptcid, flags, comment, properties)
        {
            TypeRef = new TcTypeRef(type);
            Xml = xml;
            DisableCodeGen = (flags & ParameterFlags.DisabledCodeGen) != 0;
        }

        public bool DisableCodeGen { get; set; }
        public ITcTypeRef TypeRef { get; set; }
        public ITcArrayInfoCollection ArrayInfos { get; set; } = new TcArrayInfoCollection();
        public uint[] ContextIds { get; set; } = Array.Empty<uint>();
        public uint NumDefaults => (uint)defaults.Count;
        public string Xml { get; set; }
        public bool IsLocked => false;
        public TcDataPtrData GetDefault(uint index) => defaults[(int)index];
        public void AddDefault(TcDataPtrData value) => defaults.Add(value);
        public void SetDefault(uint index, TcDataPtrData value) => defaults[(int)index] = value;
        public void RemoveDefault(uint index) => defaults.RemoveAt((int)index);
        public void ClearDefaults() => defaults.Clear();
        public void SetShortName(string name) => ShortNameText = name;

        internal static new TcDataPointer Read(TcModuleInst owner, XmlElement element)
        {
            string name = element["Name"]?.InnerText.Trim();
            TcDataType type = owner.Resolve(owner.TypeSystem.XmlTypeRef(element["BaseType"] ?? element["Type"]));
            var flags = element.GetAttribute("DisableCodeGen") == "true" ? ParameterFlags.DisabledCodeGen : 0;
            string xml = element["Xml"]?.InnerXml.Trim() ?? element.SelectSingleNode("DataAreaDynamic")?.OuterXml ?? string.Empty;
            var comment = new TcLangTxt(element["Comment"]?.InnerText.Trim());
            return xml.StartsWith("<DataAreaDynamic")
                ? new TcArrayDataPointer(owner, name, type, TcModuleXml.Ptcid(element), flags, comment, TcModuleXml.Properties(element), xml)
                : new TcDataPointer(owner, name, type, TcModuleXml.Ptcid(element), flags, comment, TcModuleXml.Properties(element), xml);
        }
    }

    internal sealed class TcArrayDataPointer : TcDataPointer, ITcArrayDataPointer
    {
        internal TcArrayDataPointer(TcModuleInst owner, string name, TcDataType type, uint ptcid, ParameterFlags flags, ITcLangTxt comment, TcPropertyCollection properties, string xml)
            : base(owner, name, type, ptcid, flags, comment, properties, xml) { }
    }

    internal sealed class TcDataAreaSymbolCollection : ITcDataAreaSymbolCollection
    {
        private readonly TcDataArea area;
        private readonly List<ITcSymbol> items = new List<ITcSymbol>();

        internal TcDataAreaSymbolCollection(TcDataArea area) { this.area = area; }

        public int Size => items.Count;
        public ITcSymbol this[int index] => items[index];

        public ITcSymbol CreateItem(string name, ITcTypeRef typeRef, uint indexOffset, TcDataAreaSymbolFlags flags, uint bitOffset, uint bitSize, ITcPropertyCollection properties)
        {
            var type = (TcDataType)(typeRef.ResolveType(area.Owner.TypeSystem) ?? throw new ArgumentException($"The type '{typeRef.TypeName}' is not held by the type system.", nameof(typeRef)));
            var symbol = new TcDataAreaSymbol($"{area.Name}.{name}", type, area.Target, properties) { Parent = area };
            symbol.AddressInfos.CreateItem("IndexGroup", area.Owner.ObjectId);
            symbol.AddressInfos.CreateItem("IndexOffset", indexOffset + bitOffset / 8);
            items.Add(symbol);
            return symbol;
        }

        public void RemoveAll() => items.Clear();

        public IEnumerator<ITcSymbol> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class TcDataAreaSymbol : TcSymbol, ITcDataAreaSymbol
    {
        internal TcDataAreaSymbol(string name, TcDataType type, TcTarget target, ITcPropertyCollection properties)
            : base(name, type, target, null, properties) { }

        public ITcModulePropertyCollection DataAreaSymbolProperties => Properties as ITcModulePropertyCollection ?? new TcPropertyCollection();
    }

    /// <summary>A data area of a module instance: a structure whose members are the area's symbols.</summary>
    internal sealed class TcDataArea : TcParameter, ITcDataArea
    {
        private readonly TcDataAreaSymbolCollection symbols;

        private TcDataArea(TcModuleInst owner, string name, TcDataType type, uint areaNo, TcDataAreaType areaType, TcStaticDataAreaFlags flags, TcPropertyCollection properties, string xml)
            : base(owner, name, type, 0, ParameterFlags.ReadOnly, null, properties)
        {
            AddressInfos.CreateItem("PID", TcModuleXml.DataAreaParameterId(areaNo, 0));
            AreaNo = areaNo;
            AreaType = areaType;
            Flags = flags;
            Xml = xml;
            symbols = new TcDataAreaSymbolCollection(this);
        }

        internal uint AreaNo { get; }
        public TcDataAreaType AreaType { get; }
        public new TcStaticDataAreaFlags Flags { get; }
        public new uint IndexOffset => TcModuleXml.DataAreaParameterId(AreaNo, 0);
        public string Xml { get; }
        public ITcDataAreaSymbolCollection Symbols => symbols;

        /// <summary>The area's type becomes a structure of its symbols at their offsets.</summary>
        public void UpdateDataType()
        {
            var members = symbols.Cast<TcSymbol>().Select(s => new KeyValuePair<string, ITcType>(s.ShortName, s.Type)).ToList();
            ChangeType((TcDataType)Owner.TypeSystem.CreateStructType($"{Owner.InstanceName}.{ShortName}", members));
        }

        internal static TcDataArea Read(TcModuleInst owner, XmlElement element)
        {
            XmlElement areaNo = element["AreaNo"];
            uint number = uint.TryParse(areaNo?.InnerText.Trim(), out uint n) ? n : 0;
            TcDataAreaType areaType = Enum.TryParse(areaNo?.GetAttribute("AreaType"), true, out TcDataAreaType t) ? t : TcDataAreaType.Standard;
            var flags = (element.GetAttribute("DisableCodeGen") == "true" ? TcStaticDataAreaFlags.DisableCodeGeneration : 0)
                      | (element.SelectSingleNode("DataAreaDynamic") != null ? TcStaticDataAreaFlags.DynamicDataArea : 0);
            string name = element["Name"]?.InnerText.Trim() ?? $"Area{number}";
            var items = new List<TcSubItem>();
            foreach (XmlElement symbol in element.SelectNodes("Symbol"))
            {
                items.Add(new TcSubItem(symbol["Name"]?.InnerText.Trim(), owner.TypeSystem.XmlTypeRef(symbol["BaseType"] ?? symbol["Type"]),
                    TcTypeSystem.XmlLong(symbol["BitOffs"], 0), TcTypeSystem.XmlLong(symbol["BitSize"], -1)));
            }
            TcDataType type = owner.TypeSystem.AreaType($"{owner.InstanceName}.{name}", items);
            return new TcDataArea(owner, name, type, number, areaType, flags, TcModuleXml.Properties(element),
                element.SelectSingleNode("DataAreaDynamic")?.OuterXml ?? string.Empty);
        }
    }

    internal partial class TcSymbol
    {
        private protected void ChangeType(TcDataType newType)
        {
            type = newType;
            subSymbols = null;
        }
    }

    public partial class TcTypeSystem
    {
        /// <summary>The structure type of a data area with its symbols at their bit offsets.</summary>
        internal TcDataType AreaType(string name, List<TcSubItem> items)
        {
            long bits = items.Select(i => i.BitOffset + (i.BitSize >= 0 ? i.BitSize : ((TcDataType)i.TypeRef.ResolveType(this)).GetBitSize(Target))).DefaultIfEmpty(0).Max();
            return AddStruct(name, items, (bits + 7) / 8 * 8, null);
        }
    }
}
