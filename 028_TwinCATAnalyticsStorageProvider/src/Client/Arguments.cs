/*
 * Holds the names of the command-line arguments and wraps the raw argument list so callers can
 * check for a flag or read the value that follows it. Each constant is an array of accepted
 * spellings. GetArg tries these spellings in array order against the raw list. GetValue finds the
 * first matching element and returns the element after it. The typed getters build on GetValue: a
 * missing or empty value gives 0 or the caller's default, and text that does not parse makes the
 * Parse call throw.
 */
namespace TwinCAT.Analytics.StorageProvider.Client
{
    // Listet die aufrufbaren Parameter auf
    public class Arguments
    {
        /// <summary>
        /// Each constant lists every spelling accepted for one argument. Matching ignores case and
        /// leading dashes, so "-h", "--H" and "?" all select cHelp.
        /// </summary>
        public static readonly string[] cHelp = { "Help", "H", "?" };

        public static readonly string[] cCreateConfig = { "CreateASPConfig" };

        public static readonly string[] cMainTopic = { "MainTopic" };
        public static readonly string[] cComment = { "Comment" };
        public static readonly string[] cEventLogTrace = { "EventLogTrace" };
        public static readonly string[] cDebugLog = { "DebugLog" };



        public static readonly string[] cCreateStorageConfig = { "CreateStorageConfig" };

        public static readonly string[] cCreateBrokerConfig = { "CreateBrokerConfig" };

        public static readonly string[] cStorageType = { "StorageType" };
        public static readonly string[] cStorageName = { "StorageName" };
        public static readonly string[] cStorageComment = { "StorageComment" };
        /// <summary>
        /// Both spellings set the same value. If both appear, "StorageConnString" wins because
        /// GetArg tries the spellings in array order.
        /// </summary>
        public static readonly string[] cStorageConnString = { "StorageConnString", "StorageFolderPath" };
        public static readonly string[] cMaxDuration = { "MaxDuration" };
        public static readonly string[] cMaxWriteLen = { "MaxWriteLen" };
        public static readonly string[] cFileSizeThresholdMB = { "FileSizeThresholdMB" };
        public static readonly string[] cDecimalPlaces = { "DecimalPlaces" };
        public static readonly string[] cTimestampFormat = { "TimestampFormat" };
        public static readonly string[] cFileEncoding = { "FileEncoding" };
        public static readonly string[] cArrayMode = { "ArrayMode" };
        public static readonly string[] cServer = { "Server" };
        public static readonly string[] cDatabase = { "Database" };
        public static readonly string[] cStoreUser = { "StorageUser" };
        public static readonly string[] cStorePwd = { "StoragePwd" };
        public static readonly string[] cStorePort = { "StoragePort" };
        public static readonly string[] cOrg = { "Org" };
        public static readonly string[] cBucket = { "Bucket" };
        public static readonly string[] cToken = { "Token" };
        public static readonly string[] cContainerName = { "ContainerName" };
        public static readonly string[] cTlsType = { "TlsType" };
        public static readonly string[] cPoolSize = { "PoolSize" };

        public static readonly string[] cConfig = { "ConfigFile" };
        public static readonly string[] cConfigCmdID = { "ConfigCmdID" };
        public static readonly string[] cConfigCmdAlias = { "ConfigCmdAlias" };
        public static readonly string[] cLocal = { "LocalProvider" };

        public static readonly string[] cProvider = { "ProviderGuid" };

        public static readonly string[] cStartRec = { "StartRecord" };
        public static readonly string[] cStopRec = { "StopRecord" };
        public static readonly string[] cPipeline = { "PipelineGuid" };
        public static readonly string[] cRuleID = { "RuleID" };
        public static readonly string[] cStartPipe = { "StartPipeline" };
        public static readonly string[] cStopPipe = { "StopPipeline" };
        public static readonly string[] cRestartRule = { "RestartRule" };
        public static readonly string[] cPipelineConfigFile = { "PipelineConfigFile" };

