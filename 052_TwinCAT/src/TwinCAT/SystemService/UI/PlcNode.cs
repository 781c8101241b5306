/*
 * Shows one PLC runtime on a target as a tree node. The constructor stores the net ID and the
 * runtime, and sets a fixed label for each of the four runtimes. Address is rebuilt on each read
 * from the stored net ID and the port derived from the runtime. Route and PlcTargetInfo read
 * through the parent, so the node must sit under a RouteNode before they are used.
 */
using TwinCAT.Core;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.UI
{
	/// <summary>
	/// Implements a TreeNode representing a TwinCAT PLC.
	/// </summary>
	public class PlcNode : PlcSystemsNode
	{
		AmsNetId _netId;
		PlcRuntime _runtimeSystem;

		/// <summary>
		/// Any runtime other than Runtime1 to Runtime4, such as PlcRuntime.Unknown, reaches the
		/// default branch and throws, so no node is created for it.
		/// </summary>
		internal PlcNode( AmsNetId netId, PlcRuntime runtimeSystem )
		{
			_runtimeSystem = runtimeSystem;
			_netId = netId;

			switch (runtimeSystem)
			{
				case PlcRuntime.Runtime1:
					Text = "PLC1 (Port: 801)";
					break ;

                case PlcRuntime.Runtime2:
					Text = "PLC2 (Port: 811)";
					break ;

                case PlcRuntime.Runtime3:
					Text = "PLC3 (Port: 821)";
					break ;

                case PlcRuntime.Runtime4:
					Text = "PLC4 (Port: 831)";
					break ;

				default:
					throw new ErrorException("Invalid Runtime Number");
			}
		}
	


        /// <summary>
        /// Gets the configured NetID of the PLC
        /// </summary>
        public AmsNetId NetId
		{
			get { return _netId; }
		}
	
		
		/// <summary>
		/// Gets the PLC runtime number
		/// </summary>
		public PlcRuntime RuntimeSystem
		{
			get {return _runtimeSystem;}
		}


        /// <summary>
        /// Gets the AMS port to access the runtime
        /// </summary>
        public AmsPort Port
        {
            // Derived from the runtime on every call; the port in the label text is a literal and
            // does not come from here.
            get { return PlcRuntimeConverter.ToPort(_runtimeSystem); }
        }

        
		#region overloads
		
		public override AmsAddress Address
		{
			get 
			{
                AmsAddress addr = new AmsAddress(_netId, Port);

                return addr; 
			}
		}
        
        public override RouteTarget Route
        {
            // Casts the parent, so a detached node or a parent that is not a RouteNode fails here
            // instead of returning a route.
            get { return ((RouteNode)Parent).Route; }
        }


        public override PlcInfo PlcInfo
        {
            get
            {
                return new PlcInfo(NetId, RuntimeSystem);
            }
        }


        public override PlcTargetInfo PlcTargetInfo
        {
            // The route must be a ConfiguredRoute, or the cast throws.
            get { return new PlcTargetInfo((ConfiguredRoute)Route, RuntimeSystem); }
        }
        #endregion
    }
}
