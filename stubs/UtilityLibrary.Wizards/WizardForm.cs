// Replacement for the UtilityLibrary.Wizards control library, written for SQL Expeditor:
// only the members that the program uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UtilityLibrary.Wizards
{
	/// <summary>
	/// A control that shows one page of Pages at a time under a header with the page's Title and
	/// Description, above Back, Next and Cancel buttons.
	/// </summary>
	public class WizardForm : UserControl
	{
		public class EventNextArgs : EventArgs
		{
			/// <summary>
			/// How many pages the wizard moves once the handlers return: 0 stays, 2 skips a page.
			/// </summary>
			public int Step = 1;
		}
		public delegate void WizardNextEventHandler(object sender, EventNextArgs e);

		public event WizardNextEventHandler Next;
		public event WizardNextEventHandler Back;
		public event WizardNextEventHandler Finish;
		public event WizardNextEventHandler PageShown;
		public event EventHandler WizardClosed;

		private List<WizardPageBase> pages = new List<WizardPageBase>();
		private int pageIndex = -1;
		private Panel header = new Panel();
		private Label titleLabel = new Label();
		private Label descriptionLabel = new Label();
		private Panel pageArea = new Panel();
		private Button backButton = new Button();
		private Button nextButton = new Button();
		private Button cancelButton = new Button();

		public WizardForm()
		{
			Panel buttons = new Panel();
			buttons.Dock = DockStyle.Bottom;
			buttons.Height = 47;
			this.AddButton(buttons, this.cancelButton, "Cancel", 8, new EventHandler(this.CancelButton_Click));
			this.AddButton(buttons, this.nextButton, "Next >", 96, new EventHandler(this.NextButton_Click));
			this.AddButton(buttons, this.backButton, "< Back", 176, new EventHandler(this.BackButton_Click));
			this.header.Dock = DockStyle.Top;
			this.header.Height = 64;
			this.header.BackColor = Color.White;
			this.titleLabel.Font = new Font(this.Font, FontStyle.Bold);
			this.titleLabel.SetBounds(16, 8, 500, 20);
			this.descriptionLabel.SetBounds(32, 30, 480, 30);
			this.header.Controls.Add(this.titleLabel);
			this.header.Controls.Add(this.descriptionLabel);
			this.pageArea.Dock = DockStyle.Fill;
			this.Controls.Add(this.pageArea);
			this.Controls.Add(this.header);
			this.Controls.Add(buttons);
		}
		private void AddButton(Panel buttons, Button button, string text, int right, EventHandler click)
		{
			button.Text = text;
			button.Size = new Size(75, 23);
			button.Location = new Point(buttons.Width - right - 75, 12);
			button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			button.Click += click;
			buttons.Controls.Add(button);
		}

		public List<WizardPageBase> Pages
		{
			get { return this.pages; }
		}
		/// <summary>
		/// Shows the page at that index; an index with no page leaves the shown page as it is, and
		/// the first page is shown when the control loads with none.
		/// </summary>
		public int PageIndex
		{
			get { return this.pageIndex; }
			set
			{
				if(value < 0 || value >= this.pages.Count)
					return;
				WizardPageBase page = this.pages[value];
				this.pageIndex = value;
				this.pageArea.Controls.Clear();
				page.Dock = DockStyle.Fill;
				this.pageArea.Controls.Add(page);
				WizardFinalPage finalPage = page as WizardFinalPage;
				this.header.Visible = finalPage == null ? !(page is WizardWelcomePage) : !finalPage.WelcomePage;
				this.titleLabel.Text = page.Title;
				this.descriptionLabel.Text = page.Description;
				this.backButton.Enabled = value > 0;
				this.nextButton.Text = finalPage != null && finalPage.FinishPage ? "Finish" : "Next >";
			}
		}
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if(this.pageIndex < 0)
				this.PageIndex = 0;
		}
		private void MovePages(WizardNextEventHandler handler, int direction)
		{
			WizardPageBase page = this.pages[this.pageIndex];
			EventNextArgs args = new EventNextArgs();
			if(handler != null)
				handler(page, args);
			this.PageIndex = this.pageIndex + direction * args.Step;
			if(this.PageShown != null)
				this.PageShown(this.pages[this.pageIndex], new EventNextArgs());
		}
		private void NextButton_Click(object sender, EventArgs e)
		{
			WizardFinalPage page = this.pages[this.pageIndex] as WizardFinalPage;
			if(page != null && page.FinishPage)
			{
				if(this.Finish != null)
					this.Finish(page, new EventNextArgs());
			}
			else
				this.MovePages(this.Next, 1);
		}
		private void BackButton_Click(object sender, EventArgs e)
		{
			this.MovePages(this.Back, -1);
		}
		private void CancelButton_Click(object sender, EventArgs e)
		{
			if(this.WizardClosed != null)
				this.WizardClosed(this, EventArgs.Empty);
		}
	}
}
