namespace TwinCAT.Measurement.Engine
{
    internal partial class Environment
    {
        /// <summary>
        /// Installs the versioned driver of a library (folders libId parts below the repository) in the runtime once,
        /// and loads the types of its TMC files.
        /// </summary>
        private void InstallDriver(string repositoryDir, string libId)
        {
            if (string.IsNullOrEmpty(libId) || _InstalledVersionedDriver.Contains(libId))
            {
                return;
            }
            RuntimeClient.InstallDriver(new DriverInstallIndication(libId, repositoryDir, DriverFlags.Versioned));
            LoadTmc(repositoryDir, libId);
            _InstalledVersionedDriver.Add(libId);
        }
    }
}
