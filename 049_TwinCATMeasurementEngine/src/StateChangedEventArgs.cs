/*
 * Event arguments that pair an engine's new state with its previous one; both are set once and are
 * readable only inside the assembly.
 */
using System;

namespace TwinCAT.Measurement.Engine
{
    public class StateChangedEventArgs : EventArgs
    {
        internal EngineState State { get; private set; }

        internal EngineState PreState { get; private set; }

        internal StateChangedEventArgs(EngineState newState, EngineState prevState)
        {
            this.State = newState;
            this.PreState = prevState;
        }
    }
}
