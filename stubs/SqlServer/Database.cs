// Stand-in for SQL Server, written for SQL Expeditor: one database kept in memory, changed by the
// statement forms that the program's design classes write (and the data folder's scripts use).
// A statement in no known form, or one that names what isn't there or is there already, fails
// with a DatabaseException, as SQL Server would.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	public partial class Database
	{
		private const string Id = @"(\[(?:[^\]]|\]\])+\]|[\w@#$]+)";
		private const string TypeSpec = @"(\[[^\]]+\]|\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?";
		private static readonly string[] BaseTypes = {"bigint", "binary", "bit", "char", "datetime", "decimal", "float", "image", "int", "money", "nchar", "ntext", "numeric", "nvarchar", "real", "smalldatetime", "smallint", "smallmoney", "sql_variant", "text", "timestamp", "tinyint", "uniqueidentifier", "varbinary", "varchar"};

		public readonly string Name;
		private int nextId = 1000;
		/// <summary>
		/// What sysobjects holds, by name.
		/// </summary>
		private Dictionary<string, DbObject> objects = new Dictionary<string, DbObject>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, Column> types = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Role name, and whether it is an application role.
		/// </summary>
		private Dictionary<string, bool> roles = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Protect type (204 GRANT WITH GRANT OPTION, 205 GRANT, 206 DENY), action, object, account.
		/// </summary>
		private List<object[]> permissions = new List<object[]>();

		public Database(string name)
		{
			this.Name = name;
		}

		/// <summary>
		/// Runs one statement; a query gives its rows, anything else null.
		/// </summary>
		public DataTable Execute(string sql, Dictionary<string, string> settings)
		{
			string s = sql.Trim().TrimEnd(';').Trim();
			while(s.StartsWith("--"))
				s = s.IndexOf('\n') < 0 ? "" : s.Substring(s.IndexOf('\n')).Trim();
			Match m;
			if(s == "")
				return null;
			if(s.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
				return this.Query(s);
			// A statement run with a variable set to a new GUID, as an application role's password.
			if((m = Match(s, @"^DECLARE\s+(@\w+)\s+sysname\s+SET\s+\1\s*=\s*CONVERT\s*\(\s*sysname\s*,\s*NEWID\s*\(\s*\)\s*\)\s+(.*)$")).Success)
				return this.Execute(m.Groups[2].Value, settings);
			// A batch that declares @strViewName and calls sp_refreshview is skipped whole here,
			// whereas SQL Server would run it and refresh the views.
			if(Regex.IsMatch(s, @"^Declare\s+@strViewName\b.*\bsp_refreshview\b", RegexOptions.IgnoreCase | RegexOptions.Singleline))
				return null;
			if((m = Match(s, @"^SET\s+(QUOTED_IDENTIFIER|ANSI_NULLS)\s+(ON|OFF)$")).Success)
				settings[m.Groups[1].Value.ToUpper()] = m.Groups[2].Value.ToUpper();
			else if((m = Match(s, @"^CREATE\s+TABLE\s+" + Id + @"\s*\((.*)\)$")).Success)
				this.CreateTable(Unquote(m.Groups[1].Value), m.Groups[2].Value);
			else if((m = Match(s, @"^ALTER\s+TABLE\s+" + Id + @"\s+(.*)$")).Success)
				this.AlterTable(this.Find(Unquote(m.Groups[1].Value), "U"), m.Groups[2].Value.Trim());
			else if((m = Match(s, @"^CREATE\s+(UNIQUE\s+)?(CLUSTERED\s+|NONCLUSTERED\s+)?INDEX\s+" + Id + @"\s+ON\s+" + Id + @"\s*\((.*)\)\s*(?:WITH\s+(.*))?$")).Success)
				this.CreateIndex(m);
			else if((m = Match(s, @"^DROP\s+INDEX\s+" + Id + @"\." + Id + "$")).Success)
				this.DropIndex(this.Find(Unquote(m.Groups[1].Value), "U V"), Unquote(m.Groups[2].Value));
			else if((m = Match(s, @"^DROP\s+(TABLE|VIEW|PROCEDURE|PROC|FUNCTION|TRIGGER|RULE)\s+" + Id + "$")).Success)
				this.Drop(this.Find(Unquote(m.Groups[2].Value), Kinds(m.Groups[1].Value)));
			else if((m = Match(s, @"^(CREATE|ALTER)\s+(VIEW|PROCEDURE|PROC|FUNCTION|TRIGGER|RULE)\s+" + Id + @"\s*(.*)$")).Success)
				this.CreateModule(m, s, settings);
			else if((m = Match(s, @"^(GRANT|DENY|REVOKE)\s+(SELECT|INSERT|UPDATE|DELETE|EXECUTE|REFERENCES)\s+ON\s+" + Id + @"\s+TO\s+" + Id + @"(\s+WITH\s+GRANT\s+OPTION)?(\s+CASCADE)?$")).Success)
				this.Protect(m);
			else if((m = Match(s, @"^(?:EXEC(?:UTE)?\s+)?(sp_\w+)\s*(.*)$")).Success)
				this.Procedure(m.Groups[1].Value.ToLower(), m.Groups[2].Value);
			else
				throw new DatabaseException(102, "Incorrect syntax: the SQL Server stand-in knows no statement of this form: {0}", s);
			return null;
		}

		private static Match Match(string s, string pattern)
		{
			return Regex.Match(s, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}
		private static string Unquote(string id)
		{
			return id.StartsWith("[") ? id.Substring(1, id.Length - 2).Replace("]]", "]") : id;
		}
		/// <summary>
		/// The xtypes that a DROP of that kind names.
		/// </summary>
		private static string Kinds(string kind)
		{
			switch(kind.ToUpper())
			{
				case "TABLE": return "U";
				case "VIEW": return "V";
				case "FUNCTION": return "FN IF TF";
				case "TRIGGER": return "TR";
				case "RULE": return "R";
				default: return "P";
			}
		}
		/// <summary>
		/// The object of that name, if its xtype is one of the space-separated xtypes.
		/// </summary>
		private DbObject Find(string name, string xtypes)
		{
			DbObject o;
			if(!this.objects.TryGetValue(name, out o) || Array.IndexOf(xtypes.Split(' '), o.XType) < 0)
				throw new DatabaseException(3701, "Cannot find the object '{0}', because it does not exist or you do not have permission.", name);
			return o;
		}
		private void Add(DbObject o, string xtype, DbObject parent)
		{
			if(this.objects.ContainsKey(o.Name))
				throw new DatabaseException(2714, "There is already an object named '{0}' in the database.", o.Name);
			o.XType = xtype;
			o.Parent = parent;
			o.Id = this.nextId++;
			this.objects[o.Name] = o;
		}
		/// <summary>
		/// Drops the object with what hangs on it: its constraints, defaults and triggers, and the
		/// permissions on it.
		/// </summary>
		private void Drop(DbObject o)
		{
			foreach(DbObject other in this.objects.Values)
				if(other.XType == "F" && other.ReferencedTable == o && other.Parent != o)
					throw new DatabaseException(3726, "Could not drop object '{0}' because it is referenced by a FOREIGN KEY constraint.", o.Name);
			if(o.XType == "R" && this.RuleUsers(o.Name).Count > 0)
				throw new DatabaseException(3716, "The rule '{0}' cannot be dropped because it is bound to one or more column or type.", o.Name);
			foreach(DbObject other in new List<DbObject>(this.objects.Values))
				if(other.Parent == o)
					this.objects.Remove(other.Name);
			this.objects.Remove(o.Name);
			this.permissions.RemoveAll(delegate(object[] p) { return string.Equals((string)p[2], o.Name, StringComparison.OrdinalIgnoreCase); });
		}

		private void CreateTable(string name, string definition)
		{
			DbObject table = new DbObject();
			table.Name = name;
			// Each comma-separated part is read as a column. A table-level constraint therefore
			// fails with 2715 as an unknown type, and column-level PRIMARY KEY, UNIQUE, CHECK or
			// REFERENCES clauses are silently dropped, whereas SQL Server creates those
			// constraints.
			foreach(string part in SplitList(definition))
				this.AddColumn(table, this.ParseColumn(table, part));
			this.Add(table, "U", null);
			foreach(Column column in table.Columns)
				if(column.Default != null)
					this.Add(column.Default, "D", table);
		}

		private void AlterTable(DbObject table, string action)
		{
			Match m;
			if((m = Match(action, @"^ADD\s+CONSTRAINT\s+" + Id + @"\s+DEFAULT\s+(.*)\s+FOR\s+" + Id + "$")).Success)
			{
				Column column = this.FindColumn(table, Unquote(m.Groups[3].Value));
				if(column.Default != null)
					throw new DatabaseException(1781, "Column already has a DEFAULT bound to it.");
				DbObject def = new DbObject();
				def.Name = Unquote(m.Groups[1].Value);
				def.Text = Normalize(m.Groups[2].Value);
				def.Keys.Add(new string[] {column.Name, "ASC"});
				this.Add(def, "D", table);
				column.Default = def;
			}
			else if((m = Match(action, @"^ADD\s+CONSTRAINT\s+" + Id + @"\s+(PRIMARY\s+KEY|UNIQUE)\s+(CLUSTERED|NONCLUSTERED)?\s*\((.*)\)$")).Success)
			{
				DbObject key = new DbObject();
				key.Name = Unquote(m.Groups[1].Value);
				key.Unique = true;
				bool primary = m.Groups[2].Value.ToUpper().StartsWith("PRIMARY");
				if(primary && this.Children(table, "PK").Count > 0)
					throw new DatabaseException(1779, "Table '{0}' already has a primary key defined on it.", table.Name);
				// A primary key without CLUSTERED or NONCLUSTERED is made clustered even when the
				// table already has a clustered index, so SetKeys then throws 1902. SQL Server
				// makes the key nonclustered in that case.
				key.Clustered = m.Groups[3].Success ? m.Groups[3].Value.ToUpper() == "CLUSTERED" : primary;
				this.SetKeys(table, key, m.Groups[4].Value);
				if(primary)
					foreach(string[] k in key.Keys)
						if(this.FindColumn(table, k[0]).Nullable)
							throw new DatabaseException(8111, "Cannot define PRIMARY KEY constraint on nullable column '{0}' in table '{1}'.", k[0], table.Name);
				this.Add(key, primary ? "PK" : "UQ", table);
			}
			else if((m = Match(action, @"^ADD\s+CONSTRAINT\s+" + Id + @"\s+FOREIGN\s+KEY\s*\((.*?)\)\s*REFERENCES\s+" + Id + @"\s*\((.*?)\)(.*)$")).Success)
				this.AddForeignKey(table, m);
			else if((m = Match(action, @"^ADD\s+CONSTRAINT\s+" + Id + @"\s+CHECK\s+(.*)$")).Success)
			{
				DbObject check = new DbObject();
				check.Name = Unquote(m.Groups[1].Value);
				check.Text = Normalize(m.Groups[2].Value);
				this.Add(check, "C", table);
			}
			else if((m = Match(action, @"^ADD\s+(.*)$")).Success)
			{
				Column column = this.ParseColumn(table, m.Groups[1].Value);
				this.AddColumn(table, column);
				if(column.Default != null)
					this.Add(column.Default, "D", table);
			}
			else if((m = Match(action, @"^ALTER\s+COLUMN\s+" + Id + @"\s+(ADD|DROP)\s+ROWGUIDCOL$")).Success)
				this.FindColumn(table, Unquote(m.Groups[1].Value)).RowGuid = m.Groups[2].Value.ToUpper() == "ADD";
			else if((m = Match(action, @"^ALTER\s+COLUMN\s+" + Id + @"\s+" + TypeSpec + @"\s*(?:COLLATE\s+(\w+)\s*)?(NOT\s+NULL|NULL)?$")).Success)
			{
				Column column = this.FindColumn(table, Unquote(m.Groups[1].Value));
				this.CheckUnused(table, column, "ALTER TABLE ALTER COLUMN");
				this.SetType(column, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);
				column.Collation = m.Groups[5].Success ? m.Groups[5].Value : null;
				if(m.Groups[6].Success)
					column.Nullable = m.Groups[6].Value.ToUpper() == "NULL";
			}
			else if((m = Match(action, @"^DROP\s+COLUMN\s+" + Id + "$")).Success)
			{
				Column column = this.FindColumn(table, Unquote(m.Groups[1].Value));
				// A CHECK constraint stores no columns here, so it never stops a column from being
				// dropped, although SQL Server refuses to drop a column that a CHECK constraint
				// uses.
				this.CheckUnused(table, column, "ALTER TABLE DROP COLUMN");
				table.Columns.Remove(column);
			}
			else if((m = Match(action, @"^DROP\s+CONSTRAINT\s+" + Id + "$")).Success)
			{
				DbObject constraint;
				if(!this.objects.TryGetValue(Unquote(m.Groups[1].Value), out constraint) || constraint.Parent != table || constraint.XType == "TR")
					throw new DatabaseException(3728, "'{0}' is not a constraint.", Unquote(m.Groups[1].Value));
				foreach(DbObject other in this.objects.Values)
					if(other.ReferencedKey == constraint)
						throw new DatabaseException(3725, "The constraint '{0}' is being referenced by table '{1}', foreign key constraint '{2}'.", constraint.Name, other.Parent.Name, other.Name);
				foreach(Column column in table.Columns)
					if(column.Default == constraint)
						column.Default = null;
				this.Drop(constraint);
			}
			else
				throw new DatabaseException(102, "Incorrect syntax: the SQL Server stand-in knows no ALTER TABLE of this form: {0}", action);
		}

		/// <summary>
		/// SQL Server refuses to alter or drop a column that a default, key or index uses.
		/// </summary>
		private void CheckUnused(DbObject table, Column column, string statement)
		{
			List<DbObject> users = this.Children(table, "D PK UQ F");
			users.AddRange(table.Indexes);
			foreach(DbObject user in users)
				if(user.Keys.Exists(delegate(string[] k) { return string.Equals(k[0], column.Name, StringComparison.OrdinalIgnoreCase); }))
					throw new DatabaseException(5074, "The object '{0}' is dependent on column '{1}'. {2} {1} failed because one or more objects access this column.", user.Name, column.Name, statement);
		}

		private void AddColumn(DbObject table, Column column)
		{
			if(table.Columns.Exists(delegate(Column c) { return string.Equals(c.Name, column.Name, StringComparison.OrdinalIgnoreCase); }))
				throw new DatabaseException(2705, "Column names in each table must be unique. Column name '{0}' in table '{1}' is specified more than once.", column.Name, table.Name);
			table.Columns.Add(column);
		}
		private Column FindColumn(DbObject table, string name)
		{
			Column column = table.Columns.Find(delegate(Column c) { return string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase); });
			if(column == null)
				throw new DatabaseException(4924, "Column '{0}' does not exist in table '{1}'.", name, table.Name);
			return column;
		}
		private List<DbObject> Children(DbObject parent, string xtypes)
		{
			List<DbObject> children = new List<DbObject>();
			foreach(DbObject o in this.objects.Values)
				if(o.Parent == parent && Array.IndexOf(xtypes.Split(' '), o.XType) >= 0)
					children.Add(o);
			return children;
		}

		/// <summary>
		/// A column as CREATE TABLE and ALTER TABLE ADD write it: name, type, then COLLATE,
		/// [CONSTRAINT name] DEFAULT expression [WITH VALUES], IDENTITY(seed,increment)
		/// [NOT FOR REPLICATION], ROWGUIDCOL and NULL or NOT NULL, in any order.
		/// </summary>
		private Column ParseColumn(DbObject table, string definition)
		{
			Match m = Match(definition.Trim(), "^" + Id + @"\s+" + TypeSpec + "(.*)$");
			if(!m.Success)
				throw new DatabaseException(102, "Incorrect syntax near '{0}'.", definition.Trim());
			Column column = new Column();
			column.Name = Unquote(m.Groups[1].Value);
			this.SetType(column, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);
			string rest = m.Groups[5].Value;
			if(Match(rest, @"CONSTRAINT\s+\[\]").Success)
				throw new DatabaseException(1038, "An object or column name is missing or empty.");
			Match d = Match(rest, @"(?:CONSTRAINT\s+" + Id + @"\s+)?DEFAULT\s+");
			if(d.Success)
			{
				int end = d.Index + d.Length;
				string expression = ReadExpression(rest, ref end);
				column.Default = new DbObject();
				// SQL Server appends a generated hexadecimal suffix to the system name of a
				// default, but this name has none.
				column.Default.Name = d.Groups[1].Success ? Unquote(d.Groups[1].Value) : string.Format("DF__{0}__{1}", table.Name, column.Name);
				column.Default.Text = Normalize(expression);
				column.Default.Keys.Add(new string[] {column.Name, "ASC"});
				rest = rest.Remove(d.Index, end - d.Index);
			}
			if((m = Match(rest, @"COLLATE\s+(\w+)")).Success)
				column.Collation = m.Groups[1].Value;
			if((m = Match(rest, @"IDENTITY\s*\(\s*(-?\d+)\s*,\s*(-?\d+)\s*\)(\s*NOT\s+FOR\s+REPLICATION)?")).Success)
			{
				column.Identity = true;
				column.Seed = int.Parse(m.Groups[1].Value);
				column.Increment = int.Parse(m.Groups[2].Value);
				column.NotForReplication = m.Groups[3].Success;
				column.Nullable = false;
			}
			column.RowGuid = Match(rest, @"\bROWGUIDCOL\b").Success;
			if(Match(rest, @"\bNOT\s+NULL\b").Success)
				column.Nullable = false;
			else if(Match(rest, @"\bNULL\b").Success)
				column.Nullable = true;
			return column;
		}
		private void SetType(Column column, string type, string precision, string scale)
		{
			type = Unquote(type);
			Column userType;
			if(this.types.TryGetValue(type, out userType))
			{
				column.Type = userType.Name;
				column.Precision = userType.Precision;
				column.Scale = userType.Scale;
				column.Nullable = userType.Nullable;
				return;
			}
			if(Array.IndexOf(BaseTypes, type.ToLower()) < 0)
				throw new DatabaseException(2715, "Column or parameter: Cannot find data type {0}.", type);
			column.Type = type.ToLower();
			column.Precision = precision == "" ? 0 : int.Parse(precision);
			column.Scale = scale == "" ? 0 : int.Parse(scale);
		}

		/// <summary>
		/// Reads from start to the first space outside quotes and parentheses, e.g. "(getdate())"
		/// or "'a b'".
		/// </summary>
		private static string ReadExpression(string s, ref int position)
		{
			int start = position, depth = 0;
			bool quoted = false;
			for(; position < s.Length; position++)
			{
				char c = s[position];
				if(c == '\'')
					quoted = !quoted;
				else if(!quoted && c == '(')
					depth++;
				else if(!quoted && c == ')')
					depth--;
				else if(!quoted && depth == 0 && char.IsWhiteSpace(c))
					break;
			}
			return s.Substring(start, position - start);
		}
		/// <summary>
		/// Keeps an expression in one form: inside one pair of parentheses, so "0", "(0)" and
		/// "((0))" are all kept as "(0)".
		/// </summary>
		private static string Normalize(string expression)
		{
			string e = expression.Trim();
			while(e.StartsWith("(") && Enclosed(e))
				e = e.Substring(1, e.Length - 2).Trim();
			return "(" + e + ")";
		}
		/// <summary>
		/// True when the opening parenthesis of e closes at its last character.
		/// </summary>
		private static bool Enclosed(string e)
		{
			int depth = 0;
			bool quoted = false;
			for(int i = 0; i < e.Length; i++)
			{
				if(e[i] == '\'')
					quoted = !quoted;
				else if(!quoted && e[i] == '(')
					depth++;
				else if(!quoted && e[i] == ')' && --depth == 0)
					return i == e.Length - 1;
			}
			return false;
		}
		/// <summary>
		/// Splits at the commas outside quotes and parentheses.
		/// </summary>
		private static List<string> SplitList(string list)
		{
			List<string> parts = new List<string>();
			int depth = 0, start = 0;
			bool quoted = false;
			for(int i = 0; i <= list.Length; i++)
			{
				if(i == list.Length || (!quoted && depth == 0 && list[i] == ','))
				{
					if(list.Substring(start, i - start).Trim() != "")
						parts.Add(list.Substring(start, i - start).Trim());
					start = i + 1;
				}
				else if(list[i] == '\'')
					quoted = !quoted;
				else if(!quoted && list[i] == '(')
					depth++;
				else if(!quoted && list[i] == ')')
					depth--;
			}
			return parts;
		}
		/// <summary>
		/// "[a], [b] DESC": each column must be in the table or view.
		/// </summary>
		private void SetKeys(DbObject table, DbObject key, string list)
		{
			foreach(string part in SplitList(list))
			{
				Match m = Match(part, "^" + Id + @"(?:\s+(ASC|DESC))?$");
				string name = Unquote(m.Groups[1].Value);
				if(table.XType == "U")
					name = this.FindColumn(table, name).Name;
				key.Keys.Add(new string[] {name, m.Groups[2].Success ? m.Groups[2].Value.ToUpper() : "ASC"});
			}
			if(key.Clustered && (table.Indexes.Exists(delegate(DbObject i) { return i.Clustered; }) || this.Children(table, "PK UQ").Exists(delegate(DbObject k) { return k.Clustered; })))
				throw new DatabaseException(1902, "Cannot create more than one clustered index on table '{0}'.", table.Name);
			if(table.Indexes.Exists(delegate(DbObject i) { return string.Equals(i.Name, key.Name, StringComparison.OrdinalIgnoreCase); }))
				throw new DatabaseException(1913, "There is already an index on table '{0}' named '{1}'.", table.Name, key.Name);
		}

		private void AddForeignKey(DbObject table, Match m)
		{
			DbObject key = new DbObject();
			key.Name = Unquote(m.Groups[1].Value);
			this.SetKeys(table, key, m.Groups[2].Value);
			DbObject referenced;
			if(!this.objects.TryGetValue(Unquote(m.Groups[3].Value), out referenced) || referenced.XType != "U")
				throw new DatabaseException(1767, "Foreign key '{0}' references invalid table '{1}'.", key.Name, Unquote(m.Groups[3].Value));
			DbObject columns = new DbObject();
			this.SetKeys(referenced, columns, m.Groups[4].Value);
			List<DbObject> candidates = this.Children(referenced, "PK UQ");
			candidates.AddRange(referenced.Indexes.FindAll(delegate(DbObject i) { return i.Unique; }));
			foreach(DbObject candidate in candidates)
				if(candidate.Keys.Count == columns.Keys.Count && columns.Keys.TrueForAll(delegate(string[] c) { return candidate.Keys.Exists(delegate(string[] k) { return k[0] == c[0]; }); }))
					key.ReferencedKey = candidate;
			if(key.ReferencedKey == null)
				throw new DatabaseException(1776, "There are no primary or candidate keys in the referenced table '{0}' that match the referencing column list in the foreign key '{1}'.", referenced.Name, key.Name);
			key.ReferencedTable = referenced;
			columns.Keys.ForEach(delegate(string[] c) { key.ReferencedColumns.Add(c[0]); });
			string options = m.Groups[5].Value;
			key.DeleteCascade = Match(options, @"ON\s+DELETE\s+CASCADE").Success;
			key.UpdateCascade = Match(options, @"ON\s+UPDATE\s+CASCADE").Success;
			key.NotForReplication = Match(options, @"NOT\s+FOR\s+REPLICATION").Success;
			this.Add(key, "F", table);
		}

		private void CreateIndex(Match m)
		{
			DbObject table = this.Find(Unquote(m.Groups[4].Value), "U V");
			DbObject index = new DbObject();
			index.XType = "I";
			index.Parent = table;
			index.Name = Unquote(m.Groups[3].Value);
			index.Unique = m.Groups[1].Success;
			index.Clustered = m.Groups[2].Value.Trim().ToUpper() == "CLUSTERED";
			string options = m.Groups[6].Value;
			index.PadIndex = Match(options, @"\bPAD_INDEX\b").Success;
			index.IgnoreDupKey = Match(options, @"\bIGNORE_DUP_KEY\b").Success;
			Match fill = Match(options, @"FILLFACTOR\s*=\s*(\d+)");
			index.FillFactor = fill.Success ? int.Parse(fill.Groups[1].Value) : 0;
			this.SetKeys(table, index, m.Groups[5].Value);
			if(this.Children(table, "PK UQ").Exists(delegate(DbObject k) { return string.Equals(k.Name, index.Name, StringComparison.OrdinalIgnoreCase); }))
				throw new DatabaseException(1913, "There is already an index on table '{0}' named '{1}'.", table.Name, index.Name);
			// Any first index on a view is accepted, whereas SQL Server requires that index to be
			// unique and clustered.
			table.Indexes.Add(index);
		}
		private void DropIndex(DbObject table, string name)
		{
			DbObject index = table.Indexes.Find(delegate(DbObject i) { return string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase); });
			if(index == null)
				throw new DatabaseException(3703, "Cannot drop the index '{0}.{1}', because it does not exist or you do not have permission.", table.Name, name);
			foreach(DbObject other in this.objects.Values)
				if(other.ReferencedKey == index)
					throw new DatabaseException(3725, "The index '{0}' is being referenced by foreign key constraint '{1}'.", name, other.Name);
			table.Indexes.Remove(index);
		}

		/// <summary>
		/// Views, procedures, functions, triggers and rules keep their script, and those of the
		/// first four the QUOTED_IDENTIFIER and ANSI_NULLS settings it was run with. ALTER VIEW
		/// keeps the script in its CREATE form.
		/// </summary>
		private void CreateModule(Match m, string script, Dictionary<string, string> settings)
		{
			string kind = m.Groups[2].Value.ToUpper();
			string name = Unquote(m.Groups[3].Value);
			DbObject module = new DbObject();
			if(m.Groups[1].Value.ToUpper() == "ALTER")
			{
				if(kind != "VIEW")
					throw new DatabaseException(102, "Incorrect syntax: the SQL Server stand-in alters only views.");
				module = this.Find(name, "V");
				script = "CREATE" + script.Substring(5);
			}
			module.Name = name;
			module.Text = script;
			if(kind != "RULE")
			{
				module.QuotedIdent = settings.ContainsKey("QUOTED_IDENTIFIER") ? settings["QUOTED_IDENTIFIER"] : "ON";
				module.AnsiNulls = settings.ContainsKey("ANSI_NULLS") ? settings["ANSI_NULLS"] : "ON";
			}
			if(module.XType == "V")
				return;
			DbObject parent = null;
			string xtype = kind.StartsWith("PROC") ? "P" : kind.Substring(0, 1);
			if(kind == "FUNCTION")
				xtype = Match(m.Groups[4].Value, @"\)\s*RETURNS\s+TABLE\b").Success ? "IF" : Match(m.Groups[4].Value, @"\)\s*RETURNS\s+@\w+\s+TABLE\b").Success ? "TF" : "FN";
			else if(kind == "TRIGGER")
				parent = this.Find(Unquote(Match(m.Groups[4].Value, @"^\s*ON\s+" + Id).Groups[1].Value), "U V");
			this.Add(module, xtype == "T" ? "TR" : xtype, parent);
		}

		private void Protect(Match m)
		{
			string statement = m.Groups[1].Value.ToUpper();
			string action = m.Groups[2].Value.ToUpper();
			DbObject target;
			if(!this.objects.TryGetValue(Unquote(m.Groups[3].Value), out target))
				throw new DatabaseException(15151, "Cannot find the object '{0}', because it does not exist or you do not have permission.", Unquote(m.Groups[3].Value));
			string account = Unquote(m.Groups[4].Value);
			if(!this.roles.ContainsKey(account))
				throw new DatabaseException(15151, "Cannot find the user '{0}', because it does not exist or you do not have permission.", account);
			Predicate<object[]> same = delegate(object[] p) { return (string)p[1] == action && (string)p[2] == target.Name && string.Equals((string)p[3], account, StringComparison.OrdinalIgnoreCase); };
			// A permission given WITH GRANT OPTION keeps it through a plain GRANT, and is revoked
			// only with CASCADE.
			object[] held = this.permissions.Find(same);
			bool grantable = held != null && (int)held[0] == 204;
			// Here only REVOKE needs CASCADE for a grantable permission, whereas SQL Server asks
			// for it on DENY as well.
			if(statement == "REVOKE" && grantable && !m.Groups[6].Success)
				throw new DatabaseException(4611, "To revoke or deny grantable privileges, specify the CASCADE option.");
			this.permissions.RemoveAll(same);
			if(statement != "REVOKE")
				this.permissions.Add(new object[] {statement == "DENY" ? 206 : m.Groups[5].Success || grantable ? 204 : 205, action, target.Name, this.RoleName(account)});
		}
		private string RoleName(string name)
		{
			foreach(string role in this.roles.Keys)
				if(string.Equals(role, name, StringComparison.OrdinalIgnoreCase))
					return role;
			return name;
		}

		/// <summary>
		/// The system procedures that the program calls, with their arguments as N'...' or '...'.
		/// </summary>
		private void Procedure(string procedure, string arguments)
		{
			List<string> args = new List<string>();
			// Only quoted arguments are read, so an unquoted name or NULL is skipped and later
			// arguments move up a place: sp_addtype T, 'int' gives "int" as the name.
			foreach(Match a in Regex.Matches(arguments, @"N?'((?:[^']|'')*)'"))
				args.Add(a.Groups[1].Value.Replace("''", "'"));
			string name = args.Count > 0 ? args[0] : "";
			switch(procedure)
			{
				case "sp_addtype":
					Match m = Match(args[1].Trim(), "^" + TypeSpec + "$");
					if(this.types.ContainsKey(name))
						throw new DatabaseException(15029, "The type '{0}' already exists in the database.", name);
					Column type = new Column();
					this.SetType(type, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
					type.Name = name;
					type.Nullable = args.Count < 3 || args[2].Trim().ToUpper() != "NOT NULL";
					this.types[name] = type;
					break;
				case "sp_droptype":
					if(!this.types.ContainsKey(name))
						throw new DatabaseException(15002, "The type '{0}' does not exist in the database.", name);
					foreach(DbObject table in this.objects.Values)
						if(table.Columns.Exists(delegate(Column c) { return string.Equals(c.Type, name, StringComparison.OrdinalIgnoreCase); }))
							throw new DatabaseException(15180, "Cannot drop. The data type '{0}' is being used.", name);
					if(this.types[name].Rule != null)
						throw new DatabaseException(15180, "Cannot drop. The data type '{0}' is bound to a rule.", name);
					this.types.Remove(name);
					break;
				case "sp_addrole":
				case "sp_addapprole":
					if(this.roles.ContainsKey(name))
						throw new DatabaseException(15023, "User, group, or role '{0}' already exists in the current database.", name);
					this.roles[name] = procedure == "sp_addapprole";
					break;
				case "sp_droprole":
				case "sp_dropapprole":
					if(!this.roles.ContainsKey(name) || this.roles[name] != (procedure == "sp_dropapprole"))
						throw new DatabaseException(15014, "The role '{0}' does not exist in the current database.", name);
					this.roles.Remove(name);
					this.permissions.RemoveAll(delegate(object[] p) { return string.Equals((string)p[3], name, StringComparison.OrdinalIgnoreCase); });
					break;
				case "sp_bindrule":
					this.Find(name, "R");
					// A futureonly argument is ignored. A rule bound to a type is kept on the type
					// only, not passed to the existing columns of that type, as SQL Server does
					// when futureonly is not given.
					this.Bind(args[1], this.objects[name].Name);
					break;
				case "sp_unbindrule":
					this.Bind(name, null);
					break;
				case "sp_refreshview":
					// Only checks that the view exists; nothing is refreshed.
					this.Find(name, "V");
					break;
				default:
					throw new DatabaseException(2812, "Could not find stored procedure '{0}'.", procedure);
			}
		}
		/// <summary>
		/// Binds a rule to "table.column" or to a user-defined type; a null rule unbinds.
		/// </summary>
		private void Bind(string binding, string rule)
		{
			int dot = binding.IndexOf('.');
			if(dot < 0 && this.types.ContainsKey(binding))
				this.types[binding].Rule = rule;
			else if(dot > 0 && this.objects.ContainsKey(binding.Substring(0, dot)) && this.objects[binding.Substring(0, dot)].XType == "U")
				this.FindColumn(this.objects[binding.Substring(0, dot)], binding.Substring(dot + 1)).Rule = rule;
			else
				throw new DatabaseException(15148, "The data type or table column '{0}' does not exist or you do not have permission.", binding);
		}
		/// <summary>
		/// The bindings of a rule: type names and "table.column".
		/// </summary>
		private List<string> RuleUsers(string rule)
		{
			List<string> users = new List<string>();
			foreach(Column type in this.types.Values)
				if(type.Rule == rule)
					users.Add(type.Name);
			foreach(DbObject table in this.objects.Values)
				foreach(Column column in table.Columns)
					if(column.Rule == rule)
						users.Add(table.Name + "." + column.Name);
			return users;
		}
	}
}
