/*
 * Shows one PLC task as a tree node. It stores the net ID, runtime, task ID and an AdsTaskInfo,
 * and reads name, cycle time and priority from that info object on each call. The constructor sets
 * no label, so the text is left to whoever creates the node. Address and Route come from the
 * parent, which must be a PlcNode, while PlcInfo uses the node's own stored values.
 */
using TwinCAT.Ads;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// Implements a node representing a TwinCAT PLC task
    /// </summary>
    public class TaskNode : PlcSystemsNode
    {
        AmsNetId _netId;
        PlcRuntime _plcRuntime;
        AdsTaskInfo _taskInfo;
        int _taskId;

        internal TaskNode(AmsNetId netId, PlcRuntime runtime, 
            int taskId, AdsTaskInfo info)
        {
            _netId = netId;
            _plcRuntime = runtime;
            _taskInfo = info;
            _taskId = taskId;
        }


        public int TaskId
        {
            get { return _taskId; }
        }


        public string TaskName
        {
            get { return _taskInfo.TaskName; }
        }


        public int CycleTime
        {
            get { return _taskInfo.CycleTime; }
        }


        public int Priority
        {
            get { return _taskInfo.Priority; }
        }

        #region overrides

        public override AmsAddress Address
        {
            // Casts the parent to PlcNode; a detached node or any other parent throws.
            get { return ((PlcNode)Parent).Address; }
        }


        public override RouteTarget Route
        {
            // The parent PlcNode in turn reads its own parent, so this works only with a
            // RouteNode, PlcNode, TaskNode chain.
            get { return ((PlcNode)Parent).Route; }
        }




        public override PlcInfo PlcInfo
        {
            get
            { 
                return new PlcInfo(_netId, _plcRuntime);
            }
        }
        

        public override PlcTargetInfo PlcTargetInfo
        {
            get
            {
                // The route from that chain must be a ConfiguredRoute, or the cast throws.
                return new PlcTargetInfo((ConfiguredRoute)Route, _plcRuntime);
            }
        }
        #endregion
    }

}
