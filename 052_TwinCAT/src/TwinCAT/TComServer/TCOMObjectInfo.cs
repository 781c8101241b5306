/*
 * Parses one 176-byte TCOM object record, as read by GetTComObjectCommand, into read-only
 * properties. The layout is a 16-byte class GUID, then eight little-endian UInt32 fields, then a
 * 128-byte name field.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using TwinCAT.TypeSystem;

namespace TwinCAT.TComServer
{
    public class TCOMObjectInfo
    {
        private Guid _classId;
        private uint _oid;
        private uint _oIdParent;
        private uint _referenceCount;
        private uint _tcomState;
        private uint _timeStamp;
        private uint _oidIoCaller;
        private uint _oidCaller;
        private uint _oidAdi;
        private string _name;

        public Guid ClassId => _classId;
        public uint ObjectId => _oid;
        public uint ParentId => _oIdParent;
        public uint ReferenceCount => _referenceCount;

        public TComState State
        {
            // The raw value is cast without a check, so an unknown state keeps its number.
            get { return (TComState)_tcomState; }
        }

        public uint TimeStamp => _timeStamp;
        public uint IOCallerId => _oidIoCaller;
        public uint CallerId => _oidCaller;
        public uint AdiId => _oidAdi;
        public string Name => _name;

        internal TCOMObjectInfo(ReadOnlySpan<byte> data, Encoding encoding)
        {
            var offset = 0;
            // The GUID takes bytes 0 to 15; Guid(byte[]) reads its first three components
            // little-endian.
            this._classId = new Guid(data.Slice(0, 16).ToArray());
            offset += 16;
            // The UInt32 fields sit at offsets 16, 20, 24, 28, 32, 36, 40 and 44; each read takes
            // the first 4 bytes of the remaining span.
            this._oid = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            this._oIdParent = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            this._referenceCount = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            this._tcomState = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            this._timeStamp = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            this._oidIoCaller = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            this._oidCaller = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            this._oidAdi = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += sizeof(uint);
            // The name fills bytes 48 to 175 and is decoded with the given encoding; a span
            // shorter than 176 bytes makes this Slice throw.
            StringMarshaler strMarsh = new StringMarshaler(encoding, StringConvertMode.Compatible);
            strMarsh.Unmarshal(data.Slice(offset, 128), out this._name);
        }

        /// <summary>
        /// Must equal the bytes the constructor consumes: 16 + 8 * 4 + 128 = 176.
        /// </summary>
        public static int MarshalSize => 16 + 8 * sizeof(UInt32) + 128;
    }
}
