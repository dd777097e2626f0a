// Replacement for the UtilityLibrary.Wizards control library, written for SQL Expeditor:
// only the members that the program uses.
using System;
using System.Windows.Forms;

namespace UtilityLibrary.Wizards
{
	/// <summary>
	/// One page of a WizardForm; the wizard shows Title and Description in its header.
	/// </summary>
	public class WizardPageBase : UserControl
	{
		private string title = "";
		private string description = "";

		public string Title
		{
			get { return this.title; }
			set { this.title = value; this.Invalidate(); }
		}
		public string Description
		{
			get { return this.description; }
			set { this.description = value; this.Invalidate(); }
		}
		public int Index;
		public WizardForm WizardPageParent;
	}
}
