/*
 * Keeps each file path bound to at most one enabled analytics file logger across all instances.
 * ValidateUniqueEndpoint first releases this logger's earlier key. It then normalizes the FilePath
 * parameter and claims the key in a process-wide dictionary, throwing when a different Id already
 * holds it. UnregisterEndpoint drops the recorded key, so a logger holds at most one key at a
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class AnalyticsFileLoggerModule : LoggerModule
    {
        /// <summary>
        /// Static, so it is shared by every instance; maps a normalized path key to the Id of the
        /// logger that claimed it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, uint> ACTIVE_FILE_ENDPOINTS = new ConcurrentDictionary<string, uint>();
        private string _RegisteredFilePathKey;

        internal AnalyticsFileLoggerModule(Environment env, IModuleInfo moduleInfo, uint taskId, byte[] initData)
        : base(env, moduleInfo, taskId, initData)
        { }
        /// <summary>
        /// Returns null for a missing or empty parameter; otherwise e.g. "c:\data\log\" becomes
        /// "C:\DATA\LOG", so case and trailing separators do not make two paths differ.
        /// </summary>
        private string GetFilePathKey()
        {
            string pathStr = ReadParameterValueOf("FilePath");
            if (string.IsNullOrEmpty(pathStr)) return null;

            return Path.GetFullPath(pathStr)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
        }

        protected override void ValidateUniqueEndpoint()
        {
            string currentKey = GetFilePathKey();

            // Frees this logger's old key first, so changing or clearing the path or disabling the
            // logger releases the earlier path.
            UnregisterEndpoint();

            if (currentKey == null) return;

            if (!Enabled) return;

            // When the add fails and the stored Id is this logger's own, there is no conflict and
            // the key is still recorded below.
            if (!ACTIVE_FILE_ENDPOINTS.TryAdd(currentKey, Id))
            {
                if (ACTIVE_FILE_ENDPOINTS.TryGetValue(currentKey, out uint existingId))
                {
                    if (existingId != Id)
                    {
                        throw new EngineException($"Logger '{Name}' (Id: 0x{Id:X}) cannot write to file path '{currentKey}' " +
                            $"because another logger (Id: 0x{existingId:X}) is already using it.");
                    }
                }
            }

            _RegisteredFilePathKey = currentKey;
        }

        protected override void UnregisterEndpoint()
        {
            if (_RegisteredFilePathKey != null)
            {
                ACTIVE_FILE_ENDPOINTS.TryRemove(_RegisteredFilePathKey, out _);
                _RegisteredFilePathKey = null;
            }
        }
    }
}
