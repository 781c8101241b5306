/*
 * Converts the engine's EAlyDataType codes to and from TwinCAT type names, .NET type names, ADS
 * type GUIDs and byte sizes. It also builds the type declarations and RPC symbol names that expose
 * images over ADS. A string type is packed into one enum value: the low five bits carry the string
 * tag and the higher bits carry the length. StringDataTypeWithLength, ToTcTypeName, Stringlength,
 * ExtractLengthFromStringType and IsStringDataType therefore all rely on the same layout. Callers
 * pair an image alias type with the symbol name built from the same byteSize. ImageDataContainer
 * holds image bytes and raises an event when the array is replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT.Measurement.Engine
{
    public struct ArrayType
    {
        public EAlyDataType BaseType;
        public int ArrayLength;
        public ArrayType(EAlyDataType baseType, int arrayLength)
        {
            BaseType = baseType;
            ArrayLength = arrayLength;
        }
    }
    public static class EAlyDataTypeConverter
    {
        /// <summary>
        /// Upper-case because FromDotNetTypeName upper-cases the name before removing this prefix.
        /// </summary>
        private const string TYPE_SYSTEM_PREFIX = "SYSTEM.";
        /// <summary>
        /// Values below 16 return the enum member name, such as "BOOL_", which FromTcTypeName
        /// accepts back because it trims trailing underscores; every larger value is treated as a
        /// packed string type.
        /// </summary>
        public static string ToTcTypeName(this EAlyDataType alyDataType)
        {
            if ((ushort)alyDataType < 16)
            {
                return alyDataType.ToString();
            }
            else
            {
                // Example: the packed value 2576 shifted right by 5 gives 80, so the result is
                // "STRING(80)".
                ushort value = (ushort)((ushort)alyDataType >> 5);//Strip lower 5 bits
                return $"STRING({value})";
            }
        }

        /// <summary>
        /// Returns ushort.MaxValue for values below 16 instead of a length; GetTypeSize relies on
        /// this result for its default case.
        /// </summary>
        public static ushort Stringlength(this EAlyDataType alyDataType)
        {
            if ((ushort)alyDataType < 16)
            {
                return ushort.MaxValue;
            }
            else
            {
                return (ushort)((ushort)alyDataType >> 5);//Strip lower 5 bits
            }
        }

        public static bool IsDynamicSizeInputType(string tcTypeName)
        {
            // True for every name that FromTcTypeName maps to IMAGEDATA_, including TiffImage and
            // ByteImage aliases caught in its default branch.
            return FromTcTypeName(tcTypeName) == EAlyDataType.IMAGEDATA_;
        }

        /// <summary>
        /// Determines if a type name is an ADS image type
        /// </summary>
        public static bool IsAdsImageType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return false;

            // A prefix test, so sized aliases such as "TiffImage112" also match, in any letter
            // case.
            return typeName.StartsWith("TiffImage", StringComparison.OrdinalIgnoreCase) ||
                typeName.StartsWith("ByteImage", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Declare TiffImage anonymous type alias as ARRAY [1..12 + byteSize] OF BYTE;
        /// </summary>
        public static string CreateTiffImageAliasType(ulong byteSize, out string description)
        {
            // Example: a byteSize of 100 gives a packet of 112 bytes and the type name
            // "TiffImage112".
            return CreateAnonymousBytesType(packetSize: (12u + byteSize), aliasPrefix: "TiffImage", out description);
        }

        public static string BuildTiffImageSymbolName(string symbolName, ulong byteSize)
        {
            return BuildRPCCallSymbolName(symbolName,
                                          "ITcVnTiffExportNotification",
                                          "GetTiffImageRpcUnlocked",
                                          byteSize);
        }

        public static string BuildBitmapImageSymbolName(string symbolName, ulong byteSize)
        {
            // The sixteen zeros are appended straight after the size hex, inside the same
            // parentheses.
            return BuildRPCCallSymbolName(symbolName,
                                         "ITcVnBitmapExportNotification",
                                         "GetBitmapImageRpcUnlocked",
                                         byteSize,
                                         additionalParams: "0000000000000000");
        }

        /// <summary>
        /// Builds AlyTest ADS type string.
        /// </summary>
        /// <example>
        /// symbolName: "GEV Camera.FormatConverter#<<ITcVnTiffExportNotification>>GetTiffImageRpcUnlocked(000C000000000000)#GetTimestamp"
        /// </example>
        /// <param name="symbolName">Name of the launcher</param>
        /// <param name="interfaceName">Name of the interface</param>
        /// <param name="mathodName">Name of the method</param>
        /// <param name="byteSize">The byte size of the image to return</param>
        /// <param name="compareMethod">Name of the method used to determine if the packet should be send (e.g.g GetTimestamp)</param>
        public static string BuildRPCCallSymbolName(string symbolName, string interfaceName, string mathodName, ulong byteSize, string compareMethod = "GetTimestamp", string additionalParams = "")
        {
            // Example: symbolName "Cam", byteSize 12 and the TIFF names give
            // "Cam#<<ITcVnTiffExportNotification>>GetTiffImageRpcUnlocked(0c00000000000000)#GetTimestamp".
            string byteSizeBigEndian = ConvertToHexLittleEndian(byteSize);

            return $"{symbolName}#<<{interfaceName}>>{mathodName}({byteSizeBigEndian}{additionalParams})#{compareMethod}";
        }

        public static string ConvertToHexLittleEndian(ulong value)
        {
            // BitConverter follows the host byte order, so on little-endian hosts the least
            // significant byte comes first. Each byte becomes two lower-case hex digits, giving 16
            // characters; 0x1234 becomes "3412000000000000".
            byte[] bytesCbBuffer = BitConverter.GetBytes(value);
            return $"{bytesCbBuffer[0]:x2}{bytesCbBuffer[1]:x2}{bytesCbBuffer[2]:x2}{bytesCbBuffer[3]:x2}" +
                                             $"{bytesCbBuffer[4]:x2}{bytesCbBuffer[5]:x2}{bytesCbBuffer[6]:x2}{bytesCbBuffer[7]:x2}";
        }

        /// <summary>
        /// Declare ByteImage anonymous type alias as ARRAY [1..20 + byteSize] OF BYTE;
        /// </summary>
        public static string CreateBitmapImageAliasType(ulong byteSize, out string description)
        {
            // Example: a byteSize of 100 gives 12 + 100 + 4 + 4 = 120 bytes and the type name
            // "ByteImage120".
            return CreateAnonymousBytesType(packetSize: (12u + byteSize + 4u + 4u), aliasPrefix: "ByteImage", out description);
        }

        private static string CreateAnonymousBytesType(ulong packetSize, string aliasPrefix, out string description)
        {
            // The description declares three types: the alias over the byte array, the array
            // itself with lower bound 1, and BYTE. Each bit size is packetSize * 8, so 112 bytes
            // gives 896.
            description = $"<DataTypes>\n" +
                        $"\t<DataType>\n" +
                            $"\t\t<Name>{aliasPrefix}{packetSize}</Name>\n" +
                            $"\t\t<BitSize>{packetSize * 8}</BitSize>\n" +
                            $"\t\t<BaseType>ARRAY [1..{packetSize}] OF BYTE</BaseType>\n" +
                        $"\t</DataType>\n" +
                        $"\t<DataType>\n" +
                            $"\t\t<Name>ARRAY [1..{packetSize}] OF BYTE</Name>\n" +
                            $"\t\t<BitSize>{packetSize * 8}</BitSize>\n" +
                            $"\t\t<BaseType>BYTE</BaseType>\n" +
                            $"\t\t<ArrayInfo>\n" +
                                $"\t\t\t<LBound>1</LBound>\n" +
                                $"\t\t\t<Elements>{packetSize}</Elements>\n" +
                            $"\t\t</ArrayInfo>\n" +
                        $"\t</DataType>\n" +
                        $"\t<DataType>\n" +
                            $"\t\t<Name>BYTE</Name>\n" +
                            $"\t\t<BitSize>8</BitSize>\n" +
                            $"\t\t<BaseType GUID=\"FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF\" />\n" +
                        $"\t</DataType>\n" +
                        $"</DataTypes>";

            // This is the same text as the first declared Name, so the returned type name always
            // matches the description.
            return $"{aliasPrefix}{packetSize}";
        }

        public static EAlyDataType FromTcTypeName(string typeName)
        {
            // Trimming lets enum member names such as "LREAL_" map back to themselves; a null
            // typeName throws here.
            typeName = typeName.TrimEnd('_');

            // The cases compare the upper-cased name, but the STRING guard below tests the
            // unconverted name, so "string(10)" falls through to the default branch.
            switch (typeName.ToUpper())
            {
                case "BOOL":
                    return EAlyDataType.BOOL_;
                case "BYTE":
                    return EAlyDataType.BYTE_;
                case "WORD":
                    return EAlyDataType.WORD_;
                case "DWORD":
                    return EAlyDataType.DWORD_;
                case "SINT":
                    return EAlyDataType.SINT_;
                case "USINT":
                    return EAlyDataType.USINT_;
                case "INT":
                    return EAlyDataType.INT_;
                case "UINT":
                    return EAlyDataType.UINT_;
                case "DINT":
                    return EAlyDataType.DINT_;

                // TIME is mapped to UDINT_ and LTIME to LINT_, the integer types of the same
                // width.
                case "TIME":
                case "UDINT":
                    return EAlyDataType.UDINT_;
                case "LINT":
                case "LTIME":
                    return EAlyDataType.LINT_;
                case "ULINT":
                    return EAlyDataType.ULINT_;
                case "REAL":
                    return EAlyDataType.REAL_;
                case "LREAL":
                    return EAlyDataType.LREAL_;
                case "LWORD":
                    return EAlyDataType.LWORD_;
                //These are compatibility issues with TC2
                case "ITCVNIMAGE":
                case "ITCALYVNIMAGE":
                    return EAlyDataType.IMAGE_;
                case "DATABUFFERIMAGE":
                case "GEVTIFFIMAGE":
                case "POINTER TO IMAGE":
                case "GEVIMAGEOBJECT":
                    return EAlyDataType.IMAGEDATA_;
                case "BIT":
                    return EAlyDataType.BIT_;
                case "ITCVNCONTAINER":
                    return EAlyDataType.VNCONTAINER_;
                case string _ when typeName.StartsWith("STRING"):
                    // Substring(6) removes "STRING" and the trim removes the brackets, so
                    // "STRING(80)" gives 80; "STRING" alone or a non-numeric length falls back to
                    // 255.
                    if (!ushort.TryParse(typeName.Substring(6).Trim('_', '(', ')'), out ushort stringlength))
                    {
                        stringlength = 255;
                    }
                    return StringDataTypeWithLength(stringlength);
                default:
                    // Image alias names such as "ByteImage120" are recognised here; any other
                    // unknown name yields NotInitialized.
                    if (IsAdsImageType(typeName))
                        return EAlyDataType.IMAGEDATA_;
                    else
                        return EAlyDataType.NotInitialized;
            }
        }

        public static EAlyDataType StringDataTypeWithLength(ushort length)
        {
            // Example: length 80 gives (80 << 5) | 0x10 = 2576. The readers cast to ushort, so
            // only lengths up to 2047 come back unchanged.
            return (EAlyDataType)((length << 5) | 0x0010); //5 bits for EAlyDataType Encoding (0x0010) and the rest for length
        }

        public static uint ExtractLengthFromStringType(EAlyDataType dataType)
        {
            return (uint)((ushort)dataType >> 5);
        }

        public static bool IsStringDataType(this EAlyDataType dataType)
        {
            // Masking with 0x1F keeps only the tag bits, so a string of any length passes the
            // test.
            var lowerBitsDataType = ExtractLowerBitsOfDataType(dataType);
            return EAlyDataType.STRING_ == lowerBitsDataType;
        }
        private static EAlyDataType ExtractLowerBitsOfDataType(EAlyDataType dataType)
        {
            return (EAlyDataType)((ushort)dataType & 0x1F);
        }

        internal static EAlyDataType FromDotNetTypeName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
                return EAlyDataType.NotInitialized;

            string upperTypeName = typeName.ToUpper();
            // Replace removes every occurrence, so "System.Int32" becomes "INT32" and maps to
            // DINT_.
            if (upperTypeName.Contains(TYPE_SYSTEM_PREFIX))
            {
                upperTypeName = upperTypeName.Replace(TYPE_SYSTEM_PREFIX, "");
            }

            // These are .NET widths, so "UINT" maps to DWORD_ here but to UINT_ in FromTcTypeName;
            // names not listed, such as "STRING", give NotInitialized.
            switch (upperTypeName)
            {
                case "BOOL":
                case "BOOLEAN":
                    return EAlyDataType.BOOL_;
                case "BYTE":
                    return EAlyDataType.BYTE_;
                case "UINT16":
                case "USHORT":
                    return EAlyDataType.WORD_;
                case "UINT":
                case "UINT32":
                    return EAlyDataType.DWORD_;
                case "INT16":
                case "SHORT":
                    return EAlyDataType.INT_;
                case "INT32":
                case "INT":
                    return EAlyDataType.DINT_;
                case "UINT64":
                case "ULONG":
                    return EAlyDataType.ULINT_;
                case "LWORD":
                    return EAlyDataType.LWORD_;
                case "LONG":
                case "INT64":
                    return EAlyDataType.LINT_;
                case "SINGLE":
                case "REAL32":
                case "FLOAT":
                    return EAlyDataType.REAL_;
                case "REAL64":
                case "DOUBLE":
                    return EAlyDataType.LREAL_;
                default:
                    return EAlyDataType.NotInitialized;
            }
        }


        internal static EAlyDataType FromDynamicStringValue(string value)
        {
            ushort result = 0;
            // A failed parse leaves result at 0, so non-numeric text yields the enum value 0.
            ushort.TryParse(value, out result);
            return (EAlyDataType)result;
        }

        /// <summary>
        /// Computed once when the class is initialised; it holds the name of every
        /// SupportedStaticInputType member.
        /// </summary>
        public static readonly ReadOnlyCollection<string> SUPPORTED_STATICINPUT_TYPES =
            ((SupportedStaticInputType[])Enum.GetValues(typeof(SupportedStaticInputType))).Cast<object>().Select(x => x.ToString()).ToList().AsReadOnly();

        /// <summary>Convert EAlyDataType to PLC-Type</summary>
        /// <param name="type">Data type to convert</param>
        /// <returns>PLC-type as GUID</returns>
        public static Guid ToAdsTypeGuid(EAlyDataType type)
        {
            // Only fixed-size scalar types have a GUID; strings, images, containers and
            // NotInitialized return Guid.Empty.
            switch (type)
            {
                case EAlyDataType.BIT_: return new Guid("18071995-0000-0000-0000-000000000010");
                case EAlyDataType.BOOL_: return new Guid("18071995-0000-0000-0000-000000000030");
                case EAlyDataType.BYTE_: return new Guid("18071995-0000-0000-0000-000000000001");
                case EAlyDataType.WORD_: return new Guid("18071995-0000-0000-0000-000000000004");
                case EAlyDataType.DWORD_: return new Guid("18071995-0000-0000-0000-000000000007");
                case EAlyDataType.SINT_: return new Guid("18071995-0000-0000-0000-000000000003");
                case EAlyDataType.USINT_: return new Guid("18071995-0000-0000-0000-000000000002");
                case EAlyDataType.INT_: return new Guid("18071995-0000-0000-0000-000000000006");
                case EAlyDataType.UINT_: return new Guid("18071995-0000-0000-0000-000000000005");
                case EAlyDataType.DINT_: return new Guid("18071995-0000-0000-0000-000000000009");
                case EAlyDataType.UDINT_: return new Guid("18071995-0000-0000-0000-000000000008");
                case EAlyDataType.LINT_: return new Guid("18071995-0000-0000-0000-00000000000C");
                case EAlyDataType.ULINT_: return new Guid("18071995-0000-0000-0000-00000000000B");
                case EAlyDataType.REAL_: return new Guid("18071995-0000-0000-0000-00000000000D");
                case EAlyDataType.LREAL_: return new Guid("18071995-0000-0000-0000-00000000000E");
                case EAlyDataType.LWORD_: return new Guid("18071995-0000-0000-0000-00000000000A");
                default: return new Guid();

            }
        }

        internal static long GetTypeSize(EAlyDataType type)
        {
            switch (type)
            {
                // 1 Byte
                case EAlyDataType.BOOL_:
                case EAlyDataType.BYTE_:
                case EAlyDataType.SINT_:
                case EAlyDataType.USINT_:
                case EAlyDataType.BIT_:
                    return 1;

                // 2 Bytes
                case EAlyDataType.WORD_:
                case EAlyDataType.INT_:
                case EAlyDataType.UINT_:
                    return 2;

                // 4 Bytes
                case EAlyDataType.DWORD_:
                case EAlyDataType.DINT_:
                case EAlyDataType.UDINT_:
                case EAlyDataType.REAL_:
                    return 4;

                // 8 Bytes
                case EAlyDataType.LINT_:
                case EAlyDataType.ULINT_:
                case EAlyDataType.LREAL_:
                case EAlyDataType.LWORD_:
                    return 8;

                // not implemented
                case EAlyDataType.NotInitialized:
                    return 0;

                // Size of string can vary depending on variable name.
                default:
                    // Packed string types take their encoded length plus one byte, so STRING(80)
                    // gives 81.
                    return Stringlength(type) + 1;
            }
        }

        internal static string DatatTypeFromDataValue(string dataValue)
        {
            // The order matters: "42" parses as long and becomes "LINT_" before the double test.
            // "4.2" becomes "LREAL_", depending on the current culture's decimal separator.
            // Anything else becomes "STRING_".
            if (long.TryParse(dataValue, out _))
                return "LINT_";

            if (double.TryParse(dataValue, out _))
                return "LREAL_";

            return "STRING_";
        }

        public static bool IsAnalyticsVarType(this EAlyDataType type)
        {
            // Accepts every fixed-size scalar type and strings of any length; image, container and
            // NotInitialized values return false.
            if (
                type == EAlyDataType.BIT_ ||
                type == EAlyDataType.BYTE_ ||
                type == EAlyDataType.WORD_ ||
                type == EAlyDataType.DWORD_ ||
                type == EAlyDataType.SINT_ ||
                type == EAlyDataType.USINT_ ||
                type == EAlyDataType.INT_ ||
                type == EAlyDataType.UINT_ ||
                type == EAlyDataType.DINT_ ||
                type == EAlyDataType.UDINT_ ||
                type == EAlyDataType.LINT_ ||
                type == EAlyDataType.ULINT_ ||
                type == EAlyDataType.REAL_ ||
                type == EAlyDataType.LREAL_ ||
                type == EAlyDataType.BOOL_ ||
                type == EAlyDataType.LWORD_ ||
                type.IsStringDataType())
                return true;

            return false;
        }
    }

    /// <summary>
    /// Toplevel container that holds byte array.
    /// It notify all listeners on byte array change.
    /// </summary>
    public class ImageDataContainer
    {
        public ImageDataContainer(byte[] imageBytes)
        {
            // Goes through the setter, but no handler can be attached yet, so no event reaches
            // anyone.
            ImageBytes = imageBytes;
        }

        private byte[] _ImageBytes;
        public byte[] ImageBytes
        {
            get => _ImageBytes;
            set
            {
                // Compares references: assigning the same array again raises nothing, and neither
                // does changing its contents in place.
                if (_ImageBytes != value)
                {
                    _ImageBytes = value;
                    OnImageBytesChanged();
                }
            }
        }
        public event EventHandler ImageBytesChanged;
        private void OnImageBytesChanged()
        {
            ImageBytesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
