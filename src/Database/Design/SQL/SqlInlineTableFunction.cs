/*
 * An inline table function with type name "IF". After the base UpdateTo runs, views that depend on
 * its qualified name are marked for refresh.
 */
using Selvoro.System.Collections;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlInlineTableFunction : SqlFunction
	{
		public SqlInlineTableFunction()
		{
		}
		public SqlInlineTableFunction (SqlDatabaseDesign Db, string name)
			: base(Db, name)
		{
		}
        public override void UpdateTo(DatabaseDesignObject newSchema)
		{
			base.UpdateTo (newSchema);
			
			
			DB.MarkDependantViewsForRefresh (this.QualifiedName);

		}
		public override string TypeName
		{
			get { return "IF";}
		}

	}
}
