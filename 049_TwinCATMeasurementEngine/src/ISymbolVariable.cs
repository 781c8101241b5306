using Newtonsoft.Json;

using TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// PLC symbol seen through ADS; Oid and Pid identify the object that owns it.
    /// </summary>
    public interface ISymbolVariable : IEngineVariable
    {
        uint Oid { get; }
        uint Pid { get; }

        /// <summary>
        /// When true, DynamicIndex picks the element inside a dynamic array.
        /// </summary>
        bool IsDynamic { get; }

        long[] DynamicIndex { get; }

        string SymbolShortName { get; }

        string DisplayName { get; }

        /// <summary>
        /// Size and offset are given in bits, so that BIT and packed members can be addressed.
        /// </summary>
        long BitSize { get; }

        /// <summary>
        /// Offset in bits; for example, bit 3 of byte 2 is offset 19.
        /// </summary>
        long BitOffset { get; }

        /// <summary>
        /// When true, the symbol is left out of code generation.
        /// </summary>
        bool DisableCodegeneration { get; }

        /// <summary>
        /// Non-Blocking write request and update internal value cache
        /// </summary>
        /// <param name="data">textual data</param>
        /// <returns>success if true otherwise output logger message</returns>
        bool TryWriteValue(string data);

        /// <summary>
        /// should be Blocking but isnt yet
        /// PLC Restart might corrupts internal readback
        /// </summary>
        /// <param name="data"></param>
        void WriteValue(string data);
    }
}
