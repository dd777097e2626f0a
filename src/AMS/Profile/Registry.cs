using System;
using System.Windows.Forms;

namespace AMS.Profile
{
	/// <summary>
	/// Settings kept in the current user's registry under Software\company\product\section.
	/// </summary>
	public class Registry
	{
		public event EventHandler<ProfileChangingArgs> Changing;
		public event EventHandler<ProfileChangedArgs> Changed;

		private string GetSectionKeyName(string section)
		{
			return string.Format(@"Software\{0}\{1}\{2}", Application.CompanyName, Application.ProductName, section);
		}
		/// <summary>
		/// A missing section or entry gives the default.
		/// </summary>
		public string GetValue(string section, string entry, string defaultValue)
		{
			using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(this.GetSectionKeyName(section)))
			{
				object value = key == null ? null : key.GetValue(entry);
				return value == null ? defaultValue : value.ToString();
			}
		}
		public bool GetValue(string section, string entry, bool defaultValue)
		{
			return Convert.ToBoolean(this.GetValue(section, entry, defaultValue.ToString()));
		}
		/// <summary>
		/// A Changing handler that sets Cancel stops the write, and Changed is then not raised.
		/// </summary>
		public void SetValue(string section, string entry, object value)
		{
			ProfileChangingArgs changing = new ProfileChangingArgs(ProfileChangeType.SetValue, section, entry, value);
			if(this.Changing != null)
				this.Changing(this, changing);
			if(changing.Cancel)
				return;
			using(Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(this.GetSectionKeyName(section)))
				key.SetValue(entry, value.ToString());
			if(this.Changed != null)
				this.Changed(this, new ProfileChangedArgs(ProfileChangeType.SetValue, section, entry, value));
		}
	}
}
