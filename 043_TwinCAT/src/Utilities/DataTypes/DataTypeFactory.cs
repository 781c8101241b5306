/*
 * Builds and parses PLC data type names and turns them into DataType objects. The name-based entry
 * points (CreateType by short name, FromFullName, CreateTypeInfo, FromTypeInfo) first look the
 * name up in a namespace or container. On a miss, they use the regular expressions at the end of
 * the class to recognise array and string names, then pass the parsed parts to the virtual
 * Create...Type methods, which build the concrete type objects. CloneType copies an existing type
 * into another namespace through the same Create...Type methods, and CreateType(XmlReader) builds
 * types from serialized XML elements. Further helpers split instance paths and array element
 * accesses into names and integer indexes.
 */
namespace TwinCAT.Utilities.DataTypes;

using System;
using System.Globalization;
using System.Xml;
using System.Text.RegularExpressions;
using TwinCAT.TypeSystem;
using TwinCAT.TypeSystem.Primitive;
using System.Collections.Generic;
using TwinCAT.TypeSystem.Generic;
using TwinCAT.Core;
using System.Diagnostics.CodeAnalysis;


public class DataTypeFactory
{
    /// <summary>
    /// Per-instance copies of the static patterns declared at the end of the class, set only in the
    /// constructor. The instance IsArray, IsString, IsPointer, TryGet... and GetStringLength
    /// methods match against these, while IsPlcArray, IsPlcTypeString and TryGetPlcInstance use the
    /// static patterns directly.
    /// </summary>
    private Regex stringExpression;
    private Regex arrayExpression;
    private Regex instanceExpression;
    private Regex arrayElementExpression;
    private Regex pointerExpression;

    /// <summary>
    /// Element names compared with the XML reader's current node name. CreateType(XmlReader)
    /// switches on the Enum, Array, Struct, Alias and SubRange names, and the comparison is
    /// case-sensitive.
    /// </summary>
    public const string XML_DATATYPE_BITSTRING = "BITSTRING";
    public const string XML_DATATYPE_TIME = "TIME";
    public const string XML_DATATYPE_DATE = "DATE";
    public const string XML_DATATYPE_DT = "DT";
    public const string XML_DATATYPE_TOD = "TOD";
    public const string XML_DATATYPE_ENUM = "Enum";
    public const string XML_DATATYPE_ARRAY = "Array";
    public const string XML_DATATYPE_STRUCT = "Struct";
    public const string XML_DATATYPE_ALIAS = "Alias";
    public const string XML_DATATYPE_SUBRANGE = "SubRange";
    public const string XML_DATATYPE_STRING = "String";

    /// <summary>
    /// Builds a PLC array declaration and takes the bracketed bounds part from the list's ToString.
    /// With this namespace's DimensionCollection holding 0..9 and 1..3 and element INT, the result
    /// is 'ARRAY [0..9,1..3] OF INT', or 'ARRAY [0..9,1..3] OF POINTER TO INT' when isPointer is
    /// set.
    /// </summary>
    public static string CreateArrayName(string? elementType, bool isPointer, IList<IDimension> dimensions)
    {
        // Null and empty element names both raise ArgumentOutOfRangeException.
        if (string.IsNullOrEmpty(elementType))
        {
            throw new ArgumentOutOfRangeException(nameof(elementType));
        }

        if (dimensions == null)
        {
            throw new ArgumentNullException(nameof(dimensions));
        }

        string arrayName;

        if (!isPointer)
        {
            // InvariantCulture keeps the produced text independent of the current thread culture.
            arrayName = string.Format(
                CultureInfo.InvariantCulture,
                "ARRAY {0} OF {1}",
                dimensions.ToString(),
                elementType
                );
        }
        else
        {
            arrayName = string.Format(
                CultureInfo.InvariantCulture,
                "ARRAY {0} OF POINTER TO {1}",
                dimensions.ToString(),
                elementType
                );
        }
        return arrayName;
    }

    /// <summary>
    /// Builds a one-dimensional, zero-based array name from an element count, so 10 elements of INT
    /// give 'ARRAY [0..9] OF INT'. A count of zero passes the check and yields 'ARRAY [0..-1] OF
    /// INT', while negative counts throw.
    /// </summary>
    public static string CreateArrayName(string? elementType, int elements)
    {
        if (string.IsNullOrEmpty(elementType))
        {
            throw new ArgumentOutOfRangeException(nameof(elementType));
        }

        if (elements < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(elements));
        }

