// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace Privalix.TwinCAT.TypeSystem
{
    // Reads the DataType elements of an XML type file, wherever they stand in the document:
    //   <DataType>
    //     <Name GUID="{...}">ST_Sample</Name>                 GUID optional
    //     <BitSize>64</BitSize>                               optional where it follows from the rest
    //     <BaseType GUID="{...}">INT</BaseType>               array element, alias target, POINTER TO / REFERENCE TO target
    //     <ArrayInfo><LBound>0</LBound><Elements>10</Elements></ArrayInfo>                     one per dimension
    //     <SubItem><Name>a</Name><Type>INT</Type><BitSize>16</BitSize><BitOffs>0</BitOffs></SubItem>  structure members
    //     <EnumInfo><Text>Weekly</Text><Enum>1</Enum></EnumInfo>                                enumeration values (with a BaseType)
    //   </DataType>
    // STRING(n) and WSTRING(n) without a base type are strings; a type with only a name and a size is a primitive.
    public partial class TcTypeSystem
    {
        private static readonly Regex StringName = new Regex(@"^(W?)STRING\((\d+)\)$", RegexOptions.IgnoreCase);

        public int LoadTypesFromXmlFile(string path)
        {
            var document = new XmlDocument();
            document.Load(path);
            return LoadTypesFromXml(document);
        }

        private int LoadTypesFromXml(XmlDocument document)
        {
            int added = 0;
            foreach (XmlElement element in document.SelectNodes("//DataType"))
            {
                TcDataType type = ReadXmlType(element);
                if (Find(type.Guid) == null && GetOrAdd(type) == type) added++;
            }
            return added;
        }

        internal TcDataType ReadXmlType(XmlElement element)
        {
            XmlElement nameElement = element["Name"] ?? throw new FormatException("A DataType has no Name.");
            string name = nameElement.InnerText.Trim();
            long bitSize = XmlLong(element["BitSize"], -1);
            TcTypeRef baseRef = XmlTypeRef(element["BaseType"]);
            XmlNodeList arrayInfos = element.SelectNodes("ArrayInfo");
            XmlNodeList subItems = element.SelectNodes("SubItem");
            XmlNodeList enumInfos = element.SelectNodes("EnumInfo");
            Match stringName = StringName.Match(name);

            TcTypeCategory category = TcTypeCategory.Primitive;
            Guid guid = XmlGuid(nameElement) ?? KeyGuid($"XML {name}");
            if (subItems.Count > 0) category = TcTypeCategory.Struct;
            else if (arrayInfos.Count > 0) category = TcTypeCategory.Array;
            else if (enumInfos.Count > 0 && baseRef != null) category = TcTypeCategory.Enum;
            else if (baseRef != null)
            {
                category = name.StartsWith("POINTER TO ", StringComparison.OrdinalIgnoreCase) ? TcTypeCategory.Pointer
                    : name.StartsWith("REFERENCE TO ", StringComparison.OrdinalIgnoreCase) ? TcTypeCategory.Reference
                    : TcTypeCategory.Alias;
            }
            else if (stringName.Success)
            {
                // Same guid as the factory gives the string type.
                category = stringName.Groups[1].Value.Length == 0 ? TcTypeCategory.alString : TcTypeCategory.wString;
                int charSize = category == TcTypeCategory.alString ? 1 : 2;
                if (bitSize < 0) bitSize = (long.Parse(stringName.Groups[2].Value) + 1) * charSize * 8;
                guid = XmlGuid(nameElement) ?? KeyGuid(name);
            }
            if (category == TcTypeCategory.Primitive && bitSize < 0) throw new FormatException($"DataType '{name}' has no BitSize.");
            if (category == TcTypeCategory.Array && baseRef == null) throw new FormatException($"Array DataType '{name}' has no BaseType.");

            var type = new TcDataType(this, name, guid, category, TcTypeFlags.None, bitSize, baseRef);
            foreach (XmlElement info in arrayInfos)
            {
                type.Dimensions.CreateItem((int)XmlLong(info["LBound"], 0), (uint)XmlLong(info["Elements"], 0));
            }
            foreach (XmlElement info in enumInfos)
            {
                type.EnumValues.Add(new KeyValuePair<string, long>(info["Text"]?.InnerText.Trim(), XmlLong(info["Enum"], 0)));
            }
            foreach (XmlElement method in element.SelectNodes("Method"))
            {
                type.MethodList.Add(TcMethod.Read(this, method));
            }
            foreach (XmlElement item in subItems)
            {
                type.SubItems.Add(new TcSubItem(item["Name"]?.InnerText.Trim(),
                    XmlTypeRef(item["Type"]) ?? throw new FormatException($"A SubItem of '{name}' has no Type."),
                    XmlLong(item["BitOffs"], 0), XmlLong(item["BitSize"], -1)));
            }
            return type;
        }

        /// <summary>A reference by the GUID attribute, else by the guid of the type of that name known now, else by name alone.</summary>
        internal TcTypeRef XmlTypeRef(XmlElement element)
        {
            if (element == null) return null;
            string name = element.InnerText.Trim();
            return new TcTypeRef(name, XmlGuid(element) ?? LookupTypesByName(name).FirstOrDefault()?.Guid ?? Guid.Empty);
        }

        internal static Guid? XmlGuid(XmlElement element) =>
            Guid.TryParse(element.GetAttribute("GUID"), out Guid guid) ? guid : null;

        internal static long XmlLong(XmlElement element, long defaultValue) =>
            element != null && long.TryParse(element.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : defaultValue;
    }
}
