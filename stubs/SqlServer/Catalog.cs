// Stand-in for SQL Server, written for SQL Expeditor: answers the catalog queries that the program
// sends, each told by a piece of its text and computed from the model, with the columns, types and
// NULLs that the program reads.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	public partial class Database
	{
		/// <summary>
		/// Unlike SQL Server, the query is never run: the first marker found in its text chooses
		/// the result. Filters, joins and ORDER BY in the text have no effect, and rows come sorted
		/// by name.
		/// </summary>
		private DataTable Query(string sql)
		{
			if(sql.Contains("o.Id AS ObjectId"))
				return this.SysObjects();
			if(sql.Contains("colstat & 1"))
				return this.SysColumns();
			if(sql.Contains("IsQuotedIdentOn"))
				return this.SysComments();
			if(sql.Contains("sysdepends AS d"))
				return this.SysDepends();
			if(sql.Contains("cm.Text AS Clause"))
				return this.SysConstraints();
			if(sql.Contains("CnstIsClustKey"))
				return this.Keys("PK UQ");
			if(sql.Contains("sysreferences AS r"))
				return this.SysReferences();
			if(sql.Contains("i.keycnt AS Key_Count"))
				return this.SysIndexes();
			if(sql.Contains("AS Column_Order"))
				return this.SysIndexColumns();
			if(sql.Contains("INFORMATION_SCHEMA.KEY_COLUMN_USAGE"))
				return this.Keys("PK UQ F");
			if(sql.Contains("t.allownulls AS Allow_Nulls"))
				return this.UserDefinedTypes();
			if(sql.Contains("st.xusertype > 256"))
				return this.UserDefinedTypeColumns();
			if(sql.Contains("xtype = 'R '"))
				return this.SysRules();
			if(sql.Contains("AS Binding"))
				return this.SysRuleBindings();
			if(sql.Contains("FROM	sysusers"))
				return this.Roles();
			if(sql.Contains("sysprotects AS p"))
				return this.Permissions();
			throw new DatabaseException(208, "The SQL Server stand-in knows no query of this form: {0}", sql);
		}

		/// <summary>
		/// A result with these columns; a name ending in # is an int column, the others strings.
		/// </summary>
		public static DataTable Result(params string[] columns)
		{
			DataTable result = new DataTable();
			foreach(string column in columns)
				result.Columns.Add(column.TrimEnd('#'), column.EndsWith("#") ? typeof(int) : typeof(string));
			return result;
		}
		private static int Flag(bool value)
		{
			return value ? 1 : 0;
		}
		private List<DbObject> Sorted(string xtypes)
		{
			List<DbObject> result = new List<DbObject>();
			foreach(DbObject o in this.objects.Values)
				if(xtypes == null || Array.IndexOf(xtypes.Split(' '), o.XType) >= 0)
					result.Add(o);
			result.Sort(delegate(DbObject a, DbObject b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
			return result;
		}

		private DataTable SysObjects()
		{
			DataTable result = Result("Name", "ObjectId#", "XType", "Parent_Id#", "Parent_Name", "Parent_XType");
			foreach(DbObject o in this.Sorted(null))
				result.Rows.Add(o.Name, o.Id, o.XType, o.Parent == null ? null : (object)o.Parent.Id, o.Parent == null ? null : o.Parent.Name, o.Parent == null ? null : o.Parent.XType);
			return result;
		}
		private DataTable SysColumns()
		{
			DataTable result = Result("Object_Id#", "Object_XType", "Object_Name", "Column_Name", "Data_Type", "xusertype#", "Prec#", "Scale#", "Is_Nullable#", "Is_Computed#", "Collation", "Ordinal_Position#", "Default_Text", "Default_Id#", "Default_Name", "Is_Identity#", "Identity_Seed#", "Identity_Increment#", "Is_Row_Guid#", "Is_Identity_Not_For_Replication#");
			foreach(DbObject table in this.Sorted("U"))
				for(int i = 0; i < table.Columns.Count; i++)
				{
					Column c = table.Columns[i];
					DbObject d = c.Default;
					// Every column of a user-defined type gets xusertype 257, whereas SQL Server
					// gives each user-defined type its own number above 256. Is_Computed is always
					// 0.
					result.Rows.Add(table.Id, table.XType, table.Name, c.Name, c.Type, this.types.ContainsKey(c.Type) ? 257 : 0, c.Precision, c.Scale, Flag(c.Nullable), 0, c.Collation, i + 1,
						d == null ? null : d.Text, d == null ? null : (object)d.Id, d == null ? null : d.Name, Flag(c.Identity), c.Seed, c.Increment, Flag(c.RowGuid), Flag(c.NotForReplication));
				}
			return result;
		}
		private DataTable SysComments()
		{
			DataTable result = Result("Name", "Id#", "Text", "colid#", "colcount#", "Quoted_Ident", "Ansi_Nulls");
			// The whole script goes in one row with colid and colcount 1, whereas SQL Server
			// splits a long module text over several syscomments rows of at most 4000 characters.
			foreach(DbObject o in this.Sorted(null))
				if(o.Text != null)
					result.Rows.Add(o.Name, o.Id, o.Text, 1, 1, o.QuotedIdent, o.AnsiNulls);
			return result;
		}
		/// <summary>
		/// A view, procedure, function or trigger depends on each table, view, procedure and
		/// function whose name its script mentions.
		/// </summary>
		private DataTable SysDepends()
		{
			DataTable result = Result("Name", "Id#", "XType", "Depends_On_Name", "Depends_On_Id#", "Depends_On_XType");
			List<DbObject> used = this.Sorted("U V P FN IF TF");
			// Dependencies come from a name match on the script text, so a name inside a comment
			// or a string counts too. SQL Server instead records the objects a module references
			// when the module is created.
			foreach(DbObject o in this.Sorted("V P FN IF TF TR"))
				foreach(DbObject u in used)
					if(u != o && Regex.IsMatch(o.Text, @"(?<![\w@#$])\[?" + Regex.Escape(u.Name) + @"\]?(?![\w@#$])", RegexOptions.IgnoreCase))
						result.Rows.Add(o.Name, o.Id, o.XType, u.Name, u.Id, u.XType);
			return result;
		}
		private DataTable SysConstraints()
		{
			DataTable result = Result("Name", "Table_Name", "Clause");
			foreach(DbObject o in this.Sorted(null))
				if(o.Parent != null)
					result.Rows.Add(o.Name, o.Parent.Name, o.Text);
			return result;
		}
		/// <summary>
		/// The columns of keys (SysKeys) or of keys and foreign keys (KEY_COLUMN_USAGE).
		/// </summary>
		private DataTable Keys(string xtypes)
		{
			DataTable result = Result("CONSTRAINT_NAME", "TABLE_NAME", "COLUMN_NAME", "COLUMN_ORDER", "ORDINAL_POSITION#", "XType", "Is_Clustered#");
			foreach(DbObject key in this.Sorted(xtypes))
				for(int i = 0; i < key.Keys.Count; i++)
					result.Rows.Add(key.Name, key.Parent.Name, key.Keys[i][0], "ASC", i + 1, key.XType, Flag(key.Clustered));
			return result;
		}
		private DataTable SysReferences()
		{
			DataTable result = Result("Name", "Referenced_Constraint_Name", "Referenced_Constraint_XType", "Referenced_Table_Name", "On_Delete#", "On_Update#", "Not_For_Replication#");
			foreach(DbObject f in this.Sorted("F"))
				result.Rows.Add(f.Name, f.ReferencedKey.Name, f.ReferencedKey.XType == "I" ? "I." + f.ReferencedTable.Name : f.ReferencedKey.XType, f.ReferencedTable.Name, Flag(f.DeleteCascade), Flag(f.UpdateCascade), Flag(f.NotForReplication));
			return result;
		}
		private DataTable SysIndexes()
		{
			DataTable result = Result("Table_Name", "Index_Name", "Key_Count#", "Is_Unique#", "Is_Clustered#", "Is_Pad_Index#", "Is_View#", "Fill_Factor#", "Ignore_Dup_Key#");
			foreach(DbObject table in this.Sorted("U V"))
				foreach(DbObject i in table.Indexes)
					result.Rows.Add(table.Name, i.Name, i.Keys.Count, Flag(i.Unique), Flag(i.Clustered), Flag(i.PadIndex), Flag(table.XType == "V"), i.FillFactor, Flag(i.IgnoreDupKey));
			return result;
		}
		private DataTable SysIndexColumns()
		{
			DataTable result = Result("Table_Name", "Index_Name", "Column_Number#", "Column_Name", "Column_Order");
			foreach(DbObject table in this.Sorted("U V"))
			{
				List<DbObject> indexes = this.Children(table, "PK UQ");
				indexes.AddRange(table.Indexes);
				foreach(DbObject i in indexes)
					for(int n = 0; n < i.Keys.Count; n++)
						result.Rows.Add(table.Name, i.Name, n, i.Keys[n][0], i.Keys[n][1]);
			}
			return result;
		}
		private DataTable UserDefinedTypes()
		{
			DataTable result = Result("Type_Name", "Base_Data_Type", "Numeric_Precision#", "Numeric_Scale#", "Allow_Nulls#");
			foreach(Column type in this.types.Values)
				result.Rows.Add(type.Name, type.Type, type.Precision, type.Scale, Flag(type.Nullable));
			return result;
		}
		private DataTable UserDefinedTypeColumns()
		{
			DataTable result = Result("Object_Id#", "Data_Type");
			foreach(DbObject table in this.Sorted("U"))
				foreach(Column c in table.Columns)
					if(this.types.ContainsKey(c.Type))
						result.Rows.Add(table.Id, c.Type);
			return result;
		}
		private DataTable SysRules()
		{
			DataTable result = Result("Rule_Name");
			foreach(DbObject rule in this.Sorted("R"))
				result.Rows.Add(rule.Name);
			return result;
		}
		private DataTable SysRuleBindings()
		{
			DataTable result = Result("Rule_Name", "Binding");
			foreach(DbObject rule in this.Sorted("R"))
				foreach(string binding in this.RuleUsers(rule.Name))
					result.Rows.Add(rule.Name, binding);
			return result;
		}
		private DataTable Roles()
		{
			DataTable result = Result("Role_Name", "Is_App_Role#");
			foreach(KeyValuePair<string, bool> role in this.roles)
				result.Rows.Add(role.Key, Flag(role.Value));
			return result;
		}
		private DataTable Permissions()
		{
			DataTable result = Result("Permission_Name", "Protect_Type", "Action_Type", "Object_Name", "Object_XType", "Security_Account", "With_Grant_Option#");
			foreach(object[] p in this.permissions)
			{
				string protect = (int)p[0] == 206 ? "DENY" : "GRANT";
				result.Rows.Add(string.Join(".", new string[] {protect, (string)p[1], (string)p[2], (string)p[3]}), protect, p[1], p[2], this.objects[(string)p[2]].XType, p[3], Flag((int)p[0] == 204));
			}
			return result;
		}
	}
}
