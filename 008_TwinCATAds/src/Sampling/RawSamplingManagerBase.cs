/*
 * Base for raw-byte sampling managers. It keeps the start, stop and capture predicates over
 * RawSampleInfo, and the variable handle that a derived StartSampling obtains through
 * RegisterHandleNotification. UnregisterNotifications first releases the base registration, then
 * deletes that handle and resets it to zero.
 */
using System;
using System.ComponentModel;

namespace TwinCAT.Ads.Sampling
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public abstract class RawSamplingManagerBase : SamplingManagerBase
    {
        protected uint _variableHandle;
        protected Func<RawSampleInfo, bool>? _startCondition;
        protected Func<RawSampleInfo, bool>? _stopCondition;
        protected Func<RawSampleInfo, bool>? _captureFilter;

        /// <summary>
        /// Creates a variable handle and registers a device notification.
        /// Shared by both regular and fixed-buffer variants.
        /// </summary>
        protected void RegisterHandleNotification(
            string instancePath,
            int dataSize,
            NotificationSettings settings)
        {
            IAdsConnection conn = _connection ?? throw new InvalidOperationException("Sampling connection is not initialized.");

            var hr = conn.TryCreateVariableHandle(instancePath, out uint handle);
            if (hr != AdsErrorCode.NoError)
                throw new AdsException(
                    $"Failed to create variable handle for '{instancePath}': {hr}");

            try
            {
                // Register IndexGroup=0xF005 + IndexOffset=handle, length=dataSize.
                RegisterDirectNotification(
                    0xF005u,
                    handle,
                    dataSize,
                    settings);
                // The handle is stored only after registration succeeds, so
                // UnregisterNotifications deletes only a handle whose notification was registered.
                _variableHandle = handle;
            }
            catch
            {
                // If registration throws, the new handle is deleted and the exception is rethrown,
                // so a failed start does not leave the handle allocated.
                conn.TryDeleteVariableHandle(handle);
                throw;
            }
        }

        protected override void UnregisterNotifications()
        {
            base.UnregisterNotifications();

            if (_connection is not null && _variableHandle != 0)
            {
                _connection.TryDeleteVariableHandle(_variableHandle);
                // The handle is reset to zero so that a second unregister call skips deleting the
                // same handle again.
                _variableHandle = 0;
            }
        }
    }
}
