using System.Text;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// A string type of fixed length: STRING(n) (one byte a character) or WSTRING(n) (UTF-16), zero terminated.
    /// </summary>
    public class StringType : DataType, IStringType
    {
        public StringType(int length, Encoding encoding)
            : base($"{(IsWide(encoding) ? "WSTRING" : "STRING")}({length})", DataTypeCategory.String, (length + 1) * (IsWide(encoding) ? 2 : 1), typeof(string))
        {
            Length = length;
            Encoding = encoding;
        }

        private static bool IsWide(Encoding encoding) => encoding is UnicodeEncoding;

        public int Length { get; }

        public Encoding Encoding { get; }

        public bool IsFixedLength => true;
    }
}
