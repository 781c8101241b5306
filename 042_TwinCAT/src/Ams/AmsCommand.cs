using System;
using System.Diagnostics;
using System.Globalization;

namespace TwinCAT.Ams;
/// <summary>
/// Class AmsCommand.
/// </summary>
[DebuggerDisplay("CommandId = {Header.CommandId}, IsRequest = {IsRequest} Sender = {Header.Sender} Target = {Header.Target} cbData = { Header.CbData } StateFlags = {Header.StateFlags} ErrorCode = { Header.ErrCode } hUser = { Header.HUser }")]
public class AmsCommand {
  #region Fields
  /// <summary>
  /// The ams header
  /// </summary>
  protected AmsHeader amsHeader;

  /// <summary>
  /// Payload. Its length must equal Header.CbData when the public constructor runs.
  /// </summary>
  private ReadOnlyMemory<byte> _data;
  #endregion Fields

  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="AmsCommand"/> class.
  /// </summary>
  /// <param name="amsHeader">The header.</param>
  /// <param name="data">The data.</param>
  /// <exception cref="ArgumentNullException">amsHeader</exception>
  /// <exception cref="ArgumentOutOfRangeException">data;Invalid DataSize in AmsHeader!</exception>
  public AmsCommand(AmsHeader amsHeader, ReadOnlyMemory<byte> data) {

    if (amsHeader == null) {
      throw new ArgumentNullException(nameof(amsHeader));
    }

    // Both sides are widened to ulong so the uint size and the int length compare without sign
    // issues. For example, CbData 4 with a 3-byte payload throws.
    if (amsHeader.CbData != (ulong)data.Length) {
      throw new ArgumentOutOfRangeException(nameof(data), "Invalid DataSize in AmsHeader!");
    }

    // Stores the header object itself, so later changes to it through Header are seen here and are
    // not re-checked against Data.
    this.amsHeader = amsHeader;
    _data = data;
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="AmsCommand"/> class.
  /// </summary>
  protected AmsCommand() {
  }
  #endregion Constructors

  /// <summary>
  /// Is a request to an other runtime or device.
  /// </summary>
  public bool IsRequest => Header.IsRequest;

  /// <summary>
  /// Is a response from an other runtime or device..
  /// </summary>
  public bool IsResponse => Header.IsResponse;

  /// <summary>
  /// The ams packet header.
  /// </summary>
  public AmsHeader Header {
    get {
      return amsHeader;
    }
    // Replacing the header does not re-check its CbData against Data.
    set {
      amsHeader = value;
    }
  }

  /// <summary>
  /// The data.
  /// </summary>
  public ReadOnlyMemory<byte> Data => _data;

  #region Create Methods
  /// <summary>
  /// Dumps the specified instance.
  /// </summary>
  /// <returns>System.String.</returns>
  public virtual string Dump() {

    // Every header that is not a request is printed as RES. Target is shown on the left, so the
    // arrow points back to the original requester.
    if (amsHeader.IsRequest) {
      return string.Format(CultureInfo.CurrentCulture,
          "{0} --> {1}, Cmd:{2} REQ, State:{3}, Err:{4:x}, User:{5}, Bytes:{6}",
          amsHeader.Sender, amsHeader.Target, amsHeader.CommandId, amsHeader.StateFlags, amsHeader.ErrCode, amsHeader.HUser, amsHeader.CbData);
    }
    return string.Format(CultureInfo.CurrentCulture,
        "{0} <-- {1}, Cmd: {2} RES, State:{3}, Err:{4:x}, User:{5}, Bytes:{6}",
        amsHeader.Target, amsHeader.Sender, amsHeader.CommandId, amsHeader.StateFlags, amsHeader.ErrCode, amsHeader.HUser, amsHeader.CbData);
  }
  #endregion
}
