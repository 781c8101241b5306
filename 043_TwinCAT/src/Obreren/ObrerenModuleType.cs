namespace TwinCAT.Obreren;

/// <summary>
/// Defines the available modules containing supported data.
/// </summary>
public enum ObrerenModuleType: ushort
{
    /// <summary>
    /// General module.
    /// </summary>
    Generic = 0,

    /// <summary>
    /// Access Control module.
    /// </summary>
    AccessControl =1,

    /// <summary>
    /// NIC module.
    /// </summary>
    NIC = 2,

    /// <summary>
    /// Time module.
    /// </summary>
    Time = 3,

    /// <summary>
    /// User Management module.
    /// </summary>
    UserManagement = 4,

    /// <summary>
    /// Remote Access Service module.
    /// </summary>
    RAS = 5,

    /// <summary>
    /// FTP module.
    /// </summary>
    FTP = 6,

    /// <summary>
    /// SMB module.
    /// </summary>
    SMB = 7,

    /// <summary>
    /// TwinCAT module.
    /// </summary>
    TwinCAT = 8,

    /// <summary>
    /// DataStore module.
    /// </summary>
    Datastore = 9,

    /// <summary>
    /// Software module.
    /// </summary>
    Software = 10,

    /// <summary>
    /// Central Processing Unit (CPU) module.
    /// </summary>
    CPU = 11,

    /// <summary>
    /// Memory module.
    /// </summary>
    Memory = 12,

    /// <summary>
    /// Firewall module.
    /// </summary>
    Firewall = 14,

    /// <summary>
    /// File System Object module.
    /// </summary>
    FileSystemObject = 16,

    /// <summary>
    /// Programmable Logic Controller (PLC) module.
    /// </summary>
    PLC = 18,

    /// <summary>
    /// Display Device module.
    /// </summary>
    DisplayDevice = 19,

    /// <summary>
    /// Enhanced Write Filter (EWF) module.
    /// </summary>
    EWF = 20,

    /// <summary>
    /// File Based Write Filter (FBWF) module.
    /// </summary>
    FBWF = 21,

    /// <summary>
    /// Silicon Disk module.
    /// </summary>
    SiliconDrive = 23,

    /// <summary>
    /// Operating System module.
    /// </summary>
    OS = 24,

    /// <summary>
    /// RAID drive module.
    /// </summary>
    Raid = 25,

    /// <summary>
    /// Fan module.
    /// </summary>
    Fan = 27,

    /// <summary>
    /// Mainboard module.
    /// </summary>
    Mainboard = 28,

    /// <summary>
    /// Disk Management module.
    /// </summary>
    DiskManagement = 29,

    /// <summary>
    /// Uninterruptable Power Supply (UPS) module.
    /// </summary>
    UPS = 30,

    /// <summary>
    /// Physical drive module.
    /// </summary>
    PhysicalDrive = 31,

    /// <summary>
    /// Mass Storage Device module.
    /// </summary>
    MassStorage = 32,

    /// <summary>
    /// Unified Write Filter (UWF) module.
    /// </summary>
    UWF = 33,

    /// <summary>
    /// I/O module.
    /// </summary>
    IO = 34,

    /// <summary>
    /// Miscellaneous module.
    /// </summary>
    Misc = 256,
} // public enum ObrerenModuleType   
