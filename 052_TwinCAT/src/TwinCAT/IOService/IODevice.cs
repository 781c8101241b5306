namespace TwinCAT.IOService
{
    using System.Collections.Generic;
    using TwinCAT.Ads;

    /// <summary>
    /// An I/O device of a target: its name, ID, type, own AmsNetId, the target it belongs to and its boxes.
    /// </summary>
    public class IODevice
    {
        private readonly List<IOBoxInfo> _boxes;

        public IODevice(string deviceName, int id, DeviceType type, AmsNetId deviceNetId, AmsNetId targetNetId, List<IOBoxInfo>? boxes)
        {
            DeviceName = deviceName;
            ID = id;
            DeviceType = type;
            DeviceNetId = deviceNetId;
            TargetNetId = targetNetId;
            _boxes = boxes ?? new List<IOBoxInfo>();
        }

        public string DeviceName { get; }

        public int ID { get; }

        public DeviceType DeviceType { get; }

        public AmsNetId DeviceNetId { get; }

        public AmsNetId TargetNetId { get; }

        public IList<IOBoxInfo> Boxes => _boxes.AsReadOnly();

        public override string ToString() => $"{ID}: {DeviceName} ({DeviceNetId})";
    }
}
