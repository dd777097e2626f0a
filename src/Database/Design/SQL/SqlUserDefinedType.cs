/*
 * Models a user-defined data type as a base type with precision, scale and nullability, read from
 * its database's SysUserDefinedTypes table and scripted with sp_addtype and sp_droptype. It
 * depends on no other object, and KeyDifference treats any inequality as a key change.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlUserDefinedType : SqlObject
	{
		public SqlUserDefinedType(SqlDatabaseDesign db, string name) : base (db, name)
		{}

		public SqlUserDefinedType() : base ()
		{
		}

		protected override void AddProperties()
		{
			base.AddProperties ();
			// The defaults are an empty type name, zero precision and scale, and nulls not
			// allowed.
			Properties.AddProperty ("BaseDataType", "");
			Properties.AddProperty ("BasePrecision", 0);
			Properties.AddProperty ("BaseScale", 0);
			Properties.AddProperty ("AllowNulls", false);
		}
		
		public string BaseDataType
		{
			get { return (string)Properties ["BaseDataType"]; }
			set { Properties ["BaseDataType"] = value; }
		}

		public int BasePrecision
		{
			get { return (int)Properties ["BasePrecision"]; }
			set { Properties ["BasePrecision"] = value; }
		}

		public int BaseScale
		{
			get { return (int)Properties ["BaseScale"]; }
			set { Properties ["BaseScale"] = value; }
		}

		public bool AllowNulls
		{
			get { return (bool)Properties ["AllowNulls"]; }
			set { Properties ["AllowNulls"] = value; }
		}

		public override void Load()
		{
			// Rows.Find needs the table's key to be the type name; a missing type throws instead
			// of keeping the defaults.
			DataRow Row = DB.SysUserDefinedTypes.Rows.Find(Name);
			
			if(Row == null)
				throw new InvalidOperationException(string.Format("User-defined type {0} was not found in database {1}", Name, DB.Name));
			
			BaseDataType = (string)Row["Base_Data_Type"];
			BasePrecision = Convert.ToInt32 (Row["Numeric_Precision"]);
			BaseScale = Convert.ToInt32 (Row["Numeric_Scale"]);
			// Any nonzero Allow_Nulls value means nulls are allowed.
			AllowNulls = Convert.ToInt32 (Row["Allow_Nulls"]) == 0 ? false : true;
		}

		public override void CreateInDatabase(DatabaseDesign db)
		{
			SqlDatabaseDesign Db = SqlObject.ConvertToSqlDb(db,  "SqlUserDefinedType.CreateInDatabase");
			// The arguments are the name, the base type spelled by
			// SqlDataType.SpellWithoutQuotation, and NULL or NOT NULL; each is an N'' literal, so
			// quotes in the name are doubled.
			Db.ExecuteNonQuery ( new string[] {
					string.Format ("EXEC sp_addtype N'{0}', N'{1}', N'{2}'", Name.Replace("'", "''"), 
						SqlDataType.SpellWithoutQuotation (BaseDataType, BasePrecision, BaseScale),
						AllowNulls ? "NULL" : "NOT NULL")});
		}

		public override void DeleteFromDatabase()
		{
			DB.ExecuteNonQuery (new string[]
				{
					string.Format ("EXEC sp_droptype N'{0}'", Name.Replace("'", "''"))
				});
		}

		public override int Order
		{
			get { return -1; }
		}
		
		public override bool KeyDifference (DatabaseDesignObject other)
		{
			return !Equals (other);
		}
		
		public override string TypeName
		{
			get { return GetTypeName(); }
		}

		public static string GetTypeName()
		{
			return "UDT";
		}

		/// <summary>
		/// For Zip this returns UDT.Zip, the form SqlRule.DependsOn builds for a binding with no
		/// dot.
		/// </summary>
		public static string GetQualifiedName(string objName)
		{
			return GetTypeName() + "." + objName;
		}

		public override StringCollection DependsOn()
		{
			StringCollection Parents = new StringCollection();
			return Parents;
		}
	}
}
