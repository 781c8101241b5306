/*
 * Keeps a result handler configuration, turns it into the creation payload (symbols, timeout,
 * samples per buffer, flags) and sends a create request for the handler through the runtime
 * client. Updated symbols reach the server through RefreshSymbols.
 */
using System.Collections.Generic;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Represents a container for a handler instance on the TwinCAT Measurement server.
    /// </summary>
    /// <remarks>This class is used internally by the <see cref="Environment"/> to store the instance of the type <see cref="Handler_Base"/>.</remarks>
    internal class MOC_ResultHandler : MeasurementObjectContent<TwinCAT.Measurement.Server.Client.ResultHandler>
    {
        /// <summary>
        /// Title is copied from the config once, at construction.
        /// </summary>
        internal MOC_ResultHandler(ResultHandlerConfig config) : base(0u)
        {
            Config = config;
            Title = config.Title;
        }

        internal ResultHandlerConfig Config { get; }
        private protected override TwinCAT.Measurement.Server.Client.ResultHandler BuildCreationPayload(Environment env)
        {
            var symbols = new PayloadCollection<Symbol>();
            // A null Config.Symbols gives an empty symbol collection rather than a null one.
            if (Config.Symbols != null) {
                symbols.AddRange(Config.Symbols);
            }
            TwinCAT.Measurement.Server.Client.ResultHandler rh = new TwinCAT.Measurement.Server.Client.ResultHandler
            {
                Symbols = symbols
            };
            rh.Timeout = Config.Timeout;
            rh.SamplesPerBuffer = Config.SamplesPerBuffer;
            rh.Flags = Config.Flags;
            return rh;
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            // The request carries CreationPayload, the config's task id, this object's Title and
            // the initial state converted to the client's state type.
            CreateResultHandlerIndication instance = new CreateResultHandlerIndication(payload: CreationPayload)
            {
                TaskId = Config.TaskId,
                Name = Title,
                ObjectState = ObjectStateConverter.ToClientState(initialState),
            };
            return env.RuntimeClient.CreateResultHandler(instance);
        }
        /// <summary>
        /// ResultHandler calls this after it has written its current input symbols into
        /// Config.Symbols, so UpdateConfig works on the current list.
        /// </summary>
        internal void RefreshSymbols(Environment env)
        {
            UpdateConfig(env);
        }

    }
}
