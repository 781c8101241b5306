/*
 * Keeps recordings and their sampled data in SQL Server: management tables for storages, records,
 * data tables, locations and key/value properties, plus sample tables, all inside the SQL schema
 * named by Namespace. Public methods go through the Select, Insert, Update and DeleteRows helpers,
 * which build statement text and pass it to ExecuteInternal for parameter binding, a single retry
 * and ConnectionError reporting. Each operation creates its own SqlConnection; between calls the
 * instance keeps only ConnectionString, Namespace and ConnectionError subscribers.
 * CheckIfBaseTableExist and CreateBaseTables must run first, because records reference storages,
 * data tables and locations, and data rows reference records, through foreign keys.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using TwinCAT.IoT;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.Storage.MsSQL
{
    /// <summary>
    /// Implements IBaseStoreManager over plain ADO.NET calls and keeps no open connection, reader
    /// or transaction between calls, only the connection string, the schema name and the error
    /// event.
    /// </summary>
    public class MsSQLStoreManager : IBaseStoreManager
    {
        #region internal structs
        /// <summary>
        /// Describes one column for CreateTable. Its ToString yields the column clause placed
        /// inside CREATE TABLE, IsPrimaryKey drives the clustered PRIMARY KEY constraint, and
        /// IsForeignKey drives the ALTER TABLE foreign-key statements appended after it.
        /// </summary>
        internal struct MsSQLDBTableColumnInfo
        {
            public string Name;
            public string DataType;
            public bool IsPrimaryKey;
            public bool IsForeignKey;
            /// <summary>
            /// Set only by the foreign-key constructor; CreateTable names the constraint
            /// FK_&lt;table&gt;_&lt;ForeignBaseTable&gt; and points it at ForeignBaseColumn.
            /// </summary>
            public string ForeignBaseTable;
            public string ForeignBaseColumn;
            /// <summary>
            /// Text placed between the data type and the null clause, such as a length "(255)" or
            /// "IDENTITY(1, 1)".
            /// </summary>
            public string AdditionalParameter;
            public bool NULLAllowed;

            /// <summary>
            /// Plain column. Overload choice depends on the fourth argument: a bool or nothing
            /// lands here, while a fourth string selects the foreign-key constructor, so ("Topic",
            /// "nvarchar", "(255)") is a plain column but ("StorageID", "bigint", "ID",
            /// StorageTable) becomes a foreign key.
            /// </summary>
            public MsSQLDBTableColumnInfo(string name, string dataType, string addPara = null, bool nullAllowed = false)
                :this(name, dataType, false, addPara, nullAllowed)
            { }
            
            public MsSQLDBTableColumnInfo(string name, string dataType, bool primary, string addPara = null, bool nullAllowed = false)
            {
                Name = name;
                DataType = dataType;
                IsPrimaryKey = primary;
                IsForeignKey = false;
                ForeignBaseTable = null;
                ForeignBaseColumn = null;
                AdditionalParameter = addPara;
                // Primary-key columns are forced to NOT NULL whatever nullAllowed says, because
                // SQL Server does not allow nullable columns in a primary key.
                if(primary)
                {
                    NULLAllowed = false;
                }
                else
                {
                    NULLAllowed = nullAllowed;
                }
            }

            /// <summary>
            /// Foreign-key column: it chains to the plain constructor with nullAllowed false, so
            /// the column is NOT NULL and every row must point at an existing row of foreignTable.
            /// The referenced column comes before the referenced table in the argument list.
            /// </summary>
            public MsSQLDBTableColumnInfo(string name, string dataType, string foreignCol, string foreignTable)
                :this(name, dataType, null, false)
            {
                IsPrimaryKey = false;
                IsForeignKey = true;
                ForeignBaseTable = foreignTable;
                ForeignBaseColumn = foreignCol;
            }

            /// <summary>
            /// Builds the column clause; for example ("ID", "bigint", true, "IDENTITY(1, 1)") gives
            /// "[ID] bigint IDENTITY(1, 1) NOT NULL" and ("Alias", "nvarchar", "(80)", true) gives
            /// "[Alias] nvarchar (80) NULL".
            /// </summary>
            public override string ToString()
            {
                string nullStatement = (NULLAllowed) ? "NULL" : "NOT NULL";
                if (string.IsNullOrEmpty(AdditionalParameter))
                {                    
                    return $"[{Name}] {DataType} {nullStatement}";
                }
                return $"[{Name}] {DataType} {AdditionalParameter} {nullStatement}";
            }
        }

        /// <summary>
        /// Row shape filled by ParseBinaryDataLengthInfo: the _start value and the DATALENGTH of
        /// Data for one binary row, which DeleteBinaryDataRows_DataBased sums to measure stored
        /// bytes.
        /// </summary>
        private struct MsSQLDBBinaryDataLengthInfo
        {
            public long StartTime;
            public long DataLength;
        }

        #endregion
        #region Fields
        /// <summary>
        /// Names of the management tables inside Namespace. CheckIfBaseTableExist and
        /// CreateBaseTables also query INFORMATION_SCHEMA with 'tbl_Storage', 'tbl_DataTable' and
        /// 'tbl_Record' written out as literals, so renaming a constant here also requires changing
        /// those strings.
        /// </summary>
        private const string StorageTable = "tbl_Storage";
        private const string RecordTable = "tbl_Record";
        private const string LocationTable = "tbl_Location";
        private const string DataTableTable = "tbl_DataTable";
        private const string RecordingAttributesTable = "tbl_RecordingAttributes";
        private const string RecordingLabelsTable = "tbl_RecordingLabels";
        private const string RecordAttributesTable = "tbl_RecordAttributes";
        private const string RecordLabelsTable = "tbl_RecordLabels";
        private const string RecordLoggerPropertiesTable = "tbl_RecordLoggerProperties";
        private const string RecordStreamPropertiesTable = "tbl_RecordStreamProperties";
        private const string StorageDevicePropertiesTable = "tbl_Storage_DeviceProps";
        /// <summary>
        /// Value columns of a grouped data table, one per value family.
        /// _ConvertSchemaToGroupedSchema creates them and GetGroupValueColumnName maps a DB type to
        /// the same names, so both must stay in step or reads look in a column that was never
        /// written.
        /// </summary>
        private const string BitColumn = "bValue";
        private const string FloatColumn = "fValue";
        private const string IntColumn = "iValue";
        private const string UIntColumn = "uiValue";
        private const string VarCharColumn = "sValue";
        private const string VarBinaryColumn = "aValue";
        private const string DateTimeColumn = "dtValue";
        private const string TimeColumn = "tValue";
        #endregion
        /// <summary>
        /// Namespace starts as "Analytics" and is the SQL schema every table of this class is
        /// created in and read from.
        /// </summary>
        public MsSQLStoreManager(string connectionString)
        {
            ConnectionString = connectionString;
            Namespace = "Analytics";
        }

        #region Properties

        public string ConnectionString { get; }

        /// <summary>
        /// Appends "Encrypt=False;" unless the text already contains "Encrypt" in any letter case,
        /// so an explicit Encrypt setting wins; for example "Server=a;Database=b;" becomes
        /// "Server=a;Database=b;Encrypt=False;". The appended part relies on the string ending with
        /// a semicolon or being empty.
        /// </summary>
        private string EncryptedConnectionString
        {
            get
            {
                if (!string.IsNullOrEmpty(ConnectionString) && ConnectionString.IndexOf("Encrypt", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return ConnectionString;
                }
                return ConnectionString + "Encrypt=False;";
            }
        }

        #endregion

        #region Connection        
        /// <summary>
        /// Raised with a message instead of an exception when a connection check or a
        /// connection-type SqlException fails; several paths then carry on with no rows or no
        /// effect, so subscribers are the only place the failure shows.
        /// </summary>
        public event EventHandler<string> ConnectionError;

        /// <summary>
        /// Changing it sends all later calls to another schema; CheckIfBaseTableExist creates that
        /// schema when it is missing.
        /// </summary>
        public string Namespace { get; set; }
        /// <summary>
        /// Opens and disposes a connection only to prove the server is reachable;
        /// SqlConnection.Open throws on failure, so the method returns true or throws and does not
        /// return false.
        /// </summary>
        public bool Connect()
        {
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                if (m_Connection.State == System.Data.ConnectionState.Open)
                {
                    return true;
                }
                throw new Exception($"Connection to MsSQL could not be established, because connection is in {m_Connection.State}-state");
            }
        }
        /// <summary>
        /// Nothing to release here because no connection outlives a single call.
        /// </summary>
        public void Disconnect()
        {
        }
        /// <summary>
        /// Runs SELECT 1 on a new connection and returns false, raising ConnectionError, on any
        /// exception. The error handlers of ExecuteInternal, ReadSchema and AddData call it to
        /// decide between reporting a lost connection and retrying the statement.
        /// </summary>
        public bool CheckConnection()
        {
            try
            {
                using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
                {
                    m_Connection.Open();
                    using (SqlCommand SQLCommand = new SqlCommand("SELECT 1", m_Connection))
                    {
                        SQLCommand.ExecuteScalar();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ConnectionError?.Invoke(this, ex.Message);
                return false;
            }            
        }
        
        /// <summary>
        /// Classifies SqlException.Number values; a match makes the callers raise ConnectionError
        /// and give up on the statement, while any other error number goes through the
        /// check-and-retry path instead.
        /// </summary>
        private bool isSQLConnectionError(int number)
        {
            // Error Numbers: https://learn.microsoft.com/en-us/sql/relational-databases/errors-events/database-engine-events-and-errors
            switch (number)
            {
                case 53:    // "A transport-level error has occurred when sending the request to the server."		
                case 10054: // "An existing connection was forcibly closed by the remote host."
                case 10053: // "A connection was successfully established with the server, but then an error occurred."
                case 10060: // "A network-related or instance-specific error occurred while establishing a connection to SQL Server. The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured to allow remote connections."
                case 18456: // "Login failed for user 'X'.
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Raises ConnectionError when a connection reports Broken or Closed; it only has an effect
        /// once attached to a connection's StateChange event.
        /// </summary>
        private void OnStateChange(object sender, StateChangeEventArgs e)
        {
            if(e.CurrentState == System.Data.ConnectionState.Broken || e.CurrentState == System.Data.ConnectionState.Closed)
            {
                ConnectionError?.Invoke(this, $"state Change, Database state: {e.CurrentState}");
            }
        }

        #endregion

        #region Schema Conversion
        /// <summary>
        /// Flattens the symbol tree into one schema item per leaf symbol; with
        /// PlainDBColumnMode.Group the per-symbol list is then reduced to a Symbol column plus one
        /// value column for each value family present.
        /// </summary>
        public static MsSQLDBTableSchemaItem[] ConvertSymbolInfoToSchema(TcIoTSymbolStream symInfo, PlainDBColumnMode columnMode)
        {
            var schema = _ConvertSymbolInfoToSchema(symInfo.Symbols);
            if (columnMode == PlainDBColumnMode.Group)
            {
                return _ConvertSchemaToGroupedSchema(schema);
            }
            return schema;
        }

        /// <summary>
        /// Recurses depth first, so columns follow the order of the symbol tree and a structure
        /// contributes its leaves rather than a column of its own.
        /// </summary>
        private static MsSQLDBTableSchemaItem[] _ConvertSymbolInfoToSchema(TcIoTSymbolCollection symbols)
        {
            List<MsSQLDBTableSchemaItem> schema = new List<MsSQLDBTableSchemaItem>();
            foreach (TcIoTSymbol symbol in symbols)
            {
                // A symbol whose data type ends in " BYTE", such as "ARRAY [0..9] OF BYTE", stays
                // one column even though it has sub-symbols; every other symbol with sub-symbols
                // is expanded.
                if (symbol.HasSubSymbols && !symbol.DataType.EndsWith(" BYTE"))
                {
                    schema.AddRange(_ConvertSymbolInfoToSchema(symbol.SubSymbols));
                }
                else
                {
                    string dataType = symbol.DataType;
                    // Type names IsUnknownDataType does not recognise are replaced by a PLC type
                    // picked from the symbol's TypeCode; Empty, Object and DBNull have no column
                    // type and abort the whole conversion with an exception.
                    if (IsUnknownDataType(dataType))
                    {
                        switch (symbol.GetTypeCode())
                        {
                            case TypeCode.Empty:
                            case TypeCode.Object:
                            case TypeCode.DBNull:
                                throw new Exception($"No valid Datatype \"{symbol.DataType}\" from Symbol \"{symbol.Name}\"");
                            case TypeCode.Boolean:
                                dataType = "BOOL";
                                break;
                            case TypeCode.Char:
                                dataType = "STRING";
                                break;
                            case TypeCode.SByte:
                                dataType = "SINT";
                                break;
                            case TypeCode.Byte:
                                // A one-bit Byte is treated as BOOL; any other Byte becomes BYTE.
                                if (symbol.IsBitType && symbol.BitSize == 1)
                                {
                                    dataType = "BOOL";
                                }
                                else
                                {
                                    dataType = "BYTE";
                                }
                                break;
                            case TypeCode.Int16:
                                dataType = "INT";
                                break;
                            case TypeCode.UInt16:
                                dataType = "UINT";
                                break;
                            case TypeCode.Int32:
                                dataType = "DINT";
                                break;
                            case TypeCode.UInt32:
                                dataType = "UDINT";
                                break;
                            case TypeCode.Int64:
                                dataType = "LINT";
                                break;
                            case TypeCode.UInt64:
                                dataType = "ULINT";
                                break;
                            case TypeCode.Single:
                                dataType = "REAL";
                                break;
                            case TypeCode.Double:
                                dataType = "LREAL";
                                break;
                            // Decimal has no PLC counterpart in this switch and is stored as
                            // LREAL, so digits beyond double precision are lost.
                            case TypeCode.Decimal:
                                dataType = "LREAL";
                                break;
                            case TypeCode.DateTime:
                                dataType = "DATE_AND_TIME";
                                break;
                            case TypeCode.String:
                                dataType = "STRING";
                                break;
                        }
                    }
                    // CheckAndUpdateColumnName runs here and again inside ToMsSQLDBSchemaItem; the
                    // second pass changes nothing because the replacements never produce '.', '[',
                    // ']' or '^'.
                    schema.Add(ToMsSQLDBSchemaItem(CheckAndUpdateColumnName(symbol.Name), symbol.Size, dataType));
                }
            }
            return schema.ToArray();
        }

        /// <summary>
        /// Builds the grouped layout: each row holds one symbol's value in the column of its
        /// family, so one Symbol column and at most eight value columns suffice however many
        /// symbols are recorded.
        /// </summary>
        private static MsSQLDBTableSchemaItem[] _ConvertSchemaToGroupedSchema(MsSQLDBTableSchemaItem[] tableSchema)
        {
            // Symbol always comes first and has size -1, which CreateDataTable turns into a (max)
            // length unless its DB type already carries one.
            List<MsSQLDBTableSchemaItem> schema = new List<MsSQLDBTableSchemaItem>()
            {
                new MsSQLDBTableSchemaItem("Symbol", "String", -1, 0)
            };
            // Each test adds a value column only if at least one input column has that DB type;
            // for example a schema with one bit and one real column yields Symbol, bValue and
            // fValue.
            if (tableSchema.Any(s => s.DBDataType == "bit"))
            {
                schema.Add(new MsSQLDBTableSchemaItem(BitColumn, "Boolean", 1, 0));
            }
            if (tableSchema.Any(s => s.DBDataType == "float" || s.DBDataType == "real"))
            {
                schema.Add(new MsSQLDBTableSchemaItem(FloatColumn, "Double", 8, 0));
            }
            // Contains("int") matches every integer type name such as bigint, smallint or tinyint,
            // the same test GetGroupValueColumnName applies.
            if (tableSchema.Any(s => s.DBDataType.Contains("int")))
            {
                schema.Add(new MsSQLDBTableSchemaItem(IntColumn, "Int64", 8, 0));
            }
            if (tableSchema.Any(s => s.DBDataType.StartsWith("decimal(")))
            {
                // Unsigned 64-bit values go to a decimal column of precision 20, the precision
                // PlcDataTypeToDataType gives ULINT, which ReadSchema maps back to UInt64.
                schema.Add(new MsSQLDBTableSchemaItem(UIntColumn, "UInt64", 8, 20));
            }
            if (tableSchema.Any(s => s.DBDataType == "nvarchar"))
            {
                schema.Add(new MsSQLDBTableSchemaItem(VarCharColumn, "String", -1, 0));
            }
            if (tableSchema.Any(s => s.DBDataType == "varbinary"))
            {
                schema.Add(new MsSQLDBTableSchemaItem(VarBinaryColumn, "Byte[]", -1, 0));
            }
            if (tableSchema.Any(s => s.DBDataType.StartsWith("datetime2(")))
            {
                // DateTime and Time value columns use precision 7, the same as LDT and LTOD get in
                // PlcDataTypeToDataType.
                schema.Add(new MsSQLDBTableSchemaItem(DateTimeColumn, "DateTime", 8, 7));
            }
            if (tableSchema.Any(s => s.DBDataType.StartsWith("time(")))
            {
                schema.Add(new MsSQLDBTableSchemaItem(TimeColumn, "Time", 8, 7));
            }
            return schema.ToArray();
        }

        /// <summary>
        /// Builds one schema item from a PLC symbol: the column name is sanitised, the .NET type
        /// name and decimal precision come from PlcDataTypeToDataType, and the size is the symbol's
        /// byte size.
        /// </summary>
        public static MsSQLDBTableSchemaItem ToMsSQLDBSchemaItem(string columName, int size, string plcDataType)
        {
            MsSQLDBTableSchemaItem item = default(MsSQLDBTableSchemaItem);
            item.ColumnName = CheckAndUpdateColumnName(columName);
            item.Size = size;
            item.PLCDataType = plcDataType;
            item.DataType = PlcDataTypeToDataType(plcDataType, out item.DecimalPrecision);
            // String sizes lose one, so a STRING symbol of 81 bytes gets a column size of 80,
            // which CreateDataTable later uses as the column length.
            if (item.DataType == "String")
            {
                item.Size--;
            }
            return item;
        }

        /// <summary>
        /// Resolves a PLC type straight to its DB type text through a throwaway schema item with an
        /// empty name and size 0, passing the decimal precision along so unsigned and long time
        /// types keep it.
        /// </summary>
        public static string PlcDataTypeToDBDataType(string plcDataType)
        {
            var dataType = PlcDataTypeToDataType(plcDataType, out short decimalPrecision);
            return new MsSQLDBTableSchemaItem("", dataType, 0, decimalPrecision).DBDataType;
        }

        /// <summary>
        /// Maps a PLC type name to a .NET type name. decimalPrecision is non-zero for the unsigned
        /// types, TIME, LTIME, the long date types and the times of day, and ReadSchema uses the
        /// values 3, 5 and 10 (otherwise 20) to map decimal columns back.
        /// </summary>
        public static string PlcDataTypeToDataType(string plcDataType, out short decimalPrecision)
        {
            decimalPrecision = 0;
            // Matching is exact and case-sensitive; only IsUnknownDataType upper-cases its STRING
            // and BYTE tests.
            switch (plcDataType)
            {
                case "BOOL":
                case "BIT":
                    return "Boolean";
                case "DATE":
                case "DATE_AND_TIME":
                case "DT":
                    return "DateTime";
                case "SINT":
                    return "SByte";
                case "BYTE":
                case "USINT":
                    // Precision 3 covers 0..255; ReadSchema turns a decimal of precision 3 back
                    // into BYTE.
                    decimalPrecision = 3;
                    return "Byte";
                case "INT":
                    return "Int16";
                case "DINT":
                    return "Int32";
                case "LINT":
                    return "Int64";
                case "UINT":
                case "WORD":
                    decimalPrecision = 5;
                    return "UInt16";
                case "TIME":
                case "UDINT":
                case "DWORD":
                    // TIME is kept as an unsigned 32-bit number of precision 10, so reading the
                    // schema back yields UDINT, not TIME.
                    decimalPrecision = 10;
                    return "UInt32";
                case "LWORD":
                case "ULINT":
                // LTIME likewise reads back as ULINT because it shares precision 20.
                case "LTIME":
                    decimalPrecision = 20;
                    return "UInt64";
                case "LDT":
                case "LDATE":
                case "LDATE_AND_TIME":
                    decimalPrecision = 7;
                    return "DateTime";
                case "LREAL":
                    return "Double";
                case "REAL":
                    return "Single";
                case "TOD":
                case "TIME_OF_DAY":
                    decimalPrecision = 3;
                    return "Time";
                case "LTOD":
                case "LTIME_OF_DAY":
                    decimalPrecision = 7;
                    return "Time";
                // Any other name starting with STRING or WSTRING, such as STRING(80), is text;
                // every remaining name, including byte arrays, is stored as raw bytes.
                default:
                    if (plcDataType.StartsWith("STRING") || plcDataType.StartsWith("WSTRING"))
                    {
                        return "String";
                    }
                    return "Byte[]";
            }
        }

        /// <summary>
        /// Picks the grouped value column for a column's DB type, with the same families as
        /// _ConvertSchemaToGroupedSchema; for example "bigint" gives iValue, "decimal(20,0)" gives
        /// uiValue and an unmatched type gives null.
        /// </summary>
        public static string GetGroupValueColumnName(string dbDataType)
        {
            if (dbDataType == "bit")
            {
                return BitColumn;
            }
            if (dbDataType == "float" || dbDataType == "real")
            {
                return FloatColumn;
            }
            // None of the other family names contain "int", so this broad match does not take
            // their types.
            if (dbDataType.Contains("int"))
            {
                return IntColumn;
            }
            if (dbDataType == "nvarchar")
            {
                return VarCharColumn;
            }
            if (dbDataType == "varbinary")
            {
                return VarBinaryColumn;
            }
            if (dbDataType.StartsWith("decimal("))
            {
                return UIntColumn;
            }
            if (dbDataType.StartsWith("datetime2("))
            {
                return DateTimeColumn;
            }
            if (dbDataType.StartsWith("time("))
            {
                return TimeColumn;
            }
            return null;
        }

        /// <summary>
        /// Makes a symbol path usable as a column name: "MAIN.arr[1]^" becomes "MAIN_arr(1)_".
        /// Distinct paths can map to the same name, for example "a.b" and "a_b" both give "a_b".
        /// </summary>
        public static string CheckAndUpdateColumnName(string column)
        {
            return column.Replace(".", "_").Replace("[", "(").Replace("]", ")").Replace("^", "_");
        }

        /// <summary>
        /// Returns false for the PLC type names the conversion handles directly, for STRING and
        /// WSTRING prefixes in any letter case and for names ending in " BYTE"; anything else,
        /// including BIT, goes to the TypeCode fallback.
        /// </summary>
        private static bool IsUnknownDataType(string dataType)
        {
            switch (dataType)
            {
                case "ULINT":
                case "LWORD":
                case "DWORD":
                case "LDATE":
                case "UDINT":
                case "LTIME":
                case "USINT":
                case "LREAL":
                case "LDATE_AND_TIME":
                case "LDT":
                case "INT":
                case "TOD":
                case "LTIME_OF_DAY":
                case "LTOD":
                case "LINT":
                case "DATE":
                case "DINT":
                case "TIME":
                case "UINT":
                case "WORD":
                case "SINT":
                case "BYTE":
                case "BOOL":
                case "REAL":
                case "DATE_AND_TIME":
                case "DT":
                case "TIME_OF_DAY":
                    return false;
                default:
                    if (dataType.ToUpperInvariant().StartsWith("STRING") || dataType.ToUpperInvariant().StartsWith("WSTRING"))
                    {
                        return false;
                    }
                    // Upper-casing first lets " byte" match as well, keeping byte arrays out of
                    // the TypeCode fallback.
                    if (dataType.ToUpperInvariant().EndsWith(" BYTE"))
                    {
                        return false;
                    }
                    return true;
            }
        }
        #endregion

        #region Table Creation
        /// <summary>
        /// Issues CREATE SCHEMA through Execute, so a failure follows the same retry and
        /// ConnectionError rules as other statements.
        /// </summary>
        private void CreateSchema(string sqlNamespace)
        {
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = "CREATE SCHEMA [" + sqlNamespace + "];";
                    Execute(SQLCommand);
                }
            }
        }

        /// <summary>
        /// Sends one batch: CREATE TABLE with every column clause, a clustered primary key over all
        /// primary columns in their given order, and then one ALTER TABLE ... FOREIGN KEY per
        /// foreign column.
        /// </summary>
        internal void CreateTable(string sqlNamespace, string tableName, params MsSQLDBTableColumnInfo[] columns)
        {
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                // If the connection is not open, CheckConnection reports the failure and the
                // method returns without creating anything; Open itself throws first on most
                // failures.
                if (m_Connection == null || m_Connection.State != System.Data.ConnectionState.Open)
                {
                    if (!CheckConnection())
                    {
                        return;
                    }
                }
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = $"CREATE TABLE [{sqlNamespace}].[{tableName}](";
                    SQLCommand.CommandText += String.Join(',', columns);
                    // All primary columns form one composite key; for tbl_RecordingAttributes that
                    // is (RecordingID, Key, SymbolName), which is why the property setters delete
                    // a row before inserting the same key.
                    var primaryColumns = columns.Where(c => c.IsPrimaryKey).Select(c => $"[{c.Name}] ASC").ToList();
                    if (primaryColumns.Count > 0)
                    {
                        SQLCommand.CommandText += $", CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED ({String.Join(", ", primaryColumns)}) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)";
                    }
                    SQLCommand.CommandText += ");";
                    foreach (var col in columns.Where((c) => c.IsForeignKey))
                    {
                        // Foreign keys are named FK_<table>_<referenced table>, so a table can
                        // reference each other table through one column only; WITH CHECK validates
                        // existing rows, of which a freshly created table has none.
                        SQLCommand.CommandText += $"ALTER TABLE[{sqlNamespace}].[{tableName}] WITH CHECK ADD CONSTRAINT[FK_{tableName}_{col.ForeignBaseTable}] FOREIGN KEY([{col.Name}]) REFERENCES [{sqlNamespace}].[{col.ForeignBaseTable}] ([{col.ForeignBaseColumn}]);";
                    }
                    Execute(SQLCommand);                    
                }
            }
        }        
        /// <summary>
        /// Test helper: adds an identity Id column and writes each column as a bare "name type"
        /// pair without brackets, lengths or null clauses; with no columns, Remove at index -1
        /// throws.
        /// </summary>
        internal void CreateTestTable(string sqlNamespace, string tableName, params MsSQLDBTableColumnInfo[] columns)
        {
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                if (m_Connection == null || m_Connection.State != System.Data.ConnectionState.Open)
                {
                    if (!CheckConnection())
                    {
                        return;
                    }
                }
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = $"CREATE TABLE [{sqlNamespace}].[{tableName}](";
                    SQLCommand.CommandText += @"Id INT IDENTITY(1,1),";
                    StringBuilder builder = new StringBuilder();
                    foreach(var col in columns)
                    {
                        builder.Append($"{col.Name} {col.DataType},");
                    }
                    // Drops the trailing comma the loop leaves behind.
                    builder.Remove(builder.Length-1, 1);
                    builder.Append(");");
                    SQLCommand.CommandText += builder.ToString();
                    Execute(SQLCommand);                    
                }
            }
        }
        #endregion
        #region SQL INSERT, SELECT, DELETE, UPADTE
        // helper function that allows a raw insert into specified database and belonging table with given values
        private void Insert(string nameSpace, string tableName, params (string column, object value)[] values)
        {
            // Runs an INSERT without returning the new key; the values bind in order to @p1, @p2
            // and so on in the command text.
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                if (m_Connection == null || m_Connection.State != System.Data.ConnectionState.Open)
                {
                    if (!CheckConnection())
                    {
                        return;
                    }
                }
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = CreateINSERTCommand(nameSpace, tableName, false, values);
                    Execute(SQLCommand, values);                    
                }
            }
        }
        // helper function that allows a raw insert into specified database and belonging table with given values and returns the id of inserted row (primary key)
        private long Insert_IDReturn(string nameSpace, string tableName, params (string column, object value)[] values)
        {
            // Inserts one row and returns its identity through OUTPUT Inserted.ID, which requires
            // the target table to have an ID column. If the read yields no row, for instance
            // because ExecuteInternal swallowed a connection error, the method throws; any failure
            // is rethrown with the command text in its message.
            string CommandString = "";
            try
            {
                using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
                {
                    m_Connection.Open();
                    using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                    {
                        CommandString = CreateINSERTCommand(nameSpace, tableName, true, values);
                        SQLCommand.CommandText = CommandString;                        
                        // Uses the reader path so the OUTPUT row is read; ParseBaseType<long>
                        // needs ID to be bigint.
                        var ids = this.Execute(SQLCommand, values, ParseBaseType<long>).ToList();
                        if (ids.Count == 0)
                        {
                            throw new Exception("no ID returned");
                        }
                        return ids[0];
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("MsSQLStoreManager: Failed to insert with Command: " + CommandString + ", because " + ex.Message, ex);
            }
        }
        // helper function that allows a raw select into specified database and belonging table with given parameters
        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string column, bool selectLazy = false)
        {
            // Single-column form: rows are parsed by ParseBaseType<T>, so T must equal the
            // column's .NET type exactly, for example long for a bigint ID and int for COUNT(...).
            return Select<T>(nameSpace, tableName, column, null, null, selectLazy);
        }
        // helper function that allows a raw select into specified database and belonging table with given parameters
        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string column, string condition, string orderColumn = null, bool selectLazy = false)
        {
            // selectLazy keeps connection and reader open while the caller enumerates; otherwise
            // all rows are read into a list before the connection closes.
            if (selectLazy)
            {
                return SelectLazy<T>(nameSpace, tableName, new string[] { column }, condition, orderColumn, ParseBaseType<T>);
            }
            return Select<T>(nameSpace, tableName, new string[] { column }, condition, orderColumn, ParseBaseType<T>);
        }
        // helper function that allows a raw select into specified database and belonging table with given parameters
        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string[] columns, Func<SqlDataReader, T> parseFunction, bool selectLazy = false)
        {
            // No condition and no ordering; forwards to the condition overload.
            return Select(nameSpace, tableName, columns, null, parseFunction, selectLazy);
        }
        // helper function that allows a raw select into specified database and belonging table with given parameters
        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string[] columns, string condition, Func<SqlDataReader, T> parseFunction, bool selectLazy = false)
        {
            if (selectLazy)
            {
                return SelectLazy(nameSpace, tableName, columns, condition, null, parseFunction);
            }
            // Passes null as ordering column, so rows come back in whatever order the server
            // picks.
            return Select<T>(nameSpace, tableName, columns, condition, null, parseFunction);
        }
        // helper function that allows a raw select into specified database and belonging table with given parameters
        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string[] columns, string condition, string orderColumn, Func<SqlDataReader, T> parseFunction)
        {
            // Eager form: fills a list and returns it after the connection is disposed, so the
            // result can be enumerated any number of times.
            List<T> values = new List<T>();
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = CreateSELECTCommand(nameSpace, tableName, columns, condition, orderColumn);
                    values.AddRange(Execute(SQLCommand, parseFunction));
                }
            }
            return values;
        }
        // helper function that allows a raw select into specified database and belonging table with given parameters
        private IEnumerable<T> SelectLazy<T>(string nameSpace, string tableName, string[] columns, string condition, string orderColumn, Func<SqlDataReader, T> parseFunction)
        {
            // Iterator: nothing runs until the caller enumerates, and the connection stays open
            // until enumeration ends or the enumerator is disposed, for example by FirstOrDefault
            // or a break out of foreach.
            using (SqlConnection conn = new SqlConnection(EncryptedConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = CreateSELECTCommand(nameSpace, tableName, columns, condition, orderColumn);
                    foreach (T row in Execute(cmd, parseFunction, true))
                    {
                        yield return row;
                    }
                }
            }
        }
        // helper function that allows a raw delete rows in specified database and belonging table with given parameters
        private void DeleteRows(string nameSpace, string tableName, string condition)
        {
            // condition is added as raw SQL text; a null condition deletes every row in the table.
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = CreateDELETECommand_Rows(nameSpace, tableName, condition);
                    Execute(SQLCommand);                    
                }
            }
        }

        /// <summary>
        /// Deletes matching rows and, in the same batch, asks whether any row remains.
        /// ExecuteScalar reads the first result set, which is the SELECT because DELETE yields
        /// none. It bypasses ExecuteInternal, so failures propagate without retry or
        /// ConnectionError.
        /// </summary>
        private bool DeleteRowsAndCheckEmpty(string nameSpace, string tableName, string condition)
        {
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText =
                        $"{CreateDELETECommand_Rows(nameSpace, tableName, condition)} " +
                        $"SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM [{nameSpace}].[{tableName}]) THEN 1 ELSE 0 END AS BIT);";
                    object result = SQLCommand.ExecuteScalar();
                    // A bit comes back as bool; a null or non-bool result counts as no rows, so
                    // the method then reports the table empty.
                    bool hasRows = result is bool bitValue && bitValue;
                    return !hasRows;
                }
            }
        }

        // helper function that allows a raw drop table in specified database and with given parameters
        internal void DeleteTable(string nameSpace, string tableName)
        {
            // Drops the table itself, not only its rows.
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = CreateDELETECommand_Table(nameSpace, tableName);
                    Execute(SQLCommand);
                }
            }

        }
        /// <summary>
        /// Helper function for raw update rows
        /// </summary>
        /// <param name="nameSpace">Namespace of table</param>
        /// <param name="tableName">Table name</param>
        /// <param name="condition">Conditions as string</param>
        /// <param name="values">KeyValue pairs as ValueTuples with new values of row/s</param>
        private void Update(string nameSpace, string tableName, string condition, params (string column, object value)[] values)
        {
            // SET values bind to @p1, @p2 and so on in the given order; a null condition updates
            // every row.
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = CreateUPDATECommand(nameSpace, tableName, condition, values);
                    Execute(SQLCommand, values);                    
                }
            }
        }
        /// <summary>
        /// Execute a raw SQL Statement
        /// </summary>
        /// <param name="cmd">SQL Command</param>
        /// <param name="lazy">SQL Datareader in lazy or standard mode. true for lazy and false for standard.</param>
        private void Execute(SqlCommand cmd, bool lazy = false)
        {
            // Passing null leaves T uninferable for the generic overloads, so this call resolves
            // to the non-generic values overload below.
            Execute(cmd, null, lazy);
        }

        /// <summary>
        /// Execute a raw SQL Statement with parameters
        /// </summary>
        /// <param name="cmd">SQL Command</param>
        /// <param name="values">Parameters kvp list</param>
        /// <param name="lazy">SQL Datareader in lazy or standard mode. true for lazy and false for standard.</param>
        private void Execute(SqlCommand cmd, (string column, object value)[] values, bool lazy = false)
        {
            // With no parse function ExecuteInternal yields nothing, so Any() runs the iterator to
            // its end and returns false; the result is discarded.
            var test = this.Execute<object>(cmd, values, null, lazy).Any(); // force execution for async call
        }

        /// <summary>
        /// Execute a raw SQL Statement
        /// </summary>
        /// <typeparam name="T">parse TypeT into list</typeparam>
        /// <param name="cmd">SQL Command</param>
        /// <param name="parseFunction">Function, in witch the received row is parse by cells and returned as TypeT</param>
        /// <param name="lazy">SQL Datareader in lazy or standard mode. true for lazy and false for standard.</param>
        /// <returns></returns>
        private IEnumerable<T> Execute<T>(SqlCommand cmd, Func<SqlDataReader, T> parseFunction, bool lazy = false)
        {
            return Execute(cmd, null, parseFunction, lazy);
        }

        /// <summary>
        /// Execute a raw SQL Statement with parameters
        /// </summary>
        /// <typeparam name="T">parse TypeT into list</typeparam>
        /// <param name="cmd">SQL Command</param>
        /// <param name="values">Parameters kvp list</param>
        /// <param name="parseFunction">Function, in witch the received row is parse by cells and returned as TypeT</param>
        /// <param name="lazy">SQL Datareader in lazy or standard mode. true for lazy and false for standard.</param>
        /// <returns></returns>
        private IEnumerable<T> Execute<T>(SqlCommand cmd, (string column, object value)[] values, Func<SqlDataReader, T> parseFunction, bool lazy = false)
        {
            // ExecuteInternal is an iterator: the lazy branch returns it unstarted, while the
            // other branch drives it to completion with ToList, which also runs its finally block
            // and disposes reader and command before returning.
            if (lazy)
            {
                return ExecuteInternal(cmd, values, parseFunction);
            }
            return ExecuteInternal(cmd, values, parseFunction).ToList();
        }

        private IEnumerable<T> ExecuteInternal<T>(SqlCommand cmd, (string column, object value)[] values, Func<SqlDataReader, T> parseFunction)
        {
            SqlDataReader dr = null;
            try
            {
                if (values != null)
                {
                    // Numbering starts at 1 to match the @pN placeholders CreateINSERTCommand and
                    // CreateUPDATECommand emit for the same array.
                    for (int i = 1; i <= values.Length; i++)
                    {
                        var vt = values[i - 1];
                        // Only the listed CLR types are accepted; any other, such as Guid or
                        // decimal, throws before the statement runs.
                        if (vt.value is bool)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (bool)vt.value);
                        }
                        else if (vt.value is long)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (long)vt.value);
                        }
                        else if (vt.value is int)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (int)vt.value);
                        }
                        else if (vt.value is short)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (short)vt.value);
                        }
                        else if (vt.value is sbyte)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (sbyte)vt.value);
                        }
                        else if (vt.value is ulong)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (ulong)vt.value);
                        }
                        else if (vt.value is uint)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (uint)vt.value);
                        }
                        else if (vt.value is ushort)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (ushort)vt.value);
                        }
                        else if (vt.value is byte)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (byte)vt.value);
                        }
                        else if (vt.value is double)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (double)vt.value);
                        }
                        else if (vt.value is float)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (float)vt.value);
                        }
                        else if (vt.value is string)
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (string)vt.value);
                        }
                        else if (vt.value is byte[])
                        {
                            cmd.Parameters.AddWithValue($"@p{i}", (byte[])vt.value);
                        }
                        else if (vt.value is DateTime)
                        {
                            // DateTime is bound explicitly as datetime2 because AddWithValue would
                            // infer the older datetime type, which has a narrower range and
                            // coarser precision.
                            cmd.Parameters.Add($"@p{i}", SqlDbType.DateTime2).Value = (DateTime)vt.value;
                        }
                        else if (vt.value == null)
                        {
                            // A null value becomes DBNull so the column is written as NULL.
                            cmd.Parameters.AddWithValue($"@p{i}", DBNull.Value);
                        }
                        else
                        {
                            throw new Exception("unknown type for execute SQL Statement - " + vt.value.GetType().Name);
                        }
                    }
                }
                // Logs the text with its placeholders, not the bound values.
                ASP_Logging.LogStorageDebug("MsSQL Execute Cmd: " + cmd.CommandText);
                if (parseFunction == null)
                {
                    // execute query and return nothing - mainly for insert, delete and update cases
                    bool retried = false;
                    while (true)
                    {
                        try
                        {
                            // Example: a failure that is not a connection error, with the server
                            // still answering SELECT 1, is retried once; a second failure is
                            // rethrown.
                            cmd.ExecuteNonQuery();
                            break;
                        }
                        catch (SqlException e) when (isSQLConnectionError(e.Number))
                        {
                            // The statement is abandoned without an exception, so the caller sees
                            // success and only ConnectionError subscribers learn of the failure.
                            ConnectionError?.Invoke(this, $"{e.Message}, sqlError number: {e.SqlState}");
                            break;
                        }
                        catch (Exception e)
                        {
                            // When the server is unreachable the error is reported and then
                            // rethrown by the throw below; only a reachable server earns the
                            // single retry.
                            if (!CheckConnection())
                            {
                                ConnectionError?.Invoke(this, e.Message ?? "");
                            }
                            else if (!retried)
                            {
                                retried = true;
                                continue;
                            }
                            throw;
                        }
                    }
                }
                else
                {
                    // execute query and return result - mainly for select cases
                    bool retried = false;
                    while (true)
                    {
                        try
                        {
                            // ExecuteReader failures follow the same rules as the non-query path;
                            // after a connection-type error dr stays null and the call yields no
                            // rows.
                            dr = cmd.ExecuteReader();
                            break;
                        }
                        catch (SqlException e) when (isSQLConnectionError(e.Number))
                        {
                            ConnectionError?.Invoke(this, $"{e.Message}, sqlError number: {e.SqlState}");
                            break;
                        }
                        catch (Exception e)
                        {
                            if (!CheckConnection())
                            {
                                ConnectionError?.Invoke(this, e.Message ?? "");
                            }
                            else if (!retried)
                            {
                                retried = true;
                                if (dr != null)
                                {
                                    dr.Close();
                                    dr.DisposeAsync().AsTask().Wait();
                                }
                                continue;
                            }
                            throw;
                        }
                    }
                    // A reader without rows, or no reader at all, ends the iteration before Read
                    // is called.
                    bool result = dr != null ? dr.HasRows : false;
                    while (result)
                    {
                        try
                        {
                            // Read errors are not retried, because rows already yielded have
                            // reached the caller; connection-type errors end the sequence early
                            // with ConnectionError and other errors are rethrown.
                            result = dr.Read();
                        }
                        catch(SqlException e) when (isSQLConnectionError(e.Number))
                        {
                            ConnectionError?.Invoke(this, $"{e.Message}, SQLSTATE: {e.SqlState}");
                            result = false;
                        }
                        catch (Exception e)
                        {
                            if (!CheckConnection())
                            {
                                ConnectionError?.Invoke(this, e.Message ?? "");
                            }
                            throw;
                        }
                        if (result)
                        {
                            // parseFunction sees the reader positioned on the current row and must
                            // copy what it needs, because the next Read moves the reader on.
                            yield return parseFunction(dr);
                        }
                    }
                }
            }
            finally
            {
                // Runs when the loop ends, an exception escapes or the caller disposes the
                // enumerator early; the reader is closed before the command is disposed.
                if (dr != null)
                {
                    dr.Close();
                    dr.DisposeAsync().AsTask().Wait();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Doubles single quotes for values placed inside '...' or N'...' literals; null stays
        /// null, which string interpolation turns into empty text.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value?.Replace("'", "''");
        }

        #endregion
        #region Read of Information (SHOW TABLES, COLUMNS)
        // helper function to get information about table schema from a given namespace (MsSQL: database, mySQL: schema) and a given table name 
        private IEnumerable<MsSQLDBTableSchemaItem> GetTableSchema(string nameSpace, string table)
        {
            // Returns an empty list when nameSpace or table is empty. Otherwise it reads column
            // metadata from SELECT TOP 1 with CommandBehavior.KeyInfo, which also works on an
            // empty table because the schema comes from result metadata rather than from rows.
            List<MsSQLDBTableSchemaItem> schema = new List<MsSQLDBTableSchemaItem>();
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                if (m_Connection != null && !string.IsNullOrEmpty(nameSpace) && !string.IsNullOrEmpty(table))
                {
                    using (SqlCommand SQLCommnad = m_Connection.CreateCommand())
                    {
                        SQLCommnad.CommandText = $"SELECT TOP 1 * FROM [{nameSpace}].[{table}];";
                        using (SqlDataReader reader = SQLCommnad.ExecuteReader(CommandBehavior.KeyInfo))
                        {
                            foreach (var item in ReadSchema(reader))
                            {
                                schema.Add(item);
                            }
                        }
                    }
                }
            }
            return schema;
        }
        // helper function to read out raw schema dataset from datareader and parse it into standard schema object
        private IEnumerable<MsSQLDBTableSchemaItem> ReadSchema(SqlDataReader dr)
        {
            // Reads the reader's schema table, whose positions 0, 2, 3, 4 and 12 hold ColumnName,
            // ColumnSize, NumericPrecision, NumericScale and DataType. The .NET type name then
            // picks a PLC type and a fixed size, and decimal columns are resolved by scale and
            // precision.
            List<MsSQLDBTableSchemaItem> m_tableSchema = new List<MsSQLDBTableSchemaItem>();
            DataTable dt = null;
            try
            {
                 dt = dr.GetSchemaTable();
            }
            catch (SqlException e) when(isSQLConnectionError(e.Number))
            {
                // A connection-type error leaves dt null, so an empty schema is returned without
                // an exception.
                ConnectionError?.Invoke(this, $"{e.Message}, sqlError number: {e.SqlState}");
            }
            catch (Exception e)
            {
                if (!CheckConnection())
                {
                    ConnectionError?.Invoke(this, e.Message ?? "");
                }
                throw;
            }
            if (dt != null)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    MsSQLDBTableSchemaItem item = new MsSQLDBTableSchemaItem();
                    // DBNull cells are skipped by type name, so the item keeps its default value
                    // for that field.
                    if (dt.Rows[i].ItemArray[0] != null && dt.Rows[i].ItemArray[0].GetType().Name != "DBNull")
                    {
                        item.ColumnName = dt.Rows[i].ItemArray[0].ToString();
                    }
                    if (dt.Rows[i].ItemArray[12] != null && dt.Rows[i].ItemArray[12].GetType().Name != "DBNull")
                    {
                        item.DataType = ((Type)dt.Rows[i].ItemArray[12]).Name;
                    }
                    if (dt.Rows[i].ItemArray[2] != null && dt.Rows[i].ItemArray[2].GetType().Name != "DBNull")
                    {
                        item.Size = (int)dt.Rows[i].ItemArray[2];
                    }
                    if (dt.Rows[i].ItemArray[3] != null && dt.Rows[i].ItemArray[3].GetType().Name != "DBNull")
                    {
                        item.DecimalPrecision = (short)dt.Rows[i].ItemArray[3];
                    }
                    if (dt.Rows[i].ItemArray[4] != null && dt.Rows[i].ItemArray[4].GetType().Name != "DBNull")
                    {
                        item.DecimalScale = (short)dt.Rows[i].ItemArray[4];
                    }
                    switch (item.DataType)
                    {
                        case "Boolean":
                            item.PLCDataType = "BOOL";
                            item.Size = 1;
                            break;
                        // DateTime and TimeSpan report size 4 whatever the column precision, so
                        // GetDataTableSize counts them as four bytes.
                        case "DateTime":
                            item.PLCDataType = "DATE_AND_TIME";
                            item.Size = 4;
                            break;
                        case "TimeSpan":
                            item.PLCDataType = "TIME_OF_DAY";
                            item.Size = 4;
                            break;
                        case "SByte":
                            item.PLCDataType = "SINT";
                            item.Size = 1;
                            break;
                        case "Byte":
                            item.PLCDataType = "BYTE";
                            item.Size = 1;
                            break;
                        case "Int16":
                            item.PLCDataType = "INT";
                            item.Size = 2;
                            break;
                        case "Int32":
                            item.PLCDataType = "DINT";
                            item.Size = 4;
                            break;
                        case "Int64":
                            item.PLCDataType = "LINT";
                            item.Size = 8;
                            break;
                        case "UInt16":
                            item.PLCDataType = "UINT";
                            item.Size = 2;
                            break;
                        case "UInt32":
                            item.PLCDataType = "UDINT";
                            item.Size = 4;
                            break;
                        case "UInt64":
                            item.PLCDataType = "ULINT";
                            item.Size = 8;
                            break;
                        case "Double":
                            item.PLCDataType = "LREAL";
                            item.Size = 8;
                            break;
                        case "Single":
                            item.PLCDataType = "REAL";
                            item.Size = 4;
                            break;
                        // Strings keep ColumnSize as their length, so an nvarchar(80) column
                        // becomes STRING(80).
                        case "String":
                            item.PLCDataType = $"STRING({item.Size})";
                            break;
                        case "Byte[]":
                            // A varbinary column of size 16 becomes "ARRAY [0..15] OF BYTE", the
                            // form _ConvertSymbolInfoToSchema keeps as one column.
                            item.PLCDataType = $"ARRAY [0..{item.Size - 1}] OF BYTE";
                            break;
                        // Decimal columns are told apart by the precisions PlcDataTypeToDataType
                        // assigns: any scale means a real number, precision 3 means BYTE, 5 means
                        // UINT, 10 means UDINT and anything else ULINT. For example decimal(5,0)
                        // reads back as UINT with size 2.
                        case "Decimal":
                            if (item.DecimalScale > 0)
                            {
                                item.PLCDataType = "LREAL";
                                item.DataType = "Double";
                            }
                            else if (item.DecimalPrecision == 3)
                            {
                                item.PLCDataType = "BYTE";
                                item.DataType = "Byte";
                                item.Size = 1;
                            }
                            else if (item.DecimalPrecision == 5)
                            {
                                item.PLCDataType = "UINT";
                                item.DataType = "UInt16";
                                item.Size = 2;
                            }
                            else if (item.DecimalPrecision == 10)
                            {
                                item.PLCDataType = "UDINT";
                                item.DataType = "UInt32";
                                item.Size = 4;
                            }
                            else
                            {
                                item.PLCDataType = "ULINT";
                                item.DataType = "UInt64";
                                item.Size = 8;
                            }
                            break;
                    } 
                    m_tableSchema.Add(item);
                }
            }
            return m_tableSchema;
        }

                
        #endregion
        #region SQL Command helper
        private string CreateINSERTCommand(string nameSpace, string tableName, bool withIDOutput, params (string column, object value)[] values)
        {
            string m_commandString = $"INSERT INTO [{nameSpace}].[{tableName}] (";
            string m_valueString = " VALUES (";
            for (int i = 1; i <= values.Length; i++)
            {
                (string column, object value) = values[i - 1];
                m_commandString += "[" + column + "],";
                m_valueString += $"@p{i},";
            }
            // Removes the comma after the last column name.
            m_commandString = m_commandString.TrimEnd(',');
            if (withIDOutput)
            {
                m_commandString += ") OUTPUT Inserted.ID";
            }
            else
            {
                m_commandString += ") ";
            }
            m_valueString = m_valueString.TrimEnd(',');
            m_commandString += m_valueString;
            m_commandString += ");";
            return m_commandString;
        }
        /// <summary>
        /// Column names are bracketed unless they already contain '[' or are "*", which lets
        /// expressions such as COUNT([ID]) or MIN([_time]) pass through unchanged; condition is
        /// appended as raw SQL.
        /// </summary>
        private string CreateSELECTCommand(string nameSpace, string tableName, string[] columns, string condition = null, string orderColumn = null)
        {
            string m_commandString = "SELECT ";
            foreach (var col in columns)
            {
                if(!col.Contains("[") && col != "*")
                {
                    m_commandString += "[" + col + "],";
                }
                else
                {
                    m_commandString += col + ",";
                }
            }
            m_commandString = m_commandString.TrimEnd(',');
            m_commandString += $" FROM [{nameSpace}].[{tableName}]";
            if (condition != null)
            {
                m_commandString += " WHERE " + condition;
            }
            if (orderColumn != null)
            {
                // The ORDER BY column is always bracketed, so only a plain column name works here.
                m_commandString += " ORDER BY [" + orderColumn + "]";
            }
            m_commandString += ";";     
            return m_commandString;
        }
        /// <summary>
        /// Without a condition the statement deletes every row.
        /// </summary>
        private string CreateDELETECommand_Rows(string nameSpace, string tableName, string condition)
        {
            string m_commandString = $"DELETE FROM [{nameSpace}].[{tableName}]";
            if (condition != null)
            {
                m_commandString += " WHERE " + condition;
            }
            m_commandString += ";";
            return m_commandString;
        }

        /// <summary>
        /// Has no IF EXISTS; the callers in this class check TableExist first.
        /// </summary>
        private string CreateDELETECommand_Table(string nameSpace, string tableName)
        {
            return $"DROP TABLE [{nameSpace}].[{tableName}]";
        }

        private string CreateUPDATECommand(string nameSpace, string tableName, string condition, params (string column, object value)[] values)
        {
            string m_commandString = $"UPDATE [{nameSpace}].[{tableName}] SET ";
            for (int i = 1; i <= values.Length; i++)
            {
                var (column, value) = values[i - 1];
                m_commandString += $"[{column}] = @p{i},";
            }
            m_commandString = m_commandString.TrimEnd(',');
            if (condition != null)
            {
                m_commandString += " WHERE " + condition;
            }
            m_commandString += ";";
            return m_commandString;
        }
        #endregion
        #region Record Row Parsing
        /// <summary>
        /// Maps one tbl_Storage row; the casts mirror the column types CreateBaseTables declares.
        /// Any failure is rethrown with only the inner message attached.
        /// </summary>
        private MsSQLDBStorageInfo ParseStorageInfo(SqlDataReader reader)
        {
            MsSQLDBStorageInfo storageinfo = new MsSQLDBStorageInfo();
            try
            {
                storageinfo.ID = (long)reader["ID"];
                storageinfo.Topic = reader["Topic"].ToString();
                // SystemID and Layout are stored as the 36-character text of Guid.ToString() and
                // parsed back here.
                storageinfo.SystemID = Guid.Parse(reader["SystemID"].ToString());
                storageinfo.Layout = Guid.Parse(reader["Layout"].ToString());
                storageinfo.Alias = reader["Alias"].ToString();
                storageinfo.SystemIDAlias = reader["SystemIDAlias"].ToString();
                // An empty alias falls back to the SystemID text, as the out overload of
                // AddStorage does.
                if (string.IsNullOrEmpty(storageinfo.SystemIDAlias))
                {
                    storageinfo.SystemIDAlias = storageinfo.SystemID.ToString();
                }
                // SystemSource and LoggerStreamType are nullable columns; NULL becomes an empty
                // string.
                storageinfo.SystemSource = ((reader["SystemSource"] != null) && (reader["SystemSource"] is not DBNull)) ? reader["SystemSource"].ToString() : string.Empty;
                // RecordAutoID is an integer column and is unboxed as int.
                storageinfo.RecordAutoID = (int)reader["RecordAutoID"];
                storageinfo.SymbolInfo = (byte[])reader["SymbolInfo"];
                // A boxed long cannot be unboxed straight to uint, so it is unboxed as long and
                // then converted.
                storageinfo.DataSize = (uint)(long)reader["DataSize"];
                if (reader["StreamType"] != null && reader["StreamType"] is not DBNull)
                {
                    // The same double cast applies to the enum; a NULL StreamType becomes Unknown.
                    storageinfo.StreamType = (HistoricalRecordingInfo.RecordingStreamType)(int)(long)reader["StreamType"];
                }
                else
                {
                    storageinfo.StreamType = HistoricalRecordingInfo.RecordingStreamType.Unknown;
                }
                storageinfo.LoggerStreamType = ((reader["LoggerStreamType"] != null) && (reader["LoggerStreamType"] is not DBNull)) ? reader["LoggerStreamType"].ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from StorageTable" + ex.Message);
            }
            return storageinfo;
        }

        private MsSQLDBRecordInfo ParseRecordInfo(SqlDataReader reader)
        {

            MsSQLDBRecordInfo recordinfo = new MsSQLDBRecordInfo();
            try
            {
                // Every numeric column of tbl_Record is bigint, so each is unboxed as long.
                recordinfo.ID = (long)reader["ID"];
                recordinfo.StorageID = (long)reader["StorageID"];
                recordinfo.TableID = (long)reader["TableID"];
                recordinfo.LocationID = (long)reader["LocationID"];
                recordinfo.Alias = reader["Alias"].ToString();
                recordinfo.CycleTime = (long)reader["CycleTime"];
                recordinfo.StartTimestamp = (long)reader["StartTimestamp"];
                recordinfo.EndTimestamp = (long)reader["EndTimestamp"];
                recordinfo.BinaryData = (bool)reader["BinaryData"];
                // NULL ColumnMode, which ALTER TABLE in CreateBaseTables leaves in rows present
                // when it adds the column, reads as None; GetRecords treats NULL the same way.
                if (reader["ColumnMode"] != null && reader["ColumnMode"] is not DBNull)
                {
                    recordinfo.ColumnMode = (PlainDBColumnMode)(int)(long)reader["ColumnMode"];
                }
                else
                {
                    recordinfo.ColumnMode = PlainDBColumnMode.None;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from RecordTable" + ex.Message);
            }
            return recordinfo;
        }

        private MsSQLDBDataTableInfo ParseDataTableInfo(SqlDataReader reader)
        {
            MsSQLDBDataTableInfo tableinfo = new MsSQLDBDataTableInfo();
            try
            {
                tableinfo.ID = (long)reader["ID"];
                tableinfo.TableName = reader["TableName"].ToString();
                tableinfo.Layout = Guid.Parse(reader["Layout"].ToString());
                // Binary is a bit column and comes back as bool.
                tableinfo.Binary = (bool)reader["Binary"];
                if (reader["ColumnMode"] != null && reader["ColumnMode"] is not DBNull)
                {
                    tableinfo.ColumnMode = (PlainDBColumnMode)(int)(long)reader["ColumnMode"];
                }
                else
                {
                    tableinfo.ColumnMode = PlainDBColumnMode.None;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from DataTableTable" + ex.Message);
            }
            return tableinfo;
        }

        private LocationInfo ParseLocationInfo(SqlDataReader reader)
        {
            try
            {
                // Latitude and Longitude are float columns read as double; the constructor takes
                // latitude before longitude.
                return new LocationInfo(
                    (long)reader["ID"],
                    reader["Address"].ToString(),
                    (double)reader["Latitude"],
                    (double)reader["Longitude"]);
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from LocationTable" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first column when its runtime type equals T exactly and otherwise throws,
        /// unless T is DBNull, which yields default. An int column read as long therefore throws,
        /// and so does a NULL value for any ordinary T.
        /// </summary>
        private T ParseBaseType<T>(SqlDataReader reader)
        {
            Type readType = reader[0].GetType();
            Type parseType = typeof(T);
            if (readType == parseType)
            {
                return (T)reader[0];
            }
            else if(parseType == typeof(DBNull))
            {
                return default;
            }
            else
            {
                throw new Exception($"unknown type for execute SQL Statement ({readType.Name} <> {parseType.Name})");
            }
        }

        /// <summary>
        /// Copies the row's cells into an array in select order; NULL cells stay DBNull.Value.
        /// </summary>
        private object[] ParseDataObjectArray(SqlDataReader reader)
        {
            object[] values = new object[reader.FieldCount];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = reader[i];
            }
            return values;
        }
        
        private MsSQLDBBinaryDataLengthInfo ParseBinaryDataLengthInfo(SqlDataReader reader)
        {
            // Column 0 is _start and column 1 is DATALENGTH([Data]); DATALENGTH of varbinary(max)
            // is bigint, hence the long unboxing.
            return new MsSQLDBBinaryDataLengthInfo()
            {
                StartTime = (long)reader[0],
                DataLength = (long)reader[1]
            };
        }
        #endregion

        #region StoringHistory Properties
        /// <summary>
        /// Writes recording-level and per-symbol attributes and labels for one recording. Each
        /// entry is upserted by deleting the row with the same key and then inserting, because
        /// (RecordingID, Key or Label, SymbolName) is the primary key; stored entries not passed in
        /// are left as they are.
        /// </summary>
        public void SetHistoricalPropertiesOfRecording(long recordingID, TcIoTAlySP_PropertyObject recordingProperties, List<TcIoTAlySP_SymbolPropertyObject> symbolProperties)
        {
            if(recordingProperties?.Attributes != null)
            {
                foreach(var recordingAttribute in recordingProperties.Attributes)
                {
                    // Recording-level rows carry an empty SymbolName, because SymbolName is a
                    // primary-key column and cannot be NULL; the delete also matches NULL in case
                    // such rows exist.
                    DeleteRows(Namespace, RecordingAttributesTable, $"[RecordingID]={recordingID} AND [Key]=N'{EscapeSqlString(recordingAttribute.Key)}' AND ([SymbolName] IS NULL OR [SymbolName]=N'')");
                    Insert(Namespace, RecordingAttributesTable,
                        ("RecordingID", recordingID),
                        ("Key", recordingAttribute.Key),
                        ("Value", recordingAttribute.Value),
                        ("SymbolName", string.Empty));
                }
            }
            if (recordingProperties?.Labels != null)
            {
                foreach (var recordingLabel in recordingProperties.Labels)
                {
                    // Deleting before each insert also makes duplicate labels in the list
                    // harmless: the second copy replaces the first.
                    DeleteRows(Namespace, RecordingLabelsTable, $"[RecordingID]={recordingID} AND [Label]=N'{EscapeSqlString(recordingLabel)}' AND ([SymbolName] IS NULL OR [SymbolName]=N'')");
                    Insert(Namespace, RecordingLabelsTable,
                        ("RecordingID", recordingID),
                        ("Label", recordingLabel),
                        ("SymbolName", string.Empty));
                }
            }
            if (symbolProperties != null)
            {
                foreach (var symbolProperty in symbolProperties)
                {
                    // The symbol's DisplayName row is removed first and re-added only when
                    // non-empty, so passing an empty DisplayName clears it.
                    DeleteRows(Namespace, RecordingAttributesTable, $"[RecordingID]={recordingID} AND [Key]=N'DisplayName' AND [SymbolName]=N'{EscapeSqlString(symbolProperty.SymbolName)}'");
                    if (!string.IsNullOrEmpty(symbolProperty.DisplayName))
                    {
                        Insert(Namespace, RecordingAttributesTable,
                            ("RecordingID", recordingID),
                            ("Key", "DisplayName"),
                            ("Value", symbolProperty.DisplayName),
                            ("SymbolName", symbolProperty.SymbolName));
                    }
                    if (symbolProperty.Attributes != null)
                    {
                        foreach (var recordingAttribute in symbolProperty.Attributes)
                        {
                            DeleteRows(Namespace, RecordingAttributesTable, $"[RecordingID]={recordingID} AND [Key]=N'{EscapeSqlString(recordingAttribute.Key)}' AND [SymbolName]=N'{EscapeSqlString(symbolProperty.SymbolName)}'");
                            Insert(Namespace, RecordingAttributesTable,
                                ("RecordingID", recordingID),
                                ("Key", recordingAttribute.Key),
                                ("Value", recordingAttribute.Value),
                                ("SymbolName", symbolProperty.SymbolName));
                        }
                    }
                    if (symbolProperty.Labels != null)
                    {
                        foreach (var recordingLabel in symbolProperty.Labels)
                        {
                            DeleteRows(Namespace, RecordingLabelsTable, $"[RecordingID]={recordingID} AND [Label]=N'{EscapeSqlString(recordingLabel)}' AND [SymbolName]=N'{EscapeSqlString(symbolProperty.SymbolName)}'");
                            Insert(Namespace, RecordingLabelsTable,
                                ("RecordingID", recordingID),
                                ("Label", recordingLabel),
                                ("SymbolName", symbolProperty.SymbolName));
                        }
                    }
                }
            }
        }

        public void ResetHistoricalPropertiesOfRecording(long recordingID)
        {
            // Removes recording-level and per-symbol attributes and labels alike.
            DeleteRows(Namespace, RecordingAttributesTable, $"[RecordingID]={recordingID}");
            DeleteRows(Namespace, RecordingLabelsTable, $"[RecordingID]={recordingID}");
        }

        /// <summary>
        /// Same delete-then-insert upsert per (RecordID, Key) and (RecordID, Label); stored entries
        /// not present in recordProperties survive.
        /// </summary>
        public void SetHistoricalPropertiesOfRecord(long recordID, TcIoTAlySP_PropertyObject recordProperties)
        {
            if(recordProperties?.Attributes != null)
            {
                foreach (var attribute in recordProperties.Attributes)
                {
                    DeleteRows(Namespace, RecordAttributesTable, $"[RecordID]={recordID} AND [Key]=N'{EscapeSqlString(attribute.Key)}'");
                    Insert(Namespace, RecordAttributesTable,
                        ("RecordID", recordID),
                        ("Key", attribute.Key),
                        ("Value", attribute.Value));
                }
            }
            if(recordProperties?.Labels != null)
            {
                foreach (var label in recordProperties.Labels)
                {
                    DeleteRows(Namespace, RecordLabelsTable, $"[RecordID]={recordID} AND [Label]=N'{EscapeSqlString(label)}'");
                    Insert(Namespace, RecordLabelsTable,
                        ("RecordID", recordID),
                        ("Label", label));
                }
            }
        }

        public void ResetHistoricalPropertiesOfRecord(long recordID)
        {
            DeleteRows(Namespace, RecordAttributesTable, $"[RecordID]={recordID}");
            DeleteRows(Namespace, RecordLabelsTable, $"[RecordID]={recordID}");
        }

        /// <summary>
        /// Keys are column names matched case-insensitively; DBNull becomes null so callers can use
        /// ?.ToString().
        /// </summary>
        private Dictionary<string, object> ParseDictionary(SqlDataReader reader)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            return values;
        }

        /// <summary>
        /// Collects only rows whose SymbolName is absent, NULL or empty, the recording-level
        /// entries SetHistoricalPropertiesOfRecording writes with an empty SymbolName.
        /// </summary>
        public TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecording(long recordingID)
        {
            var recordingProperties = new TcIoTAlySP_PropertyObject()
            {
                Attributes = new List<TcIoTAlySP_AttributeObject>(),
                Labels = new List<string>()
            };
            var recordingAttributeRows = Select<Dictionary<string, object>>(Namespace, RecordingAttributesTable, new[] {"Key", "Value", "SymbolName" },
                $"[RecordingID]={recordingID}", ParseDictionary);
            foreach(var row in recordingAttributeRows)
            {
                if(!row.TryGetValue("SymbolName", out var symbolNameValue) || symbolNameValue == null || string.IsNullOrEmpty(symbolNameValue.ToString()))
                {
                    recordingProperties.Attributes.Add(new TcIoTAlySP_AttributeObject()
                    {
                        Key = row["Key"]?.ToString(),
                        Value = row["Value"]?.ToString(),
                    });
                }                
            };
            var recordingLabelRows = Select<Dictionary<string, object>>(Namespace, RecordingLabelsTable, new[] { "Label", "SymbolName" },
                $"[RecordingID]={recordingID}", ParseDictionary);
            foreach (var row in recordingLabelRows)
            {
                if (!row.TryGetValue("SymbolName", out var symbolNameValue) || symbolNameValue == null || string.IsNullOrEmpty(symbolNameValue.ToString()))
                {
                    if(row.TryGetValue("Label", out var labelValue) && labelValue != null)
                    {
                        recordingProperties.Labels.Add(labelValue.ToString());
                    }
                }
            }
            return recordingProperties;
        }

        /// <summary>
        /// Groups per-symbol rows by SymbolName, ignoring case; a Key of "DisplayName" fills
        /// DisplayName rather than the attribute list. Example: rows (Unit, mm, MAIN.x) and
        /// (DisplayName, X, MAIN.x) give one object for MAIN.x with DisplayName X and one attribute
        /// Unit=mm.
        /// </summary>
        public List<TcIoTAlySP_SymbolPropertyObject> GetHistoricalSymbolPropertiesOfRecording(long recordingID)
        {
            var retValue = new Dictionary<string, TcIoTAlySP_SymbolPropertyObject>(StringComparer.OrdinalIgnoreCase);

            var recordingAttributeRows = Select<Dictionary<string, object>>(Namespace, RecordingAttributesTable, new[] { "Key", "Value", "SymbolName" },
                $"[RecordingID]={recordingID}", ParseDictionary);
            foreach (var row in recordingAttributeRows)
            {
                var symbolName = row["SymbolName"]?.ToString();
                if (!string.IsNullOrEmpty(symbolName))
                {
                    if(!retValue.TryGetValue(symbolName, out var symbolProperty))
                    {
                        symbolProperty = new TcIoTAlySP_SymbolPropertyObject()
                        {
                            SymbolName = symbolName,
                            Attributes = new List<TcIoTAlySP_AttributeObject>(),
                            Labels = new List<string>()
                        };
                        retValue[symbolName] = symbolProperty;
                    }

                    var key = row["Key"]?.ToString();
                    var value = row["Value"]?.ToString();
                    if (key == "DisplayName")
                    {
                        symbolProperty.DisplayName = value;
                    }
                    else
                    {
                        symbolProperty.Attributes.Add(new TcIoTAlySP_AttributeObject() { Key = key, Value = value });
                    }
                    
                }
            };

            // Symbols that only have labels still get an entry, created here with an empty
            // attribute list.
            var recordingLabelRows = Select<Dictionary<string, object>>(Namespace, RecordingLabelsTable, new[] { "Label", "SymbolName" },
                $"[RecordingID]={recordingID}", ParseDictionary);
            foreach (var row in recordingLabelRows)
            {
                var symbolName = row["SymbolName"]?.ToString();
                if (!string.IsNullOrEmpty(symbolName))
                {
                    if (!retValue.TryGetValue(symbolName, out var symbolProperty))
                    {
                        symbolProperty = new TcIoTAlySP_SymbolPropertyObject()
                        {
                            SymbolName = symbolName,
                            Attributes = new List<TcIoTAlySP_AttributeObject>(),
                            Labels = new List<string>()
                        };
                        retValue[symbolName] = symbolProperty;
                    }
                    if (row.TryGetValue("Label", out var labelValue) && labelValue != null)
                    {
                        symbolProperty.Labels.Add(labelValue.ToString());
                    }
                }
            };

            // The list is taken from the dictionary's values and is not sorted.
            return retValue.Values.ToList();
        }

        /// <summary>
        /// Record-level tables have no SymbolName column, so every row of the record is returned.
        /// </summary>
        public TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecord(long recordID)
        {
            var recordingProperties = new TcIoTAlySP_PropertyObject()
            {
                Attributes = new List<TcIoTAlySP_AttributeObject>(),
                Labels = new List<string>()
            };

            var recordAttributeRows = Select<Dictionary<string, object>>(Namespace, RecordAttributesTable, new[] { "Key", "Value" },
                $"[RecordID]={recordID}", ParseDictionary);
            foreach (var row in recordAttributeRows)
            {
                recordingProperties.Attributes.Add(new TcIoTAlySP_AttributeObject()
                {
                    Key = row["Key"]?.ToString(),
                    Value = row["Value"]?.ToString(),
                });
            };

            var recordingLabelRows = Select<Dictionary<string, object>>(Namespace, RecordLabelsTable, new[] { "Label" },
                $"[RecordID]={recordID}", ParseDictionary);
            foreach (var row in recordingLabelRows)
            {
                if (row.TryGetValue("Label", out var labelValue) && labelValue != null)
                {
                    recordingProperties.Labels.Add(labelValue.ToString());
                }
            };

            return recordingProperties;
        }

        /// <summary>
        /// Upserts each non-empty key through delete and insert; keys already stored but absent
        /// from loggerProperties are kept, and a null dictionary does nothing.
        /// </summary>
        public void SetLoggerPropertiesOfRecord(long recordID, Dictionary<string, string> loggerProperties)
        {
            if (loggerProperties == null)
            {
                return;
            }
            foreach (var property in loggerProperties)
            {
                if (!string.IsNullOrEmpty(property.Key))
                {
                    DeleteRows(Namespace, RecordLoggerPropertiesTable, $"[RecordID]={recordID} AND [Key]=N'{EscapeSqlString(property.Key)}'");
                    Insert(Namespace, RecordLoggerPropertiesTable,
                        ("RecordID", recordID),
                        ("Key", property.Key),
                        ("Value", property.Value));
                }
            }
        }

        /// <summary>
        /// Rows with an empty key are skipped; NULL values come back as null.
        /// </summary>
        public Dictionary<string, string> GetLoggerPropertiesOfRecord(long recordID)
        {
            var retValue = new Dictionary<string, string>();
            var loggerPropertyRows = Select<Dictionary<string, object>>(Namespace, RecordLoggerPropertiesTable, new[] { "Key", "Value" },
                $"[RecordID]={recordID}", ParseDictionary);
            foreach (var row in loggerPropertyRows)
            {
                var key = row["Key"]?.ToString();
                if (!string.IsNullOrEmpty(key))
                {
                    retValue[key] = row["Value"]?.ToString();
                }
            };
            return retValue;
        }

        public void ResetLoggerPropertiesOfRecord(long recordID)
        {
            DeleteRows(Namespace, RecordLoggerPropertiesTable, $"[RecordID]={recordID}");
        }

        /// <summary>
        /// Same merge rules as SetLoggerPropertiesOfRecord, applied to tbl_RecordStreamProperties.
        /// </summary>
        public void SetStreamPropertiesOfRecord(long recordID, Dictionary<string, string> streamProperties)
        {
            if (streamProperties == null)
            {
                return;
            }
            foreach (var property in streamProperties)
            {
                if (!string.IsNullOrEmpty(property.Key))
                {
                    DeleteRows(Namespace, RecordStreamPropertiesTable, $"[RecordID]={recordID} AND [Key]=N'{EscapeSqlString(property.Key)}'");
                    Insert(Namespace, RecordStreamPropertiesTable,
                        ("RecordID", recordID),
                        ("Key", property.Key),
                        ("Value", property.Value));
                }
            }
        }

        public Dictionary<string, string> GetStreamPropertiesOfRecord(long recordID)
        {
            var retValue = new Dictionary<string, string>();
            var streamPropertyRows = Select<Dictionary<string, object>>(Namespace, RecordStreamPropertiesTable, new[] { "Key", "Value" },
                $"[RecordID]={recordID}", ParseDictionary);
            foreach (var row in streamPropertyRows)
            {
                var key = row["Key"]?.ToString();
                if (!string.IsNullOrEmpty(key))
                {
                    retValue[key] = row["Value"]?.ToString();
                }
            };
            return retValue;
        }

        public void ResetStreamPropertiesOfRecord(long recordID)
        {
            DeleteRows(Namespace, RecordStreamPropertiesTable, $"[RecordID]={recordID}");
        }

        /// <summary>
        /// Replaces the whole set: every device property of the storage is deleted first, so a null
        /// or empty dictionary clears them all; empty keys are skipped.
        /// </summary>
        public void SetDevicePropertiesOfRecording(long storageID, Dictionary<string, string> deviceProperties)
        {
            ResetDevicePropertiesOfRecording(storageID);
            if (deviceProperties == null)
            {
                return;
            }
            foreach (var property in deviceProperties)
            {
                if (!string.IsNullOrEmpty(property.Key))
                {
                    Insert(Namespace, StorageDevicePropertiesTable,
                        ("StorageID", storageID),
                        ("Key", property.Key),
                        ("Value", property.Value));
                }
            }
        }

        /// <summary>
        /// Keyed by StorageID, the tbl_Storage ID, not by a record ID.
        /// </summary>
        public Dictionary<string, string> GetDevicePropertiesOfRecording(long storageID)
        {
            var retValue = new Dictionary<string, string>();
            var devicePropertyRows = Select<Dictionary<string, object>>(Namespace, StorageDevicePropertiesTable, new[] { "Key", "Value" },
                $"[StorageID]={storageID}", ParseDictionary);
            foreach (var row in devicePropertyRows)
            {
                var key = row["Key"]?.ToString();
                if (!string.IsNullOrEmpty(key))
                {
                    retValue[key] = row["Value"]?.ToString();
                }
            };
            return retValue;
        }

        public void ResetDevicePropertiesOfRecording(long storageID)
        {
            DeleteRows(Namespace, StorageDevicePropertiesTable, $"[StorageID]={storageID}");
        }
        #endregion

        #region table_BaseOperations
        /// <summary>
        /// Checks if StorageTable, RecordingTable and DataTableTable exists in current namespace.
        /// </summary>
        /// <param name="tableNames">returns names of tables in current namespace.</param>
        /// <returns>true, if all tables exists.</returns>
        public bool CheckIfBaseTableExist(out string[] tableNames)
        {
            // Creates the schema and returns false when Namespace is missing from sys.schemas.
            // Otherwise it returns true only if all eleven management tables exist and tbl_Storage
            // has StreamType, LoggerStreamType and SystemSource while tbl_DataTable and tbl_Record
            // have ColumnMode. The table names found are handed back for CreateBaseTables.
            List<string> names = new List<string>();
            var open = Select<string>("sys", "schemas", "name", $"[name] = '{Namespace}'").FirstOrDefault();
            // No row means the schema does not exist yet.
            if (open == null || open != Namespace)
            {
                // A schema created just now holds no tables, so an empty list is returned.
                CreateSchema(Namespace);
                tableNames = new string[] { };
                return false;
            }
            var checkString =
                $"[TABLE_TYPE] = 'BASE TABLE' AND [TABLE_SCHEMA] = '{Namespace}' AND" +
                $" ([TABLE_NAME] = '{StorageTable}' OR [TABLE_NAME] = '{RecordTable}'" +
                $" OR [TABLE_NAME] = '{LocationTable}' OR [TABLE_NAME] = '{DataTableTable}'" +
                $" OR [TABLE_NAME] = '{RecordingAttributesTable}' OR [TABLE_NAME] = '{RecordingLabelsTable}'" +
                $" OR [TABLE_NAME] = '{RecordAttributesTable}' OR [TABLE_NAME] = '{RecordLabelsTable}'" +
                $" OR [TABLE_NAME] = '{RecordLoggerPropertiesTable}' OR [TABLE_NAME] = '{RecordStreamPropertiesTable}'" +
                $" OR [TABLE_NAME] = '{StorageDevicePropertiesTable}' )";
            // Reads which of the management tables already exist in Namespace; the list may be
            // partial.
            names.AddRange(Select<string>("INFORMATION_SCHEMA", "TABLES", "TABLE_NAME", checkString).ToArray());
            bool check = names.Contains(StorageTable);
            check &= names.Contains(RecordTable);
            check &= names.Contains(LocationTable);
            check &= names.Contains(DataTableTable);
            check &= names.Contains(RecordingAttributesTable);
            check &= names.Contains(RecordingLabelsTable);
            check &= names.Contains(RecordAttributesTable);
            check &= names.Contains(RecordLabelsTable);
            check &= names.Contains(RecordLoggerPropertiesTable);
            check &= names.Contains(RecordStreamPropertiesTable);
            check &= names.Contains(StorageDevicePropertiesTable);
            // Column checks go through INFORMATION_SCHEMA by table name; each query result is read
            // fully into a list before Contains runs.
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = "select COLUMN_NAME from information_schema.columns where table_name = 'tbl_Storage'";                    
                    check &= this.Execute(SQLCommand, ParseBaseType<string>)
                        .Contains("StreamType");
                }
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = "select COLUMN_NAME from information_schema.columns where table_name = 'tbl_Storage'";
                    check &= this.Execute(SQLCommand, ParseBaseType<string>)
                        .Contains("LoggerStreamType");
                }
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = "select COLUMN_NAME from information_schema.columns where table_name = 'tbl_DataTable'";
                    check &= this.Execute(SQLCommand, ParseBaseType<string>)
                        .Contains("ColumnMode");
                }
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = "select COLUMN_NAME from information_schema.columns where table_name = 'tbl_Record'";
                    check &= this.Execute(SQLCommand, ParseBaseType<string>)
                        .Contains("ColumnMode");
                }
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = "select COLUMN_NAME from information_schema.columns where table_name = 'tbl_Storage'";
                    check &= this.Execute(SQLCommand, ParseBaseType<string>)
                        .Contains("SystemSource");
                }
            }
            tableNames = names.ToArray();
            return check;
        }

        /// <summary>
        /// Creates all tables, if they don't exists. Otherwise does nothing.
        /// </summary>
        /// <param name="existingTables">Table names of database.</param>
        public void CreateBaseTables(string[] existingTables)
        {
            // Creates each missing management table and adds missing columns to existing ones with
            // ALTER TABLE. A null list does nothing, while an empty list creates all eleven
            // tables. Tables referenced by foreign keys come first: tbl_Storage, tbl_DataTable and
            // tbl_Location before tbl_Record.
            if (existingTables == null)
            {
                return;
            }

            // This connection carries the column queries and ALTER statements; CreateTable and
            // AddLocation open their own connections.
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();

                if (!existingTables.Contains(StorageTable))
                {
                    // ID is an identity starting at 1, which AddStorage reads back through OUTPUT
                    // Inserted.ID.
                    CreateTable(Namespace, StorageTable,
                        new MsSQLDBTableColumnInfo("ID", "bigint", true, "IDENTITY(1, 1)"),
                        new MsSQLDBTableColumnInfo("Topic", "nvarchar", "(255)"),
                        new MsSQLDBTableColumnInfo("SystemID", "nvarchar", "(36)"),
                        new MsSQLDBTableColumnInfo("Layout", "nvarchar", "(36)"),
                        new MsSQLDBTableColumnInfo("Alias", "nvarchar", "(80)", true),
                        new MsSQLDBTableColumnInfo("SystemIDAlias", "nvarchar", "(80)", true),
                        new MsSQLDBTableColumnInfo("SystemSource", "nvarchar", "(255)", true),
                        new MsSQLDBTableColumnInfo("RecordAutoID", "integer"),
                        new MsSQLDBTableColumnInfo("SymbolInfo", "varbinary", "(max)"),
                        new MsSQLDBTableColumnInfo("DataSize", "bigint"),
                        new MsSQLDBTableColumnInfo("StreamType", "bigint"),
                        new MsSQLDBTableColumnInfo("LoggerStreamType", "nvarchar", "(255)", true));
                }
                else
                {
                    using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                    {
                        SQLCommand.CommandText = "select COLUMN_NAME from information_schema.columns where table_name = 'tbl_Storage'";
                        var dbColumns = this.Execute(SQLCommand, ParseBaseType<string>);
                        // dbColumns is an in-memory list, so the three checks below do not query
                        // again.
                        if (!dbColumns.Contains("StreamType"))
                        {
                            using (SqlCommand SQLCommand2 = m_Connection.CreateCommand())
                            {
                                SQLCommand2.CommandText = $"ALTER TABLE {Namespace}.{StorageTable} ";
                                SQLCommand2.CommandText += $"ADD [StreamType] BIGINT";
                                Execute(SQLCommand2);
                            }
                        }
                        if (!dbColumns.Contains("SystemSource"))
                        {
                            using (SqlCommand SQLCommand2 = m_Connection.CreateCommand())
                            {
                                SQLCommand2.CommandText = $"ALTER TABLE {Namespace}.{StorageTable} ";
                                SQLCommand2.CommandText += $"ADD [SystemSource] NVARCHAR(255) NULL";
                                Execute(SQLCommand2);
                            }
                        }
                        if (!dbColumns.Contains("LoggerStreamType"))
                        {
                            using (SqlCommand SQLCommand2 = m_Connection.CreateCommand())
                            {
                                SQLCommand2.CommandText = $"ALTER TABLE {Namespace}.{StorageTable} ";
                                SQLCommand2.CommandText += $"ADD [LoggerStreamType] NVARCHAR(255) NULL";
                                Execute(SQLCommand2);
                            }
                            using (SqlCommand SQLCommand2 = m_Connection.CreateCommand())
                            {
                                // Rows already in the table get 'plc' instead of NULL once the
                                // column has been added.
                                SQLCommand2.CommandText = $"UPDATE {Namespace}.{StorageTable} SET [LoggerStreamType] = 'plc' WHERE [LoggerStreamType] IS NULL";
                                Execute(SQLCommand2);
                            }
                        }
                    }
                }
                if (!existingTables.Contains(DataTableTable))
                {
                    CreateTable(Namespace, DataTableTable,
                        new MsSQLDBTableColumnInfo("ID", "bigint", true, "IDENTITY(1, 1)"),
                        new MsSQLDBTableColumnInfo("TableName", "nvarchar", "(80)"),
                        new MsSQLDBTableColumnInfo("Layout", "nvarchar", "(36)"),
                        new MsSQLDBTableColumnInfo("Binary", "bit"),
                        new MsSQLDBTableColumnInfo("ColumnMode", "bigint"));
                }
                else
                {
                    using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                    {
                        SQLCommand.CommandText = "select COLUMN_NAME from information_schema.columns where table_name = 'tbl_DataTable'";
                        var dbColumns = this.Execute(SQLCommand, ParseBaseType<string>);
                        if (!dbColumns.Contains("ColumnMode"))
                        {
                            using (SqlCommand SQLCommand2 = m_Connection.CreateCommand())
                            {
                                SQLCommand2.CommandText = $"ALTER TABLE {Namespace}.{DataTableTable} ";
                                SQLCommand2.CommandText += $"ADD [ColumnMode] Bigint";
                                Execute(SQLCommand2);
                            }
                        }
                    }
                }
                if (!existingTables.Contains(LocationTable))
                {                   
                    CreateTable(Namespace, LocationTable,
                        new MsSQLDBTableColumnInfo("ID", "bigint", true, "IDENTITY(0, 1)"),
                        new MsSQLDBTableColumnInfo("Address", "nvarchar", "(255)"),
                        new MsSQLDBTableColumnInfo("Longitude", "float"),
                        new MsSQLDBTableColumnInfo("Latitude", "float"));
                    // The location table's identity starts at 0, so in a new table this
                    // placeholder location with empty address at 0,0 gets ID 0;
                    // UpdateRuntimeMetadata ignores IDs of 0 or less.
                    AddLocation("", 0, 0);
                }
                if (!existingTables.Contains(RecordTable))
                {
                    // StorageID, TableID and LocationID are foreign keys, so a record can only be
                    // inserted after its storage, registered data table and location exist, and
                    // must be deleted before any of them.
                    CreateTable(Namespace, RecordTable,
                        new MsSQLDBTableColumnInfo("ID", "bigint", true, "IDENTITY(1, 1)"),
                        new MsSQLDBTableColumnInfo("StorageID", "bigint", "ID", StorageTable),
                        new MsSQLDBTableColumnInfo("TableID", "bigint", "ID", DataTableTable),
                        new MsSQLDBTableColumnInfo("LocationID", "bigint", "ID", LocationTable),
                        new MsSQLDBTableColumnInfo("Alias", "nvarchar", "(80)", true),
                        new MsSQLDBTableColumnInfo("CycleTime", "bigint"),
                        new MsSQLDBTableColumnInfo("StartTimestamp", "bigint"),
                        new MsSQLDBTableColumnInfo("EndTimestamp", "bigint"),
                        new MsSQLDBTableColumnInfo("BinaryData", "bit"),
                        new MsSQLDBTableColumnInfo("ColumnMode", "bigint"));
                }
                else
                {
                    using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                    {
                        SQLCommand.CommandText = "select COLUMN_NAME from information_schema.columns where table_name = 'tbl_Record'";
                        var dbColumns = this.Execute(SQLCommand, ParseBaseType<string>);
                        if (!dbColumns.Contains("ColumnMode"))
                        {
                            using (SqlCommand SQLCommand2 = m_Connection.CreateCommand())
                            {
                                SQLCommand2.CommandText = $"ALTER TABLE {Namespace}.{RecordTable} ";
                                SQLCommand2.CommandText += $"ADD [ColumnMode] Bigint";
                                Execute(SQLCommand2);
                            }
                        }
                    }
                }
                if (!existingTables.Contains(RecordingAttributesTable))
                {
                    // Primary key (RecordingID, Key, SymbolName); as a key column SymbolName is
                    // NOT NULL, which is why recording-level rows use an empty string.
                    CreateTable(Namespace, RecordingAttributesTable,
                        new MsSQLDBTableColumnInfo("RecordingID", "bigint", true),
                        new MsSQLDBTableColumnInfo("Key", "nvarchar", true, "(255)"),
                        new MsSQLDBTableColumnInfo("Value", "nvarchar", false, "(255)", true),
                        new MsSQLDBTableColumnInfo("SymbolName", "nvarchar", true, "(255)"));
                }
                if (!existingTables.Contains(RecordingLabelsTable))
                {
                    CreateTable(Namespace, RecordingLabelsTable,
                        new MsSQLDBTableColumnInfo("RecordingID", "bigint", true),
                        new MsSQLDBTableColumnInfo("Label", "nvarchar", true, "(255)"),
                        new MsSQLDBTableColumnInfo("SymbolName", "nvarchar", true, "(255)"));
                }
                // Record-level tables have no SymbolName; their key is (RecordID, Key) or
                // (RecordID, Label).
                if (!existingTables.Contains(RecordAttributesTable))
                {
                    CreateTable(Namespace, RecordAttributesTable,
                        new MsSQLDBTableColumnInfo("RecordID", "bigint", true),
                        new MsSQLDBTableColumnInfo("Key", "nvarchar", true, "(255)"),
                        new MsSQLDBTableColumnInfo("Value", "nvarchar", false, "(255)", true));
                }
                if (!existingTables.Contains(RecordLabelsTable))
                {
                    CreateTable(Namespace, RecordLabelsTable,
                        new MsSQLDBTableColumnInfo("RecordID", "bigint", true),
                        new MsSQLDBTableColumnInfo("Label", "nvarchar", true, "(255)"));
                }
                if (!existingTables.Contains(RecordLoggerPropertiesTable))
                {
                    CreateTable(Namespace, RecordLoggerPropertiesTable,
                        new MsSQLDBTableColumnInfo("RecordID", "bigint", true),
                        new MsSQLDBTableColumnInfo("Key", "nvarchar", true, "(255)"),
                        new MsSQLDBTableColumnInfo("Value", "nvarchar", false, "(255)", true));
                }
                if (!existingTables.Contains(RecordStreamPropertiesTable))
                {
                    CreateTable(Namespace, RecordStreamPropertiesTable,
                        new MsSQLDBTableColumnInfo("RecordID", "bigint", true),
                        new MsSQLDBTableColumnInfo("Key", "nvarchar", true, "(255)"),
                        new MsSQLDBTableColumnInfo("Value", "nvarchar", false, "(255)", true));
                }
                // Keyed by (StorageID, Key); Value is the only nullable column.
                if (!existingTables.Contains(StorageDevicePropertiesTable))
                {
                    CreateTable(Namespace, StorageDevicePropertiesTable,
                        new MsSQLDBTableColumnInfo("StorageID", "bigint", true),
                        new MsSQLDBTableColumnInfo("Key", "nvarchar", true, "(255)"),
                        new MsSQLDBTableColumnInfo("Value", "nvarchar", false, "(255)", true));
                }
            }
            
        }

        #endregion

        #region data_table_manipulation

        /// <summary>
        /// Creates a data table for a plain schema: a NOT NULL _record column referencing
        /// tbl_Record.ID, a _time column with millisecond precision and one nullable column per
        /// schema item. A null or empty schema creates nothing, and an existing table is left
        /// unchanged even if its columns differ.
        /// </summary>
        public void CreateDataTable(string tableName,  MsSQLDBTableSchemaItem[] tableSchema)
        {
            if (tableSchema == null || tableSchema.Length == 0)
            {
                return;
            }
            var tableInfo = new List<MsSQLDBTableColumnInfo>
            {
                new MsSQLDBTableColumnInfo("_record", "bigint", "ID", RecordTable),
                new MsSQLDBTableColumnInfo("_time", "datetime2(3)")
            };
            foreach(var item in tableSchema)
            {
                // Variable-length columns get a length: a DB type that already contains "(" is
                // used as is, a positive size becomes "(size)", and a size of 0 or less becomes
                // "(max)".
                if (item.DataType == "String" || item.DataType == "Byte[]")
                {
                    if(item.DBDataType.Contains('('))
                    {
                        tableInfo.Add(new MsSQLDBTableColumnInfo(item.ColumnName, item.DBDataType, nullAllowed: true));
                    }
                    else if (item.Size > 0)
                    {
                        tableInfo.Add(new MsSQLDBTableColumnInfo(item.ColumnName, item.DBDataType, $"({item.Size})", true));
                    }
                    else
                    {
                        tableInfo.Add(new MsSQLDBTableColumnInfo(item.ColumnName, item.DBDataType, "(max)", true));
                    }
                }
                else
                {
                    tableInfo.Add(new MsSQLDBTableColumnInfo(item.ColumnName, item.DBDataType, nullAllowed:true));                    
                }
            }
            // The column list is built even when the table exists; only the creation is skipped.
            if (!TableExist(tableName))
            {
                CreateTable(Namespace, tableName, tableInfo.ToArray());
            }
        }
        /// <summary>
        /// Creates a new BinaryDataTable for a new Record with given name.
        /// </summary>
        /// <param name="tableName">Name for new Table.</param>
        /// <returns>Table, if new one was created.</returns>
        public string CreateBinaryDataTable(string tableName = null)
        {
            // Without a name, a new binary data table with a name of its own is created in the
            // same schema; the management table tbl_DataTable is never used for data.
            if(tableName == null)
            {
                tableName = "tbl_" + Guid.NewGuid().ToString("N");
            }
            // Binary data tables hold one row per data block: the owning record, the block's start
            // and end as integers, and the bytes, all NOT NULL. A Guid name in "N" format gives
            // "tbl_" plus 32 hex digits.
            if (!TableExist(tableName))
            {
                CreateTable(Namespace, tableName,
                        new MsSQLDBTableColumnInfo("_record", "bigint", "ID", RecordTable),
                        new MsSQLDBTableColumnInfo("_start", "bigint"),
                        new MsSQLDBTableColumnInfo("_end", "bigint"),
                        new MsSQLDBTableColumnInfo("Data", "varbinary", "(max)"));                
            }
            return tableName;
        }
        #endregion
        #region per Table Operations
        /// <summary>
        /// Finds a existing table in current namespace.
        /// </summary>
        /// <param name="tableName">Name of table.</param>
        /// <returns>true, if table is available.</returns>
        public bool TableExist(string tableName)
        {
            // Looks in INFORMATION_SCHEMA.TABLES for a base table of that name in Namespace, so
            // views do not count; a null name is searched as an empty string and is not found.
            return Select<string>("INFORMATION_SCHEMA", "TABLES", "TABLE_NAME", $"[TABLE_TYPE]='BASE TABLE' AND [TABLE_SCHEMA]='{Namespace}' AND [TABLE_NAME]='{EscapeSqlString(tableName)}'").Any();
        }

        #endregion

        #region Table_StorageTable
        /// <summary>
        /// Adds a new Storage (=Recording) to Database.
        /// </summary>
        /// <param name="topic">Topic of data.</param>
        /// <param name="systemID">ID of device/station, where data is from.</param>
        /// <param name="layout">ID of data layout.</param>
        /// <param name="alias">Given name for the recording.</param>
        /// <param name="systemIDAlias">Given name of station (systemID),</param>
        /// <param name="symInfo">SymbolInfos in byte format.</param>
        /// <param name="dataSize">Size of Data (of all symbols).</param>
        /// <returns>Adds a new Storage to base table and returns the primary Key to incoming tables.</returns>
        public long AddStorage(string topic, Guid systemID, Guid layout, string alias,
            string systemIDAlias, byte[] symInfo, uint dataSize,
            HistoricalRecordingInfo.RecordingStreamType streamType, string loggerStreamType, string source = "")
        {
            // Inserts a tbl_Storage row and returns its identity. RecordAutoID starts at 0,
            // dataSize and streamType are widened to long for their bigint columns, and a null
            // source or loggerStreamType is stored as an empty string.
            return Insert_IDReturn(Namespace, StorageTable, ("Topic", topic), ("SystemID", systemID.ToString()), ("Layout", layout.ToString()),
                    ("Alias", alias), ("SystemIDAlias", systemIDAlias), ("SystemSource", source ?? ""), ("RecordAutoID", 0),
                    ("SymbolInfo", symInfo), ("DataSize", (long)dataSize), ("StreamType", (long)streamType), ("LoggerStreamType", loggerStreamType ?? ""));
        }
        /// <summary>
        /// Same insert, also filling storageInfo with the values written, as ParseStorageInfo would
        /// read them back, including the SystemID fallback for an empty alias. An insert failure
        /// throws from Insert_IDReturn, so the -1 branch is reached only by a negative ID.
        /// </summary>
        public void AddStorage(string topic, Guid systemID, Guid layout, string alias,
            string systemIDAlias, byte[] symInfo, uint dataSize,
            HistoricalRecordingInfo.RecordingStreamType streamType, string loggerStreamType, out MsSQLDBStorageInfo storageInfo, string source = "")
        {
            storageInfo = new MsSQLDBStorageInfo();
            var id = this.AddStorage(topic, systemID, layout, alias,
                systemIDAlias, symInfo, dataSize, streamType, loggerStreamType, source);
            if (id >= 0)
            {
                storageInfo.ID = id;
                storageInfo.Topic = topic;
                storageInfo.SystemID = systemID;
                storageInfo.Layout = layout;
                storageInfo.Alias = alias;
                storageInfo.SystemIDAlias = systemIDAlias;
                if (string.IsNullOrEmpty(storageInfo.SystemIDAlias))
                {
                    storageInfo.SystemIDAlias = storageInfo.SystemID.ToString();
                }
                storageInfo.SystemSource = source ?? "";
                storageInfo.RecordAutoID = 0;
                storageInfo.SymbolInfo = symInfo;
                storageInfo.DataSize = dataSize;
                storageInfo.StreamType = streamType;
                storageInfo.LoggerStreamType = loggerStreamType ?? "";
            }
            else
            {
                storageInfo.ID = -1;
            }
        }

        /// <summary>
        /// Sets SystemSource only while it is NULL or empty, so a stored source is never
        /// overwritten; every exception is swallowed.
        /// </summary>
        public void UpdateSystemSourceIfEmpty(long storageID, string source)
        {
            try
            {
                this.Update(Namespace, StorageTable, $"[ID] = {storageID} AND ([SystemSource] IS NULL OR [SystemSource] = '')", ("SystemSource", source));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes the alias only when the stored one differs or is NULL, so an unchanged alias
        /// causes no write; exceptions are swallowed.
        /// </summary>
        public void UpdateSystemIDAliasIfDifferent(long storageID, string systemIDAlias)
        {
            try
            {
                this.Update(Namespace, StorageTable, $"[ID] = {storageID} AND ([SystemIDAlias] IS NULL OR [SystemIDAlias] <> '{EscapeSqlString(systemIDAlias)}')", ("SystemIDAlias", systemIDAlias));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies alias and location to an existing recording and record; both IDs must be
        /// positive. The location is looked up by exact address and coordinates and added when
        /// missing, and the record's LocationID is then updated only if it differs.
        /// </summary>
        public void UpdateRuntimeMetadata(long recordingID, long recordID, string systemIDAlias, LocationInfo locationInfo)
        {
            if (recordingID <= 0 || recordID <= 0)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(systemIDAlias))
            {
                this.UpdateSystemIDAliasIfDifferent(recordingID, systemIDAlias);
            }

            if (locationInfo == null)
            {
                return;
            }

            if (!this.FindLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude, out var location))
            {
                location = new LocationInfo(this.AddLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude), locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude);
            }

            // If the lookup lands on the placeholder location with ID 0 (empty address at 0,0),
            // nothing is assigned.
            if (location?.ID <= 0)
            {
                return;
            }

            try
            {
                this.Update(Namespace, RecordTable, $"[ID] = {recordID} AND ([LocationID] IS NULL OR [LocationID] <> {location.ID})", ("LocationID", location.ID));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns a specific storage from database and specified filters.
        /// </summary>
        /// <param name="storageID">PrimaryKey of storage to return.</param>
        /// <returns></returns>
        public MsSQLDBStorageInfo GetStorage(long storageID)
        {
            // No matching row yields the default value from FirstOrDefault.
            return this.Select(Namespace, StorageTable, new string[]
            {
                        "ID", "Topic", "SystemID", "Layout", "Alias", "SystemIDAlias", "SystemSource", "RecordAutoID", "SymbolInfo", "DataSize", "StreamType", "LoggerStreamType"
            }, $"[ID] = {storageID}", ParseStorageInfo).FirstOrDefault();
        }
        /// <summary>
        /// Finds a existing storage in database with respect to given filter.
        /// </summary>
        /// <param name="topic">Search parameter topic; null and empty is ignored.</param>
        /// <param name="systemID">Search parameter systemID; null and empty is ignored.</param>
        /// <param name="layout">Search parameter layout; null and empty is ignored.</param>
        /// <param name="alias">Search parameter alias; null and empty is ignored.</param>
        /// <param name="streamType"></param>
        /// <returns></returns>
        public bool FindStorage(string topic, Guid systemID, Guid layout, string alias, HistoricalRecordingInfo.RecordingStreamType streamType, out MsSQLDBStorageInfo storage, string source = "")
        {
            // Always matches topic, systemID, layout and streamType, and adds alias and source
            // only when non-empty. Values are bound as named parameters rather than @pN, so
            // Execute gets no values array. Returns true when a row with a positive ID is found;
            // with several matches the first one returned is used.
            storage = new MsSQLDBStorageInfo();
            var conditions = new List<string>()
            {
                "Topic = @topic", "SystemID = @systemID", "Layout = @layout", "StreamType = @streamType"
            };
            if (!string.IsNullOrEmpty(alias))
            {
                conditions.Add("Alias = @alias");
            }
            if(!string.IsNullOrEmpty(source))
            {
                conditions.Add("SystemSource = @source");
            }
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = CreateSELECTCommand(Namespace, StorageTable, new string[]
                    {
                        "ID", "Topic", "SystemID", "Layout", "Alias", "SystemIDAlias", "SystemSource", "RecordAutoID", "SymbolInfo", "DataSize", "StreamType", "LoggerStreamType"
                    }, string.Join(" AND ", conditions));
                    SQLCommand.Parameters.AddWithValue("@topic", topic);
                    // Guid text in the default format, 36 characters, matching what AddStorage
                    // stores.
                    SQLCommand.Parameters.AddWithValue("@systemID", systemID.ToString());
                    SQLCommand.Parameters.AddWithValue("@layout", layout.ToString());
                    SQLCommand.Parameters.AddWithValue("@streamType", (long)streamType);
                    if (!string.IsNullOrEmpty(alias))
                    {
                        SQLCommand.Parameters.AddWithValue("@alias", alias);
                    }
                    if (!string.IsNullOrEmpty(source))
                    {
                        SQLCommand.Parameters.AddWithValue("@source", source);
                    }
                    storage = this.Execute(SQLCommand, ParseStorageInfo).FirstOrDefault();
                }
            }
            // ID > 0 doubles as the found flag, since storage identities start at 1.
            return storage.ID > 0;
        }

        /// <summary>
        /// Returns all available storage from database.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<MsSQLDBStorageInfo> GetStorages()
        {
            return Select(Namespace, StorageTable, new string[]
            {
                "ID", "Topic", "SystemID", "Layout", "Alias", "SystemIDAlias", "SystemSource", "RecordAutoID", "SymbolInfo", "DataSize", "StreamType", "LoggerStreamType"
            }, ParseStorageInfo);
        }

        /// <summary>
        /// Counts available storage in database.
        /// </summary>
        /// <returns></returns>
        public int GetStorageCount()
        {
            // COUNT([ID]) stays unbracketed because it contains '['; COUNT returns int, matching
            // Select<int>.
            return Select<int>(Namespace, StorageTable, "COUNT([ID])").FirstOrDefault();
        }

        /// <summary>
        /// Deletes a storage from database. However it also delete (if specified) all data and tables related to records from this storage.
        /// </summary>
        /// <param name="storageID">PrimaryKey of storage to delete.</param>
        /// <param name="deleteDataTables">Determines if all data should be deleted too or only the connections.</param>
        public void DeleteStorage(long storageID, bool deleteDataTables)
        {
            // Removes each record GetRecordIDs returns for the storage under its default filter,
            // then the storage's properties, and last the tbl_Storage row, since
            // tbl_Record.StorageID references it.
            foreach (var recordID in GetRecordIDs(storageID).ToList()) // Call ToList to avoid state buffer corruption
            {
                DeleteRecord(recordID, deleteDataTables);
            }
            ResetHistoricalPropertiesOfRecording(storageID);
            ResetDevicePropertiesOfRecording(storageID);
            DeleteRows(Namespace, StorageTable, $"[ID] = {storageID}");
        }
        #region SystemIDAlias
        /// <summary>
        /// Reads RecordAutoID, adds one, writes it back and returns it: a stored 4 returns 5 and
        /// stores 5. For a missing storage the read yields 0, so 1 is returned and the update
        /// changes nothing. Read and write are separate statements.
        /// </summary>
        public int GetNextRecordAutoID(long storageID)
        {
            int value = Select<int>(Namespace, StorageTable, "RecordAutoID", $"[ID] = {storageID}").FirstOrDefault();
            value++;
            this.Update(Namespace, StorageTable, $"[ID] = {storageID}", ("RecordAutoID", value));
            return value;
        }
        #endregion


        #endregion


        #region Table_RecordTable
        /// <summary>
        /// Adds a new record to database.
        /// </summary>
        /// <param name="storageID">PrimaryKey of corresponding storage/recording.</param>
        /// <param name="tableID">PrimaryKey of corresponding table.</param>
        /// <param name="locationID">PrimaryKey of corresponding location.</param>
        /// <param name="alias">Local given name of record</param>
        /// <param name="cycleTime">Cycle time of symbols in this record.</param>
        /// <param name="startTime">Current start timestamp of record.</param>
        /// <param name="endTime">Current end timestamp of record.</param>
        /// <param name="binary">States if record contains just binary data.</param>
        /// <returns></returns>
        public long AddRecord(long storageID, long tableID, long locationID, string alias, long cycleTime, long startTime, long endTime, bool binary, PlainDBColumnMode columnMode)
        {
            // StorageID, TableID and LocationID are foreign keys, so all three must name existing
            // rows or the insert fails; columnMode is stored as bigint.
            return Insert_IDReturn(Namespace, RecordTable, ("StorageID", storageID), ("TableID", tableID), ("LocationID", locationID),
                    ("Alias", alias), ("CycleTime", cycleTime), ("StartTimestamp", startTime),
                    ("EndTimestamp", endTime), ("BinaryData", binary), ("ColumnMode", (long)columnMode));
        }
        /// <summary>
        /// Adds a new record to database
        /// </summary>
        /// <param name="storageID">PrimaryKey of corresponding storage/recording.</param>
        /// <param name="tableID">PrimaryKey of corresponding table.</param>
        /// <param name="locationID">PrimaryKey of corresponding location.</param>
        /// <param name="alias">Local given name of record</param>
        /// <param name="cycleTime">Cycle time of symbols in this record.</param>
        /// <param name="startTime">Current start timestamp of record.</param>
        /// <param name="endTime">Current end timestamp of record.</param>
        /// <param name="binary">States if record contains just binary data.</param>
        /// <param name="recordInfo">The resulting structure, of the newly created database record</param>
        /// <returns></returns>
        public void AddRecord(long storageID, long tableID, long locationID, string alias, long cycleTime, long startTime, long endTime, bool binary, PlainDBColumnMode columnMode, out MsSQLDBRecordInfo recordInfo)
        {
            // Fills recordInfo from the arguments and the new ID without reading the row back.
            var id = this.AddRecord(storageID, tableID, locationID, alias, cycleTime, startTime, endTime, binary, columnMode);
            recordInfo = new MsSQLDBRecordInfo();
            recordInfo.ID = id;
            recordInfo.StorageID = storageID;
            recordInfo.TableID = tableID;
            recordInfo.LocationID = locationID;
            recordInfo.Alias = alias;
            recordInfo.CycleTime = cycleTime;
            recordInfo.StartTimestamp = startTime;
            recordInfo.EndTimestamp = endTime;
            recordInfo.BinaryData = binary;
            recordInfo.ColumnMode = columnMode;
        }

        /// <summary>
        /// Returns the default value when no record has that ID; DeleteRecord treats ID 0 as not
        /// found.
        /// </summary>
        public MsSQLDBRecordInfo GetRecord(long recordID)
        {
            return this.Select(Namespace, RecordTable, new string[]
                {
                    "ID", "StorageID", "TableID", "LocationID", "Alias", "CycleTime", "StartTimestamp", "EndTimestamp", "BinaryData", "ColumnMode"
                }, $"[ID] = {recordID}", ParseRecordInfo).FirstOrDefault();
        }

        /// <summary>
        /// Returns all records for a given storage, which fulfill the filter.
        /// </summary>
        /// <param name="storageID">PK of storage.</param>
        /// <returns>IEnumerable of records</returns>
        public IEnumerable<MsSQLDBRecordInfo> GetRecords(long storageID, PlainDBColumnMode columnMode = PlainDBColumnMode.None)
        {
            // Plain (non-binary) records with the given column mode.
            return GetRecords(storageID, false, columnMode);
        }

        /// <summary>
        /// Returns all records for a given storage, which fulfill the filter.
        /// </summary>
        /// <param name="storageID">PK of storage.</param>
        /// <param name="binary">true for only binary records, false for only plain records.</param>
        /// <returns>IEnumerable of records</returns>
        public IEnumerable<MsSQLDBRecordInfo> GetRecords(long storageID, bool binary = false)
        {
            // Records with the given binary flag and column mode None.
            return GetRecords(storageID, binary, PlainDBColumnMode.None);
        }

        /// <summary>
        /// ColumnMode None also matches NULL, just as ParseRecordInfo reads NULL as None; any other
        /// mode must match exactly.
        /// </summary>
        private IEnumerable<MsSQLDBRecordInfo> GetRecords(long storageID, bool binary, PlainDBColumnMode columnMode)
        {
            int bbVal = (binary) ? 1 : 0;
            string columnCondition = $"([ColumnMode] = {(long)PlainDBColumnMode.None} OR [ColumnMode] is NULL)";
            if(columnMode != PlainDBColumnMode.None)
            {
                columnCondition = $"[ColumnMode] = {(long)columnMode}";
            }
            return Select(Namespace, RecordTable, new string[]
                {
                    "ID", "StorageID", "TableID", "LocationID", "Alias", "CycleTime", "StartTimestamp", "EndTimestamp", "BinaryData", "ColumnMode"
                }, $"[StorageID] = {storageID} AND [BinaryData] = {bbVal} AND {columnCondition}", ParseRecordInfo);
        }
        /// <summary>
        /// Returns all record IDs for a given storage, which fulfill the filter.
        /// </summary>
        /// <param name="storageID">PK of storage.</param>
        /// <param name="binary">true for only binary records, false for only plain records.</param>
        /// <returns>IEnumerable of ordered record IDs</returns>
        public IEnumerable<long> GetRecordIDs(long storageID, bool binary = false)
        {
            // The IDs are read into a list before the connection closes, and no ORDER BY is
            // issued.
            int bbVal = (binary) ? 1 : 0;
            return Select<long>(Namespace, RecordTable, "ID", $"[StorageID] = {storageID} AND [BinaryData] = {bbVal}");
        }

        /// <summary>
        /// Returns the count of all records for a given storage, which fulfill the filter.
        /// </summary>
        /// <param name="storageID">PK of storage.</param>
        /// <param name="binary">true for only binary records, false for only plain records.</param>
        /// <returns>Count of records</returns>
        public int GetRecordCount(long storageID, bool binary = false)
        {
            int bbVal = (binary) ? 1 : 0;
            return Select<int>(Namespace, RecordTable, "COUNT([ID])", $"[StorageID] = {storageID} AND [BinaryData] = {bbVal}").FirstOrDefault();
        }
        /// <summary>
        /// Deletes a record form database based on unique RecordID. If there are any datatables to delete it does if specified.
        /// </summary>
        /// <param name="recordID">Unique ID of Record to delete.</param>
        /// <param name="deleteDataTable">Determine whether table should be deleted or not</param>
        /// 
        public void DeleteRecord(long recordID, bool deleteDataTable)
        {
            // Deletes one record. With deleteDataTable set and no other record on the same data
            // table, the table is dropped and its registry row removed. Otherwise only the
            // record's rows are deleted, and the registry row goes once the table is empty, taking
            // the table with it when deleteDataTable is set. Data rows are removed before the
            // tbl_Record row because their _record column references it.
            MsSQLDBRecordInfo tempRec = GetRecord(recordID);
            if (tempRec.ID != 0 )
            {
                if (deleteDataTable && IsDataTableExclusiveToRecord(tempRec.TableID, recordID))
                {
                    string tableName = GetDataTableNameByID(tempRec.TableID);
                    if (TableExist(tableName))
                    {
                        DeleteTable(Namespace, tableName);
                    }
               
                    // The table is already dropped, so the management entry removes only the
                    // registry row and not the table again.
                    DeleteRecord_ManagementEntry(recordID, tempRec.TableID, true, false);

                    return;
                }
                string DataTableName = GetDataTableNameByID(tempRec.TableID);
                // One batch deletes the record's rows and reports whether the table is now empty.
                bool gotEmpty = DeleteRowsAndCheckEmpty(Namespace, DataTableName, $"[_record] = {recordID}");

                DeleteRecord_ManagementEntry(recordID, tempRec.TableID, gotEmpty, deleteDataTable);
            }
        }

        /// <summary>
        /// True when no other tbl_Record row uses tableID; a table shared by records 4 and 7 is
        /// exclusive to neither.
        /// </summary>
        private bool IsDataTableExclusiveToRecord(long tableID, long recordID)
        {
            int otherRecords = Select<int>(Namespace, RecordTable, "COUNT([ID])", $"[TableID] = {tableID} AND [ID] <> {recordID}").FirstOrDefault();
            return otherRecords == 0;
        }

        /// <summary>
        /// Deletes a record form database based on unique RecordID
        /// </summary>
        /// <param name="recordID">Unique ID of Record to delete.</param>
        /// <param name="tableID">ID of the Table for given records</param>
        /// <param name="deleteDataTable_ManagementEntry">Whether or not the given table should be deleted</param>
        public void DeleteRecord_ManagementEntry(long recordID, long tableID, bool deleteDataTable_ManagementEntry, bool deleteDataTable = false)
        {
            // Property rows go first, then the tbl_Record row, then the registry row, because
            // tbl_Record.TableID references tbl_DataTable.ID. The record's data rows must be gone
            // before this call, since the data table's _record column references the row deleted
            // here.
            ResetHistoricalPropertiesOfRecord(recordID);
            ResetLoggerPropertiesOfRecord(recordID);
            ResetStreamPropertiesOfRecord(recordID);
            DeleteRows(Namespace, RecordTable, $"[ID] = {recordID}");
            if (deleteDataTable_ManagementEntry)
            {
                DeleteDataTable(tableID, deleteDataTable);
            }
            ASP_Logging.LogStorageDebug($"Management Entry for Record with ID [{recordID}] deleted successfully");
        }

        /// <summary>
        /// -1 marks a timestamp to leave as it is: start -1 updates only EndTimestamp, end -1 only
        /// StartTimestamp, otherwise both are written.
        /// </summary>
        public void UpdateRecordTimeStamps(long recordID, long startTime = -1, long endTime = -1)
        {
            if (startTime == -1)
            {
                this.Update(Namespace, RecordTable, $"[ID] = {recordID}", ("EndTimestamp", endTime));
            }
            else if (endTime == -1)
            {
                this.Update(Namespace, RecordTable, $"[ID] = {recordID}", ("StartTimestamp", startTime));
            }
            else
            {
                this.Update(Namespace, RecordTable, $"[ID] = {recordID}", ("StartTimestamp", startTime), ("EndTimestamp", endTime));
            }   
        }
        #endregion

        #region Table_DataTable
        /// <summary>
        /// Adds a new datatable to database.
        /// </summary>
        /// <param name="tableName">Name of table.</param>
        /// <param name="layout">ID of layout</param>
        /// <param name="binary">States, if data in table is binary.</param>
        /// <returns></returns>
        public long AddDataTable(string tableName, Guid layout, bool binary = false, PlainDBColumnMode columnMode = PlainDBColumnMode.None)
        {
            // Registers a table name in tbl_DataTable and returns its ID; it creates no physical
            // table. An entry with the same name, layout, binary flag and column mode is reused.
            // Otherwise suffixes _1, _2 and so on are tried: a registered suffix with matching
            // settings is reused, a mismatch is skipped, and the first unregistered suffix without
            // a physical table is registered.
            var tabelInfo = Select<MsSQLDBDataTableInfo>(Namespace, DataTableTable, 
                new[] { "ID", "TableName", "Layout", "Binary", "ColumnMode" }, "TableName = '" + EscapeSqlString(tableName) + "'", 
                ParseDataTableInfo)
                        .FirstOrDefault();
            // FirstOrDefault gives ID 0 when the name is not registered.
            if (tabelInfo.ID > 0)
            {
                if (tabelInfo.Layout == layout && tabelInfo.Binary == binary && tabelInfo.ColumnMode == columnMode)
                {
                    return tabelInfo.ID;
                }
                else
                {
                    int i = 0;
                    string newName;
                    while (true)
                    {
                        i++;
                        newName = $"{tableName}_{i}";
                        
                        var checkTable = Select<MsSQLDBDataTableInfo>(Namespace, DataTableTable,
                            new[] { "ID", "TableName", "Layout", "Binary", "ColumnMode" }, "TableName = '" + EscapeSqlString(newName) + "'", 
                            ParseDataTableInfo)
                            .FirstOrDefault();
                        if (checkTable.ID > 0)
                        {
                            if (checkTable.Layout != layout) continue;
                            if (checkTable.Binary != binary) continue;
                            if (checkTable.ColumnMode != columnMode) continue;
                            return checkTable.ID;
                        }
                        // An unregistered suffix whose table already exists is skipped as well;
                        // for example tbl_A_B registered with another layout and tbl_A_B_1 free
                        // leads to registering tbl_A_B_1.
                        if(!TableExist(newName))
                        {
                            break;
                        }
                    }
                    return Insert_IDReturn(Namespace, DataTableTable, 
                        ("TableName", newName), ("Layout", layout.ToString()), ("Binary", binary), ("ColumnMode", (long)columnMode));
                }
            }
            else
            {
                // The base name is registered without checking for an existing physical table of
                // that name.
                return Insert_IDReturn(Namespace, DataTableTable,
                    ("TableName", tableName), ("Layout", layout.ToString()), ("Binary", binary), ("ColumnMode", (long)columnMode));
            }
        }
        /// <summary>
        /// Adds a new datatable to database.
        /// </summary>
        /// <param name="tableName">Name of table.</param>
        /// <param name="layout">ID of layout</param>
        /// <param name="tableInfo">Resulting new data table</param>
        public void AddDataTable(string tableName, Guid layout, out MsSQLDBDataTableInfo tableInfo)
        {
            // Uses the binary overload, which always registers with PlainDBColumnMode.None.
            AddDataTable(tableName, layout, false, out tableInfo);
        }
        /// <summary>
        /// Adds a new datatable to database.
        /// </summary>
        /// <param name="tableName">Name of table.</param>
        /// <param name="layout">ID of layout</param>
        /// <param name="binary">States, if data in table is binary.</param>
        /// <param name="tableInfo">Resulting new data table.</param>
        public void AddDataTable(string tableName, Guid layout, bool binary, out MsSQLDBDataTableInfo tableInfo)
        {
            // Registers with PlainDBColumnMode.None and reads the row back, so tableInfo carries
            // the name actually used, which may have a suffix.
            var id = this.AddDataTable(tableName, layout, binary);
            tableInfo = GetDataTable(id);
        }
        /// <summary>
        /// Adds a new datatable to database.
        /// </summary>
        /// <param name="tableName">Name of table.</param>
        /// <param name="layout">ID of layout</param>
        /// <param name="binary">States, if data in table is binary.</param>
        /// <param name="columnMode">indicates the PlainDBColumnMode</param>
        /// <param name="tableInfo">Resulting new data table.</param>
        public void AddDataTable(string tableName, Guid layout, bool binary, PlainDBColumnMode columnMode, out MsSQLDBDataTableInfo tableInfo)
        {
            var id = this.AddDataTable(tableName, layout, binary, columnMode);
            tableInfo = GetDataTable(id);
        }

        /// <summary>
        /// Adds a new datatable in database with the current recording alias and given record name.
        /// </summary>
        /// <param name="recordingAlias">Alias of current recording</param>
        /// <param name="recordName">Unique name of record.</param>
        /// <param name="layout">ID of layout</param>
        /// <param name="binary">States, if data in table is binary.</param>
        /// <returns></returns>
        public long AddDataTable(string recordingAlias, string recordName, Guid layout, bool binary = false, PlainDBColumnMode columnMode = PlainDBColumnMode.None)
        {
            // Builds tbl_<alias>_<record> from sanitised parts before registering it.
            var tableName = BuildPlainTableName(recordingAlias, recordName);
            return this.AddDataTable(tableName, layout, binary, columnMode);
        }

        /// <summary>
        /// Adds a new datatable in database with the current recording alias and given record name.
        /// </summary>
        /// <param name="recordingAlias">Alias of current recording</param>
        /// <param name="recordName">Unique name of record.</param>
        /// <param name="layout">ID of layout</param>
        /// <param name="tableInfo">Resulting new datatable</param>
        public void AddDataTable(string recordingAlias, string recordName, Guid layout, out MsSQLDBDataTableInfo tableInfo)
        {
            AddDataTable(recordingAlias, recordName, layout, false, out tableInfo);
        }
        /// <summary>
        /// Adds a new datatable in database with the current recording alias and given record name.
        /// </summary>
        /// <param name="recordingAlias">Alias of current recording</param>
        /// <param name="recordName">Unique name of record.</param>
        /// <param name="layout">ID of layout</param>
        /// <param name="binary">States, if data in table is binary.</param>
        /// <param name="tableInfo">Resulting new datatable</param>
        public void AddDataTable(string recordingAlias, string recordName, Guid layout, bool binary, out MsSQLDBDataTableInfo tableInfo)
        {
            var tableName = BuildPlainTableName(recordingAlias, recordName);
            AddDataTable(tableName, layout, binary, out tableInfo);
        }
        /// <summary>
        /// Adds a new datatable in database with the current recording alias and given record name.
        /// </summary>
        /// <param name="recordingAlias">Alias of current recording</param>
        /// <param name="recordName">Unique name of record.</param>
        /// <param name="layout">ID of layout</param>
        /// <param name="binary">States, if data in table is binary.</param>
        /// <param name="tableInfo">Resulting new datatable</param>
        public void AddDataTable(string recordingAlias, string recordName, Guid layout, bool binary, PlainDBColumnMode columnMode, out MsSQLDBDataTableInfo tableInfo)
        {
            var tableName = BuildPlainTableName(recordingAlias, recordName);
            AddDataTable(tableName, layout, binary, columnMode, out tableInfo);
        }

        private string BuildPlainTableName(string recordingAlias, string recordName)
        {
            var recordingAliasChanged = TrySanitizeSqlIdentifierSegment(recordingAlias, out var normalizedRecordingAlias);
            var recordNameChanged = TrySanitizeSqlIdentifierSegment(recordName, out var normalizedRecordName);

            if (recordingAliasChanged)
            {
                ASP_Logging.LogStorageWarning(AliasNameValidator.BuildSanitizationWarning("recording alias", recordingAlias, normalizedRecordingAlias));
            }

            if (recordNameChanged)
            {
                ASP_Logging.LogStorageWarning(AliasNameValidator.BuildSanitizationWarning("record name", recordName, normalizedRecordName));
            }

            var tableName = "tbl_" + normalizedRecordingAlias + "_" + normalizedRecordName;
            if (tableName.Length > 80)
            {
                // Two long names that share their first 80 characters end up with the same table
                // name here.
                tableName = tableName.Substring(0, 80);
            }
            return tableName;
        }

        private static bool TrySanitizeSqlIdentifierSegment(string value, out string sanitized)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                sanitized = "x";
                return !string.Equals(value, sanitized, StringComparison.Ordinal);
            }

            var builder = new StringBuilder(value.Length);
            var lastWasUnderscore = false;
            foreach (var character in value)
            {
                var normalized = char.IsLetterOrDigit(character) || character == '_' ? character : '_';
                if (normalized == '_' && lastWasUnderscore)
                {
                    continue;
                }

                builder.Append(normalized);
                lastWasUnderscore = normalized == '_';
            }

            sanitized = builder.ToString().Trim('_');
            if (string.IsNullOrEmpty(sanitized))
            {
                sanitized = "x";
            }

            return !string.Equals(value, sanitized, StringComparison.Ordinal);
        }
        /// <summary>
        /// Returns the informations of a datatable.
        /// </summary>
        /// <param name="tableID">TableID/PrimaryKey of table.</param>
        /// <returns></returns>
        public MsSQLDBDataTableInfo GetDataTable(long tableID)
        {
            // Reads one registry row; an unknown ID yields the default value with ID 0.
            return this.Select(Namespace, DataTableTable, 
                new[] { "ID", "TableName", "Layout", "Binary", "ColumnMode" }, $"ID = {tableID}",
                ParseDataTableInfo).FirstOrDefault();
        }
        /// <summary>
        /// Returns name of table, belonging to a Key.
        /// </summary>
        /// <param name="tableID">PrimaryKey of table.</param>
        public string GetDataTableNameByID(long tableID)
        {
            // Null when the ID is not registered.
            return Select<string>(Namespace, DataTableTable, "TableName", $"ID = {tableID}").FirstOrDefault();
        }
        /// <summary>
        /// Deletes the meta information about a table and also the data tables in database, if specified.
        /// </summary>
        /// <param name="tableID"></param>
        /// <param name="deleteDataTable"></param>
        public void DeleteDataTable(long tableID, bool deleteDataTable)
        {
            // Removes the registry row in every case and the physical table only when
            // deleteDataTable is set and the table exists; records still pointing at tableID make
            // the registry delete fail on the foreign key.
            if (deleteDataTable)
            {
                var tableName = GetDataTableNameByID(tableID);
                if (TableExist(tableName))
                {
                    DeleteTable(Namespace, tableName);
                }
            }
            DeleteRows(Namespace, DataTableTable, $"[ID] = {tableID}");
        }
        /// <summary>
        /// Returns the database table schema of a data table.
        /// </summary>
        /// <param name="tableID">PrimaryKey of table.</param>
        public MsSQLDBTableSchemaItem[] GetDataTableSchema(long tableID)
        {
            // Resolves the registered name first; an unknown ID gives a null name and therefore an
            // empty schema.
            var table = GetDataTableNameByID(tableID);
            return GetDataTableSchema(table);
        }

        /// <summary>
        /// Returns the database table schema of a data table.
        /// </summary>
        /// <param name="tableName">Name of table.</param>
        public MsSQLDBTableSchemaItem[] GetDataTableSchema(string tableName)
        {
            return GetTableSchema(Namespace, tableName).ToArray();
        }
        /// <summary>
        /// Returns the size of a data row of a data table.
        /// </summary>
        /// <param name="tableID">PrimaryKey of table.</param>
        public uint GetDataTableSize(long tableID)
        {
            // Adds up Size of every column not flagged SystemColumn, using the sizes ReadSchema
            // assigns; two unflagged columns read as DINT and LREAL give 4 + 8 = 12.
            var schema = GetDataTableSchema(tableID);
            uint size = 0;
            foreach (var column in schema)
            {
                if (!column.SystemColumn)
                {
                    size += (uint)column.Size;
                }
            }
            return size;
        }
        /// <summary>
        /// States whether or not data tables contain just binary values.
        /// </summary>
        /// <param name="tableID">PrimaryKey of table.</param>
        public bool IsDataTableBinary(long tableID)
        {
            var info = GetDataTable(tableID);
            return info.Binary;
        }
        /// <summary>
        /// Return all tables with binary values.
        /// </summary>
        /// <returns></returns>
        public MsSQLDBDataTableInfo[] GetBinaryDataTables()
        {
            // Registry rows whose Binary bit is set, the tables registered for block data.
            return Select(Namespace, DataTableTable,
                new[] { "ID", "TableName", "Layout", "Binary", "ColumnMode" }, "[Binary] = 1",
                ParseDataTableInfo).ToArray();
        }
        #endregion


        #region Table_LocationTable
        /// <summary>
        /// Adds a new location to database.
        /// </summary>
        /// <param name="address">Name of location, or in this case address.</param>
        /// <param name="latitude">Latitude value for location.</param>
        /// <param name="longitude">Longitude value for location.</param>
        /// <returns></returns>
        public long AddLocation(string address, double latitude = 0, double longitude = 0)
        {
            // Inserts an address with coordinates and returns the new identity; the first row of a
            // new table gets ID 0.
            return Insert_IDReturn(Namespace, LocationTable, ("Address", address), ("Longitude", longitude), ("Latitude", latitude));
        }
        /// <summary>
        /// Adds a new location to database.
        /// </summary>
        /// <param name="address">Name of location, or in this case address.</param>
        /// <param name="latitude">Latitude value for location.</param>
        /// <param name="longitude">Longitude value for location.</param>
        /// <param name="location">Resulting location.</param>
        public void AddLocation(string address, double latitude, double longitude, out LocationInfo location)
        {
            var id = this.AddLocation(address, latitude, longitude);
            location = new LocationInfo(id, address, latitude, longitude);
        }
        /// <summary>
        /// Returns a specific location from database.
        /// </summary>
        /// <param name="locationID">PrimaryKey of location.</param>
        public LocationInfo GetLocation(long locationID)
        {
            // A missing ID yields a new LocationInfo rather than null.
            return this.Select(Namespace, LocationTable, new string[] { "ID", "Latitude", "Longitude", "Address" }, $"ID = {locationID}", ParseLocationInfo).FirstOrDefault() ?? new LocationInfo();
        }



        /// <summary>
        /// Deletes a location from database.
        /// </summary>
        /// <param name="locationID">PrimaryKey of location to delete.</param>
        public void DeleteLocation(long locationID)
        {
            // Records still referencing the location make this delete fail on the foreign key.
            DeleteRows(Namespace, LocationTable, $"[ID] = {locationID}");
        }
        #endregion

        #region General Methods
        /// <summary>
        /// Matches the address exactly and both coordinates by float equality, so 47.1 and
        /// 47.1000001 are different locations; a null address is searched as an empty string.
        /// </summary>
        public bool FindLocation(string address, double latitude, double longitude, out LocationInfo location)
        {
            location = null;
            using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
            {
                m_Connection.Open();
                using (SqlCommand SQLCommand = m_Connection.CreateCommand())
                {
                    SQLCommand.CommandText = CreateSELECTCommand(Namespace, LocationTable, new string[]
                    {
                        "ID", "Latitude", "Longitude", "Address"
                    }, "Address = @address AND Latitude = @latitude AND Longitude = @longitude");
                    SQLCommand.Parameters.AddWithValue("@address", address ?? string.Empty);
                    SQLCommand.Parameters.AddWithValue("@latitude", latitude);
                    SQLCommand.Parameters.AddWithValue("@longitude", longitude);
                    location = this.Execute(SQLCommand, ParseLocationInfo).FirstOrDefault();
                }
            }
            return (location != null);
        }

        /// <summary>
        /// Returns the oldest and newest timestamp for a given record - counted from first symbol in record
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="recordID"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public bool DataMaxTime(string tableName, long recordID, out DateTime start, out DateTime end)
        {
            // MIN and MAX of _time over the record's rows; the aggregate always returns one row,
            // whose values are NULL when the record has no rows, and the method then returns
            // false.
            start = DateTime.MinValue;
            end = DateTime.MinValue;
            var values = Select(Namespace, tableName,
                new[] { "MIN([_time])", "MAX([_time])" },
                $"[_record] = {recordID}", ParseDataObjectArray).FirstOrDefault();
            if (values[0] != null && values[0] is not DBNull)
            {
                start = (DateTime)values[0];
            }
            else
            {
                return false;
            }
            if (values[1] != null && values[1] is not DBNull)
            {
                end = (DateTime)values[1];
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes all rows, which timestamp is older than given time.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="olderThan"></param>
        /// <param name="recordID">Id of record or -1 to delete older rows from all records in given table</param>
        public void DeleteDataRows_TimeBased(string tableName, DateTime olderThan, long recordID)
        {
            // Converts to a FILETIME value for the long overload, which turns it back into a UTC
            // DateTime; dates before 1601 cannot be converted and throw.
            DeleteDataRows_TimeBased(tableName, olderThan.ToFileTimeUtc(), recordID);
        }

        /// <summary>
        /// Deletes all rows, which timestamp is older than given time.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="olderThan"></param>
        /// <param name="recordID">Id of record or -1 to delete older rows from all records in given table</param>
        public void DeleteDataRows_TimeBased(string tableName, long olderThan, long recordID = -1)
        {
            // Compares _time against a millisecond string literal, the precision of the
            // datetime2(3) column; rows exactly at the limit are kept because the test is strict.
            // A recordID below 0 deletes from all records in the table.
            var dt = DateTime.FromFileTimeUtc(olderThan);
            var dtStr = dt.ToString("yyyy-MM-ddTHH:mm:ss.fff");
            var conditions = $"_time < '{dtStr}'";

            if (recordID >= 0)
            {
                conditions += $" AND [_record] = {recordID}";
            }

            DeleteRows(Namespace, tableName, conditions);
        }
        /// <summary>
        /// Deletes all rows, which total amount of data is to big for parameters
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="dataSize"></param>
        /// <param name="sizeMB"></param>
        /// <param name="recordID">Id of record</param>
        public void DeleteDataRows_DataBased(string tableName, uint dataSize, long sizeMB, long recordID)
        {
            // Keeps the newest rows that fit in sizeMB, neededRows = sizeMB × 1,048,576 /
            // dataSize. Example: sizeMB 1 and dataSize 100 give 10,485 rows; with 10,500 stored,
            // the loop stops at row 10,500 − 10,485 + 1 = 16 and the 15 older rows are deleted,
            // while rows sharing the 16th timestamp all stay. dataSize 0 throws
            // DivideByZeroException.
            long neededRows = (sizeMB * 1024 * 1024) / dataSize;
            int rowCount = Select<int>(Namespace, tableName, "COUNT([_time])", $"[_record] = {recordID}").FirstOrDefault();
            if (rowCount > neededRows)
            {
                int counter = 0;
                DateTime newStart = DateTime.MinValue;
                // Walks the timestamps in ascending order up to the first one of the newest
                // neededRows rows. Everything older than that timestamp is then deleted.
                foreach (var date in Select<DateTime>(Namespace, tableName, "_time", $"[_record] = {recordID}", "_time"))
                {
                    counter++;
                    if (counter == rowCount - neededRows + 1)
                    {
                        newStart = date;
                        break;
                    }
                }
                DeleteDataRows_TimeBased(tableName, newStart, recordID);
            }
        }

        /// <summary>
        /// Returns the newest and oldest timestamp from a given binary table.
        /// </summary>
        /// <param name="tableName">Data Table.</param>
        /// <param name="recordID">Id of record</param>
        /// <param name="start">Reference on oldest timestamp.</param>
        /// <param name="end">Reference on newest timestamp.</param>
        /// <returns></returns>
        public bool BinaryDataMaxTime(string tableName, long recordID, out long start, out long end)
        {
            // MIN of _start and MAX of _end over the record's blocks; a record without blocks
            // gives NULL and false.
            start = 0;
            end = 0;
            var values = Select(Namespace, tableName,
                new[] { "MIN([_start])", "MAX([_end])" },
                $"[_record] = {recordID}", ParseDataObjectArray).FirstOrDefault();
            if (values[0] != null && values[0] is not DBNull)
            {
                start = (long)values[0];
            }
            else
            {
                return false;
            }
            if (values[1] != null && values[1] is not DBNull)
            {
                end = (long)values[1];
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes all binary rows, which timestamp is older than given date.
        /// </summary>
        /// <param name="tableName">Datatable to delete rows from.</param>
        /// <param name="olderThan">Oldest time that has to remain.</param>
        /// <param name="recordID">Id of record</param>
        public void DeleteBinaryDataRows_TimeBased(string tableName, long olderThan, long recordID)
        {
            // Removes blocks that end at or before olderThan; a block that starts before and ends
            // after it is kept whole.
            DeleteRows(Namespace, tableName, $"[_record] = {recordID} AND _end <= {olderThan}");
        }

        /// <summary>
        /// NUR FÜR TESTS; LÖSCHT 
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="olderThan"></param>
        /// <param name="recordID"></param>
        internal void DeleteTESTBinaryDataRows_TimeBased(string tableName, long olderThan, long recordID)
        {
            // The condition filters on _end only, so blocks of every record in the table are
            // removed.
            DeleteRows(Namespace, tableName, $"_end <= {olderThan}");
        }

        /// <summary>
        /// Deletes all rows, which total amount of data is to big for parameters.
        /// </summary>
        /// <param name="tableName">Data Table.</param>
        /// <param name="recordID">Id of record</param>
        /// <param name="sizeMB">Parameter for max data size in MB.</param>
        public void DeleteBinaryDataRows_DataBased(string tableName, long sizeMB, long recordID)
        {
            // Walks the record's blocks newest first, summing their sizes in KB; at the first
            // block that pushes the total over sizeMB × 1024, every older block is deleted and
            // that block is kept. Example with sizeMB 1: blocks of 600 KB and 500 KB reach 1,100
            // KB at the second, so only blocks older than it go, and kept data may exceed the
            // limit by one block.
            var orderedRows = Select(Namespace, tableName,
                new[] { "_start", "DATALENGTH([Data])" },
                $"[_record] = {recordID}", "_start", ParseBinaryDataLengthInfo).ToList();
            orderedRows.Reverse();
            double allDataSize = 0;
            double maxAllDataSizeInKB = sizeMB * 1024;
            foreach (var row in orderedRows)
            {
                // DataLength is in bytes; dividing by 1024.0 keeps fractional kilobytes.
                allDataSize += (row.DataLength / 1024.0d); // in KB
                if (allDataSize > maxAllDataSizeInKB)
                {
                    DeleteRows(Namespace, tableName, $"[_record] = {recordID} AND [_start] < {row.StartTime}");
                    break;
                }
            }
        }
        #endregion
        #region Add/Manipulate Data

        /// <summary>
        /// Inserts data in base (data) tables. !Important, table and column names are hard coded.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="data"></param>
        public async Task AddData(string tableName, System.Data.DataTable data, int timeout, int batchSize = 500, int notifyAfter = 100)
        {
            // Bulk copies every row of data into [Namespace].[tableName] inside one transaction,
            // mapping columns by name, so data's column names must match the table's; timeout is
            // BulkCopyTimeout in seconds. A failure before Commit leaves the transaction
            // uncommitted and disposing it rolls it back, so a retry starts from nothing written.
            // Connection-type SqlExceptions are reported and rethrown; other failures are retried
            // once when CheckConnection succeeds.
            bool retried = false;
            while (true)
            {
                try
                {
                    using (SqlConnection m_Connection = new SqlConnection(EncryptedConnectionString))
                    {
                    await m_Connection.OpenAsync();
                    using (SqlTransaction transaction = m_Connection.BeginTransaction())
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(m_Connection, SqlBulkCopyOptions.Default, transaction))
                    {
                        bulkCopy.BulkCopyTimeout = timeout;
                        bulkCopy.BatchSize = batchSize;
                        bulkCopy.NotifyAfter = notifyAfter;
                        bulkCopy.DestinationTableName = $"[{Namespace}].[{tableName}]";
                        foreach (DataColumn col in data.Columns)
                        {
                            bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                        }
                        await bulkCopy.WriteToServerAsync(data);
                        transaction.Commit();
                        break;
                    }
                    }
                }
                catch(SqlException e) when (isSQLConnectionError(e.Number))
                {
                    ConnectionError?.Invoke(this, $"{e.Message}, sqlError number: {e.SqlState}");
                    throw;
                }
                catch (Exception exc)
                {
                    if (!CheckConnection())
                    {
                        ConnectionError?.Invoke(this, exc.Message ?? "");
                    }
                    else if (!retried)
                    {
                        retried = true;
                        continue;
                    }
                    throw;
                }
            }
        }
        /// <summary>
        /// Gets rows from a specific data table.
        /// </summary>
        /// <param name="tableName">Name of data Table.</param>
        /// <param name="columns">List of columns to select.</param>
        /// <param name="startTimestamp">Min timestamp of rows.</param>
        /// <param name="endTimestamp">Max timestamp of rows.</param>
        /// <param name="recordID">Id of record or -1 to select all records in given table</param>
        /// <returns>Enumerable of values.</returns>
        public IEnumerable<object[]> GetData(string tableName, string[] columns, DateTime startTimestamp, DateTime endTimestamp, long recordID = -1)
        {
            // Both bounds are inclusive and formatted to milliseconds; a recordID of 0 or less
            // returns rows of all records. Rows are ordered by _time and read fully into a list.
            string filterCondition = $"[_time] >= '{startTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff")}' AND [_time] <= '{endTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff")}'";

            if (recordID > 0)
            {
                filterCondition += $" AND [_record] = {recordID}";
            }

            return Select(
                Namespace,
                tableName,
                columns,
                filterCondition,
                "_time",
                ParseDataObjectArray);
        }
        /// <summary>
        /// Gets rows from a specific data table which contain binary data.
        /// </summary>
        /// <param name="tableName">Name of data Table.</param>
        /// <param name="start">Min timestamp of rows.</param>
        /// <param name="end">Max timestamp of rows.</param>
        /// <param name="recordID">Id of record or -1 to select all records in given table</param>
        /// <returns>Enumerable of byte values.</returns>
        public IEnumerable<byte[]> GetBinaryData(string tableName, long start, long end, long recordID = -1)
        {
            // Selects blocks overlapping [start, end]: inside it, covering start, or starting
            // inside and ending after end. With start 100 and end 200, blocks [120,180], [90,110]
            // and [150,250] match while [50,100] does not. Rows are streamed lazily in _start
            // order, so the connection stays open while the caller enumerates.
            var filterCondition = $"(([_start] >= {start} AND [_end] <= {end})" +
                $" OR ([_start] <= {start} AND [_end] > {start})" +
                $" OR ([_start] > {start} AND [_start] < {end} AND [_end] > {end}))";

            if (recordID > 0)
            {
                filterCondition += $" AND [_record] = {recordID}";
            }

            return Select<byte[]>(
                Namespace,
                tableName,
                "Data",
                filterCondition,
                "_start", true);
        }
        /// <summary>
        /// Gets data from a plain written data table and group all value of same symbol.
        /// </summary>
        /// <param name="tableName">Name of data Table.</param>
        /// <param name="symbols">Symbols to get.</param>
        /// <param name="startTimestamp">Min timestamp of rows.</param>
        /// <param name="endTimestamp">Max timestamp of rows.</param>
        /// <param name="recordID">Id of record or -1 to select all records in given table</param>
        /// <returns>Enumerable of values.</returns>
        public IEnumerable<object[]> GetDataGrouped(string tableName, string[] symbols, DateTime startTimestamp, DateTime endTimestamp, long recordID = -1)
        {
            // Reads a grouped table and yields one array per distinct _time: the timestamp
            // followed by one value per requested symbol. A symbol without a row at some timestamp
            // keeps its value from an earlier one, or null if none came yet. Example: rows
            // (t1,A,1), (t1,B,2), (t2,A,3) yield [t1,1,2] and then [t2,3,2]. Duplicate names in
            // symbols make Add throw.
            var filterCondition = $"([_time] >= '{startTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff")}' AND [_time] <= '{endTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff")}') AND (";
            for (int i = 0; i < symbols.Length; i++)
            {
                filterCondition += "[Symbol] = '" + EscapeSqlString(symbols[i]) + "'";
                if (i < symbols.Length - 1)
                    filterCondition += " OR ";
            }
            filterCondition += ")";

            if (recordID > 0)
            {
                filterCondition += $" AND [_record] = {recordID}";
            }

            Dictionary<string, object> valDict = new Dictionary<string, object>();
            valDict.Add("_time", null);   
            foreach (var symbol in symbols)
            {
                valDict.Add(symbol, null);
            }
            DateTime lastTime = DateTime.MinValue;
            foreach (var data in SelectLazy(Namespace, tableName, new string[] { "*" }, filterCondition, "_time", ParseDataObjectArray))
            {
                // A change of timestamp flushes the values gathered for the previous one; lastTime
                // starts at MinValue, so the first row never flushes.
                if (lastTime != DateTime.MinValue && lastTime.CompareTo(data[1]) != 0)
                {
                    yield return valDict.Values.ToArray();
                }
                lastTime = (DateTime)data[1];
                valDict["_time"] = lastTime;
                // 0 == Record, 1 == _time, 2 == Symbol, 3.. == value columns
                for (int i = 3; i < data.Length; i++)
                {
                    if (data[i] is not null and not DBNull)
                    {
                        // Column 2 holds the symbol name, and only the first non-null value column
                        // is taken, because a grouped row fills just one value column.
                        valDict[(string)data[2]] = data[i];
                        break;
                    }
                }
            }
            // Flushes the last timestamp; when no rows were read nothing is yielded.
            if (lastTime != DateTime.MinValue)
            {
                yield return valDict.Values.ToArray();
            }
        }
        #endregion
    }
}
