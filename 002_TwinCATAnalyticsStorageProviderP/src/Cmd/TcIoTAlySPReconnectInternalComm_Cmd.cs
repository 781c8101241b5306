/*
 * Command payload that carries a list of storage GUIDs, starting with an empty list and optionally
 * filled from a byte buffer.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd;

public class TcIoTAlySPReconnectInternalComm_Cmd : JsonPayload
{
    #region Properties
    [Newtonsoft.Json.JsonProperty(PropertyName = "storageGuids")]
    public List<Guid> StorageGuids { get; set; }

    #endregion Properties

    public TcIoTAlySPReconnectInternalComm_Cmd(bool encrypted = false) : base(encrypted)
    {
        this.StorageGuids = new List<Guid>();
    }

    public TcIoTAlySPReconnectInternalComm_Cmd(byte[] data) : this(data, false) { }
    public TcIoTAlySPReconnectInternalComm_Cmd(byte[] data, bool encrypted) : this(encrypted) => Init(data);


    protected override void OnDispose()
    {
        // The setter is public, so the list may already be null here; it is emptied and then
        // dropped.
        if (this.StorageGuids != null)
        {
            this.StorageGuids.Clear();
            this.StorageGuids = null;
        }
    }
}
