/*
 * Six recording modes with explicit values zero to five, Undefined last.
 */
namespace TwinCAT.Analytics.StorageProvider.ASP_Enum
{
  public enum RecordMode
  {
    Start = 0,
    Stop = 1,
    AutoStart=2,
    AutoStartCancel=3,
    Update=4,
    Undefined=5
  }
}
