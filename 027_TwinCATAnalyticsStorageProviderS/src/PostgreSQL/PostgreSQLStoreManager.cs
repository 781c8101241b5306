/*
 * Stores recorded symbol data in PostgreSQL under one schema (Namespace, "Analytics" by default).
 * Management tables describe storages, records, data tables, locations and key/value properties,
 * and a separate data table per record layout holds the samples. Symbol metadata is flattened into
 * a column schema, either one column per symbol or a grouped Symbol plus value-column layout;
 * tables are created or upgraded in place, data is bulk-loaded with binary COPY, and it is read
 * back row by row or regrouped per timestamp. Database calls open their own pooled connection and
 * go through the Select/Insert/Update/DeleteRows helpers and ExecuteInternal, which binds @pN
 * parameters by position, retries once after a failure that is not a connection loss, and reports
 * connection loss through ConnectionError. CheckIfBaseTableExist and then CreateBaseTables, fed
 * with its table list, must run before the other calls, and deletions go from data rows to records
 * to storages because of the foreign keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Npgsql;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage.PostgreSQL
{
    /// <summary>
    /// The only in-memory state is the connection string, the schema name and the ConnectionError
    /// event; everything else lives in the database. Several instances built with the same
    /// connection string therefore share the same tables and the same Npgsql connection pool.
    /// </summary>
    public class PostgreSQLStoreManager : IBaseStoreManager
    {
        /// <summary>
        /// Names of the eleven management tables in the Namespace schema. CheckIfBaseTableExist
        /// requires all of them and CreateBaseTables creates any that are missing. The Record table
        /// references the Storage, DataTable and Location tables by foreign key, and each data
        /// table references the Record table through its _record column.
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
        /// Value column names of a grouped data table. _ConvertSchemaToGroupedSchema adds one per
        /// database type family present, and GetGroupValueColumnName maps a database type back to
        /// the same name, so the two methods must stay in step when a family is added or regrouped.
        /// </summary>
        private const string BitColumn = "bValue";
        private const string FloatColumn = "fValue";
        private const string IntColumn = "iValue";
        private const string UIntColumn = "uiValue";
        private const string VarCharColumn = "sValue";
        private const string VarBinaryColumn = "aValue";
        private const string DateTimeColumn = "dtValue";
        private const string TimeColumn = "tValue";

        /// <summary>
        /// Only stores the connection string and opens nothing. Namespace starts as "Analytics" and
        /// can be reassigned at any time, which sends every later query, table creation and catalog
        /// lookup to the other schema.
        /// </summary>
        public PostgreSQLStoreManager(string connectionString)
        {
            this.ConnectionString = connectionString;
            Namespace = "Analytics";
        }

        public string ConnectionString { get; }
        /// <summary>
        /// Raised with a message when a catch block sees a connection SQLSTATE or finds the server
        /// unreachable. Depending on the path, the caller then also gets an exception, an empty
        /// result, or a statement that ended without error.
        /// </summary>
        public event EventHandler<string> ConnectionError;
        public string Namespace { get; set; }

        /// <summary>
        /// Default open timeout in seconds for Connect, appended to the connection string through
        /// Npgsql's Timeout keyword.
        /// </summary>
        public const int _DefaultConnTimeout_s = 30;

        /// <summary>
        /// Opens and disposes one connection to prove the server can be reached. It returns true or
        /// throws, never false: an open failure or cancellation propagates from OpenAsync, and a
        /// state other than Open after opening raises a plain Exception. For example, a timeout of
        /// 5 turns "Host=h;Database=d" into "Host=h;Database=d;Timeout=5".
        /// </summary>
        public bool Connect(int connTimeout_s = _DefaultConnTimeout_s, CancellationToken cancellationToken = default)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString + $";Timeout={connTimeout_s}"))
            {
                // Blocking on the async open keeps the method synchronous while the cancellation
                // token can still abort the open.
                conn.OpenAsync(cancellationToken).GetAwaiter().GetResult();
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    return true;
                }
                throw new Exception($"Connection to PostgreSQL could not be established, because connection is in {conn.State}-state");
            }
        }

        /// <summary>
        /// Clears the Npgsql pool for this connection string, closing the idle connections that the
        /// per-call helpers returned to it. The connection object only identifies the pool and is
        /// never opened. Any failure goes to ConnectionError and is not thrown.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
                {
                    NpgsqlConnection.ClearPool(conn);
                }
            }
            catch (Exception ex)
            {
                ConnectionError?.Invoke(this, ex.Message);
            }
        }

        /// <summary>
        /// Health probe used by the retry loops: it opens a separate connection and runs SELECT 1.
        /// Any exception, from opening or from the query, is reported through ConnectionError and
        /// turned into false. A true result only means that a new connection works at this moment;
        /// it says nothing about the connection that failed.
        /// </summary>
        public bool CheckConnection()
        {
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT 1", conn))
                    {
                        cmd.ExecuteScalar();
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
        /// SQLSTATE values the catch filters treat as a closed or lost connection. Errors with
        /// these codes skip the retry logic and take the quiet or rethrowing connection path; any
        /// other code, or a null state, falls through to the generic handlers.
        /// </summary>
        private bool isSQLStateConnectionError(string state)
        {
            return (state == "08003" || state == "08006" || state == "57P01");
        }

        /// <summary>
        /// Turns a symbol stream into the column list for CreateDataTable. Per-symbol mode keeps
        /// one column per leaf symbol. Group mode replaces that list with Symbol plus one value
        /// column per type family, so a layout with a BOOL and two DINTs becomes Symbol, bValue,
        /// iValue.
        /// </summary>
        public static PostgreSQLDBTableSchemaItem[] ConvertSymbolInfoToSchema(TcIoTSymbolStream symInfo, PlainDBColumnMode columnMode)
        {
            // The tree is flattened in both modes, because the grouped layout is derived from
            // which database types the flat schema contains.
            var tableSchema = _ConvertSymbolInfoToSchema(symInfo.Symbols);
            if (columnMode == PlainDBColumnMode.Group)
            {
                return _ConvertSchemaToGroupedSchema(tableSchema);
            }
            return tableSchema;
        }

        /// <summary>
        /// Flattens the symbol tree depth-first into leaf columns and keeps the input order.
        /// Structured symbols are expanded through their sub-symbols, except byte arrays whose type
        /// name ends in " BYTE"; these stay one column and later map to bytea. Leaves whose type
        /// name is not on the supported list are resolved through their .NET TypeCode.
        /// </summary>
        private static PostgreSQLDBTableSchemaItem[] _ConvertSymbolInfoToSchema(TcIoTSymbolCollection symbols)
        {
            List<PostgreSQLDBTableSchemaItem> tableSchema = new List<PostgreSQLDBTableSchemaItem>();
            foreach (var symbol in symbols)
            {
                // The " BYTE" suffix test is case-sensitive here, while IsUnknownDataType
                // upper-cases the name before testing the same suffix.
                if (symbol.HasSubSymbols && !symbol.DataType.EndsWith(" BYTE"))
                {
                    tableSchema.AddRange(_ConvertSymbolInfoToSchema(symbol.SubSymbols));
                }
                else
                {
                    var dataType = symbol.DataType;
                    // Only unrecognised names reach the switch; a recognised name such as "DINT"
                    // is passed on unchanged.
                    if (IsUnknownDataType(dataType))
                    {
                        // Empty, Object and DBNull give no usable type and abort the whole
                        // conversion with an exception. The default branch keeps the original
                        // name, which PlcDataTypeToDBDataType then maps to bytea unless it starts
                        // with "STRING".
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
                            case TypeCode.String:
                                dataType = "STRING";
                                break;
                            case TypeCode.SByte:
                                dataType = "SINT";
                                break;
                            case TypeCode.Byte:
                                // A Byte symbol that is a single bit is stored as boolean and not
                                // as smallint.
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
                            // Decimal has no PLC name of its own here and is widened to LREAL,
                            // which maps to double precision.
                            case TypeCode.Decimal:
                                dataType = "LREAL";
                                break;
                            case TypeCode.DateTime:
                                dataType = "DATE_AND_TIME";
                                break;
                            default:
                                break;
                        }
                    }
                    // Column names are rewritten before the database type is chosen. For example,
                    // a leaf "MAIN.aData[2]" of type "REAL" and size 4 becomes column
                    // "MAIN_aData(2)" of type real.
                    tableSchema.Add(ToPostgreSchemaItem(CheckAndUpdateColumnName(symbol.Name), symbol.Size, dataType));
                }
            }
            return tableSchema.ToArray();
        }

        /// <summary>
        /// Builds the grouped layout: one text Symbol column, then one value column for each type
        /// family that occurs at least once, in a fixed order (bit, float, int, uint, varchar,
        /// varbinary, datetime, time). Families are widened: real and double share a double column,
        /// smallint, integer and bigint share a bigint column, and time-of-day values share the
        /// interval column. An empty input yields only the Symbol column.
        /// </summary>
        private static PostgreSQLDBTableSchemaItem[] _ConvertSchemaToGroupedSchema(PostgreSQLDBTableSchemaItem[] tableSchema)
        {
            // Symbol is always the first item. After CreateDataTable prepends _record and _time,
            // GetDataGrouped finds Symbol at index 2 and the value columns from index 3 on.
            List<PostgreSQLDBTableSchemaItem> tableSchema_Grouped = new List<PostgreSQLDBTableSchemaItem>() {
                new PostgreSQLDBTableSchemaItem("Symbol", NpgsqlTypes.NpgsqlDbType.Text, -1, 1)
            };

            // Each family is tested on its own, so a schema with only REAL and ULINT symbols gives
            // Symbol, fValue, uiValue.
            if (tableSchema.Any(s => s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Boolean))
            {
                tableSchema_Grouped.Add(new PostgreSQLDBTableSchemaItem(BitColumn, NpgsqlTypes.NpgsqlDbType.Boolean, 1, 1));
            }
            if (tableSchema.Any(s => s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Real || s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Double))
            {
                tableSchema_Grouped.Add(new PostgreSQLDBTableSchemaItem(FloatColumn, NpgsqlTypes.NpgsqlDbType.Double, 8, 1));
            }
            if (tableSchema.Any(s => s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Smallint || s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Integer || s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Bigint))
            {
                tableSchema_Grouped.Add(new PostgreSQLDBTableSchemaItem(IntColumn, NpgsqlTypes.NpgsqlDbType.Bigint, 8, 1));
            }
            if (tableSchema.Any(s => s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Numeric))
            {
                // Precision 20 fits the largest unsigned 64-bit value, 18446744073709551615, which
                // has 20 digits.
                tableSchema_Grouped.Add(new PostgreSQLDBTableSchemaItem(UIntColumn, NpgsqlTypes.NpgsqlDbType.Numeric, 8, 20));
            }
            if (tableSchema.Any(s => s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Text))
            {
                tableSchema_Grouped.Add(new PostgreSQLDBTableSchemaItem(VarCharColumn, NpgsqlTypes.NpgsqlDbType.Text, -1, 1));
            }
            if (tableSchema.Any(s => s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Bytea))
            {
                tableSchema_Grouped.Add(new PostgreSQLDBTableSchemaItem(VarBinaryColumn, NpgsqlTypes.NpgsqlDbType.Bytea, -1, 1));
            }
            if (tableSchema.Any(s => s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Timestamp))
            {
                tableSchema_Grouped.Add(new PostgreSQLDBTableSchemaItem(DateTimeColumn, NpgsqlTypes.NpgsqlDbType.Timestamp, 8, 1));
            }
            if (tableSchema.Any(s => s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Interval || s.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Time))
            {
                // The grouped time column uses interval with precision 6 even when only
                // millisecond TIME symbols are present, so both short and long time values fit in
                // one column.
                tableSchema_Grouped.Add(new PostgreSQLDBTableSchemaItem(TimeColumn, NpgsqlTypes.NpgsqlDbType.Interval, 8, 6));
            }

            return tableSchema_Grouped.ToArray();
        }

        /// <summary>
        /// Creates one per-symbol column description. The PLC type selects the database type and
        /// its precision through PlcDataTypeToDBDataType. For text the symbol size is reduced by
        /// one, for example 81 becomes 80, and CreateDataTable writes that number as the type
        /// parameter when the item's PostgresType_String is "text".
        /// </summary>
        public static PostgreSQLDBTableSchemaItem ToPostgreSchemaItem(string columName, int size, string plcDataType)
        {
            // (Colume => PLC type, PLC type => DB type)
            PostgreSQLDBTableSchemaItem columnInfo;
            columnInfo = new PostgreSQLDBTableSchemaItem { ColumnName = columName, Size = size, PLCDataType = plcDataType };
            // Precision is passed by reference straight into the new item, so the value
            // PlcDataTypeToDBDataType chooses ends up on the column description without a
            // temporary.
            columnInfo.PostgresDBType = PlcDataTypeToDBDataType(plcDataType, out columnInfo.Precision);
            if (columnInfo.PostgresDBType == NpgsqlTypes.NpgsqlDbType.Text)
            {
                columnInfo.Size -= 1; 
            }

            return columnInfo;
        }

        /// <summary>
        /// Maps a PLC type name to the Npgsql type of its column and returns a precision through
        /// the out parameter. Unsigned types are widened to the next type that holds their whole
        /// range: USINT and BYTE to smallint, UINT and WORD to integer, UDINT and DWORD to bigint,
        /// ULINT and LWORD to numeric(20). Millisecond time types get precision 3 and their L
        /// variants precision 6; ReadSchema tells short and long forms apart by a precision of 3.
        /// </summary>
        public static NpgsqlTypes.NpgsqlDbType PlcDataTypeToDBDataType(string plcDataType, out short decimalPrecision)
        {
            // Precision stays 1 for all types that set no time or numeric precision below.
            decimalPrecision = 1;
            switch (plcDataType)
            {
                case "BOOL":
                    return NpgsqlTypes.NpgsqlDbType.Boolean;
                case "SINT":
                case "INT":
                case "USINT":
                case "BYTE":
                    return NpgsqlTypes.NpgsqlDbType.Smallint;
                case "DINT":
                case "UINT":
                case "WORD":
                    return NpgsqlTypes.NpgsqlDbType.Integer;
                case "LINT":
                case "UDINT":
                case "DWORD":
                    return NpgsqlTypes.NpgsqlDbType.Bigint;
                case "REAL":
                    return NpgsqlTypes.NpgsqlDbType.Real;
                case "LREAL":
                    return NpgsqlTypes.NpgsqlDbType.Double;
                case "ULINT":
                case "LWORD":
                    decimalPrecision = 20;
                    return NpgsqlTypes.NpgsqlDbType.Numeric;
                case "TIME":
                    decimalPrecision = 3;
                    return NpgsqlTypes.NpgsqlDbType.Interval;
                case "TOD":
                case "TIME_OF_DAY":
                    decimalPrecision = 3;
                    return NpgsqlTypes.NpgsqlDbType.Time;
                case "LTIME":
                    decimalPrecision = 6;
                    return NpgsqlTypes.NpgsqlDbType.Interval;
                case "LTOD":
                case "LTIME_OF_DAY":
                    decimalPrecision = 6;
                    return NpgsqlTypes.NpgsqlDbType.Time;
                case "DATE":
                case "DATE_AND_TIME":
                case "DT":
                    decimalPrecision = 3;
                    return NpgsqlTypes.NpgsqlDbType.Timestamp;
                case "LDT":
                case "LDATE":
                case "LDATE_AND_TIME":
                    decimalPrecision = 6;
                    return NpgsqlTypes.NpgsqlDbType.Timestamp;
                // The prefix test is case-sensitive: "STRING(80)" maps to text, while
                // "WSTRING(80)" and every other unlisted name, arrays and structures included, map
                // to bytea.
                default:
                    if (plcDataType.StartsWith("STRING"))
                        return NpgsqlTypes.NpgsqlDbType.Text;
                    else
                        return NpgsqlTypes.NpgsqlDbType.Bytea;
            }
        }

        /// <summary>
        /// Returns the grouped value column that holds values of the given database type, using the
        /// same families as _ConvertSchemaToGroupedSchema. For a type that no group column covers,
        /// such as Uuid, it returns null.
        /// </summary>
        public static string GetGroupValueColumnName(NpgsqlTypes.NpgsqlDbType dbDataType)
        {
            if (dbDataType == NpgsqlTypes.NpgsqlDbType.Boolean)
            {
                return BitColumn;
            }
            if (dbDataType == NpgsqlTypes.NpgsqlDbType.Real || dbDataType == NpgsqlTypes.NpgsqlDbType.Double)
            {
                return FloatColumn;
            }
            if (dbDataType == NpgsqlTypes.NpgsqlDbType.Smallint || dbDataType == NpgsqlTypes.NpgsqlDbType.Integer || dbDataType == NpgsqlTypes.NpgsqlDbType.Bigint)
            {
                return IntColumn;
            }
            if (dbDataType == NpgsqlTypes.NpgsqlDbType.Numeric)
            {
                return UIntColumn;
            }
            if (dbDataType == NpgsqlTypes.NpgsqlDbType.Text)
            {
                return VarCharColumn;
            }
            if (dbDataType == NpgsqlTypes.NpgsqlDbType.Bytea)
            {
                return VarBinaryColumn;
            }
            if (dbDataType == NpgsqlTypes.NpgsqlDbType.Timestamp)
            {
                return DateTimeColumn;
            }
            if (dbDataType == NpgsqlTypes.NpgsqlDbType.Interval || dbDataType == NpgsqlTypes.NpgsqlDbType.Time)
            {
                return TimeColumn;
            }
            return null;
        }

        /// <summary>
        /// Rewrites characters that occur in symbol paths: dots and carets become underscores, and
        /// square brackets become round ones. For example, "GVL.stData.aVal[3]" becomes
        /// "GVL_stData_aVal(3)". Different paths can give the same column name, for example "a.b"
        /// and "a_b".
        /// </summary>
        public static string CheckAndUpdateColumnName(string column)
        {
            return column.Replace(".", "_").Replace("[", "(").Replace("]", ")").Replace("^", "_");
        }

        /// <summary>
        /// Returns false for the names PlcDataTypeToDBDataType maps explicitly, for STRING and
        /// WSTRING types in any case, and for byte arrays; true sends the symbol to the TypeCode
        /// fallback. A name added to PlcDataTypeToDBDataType should also be added here, or its
        /// symbols go through the TypeCode switch instead.
        /// </summary>
        private static bool IsUnknownDataType(string dataType)
        {
            switch (dataType)
            {
                // list of supported data types
                case "ULINT":
                case "LREAL":
                case "UINT":
                case "WORD":
                case "USINT":
                case "DINT":
                case "LTOD":
                case "LTIME_OF_DAY":
                case "LTIME":
                case "LDATE":
                case "SINT":
                case "REAL":
                case "DWORD":
                case "LDATE_AND_TIME":
                case "LDT":
                case "UDINT":
                case "BYTE":
                case "BOOL":
                case "LINT":
                case "INT":
                case "DATE":
                case "LWORD":
                case "TIME":
                case "DATE_AND_TIME":
                case "DT":
                case "TOD":
                case "TIME_OF_DAY":
                    return false;
                // check if data type is STRING(n), _STRING(n), WSTRING(n) or _WSTRING(n)
                default:
                    // For example, "STRING(80)" and "wstring(10)" are accepted here, and "ARRAY
                    // [0..9] OF BYTE" is accepted by the suffix test below.
                    if (dataType.ToUpperInvariant().StartsWith("STRING") || dataType.ToUpperInvariant().StartsWith("WSTRING"))
                    {
                        return false;
                    }
                    if (dataType.ToUpperInvariant().EndsWith(" BYTE"))
                    {
                        return false;
                    }
                    return true;
            }
        }

        /// <summary>
        /// Reports whether the schema and the full management layout exist. A missing schema is
        /// created on the spot; the method then returns false with an empty list so
        /// CreateBaseTables builds every table. Otherwise it lists which of the eleven tables
        /// exist. It returns true only when all of them exist and the Record and DataTable
        /// ColumnMode columns and the Storage SystemSource and LoggerStreamType columns are
        /// present.
        /// </summary>
        public bool CheckIfBaseTableExist(out string[] tableNames)
        {
            List<string> tableNames_dynamicList = new List<string>();

            string aliasySchema = Namespace;
            // The schema name is compared exactly, including case, in a literal built into the
            // condition.
            var namespaces = Select<string>("pg_catalog", "pg_namespace", "nspname", condition: "\"nspname\" = '" + aliasySchema + "'");
            string temp_Schema = namespaces.FirstOrDefault();
            if (temp_Schema == null || temp_Schema != aliasySchema)
            {
                //Create Schema if not exist
                CreateSchema(aliasySchema);
                tableNames = Array.Empty<string>();
                return false;
            }

            string condition = $"\"table_schema\" = '{Namespace}' AND" +
                                $" ( \"table_name\" = '{StorageTable}' OR \"table_name\" = '{RecordTable}'" +
                                $" OR \"table_name\" = '{LocationTable}' OR \"table_name\" = '{DataTableTable}'" +
                                $" OR \"table_name\" = '{RecordingAttributesTable}' OR \"table_name\" = '{RecordingLabelsTable}'" +
                                $" OR \"table_name\" = '{RecordAttributesTable}' OR \"table_name\" = '{RecordLabelsTable}'" +
                                $" OR \"table_name\" = '{RecordLoggerPropertiesTable}' OR \"table_name\" = '{RecordStreamPropertiesTable}'" +
                                $" OR \"table_name\" = '{StorageDevicePropertiesTable}' )";

            tableNames_dynamicList.AddRange(Select<string>("information_schema", "tables", "table_name", condition: condition).ToArray());
            // The flag starts from the Storage table test, and each &= keeps it true only while
            // every further table is found.
            bool exist = tableNames_dynamicList.Contains(StorageTable);
            exist &= tableNames_dynamicList.Contains(RecordTable);
            exist &= tableNames_dynamicList.Contains(DataTableTable);
            exist &= tableNames_dynamicList.Contains(LocationTable);
            exist &= tableNames_dynamicList.Contains(RecordingAttributesTable);
            exist &= tableNames_dynamicList.Contains(RecordingLabelsTable);
            exist &= tableNames_dynamicList.Contains(RecordAttributesTable);
            exist &= tableNames_dynamicList.Contains(RecordLabelsTable);
            exist &= tableNames_dynamicList.Contains(RecordLoggerPropertiesTable);
            exist &= tableNames_dynamicList.Contains(RecordStreamPropertiesTable);
            exist &= tableNames_dynamicList.Contains(StorageDevicePropertiesTable);

            if (exist)
            {
                // GetTableSchema returns an empty list after a connection SQLSTATE error, so such
                // an error also yields false and later leads to the ALTER checks in
                // CreateBaseTables.
                exist &= GetTableSchema(Namespace, RecordTable).Any(s => s.ColumnName == nameof(PostgreSQLDBRecordInfo.ColumnMode));
                exist &= GetTableSchema(Namespace, DataTableTable).Any(s => s.ColumnName == nameof(PostgreSQLDBDataTableInfo.ColumnMode));
                exist &= GetTableSchema(Namespace, StorageTable).Any(s => s.ColumnName == nameof(PostgreSQLDBStorageInfo.SystemSource));
                exist &= GetTableSchema(Namespace, StorageTable).Any(s => s.ColumnName == nameof(PostgreSQLDBStorageInfo.LoggerStreamType));
            }

            tableNames = tableNames_dynamicList.ToArray();
            return exist;
        }

        /// <summary>
        /// Creates each management table missing from the list and upgrades existing ones in place.
        /// A null list does nothing, while an empty list creates every table. Storage, DataTable
        /// and Location are created before Record, whose foreign keys reference them. Upgrades add
        /// the SystemSource, LoggerStreamType and ColumnMode columns to existing tables that lack
        /// them.
        /// </summary>
        public void CreateBaseTables(string[] existingTables)
        {
            if (existingTables == null)
                return;

            if (!existingTables.Contains(StorageTable))
            {
                // ID is a bigserial primary key. Alias, SystemIDAlias, SystemSource and
                // LoggerStreamType are the only nullable columns, and SymbolInfo holds the bytes
                // given to AddStorage as bytea.
                CreateTable(Namespace, StorageTable,
                                new PostgreSQLDBTableColumnInfo("ID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Topic", "character varying", "(255)"),
                                new PostgreSQLDBTableColumnInfo("SystemID", "character varying", "(36)"),
                                new PostgreSQLDBTableColumnInfo("Layout", "character varying", "(36)"),
                                new PostgreSQLDBTableColumnInfo("Alias", "character varying", "(80)", true),
                                new PostgreSQLDBTableColumnInfo("SystemIDAlias", "character varying", "(80)", true),
                                new PostgreSQLDBTableColumnInfo("SystemSource", "character varying", "(255)", true),
                                new PostgreSQLDBTableColumnInfo("RecordAutoID", "integer"),
                                new PostgreSQLDBTableColumnInfo("SymbolInfo", "bytea"),
                                new PostgreSQLDBTableColumnInfo("DataSize", "bigint"),
                                new PostgreSQLDBTableColumnInfo("StreamType", "integer"),
                                new PostgreSQLDBTableColumnInfo("LoggerStreamType", "character varying", "(255)", true)
                                );
            }
            else
            {
                // Every ALTER follows a fresh metadata read, so a second run of this method adds
                // nothing.
                if (!GetTableSchema(Namespace, StorageTable).Any(s => s.ColumnName == nameof(PostgreSQLDBStorageInfo.SystemSource)))
                {
                    using NpgsqlConnection conn = new NpgsqlConnection(ConnectionString);
                    conn.Open();
                    using NpgsqlCommand cmd = conn.CreateCommand();
                    // The added column is nullable, so existing rows stay valid without a default
                    // value.
                    cmd.CommandText = $"ALTER TABLE \"{Namespace}\".\"{StorageTable}\" ";
                    cmd.CommandText += $"ADD \"SystemSource\" character varying(255) NULL";
                    Execute(cmd);
                }
                if (!GetTableSchema(Namespace, StorageTable).Any(s => s.ColumnName == nameof(PostgreSQLDBStorageInfo.LoggerStreamType)))
                {
                    using NpgsqlConnection conn = new NpgsqlConnection(ConnectionString);
                    conn.Open();
                    using NpgsqlCommand cmd = conn.CreateCommand();
                    cmd.CommandText = $"ALTER TABLE \"{Namespace}\".\"{StorageTable}\" ";
                    cmd.CommandText += $"ADD \"LoggerStreamType\" character varying(255) NULL";
                    Execute(cmd);
                    using NpgsqlCommand backfill = conn.CreateCommand();
                    backfill.CommandText = $"UPDATE \"{Namespace}\".\"{StorageTable}\" SET \"LoggerStreamType\" = 'plc' WHERE \"LoggerStreamType\" IS NULL";
                    Execute(backfill);
                }
            }

            // DataTable entries map a registered table name to a layout and column mode;
            // AddDataTable searches them by TableName.
            if (!existingTables.Contains(DataTableTable))
            {
                CreateTable(Namespace, DataTableTable,
                                new PostgreSQLDBTableColumnInfo("ID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("TableName", "character varying", "(80)"),
                                new PostgreSQLDBTableColumnInfo("Layout", "character varying", "(36)"),
                                new PostgreSQLDBTableColumnInfo("ColumnMode", "integer")
                                );
            }
            else if (!GetTableSchema(Namespace, DataTableTable).Any(s => s.ColumnName == nameof(PostgreSQLDBDataTableInfo.ColumnMode)))
            {
                using NpgsqlConnection conn = new NpgsqlConnection(ConnectionString);
                // Adds a nullable ColumnMode; rows without a value read back as None in
                // ParseDataTableInfo.
                conn.Open();
                using NpgsqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"ALTER TABLE \"{Namespace}\".\"{DataTableTable}\" ";
                cmd.CommandText += $"ADD \"ColumnMode\" integer";
                Execute(cmd);
            }

            // Right after the Location table is created, one row with an empty address and
            // coordinates 0, 0 is inserted, so FindLocation("", 0, 0) matches it later.
            if (!existingTables.Contains(LocationTable))
            {
                CreateTable(Namespace, LocationTable,
                                new PostgreSQLDBTableColumnInfo("ID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Address", "character varying", "(255)"),
                                new PostgreSQLDBTableColumnInfo("Longitude", "double precision"),
                                new PostgreSQLDBTableColumnInfo("Latitude", "double precision")
                                );
                AddLocation("");
            }

            if (!existingTables.Contains(RecordTable))
            {
                // The Record table references Storage, DataTable and Location rows. With ON DELETE
                // NO ACTION a referenced row cannot be deleted while records point to it, which is
                // why DeleteStorage removes records first and DeleteRecord_ManagementEntry removes
                // the Record row before the DataTable entry.
                CreateTable(Namespace, RecordTable,
                                new PostgreSQLDBTableColumnInfo("ID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("StorageID", "bigint", "ID", StorageTable),
                                new PostgreSQLDBTableColumnInfo("TableID", "bigint", "ID", DataTableTable),
                                new PostgreSQLDBTableColumnInfo("LocationID", "bigint", "ID", LocationTable),
                                new PostgreSQLDBTableColumnInfo("Alias", "character varying", "(80)", true),
                                new PostgreSQLDBTableColumnInfo("CycleTime", "bigint"),
                                new PostgreSQLDBTableColumnInfo("StartTimestamp", "bigint"),
                                new PostgreSQLDBTableColumnInfo("EndTimestamp", "bigint"),
                                new PostgreSQLDBTableColumnInfo("ColumnMode", "integer")
                                );
            }
            else if (!GetTableSchema(Namespace, RecordTable).Any(s => s.ColumnName == nameof(PostgreSQLDBRecordInfo.ColumnMode)))
            {
                using NpgsqlConnection conn = new NpgsqlConnection(ConnectionString);
                // ColumnMode is added without a default, leaving existing records NULL; GetRecords
                // therefore treats NULL as None.
                conn.Open();
                using NpgsqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = $"ALTER TABLE \"{Namespace}\".\"{RecordTable}\" ";
                cmd.CommandText += $"ADD \"ColumnMode\" integer";
                Execute(cmd);
            }

            // The true flag on Key and SymbolName makes them part of a composite primary key with
            // RecordingID. A recording can therefore hold one value per key and symbol.
            // Recording-level entries use an empty SymbolName, and the insert helpers always
            // supply RecordingID explicitly.
            if (!existingTables.Contains(RecordingAttributesTable))
            {
                CreateTable(Namespace, RecordingAttributesTable,
                                new PostgreSQLDBTableColumnInfo("RecordingID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Key", "character varying", true, "(255)"),
                                new PostgreSQLDBTableColumnInfo("Value", "character varying", false, "(255)", true),   // nullable (single label has no value)
                                new PostgreSQLDBTableColumnInfo("SymbolName", "character varying", true, "(255)")
                                );
            }

            // The primary key is (RecordingID, Label, SymbolName), so the same label can appear
            // once at recording level and once per symbol.
            if (!existingTables.Contains(RecordingLabelsTable))
            {
                CreateTable(Namespace, RecordingLabelsTable,
                                new PostgreSQLDBTableColumnInfo("RecordingID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Label", "character varying", true, "(255)"),
                                new PostgreSQLDBTableColumnInfo("SymbolName", "character varying", true, "(255)")
                                );
            }

            // The primary key is (RecordID, Key): one value per key and record.
            if (!existingTables.Contains(RecordAttributesTable))
            {
                CreateTable(Namespace, RecordAttributesTable,
                                new PostgreSQLDBTableColumnInfo("RecordID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Key", "character varying", true, "(255)"),
                                new PostgreSQLDBTableColumnInfo("Value", "character varying", false, "(255)", true)     // nullable (single label has no value)
                                );
            }

            // The primary key is (RecordID, Label), so a label appears at most once per record.
            if (!existingTables.Contains(RecordLabelsTable))
            {
                CreateTable(Namespace, RecordLabelsTable,
                                new PostgreSQLDBTableColumnInfo("RecordID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Label", "character varying", true, "(255)")
                                );
            }

            // Key/value pairs per record with primary key (RecordID, Key);
            // SetLoggerPropertiesOfRecord deletes each key before reinserting it so the key is not
            // duplicated.
            if (!existingTables.Contains(RecordLoggerPropertiesTable))
            {
                CreateTable(Namespace, RecordLoggerPropertiesTable,
                                new PostgreSQLDBTableColumnInfo("RecordID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Key", "character varying", true, "(255)"),
                                new PostgreSQLDBTableColumnInfo("Value", "character varying", false, "(255)", true)
                                );
            }

            // Same shape as the logger properties table, holding the stream properties of a
            // record.
            if (!existingTables.Contains(RecordStreamPropertiesTable))
            {
                CreateTable(Namespace, RecordStreamPropertiesTable,
                                new PostgreSQLDBTableColumnInfo("RecordID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Key", "character varying", true, "(255)"),
                                new PostgreSQLDBTableColumnInfo("Value", "character varying", false, "(255)", true)
                                );
            }

            // Device properties per storage with primary key (StorageID, Key);
            // SetDevicePropertiesOfRecording replaces the whole set.
            if (!existingTables.Contains(StorageDevicePropertiesTable))
            {
                CreateTable(Namespace, StorageDevicePropertiesTable,
                                new PostgreSQLDBTableColumnInfo("StorageID", "bigserial", true),
                                new PostgreSQLDBTableColumnInfo("Key", "character varying", true, "(255)"),
                                new PostgreSQLDBTableColumnInfo("Value", "character varying", false, "(255)", true)
                                );
            }
        }

        /// <summary>
        /// Column definition used only to render CREATE TABLE statements. The constructors are told
        /// apart by argument types: (name, type, string) gives a plain column with a type parameter
        /// such as "(255)", (name, type, bool, ...) marks a possible primary key, and four strings
        /// give a foreign key whose last two arguments are the referenced column and table. A
        /// primary key column is NOT NULL whatever nullAllowed says.
        /// </summary>
        internal struct PostgreSQLDBTableColumnInfo
        {
            public string Name;
            public string DataType;

            public bool IsPrimaryKey;
            public bool IsForeignKey;
            public string ForeignBaseTable;
            public string ForeignBaseColumn;

            /// <summary>
            /// Appended verbatim after the type, for example "(255)" for a length.
            /// </summary>
            public string AdditionalParameter;
            public bool NULLAllowed;

            public PostgreSQLDBTableColumnInfo(string name, string dataType, string addPara = null, bool nullAllowed = false) :
                this(name, dataType, false, addPara, nullAllowed)
            { }

            public PostgreSQLDBTableColumnInfo(string name, string dataType, bool primary, string addPara = null, bool nullAllowed = false)
            {
                this.Name = name;
                this.DataType = dataType;

                this.IsPrimaryKey = primary;
                this.IsForeignKey = false;
                this.ForeignBaseTable = null;
                this.ForeignBaseColumn = null;

                this.AdditionalParameter = addPara;

                if (primary)
                    this.NULLAllowed = false;
                else
                    this.NULLAllowed = nullAllowed;
            }

            // foreign key
            public PostgreSQLDBTableColumnInfo(string name, string dataType, string foreignCol, string foreignTable) :
                this(name, dataType, null, false)
            {
                // Foreign key columns are never primary and keep NOT NULL from the chained
                // constructor. For example, ("StorageID", "bigint", "ID", StorageTable) references
                // "tbl_Storage"("ID").
                this.IsPrimaryKey = false;
                this.IsForeignKey = true;
                this.ForeignBaseTable = foreignTable;
                this.ForeignBaseColumn = foreignCol;
            }

            /// <summary>
            /// Renders the column clause, for example ("Topic", "character varying", "(255)") gives
            /// "Topic" character varying (255) NOT NULL. The quotes keep mixed-case names exactly
            /// as written.
            /// </summary>
            public override string ToString()
            {
                string null_str = this.NULLAllowed ? "NULL" : "NOT NULL";
                if (string.IsNullOrEmpty(this.AdditionalParameter))
                {
                    return $"\"{this.Name}\" {this.DataType} {null_str}";
                }
                else
                {
                    return $"\"{this.Name}\" {this.DataType} {this.AdditionalParameter} {null_str}";
                }
            }
        }

        /// <summary>
        /// Creates the physical data table for a record layout if none exists yet. Columns are
        /// _record (foreign key to the Record table) and _time, then one column per schema item. In
        /// Group mode every value column is nullable because a row fills only the column of its
        /// symbol's type; per-symbol columns are NOT NULL. A null or empty schema creates nothing,
        /// and an existing table is left as is, even if its columns differ.
        /// </summary>
        public void CreateDataTable(string tableName, PostgreSQLDBTableSchemaItem[] tableSchema, PlainDBColumnMode columnMode)
        {
            if (tableSchema == null || tableSchema.Length == 0)
                return;

            List<PostgreSQLDBTableColumnInfo> colInfo = new List<PostgreSQLDBTableColumnInfo>()
            {
                new PostgreSQLDBTableColumnInfo("_record", "bigint", "ID", RecordTable),
                new PostgreSQLDBTableColumnInfo("_time", "timestamp")
            };
            bool nullAllowed = columnMode == PlainDBColumnMode.Group;
            foreach (var schemaItem in tableSchema)
            {
                if (schemaItem.PostgresType_String == "text")
                {
                    // Text columns get the item's Size in parentheses as their type parameter;
                    // other types get none.
                    colInfo.Add(new PostgreSQLDBTableColumnInfo(schemaItem.ColumnName, schemaItem.PostgresType_String, false, "(" + schemaItem.Size + ")", nullAllowed));
                }
                else
                {
                    colInfo.Add(new PostgreSQLDBTableColumnInfo(schemaItem.ColumnName, schemaItem.PostgresType_String, null, nullAllowed));
                }
            }

            // The catalog is checked and not the DataTable management table, so any table of that
            // name in the schema is kept and no index build is attempted for it here.
            var exists = TableExist(tableName);
            if (!exists)
            {
                CreateTable(Namespace, tableName, colInfo.ToArray());

                // Build the (_record,_time) cleanup index right away for a data
                // table we just created. Non-fatal if the build fails.
                try
                {
                    EnsureDataTableIndex(tableName);
                }
                catch (Exception ex)
                {
                    Logger.ASP_Logging.LogStorageWarning("PostgreSQL: could not create (_record,_time) cleanup index on new data table '" + tableName + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks information_schema for the table in the current Namespace, with the name escaped
        /// as a literal. The query goes through ExecuteInternal, so a connection SQLSTATE error
        /// yields no rows and reads as false.
        /// </summary>
        public bool TableExist(string tableName)
        {
            return Select<string>("information_schema", "tables", "table_name", condition: $"\"table_schema\"='{Namespace}' AND \"table_name\"='{EscapeLiteral(tableName)}'").Any();
        }

        /// <summary>
        /// Catalog count with bound parameters that calls ExecuteScalar directly, so a connection
        /// failure throws instead of being turned into an empty result. DeleteRecord relies on this
        /// to tell a missing table from an unreachable server. It is virtual, so the absence test
        /// can be replaced.
        /// </summary>
        public virtual bool IsPhysicalTableAbsent(string tableName)
        {
            using var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM \"information_schema\".\"tables\" WHERE \"table_schema\" = @schema AND \"table_name\" = @name;";
            cmd.Parameters.AddWithValue("@schema", Namespace);
            cmd.Parameters.AddWithValue("@name", tableName);
            return Convert.ToInt64(cmd.ExecuteScalar()) == 0;
        }

        // Make sure the composite (_record, _time) cleanup index exists on a data
        // table. Created CONCURRENTLY so concurrent inserts are not blocked.
        // Idempotent (IF NOT EXISTS): safe to call repeatedly.
        //
        // Repair: a CREATE INDEX CONCURRENTLY that fails leaves an INVALID index
        // entry, which CREATE IF NOT EXISTS would then trust forever. So any
        // invalid index of this name is dropped first, then the build is retried.
        // A long command timeout lets a large initial build run to completion.
        const int _DataIndexBuildTimeout_s = 1200;

        /// <summary>
        /// Runs both steps on one connection: drop any INVALID leftover of the index name, then
        /// create the index if it is missing. CONCURRENTLY statements cannot run inside a
        /// transaction block, so each is sent as a single autocommit statement. The index is
        /// created without a schema prefix and PostgreSQL places it in the table's schema, which is
        /// why the drop names the schema. A connection SQLSTATE error inside Execute is reported,
        /// not thrown, so the method can return with no index.
        /// </summary>
        public void EnsureDataTableIndex(string tableName)
        {
            if (string.IsNullOrEmpty(tableName)) return;
            // The name depends only on the table name, so EnsureDataTableIndexes can predict it
            // without a catalog lookup per table.
            string indexName = BuildDataIndexName(tableName);

            using var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();

            if (IsInvalidIndexPresent(conn, indexName))
            {
                // A previous CONCURRENTLY build failed and left an INVALID index
                // entry. Drop it so the build below can run.
                using var dropCmd = conn.CreateCommand();
                dropCmd.CommandTimeout = _DataIndexBuildTimeout_s;
                dropCmd.CommandText = $"DROP INDEX CONCURRENTLY IF EXISTS \"{Namespace}\".\"{indexName}\";";
                Execute(dropCmd);
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = _DataIndexBuildTimeout_s;
            cmd.CommandText = $"CREATE INDEX CONCURRENTLY IF NOT EXISTS \"{indexName}\" ON \"{Namespace}\".\"{tableName}\" (\"_record\", \"_time\");";
            Execute(cmd);
        }

        // Enumerates every data table in the storage and ensures the composite
        // (_record,_time) cleanup index on each, building it where missing and
        // repairing any index left INVALID by an interrupted build.
        public void EnsureDataTableIndexes(CancellationToken cancellationToken = default)
        {
            List<string> tables;
            HashSet<string> validIndexes;
            try
            {
                // Table names come from the DataTable management table, not from the catalog, so
                // unregistered tables are left alone. A failure while listing them is logged at
                // debug level and ends the pass.
                tables = Select<string>(Namespace, DataTableTable, "TableName")
                            .Where(n => !string.IsNullOrEmpty(n))
                            .ToList();
                // One catalog query returns every valid index name in the schema; tables whose
                // computed index name is in this set are skipped without further queries.
                validIndexes = GetValidDataIndexNames();
            }
            catch (Exception ex)
            {
                Logger.ASP_Logging.LogStorageDebug("PostgreSQL: could not enumerate data tables/indexes to ensure cleanup indexes: " + ex.Message);
                return;
            }

            foreach (var tableName in tables)
            {
                // Cancellation is checked only between tables; an index build that has already
                // started runs to completion.
                if (cancellationToken.IsCancellationRequested) return;

                if (validIndexes.Contains(BuildDataIndexName(tableName))) continue;

                try
                {
                    // Registered names whose physical table no longer exists are skipped, and a
                    // failure on one table is logged without stopping the loop.
                    if (TableExist(tableName))
                        EnsureDataTableIndex(tableName);
                }
                catch (Exception ex)
                {
                    Logger.ASP_Logging.LogStorageWarning("PostgreSQL: failed to ensure (_record,_time) cleanup index on data table '" + tableName + "': " + ex.Message);
                }
            }
        }

        // The index name for a data table: the table name truncated to keep the
        // full name under PostgreSQL's 63-byte identifier limit, plus an FNV-1a
        // hash suffix so two tables whose names truncate to the same prefix do
        // not produce a colliding index name.
        private static string BuildDataIndexName(string tableName)
        {
            // 32-bit FNV-1a over the UTF-16 code units of the full name: each char is XORed into
            // the hash, which is then multiplied by the prime. The uint arithmetic wraps modulo
            // 2^32 in the default unchecked context.
            uint crc = 2166136261; // 32-bit FNV-1a
            foreach (var ch in tableName)
                crc = ((crc ^ ch) * 16777619);
            // Truncating to 40 characters keeps the result at most 3 + 40 + 1 + 8 + 3 = 55
            // characters. For example, a 60-character name gives "ix_", its first 40 characters,
            // "_", 8 hex digits and "_rt". Non-ASCII characters take more than one byte each
            // toward the 63-byte limit.
            var safe = tableName.Length > 40 ? tableName.Substring(0, 40) : tableName;
            return $"ix_{safe}_{crc:x8}_rt";
        }

        // True when an INVALID pg_index entry exists for this index name in the
        // namespace (left behind by an aborted CREATE INDEX CONCURRENTLY).
        private bool IsInvalidIndexPresent(NpgsqlConnection conn, string indexName)
        {
            // Runs on the caller's connection. The count is read with ExecuteScalar directly, so
            // errors propagate to EnsureDataTableIndex.
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT COUNT(*) FROM pg_catalog.pg_index i " +
                "JOIN pg_catalog.pg_class c ON c.oid = i.indexrelid " +
                "JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace " +
                $"WHERE n.nspname = '{Namespace}' AND c.relname = '{EscapeLiteral(indexName)}' AND NOT i.indisvalid;";
            // Any count above zero, even from several matching entries, means a drop is needed.
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }

        // Set of every name that currently has a VALID pg_index entry in the
        // namespace (used by EnsureDataTableIndexes to decide which tables still
        // need their cleanup index built).
        private HashSet<string> GetValidDataIndexNames()
        {
            // The set holds every valid index in the schema, primary keys included; the caller
            // only tests exact names produced by BuildDataIndexName.
            var result = new HashSet<string>();
            using var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT c.relname FROM pg_catalog.pg_index i " +
                "JOIN pg_catalog.pg_class c ON c.oid = i.indexrelid " +
                "JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace " +
                $"WHERE n.nspname = '{Namespace}' AND i.indisvalid;";
            // Execute without lazy reads all names into a list before the connection is disposed.
            foreach (var name in Execute<string>(cmd, ParseBaseType<string>))
                result.Add(name);
            return result;
        }

        /// <summary>
        /// Inserts one Storage row and returns its new ID from RETURNING "ID". ExecuteInternal has
        /// no Guid binding, so the Guids are stored as their 36-character text, matching the
        /// varchar(36) columns. dataSize is widened to long for the bigint column, and RecordAutoID
        /// starts at 0 so the first GetNextRecordAutoID returns 1. A null source or
        /// loggerStreamType is stored as an empty string.
        /// </summary>
        public long AddStorage(string topic, Guid systemID, Guid layout, HistoricalRecordingInfo.RecordingStreamType streamType, string loggerStreamType, string alias, string systemIDAlias, byte[] symInfo, uint dataSize, string source = "")
        {
            return Insert_IDReturn(Namespace, StorageTable,
                                    ("Topic", topic),
                                    ("SystemID", systemID.ToString()),
                                    ("Layout", layout.ToString()),
                                    ("Alias", alias),
                                    ("SystemIDAlias", systemIDAlias),
                                    ("SystemSource", source ?? ""),
                                    ("RecordAutoID", 0),
                                    ("SymbolInfo", symInfo),
                                    ("DataSize", (long)dataSize),
                                    ("StreamType", (int)streamType),
                                    ("LoggerStreamType", loggerStreamType ?? "")
                                    );
        }

        /// <summary>
        /// Runs the same insert and fills storageInfo with the values written, so no read-back is
        /// needed. SystemIDAlias falls back to the SystemID text when it is empty, the same rule
        /// ParseStorageInfo applies when reading. For a negative returned ID only ID is set, to -1.
        /// </summary>
        public void AddStorage(string topic, Guid systemID, Guid layout, HistoricalRecordingInfo.RecordingStreamType streamType, string loggerStreamType, string alias, string systemIDAlias, byte[] symInfo, uint dataSize, out PostgreSQLDBStorageInfo storageInfo, string source = "")
        {
            storageInfo = new PostgreSQLDBStorageInfo();
            var newStorageID = AddStorage(topic, systemID, layout, streamType, loggerStreamType, alias, systemIDAlias, symInfo, dataSize, source);
            if (newStorageID >= 0)
            {
                storageInfo.ID = newStorageID;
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
        /// Writes SystemSource only where the stored value is NULL or empty, so an existing 'A'
        /// stays while '' is replaced. Errors are swallowed.
        /// </summary>
        public void UpdateSystemSourceIfEmpty(long storageID, string source)
        {
            try
            {
                Update(Namespace, StorageTable,
                    $"\"ID\" = {storageID} AND (\"SystemSource\" IS NULL OR \"SystemSource\" = '')",
                    ("SystemSource", source));
            }
            catch { /* best-effort enrichment, must never interrupt runtime flow */ }
        }

        /// <summary>
        /// Updates only when the stored alias is NULL or differs; an unchanged alias costs a query
        /// but changes no row. The alias is escaped in the WHERE text and bound as a parameter in
        /// SET. Errors are swallowed.
        /// </summary>
        public void UpdateSystemIDAliasIfDifferent(long storageID, string systemIDAlias)
        {
            try
            {
                Update(Namespace, StorageTable,
                    $"\"ID\" = {storageID} AND (\"SystemIDAlias\" IS NULL OR \"SystemIDAlias\" <> '{EscapeLiteral(systemIDAlias)}')",
                    ("SystemIDAlias", systemIDAlias));
            }
            catch { /* best-effort enrichment, must never interrupt runtime flow */ }
        }

        /// <summary>
        /// Refreshes an existing recording and record: the storage alias (recordingID is used as
        /// the Storage row ID) and the record's location. A non-positive ID does nothing, a blank
        /// alias skips the alias step, and a null location stops after it. Locations are matched
        /// exactly on address and coordinates; when none matches, a new Location row is inserted,
        /// so repeated calls with the same values reuse that row.
        /// </summary>
        public void UpdateRuntimeMetadata(long recordingID, long recordID, string systemIDAlias, LocationInfo locationInfo)
        {
            if (recordingID <= 0 || recordID <= 0)
                return;

            if (!string.IsNullOrWhiteSpace(systemIDAlias))
                UpdateSystemIDAliasIfDifferent(recordingID, systemIDAlias);

            if (locationInfo is null)
                return;

            if (!FindLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude, out var location))
            {
                location = new LocationInfo(
                    AddLocation(locationInfo.Address, locationInfo.Latitude, locationInfo.Longitude),
                    locationInfo.Address,
                    locationInfo.Latitude,
                    locationInfo.Longitude);
            }

            // Stops for a location whose ID is zero or negative.
            if (location?.ID <= 0)
                return;

            try
            {
                // Updates only when LocationID is NULL or differs. The new ID must exist in the
                // Location table because of the foreign key, and errors are swallowed.
                Update(Namespace, RecordTable,
                    $"\"ID\" = {recordID} AND (\"LocationID\" IS NULL OR \"LocationID\" <> {location.ID})",
                    ("LocationID", location.ID));
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Reads one storage by ID. The column list must contain every column ParseStorageInfo
        /// reads by name; there are twelve. It is virtual, so the lookup can be replaced.
        /// </summary>
        public virtual PostgreSQLDBStorageInfo GetStorage(long storageID)
        {
            return Select(Namespace, StorageTable, new string[] { "ID", "Topic", "SystemID", "Layout", "Alias", "SystemIDAlias", "SystemSource", "RecordAutoID", "SymbolInfo", "DataSize", "StreamType", "LoggerStreamType" },
                            condition: $"\"ID\" = {storageID}", parseFunction: ParseStorageInfo).FirstOrDefault();
        }

        /// <summary>
        /// Finds a storage by topic, system ID, layout and stream type, all bound as parameters.
        /// The alias becomes a condition only when it is given, so an empty alias matches a storage
        /// with any alias. With several matches the first row the server returns wins, as there is
        /// no ORDER BY. Returns true for a positive ID.
        /// </summary>
        public bool FindStorage(string topic, Guid systemID, Guid layout, HistoricalRecordingInfo.RecordingStreamType streamType, string alias, out PostgreSQLDBStorageInfo storage)
        {
            storage = new PostgreSQLDBStorageInfo();
            List<string> conditions = new List<string>()
            {
                "\"Topic\" = @topic",
                "\"SystemID\" = @systemID",
                "\"Layout\" = @layout",
                "\"StreamType\" = @streamType"
            };
            if (!string.IsNullOrEmpty(alias))
            {
                conditions.Add("\"Alias\" = @alias");
            }
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = CreateSELECTCommand(Namespace, StorageTable, new string[] { "ID", "Topic", "SystemID", "Layout", "Alias", "SystemIDAlias", "SystemSource", "RecordAutoID", "SymbolInfo", "DataSize", "StreamType", "LoggerStreamType" },
                                                        condition: string.Join(" AND ", conditions));
                cmd.Parameters.AddWithValue("@topic", topic);
                cmd.Parameters.AddWithValue("@systemID", systemID.ToString());
                cmd.Parameters.AddWithValue("@layout", layout.ToString());
                cmd.Parameters.AddWithValue("@streamType", (int)streamType);
                if (!string.IsNullOrEmpty(alias))
                {
                    cmd.Parameters.AddWithValue("@alias", alias);
                }
                storage = Execute(cmd, ParseStorageInfo).FirstOrDefault();
            }
            return storage.ID > 0;
        }

        /// <summary>
        /// Returns a fully read list of all storages; the connection is already closed when it
        /// returns.
        /// </summary>
        public IEnumerable<PostgreSQLDBStorageInfo> GetStorages()
        {
            return Select(Namespace, StorageTable, new string[] { "ID", "Topic", "SystemID", "Layout", "Alias", "SystemIDAlias", "SystemSource", "RecordAutoID", "SymbolInfo", "DataSize", "StreamType", "LoggerStreamType" },
                            parseFunction: ParseStorageInfo);
        }

        /// <summary>
        /// COUNT comes back as bigint, so it is read as long and narrowed to int.
        /// </summary>
        public int GetStorageCount()
        {
            return (int)(Select<long>(Namespace, StorageTable, "COUNT(\"ID\")").FirstOrDefault());
        }

        /// <summary>
        /// Deletes each record of the storage first, with its data rows or data table according to
        /// the flag, because the Record rows' StorageID foreign key would block deleting the
        /// Storage row. It then clears the recording attributes, labels and device properties keyed
        /// by the storage ID, and finally deletes the Storage row. ToList takes a copy of the IDs
        /// before any deletion starts.
        /// </summary>
        public void DeleteStorage(long storageID, bool deleteDataTables)
        {
            foreach (long recordID in GetRecordIDs(storageID).ToList())
            {
                DeleteRecord(recordID, deleteDataTables);
            }

            ResetHistoricalPropertiesOfRecording(storageID);
            ResetDevicePropertiesOfRecording(storageID);
            DeleteRows(Namespace, StorageTable, $"\"ID\" = {storageID}");
        }

        public int GetNextRecordAutoID(long storageID)
        {
            // An unknown storage ID reads 0 through FirstOrDefault; the method then returns 1 and
            // the update matches no row.
            int autoID = Select<int>(Namespace, StorageTable, "RecordAutoID", condition: $"\"ID\" = {storageID}").FirstOrDefault();
            autoID += 1;
            // The read and the write are separate statements. For example, a stored 4 is written
            // back as 5 and 5 is returned.
            Update(Namespace, StorageTable, $"\"ID\" = {storageID}", ("RecordAutoID", autoID));
            return autoID;
        }

        /// <summary>
        /// ColumnMode is stored as its int value. storageID, tableID and locationID must refer to
        /// existing rows because of the foreign keys.
        /// </summary>
        public long AddRecord(long storageID, long tableID, long locationID, string alias, long cycleTime, long startTime, long endTime, PlainDBColumnMode columnMode)
        {
            return Insert_IDReturn(Namespace, RecordTable,
                                    ("StorageID", storageID),
                                    ("TableID", tableID),
                                    ("LocationID", locationID),
                                    ("Alias", alias),
                                    ("CycleTime", cycleTime),
                                    ("StartTimestamp", startTime),
                                    ("EndTimestamp", endTime),
                                    ("ColumnMode", (int)columnMode)
                                    );
        }

        /// <summary>
        /// Inserts the record and copies the written values into recordInfo. Unlike the storage
        /// overload, it does not check the returned ID.
        /// </summary>
        public void AddRecord(long storageID, long tableID, long locationID, string alias, long cycleTime, long startTime, long endTime, PlainDBColumnMode columnMode, out PostgreSQLDBRecordInfo recordInfo)
        {
            var newRecordID = AddRecord(storageID, tableID, locationID, alias, cycleTime, startTime, endTime, columnMode);
            recordInfo = new PostgreSQLDBRecordInfo();
            recordInfo.ID = newRecordID;
            recordInfo.StorageID = storageID;
            recordInfo.TableID = tableID;
            recordInfo.LocationID = locationID;
            recordInfo.Alias = alias;
            recordInfo.CycleTime = cycleTime;
            recordInfo.StartTimestamp = startTime;
            recordInfo.EndTimestamp = endTime;
            recordInfo.ColumnMode = columnMode;
        }

        /// <summary>
        /// Reads one record by ID through ParseRecordInfo. It is virtual, so the lookup can be
        /// replaced.
        /// </summary>
        public virtual PostgreSQLDBRecordInfo GetRecord(long recordID)
        {
            return Select(Namespace, RecordTable, new string[] { "ID", "StorageID", "TableID", "LocationID", "Alias", "CycleTime", "StartTimestamp", "EndTimestamp", "ColumnMode" },
                            condition: $"\"ID\" = {recordID}", parseFunction: ParseRecordInfo).FirstOrDefault();
        }

        /// <summary>
        /// Shorthand for mode None, which also matches records whose ColumnMode is NULL.
        /// </summary>
        public IEnumerable<PostgreSQLDBRecordInfo> GetRecords(long storageID)
        {
            return GetRecords(storageID, PlainDBColumnMode.None);
        }

        /// <summary>
        /// Filters one storage's records by column mode. The NULL test is needed because
        /// CreateBaseTables adds ColumnMode to an existing Record table without a default, leaving
        /// earlier rows NULL. Any other mode matches its numeric value exactly.
        /// </summary>
        public IEnumerable<PostgreSQLDBRecordInfo> GetRecords(long storageID, PlainDBColumnMode columnMode)
        {
            // Take this switch in order to be compatible to older DBs
            string columnModeConstrain = $"(\"ColumnMode\" = {(int)PlainDBColumnMode.None} OR \"ColumnMode\" is NULL)";
            if (columnMode != PlainDBColumnMode.None)
            {
                columnModeConstrain = $"\"ColumnMode\" = {(long)columnMode}";
            }
            return Select(Namespace, RecordTable, new string[] { "ID", "StorageID", "TableID", "LocationID", "Alias", "CycleTime", "StartTimestamp", "EndTimestamp", "ColumnMode" },
                            condition: $"\"StorageID\" = {storageID} AND {columnModeConstrain}", parseFunction: ParseRecordInfo);
        }

        /// <summary>
        /// Returns the IDs of all records of a storage, whatever their column mode.
        /// </summary>
        public IEnumerable<long> GetRecordIDs(long storageID)
        {
            return Select<long>(Namespace, RecordTable, "ID", condition: $"\"StorageID\" = {storageID}");
        }

        /// <summary>
        /// COUNT is read as long and narrowed to int.
        /// </summary>
        public int GetRecordCount(long storageID)
        {
            return (int)(Select<long>(Namespace, RecordTable, "COUNT(\"ID\")", condition: $"\"StorageID\" = {storageID}").FirstOrDefault());
        }

        /// <summary>
        /// Removes one record and, depending on the flag and on sharing, its data. With
        /// deleteDataTable set and no other record on the same data table, the table is dropped and
        /// its entry removed. Otherwise only this record's rows are deleted, and the entry (and,
        /// with the flag, the table) goes only if the table is missing or left empty. For example,
        /// records 7 and 8 share a table: deleting 7 keeps the table while 8 still has rows, and
        /// deleting 8 later drops it because it is then exclusive.
        /// </summary>
        public void DeleteRecord(long recordID, bool deleteDataTable)
        {
            var recordInfo = GetRecord(recordID);
            // Data rows and tables are removed before the management entry, because each data
            // table's _record column references the Record row.
            if (deleteDataTable && IsDataTableExclusiveToRecord(recordInfo.TableID, recordID))
            {
                var tableName = GetDataTableNameByID(recordInfo.TableID);
                if (TableExist(tableName))
                {
                    DeleteTable(Namespace, tableName);
                }
                DeleteRecord_ManagementEntry(recordID, recordInfo.TableID, true);
            }
            else
            {
                // Delete only the rows of this record. The data table management
                // entry is only removed when the table is absent or left empty.
                // On a connection error the management entry is kept for a later pass.
                string tableName = GetDataTableNameByID(recordInfo.TableID);

                bool tableIsEmpty;
                try
                {
                    // When the table is missing, the delete is skipped. Otherwise the delete and
                    // the emptiness test run as one statement.
                    tableIsEmpty = IsPhysicalTableAbsent(tableName) || DeleteRowsAndCheckEmpty(Namespace, tableName, $"\"_record\" = {recordID}");
                }
                catch (NpgsqlException ex) when (isSQLStateConnectionError(ex.SqlState))
                {
                    Logger.ASP_Logging.LogStorageDebug($"PostgreSQL: table existence for record [{recordID}] unreadable (SQLSTATE {ex.SqlState}) - keeping its management entry for a later pass.");
                    // Treating the table as not empty keeps its DataTable entry so a later pass
                    // can remove it.
                    tableIsEmpty = false;
                }

                DeleteRecord_ManagementEntry(recordID, recordInfo.TableID, tableIsEmpty, deleteDataTable);
            }
        }

        /// <summary>
        /// Counts records other than this one that point at the table; zero means only this record
        /// uses it.
        /// </summary>
        private bool IsDataTableExclusiveToRecord(long tableID, long recordID)
        {
            return Select<long>(Namespace, RecordTable, "COUNT(\"ID\")",
                                condition: $"\"TableID\" = {tableID} AND \"ID\" <> {recordID}").FirstOrDefault() == 0;
        }

        /// <summary>
        /// Deletes the record's attributes, labels, logger and stream properties, then the Record
        /// row, then the DataTable entry if requested. The Record row must go before the DataTable
        /// entry it references. It is virtual, so the whole sequence can be replaced.
        /// </summary>
        public virtual void DeleteRecord_ManagementEntry(long recordID, long tableID, bool deleteDataTable_ManagementEntry, bool deleteDataTable = false)
        {
            ResetHistoricalPropertiesOfRecord(recordID);
            ResetLoggerPropertiesOfRecord(recordID);
            ResetStreamPropertiesOfRecord(recordID);
            DeleteRows(Namespace, RecordTable, $"\"ID\" = {recordID}");
            if (deleteDataTable_ManagementEntry)
            {
                DeleteDataTable(tableID, deleteDataTable);
            }
            Logger.ASP_Logging.LogStorageDebug($"Management Entry for Record with ID [{recordID}] deleted successfully");
        }

        /// <summary>
        /// -1 means leave that timestamp unchanged, and startTime is tested first. So (id, -1, 500)
        /// writes only EndTimestamp, (id, 100, 200) writes both, and (id, -1, -1) writes
        /// EndTimestamp = -1.
        /// </summary>
        public void UpdateRecordTimeStamps(long recordID, long startTime = -1, long endTime = -1)
        {
            if (startTime == -1)
            {
                Update(Namespace, RecordTable, $"\"ID\" = {recordID}", ("EndTimestamp", endTime));
            }
            else if (endTime == -1)
            {
                Update(Namespace, RecordTable, $"\"ID\" = {recordID}", ("StartTimestamp", startTime));
            }
            else
            {
                Update(Namespace, RecordTable, $"\"ID\" = {recordID}", ("StartTimestamp", startTime), ("EndTimestamp", endTime));
            }
        }

        /// <summary>
        /// Registers a data table name for a layout and column mode and returns the ID to use. An
        /// existing entry with the same layout and mode is reused. If the name is taken by a
        /// different layout or mode, suffixes _1, _2 and so on are tried: the first suffix whose
        /// entry matches is reused, and the first with neither an entry nor a physical table is
        /// inserted. For example, with "tbl_R_A" and "tbl_R_A_1" registered for other layouts and
        /// no "tbl_R_A_2", a new entry "tbl_R_A_2" is created.
        /// </summary>
        public long AddDataTable(string tableName, Guid layout, PlainDBColumnMode columnMode)
        {
            var existingTableInfo = Select<PostgreSQLDBDataTableInfo>(Namespace, DataTableTable, new string[] { "ID", "TableName", "Layout", "ColumnMode" },
                                                                        condition: "\"TableName\" = '" + EscapeLiteral(tableName) + "'", parseFunction: ParseDataTableInfo).FirstOrDefault();

            var newTableName = tableName;
            // When the plain name has no entry, it is registered as is, whether or not a physical
            // table of that name exists.
            if (existingTableInfo.ID > 0)
            {
                if (existingTableInfo.Layout == layout && existingTableInfo.ColumnMode == columnMode)
                {
                    return existingTableInfo.ID;
                }
                // The loop has no upper bound; it ends only on a matching entry or a free name.
                int idx = 0;
                while (true)
                {
                    idx += 1;
                    newTableName = $"{tableName}_{idx}";
                    var dbTableInfo = Select<PostgreSQLDBDataTableInfo>(Namespace, DataTableTable, new string[] { "ID", "TableName", "Layout", "ColumnMode" },
                                                                        condition: "\"TableName\" = '" + EscapeLiteral(newTableName) + "'", parseFunction: ParseDataTableInfo).FirstOrDefault();
                    // A suffix already registered for another layout or mode is passed over.
                    if (dbTableInfo.ID > 0)
                    {
                        if (dbTableInfo.Layout == layout && dbTableInfo.ColumnMode == columnMode)
                        {
                            return dbTableInfo.ID;
                        }
                        continue;
                    }
                    // A suffix with no entry but an existing physical table is passed over too, so
                    // an unregistered table is never adopted under a new layout.
                    if (!TableExist(newTableName))
                        break;
                }
            }

            return Insert_IDReturn(Namespace, DataTableTable,
                                    ("TableName", newTableName),
                                    ("Layout", layout.ToString()),
                                    ("ColumnMode", (int)columnMode));
        }

        /// <summary>
        /// Registers or reuses the entry, then reads it back by ID.
        /// </summary>
        public void AddDataTable(string tableName, Guid layout, PlainDBColumnMode columnMode, out PostgreSQLDBDataTableInfo tableInfo)
        {
            var newTableID = AddDataTable(tableName, layout, columnMode);
            tableInfo = GetDataTable(newTableID);
        }

        /// <summary>
        /// Derives the name with BuildPlainTableName and registers it through the suffix search
        /// above.
        /// </summary>
        public long AddDataTable(string recordingAlias, string recordName, Guid layout, PlainDBColumnMode columnMode)
        {
            string tableName = BuildPlainTableName(recordingAlias, recordName);
            return AddDataTable(tableName, layout, columnMode);
        }

        public void AddDataTable(string recordingAlias, string recordName, Guid layout, PlainDBColumnMode columnMode, out PostgreSQLDBDataTableInfo tableInfo)
        {
            // Registers or reuses the entry, then reads the stored row back.
            var newTableID = AddDataTable(recordingAlias, recordName, layout, columnMode);
            tableInfo = GetDataTable(newTableID);
        }

        /// <summary>
        /// Builds "tbl_" + recording alias + "_" + record name from the sanitized parts; for
        /// example, alias "Line1" and record "Run" give "tbl_Line1_Run". A true result from
        /// TrySanitizePathSegment is logged as a warning naming both the given and the used value,
        /// and the out value is used in both cases.
        /// </summary>
        private string BuildPlainTableName(string recordingAlias, string recordName)
        {
            bool recordingAliasSanitized = AliasNameValidator.TrySanitizePathSegment(recordingAlias, out string safeRecordingAlias);
            bool recordNameSanitized = AliasNameValidator.TrySanitizePathSegment(recordName, out string safeRecordName);

            if (recordingAliasSanitized)
            {
                Logger.ASP_Logging.LogStorageWarning(AliasNameValidator.BuildSanitizationWarning("recording alias", recordingAlias, safeRecordingAlias));
            }
            if (recordNameSanitized)
            {
                Logger.ASP_Logging.LogStorageWarning(AliasNameValidator.BuildSanitizationWarning("record name", recordName, safeRecordName));
            }

            return "tbl_" + safeRecordingAlias + "_" + safeRecordName;
        }

        /// <summary>
        /// Reads one entry by ID through ParseDataTableInfo. It is virtual, so the lookup can be
        /// replaced.
        /// </summary>
        public virtual PostgreSQLDBDataTableInfo GetDataTable(long tableID)
        {
            return Select(Namespace, DataTableTable, new string[] { "ID", "TableName", "Layout", "ColumnMode" },
                            condition: $"\"ID\" = {tableID}", parseFunction: ParseDataTableInfo).FirstOrDefault();
        }

        /// <summary>
        /// Calls ExecuteScalar directly, like IsPhysicalTableAbsent, so connection errors throw
        /// instead of reading as absent. It is virtual, so the test can be replaced.
        /// </summary>
        public virtual bool IsDataTableRowAbsent(long tableID)
        {
            using var conn = new NpgsqlConnection(ConnectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT COUNT(*) FROM \"{Namespace}\".\"{DataTableTable}\" WHERE \"ID\" = {tableID};";
            return Convert.ToInt64(cmd.ExecuteScalar()) == 0;
        }

        /// <summary>
        /// Returns the registered name, or null when no entry has this ID. It is virtual, so the
        /// lookup can be replaced.
        /// </summary>
        public virtual string GetDataTableNameByID(long tableID)
        {
            return Select<string>(Namespace, DataTableTable, "TableName", condition: $"\"ID\" = {tableID}").FirstOrDefault();
        }

        /// <summary>
        /// Drops the physical table only with deleteDataTable and only when it exists, then always
        /// deletes the entry. The entry can be deleted only after no Record row references it.
        /// </summary>
        public void DeleteDataTable(long tableID, bool deleteDataTable)
        {
            if (deleteDataTable)
            {
                var tableName = GetDataTableNameByID(tableID);
                if (TableExist(tableName))
                {
                    DeleteTable(Namespace, tableName);
                }
            }
            // Removing the entry does not touch any Record row, so callers delete those first.
            DeleteRows(Namespace, DataTableTable, $"\"ID\" = {tableID}");
        }

        /// <summary>
        /// An unknown ID gives a null name, and GetTableSchema then returns no columns.
        /// </summary>
        public PostgreSQLDBTableSchemaItem[] GetDataTableSchema(long tableID)
        {
            var tableName = GetDataTableNameByID(tableID);
            return GetTableSchema(Namespace, tableName).ToArray();
        }

        public PostgreSQLDBTableSchemaItem[] GetDataTableSchema(string tableName)
        {
            return GetTableSchema(Namespace, tableName).ToArray();
        }

        /// <summary>
        /// Sums the PLC byte sizes that ReadSchema assigned, skipping columns flagged SystemColumn.
        /// For example, data columns of PLC types BOOL, DINT and LREAL give 1 + 4 + 8 = 13. Text
        /// and bytea columns add the size the server reports for them.
        /// </summary>
        public uint GetDataTableSize(long tableID)
        {
            var schema = GetDataTableSchema(tableID);
            uint length = 0;
            foreach (var sItem in schema)
            {
                if (sItem.SystemColumn == false)
                {
                    length += (uint)sItem.Size;
                }
            }
            return length;
        }

        /// <summary>
        /// Inserts a location and returns its ID. Latitude and longitude default to 0, which is
        /// what the placeholder row created with the table uses.
        /// </summary>
        public long AddLocation(string address, double latitude = 0.0, double longitude = 0.0)
        {
            return Insert_IDReturn(Namespace, LocationTable,
                                    ("Address", address),
                                    ("Longitude", longitude),
                                    ("Latitude", latitude)
                                    );
        }

        /// <summary>
        /// Inserts the location and wraps the new ID with the values given.
        /// </summary>
        public void AddLocation(string address, double latitude, double longitude, out LocationInfo location)
        {
            var newLocation = AddLocation(address, latitude, longitude);
            location = new LocationInfo(newLocation, address, latitude, longitude);
        }

        /// <summary>
        /// Returns an empty LocationInfo instead of null for an unknown ID. It is virtual, so the
        /// lookup can be replaced.
        /// </summary>
        public virtual LocationInfo GetLocation(long locationID)
        {
            return Select(Namespace, LocationTable, new string[] { "ID", "Latitude", "Longitude", "Address" },
                            condition: $"\"ID\" = {locationID}", parseFunction: ParseLocationInfo).FirstOrDefault() ?? new LocationInfo();
        }

        /// <summary>
        /// Deletes the row by ID; records that still reference it block the delete through the
        /// foreign key.
        /// </summary>
        public void DeleteLocation(long locationID)
        {
            DeleteRows(Namespace, LocationTable, $"\"ID\" = {locationID}");
        }

        /// <summary>
        /// Matches the address and both doubles exactly, all bound as parameters; a null address is
        /// searched as an empty one. Sets location to the first match and returns whether there was
        /// one.
        /// </summary>
        public bool FindLocation(string address, double latitude, double longitude, out LocationInfo location)
        {
            location = null;
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = CreateSELECTCommand(Namespace, LocationTable, new string[] { "ID", "Latitude", "Longitude", "Address" },
                                                        condition: "\"Address\" = @address AND \"Latitude\" = @latitude AND \"Longitude\" = @longitude");
                cmd.Parameters.AddWithValue("@address", address ?? string.Empty);
                cmd.Parameters.AddWithValue("@latitude", latitude);
                cmd.Parameters.AddWithValue("@longitude", longitude);
                location = Execute(cmd, ParseLocationInfo).FirstOrDefault();
            }
            return location != null;
        }

        /// <summary>
        /// Gives the earliest and latest _time of one record in a data table. When the record has
        /// no rows, MIN and MAX return NULL, both out values stay DateTime.MinValue, and the result
        /// is false.
        /// </summary>
        public bool DataMaxTime(string tableName, long recordID, out DateTime start, out DateTime end)
        {
            start = DateTime.MinValue;
            end = DateTime.MinValue;

            var values = Select(Namespace, tableName, new string[] { @"MIN(""_time"")", @"MAX(""_time"")" },
                condition: $"\"_record\" = {recordID}", parseFunction: ParseDataObjectArray).FirstOrDefault();

            // Both aggregates come from a single row, so either both are set or the method returns
            // false.
            if (values[0] is not null and not DBNull)
                start = (DateTime)values[0];
            else
                return false;

            if (values[1] is not null and not DBNull)
                end = (DateTime)values[1];
            else
                return false;

            return true;
        }

        /// <summary>
        /// Converts to a UTC file time and calls the overload below. A Local value is shifted to
        /// UTC; an Unspecified one is taken as UTC.
        /// </summary>
        public void DeleteDataRows_TimeBased(string tableName, DateTime olderThan, long recordID)
        {
            DeleteDataRows_TimeBased(tableName, olderThan.ToFileTimeUtc(), recordID);
        }

        /// <summary>
        /// Deletes this record's rows strictly older than the cutoff. The cutoff is written as UTC
        /// wall-clock time with milliseconds and no zone, so 12:00:00.1237 becomes
        /// "…T12:00:00.123".
        /// </summary>
        public void DeleteDataRows_TimeBased(string tableName, long olderThan, long recordID)
        {
            string oTime = DateTime.FromFileTimeUtc(olderThan).ToString("yyyy-MM-ddTHH:mm:ss.fff");
            DeleteRows(Namespace, tableName, $"\"_time\" < '{oTime}' AND \"_record\" = {recordID}");
        }

        /// <summary>
        /// Unlike the public overloads, this one removes rows of every record and includes the
        /// cutoff itself. The round trip through ToFileTime and FromFileTime yields local time: a
        /// Utc value becomes local wall-clock time, and a Local or Unspecified one comes back
        /// unchanged.
        /// </summary>
        internal void DeleteDataRows_TimeBased(string tableName, DateTime olderThan)
        {
            string oTime = DateTime.FromFileTime(olderThan.ToFileTime()).ToString("yyyy-MM-ddTHH:mm:ss.fff");
            DeleteRows(Namespace, tableName, $"\"_time\" <= '{oTime}'");
        }

        /// <summary>
        /// Keeps about sizeMB megabytes of one record's rows at dataSize bytes per row. For
        /// example, sizeMB 1 and dataSize 1024 keep 1048576 / 1024 = 1024 rows. With 1500 rows,
        /// rowCutTo is 476; the 476th oldest _time becomes the cutoff, and the rows strictly older,
        /// 475 when timestamps are distinct, are deleted. A dataSize of 0 throws
        /// DivideByZeroException.
        /// </summary>
        public void DeleteDataRows_DataBased(string tableName, uint dataSize, long sizeMB, long recordID)
        {
            long dataRowsToKeep = (sizeMB * 1024 * 1024) / dataSize;
            long dataRows = Select<long>(Namespace, tableName, "COUNT(\"_time\")", condition: $"\"_record\" = {recordID}").FirstOrDefault();
            if (dataRows > dataRowsToKeep)
            {
                // NOTE: This is the fastest way to get a time stamp at a certain row without having a real column id
                DateTime oTime = DateTime.MinValue;
                int rowIDX = 0;
                long rowCutTo = dataRows - dataRowsToKeep;
                // This Select is not lazy, so every timestamp of the record is read into memory
                // before the loop starts.
                foreach (DateTime row in Select<DateTime>(Namespace, tableName, "_time", condition: $"\"_record\" = {recordID}", orderColumn: "_time"))
                {
                    rowIDX += 1;
                    if (rowIDX == rowCutTo)
                    {
                        oTime = row;
                        break;
                    }
                }
                // If rows disappeared between the count and this read, oTime stays MinValue and
                // the delete matches nothing.
                DeleteDataRows_TimeBased(tableName, oTime, recordID);
            }
        }

        /// <summary>
        /// Bulk-loads a DataTable with binary COPY on a thread-pool thread. Column names come from
        /// the DataTable in its order, and each value is written with the Npgsql type at the same
        /// index in dataTypes, so the two must line up column by column. A connection SQLSTATE
        /// error is reported and rethrown. Any other failure allows one retry on a new connection
        /// while CheckConnection succeeds, and the whole table is written again from the first row.
        /// </summary>
        public async Task AddData(string tableName, DataTable data, List<PostgreSQLDBTableSchemaItem> dataTypes, int timeout, int batchSize = 500, int notifyAfter = 100)
        {
            await Task.Run(() =>
            {
                // Columns[0] is read first, so a DataTable without columns throws here.
                var columns = "\"" + data.Columns[0].ColumnName + "\"";
                for (int i = 1; i < data.Columns.Count; i++)
                {
                    columns += ", \"" + data.Columns[i].ColumnName + "\"";
                }
                // Every column name is quoted, so it must match the table's column name exactly,
                // including case.
                string cmd = $"COPY \"{Namespace}\".\"{tableName}\" ({columns}) FROM STDIN (FORMAT BINARY)";
                bool tryAgain = false;
                while (true)
                {
                    using var conn = new NpgsqlConnection(ConnectionString);
                    try
                    {
                        conn.Open();
                        // The importer is opened with the COPY text built above; its writes go
                        // straight to the server row by row.
                        using var write = conn.BeginBinaryImport(cmd);
                        try
                        {
                            for (int row = 0; row < data.Rows.Count; row++)
                            {
                                write.StartRow();
                                for (int col = 0; col < data.Rows[row].ItemArray.Length; col++)
                                {
                                    write.Write(data.Rows[row][col], dataTypes[col].PostgresDBType);
                                }
                            }
                        }
                        finally
                        {
                            // Complete ends the COPY before the connection is disposed. It sits in
                            // finally, so it also runs when a row write throws.
                            write.Complete();
                            write.Close();
                        }
                        break;
                    }
                    catch (NpgsqlException pgex) when (isSQLStateConnectionError(pgex.SqlState))
                    {
                        ConnectionError?.Invoke(this, pgex.Message + ", SQLSTATE: " + pgex.SqlState);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed health check reports the error and rethrows; a passing one
                        // allows exactly one retry.
                        if (!CheckConnection())
                        {
                            ConnectionError?.Invoke(this, ex.Message ?? "");
                        }
                        else if (!tryAgain)
                        {
                            tryAgain = true;
                            continue;
                        }
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Streams rows of the given columns in _time order between two inclusive bounds; a
        /// non-positive recordID returns rows of all records. The bounds are written to
        /// milliseconds without a zone. Rows are read lazily, so the connection stays open until
        /// enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<object[]> GetData(string tableName, string[] columns, DateTime startTimestamp, DateTime endTimestamp, long recordID = -1)
        {
            string condition = $"\"_time\" >= '{startTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff")}' AND \"_time\" <= '{endTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff")}'";
            if (recordID > 0)
            {
                condition += $" AND \"_record\" = {recordID}";
            }
            return SelectLazy(Namespace, tableName, columns, condition, "_time", ParseDataObjectArray);
        }

        /// <summary>
        /// Rebuilds grouped rows into one array per timestamp: [_time, value of symbols[0], value
        /// of symbols[1], …]. Values are not cleared between timestamps, so a symbol with no row at
        /// a time repeats its last value, or null before its first row. For example, rows (t1,A,1),
        /// (t1,B,2), (t2,A,3) give [t1,1,2] and then [t2,3,2].
        /// </summary>
        public IEnumerable<object[]> GetDataGrouped(string tableName, string[] symbols, DateTime startTimestamp, DateTime endTimestamp, long recordID = -1)
        {
            // Each symbol name is escaped and ORed into the condition. An empty symbols array
            // leaves "AND ()", which the server rejects.
            string condition = $"(\"_time\" >= '{startTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff")}' AND \"_time\" <= '{endTimestamp.ToString("yyyy-MM-ddTHH:mm:ss.fff")}') AND (";
            for (int s = 0; s < symbols.Length; s++)
            {
                condition += "\"Symbol\" = '" + EscapeLiteral(symbols[s]) + "'";
                if (s < symbols.Length - 1)
                    condition += " OR ";
            }
            condition += ")";
            if (recordID > 0)
            {
                condition += $" AND \"_record\" = {recordID}";
            }

            // Array order follows the dictionary's Values, which for this add-only dictionary is
            // _time and then the symbols as given. A symbol listed twice makes Add throw.
            Dictionary<string, object> valDict = new Dictionary<string, object>();
            valDict.Add("_time", null);
            foreach (var sym in symbols)
            {
                valDict.Add(sym, null);
            }

            DateTime lastTime = DateTime.MinValue;
            // SELECT * returns _record, _time and Symbol first, in CreateDataTable's column order,
            // followed by the value columns.
            foreach (var d in SelectLazy(Namespace, tableName, new string[] { "*" }, condition, "_time", ParseDataObjectArray))
            {
                // The first row only records its time; a row is emitted each time _time changes.
                if (lastTime != DateTime.MinValue && lastTime.CompareTo((DateTime)d[1]) != 0)
                {
                    yield return valDict.Values.ToArray();
                }
                lastTime = (DateTime)d[1];
                valDict["_time"] = lastTime;

                for (int i = 3; i < d.Length; i++)
                {
                    if (d[i] is not null and not DBNull)
                    {
                        // Only the first non-null value column is taken, because a grouped row
                        // fills only the column of its symbol's type.
                        valDict[(string)d[2]] = d[i];
                        break;
                    }
                }
            }
            // Emits the last timestamp; with no rows at all, nothing is emitted.
            if (lastTime != DateTime.MinValue)
            {
                yield return valDict.Values.ToArray();
            }
        }

        // ##########################
        // ### Base Commands
        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes for use inside a SQL string literal, so it's becomes it''s.
            // Null stays null and renders as nothing inside an interpolated string.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// The quoted name keeps the exact case of Namespace. Without IF NOT EXISTS the statement
        /// fails for an existing schema, which CheckIfBaseTableExist avoids by checking first.
        /// </summary>
        private void CreateSchema(string sqlNamespace)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "CREATE SCHEMA \"" + sqlNamespace + "\";";
                    Execute(cmd);
                }
            }
        }

        /// <summary>
        /// Writes the column clauses, then one composite PRIMARY KEY over all columns marked
        /// primary, then one FOREIGN KEY per foreign column. For example, the RecordLabels table
        /// becomes ("RecordID" bigserial NOT NULL,"Label" character varying (255) NOT NULL,
        /// CONSTRAINT "PK_tbl_RecordLabels" PRIMARY KEY ("RecordID", "Label")).
        /// </summary>
        private void CreateTable(string sqlNamespace, string tableName, params PostgreSQLDBTableColumnInfo[] columns)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"CREATE TABLE \"{sqlNamespace}\".\"{tableName}\"(";
                    cmd.CommandText += string.Join(',', columns);
                    // All primary columns go into one constraint, so a table with several of them
                    // gets a composite key, never several keys.
                    String[] pKeys = (from c in columns where c.IsPrimaryKey select ("\"" + c.Name + "\"")).ToArray();
                    if (pKeys.Length > 0)
                    {
                        cmd.CommandText += $", CONSTRAINT \"PK_{tableName}\" PRIMARY KEY ({string.Join(", ", pKeys)})";
                    }
                    foreach (var fKey in (from c in columns where c.IsForeignKey select c).ToArray())
                    {
                        // Constraint names combine table, column, referenced table and referenced
                        // column. NOT VALID skips checking existing rows, which a new table does
                        // not have anyway.
                        cmd.CommandText += $", CONSTRAINT \"FK_{tableName}_{fKey.Name}_{fKey.ForeignBaseTable}_{fKey.ForeignBaseColumn}\" FOREIGN KEY (\"{fKey.Name}\") REFERENCES \"{sqlNamespace}\".\"{fKey.ForeignBaseTable}\"(\"{fKey.ForeignBaseColumn}\") MATCH SIMPLE ON UPDATE NO ACTION ON DELETE NO ACTION NOT VALID \r\n";
                    }
                    cmd.CommandText += ");";
                    Execute(cmd);
                }
            }
        }

        /// <summary>
        /// Creates a table from names and types only, without nullability, keys or type parameters.
        /// An empty column list throws when the trailing comma is removed.
        /// </summary>
        internal void CreateTESTTable(string sqlNamespace, string tableName, params PostgreSQLDBTableColumnInfo[] columns)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"CREATE TABLE \"{sqlNamespace}\".\"{tableName}\"(";
                    StringBuilder columnsString = new StringBuilder();
                    foreach (PostgreSQLDBTableColumnInfo column in columns)
                    {
                        columnsString.Append($"\"{column.Name}\" {column.DataType},");
                    }
                    columnsString.Remove(columnsString.Length - 1, 1);
                    columnsString.Append(");");
                    cmd.CommandText += columnsString.ToString();
                    Execute(cmd);
                }
            }
        }

        private void Insert(string nameSpace, string tableName, params (string column, object value)[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = CreateINSERTCommand(nameSpace, tableName, false, values);
                    Execute(cmd, values);
                }
            }
        }

        /// <summary>
        /// INSERT … RETURNING "ID", read back as long. The command text is declared outside the try
        /// so the error message can include it. With no returned row, for example after a
        /// connection SQLSTATE error inside ExecuteInternal, the result is 0.
        /// </summary>
        private long Insert_IDReturn(string nameSpace, string tableName, params (string column, object value)[] values)
        {
            string insertQuery = "";
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
                {
                    conn.Open();
                    using (NpgsqlCommand cmd = conn.CreateCommand())
                    {
                        insertQuery = CreateINSERTCommand(nameSpace, tableName, true, values);
                        cmd.CommandText = insertQuery;
                        return Execute(cmd, values, ParseBaseType<long>).FirstOrDefault();
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("PostgreSQLStoreManager: Failed to insert with Command: " + insertQuery + ", because " + e.Message, e);
            }
        }

        /// <summary>
        /// Single-column overloads parse with ParseBaseType&lt;T&gt;, so T must equal the column's
        /// runtime type exactly. They all end in the eager Select or in SelectLazy below.
        /// </summary>
        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string column, bool selectLazy = false)
        {
            return this.Select<T>(nameSpace, tableName, column, null, null, selectLazy);
        }

        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string column, string condition,
                                        string orderColumn = null, bool selectLazy = false)
        {
            // Lazy only on request; the default reads everything before returning.
            if (selectLazy)
            {
                return SelectLazy<T>(nameSpace, tableName, new string[] { column }, condition, orderColumn, ParseBaseType<T>);
            }
            return this.Select<T>(nameSpace, tableName, new string[] { column }, condition, orderColumn, ParseBaseType<T>);
        }

        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string[] columns,
                                        Func<NpgsqlDataReader, T> parseFunction, bool selectLazy = false)
        {
            return this.Select<T>(nameSpace, tableName, columns, null, parseFunction, selectLazy);
        }

        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string[] columns, string condition,
                                        Func<NpgsqlDataReader, T> parseFunction, bool selectLazy = false)
        {
            if (selectLazy)
            {
                return SelectLazy<T>(nameSpace, tableName, columns, condition, null, parseFunction);
            }
            return this.Select<T>(nameSpace, tableName, columns, condition, null, parseFunction);
        }

        /// <summary>
        /// Eager form: it runs the query, copies all parsed rows into a list and closes the
        /// connection before returning, so the result can be enumerated any number of times.
        /// </summary>
        private IEnumerable<T> Select<T>(string nameSpace, string tableName, string[] columns, string condition,
                                        string orderColumn, Func<NpgsqlDataReader, T> parseFunction)
        {
            List<T> result = new List<T>();
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = CreateSELECTCommand(nameSpace, tableName, columns, condition, orderColumn);
                    result.AddRange(Execute(cmd, parseFunction));
                }
            }
            return result;
        }

        /// <summary>
        /// Lazy iterator form: nothing runs until enumeration starts. The connection and reader
        /// stay open until the caller finishes or disposes the enumerator, and enumerating twice
        /// runs the query twice.
        /// </summary>
        private IEnumerable<T> SelectLazy<T>(string nameSpace, string tableName, string[] columns, string condition,
                                        string orderColumn, Func<NpgsqlDataReader, T> parseFunction)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = CreateSELECTCommand(nameSpace, tableName, columns, condition, orderColumn);
                    foreach (var entry in Execute(cmd, parseFunction, true))
                    {
                        yield return entry;
                    }
                }
            }
        }

        /// <summary>
        /// The condition is inserted as raw SQL; a null condition deletes every row of the table.
        /// </summary>
        private void DeleteRows(string nameSpace, string tableName, string condition)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = CreateDELETECommand_Rows(nameSpace, tableName, condition);

                    Execute(cmd);
                }
            }
        }

        // Delete rows matching the condition, then check in the same statement
        // whether the table has any rows left. Returns true when the table is
        // empty after the delete.
        private bool DeleteRowsAndCheckEmpty(string nameSpace, string tableName, string condition)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                // The semicolon from CreateDELETECommand_Rows is trimmed because the DELETE is
                // embedded in the WITH clause.
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    // The delete runs in a CTE, so the table count still sees the rows as they
                    // were before the delete. Rows remain only if the table held more rows than
                    // were deleted.
                    cmd.CommandText = $"WITH \"_deleted\" AS ({CreateDELETECommand_Rows(nameSpace, tableName, condition).TrimEnd(';')} RETURNING 1) " +
                                      $"SELECT (SELECT COUNT(*) FROM \"{nameSpace}\".\"{tableName}\") > (SELECT COUNT(*) FROM \"_deleted\");";
                    // For example, with 10 rows of which 4 belong to the record, 10 > 4 is true,
                    // rows remain and false is returned; if all 10 belong to it, 10 > 10 is false
                    // and true is returned. ExecuteScalar bypasses ExecuteInternal, so errors
                    // reach DeleteRecord's catch directly.
                    object result = cmd.ExecuteScalar();
                    return result is bool hasRows && !hasRows;
                }
            }
        }

        /// <summary>
        /// DROP TABLE IF EXISTS, so a missing table is no error; the table's indexes are dropped
        /// with it.
        /// </summary>
        internal void DeleteTable(string nameSpace, string tableName)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = CreateDELETECommand_Table(nameSpace, tableName);

                    Execute(cmd);
                }
            }
        }

        private void Update(string nameSpace, string tableName, string condition, params (string column, object value)[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = CreateUPDATECommand(nameSpace, tableName, condition, values);

                    Execute(cmd, values);
                }
            }
        }

        /// <summary>
        /// The void forms force the iterator with Any(). ExecuteInternal is lazy, so without that
        /// call the statement would never run.
        /// </summary>
        private void Execute(NpgsqlCommand cmd, bool lazy = false)
        {
            Execute(cmd, null, lazy);
        }

        private void Execute(NpgsqlCommand cmd, (string column, object value)[] values, bool lazy = false)
        {
            Execute<object>(cmd, values, null, lazy).Any();
        }

        private IEnumerable<T> Execute<T>(NpgsqlCommand cmd, Func<NpgsqlDataReader, T> parseFunction, bool lazy = false)
        {
            return Execute<T>(cmd, null, parseFunction, lazy);
        }

        /// <summary>
        /// Non-lazy calls copy the rows with ToList, so the command has finished and the reader is
        /// closed before the caller's connection is disposed.
        /// </summary>
        private IEnumerable<T> Execute<T>(NpgsqlCommand cmd, (string column, object value)[] values,
                                        Func<NpgsqlDataReader, T> parseFunction, bool lazy = false)
        {
            if (lazy)
            {
                return ExecuteInternal<T>(cmd, values, parseFunction);
            }
            return ExecuteInternal<T>(cmd, values, parseFunction).ToList();
        }

        private IEnumerable<T> ExecuteInternal<T>(NpgsqlCommand cmd, (string column, object value)[] values,
                                        Func<NpgsqlDataReader, T> parseFunction)
        {
            NpgsqlDataReader reader = null;
            try
            {
                if (values != null)
                {
                    // The index is 1-based to match the @pN names generated by CreateINSERTCommand
                    // and CreateUPDATECommand.
                    for (int valIDX = 1; valIDX <= values.Length; valIDX++)
                    {
                        var val = values[valIDX - 1];
                        // Each value is cast to its runtime type so AddWithValue infers the
                        // matching Npgsql type, and DateTime is bound explicitly as timestamptz. A
                        // Guid or any other unlisted type throws, which is why callers pass Guids
                        // as strings.
                        if (val.value is bool)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (bool)val.value);
                        else if (val.value is long)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (long)val.value);
                        else if (val.value is int)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (int)val.value);
                        else if (val.value is short)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (short)val.value);
                        else if (val.value is sbyte)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (sbyte)val.value);
                        else if (val.value is ulong)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (ulong)val.value);
                        else if (val.value is uint)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (uint)val.value);
                        else if (val.value is ushort)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (ushort)val.value);
                        else if (val.value is byte)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (byte)val.value);
                        else if (val.value is double)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (double)val.value);
                        else if (val.value is float)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (float)val.value);
                        else if (val.value is string)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (string)val.value);
                        else if (val.value is byte[])
                            cmd.Parameters.AddWithValue($"@p{valIDX}", (byte[])val.value);
                        else if (val.value is DateTime)
                            cmd.Parameters.Add($"@p{valIDX}", NpgsqlTypes.NpgsqlDbType.TimestampTz).Value = (DateTime)val.value;
                        else if (val.value == null)
                            cmd.Parameters.AddWithValue($"@p{valIDX}", DBNull.Value);
                        else
                            throw new Exception("unknown type for execute SQL Statement - " + val.value.GetType().Name);
                    }
                }

                if (parseFunction == null)
                {
                    // A connection SQLSTATE is reported and ends the statement without an
                    // exception. Any other error is retried once while CheckConnection succeeds,
                    // and rethrown when the server is unreachable or the retry fails as well.
                    bool tryAgain = false;
                    while (true)
                    {
                        try
                        {
                            cmd.ExecuteNonQuery();
                            break;
                        }
                        catch (NpgsqlException pgex) when (isSQLStateConnectionError(pgex.SqlState))
                        {
                            ConnectionError?.Invoke(this, pgex.Message + ", SQLSTATE: " + pgex.SqlState);
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (!CheckConnection())
                            {
                                ConnectionError?.Invoke(this, ex.Message ?? "");
                            }
                            else if (!tryAgain)
                            {
                                tryAgain = true;
                                continue;
                            }
                            throw;
                        }
                    }
                    // A non-query yields nothing, so the caller's Any() returns false after the
                    // statement has run.
                    yield break;
                }


                // The same policy applies when opening the reader. After a connection SQLSTATE the
                // reader stays null and the caller gets an empty sequence.
                bool tryAgainDataRead = false;
                while (true)
                {
                    try
                    {
                        reader = cmd.ExecuteReader(CommandBehavior.Default);
                        break;
                    }
                    catch (NpgsqlException pgex) when(isSQLStateConnectionError(pgex.SqlState))
                    {
                        ConnectionError?.Invoke(this, pgex.Message + ", SQLSTATE: " + pgex.SqlState);
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (!CheckConnection())
                        {
                            ConnectionError?.Invoke(this, ex.Message ?? "");
                        }
                        else if (!tryAgainDataRead)
                        {
                            tryAgainDataRead = true;
                            if (reader is not null)
                            {
                                reader.Close();
                                reader.DisposeAsync().AsTask().Wait();
                            }
                            continue;
                        }
                        throw;
                    }
                }

                // HasRows guards the loop, so an empty result reads nothing.
                bool data = reader is not null ? reader.HasRows : false;
                while (data)
                {
                    try
                    {
                        // A connection SQLSTATE during Read ends the sequence early and leaves a
                        // partial result; other read errors are not retried.
                        data = reader.Read();
                    }
                    catch (NpgsqlException pgex) when (isSQLStateConnectionError(pgex.SqlState))
                    {
                        ConnectionError?.Invoke(this, pgex.Message + ", SQLSTATE: " + pgex.SqlState);
                        data = false;
                    }
                    catch (Exception ex)
                    {
                        if (!CheckConnection())
                        {
                            ConnectionError?.Invoke(this, ex.Message ?? "");
                        }
                        throw;
                    }
                    if (data)
                    {
                        // Each row is parsed before the next Read, so a parse function may only
                        // read the current row.
                        yield return parseFunction(reader);
                    }
                }
            }
            finally
            {
                // Runs on completion, on an exception, or on early disposal of the enumerator.
                if (reader is not null)
                {
                    reader.Close();
                    reader.DisposeAsync().AsTask().Wait();
                }
                if (cmd is not null)
                {
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads column metadata by selecting at most one row with KeyInfo; the metadata describes
        /// the columns even when the table is empty. An empty namespace or table name, or a
        /// connection SQLSTATE, gives an empty list. A missing table throws once the health check
        /// passes and the single retry has failed too.
        /// </summary>
        private IEnumerable<PostgreSQLDBTableSchemaItem> GetTableSchema(string nameSpace, string table)
        {
            List<PostgreSQLDBTableSchemaItem> schema = new List<PostgreSQLDBTableSchemaItem>();
            if (!string.IsNullOrEmpty(nameSpace) && !string.IsNullOrEmpty(table))
            {
                bool tryAgain = false;
                using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
                {
                    conn.Open();
                    while (true)
                    {
                        // Each attempt gets a new command on the same open connection.
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = $"SELECT * FROM \"{nameSpace}\".\"{table}\" LiMIT 1;";
                        NpgsqlDataReader tbl = null;
                        try
                        {
                            tbl = cmd.ExecuteReader(CommandBehavior.KeyInfo);
                        }
                        catch (NpgsqlException pgex) when (isSQLStateConnectionError(pgex.SqlState))
                        {
                            ConnectionError?.Invoke(this, pgex.Message + ", SQLSTATE: " + pgex.SqlState);
                        }
                        catch (Exception ex)
                        {
                            if (!CheckConnection())
                            {
                                ConnectionError?.Invoke(this, ex.Message ?? "");
                            }
                            else if (!tryAgain)
                            {
                                tryAgain = true;
                                continue;
                            }
                            throw;
                        }
                        if (tbl is not null)
                        {
                            using (tbl)
                            {
                                foreach (var schemaItem in ReadSchema(tbl))
                                {
                                    schema.Add(schemaItem);
                                }
                            }
                        }
                        break;
                    }
                }
            }
            return schema;
        }

        /// <summary>
        /// Maps each result column to a schema item with a PLC type and a PLC byte size. Time and
        /// timestamp types are told apart by precision 3 (short form, 4 bytes) versus any other
        /// value (long form, 8 bytes). For example, numeric with precision 20 becomes ULINT of 8
        /// bytes, numeric with precision 30 becomes UNKNOWN, and bytea of size 16 becomes "ARRAY
        /// [0..15] OF BYTE".
        /// </summary>
        private IEnumerable<PostgreSQLDBTableSchemaItem> ReadSchema(NpgsqlDataReader dr)
        {
            List<PostgreSQLDBTableSchemaItem> tableSchema = new List<PostgreSQLDBTableSchemaItem>();
            System.Collections.ObjectModel.ReadOnlyCollection<Npgsql.Schema.NpgsqlDbColumn> columns = null;
            try
            {
                columns = dr.GetColumnSchema();
            }
            catch(NpgsqlException pgex) when (isSQLStateConnectionError(pgex.SqlState))
            {
                ConnectionError?.Invoke(this, pgex.Message + ", SQLSTATE: " + pgex.SqlState);
                return tableSchema;
            }
            catch (Exception ex)
            {
                if (!CheckConnection())
                {
                    ConnectionError?.Invoke(this, ex.Message ?? "");
                }
                throw;
            }

            if (columns is not null)
            {
                PostgreSQLDBTableSchemaItem tableItem;
                foreach (var column in columns)
                {
                    // NpgsqlDbType.Value throws when Npgsql reports no NpgsqlDbType for the
                    // column.
                    tableItem = new PostgreSQLDBTableSchemaItem() { ColumnName = column.ColumnName, PostgresDBType = column.NpgsqlDbType.Value };
                    if (column.ColumnSize.HasValue)
                        tableItem.Size = column.ColumnSize.Value;
                    if (column.NumericPrecision.HasValue)
                        tableItem.Precision = (short)column.NumericPrecision.Value;
                    if (column.NumericScale.HasValue)
                        tableItem.Scale = (short)column.NumericScale.Value;

                    switch (tableItem.PostgresDBType)
                    {
                        case NpgsqlTypes.NpgsqlDbType.Boolean:
                            tableItem.PLCDataType = "BOOL";
                            tableItem.Size = 1;
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Smallint:
                            tableItem.PLCDataType = "INT";
                            tableItem.Size = 2;
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Integer:
                            tableItem.PLCDataType = "DINT";
                            tableItem.Size = 4;
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Bigint:
                            tableItem.PLCDataType = "LINT";
                            tableItem.Size = 8;
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Real:
                            tableItem.PLCDataType = "REAL";
                            tableItem.Size = 4;
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Double:
                            tableItem.PLCDataType = "LREAL";
                            tableItem.Size = 8;
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Numeric:
                            // Precision up to 20 fits the numeric(20) columns created for ULINT
                            // and LWORD.
                            if (tableItem.Precision <= 20)
                            {
                                tableItem.PLCDataType = "ULINT";
                                tableItem.Size = 8;
                            }
                            else
                            {
                                tableItem.PLCDataType = "UNKNOWN"; //>> Other types in TwinCAT 3 PLC
                            }
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Text:
                            // Text keeps the size the server reports as its length, so a size of
                            // 80 gives STRING(80).
                            tableItem.PLCDataType = $"STRING({tableItem.Size})";
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Timestamp:
                            if (tableItem.Precision == 3)
                            {
                                tableItem.PLCDataType = "DATE_AND_TIME";
                                tableItem.Size = 4;
                            }
                            else
                            {
                                tableItem.PLCDataType = "LDATE_AND_TIME";
                                tableItem.Size = 8;
                            }
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Time:
                            if (tableItem.Precision == 3)
                            {
                                tableItem.PLCDataType = "TIME_OF_DAY";
                                tableItem.Size = 4;
                            }
                            else
                            {
                                tableItem.PLCDataType = "LTIME_OF_DAY";
                                tableItem.Size = 8;
                            }
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Interval:
                            if (tableItem.Precision == 3)
                            {
                                tableItem.PLCDataType = "TIME";
                                tableItem.Size = 4;
                            }
                            else
                            {
                                tableItem.PLCDataType = "LTIME";
                                tableItem.Size = 8;
                            }
                            break;
                        case NpgsqlTypes.NpgsqlDbType.Bytea:
                            tableItem.PLCDataType = $"ARRAY [0..{(tableItem.Size - 1)}] OF BYTE";
                            break;
                        default:
                            tableItem.PLCDataType = "unknown"; //>> Other types in TwinCAT 3 PLC
                            break;
                    }
                    tableSchema.Add(tableItem);
                }
            }
            return tableSchema;
        }

        private string CreateINSERTCommand(string nameSpace, string tableName, bool withIDOutput, params (string column, object value)[] values)
        {
            string insertQuery = $"INSERT INTO \"{nameSpace}\".\"{tableName}\" (";
            string valueQuery = " VALUES (";
            for (int valIDX = 1; valIDX <= values.Length; valIDX++)
            {
                var val = values[valIDX - 1];
                insertQuery += "\"" + val.column + "\"" + ",";
                valueQuery += $"@p{valIDX},";
            }
            insertQuery = insertQuery.TrimEnd(',');
            insertQuery += ") ";
            valueQuery = valueQuery.TrimEnd(',');
            insertQuery += valueQuery;
            if (withIDOutput)
            {
                insertQuery += ") RETURNING \"ID\";";
            }
            else
            {
                insertQuery += ");";
            }
            return insertQuery;
        }

        /// <summary>
        /// Names are quoted unless they already contain a quote or are "*", so expressions pass
        /// through. For example, {"ID", "COUNT(\"ID\")"} gives SELECT "ID",COUNT("ID") FROM
        /// "ns"."t".
        /// </summary>
        private string CreateSELECTCommand(string nameSpace, string tableName, string[] columns, string condition = null, string orderColumn = null)
        {
            string insertQuery = $"SELECT ";
            foreach (var column in columns)
            {
                if (column.Contains("\"") || column == "*")
                    insertQuery += column + ",";
                else
                    insertQuery += "\"" + column + "\"" + ",";
            }
            insertQuery = insertQuery.TrimEnd(',');
            // The condition and the order column follow verbatim; only the order column is quoted.
            insertQuery += $" FROM \"{nameSpace}\".\"{tableName}\"";
            if (condition != null)
            {
                insertQuery += " WHERE " + condition;
            }
            if (orderColumn != null)
            {
                insertQuery += " ORDER BY \"" + orderColumn + "\"";
            }
            insertQuery += ";";
            return insertQuery;
        }

        /// <summary>
        /// With a null condition the statement deletes every row of the table.
        /// </summary>
        private string CreateDELETECommand_Rows(string nameSpace, string tableName, string condition)
        {
            string deleteQuery = $"DELETE FROM \"{nameSpace}\".\"{tableName}\"";
            if (condition != null)
            {
                deleteQuery += " WHERE " + condition;
            }
            deleteQuery += ";";
            return deleteQuery;
        }

        /// <summary>
        /// Used by DeleteTable; IF EXISTS makes a missing table a no-op.
        /// </summary>
        private string CreateDELETECommand_Table(string nameSpace, string tableName)
        {
            return $"DROP TABLE IF EXISTS \"{nameSpace}\".\"{tableName}\"";
        }

        private string CreateUPDATECommand(string nameSpace, string tableName, string condition, params (string column, object value)[] values)
        {
            string updateQuery = $"UPDATE \"{nameSpace}\".\"{tableName}\" SET ";
            for (int valIDX = 1; valIDX <= values.Length; valIDX++)
            {
                var val = values[valIDX - 1];
                updateQuery += $"\"{val.column}\" = @p{valIDX},";
            }
            updateQuery = updateQuery.TrimEnd(',');
            if (condition != null)
            {
                updateQuery += " WHERE " + condition;
            }
            updateQuery += ";";
            return updateQuery;
        }

        // ##########################
        // ### Parsers
        private PostgreSQLDBStorageInfo ParseStorageInfo(NpgsqlDataReader reader)
        {
            // Reads by column name, so the SELECT must include all twelve columns. A NULL Alias
            // reads as empty, NULL SystemSource and LoggerStreamType become empty strings, and an
            // empty SystemIDAlias falls back to the SystemID text. DataSize is stored as bigint
            // and narrowed to uint. A failure is rethrown as a plain Exception carrying the
            // cause's message.
            PostgreSQLDBStorageInfo storageInfo = new PostgreSQLDBStorageInfo();
            try
            {
                storageInfo.ID = (long)reader["ID"];
                storageInfo.Topic = reader["Topic"].ToString();
                storageInfo.SystemID = Guid.Parse(reader["SystemID"].ToString());
                storageInfo.Layout = Guid.Parse(reader["Layout"].ToString());
                storageInfo.Alias = reader["Alias"].ToString();
                storageInfo.SystemIDAlias = reader["SystemIDAlias"].ToString();
                if (string.IsNullOrEmpty(storageInfo.SystemIDAlias))
                {
                    storageInfo.SystemIDAlias = storageInfo.SystemID.ToString();
                }
                storageInfo.SystemSource = (reader["SystemSource"] is not null and not DBNull) ? reader["SystemSource"].ToString() : string.Empty;
                storageInfo.RecordAutoID = (int)reader["RecordAutoID"];
                storageInfo.SymbolInfo = (byte[])reader["SymbolInfo"];
                storageInfo.DataSize = (uint)(long)reader["DataSize"];
                storageInfo.StreamType = (HistoricalRecordingInfo.RecordingStreamType)(int)reader["StreamType"];
                storageInfo.LoggerStreamType = (reader["LoggerStreamType"] is not null and not DBNull) ? reader["LoggerStreamType"].ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from StorageTable" + ex.Message);
            }
            return storageInfo;
        }

        private PostgreSQLDBRecordInfo ParseRecordInfo(NpgsqlDataReader reader)
        {
            // A NULL ColumnMode reads as None, matching the None filter in GetRecords; the ID
            // columns must come back as bigint for the casts to succeed.
            PostgreSQLDBRecordInfo recordInfo = new PostgreSQLDBRecordInfo();
            try
            {
                recordInfo.ID = (long)reader["ID"];
                recordInfo.StorageID = (long)reader["StorageID"];
                recordInfo.TableID = (long)reader["TableID"];
                recordInfo.LocationID = (long)reader["LocationID"];
                recordInfo.Alias = reader["Alias"].ToString();
                recordInfo.CycleTime = (long)reader["CycleTime"];
                recordInfo.StartTimestamp = (long)reader["StartTimestamp"];
                recordInfo.EndTimestamp = (long)reader["EndTimestamp"];
                if (reader["ColumnMode"] is not null and not DBNull)
                {
                    recordInfo.ColumnMode = (PlainDBColumnMode)(int)reader["ColumnMode"];
                }
                else
                {
                    recordInfo.ColumnMode = PlainDBColumnMode.None;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from RecordTable" + ex.Message);
            }
            return recordInfo;
        }

        private PostgreSQLDBDataTableInfo ParseDataTableInfo(NpgsqlDataReader reader)
        {
            // A NULL ColumnMode reads as None, so AddDataTable compares such entries as mode None.
            PostgreSQLDBDataTableInfo tableInfo = new PostgreSQLDBDataTableInfo();
            try
            {
                tableInfo.ID = (long)reader["ID"];
                tableInfo.TableName = reader["TableName"].ToString();
                tableInfo.Layout = Guid.Parse(reader["Layout"].ToString());
                if (reader["ColumnMode"] is not null and not DBNull)
                {
                    tableInfo.ColumnMode = (PlainDBColumnMode)(int)reader["ColumnMode"];
                }
                else
                {
                    tableInfo.ColumnMode = PlainDBColumnMode.None;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from DataTableTable" + ex.Message);
            }
            return tableInfo;
        }

        private LocationInfo ParseLocationInfo(NpgsqlDataReader reader)
        {
            // The coordinates must come back as double precision for the casts; the argument order
            // is ID, address, latitude, longitude.
            try
            {
                return new LocationInfo((long)reader["ID"], reader["Address"].ToString(), (double)reader["Latitude"], (double)reader["Longitude"]);
            }
            catch (Exception ex)
            {
                throw new Exception("Error parsing data from LocationTable" + ex.Message);
            }
        }

        private T ParseBaseType<T>(NpgsqlDataReader reader)
        {
            // Returns column 0 only when its runtime type equals T exactly. For example,
            // COUNT(...) is bigint and needs T = long; int would throw. A DBNull value throws
            // unless T is DBNull itself, which returns default.
            var readerType = reader[0].GetType();
            var type = typeof(T);
            if (readerType == type)
                return (T)reader[0];
            else if (type == typeof(DBNull))
                return default(T);
            throw new Exception($"unknown type for execute SQL Statement ({readerType.Name} <> {type.Name})");
        }

        private object[] ParseDataObjectArray(NpgsqlDataReader reader)
        {
            // Copies every field of the current row in select order, DBNull included.
            object[] result = new object[reader.FieldCount];
            for (int n = 0; n < result.Length; n++)
            {
                result[n] = reader[n];
            }
            return result;
        }

        // ##########################
        // ### Historical Properties
        
        public void SetHistoricalPropertiesOfRecording(long recordingID, TcIoTAlySP_PropertyObject recordingProperties, List<TcIoTAlySP_SymbolPropertyObject> symbolProperties)
        {
            // Merges properties into the recording's rows: each attribute or label is deleted and
            // then reinserted, which replaces a previous value without a primary-key conflict and
            // leaves entries not mentioned in place. Recording-level rows carry an empty
            // SymbolName, and the delete also matches NULL. Each delete and insert is a separate
            // statement on its own connection, so a failure midway leaves the earlier pairs
            // applied.
            if (recordingProperties?.Attributes != null)
            {
                foreach (var attr in recordingProperties.Attributes)
                {
                    DeleteRows(Namespace, RecordingAttributesTable, $"\"RecordingID\"={recordingID} AND \"Key\"='{EscapeLiteral(attr.Key)}' AND (\"SymbolName\" IS NULL OR \"SymbolName\"='')");
                    Insert(Namespace, RecordingAttributesTable,
                           ("RecordingID", recordingID), ("Key", attr.Key), ("Value", attr.Value), ("SymbolName", string.Empty));
                }
            }
            if (recordingProperties?.Labels != null)
            {
                foreach (var label in recordingProperties.Labels)
                {
                    DeleteRows(Namespace, RecordingLabelsTable, $"\"RecordingID\"={recordingID} AND \"Label\"='{EscapeLiteral(label)}' AND (\"SymbolName\" IS NULL OR \"SymbolName\"='')");
                    Insert(Namespace, RecordingLabelsTable,
                           ("RecordingID", recordingID), ("Label", label), ("SymbolName", string.Empty));
                }
            }
            if (symbolProperties != null)
            {
                foreach (var symProp in symbolProperties)
                {
                    // DisplayName is always deleted and reinserted only when it is non-empty, so
                    // an empty DisplayName removes the stored one.
                    DeleteRows(Namespace, RecordingAttributesTable, $"\"RecordingID\"={recordingID} AND \"Key\"='DisplayName' AND \"SymbolName\"='{EscapeLiteral(symProp.SymbolName)}'");
                    if (!string.IsNullOrEmpty(symProp.DisplayName))
                    {
                        Insert(Namespace, RecordingAttributesTable,
                               ("RecordingID", recordingID), ("Key", "DisplayName"), ("Value", symProp.DisplayName), ("SymbolName", symProp.SymbolName));
                    }
                    if (symProp.Attributes != null)
                    {
                        foreach (var attr in symProp.Attributes)
                        {
                            // Symbol-level attributes are keyed by symbol name, so the same key
                            // can hold different values per symbol.
                            DeleteRows(Namespace, RecordingAttributesTable, $"\"RecordingID\"={recordingID} AND \"Key\"='{EscapeLiteral(attr.Key)}' AND \"SymbolName\"='{EscapeLiteral(symProp.SymbolName)}'");
                            Insert(Namespace, RecordingAttributesTable,
                                   ("RecordingID", recordingID), ("Key", attr.Key), ("Value", attr.Value), ("SymbolName", symProp.SymbolName));
                        }
                    }
                    if (symProp.Labels != null)
                    {
                        foreach (var label in symProp.Labels)
                        {
                            DeleteRows(Namespace, RecordingLabelsTable, $"\"RecordingID\"={recordingID} AND \"Label\"='{EscapeLiteral(label)}' AND \"SymbolName\"='{EscapeLiteral(symProp.SymbolName)}'");
                            Insert(Namespace, RecordingLabelsTable,
                                   ("RecordingID", recordingID), ("Label", label), ("SymbolName", symProp.SymbolName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes all recording-level and symbol-level attributes and labels. DeleteStorage calls
        /// it with the storage ID.
        /// </summary>
        public void ResetHistoricalPropertiesOfRecording(long recordingID)
        {
            DeleteRows(Namespace, RecordingAttributesTable, $"\"RecordingID\"={recordingID}");
            DeleteRows(Namespace, RecordingLabelsTable, $"\"RecordingID\"={recordingID}");
        }

        /// <summary>
        /// Merges record-level attributes and labels per key or label, with delete-then-insert as
        /// for recordings; entries not mentioned stay.
        /// </summary>
        public void SetHistoricalPropertiesOfRecord(long recordID, TcIoTAlySP_PropertyObject recordProperties)
        {
            if (recordProperties?.Attributes != null)
            {
                foreach (var attr in recordProperties.Attributes)
                {
                    DeleteRows(Namespace, RecordAttributesTable, $"\"RecordID\"={recordID} AND \"Key\"='{EscapeLiteral(attr.Key)}'");
                    Insert(Namespace, RecordAttributesTable,
                           ("RecordID", recordID), ("Key", attr.Key), ("Value", attr.Value));
                }
            }
            if (recordProperties?.Labels != null)
            {
                foreach (var label in recordProperties.Labels)
                {
                    DeleteRows(Namespace, RecordLabelsTable, $"\"RecordID\"={recordID} AND \"Label\"='{EscapeLiteral(label)}'");
                    Insert(Namespace, RecordLabelsTable,
                           ("RecordID", recordID), ("Label", label));
                }
            }
        }

        /// <summary>
        /// Called by DeleteRecord_ManagementEntry before the Record row itself is deleted.
        /// </summary>
        public void ResetHistoricalPropertiesOfRecord(long recordID)
        {
            DeleteRows(Namespace, RecordAttributesTable, $"\"RecordID\"={recordID}");
            DeleteRows(Namespace, RecordLabelsTable, $"\"RecordID\"={recordID}");
        }

        /// <summary>
        /// Returns only recording-level entries, those with an empty or NULL SymbolName; symbol
        /// entries are read by GetHistoricalSymbolPropertiesOfRecording. A NULL Value reads back as
        /// an empty string because DBNull.ToString() returns an empty string, and empty labels are
        /// dropped.
        /// </summary>
        public TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecording(long recordingID)
        {
            TcIoTAlySP_PropertyObject recordingProperties = new TcIoTAlySP_PropertyObject()
            {
                Attributes = new List<TcIoTAlySP_AttributeObject>(),
                Labels = new List<string>()
            };

            var attrbs = Select(Namespace, RecordingAttributesTable, new string[] { "Key", "Value", "SymbolName" }, condition: $"\"RecordingID\"={recordingID}", (reader) =>
            {
                return (
                    reader["Key"]?.ToString(),
                    reader["Value"]?.ToString(),
                    reader["SymbolName"]?.ToString()
                );
            });
            foreach (var attr in attrbs)
            {
                if (string.IsNullOrEmpty(attr.Item3))
                {
                    recordingProperties.Attributes.Add(new TcIoTAlySP_AttributeObject() { Key = attr.Item1, Value = attr.Item2 });
                }
            }

            var labels = Select(Namespace, RecordingLabelsTable, new string[] { "Label", "SymbolName" }, condition: $"\"RecordingID\"={recordingID}", (reader) =>
            {
                return (
                    reader["Label"]?.ToString(),
                    reader["SymbolName"]?.ToString()
                );
            });
            foreach (var label in labels)
            {
                if (string.IsNullOrEmpty(label.Item2))
                {
                    if (!string.IsNullOrEmpty(label.Item1))
                        recordingProperties.Labels.Add(label.Item1);
                }
            }

            return recordingProperties;
        }

        /// <summary>
        /// Groups symbol-level rows by symbol name, ignoring case, so "Sym" and "sym" merge into
        /// one object named after the first row seen. The "DisplayName" key is moved into
        /// DisplayName and not listed among the attributes. A symbol appears even when it has only
        /// labels, only attributes or only a display name.
        /// </summary>
        public List<TcIoTAlySP_SymbolPropertyObject> GetHistoricalSymbolPropertiesOfRecording(long recordingID)
        {
            Dictionary<string, TcIoTAlySP_SymbolPropertyObject> symbolPropsDict = new Dictionary<string, TcIoTAlySP_SymbolPropertyObject>(StringComparer.OrdinalIgnoreCase);

            var attrbs = Select(Namespace, RecordingAttributesTable, new string[] { "Key", "Value", "SymbolName" }, condition: $"\"RecordingID\"={recordingID}", (reader) =>
            {
                return (
                    reader["Key"]?.ToString(),
                    reader["Value"]?.ToString(),
                    reader["SymbolName"]?.ToString()
                );
            });

            foreach (var attr in attrbs)
            {
                var sName = attr.Item3;
                if (!string.IsNullOrEmpty(sName))
                {
                    if (!symbolPropsDict.TryGetValue(sName, out var symProp))
                    {
                        symProp = new TcIoTAlySP_SymbolPropertyObject()
                        {
                            SymbolName = sName,
                            Attributes = new List<TcIoTAlySP_AttributeObject>(),
                            Labels = new List<string>()
                        };
                        symbolPropsDict[sName] = symProp;
                    }

                    var key = attr.Item1;
                    var val = attr.Item2;

                    // A DisplayName row with a NULL Value reads as an empty string here.
                    if (key == "DisplayName")
                    {
                        symProp.DisplayName = val;
                    }
                    else
                    {
                        symProp.Attributes.Add(new TcIoTAlySP_AttributeObject() { Key = key, Value = val });
                    }
                }
            }

            var labels = Select(Namespace, RecordingLabelsTable, new string[] { "Label", "SymbolName" }, condition: $"\"RecordingID\"={recordingID}", (reader) =>
            {
                return (
                    reader["Label"]?.ToString(),
                    reader["SymbolName"]?.ToString()
                );
            });

            foreach (var label in labels)
            {
                var sName = label.Item2;
                if (!string.IsNullOrEmpty(sName))
                {
                    if (!symbolPropsDict.TryGetValue(sName, out var symProp))
                    {
                        symProp = new TcIoTAlySP_SymbolPropertyObject()
                        {
                            SymbolName = sName,
                            Attributes = new List<TcIoTAlySP_AttributeObject>(),
                            Labels = new List<string>()
                        };
                        symbolPropsDict[sName] = symProp;
                    }

                    if (!string.IsNullOrEmpty(label.Item1))
                    {
                        symProp.Labels.Add(label.Item1);
                    }
                }
            }

            return symbolPropsDict.Values.ToList();
        }

        /// <summary>
        /// Returns every attribute of the record, with NULL values read as empty strings, and every
        /// non-empty label.
        /// </summary>
        public TcIoTAlySP_PropertyObject GetHistoricalPropertiesOfRecord(long recordID)
        {
            TcIoTAlySP_PropertyObject recordProperties = new TcIoTAlySP_PropertyObject()
            {
                Attributes = new List<TcIoTAlySP_AttributeObject>(),
                Labels = new List<string>()
            };
            
            var attrbs = Select(Namespace, RecordAttributesTable, new string[] { "Key", "Value" }, condition: $"\"RecordID\"={recordID}", (reader) =>
            {
                return (reader["Key"]?.ToString(), reader["Value"]?.ToString());
            });

            foreach (var attr in attrbs)
            {
                recordProperties.Attributes.Add(new TcIoTAlySP_AttributeObject() { Key = attr.Item1, Value = attr.Item2 });
            }

            foreach (var label in Select<string>(Namespace, RecordLabelsTable, "Label", condition: $"\"RecordID\"={recordID}"))
            {
                if (!string.IsNullOrEmpty(label))
                    recordProperties.Labels.Add(label);
            }

            return recordProperties;
        }

        /// <summary>
        /// Merges per key: each non-empty key is replaced and other stored keys remain. A null
        /// dictionary does nothing, and a null value is stored as SQL NULL.
        /// </summary>
        public void SetLoggerPropertiesOfRecord(long recordID, Dictionary<string, string> loggerProperties)
        {
            if (loggerProperties == null)
                return;

            foreach (var prop in loggerProperties)
            {
                if (string.IsNullOrEmpty(prop.Key))
                    continue;

                DeleteRows(Namespace, RecordLoggerPropertiesTable, $"\"RecordID\"={recordID} AND \"Key\"='{EscapeLiteral(prop.Key)}'");
                Insert(Namespace, RecordLoggerPropertiesTable,
                       ("RecordID", recordID), ("Key", prop.Key), ("Value", prop.Value));
            }
        }

        /// <summary>
        /// A later row with the same key overwrites an earlier one, and NULL values read back as
        /// empty strings.
        /// </summary>
        public Dictionary<string, string> GetLoggerPropertiesOfRecord(long recordID)
        {
            Dictionary<string, string> loggerProperties = new Dictionary<string, string>();

            var props = Select(Namespace, RecordLoggerPropertiesTable, new string[] { "Key", "Value" }, condition: $"\"RecordID\"={recordID}", (reader) =>
            {
                return (reader["Key"]?.ToString(), reader["Value"]?.ToString());
            });

            foreach (var prop in props)
            {
                if (!string.IsNullOrEmpty(prop.Item1))
                    loggerProperties[prop.Item1] = prop.Item2;
            }

            return loggerProperties;
        }

        /// <summary>
        /// Called by DeleteRecord_ManagementEntry before the Record row is deleted.
        /// </summary>
        public void ResetLoggerPropertiesOfRecord(long recordID)
        {
            DeleteRows(Namespace, RecordLoggerPropertiesTable, $"\"RecordID\"={recordID}");
        }

        /// <summary>
        /// Same per-key merge as the logger properties, on the stream properties table.
        /// </summary>
        public void SetStreamPropertiesOfRecord(long recordID, Dictionary<string, string> streamProperties)
        {
            if (streamProperties == null)
                return;

            foreach (var prop in streamProperties)
            {
                if (string.IsNullOrEmpty(prop.Key))
                    continue;

                DeleteRows(Namespace, RecordStreamPropertiesTable, $"\"RecordID\"={recordID} AND \"Key\"='{EscapeLiteral(prop.Key)}'");
                Insert(Namespace, RecordStreamPropertiesTable,
                       ("RecordID", recordID), ("Key", prop.Key), ("Value", prop.Value));
            }
        }

        /// <summary>
        /// Same reading rules as GetLoggerPropertiesOfRecord: NULL values come back as empty
        /// strings.
        /// </summary>
        public Dictionary<string, string> GetStreamPropertiesOfRecord(long recordID)
        {
            Dictionary<string, string> streamProperties = new Dictionary<string, string>();

            var props = Select(Namespace, RecordStreamPropertiesTable, new string[] { "Key", "Value" }, condition: $"\"RecordID\"={recordID}", (reader) =>
            {
                return (reader["Key"]?.ToString(), reader["Value"]?.ToString());
            });

            foreach (var prop in props)
            {
                if (!string.IsNullOrEmpty(prop.Item1))
                    streamProperties[prop.Item1] = prop.Item2;
            }

            return streamProperties;
        }

        public void ResetStreamPropertiesOfRecord(long recordID)
        {
            DeleteRows(Namespace, RecordStreamPropertiesTable, $"\"RecordID\"={recordID}");
        }

        /// <summary>
        /// Replaces the whole set: all device properties of the storage are deleted first, even
        /// when the dictionary is null, and then each non-empty key is inserted.
        /// </summary>
        public void SetDevicePropertiesOfRecording(long storageID, Dictionary<string, string> deviceProperties)
        {
            ResetDevicePropertiesOfRecording(storageID);

            if (deviceProperties == null)
                return;

            foreach (var prop in deviceProperties)
            {
                if (string.IsNullOrEmpty(prop.Key))
                    continue;

                Insert(Namespace, StorageDevicePropertiesTable,
                       ("StorageID", storageID), ("Key", prop.Key), ("Value", prop.Value));
            }
        }

        /// <summary>
        /// Reads the stored set back as a dictionary; empty keys are skipped and NULL values read
        /// as empty strings.
        /// </summary>
        public Dictionary<string, string> GetDevicePropertiesOfRecording(long storageID)
        {
            Dictionary<string, string> deviceProperties = new Dictionary<string, string>();

            var props = Select(Namespace, StorageDevicePropertiesTable, new string[] { "Key", "Value" }, condition: $"\"StorageID\"={storageID}", (reader) =>
            {
                return (reader["Key"]?.ToString(), reader["Value"]?.ToString());
            });

            foreach (var prop in props)
            {
                if (!string.IsNullOrEmpty(prop.Item1))
                    deviceProperties[prop.Item1] = prop.Item2;
            }

            return deviceProperties;
        }

        /// <summary>
        /// Also called by DeleteStorage before the Storage row is deleted.
        /// </summary>
        public void ResetDevicePropertiesOfRecording(long storageID)
        {
            DeleteRows(Namespace, StorageDevicePropertiesTable, $"\"StorageID\"={storageID}");
        }
    }
}
