using System;

namespace TwinCAT.Persistence
{
    #region Delegates
    /// <summary>
    /// Delegate type for handling events fired on SlotManager operations.
    /// Check SlotManager.Instance property for the SlotManager that fired the event.
    /// </summary>
    public delegate void SlotManagerEventHandler(object sender, SlotManagerEventArgs e);
    #endregion

    #region Event Arg classes

    /// <summary>
    /// Event args used by the event delegate SlotManagerEventHandler.
    /// </summary>
    /// <seealso cref="TwinCAT.Persistence.SlotManagerEventHandler"/>
    public class SlotManagerEventArgs : EventArgs
    {
        /// <summary>
        /// Should the event be cancelled?
        /// </summary>
        public bool Cancel;
        /// <summary>
        /// The saved SlotManager.
        /// </summary>
        public ISlotManager SlotManager;

        /// <summary>
        /// Constructor for SlotManagerEventArgs
        /// </summary>
        /// <param name="slotManager">Ref. to a SlotManager</param>
        public SlotManagerEventArgs(ISlotManager slotManager)
        {
            // Cancel starts false. After raising Closing, the manager reads it back as the cancel
            // result.
            this.SlotManager = slotManager;
        }

    }
    #endregion
}
