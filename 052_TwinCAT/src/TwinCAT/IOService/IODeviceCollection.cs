/*
 * Holds IO devices in a list kept in ascending ID order, beside two indexes, one by device ID and
 * one by AMS net ID. Every add goes through addInternal, which fills all three structures, and the
 * list is then re-sorted. Mutations and index lookups lock on the collection instance. A read-only
 * flag, set in the shown code only on copies made by ReadOnlyCollection and carried over by the
 * copy constructor, makes Add, AddRange and Clear throw. Static comparison methods let callers
 * build differently ordered copies through GetSorted.
 */
namespace TwinCAT.IOService
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using TwinCAT.Ads;
    using TwinCAT.Core;
    

    public class IODeviceCollection : System.Collections.Generic.ICollection<IODevice>
    {
        private bool _isReadOnly;
        private List<IODevice> _devices = new List<IODevice>();
        private Dictionary<AmsNetId, IODevice> _deviceNetIdDictionary = new Dictionary<AmsNetId, IODevice>();
        private Dictionary<int, IODevice> _deviceIdDictionary = new Dictionary<int, IODevice>();

        internal IODeviceCollection() { }
        internal IODeviceCollection(IEnumerable<IODevice> coll) { AddRange(coll); }
        /// <summary>
        /// The devices are copied through AddRange before the flag is copied, because AddRange
        /// throws once the flag is set.
        /// </summary>
        internal IODeviceCollection(IODeviceCollection coll) { AddRange(coll); this._isReadOnly = coll._isReadOnly; }

        /// <summary>
        /// read-only version of this collection
        /// </summary>
        public IODeviceCollection ReadOnlyCollection
        {
            get
            {
                IODeviceCollection coll = new IODeviceCollection();
                // Holding the source's lock keeps a concurrent Add or Clear from changing it while
                // AddRange enumerates it; the copy is marked read-only only after it is filled.
                lock (this)
                {
                    coll.AddRange(this);
                }
                coll.SetReadonly(true);
                return coll;
            }
        }


        public bool TryGetDevice(AmsNetId netId, [NotNullWhen(returnValue: true)] out IODevice? device)
        {
            lock (this)
            {
                return this._deviceNetIdDictionary.TryGetValue(netId, out device);
            }
            
        }

        public bool TryGetDevice(int deviceId, [NotNullWhen(returnValue: true)] out IODevice? device)
        {
            lock (this)
            {
                return this._deviceIdDictionary.TryGetValue(deviceId, out device);
            }

        }

        /// <summary>
        /// Returns null on a miss instead of throwing, by discarding TryGetDevice's result.
        /// </summary>
        public IODevice? Lookup(int deviceId)
        {
            IODevice? device = null;
            this.TryGetDevice(deviceId, out device);
            return device;
        }

        public IODevice? Lookup(AmsNetId deviceNetId)
        {
            IODevice? device = null;
            this.TryGetDevice(deviceNetId, out device);
            return device;
        }

        public IEnumerator<IODevice> GetEnumerator()
        {
            // Enumeration takes no lock and walks the live list, so an Add or Clear during a
            // foreach makes List's enumerator throw InvalidOperationException.
            return this._devices.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)_devices).GetEnumerator();
        }


        public void Add(IODevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            // Argument checks run before the lock, so a bad device is rejected before the
            // read-only check.
            if (device.DeviceNetId == null)
                throw new ArgumentException("DeviceNetId not specified");
            lock (this)
            {
                if (_isReadOnly)
                    throw new ErrorException("Collection is readonly");
                addInternal(device);
                // Re-sorting after each single add keeps ID order, e.g. adding ID 3 to devices 1
                // and 5 yields 1, 3, 5.
                this._devices.Sort(CompareDevicesById);
            }
        }

        void addInternal(IODevice device)
        {
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (device.DeviceNetId == null)
                throw new ArgumentException("DeviceNetId not specified");
            this._devices.Add(device);
            // Device IDs must be unique, since Dictionary.Add throws ArgumentException on a
            // repeated key.
            this._deviceIdDictionary.Add(device.ID, device);
            // Devices whose net ID equals AmsNetId.Empty are left out of the net-ID index, so they
            // can be found by ID but not by net ID.
            if (device.DeviceNetId != null && device.DeviceNetId != AmsNetId.Empty)
                this._deviceNetIdDictionary.Add(device.DeviceNetId, device);
        }

        public void AddRange(IEnumerable<IODevice> coll)
        {
            lock (this)
            {
                if (_isReadOnly)
                    throw new ErrorException("Collection is readonly");
                foreach (IODevice device in coll)
                {
                    addInternal(device);
                }
                // AddRange sorts once after all inserts rather than after each device.
                this._devices.Sort(CompareDevicesById);
            }
        }

        public void Clear()
        {
            lock (this)
            {
                if (_isReadOnly)
                    throw new ErrorException("Collection is readonly");
                // All three structures are emptied together, so neither index keeps a device that
                // enumeration no longer yields.
                this._deviceIdDictionary.Clear();
                this._deviceNetIdDictionary.Clear();
                this._devices.Clear();
            }
        }

        public bool Contains(IODevice item)
        {
            lock (this)
            {
                return this._devices.Contains(item);
            }
        }

        public void CopyTo(IODevice[] array, int arrayIndex)
        {
            lock (this)
            {
                this._devices.CopyTo(array, arrayIndex);
            }
        }

        public int Count
        {
            get
            {
                // Count is read without the lock.
                return this._devices.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return this._isReadOnly;
            }
        }

        void SetReadonly(bool set)
        {
            this._isReadOnly = set;
        }

        public bool Remove(IODevice item)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        internal IODeviceCollection Clone()
        {
            return new IODeviceCollection(this);
        }

        public static IODeviceCollection GetSorted(IODeviceCollection coll, Comparison<IODevice> comparison)
        {
            // The copy keeps the source's indexes and read-only flag; only the list order changes,
            // and a later Add on a writable copy sorts it back by ID.
            IODeviceCollection newColl = new IODeviceCollection(coll);
            newColl._devices.Sort(comparison);
            return newColl;
        }

        public static int CompareDevicesById(IODevice x, IODevice y)
        {
            // Returns -1, 0 or 1 by explicit comparison, e.g. IDs 2 and 7 give -1.
            if (x.ID == y.ID)
                return 0;
            else if (x.ID > y.ID)
                return 1;
            return -1;
        }

        public static int CompareDevicesByName(IODevice x, IODevice y)
        {
            // Names compare ordinally ignoring case, so "Term" and "TERM" sort as equal.
            return StringComparer.OrdinalIgnoreCase.Compare(x.DeviceName, y.DeviceName);
        }

        public static int CompareDevicesByNetId(IODevice x, IODevice y)
        {
            // The order comes from AmsNetId's own CompareTo.
            return x.DeviceNetId.CompareTo(y.DeviceNetId);
        }
    }

}
