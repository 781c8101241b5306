/*
 * Names three time units, from milliseconds down to nanoseconds.
 */
namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.ApacheIoTDB;

internal enum IoTDBTimePrecision
{
    Milliseconds,
    Microseconds,
    Nanoseconds
}
