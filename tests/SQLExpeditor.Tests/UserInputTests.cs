/*
 * Checks the wizard form without a server: its title, first page, images and icon, the
 * authentication buttons switching the login fields, default values on first start and saved
 * values on a later start, and Cancel closing the form. The assembly attribute turns off xUnit's
 * parallel runs, so tests in all classes run one at a time, since they share open forms and the
 * registry key.
 */
using System;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SQLExpeditor.Tests
{
	public class UserInputTests
	{
		[Fact]
		public void OpensOnWelcomePageWithTitleImagesAndIcon()
		{
			using(WizardDriver driver = new WizardDriver())
			{
				// The title is the product name, " v.", and the product version.
				Assert.Equal(string.Format("{0} v.{1}", Application.ProductName, Application.ProductVersion), driver.Form.Text);
				Assert.Same(driver.Control<object>("wizardWelcomePage1"), driver.Page);
				Assert.Single(driver.Control<ImageList>("imageList1").Images);
				Assert.NotNull(driver.Control<UtilityLibrary.Wizards.WizardWelcomePage>("wizardWelcomePage1").HeaderImage);
				Assert.NotNull(driver.Form.Icon);
			}
		}
		[Fact]
		public void NextShowsServerPageWhereAuthenticationSwitchesLoginFields()
		{
			using(WizardDriver driver = new WizardDriver())
			{
				driver.Press("nextButton");
				Assert.Same(driver.Control<object>("SelectServerWizardPage"), driver.Page);
				// SQL authentication enables both login fields, and Windows authentication
				// disables them again.
				driver.Control<RadioButton>("SQLServerAuthenticationRadioButton").PerformClick();
				Assert.True(driver.Control<TextBox>("LoginNameTextBox").Enabled);
				Assert.True(driver.Control<TextBox>("PasswordTextBox").Enabled);
				driver.Control<RadioButton>("WindowsAuthenticationRadioButton").PerformClick();
				Assert.False(driver.Control<TextBox>("LoginNameTextBox").Enabled);
				Assert.False(driver.Control<TextBox>("PasswordTextBox").Enabled);
			}
		}
		[Fact]
		public void FirstStartShowsDefaultsAndSavedSettingsComeBack()
		{
			// With no saved settings, the form shows its built-in defaults.
			WizardDriver.ClearSettings();
			using(WizardDriver driver = new WizardDriver())
			{
				Assert.True(driver.Form.WindowsAuthentication);
				Assert.Equal("sa", driver.Form.LoginName);
				Assert.True(driver.Control<CheckBox>("DropOldObjectsCheckBox").Checked);
				Assert.Equal("300", driver.Control<TextBox>("QueryTimeoutTextBox").Text);
			}
			// Writes the Settings values that the next wizard reads when it starts.
			AMS.Profile.Registry reg = new AMS.Profile.Registry();
			// The comma-separated list comes back as the recent servers, in the same order.
			reg.SetValue("Settings", "Server List", "ONE,TWO");
			reg.SetValue("Settings", "Selected Server", "TWO");
			reg.SetValue("Settings", "Windows Authentication", false);
			reg.SetValue("Settings", "User Name", "operator");
			reg.SetValue("Settings", "Drop Old Objects", false);
			reg.SetValue("Settings", "Query Timeout", "60");
			using(WizardDriver driver = new WizardDriver())
			{
				Assert.Equal(new string[] {"ONE", "TWO"}, driver.Form.RecentServerList);
				Assert.Equal("TWO", driver.Form.ServerName);
				Assert.False(driver.Form.WindowsAuthentication);
				Assert.Equal("operator", driver.Form.LoginName);
				Assert.False(driver.Control<CheckBox>("DropOldObjectsCheckBox").Checked);
				Assert.Equal("60", driver.Control<TextBox>("QueryTimeoutTextBox").Text);
			}
			WizardDriver.ClearSettings();
		}
		[Fact]
		public void CancelClosesTheWizard()
		{
			using(WizardDriver driver = new WizardDriver())
			{
				bool closed = false;
				// Closed is raised when Cancel closes the form; the using block still disposes the
				// driver afterwards.
				driver.Form.Closed += delegate { closed = true; };
				driver.Press("cancelButton");
				Assert.True(closed);
			}
		}
	}
}
