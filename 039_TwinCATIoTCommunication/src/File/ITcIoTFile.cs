/*
 * Gives read access to a recorded file: its symbol description plus the binary samples between two
 * timestamps.
 */
using System;
using System.Collections.Generic;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public interface ITcIoTFile : IDisposable
    {
        /// <summary>
        /// Symbol description about the variables prepare in data 
        /// </summary>
        TcIoTSymbolStream SymbolInfo { get; }

        /// <summary>
        /// downSamplingFactor defaults to 1, and the diagnostics and query flags are optional.
        /// </summary>
        IEnumerable<TcIoTBinaryStreamSample> GetBinaryStreamSamples(long StartTime, long EndTime, uint downSamplingFactor = 1, TwinCAT.IoT.Communication.Diagnositics.QueueDiagnositics queueDiagnositics = null, QueryFlags flags = QueryFlags.None);
    }
}
