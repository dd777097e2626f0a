/*
 * Maps SQL Server objects onto the design framework. SqlObject reads its id, parent and
 * dependencies from the owning SqlDatabaseDesign's cached SysObjects and SysDepends tables, and
 * updates itself by dropping and recreating. Scripted objects load their source text into a cache
 * table filled once per database cache, keep it in the sealed Clause, QuotedIdent and AnsiNulls
 * properties, and replay it with the matching SET options. Constraints find their table through
 * SysConstraints in order to drop themselves, and functions are dropped by name.
 */
using System;
using System.Collections.Specialized;
using System.Data;

namespace Selvoro.System.Database.Design.SQL
{
	public abstract class SqlObject : DatabaseDesignObject
	{
		public enum ObjectType
		{
			Primary_Key_Constraint, Check_Constraint, Default_Constraint, Foreign_Key_Constraint, Unique_Constraint, Log,
			Scalar_Function, Inlined_Table_Function, Table_Function, Stored_Procedure, Replication_Filter_Stored_Procedure, System_Table, Trigger, User_Table, View, Extended_Stored_Procedure
		}
		/// <summary>
		/// Null marks a detached object; Attached is derived from this field alone.
		/// </summary>
		private SqlDatabaseDesign _db = null;
		/// <summary>
		/// Stays 0 when the name is not found in SysObjects. The UDT lookup in
		/// SqlSimpleScriptedObject filters on this id.
		/// </summary>
		private int _objectId = 0;

		public SqlObject(SqlDatabaseDesign Db, string name)
		{
			Name = name;
			// Name and _db must both be set before the lookup below, since it goes through DB and
			// keys on Name.
			_db = Db;
			DataRow row = DB.SysObjects.Rows.Find(Name);
			if(row != null)
				_objectId = (int)row["ObjectId"];
		}

		public SqlObject()
		{
			_db = null;
		}
		public SqlDatabaseDesign DB{get{return _db;}}
		public int ObjectId {get {return _objectId;}}
		public override bool Attached {get{return ((_db == null)? false: true);}}
		public static SqlDatabaseDesign ConvertToSqlDb(DatabaseDesign db, string classAndMethodName)
		{
			if(!(db is SqlDatabaseDesign))
				throw new ArgumentException(String.Format("{0} works only for SqlDatabases", classAndMethodName));
			return (SqlDatabaseDesign)db;
		}
		/// <summary>
		/// Doubles each closing bracket so the name can sit inside [ ]: "a]b" becomes "a]]b",
		/// giving "[a]]b]" in the SQL below.
		/// </summary>
		protected static string EscapeIdentifier(string name)
		{
			return name == null ? null : name.Replace("]", "]]");
		}
		public override void UpdateTo(DatabaseDesignObject newSchema)
		{
			global::System.Diagnostics.Debug.WriteLine("SqlObject.UpdateTo: Start");
			// Views that depend on this object are refreshed first. DeleteObject then drops
			// everything depending on it before the drop itself, and only then is the new
			// definition created, so the name is free again.
			DB.RefreshViewsOnWhichObjectDepends(this.QualifiedName);
			DB.DeleteObject(this.QualifiedName);
			newSchema.CreateInDatabase(DB);
			global::System.Diagnostics.Debug.WriteLine("SqlObject.UpdateTo: End");
		}
		public override StringCollection DependsOn() //StringCollection of qualified object names of all objects this object depends on
		{
			StringCollection result = new StringCollection();
			DataRow row =  this.DB.SysObjects.Rows.Find(this.Name);
			if(row != null)
			{
                // A DBNull Parent_Id counts as 0, meaning no parent. A nonzero one makes the
                // parent, written as its trimmed xtype plus "." plus its name, a dependency, so
                // that dependency ordering puts the parent first.
                if(Convert.ToInt32(row["Parent_Id"] == DBNull.Value?0:row["Parent_Id"]) != 0)
					result.Add(((string)row["Parent_XType"]).Trim() + "." + (string)row["Parent_Name"]);
			}
			// The Name<>Depends_On_Name clause drops self-references, which would otherwise make
			// the object appear to depend on itself. Apostrophes are doubled to keep the name
			// valid inside the filter's quotes.
			DataRow[] rows = DB.SysDepends.Select(String.Format("Name='{0}' AND Name<>Depends_On_Name", this.Name.Replace("'", "''")));
			
			foreach(DataRow r in rows)
				result.Add(((string)r["Depends_On_XType"]).Trim() + "." + r["Depends_On_Name"]);

			return result;
		}
		public override void RemoveDependancyOn(string objName, bool isDeleteAction)
		{
			// HasData is false in the base class, so only subclasses that report data refuse. Any
			// other dependant is dropped outright when something it depends on is deleted.
			if(this.HasData)
				throw new InvalidOperationException("An invalid dependancy drop was triggered - cannot drop objects that contain data. This error is not expected - call product support");
			DB.DeleteObject(QualifiedName);
		}

