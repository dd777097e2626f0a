/*
 * Describes a check constraint whose only added property is the Clause text. Load copies the
 * clause from ConstraintData, and CreateInDatabase sends it unchanged in one ALTER TABLE ... ADD
 * CONSTRAINT ... CHECK statement.
 */
using Selvoro.System.Collections;

namespace Selvoro.System.Database.Design.SQL
{
	public class SqlCheckConstraint : SqlConstraint
	{
		public SqlCheckConstraint(SqlDatabaseDesign db, string name)
			: base (db, name)
		{
		}
		public SqlCheckConstraint()
		{

		}
		protected override void AddProperties()
		{
			base.AddProperties ();
			Properties.AddProperty("Clause", "");
		}
		public override void Load()
		{
			Properties["Clause"] = ConstraintData["Clause"];
		}
		public string Clause
		{ get {return (string)Properties["Clause"];} set {Properties["Clause"]=value;}}
		public override void CreateInDatabase(DatabaseDesign db)
		{
			SqlDatabaseDesign destDb = ConvertToSqlDb(db, "SqlCheckConstraint.CreateInDatabase");
		
			// Table and constraint names are escaped and bracketed, but Clause follows CHECK as it
			// stands, so it must bring its own parentheses, e.g. "(Qty > 0)".
			destDb.ExecuteNonQuery(new string[]{string.Format("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] CHECK {2};", EscapeIdentifier(TableName), EscapeIdentifier(Name), Clause)});
		}
		public override string TypeName
		{
			get { return "C";}
		}


	}
}
