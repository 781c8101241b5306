/*
 * Splits a find response into a 4-byte search handle followed by one WIN32_FIND_DATA record,
 * decoded with the given encoding.
 */
using System;
using System.Text;

namespace TwinCAT.SystemService.IO
{
    internal class AdsFindData
    {
        private UInt32 handle;
        private WIN32_FIND_DATA findData;
        public UInt32 Handle => this.handle;
        public WIN32_FIND_DATA FindFileData => this.findData;

        internal AdsFindData(byte[] span, System.Text.Encoding?encoding)
        {
            int offset = 0;
            this.handle = BitConverter.ToUInt32(span, offset);
            offset += 4;
            this.findData = new WIN32_FIND_DATA(span, offset, encoding);
        }

        /// <summary>
        /// Adds 4 bytes beyond the handle and the find record; the constructor does not read them.
        /// </summary>
        internal static int MarshalSize => (4 + WIN32_FIND_DATA.MarshalSize + 4);

    }
}
