/*
 * Persisted slot entry that adds a SlotType and an optional hint text to the container ID and name
 * kept by SlotInfo. Derived classes create slots through the protected constructors, and the
 * manager builds detached duplicates with the internal copy constructor.
 */
using System;

using TwinCAT.PlugInFramework;


namespace TwinCAT.Persistence
{ 
    public class Slot : SlotInfo
    {
        #region Constructors
        protected Slot(SlotType type, IPlugIn service, string slotName, string hintName)
            : base(service, slotName)
        {
            this.slotType = type;
            this.hintName = hintName;
        }

        protected Slot(SlotType type, string containerId, string slotName, string hintName)
            : base(containerId, slotName)
        {
            this.slotType = type;
            this.hintName = hintName;
        }

        protected Slot(SlotType type, IPlugIn service, string containerId, string slotName, string hintName)
            : base(service, containerId, slotName)
        {
            this.slotType = type;
            this.hintName = hintName;
        }

        /// <summary>
        /// Copies identity, hint and type into a new object, so renaming the copy with SetName
        /// leaves the original's name and key unchanged.
        /// </summary>
        internal Slot(Slot copy)
            : base(copy)
        {
            this.hintName = copy.hintName;
            this.slotType = copy.slotType;
        }

        protected void SetType(SlotType type)
        {
            this.slotType = type;
        }
        #endregion

        #region Members
        protected string hintName;
        public string Hint
        {
            get { return hintName; }
        }

        /// <summary>
        /// True only for a non-null, non-empty hint; a hint of null or "" counts as no caption.
        /// </summary>
        public bool HasCaption
        {
            get { return hintName != null && hintName != String.Empty; }
        }

        protected SlotType slotType;
        public SlotType Type
        {
            get { return slotType; }
        }
        #endregion


    }


}
