namespace EtherCAT
{
    enum EcFoeProtocolError : int
    {
        /// <summary>
        /// Values are implicit and consecutive from 0, so inserting a member renumbers every later
        /// code.
        /// </summary>
        Notdefined = 0,                       // No additional information available.
        Notfound,                              // The addressed file does not exist.
        Access,                              // Access denied. The file can not be read (RRQ) or written (WRQ).
        Diskfull,                              // The device has no more space for the requested file.
        Illegal,                              // Non-valid command (error in TFTP implementation or non-valid start opcode)
        Packeno,                              // Unexpected packet number.
        Exists,                              // The file already exists.
        NoUser,                              // No such user exists.
        BootStrapOnly,                        // Write request only in bootstrap state accepted
        NotInBootStrap,                        // Not permitted in bootstrap state
        InvalidPassword                        // WRQ file name, contains not at least a password at the end of the file name
    }
}
