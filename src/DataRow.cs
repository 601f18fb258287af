/*
 * Dictionary whose indexer returns null for a missing column and adds the column when setting it.
 */
using System.Collections.Generic;

public class DataRow : Dictionary<string, object>
{
	public new object this[string column]
	{
		get
		{
			if (ContainsKey(column))
			{
				return base[column];
			}
			return null;
		}
		set
		{
			if (ContainsKey(column))
			{
				base[column] = value;
			}
			else
			{
				Add(column, value);
			}
		}
	}
}
