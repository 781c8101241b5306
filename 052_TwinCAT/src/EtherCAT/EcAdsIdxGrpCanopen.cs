/*
 * ADS index groups for CoE SDO access and its last-error query.
 */
namespace EtherCAT
{
    enum EcAdsIdxGrpCanopen : int
    {
        Sdo = 0xF302,
        SdoLasterror = 0xF303
    }
}
