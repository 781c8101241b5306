/*
 * An engine object that receives links from data-pointer sources, each optionally renamed; the
 * links can be cleared.
 */
using Newtonsoft.Json;

namespace TwinCAT.Measurement.Engine
{
    public interface ISink : IEngineObject
    {     
        void ClearLinks();
        void AddLink(IDataPointerSource source, string customSymbolName = null);
    }
}
