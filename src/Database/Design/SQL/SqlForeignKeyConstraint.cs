/*
 * Describes a foreign key with cascade actions, a replication flag, local and referenced column
 * lists and the referenced table. When attached, Load reads the key's SysReferences row by name.
 * It lists the local columns from SysConstraintColumnUsage and takes the referenced columns from
 * the referenced key object in DB.Objects, found by its "xtype.name" key. DependsOn adds that same
 * key, loading first if needed. CreateInDatabase always reloads and then issues one ALTER TABLE
 * ... FOREIGN KEY ... REFERENCES statement.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using Selvoro.System.Collections;



namespace Selvoro.System.Database.Design.SQL
{
	public class SqlForeignKeyConstraint:SqlConstraint
	{
		#region Constructors
		public SqlForeignKeyConstraint(SqlDatabaseDesign db, string name)
			: base(db, name)
		{
		}
		public SqlForeignKeyConstraint ()
		{

		}
		protected override void AddProperties()
		{
			base.AddProperties ();
			Properties.AddProperty("OnDelete", CascadeAction.NoAction);
			Properties.AddProperty("OnUpdate", CascadeAction.NoAction);
			Properties.AddProperty("NotForReplication", false);
			Properties.AddProperty("Columns",new SqlIndexColumnsCollection());
			Properties.AddProperty("ReferencedColumns",new SqlIndexColumnsCollection());
			Properties.AddProperty("ReferencedTableName","");
		}

		public override void Load()
		{
			// A detached constraint keeps whatever property values it already has.
			if (Attached)
			{
				DataRow r = DB.SysReferences.Rows.Find(Name);
				if (r == null) throw new InvalidOperationException(string.Format("Foreign key constraint {0} was not found in database {1}", Name, DB.Name));
				// The stored integers must match the enum values, 0 for NoAction and 1 for
				// Cascade.
				OnDelete = (CascadeAction)r["On_Delete"];
				OnUpdate = (CascadeAction)r["On_Update"];
				// Any nonzero value counts as NOT FOR REPLICATION.
				NotForReplication = ((int)r["Not_For_Replication"]==0 ? false : true);
				Columns = LoadColumnList(Name);
				ReferencedTableName = (string)r["Referenced_Table_Name"];
				_referencedConstraintName = (string)r["Referenced_Constraint_Name"];

				_referencedConstraintXType = ((string)r["Referenced_Constraint_XType"]).Trim();


				// The referenced key must already be in DB.Objects as an indexed object, otherwise
				// the cast fails.
				ReferencedColumns = ((SqlIndexedObject)DB.Objects[_referencedConstraintXType + "." + _referencedConstraintName]).Columns;
			}

		}
		/// <summary>
		/// These stay "" until an attached Load, and DependsOn adds the referenced key only when
		/// the name is set.
		/// </summary>
		private string _referencedConstraintXType = "";
		private string _referencedConstraintName = "";

        
		#endregion
		#region Properties

		public CascadeAction OnDelete
		{ get {return (CascadeAction)Properties["OnDelete"];} set {Properties["OnDelete"]=value;}}
		public CascadeAction OnUpdate
		{ get {return (CascadeAction)Properties["OnUpdate"];} set {Properties["OnUpdate"]=value;}}
		public bool NotForReplication
		{ get {return (bool)Properties["NotForReplication"];} set {Properties["NotForReplication"]=value;}}
		public SqlIndexColumnsCollection Columns
		{ get {return (SqlIndexColumnsCollection)Properties["Columns"];} set {Properties["Columns"]=value;}}
		public SqlIndexColumnsCollection ReferencedColumns
		{ get {return (SqlIndexColumnsCollection)Properties["ReferencedColumns"];} set {Properties["ReferencedColumns"] = value;}}
		public string ReferencedTableName
		{ get {return (string)Properties["ReferencedTableName"];} set {Properties["ReferencedTableName"]=value;}}

		#endregion
		#region Update, Create, Save, Delete
		public override StringCollection DependsOn()
		{
			StringCollection s = base.DependsOn ();
			if (!Loaded) Load ();
			if (_referencedConstraintName != "") s.Add(_referencedConstraintXType + "." + _referencedConstraintName);
			return s;
		}
		public override void CreateInDatabase(DatabaseDesign db)
		{
			
			// Because Load runs on every call, the values come from the source database's catalog
			// whenever the constraint is attached, replacing any values set in memory.
			Load ();//load first, because if we're doing this we should be creating something with it

			SqlDatabaseDesign destDb = ConvertToSqlDb(db, "SqlForeignKeyConstraint");
			// Any action other than NoAction is written as CASCADE. For example, OnDelete =
			// Cascade and OnUpdate = NoAction add only "ON DELETE CASCADE " before the ";". Column
			// lists are inserted as the column objects name them.
			destDb.ExecuteNonQuery(new string[]{string.Format("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] FOREIGN KEY( {2} ) REFERENCES [{3}]( {4} ) " +
													(OnDelete == CascadeAction.NoAction ? ""  : "ON DELETE CASCADE ") +
													(OnUpdate == CascadeAction.NoAction ? ""  : "ON UPDATE CASCADE ") +
													(!NotForReplication ? "" : "NOT FOR REPLICATION ") +
													";", 
													EscapeIdentifier(TableName), EscapeIdentifier(Name), Columns.GetColumnsList(true), EscapeIdentifier(ReferencedTableName), ReferencedColumns.GetColumnsList(true))});
		}

		#endregion
		#region XType Constant
		public override string TypeName
		{
			get { return "F";}
		}


		#endregion
		#region Private Methods
		private SqlIndexColumnsCollection LoadColumnList(string constraintName)
		{
			SqlIndexColumnsCollection columns = new SqlIndexColumnsCollection ();
			// Doubles single quotes for the filter and sorts by ORDINAL_POSITION, so key columns
			// stay in declaration order. Each column is ascending and its name is left
			// unbracketed.
			DataRow[] r = DB.SysConstraintColumnUsage.Select(string.Format("CONSTRAINT_NAME='{0}'", constraintName.Replace("'", "''")), "ORDINAL_POSITION");
			foreach(DataRow row in r) columns.Add(new SqlIndexColumn((string)row["COLUMN_NAME"], false));
			return columns;
		}
		private string CommaList(StringCollection col)
		{
			string[] strArray = new string[col.Count];
			col.CopyTo(strArray, 0);
			return string.Join(", ", strArray);			
		}
		#endregion
		#region Enums
		public enum CascadeAction
		{NoAction=0, Cascade=1};
		#endregion

	}
}
