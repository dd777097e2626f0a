/*
 * Table-valued function object with type code TF; after the base update it marks the views that
 * depend on it for refresh.
 */
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlTableFunction : SqlFunction
	{
		public SqlTableFunction() : base()
		{
		}

		public SqlTableFunction(SqlDatabaseDesign Db, string name) : base(Db, name)
		{
		}

		public override void UpdateTo(DatabaseDesignObject newSchema)
		{
			base.UpdateTo (newSchema);
			DB.MarkDependantViewsForRefresh (QualifiedName);
		}
		
		public override string TypeName
		{
			get { return "TF"; }
		}
	}
}
