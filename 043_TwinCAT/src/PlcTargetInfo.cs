/*
 * Pairs a PlcInfo with the ConfiguredRoute it belongs to, and builds a display name from the route
 * name and the runtime.
 */
using System;
using TwinCAT.Ads;

namespace TwinCAT
{
    /// <summary>
    /// Ads.PlcInfo plus a RouteTarget  
    /// </summary>
    public class PlcTargetInfo : PlcInfo
    {
        ConfiguredRoute _target;

        public PlcTargetInfo(ConfiguredRoute target, PlcRuntime runtime)
            : base(target.NetId, runtime)
        {
            // The route's net id is copied into the base at construction; replacing RouteTarget
            // later does not change it.
            _target = target;
        }

        public PlcTargetInfo(PlcTargetInfo info)
            : base(info)
        {
            // Takes RouteTarget.Clone() instead of the source's route reference.
            _target = info.RouteTarget.Clone();
        }

        public ConfiguredRoute RouteTarget
        {
            get { return _target; }
            set { _target = value; }
        }

        public bool AllRuntimes
        {
            get { return this.plcRuntime == PlcRuntime.All; }
        }

        public override string ToString()
        {
            string shortString;
            // For example, a route named Panel with Runtime2 gives "Panel_RTS2", while All gives
            // just "Panel".
            if (plcRuntime != PlcRuntime.All)
                shortString = _target.Name + "_" + ShortRuntimeString();
            else
                shortString = _target.Name;
            return shortString;
        }

        private string ShortRuntimeString()
        {
            switch (plcRuntime)
            {
                case PlcRuntime.Unknown:
                    return "Unknown";
                case PlcRuntime.Runtime1:
                    return "RTS1";
                case PlcRuntime.Runtime2:
                    return "RTS2";
                case PlcRuntime.Runtime3:
                    return "RTS3";
                case PlcRuntime.Runtime4:
                    return "RTS4";
                case PlcRuntime.All:
                    return "";
                default:
                    // Values outside the listed runtimes make ToString throw.
                    throw new NotImplementedException();
            }
        }
    }
}
