/*
 * Describes one column of an MsSQL data table, holding its name, .NET type name, size and
 * precision. It also flags the reserved system columns and maps the .NET type name to a SQL Server
 * column type.
 */
using System;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage.MsSQL
{
    public struct MsSQLDBTableSchemaItem
    {
        /// <summary>
        /// True for the four reserved columns _time, _record, _start and _end; the comparison is
        /// case-sensitive.
        /// </summary>
        public bool SystemColumn
        {
            get
            {
                return this.ColumnName == "_time" || this.ColumnName == "_record" || this.ColumnName == "_start" || this.ColumnName == "_end";
            }
        }
        public string ColumnName;
        public string DataType;
        public string PLCDataType { get; set; }
        public int Size;
        public short DecimalPrecision;
        public short DecimalScale;
        /// <summary>
        /// Byte and the unsigned types become decimal with scale 0; for example, UInt32 with
        /// DecimalPrecision 10 gives "decimal(10,0)". Unknown type names fall back to varbinary.
        /// </summary>
        public string DBDataType
        {
            get
            {
                return DataType switch
                {
                    "Boolean" => "bit",
                    "DateTime" => "datetime2(" + this.DecimalPrecision + ")",
                    "TimeSpan" or "Time" => "time(" + this.DecimalPrecision + ")",
                    "SByte" => "tinyint",
                    "Int16" => "smallint",
                    "Int32" => "int",
                    "Int64" => "bigint",
                    "Byte" or "UInt16" or "UInt32" or "UInt64" => "decimal(" + this.DecimalPrecision + ",0)",
                    "Double" => "float",
                    "Single" => "real",
                    "String" => "nvarchar",
                    "Byte[]" => "varbinary",
                    "Decimal" => "float",
                    _ => "varbinary",
                };
            }
        }
        /// <summary>
        /// DecimalScale starts at 0 and PLCDataType at null. The default precision of 0 gives
        /// "datetime2(0)" or "time(0)" for date and time columns.
        /// </summary>
        public MsSQLDBTableSchemaItem(string columnName, string dataType, int size, short decimalPrecision = 0)
        {
            this.ColumnName = columnName;
            this.DataType = dataType;
            this.Size = size;
            this.DecimalPrecision = decimalPrecision;
            this.DecimalScale = 0;
            this.PLCDataType = null;
        }
    }

}
