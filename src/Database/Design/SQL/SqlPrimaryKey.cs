/*
 * Reads a primary key constraint from the SysKeys rows of its database and scripts adding it with
 * ALTER TABLE ... ADD CONSTRAINT or dropping it.
 */
using System;
using Selvoro.System.Database;
using Selvoro.System.Database.Design;
using System.Data;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlPrimaryKey : SqlIndexedObject
	{
		public SqlPrimaryKey(SqlDatabaseDesign Db, string Name) : base(Db, Name)
		{
		}

		public SqlPrimaryKey() : base()
		{
		}

		public override void Load()
		{
			// One row comes back per key column; single quotes in the name are doubled so the
			// filter expression stays valid.
			DataRow[] Rows = DB.SysKeys.Select ("Constraint_Name = '" + Name.Replace("'", "''") + "'");

			if(Rows.Length == 0)
				throw new InvalidOperationException (string.Format ("Constraint {0} does not exist in database {1}", Name, DB.Name));

			// Table name and clustering are taken from the first row only.
			TableName = (string)Rows[0]["Table_Name"];
			IsClustered = (int)Rows[0]["Is_Clustered"] != 0;
			
			// The rows are kept in the order Select returns them, and each one becomes an index
			// column with its name in brackets, "]" doubled.
			foreach(DataRow Row in Rows)
				Columns.Add (new SqlIndexColumn
				("[" + EscapeIdentifier((string)Row["Column_Name"]) + "]", (string)Row["Column_Order"] == "DESC"));
		}

		public override void CreateInDatabase(DatabaseDesign db)
		{
			// For table Orders, key PK_Orders and IsClustered set, this gives ALTER TABLE [Orders]
			// ADD CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED (list), with the list from
			// Columns.GetColumnsList.
			string Script = string.Format ("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] PRIMARY KEY {2} ({3})",
				TableName.Replace("]", "]]"), 
				Name.Replace("]", "]]"), 
				IsClustered ? "CLUSTERED" : "NONCLUSTERED", 
				Columns.GetColumnsList (true));
			SqlDatabaseDesign Db = SqlObject.ConvertToSqlDb(db,  "SqlPrimaryKey.CreateInDatabase");
			Db.ExecuteNonQuery (new string[] {Script});
		}

		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery (new string[] {
				string.Format ("ALTER TABLE [{0}] DROP CONSTRAINT [{1}]", TableName.Replace("]", "]]") ,Name.Replace("]", "]]"))});
		}

		public override string TypeName
		{
			get { return "PK"; }
		}
	}
}
