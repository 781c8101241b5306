/*
 * ADS index groups for FoE file open, read, write, close, progress and error queries.
 */
namespace EtherCAT
{
    enum EcAdsIdxGrpFoe : int
    {
        FOpenRead = 0xF401,
        FOpenWrite = 0xF402,
        FClose = 0xF403,
        FRead = 0xF404,
        FWrite = 0xF405,
        ProgressInfo = 0xF406,
        Lasterror = 0xF407
    }
}
