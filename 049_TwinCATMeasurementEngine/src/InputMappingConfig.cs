/*
 * Carries the input mapping's flags, which default to Debug.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine;

public class InputMappingConfig {
    public InputMappingFlags Flags {
        get;
        set;
    } = InputMappingFlags.Debug;
}
