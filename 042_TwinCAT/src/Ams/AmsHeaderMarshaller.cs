using System;
using System.ComponentModel;
using System.IO;
using System.Buffers.Binary;
using TwinCAT.Ads;


namespace TwinCAT.Ams;

/// <summary>
/// AmsHeaderMarshaller class.
/// </summary>
/// <seealso cref="TwinCAT.Ams" />
/// <remarks>
/// AmsHeader structure:
/// <code>
///     typedef unsigned char AmsAddrType[6];
///     typedef struct
///    {
/// 1,2,3,4,5,6 AmsAddrType target; /* ams address of the receiver */
/// 7,8      unsigned short port;   /* port of the target */
/// 1,2,3,4,5,6 AmsAddrType source; /* ams address of the sender */ 
/// 7,8      unsigned short port;   /* port of the sender */
/// 9,10     unsigned short cmdId;  /* command id */
/// 11,12    unsigned short flags;  /* state flags */
/// 13-16    unsigned long cbdata;  /* length of the data */
/// 17-20    unsigned long errCode; /* error code, return value */
/// 21-24    unsigned long hUser;   /* free user entry, returned from ads_synch calls */
///     }AmsHeader;
/// </code>
/// </remarks>
[EditorBrowsable(EditorBrowsableState.Never)]
public static class AmsHeaderMarshaller {

  #region Marshal
  /// <summary>
  /// Writes the header into data in wire order and returns the bytes written. With 8-byte addresses
  /// (6 address bytes plus a 2-byte port) that is 8+8+2+2+4+4+4 = 32, matching
  /// AmsHeader.MarshalSize.
  /// </summary>
  internal static int Marshal(Span<byte> data, AmsHeader header) {

    int offset = 0;

    // Target comes before sender on the wire. Swapping these two calls would mirror every header
    // that is sent.
    offset += AmsAddressMarshaller.Marshal(header.Target, data.Slice(offset));
    offset += AmsAddressMarshaller.Marshal(header.Sender, data.Slice(offset));

    // Numeric fields are always little-endian, whatever the host byte order is.
    BinaryPrimitives.TryWriteUInt16LittleEndian(data.Slice(offset), header.CommandId);
    offset += 2;

    // Cast the flags enum value to an ushort value
    BinaryPrimitives.TryWriteUInt16LittleEndian(data.Slice(offset), (ushort)(header.StateFlags));
    offset += 2;

    BinaryPrimitives.TryWriteUInt32LittleEndian(data.Slice(offset), header.CbData);
    offset += 4;
    BinaryPrimitives.TryWriteUInt32LittleEndian(data.Slice(offset), header.ErrCode);
    offset += 4;
    BinaryPrimitives.TryWriteUInt32LittleEndian(data.Slice(offset), header.HUser);
    offset += 4;
    return offset;
  }
  #endregion

  #region Static Methods
  /// <summary>
  /// Return the marshal size of the header.
  /// </summary>
  public static int MarshalSize() => AmsHeader.MarshalSize;
  #endregion

  #region UnMarshal
  /// <summary>
  /// Unmarshals the specified reader.
  /// </summary>
  /// <param name="reader">The reader.</param>
  /// <param name="header">The header.</param>
  /// <returns>System.Int32.</returns>
  public static int Unmarshal(BinaryReader reader, out AmsHeader header) {

    // BinaryReader reads little-endian, so this matches Marshal. A short stream throws
    // EndOfStreamException and leaves header unassigned.
    AmsAddressMarshaller.Unmarshal(reader, out AmsAddress target);
    AmsAddressMarshaller.Unmarshal(reader, out AmsAddress sender);

    ushort commandId = reader.ReadUInt16();
    AmsStateFlags stateFlags = (AmsStateFlags)reader.ReadUInt16();
    uint cbData = reader.ReadUInt32();
    uint errCode = reader.ReadUInt32();
    uint hUser = reader.ReadUInt32();
    header = new AmsHeader(target, sender, commandId, stateFlags, cbData, errCode, hUser);
    // Reports the fixed header size rather than counting the bytes the reader consumed.
    return MarshalSize();
  }

  /// <summary>
  /// Unmarshals the specified data.
  /// </summary>
  /// <param name="data">The data.</param>
  /// <param name="header">The header.</param>
  public static int Unmarshal(byte[] data, out AmsHeader header) => Unmarshal(new ReadOnlySpan<byte>(data), out header);

  /// <summary>
  /// Unmarshals the specified PTR.
  /// </summary>
  /// <param name="ptr">The PTR.</param>
  /// <param name="header">The header.</param>
  public static unsafe int Unmarshal(nint ptr, out AmsHeader header) {

    // Views exactly 32 bytes at ptr. The caller must keep at least that much readable memory there
    // for the duration of the call.
    ReadOnlySpan<byte> span;
    unsafe {
      void* voidPtr = (void*)ptr;
      span = new ReadOnlySpan<byte>(voidPtr, AmsHeader.MarshalSize);
    }

    return Unmarshal(span, out header);
  }

  /// <summary>
  /// Unmarshals the specified memory.
  /// </summary>
  /// <param name="memory">The memory.</param>
  /// <param name="header">The header.</param>
  public static int Unmarshal(ReadOnlySpan<byte> memory, out AmsHeader header) {
    // Each address is parsed from a slice of exactly one address size. Input shorter than the
    // header throws ArgumentOutOfRangeException from Slice or from the reads below.
    int addressSize = AmsAddressMarshaller.MarshalSize;

    int offset = AmsAddressMarshaller.Unmarshal(memory.Slice(0, addressSize), out AmsAddress target);
    offset += AmsAddressMarshaller.Unmarshal(memory.Slice(offset, addressSize), out AmsAddress sender);

    ushort commandId = BinaryPrimitives.ReadUInt16LittleEndian(memory.Slice(offset));
    offset += 2;
    AmsStateFlags stateFlags = (AmsStateFlags)BinaryPrimitives.ReadUInt16LittleEndian(memory.Slice(offset));
    offset += 2;
    uint cbData = BinaryPrimitives.ReadUInt32LittleEndian(memory.Slice(offset));
    offset += 4;
    uint errCode = BinaryPrimitives.ReadUInt32LittleEndian(memory.Slice(offset));
    offset += 4;
    uint hUser = BinaryPrimitives.ReadUInt32LittleEndian(memory.Slice(offset));
    offset += 4;

    header = new AmsHeader(target, sender, commandId, stateFlags, cbData, errCode, hUser);
    // Always 32, independent of the running offset.
    return AmsHeader.MarshalSize;
  }
  #endregion UnMarshal
}
