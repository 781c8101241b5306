/*
 * Status values, implicitly numbered from zero in declared order.
 */
namespace TwinCAT.Analytics.StorageProvider.ASP_Enum
{
  public enum SlaveStatus
  {
    unknown,
    error,
    starting,
    online,
    shuttingDown,
    offline,
    starting_withError,

    /// <summary>
    /// Data contract serialization writes this member as storage_reconnecting.
    /// </summary>
    [System.Runtime.Serialization.EnumMember(Value = "storage_reconnecting")] 
    Slavereconnecting,
  }
}
