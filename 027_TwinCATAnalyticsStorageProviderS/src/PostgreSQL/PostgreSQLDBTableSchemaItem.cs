/*
 * Holds the description of one PostgreSQL table column: its name, size, precision, scale, Npgsql
 * type and PLC data type. It also turns the Npgsql type into PostgreSQL type text, adding
 * precision and scale where the type takes them.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Npgsql;
using NpgsqlTypes;
using TwinCAT.Analytics.StorageProvider.Storage.PostgreSQL;
using TwinCAT.IoT.Communication;
namespace TwinCAT.Analytics.StorageProvider.Storage.PostgreSQL {
    public struct PostgreSQLDBTableSchemaItem {
        /// <summary>
        /// Name of the column
        /// </summary>
        public string ColumnName;
        public int Size;
        public short Precision;
        public short Scale;
        public bool SystemColumn
        {
            // The check is case-sensitive, so "_Time" does not count as a system column.
            get { return ColumnName == "_time" || ColumnName == "_record" || ColumnName == "_start" || ColumnName == "_end"; }
        }
        private string _PLCDataType;
        public string PLCDataType { readonly get => _PLCDataType; set => _PLCDataType = value; }
        public NpgsqlDbType PostgresDBType;
        /// <summary>
        /// Convenience Type with PostgreSQL schema format.
        /// e.g. numeric(9,2) or integer
        /// </summary>
        public string PostgresType_String
        {
            get
            {
                // The enum name is lowercased for matching, but the returned text keeps the enum's
                // own casing, such as "Timestamp(6)".
                switch (PostgresDBType.ToString().ToLower())
                {
                    case "timestamp":
                    case "time":
                    case "interval":
                        if (Precision > 0) return $"{PostgresDBType.ToString()}({Precision})";
                        // If Precision is 0 or less, control falls to the final return, which uses
                        // precision 3, giving "Timestamp(3)".
                        break;
                    case "numeric":
                        // A precision of 0 is replaced by 20 digits, so Scale 2 gives
                        // "Numeric(20,2)".
                        if (Precision == 0)
                            return $"{PostgresDBType.ToString()}(20,{Scale})";
                        else
                            return $"{PostgresDBType.ToString()}({Precision},{Scale})";
                    case "double":
                        return "double precision";
                    default:
                        return PostgresDBType.ToString();
                }

                return PostgresDBType.ToString() + "(3)";
            }
        }

        /// <summary>
        /// Scale and the PLC data type are set here because a struct constructor must assign every
        /// field.
        /// </summary>
        public PostgreSQLDBTableSchemaItem(string columnName, NpgsqlDbType dataType, int size,short precision=1)
        {
            ColumnName=columnName;
            PostgresDBType=dataType;
            Size=size;
            Precision = precision;
            Scale = 0;
            _PLCDataType = null;
        }
    }
}
