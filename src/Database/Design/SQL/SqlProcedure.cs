/*
 * Stored procedure object built on SqlSimpleScriptedObject; it adds only a DROP PROCEDURE
 * statement, with ] doubled in the bracketed name, and the type code P.
 */
using System;
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlProcedure : SqlSimpleScriptedObject
	{
		public SqlProcedure(SqlDatabaseDesign Db, string name) : base (Db, name)
		{
		}

		public SqlProcedure() : base ()
		{
		}

		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery (new string[]{string.Format ("DROP PROCEDURE [{0}]", Name.Replace("]", "]]"))});
		}

		public override string TypeName
		{
			get { return "P"; }
		}
	}
}