        // Recording
        public static readonly string[] cRecAlias = { "Alias" };
        public static readonly string[] cRecName = { "RecName" };
        public static readonly string[] cTopic = { "Topic" };
        public static readonly string[] cDataFormat = { "DataFormat" };
        public static readonly string[] cDuration = { "Duration" };
        public static readonly string[] cRingbuffer = { "Ringbuffer" };
        public static readonly string[] cRingBufferPara = { "RinbufferPara" };
        /// <summary>
        /// cSymbolMode below also uses "Mode", so both constants resolve to the same command-line
        /// argument and return the same value.
        /// </summary>
        public static readonly string[] cRecMode = { "Mode" };
        public static readonly string[] cSymbols = { "Symbols", "Sym" };

        // MQTT-Konfig
        public static readonly string[] cStorage = { "Storage" };
        public static readonly string[] cSubBroker = { "SubBroker" };
        /// <summary>
        /// Either "Broker" or "Host" is accepted. "Broker" is checked first, so it wins when both
        /// are given.
        /// </summary>
        public static readonly string[] cBroker = { "Broker", "Host" };
        public static readonly string[] cPort = { "Port" };
        public static readonly string[] cUser = { "User" };
        public static readonly string[] cPassword = { "Password", "Pwd" };
        public static readonly string[] cCA_Cert = { "CA" };
        public static readonly string[] cCert = { "Cert" };
        public static readonly string[] cKey_Cert = { "Key_Cert" };
        public static readonly string[] cKey_Pwd = { "Key_Pwd" };

        //historical data analysis
        public static readonly string[] cGetHistorical = { "GetHistorical" };
        public static readonly string[] cStopHistorical = { "StopHistorical" };
        public static readonly string[] cUpdateHistorical = { "UpdateHistorical" };
        public static readonly string[] cSystemID = { "SystemID" };
        public static readonly string[] cSystemIDAlias = { "SysIDAlias" };
        public static readonly string[] cLayout = { "Layout" };
        public static readonly string[] cRecordID = { "RecordID" };
        public static readonly string[] cStartTime = { "StartTime" };
        public static readonly string[] cEndTime = { "EndTime" };
        public static readonly string[] cMaxSampleCnt = { "MaxSamples" };
        public static readonly string[] cUserSampleTime = { "UsrSampleTime" };
        public static readonly string[] cResultTopic = { "ResultTopic" };
        public static readonly string[] cSymbolMode = { "Mode" };
        public static readonly string[] cSourcePath = { "SourcePath" };
        public static readonly string[] cCopyData = { "CopyData" };
        public static readonly string[] cAddress = { "Address" };
        public static readonly string[] cLatitude = { "Latitude" };
        public static readonly string[] cLongitude = { "Longitude" };
        public static readonly string[] cMaxPackSize = { "MaxPackSize" };
        public static readonly string[] cSendDuration = { "SendDuration" };
        public static readonly string[] cCancelAllRec = { "CancelAllRec" };
        public static readonly string[] cCancelAllHist = { "CancelAllHist" };

        public static readonly string[] cDeleteRecordingsOlderThan = { "DeleteRecordingsOlderThan" };
        public static readonly string[] cStreamTopic = { "HistoricalStreamTopic" };
        public static readonly string[] cDateTimeOlderThan = { "DateTimeOlderThan" };
        public static readonly string[] cDataImport = { "DataImport" };

        /// <summary>
        /// Copies the array into a list so that Find and IndexOf can be used. A null array makes
        /// Enumerable.ToList throw ArgumentNullException.
        /// </summary>
        public Arguments(string[] args)
        {
            Args = System.Linq.Enumerable.ToList(args);
        }

        /// <summary>
        /// True only when at least one argument was passed.
        /// </summary>
        public bool Exist => Args != null && Args.Count > 0;

