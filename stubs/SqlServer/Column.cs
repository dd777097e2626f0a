// Stand-in for SQL Server, written for SQL Expeditor: a table column, or the definition of a
// user-defined type.
namespace SqlServerStandIn
{
	public class Column
	{
		public string Name;
		public string Type;
		public int Precision;
		public int Scale;
		public bool Nullable = true;
		public bool Identity;
		public int Seed;
		public int Increment;
		public bool NotForReplication;
		public bool RowGuid;
		public string Collation;
		public DbObject Default;
		public string Rule;
	}
}
