namespace EtherCAT
{
    /// <summary>
    /// Names read destination letter first, then origin: PI means Init to PreOp and IP means PreOp
    /// to Init. Enum order is not state order.
    /// </summary>
    public enum TransitionType
    {
        Unknown,
        /// <summary>
        /// Transition from init to pre-oparational state
        /// </summary>
        PI, // PreOp

        /// <summary>
        /// Transition from init to boot-strap state
        /// </summary>
        BI,

        /// <summary>
        /// Transition from init to Safe-OP state
        /// </summary>
        SI, // Safe-OP

        /// <summary>
        /// Transition from init to Operational state
        /// </summary>
        OI, // Op

        /// <summary>
        /// Transition from Pre-operational to init state
        /// </summary>
        IP,

        /// <summary>
        /// Transition from Boot-strap to init state
        /// </summary>
        IB,

        /// <summary>
        /// Transition from safe-op to pre-op state
        /// </summary>
        SP,

        /// <summary>
        /// Transition from operational to pre-op state
        /// </summary>
        OP, // Op -> Pre-Op

        /// <summary>
        /// Transition from pre-oparational to safe-op  state
        /// </summary>
        PS, // Pre-Op -> Safe-Op

        /// <summary>
        /// Transition from operational to safe-op state
        /// </summary>
        OS, // Operational -> Safe-Op

        /// <summary>
        /// Transition from safe-op to operational state
        /// </summary>
        SO, // Safe-Op -> Operational

        /// <summary>
        /// II and PP carry no documented meaning here, though they read as same-state pairs.
        /// </summary>
        II,
        PP
    }
}
