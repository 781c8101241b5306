using System;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Role an object plays in a link.
    /// </summary>
    public enum LinkMode
    {
        None,
        Source,
        Sink
    }

    /// <summary>
    /// Flags can be combined; Valid being 0 means no flag is set.
    /// </summary>
    [Flags]
    public enum LinkValidation
    {
        Valid = 0,
        /// <summary>
        /// For example, InvalidSize | EmptySource = 5.
        /// </summary>
        InvalidSize = 1,
        InvalidDataType = 2,
        EmptySource = 4,
    }

    /// <summary>
    /// Values are single bits, so they can be checked as masks, yet the states are meant to be
    /// ordered.
    /// </summary>
    public enum ObjectState : ushort
    {
        Invalid = 0,
        // one or more issues has been detected an states that no transition to any higher state is possible for device
        Init = 1,
        //Init state of module reached and additional parameter are initialized
        PreOp = 2,
        //additional set of parameters are initialized
        SafeOp = 4,
        //process data properly initialized from external source
        Op = 8
    }

    public enum ModuleError
    {
        None,
        UnknownError,
        LicenseError,
        InitializationError,
    }

    /// <summary>
    /// Both = 3.
    /// </summary>
    [Flags]
    public enum OversamplingMode
    {
        None = 0,
        NormalArray = 1,
        ForcedOversampling = 2,
        Both = NormalArray | ForcedOversampling
    }

    /// <summary>
    /// Numeric values are part of the runtime protocol; do not renumber them.
    /// </summary>
    public enum PipelineStatus : uint
    {
        None = 0,
        Config = 1,
        Started = 2,
        Finished = 3,
        Paused = 4,
        /// <summary>The pipeline is done (finished); receivers end the rule with it.</summary>
        Offline = Finished,
    }

    public enum RefreshType
    {
        Write,
        SymbolChanged,
        EffectedByParameter,
        StateChanged,
    }

    /// <summary>
    /// Codes are fixed by the runtime and must not change.
    /// </summary>
    public enum TcDataAreaType : uint
    {
        Standard   = 0x00,

        InputSrc = 0x01,
        InputDst = 0x02,
        OutputSrc = 0x03,
        OutputDst = 0x04,
        Internal = 0x05,
        MArea = 0x06,
        RetainSrc = 0x07,
        RetainDst = 0x08

    }
}
