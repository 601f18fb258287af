using System.Collections.Generic;

/// <summary>
/// The rows a query gave, in order.
/// </summary>
public class DataTable
{
	public List<DataRow> Rows = new List<DataRow>();
}
