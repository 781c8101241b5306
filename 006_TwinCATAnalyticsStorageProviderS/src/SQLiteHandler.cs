/*
 * Wraps one SQLite database file and builds parameterized INSERT, UPDATE, DELETE and SELECT
 * statements from lists of (column, supportedTypes, value) tuples. Every statement runs through
 * Execute, ExecuteWithReturn or ExecuteWithReturn_Skalar, and each of these opens its own
 * connection while holding one shared per-instance lock. Before binding, each value passes through
 * ParameterValue, which turns it into the .NET type its supportedTypes tag names. Connect creates
 * the folder and then calls the virtual CreateInitialTables or CheckTables, so derived stores set
 * up their schema there and call Connect before other operations.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Storage.SQLiteHandling
{
    public class SQLiteHandler
    {
        /// <summary>
        /// Guards every database call of this instance. It does not cover other instances or
        /// processes using the same file, which is why the busy retries below are still needed.
        /// </summary>
        private readonly object sqliteLock = new object();

        public SQLiteHandler(string storename, string dBPath)
        {
            DBPath = dBPath;
            StoreName = storename + ".db";

            // Example: storename "store" gives StoreName "store.db" and a connection string of
            // "Data Source=" plus Path.Combine(dBPath, "store.db") plus ";".
            Connectionstring = "Data Source=" + Path.Combine(DBPath, StoreName) + ";";
        }

        public string Connectionstring { get; }

        public string DBPath { get; }

        public string StoreName { get; }

        /// <summary>
        /// Any exception from the path check, for example from an invalid path, is reported as "not
        /// existing".
        /// </summary>
        public bool DatabaseExists
        {
            get
            {
                try
                {
                    return File.Exists(Path.Combine(DBPath, StoreName));
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Takes the schema branch from whether the file exists before anything opens it, because
        /// opening a connection creates the file.
        /// </summary>
        public virtual void Connect()
        {
            try
            {
                if (!Directory.Exists(DBPath))
                {
                    Directory.CreateDirectory(DBPath);
                }
                if (!DatabaseExists)
                {
                    CreateInitialTables();
                }
                else
                {
                    CheckTables();
                }
            }
            catch (Exception ex)
            {
                // Only the inner message is carried over; the original exception type and stack
                // trace are dropped.
                throw new Exception("Error while Connection to SQLite DB: " + ex.Message);
            }
        }

        /// <summary>
        /// Nothing to release here, since every operation opens and disposes its own connection.
        /// </summary>
        public virtual void Disconnect()
        {
        }

        /// <summary>
        /// Columns are raw SQL definitions joined with ", ", e.g. ("log", "id INTEGER PRIMARY KEY",
        /// "text TEXT") gives CREATE TABLE IF NOT EXISTS log (id INTEGER PRIMARY KEY, text TEXT).
        /// An existing table is left as it is.
        /// </summary>
        protected void CreateTable(string table, params string[] columns)
        {
            _ = Execute($"CREATE TABLE IF NOT EXISTS {table} ({string.Join(", ", columns)})");
        }

        protected virtual void CreateInitialTables()
        {
        }

        protected virtual void CheckTables()
        {
        }

        protected long Insert(string tableName, List<(string columnName, supportedTypes type, object value)> values)
        {
            string sqlCMD = "INSERT INTO " + tableName + " (";
            string parameters = ") VALUES (";
            List<(string paraName, supportedTypes type, object value)> p = new();
            for (int c = 1; c < values.Count() + 1; c++)
            {
                sqlCMD += values[c - 1].columnName + ",";
                parameters += $"@p{c},";
                p.Add(($"@p{c}", values[c - 1].type, ParameterValue(values[c - 1].type, values[c - 1].value)));
            }
            // Both trims remove the trailing comma the loop leaves after the last column and the
            // last parameter.
            parameters = parameters.Substring(0, parameters.Length - 1);
            sqlCMD = sqlCMD.Substring(0, sqlCMD.Length - 1);
            sqlCMD += parameters;
            sqlCMD += ") RETURNING rowid";

            long dbRowId = ExecuteWithReturn_Skalar(sqlCMD, p.ToArray());

            // A null scalar becomes 0 in ExecuteWithReturn_Skalar, so a statement that returns no
            // rowid ends up here.
            if (dbRowId < 1)
            {
                throw new Exception("No rows inserted");
            }

            return dbRowId;
        }

        /// <summary>
        /// At least one set value and one where value are needed; with an empty list, Substring
        /// gets a negative length and throws.
        /// </summary>
        protected void Update(string tableName, List<(string columnName, supportedTypes type, object value)> setValues, params (string columnName, supportedTypes type, object value)[] whereValues)
        {
            string setCmd = "";
            string whereCmd = "";

            List<(string parameterName, supportedTypes type, object value)> valueList = new();

            // One counter runs through both loops, so where parameters continue after the set
            // parameters. Example: set a and b, where id gives "a = @p1, b = @p2" and "id = @p3".
            int c = 1;
            for (int i = 1; i < setValues.Count() + 1; i++)
            {
                setCmd += $"{setValues[i - 1].columnName} = " + $"@p{c}, ";
                valueList.Add(($"@p{c}", setValues[i - 1].type, ParameterValue(setValues[i - 1].type, setValues[i - 1].value)));
                c++;
            }
            setCmd = setCmd.Substring(0, setCmd.Length - 2);

            for (int i = 1; i < whereValues.Count() + 1; i++)
            {
                whereCmd += $"{whereValues[i - 1].columnName} = @p{c} AND ";
                valueList.Add(($"@p{c}", whereValues[i - 1].type, ParameterValue(whereValues[i - 1].type, whereValues[i - 1].value)));
                c++;
            }

            // Removing four characters from the trailing " AND " leaves one harmless space before
            // the statement ends.
            whereCmd = whereCmd.Substring(0, whereCmd.Length - 4);

            Update($"UPDATE {tableName} SET {setCmd} WHERE {whereCmd}", valueList.ToArray());
        }

        /// <summary>
        /// Treats zero affected rows as failure. It runs the statement up to three times, 100 ms
        /// apart, and then throws with the SQL text and every parameter name and value.
        /// </summary>
        protected void Update(string sql, params (string name, supportedTypes type, object value)[] parameter)
        {
            const int MAX_RETRIES = 3;

            int retryCount = 0;
            int rows = 0;

            // Each attempt goes through Execute, which has its own busy-lock retries, so these
            // retries only cover the case where no row matched.
            while (retryCount < MAX_RETRIES)
            {
                rows = Execute(sql, parameter);
                if (rows > 0)
                {
                    break;
                }

                retryCount++;
                Task.Delay(100).Wait();
            }

            if (rows < 1)
            {
                string paraString = "";
                foreach ((string name, supportedTypes type, object value) p in parameter)
                {
                    paraString += $"{p.name}:{p.value}; ";
                }

                throw new Exception("No rows updated: " + sql + " ; " + paraString);
            }
        }

        protected int Select_Int32(string sql)
        {
            return Select_Int32(sql, 0, null);
        }

        /// <summary>
        /// Narrows the Int64 result with a plain cast; 0 also stands for "no row" or "not an
        /// integer".
        /// </summary>
        protected int Select_Int32(string sql, int column, params (string name, supportedTypes type, object value)[] parameter)
        {
            return (int)Select_Int64(sql, column, parameter);
        }

        protected long Select_Int64(string sql)
        {
            return Select_Int64(sql, 0, null);
        }

        protected long Select_Int64(string sql, int column, params (string name, supportedTypes type, object value)[] parameter)
        {
            // With returnCols null and a column index, each row holds only the value at that
            // index. FirstOrDefault reads just the first row and then disposes the reader, which
            // releases the lock.
            Dictionary<string, object> result = ExecuteWithReturn((sql, parameter), null, column).FirstOrDefault();
            if (result != null && result.Values.Count > 0)
            {
                object value = result.Values.ElementAt(0);
                // Only integer cells are returned. NULL (DBNull), text or real values fall through
                // to 0.
                if (value is int)
                {
                    return (int)value;
                }
                if (value is long)
                {
                    return (long)value;
                }
            }

            return 0;
        }

        protected string Select_String(string sql)
        {
            return Select_String(sql, 0, null);
        }

        /// <summary>
        /// Returns null when there is no row. A NULL cell arrives as DBNull, whose string form is
        /// empty.
        /// </summary>
        protected string Select_String(string sql, int column, params (string name, supportedTypes type, object value)[] parameter)
        {
            Dictionary<string, object> result = ExecuteWithReturn((sql, parameter), null, column).FirstOrDefault();

            if (result != null && result.Values.Count > 0)
            {
                object value = result.Values.ElementAt(0);
                return value is string str ? str : value?.ToString();
            }

            return null;
        }

        /// <summary>
        /// Lazy: the query runs, and the lock is held, only while the caller enumerates. The lock
        /// and connection stay taken until the enumeration ends or is disposed.
        /// </summary>
        protected IEnumerable<T> SelectAllRows_Condition<T>(string tablename, string[] cols, Func<Dictionary<string, object>, T> parseFunction, string orderByColumn = null, bool orderAsc = false, params (string columnName, supportedTypes type, object value)[] whereValues)
        {
            (string sql, (string name, supportedTypes type, object value)[] p) = createSQLSelect(tablename, cols, orderByColumn, orderAsc, 0, whereValues);

            // parseFunction is called for every row while the reader is open and sqliteLock is
            // held.
            foreach (Dictionary<string, object> s in ExecuteWithReturn((sql, p), cols))
            {
                yield return parseFunction(s);
            }
        }

        /// <summary>
        /// The SQL is run as given and no parameters are bound; passing an empty cols array returns
        /// every result column by name.
        /// </summary>
        protected IEnumerable<T> SelectAllRows_SQLCmd<T>(string sql, string[] cols, Func<Dictionary<string, object>, T> parseFunction)
        {
            foreach (Dictionary<string, object> s in ExecuteWithReturn((sql, null), cols))
            {
                yield return parseFunction(s);
            }
        }

        /// <summary>
        /// Returns default(T) when no row matches; stopping after the first row disposes the
        /// enumerator and frees the lock.
        /// </summary>
        protected T SelectFirst_Condition<T>(string tablename, string[] cols, Func<Dictionary<string, object>, T> parseFunction, string orderByColumn = null, bool orderAsc = false, params (string columnName, supportedTypes type, object value)[] whereValues)
        {
            return SelectAllRows_Condition(tablename, cols, parseFunction, orderByColumn, orderAsc, whereValues).FirstOrDefault();
        }

        protected T SelectFirst_SQLCmd<T>(string sql, string[] cols, Func<Dictionary<string, object>, T> parseFunction)
        {
            return SelectAllRows_SQLCmd(sql, cols, parseFunction).FirstOrDefault();
        }

        /// <summary>
        /// Finding no matching rows is not an error here, unlike Update. The where list must not be
        /// empty, for the same Substring reason as in Update.
        /// </summary>
        protected void Delete(string tablename, List<(string columnName, supportedTypes type, object value)> whereValues)
        {
            string whereCmd = "";

            List<(string parameterName, supportedTypes type, object value)> valueList = new();

            for (int i = 1; i < whereValues.Count() + 1; i++)
            {
                whereCmd += $"{whereValues[i - 1].columnName} = @p{i} AND ";
                valueList.Add(($"@p{i}", whereValues[i - 1].type, ParameterValue(whereValues[i - 1].type, whereValues[i - 1].value)));
            }

            whereCmd = whereCmd.Substring(0, whereCmd.Length - 4);

            _ = Execute("DELETE FROM " + tablename + " WHERE " + whereCmd, valueList.ToArray());
        }

        /// <summary>
        /// IF EXISTS makes dropping a missing table a no-op.
        /// </summary>
        protected void DropTable(string tableName)
        {
            _ = Execute("DROP TABLE IF EXISTS " + tableName);
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery. Every failure, including lock
        /// exhaustion, is rethrown as a plain Exception that carries the SQL text.
        /// </summary>
        protected int Execute(string sql, params (string name, supportedTypes type, object value)[] parameters)
        {
            int result;
            // The lock stays held during the 250 ms waits below, so other callers on this instance
            // block until the statement finishes.
            lock (this.sqliteLock)
            {
                try
                {
                    using SqliteConnection connection = new(Connectionstring);
                    connection.Open();
                    using SqliteCommand command = connection.CreateCommand();

                    command.CommandText = sql;
                    if (parameters != null)
                    {
                        foreach ((string name, supportedTypes type, object value) p in parameters)
                        {
                            // Values that were already converted by the statement builders come
                            // out unchanged, because they already have the target type.
                            _ = command.Parameters.AddWithValue(p.name ?? "", ParameterValue(p.type, p.value));
                        }
                    }

                    // SQLite error code 5 is SQLITE_BUSY. Five retries allow up to six attempts,
                    // with at most 1.25 s spent waiting before the exception is thrown.
                    const int MaxRetries = 5;
                    int retryCount = 0;

                    while (true)
                    {
                        try
                        {
                            result = command.ExecuteNonQuery();
                            break;
                        }
                        catch(SqliteException ex) when (ex.SqliteErrorCode == 5)
                        {
                            if (retryCount < MaxRetries)
                            {
                                // Die Datenbank ist gesperrt, warte etwas und versuche es erneut
                                System.Threading.Tasks.Task.Delay(250).Wait();
                                retryCount++;
                                ASP_Logging.LogServerDebug($"SQLite-DB is locked, cannot Execute SQL-Statement. Trying to retry: {retryCount}/{MaxRetries}", "");
                                continue;
                            }
                            else
                            {
                                // Die maximale Anzahl von Wiederholungsversuchen wurde erreicht
                                throw new Exception($"Cannot execute sql statement '{sql}', because the database is still locked after {MaxRetries} retries.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"error while execute sql statement with insert: SQL-Statement: {sql} _ex-Message: {ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        ///  Input like { "Columnname1", dataobject },{ "Columnname2", dataobject } and return
        ///  every row like dictionary with columnname, data
        /// </summary>
        private IEnumerable<Dictionary<string, object>> ExecuteWithReturn((string sql, (string name, supportedTypes type, object value)[]) input, string[] returnCols, int column = -1)
        {
            (string sql,
                (string name, supportedTypes type, object value)[] parameters) = input;

            // The lock sits inside an iterator, so it is taken on the first MoveNext and released
            // when enumeration finishes or is disposed.
            lock (sqliteLock)
            {
                using SqliteConnection connection = new(Connectionstring);
                connection.Open();

                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                // Unlike Execute, this path has no busy retry and no exception wrapping;
                // SqliteException reaches the caller directly.
                if (parameters != null)
                {
                    foreach ((string name, supportedTypes type, object value) p in parameters)
                    {
                        _ = command.Parameters.AddWithValue(p.name ?? "", ParameterValue(p.type, p.value));
                    }
                }

                using SqliteDataReader reader = command.ExecuteReader();

                while (reader.Read())
                {
                    Dictionary<string, object> row = new();

                    // With returnCols null, no named columns are collected. Only the column-index
                    // form below carries data then.
                    if (returnCols != null)
                    {
                        // No column named: every column of the result (the PRAGMA_TABLE_INFO
                        // lookups of the store managers read "name" so).
                        foreach (string col in returnCols.Length > 0 ? returnCols : Enumerable.Range(0, reader.FieldCount).Select(reader.GetName))
                        {
                            row.Add(col, reader[col]);
                        }
                    }

                    // This row is finished, return the data and ready for the next row
                    if (column > -1)
                    {
                        // With a column index, the named-column row built above is discarded and
                        // the single value is keyed by the index as text, e.g. "0".
                        yield return new Dictionary<string, object>() { { column.ToString(), reader[column] } };
                    }
                    else
                    {
                        yield return row;
                    }
                }

                // Reached only when every row has been read; an early stop ends the enumeration
                // through disposal instead.
                reader.Close();
            }
        }

        /// <summary>
        /// Returns the first column of the first row as a long. The unboxing cast needs the scalar
        /// to be a boxed long, as SQLite integers such as rowid are, and a null result gives 0.
        /// </summary>
        private long ExecuteWithReturn_Skalar(string sql, params (string name, supportedTypes type, object value)[] parameters)
        {
            long result;
            lock (this.sqliteLock)
            {
                try
                {
                    using SqliteConnection connection = new(Connectionstring);
                    connection.Open();
                    using SqliteCommand command = connection.CreateCommand();

                    command.CommandText = sql;
                    if (parameters != null)
                    {
                        foreach ((string name, supportedTypes type, object value) p in parameters)
                        {
                            _ = command.Parameters.AddWithValue(p.name ?? "", ParameterValue(p.type, p.value));
                        }
                    }

                    // Same SQLITE_BUSY handling as in Execute: up to six attempts, 250 ms apart,
                    // with the lock held.
                    const int MaxRetries = 5;
                    int retryCount = 0;

                    while (true)
                    {
                        try
                        {
                            object skalarValue = command.ExecuteScalar();
                            result = skalarValue != null ? (long)skalarValue : 0;
                            break;
                        }
                        catch (SqliteException ex) when (ex.SqliteErrorCode == 5)
                        {
                            if (retryCount < MaxRetries)
                            {
                                // Die Datenbank ist gesperrt, warte etwas und versuche es erneut
                                System.Threading.Tasks.Task.Delay(250).Wait();
                                retryCount++;
                                ASP_Logging.LogServerDebug($"SQLite-DB is locked, cannot Execute SQL-Statement. Trying to retry: {retryCount}/{MaxRetries}", "");
                                continue;
                            }
                            else
                            {
                                // Die maximale Anzahl von Wiederholungsversuchen wurde erreicht
                                throw new Exception($"Cannot execute sql statement '{sql}', because the database is still locked after {MaxRetries} retries.");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"error while execute sql statement with insert: SQL-Statement: {sql} _ex-Message: {ex.Message}");
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the first entry of a row dictionary and unboxes it as long. An empty dictionary
        /// yields a null value, so the cast fails and is rethrown with the parse message.
        /// </summary>
        protected long ParseLong(Dictionary<string, object> valuedic)
        {
            try
            {
                KeyValuePair<string, object> val = valuedic.FirstOrDefault();
                return (long)val.Value;
            }
            catch (Exception ex)
            {
                throw new Exception($"Error parsing data from SQLite" + ex.Message);
            }
        }

        protected string ParseString(Dictionary<string, object> valuedic)
        {
            try
            {
                // The first value's string form is used, and "" only when ToString returns null. A
                // missing value throws and is rethrown with the parse message.
                return valuedic.FirstOrDefault().Value.ToString() is string v ? v : "";
            }
            catch (Exception ex)
            {
                throw new Exception($"Error parsing data from SQLite" + ex.Message);
            }
        }

        private (string sql, (string name, supportedTypes type, object value)[] p) createSQLSelect(string tablename, string[] cols, string orderByColumn, bool orderAsc, int numberOfReturns = 0, params (string columnName, supportedTypes type, object value)[] whereValues)
        {
            List<(string parameterName, supportedTypes type, object value)> valueList = new();

            string sql = "SELECT " + string.Join(", ", cols) + " FROM " + tablename;

            // No WHERE clause is added for an empty where list, so all rows are returned.
            if (whereValues.Length > 0)
            {
                string whereCmd = "";

                for (int i = 1; i < whereValues.Length + 1; i++)
                {
                    whereCmd += $"{whereValues[i - 1].columnName} = @p{i} AND ";
                    valueList.Add(($"@p{i}", whereValues[i - 1].type, ParameterValue(whereValues[i - 1].type, whereValues[i - 1].value)));
                }

                whereCmd = whereCmd.Substring(0, whereCmd.Length - 4);

                sql += " WHERE " + whereCmd;
            }

            if (orderByColumn != null)
            {
                sql += " ORDER BY " + orderByColumn;
                if (orderAsc)
                {
                    sql += " ASC";
                }
                else
                {
                    sql += " DESC";
                }
            }

            // 0 means no LIMIT; SelectAllRows_Condition always passes 0.
            if (numberOfReturns != 0)
            {
                sql += $" LIMIT {numberOfReturns}";
            }

            return (sql, valueList.ToArray());
        }

        /// <summary>
        /// Maps a value to the .NET type named by its supportedTypes tag. An unknown tag throws in
        /// both branches.
        /// </summary>
        private object ParameterValue(supportedTypes type, object value)
        {
            // A null becomes that type's empty or zero value (for example "" or an empty byte
            // array) and is logged, so NULL is never bound.
            if (value == null)
            {
                ASP_Logging.LogStorageDebug("Internal Datahandling, could not write Parameter: Because it is null.", "", "");
                return type switch
                {
                    supportedTypes._string => "",
                    supportedTypes._int => 0,
                    supportedTypes._uint => (uint)0,
                    supportedTypes._long => (long)0,
                    supportedTypes._byteArr => Array.Empty<byte>(),
                    supportedTypes._double => (double)0,
                    supportedTypes._boolean => false,
                    _ => throw new Exception("unknown type for execute SQL Statement"),
                };
            }

            else
            {
                // int, uint and long go through Convert, which accepts any convertible value and
                // throws OverflowException when it is out of range. The other types use direct
                // casts, so a boxed int tagged _double throws InvalidCastException.
                return type switch
                {
                    supportedTypes._string => (string)value,
                    supportedTypes._int => Convert.ToInt32(value),
                    supportedTypes._uint => Convert.ToUInt32(value),
                    supportedTypes._long => Convert.ToInt64(value),
                    supportedTypes._byteArr => (byte[])value,
                    supportedTypes._double => (double)value,
                    supportedTypes._boolean => (bool)value,
                    _ => throw new Exception("unknown type for execute SQL Statement"),
                };
            }
        }
    }

    /// <summary>
    /// Type tags used by ParameterValue to choose the conversion for each bound value.
    /// </summary>
    public enum supportedTypes
    {
        _string,
        _int,
        _long,
        _byteArr,
        _double,
        _uint,
        _boolean
    }
}
