using System;
using System.Collections.Specialized;
using System.Data;
using Microsoft.Win32;
using Selvoro.System.Collections;

namespace Selvoro.System.Database.Design.SQL
{
	/// <summary>
	/// A rule together with the columns and types bound to it. Bindings must be unbound before the
	/// rule can be dropped.
	/// </summary>
	public class SqlRule : SqlSimpleScriptedObject
	{
		public SqlRule(SqlDatabaseDesign db, string name) : base (db, name)
		{
		}

		public SqlRule() : base ()
		{
		}

		protected override void AddProperties()
		{
			base.AddProperties ();
			Properties.AddProperty ("Bindings", new Selvoro.System.Collections.ComparableStringCollection());
		}

		public ComparableStringCollection Bindings
		{
			get { return (ComparableStringCollection)Properties ["Bindings"]; }
			set { Properties ["Bindings"] = value; }
		}

		public override void Load()
		{
			base.Load ();

			DataRow Rule = DB.SysRules.Rows.Find (Name);

			if(Rule == null)
				throw new ArgumentOutOfRangeException ("Name", Name, string.Format ("Cannot find object '{0}' in database '{1}'", Name, DB.Name));
			
			// Reads all bindings for this rule. A rule with no bindings leaves Bindings empty.
			DataRow[] Rows = DB.SysRuleBindings.Select("Rule_Name='" + Name.Replace("'", "''") + "'");

			foreach(DataRow BindingRow in Rows)
				Bindings.Add ((string)BindingRow["Binding"]);
		}

		public override void DeleteFromDatabase()
		{
			// Unbind all bindings
			foreach(string Binding in Bindings)
				DeleteBinding (Binding);
			// now drop it
			DB.ExecuteNonQuery(new string[] {
				string.Format("DROP RULE [{0}]", Name.Replace("]", "]]"))});
		}
		
		private void DeleteBinding(string binding)
		{
			DB.ExecuteNonQuery (new string[] {
				string.Format ("EXEC sp_unbindrule '{0}'", binding.Replace("'", "''"))});
		}

		public override void CreateInDatabase(DatabaseDesign db)
		{
			// The rule has to exist before sp_bindrule can refer to it.
			base.CreateInDatabase (db);
			foreach(string Binding in Bindings)
				CreateBinding (db, Binding);
		}

		private void CreateBinding(DatabaseDesign db, string binding)
		{
			SqlDatabaseDesign Db = SqlObject.ConvertToSqlDb(db,  "SqlRule.CreateBinding");
			Db.ExecuteNonQuery (new string[] {
				string.Format ("sp_bindrule '{0}','{1}'", Name.Replace("'", "''"), binding.Replace("'", "''"))});
		}
		
		/// <summary>
		/// Only a change in the clause forces the rule to be recreated. A change in bindings alone
		/// is handled by UpdateTo.
		/// </summary>
		public override bool KeyDifference (DatabaseDesignObject other)
		{
			SqlRule Other = other as SqlRule;
			
			if(Other == null)
				return true;
				
			if(Other.Clause != Clause)
				return true;
				
			return false;
		}

		public override void UpdateTo (DatabaseDesignObject newSchema)
		{
			SqlRule New = newSchema as SqlRule;
			// New is dereferenced below, so a non-SqlRule argument fails after the base update.
			if(New == null || New.Clause != Clause)	// If there is a type mismatch or the clause has changed
				base.UpdateTo (newSchema);
			
			// Remove bindings that don't exist in the new schema
			// Bindings list is modified in the foreach loop, so we need to copy it
			// to an alternate list before we can loop through it
			StringCollection BindingToDelete = new StringCollection();
			foreach(string Binding in Bindings)
				if(!New.Bindings.Contains(Binding)) 
					BindingToDelete.Add (Binding);

			foreach(string Binding in BindingToDelete)
			{
				Bindings.Remove (Binding);
				DeleteBinding (Binding);
			}

			// Add bindings that are missing from the current schema
			foreach(string Binding in  New.Bindings)
				if(!Bindings.Contains(Binding))
				{
					Bindings.Add (Binding);
					CreateBinding (DB, Binding);
				}
			
		}

		public override StringCollection DependsOn()
		{
			StringCollection Depends = new StringCollection();

			foreach(string Binding in Bindings)
			{
				// If bindng is to a schema type, then it could be either a table column
				// (for backwards compatability) or a user-defined type
				if(Binding.IndexOf ('.') == -1) // If there are no dots, so it is a type name
					Depends.Add (SqlUserDefinedType.GetTypeName() + '.' + Binding);
				else
				{
					string tableName = Binding.Substring(0, Binding.IndexOf('.'));
					Depends.Add (SqlTable.GetTypeName() + '.' + tableName);
				}
			}
			return Depends;
		}

		public override string TypeName
		{
			get { return "R"; }
		}
	}
}
