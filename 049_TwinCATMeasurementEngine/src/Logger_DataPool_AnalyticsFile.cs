/*
 * Analytics file logger under a parent object: the parent's Id goes to the MOC as ParentId, and
 * CanSetOp also requires the parent to be in Op.
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class Logger_DataPool_AnalyticsFile : Logger_AnalyticsFile
    {
        private IEngineObject _Parent;

        internal Logger_DataPool_AnalyticsFile(Environment env, LoggerConfig_AnalyticsFile config, IEngineObject parent) : base(env, config)
        {
            _Parent = parent;
            MOC.ParentId = parent.Id;
        }

        protected override bool CanSetOp()
        {
            return base.CanSetOp() && _Parent.State == ObjectState.Op;
        }
    }
}
