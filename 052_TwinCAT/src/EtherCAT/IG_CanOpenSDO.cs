/*
 * Unsigned ADS index-group numbers for SDO access, the last CoE error, and SDO info lists, objects
 * and entries.
 */
namespace EtherCAT
{
    public enum IG_CanOpenSDO : uint
    {
        // ADSIGRP_IOCTL_CANOPENSDO
        SDO = 62210u,
        // ADSIGRP_IOCTL_COELASTERR
        LastError = 62211u,
        // ADSIGRP_IOCTL_SDOINFOOBJECTLIST 
        InfoList = 62460u,
        // ADSIGRP_IOCTL_SDOINFOOBJECT
        InfoObject = 62461u,
        // ADSIGRP_IOCTL_SDOINFOENTRY
        InfoEntry = 62462u
    }
}
