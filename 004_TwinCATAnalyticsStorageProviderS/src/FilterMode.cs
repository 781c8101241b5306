/*
 * Filter levels numbered 0 to 3; None is the default zero.
 */
namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public enum FilterMode
    {
        None = 0,
        System = 1,
        Layout = 2,
        Record = 3,
    }
}
