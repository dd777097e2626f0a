/*
 * Models one object-level permission in a SQL Server database design, read from the sysprotects,
 * sysobjects and sysusers catalogs and written back as GRANT, DENY or REVOKE statements. FillCache
 * fills one cache table per database the first time it is needed, keyed by a composite permission
 * name. ReadAllObjects creates objects from those names only, and Load later looks its own name up
 * in the same table to fill the properties. A change is applied by revoking the old permission and
 * creating the new one, and dependencies name the secured object and the account.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlPermission : SqlObject
	{
		public SqlPermission(SqlDatabaseDesign db, string name) : base(db, name) {}
		public SqlPermission() : base(){}

		protected override void AddProperties()
		{
			base.AddProperties ();
			Properties.AddProperty ("ProtectType", false);
			Properties.AddProperty ("ActionType", false);
			Properties.AddProperty ("ObjectName", false);
			Properties.AddProperty ("ObjectXType", false);
			Properties.AddProperty ("SecurityAccount", false);
			Properties.AddProperty ("WithGrantOption", false);
		}
		
		/// <summary>
		/// Only the exact strings GRANT and DENY are accepted; any other value, including a
		/// lower-case one or null, throws and leaves the stored value unchanged.
		/// </summary>
		public string ProtectType
		{
			get { return (string)Properties ["ProtectType"]; }
			set
			{
				if(value == "GRANT" || value == "DENY")
					Properties ["ProtectType"] = value;
				else
					throw new ArgumentOutOfRangeException("value", value, "Value can be either GRANT or DENY");
			}
		}

		public string ActionType
		{
			get { return (string)Properties ["ActionType"]; }
			set { Properties["ActionType"] = value; }
		}

		public string ObjectName
		{
			get { return (string)Properties ["ObjectName"]; }
			set { Properties["ObjectName"] = value; }
		}
		
		public string SecurityAccount
		{
			get { return (string)Properties ["SecurityAccount"]; }
			set { Properties["SecurityAccount"] = value; }
		}

		public bool WithGrantOption
		{
			get { return (bool)Properties ["WithGrantOption"]; }
			set { Properties["WithGrantOption"] = value; }
		}
		
		/// <summary>
		/// FillCache runs first so the cache table exists; each row yields an object holding only
		/// its Permission_Name, and its properties stay unset until Load.
		/// </summary>
		public static void ReadAllObjects(SqlDatabaseDesign db, DatabaseDesignObjects output)
		{
			FillCache(db);

			foreach(DataRow Row in db.Cache.Tables["SqlPermission_Permissions"].Select())
				output.Add(new SqlPermission(db, (string)Row["Permission_Name"]));
		}

		/// <summary>
		/// Rows.Find works because FillCache sets Permission_Name as the table key; a name with no
		/// matching row throws instead of leaving the defaults in place.
		/// </summary>
		public override void Load()
		{
			FillCache(DB);

			DataRow Row = DB.Cache.Tables["SqlPermission_Permissions"].Rows.Find(Name);

			if(Row == null)
				throw new ArgumentOutOfRangeException("Name",Name, string.Format("Cannot find object '{0}' in database '{1}'", Name, DB.Name));
				
			ProtectType     = (string)Row["Protect_Type"];
			ActionType      = (string)Row["Action_Type"];
			ObjectName      = (string)Row["Object_Name"];
			// ObjectXType has no public property, so it is set through Properties, trimmed so that
			// DependsOn builds names such as U.Orders with no padding.
			Properties["ObjectXType"] = ((string)Row["Object_XType"]).Trim();
			SecurityAccount = (string)Row["Security_Account"];
			// The query yields 1 or 0 here; Convert.ToInt32 accepts whichever integer type the
			// reader returned.
			WithGrantOption = Convert.ToInt32(Row["With_Grant_Option"]) == 1;

		}

		/// <summary>
		/// Runs the query only when the table is missing from db.Cache, so later calls reuse the
		/// first result. Permission_Name joins type, action, object and account with dots, for
		/// example GRANT.SELECT.Orders.Sales, and is passed as the key column. Rows with uid 0 are
		/// left out.
		/// </summary>
		private static void FillCache(SqlDatabaseDesign db)
		{
			if(!db.Cache.Tables.Contains("SqlPermission_Permissions"))
				db.FillCacheTable("SqlPermission_Permissions", @"
					SELECT
						Protect_Type
						+ '.' + Action_Type
						+ '.' + Object_Name
						+ '.' + Security_Account AS Permission_Name,
						Protect_Type,
						Action_Type,
						Object_Name,
						Object_XType,
						Security_Account,
						With_Grant_Option
					FROM (
						SELECT	
							CASE protecttype
								WHEN 204 THEN 'GRANT'
								WHEN 205 THEN 'GRANT'
								WHEN 206 THEN 'DENY'
							END AS Protect_Type,
							CASE [action]
								WHEN 26 THEN 'REFERENCES'
								WHEN 178 THEN 'CREATE FUNCTION'
								WHEN 193 THEN 'SELECT'
								WHEN 195 THEN 'INSERT'
								WHEN 196 THEN 'DELETE'
								WHEN 197 THEN 'UPDATE'
								WHEN 198 THEN 'CREATE TABLE'
								WHEN 203 THEN 'CREATE DATABASE'
								WHEN 207 THEN 'CREATE VIEW'
								WHEN 222 THEN 'CREATE PROCEDURE'
								WHEN 224 THEN 'EXECUTE'
								WHEN 228 THEN 'BACKUP DATABASE'
								WHEN 233 THEN 'CREATE DEFAULT'
								WHEN 235 THEN 'BACKUP LOG'
								WHEN 236 THEN 'CREATE RULE'
								ELSE ''
							END AS Action_Type,
							o.name AS Object_Name, 
							o.xtype AS Object_XType,
							u.name AS Security_Account,
							CASE protecttype
								WHEN 204 THEN 1
								ELSE 0
							END AS With_Grant_Option
						FROM	sysprotects AS p
							JOIN sysobjects AS o
							ON p.id = o.id
							JOIN sysusers AS u
							ON u.uid = p.uid
						WHERE	p.uid <> 0
					) P					
					", 
					"Permission_Name");
		}

		/// <summary>
		/// For GRANT, SELECT, object Orders, account Sales and WithGrantOption set, this builds
		/// GRANT SELECT ON [Orders] TO [Sales] WITH GRANT OPTION. A ] inside a name is doubled so
		/// the bracketed identifier stays closed.
		/// </summary>
		public override void CreateInDatabase(DatabaseDesign db)
		{
			SqlDatabaseDesign Db = SqlObject.ConvertToSqlDb(db,  GetType().Name + ".CreateInDatabase");
			Db.ExecuteNonQuery (new string[] {
				string.Format ("{0} {1} ON [{2}] TO [{3}] {4}", 
					ProtectType,
					ActionType, 
					ObjectName.Replace("]", "]]"), 
					SecurityAccount.Replace("]", "]]"),
					WithGrantOption ? "WITH GRANT OPTION" : "")});
		}
		
		public override void DeleteFromDatabase()
		{
			// A permission given WITH GRANT OPTION can only be revoked with CASCADE.
			DB.ExecuteNonQuery (new string[] {
				string.Format ("REVOKE {0} ON [{1}] TO [{2}]{3}", 
					ActionType, 
					ObjectName.Replace("]", "]]"), 
					SecurityAccount.Replace("]", "]]"),
					WithGrantOption ? " CASCADE" : "")});
		}

		/// <summary>
		/// Adds the secured object as ObjectXType.ObjectName, such as U.Orders, and the account in
		/// role form, such as RO.Sales, to what the base returns.
		/// </summary>
		public override StringCollection DependsOn()
		{
			StringCollection Objects = base.DependsOn ();
			Objects.Add (Properties ["ObjectXType"] + "." + ObjectName);
			Objects.Add (SqlRole.GetQualifiedName (SecurityAccount));
			return Objects;
		}

		/// <summary>
		/// Permissions are not among the design's objects, so a changed one is revoked and given
		/// again here rather than through DeleteObject.
		/// </summary>
		public override void UpdateTo(DatabaseDesignObject newSchema)
		{
			DeleteFromDatabase();
			newSchema.CreateInDatabase(DB);
		}

		public override void RemoveDependancyOn(string objName, bool isDeleteAction)
		{
			// Do nothing.
			// This method can be called when we delete a table or sproc or role that
			// has permissions on it. In this case, there is no way to delete the permission
			// and this method has no meaning.
		}

		public override string TypeName
		{
			get { return "PM"; }
		}
	}
}
