using System.Windows.Forms;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// Base class of the tree nodes representing PLC systems
    /// </summary>
    public abstract class PlcSystemsNode : TreeNode
    {
        /// <summary>
        /// Gets the ADS address of the node
        /// </summary>
        public abstract AmsAddress Address
        {
            get;
        }


        /// <summary>
        /// Gets the route to the target of the node
        /// </summary>
        public abstract RouteTarget Route
        {
            // Derived nodes resolve this through their Parent chain, so it only works once the
            // node sits under a RouteNode in the tree.
            get;
        }


        /// <summary>
        /// Gets the PLC information of the node
        /// </summary>
        public abstract PlcInfo PlcInfo
        {
            get;
        }


        /// <summary>
        /// Gets the PLC target information of the node
        /// </summary>
        public abstract PlcTargetInfo PlcTargetInfo
        {
            get;
        }
    }

}
