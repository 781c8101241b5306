using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck
{
    /// <summary>
    /// Settings-Collection which are used for Checks
    /// Differ from Configuration!
    /// </summary>
    public class StorageCheckSettings
    {
        #region Properties
        private eStoreType _StoreType;
        /// <summary>
        /// Setting the store type re-masks the current stages with the new type's available set, so
        /// stages the new type cannot run are dropped. Switching back to the earlier type does not
        /// bring them back.
        /// </summary>
        public eStoreType StoreType
        {
            get { return _StoreType; }
            set
            {
                _StoreType = value;
                // This goes through the Stages setter, which masks once more against the same set;
                // the result is the same as assigning _Stages directly.
                this.Stages = _Stages & CheckConfig.GetAvailableStages(_StoreType);
            }
        }

        private CheckStages _Stages;
        /// <summary>
        /// Whatever is assigned is ANDed with the available stages of the current store type. Set
        /// StoreType before Stages, or stages valid only for the later type are lost.
        /// </summary>
        public CheckStages Stages
        {
            get { return _Stages; }
            set
            {
                CheckStages tmp = CheckConfig.GetAvailableStages(_StoreType);
                // Example: if the value is Ping|Connect and the type only allows Connect, then
                // Connect alone is stored.
                _Stages = value & tmp;
            }
        }
        /// <summary>
        /// This is recomputed on every read from the current store type; it is not cached.
        /// </summary>
        public CheckStages AvailableStages { get{ return CheckConfig.GetAvailableStages(_StoreType); } }
        public ConnectionString ConnectionString { get; set; }

        public List<String> MsgList { get; set; } = new List<String>();



        // The Name
        public String StoreName { get; set; }

        // The id
        public Guid ID { get; set; }
        #endregion

        #region Private Properties

        // Contains Settings from CLI / External Source
        public Dictionary<SettingsParams, object> Settings { get; set; } = new Dictionary<SettingsParams, object>();

        /// <summary>
        /// This is a plain public field, and nothing shown here applies it to Stages. A caller has
        /// to assign it to Stages explicitly.
        /// </summary>
        public CheckStages DefaultStages = CheckStages.Ping | CheckStages.Connect | CheckStages.Disconnect | CheckStages.PathExistance | CheckStages.HasWritePermission;
        #endregion

        /// <summary>
        /// The dictionary passed in is kept as given, not copied, so later changes by the caller
        /// show up here.
        /// </summary>
        public StorageCheckSettings(Dictionary<SettingsParams, object> settings)
        {
            this.Settings = settings;
        }

        public StorageCheckSettings()
        {
                
        }

        #region Methods
        /// <summary>
        /// Function to create a String which has Formatted Arguments based on Settings storedin StorageCheckSettings
        /// </summary>
        /// <param name="connString"> Optional can Pass a connection string (Overrides all other Settings and will be the only setting added to the String)</param>
        /// <returns></returns>
        public string ToArguments(string connString = null)
        {
            // creating "CLI-like argument String from StorageCheckSettingObject

            StringBuilder argumentsBuilder = new StringBuilder();
            // When a connection string is given, every entry in Settings is ignored and only the
            // -ConnString argument is produced.
            if (!String.IsNullOrWhiteSpace(connString))
            {
                argumentsBuilder.Append($"-ConnString \"{connString}\"");
            }
            else
            {
                // The order follows dictionary enumeration. Values are wrapped in quotes, so a
                // value that itself holds a quote breaks the argument string.
                foreach (var item in Settings)
                {
                    if (item.Value == null) continue;
                    if (argumentsBuilder.Length > 0) argumentsBuilder.Append(' ');
                    // Null values are skipped above, and secret values are written out in clear
                    // text.
                    argumentsBuilder.Append($"-{item.Key.ToString()} \"{item.Value.ToString()}\"");
                }
            }
            

            return argumentsBuilder.ToString();
        }

        /// <summary>
        /// Does exactly what its name says
        /// Used by StorageCheckSlave
        /// </summary>
        /// <param name="args">CLI</param>
        public void FromArguments(string[] args)
        {
            // Keys are stored lowercased, so names like -StoreType and -storetype end up as the
            // same key.
            Dictionary<string, string> parsedArguments = new Dictionary<string, string>();

            string currentParam = null;
            // A value token that comes before any "-" name has no current key and throws. A name
            // given twice also throws on Add.
            foreach (var item in args)
            {
                // checks for Parameter Names (Starting with -)
                if (item.StartsWith("-"))
                {
                    // Creates New Item using Param Name
                    currentParam = item.ToLower();
                    // A flag with no value that follows keeps the empty string as its value.
                    parsedArguments.Add(currentParam, "");
                }
                else
                {
                    // Formatting
                    if (parsedArguments[currentParam].Length > 0)
                    {
                        // Tokens after a name are joined with single spaces. This rebuilds a value
                        // that the shell split, for example a path that contains spaces.
                        parsedArguments[currentParam] += " ";
                    }
                    parsedArguments[currentParam] += item;
                }
            }

            // A missing store type is only logged and parsing goes on; a given one sets StoreType
            // (an unknown name throws) and the default stages. No argument names the store: it
            // gets a new ID.
            if (!parsedArguments.ContainsKey("-storetype"))
            {
                // Log Here
                Logging.LoggingManager.LogLine(new StorageCheckLog(category: "ConnectionCheckSettings", message: "No StoreType found in CLI Arguments", severity: Logging.Severity.Error));
            }
            else
            {
                StoreType = (eStoreType)Enum.Parse(typeof(eStoreType), parsedArguments["-storetype"], true);
                Stages = DefaultStages;
            }
            ID = Guid.NewGuid();

            // If -connstring is present, all other parameters are skipped, including -storetype
            // when it is put into Settings.
            if (parsedArguments.ContainsKey("-connstring"))
            {
                // extract from Connection String if its avbaialbe
                this.ConnectionString = new ConnectionString(parsedArguments["-connstring"], null);
            }else // else create from Parameters
            {
                foreach (var item in parsedArguments)
                {
                    // Substring(1) removes only the leading dash; "--x" would keep a dash and then
                    // fail the enum parse.
                    string paramName = item.Key.Substring(1); // key will always start with - because of parameter detection above
                    // The parse ignores case, so the lowercased key still maps to the enum member.
                    if (Enum.TryParse(paramName, true, out SettingsParams res))
                    {
                        // Values are stored as strings, so the typed getters below have to parse
                        // them.
                        this.Settings[res] = item.Value;
                    }
                    else
                    {
                        // Log Here
                        Logging.LoggingManager.LogLine(new StorageCheckLog(category: "ConnectionCheckSettings", message: $"Unknown Argument: {paramName}", severity: Logging.Severity.Error));
                    }
                }
            }
        }

        #region Set-up methods
        /// <summary>
        /// Parameter names must match the CLI flags, without the dash, because FromArguments parses
        /// flags into this enum by name.
        /// </summary>
        public enum SettingsParams
        {
            StoreType,
            FolderPath,             // Alyout & CSV 
            Server,                 // Server Addresse
            Database,               // Database Name
            Username,               // Username
            Password,               // Password
            Token,
            Port, 
            Organisation, 
            Bucket,
            UseTokenAuth,
            Host,
            ContainerName,
            AzureConnectionString,
            TlsType,
            PoolSize
        }
        /// <summary>
        /// Returns an Instance of StorageCheckSettings which has Pre-Loaded Settings for StorageChecking Of Aly or Csv Files 
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="id"></param>
        /// <param name="storeType"></param>
        /// <param name="folderpath"></param>
        /// <returns> A StorageCheckSettings-Object</returns>
        public static StorageCheckSettings CreateAlyOrCSVFileSettings(String storeName, Guid id, eStoreType storeType, String folderpath)
        {
            // Each factory assigns StoreType on a fresh instance whose Stages are still empty, so
            // every Stages value ends up empty until it is assigned later.
            StorageCheckSettings tmp = new StorageCheckSettings();
            Dictionary<SettingsParams, object> tmpSet = new Dictionary<SettingsParams, object>();

            
            tmp.StoreType = storeType;
            tmp.StoreName = storeName;
            tmp.ID = id;
            tmpSet[SettingsParams.FolderPath] = folderpath;


            tmp.Settings = tmpSet;
            return tmp;
            
        }
        /// <summary>
        /// Returns an Instance of StorageCheckSettings which has Pre-Loaded Settings for StorageChecking of AzureBlob Storage
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="id"></param>
        /// <param name="containerName"></param>
        /// <param name="azureConnString"></param>
        /// <param name="tlsType"></param>
        /// <returns>A StorageCheckSettings-Object</returns>
        public static StorageCheckSettings CreateAzureBlobSettings(String storeName, Guid id, String containerName, String azureConnString, SecurityProtocolType tlsType)
        {
            StorageCheckSettings tmp = new StorageCheckSettings();
            Dictionary<SettingsParams, object> tmpSet = new Dictionary<SettingsParams, object>();


            tmp.StoreType = eStoreType.AzureBlob;
            tmp.StoreName = storeName;
            tmp.ID = id;
            tmpSet[SettingsParams.ContainerName] = containerName;
            tmpSet[SettingsParams.AzureConnectionString] = azureConnString;
            // The TLS type is stored as the enum value. Through the CLI path it arrives as text,
            // and GetTlsTypeSetting handles both forms.
            tmpSet[SettingsParams.TlsType] = tlsType;


            tmp.Settings = tmpSet;
            return tmp;
        }
        /// <summary>
        /// Returns an Instance of StorageCheckSettings which has Pre-Loaded Settings for StorageChecking of MsSQL Storage
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="id"></param>
        /// <param name="storeType"></param>
        /// <param name="server"></param>
        /// <param name="database"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="connectionString"></param>
        /// <returns>A StorageCheckSettings-Object</returns>
        public static StorageCheckSettings CreateMsSQLSettings(String storeName, Guid id, eStoreType storeType, String server = null, String database = null, String username = null, String password = null, ConnectionString connectionString = null)
        {

            StorageCheckSettings tmp = new StorageCheckSettings();
            Dictionary<SettingsParams, object> tmpSet = new Dictionary<SettingsParams, object>();


            tmp.StoreType = storeType;
            tmp.StoreName = storeName;
            tmp.ID = id;
            // Settings
            tmpSet[SettingsParams.Server] = server;
            // Nulls are stored as real entries. The getters then throw the "empty" exception
            // rather than the "missing" one.
            tmpSet[SettingsParams.Database] = database;
            tmpSet[SettingsParams.Username] = username;
            tmpSet[SettingsParams.Password] = password;

            // These three assignments repeat the ones above and change nothing.
            tmp.StoreType = storeType;
            tmp.StoreName = storeName;
            tmp.ID = id;
            // A null connection string is allowed. Check code relying on
            // GetServerAddressFromConnString will throw if it stays null.
            tmp.ConnectionString = connectionString;

            tmp.Settings = tmpSet;
            return tmp;

        }
        /// <summary>
        /// Returns an Instance of StorageCheckSettings which has Pre-Loaded Settings for StorageChecking of InfluxDB Storage
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="id"></param>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="organisation"></param>
        /// <param name="bucket"></param>
        /// <param name="useTokenAuth"></param>
        /// <param name="securityString"></param>
        /// <param name="username"></param>
        /// <param name="connString"></param>
        /// <returns>A StorageCheckSettings-Object</returns>
        public static StorageCheckSettings CreateInfluxDBSettings(String storeName, Guid id,  String server = null, int port = 0, String organisation = null, String bucket = null, bool useTokenAuth = false, String securityString = null, String username = "", ConnectionString connString = null)
        {
            StorageCheckSettings tmp = new StorageCheckSettings();
            Dictionary<SettingsParams, object> tmpSet = new Dictionary<SettingsParams, object>();


            tmp.StoreType = eStoreType.InfluxDB_Plain;
            tmp.StoreName = storeName;
            tmp.ID = id;
            
            // Settings
            tmpSet[SettingsParams.Server] = server; // Not used by Influx Still Shouldnt get hurt
            // Port 0 is the default and is stored as given; nothing here checks its range.
            tmpSet[SettingsParams.Port] = port;
            tmpSet[SettingsParams.Organisation] = organisation;
            tmpSet[SettingsParams.Bucket] = bucket;

            // The auth mode decides which keys exist. With token auth the Username and Password
            // entries are absent, and with basic auth Token is absent.
            tmpSet[SettingsParams.UseTokenAuth] = useTokenAuth;
            // Basic Auth, Username and Password needed
            if (useTokenAuth)
            {
                tmpSet[SettingsParams.Token] = securityString;
            }
            else
            {
                tmpSet[SettingsParams.Username] = username;
                // The single security string holds the password in basic mode and the token in
                // token mode.
                tmpSet[SettingsParams.Password] = securityString;
            }

            tmp.ConnectionString = connString;

            tmp.Settings = tmpSet;
            return tmp;
            
        }

        /// <summary>
        /// Returns an Instance of StorageCheckSettings which has Pre-Loaded Settings for StorageChecking of PostgreDB Storage
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="id"></param>
        /// <param name="host"></param>
        /// <param name="database"></param>
        /// <param name="port"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="connString"></param>
        /// <returns>A StorageCheckSettings-Object</returns>
        public static StorageCheckSettings CreatePostgreDBSettings(String storeName, Guid id, String host = null, String database = null, int port = 0, String username = null, String password = null, ConnectionString connString = null)
        {
            StorageCheckSettings tmp = new StorageCheckSettings();
            Dictionary<SettingsParams, object> tmpSet = new Dictionary<SettingsParams, object>();


            tmp.StoreType = eStoreType.PostgreSQL;
            tmp.StoreName = storeName;
            tmp.ID = id;

            // Settings
            tmpSet[SettingsParams.Host] = host; 
            tmpSet[SettingsParams.Database] = database;
            tmpSet[SettingsParams.Port] = port;
            tmpSet[SettingsParams.Username] = username;
            tmpSet[SettingsParams.Password] = password;

            tmp.ConnectionString = connString;

            tmp.Settings = tmpSet;
            return tmp;
        }

        /// <summary>
        /// Returns an instance of StorageCheckSettings which has Pre-Loaded Settings for StorageChecking of IoTDB
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="id"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="poolsize"></param>
        /// <returns>A StorageCheckSettings-Object</returns>
        public static StorageCheckSettings CreateIoTDBSettings(String storeName, Guid id, String host, int port, String username, String password, int poolsize = 4)
        {
            StorageCheckSettings tmp = new StorageCheckSettings();
            Dictionary<SettingsParams, object> tmpSet = new Dictionary<SettingsParams, object>();

            tmp.StoreType = eStoreType.Apache_IoTDB;
            tmp.StoreName = storeName;
            tmp.ID = id;

            // Settings
            tmpSet[SettingsParams.Host] = host;
            tmpSet[SettingsParams.Port] = port;
            tmpSet[SettingsParams.Username] = username;
            tmpSet[SettingsParams.Password] = password;
            // A pool size of 4 is used when the caller does not give one.
            tmpSet[SettingsParams.PoolSize] = poolsize;

            tmp.Settings = tmpSet;
            return tmp;
        }

        #endregion


        #region Parameter getter methods
        /// <summary>
        /// Tries to get SettingParameter as String from Settings-Collection
        /// </summary>
        /// <param name="settingParam"></param>
        /// <returns>Throws exceptions if not found or not castable</returns>
        public String GetSettingAsString(SettingsParams settingParam)
        {
            // LOG Something
            Logging.LoggingManager.LogLine(new StorageCheckLog("GetSettingAsString", $"Getting {settingParam} for: {StoreType}[{ID}]", Logging.Severity.Verbose));
            // The order of outcomes is: a missing key, then a null value, then an empty or
            // whitespace string. Each one throws a different exception type.
            if (Settings.TryGetValue(settingParam, out object val))
            {

                // This path logs before throwing, but the whitespace case at 408 throws without
                // logging.
                if (val == null)
                {
                    LogEmtpyValueError("GetSettingAsString", settingParam);
                    throw new EmptySettingsParameterException($"Paramter: {settingParam} is empty!");
                }

                string res = val.ToString();
                if(String.IsNullOrWhiteSpace(res))
                {
                    throw new NullOrWhiteSpaceStringException($"Paramter: {settingParam} is empty!");
                }
                // Secret parameters are masked in the debug log, so the real value is never
                // logged.
                Logging.LoggingManager.LogLine(new DebugLog("GetSettingAsString", $"{settingParam} = {(IsSecretParam(settingParam) ? "***" : res)} for: {StoreType}[{ID}]"));
                return res;
            }
            else
            {
                // LOG Something Error
                LogParamMissingError("GetSettingAsString", settingParam);
                throw new MissingSettingsParameterException($"Paramter: {settingParam} is missing!");
            }
        }
        /// <summary>
        /// Attempts to get SettingParameter as Int from Settings-Collection
        /// </summary>
        /// <param name="settingParam"></param>
        /// <returns>Throws exception if not found or not castable</returns>
        public int GetSettingAsInt(SettingsParams settingParam)
        {
            // LOG Something
            Logging.LoggingManager.LogLine(new StorageCheckLog("GetSettingAsInt", $"Getting {settingParam} for: {StoreType}[{ID}]", Logging.Severity.Verbose));
            if (Settings.TryGetValue(settingParam, out object val))
            {

                if (val == null)
                {
                    LogEmtpyValueError("GetSettingAsInt", settingParam);
                    throw new EmptySettingsParameterException($"Paramter: {settingParam} is empty!");
                }
                // The value is parsed through ToString, so both a boxed int and text such as
                // "5432" are accepted. Text such as "5432.0" or an empty string fails.
                if (!int.TryParse(val.ToString(), out int res))
                {
                    LogNotParsableError("GetSettingAsInt", settingParam, "int");
                    throw new CantParseValueException($"Parameter: {settingParam} is not parsable to (int)");
                }
                Logging.LoggingManager.LogLine(new DebugLog("GetSettingAsInt", $"{settingParam} = {res} for: {StoreType}[{ID}]"));
                return res;
            }
            else
            {
                // LOG Something Error
                LogParamMissingError("GetSettingAsInt", settingParam);
                throw new MissingSettingsParameterException($"Paramter: {settingParam} is missing!");
            }
        }
        /// <summary>
        /// Attempts to get SettingParameter as Bool from Settings
        /// </summary>
        /// <param name="settingParam"></param>
        /// <returns>If not found or not castable throws exception</returns>
        public bool GetSettingAsBool(SettingsParams settingParam)
        {
            // LOG Something
            Logging.LoggingManager.LogLine(new StorageCheckLog("GetSettingAsBool", $"Getting {settingParam} for: {StoreType}[{ID}]", Logging.Severity.Verbose));
            if (Settings.TryGetValue(settingParam, out object val))
            {

                if (val == null)
                {
                    LogEmtpyValueError("GetSettingAsBool", settingParam);
                    throw new EmptySettingsParameterException($"Paramter: {settingParam} is empty!");
                }
                // bool.TryParse accepts only "True" or "False", in any letter case; "1" and "yes"
                // fail.
                if (!bool.TryParse(val.ToString(), out bool res))
                {
                    LogNotParsableError("GetSettingAsBool", settingParam, "bool");
                    throw new CantParseValueException($"Parameter: {settingParam} is not parsable to (bool)");
                }
                Logging.LoggingManager.LogLine(new DebugLog("GetSettingAsBool", $"{settingParam} = {res} for: {StoreType}[{ID}]"));
                return res;
            }
            else
            {
                // LOG Something Error
                LogParamMissingError("GetSettingAsBool", settingParam);
                throw new MissingSettingsParameterException($"Paramter: {settingParam} is missing!");
            }
        }
        /// <summary>
        /// Attempts to get SettingParameter as SecurityProtocolTyp from Settings
        /// </summary>
        /// <returns>If not found or not castable, throws error</returns>
        public SecurityProtocolType GetTlsTypeSetting()
        {
            var settingParam = SettingsParams.TlsType;
            // LOG Something
            Logging.LoggingManager.LogLine(new StorageCheckLog("GetTlsTypeSetting", $"Getting {settingParam} for: {StoreType}[{ID}]", Logging.Severity.Verbose));
            if (Settings.TryGetValue(settingParam, out object val))
            {

                if (val == null)
                {
                    LogEmtpyValueError("GetTlsTypeSetting", settingParam);
                    throw new EmptySettingsParameterException($"Paramter: {settingParam} is empty!");
                }
                // The enum parse is case-sensitive here, unlike FromArguments. Numeric text is
                // also accepted by Enum.TryParse.
                if (!Enum.TryParse(val.ToString(), out SecurityProtocolType res))
                {
                    LogNotParsableError("GetTlsTypeSetting", settingParam, "SecurityProtocolType");
                    throw new CantParseValueException($"Parameter: {settingParam} is not parsable to (TlsType)");
                }
                Logging.LoggingManager.LogLine(new DebugLog("GetTlsTypeSetting", $"{settingParam} = {res} for: {StoreType}[{ID}]"));
                return res;
            }
            else
            {
                // LOG Something Error
                LogParamMissingError("GetTlsTypeSetting", settingParam);
                throw new MissingSettingsParameterException($"Paramter: {settingParam} is missing!");
            }
        }

        // Getter-Methods for Status Message ... probably out of scope
        public string GetServerAddressFromConnString()
        {
            String addr = "";
            if (StoreType == eStoreType.PostgreSQL)
            {
                // This assumes the first segment before ";" begins with a five-character key
                // prefix, for example "Host=" followed by the address. A shorter segment throws.
                addr = ConnectionString.ConnString.Trim().Split(';')[0].Substring(5);
            }
            else if (StoreType == eStoreType.MsSQL_Plain || StoreType == eStoreType.MsSQL)
            {
                String[] tmpaddress_splitString = ConnectionString.ConnString.Trim().Split(';');
                String tmpaddress_endString = "";
                // Only the first segment is examined; the comparison ignores letter case.
                if (tmpaddress_splitString[0].ToLower().StartsWith("server"))
                {
                    // Seven characters is the length of "server=". The else branch removes 12
                    // characters without checking which key is actually there.
                    tmpaddress_endString = tmpaddress_splitString[0].Substring(7);
                }
                else
                {
                    tmpaddress_endString = tmpaddress_splitString[0].Substring(12);
                }
                // A port given after a comma, as in "host,1433", is dropped.
                addr = tmpaddress_endString.Split(',')[0];
            }
            else if (StoreType == eStoreType.InfluxDB_Plain)
            {
                addr = ConnectionString.ConnString.Trim().Split(':')[1].Substring(2);
            }
            // Store types not handled above return an empty string.
            return addr;

        }
        #endregion

        #region LoggingHelpers

        private void LogParamMissingError(String category, SettingsParams settingParam)
        {
            Logging.LoggingManager.LogLine(new StorageCheckLog(category, $"{settingParam} Parameter is Missing for -> {StoreType}[{ID}] | Aborting Check initializing!", severity: Logging.Severity.Error));
        }
        private void LogNotParsableError(String category, SettingsParams settingParam, String type) 
        {
            Logging.LoggingManager.LogLine(new StorageCheckLog(category, $"{settingParam} is not parsable to ({type}) for -> {StoreType}[{ID}] | Aborting Check initializing!", severity: Logging.Severity.Error));
        }
        private void LogEmtpyValueError(String category, SettingsParams settingParam) 
        {
            Logging.LoggingManager.LogLine(new StorageCheckLog(category, $"{settingParam} is null or Empty for -> {StoreType}[{ID}] | Aborting Check initializing!", severity: Logging.Severity.Error));
        }

        /// <summary>
        /// Any parameter added later that holds a credential must be listed here so it is masked in
        /// logs and in ToString.
        /// </summary>
        private static bool IsSecretParam(SettingsParams settingParam)
        {
            return settingParam == SettingsParams.Password || settingParam == SettingsParams.Token || settingParam == SettingsParams.AzureConnectionString;
        }

        #endregion

        #region Debug
        public override string ToString()
        {
            StringBuilder paramsBuilder = new StringBuilder();
            foreach (var item in Settings)
            {
                paramsBuilder.Append($"Param: {item.Key} >> Value: {(IsSecretParam(item.Key) ? "***" : item.Value)} | ");
            }
            return paramsBuilder.ToString();
        }
        #endregion

        #endregion

        #region STatic verification methods

        /// <summary>
        /// True only when every bit in s is available for the store; an empty mask is always valid.
        /// </summary>
        public static bool IsValidForStore(CheckStages s, eStoreType store)
        {
            var allStages = CheckConfig.GetAvailableStages(store);
            return (s & allStages) == s;
        }
        public static CheckStages FilterValidForStore(CheckStages s, eStoreType store)
        {
            var allStages = CheckConfig.GetAvailableStages(store);
            return s & allStages;
        }
        #endregion
    }
}
