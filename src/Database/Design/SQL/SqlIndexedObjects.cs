/*
 * Holds an ordered list of index columns and a base for objects built on such a list. The
 * collection scripts the column names, compares lists in order and returns itself as its clone.
 * The abstract base adds TableName, IsClustered and Columns properties and decides key differences
 * by name and clustering only.
 */
using System;
using System.Collections;

using Selvoro.System.Collections;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlIndexColumnsCollection : CollectionBase, ICloneable
	{
		public SqlIndexColumnsCollection()
		{
		}
		public SqlIndexColumn this[int index]
		{
			get { return (SqlIndexColumn)base.List[index]; }
			set {base.List[index] = value;}
		}

		public void Add(SqlIndexColumn value)
		{
			base.List.Add(value);
		}
		/// <summary>
		/// The names as the columns hold them, joined by ", "; with withOrder set each descending
		/// column is followed by " DESC".
		/// </summary>
		public string GetColumnsList(bool withOrder)
		{
			string[] names = new string[base.Count];
			for (int i=0; i<base.Count; i++)
				names[i] = this[i].Name + (withOrder && this[i].Descending ? " DESC" : "");
			return string.Join(", ", names);
		}
		/// <summary>
		/// Lists are equal only when they have the same count and their columns match position by
		/// position, so the same columns in a different order differ.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is SqlIndexColumnsCollection)) return false;

			SqlIndexColumnsCollection ic = (SqlIndexColumnsCollection)obj;
			if (ic.Count != base.Count) return false;
			for (int i=0; i<base.Count; i++)
				if (!this[i].Equals(ic[i])) return false;
			
			return true;
		}
		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}	
		/// <summary>
		/// Returns this same instance, so a "clone" shares its columns with the original.
		/// </summary>
		public object Clone()
		{
			return this;
		}

	}
	public abstract class SqlIndexedObject : SqlObject
	{
		#region Constructors
		public SqlIndexedObject(SqlDatabaseDesign Db, string Name)
			: base(Db, Name)
		{

		}
		public SqlIndexedObject()
		{

		}
		protected override void AddProperties()
		{
			base.AddProperties ();
			Properties.AddProperty("TableName", "");
			Properties.AddProperty("IsClustered", false);
			Properties.AddProperty("Columns",new SqlIndexColumnsCollection());

		}

		public SqlIndexColumnsCollection Columns
		{ get {return (SqlIndexColumnsCollection)Properties["Columns"];} set {Properties["Columns"]=value;}}
		public string TableName
		{ get {return (string)Properties["TableName"];} set {Properties["TableName"]=value;}}
		public bool IsClustered
		{ get {return (bool)Properties["IsClustered"];} set {Properties["IsClustered"]=value;}}
	
		/// <summary>
		/// Reports a key difference when the other object is not indexed, or when its Name or
		/// IsClustered differs; changed columns alone do not count.
		/// </summary>
		public override bool KeyDifference(DatabaseDesignObject other)
		{
			if (!(other is SqlIndexedObject)) return true;

			SqlIndexedObject otherObject = (SqlIndexedObject)other;
			if (otherObject.Name != Name || otherObject.IsClustered != IsClustered) return true;

			return false;
		}

		#endregion
	}
}
