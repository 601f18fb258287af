using System;
using Mono.Data.Sqlite;

/// <summary>
/// One SQLite database file. Each statement opens the file, runs and closes it again, so the file is never
/// held between calls; a missing file is created on first use.
/// </summary>
public class SqliteDatabase
{
	readonly string connectionString;

	public SqliteDatabase(string dbPath)
	{
		connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
	}

	/// <summary>
	/// Runs a query and returns its rows, columns by name; SQL NULL reads as null. Values are bound to the
	/// parameters @p0, @p1, ... in order.
	/// </summary>
	public DataTable ExecuteQuery(string query, params object[] values)
	{
		DataTable table = new DataTable();
		Run(query, values, command =>
		{
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					DataRow row = new DataRow();
					for (int i = 0; i < reader.FieldCount; i++)
					{
						object value = reader.GetValue(i);
						row[reader.GetName(i)] = value is DBNull ? null : value;
					}
					table.Rows.Add(row);
				}
			}
		});
		return table;
	}

	public void ExecuteNonQuery(string query)
	{
		Run(query, null, command => command.ExecuteNonQuery());
	}

	void Run(string query, object[] values, Action<SqliteCommand> action)
	{
		try
		{
			using (SqliteConnection connection = new SqliteConnection(connectionString))
			{
				connection.Open();
				using (SqliteCommand command = connection.CreateCommand())
				{
					command.CommandText = query;
					for (int i = 0; values != null && i < values.Length; i++)
					{
						command.Parameters.AddWithValue("@p" + i, values[i]);
					}
					action(command);
				}
			}
		}
		catch (Mono.Data.Sqlite.SqliteException e)
		{
			throw new SqliteException(e.Message, e);
		}
	}
}