		/// <summary>
		/// Each enum name beside its xtype code.
		/// </summary>
		private static string[,] ObjectTypeCodes =
		{
			{"Primary_Key_Constraint","PK"},
			{"Check_Constraint","C"},
			{"Default_Constraint","D"},
			{"Foreign_Key_Constraint","F"},
			{"Unique_Constraint","UQ"},
			{"Log","L"},
			{"Scalar_Function","FN"},
			{"Inlined_Table_Function","IF"},
			{"Table_Function","TF"},
			{"Stored_Procedure","P"},
			{"Replication_Filter_Stored_Procedure","RF"},
			{"System_Table","S"},
			{"Trigger","TR"},
			{"User_Table","U"},
			{"View","V"},
			{"Extended_Stored_Procedure","X"}
		};

		/// <summary>
		/// Linear search of the table by the enum's name; it returns "" when the name has no row.
		/// </summary>
		public static string ConvertTypeToXType(SqlObject.ObjectType ObjType)
		{
			for(int i=0;i<=ObjectTypeCodes.GetUpperBound(0);i++)
				if(ObjectTypeCodes[i,0] == ObjType.ToString())
					return ObjectTypeCodes[i,1];
			return "";
		}
	}

	#region More database design objects
	/// <summary>
	/// Description of CommentObject.
	/// </summary>
	/// 
	public abstract class SqlCommentObject : SqlObject
	{
		public abstract string Script{get;}

		protected override void AddProperties()
		{
			base.AddProperties();
			// These calls run from InitProperties while Loading is true and before the bag is
			// sealed. Reading Properties here therefore neither triggers a reload nor refuses the
			// new names.
			this.Properties.AddProperty("Clause", "");
			this.Properties.AddProperty("QuotedIdent"); // custom set code will ensure a valid value
			this.Properties.AddProperty("AnsiNulls"); // custom set code will ensure a valid value
		}
		public SqlCommentObject(SqlDatabaseDesign db, string name) : base(db, name) {}
		public SqlCommentObject() {}
		public override void Load()
		{
			// The query covers every non-shipped object, so it runs once per database cache and
			// later loads only filter it.
			if(!DB.Cache.Tables.Contains("SqlCommentObject_SysComments"))
				DB.FillCacheTable("SqlCommentObject_SysComments", 
					
					@"
					SELECT
						o.name AS Name,
						o.id AS Id,
						c.text AS Text,
						c.colid,
						(SELECT COUNT(*) FROM syscomments AS i WHERE i.id = c.id) AS colcount,
						CASE OBJECTPROPERTY(o.id,'IsQuotedIdentOn') WHEN 1 THEN 'ON' WHEN 0 THEN 'OFF' ELSE NULL END AS Quoted_Ident,
						CASE OBJECTPROPERTY(o.id,'IsAnsiNullsOn') WHEN 1 THEN 'ON' WHEN 0 THEN 'OFF' ELSE NULL END AS Ansi_Nulls
					FROM
						syscomments AS c
						JOIN sysobjects AS o
						ON c.id = o.id
					WHERE
						OBJECTPROPERTY(o.id, 'IsMsShipped')=0
					", "Name", "colid");

			DataRow[] rows = this.DB.Cache.Tables["SqlCommentObject_SysComments"].Select(String.Format("Name='{0}'", Name.Replace("'", "''")));
			if(rows == null || rows.Length == 0)
				throw new ArgumentOutOfRangeException("Name", Name, String.Format("Cannot find object '{0}' in database '{1}'", Name, DB.Name));
			this.Clause = "";
			this.QuotedIdent = (string)(rows[0]["Quoted_Ident"] == DBNull.Value?null:rows[0]["Quoted_Ident"]);
			this.AnsiNulls = (string)(rows[0]["Ansi_Nulls"] == DBNull.Value?null:rows[0]["Ansi_Nulls"]);

			// Joins the text chunks of rows 0 to colcount-1. This relies on the name filter
			// returning exactly colcount rows, in colid order.
			for(int i=0;i<(int)rows[0]["colcount"];i++)
				this.Clause = this.Clause + rows[i]["Text"];
		}
		public string Clause {get {return (string)Properties["Clause"];} set {Properties["Clause"] = value;}}
		/// <summary>
		/// Values other than "ON", "OFF" or null are ignored silently, leaving the property
		/// unchanged.
		/// </summary>
		public string QuotedIdent {get {return (string)Properties["QuotedIdent"];} set {if(value == "ON" || value == "OFF" || value == null) Properties["QuotedIdent"] = value;}}
		public string AnsiNulls {get {return (string)Properties["AnsiNulls"];} set {if(value == "ON" || value == "OFF" || value == null) Properties["AnsiNulls"] = value;}}
		public override void CreateInDatabase(DatabaseDesign db)
		{
			SqlDatabaseDesign sqldb = SqlObject.ConvertToSqlDb(db, this.GetType().Name + ".CreateInDatabase");
			// A null option emits no SET statement, so the server's current setting applies when
			// the script runs.
			sqldb.ExecuteNonQuery(
				(QuotedIdent == null? "":"SET QUOTED_IDENTIFIER " + QuotedIdent + " "),
				(AnsiNulls == null? "":"SET ANSI_NULLS " + AnsiNulls + " "),
				Script
				);
		}
	}
	/// <summary>
	/// Description of Constraint.
	/// </summary>
	public abstract class SqlConstraint : SqlObject
	{
		private DataRow _constraintData = null;

