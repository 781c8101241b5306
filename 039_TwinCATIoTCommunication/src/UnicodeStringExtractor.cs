namespace TwinCAT.IoT.Communication
{
    using System.Text;
    /// <summary>
    /// Encapsulates the extraction of Unicode strings from a raw sample.
    /// </summary>
    class UnicodeStringExtractor : StringExtractor
    {
        protected override Encoding Encoding
        {
            // Encoding.Unicode is UTF-16 little-endian, two bytes per code unit.
            get { return Encoding.Unicode; }
        }
    }
}
