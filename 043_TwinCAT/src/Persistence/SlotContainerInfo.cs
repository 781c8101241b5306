/*
 * Identifies a slot container by an ID and records the name, Guid and Version of the plug-in it
 * belongs to. Callers either give every value explicitly or derive them from an IPlugIn. With an
 * IPlugIn, a missing container ID falls back to the plug-in name, and a missing plug-in leaves
 * empty service fields. SlotManager stores these objects keyed by ID and replaces the service
 * fields later through SetService.
 */
using System;

using TwinCAT.PlugInFramework;

namespace TwinCAT.Persistence
{
    /// <summary>
    /// Wrapper around a service providing functionality to make it persitable
    /// </summary>
    public class SlotContainerInfo
    {
        public SlotContainerInfo(string containerID, string serviceName, Guid serviceGuid, Version serviceVersion)
        {
            // The ID must be non-null and non-empty, and the name and version must be non-null;
            // the Guid is taken as given, including Guid.Empty.
            if (containerID == null)
                throw new ArgumentNullException("containerID");

            if (containerID == String.Empty)
                throw new ArgumentException();

            if (serviceName == null)
                throw new ArgumentNullException("serviceName");

            if (serviceVersion == null)
                throw new ArgumentNullException("serviceVErsion");

            this._id = containerID;
            this._serviceName = serviceName;
            this._serviceGuid = serviceGuid;
            this._serviceVersion = serviceVersion;
        }

        #region Contructors
        /// <summary>
        /// The ID becomes the plug-in name, so service must not be null: reading PlugInName on null
        /// throws NullReferenceException.
        /// </summary>
        public SlotContainerInfo(IPlugIn service)
            : this(service.PlugInName, service)
        {
        }

        public SlotContainerInfo(string containerID, IPlugIn service)
        {
            // An explicit non-empty ID wins; otherwise the plug-in name is used, and with neither
            // an ID nor a plug-in the constructor throws. For example, ("", pluginNamed "Plc")
            // gives the ID "Plc".
            if (containerID != null && containerID != String.Empty)
                this._id = containerID;
            else if (service != null)
                this._id = service.PlugInName;
            else
                throw new ArgumentException();

            if (service != null)
            {
                this._serviceName = service.PlugInName;
                this._serviceGuid = service.PlugInGuid;
                this._serviceVersion = service.PlugInVersion;
            }
            else
            {
                // Without a plug-in, a container still gets non-null service fields: an empty
                // name, Guid.Empty and Version 0.0.
                this._serviceName = String.Empty;
                this._serviceGuid = Guid.Empty;
                this._serviceVersion = new Version();
            }
        }

        #endregion

        #region Members
        private string _id;
        public string ID
        {
            get { return _id; }
        }

        private string _serviceName;
        public string ServiceName
        {
            get { return _serviceName; }
        }

        private Guid _serviceGuid = Guid.Empty;
        public Guid ServiceGuid
        {
            get { return _serviceGuid; }
        }


        private Version _serviceVersion;
        public Version ServiceVersion
        {
            get { return _serviceVersion; }
        }

        /// <summary>
        /// Replaces the service identity only, so the ID used as the dictionary key stays valid.
        /// </summary>
        public void SetService(IPlugIn service)
        {
            this._serviceName = service.PlugInName;
            this._serviceGuid = service.PlugInGuid;
            this._serviceVersion = service.PlugInVersion;
        }




        #endregion
    }
}
