using System;
using System.Globalization;
using TwinCAT.Ads;


namespace TwinCAT.Ams;


/// <summary>
/// AmsErrorResponse creates error ams packets.
/// </summary>
public class AmsErrorResponse : AmsCommand {

  #region Constructor
  /// <summary>
  /// Initializes a new instance of the <see cref="AmsErrorResponse"/> class.
  /// </summary>
  /// <param name="request">The request.</param>
  /// <param name="error">The error.</param>
  /// <exception cref="ArgumentNullException">request</exception>
  public AmsErrorResponse(AmsHeader request, AdsErrorCode error) :
      this(request, error, true) {

    // Runs after the chained constructor, which with reverse true has already thrown for a null or
    // non-request header.
    if (!request.IsRequest) {
      throw new ArgumentOutOfRangeException(nameof(request));
    }
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="AmsErrorResponse" /> class.
  /// </summary>
  /// <param name="header">The error header.</param>
  /// <param name="error">The error.</param>
  /// <param name="reverse">if set to <c>true</c> [reverse].</param>
  /// <exception cref="ArgumentOutOfRangeException">errorHeader</exception>
  public AmsErrorResponse(AmsHeader header, AdsErrorCode error, bool reverse) {

    // The base is built through its protected constructor, so amsHeader must be assigned below and
    // Data stays empty.
    if (header == null) {
      throw new ArgumentNullException(nameof(header));
    }

    if (reverse) {
      if (!header.IsRequest) {
        throw new ArgumentOutOfRangeException(nameof(header));
      }
      // Reverse returns a new header; the caller's request is left unchanged.
      amsHeader = header.Reverse();
    } else {
      // Without reverse, the caller's own header object is modified by the two assignments below.
      amsHeader = header;
    }

    // Error replies never carry a payload. CbData 0 matches the empty Data.
    amsHeader.CbData = 0;
    // The error is stored as its raw uint value; Dump casts it back to AdsErrorCode.
    amsHeader.ErrCode = (uint)error;
  }
  #endregion

  /// <summary>
  /// Dumps the specified instance.
  /// </summary>
  /// <returns>System.String.</returns>
  public override string Dump() => string.Format(CultureInfo.CurrentCulture,
        "Error: {0}, {1} <-- {2}, Cmd: {3} RES, State:{4}, User:{5}, Bytes:{6}",
        (AdsErrorCode)amsHeader.ErrCode, amsHeader.Target, amsHeader.Sender, amsHeader.CommandId, amsHeader.StateFlags, amsHeader.HUser, amsHeader.CbData);
}
