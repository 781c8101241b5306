/*
 * Tree node types for SymbolBrowserTreeControl, all holding the control that owns them.
 * TargetTreeNode shows a route target and gets its connection, reachability, online and ADS state
 * from the owning control, so those answers follow the control's local-context rule. It picks its
 * icon from SystemServiceIconManager based on that state. PortTreeNode shows a router port with a
 * fixed port icon. Each node calls Refresh in its constructor, and the control refreshes target
 * nodes again when routes or device states change.
 */
using System;
using System.Windows.Forms;
using TwinCAT.Router;
using TwinCAT.PlugInFramework;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.UI
    {
    /// <summary>
    /// Base tree node
    /// </summary>
    abstract class SymbolBrowserTreeNode : TreeNode
        {
        /// <summary>
        /// Every state query a node makes goes through this control.
        /// </summary>
        SymbolBrowserTreeControl _parentTree;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">node name</param>
        /// <param name="parentTree">symbol browser tree control</param>
        internal SymbolBrowserTreeNode(string name, SymbolBrowserTreeControl parentTree)
            : base(name)
            {
            _parentTree = parentTree;
            }

        /// <summary>
        /// Gets the parent tree
        /// </summary>
        protected SymbolBrowserTreeControl ParentTree
            {
            get
                {
                return this._parentTree;
                }
            }
        }

    /// <summary>
    /// target node
    /// </summary>
    class TargetTreeNode : SymbolBrowserTreeNode
        {
        RouteTarget _target;

        internal TargetTreeNode(SymbolBrowserTreeControl parentTree, RouteTarget target)
            : base(target.Name, parentTree)
            {
            this._target = target;
            // Refreshing in the constructor means the node has its text and icon before the
            // control adds it to the tree.
            Refresh();
            }

        /// <summary>
        /// Gets/Sets the route target
        /// </summary>
        public RouteTarget Target
            {
            get
                {
                return this._target;
                }
            set
                {
                // A different target refreshes the node and raises TargetChanged; assigning the
                // same target does nothing.
                if (this._target != value)
                    {
                    this._target = value;
                    OnTargetChanged();
                    }
                }
            }

        /// <summary>
        /// This event is raised when the Target changes
        /// </summary>
        public event EventHandler TargetChanged;

        /// <summary>
        /// Raises the TargetChanged event
        /// </summary>
        protected internal virtual void OnTargetChanged()
            {
            Refresh();
            if (this.TargetChanged != null)
                this.TargetChanged(this, EventArgs.Empty);
            }

        public virtual bool IsConnected
            {
            get
                {
                return ParentTree.IsConnected(Target);
                }
            }

        public virtual bool IsReachable
            {
            get
                {
                return ParentTree.IsReachable(Target);
                }
            }

        public virtual bool IsOnline
            {
            get
                {
                return ParentTree.IsOnline(Target);
                }
            }

        public virtual bool IsDisabled
            {
            get
                {
                // Always false for this type, so the icon is never drawn as disabled unless a
                // subclass overrides this.
                return false;
                }
            }

        public virtual AdsState AdsState
            {
            get
                {
                return ParentTree.AdsState(Target);
                }
            }

        #region internals

        // Update the UI
        internal void Refresh()
            {
            if (_target == null)
                {
                // A node without a target shows "Empty Device" with the icon for Invalid state and
                // not reachable.
                this.Name = "Empty Device";
                this.Text = this.Name;
                ImageIndex = SingletonPlugIn<SystemServiceIconManager>.Instance.GetDeviceImageIndex(false, AdsState.Invalid, false);
                SelectedImageIndex = ImageIndex;
                return;
                }
            this.Name = _target.Name;
            this.Text = _target.Name;
            // Both the reachability and online queries run, because the non-short-circuit & is
            // used; a target that is reachable but not online gets the icon for false.
            ImageIndex = SingletonPlugIn<SystemServiceIconManager>.Instance.GetDeviceImageIndex(IsDisabled, AdsState, IsReachable & IsOnline);
            SelectedImageIndex = ImageIndex;
            }

        #endregion // internals
        }

    /// <summary>
    /// port node
    /// </summary>
    class PortTreeNode : SymbolBrowserTreeNode
        {
        RouterPort _port;

        internal PortTreeNode(SymbolBrowserTreeControl parentTree, RouterPort port)
            : base(port.Name, parentTree)
            {
            this._port = port;
            Refresh();
            }

        /// <summary>
        /// Gets/Sets the router port
        /// </summary>
        public RouterPort Port
            {
            get
                {
                return this._port;
                }
            set
                {
                if (this._port != value)
                    {
                    this._port = value;
                    OnPortChanged();
                    }
                }
            }

        /// <summary>
        /// This event is raised when the Port changes
        /// </summary>
        public event EventHandler PortChanged;

        /// <summary>
        /// Raises the PortChanged event
        /// </summary>
        protected internal virtual void OnPortChanged()
            {
            if (this.PortChanged != null)
                this.PortChanged(this, EventArgs.Empty);
            }

        #region internals

        // Update the UI
        public void Refresh()
            {
            // A port node without a port gets the name "Empty Port" but keeps the text set by the
            // base constructor.
            if (_port == null)
                {
                this.Name = "Empty Port";
                ImageIndex = SingletonPlugIn<SystemServiceIconManager>.Instance.GetPortImageIndex();
                SelectedImageIndex = ImageIndex;
                return;
                }
            // Only Name is updated; the displayed Text remains the port name given at
            // construction, and every port uses the same icon.
            this.Name = _port.Name;
            ImageIndex = SingletonPlugIn<SystemServiceIconManager>.Instance.GetPortImageIndex();
            SelectedImageIndex = ImageIndex;
            }

        #endregion // internals
        }
    }
