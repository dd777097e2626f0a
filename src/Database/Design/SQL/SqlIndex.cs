/*
 * Describes an index named "table.index". Load splits that name, reads the index row from
 * SysIndexes and its columns from SysIndexColumns, and fills the flags and a bracketed column
 * list. CreateInDatabase assembles CREATE [UNIQUE ][CLUSTERED ]INDEX with an optional WITH option
 * list, DeleteFromDatabase issues DROP INDEX table.index, and DependsOn names the owning table or
 * view.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using Selvoro.System.Collections;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlIndex:SqlIndexedObject
	{
		/// <summary>
		/// The object name joins the two parts with "."; Load splits at every "." and uses the
		/// first two pieces, e.g. "Orders.IX_Date" gives "Orders" and "IX_Date".
		/// </summary>
		public SqlIndex(SqlDatabaseDesign db, string tableName, string indexName) 
			: base (db, tableName + "." + indexName)
		{
		}
		public SqlIndex ()
		{

		}
		protected override void AddProperties()
		{
			base.AddProperties ();
			Properties.AddProperty("IndexName", "");
			Properties.AddProperty("IsView", false);
			Properties.AddProperty("IsUnique", false);
			Properties.AddProperty("IsPadIndex", false);
			Properties.AddProperty("FillFactor", 0);
			Properties.AddProperty("IgnoreDupKey", false);
		}

		public override void Load()
		{
			string[] parts = Name.Split(".".ToCharArray());
			DataRow r = DB.SysIndexes.Rows.Find(new string[] {parts[0], parts[1]});
			DataRow[] c = DB.SysIndexColumns.Select(string.Format("Table_Name = '{0}' AND Index_Name = '{1}'", parts[0].Replace("'", "''"), parts[1].Replace("'", "''")));
			// Throws when the index row is missing or when no column rows were found.
			if (r == null || c == null || c.Length == 0) throw new InvalidOperationException(string.Format("Index {0} was not found in database {1}", Name, DB.Name));
			TableName = parts[0];
			IndexName = parts[1];
			// The catalog stores the flags as integers, and any nonzero value means true.
			IsView = ((int)r["Is_View"]!=0);
			IsUnique = ((int)r["Is_Unique"]!=0);
			IsClustered = ((int)r["Is_Clustered"]!=0);
			IsPadIndex = ((int)r["Is_Pad_Index"]!=0);
			FillFactor = (int)r["Fill_Factor"];
			IgnoreDupKey = ((int)r["Ignore_Dup_Key"]!=0);
			// Names are wrapped in brackets here, "]" doubled, and a Column_Order of "DESC" marks
			// the column as descending.
			foreach (DataRow col in c) Columns.Add(new SqlIndexColumn("[" + EscapeIdentifier((string)col["Column_Name"]) + "]", (string)col["Column_Order"]=="DESC"));
		}

		public string IndexName
		{ get {return (string)Properties["IndexName"];} set {Properties["IndexName"]=value;}}
		public bool IsView
		{ get {return (bool)Properties["IsView"];} set {Properties["IsView"]=value;}}
		public bool IsUnique
		{ get {return (bool)Properties["IsUnique"];} set {Properties["IsUnique"]=value;}}
		public bool IsPadIndex
		{ get {return (bool)Properties["IsPadIndex"];} set {Properties["IsPadIndex"]=value;}}
		public int FillFactor
		{ get {return (int)Properties["FillFactor"];} set {Properties["FillFactor"]=value;}}
		public bool IgnoreDupKey
		{ get {return (bool)Properties["IgnoreDupKey"];} set {Properties["IgnoreDupKey"]=value;}}
		
		#region Script Generation
		private string GetUniqueScript()
		{
			if (IsUnique ) return "UNIQUE ";
			return "";
		}
		private string GetClusteredScript()
		{
			if (IsClustered) return "CLUSTERED ";
			return "";
		}
		private string GetWithOptionsScript()
		{
			StringCollection ops = new StringCollection ();
			if (IsPadIndex) ops.Add ("PAD_INDEX");
			// A FillFactor of 0 is left out. For example, IsPadIndex with FillFactor 80 gives
			// "WITH PAD_INDEX, FILLFACTOR=80".
			if (FillFactor != 0) ops.Add("FILLFACTOR=" + FillFactor.ToString());
			if (IgnoreDupKey) ops.Add("IGNORE_DUP_KEY");

			if (ops.Count > 0) 
			{
				string[] opsArray = new string[ops.Count];
				ops.CopyTo(opsArray, 0);

				return "WITH " + string.Join(", ", opsArray);
			} else return "";
		}
		#endregion
		#region Object Methods
		public override void CreateInDatabase(DatabaseDesign db)
		{
			SqlDatabaseDesign destDb = ConvertToSqlDb(db, "SqlIndex.CreateInDatabase");

			// For example, a unique nonclustered IX_Date on Orders over a descending [Date] gives
			// "CREATE UNIQUE INDEX [IX_Date] ON [Orders] ( [Date] DESC ) ".
			destDb.ExecuteNonQuery(new string[]{string.Format("CREATE {0}{1}INDEX [{2}] ON [{3}] ( {4} ) {5}", GetUniqueScript(), GetClusteredScript(), EscapeIdentifier(IndexName), EscapeIdentifier(TableName), Columns.GetColumnsList(true), GetWithOptionsScript())});
		}

		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery(new string[]{string.Format("DROP INDEX [{0}].[{1}]", EscapeIdentifier(this.TableName), EscapeIdentifier(this.IndexName))});

		}
		public override StringCollection DependsOn()
		{
			StringCollection c = new StringCollection ();
			// Points at the view or the table depending on IsView, using that type's qualified
			// name.
			if (this.IsView) c.Add(SqlView.GetQualifiedName(TableName)); else c.Add(SqlTable.GetQualifiedName(TableName));
			return c;
		}

		#endregion
		public override string TypeName
		{
			get { return GetTypeName ();}
		}
		/// <summary>
		/// Yields "I.table.index", e.g. "I.Orders.IX_Date".
		/// </summary>
		public static string GetQualifiedName (string tableName, string indexName)
		{
			return string.Format("{0}.{1}.{2}",GetTypeName (), tableName, indexName);
		}
		public static string GetTypeName ()
		{
			return "I";
		}
	}
}
