/*
 * ADS index-group numbers for FoE file operations: open for read or write, close, read, write,
 * progress and last error. The values run in order from 62465 to 62471.
 */
namespace EtherCAT
{
    public enum IG_FOE : uint
    {
        // ADSIGRP_IOCTL_FOEFILEOPEN_RD
        FileOpenRead = 62465,
        // ADSIGRP_IOCTL_FOEFILEOPEN_WR
        FileOpenWrite = 62466,
        // ADSIGRP_IOCTL_FOEFILECLOSE 
        FileClose = 62467,
        // ADSIGRP_IOCTL_FOEFILEREAD
        FileRead = 62468,
        // ADSIGRP_IOCTL_FOEFILEWRITE
        FileWrite = 62469,
        // ADSIGRP_IOCTL_FOEPROGRESSINFO
        ProgressInfo = 62470,
        // ADSIGRP_IOCTL_FOELASTERR
        LastError = 62471,
    }
}
