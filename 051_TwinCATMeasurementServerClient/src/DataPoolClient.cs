using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Client of a data pool object (its own ADS port): opens the send groups that deliver its samples.
/// </summary>
public class DataPoolClient : NodeClient
{
    public DataPoolClient(AmsNetId netId, ushort port, SerializerType serializationFormat)
    {
        SerializationFormat = serializationFormat;
        Connect(netId, port);
    }

    public ReceiveGroup OpenSendGroup()
        => new(ReadWritePayload<SendGroupOpenResponse>(0, IndexGroups.SendGroupOpen, new ConnectIndication(), 1024).Id, this);
}

/// <summary>
/// A send group of a store or data pool: answers queries with frames of samples.
/// </summary>
public class ReceiveGroup
{
    private readonly NodeClient _Client;

    public ReceiveGroup(uint id, NodeClient client)
    {
        Id = id;
        _Client = client;
    }

    public uint Id { get; }

    /// <summary>Asks for the samples the query selects.</summary>
    public void Query(DataQuery query) => _Client.Write((IndexOffsets)Id, IndexGroups.SendGroupQuery, query);
}
