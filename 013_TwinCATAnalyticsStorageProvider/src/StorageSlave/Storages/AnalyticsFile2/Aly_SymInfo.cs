/*
 * Extra symbol info that carries an Aly-file flag and a fixed storage type.
 */
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Storages.AnalyticsFile2;

public class Aly_SymInfo(bool isAlyFile) : ExtraSymbolInfo
{
    public bool IsAlyFile = isAlyFile;

    /// <summary>
    /// The empty setter ignores writes, so this always returns Analytics.
    /// </summary>
    protected override string _StorageType { get => "Analytics"; set { } }
}
