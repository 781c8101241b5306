// Stand-in for the older symbol-name members of the maker's ADS client (not served): typed ("Ex") device notifications and
// ReadSymbol; called members only, written from the callers. A notification on a symbol delivers its value as the given
// type: a class or struct laid out with StructLayout (unmarshalled by the runtime's interop marshaller).
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace TwinCAT.Ads
{
    public delegate void AdsNotificationExEventHandler(object sender, AdsNotificationExEventArgs e);

    public class AdsNotificationExEventArgs : EventArgs
    {
        public AdsNotificationExEventArgs(object? userData, object value)
        {
            UserData = userData;
            Value = value;
        }

        public object? UserData { get; }

        public object Value { get; }
    }

    public partial class AdsClient
    {
        private readonly ConcurrentDictionary<uint, Type> _notificationTypes = new();

        /// <summary>Raised for the samples of the notifications added by <see cref="AddDeviceNotificationEx"/>, with their typed value.</summary>
        public event AdsNotificationExEventHandler? AdsNotificationEx;

        /// <summary>Adds a notification on the value of <paramref name="variableName"/>, delivered as <paramref name="type"/>.</summary>
        public int AddDeviceNotificationEx(string variableName, AdsTransMode transMode, int cycleTime, int maxDelay, object? userData, Type type)
        {
            ThrowOnError(TryAddDeviceNotification(variableName, Marshal.SizeOf(type), new NotificationSettings(transMode, cycleTime, maxDelay), userData, out uint handle));
            _notificationTypes[handle] = type;
            return (int)handle;
        }

        public void DeleteDeviceNotification(int notificationHandle)
        {
            _notificationTypes.TryRemove((uint)notificationHandle, out _);
            DeleteDeviceNotification((uint)notificationHandle);
        }

        private void OnDeviceNotificationEx(uint handle, object? userData, ReadOnlySpan<byte> sample)
        {
            if (AdsNotificationEx == null || !_notificationTypes.TryGetValue(handle, out var type))
            {
                return;
            }
            object value;
            var bytes = sample.ToArray();
            var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                value = Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), type)!;
            }
            finally
            {
                pinned.Free();
            }
            AdsNotificationEx(this, new AdsNotificationExEventArgs(userData, value));
        }

        /// <summary>Reads the value of the symbol <paramref name="name"/> as <paramref name="type"/> (a string of up to 80 characters, the IEC default length).</summary>
        public object ReadSymbol(string name, Type type, bool reloadSymbolInfo)
        {
            uint handle = CreateVariableHandle(name);
            try
            {
                var result = Wait(this.ReadAnyAsync(IndexGroupValueByHandle, handle, type, type == typeof(string) ? new[] { 80 } : null, CancellationToken.None));
                ThrowOnError(result.ErrorCode);
                return result.Value;
            }
            finally
            {
                DeleteVariableHandle(handle);
            }
        }
    }
}
