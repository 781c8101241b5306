/*
 * A base user control that loads shared plug-in singletons and the persistent property service
 * into protected fields for subclasses. It also implements IGetService by passing each call on to
 * the service container. Lookups by string name and both protected LookupService overloads use
 * static ServiceContainer members. The Type and Guid members go through the instance held in
 * serviceContainer, so they rely on the constructor having assigned it.
 */
namespace TwinCAT.SystemService.UI
{
	using System;
	using System.Windows.Forms;
	using TwinCAT.PlugInFramework;
	using TwinCAT.Persistence;

	public class SystemServiceBaseControl : UserControl, IGetService
	{
		private System.ComponentModel.IContainer components = null;
		protected IPersistentPropertyService propertyService;
		protected IServiceContainer serviceContainer;
		protected SystemServiceIconManager iconManager = null;
		protected TwinCAT.Services.ApplicationInfoService applicationService = null;
		protected TwinCAT.Services.ISystemMessageService messageService = null;
		protected SystemServiceClass systemService = null;
		protected TwinCAT.Services.CommunicationService communicationService = null;

		public SystemServiceBaseControl()
		{
            // Services are fetched only when DesignModeEvaluator.ProcessingMode is true. Otherwise
            // every protected service field keeps its null default and serviceContainer stays
            // unassigned.
            if (TwinCAT.Utilities.UI.DesignModeEvaluator.ProcessingMode)
            {
                this.serviceContainer = ServiceContainer.Instance;

                this.iconManager = SingletonPlugIn<SystemServiceIconManager>.Instance;
                this.applicationService = SingletonPlugIn<TwinCAT.Services.ApplicationInfoService>.Instance;
                this.messageService = SingletonPlugIn<TwinCAT.Services.SystemMessageService>.Instance;
                this.systemService = SingletonPlugIn<SystemServiceClass>.Instance;
                this.communicationService = SingletonPlugIn<TwinCAT.Services.CommunicationService>.Instance;
                // propertyService is assigned only when the container reports the persistence
                // service as found. If it is not found, propertyService stays null, so subclasses
                // should check it before use.
                IPlugIn plugIn;
                if (((IGetService)this.serviceContainer).TryGetService(typeof(TwinCAT.Persistence.IPersistentPropertyService), out plugIn))
                    this.propertyService = (IPersistentPropertyService)(object)plugIn;
            }
		}

		protected IPlugIn LookupService(string serviceName)
		{
			return ServiceContainer.LookupService(serviceName);
		}

		protected IPlugIn LookupService(Guid serviceGuid)
		{
			return ServiceContainer.LookupService(serviceGuid);
		}

		#region IGetService Member

		public IPlugIn GetService(string serviceName)
		{
			return ServiceContainer.GetService(serviceName);
		}

		/// <summary>
		/// Passes the call through the serviceContainer field, not the static ServiceContainer
		/// member that the name-based overload uses.
		/// </summary>
		public IPlugIn GetService(Type type)
		{
            return ((IGetService)this.serviceContainer).GetService(type);
		}

		public IPlugIn GetService(Guid guid)
		{
			return ((IGetService)this.serviceContainer).GetService(guid);
		}

		public bool TryGetService(string serviceName ,out IPlugIn service)
		{
			return ((IGetService)this.serviceContainer).TryGetService(serviceName, out service);
		}

		public bool TryGetService(Guid guid, out IPlugIn service)
		{
			return ((IGetService)this.serviceContainer).TryGetService(guid, out service);
		}


        public System.Collections.Generic.IList<IPlugIn> LookupServices(Type type)
        {
            return ((IGetService)this.serviceContainer).LookupServices(type);
        }

        public bool TryGetService(Type type, out IPlugIn service)
        {
            return ((IGetService)this.serviceContainer).TryGetService(type, out service);
        }

        #endregion

		/// <summary>
		/// Releases only the designer components container, and only on the managed-dispose path.
		/// The shared singletons held in the service fields are not disposed here.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
	}
}
