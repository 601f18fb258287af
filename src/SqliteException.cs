using System;

/// <summary>
/// A statement the database refused; the inner exception is the driver's own.
/// </summary>
public class SqliteException : Exception
{
	public SqliteException(string message, Exception inner) : base(message, inner)
	{
	}
}
