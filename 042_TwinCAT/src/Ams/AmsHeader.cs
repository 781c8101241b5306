using System;
using System.Diagnostics;
using System.Globalization;
using System.ComponentModel;
using System.IO;
using TwinCAT.Ads;

namespace TwinCAT.Ams;

/// <summary>
/// Class AmsHeader.
/// The AmsHeader contains only information about sender, target and the data for the payload.
/// </summary>
[DebuggerDisplay("Sender = {Sender} Target = {Target} CommandId = {CommandId} cbData = { CbData } ErrorCode = { ErrCode } hUser = { HUser }")]
[EditorBrowsable(EditorBrowsableState.Never)]
public class AmsHeader {

  #region Fields
  /// <summary>
  /// The _target
  /// </summary>
  private AmsAddress _target;

  /// <summary>
  /// The _sender
  /// </summary>
  private AmsAddress _sender;

  /// <summary>
  /// The _command id
  /// </summary>
  private ushort _commandId;

  /// <summary>
  /// The _state flags
  /// </summary>
  private AmsStateFlags _stateFlags;

  /// <summary>
  /// The _cb data
  /// </summary>
  private uint _cbData;

  /// <summary>
  /// The _err code
  /// </summary>
  private uint _errCode;

  /// <summary>
  /// The _h user
  /// </summary>
  private uint _hUser;
  #endregion Fields

  #region Constructors
  /// <summary>
  /// Initializes a new instance of the <see cref="AmsHeader"/> class.
  /// </summary>
  /// <param name="target">The target.</param>
  /// <param name="sender">The sender.</param>
  /// <param name="commandId">The command id.</param>
  /// <param name="stateFlags">The state flags.</param>
  /// <param name="cbData">The cb data.</param>
  /// <param name="errCode">The err code.</param>
  /// <param name="hUser">The h user.</param>
  public AmsHeader(AmsAddress target, AmsAddress sender, ushort commandId, AmsStateFlags stateFlags,
      uint cbData, uint errCode, uint hUser) {

    _target = target;
    _sender = sender;
    _commandId = commandId;
    _stateFlags = stateFlags;
    _cbData = cbData;
    _errCode = errCode;
    _hUser = hUser;
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="AmsHeader"/> class.
  /// </summary>
  /// <param name="reader">The reader.</param>
  internal AmsHeader(BinaryReader reader) {

    // One buffer serves both the target and the sender address.
    byte[] bytes = new byte[AmsNetId.Length];
    ushort network = 0;

    // AMS 6 Bytes
    reader.Read(bytes, 0, AmsNetId.Length);

    // ADS 2 Bytes
    network = reader.ReadUInt16();

    // Each address is 6 bytes followed by a 2-byte port, read in the same order Marshal writes
    // them.
    _target = new AmsAddress(bytes, network);

    // Source
    reader.Read(bytes, 0, AmsNetId.Length);
    network = reader.ReadUInt16();
    _sender = new AmsAddress(bytes, network);

    // The remaining fields follow the same order and widths as the marshaller: 2, 2, 4, 4, 4
    // bytes.
    _commandId = reader.ReadUInt16();
    _stateFlags = (AmsStateFlags)reader.ReadUInt16();
    _cbData = reader.ReadUInt32();
    _errCode = reader.ReadUInt32();
    _hUser = reader.ReadUInt32();
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="AmsHeader" /> class.
  /// </summary>
  /// <param name="header">The header.</param>
  internal AmsHeader(AmsHeader header) {

    // Field-by-field copy, so Reverse can edit the copy without touching the request header.
    _target = header._target;

    _sender = header._sender;

    _commandId = header._commandId;
    _stateFlags = header.StateFlags;
    _cbData = header._cbData;
    _errCode = header._errCode;
    _hUser = header._hUser;
  }
  #endregion Constructors

  /// <summary>
  /// Gets the marshal size.
  /// </summary>
  /// <value>The size of the marshal.</value>
  public static int MarshalSize => 32;

  /// <summary>
  /// Dumps this instance.
  /// </summary>
  /// <returns>System.String.</returns>
  public string Dump() {

    // Request is tested first. A header whose flags are neither request nor response gets no
    // REQ/RES tag.
    if (IsRequest) {
      return string.Format(CultureInfo.CurrentCulture,
          "CMD:{0} REQ, SRC:{1}, DST:{2}, SZ:{3}, ERR:{4}", _commandId, _sender, _target, _cbData, _errCode);
    } else if (IsResponse) {
      return string.Format(CultureInfo.CurrentCulture,
          "CMD:{0} RES, SRC:{1}, DST:{2}, SZ:{3}, ERR:{4}", _commandId, _sender, _target, _cbData, _errCode);
    }
    return string.Format(CultureInfo.CurrentCulture,
        "CMD:{0}, SRC:{1}, DST:{2}, SZ:{3}, ERR:{4}", _commandId, _sender, _target, _cbData, _errCode);
  }

  /// <summary>
  /// Reverses the targets.
  /// </summary>
  private void ReverseTargets() {

    // Swaps sender and target so the reply goes back to the original sender.
    AmsAddress temp = _sender;
    _sender = _target;
    _target = temp;
  }

  /// <summary>
  /// Converts the request, which is stored in this header, to a response header.
  /// This is done by reversing the target AmsAddress and changing the state flags.
  /// </summary>
  internal AmsHeader Reverse() {

    // Only a header that is a request can be turned into a reply. Anything else throws
    // AdsException.
    if (!IsRequest) {
      throw new AdsException("No request");
    }

    // Works on a copy; the original request header keeps its addresses and flags.
    AmsHeader reverse = new AmsHeader(this);
    // The reply starts with no payload. Command id, error code and hUser carry over unchanged from
    // the request.
    reverse._cbData = 0;
    reverse.ReverseTargets();
    // Flags are replaced entirely, not combined, so any other request flag bits are dropped.
    reverse._stateFlags = AmsStateFlags.MaskAdsResponse;
    return reverse;
  }

  /// <summary>
  /// Is a request to an other runtime or device.
  /// </summary>
  public bool IsRequest => _stateFlags.HasFlag(AmsStateFlags.AdsCommand) && !StateFlags.HasFlag(AmsStateFlags.Response);

  /// <summary>
  /// Is a response from an other runtime or device..
  /// </summary>
  public bool IsResponse => (_stateFlags & AmsStateFlags.MaskAdsResponse) == AmsStateFlags.MaskAdsResponse;

  /// <summary>
  /// Return the target of the header.
  /// </summary>
  public AmsAddress Target => _target;

  /// <summary>
  /// Return the sender of the header.
  /// </summary>
  public AmsAddress Sender => _sender;

  /// <summary>
  /// The command id.
  /// </summary>
  public ushort CommandId => _commandId;

  /// <summary>
  /// The state flags.
  /// </summary>
  public AmsStateFlags StateFlags => _stateFlags;

  /// <summary>
  /// The size of the data in bytes.
  /// </summary>
  public uint CbData {
    get => _cbData;
    // Internal setter so AmsErrorResponse can clear the payload size after the header is built.
    internal set => _cbData = value;
  }

  /// <summary>
  /// The error code.
  /// </summary>
  public uint ErrCode {
    get => _errCode;
    // Internal setter so AmsErrorResponse can store its error code in an existing header.
    internal set => _errCode = value;
  }

  /// <summary>
  /// The reserved user handle.
  /// </summary>
  public uint HUser => _hUser;
}
