using System;
using System.Globalization;

using TwinCAT.Utilities.Properties;
using TwinCAT.Core;

namespace TwinCAT.Persistence
{
    /// <summary>
    /// Thrown when the SlotManager raises an error.
    /// </summary>
    [Serializable()]
    public class SlotManagerException : TcErrorException
    {

#pragma warning disable 1591

        /// <summary>
        /// The manager that raised the error, stored as given.
        /// </summary>
        public readonly ISlotManager SlotManager;
        public SlotManagerException(string message, ISlotManager manager)
            : base(message)
        {
            this.SlotManager = manager;
        }

        /// <summary>
        /// The inner exception is passed on to the base with the message.
        /// </summary>
        public SlotManagerException(string message, ISlotManager manager, Exception inner)
            : base(message, inner)
        {
            this.SlotManager = manager;
        }
#pragma warning restore 1591


    }

    /// <summary>
    /// SlotManager is not open
    /// </summary>
    [Serializable()]
    public class SlotManagerNotOpenedException : SlotManagerException
    {
        /// <summary>
        /// Constructor for class
        /// </summary>
        /// <param name="manager">SlotManager trying to use</param>
        public SlotManagerNotOpenedException(ISlotManager manager)
            : base(string.Format(CultureInfo.CurrentCulture, Resources.SlotManagerNotOpenedException_Message, manager.ID), manager)
        {
        }
    }
}
