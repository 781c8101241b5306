/*
 * Pairs a device name with its AdsVersion. Empty is created once and cached, and IsEmpty checks
 * both parts.
 */
namespace TwinCAT.Ads;

public class DeviceInfo
{
    private string _name;

    private AdsVersion _version;

    private static DeviceInfo? s_Empty;

    public string Name => _name;

    public AdsVersion Version => _version;

    public static DeviceInfo Empty
    {
        get
        {
            if (s_Empty == null)
            {
                s_Empty = new DeviceInfo("", AdsVersion.Empty);
            }
            return s_Empty;
        }
    }

    public bool IsEmpty
    {
        get
        {
            // Empty only when the name is null or empty and the version is also empty; any
            // non-empty name makes the result false.
            if (string.IsNullOrEmpty(_name))
            {
                return _version.IsEmpty;
            }
            return false;
        }
    }

    public DeviceInfo(string name, AdsVersion version)
    {
        _name = name;
        _version = version;
    }
}
