/*
 * Reads a unique constraint from its database's SysKeys rows and scripts adding or dropping it
 * with ALTER TABLE, in the same way as SqlPrimaryKey.
 */
using System;
using Selvoro.System.Database;
using Selvoro.System.Database.Design;
using System.Data;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlUniqueKey : SqlIndexedObject
	{
		public SqlUniqueKey(SqlDatabaseDesign Db, string Name): base (Db, Name)
		{
		}

		public SqlUniqueKey() : base ()
		{
		}
		
		public override void Load()
		{
			// One row comes back per column; quotes in the name are doubled for the filter, and an
			// empty result throws.
			DataRow[] Rows = DB.SysKeys.Select ("Constraint_Name = '" + Name.Replace("'", "''") + "'");

			if(Rows.Length == 0)
				throw new InvalidOperationException (string.Format ("Constraint {0} does not exist in database {1}", Name, DB.Name));

			TableName = (string)Rows[0]["Table_Name"];
			IsClustered = (int)Rows[0]["Is_Clustered"] != 0;
	
			// Columns keep the row order, each name is bracketed with ] doubled, and a column is
			// marked descending when Column_Order is DESC.
			foreach(DataRow Row in Rows)
				Columns.Add (new SqlIndexColumn
					("[" + EscapeIdentifier((string)Row["Column_Name"]) + "]", (string)Row["Column_Order"] == "DESC"));
		}

		public override void CreateInDatabase(DatabaseDesign db)
		{
	
			// For example, ALTER TABLE [Orders] ADD CONSTRAINT [UQ_Code] UNIQUE NONCLUSTERED
			// (list) when IsClustered is false.
			string Script = string.Format ("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] UNIQUE {2} ({3})",
				TableName.Replace("]", "]]"), 
				Name.Replace("]", "]]"), 
				IsClustered ? "CLUSTERED" : "NONCLUSTERED", 
				Columns.GetColumnsList (true));
				
			SqlDatabaseDesign Db = SqlObject.ConvertToSqlDb(db,  "SqlUniqueKey.CreateInDatabase");
			Db.ExecuteNonQuery (new string[] {Script});

		}

		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery (new string[]{
				string.Format ("ALTER TABLE [{0}] DROP CONSTRAINT [{1}]", TableName.Replace("]", "]]"), Name.Replace("]", "]]"))});
		}

		public override string TypeName
		{
			get { return "UQ"; }
		}
	}
}
