/*
 * Models a database role, standard or application, read from sysusers into a per-database cache
 * table and scripted with sp_addrole, sp_addapprole, sp_droprole and sp_dropapprole.
 * ReadAllObjects creates objects from the cached names, and Load reads IsAppRole back from the
 * same table by name. GetQualifiedName gives the RO-prefixed name that SqlPermission uses for its
 * dependencies.
 */
using System;
using System.Data;
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlRole : SqlObject
	{
		public SqlRole(SqlDatabaseDesign db, string name) :  base(db, name) 
		{
		}
		
		public SqlRole() : base()
		{
		}

		protected override void AddProperties()
		{
			base.AddProperties ();
			Properties.AddProperty("IsAppRole", false);
		}
		

		public bool IsAppRole
		{
			get { return (bool)Properties ["IsAppRole"]; }
			set { Properties ["IsAppRole"] = value; }
		}
		
		public static void ReadAllObjects(SqlDatabaseDesign db, DatabaseDesignObjects output)
		{
			FillCache(db);

			foreach(DataRow Row in db.Cache.Tables["SqlRole_Roles"].Select())
				output.Add(new SqlRole(db, (string)Row["Role_Name"]));
		}

		public override void Load()
		{
			FillCache(DB);

			DataRow Row = DB.Cache.Tables["SqlRole_Roles"].Rows.Find(Name);
			
			if(Row == null)
				throw new ArgumentOutOfRangeException("Name",Name, string.Format("Cannot find role '{0}' in database '{1}'", Name, DB.Name));

			IsAppRole = Convert.ToInt32(Row["Is_App_Role"]) == 1;

		}

		/// <summary>
		/// Filled once per db.Cache and keyed on Role_Name, so that Load can use Rows.Find.
		/// </summary>
		private static void FillCache(SqlDatabaseDesign db)
		{
			if(!db.Cache.Tables.Contains("SqlRole_Roles"))
				db.FillCacheTable("SqlRole_Roles", @"
					SELECT	name AS Role_Name, 
							isapprole AS Is_App_Role
					FROM	sysusers
					WHERE	(issqlrole = 1 AND gid <> 0)
							OR isapprole = 1",
					"Role_Name");
		}

		public override void CreateInDatabase (DatabaseDesign db)
		{
			string Script;

			// An application role is created with a random password made on the server, which nobody
			// knows until it is set with sp_approlepassword. A standard role is created with
			// sp_addrole.
			if(IsAppRole)
				Script = @"DECLARE @password sysname SET @password = CONVERT(sysname, NEWID()) EXEC sp_addapprole '{0}', @password";
			else
				Script = @"EXEC sp_addrole '{0}'";
			
			SqlDatabaseDesign Db = SqlObject.ConvertToSqlDb(db,  GetType().Name + ".CreateInDatabase");
			// The name sits inside a quoted string literal, so single quotes are doubled rather
			// than brackets.
			Db.ExecuteNonQuery (new string[] {string.Format (Script, Name.Replace("'", "''"))});
		}
		
		public override void DeleteFromDatabase()
		{
			// IsAppRole picks the procedure; for a standard role Sales this runs EXEC sp_droprole
			// 'Sales'.
			DB.ExecuteNonQuery (new string[] {
				string.Format (@"EXEC sp_drop{0}role '{1}'", IsAppRole ? "app" : "", Name.Replace("'", "''"))});
		}
		
		public override string TypeName
		{
			get
			{
				return GetTypeName();
			}
		}

		public static string GetTypeName()
		{
			return "RO";
		}

		/// <summary>
		/// For Sales this returns RO.Sales.
		/// </summary>
		public static string GetQualifiedName(string objName)
		{
			return GetTypeName() + "." + objName;
		}
	}
}
