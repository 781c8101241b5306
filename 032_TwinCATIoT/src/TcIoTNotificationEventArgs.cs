using System;
using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT
{
  public class TcIoTNotificationEventArgs : EventArgs, ITcIoTNotificationEventArgs
  {

    public TcIoTNotificationEventArgs(string notifi, byte[] data)
    {
      this.Notification = notifi;
      this.Data = data;
      // True for null or zero length, otherwise false. Data keeps the array as given, not a copy.
      if (data == null || data.Length == 0)
      {
        this.EmptyData = true; //von außen abfragen.
      }
    }

    /// <summary>Publishes notification for the subscription.
    /// </summary>
    public string Notification { get; }

    /// <summary>... of the publishen data
    /// </summary>
    public byte[] Data { get; }

    /// <summary>
    /// Can be use to identificate if the data is emtpy.
    /// </summary>
    public Boolean EmptyData { get; }
  }
}
