/*
 * View object that is changed in place with ALTER VIEW when its new script starts with CREATE and
 * falls back to the base update otherwise; RefreshView runs sp_refreshview on it.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlView : SqlSimpleScriptedObject
	{
		public SqlView(SqlDatabaseDesign Db, string name) : base(Db, name)
		{
		}

		public SqlView() : base()
		{
		}

		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery (new string[]{string.Format ("DROP VIEW [{0}]", Name.Replace("]", "]]"))});
		}

		public override void UpdateTo(DatabaseDesignObject newSchema)
		{
			if(!(newSchema is SqlView))
				throw new ArgumentException ("SqlView.UpdateTo accepts only SqlView objects");
				
			SqlView New = (SqlView)newSchema;
			
			string clause = New.Clause;
			// Only the first six characters are searched, so the clause must begin exactly with
			// CREATE, with no leading space or comment.
			int offset = clause.IndexOf("CREATE", 0, 6);
			if (offset != -1)
			{
				StringBuilder alterClause = new StringBuilder(clause).Replace("CREATE", "ALTER", 0, 6);
				// QUOTED_IDENTIFIER and ANSI_NULLS are set from the new view before the ALTER
				// statement runs.
				DB.ExecuteNonQuery (new string[] {
													 "SET QUOTED_IDENTIFIER " + New.QuotedIdent,
													 "SET ANSI_NULLS " + New.AnsiNulls,
													 alterClause.ToString(),
												 });
			}
			else
				base.UpdateTo (newSchema);

		}

		public void RefreshView()
		{
			DB.ExecuteNonQuery (new string[] {
				string.Format("sp_refreshview '{0}'", Name.Replace("'", "''"))});
		}
		
		public override string TypeName
		{
			get { return GetTypeName(); }
		}

		public static string GetQualifiedName(string name)
		{
			return string.Format ("{0}.{1}", GetTypeName(), name);
		}
		
		public static string GetTypeName() => "V";
	}
}
