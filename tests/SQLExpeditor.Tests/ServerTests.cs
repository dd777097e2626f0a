/*
 * Drives the wizard's server-facing pages against a server process started by StandIn. The helpers
 * press Next in page order: from the welcome page to the server page, to the database list, to the
 * schema location page, to the settings page, to the final page. A press on the final page runs
 * the upgrade. WizardDriver answers message boxes and keeps their texts in Messages, so a failing
 * step does not block the test. Tests that depend on saved settings clear the current user's
 * registry key before and after.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace SQLExpeditor.Tests
{
	/// <summary>
	/// The wizard's pages that talk to the server, against the SQL Server stand-in.
	/// </summary>
	public class ServerTests
	{
		/// <summary>
		/// Starts on the welcome page; the second Next connects, which leads to the database list
		/// page on success and stays on the server page on failure.
		/// </summary>
		private static void ConnectTo(WizardDriver driver, string server, bool windowsAuthentication)
		{
			driver.Press("nextButton");
			driver.Form.ServerName = server;
			driver.Form.WindowsAuthentication = windowsAuthentication;
			driver.Press("nextButton");
		}
		/// <summary>
		/// Each named database is ticked by its position in the list; newDatabase goes in as the
		/// reference, and the wizard is left on the settings page.
		/// </summary>
		private static void WalkToSettingsPage(WizardDriver driver, string server, bool windowsAuthentication, string newDatabase, params string[] userDatabases)
		{
			ConnectTo(driver, server, windowsAuthentication);
			CheckedListBox list = driver.Control<CheckedListBox>("DatabaseListCheckedListBox");
			foreach(string userDatabase in userDatabases)
				list.SetItemChecked(list.Items.IndexOf(userDatabase), true);
			driver.Press("nextButton");
			driver.Form.NewSchemaDatabaseName = newDatabase;
			driver.Press("nextButton");
		}
		/// <summary>
		/// Always uses Windows authentication and one ticked database; the extra Next reaches the
		/// final page, so the next press runs the upgrade.
		/// </summary>
		private static void WalkToFinalPage(WizardDriver driver, string server, string userDatabase, string newDatabase)
		{
			WalkToSettingsPage(driver, server, true, newDatabase, userDatabase);
			driver.Press("nextButton");
		}

		/// <summary>
		/// Presses "..." and, in the dialog, picks the listed server and OK, or Cancel; gives what
		/// the dialog listed.
		/// </summary>
		private static string[] PickServer(WizardDriver driver, bool ok)
		{
			// listed stays null until a tick has handled the dialog, so later ticks before the
			// timer is disposed do nothing more.
			string[] listed = null;
			// The dialog opened by the click is modal, so PerformClick returns only after it
			// closes; a WinForms timer still ticks inside that modal loop, which is how this
			// thread reaches the dialog.
			using(Timer timer = new Timer())
			{
				timer.Interval = 100;
				timer.Tick += delegate
				{
					// The open forms are copied to an array first, so forms opening or closing
					// during the clicks cannot disturb the enumeration.
					foreach(Form open in Application.OpenForms.Cast<Form>().ToArray())
						if(open is PickServerForm && listed == null)
						{
							ListBox list = WizardDriver.Field<ListBox>(open, "ServerListBox");
							listed = list.Items.Cast<string>().ToArray();
							// Selects the last entry, which is the only one when a single server
							// is listed.
							list.SelectedIndex = listed.Length - 1;
							WizardDriver.Field<Button>(open, ok ? "OKButton" : "CancelButton1").PerformClick();
						}
				};
				timer.Start();
				driver.Control<Button>("DataServerChooseButton").PerformClick();
			}
			return listed;
		}

		[Fact]
		public void SearchListsTheStandInAndOkPutsItIntoTheServerBoxOnce()
		{
			// With settings cleared, the recent list starts empty, so everything in it below comes
			// from this test.
			WizardDriver.ClearSettings();
			using(StandIn server = new StandIn())
			using(WizardDriver driver = new WizardDriver())
			{
				driver.Press("nextButton");
				Assert.Equal(new string[] {server.Server}, PickServer(driver, true));
				Assert.Equal(server.Server, driver.Form.ServerName);
				// Picking the same server a second time must not put a second copy into
				// RecentServerList.
				PickServer(driver, true);
				Assert.Equal(new string[] {server.Server}, driver.Form.RecentServerList);
				driver.Form.ServerName = "OTHER";
				// Cancel must leave both the server box and the recent list as they were.
				PickServer(driver, false);
				Assert.Equal("OTHER", driver.Form.ServerName);
				Assert.Equal(new string[] {server.Server}, driver.Form.RecentServerList);
			}
		}
		[Fact]
		public void ServerPageListsDatabasesWithEitherLoginAndStaysOnError()
		{
			// Each authentication mode gets its own wizard against the same running server.
			using(StandIn server = new StandIn())
				foreach(bool windowsAuthentication in new bool[] {true, false})
					using(WizardDriver driver = new WizardDriver())
					{
						ConnectTo(driver, server.Server, windowsAuthentication);
						Assert.Same(driver.Control<object>("SelectDatabasesPage"), driver.Page);
						Assert.Equal(new string[] {"Inventory", "InventoryNew"}, driver.Control<CheckedListBox>("DatabaseListCheckedListBox").Items.Cast<string>());
					}
			// Port 0 lets the OS choose a free port; the listener is stopped at once, so nothing
			// answers on that port and the connection attempt fails.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			string silent = "127.0.0.1," + ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			using(WizardDriver driver = new WizardDriver())
			{
				ConnectTo(driver, silent, true);
				// The failure produces exactly one message, and Next does not leave the server
				// page.
				Assert.Single(driver.Messages);
				Assert.Same(driver.Control<object>("SelectServerWizardPage"), driver.Page);
			}
		}
		[Fact]
		public void DatabasePageCountsTicksAndSkipsSchemaTypePage()
		{
			using(StandIn server = new StandIn())
			using(WizardDriver driver = new WizardDriver())
			{
				ConnectTo(driver, server.Server, true);
				CheckedListBox list = driver.Control<CheckedListBox>("DatabaseListCheckedListBox");
				Label count = driver.Control<Label>("SelectedDBCountLabel");
				// Next with nothing ticked shows this message and stays on the page.
				driver.Press("nextButton");
				Assert.Equal(new string[] {"You have to select at least one database to be upgraded"}, driver.Messages);
				Assert.Same(driver.Control<object>("SelectDatabasesPage"), driver.Page);
				// The count label is updated on each tick change, with no further button press.
				list.SetItemChecked(0, true);
				list.SetItemChecked(1, true);
				Assert.Equal("2 database(s) are selected", count.Text);
				list.SetItemChecked(1, false);
				Assert.Equal("1 database(s) are selected", count.Text);
				driver.Press("nextButton");
				// The page reached after the database list is the schema location page.
				Assert.Same(driver.Control<object>("DatabaseSchemaLocationWizardPage"), driver.Page);
				// The reference choice offers the same databases that the server listed.
				Assert.Equal(new string[] {"Inventory", "InventoryNew"}, driver.Control<ComboBox>("NewSchemaComboBox").Items.Cast<string>());
				driver.Press("backButton");
				Assert.Same(driver.Control<object>("SelectDatabasesPage"), driver.Page);
			}
		}
		[Fact]
		public void FinishUpgradesTheTickedDatabaseToTheReference()
		{
			WizardDriver.ClearSettings();
			using(StandIn server = new StandIn())
			{
				using(WizardDriver driver = new WizardDriver())
				{
					// Inventory is upgraded with InventoryNew as the reference.
					WalkToFinalPage(driver, server.Server, "Inventory", "InventoryNew");
					// Description2 holds the summary; the asserts check that it names the server,
					// lists InventoryNew followed by a line break, and ends with the database to
					// be upgraded.
					string summary = driver.Control<UtilityLibrary.Wizards.WizardFinalPage>("WizardFinalPage").Description2;
					Assert.Contains(server.Server, summary);
					Assert.Contains(" - InventoryNew\r\n", summary);
					Assert.EndsWith(" - Inventory", summary);
					driver.Press("nextButton");
					Assert.Equal(new string[] {"Upgrade(s) are completed"}, driver.Messages);
				}
				// The comparison runs after the wizard is disposed and reads both databases
				// afresh.
				UpgradeTests.AssertSameDesign(server, "Inventory", "InventoryNew");
			}
			WizardDriver.ClearSettings();
		}
		/// <summary>
		/// With Windows sign-in unavailable, on a SQL login: a timeout that is no number keeps the
		/// wizard on the settings page, and on Finish a database that fails is named and the next
		/// is still upgraded.
		/// </summary>
		[Fact]
		public void FinishSignsInAsChosenAndGoesOnPastAFailedDatabase()
		{
			WizardDriver.ClearSettings();
			// Saved so the finally block can put it back even when an assertion fails, leaving
			// later tests unaffected.
			string userFile = Environment.GetEnvironmentVariable("NTLM_USER_FILE");
			using(StandIn server = UpgradeTests.StartWithDesigns())
			{
				Environment.SetEnvironmentVariable("NTLM_USER_FILE", "/nonexistent");
				try
				{
					using(WizardDriver driver = new WizardDriver())
					{
						// SQL login, NewerReference as the reference, and both Cycle and OlderUser
						// ticked.
						WalkToSettingsPage(driver, server.Server, false, "NewerReference", "Cycle", "OlderUser");
						// An empty box is enough for the value to be refused.
						driver.Control<TextBox>("QueryTimeoutTextBox").Text = "";
						driver.Press("nextButton");
						Assert.Same(driver.Control<object>("SettingsWizardPage"), driver.Page);
						driver.Control<TextBox>("QueryTimeoutTextBox").Text = "60";
						driver.Press("nextButton");
						// The first press leaves the settings page, the second runs the upgrade.
						driver.Press("nextButton");
						// Cycle's failure is the second message and completion the third, so the
						// run carried on after the failure.
						Assert.Equal(3, driver.Messages.Count);
						Assert.StartsWith("Cycle: ", driver.Messages[1]);
						Assert.Equal("Upgrade(s) are completed", driver.Messages[2]);
					}
				}
				finally
				{
					Environment.SetEnvironmentVariable("NTLM_USER_FILE", userFile);
				}
				// OlderUser must match the reference despite Cycle failing in the same run.
				UpgradeTests.AssertSameDesign(server, "OlderUser", "NewerReference");
			}
			WizardDriver.ClearSettings();
		}
		[Fact]
		public void FinishSavesSettingsOnlyWhenTicked()
		{
			WizardDriver.ClearSettings();
			using(StandIn server = new StandIn())
			{
				using(WizardDriver driver = new WizardDriver())
				{
					// The same database serves as user and reference.
					WalkToFinalPage(driver, server.Server, "Inventory", "Inventory");
					// Changed just before Finish, so that the second wizard showing it proves
					// Finish saved the form's current values.
					driver.Form.LoginName = "operator";
					driver.Press("nextButton");
				}
				using(WizardDriver driver = new WizardDriver())
				{
					Assert.Equal(server.Server, driver.Form.ServerName);
					Assert.Equal("operator", driver.Form.LoginName);
				}
				// Cleared again, so that an empty server box later can only mean nothing was
				// saved.
				WizardDriver.ClearSettings();
				using(WizardDriver driver = new WizardDriver())
				{
					WalkToFinalPage(driver, server.Server, "Inventory", "Inventory");
					// Unticking SaveSettingsCheckBox must keep Finish from writing anything.
					driver.Control<CheckBox>("SaveSettingsCheckBox").Checked = false;
					driver.Press("nextButton");
				}
				using(WizardDriver driver = new WizardDriver())
					Assert.Equal("", driver.Form.ServerName);
			}
		}
	}
}
