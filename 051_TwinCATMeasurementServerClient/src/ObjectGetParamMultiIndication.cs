using Newtonsoft.Json;
using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// A container for multiple <see cref="ObjectGetParamIndication"/> items that can be serialized as a single indication.
/// </summary>
/// <remarks>
/// This class enables batching of multiple parameter queries into a single indication.
/// Each <see cref="Item"/> represents one individual parameter query.
/// </remarks>
[XmlType("ObjGetParamMultiInd")]
[JsonObject("ObjGetParamMultiInd")]
public class ObjectGetParamMultiIndication : MultiIndication<ObjectGetParamIndication>
{
    /// <summary>
    /// Adds multiple item entries to the collection, each representing a parameter query with the specified size.
    /// </summary>
    /// <param name="paramId">The parameter identifier to query.</param>
    /// <param name="paramSize">The expected size (in bytes) of the returned parameter data.</param>
    /// <param name="objectIds">The collection of target object identifiers (OIDs).</param>
    /// <remarks>
    /// Each object ID in <paramref name="objectIds"/> generates a corresponding <see cref="ObjectGetParamIndication"/>
    /// with the same <paramref name="paramId"/> and <paramref name="paramSize"/>.
    /// The items share the same parameter request configuration (PID and size),
    /// while addressing different target objects (OIDs).
    /// </remarks>
    public void AddItems(uint paramId, uint paramSize, uint[] objectIds)
    {
        // The array is filled completely before AddRange, so Items changes only once every entry
        // is built. A null objectIds throws here with Items untouched, and an empty one adds
        // nothing.
        Item[] items = new Item[objectIds.Length];
        for (int i = 0; i < objectIds.Length; i++)
        {
            // Items keep the order of objectIds, and duplicate IDs are not merged, so {5, 5} gives
            // two identical queries.
            items[i] = CreateItem(paramId, paramSize, objectIds[i]);
        }

        Items.AddRange(items);
    }

    /// <summary>
    /// Adds multiple item entries to the collection, each representing a parameter query of one object.
    /// </summary>
    /// <param name="objectId">The target object identifier (OID).</param>
    /// <param name="ParamId_ParamSize">The parameter identifiers to query, each with the expected size (in bytes) of the returned parameter data.</param>
    /// <remarks>
    /// Each entry in <paramref name="ParamId_ParamSize"/> generates a corresponding <see cref="ObjectGetParamIndication"/>
    /// addressing the same <paramref name="objectId"/>.
    /// </remarks>
    public void AddItems(uint objectId, (uint ParamId, uint ParamSize)[] ParamId_ParamSize)
    {
        // Every (ParamId, ParamSize) pair becomes its own query against objectId, in array order.
        // A null array throws before Items is touched.
        Item[] items = new Item[ParamId_ParamSize.Length];
        for (int i = 0; i < ParamId_ParamSize.Length; i++)
        {
            items[i] = CreateItem(ParamId_ParamSize[i].ParamId, ParamId_ParamSize[i].ParamSize, objectId);
        }

        Items.AddRange(items);
    }

    /// <summary>
    /// Creates a new <see cref="Item"/> containing an <see cref="ObjectGetParamIndication"/>.
    /// </summary>
    /// <param name="pid">The parameter identifier to query.</param>
    /// <param name="size">The expected size (in bytes) of the returned parameter data.</param>
    /// <param name="oid">The target object identifier.</param>
    /// <returns>An <see cref="Item"/> configured for a parameter query.</returns>
    public Item CreateItem(uint pid, uint size, uint oid)
    {
        // Each call builds a new indication, so items never share an instance.
        return new Item
        {
            Content = new ObjectGetParamIndication
            {
                Pid = pid,
                ParamSize = size,
                Oid = oid,
            },
        };
    }
}
