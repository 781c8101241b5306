/*
 * Event data for slot catalog changes: the reason, the raising manager, and the container ID and
 * slot names taken from the affected SlotInfo. Renames use the second constructor, which carries
 * both the new and the old name.
 */
using System;

namespace TwinCAT.Persistence
{
    public class SlotEventArgs : EventArgs
    {
        public readonly ISlotManager SlotManager;

        #region Members

        public readonly SlotChangeReason SlotChangeAction;
        public readonly string ComponentName = String.Empty;
        public readonly string SlotName = String.Empty;
        public readonly string OldSlotName = String.Empty;
        #endregion

        /// <summary>
        /// Leaves OldSlotName as the empty string; info must not be null, because its ContainerID
        /// and Name are read.
        /// </summary>
        public SlotEventArgs(SlotChangeReason slotChangeAction, ISlotManager slotManager, SlotInfo info)
        {
            this.SlotChangeAction = slotChangeAction;
            this.ComponentName = info.ContainerID;
            this.SlotName = info.Name;
            this.SlotManager = slotManager;
        }

        public SlotEventArgs(SlotChangeReason slotChangeAction, ISlotManager slotManager, SlotInfo slot, string newSlotName, string oldSlotName)
        {
            this.SlotChangeAction = slotChangeAction;
            this.ComponentName = slot.ContainerID;
            // SlotName comes from newSlotName rather than slot.Name, so the event reports the new
            // name whatever the slot object holds.
            this.SlotName = newSlotName;
            this.OldSlotName = oldSlotName;
            this.SlotManager = slotManager;
        }
    }
}
