/*
 * Three reload choices with implicit values 0, 1 and 2.
 */
namespace TwinCAT.Analytics.StorageProvider.ASP_Enum
{
  public enum ReloadType
  {
    All,
    Specific,
    HistStreamID
  }
}
