using System.Globalization;
using TwinCAT;

namespace EtherCAT
{
    /// <summary>
    /// Name, addresses and product identity of an EtherCAT device.
    /// </summary>
    public class EcIdentity
    {
        private readonly ProductIdentity _identity;

        public EcIdentity(string name, int physicalAddress, int autoIncrementedAddress, ProductIdentity identity)
        {
            Name = name;
            PhysicalAddress = physicalAddress;
            AutoIncrementedAddress = autoIncrementedAddress;
            _identity = identity;
        }

        public string Name { get; }

        public int PhysicalAddress { get; }

        public int AutoIncrementedAddress { get; }

        public int VendorId => _identity.VendorId;

        public int ProductCode => _identity.ProductCode;

        public int Revision => _identity.RevisionCode;

        public int SerialNumber => _identity.SerialNumber;

        /// <summary>The revision as "high-low" word, e.g. 0x00120000 gives "0018-0000".</summary>
        public string ProductRevision => string.Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D4}", (uint)Revision >> 16, Revision & 0xFFFF);

        /// <summary>The high word of the revision, e.g. 0x00120000 gives "0018".</summary>
        public string ShortProductRevision => string.Format(CultureInfo.InvariantCulture, "{0:D4}", (uint)Revision >> 16);
    }
}
