/*
 * Holds a named area addressed by ADS index group and index offset, together with its size; all
 * values are fixed at construction.
 */
using System;

namespace TwinCAT.Ads.Server.TypeSystem
{
    public class DataArea
    {
        private string _name;
        private uint _indexGroup;
        private uint _indexOffset;
        private uint _size;

        public string Name
        {
            get { return _name; }
        }
        public uint IndexGroup
        {
            get { return _indexGroup; }
        }
        public uint IndexOffset
        {
            get { return _indexOffset; }
        }
        public uint Size
        {
            get { return _size; }
        }

        public DataArea(string name, uint indexGroup, uint indexOffset, uint size)
        {
            // Rejects null and empty names; the numbers are stored unchecked, so a zero size is
            // accepted.
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");

            _name = name;
            _indexGroup = indexGroup;
            _indexOffset = indexOffset;
            _size = size;
        }
    }
}
