/*
 * A source that also exposes the result-handler inputs it holds.
 */
using System.Collections.Generic;
namespace TwinCAT.Measurement.Engine
{
    public interface IResultHandler : ISource_Base
    {
        IEnumerable<IResultHandlerInput> Inputs { get; }
    }
}
