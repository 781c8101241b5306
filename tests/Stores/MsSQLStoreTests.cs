/*
 * Exercises both MS SQL store types with no server. Settings come from StoreJobs.Settings and are
 * changed by reflection, then the store is created from them. A connect to a local port must then
 * fail with an SQL Server error. A second test reads the column schemas that the store manager's
 * static ConvertSymbolInfoToSchema builds from five symbols, in single and grouped mode. It checks
 * that every single-mode column maps to a column the grouped table has.
 */
using System.Reflection;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.Stream;
using Xunit;

namespace TF3520.Tests.Stores
{
    /// <summary>
    /// The MS SQL stores (030, binary and plain) without a server: created through DataStore.CreateStorage, their
    /// connection-string handling and failed connect, and the table columns the plain store makes of a stream's symbols.
    /// </summary>
    public class MsSQLStoreTests
    {
        [Theory]
        [InlineData(eStoreType.MsSQL, "MsSQLStorageSettings")]
        [InlineData(eStoreType.MsSQL_Plain, "MsSQLPlainStorageSettings")]
        public void PasswordGoesIntoTheConnectionString_AndAnUnreachableServerEndsInTheErrorStatus(eStoreType type, string settingsClass)
        {
            var settings = StoreJobs.Settings("MsSQL", settingsClass, "MsSQL " + Guid.NewGuid().ToString("N"), 1024L);
            int port = MqttBroker.FreePort();
            // The port comes from MqttBroker.FreePort, and the test expects the connect on it to
            // fail. Connect Timeout=2 limits that wait to two seconds.
            settings.GetType().GetProperty("ConnectionString")!.SetValue(settings, $"Data Source=127.0.0.1,{port}; Initial Catalog=Analytics; User Id='sa'; Password='***'; Connect Timeout=2;");
            // Replaces the masked '***'; the store created below must carry Password='s3cret' in
            // its ConnectionString.
            settings.GetType().GetMethod("SetPassword")!.Invoke(settings, new object[] { "s3cret" });
            settings.StorageInfos.StorageGUID = Guid.NewGuid();
            dynamic info = settings.GetStorageSpecificInfo();
            // Server keeps the "host,port" form of Data Source; the password is not among the
            // compared fields.
            Assert.Equal(($"127.0.0.1,{port}", "Analytics", "sa"), ((string)info.Server, (string)info.Database, (string)info.Username));

            DataStore store = StoreJobs.Create(type, settings);
            Assert.Equal(type, store.StoreType);
            Assert.Contains("Password='s3cret';", (string)((dynamic)store).ConnectionString);
            // ConnectFails yields the status messages; the test needs just one Error whose text
            // mentions SQL Server.
            Assert.Contains(StoreJobs.ConnectFails(store), m => m.Status == DataStoreCheckStatus.Error && m.Message.Contains("SQL Server"));
        }

        [Fact]
        public void SymbolsBecomeColumnsOfTheirSqlTypes_SingleAndGrouped()
        {
            using var factory = new TcIoTSymbolFactory(null, separateTypeSystemInstance: true);
            factory.AddNewSymbol("MAIN.nCount", TypeCode.Int32);
            factory.AddNewSymbol("MAIN.fSpeed", TypeCode.Double);
            factory.AddNewSymbol("MAIN.bOn", TypeCode.Boolean);
            factory.AddNewSymbol("MAIN.nTotal", TypeCode.UInt32);
            factory.AddNewSymbol("MAIN.arr[1]", "STRING(80)", 81);
            using var symbols = new TcIoTSymbolStream(factory.GetRawBytes(out _), separateTypeSystemInstance: true);

            // Both types are found by name, the manager in the MsSQL settings assembly and the
            // mode enum in the DataStore assembly; Single throws if a name is missing or repeated.
            Type manager = StoreJobs.Settings("MsSQL", "MsSQLStorageSettings").GetType().Assembly.GetTypes().Single(t => t.Name == "MsSQLStoreManager");
            Type mode = typeof(DataStore).Assembly.GetTypes().Single(t => t.Name == "PlainDBColumnMode");
            // The method is static, hence the null target; the mode text is parsed into
            // PlainDBColumnMode, as "Single" or "Group".
            Func<string, Array> schema = m => (Array)manager.GetMethod("ConvertSymbolInfoToSchema")!.Invoke(null, new object[] { symbols, Enum.Parse(mode, m) })!;
            var single = schema("Single").Cast<dynamic>().Select(c => ((string)c.ColumnName, (string)c.DBDataType, (string)c.PLCDataType, (int)c.Size)).ToList();
            // Dots become underscores and brackets become parentheses. UDINT maps to
            // decimal(10,0), which holds 4294967295 where int cannot. The STRING(80) symbol given
            // 81 bytes has size 80.
            Assert.Equal(new[]
            {
                ("MAIN_nCount", "int", "DINT", 4), ("MAIN_fSpeed", "float", "LREAL", 8), ("MAIN_bOn", "bit", "BOOL", 1),
                ("MAIN_nTotal", "decimal(10,0)", "UDINT", 4), ("MAIN_arr(1)", "nvarchar", "STRING(80)", 80),
            }, single);

            var grouped = schema("Group").Cast<dynamic>().Select(c => (string)c.ColumnName).ToList();
            // Grouped mode has a Symbol column plus one value column per value kind.
            Assert.Equal(new[] { "Symbol", "bValue", "fValue", "iValue", "uiValue", "sValue" }, grouped);
            // each symbol's grouped row lands in a value column the grouped table has
            foreach (var column in single)
                Assert.Contains((string)manager.GetMethod("GetGroupValueColumnName")!.Invoke(null, new object[] { column.Item2 })!, grouped);
        }
    }
}
