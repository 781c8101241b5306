namespace EtherCAT
{
    enum EcLinkState : int
    {
        /// <summary>
        /// Values are single-bit flags that may be combined; OK is zero, so it cannot be detected
        /// with a bitwise test.
        /// </summary>
        OK = 0x000, // No Link, ignored, DEFAULT
        NotPresent = 0x0001, // No Link, but this is okay
        LinkWithoutComm = 0x002, // Link, but no communication with slave
        MissingLink = 0x0004, // Link verification failed, no link where we expect them
        AdditionalLink = 0x0008, // Link verification failed, unexpected link
        /// <summary>
        /// The port flags can be set together with one of the lower state flags.
        /// </summary>
        PortA = 0x0010, // At least one link at port A
        PortB = 0x0020, // At least one link at port B
        PortC = 0x0040, // At least one link at port C
        PortD = 0x0080 // At least one link at port D
    }
}
