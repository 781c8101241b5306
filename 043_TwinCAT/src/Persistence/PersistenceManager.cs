/*
 * Abstract singleton plug-in that holds three SlotManager instances, one each for project,
 * application and user data, and exposes them read-only through the Project, Application and User
 * properties. Derived classes choose the concrete SlotManager type S, fill the protected fields
 * and report IsProjectOpen. T names the derived class itself, which SingletonPlugIn<T> requires to
 * have a parameterless constructor.
 */
using System;
using System.ComponentModel.Composition;


using TwinCAT.Core;
using TwinCAT.Services;
using TwinCAT.PlugInFramework;


namespace TwinCAT.Persistence
{
    public abstract class PersistenceManager<T, S> : SingletonPlugIn<T>, IPersistenceManager
        where T : PersistenceManager<T,S>, new()
        where S : SlotManager
    {

        protected PersistenceManager(string serviceName, Guid guid, Version serviceVersion)
            : base(serviceName, guid, serviceVersion)
        {
            // Clears the base plug-in's selfRegistering flag on every instance built through this
            // constructor.
            this.selfRegistering = false ;
        }
        /// <summary>
        /// Filled by the derived class; the getters below return whatever is stored here, including
        /// null before it is set.
        /// </summary>
        protected S projectData;
        protected S applicationData;
        protected S userData;



        #region IPersistencePlugIn Members

        public abstract bool IsProjectOpen
        {
            get;
        }

        public SlotManager Project
        {
            get
            {
                return projectData;
            }
        }

        public SlotManager Application
        {
            get
            {
                return applicationData;
            }
        }

        public SlotManager User
        {
            get
            {
                return userData;
            }
        }


        #endregion
    }



}
