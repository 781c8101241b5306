/*
 * Turns an InputSourceConfig_ImageFile into a runtime image file handler. InputSource_ImageFile
 * falls back to a name built from the config title and creates Input_ImageFile inputs.
 * MOC_InputSource_ImageFile copies the config into its own properties in SetFromConfig. It packs
 * them into an ImageFileHandler payload and sends it in a CreateImageFileHandlerIndication through
 * the runtime client.
 */
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;

namespace TwinCAT.Measurement.Engine;

internal class InputSource_ImageFile : InputSource_Base<InputSourceConfig_ImageFile>, IImageFileSource {
    internal InputSource_ImageFile(Environment env, InputSourceConfig_ImageFile config)
        : base(env, config) {
        // An empty name is replaced with one built from the config title.
        if (string.IsNullOrEmpty(Name)) {
            Name = $"InputSource_ImageFile_{Config.Title}";
        }
    }

    private protected override MeasurementObjectContent CreateMOC() {
        return new MOC_InputSource_ImageFile(Config);
    }

    private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig) {
        return new Input_ImageFile(Env, inputConfig, this);
    }
}

internal class MOC_InputSource_ImageFile : MOC_InputSource<ImageFileHandler, InputSourceConfig_ImageFile> {
    internal MOC_InputSource_ImageFile(InputSourceConfig_ImageFile config)
        : base(config, 0) {
        Title = "ImageFileHandler_" + Path;
    }
    protected override void SetFromConfig(InputSourceConfig_ImageFile config) {
        Sampletime = config.CycleTime;
        Path = config.Path;
        FastAsPossible = config.FastAsPossible;
        Endless = config.EndlessLoop;
        Shuffle = config.Shuffle;
        SelectImages = config.SelectedImages;
        RandomSeed = config.RandomSeed;
    }

    internal long Sampletime {
        get; private set;
    }

    internal string Path {
        get;
        private set;
    }

    bool FastAsPossible {
        get;
        set;
    }

    bool Endless {
        get;
        set;
    }

    bool Shuffle {
        get;
        set;
    }

    string SelectImages {
        get;
        set;
    }

    uint RandomSeed {
        get;
        set;
    }

    /// <summary>
    /// Each enabled option adds its flag. For example, FastAsPossible and Shuffle set with empty
    /// SelectImages give FastAsPossible | Shuffle. A non-empty selection string adds SelectImages
    /// and is sent as Pattern, while null is sent as an empty string. The cycle time is converted
    /// from DC base units to milliseconds.
    /// </summary>
    private protected override ImageFileHandler BuildCreationPayload(Environment env) {
        ImageFileHandlerFlags flags = 0;
        if (FastAsPossible) {
            flags |= ImageFileHandlerFlags.FastAsPossible;
        }
        if (Endless) {
            flags |= ImageFileHandlerFlags.InfinityLoop;
        }
        if (Shuffle) {
            flags |= ImageFileHandlerFlags.Shuffle;
        }
        if (!string.IsNullOrEmpty(SelectImages)) {
            flags |= ImageFileHandlerFlags.SelectImages;
        }
        var creationPayload = new ImageFileHandler {
            ImageFileFlags = (uint)flags,
            SampleTime = TimeHelper.DcBaseToMs(Sampletime),
            Path = Path,
            Pattern = SelectImages ?? string.Empty
        };
        // A seed of zero sends no Seed property at all.
        if (RandomSeed != 0) {
            creationPayload.Properties.Add(new Property("Seed", RandomSeed.ToString()));
        }

        return creationPayload;
    }

    private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState) {
        // Task id 0 is used, and the initial state is converted to the client's state type.
        var createRequest = new CreateImageFileHandlerIndication {
            TaskId = 0,
            Name = this.Title,
            ObjectState = initialState.ToClientState(),
            ImageFileHandler = CreationPayload
        };

        return env.RuntimeClient.CreateImageFileHandler(createRequest);
    }
}
