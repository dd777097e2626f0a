/*
 * Unit checks that need no server: how an index column list is rendered with and without DESC, how
 * null SqlColumn comparisons and PropertyBag equality behave, and how a Changing handler on
 * AMS.Profile.Registry can veto a write so that Changed is not raised.
 */
using System;
using Selvoro.System.Collections;
using Selvoro.System.Database.Design.SQL;
using Xunit;

namespace SQLExpeditor.Tests
{
	public class RuleTests
	{
		[Fact]
		public void ColumnsListMarksDescendingColumnsOnlyWhenAsked()
		{
			SqlIndexColumnsCollection columns = new SqlIndexColumnsCollection();
			columns.Add(new SqlIndexColumn("[Id]", false));
			columns.Add(new SqlIndexColumn("[Created]", true));
			// Only the column built with true gets the DESC suffix, and only when the argument is
			// true; entries are joined by a comma and a space with nothing trailing.
			Assert.Equal("[Id], [Created] DESC", columns.GetColumnsList(true));
			Assert.Equal("[Id], [Created]", columns.GetColumnsList(false));
		}
		[Fact]
		public void NullColumnsAreEqualAndBagsCompareEveryName()
		{
			SqlColumn none = null;
			Assert.True(none == null);
			Assert.False(none != null);
			PropertyBag bag = new PropertyBag();
			bag.AddProperty("Collation");
			Assert.True(bag.Equals(bag));
			// The second bag has Name as well as Collation, so it must not equal a bag that holds
			// Collation alone.
			Assert.False(bag.Equals(new PropertyBag(new string[] {"Collation", "Name"}, new object[] {null, "Id"})));
		}
		[Fact]
		public void CancelInChangingEventStopsTheWrite()
		{
			// Clearing before and after keeps saved values from leaking into or out of other
			// tests.
			WizardDriver.ClearSettings();
			AMS.Profile.Registry reg = new AMS.Profile.Registry();
			bool changed = false;
			reg.Changing += delegate(object sender, AMS.Profile.ProfileChangingArgs e) { e.Cancel = e.Entry == "Query Timeout"; };
			reg.Changed += delegate { changed = true; };
			reg.SetValue("Settings", "Query Timeout", "10");
			Assert.False(changed);
			// The vetoed write stored nothing, so the default passed to GetValue comes back.
			Assert.Equal("300", reg.GetValue("Settings", "Query Timeout", "300"));
			reg.SetValue("Settings", "User Name", "operator");
			Assert.True(changed);
			Assert.Equal("operator", reg.GetValue("Settings", "User Name", "sa"));
			WizardDriver.ClearSettings();
		}
	}
}
