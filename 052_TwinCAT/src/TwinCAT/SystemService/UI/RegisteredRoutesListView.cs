using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Globalization;
using System.ComponentModel;
using System.Diagnostics;

using TwinCAT.Core;
using TwinCAT.Ads;
using TwinCAT.Security;
using TwinCAT.Management;
using TwinCAT.SystemService;
using TwinCAT.SystemService.Commands;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;
using TwinCAT.SystemService.Properties;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// RegisteredRoutesListView is used to display system service routes 
    /// </summary>
    public class RegisteredRoutesListView : RouteTargetsSimpleListView
    {
        /// <summary>
        /// Column set returned from OnGetDefaultColumnMask and shared by all instances.
        /// </summary>
        static RouteTargetColumnFlags columnFlagsDefault = RouteTargetColumnFlags.MaskRegisteredRoutes;
        IContainer components;

        #region Constructors

        /// <summary>
        /// Constructs a RegisteredRoutesListView with default local context. 
        /// Call SetLocalContext or SetContext to display the remote targets.
        /// </summary>
        public RegisteredRoutesListView()
            : base(RouteTarget.Local)
        {
            //Default constructor
            //This is the entry point for RouteTargetSimpleListView so initialize the components created using the VS.Net designer
            InitializeComponent();

            //Because we are displaying local system service routes, we will enable menus to allow pinging,subrouteassign etc
            contextMenuHandler.AllowPing = true;
            contextMenuHandler.AllowPlcBrowsing = true;
            contextMenuHandler.AllowRemoteCommands = true;
            contextMenuHandler.AllowRemoteCommandsEdit = true;
            contextMenuHandler.AllowRemoteDesktop = true;
            contextMenuHandler.AllowRemoteShutdown = true;
            contextMenuHandler.AllowRouteAssignment = true;
            // Sub-route assignment stays off in this view while the other menu actions are on.
            contextMenuHandler.AllowSubRouteAssignment = false;
            contextMenuHandler.AllowTargetControl = true;

            // Skipped at design time so the designer never subscribes to the system service;
            // Dispose removes the same four handlers.
            if (!DesignModeEvaluator.DesignMode)
            {
                systemService.ActualRoutesChanged += new EventHandler<RoutesChangedArgs>(SystemService_RoutesChanged);
                systemService.ServiceStatusChanged += new EventHandler<ServiceStatusChangedEventArgs>(SystemService_ServiceStatusChanged);
                systemService.RemoteSystemStateChanged += new EventHandler<DeviceStateChangedEventArgs>(SystemService_RemoteSystemStateChanged);
                systemService.LocalSystemStateChanged += new EventHandler<DeviceStateChangedEventArgs>(SystemService_LocalSystemStateChanged);
            }
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Clean up all the resources we have used
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A new delegate over the same method equals the one subscribed, so this
                // unsubscribes it. Without it the service keeps a reference to this control. At
                // design time nothing was added and removing is a no-op.
                systemService.ActualRoutesChanged -= new EventHandler<RoutesChangedArgs>(SystemService_RoutesChanged);
                systemService.ServiceStatusChanged -= new EventHandler<ServiceStatusChangedEventArgs>(SystemService_ServiceStatusChanged);
                systemService.RemoteSystemStateChanged -= new EventHandler<DeviceStateChangedEventArgs>(SystemService_RemoteSystemStateChanged);
                systemService.LocalSystemStateChanged -= new EventHandler<DeviceStateChangedEventArgs>(SystemService_LocalSystemStateChanged);

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Designer

        /// <summary>
        /// We ovveride this method to specify what columns to be displayed by default
        /// </summary>
        protected override RouteTargetColumnFlags OnGetDefaultColumnMask()
        {
            return columnFlagsDefault;
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion

        #region PublicMethods

        /// <summary>
        /// Set this control to display the routes registered in the system service
        /// </summary>
        public void SetLocalContext()
        {
            // Local context with actual routes; the loopback route is dropped by
            // SetContextWithNegativeFilter.
            SetContext(RegisteredRoute.Local, RouteType.Actual);
        }


        /// <summary>
        /// Initialize the list/remove all existing items and add new context (either local or targets from a remote system service)
        /// </summary>
        /// <param name="context"> can be local or remote targetSystem</param>
        public void SetContext(RouteTarget context, RouteType type)
        {
            // A null filter keeps every route that is not a loopback route.
            SetContextWithNegativeFilter(context, null, type);
        }


        /// <summary>
        /// Builds the list from bare NetIds. Each NetId ends up in the list, resolved to a
        /// reachable route where possible.
        /// </summary>
        public void SetContext(RouteTarget context, IEnumerable<AmsNetId> targetSystems)
        {
            RouteTargetCollection rc = new RouteTargetCollection();

            foreach (AmsNetId target in targetSystems)
            {
                RouteTarget addedRoute;

                // The local NetId maps straight to the local route without a lookup.
                if (target != AmsNetId.Local)
                {
                    addedRoute = systemService.LookupReachableRoute(target);
                }
                else
                {
                    addedRoute = RegisteredRoute.Local;
                }

                // The lookup can yield null, so an unknown NetId still gets an entry.
                if (addedRoute != null)
                {
                    rc.Add(addedRoute);
                }
                else
                {
                    // The entry is named after the NetId itself, with the remaining text fields
                    // empty and the context's NetId as the last argument.
                    rc.Add(new RegisteredRoute(
                        target.ToString(),
                        target,
                        string.Empty,
                        string.Empty,
                        context.NetId));

                }
            }

            SetContext(context, rc);
        }


        /// <summary>
        /// Initialize the list/remove all existing items and add new context (either local or targets from a remote system service)
        /// </summary>
        /// <param name="sourceRoute"> can be local or remote targetSystem</param>
        /// <param name="targetSystems">list of targetsystems</param>
        public void SetContext(RouteTarget sourceRoute, RouteTargetCollection targetSystems)
        {
            // targetContext decides later whether OnAddRoute and OnRemoveRoute call the local
            // service directly or run credentialed commands.
            targetContext = sourceRoute;
            Routes = targetSystems;
        }


        /// <summary>
        /// Sets a new context with a negative filter
        /// </summary>
        public void SetContextWithNegativeFilter(RouteTarget context, IList<AmsNetId> negativeFilter, RouteType type)
        {
            RouteTargetCollection filteredRoutes = new RouteTargetCollection();

            RouteTargetCollection routes = new RouteTargetCollection();

            // Any failure reading the routes is swallowed and leaves the list empty, so an
            // unreachable context shows no routes rather than an error.
            try
            {
                routes = systemService.GetRemoteRoutes(context.NetId, type, null);
            }
            catch (Exception)
            {
            }

            foreach (RouteTarget t in routes)
            {
                // A route is kept only if its NetId is not filtered out and it is not a loopback
                // route.
                if (negativeFilter == null || !negativeFilter.Contains(t.NetId))
                {
                    if (!t.IsLoopback)
                    {
                        filteredRoutes.Add(t);
                    }
                }
            }

            SetContext(context, filteredRoutes);
        }

        #endregion

        #region Eventhandlers

        /// <summary>
        /// Handles change the state of a local device
        /// </summary>
        private void SystemService_LocalSystemStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
        }


        /// <summary>
        /// Handles remote system state changed
        /// </summary>
        private void SystemService_RemoteSystemStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the change of the remote system service status
        /// </summary>
        private void SystemService_ServiceStatusChanged(object sender, ServiceStatusChangedEventArgs e)
        {
        }

        private void SystemService_RoutesChanged(object sender, RoutesChangedArgs e)
        {
        }

        #endregion

        #region OnEventHandlers

        /// <summary>
        /// Calls the local system service to add a new route
        /// </summary>
        protected internal void OnAddRoute(RouteTargetCollection routes, RouteChangeMode mode, RouteAddressingType addressing)
        {
            //Ask if the user is sure and if there is no issue with not having a backup of the existing routes
            DialogResult result = Report.ShowMessage(

                String.Format(CultureInfo.CurrentCulture, TwinCAT.SystemService.Properties.Resources.RouteTargetSimpleListView_AddRoute_Question,
                    //We only add one route at a time!
                routes[0]),
                MessageType.Question,
                MessageBoxButtons.YesNo,
                MessageBoxDefaultButton.Button2,
                null);

            //You can change the route on a target by specifying the ip addy or hostname or reset back to NO route
            if (result == DialogResult.Yes)
            {
                // routes[0] was already read for the question above, outside this try, so an empty
                // collection throws to the caller. From here on every exception is reported and
                // the list is not changed.
                try
                {
                    // Switch to hourglass cursor
                    using (new TwinCAT.Utilities.UI.HourGlass())
                    {
                        // Only the first route of the collection is added.
                        RouteTarget newRoute = routes[0];

                        //Are we running this dialog locally?
                        if (targetContext == RegisteredRoute.Local)
                        {
                            //If so, simply call local system serice with the newroute
                            systemService.AddRouteUI(AmsNetId.Local, targetContext, newRoute, mode, RoutePersistanceType.Static, addressing, false, false, new NullProgress(systemService.PlugInManager));
                            // The list gains the route only after the service call returned
                            // without throwing.
                            this.Add(newRoute);
                        }
                        else
                        {
                            //OK this is a remote connection
                            //We need to ask the user for the password on the local system service
                            UserPasswordForm localPwd = new UserPasswordForm(targetContext);
                            // Credentials for the system service of the current context, which
                            // performs the add.
                            Credentials localCred = null;

                            //And the credentials for the new remote system service we are connecting to
                            UserPasswordForm remotePwd = new UserPasswordForm(newRoute);
                            // Stays null unless the route is changed on both sides.
                            Credentials remoteCred = null;

                            // Cancelling either dialog aborts the add with no service call and no
                            // change to the list.
                            bool cancel = false;
                            if (DialogResult.OK == localPwd.ShowDialog())
                            {
                                localCred = new Credentials(localPwd.UserName, localPwd.Password);

                                if (mode == RouteChangeMode.Both)
                                {
                                    // The remote dialog is shown only after the local one was
                                    // confirmed, and only for RouteChangeMode.Both.
                                    if (DialogResult.OK == remotePwd.ShowDialog())
                                    {
                                        remoteCred = new Credentials(remotePwd.UserName, remotePwd.Password);
                                    }
                                    else
                                    {
                                        cancel = true;
                                    }
                                }
                            }
                            else
                            {
                                cancel = true;
                            }

                            if (!cancel)
                            {
                                //Add route without any security
                                AddRouteCommand c = new AddRouteCommand(
                                    newRoute,
                                    AdsSecureSettings.None,
                                    remoteCred,
                                    TargetContext.NetId,
                                    localCred,
                                    AmsNetId.Local,
                                    mode,
                                    RoutePersistanceType.Static,
                                    RoutePersistanceType.Static,
                                    new SystemServiceContext(systemService)
                                );

                                c.Unidirectional = false;
                                // The route is added to the list only if Execute returns without
                                // throwing.
                                c.Execute(new NullProgress());
                                this.Add(newRoute);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Report.ReportError(ex);
                }
            }
        }


        /// <summary>
        /// Calls the system service to remove routes
        /// </summary>
        protected internal void OnRemoveRoute(RouteTargetCollection routes, RouteChangeMode mode)
        {
            // The confirmation names the whole collection and the context it is removed from.
            string message = string.Format(
                CultureInfo.CurrentCulture,
                Resources.RemoveRoutes_Confirmation,
                routes.ToString(),
                targetContext.Name
                );

            DialogResult result = Report.ShowMessage(message, MessageType.Question, MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button2, null);
            if (result == DialogResult.Yes)
            {
                try
                {
                    // Switch to hourglass cursor
                    using (new TwinCAT.Utilities.UI.HourGlass())
                    {
                        // Locally each route is passed to the service and removed from the list
                        // once its call returned without throwing; remotely the command receives
                        // the whole collection and only routes[0] is removed from the list, and
                        // only after the call returned without throwing.
                        if (TargetContext == RegisteredRoute.Local)
                        {
                            foreach (RouteTarget route in routes)
                            {
                                this.systemService.RemoveRoute(route, mode, null);
                                this.Remove(route);
                            }
                        }
                        else
                        {
                            RemoveRoutesCommand command = new RemoveRoutesCommand(
                                routes,
                                TargetContext.NetId,
                                mode,
                                new SystemServiceContext(this.systemService)
                            );

                            command.Execute(new NullProgress());
                            this.Remove(routes[0]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Report.ReportError(ex);
                }
            }
        }
        #endregion
    } //end of class RegisteredRoutesListView
}
