/*
 * Holds a root directory, a product version string and an optional file version.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    public sealed class MeasurementCoreEntry
    {
        public string RootDirectory { get; set; } = "";
        public string ProductVersion { get; set; } = "";
        public Version? FileVersion { get; set; }
    }
}
