using System;
using System.Collections.Generic;
using System.Linq;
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
		/// <summary>
		/// The text of each message box shown, which the driver then answers with Ignore.
		/// </summary>
		public readonly List<string> Messages = new List<string>();
		private Timer closer = new Timer();

		public WizardDriver()
		{
			this.Form.Show();
			Application.DoEvents();
			this.closer.Interval = 100;
			this.closer.Tick += delegate
			{
				foreach(Form open in new List<Form>(Application.OpenForms.Cast<Form>()))
					if(open.GetType().Name == "MessageBoxForm")
					{
						this.Messages.Add(Field<string>(open, "msgbox_text"));
						open.DialogResult = DialogResult.Ignore;
					}
			};
			this.closer.Start();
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
			this.closer.Dispose();
			this.Form.Dispose();
		}
	}
}
