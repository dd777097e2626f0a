/*
 * Scalar-valued function object, a SqlFunction that only sets the type code FN.
 */
using Microsoft.Win32;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlScalarFunction : SqlFunction
	{
		public SqlScalarFunction() : base()
		{
		}

		public SqlScalarFunction(SqlDatabaseDesign Db, string name) : base(Db, name)
		{
		}

		public override string TypeName
		{
			get { return "FN"; }
		}
	}
}
