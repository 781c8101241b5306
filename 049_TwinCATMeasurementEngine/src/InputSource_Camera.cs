/*
 * Creates camera input sources and the content object that registers a camera handler with the
 * runtime. InputSource_Camera names itself, builds a MOC_InputSource_Camera and makes Input_Camera
 * inputs; the content copies the config into its own properties, turns them into a CameraHandler
 * payload and hands that, wrapped in a creation indication, to the runtime client.
 */
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class InputSource_Camera : InputSource_Base<InputSourceConfig_Camera>
    {
        internal InputSource_Camera(Environment env, InputSourceConfig_Camera config) : base(env, config)
        {
            if (string.IsNullOrEmpty(Name))
            {
                // The fallback name adds the communicator name to NetId and Port, so sources on
                // one device get different names when their communicators differ.
                Name = $"InputSource_Camera_{Config.NetId}({Config.Port})-{config.CommunicatorName}";
            }
        }
        private protected override MeasurementObjectContent CreateMOC()
        {
            return new MOC_InputSource_Camera(Config);
        }

        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_Camera(Env, inputConfig, this);
        }
    }

    internal class MOC_InputSource_Camera : MOC_InputSource<CameraHandler, InputSourceConfig_Camera>
    {
        internal MOC_InputSource_Camera(InputSourceConfig_Camera config) : base(config, 0u)
        {
            // Reads NetId, Port and CommunicatorName, so these must already hold config values
            // when this line runs.
            Title = $"CameraHandler_{NetId}({Port})-{CommunicatorName}";
        }
        protected override void SetFromConfig(InputSourceConfig_Camera config)
        {
            NetId = config.NetId;
            Port = config.Port;
            Sampletime = config.CycleTime;
            CommunicatorOid = config.CommunicatorOid;
            // the message size can only cover 31-bit images
            if (config.ImageSize >= 0x7FFFFFFF)
            {
                ImageSize = uint.MaxValue; // unlimited long msg protocol
            }
            else
            {
                ImageSize = config.ImageSize;
            }
            ImageWidth = config.ImageWidth;
            ImageHeight = config.ImageHeight;
            CommunicatorName = config.CommunicatorName;
        }
        internal string NetId { get; private set; }
        internal ushort Port { get; private set; }
        internal long Sampletime { get; private set; }
        internal uint CommunicatorOid { get; private set; }
        internal uint ImageSize { get; private set; }
        internal uint ImageWidth { get; private set; }
        internal uint ImageHeight { get; private set; }
        internal string CommunicatorName { get; private set; }

        private protected override CameraHandler BuildCreationPayload(Environment env)
        {
            // CameraFlags is 5 only for the uint.MaxValue size chosen in SetFromConfig and 4
            // otherwise; SampleTime passes Sampletime through DcBaseToMs.
            return new CameraHandler
            {
                CameraFlags = ImageSize == uint.MaxValue ? 5u : 4u,
                CommunicatorOid = CommunicatorOid,
                SampleTime = Server.Client.Helper.TimeHelper.DcBaseToMs(Sampletime),
                Address = new AdsAmsAddr(NetId, Port),
                QueueSize = 80,
                ImageWidth = ImageWidth,
                ImageHeight = ImageHeight,
                CommunicatorName = CommunicatorName
            };
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var indication = new CreateCameraHandlerIndication
            {
                CameraHandler = CreationPayload
            };
            // Task id 0, the Title as name and the initial state converted to the client enum are
            // set on the kernel payload before the runtime call.
            KernelObjectIndicationPayload kernelPayload = indication;
            kernelPayload.TaskId = 0;
            kernelPayload.Name = Title;
            kernelPayload.ObjectState = initialState.ToClientState();

            return env.RuntimeClient.CreateCameraHandler(indication);
        }
    }
}
