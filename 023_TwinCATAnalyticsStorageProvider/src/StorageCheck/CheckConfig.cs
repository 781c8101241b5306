/*
 * Defines which storage checks apply to each store type and in what order they may run.
 * AvailableStagesByStore lists the stages each store type supports. StageDependencies records, for
 * each stage, the stages that must come before it. StageChilds holds the same links the other way
 * round, from a stage to the stages directly below it. For example, Connect leads to
 * LookForExistingData and DatabaseWrite, and DatabaseWrite leads to DatabaseRead and
 * DatabaseDelete. All three tables are public, mutable static fields, so any change to them is
 * seen by every caller.
 */
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck;

/// <summary>
/// Static lookup tables with one helper, GetAvailableStages. For a store type that has no entry in
/// AvailableStagesByStore, the helper returns CheckStages.None rather than throwing.
/// </summary>
public static class CheckConfig
{
    /// <summary>
    /// Each value combines several CheckStages with bitwise OR, so a single store type carries a
    /// whole set of stages. To test whether a stage applies, AND it against the value. For example,
    /// CSVFile includes HasWritePermission but not Ping, while MsSQL includes Ping but not
    /// PathLength. Only PostgreSQL, MsSQL_Plain and Apache_IoTDB add LookForBaseTables. Adding a
    /// store type here is enough to make GetAvailableStages return its stages.
    /// </summary>
    public static Dictionary<eStoreType, CheckStages> AvailableStagesByStore = new()
    {
        // Connecting, Pathlength, Path existence...
        [eStoreType.AnalyticsFile] = CheckStages.Connect  | CheckStages.PathLength            | CheckStages.PathExistance                  | CheckStages.HasWritePermission                                        | CheckStages.LookForExistingData,
        [eStoreType.CSVFile] = CheckStages.Connect | CheckStages.PathLength     | CheckStages.PathExistance                  | CheckStages.HasWritePermission                                        | CheckStages.LookForExistingData,

        // Ping, Connecting, CRUD Operatoins
        [eStoreType.MsSQL] = CheckStages.Ping | CheckStages.Connect        | CheckStages.Disconnect | CheckStages.DatabaseWrite | CheckStages.DatabaseRead | CheckStages.DatabaseDelete           | CheckStages.LookForExistingData,
        [eStoreType.AzureBlob]  = CheckStages.Ping | CheckStages.Connect        | CheckStages.Disconnect | CheckStages.DatabaseWrite | CheckStages.DatabaseRead | CheckStages.DatabaseDelete           | CheckStages.LookForExistingData,
        [eStoreType.InfluxDB_Plain]     = CheckStages.Ping | CheckStages.Connect        | CheckStages.Disconnect | CheckStages.DatabaseWrite | CheckStages.DatabaseRead | CheckStages.DatabaseDelete           | CheckStages.LookForExistingData,

        // Additionally .. check Table existance
        [eStoreType.PostgreSQL]       = CheckStages.Ping | CheckStages.Connect | CheckStages.Disconnect | CheckStages.DatabaseWrite | CheckStages.DatabaseRead | CheckStages.DatabaseDelete           | CheckStages.LookForExistingData | CheckStages.LookForBaseTables,
        [eStoreType.MsSQL_Plain] = CheckStages.Ping | CheckStages.Connect | CheckStages.Disconnect | CheckStages.DatabaseWrite | CheckStages.DatabaseRead | CheckStages.DatabaseDelete           | CheckStages.LookForExistingData | CheckStages.LookForBaseTables,
        [eStoreType.Apache_IoTDB]     = CheckStages.Ping | CheckStages.Connect | CheckStages.Disconnect | CheckStages.DatabaseWrite | CheckStages.DatabaseRead | CheckStages.DatabaseDelete           | CheckStages.LookForExistingData | CheckStages.LookForBaseTables,
    };

    // Which child is dependent on which parent,
    // While traversing the parents of a node, stop at the last appearing dependency
    public static Dictionary<CheckStages, IEnumerable<CheckStages>> StageDependencies = new()
    {
        [CheckStages.PathLength]            = Array.Empty<CheckStages>(),
        [CheckStages.PathExistance]         = Array.Empty<CheckStages>(),
        [CheckStages.Ping]                  = Array.Empty<CheckStages>(),
        [CheckStages.Connect]               = Array.Empty<CheckStages>(),
        [CheckStages.Disconnect]            = Array.Empty<CheckStages>(),
        [CheckStages.HasWritePermission]    = new[] { CheckStages.PathExistance },
        [CheckStages.LookForExistingData]   = new[] { CheckStages.Connect },
        [CheckStages.DatabaseWrite]         = new[] { CheckStages.Connect },
        [CheckStages.DatabaseRead]          = new[] { CheckStages.DatabaseWrite },
        [CheckStages.DatabaseDelete]        = new[] { CheckStages.DatabaseWrite },
    };

    // Which first degree child, node is a parent of
    public static Dictionary<CheckStages, IEnumerable<CheckStages>> StageChilds = new()
    {
        [CheckStages.PathLength] = Array.Empty<CheckStages>(),
        [CheckStages.HasWritePermission] = Array.Empty<CheckStages>(),
        [CheckStages.Disconnect] = Array.Empty<CheckStages>(),
        [CheckStages.LookForExistingData] = Array.Empty<CheckStages>(),
        [CheckStages.DatabaseRead] = Array.Empty<CheckStages>(),
        [CheckStages.DatabaseDelete] = Array.Empty<CheckStages>(),
        [CheckStages.Ping] = Array.Empty<CheckStages>(),

        [CheckStages.PathExistance] = new[] { CheckStages.HasWritePermission },
        [CheckStages.Connect] = new[] { CheckStages.LookForExistingData, CheckStages.DatabaseWrite },
        [CheckStages.DatabaseWrite] = new[] { CheckStages.DatabaseRead, CheckStages.DatabaseDelete },
    };
    // Check if a check is valid for a store
    public static CheckStages GetAvailableStages(ASP_Enum.eStoreType s) => 
        AvailableStagesByStore.TryGetValue(s, out var v) ? v : CheckStages.None;
}
