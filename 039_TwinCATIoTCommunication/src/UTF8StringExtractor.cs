namespace TwinCAT.IoT.Communication
{
    using System.Text;

    /// <summary>
    /// Encapsulates the extraction of UTF8 strings from a raw sample.
    /// </summary>
    class UTF8StringExtractor : StringExtractor
    {
        protected override Encoding Encoding
        {
            // UTF-8 uses one to four bytes per character, so the byte limit can be hit before the
            // character count suggests.
            get { return Encoding.UTF8; }
        }
    }
}
