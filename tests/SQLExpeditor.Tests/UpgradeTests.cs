/*
 * Runs upgrades end to end. StartWithDesigns loads the Older and Newer scripts into one server,
 * each twice, as a user database and as a reference. Upgrade calls UserInput's private
 * UpdateDatabase through reflection. AssertSameDesign then reads both databases anew and compares
 * their objects and permissions. The remaining tests each check one part of SqlDatabaseDesign:
 * batch retry in ExecuteStatements, dependency ordering, keeping outdated objects, rule binding,
 * column defaults, and reading a property again after a failed read.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Selvoro.System.Database.Design;
using Selvoro.System.Database.Design.SQL;
using Xunit;

namespace SQLExpeditor.Tests
{
	/// <summary>
	/// The upgrade as UserInput joins it to SqlDatabaseDesign, against the stand-in, on two designs
	/// that differ in every kind of object the engine reads.
	/// </summary>
	public class UpgradeTests
	{
		/// <summary>
		/// Each design loaded as a user database and as a reference, and a database of two views
		/// that name each other.
		/// </summary>
		internal static StandIn StartWithDesigns()
		{
			// The folder is reused, so File.Copy is told to overwrite scripts left by an earlier
			// run.
			string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade");
			Directory.CreateDirectory(folder);
			foreach(string design in new string[] {"Older", "Newer"})
				foreach(string role in new string[] {"User", "Reference"})
					File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Designs", design + ".sql"), Path.Combine(folder, design + role + ".sql"), true);
			// Two views that each select from the other, so no dependency order exists; GO
			// separates the batches.
			File.WriteAllText(Path.Combine(folder, "Cycle.sql"), "CREATE VIEW [Ping] AS SELECT 1 FROM [Pong]\nGO\nCREATE VIEW [Pong] AS SELECT 1 FROM [Ping]\n");
			return new StandIn(folder);
		}
		private static void Upgrade(StandIn server, string user, string reference, bool dropOldObjects)
		{
			using(WizardDriver driver = new WizardDriver())
			{
				// Arguments follow UpdateDatabase's own parameter order, with the reference name
				// before the user name.
				typeof(UserInput).GetMethod("UpdateDatabase", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(driver.Form, new object[] {server.Server, true, "", "", reference, user, 300, dropOldObjects});
				// Any message box during the upgrade counts as a failure.
				Assert.Empty(driver.Messages);
			}
		}
		private static void AssertSameObjects(DatabaseDesignObjects user, DatabaseDesignObjects reference)
		{
			// Names are sorted first so collection order does not matter; a missing or extra
			// object fails here, before any single object is compared.
			Assert.Equal(reference.Keys.Cast<string>().OrderBy(name => name), user.Keys.Cast<string>().OrderBy(name => name));
			foreach(string name in reference.Keys)
				Assert.True(user[name].Equals(reference[name]), name);
		}
		/// <summary>
		/// The same objects, and the same permissions, read afresh from both databases.
		/// </summary>
		internal static void AssertSameDesign(StandIn server, string user, string reference)
		{
			SqlDatabaseDesign userDesign = new SqlDatabaseDesign(server.ConnectionString(user));
			SqlDatabaseDesign referenceDesign = new SqlDatabaseDesign(server.ConnectionString(reference));
			AssertSameObjects(userDesign.Objects, referenceDesign.Objects);
			DatabaseDesignObjects userPermissions = new DatabaseDesignObjects();
			DatabaseDesignObjects referencePermissions = new DatabaseDesignObjects();
			// Permissions are not in Objects; ReadAllObjects gathers them into a separate
			// collection for each design.
			SqlPermission.ReadAllObjects(userDesign, userPermissions);
			SqlPermission.ReadAllObjects(referenceDesign, referencePermissions);
			AssertSameObjects(userPermissions, referencePermissions);
		}

		[Fact]
		public void UpgradeBringsEveryKindOfObjectToTheReferenceBothWays()
		{
			using(StandIn server = StartWithDesigns())
			{
				// Both directions are tested, each on its own pair of databases.
				Upgrade(server, "OlderUser", "NewerReference", true);
				AssertSameDesign(server, "OlderUser", "NewerReference");
				Upgrade(server, "NewerUser", "OlderReference", true);
				AssertSameDesign(server, "NewerUser", "OlderReference");
			}
		}
		[Fact]
		public void ExecuteStatementsRetriesFailedBatchesAndRecordsThem()
		{
			using(StandIn server = StartWithDesigns())
			{
				SqlDatabaseDesign design = new SqlDatabaseDesign(server.ConnectionString("OlderUser"));
				// key refers to Codes, which only the table batch creates; wrong drops a table
				// that does not exist.
				string[] key = {"ALTER TABLE [Archive] ADD CONSTRAINT [FK_Archive_Codes] FOREIGN KEY ([Id]) REFERENCES [Codes] ([Id])"};
				string[] table = {"CREATE TABLE [Codes] ([Id] [int] NOT NULL)", "ALTER TABLE [Codes] ADD CONSTRAINT [PK_Codes] PRIMARY KEY CLUSTERED ([Id])"};
				string[] wrong = {"DROP TABLE [Missing]"};
				// In the order key, wrong, table, key fails first because Codes does not exist
				// yet; once table has run, key is retried and succeeds, so the record holds table
				// then key, and wrong is absent.
				design.ExecuteStatements(new ArrayList(new object[] {key, wrong, table}), true);
				// Batches calling sp_refreshview are filtered out of the comparison.
				Assert.Equal(new string[][] {table, key}, design.SqlStatements.Cast<string[]>().Where(batch => !batch[0].Contains("sp_refreshview")));
				// The new key appears in Objects, so the design's object list reflects the
				// executed batches.
				Assert.True(design.Objects.Contains("F.FK_Archive_Codes"));
			}
		}
		[Fact]
		public void DependencyOrderPutsWhatIsUsedFirstAndRefusesACycle()
		{
			using(StandIn server = StartWithDesigns())
			{
				ArrayList order = new SqlDatabaseDesign(server.ConnectionString("NewerReference")).GetObjectsInDependancyOrder();
				// Arrays are paired by position: each name in before must come earlier in the
				// order than the name at the same index in after, e.g. U.Customers before
				// PK.PK_Customers.
				string[] before = {"U.Customers", "PK.PK_Customers", "U.Orders", "PK.PK_Orders", "U.Lines", "UDT.Code", "U.Orders", "U.Lines", "U.Orders"};
				string[] after = {"PK.PK_Customers", "F.FK_Orders_Customers", "F.FK_Orders_Customers", "F.FK_Lines_Orders", "R.PositiveRule", "R.CodeRule", "TR.Orders_Insert", "TF.LineTotals", "V.BigOrders"};
				for(int i = 0; i < before.Length; i++)
					Assert.True(order.IndexOf(before[i]) < order.IndexOf(after[i]), before[i] + " before " + after[i]);
				// The Cycle database's mutual views have no valid order, so ordering throws.
				Assert.Throws<InvalidOperationException>(() => new SqlDatabaseDesign(server.ConnectionString("Cycle")).GetObjectsInDependancyOrder());
			}
		}
		[Fact]
		public void WithoutDropOldObjectsOutdatedObjectsStay()
		{
			using(StandIn server = StartWithDesigns())
			{
				Upgrade(server, "OlderUser", "NewerReference", false);
				SqlDatabaseDesign user = new SqlDatabaseDesign(server.ConnectionString("OlderUser"));
				SqlDatabaseDesign reference = new SqlDatabaseDesign(server.ConnectionString("NewerReference"));
				user.DropOldObjects = false;
				// Every reference object must exist in the user database and be equal to it.
				foreach(string name in reference.Objects.Keys)
					Assert.True(user.Objects.Contains(name) && user.Objects[name].Equals(reference.Objects[name]), name);
				// These objects exist only in the older design and must survive an upgrade run
				// with the drop flag false.
				foreach(string name in new string[] {"U.Archive", "P.PurgeArchive", "TF.Totals", "UDT.OldCode", "RO.Reporting", "UQ.UQ_Customers_Name", "I.Customers.IX_Customers_Fax"})
					Assert.True(user.Objects.Contains(name), name);
				// The column absent from the newer design also stays.
				Assert.True(((SqlTable)user.Objects["U.Customers"]).Columns.Contains("Fax"));
			}
		}
		[Fact]
		public void RuleBindsInTheDatabaseItIsCreatedIn()
		{
			using(StandIn server = StartWithDesigns())
			{
				SqlDatabaseDesign user = new SqlDatabaseDesign(server.ConnectionString("OlderUser"));
				SqlDatabaseDesign reference = new SqlDatabaseDesign(server.ConnectionString("NewerReference"));
				// The rule read from the reference is created through the user design and must end
				// up bound in the user database.
				reference.Objects["R.NoteRule"].CreateInDatabase(user);
				// Without ClearCache, SysRuleBindings could still show what was read before the
				// rule existed.
				user.ClearCache();
				// Rows are keyed by rule name and table.column.
				Assert.Equal(new object[] {"NoteRule", "Orders.Note"}, user.SysRuleBindings.Rows.Find(new object[] {"NoteRule", "Orders.Note"}).ItemArray);
			}
		}
		[Fact]
		public void ColumnDefaultsAreDroppedOnceAndAddedWithoutANameAndTablesClone()
		{
			using(StandIn server = StartWithDesigns())
			{
				SqlDatabaseDesign user = new SqlDatabaseDesign(server.ConnectionString("NewerUser"));
				SqlTable customers = (SqlTable)user.Objects["U.Customers"];
				// A clone must equal the table it came from.
				Assert.True(customers.Equals(customers.Clone()));
				customers.Columns["Created"].DefaultText = "";
				// Saving twice after the default is removed must not fail, even though the second
				// save finds no default left.
				customers.Columns["Created"].SaveToDatabase();
				customers.Columns["Created"].SaveToDatabase();
				SqlColumn flag = new SqlColumn();
				flag.Name = "Flag";
				flag.DataType = "int";
				flag.IsNullable = true;
				flag.DefaultText = "0";
				flag.Table = customers;
				// The new column is created with default text 0, and the stored default reads back
				// as (0).
				flag.CreateInDatabase(user);
				// Read through a new design, so nothing cached from before the changes is used.
				customers = (SqlTable)new SqlDatabaseDesign(server.ConnectionString("NewerUser")).Objects["U.Customers"];
				Assert.Equal("", customers.Columns["Created"].DefaultName);
				Assert.Equal("(0)", customers.Columns["Flag"].DefaultText);
			}
		}
		[Fact]
		public void PropertiesAreReadAgainAfterAFailedLoad()
		{
			using(StandIn server = StartWithDesigns())
			{
				SqlDatabaseDesign user = new SqlDatabaseDesign(server.ConnectionString("OlderUser"));
				SqlRole auditors = new SqlRole(user, "Auditors");
				// Auditors does not exist in OlderUser yet, so reading the property throws.
				Assert.Throws<ArgumentOutOfRangeException>(() => auditors.IsAppRole);
				new SqlDatabaseDesign(server.ConnectionString("NewerReference")).Objects["RO.Auditors"].CreateInDatabase(user);
				user.ClearCache();
				// The same SqlRole object now reads the property again instead of keeping the
				// failed read.
				Assert.True(auditors.IsAppRole);
			}
		}
		[Fact]
		public void UpgradeRevokesOutdatedAndRegrantsChangedPermissions()
		{
			using(StandIn server = StartWithDesigns())
			{
				SqlDatabaseDesign reference = new SqlDatabaseDesign(server.ConnectionString("OlderReference"));
				// The reference's permissions are changed in place: one is revoked and another
				// gains WITH GRANT OPTION.
				reference.ExecuteStatements(new ArrayList(new object[] {new string[] {"REVOKE UPDATE ON [Orders] TO [Readers]", "GRANT SELECT ON [Customers] TO [Readers] WITH GRANT OPTION"}}), false);
				// The upgrade must revoke and grant again on the user database until its
				// permissions match.
				Upgrade(server, "OlderUser", "OlderReference", true);
				AssertSameDesign(server, "OlderUser", "OlderReference");
			}
		}
	}
}
