/*
 * Reads a SQL Server database's schema from its system tables and updates that schema by running
 * SQL batches. Each Sys* property runs one metadata query the first time it is read and keeps the
 * result until ClearCache drops it. ReadAllObjects builds design objects from those tables.
 * UpdateSchemaTo resets its state through OnUpdateSchemaStarting and runs the base update. Batches
 * that fail through ExecuteNonQuery are collected and retried in passes while each pass has fewer
 * failures, and the user is asked about any that still fail. Permissions are synced last, and the
 * shared connection stays open for the whole update.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace Selvoro.System.Database.Design.SQL{

	public class SqlDatabaseDesign : DatabaseDesign{

		#region Declarations

		// Database Connection String
		string				_dbConnectionString;

		// Database Connection
		SqlConnection		_cnn;

		// Cached SQL Server Data
		DataSet				_sysObjects;
		/// <summary>
		/// Each of these holds the DataSet loaded by the matching Sys* property; null means it has
		/// not been loaded yet, and ClearCache sets all thirteen back to null.
		/// </summary>
		DataSet				_sysColumns;
		DataSet				_sysKeys;
		DataSet				_sysComments;
		DataSet				_sysDepends;
		DataSet				_sysConstraints;
		DataSet				_sysReferences;
		DataSet				_sysConstraintColumnUsage;
		DataSet				_sysIndexes;
		DataSet				_sysIndexColumns;
		DataSet				_sysUserDefinedTypes;
		DataSet				_sysRules;
		DataSet				_sysRuleBindings;

		// Data Store
		DataSet				_cache = new DataSet();

		// Object REFRESH VIEW collection
		StringCollection	_viewsForRefresh;
		/// <summary>
		/// Each entry is a string[] batch that ExecuteSql ran to the end; OnUpdateSchemaStarting
		/// replaces it with an empty list.
		/// </summary>
		ArrayList			_sqlStatements = new ArrayList();
		/// <summary>
		/// Holds batches that ExecuteNonQuery could not run. It is created in
		/// OnUpdateSchemaStarting and set to null when UpdateSchemaTo ends, so it only exists
		/// during an update.
		/// </summary>
		ArrayList			_failedStatements;

		// Query Timeout
		public int			QueryTimeout = 300; //5 minutes

		#endregion

		#region Constructors

		/// <summary>
		/// Constructs a DatabaseDesign object using the supplied database connection.
		/// </summary>
		/// <param name="dbConnectionString">Database connection to be used for subsequent database operations.</param>
		public SqlDatabaseDesign(string dbConnectionString){
			_dbConnectionString = dbConnectionString;
			// The connection is created here but not opened; ExecuteSql and UpdateSchemaTo open it
			// when they need it.
			_cnn = new SqlConnection(_dbConnectionString);
		}

		#endregion

		#region Database read access

		public override void CreateNewObject(DatabaseDesignObject NewObject){
			// Only SQL Server objects can create themselves against this design, so other object
			// kinds are rejected before any SQL runs.
			if(!(NewObject is SqlObject))
				throw new ArgumentException("SQLDatabaseDesign.CreateNewObject accepts only SQLObject parameters");
			
			NewObject.CreateInDatabase(this);
		}

		/// <summary>
		/// Returns the live list rather than a copy. After OnUpdateSchemaStarting swaps in a new
		/// list, an earlier reference keeps the old one.
		/// </summary>
		public ArrayList SqlStatements{
			get{
				return _sqlStatements;
			}
		}

		/// <summary>
		/// Runs each batch and keeps the ones that threw for another pass, refreshing all views
		/// before the first pass and after every pass. Batches still failing after the last pass
		/// are dropped without an error.
		/// </summary>
		public void ExecuteStatements(ArrayList statements, bool retryFailed){
			RefreshViews();

			ArrayList currentCommands = statements;
			ArrayList nextCommands = new ArrayList();
			bool retry;
			
			// Retry statements that were previously unsuccessful
			do{
				foreach(string[] commands in currentCommands){
					try{
						ExecuteSql(commands);
					}
					catch{
						nextCommands.Add(commands);
					}
				}
				
				// Another pass runs only if retrying is asked for and the last pass made progress.
				// For example, 5 batches with 2 failing gives a pass of 2; if both fail again, 2
				// equals 2 and the loop stops.
				retry = retryFailed && nextCommands.Count > 0 && nextCommands.Count != currentCommands.Count;
				currentCommands = nextCommands;
				nextCommands = new ArrayList();
				RefreshViews();
			}while(retry);
		}

		protected override DatabaseDesignObjects ReadAllObjects(){
			// read all objects from database
			Console.Write("Identifying objects in {0}... ", Name);
			// Object kinds come from three sources, sysobjects, sysindexes and systypes, and
			// SqlRole then adds roles to the same collection.
			DatabaseDesignObjects newObjects = new DatabaseDesignObjects();

			// read objects from sysobjects considering object types
			foreach(DataRow sysObject in SysObjects.Rows){
				SqlObject newObject = CreateNewSqlObject(sysObject["xtype"].ToString(), sysObject["name"].ToString());
				// Rows whose xtype CreateNewSqlObject does not map come back as null and are
				// skipped.
				if(newObject != null) newObjects.Add(newObject);
			}

			// read indexes from sysindexes
			foreach(DataRow dr in SysIndexes.Rows){

				// No filtering is needed here because the SysIndexes query has already left out
				// statistics, hypothetical indexes and indexes that back primary or unique keys.
				SqlIndex newObject = new SqlIndex(this, (string)dr["Table_Name"], (string)dr["Index_Name"]);
				newObjects.Add(newObject);
			}

			// read types from systypes
			foreach(DataRow dr in SysUserDefinedTypes.Rows){
				SqlUserDefinedType newObject = new SqlUserDefinedType(this, (string)dr["Type_Name"]);
				newObjects.Add(newObject);
			}

			SqlRole.ReadAllObjects(this, newObjects);

			Console.WriteLine("done.");
			
			return newObjects;
		}

		public override void DeleteObject(string objName){
			Debug.WriteLine(string.Format("SqlDatabaseDesign.DeleteObject({0}): Start", objName));
			base.DeleteObject(objName);
			// Clearing the cache after the base delete makes the next Sys* read query the database
			// again instead of returning rows that still list the deleted object.
			ClearCache();
			Debug.WriteLine(string.Format("SqlDatabaseDesign.DeleteObject({0}): End", objName));
		}

		private SqlObject CreateNewSqlObject(string xtype, string name){
			// The sysobjects xtype column is char(2), so one-letter codes arrive padded, for
			// example "U ", and must be trimmed to match.
			switch (xtype.Trim()){
				case "U":
					return new SqlTable(this, name);
				case "PK":
					return new SqlPrimaryKey(this, name);
				case "UQ":
					return new SqlUniqueKey(this, name);
				case "IF":
					return new SqlInlineTableFunction(this, name);
				case "TF":
					return new SqlTableFunction(this, name);
				case "FN":
					return new SqlScalarFunction(this, name);
				case "C":
					return new SqlCheckConstraint(this, name);
				case "F":
					return new SqlForeignKeyConstraint(this, name);
				case "P":
					return new SqlProcedure(this, name);
				case "V":
					return new SqlView(this, name);
				case "TR":
					return new SqlTrigger(this, name);
				case "R":
					return new SqlRule(this, name);
				default:
					return null;
			}
		}

		/// <summary>
		/// Runs sp_refreshview on every view so their stored metadata matches the current tables.
		/// Errors are swallowed so a failing view never stops the caller. On success ExecuteSql
		/// also records this script in the statement list.
		/// </summary>
		public void RefreshViews(){
			try{
				string[] refreshViews = {@"
					Declare @strViewName as sysname, @strSQL as varchar(1000)
					Declare curView Cursor FOR
						SELECT	Table_Name as ViewName
						FROM	INFORMATION_SCHEMA.VIEWS

					Open curView

					Fetch Next from curView Into @strViewName

					While (@@FETCH_STATUS = 0)
					Begin
						Set @strSQL = 'exec sp_refreshview ' + QUOTENAME(@strViewName)
						exec (@strSQL)

						Fetch Next from curView Into @strViewName
					End

					Close curView
					Deallocate curView
				"};
				ExecuteSql(refreshViews);
			}
			catch{
				// ignore errors
			}
		}

		/// <summary>
		/// Returns the DataSet used to cache data and provide temp storage for this object
		/// </summary>
		public DataSet Cache{
			get{
				return _cache;
			}
		}

		/// <summary>
		/// Creates a new instance of the Cache DataSet. Any references to a previous DataSet will return the old DataSet.
		/// </summary>
		public void ClearCache(){
			// Setting every Sys* field to null as well makes each metadata property query the
			// database again on its next read.
			_cache = new DataSet();

			_sysColumns = null;
			_sysComments = null;
			_sysConstraintColumnUsage = null;
			_sysConstraints = null;
			_sysDepends = null;
			_sysIndexColumns = null;
			_sysIndexes = null;
			_sysKeys = null;
			_sysObjects = null;
			_sysReferences = null;
			_sysRuleBindings = null;
			_sysRules = null;
			_sysUserDefinedTypes = null;
		}

		/// <summary>
		/// Leaves out shipped objects, children of shipped parents and names matching 'dt_%'. Rows
		/// are keyed on Name, so each name has to be unique.
		/// </summary>
		public DataTable SysObjects{
			get{
				if(_sysObjects == null){
					_sysObjects =  LoadDataSet(
						@"SELECT 
								o.Name, 
								o.Id AS ObjectId, 
								o.XType,
								par.id AS Parent_Id,
								par.name AS Parent_Name,
								par.XType AS Parent_XType
						FROM 
							sysobjects AS o
							LEFT JOIN sysobjects AS par
							ON o.parent_obj = par.id
						WHERE 
							OBJECTPROPERTY(o.id, N'IsMSShipped')=0
							AND (
								OBJECTPROPERTY(o.parent_obj, N'IsMSShipped')=0 
								OR o.parent_obj=0
							)
							AND o.Name NOT LIKE 'dt_%'
						ORDER BY o.Name"
						, "Name"
					);
				}
				// "Table" is the name SqlDataAdapter.Fill gives the first result table when no
				// name is passed.
				return _sysObjects.Tables["Table"];
			}
		}

		public DataTable SysColumns{
			get{
				if(_sysColumns == null){
					string queryString;

					// Covers columns of user tables only. Is_Identity takes bit 1 of colstat, and
					// the identity seed and increment fall back to 0 when the table has none. Rows
					// are keyed by table name and column name.
					queryString = @"
						SELECT 
							sc.id AS Object_Id, 
							t.xtype AS Object_XType,
							t.name AS Object_Name,
							sc.Name AS Column_Name,
							st.name as Data_Type, 
							st.xusertype,
							sc.Prec,
							sc.Scale, 
							sc.IsNullable AS Is_Nullable, 
							sc.IsComputed AS Is_Computed, 
							sc.Collation,
							sc.colid AS Ordinal_Position,
							d.Text AS Default_Text,
							d.id AS Default_Id,
							do.name AS Default_Name,
							colstat & 1 AS Is_Identity,
							ISNULL(IDENT_SEED(t.name),0) AS Identity_Seed,
							ISNULL(IDENT_INCR(t.name),0) AS Identity_Increment,
							COLUMNPROPERTY(sc.id, sc.name, 'IsRowGuidCol') AS Is_Row_Guid,
							COLUMNPROPERTY(sc.id, sc.name, 'IsIdNotForRepl') AS Is_Identity_Not_For_Replication
						FROM	
							syscolumns AS sc 
							JOIN systypes AS st 
							ON sc.XUserType = st.XUserType
							JOIN sysobjects AS t
							ON t.id = sc.id
							LEFT JOIN syscomments AS d
							ON d.id = sc.cdefault
							LEFT JOIN sysobjects AS do
							ON do.id = sc.cdefault
						WHERE	OBJECTPROPERTY(t.id, 'IsMSShipped')=0
								AND t.xtype = 'u '
						";

					_sysColumns = LoadDataSet(
						queryString
						, "Object_Name", "Column_Name"
					);
				}
				return _sysColumns.Tables["Table"];
			}
		}

		public DataTable SysComments{
			get{
				if(_sysComments == null){
					// Returns one row per stored text chunk of an object, keyed by Name and colid.
					// colcount is the number of chunks, so a caller can tell when it has the whole
					// definition. The two SET options come back as 'ON', 'OFF' or NULL.
					_sysComments = LoadDataSet(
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
				}
				return _sysComments.Tables["Table"];
			}
		}

		public DataTable SysDepends{
			get{
				if(_sysDepends == null){
					// DISTINCT merges repeated sysdepends rows for the same pair of objects, which
					// the two-column key on Name and Depends_On_Name requires.
					_sysDepends = LoadDataSet(
						@"
						SELECT DISTINCT
							o.name AS Name, 
							o.id AS Id,
							o.xtype AS XType,
							do.name AS Depends_On_Name, 
							do.id AS Depends_On_Id,
							do.xtype AS Depends_On_XType
						FROM	
							sysdepends AS d
							JOIN sysobjects AS o
							ON d.id = o.id
							JOIN sysobjects AS do
							ON d.depid = do.id
						WHERE	
							OBJECTPROPERTY(o.id, 'IsMSShipped')=0
						", "Name", "Depends_On_Name");
				}
				return _sysDepends.Tables["Table"];
			}
		}

		public DataTable SysConstraints{
			get{
				// Only the first comment row is joined, so an object whose definition spans several rows
				// still gives one row for its name.
				if(_sysConstraints == null){
					// Only constraints whose parent object is not shipped are kept; the left join
					// keeps constraints that have no stored text, giving them a null Clause.
					_sysConstraints = LoadDataSet(
						@"
						SELECT	
							o.name AS Name,
							po.name AS Table_Name,
							cm.Text AS Clause
						FROM 	sysobjects AS o
							JOIN sysobjects AS po
							ON po.id = o.parent_obj
							LEFT JOIN syscomments AS cm
							ON cm.id = o.id
							AND cm.colid = 1
						WHERE	
							Objectproperty(po.id,'IsMSShipped')=0
						", "Name");
				}
				return _sysConstraints.Tables["Table"];
			}
		}

		public DataTable SysKeys{
			get{
				if(_sysKeys == null){
					// Gives one row per key column of each primary or unique key. spt_values rows
					// of type 'P' act as a list of numbers from 1 to the index key count, and
					// index_col names the column at each position. No primary key is set, and
					// COLUMN_ORDER is the constant 'ASC'.
					_sysKeys = LoadDataSet(@" select
							db_name()				as CONSTRAINT_CATALOG
							,user_name(c_obj.uid)	as CONSTRAINT_SCHEMA
							,i.name					as CONSTRAINT_NAME
							,db_name()				as TABLE_CATALOG
							,user_name(t_obj.uid)	as TABLE_SCHEMA
							,t_obj.name				as TABLE_NAME
							,col.name				as COLUMN_NAME
							,'ASC'					as COLUMN_ORDER
							,v.number				as ORDINAL_POSITION
							,t_obj.id				as TABLE_ID
							,c_obj.xtype			as XType
							,OBJECTPROPERTY(c_obj.id, 'CnstIsClustKey') AS Is_Clustered
						from
							sysobjects		c_obj
							,sysobjects		t_obj
							,syscolumns		col
							,master.dbo.spt_values 	v
							,sysindexes		i
						where
							permissions(t_obj.id) != 0
							and c_obj.xtype	in ('UQ' ,'PK')
							and t_obj.id	= c_obj.parent_obj
							and t_obj.xtype  = 'U'
							and t_obj.id	= col.id
							and col.name	= index_col(t_obj.name,i.indid,v.number)
							and t_obj.id	= i.id
							and c_obj.name  = i.name
							and v.number 	> 0 
 							and v.number 	<= i.keycnt 
 							and v.type 	= 'P'
							and OBJECTPROPERTY(t_obj.id, 'IsMSShipped')=0
						ORDER BY CONSTRAINT_NAME, v.number"
					);
				}
				return _sysKeys.Tables["Table"];
			}
		}

		public DataTable SysReferences{
			get{
				if(_sysReferences == null){
					// For each foreign key, index status bit 2048 marks a referenced primary key
					// and bit 4096 a unique key. Any other index is reported as 'I.' plus the
					// table name, for example 'I.Orders'. The cascade and replication flags are 0
					// when the property is null.
					_sysReferences = LoadDataSet(
						@"
						SELECT
							o.name AS Name,
							i.name AS Referenced_Constraint_Name,
							CASE 
								WHEN i.status & 2048 > 0 THEN 'PK'
								WHEN i.status & 4096 > 0 THEN 'UQ'
								ELSE 'I.' + pc_obj.name
							END AS Referenced_Constraint_XType,
							pc_obj.name AS Referenced_Table_Name,
							COALESCE(OBJECTPROPERTY(o.id, 'CnstIsDeleteCascade'),0) AS On_Delete,
							COALESCE(OBJECTPROPERTY(o.id, 'CnstIsUpdateCascade'),0) AS On_Update,
							COALESCE(OBJECTPROPERTY(o.id, 'CnstIsNotRepl'),0) AS Not_For_Replication
						FROM
							sysobjects AS o
							JOIN sysreferences AS r
								ON	r.constid = o.id
							JOIN sysindexes	i
								ON	i.id = r.rkeyid
								AND 	i.indid = r.rkeyindid
							JOIN sysobjects	pc_obj
								ON	pc_obj.id = r.rkeyid
							LEFT JOIN sysobjects i_obj
								ON	i_obj.name = i.name
								AND	i_obj.id = pc_obj.id
						WHERE
							o.xtype	= 'F'
						", "Name");
				}
				return _sysReferences.Tables["Table"];
			}
		}

		public DataTable SysIndexes{
			get{
				if(_sysIndexes == null){
					// Leaves out statistics, hypothetical indexes, indexes that back primary or
					// unique keys (status bits 2048 and 4096), and indid 255. Is_View is 1 for
					// indexes on views.
					_sysIndexes = LoadDataSet(
						@"
						SELECT	
							o.name AS Table_Name,
							i.name AS Index_Name,
							i.keycnt AS Key_Count,
							INDEXPROPERTY(i.id, i.name, 'IsUnique') AS Is_Unique,
							INDEXPROPERTY(i.id, i.name, 'IsClustered') AS Is_Clustered,
							INDEXPROPERTY(i.id, i.name, 'IsPadIndex') AS Is_Pad_Index,
							CASE WHEN o.xtype = 'V ' THEN 1 ELSE 0 END AS Is_View,
							INDEXPROPERTY(i.id, i.name, 'IndexFillFactor') AS Fill_Factor,
							(i.status & 1) AS Ignore_Dup_Key
						FROM	
							sysindexes as i
							JOIN	sysobjects  AS o
							ON	o.id = i.id
						WHERE
							OBJECTPROPERTY(i.id,'IsMSShipped')=0
							AND INDEXPROPERTY(i.id,i.name,'IsStatistics')=0
							AND INDEXPROPERTY(i.id,i.name,'IsAutoStatistics')=0
							AND INDEXPROPERTY(i.id,i.name,'IsHypothetical')=0
							AND (i.status & (2048+4096)) = 0
							AND i.indid <> 255
						", "Table_Name","Index_Name"
						);
				}
				return _sysIndexes.Tables["Table"];
			}
		}

		public DataTable SysIndexColumns{
			get{
				if(_sysIndexColumns == null){
					// spt_values numbers 0 to 15 give key positions, so at most 16 columns per
					// index are read. INDEX_COL counts from 1, hence number+1. An index on 3
					// columns yields Column_Number 0, 1 and 2, and the positions past its end are
					// removed by the IS NOT NULL test.
					_sysIndexColumns = LoadDataSet(
						@"
						SELECT 	
							o.name AS Table_Name,
							i.name AS Index_Name,
							v.number AS Column_Number,
							INDEX_COL(o.name, i.indid, v.number+1) AS Column_Name,
							CASE INDEXKEY_PROPERTY(i.id, i.indid, v.number+1, 'IsDescending')
								WHEN 0 THEN 'ASC'
								ELSE 'DESC'
							END AS Column_Order
						FROM	
							sysindexes as i
							JOIN	sysobjects  AS o
							ON	o.id = i.id
							JOIN master.dbo.spt_values AS v
							ON	v.number < 16
								AND v.type = 'P'
						WHERE
							OBJECTPROPERTY(i.id,'IsMSShipped')=0
							AND INDEXPROPERTY(i.id,i.name,'IsStatistics')=0
							AND INDEXPROPERTY(i.id,i.name,'IsAutoStatistics')=0
							AND INDEXPROPERTY(i.id,i.name,'IsHypothetical')=0
							AND INDEX_COL(o.name, i.indid, v.number+1) IS NOT NULL
						", "Table_Name", "Index_Name", "Column_Number"
						);
				}
				return _sysIndexColumns.Tables["Table"];
			}
		}
		
		public DataTable SysConstraintColumnUsage{
			get{
				if(_sysConstraintColumnUsage == null)
					_sysConstraintColumnUsage = LoadDataSet("SELECT * FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE");
				return _sysConstraintColumnUsage.Tables["Table"];
			}
		}

		public DataTable SysUserDefinedTypes{
			get{
				if(_sysUserDefinedTypes == null){
					// Types with xusertype above 256 are user-defined; each one is paired with the
					// built-in type below 256 that has the same xtype, which supplies
					// Base_Data_Type.
					_sysUserDefinedTypes = LoadDataSet(
						@"
						SELECT 
							t.Name AS Type_Name,
							bt.Name AS Base_Data_Type,
							t.Prec AS Numeric_Precision,
							COALESCE(t.Scale,0) AS Numeric_Scale,
							t.allownulls AS Allow_Nulls
							
						FROM
							systypes AS t
							JOIN systypes AS bt
							ON bt.xtype = t.xtype
						WHERE
							t.xusertype > 256
							AND bt.xusertype < 256
						", "Type_Name");
				}
				return _sysUserDefinedTypes.Tables["Table"];
			}
		}

		public DataTable SysRules{
			get{
				if(_sysRules == null){
					// Lists rule objects by name, keyed on Rule_Name.
					_sysRules = LoadDataSet(
						@"
						SELECT
							name AS Rule_Name
						FROM
							dbo.sysobjects
						WHERE	
							xtype = 'R '
						", "Rule_Name");
				}
				return _sysRules.Tables["Table"];
			}
		}

		public DataTable SysRuleBindings{
			get{
				if(_sysRuleBindings == null){
					// The first part gives rules bound to user-defined types, with the type name
					// as Binding. The second gives rules bound to columns, with 'Table.Column' as
					// Binding. The key is the pair of Rule_Name and Binding.
					_sysRuleBindings = LoadDataSet(
						@"
						SELECT	
							o.name AS Rule_Name,
							t.name AS Binding
						FROM 
							dbo.systypes AS t
							JOIN dbo.sysobjects AS o
							ON t.domain = o.id
						WHERE
							OBJECTPROPERTY(o.id, N'IsRule') = 1 
							AND o.name NOT LIKE N'#%%' 
						UNION ALL
						SELECT
							r.name AS Rule_Name,
							t.name + '.' + c.name AS Binding
						FROM
							dbo.syscolumns AS c
							JOIN dbo.sysobjects AS t
							ON c.id = t.id
							JOIN dbo.sysobjects AS r
							ON r.id = c.domain
						", "Rule_Name", "Binding");
				}
				return _sysRuleBindings.Tables["Table"];
			}
		}

		public SqlConnection Connection{
			get{
				return _cnn;
			}
		}

		public override string Name{
			get{
				// Comes from the connection, so it is available before the connection is opened.
				return Connection.Database;
			}
		}

		/// <summary>
		/// Unlike ExecuteSql, a failing batch does not throw here; it is queued in
		/// _failedStatements for the retry passes in UpdateSchemaTo.
		/// </summary>
		public void ExecuteNonQuery(params string[] sqlCommands){
			if(sqlCommands == null) return;

			try{
				ExecuteSql(sqlCommands);
			}
			catch{
				_failedStatements.Add(sqlCommands);
			}
		}

		private void ExecuteSql(params string[] sqlCommands){

			// The state is captured before opening so the finally block closes the connection only
			// if this call was the one that opened it; a connection held open by UpdateSchemaTo
			// stays open.
			ConnectionState connectionState = Connection.State;
			if (Connection.State != ConnectionState.Open)
				Connection.Open();

			try{
				SqlCommand command = Connection.CreateCommand();
				
				for(int i=0; i<sqlCommands.Length; i++){
					// Empty strings are skipped, so a batch can carry blank entries without
					// sending them.
					if (sqlCommands[i] == "")
						continue;

					string logCommand = sqlCommands[i];
					// Only the first 65 characters are logged, with line breaks turned into
					// spaces, so a 200-character statement prints as one line of 65 characters.
					if(logCommand.Length > 65)
						logCommand = logCommand.Remove(65, logCommand.Length-65);

					logCommand = logCommand.Replace("\n", " ");
					logCommand = logCommand.Replace("\r", " ");

					Console.WriteLine("Executing: {0}...", logCommand);
					command.CommandTimeout = QueryTimeout;
					command.CommandText = sqlCommands[i];
					// An exception here stops the rest of the batch and is passed on to the
					// caller.
					command.ExecuteNonQuery();
				}

				// A batch is recorded only after every statement in it has succeeded. A failure
				// partway through leaves the earlier statements of that batch already executed but
				// not recorded. OnUpdateSchemaStarting starts a new list for each pass.
				_sqlStatements.Add(sqlCommands);
			}
			catch{
				throw;
			}
			finally{
				if (connectionState == ConnectionState.Closed)
					Connection.Close();
			}
		}

		private DataSet LoadDataSet(string query, params string[] primaryKey){
			// Try to fill data set, return DataSet with Column 0 as Key
			DataSet data = new DataSet();

			// If the connection is closed, Fill opens it and closes it again, so metadata reads
			// work outside an update.
			SqlDataAdapter adapter = new SqlDataAdapter(query, Connection);
			adapter.Fill(data);

			// setup PrimaryKey based on primaryKey strings
			if(primaryKey.Length > 0){
				DataColumn[] keys = new DataColumn[primaryKey.Length];
				for (int i=0; i<primaryKey.Length; i++)
					keys[i] = data.Tables["Table"].Columns[primaryKey[i]];
				
				// Setting the key fails if the named columns hold duplicate values, so each
				// query's key columns must be unique in its result.
				data.Tables["Table"].PrimaryKey = keys;
			}

			return data;
		}

		// Load and cache a data set.
		public void FillCacheTable(string dataTableName, string query, params string[] primaryKey){
			Debug.WriteLine(string.Format("SqlDatabaseDesign.FillCacheTable({0}): Start", dataTableName));

			SqlDataAdapter adapter = new SqlDataAdapter(query, Connection);
			// Rows go into the shared Cache under the given name. Filling the same name again adds
			// to the existing table, and once a key is set, rows with a matching key are updated
			// instead of added.
			adapter.Fill(Cache, dataTableName);

			// setup PrimaryKey based on primaryKey strings
			if(primaryKey.Length > 0){
				DataColumn[] keys = new DataColumn[primaryKey.Length];
				for (int i=0; i<primaryKey.Length; i++)
					keys[i] = Cache.Tables[dataTableName].Columns[primaryKey[i]];
				
				Cache.Tables[dataTableName].PrimaryKey = keys;
			}
			Debug.WriteLine(string.Format("SqlDatabaseDesign.FillCacheTable({0}): End", dataTableName));
		}

		#endregion

		#region Database write access

		protected override void OnUpdateSchemaStarting(DatabaseDesign newSchema){
			// The cache is cleared first so any metadata read during the update reflects the
			// database as it is at the start.
			ClearCache();
			_viewsForRefresh = new StringCollection();
			_sqlStatements = new ArrayList();
			_failedStatements = new ArrayList();

			RefreshViews();
		}

		public override void UpdateSchemaTo(DatabaseDesign newSchema){
			// Opening the connection here keeps it open across every ExecuteSql call in the
			// update, because ExecuteSql only closes a connection it found closed.
			if(Connection.State != ConnectionState.Open)
				Connection.Open();

			// The connection is closed however the update ends, Abort included.
			try{
				// update the database schema
				base.UpdateSchemaTo(newSchema);

				RefreshViews();

				// Retry statements that were previously unsuccessful
				ArrayList currentCommands = _failedStatements;
				ArrayList nextCommands = new ArrayList();
				// The retry works like ExecuteStatements: passes continue while some batches fail
				// and each pass fails fewer of them than the one before.
				bool retrying = (currentCommands.Count > 0);
			
				// retry statements
				while(retrying){
					foreach(string[] commands in currentCommands){
						try{
							ExecuteSql(commands);
						}
						catch{
							nextCommands.Add(commands);
						}
					}
				
					retrying = (nextCommands.Count > 0 && nextCommands.Count != currentCommands.Count);
					currentCommands = nextCommands;
					nextCommands = new ArrayList();
					RefreshViews();
				}
				// give user the opportunity to correct failed statements
				foreach(string[] commands in currentCommands){
					bool successful = false;
					while(!successful){
						try{
							ExecuteSql(commands);
							successful = true;
						}
						catch(Exception e){
							DialogResult result = MessageBox.Show(e.Message, "SQL Expeditor", MessageBoxButtons.AbortRetryIgnore);
							if(result == DialogResult.Abort){
								// Abort rethrows; finally still closes the connection.
								throw e;
							}
							if(result == DialogResult.Retry){
								successful = false;
							}
							if(result == DialogResult.Ignore){
								successful = true;
							}
						}
					}
				}

				Console.WriteLine("Applying permissions...");
				DatabaseDesignObjects dbPermissions = new DatabaseDesignObjects();
				// Permissions are read from both the live database and the target design and
				// matched on QualifiedName.
				SqlPermission.ReadAllObjects(this, dbPermissions);
				// The target must be a SqlDatabaseDesign, otherwise this cast throws before any
				// permission is changed.
				SqlDatabaseDesign targetDB = (SqlDatabaseDesign)newSchema;
				DatabaseDesignObjects targetPermissions = new DatabaseDesignObjects();
				SqlPermission.ReadAllObjects(targetDB, targetPermissions);
				StringCollection removePermissions = new StringCollection();
				foreach(SqlPermission dropPermission in dbPermissions.Values)
					if(!targetPermissions.Contains(dropPermission.QualifiedName))
						removePermissions.Add(dropPermission.QualifiedName);
				foreach(string permissionToRemove in removePermissions){
					// A permission is dropped only when the reference schema still holds its object,
					// looked up by its qualified name. It is removed from the list in every case, so
					// the loop below never compares against it.
					SqlPermission oldPermission = (SqlPermission)dbPermissions[permissionToRemove];
					if(newSchema.Objects.Contains(oldPermission.Properties["ObjectXType"] + "." + oldPermission.ObjectName))
						oldPermission.DeleteFromDatabase();

					dbPermissions.Remove(permissionToRemove);
				}
				// A permission that already exists is updated only when it differs from the
				// target; otherwise it is created, and errors go through the same Abort, Retry or
				// Ignore prompt.
				foreach(SqlPermission newPermission in targetPermissions.Values){
					bool createError = true;
				
					while(createError){
						try{
							if(dbPermissions.Contains(newPermission.QualifiedName)){
								SqlPermission permission = (SqlPermission)dbPermissions[newPermission.QualifiedName];
								if(!permission.Equals(newPermission))
									permission.UpdateTo(newPermission);
							}
							else
								CreateNewObject(newPermission);
						
							createError = false;
						}
						catch(Exception e){
							DialogResult result = MessageBox.Show(e.Message, "SQL Expeditor", MessageBoxButtons.AbortRetryIgnore);
							if(result == DialogResult.Abort){
								throw e;
							}
							if(result == DialogResult.Retry){
								createError = true;
							}
							if(result == DialogResult.Ignore){
								createError = false;
							}
						}
					}
				}
			}
			finally{
				// Setting these to null ends the update-only state, so ExecuteNonQuery and the
				// view-marking methods need another OnUpdateSchemaStarting before they are used
				// again.
				_viewsForRefresh = null;
				_failedStatements = null;
				Connection.Close();
			}
		}

		public void MarkDependantViewsForRefresh(string qualifiedName){
			// Only views that depend on the named object are marked. This needs the collection
			// that OnUpdateSchemaStarting creates.
			foreach(string objectName in DependantObjects(qualifiedName))
				if(Objects[objectName] is SqlView)
					_viewsForRefresh.Add(objectName);
		}

		public void RefreshViewsOnWhichObjectDepends(string qualifiedName){
			Debug.WriteLine("SqlDatabaseDesign.RefreshViewsOnWhichObjectDepends: Start");

			// A view is refreshed only if it was marked earlier and is then unmarked, so each mark
			// causes at most one refresh.
			foreach(string objectName in DependsOnObjects(qualifiedName))
				if(Objects[objectName] is SqlView && _viewsForRefresh.Contains(objectName)){
					((SqlView)Objects[objectName]).RefreshView();
					_viewsForRefresh.Remove(objectName);
				}
			
			Debug.WriteLine("SqlDatabaseDesign.RefreshViewsOnWhichObjectDepends: End");
		}

		#endregion
	}
}
