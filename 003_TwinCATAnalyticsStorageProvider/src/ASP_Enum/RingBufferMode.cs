namespace TwinCAT.Analytics.StorageProvider.ASP_Enum
{
    // Summary:
    //     Mode of data management in the local database.
    public enum RingBufferMode
    {
        // Summary:
        //     Ring buffer off.
        None = 0,
        // Summary:
        //     Ring buffer in time-related mode.
        TimeBased = 1,
        // Summary:
        //     Ring buffer in data-related mode.
        DataBased = 2
    }
}
