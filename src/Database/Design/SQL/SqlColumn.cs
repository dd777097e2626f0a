/*
 * Models one table column whose values live in a property bag that is created and sealed on first
 * use. The table constructor fills the bag from the owning database's SysColumns row. It also
 * stores the loaded row-guid flag and default-constraint name in _was fields, which let
 * SaveToDatabase tell what changed. The script helpers build column DDL fragments.
 * CreateInDatabase adds the column, SaveToDatabase alters it in place, and DeleteFromDatabase
 * drops its default and then the column. UpdateTo copies another column's properties and then
 * saves them, with the _was fields still holding the previous state.
 */
using System;
using System.Data;
using System.Diagnostics;
using Selvoro.System.Collections;
using System.Collections.Specialized;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlColumn : ICloneable
	{
		#region Constructors
		/// <summary>
		/// Finds the row by the (table name, column name) key of SysColumns and throws
		/// ArgumentException if none matches. NULL Prec, Scale and Default_Id become 0, and NULL
		/// Collation, Default_Text and Default_Name become "", so the later "" checks mean "none".
		/// </summary>
		public SqlColumn(SqlTable table, string name)
			:this()
		{
			DataRow r = table.DB.SysColumns.Rows.Find(new object[] {table.Name, name});
			if (r == null) throw new ArgumentException(string.Format("SqlColumn didn't find the column {0} in table {1}", name, table.Name));
			TableName = (string)r["Object_Name"];
			Name = (string)r["Column_Name"];
			DataType = (string)r["Data_Type"];
			Precision = Convert.ToInt32(r["Prec"]==DBNull.Value ? 0 : r["Prec"]);
			Scale = Convert.ToInt32(r["Scale"]==DBNull.Value ? 0 : r["Scale"]);
			IsIdentity = Convert.ToBoolean(r["Is_Identity"]);
			_wasIdentity = IsIdentity;
			IsIdentityNotForReplication = Convert.ToBoolean(r["Is_Identity_Not_For_Replication"]);
			// Seed and increment are read only for identity columns; for other columns both are
			// set to 0.
			if (IsIdentity)
			{

				IdentitySeed = Convert.ToInt32(r["Identity_Seed"]);
				IdentityIncrement = Convert.ToInt32(r["Identity_Increment"]);
			}
			else
			{
				IdentitySeed = 0;
				IdentityIncrement = 0;
			}
			IsNullable = Convert.ToBoolean(r["Is_Nullable"]);
			IsRowGuid = Convert.ToBoolean(r["Is_Row_Guid"]);
			_wasRowGuid = IsRowGuid;
			Collation = r["Collation"]==DBNull.Value ? "" : (string)r["Collation"];
			DefaultText = r["Default_Text"]==DBNull.Value ? "" : (string)r["Default_Text"];
			DefaultName = r["Default_Name"]==DBNull.Value ? "" : (string)r["Default_Name"];
			// The default constraint found at load time is remembered under its database name, so
			// SaveToDatabase and DeleteFromDatabase can drop it even after DefaultName has been
			// changed.
			_wasDefaultName = DefaultName;
			// Used by DependsOn to select this column's default in SysDepends; 0 when the column
			// has no default.
			_defaultId = Convert.ToInt32(r["Default_Id"]==DBNull.Value ? 0 : r["Default_Id"]);
			// _table is assigned last because the TableName setter throws once _table is set;
			// assigning it earlier would make the TableName line above fail.
			_table = table;
		}
		private int _defaultId = 0;
		private string _wasDefaultName = "";
		/// <summary>
		/// Leaves every property at its bag default and no table; Clone relies on this.
		/// </summary>
		public SqlColumn()
		{

		}
		
		/// <summary>
		/// Holds fifteen entries. Precision is stored under the key "Prec", and the bag is sealed
		/// after the last AddProperty.
		/// </summary>
		private void InitProperties()
		{
			_properties = new PropertyBag();

			_properties.AddProperty("TableName", "");
			_properties.AddProperty("Name", "");
			_properties.AddProperty("DataType", "");
			_properties.AddProperty("Prec", 0);
			_properties.AddProperty("Scale", 0);
			_properties.AddProperty("IsIdentity", false);
			_properties.AddProperty("IdentitySeed", 0);
			_properties.AddProperty("IdentityIncrement", 0);
			_properties.AddProperty("IsIdentityNotForReplication", false);
			_properties.AddProperty("IsNullable", false);
			_properties.AddProperty("IsRowGuid", false);
			_properties.AddProperty("Collation", "");
			_properties.AddProperty("OrdinalPosition", 0);
			_properties.AddProperty("DefaultText", "");
			_properties.AddProperty("DefaultName", "");

			_properties.Seal ();			
		}
		#endregion
		#region Properties

		/// <summary>
		/// The table name may change only while the column has no owning table.
		/// </summary>
		public string TableName
		{ get { return (string)Properties["TableName"];} set {
																 if (_table != null) throw new InvalidOperationException("SqlColumn.TableName cannot be changed for columns that are already added to a table");
																 Properties["TableName"]=value;}}
		/// <summary>
		/// Table can be assigned once; any later assignment throws, even with the same table.
		/// </summary>
		public SqlTable Table
		{ get {return _table;} set {
										if (_table != null) throw new InvalidOperationException("SqlColumn objects cannot be reassigned to new tables");
										_table = value;
									}}
		public string Name
		{ get { return (string)Properties["Name"];} set {Properties["Name"]=value;}}
		public string DataType
		{ get { return (string)Properties["DataType"];} set {Properties["DataType"]=value;}}
		public int Precision
		{ get { return (int)Properties["Prec"];} set {Properties["Prec"]=value;}}
		public int Scale
		{ get { return (int)Properties["Scale"];} set {Properties["Scale"]=value;}}
		public bool IsIdentity
		{ get { return (bool)Properties["IsIdentity"];} set {Properties["IsIdentity"]=value;}}
		public bool IsIdentityNotForReplication
		{ get { return (bool)Properties["IsIdentityNotForReplication"];} set {Properties["IsIdentityNotForReplication"]=value;}}
		public int IdentitySeed
		{ get { return (int)Properties["IdentitySeed"];} set {Properties["IdentitySeed"]=value;}}
		public int IdentityIncrement
		{ get { return (int)Properties["IdentityIncrement"];} set {Properties["IdentityIncrement"]=value;}}
		public bool IsNullable
		{ get { return (bool)Properties["IsNullable"];} set {Properties["IsNullable"]=value;}}
		public bool IsRowGuid
		{ get { return (bool)Properties["IsRowGuid"];} set {Properties["IsRowGuid"]=value;}}
		public string Collation
		{ get { return (string)Properties["Collation"];} set {Properties["Collation"]=value;}}
		public int OrdinalPosition
		{ get { return (int)Properties["OrdinalPosition"];} set {Properties["OrdinalPosition"]=value;}}
		public string DefaultText
		{ get { return (string)Properties["DefaultText"];} set {Properties["DefaultText"]=value;}}
		public string DefaultName
		{ get { return (string)Properties["DefaultName"];} set {Properties["DefaultName"]=value;}}
		/// <summary>
		/// Created lazily, so a column built with the parameterless constructor gets its bag on
		/// first access.
		/// </summary>
		public PropertyBag Properties { get {if (_properties == null) InitProperties (); return _properties;}}

		#endregion
		#region private properties

		private PropertyBag _properties;
		private SqlTable _table;
		bool _wasIdentity;
		bool _wasRowGuid;

		#endregion
		#region private methods
		private string Quote (string value)
		{
			return "[" + value + "]";
		}

		#endregion
		#region Script generation

		/// <summary>
		/// Joins name, type, collation, default (without WITH VALUES), identity, ROWGUIDCOL and
		/// nullability with single spaces, so empty parts leave runs of spaces. Only the name has
		/// "]" doubled.
		/// </summary>
		public string GetColumnScript()
		{

			return string.Format("[{0}] {1} {2} {3} {4} {5} {6}", 
				Name.Replace("]", "]]"), 
				GetTypeScript(),
				GetCollationScript(),
				GetDefaultScript(false),				
				GetIdentityScript(),
				IsRowGuid ? "ROWGUIDCOL" : "",
				IsNullable ? "NULL" : "NOT NULL");


		}

		private string GetTypeScript()
		{
			return SqlDataType.Spell(DataType, Precision, Scale);
		}

		private string GetDefaultScript(bool withValues)
		{
			if (DefaultText == "") return "";
			// WITH VALUES is added only when a column is created, so existing rows get the default
			// when a nullable column is added.
			// A default with no name is left to the server to name.
			return (DefaultName == "" ? "" : "CONSTRAINT [" + DefaultName.Replace("]", "]]") + "] ") + "DEFAULT (" + DefaultText + ")" + (withValues ? " WITH VALUES" : "");
		}
		private string GetCollationScript()
		{
			if (Collation == "") return "";

			return "COLLATE " + Collation;
		}

		private string GetIdentityScript()
		{
			string s = "";
			// For seed 1 and increment 1 without NOT FOR REPLICATION this yields "IDENTITY(1,1) "
			// with a trailing space.
			if (IsIdentity) s = string.Format("IDENTITY({0},{1}) {2}", IdentitySeed, IdentityIncrement, IsIdentityNotForReplication ? "NOT FOR REPLICATION" : "");
			

			return s;
		}


		#endregion
		/// <summary>
		/// Returns "xtype.name" keys for each SysDepends row whose Id equals the default's id, with
		/// the xtype trimmed. It needs Table to be set.
		/// </summary>
		public StringCollection DependsOn()
		{
			StringCollection st = new StringCollection();
			DataRow[] r = Table.DB.SysDepends.Select(string.Format("Id='{0}'", _defaultId));
			foreach(DataRow row in r) 
				st.Add(((string)row["Depends_On_XType"]).Trim()+ "."+row["Depends_On_Name"]);
			return st;


		}

		#region Update, Save, Create, and Delete

		/// <summary>
		/// Because the _was fields are not copied, SaveToDatabase compares the new values with the
		/// state last loaded or saved.
		/// </summary>
		public void UpdateTo(SqlColumn other)
		{
			Debug.WriteLine("SqlColumn.UpdateTo: Start");
			Properties.CopyFrom (other.Properties);
			SaveToDatabase();
			Debug.WriteLine("SqlColumn.UpdateTo: End");

		}

		/// <summary>
		/// Order matters: drop the old default, alter type, collation and nullability, toggle
		/// ROWGUIDCOL, then re-add the default. Nothing runs when TableName is null.
		/// </summary>
		public void SaveToDatabase()
		{
			string sql="";

			if (TableName != null)
			{

				// Dropping the remembered default first lets ALTER COLUMN change the type of a
				// column that has a default bound to it.
				if (_wasDefaultName != "")
				{
					sql = string.Format("ALTER TABLE [{0}] DROP CONSTRAINT [{1}];", TableName.Replace("]", "]]"), _wasDefaultName.Replace("]", "]]"));
					Table.DB.ExecuteNonQuery(new string[]{sql});
					// The dropped default is forgotten, so a later save does not drop it again.
					_wasDefaultName = "";
				}


				
				// ALTER COLUMN restates only type, collation and nullability. Identity is not
				// touched, and the default and ROWGUIDCOL are handled by the surrounding steps.
				sql = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] {2} {3} {4}", 
					TableName.Replace("]", "]]"), Name.Replace("]", "]]"), GetTypeScript(),GetCollationScript(),IsNullable ? "NULL" : "NOT NULL");

				Table.DB.ExecuteNonQuery(new string[]{sql});

				// the ROWGUIDCOL setting cannot be passed through ALTER COLUMN, so it is updated separately
				
				if (IsRowGuid && !_wasRowGuid)
				{
					Table.DB.ExecuteNonQuery(new string[]{string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] ADD ROWGUIDCOL", TableName.Replace("]", "]]"), Name.Replace("]", "]]"))});
				}

				if (!IsRowGuid && _wasRowGuid) 
				{
					Table.DB.ExecuteNonQuery(new string[]{string.Format("ALTER TABLE [{0}] ALTER COLUMN [{1}] DROP ROWGUIDCOL", TableName.Replace("]", "]]"), Name.Replace("]", "]]"))});
				}
				
				// Records the applied state so that a second save does not add or drop ROWGUIDCOL
				// again.
				_wasRowGuid = IsRowGuid;

				//if there still a default
				if (DefaultText != "")
				{
					// An unnamed default gets "DF_" plus a new GUID, and the name is written back
					// to DefaultName so that the next save can drop it by name.
					if(DefaultName == "") DefaultName = "DF_" + Guid.NewGuid().ToString();
					// DefaultText is inserted exactly as stored after DEFAULT.
					sql = string.Format("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] DEFAULT {2} FOR [{3}]", TableName.Replace("]", "]]"), DefaultName.Replace("]", "]]"), DefaultText, Name.Replace("]", "]]"));
					Table.DB.ExecuteNonQuery(new string[]{sql});
					_wasDefaultName = DefaultName;
				}
			}
		}


		/// <summary>
		/// Runs against Dest, not Table.DB, but reads the table name from Table, so Table must be
		/// set. The default is scripted with WITH VALUES.
		/// </summary>
		public void CreateInDatabase(SqlDatabaseDesign Dest)
		{

			Dest.ExecuteNonQuery(new string[]{string.Format("ALTER TABLE [{0}] ADD [{1}] {2} {3} {4} {5} {6} {7};",
            Table.Name.Replace("]", "]]"),
			Name.Replace("]", "]]"),
			GetTypeScript(),
			GetCollationScript(),
			GetDefaultScript(true),
			GetIdentityScript(),
			IsRowGuid ? "ROWGUIDCOL" : "",
			IsNullable ? "NULL" : "NOT NULL")});

		}

		/// <summary>
		/// As for ALTER COLUMN, a default bound to the column is dropped first.
		/// </summary>
		public void DeleteFromDatabase()
		{
			if (_wasDefaultName != "")
				Table.DB.ExecuteNonQuery(new string[]{string.Format("ALTER TABLE [{0}] DROP CONSTRAINT [{1}];", TableName.Replace("]", "]]"), _wasDefaultName.Replace("]", "]]"))});
			// Runs after the default drop above, on the same database as the table.
			Table.DB.ExecuteNonQuery(new string[]{string.Format("ALTER TABLE [{0}] DROP COLUMN [{1}];", TableName.Replace("]", "]]"), Name.Replace("]", "]]"))});

		}
		#endregion
		#region Non-standard object members


		/// <summary>
		/// Equality is left to the == comparison of the two property bags; Table and the _was
		/// fields take no part.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is SqlColumn)) return false;
			SqlColumn other = (SqlColumn)obj;
			return this.Properties == other.Properties;
		}
		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

		/// <summary>
		/// Reference casts keep these null checks from calling the operator recursively.
		/// </summary>
		public static bool operator == (SqlColumn a, SqlColumn b)
		{

			// A null on either side equals only another null.
			if ((object)a == null || (object)b == null) return (object)a == (object)b;
			return a.Equals(b);


		}
		public static bool operator != (SqlColumn a, SqlColumn b)
		{
			if ((object)a == null || (object)b == null) return (object)a != (object)b;
			return !a.Equals(b);
		}
		public override string ToString()
		{
			return Name;
		}
		#endregion
		#region ICloneable Members

		/// <summary>
		/// The copy gets the same property values but no Table, no remembered default name and a
		/// _defaultId of 0.
		/// </summary>
		public object Clone()
		{
			SqlColumn c = new SqlColumn ();
			c.Properties.CopyFrom(Properties);
			return c;
		}

		#endregion
	}
}