		protected SqlConstraint(SqlDatabaseDesign db, string name) : base(db, name) {}
		protected SqlConstraint(){}

		protected override void AddProperties()
		{
			// TableName must be added before the bag is sealed. When the constraint is attached,
			// it is filled from SysConstraints, which throws if the constraint is absent.
			Properties.AddProperty("TableName", "");
			if(this.Attached)
				Properties["TableName"] = ConstraintData["Table_Name"];
		}
		/// <summary>
		/// Used to remember the constraint data row
		/// </summary>
		protected DataRow ConstraintData
		{
			get
			{
				if(_constraintData == null)
				{
					// The row is cached after the first lookup, so later changes to SysConstraints
					// are not seen by this object.
					_constraintData = this.DB.SysConstraints.Rows.Find(this.Name);
					if(_constraintData == null)
						throw new InvalidOperationException(String.Format("Constraint {0} not found in database {1}", Name, DB.Name));
				}
				return _constraintData;
			}
		}

		public string TableName {get {return (string)Properties["TableName"];} set {Properties["TableName"] = value;}}
		public override void DeleteFromDatabase()
		{
			this.DB.ExecuteNonQuery(
				String.Format("ALTER TABLE [{0}] DROP CONSTRAINT [{1}]", EscapeIdentifier(this.TableName), EscapeIdentifier(this.Name))
				);
		}
	}

	public abstract class SqlSimpleScriptedObject : SqlCommentObject
	{
		public SqlSimpleScriptedObject(SqlDatabaseDesign db, string name) : base(db, name) {}
		public SqlSimpleScriptedObject(){}
		public override string Script {get {return this.Clause;}}
		public override StringCollection DependsOn()
		{
			StringCollection result = base.DependsOn();

			// UDTs ...
			if(!DB.Cache.Tables.Contains("SimpleScriptedObject_UDTDepends"))
				DB.FillCacheTable("SimpleScriptedObject_UDTDepends", @"
					SELECT 
						sc.id AS Object_Id, 
						st.name as Data_Type 
					FROM	
						syscolumns AS sc 
						JOIN systypes AS st 
						ON sc.XUserType = st.XUserType
					WHERE	
						st.xusertype > 256
					");

			// Adds one qualified user-defined type name for each column row of this object id; an
			// id of 0 selects only rows whose id is 0.
			DataRow[] rows = DB.Cache.Tables["SimpleScriptedObject_UDTDepends"].Select("Object_Id="+this.ObjectId);

			if(rows.Length > 0)
			{
				foreach(DataRow r in rows)
				{
					result.Add(SqlUserDefinedType.GetQualifiedName((string)r["Data_Type"]));
				}
			}
			return result;
		}
	}
	/// <summary>
	/// Description of Function.
	/// </summary>
	public abstract class SqlFunction : SqlSimpleScriptedObject
	{
		protected SqlFunction(SqlDatabaseDesign Db, string name) : base(Db, name) {}
		protected SqlFunction(){}

		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery(string.Format("DROP FUNCTION [{0}]", EscapeIdentifier(this.Name)));
		}

	}
	#endregion More database design objects

	#region Auxilliary classes
	public class SqlIndexColumn
	{
		public string Name = "";
		public bool Descending = true;
		public SqlIndexColumn(string name, bool descending)
		{
			this.Name = name;
			this.Descending = descending;
		}
		public override bool Equals(object obj)
		{
			if(!(obj is SqlIndexColumn))
				return false;
			SqlIndexColumn other = (SqlIndexColumn)obj;
			// Equal only when both the name and the sort direction match.
			return other.Name == this.Name && other.Descending == this.Descending;
		}
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
	#endregion Auxilliary classes
}
