// Stand-in for SQL Server, written for SQL Expeditor: one row of sysobjects (a table, view,
// procedure, function, trigger, rule or constraint) or an index, with what the catalog
// queries read of it.
using System.Collections.Generic;

namespace SqlServerStandIn
{
	public class DbObject
	{
		public string Name;
		public int Id;
		public string XType;
		public DbObject Parent;
		/// <summary>
		/// The script of a view, procedure, function, trigger or rule, or the expression of a
		/// check constraint or default.
		/// </summary>
		public string Text;
		public string QuotedIdent;
		public string AnsiNulls;
		public List<Column> Columns = new List<Column>();
		public List<DbObject> Indexes = new List<DbObject>();
		/// <summary>
		/// Key, index or foreign key columns: the name and "ASC" or "DESC".
		/// </summary>
		public List<string[]> Keys = new List<string[]>();
		public bool Clustered;
		public bool Unique;
		public bool PadIndex;
		public bool IgnoreDupKey;
		public int FillFactor;
		public DbObject ReferencedTable;
		public DbObject ReferencedKey;
		public List<string> ReferencedColumns = new List<string>();
		public bool DeleteCascade;
		public bool UpdateCascade;
		public bool NotForReplication;
	}
}