        return string.Format(
            CultureInfo.InvariantCulture,
            "ARRAY [0..{0}] OF {1}",
            elements - 1,		// -1 converts the elements to an upper bound
            elementType
            );
    }

    /// <summary>
    /// Static field initializers have run before any instance constructor, so every copied pattern
    /// is already built when it is assigned here.
    /// </summary>
    public DataTypeFactory()
    {
        stringExpression = plcStringExpression;
        arrayExpression = plcArrayExpression;
        instanceExpression = plcInstanceExpression;
        arrayElementExpression = plcArrayElementExpression;
        pointerExpression = plcPointerExpression;
    }

    /// <summary>
    /// Creates a type from the short name.
    /// </summary>
    /// <param name="shortName">The shortname of the type to create.</param>
    /// <param name="nSpace">The namespace the requested type resides.</param>
    /// <param name="container">Required to get/create missing types.</param>        
    public DataType CreateType(string shortName, INamespace nSpace, INamespaceManager container)
    {
        // check args
        if (string.IsNullOrEmpty(shortName))
        {
            throw new ArgumentOutOfRangeException(nameof(shortName));
        }

        if (nSpace == null)
        {
            throw new ArgumentNullException(nameof(nSpace));
        }

        if (container == null)
        {
            throw new ArgumentNullException(nameof(container));
        }

        // try fast path 1: short name type in current library
        DataType? type = null;
        // A type already registered under this short name in nSpace is returned unchanged, so
        // repeated calls for the same name do not build a second type.
        if (nSpace.TryGetShortNameType(shortName, out type))
        {
            return type!;
        }

        // slow path: try to get or create the type
        // check for base types first            
        if (IsArray(shortName))
        {
            // Arrays are tested before strings because the string pattern is not anchored. 'ARRAY
            // [0..1] OF STRING(80)' matches it too, so testing strings first would turn an array
            // of strings into a single STRING(80). Arrays are created in the project namespace,
            // not in nSpace.
            type = CreateArray(shortName, container.ProjectNamespace, container);
        }
        else if (IsString(shortName))
        {
            // The length is the number inside the brackets or parentheses, so 'STRING(80)' and
            // 'string[80]' both give 80.
            type = CreateStringType(GetStringLength(shortName), nSpace, container);
        }
        else
        {        
            // Any other unknown name, such as a struct or pointer name, is only traced as a
            // warning. type stays null and is returned as null, which CreateTypeInfo relies on to
            // try the pointer case.
            var warnMeg = string.Format(CultureInfo.CurrentCulture, "Cannot create type '{0}'", shortName);
            UtilitiesModule.Trace.TraceWarning(warnMeg);
        }
        
        return type!;
    }
    /// <summary>
    /// Clones the given type into the given namespace and project.
    /// </summary>
    /// <param name="type">The instance of the type to clone.</param>
    /// <param name="ns">The target namespace in which the clone should be placed.</param>
    /// <param name="project">The project instance.</param>
    public virtual DataType? CloneType(DataType type, INamespace ns, INamespaceManager project)
    {
        // check args
        if (type == null)
        {
            throw new ArgumentNullException(nameof(type));            
        }
        if (project == null)
        {
            throw new ArgumentNullException(nameof(project));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }

        // Looking the name up in the target namespace first means a type already present there is
        // returned instead of a second copy being built.
        DataType? clonedType = null;
        // first try to get the type from the namespace
        if (!ns.TryGetShortNameType(type.Name, out clonedType))
        {
            // types that must not and cannot be cloned are excluded and must be resolved upon deserialization
            switch (type.Category)
            {
                case DataTypeCategory.Alias:
                    // The alias clone keeps the source name and the same aliased type info; the
                    // aliased type itself is not cloned by this call.
                    AliasType? aType = (AliasType?)type;
                    clonedType = CreateAliasType(aType!.Name, aType.AliasTypeInfo, ns, project);
                    break;
                case DataTypeCategory.Array:
                    ArrayType? arrType = (ArrayType?)type;
                    // The array clone is built from the source's dimension list and element type
                    // info; no name is passed.
                    clonedType = CreateArrayType(arrType!.DimensionsInternal, arrType.ElementTypeInfo, ns, project);
                    break;
                case DataTypeCategory.Enum:
                    EnumType? enType = (EnumType?)type;
                    // This requires the source enum's BaseType to be set, since its type info is
                    // taken through the ! dereference.
                    clonedType = CreateEnumType(enType!.Name, enType.BaseType!.CreateTypeInfo(), enType.Fields, ns, project);
                    break;
                case DataTypeCategory.String:
                    // For strings only the length is carried over.
                    clonedType = CreateStringType(((StringType)type!).Length, ns, project);
                    break;
                case DataTypeCategory.Primitive:
                    // Primitive clones go into the project's system namespace rather than ns, and
                    // CreateSimpleType keeps only the name and the bit size of the source info.
                    clonedType = CreateSimpleType(type.Name, type.CreateTypeInfo(), project.SystemNamespace, project);
                    break;
                case DataTypeCategory.Struct:
                    StructType? sType = (StructType?)type;
                    clonedType = CreateStructType(sType!.Name,  sType.Members, ns, project);
                    break;
                case DataTypeCategory.Unknown:
                case DataTypeCategory.Bitset:
                case DataTypeCategory.Pointer:
                default:
                    // these types shall not be cloned and be resolved upon deserialization                
                    break;
            }
        }

        // This also applies when the lookup found an existing type that reports BITSIZE_UNKNOWN. A
        // null result passes through unchanged.
        if (clonedType != null && clonedType.BitSize == DataType.BITSIZE_UNKNOWN)
        {
            // set bit size for enums and strings
            clonedType.SetBitSize(type.BitSize);
        }

        return clonedType;
    }

    /// <summary>
    /// A name that CreateType can find or build gives that type's info. Otherwise a 'POINTER TO'
    /// name yields info for the pointer itself, keeping the full name such as 'POINTER TO INT', an
    /// unknown bit size and the pointer flag. Any other unresolved name returns null despite the
    /// non-nullable return type.
    /// </summary>
    public TypeInfo CreateTypeInfo(string typeName, INamespace ns, INamespaceManager container)
    {
        DataType? type = this.CreateType(typeName, ns, container);
        TypeInfo? info = null;
        if (type == null)
        {
            string? pointerType = null;

            // if name is pointer create pointer info
            bool isPointer = IsPointer(typeName, out pointerType!);
            if (isPointer)
            {
                info = new TypeInfo(ns.RootNamespaceName, typeName!, DataType.BITSIZE_UNKNOWN, isPointer, -1);
            }
        }
        else
        {
            info = type.CreateTypeInfo();
        }
        return info!;
    }

    /// <summary>
    /// Splits the given type full name in its namespace parts and the short name part.
    /// </summary>
    public void SplitFullName(string fullName, out string nameSpace, out string shortName)
    {
        // check args
        if (string.IsNullOrEmpty(fullName))
        {
            throw new ArgumentOutOfRangeException(nameof(fullName));
        }

        // split part until last '.'
        int firstBracket = fullName.IndexOf('[');
        // The separator is the last '.' before the first '[', so dots inside array bounds are
        // ignored. 'MyLib.ARRAY [0..9] OF INT' gives namespace 'MyLib' and short name 'ARRAY
        // [0..9] OF INT', and 'Lib.Sub.INT' gives 'Lib.Sub' and 'INT'. A name with no such dot, or
        // whose only such dot is its first character, throws ArgumentException.
        int lastDelimiter = firstBracket >= 0 ? fullName.LastIndexOf('.', firstBracket) : fullName.LastIndexOf('.');
        if (lastDelimiter > 0)
        {
            shortName = fullName[(lastDelimiter + 1)..];
            nameSpace = fullName[..(lastDelimiter)];
            return;
        }

        throw new ArgumentException("FullName doesn't contain '.'!", fullName);
    }

    /// <summary>
    /// Returns a type the container already knows by this full name. Otherwise the name is split
    /// and its namespace is looked up or created as a library namespace, even when the short name
    /// then turns out to be neither an array nor a string. Array and string names are built into
    /// that namespace; any other name returns null.
    /// </summary>
    public DataType? FromFullName(string fullName, INamespaceManager container)
    {
        // check args
        if (string.IsNullOrEmpty(fullName))
        {
            throw new ArgumentOutOfRangeException(nameof(fullName));
        }

        if (container == null)
        {
            throw new ArgumentNullException(nameof(container));
        }

        DataType? type = null;
        // fast path: get type in current project
        if (!container.TryGetFullNameType(fullName, out type))
        {
            // no dice; parse full name and try to create a new type            
            SplitFullName(fullName, out var nameSpace, out var shortName);
            if (!container.TryGetNameSpace(nameSpace, out var libNamespace))
            {
                libNamespace = container.CreateLibraryNamespace(nameSpace);
            }

            if (IsArray(shortName))
            {
                type = CreateArray(shortName, libNamespace!, container);
            }
            else if (IsString(shortName))
            {
                type = CreateStringType(GetStringLength(shortName), libNamespace!, container);
            }
        }

        return type;
    }

    /// <summary>
    /// An array name needs the ARRAY keyword at the very start, one to three comma-separated lb..ub
    /// ranges in square brackets, and OF followed by the element type, in any letter case.
    /// </summary>
    public bool IsArray(string typeName)
    {
        return arrayExpression.IsMatch(typeName);
    }

    public static bool IsPlcArray(string typeName)
    {
        return plcArrayExpression.IsMatch(typeName);
    }

    public bool IsString(string typeName)
    {
        return stringExpression.IsMatch(typeName);
    }

    public static bool IsPlcTypeString(string typeName)
    {
        return plcStringExpression.IsMatch(typeName);
    }

    /// <summary>
    /// Matches 'POINTER TO &lt;type&gt;' in any case, with optional leading blanks, and returns the
    /// text after TO, so 'POINTER TO INT' gives 'INT'. The pattern is not anchored, so a name
    /// containing POINTER TO further in, such as an array of pointers, matches as well. On failure
    /// pointerType is left null.
    /// </summary>
    public bool IsPointer(string typeName, [NotNullWhen(true)] out string pointerType)
    {
        bool isPointer = false;
        Match match = pointerExpression.Match(typeName);
        pointerType = null;
        if (match.Success)
        {
            isPointer = true;
            Group grp = match.Groups["pointerType"];
            pointerType = grp.Captures[0].Value;
        }
        return isPointer;
    }

    public bool IsPointer(string typeName)
    {
        var pointerType = default(string);
        return IsPointer(typeName, out pointerType);
    }

    /// <summary>
    /// Both alternatives of the string pattern fill the group named dimensions, and its first
    /// capture is parsed as the length. The search is not anchored, so the first STRING(n) or
    /// STRING[n] anywhere in the name supplies the number. A name that does not match throws
    /// ErrorException instead of returning a default length.
    /// </summary>
    protected int GetStringLength(Regex regularEx, string typeName)
    {
        // check args
        if (regularEx == null)
        {
            throw new ArgumentNullException(nameof(regularEx));
        }

        if (string.IsNullOrEmpty(typeName))
        {
            throw new ArgumentOutOfRangeException(nameof(typeName));
        }

        Match match = regularEx.Match(typeName);
        if (match.Success)
        {
            Group lengthGrp = match.Groups["dimensions"];

            int length = int.Parse(lengthGrp.Captures[0].Value, CultureInfo.InvariantCulture);

            return length;
        }

        throw new ErrorException("Type string is not a generic string");
    }

    public int GetStringLength(string typeName)
    {
        return GetStringLength(stringExpression, typeName);
    }

    /// <summary>
    /// Each bracketed range becomes one Dimension, numbered by its position, with element count ub
    /// - lb + 1. 'ARRAY [0..9, -5..5] OF INT' yields (index 0, lower bound 0, 10 elements) and
    /// (index 1, lower bound -5, 11 elements), with element name 'INT'. The capture collections of
    /// the repeated lb and ub groups keep one entry per range, in order.
    /// </summary>
    public bool TryGetArrayDimensions(string dataTypeName, 
        [NotNullWhen(true)] out string elementName, 
        out bool elementIsPointer, 
        [NotNullWhen(true)] out DimensionCollection dimensions
        )
    {
        // check args
        if (string.IsNullOrEmpty(dataTypeName))
        {
            throw new ArgumentOutOfRangeException(dataTypeName);
        }

        Match match = arrayExpression.Match(dataTypeName);
        elementName = null;
        dimensions = null;
        elementIsPointer = false;
        if (match.Success)
        {
            Group lowerBoundGrp = match.Groups["lb"];
            Group upperBoundGrp = match.Groups["ub"];
            Group elementTypeGrp = match.Groups["elementType"];

            int dimCount = lowerBoundGrp.Captures.Count;
            dimensions = new DimensionCollection();
            for (int dim = 0; dim < dimCount; dim++)
            {
                var lb = int.Parse(lowerBoundGrp.Captures[dim].Value, CultureInfo.InvariantCulture);
                var elements = int.Parse(upperBoundGrp.Captures[dim].Value, CultureInfo.InvariantCulture) - lb + 1;

                var dimension = new Dimension(dim, lb, elements);
                dimensions.Add(dimension);
            }

            // element type can possible be a pointer to the datatype so check it!
            if (IsPointer(elementTypeGrp.Value, out elementName!))
            {
                elementIsPointer = true;
            }
            else
            {
                elementIsPointer = false;
                elementName = elementTypeGrp.Value;
            }

            return true;
        }

        return false;
    }

    public bool TryGetInstance(string instancePathName, 
        [NotNullWhen(true)] out string instanceName, 
        [NotNullWhen(true)] out string instancePath, 
        out int[] indexes)
    {
        return tryGetInstance(instanceExpression, instancePathName, out instanceName, out instancePath, out indexes);
    }

    public static bool TryGetPlcInstance(string instancePathName,
       [NotNullWhen(true)] out string instanceName,
       [NotNullWhen(true)] out string instancePath,
       out int[] indexes)
    {
        return tryGetInstance(plcInstanceExpression, instancePathName, out instanceName, out instancePath, out indexes);
    }

    /// <summary>
    /// Shared by the instance and static variants, which differ only in the pattern passed.
    /// 'MAIN.fb.arr[1][2]' gives path 'MAIN.fb', name 'arr' and indices [1, 2], because the path
    /// group greedily runs to the last dot before the name. Without a dot the path group takes no
    /// part and its Value is an empty string; without brackets indices stays null.
    /// </summary>
    private static bool tryGetInstance(Regex expression, string instancePathName, 
        [NotNullWhen(true)] out string instanceName, 
        [NotNullWhen(true)] out string instancePath, 
        out int[] indices)
    {
        bool found = false;
        Match match = expression.Match(instancePathName);
        instanceName = null;
        instancePath = null;        
        indices = null;
        if (match.Success)
        {
            found = true;
            Group instanceGrp = match.Groups["instancePath"];
            Group nameGrp = match.Groups["instanceName"];
            Group indexGrp = match.Groups["index"];

            var count = indexGrp.Captures.Count;
            if (count > 0)
            {
                indices = new int[count];
                for (int i = 0; i < count; i++)
                {
                    indices[i] = int.Parse(indexGrp.Captures[i].Value, CultureInfo.InvariantCulture);
                }
            }

            instanceName = nameGrp.Value;
            instancePath = instanceGrp.Value;
        }

        return found;
    }

    /// <summary>
    /// Needs a word-character name followed by one to three bracketed indexes, so 'arr[3][4]' gives
    /// 'arr' and [3, 4]. Because at least one index is required, indexes is always filled when a
    /// match is found.
    /// </summary>
    public bool TryGetArrayElementInstance(string elementNameAndIndex, 
        [NotNullWhen(true)] out string elementName,
        out int[] indexes)
    {
        bool found = false;
        Match match = arrayElementExpression.Match(elementNameAndIndex);
        elementName = null;
        indexes = null;
        if (match.Success)
        {
            found = true;
            Group name = match.Groups["elementName"];
            Group indexGoup = match.Groups["index"];

            var count = indexGoup.Captures.Count;
            if (count > 0)
            {
                indexes = new int[count];
                for (int i = 0; i < count; i++)
                {
                    indexes[i] = int.Parse(indexGoup.Captures[i].Value, CultureInfo.InvariantCulture);
                }
            }

            elementName = name.Value;
        }

        return found;
}

    /// <summary>
    /// Parses the array name and builds the type in nameSpace. A name the array pattern rejects
    /// returns null without creating anything.
    /// </summary>
    public virtual ArrayType? CreateArray(string dataTypeName, INamespace nameSpace, INamespaceManager container)
    {
        ArrayType arrayType = null;                
        if ( TryGetArrayDimensions(dataTypeName, out var elementName, out var isElementPointer, out var dimensions))
        {        
           TypeInfo elementType = getArrayElementInfo(container, nameSpace, elementName, isElementPointer);

           arrayType = CreateArrayType(dimensions, elementType, nameSpace, container);            
        }

        return arrayType;
    }

    /// <summary>
    /// For a non-pointer element, an existing type found by short name in the container supplies
    /// the info through CreateTypeInfo(false). Pointer elements are never looked up. For pointers
    /// and for names with no registered type, a placeholder info is built from the namespace's root
    /// name and the element name, with an unknown bit size and the pointer flag.
    /// </summary>
    protected static TypeInfo getArrayElementInfo(IDataTypeContainer container, INamespace ns, string elementName, bool isElementPointer)
    {
        if (container == null)
        {
            throw new ArgumentNullException(nameof(container));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }
        if (string.IsNullOrEmpty(elementName))
        {
            throw new ArgumentOutOfRangeException(nameof(elementName));
        }

        TypeInfo elementType;
        DataType? baseType = null;
        if (!isElementPointer && container.TryGetShortNameType(elementName, out baseType))
        {
            elementType = baseType.CreateTypeInfo(false);
        }
        else
        {
            elementType = new TypeInfo(ns.RootNamespaceName, elementName, DataType.BITSIZE_UNKNOWN, isElementPointer, -1);
        }
        return elementType;
    }

    /// <summary>
    /// The string type is built under the namespace name 'System', with the container cast to
    /// INamespace as its owner. The container must therefore also implement INamespace, or the cast
    /// throws InvalidCastException.
    /// </summary>
    public virtual StringType CreateStringType(int length, INamespace ns, INamespaceManager container)
    {
        return new StringType(length, "System", (INamespace)container);
    }

    public virtual StringType CreateStringType(INamespace ns, INamespaceManager container)
    {

        return new StringType("System", (INamespace)container);
    }

    /// <summary>
    /// Most Create...Type methods from here on name the namespace with ns.RootNamespaceName and
    /// pass site cast to INamespace. site must therefore implement INamespace as well as
    /// INamespaceManager.
    /// </summary>
    public virtual ArrayType CreateArrayType(IList<IDimension> dimensions, TypeInfo elementTypeInfo, INamespace ns, INamespaceManager site)
    {
        // check args
        if (dimensions == null)
        {
            throw new ArgumentNullException(nameof(dimensions));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }
        if (elementTypeInfo == null)
        {
            throw new ArgumentNullException(nameof(elementTypeInfo));
        }

        return new ArrayType(ns.RootNamespaceName, dimensions, elementTypeInfo, (INamespace)site);
    }

    public virtual EnumType CreateEnumType(string typeName, TypeInfo enumBaseType, EnumFieldCollection fields, INamespace ns, INamespaceManager site)
    {
        // check args
        if (string.IsNullOrEmpty(typeName))
        {
            throw new ArgumentOutOfRangeException(nameof(typeName));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }

        EnumType e = new EnumType(typeName, ns.RootNamespaceName, enumBaseType, fields, (INamespace)site);
        return e;
    }

    public virtual StructType CreateStructType(string typeName, IEnumerable<IMember> members, INamespace ns, INamespaceManager site)
    {
        // check args
        if (string.IsNullOrEmpty(typeName))
        {
            throw new ArgumentOutOfRangeException(typeName);
        }
        if (members == null)
        {
            throw new ArgumentNullException(nameof(members));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }

        return new StructType(typeName, ns.RootNamespaceName, members, (INamespace)site);
    }

    public virtual AliasType CreateAliasType(string typeName, TypeInfo baseType, INamespace ns, INamespaceManager site)
    {
        // check args
        if (string.IsNullOrEmpty(typeName))
        {
            throw new ArgumentOutOfRangeException(nameof(typeName));
        }
        if (baseType == null)
        {
            throw new ArgumentNullException(nameof(baseType));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }

        return new AliasType(typeName, ns.RootNamespaceName, baseType, (INamespace)site);
    }

    public virtual SubRangeType CreateSubRangeType(string typeName, int lowerBound, int upperBound, TypeInfo baseType, INamespace ns, INamespaceManager site)
    {
        // check args
        if (string.IsNullOrEmpty(typeName))
        {
            throw new ArgumentOutOfRangeException(nameof(typeName));
        }
        if (baseType == null)
        {
            throw new ArgumentNullException(nameof(baseType));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }
        if (site == null)
        {
            throw new ArgumentNullException(nameof(site));
        }

        // Unlike the other Create...Type methods, this one takes the namespace name from
        // site.RootNamespaceName, and site is null-checked before use.
        return new SubRangeType(typeName, site.RootNamespaceName, lowerBound, upperBound, baseType, (INamespace)site);
    }

    public virtual PrimitiveType CreateSimpleType(string typeName, TypeInfo info, INamespace ns, INamespaceManager site)
    {
        // check args
        if (string.IsNullOrEmpty(typeName))
        {
            throw new ArgumentOutOfRangeException(nameof(typeName));
        }
        if (info == null)
        {
            throw new ArgumentNullException(nameof(info));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }

        // Only the name and bit size are taken from info, and null is passed for the remaining
        // constructor argument.
        return new PrimitiveType(DataTypeCategory.Primitive, typeName, ns.RootNamespaceName, info.BitSize, null, (INamespace)site);
    }

    public virtual PointerType CreatePointerType(string typeName, TypeInfo info, INamespace ns, INamespaceManager site)
    {
        if (string.IsNullOrEmpty(typeName))
        {
            throw new ArgumentOutOfRangeException(nameof(typeName));
        }
        if (info == null)
        {
            throw new ArgumentNullException(nameof(info));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }

        return new PointerType(typeName, ns.RootNamespaceName, info, (INamespace)site);
    }

    /// <summary>
    /// Pointer infos always produce a new PointerType named after info.Name, with no lookup. Other
    /// infos go through CreateType by name, which returns a registered type, a newly built array or
    /// string, or null.
    /// </summary>
    public DataType FromTypeInfo(TypeInfo info, INamespace ns, INamespaceManager container)
    {
        // check args
        if (info == null)
        {
            throw new ArgumentNullException(nameof(info));
        }
        if (ns == null)
        {
            throw new ArgumentNullException(nameof(ns));
        }

        if (info.IsPointer)
        {
            return CreatePointerType(info.Name, info, ns, container);
        }
        else
        {
            return CreateType(info.Name, ns, container);
        }
    }

    /// <summary>
    /// Expects the reader to be positioned on a type element and dispatches on its name, and each
    /// recognised type then reads itself from the reader. An unrecognised element is skipped whole
    /// and null is returned. MoveToContent then steps past whitespace so the reader rests on the
    /// next content node, such as the next sibling element.
    /// </summary>
    public DataType? CreateType(XmlReader reader, INamespaceManager site)
    {
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        DataType? type = null;
        switch (reader.Name)
        {
            case XML_DATATYPE_ENUM:
                type = new EnumType(reader, (INamespace)site);
                break;
            case XML_DATATYPE_ARRAY:
                type = new ArrayType(reader, (INamespace)site);
                break;
            case XML_DATATYPE_STRUCT:
                type = new StructType(reader, (INamespace)site);
                break;
            case XML_DATATYPE_ALIAS:
                type = new AliasType(reader, site);
                break;
            case XML_DATATYPE_SUBRANGE:
                type = new SubRangeType(reader, (INamespace)site);
                break;
            default:
                reader.Skip();
                break;

        }

        reader.MoveToContent();
        return type;
    }

    // plc string regex
    private static Regex plcArrayExpression = new Regex(
        @"(?<arrayType>^ARRAY\b)\s+\[(\s*(?<lb>-?\d*)\.\.\s*(?<ub>-?\d*),?){1,3}\]\s*OF\s*(?<elementType>.+$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches STRING(n) or STRING[n] in any letter case and anywhere in the name, with n captured
    /// in the group named dimensions by either alternative.
    /// </summary>
    private static Regex plcStringExpression = new Regex(
        @"(STRING\((?<dimensions>\d*)\))|(STRING\[(?<dimensions>\d*)\])",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static Regex plcPointerExpression = new Regex(
        @"\s*POINTER\s+TO\s+(?<pointerType>.+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static Regex plcInstanceExpression = new Regex(
        @"((?<instancePath>\w+.*(?=\.))\.)?(?<instanceName>\w{1,})(\[(?<index>-?\d*)\]){0,3}",
        RegexOptions.Compiled);


    private static Regex plcArrayElementExpression = new Regex(
        @"(?<elementName>\w{1,})(\[(?<index>-?\d*)\]){1,3}",
        RegexOptions.Compiled);
}
