/*
 * Pairs one device type with its name, group, manufacturer and fieldbus; the constructor sets each
 * property once and nothing changes them afterwards.
 */
namespace TwinCAT
{
    /// <summary>
    /// Describes a <see cref="DeviceType"/>: its name, group, manufacturer and fieldbus.
    /// </summary>
    public class IODeviceInfo
    {
        public IODeviceInfo(string name, DeviceType type, DeviceGroup group, string manufacturer, FieldbusType fieldbus)
        {
            Name = name;
            Type = type;
            Group = group;
            Manufacturer = manufacturer;
            Fieldbus = fieldbus;
        }

        public string Name { get; }

        public DeviceType Type { get; }

        public DeviceGroup Group { get; }

        public string Manufacturer { get; }

        public FieldbusType Fieldbus { get; }
    }
}
