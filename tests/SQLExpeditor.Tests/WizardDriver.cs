using System;
using System.Reflection;
using System.Windows.Forms;
using SQLExpeditor;
using UtilityLibrary.Wizards;

namespace SQLExpeditor.Tests
{
	/// <summary>
	/// Opens the program's form as Main does and presses the wizard's own buttons.
	/// </summary>
	public class WizardDriver : IDisposable
	{
		public readonly UserInput Form = new UserInput();

		public WizardDriver()
		{
			this.Form.Show();
			Application.DoEvents();
		}
		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}
		public T Control<T>(string name)
		{
			return Field<T>(this.Form, name);
		}
		public WizardForm Wizard
		{
			get { return this.Control<WizardForm>("UserInputWizard"); }
		}
		public WizardPageBase Page
		{
			get { return this.Wizard.Pages[this.Wizard.PageIndex]; }
		}
		public void Press(string button)
		{
			Field<Button>(this.Wizard, button).PerformClick();
			Application.DoEvents();
		}
		/// <summary>
		/// Forgets the settings that the program keeps for this user.
		/// </summary>
		public static void ClearSettings()
		{
			Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(string.Format(@"Software\{0}\{1}", Application.CompanyName, Application.ProductName), false);
		}
		public void Dispose()
		{
			this.Form.Dispose();
		}
	}
}
