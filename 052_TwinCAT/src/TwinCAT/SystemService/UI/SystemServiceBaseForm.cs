/*
 * A base form that sets up its designer components and then, outside design mode, loads shared
 * plug-in singletons, the product icon and the persistent property service into protected fields
 * for derived forms. Every IGetService member passes its call on to a static ServiceContainer
 * member. The protected LookupService overloads wrap TryGetService and return the plug-in it
 * produces, without the success flag.
 */
namespace TwinCAT.SystemService.UI
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using TwinCAT.PlugInFramework;
	using TwinCAT.Persistence;

	public class SystemServiceBaseForm : System.Windows.Forms.Form, IGetService
	{
		private System.ComponentModel.IContainer components = null;
		protected TwinCAT.Persistence.IPersistentPropertyService propertyService;
		protected IServiceContainer serviceContainer;
		protected SystemServiceIconManager iconManager = null;
		protected TwinCAT.Services.ApplicationInfoService applicationService = null;
		protected SystemServiceClass systemService = null;
		protected TwinCAT.Services.CommunicationService communicationService = null;
		protected TwinCAT.Services.ISystemMessageService messageService = null;

		public SystemServiceBaseForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // InitializeComponent runs first, so components exists even in design mode. The
            // service setup is skipped when DesignModeEvaluator.DesignMode is true, which leaves
            // every service field null.
            if (!TwinCAT.Utilities.UI.DesignModeEvaluator.DesignMode)
            {
                this.serviceContainer = ServiceContainer.Instance;
                this.iconManager = SingletonPlugIn<SystemServiceIconManager>.Instance;
                // The icon is read only after iconManager has been assigned on the line above.
                // Moving this line earlier would dereference a null field.
                this.Icon = iconManager.ProductIcon;
                this.applicationService = SingletonPlugIn<TwinCAT.Services.ApplicationInfoService>.Instance;
                this.systemService = SingletonPlugIn<SystemServiceClass>.Instance;
                this.communicationService = SingletonPlugIn<TwinCAT.Services.CommunicationService>.Instance;
                this.messageService = SingletonPlugIn<TwinCAT.Services.SystemMessageService>.Instance;
                // Uses the protected LookupService(Type) overload, so a missing persistence
                // service gives whatever TryGetService leaves in its out parameter rather than
                // raising an exception.
                this.propertyService = (IPersistentPropertyService)(object)this.LookupService(typeof(TwinCAT.Persistence.IPersistentPropertyService));
            }
		}

		/// <summary>
		/// The boolean from TryGetService is discarded. Callers learn of a miss only from the
		/// returned value, which is whatever TryGetService wrote to the out parameter.
		/// </summary>
		protected IPlugIn LookupService(string name)
		{
            IPlugIn foundService = null;
            this.TryGetService(name, out foundService);
			return foundService;
		}

		protected IPlugIn LookupService(Type type)
		{
            IPlugIn foundService = null;
            this.TryGetService(type, out foundService);
			return foundService;
		}


		#region IGetService Member

		public IPlugIn GetService(string serviceName)
		{
			return ServiceContainer.GetService(serviceName);
		}

		/// <summary>
		/// Unlike the base control, these members call the static ServiceContainer API and ignore
		/// the serviceContainer field.
		/// </summary>
		public IPlugIn GetService(Type type)
		{
			return ServiceContainer.GetService(type);
		}

		public IPlugIn GetService(Guid guid)
		{
			return ServiceContainer.GetService(guid);
		}

		public bool TryGetService(string serviceName ,out IPlugIn service)
		{
			return ServiceContainer.TryGetService(serviceName, out service);
		}

		public bool TryGetService(Guid guid, out IPlugIn service)
		{
			return ServiceContainer.TryGetService(guid, out service);
		}


        public System.Collections.Generic.IList<IPlugIn> LookupServices(Type type)
        {
            return ServiceContainer.LookupServices(type);
        }

        public bool TryGetService(Type type, out IPlugIn service)
        {
            return ServiceContainer.TryGetService(type, out service);
        }

        #endregion


		/// <summary>
		/// Releases only the components container created in InitializeComponent, on the
		/// managed-dispose path, before the base form disposes itself.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Creates the components container that Dispose later releases, and sets font-based
		/// scaling and a default caption.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Text = "SystemServiceBaseForm";
		}
		#endregion
	}
}
