namespace TwinCAT.Utilities
{
    using System;
    using System.Globalization;

    using TwinCAT.Core;
    using TwinCAT.Persistence;

    /// <summary>
    /// Base exception for the slot extensions.
    /// </summary>
    [Serializable]
    public class SlotException : TcErrorException
    {
        /// <summary>
        /// Creates a new exception.
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="message"></param>
        public SlotException(SlotInfo slot, string message)
            : base(message)
        {
            // Kept on the exception so handlers can read the slot's name and container without
            // parsing the localized message.
            this.Slot = slot;
        }

        /// <summary>
        /// Creates a new exception.
        /// </summary>
        /// <param name="message"></param>
        public SlotException(SlotInfo slot, string message, Exception inner)
            : base(message, inner)
        {
            this.Slot = slot;
        }

        /// <summary>
        /// Slot
        /// </summary>
        public readonly SlotInfo Slot;
    }

    /// <summary>
    /// Exception in case a missing file is requested
    /// </summary>
    [Serializable]
    public sealed class SlotNotFoundException : SlotException
    {
        /// <summary>
        /// Filename
        /// </summary>
        public readonly string FileName = string.Empty;

        /// <summary>
        /// Creates a new exception.
        /// </summary>
        /// <param name="slot">slot</param>
        public SlotNotFoundException(SlotInfo slot)
            : base(slot, string.Format(CultureInfo.CurrentCulture, Properties.Resources.SlotNotExistException_Message, slot.Name, slot.ContainerID))
        {
        }

        /// <summary>
        /// Creates a new exception.
        /// </summary>
        /// <param name="slot">slot</param>
        /// <param name="fileName">referenced filename</param>
        public SlotNotFoundException(SlotInfo slot, string fileName)
            : base(slot, string.Format(CultureInfo.CurrentCulture, Properties.Resources.SlotNotExistException_Message2, slot.Name, slot.ContainerID, fileName))
        {
            // Only the constructors that take a file name set this field; the slot-only
            // constructor leaves it as the empty string, so handlers can test for that instead of
            // null. The message here uses the second resource format, which takes the file name as
            // a third argument after the slot name and container ID.
            this.FileName = fileName;
        }

        /// <summary>
        /// Creates a new exception.
        /// </summary>
        /// <param name="slot">slot</param>
        /// <param name="fileName">referenced filename</param>
        /// <param name="inner">inner exception</param>
        public SlotNotFoundException(SlotInfo slot, string fileName, Exception inner)
            : base(slot, string.Format(CultureInfo.CurrentCulture, Properties.Resources.SlotNotExistException_Message2, slot.Name, slot.ContainerID, fileName), inner)
        {
            // Same as the two-argument form, but also passes the inner exception to the base
            // constructor. The message is formatted before the constructor body runs, so slot must
            // not be null here or the failure happens in string.Format.
            this.FileName = fileName;
        }
    }

    /// <summary>
    /// Exception in case a slot already exists
    /// </summary>
    [Serializable]
    public sealed class SlotAlreadyExistException : SlotException
    {
        /// <summary>
        /// Creates a new exception.
        /// </summary>
        /// <param name="slot">slot</param>
        public SlotAlreadyExistException(SlotInfo slot)
            : base(slot, string.Format(CultureInfo.CurrentCulture, Properties.Resources.SlotAlreadyExistException_Message, slot.ContainerID, slot.Name))
        {
        }
        /// <summary>
        /// Creates a new exception.
        /// </summary>
        /// <param name="slot">slot</param>
        public SlotAlreadyExistException(SlotInfo slot, Exception inner)
            : base(slot, string.Format(CultureInfo.CurrentCulture, Properties.Resources.SlotAlreadyExistException_Message, slot.Name, slot.ContainerID), inner)
        {
        }
    }
}
