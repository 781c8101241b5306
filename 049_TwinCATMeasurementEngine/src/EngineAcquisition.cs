using System;
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// represents an acquisition of data
    /// </summary>
    internal class EngineAcquisition : IEngineAcquisition
    {
        /// <summary>
        /// Gets or sets the byte size of the engine acquisition.
        /// </summary>
        public long ByteSize { get; set; }
        /// <summary>
        /// Gets or sets the symbol name of the engine acquisition.
        /// </summary>
        public string SymbolName { get; set; }
        /// <summary>
        /// Gets or sets the index group of the engine acquisition.
        /// </summary>
        public uint IndexGroup { get; set; }
        /// <summary>
        /// Gets or sets the index offset of the engine acquisition.
        /// </summary>
        public uint IndexOffset { get; set; }
        /// <summary>
        /// Gets or sets the type name of the engine acquisition.
        /// </summary>
        public string TypeName { get; set; }
        /// <summary>
        /// Gets or sets the base type name of the engine acquisition.
        /// </summary>
        public string BaseTypeName { get; set; }
        /// <summary>
        /// Gets or sets the type GUID of the engine acquisition.
        /// </summary>
        public Guid TypeGuid { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the data is in array format for the engine acquisition.
        /// </summary>
        public bool IsArray { get; set; }
        /// <summary>
        /// Gets     or sets the array length of the engine acquisition.
        /// </summary>
        public long ArrayLength { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the engine acquisition is historical.
        /// </summary>
        public bool IsHistorical { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether the data item is an enum for the engine acquisition.
        /// </summary>
        public bool IsEnum { get; set; }
        /// <summary>
        /// Gets or sets the collection of EnumInfo objects containing information about the enums associated with the engine acquisition.
        /// </summary>
        public IEnumerable<EnumInfo> EnumInfos { get; set; }
        /// <summary>
        /// Gets or sets the start time of the engine acquisition.
        /// </summary>
        public long Start { get; set; }
        /// <summary>
        /// Gets or sets the end time of the engine acquisition.
        /// </summary>
        public long End { get; set; }
        /// <summary>
        /// Gets or sets the sampling context for the engine acquisition.
        /// </summary>
        public SamplingContext SamplingContext { get; set; }
        /// <summary>
        /// Gets or sets the oversampling mode for the engine acquisition.
        /// </summary>
        public OversamplingMode OversamplingMode { get; set; }
    }

}
