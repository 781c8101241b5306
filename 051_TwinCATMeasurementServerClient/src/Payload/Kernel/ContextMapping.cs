/*
 * Payload that pairs a data context with a context mask, serialized in that property order.
 */
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client.Payload.Kernel;
public class ContextMapping : IPayloadContent
{
    [PropertyOrder(1)]
    public uint DataContext { get; set; }

    [PropertyOrder(2)]
    public uint ContextMask { get; set; }
}