        /// <summary>
        /// Only checks that a spelling is present. A value after the flag is not required.
        /// </summary>
        public bool HasFlag(string[] argConstant)
        {
            return GetArg(argConstant) != null;
        }

        /// <summary>
        /// Returns the element that directly follows the matched argument, taken as is. With
        /// {"-Port","1883"} cPort yields "1883", and with {"-Port","-User"} it yields "-User". The
        /// result is null when the flag is absent or is the last element.
        /// </summary>
        public string GetValue(string[] argConstant)
        {
            string arg = GetArg(argConstant);
            if (arg != null)
            {
                // IndexOf finds the same element Find returned, because any earlier equal string
                // would already have been the first match.
                int ix = Args.IndexOf(arg);
                if (ix >= 0 && ix + 1 < Args.Count)
                {
                    return Args[ix + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Gives 0 when the flag or its value is missing. Non-numeric text throws FormatException,
        /// and negative or too-large text throws OverflowException from uint.Parse.
        /// </summary>
        public uint GetValueUInt(string[] argConstant)
        {
            string val = GetValue(argConstant);
            if (!string.IsNullOrEmpty(val))
            {
                return uint.Parse(val);
            }
            return 0;
        }

        /// <summary>
        /// Gives 0 when missing. Otherwise int.Parse applies, including its exceptions.
        /// </summary>
        public int GetValueInt(string[] argConstant)
        {
            string val = GetValue(argConstant);
            if (!string.IsNullOrEmpty(val))
            {
                return int.Parse(val);
            }
            return 0;
        }

        /// <summary>
        /// Same as GetValueInt, but for 64-bit values.
        /// </summary>
        public long GetValueInt64(string[] argConstant)
        {
            string val = GetValue(argConstant);
            if (!string.IsNullOrEmpty(val))
            {
                return long.Parse(val);
            }
            return 0;
        }

        /// <summary>
        /// An empty value after the flag counts as missing and also returns defaultValue.
        /// </summary>
        public string GetValue(string[] argConstant, string defaultValue)
        {
            string val = GetValue(argConstant);
            if (!string.IsNullOrEmpty(val))
            {
                return val;
            }
            return defaultValue;
        }

        /// <summary>
        /// The default is used only when the value is missing or empty. Unparsable text still
        /// throws.
        /// </summary>
        public int GetValueInt(string[] argConstant, int defaultValue)
        {
            string val = GetValue(argConstant);
            if (!string.IsNullOrEmpty(val))
            {
                return int.Parse(val);
            }
            return defaultValue;
        }

        /// <summary>
        /// Same as the int overload above, but for 64-bit values.
        /// </summary>
        public long GetValueInt64(string[] argConstant, long defaultValue)
        {
            string val = GetValue(argConstant);
            if (!string.IsNullOrEmpty(val))
            {
                return long.Parse(val);
            }
            return defaultValue;
        }

        /// <summary>
        /// A missing value, including a bare flag with nothing after it, gives false. Otherwise
        /// bool.Parse accepts "true" or "false" in any case and throws on anything else.
        /// </summary>
        public bool GetValueBool(string[] argConstant)
        {
            string val = GetValue(argConstant);
            return !string.IsNullOrEmpty(val) && bool.Parse(val);
        }

        /// <summary>
        /// Returns the raw element as written, dashes included, so that GetValue can locate it in
        /// the list.
        /// </summary>
        private string GetArg(string[] argConstant)
        {
            foreach (string cons in argConstant)
            {
                // Leading dashes are stripped from both sides and the comparison ignores case. So
                // "--storagetype" matches "StorageType", and the first matching element in the
                // list is returned.
                string val = Args.Find(a => string.Compare(a.TrimStart('-'), cons.TrimStart('-'), true) == 0);
                if (val != null)
                {
                    return val;
                }
            }
            return null;
        }

        /// <summary>
        /// Assigned only in the constructor and read by every lookup.
        /// </summary>
        private System.Collections.Generic.List<string> Args;
    }
}
