using System.Xml.Serialization;
using Newtonsoft.Json;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// A collection of <see cref="ObjectSetParamIndication"/> payloads.
/// </summary>
/// <remarks>
/// This class enables batching of multiple parameter update requests into a single indication.
/// </remarks>
[XmlType("ObjSetParamMultiInd")]
[JsonObject("ObjSetParamMultiInd")]
public class ObjectSetParamMultiIndication : MultiIndication<ObjectSetParamIndication>
{
    /// <summary>
    /// Adds multiple item entries to the collection, each representing a parameter update with the specified data.
    /// </summary>
    /// <param name="paramId">The parameter identifier to set.</param>
    /// <param name="paramData">The parameter data to be set.</param>
    /// <param name="objectIds">The collection of target object identifiers (OIDs).</param>
    /// <remarks>
    /// Each object ID in <paramref name="objectIds"/> generates a corresponding <see cref="ObjectSetParamIndication"/>
    /// with the same <paramref name="paramId"/> and <paramref name="paramData"/>.
    /// The items share the same parameter update (PID and data),
    /// while addressing different target objects (OIDs).
    /// </remarks>
    public void AddItems(uint paramId, byte[] paramData, uint[] objectIds)
    {
        // Built in full before AddRange, so Items changes in one step. A null objectIds throws
        // here before Items is touched, and an empty one adds nothing.
        Item[] items = new Item[objectIds.Length];
        for (int i = 0; i < objectIds.Length; i++)
        {
            // Every item receives the same paramData array reference, so changing those bytes
            // afterwards changes the data of all these items.
            items[i] = CreateItem(paramId, paramData, objectIds[i]);
        }

        Items.AddRange(items);
    }

    /// <summary>
    /// Adds multiple item entries to the collection, each representing a parameter update of one object.
    /// </summary>
    /// <param name="objectId">The target object identifier (OID).</param>
    /// <param name="ParamId_ParamData">The parameter identifiers to set, each with the data to be set.</param>
    /// <remarks>
    /// Each entry in <paramref name="ParamId_ParamData"/> generates a corresponding <see cref="ObjectSetParamIndication"/>
    /// addressing the same <paramref name="objectId"/>.
    /// </remarks>
    public void AddItems(uint objectId, (uint ParamId, byte[] ParamData)[] ParamId_ParamData)
    {
        // One item per (ParamId, ParamData) pair, all addressing objectId, in array order.
        // Repeated ParamIds stay as separate updates.
        Item[] items = new Item[ParamId_ParamData.Length];
        for (int i = 0; i < ParamId_ParamData.Length; i++)
        {
            items[i] = CreateItem(ParamId_ParamData[i].ParamId, ParamId_ParamData[i].ParamData, objectId);
        }

        Items.AddRange(items);
    }

    /// <summary>
    /// Creates a new <see cref="Item"/> containing an <see cref="ObjectSetParamIndication"/>.
    /// </summary>
    /// <param name="pid">The parameter identifier to set.</param>
    /// <param name="paramData">The expected parameter data to be set.</param>
    /// <param name="oid">The target object identifier.</param>
    /// <returns>An <see cref="Item"/> configured for a parameter update.</returns>
    public Item CreateItem(uint pid, byte[] paramData, uint oid)
    {
        // paramData is stored by reference without a copy. Null is allowed, and its Base64 form is
        // "".
        return new Item
        {
            Content = new ObjectSetParamIndication
            {
                Pid = pid,
                ParamData = paramData,
                Oid = oid,
            },
        };
    }
}
