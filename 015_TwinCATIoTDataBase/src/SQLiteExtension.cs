/*
 * Extension helpers over Microsoft.Data.Sqlite that create tables, run non-query commands, read
 * column values stored as either int or long, stream query rows through a caller-supplied parser,
 * and insert a table in blocks with one multi-row command per block length. Every command created
 * here is disposed by its helper, and the connection must already be open.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;

namespace TwinCAT.IoT.DataBase
{
	internal static class SQLiteExtension
	{

		/// <summary>
		/// The table name and column strings are spliced verbatim into the SQL text, so each column
		/// string must be a full definition such as "name TEXT".
		/// </summary>
		internal static void CreateTable(this SqliteConnection connection, string tableName, params string[] columns)
		{
			if (columns.Length == 0)
				throw new System.ArgumentOutOfRangeException(nameof(columns), "At least one column is nesseary for a table");

			connection.ExecuteNonQuery(GetCreateCommand(tableName, columns));
		}

		private static string GetCreateCommand(string tableName, string[] columns)
		{
			return $"CREATE TABLE IF NOT EXISTS {tableName} ({string.Join(", ", columns)})";
		}

		internal static void ExecuteNonQuery(this SqliteConnection connection, string commandText)
		{
			using SqliteCommand command = new(commandText, connection);
			command.ExecuteNonQuery();
		}


		/// <summary>
		/// Returns the column as int whether SQLite handed back int or long; null or any other
		/// stored type yields 0 instead of throwing.
		/// </summary>
		internal static int ReadInt32(this SqliteDataReader reader, string column)
		{
			var value = reader[column];

			if (value is int i)
			{
				return i;
			}
			else if (value is long lng)
			{
				return (int)lng;
			}

			return 0;
		}

		internal static string ReadString(this SqliteDataReader reader, string column)
		{
			return reader[column].ToString();
		}

		/// <summary>
		/// Same tolerant read as ReadInt32 but keeps the full long range; non-integer or null
		/// values yield 0.
		/// </summary>
		internal static long ReadInt64(this SqliteDataReader reader, string column)
		{
			var value = reader[column];

			if (value is int i)
			{
				return i;
			}
			else if (value is long lng)
			{

				return lng;
			}
			return 0;
		}

		internal delegate void AppendBlockParameterDel<T>(SqliteParameterCollection paramters, int rowIdx, T rowValue);

		/// <summary>
		/// A command is built only when the block length changes, e.g. blocks of 100, 100 and 37
		/// create two commands; appendParameters adds one row's parameters per index, and the last
		/// command is disposed in finally even when an insert fails.
		/// </summary>
		internal static void AppendBlocked<T>(this SqliteConnection connection, TwinCAT.IoT.Communication.DataBase.DataBaseTable<T> table, int blockSize, CreateBlockCommandStringDel createCommandString, AppendBlockParameterDel<T> appendParameters)
		{
			SqliteCommand command = null;
			int lastSize = -1;
			try
			{
				foreach (var block in table.GetBlocks(blockSize))
				{
					if (block.Length != lastSize)
					{
						command?.Dispose();
						command = new SqliteCommand(createCommandString(block.Length), connection);
						lastSize = block.Length;
					}
					command.AppendParameterValues(block, appendParameters);
					command.ExecuteNonQuery();
				}
			}
			finally
			{
				command?.Dispose();
			}
		}

		internal delegate string CreateBlockCommandStringDel(int length);

		private static void AppendParameterValues<T>(this SqliteCommand command, T[] block, AppendBlockParameterDel<T> appendParameters)
		{
			for (int i = 0; i < block.Length; i++)
			{
				appendParameters(command.Parameters, i, block[i]);
			}
		}

		/// <summary>
		/// Lazy iterator: the command runs only when enumeration starts, and the reader and command
		/// are disposed when enumeration finishes or is abandoned.
		/// </summary>
		internal static IEnumerable<T> Select<T>(this SqliteConnection connection, string commandText, System.Func<SqliteDataReader, T> parseFunction)
		{
			using SqliteCommand command = new(commandText, connection);
			using var reader = command.ExecuteReader();

			while (reader.Read())
			{
				yield return parseFunction(reader);
			}
		}
	}
}
