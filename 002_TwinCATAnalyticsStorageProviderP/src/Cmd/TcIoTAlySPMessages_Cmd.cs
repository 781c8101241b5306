/*
 * Command payload for the storage provider's message service that carries a service kind, a
 * message ID and a result topic, built empty or filled from a byte buffer through the inherited
 * Init.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd;

public class TcIoTAlySPMessages_Cmd : JsonPayload
{
    /// <summary>
    /// The parameterless form is unencrypted.
    /// </summary>
    public TcIoTAlySPMessages_Cmd() : this(false) { }
    public TcIoTAlySPMessages_Cmd(bool encrypted = false) : base(encrypted)
    {
        this.Service = ASP_Enum.MessageService.NONE;
        this.MessageID = 0;
        this.ResultTopic = string.Empty;
    }

    /// <summary>
    /// The chained constructor sets the defaults before Init reads the buffer.
    /// </summary>
    public TcIoTAlySPMessages_Cmd(byte[] data, bool encrypted = false) : this(encrypted) => Init(data);


    #region Properties
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    [Newtonsoft.Json.JsonProperty(PropertyName = "service")]
    public ASP_Enum.MessageService Service { get; set; }


    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonProperty(PropertyName = "messageID")]
    public uint MessageID { get; set; }
    #endregion Properties

    /// <summary>
    /// The topic where the result should be send to
    /// <para/> 
    /// template key is:
    /// <para/> 
    /// tcModuleInstanceId, tcRecorder, resultTopic
    /// </summary>
    [System.ComponentModel.ReadOnly(true)]
    [Newtonsoft.Json.JsonProperty(PropertyName = "resultTopic")]
    public string ResultTopic { get; set; }


    /// <summary>
    /// Disposal clears the ID and the topic but leaves Service as it is.
    /// </summary>
    protected override void OnDispose()
    {
        this.MessageID = 0;
        this.ResultTopic = null;
    }
}
