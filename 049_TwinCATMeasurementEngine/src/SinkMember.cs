/*
 * Link entry kept by a sink: it holds a source and an optional custom name, and turns the source's
 * acquisition symbol into a configuration symbol for the server.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Represents an input custom function call on a external source
    /// </summary>
    internal class SinkMember : EngineMemberBase, ISinkMember
    {
        public SinkMember(string customSymbolName)
        {
            CustomSymbolName = customSymbolName;
            Name = customSymbolName;
        }

        public override string Status => "UNKOWN";
        public string CustomSymbolName { get; }
        public IDataPointerSource_Internal Source
        {
            get;
            set;
        }
        ILinkableSource ILinkableSink.BaseInput => Source;
        /// <summary>
        /// Follows a chain of sinks back to the first non-sink source; e.g. if Source is itself a
        /// sink, its RootInput is returned. Null when no source is set.
        /// </summary>
        public ILinkableSource RootInput => Source == null ? null : (Source is ILinkableSink sinkSource) ? sinkSource.RootInput : Source;
        public void UnregisterOnBase()
        {
            Source?.UnRegisterLinkedInput(this);
        }

        public Symbol CreateConfigSymbol()
        {
            Symbol rootInp = Source?.Acquisition;
            // Without a source or acquisition symbol the result is null, and
            // Sink_Base.InputSymbols passes it into the list as is.
            if (rootInp == null) { return null; }
            // CustomSymbolName replaces only the name; address, size, comment and type all come
            // from the acquisition symbol.
            return new Symbol
            {
                Name = CustomSymbolName ?? rootInp.Name,
                IndexGroup = rootInp.IndexGroup,
                IndexOffset = rootInp.IndexOffset,
                Size = rootInp.Size,
                Comment = rootInp.Comment,
                TypeName = rootInp.TypeName,
                TypeGuid = rootInp.TypeGuid
            };
        }
    }
}
