/*
 * Identifies a slot by a container ID and a slot name, optionally together with the plug-in that
 * owns it. SlotID joins the two into the dictionary key that SlotManager uses for lookups. The
 * constructors check the ID and name, and a missing container ID is filled from the plug-in name
 * when a plug-in is given.
 */
using System;
using System.Globalization;

using TwinCAT.PlugInFramework;

namespace TwinCAT.Persistence
{
    public class SlotInfo
    {
        #region Constructors
        /// <summary>
        /// service must not be null, because its PlugInName is read before the checks in the main
        /// constructor run.
        /// </summary>
        public SlotInfo(IPlugIn service, string slotName)
            : this(service, service.PlugInName, slotName)
        {
        }

        public SlotInfo(string containerId, string slotName)
            : this(null, containerId, slotName)
        { }

        public SlotInfo(IPlugIn service, string containerId, string slotName)
        {
            this.service = service;

            // Without a plug-in, the container ID must be non-null and non-empty; with one, a null
            // or empty ID is replaced by the plug-in name.
            if (service == null)
            {
                if (containerId == null)
                    throw new ArgumentNullException("componentName");

                if (containerId == String.Empty)
                    throw new ArgumentException();
            }
            else
            {
                if (containerId == null || containerId == String.Empty)
                    containerId = service.PlugInName;
            }

            this._containerID = containerId;

            // Only null is rejected here, so an empty slot name is accepted and gives a key such
            // as "Plc.".
            if (slotName == null)
                throw new ArgumentNullException("slotName");

            _name = slotName;
        }


        protected SlotInfo(SlotInfo slotInfo)
        {
            this.service = slotInfo.service;
            this._containerID = slotInfo._containerID;
            this._name = slotInfo._name;
        }

        #endregion

        #region Members
        private IPlugIn service;
        public IPlugIn Service
        {
            get { return service; }
        }

        private string _containerID;
        public string ContainerID
        {
            get { return _containerID; }
        }

        /// <summary>
        /// Computed on each call from the current container ID and name, so SetName changes the
        /// key; for example, container "Plc" with slot "Vars" gives "Plc.Vars".
        /// </summary>
        public string SlotID
        {
            get
            {
                return GetKey(_containerID, _name);
            }
        }

        private string _name;
        public string Name
        {
            get { return _name; }
        }


        /// <summary>
        /// Changes the value SlotID returns. A slot stored in SlotManager's dictionary must be
        /// removed under its old key before this call, as renameSlot does.
        /// </summary>
        public void SetName(string newName)
        {
            this._name = newName;
        }

        #endregion

        public override string ToString()
        {
            return SlotID;
        }

        /// <summary>
        /// Returns a string as used in the hash collection...
        /// </summary>
        /// <param name="containerID">ID and Name of the componentinfo container.</param>
        /// <param name="slotName">Name of the data slot.</param>
        /// <returns></returns>
        public static string GetKey(string containerID, string slotName)
        {
            // The invariant culture keeps the key format fixed regardless of the current thread's
            // culture.
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", containerID, slotName);
        }
    }
}
