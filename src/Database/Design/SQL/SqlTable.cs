/*
 * Models a table as a lazily loaded list of SqlColumn objects and moves the live table toward a
 * new design column by column. UpdateTo asks dependent objects to drop their dependency, updates
 * or adds columns, drops missing ones only when DropOldObjects is set, copies the new columns in,
 * and marks dependent views for refresh. Equals compares columns by name, and UpdateTo uses it to
 * skip unchanged tables.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Data;
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlTable : SqlObject, ICloneable
	{
		/// <summary>
		/// Null until Load or Clone sets it; the Columns getter uses that null to decide whether to
		/// call Load.
		/// </summary>
		private SqlTableColumnsCollection _columns;

		public SqlTable(SqlDatabaseDesign Db, string Name) : base(Db, Name)
		{ }

		/// <summary>
		/// Sets only the name and no database, so _columns must be set before Columns is read.
		/// </summary>
		public SqlTable(string name) => Name = name;

		public SqlTableColumnsCollection Columns
		{
			get
			{
				if(_columns == null)
					Load();
				return _columns;
			}
		}

		public override void Load()
		{
			// Columns are matched by the table's ObjectId and sorted by Ordinal_Position, keeping
			// catalog order in the collection and in CREATE TABLE scripts.
			DataRow[] ColumnDescription = DB.SysColumns.Select ("Object_Id=" + ObjectId, "Ordinal_Position");
			_columns = new SqlTableColumnsCollection();

			foreach(DataRow Row in ColumnDescription)
				_columns.Add (new SqlColumn (this, (string)Row["Column_Name"]));
		}

		public override bool HasData
		{
			get { return true; }
		}

		/// <summary>
		/// Merges every column's dependencies, adding each name once even when several columns
		/// share it.
		/// </summary>
		public override StringCollection DependsOn ()
		{
			StringCollection Parents = new StringCollection();
			foreach(SqlColumn column in Columns)
				foreach(string parent in column.DependsOn())
					if(!Parents.Contains (parent))
						Parents.Add (parent);
			return Parents;
		}

		public override void UpdateTo(DatabaseDesignObject newSchema)
		{
			Debug.WriteLine (string.Format("SqlTable.UpdateTo({0}): Start", this.Name));
			if(!(newSchema is SqlTable))
				throw new ArgumentException ("SqlTable.UpdateTo accepts only SqlTable objects");
				
			SqlTable NewTable = (SqlTable)newSchema;
			
			// Returns at once when Equals finds no column difference, so no statement is executed.
			if(Equals(NewTable))
				return; // No change
			
			// Remove dependancies
			Debug.WriteLine (string.Format ("SqlTable.UpdateTo - remove dependancies"));
			// Copied to an array first because RemoveDependancyOn may change the dependency list;
			// names no longer in DB.Objects are skipped.
			string[] Dependancies = DB.DependantObjects(QualifiedName); // The list might change in mid loop
			foreach(string Dependancy in Dependancies)
			{
				Debug.WriteLine (string.Format("SqlTable.UpdateTo - remove dependancy on {0}", Dependancy));
				if(DB.Objects.Contains(Dependancy))
					DB.Objects[Dependancy].RemoveDependancyOn (Name, false);
			}
			
			// Advance: Update columns
			Debug.WriteLine (string.Format ("SqlTable.UpdateTo - update columns"));
			// Columns present in both designs are updated only when they differ; columns new to
			// the design are created on the live table.
			foreach(SqlColumn Column in NewTable.Columns)
				if(Columns.Contains (Column.Name))
				{
					if(Column != Columns[Column.Name])
						Columns[Column.Name].UpdateTo(Column);
				}
				else
					Column.CreateInDatabase(DB);
					
			// Retreat: Drop old columns
			Debug.WriteLine (string.Format ("SqlTable.UpdateTo - drop old columns"));
			if(DB.DropOldObjects)
			{
				foreach(SqlColumn Column in Columns)
					if(!NewTable.Columns.Contains (Column.Name))
						Column.DeleteFromDatabase();
			}
			
			// Recreate column collection
			Debug.WriteLine (string.Format ("SqlTable.UpdateTo - create new columns"));
			// Rebuilt from clones of the new columns pointed at this table, so later changes never
			// reach the new design's objects.
			Columns.Clear();
			foreach(SqlColumn Column in NewTable.Columns)
			{
				SqlColumn NewColumn = (SqlColumn)Column.Clone();
				NewColumn.Table = this;
				Columns.Add(NewColumn);
			}
			// Mark all views dependant on this table for refresh
			DB.MarkDependantViewsForRefresh(QualifiedName);
			Debug.WriteLine (string.Format("SqlTable.UpdateTo({0}): End", this.Name));
		}

		public override bool Equals (object obj)
		{
			if(!(obj is SqlTable))
				return false;
				
			SqlTable Table = (SqlTable)obj;
			
			// Two tables are equal when they have the same column names and the matching columns
			// compare equal; the table name is ignored. A column that only this table has counts
			// only where old objects are dropped, since UpdateTo keeps it otherwise.
			foreach(SqlColumn Column in Columns)
				if(Column != Table.Columns[Column.Name] && (Table.Columns.Contains(Column.Name) || DB == null || DB.DropOldObjects))
					return false;
					
			foreach(SqlColumn Column in Table.Columns)
				if(!Columns.Contains (Column.Name))
					return false;
			
			return true;
		}

		public static bool operator!=(SqlTable a, SqlTable b) => !(a == b);

		/// <summary>
		/// Two null references are equal; otherwise the left operand's Equals decides, so a null
		/// left with a non-null right gives false.
		/// </summary>
		public static bool operator==(SqlTable a, SqlTable b) => (object)a == null ? (object)b == null : a.Equals(b);

		public override int GetHashCode () => Columns.GetHashCode ();

		public override void CreateInDatabase(DatabaseDesign db)
		{
			// Each column script is followed by a comma and the last comma is cut; for columns Id
			// and Name this gives CREATE TABLE [T] (Id script,Name script), and no columns give
			// ().
			string Columns = "";
			foreach(SqlColumn Column in this.Columns)
				Columns = Columns + Column.GetColumnScript() + ",";
			if(Columns.Length > 0)
				Columns = Columns.Substring (0, Columns.Length - 1);
			string Script = string.Format ("CREATE TABLE [{0}] ({1})", Name.Replace("]", "]]"), Columns);
			SqlDatabaseDesign Db = SqlObject.ConvertToSqlDb(db,  "SqlTable.CreateInDatabase");
			Db.ExecuteNonQuery (new string[] {Script});
		}
		
		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery (new string[]{string.Format ("DROP TABLE [{0}]", Name.Replace("]", "]]"))});
		}
		
		public override string TypeName
		{
			get { return GetTypeName(); }
		}

		public static string GetQualifiedName(string name)
		{
			return string.Format ("{0}.{1}", GetTypeName(), name);
		}
		/// <summary>
		/// U is the type code; GetQualifiedName turns Orders into U.Orders.
		/// </summary>
		public static string GetTypeName() => "U";
		public object Clone()
		{
			SqlTable table = new SqlTable(this.Name);
			// Given its own column set, so the clone never loads columns from a database.
			table._columns = new SqlTableColumnsCollection();
			foreach(SqlColumn column in this.Columns)
				table.Columns.Add ((SqlColumn)column.Clone());
			return table;
		}

	}
}
