/*
 * Trigger object built on SqlSimpleScriptedObject; it adds only a DROP TRIGGER statement, with ]
 * doubled in the bracketed name, and the type code TR.
 */
using System;
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlTrigger : SqlSimpleScriptedObject
	{
		public SqlTrigger(SqlDatabaseDesign Db, string name) : base(Db, name)
		{
		}

		public SqlTrigger() : base ()
		{
		}

		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery (new string[] {
				string.Format("DROP TRIGGER [{0}]", Name.Replace("]", "]]"))});
		}

		public override string TypeName
		{
			get { return "TR"; }
		}
	}
}
