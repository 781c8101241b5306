/*
 * Settings for an image file input source: path, cycle time, playback options, an image selection
 * string and a random seed.
 */
namespace TwinCAT.Measurement.Engine;

public class InputSourceConfig_ImageFile : InputSourceConfig_Base {
    public InputSourceConfig_ImageFile(string title, long cycleTime, string path)
        : base(title, cycleTime) {
        Path = path;
    }

    public bool FastAsPossible {
        get;
        set;
    }
    public bool EndlessLoop {
        get;
        set;
    }
    public bool Shuffle {
        get;
        set;
    }
    public string Path {
        get; set;
    }
    public string SelectedImages {
        get; set;
    }
    public uint RandomSeed {
        get; set;
    }

    /// <summary>
    /// Two configs count as the same target only if both are image file configs with equal Path;
    /// the other settings are ignored.
    /// </summary>
    protected override bool _EqualTarget(InputSourceConfig_Base config) {
        var cfg = config as InputSourceConfig_ImageFile;
        if (cfg is null) {
            return false;
        }
        return Path == cfg.Path;
    }
}
