namespace EtherCAT
{

   /// <summary>
   /// Marked as flags, but the members are index groups and offsets; combining them yields
   /// meaningless values unless an offset is added to a group deliberately.
   /// </summary>
   [System.Flags()]
    public enum IO_CoESDO : uint
    {
        /// <summary>
        /// 270008320 is 0x10180000.
        /// </summary>
        Identity = 270008320, // ADSIGRP_IOCTLCOE_IDENTITY

        /// <summary>
        /// ADSIOFFS_IOCTLCOE_INPUTDATA
        /// </summary>
        SlaveInputDataStart = 1610612736u, // ADSIGRP_IOCTLCOE_INPUTDATA
        /// <summary>
        /// ADSIOFFS_IOCTLCOE_OUTPUTDATA
        /// </summary>
        SlaveOutputDataStart = 1879048192u, // ADSIGRP_IOCTLCOE_OUTPUTDATA
        /// <summary>
        /// ADSIOFFS_IOCTLCOE_CONFIGDATA
        /// </summary>
        SlaveConfigDataStart = 2147483648u, // ADSIGRP_IOCTLCOE_CONFIGDATA
        /// <summary>
        /// ADSIOFFS_IOCTLCOE_INFODATA
        /// </summary>
        SlaveInfoDataStart = 2415919104u, // ADSIGRP_IOCTLCOE_INFODATA

        /// <summary>
        /// ADSIOFFS_IOCTLCOE_EMERGENCY
        /// </summary>
        SlaveStatusDataStart = 2684354560u, // ADSIGRP_IOCTLCOE_EMERGENCY
        /// <summary>
        /// ADSIOFFS_IOCTLCOE_DIAGNOSIS 
        /// </summary>
        SlaveDiagDataStart = 2684420096u, // ADSIGRP_IOCTLCOE_DIAGNOSIS
        /// <summary>
        /// ADSIOFFS_IOCTLCOE_ACYCLIC 
        /// </summary>
        SlaveAcyclicStart = 2952790016u, // ADSIGRP_IOCTLCOE_ACYCLIC 

        /// <summary>
        /// ADSIGRP_IOCTL_PROFILDATA - numbers of bytes passed to TCat ADS function calls
        /// </summary>
        ProfileSettings = 4026531840u, // ADSIGRP_IOCTL_PROFILDATA
        /// <summary>
        /// ADSIOFFS_MASTERBASE + 0x00100 - Master bus control data
        /// </summary>
        CmdStartFieldBus = 4026597376u, // ADSIGRP_MASTER_FIELDBUS
        /// <summary>
        /// ADSIOFFS_MASTERBASE + 0x00200 - Master bus control data
        /// </summary>
        CmdScanBoxes = 4026662912u, // ADSIGRP_MASTER_ACYCLIC_RW
        /// <summary>
        /// ADSIOFFS_MASTERBASE + 0x00300 - Acyclic read/write data
        /// </summary>
        CmdFieldBusAcyclic = 4026728448u, // ADSIGRP_MASTER_ACYCLIC_RW
        /// <summary>
        /// ADSIOFFS_IOCTLONLINESCANCFG - Slave table for online scan
        /// </summary>
        ConfigSlaveList = 4027580416u, // ADSIGRP_MASTER_ONLINESCAN
        /// <summary>
        /// ADSIOFFS_IOCTLONLINESCANSTAT - Slave table from online scan
        /// </summary>
        FoundSlaveList = 4027645952u, // ADSIGRP_MASTER_ONLINESCAN

        /// <summary>
        /// ADSIOFFS_MASTER_STATUS
        /// </summary>
        MasterStatusData = 4043309056u, // ADSIGRP_MASTER_STATUS

        /// <summary>
        /// ADSIOFFS_MASTER_AL_ERROR EtherCAT master AL status causes - Error number
        /// </summary>
        MasterDiagData = 4044357632u,// ADSIGRP_MASTER_AL_ERROR
        /// <summary>
        /// ADSIOFFS_MASTER_COUNTERS   FMMU Counter
        /// sm_0_rxtx, sm_1_rxtx, sm_2_rxtx, sm_3_rxtx
        /// lost_link_counter, sm_0_lost, sm_1_lost, sm_2_lost, sm_3_lost
        /// </summary>
        MasterStatisticData = 4045406208,// ADSIGRP_MASTER_COUNTERS
        /// <summary>
        /// ADSIOFFS_MASKFORCOMPLETEACCESS - Mask for complete access
        /// Value to write is 0x100 otherwise Subindex will be ignored
        /// </summary>
        MaskCompleteAccess = 256, // ADSIOFFS_MASKFORCOMPLETEACCESS

        /// <summary>
        /// ADSIOFFS_CANOPENSDO_CMD - Offset of command service - 1
        /// </summary>
        OffsetCommand = 1, // ADSIOFFS_CANOPENSDO_CMD
        /// <summary>
        /// ADSIOFFS_CANOPENSDO_STATUS - Offset of status of the service execution - 2
        /// </summary>
        OffsetStatus = 2, // ADSIOFFS_CANOPENSDO_STATUS
        /// <summary>
        /// ADSIOFFS_CANOPENSDO_RESPOND - Offset of command response - 3
        /// </summary>
        OffsetReply = 3, // ADSIOFFS_CANOPENSDO_RESPOND
    }
}
