namespace TwinCAT.Ads
{
    /// <summary>
    /// ADS base data type ids (as they appear in the uploaded data type and symbol entries).
    /// </summary>
    public enum AdsDataTypeId
    {
        ADST_VOID = 0,
        ADST_INT16 = 2,
        ADST_INT32 = 3,
        ADST_REAL32 = 4,
        ADST_REAL64 = 5,
        ADST_INT8 = 16,
        ADST_UINT8 = 17,
        ADST_UINT16 = 18,
        ADST_UINT32 = 19,
        ADST_INT64 = 20,
        ADST_UINT64 = 21,
        ADST_STRING = 30,
        ADST_WSTRING = 31,
        ADST_REAL80 = 32,
        ADST_BIT = 33,
        ADST_BIGTYPE = 65,
        ADST_MAXTYPES = 67,
    }
}
