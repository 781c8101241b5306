/*
 * Lists the kinds of install, service, rule engine, measurement, storage, broker, configuration,
 * data import and certificate paths that can be asked for by one enum value.
 */
namespace TwinCAT.Analytics.StorageProvider.Helper
{
    public enum PathForPropterty
    {
        /// <summary>
        /// Values count up from zero in declaration order, so inserting a member renumbers all
        /// later ones.
        /// </summary>
        Tc3InstallDir,
        Tc3FunctionsDir,

        ASPExecutionDir,
        ServiceDir,
        ConfigDir,

        RuleEngineServiceDir,
        RuleEngineSettingsDir,
        RuleEngineConfigFile,

        CurrentMeasurementCorePath,

        CurrentMeasurementSrvExe,
        MeaSrvFunctionsExternalDir,
        MeaSrvFunctionsExternalCoreExePath,

        StorageDir,
        DefaultStorageDir,

        BrokerFolderPath,

        ConfigFilePath,
        OldConfigFilePath,
        ConnParamsFilePath,

        DataImportToolDll,
        DataImportToolExe,
        DataImportTempDir,
        StorageCheckLogFile,

        CertificateFolderPath,

    }
}
