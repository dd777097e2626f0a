/*
 * Runs a seven-page wizard that gathers a SQL Server connection, the databases to upgrade, the
 * database holding the new schema and some options, then brings each chosen database's design up
 * to that schema. All state lives in the controls: the public properties read and write control
 * values directly, and the Load, Next, Back, PageShown and Finish handlers work through those
 * properties. Load fills the controls from saved settings. The Next handlers query the server for
 * catalog names and block moving on when input is bad. Finish saves settings if asked, then
 * upgrades databases one at a time before exiting.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace SQLExpeditor
{
	public class UserInput : System.Windows.Forms.Form
	{
		private UtilityLibrary.Wizards.WizardWelcomePage wizardWelcomePage1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button DataServerChooseButton;
		private System.Windows.Forms.GroupBox LoginTypeGroupBox; 
		private System.Windows.Forms.RadioButton WindowsAuthenticationRadioButton;
		private System.Windows.Forms.RadioButton SQLServerAuthenticationRadioButton;
		private System.Windows.Forms.TextBox LoginNameTextBox;
		private System.Windows.Forms.TextBox PasswordTextBox;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.CheckedListBox DatabaseListCheckedListBox;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.RadioButton radioButton1;
		private System.Windows.Forms.RadioButton radioButton3;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ComboBox NewSchemaComboBox;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.ComboBox ServerNameComboBox;
		private UtilityLibrary.Wizards.WizardPageBase SelectDatabasesPage;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label SelectedDBCountLabel;
		private UtilityLibrary.Wizards.WizardPageBase SelectServerWizardPage;
		private UtilityLibrary.Wizards.WizardPageBase SchemaTypeWizardPage;
		private UtilityLibrary.Wizards.WizardFinalPage WizardFinalPage;
		private UtilityLibrary.Wizards.WizardForm UserInputWizard;
		private System.Windows.Forms.TextBox QueryTimeoutTextBox;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.CheckBox SaveSettingsCheckBox;
		private UtilityLibrary.Wizards.WizardPageBase SettingsWizardPage;
		private System.Windows.Forms.CheckBox DropOldObjectsCheckBox;
		private UtilityLibrary.Wizards.WizardPageBase DatabaseSchemaLocationWizardPage;
	
		/// <summary>
		/// Owns only imageList1, the one component built with this container, and releases it in
		/// Dispose.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public UserInput()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Returns once the main form closes or Application.Exit is called at the end of
			// Finish.
			Application.Run(new UserInput());
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		/// <summary>
		/// The Index given to each page matches its position in the Pages array, 0 to 6. The title
		/// "{0} v.{1}" is a format string that UserInput_Load fills in. Min and max size are equal,
		/// so the dialog cannot be resized.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(UserInput));
			this.UserInputWizard = new UtilityLibrary.Wizards.WizardForm();
			this.wizardWelcomePage1 = new UtilityLibrary.Wizards.WizardWelcomePage();
			this.imageList1 = new System.Windows.Forms.ImageList(this.components);
			this.SelectServerWizardPage = new UtilityLibrary.Wizards.WizardPageBase();
			this.label8 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.ServerNameComboBox = new System.Windows.Forms.ComboBox();
			this.LoginTypeGroupBox = new System.Windows.Forms.GroupBox();
			this.PasswordTextBox = new System.Windows.Forms.TextBox();
			this.LoginNameTextBox = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.SQLServerAuthenticationRadioButton = new System.Windows.Forms.RadioButton();
			this.WindowsAuthenticationRadioButton = new System.Windows.Forms.RadioButton();
			this.DataServerChooseButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.SelectDatabasesPage = new UtilityLibrary.Wizards.WizardPageBase();
			this.SelectedDBCountLabel = new System.Windows.Forms.Label();
			this.DatabaseListCheckedListBox = new System.Windows.Forms.CheckedListBox();
			this.label4 = new System.Windows.Forms.Label();
			this.SchemaTypeWizardPage = new UtilityLibrary.Wizards.WizardPageBase();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.radioButton3 = new System.Windows.Forms.RadioButton();
			this.radioButton1 = new System.Windows.Forms.RadioButton();
			this.DatabaseSchemaLocationWizardPage = new UtilityLibrary.Wizards.WizardPageBase();
			this.label6 = new System.Windows.Forms.Label();
			this.NewSchemaComboBox = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.SettingsWizardPage = new UtilityLibrary.Wizards.WizardPageBase();
			this.DropOldObjectsCheckBox = new System.Windows.Forms.CheckBox();
			this.label10 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.QueryTimeoutTextBox = new System.Windows.Forms.TextBox();
			this.SaveSettingsCheckBox = new System.Windows.Forms.CheckBox();
			this.WizardFinalPage = new UtilityLibrary.Wizards.WizardFinalPage();
			this.SelectServerWizardPage.SuspendLayout();
			this.LoginTypeGroupBox.SuspendLayout();
			this.SelectDatabasesPage.SuspendLayout();
			this.SchemaTypeWizardPage.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.DatabaseSchemaLocationWizardPage.SuspendLayout();
			this.SettingsWizardPage.SuspendLayout();
			this.SuspendLayout();
			// 
			// UserInputWizard
			// 
			this.UserInputWizard.Dock = System.Windows.Forms.DockStyle.Fill;
			this.UserInputWizard.Location = new System.Drawing.Point(0, 0);
			this.UserInputWizard.Name = "UserInputWizard";
			this.UserInputWizard.PageIndex = 6;
			this.UserInputWizard.Pages.AddRange(new UtilityLibrary.Wizards.WizardPageBase[] {
																								this.wizardWelcomePage1,
																								this.SelectServerWizardPage,
																								this.SelectDatabasesPage,
																								this.SchemaTypeWizardPage,
																								this.DatabaseSchemaLocationWizardPage,
																								this.SettingsWizardPage,
																								this.WizardFinalPage});
			this.UserInputWizard.Size = new System.Drawing.Size(538, 383);
			this.UserInputWizard.TabIndex = 0;
			this.UserInputWizard.Next += new UtilityLibrary.Wizards.WizardForm.WizardNextEventHandler(this.wizardForm1_Next);
			this.UserInputWizard.Back += new UtilityLibrary.Wizards.WizardForm.WizardNextEventHandler(this.UserInputWizard_Back);
			this.UserInputWizard.Finish += new UtilityLibrary.Wizards.WizardForm.WizardNextEventHandler(this.wizardForm1_Finish);
			this.UserInputWizard.WizardClosed += new System.EventHandler(this.wizardForm1_WizardClosed);
			this.UserInputWizard.PageShown += new UtilityLibrary.Wizards.WizardForm.WizardNextEventHandler(this.wizardForm1_PageShown);
			// 
			// wizardWelcomePage1
			// 
			this.wizardWelcomePage1.BackColor = System.Drawing.Color.White;
			this.wizardWelcomePage1.Description = "This wizard will guide your through the process of updating your database(s) to a" +
				" new version schema.";
			this.wizardWelcomePage1.Description2 = @"This wizard can update only SQL Server 2000 databases. Before starting the wizard, make sure that you have the new schema database already on the server.";
			this.wizardWelcomePage1.HeaderImage = ((System.Drawing.Image)(resources.GetObject("wizardWelcomePage1.HeaderImage")));
			this.wizardWelcomePage1.ImageIndex = 0;
			this.wizardWelcomePage1.ImageList = this.imageList1;
			this.wizardWelcomePage1.Index = 0;
			this.wizardWelcomePage1.Name = "wizardWelcomePage1";
			this.wizardWelcomePage1.Size = new System.Drawing.Size(538, 336);
			this.wizardWelcomePage1.TabIndex = 0;
			this.wizardWelcomePage1.Title = "Welcome to the SQL Expeditor Upgrade Wizard";
			this.wizardWelcomePage1.WizardPageParent = this.UserInputWizard;
			// 
			// imageList1
			// 
			this.imageList1.ImageSize = new System.Drawing.Size(32, 32);
			this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// SelectServerWizardPage
			// 
			this.SelectServerWizardPage.Controls.Add(this.label8);
			this.SelectServerWizardPage.Controls.Add(this.label7);
			this.SelectServerWizardPage.Controls.Add(this.ServerNameComboBox);
			this.SelectServerWizardPage.Controls.Add(this.LoginTypeGroupBox);
			this.SelectServerWizardPage.Controls.Add(this.DataServerChooseButton);
			this.SelectServerWizardPage.Controls.Add(this.label1);
			this.SelectServerWizardPage.Description = "Select the server where your databases are located.";
			this.SelectServerWizardPage.Index = 1;
			this.SelectServerWizardPage.Name = "SelectServerWizardPage";
			this.SelectServerWizardPage.Size = new System.Drawing.Size(522, 272);
			this.SelectServerWizardPage.TabIndex = 0;
			this.SelectServerWizardPage.Title = "Server And Login";
			this.SelectServerWizardPage.WizardPageParent = this.UserInputWizard;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(40, 64);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(256, 23);
			this.label8.TabIndex = 8;
			this.label8.Text = "(the drop-down contains previously used servers)";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(328, 40);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(184, 23);
			this.label7.TabIndex = 7;
			this.label7.Text = "<-- click here to search the network";
			// 
			// ServerNameComboBox
			// 
			this.ServerNameComboBox.Location = new System.Drawing.Point(40, 40);
			this.ServerNameComboBox.Name = "ServerNameComboBox";
			this.ServerNameComboBox.Size = new System.Drawing.Size(248, 21);
			this.ServerNameComboBox.TabIndex = 6;
			// 
			// LoginTypeGroupBox
			// 
			this.LoginTypeGroupBox.Controls.Add(this.PasswordTextBox);
			this.LoginTypeGroupBox.Controls.Add(this.LoginNameTextBox);
			this.LoginTypeGroupBox.Controls.Add(this.label3);
			this.LoginTypeGroupBox.Controls.Add(this.label2);
			this.LoginTypeGroupBox.Controls.Add(this.SQLServerAuthenticationRadioButton);
			this.LoginTypeGroupBox.Controls.Add(this.WindowsAuthenticationRadioButton);
			this.LoginTypeGroupBox.Location = new System.Drawing.Point(56, 104);
			this.LoginTypeGroupBox.Name = "LoginTypeGroupBox";
			this.LoginTypeGroupBox.Size = new System.Drawing.Size(360, 144);
			this.LoginTypeGroupBox.TabIndex = 5;
			this.LoginTypeGroupBox.TabStop = false;
			this.LoginTypeGroupBox.Text = "Connect using...";
			// 
			// PasswordTextBox
			// 
			this.PasswordTextBox.BackColor = System.Drawing.SystemColors.Window;
			this.PasswordTextBox.Enabled = false;
			this.PasswordTextBox.Location = new System.Drawing.Point(152, 112);
			this.PasswordTextBox.Name = "PasswordTextBox";
			this.PasswordTextBox.PasswordChar = '*';
			this.PasswordTextBox.Size = new System.Drawing.Size(192, 20);
			this.PasswordTextBox.TabIndex = 5;
			this.PasswordTextBox.Text = "";
			// 
			// LoginNameTextBox
			// 
			this.LoginNameTextBox.BackColor = System.Drawing.SystemColors.Window;
			this.LoginNameTextBox.Enabled = false;
			this.LoginNameTextBox.Location = new System.Drawing.Point(152, 88);
			this.LoginNameTextBox.Name = "LoginNameTextBox";
			this.LoginNameTextBox.Size = new System.Drawing.Size(192, 20);
			this.LoginNameTextBox.TabIndex = 4;
			this.LoginNameTextBox.Text = "sa";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(40, 112);
			this.label3.Name = "label3";
			this.label3.TabIndex = 3;
			this.label3.Text = "Password:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(40, 88);
			this.label2.Name = "label2";
			this.label2.TabIndex = 2;
			this.label2.Text = "Login name:";
			// 
			// SQLServerAuthenticationRadioButton
			// 
			this.SQLServerAuthenticationRadioButton.Location = new System.Drawing.Point(24, 56);
			this.SQLServerAuthenticationRadioButton.Name = "SQLServerAuthenticationRadioButton";
			this.SQLServerAuthenticationRadioButton.Size = new System.Drawing.Size(312, 24);
			this.SQLServerAuthenticationRadioButton.TabIndex = 1;
			this.SQLServerAuthenticationRadioButton.Text = "SQL Server authentication";
			this.SQLServerAuthenticationRadioButton.CheckedChanged += new System.EventHandler(this.SQLServerAuthenticationRadioButton_CheckedChanged);
			// 
			// WindowsAuthenticationRadioButton
			// 
			this.WindowsAuthenticationRadioButton.Checked = true;
			this.WindowsAuthenticationRadioButton.Location = new System.Drawing.Point(24, 24);
			this.WindowsAuthenticationRadioButton.Name = "WindowsAuthenticationRadioButton";
			this.WindowsAuthenticationRadioButton.Size = new System.Drawing.Size(312, 24);
			this.WindowsAuthenticationRadioButton.TabIndex = 0;
			this.WindowsAuthenticationRadioButton.TabStop = true;
			this.WindowsAuthenticationRadioButton.Text = "Windows authentication";
			// 
			// DataServerChooseButton
			// 
			this.DataServerChooseButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.DataServerChooseButton.Location = new System.Drawing.Point(296, 40);
			this.DataServerChooseButton.Name = "DataServerChooseButton";
			this.DataServerChooseButton.Size = new System.Drawing.Size(24, 20);
			this.DataServerChooseButton.TabIndex = 2;
			this.DataServerChooseButton.Text = "...";
			this.DataServerChooseButton.Click += new System.EventHandler(this.DataServerChooseButton_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label1.Location = new System.Drawing.Point(24, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(384, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "What is the name of the server, where your databases are located?";
			// 
			// SelectDatabasesPage
			// 
			this.SelectDatabasesPage.Controls.Add(this.SelectedDBCountLabel);
			this.SelectDatabasesPage.Controls.Add(this.DatabaseListCheckedListBox);
			this.SelectDatabasesPage.Controls.Add(this.label4);
			this.SelectDatabasesPage.Description = "Selecting the databases you wish to upgrade...";
			this.SelectDatabasesPage.Index = 2;
			this.SelectDatabasesPage.Name = "SelectDatabasesPage";
			this.SelectDatabasesPage.Size = new System.Drawing.Size(522, 272);
			this.SelectDatabasesPage.TabIndex = 0;
			this.SelectDatabasesPage.Title = "Databases";
			this.SelectDatabasesPage.WizardPageParent = this.UserInputWizard;
			// 
			// SelectedDBCountLabel
			// 
			this.SelectedDBCountLabel.Location = new System.Drawing.Point(40, 216);
			this.SelectedDBCountLabel.Name = "SelectedDBCountLabel";
			this.SelectedDBCountLabel.Size = new System.Drawing.Size(328, 23);
			this.SelectedDBCountLabel.TabIndex = 2;
			this.SelectedDBCountLabel.Text = "0 database(s) are selected";
			// 
			// DatabaseListCheckedListBox
			// 
			this.DatabaseListCheckedListBox.CheckOnClick = true;
			this.DatabaseListCheckedListBox.Location = new System.Drawing.Point(40, 56);
			this.DatabaseListCheckedListBox.Name = "DatabaseListCheckedListBox";
			this.DatabaseListCheckedListBox.Size = new System.Drawing.Size(336, 154);
			this.DatabaseListCheckedListBox.TabIndex = 1;
			this.DatabaseListCheckedListBox.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.DatabaseListCheckedListBox_ItemCheck);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(24, 24);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(440, 23);
			this.label4.TabIndex = 0;
			this.label4.Text = "Which databases do you want to upgrade?";
			// 
			// SchemaTypeWizardPage
			// 
			this.SchemaTypeWizardPage.Controls.Add(this.groupBox1);
			this.SchemaTypeWizardPage.Description = "Specify the location of the new schema.";
			this.SchemaTypeWizardPage.Index = 3;
			this.SchemaTypeWizardPage.Name = "SchemaTypeWizardPage";
			this.SchemaTypeWizardPage.Size = new System.Drawing.Size(522, 272);
			this.SchemaTypeWizardPage.TabIndex = 0;
			this.SchemaTypeWizardPage.Title = "Schema Location";
			this.SchemaTypeWizardPage.WizardPageParent = this.UserInputWizard;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.radioButton3);
			this.groupBox1.Controls.Add(this.radioButton1);
			this.groupBox1.Location = new System.Drawing.Point(24, 16);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(448, 96);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Location and type of the new schema";
			// 
			// radioButton3
			// 
			this.radioButton3.ForeColor = System.Drawing.SystemColors.ControlText;
			this.radioButton3.Location = new System.Drawing.Point(16, 56);
			this.radioButton3.Name = "radioButton3";
			this.radioButton3.Size = new System.Drawing.Size(416, 24);
			this.radioButton3.TabIndex = 2;
			this.radioButton3.Text = "The new schema is stored in a capture file";
			// 
			// radioButton1
			// 
			this.radioButton1.Checked = true;
			this.radioButton1.Location = new System.Drawing.Point(16, 24);
			this.radioButton1.Name = "radioButton1";
			this.radioButton1.Size = new System.Drawing.Size(416, 24);
			this.radioButton1.TabIndex = 0;
			this.radioButton1.TabStop = true;
			this.radioButton1.Text = "The new schema is a database on the same server";
			// 
			// DatabaseSchemaLocationWizardPage
			// 
			this.DatabaseSchemaLocationWizardPage.Controls.Add(this.label6);
			this.DatabaseSchemaLocationWizardPage.Controls.Add(this.NewSchemaComboBox);
			this.DatabaseSchemaLocationWizardPage.Controls.Add(this.label5);
			this.DatabaseSchemaLocationWizardPage.Description = "Specify the database with the new schema.";
			this.DatabaseSchemaLocationWizardPage.Index = 4;
			this.DatabaseSchemaLocationWizardPage.Name = "DatabaseSchemaLocationWizardPage";
			this.DatabaseSchemaLocationWizardPage.Size = new System.Drawing.Size(522, 272);
			this.DatabaseSchemaLocationWizardPage.TabIndex = 0;
			this.DatabaseSchemaLocationWizardPage.Title = "New Schema";
			this.DatabaseSchemaLocationWizardPage.WizardPageParent = this.UserInputWizard;
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(40, 96);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(368, 40);
			this.label6.TabIndex = 2;
			this.label6.Text = "Note: The new schema database is usually provided by the application vendor in co" +
				"njuction with the new version of the application. ";
			// 
			// NewSchemaComboBox
			// 
			this.NewSchemaComboBox.Items.AddRange(new object[] {
																   "E1_RES",
																   "IS_OBMERA",
																   "IS_FIRM1_306",
																   "IS_FIRM1_310",
																   "IS_FIRM1_312",
																   "ISSYS",
																   "sampledb"});
			this.NewSchemaComboBox.Location = new System.Drawing.Point(40, 56);
			this.NewSchemaComboBox.Name = "NewSchemaComboBox";
			this.NewSchemaComboBox.Size = new System.Drawing.Size(240, 21);
			this.NewSchemaComboBox.TabIndex = 1;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(24, 24);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(440, 16);
			this.label5.TabIndex = 0;
			this.label5.Text = "Select the database with the new schema";
			// 
			// SettingsWizardPage
			// 
			this.SettingsWizardPage.Controls.Add(this.DropOldObjectsCheckBox);
			this.SettingsWizardPage.Controls.Add(this.label10);
			this.SettingsWizardPage.Controls.Add(this.label9);
			this.SettingsWizardPage.Controls.Add(this.QueryTimeoutTextBox);
			this.SettingsWizardPage.Controls.Add(this.SaveSettingsCheckBox);
			this.SettingsWizardPage.Description = "Select upgrade options";
			this.SettingsWizardPage.Index = 5;
			this.SettingsWizardPage.Name = "SettingsWizardPage";
			this.SettingsWizardPage.Size = new System.Drawing.Size(522, 272);
			this.SettingsWizardPage.TabIndex = 0;
			this.SettingsWizardPage.Title = "Settings";
			this.SettingsWizardPage.WizardPageParent = this.UserInputWizard;
			// 
			// DropOldObjectsCheckBox
			// 
			this.DropOldObjectsCheckBox.Checked = true;
			this.DropOldObjectsCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.DropOldObjectsCheckBox.Location = new System.Drawing.Point(24, 16);
			this.DropOldObjectsCheckBox.Name = "DropOldObjectsCheckBox";
			this.DropOldObjectsCheckBox.Size = new System.Drawing.Size(424, 32);
			this.DropOldObjectsCheckBox.TabIndex = 4;
			this.DropOldObjectsCheckBox.Text = "Drop outdated objects. These are objects  (tables, columns, etc.) that are no lon" +
				"ger found in the schema (default - checked)";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(136, 112);
			this.label10.Name = "label10";
			this.label10.TabIndex = 3;
			this.label10.Text = "sec";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(24, 88);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(440, 16);
			this.label9.TabIndex = 2;
			this.label9.Text = "Query timeout in seconds. Enter 0 for infinite time-out. Default = 300 sec.";
			// 
			// QueryTimeoutTextBox
			// 
			this.QueryTimeoutTextBox.Location = new System.Drawing.Point(40, 112);
			this.QueryTimeoutTextBox.Name = "QueryTimeoutTextBox";
			this.QueryTimeoutTextBox.Size = new System.Drawing.Size(80, 20);
			this.QueryTimeoutTextBox.TabIndex = 1;
			this.QueryTimeoutTextBox.Text = "300";
			this.QueryTimeoutTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// SaveSettingsCheckBox
			// 
			this.SaveSettingsCheckBox.Checked = true;
			this.SaveSettingsCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			this.SaveSettingsCheckBox.Location = new System.Drawing.Point(24, 56);
			this.SaveSettingsCheckBox.Name = "SaveSettingsCheckBox";
			this.SaveSettingsCheckBox.Size = new System.Drawing.Size(432, 24);
			this.SaveSettingsCheckBox.TabIndex = 0;
			this.SaveSettingsCheckBox.Text = "Save server name and other settings for the next program run (default - checked)";
			// 
			// WizardFinalPage
			// 
			this.WizardFinalPage.BackColor = System.Drawing.Color.White;
			this.WizardFinalPage.Description = "You have entered all the necessary options to start the update process.";
			this.WizardFinalPage.Description2 = "Databases that will be upgraded:";
			this.WizardFinalPage.FinishPage = true;
			this.WizardFinalPage.HeaderImage = ((System.Drawing.Image)(resources.GetObject("WizardFinalPage.HeaderImage")));
			this.WizardFinalPage.ImageIndex = 0;
			this.WizardFinalPage.ImageList = this.imageList1;
			this.WizardFinalPage.Index = 6;
			this.WizardFinalPage.Name = "WizardFinalPage";
			this.WizardFinalPage.Size = new System.Drawing.Size(538, 336);
			this.WizardFinalPage.TabIndex = 0;
			this.WizardFinalPage.Title = "Completing the SQL Expeditor Database Upgrade Wizard";
			this.WizardFinalPage.WelcomePage = true;
			this.WizardFinalPage.WizardPageParent = this.UserInputWizard;
			// 
			// UserInput
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(538, 383);
			this.Controls.Add(this.UserInputWizard);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(544, 408);
			this.MinimumSize = new System.Drawing.Size(544, 408);
			this.Name = "UserInput";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.Text = "{0} v.{1}";
			this.Load += new System.EventHandler(this.UserInput_Load);
			this.Closed += new System.EventHandler(this.UserInput_Closed);
			this.SelectServerWizardPage.ResumeLayout(false);
			this.LoginTypeGroupBox.ResumeLayout(false);
			this.SelectDatabasesPage.ResumeLayout(false);
			this.SchemaTypeWizardPage.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.DatabaseSchemaLocationWizardPage.ResumeLayout(false);
			this.SettingsWizardPage.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	
		/// <summary>
		/// Sets both radio buttons explicitly. Passing false checks the SQL Server button, which
		/// raises its CheckedChanged handler, enabling the login and password boxes.
		/// </summary>
		public bool		WindowsAuthentication 
		{
			get { return this.WindowsAuthenticationRadioButton.Checked; }
			set 
			{
				this.WindowsAuthenticationRadioButton.Checked	= value;
				this.SQLServerAuthenticationRadioButton.Checked	= !value;
			}
		}
		public string	ServerName
		{
			get { return this.ServerNameComboBox.Text;}
			set { this.ServerNameComboBox.Text = value; }
		}
		public string	LoginName
		{
			get { return this.LoginNameTextBox.Text;}
			set { this.LoginNameTextBox.Text = value; }
		}
		public string	Password
		{
			get { return this.PasswordTextBox.Text;}
			set { this.PasswordTextBox.Text = value; }
		}
		/// <summary>
		/// A saved empty list arrives here as one blank entry, because "".Split(',') gives [""].
		/// AddServerToList later removes that blank.
		/// </summary>
		public string[]	RecentServerList
		{
			get 
			{ 
				string[] servers = new string[this.ServerNameComboBox.Items.Count];
				this.ServerNameComboBox.Items.CopyTo(servers,0);
				return servers;
			}
			set	
			{	
				this.ServerNameComboBox.Items.Clear();
				this.ServerNameComboBox.Items.AddRange(value);		
			}
		}
		/// <summary>
		/// Read-only. Holds only the checked items, in list order. An empty array means nothing is
		/// checked.
		/// </summary>
		public string[]	DatabaseList
		{
			get 
			{ 
				string[] lst = new string[this.DatabaseListCheckedListBox.CheckedItems.Count];
				this.DatabaseListCheckedListBox.CheckedItems.CopyTo(lst,0);
				return lst;
			}
		}
		public string	NewSchemaDatabaseName
		{
			get { return this.NewSchemaComboBox.Text;}
			set { this.NewSchemaComboBox.Text = value; }
		}

		/// <summary>
		/// Builds a connection string and returns every catalog name the login can see, sorted by
		/// name. When IntegratedSecurity is true, SqlClient signs in with the Windows account and
		/// ignores UserID and Password. Connection or query errors reach the caller unchanged. The
		/// finally block still restores the arrow cursor.
		/// </summary>
		private string[] GetDatabaseList(string serverName, bool windowsAuthentication, string loginName, string password)
		{
			System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
			builder.DataSource			= serverName;
			builder.IntegratedSecurity	= windowsAuthentication;
			builder.UserID				= loginName;
			builder.Password			= password;
			string connectionStr	= builder.ConnectionString;
			using(System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(connectionStr))
			{
				System.Data.SqlClient.SqlCommand com = new System.Data.SqlClient.SqlCommand
					("SELECT CATALOG_NAME FROM INFORMATION_SCHEMA.SCHEMATA ORDER BY 1",con);
				try
				{
					this.Cursor = Cursors.WaitCursor;
					con.Open();
					System.Data.SqlClient.SqlDataReader reader = com.ExecuteReader();
					ArrayList lst = new ArrayList();
					while(reader.Read()) 
						lst.Add(reader.GetString(0));
					string[] result = new string[lst.Count];
					lst.CopyTo(result,0);
					return result;
				}
				catch
				{
					throw;
				}
				finally
				{
					con.Close();
					this.Cursor = Cursors.Arrow;
				}
			}
		}
		/// <summary>
		/// If the query throws, the list and the recent servers stay as they were. The server is
		/// added to the recent list only after it answered. Indeterminate shows the plain checked
		/// count, which is 0 right after Clear.
		/// </summary>
		private void LoadDatabasesList()
		{
			string[] databases = this.GetDatabaseList(this.ServerName,this.WindowsAuthentication,this.LoginName,this.Password);
			this.DatabaseListCheckedListBox.Items.Clear();
			this.DatabaseListCheckedListBox.Items.AddRange(databases);
			this.DisplaySelectedDatabasesCount(CheckState.Indeterminate);
			this.AddServerToList(this.ServerName);
		}
		/// <summary>
		/// ItemCheck fires before CheckedItems changes, so the incoming state corrects the count.
		/// For example, with 2 items checked, checking a third still reads 2 here, and Checked
		/// raises it to 3.
		/// </summary>
		private void DisplaySelectedDatabasesCount(CheckState lastItemChanged)
		{
			int count = this.DatabaseListCheckedListBox.CheckedItems.Count;
			if(lastItemChanged == CheckState.Checked)   
				count++;
			if(lastItemChanged == CheckState.Unchecked) 
				count--;
			this.SelectedDBCountLabel.Text = string.Format("{0} database(s) are selected",count);
		}
		/// <summary>
		/// Drops the blank entry left by an empty saved list, then adds the server only if it is
		/// not already listed, so no duplicates appear.
		/// </summary>
		private void AddServerToList(string server)
		{
			if(this.ServerNameComboBox.Items.Contains(""))
			{
				this.ServerNameComboBox.Items.Remove("");
				// Under mono the box keeps the blank item selected when its text is set in code, and
				// removing that item clears the text, so the server is put back.
				this.ServerNameComboBox.Text = server;
			}
			if(!this.ServerNameComboBox.Items.Contains(server))
				this.ServerNameComboBox.Items.Add(server);
		}
		/// <summary>
		/// Every value lives under the "Settings" section, with a default for a first run. Setting
		/// WindowsAuthentication also sets whether the login boxes are enabled. The password is
		/// neither loaded nor saved, so it is typed again each run.
		/// </summary>
		private void LoadSettings()
		{
			AMS.Profile.Registry reg = new AMS.Profile.Registry();
			this.RecentServerList		= reg.GetValue("Settings","Server List","").Split(',');
			this.ServerName				= reg.GetValue("Settings","Selected Server","");
			this.WindowsAuthentication	= reg.GetValue("Settings","Windows Authentication",true);
			this.LoginName				= reg.GetValue("Settings","User Name","sa");		
			this.DropOldObjectsCheckBox.Checked     = reg.GetValue("Settings","Drop Old Objects",true);
			this.QueryTimeoutTextBox.Text           = reg.GetValue("Settings","Query Timeout","300");
		}
		/// <summary>
		/// Servers are joined with commas. A server name containing a comma would therefore come
		/// back as two entries on the next load.
		/// </summary>
		private void SaveSettings()
		{
			AMS.Profile.Registry reg = new AMS.Profile.Registry();
			reg.SetValue("Settings","Server List",string.Join(",",this.RecentServerList));		
			reg.SetValue("Settings","Selected Server",this.ServerName);		
			reg.SetValue("Settings","Windows Authentication",this.WindowsAuthentication);		
			reg.SetValue("Settings","User Name",this.LoginName);		
			reg.SetValue("Settings","Drop Old Objects",this.DropOldObjectsCheckBox.Checked);		
			reg.SetValue("Settings","Query Timeout",this.QueryTimeoutTextBox.Text);		
		}
		/// <summary>
		/// Only an OK result changes the server. The Contains check avoids calling AddServerToList
		/// for a server already listed.
		/// </summary>
		private void DataServerChooseButton_Click(object sender, System.EventArgs e)
		{
			PickServerForm frm = new PickServerForm();
			if(frm.ShowDialog()== DialogResult.OK)
			{
				this.ServerNameComboBox.Text = frm.SelectedServer;
				if(!this.ServerNameComboBox.Items.Contains(this.ServerNameComboBox.Text))
					this.AddServerToList(frm.SelectedServer);
			}
		}
		/// <summary>
		/// The login name and password apply only to SQL Server authentication. Focus moves to the
		/// login name so it can be typed straight away.
		/// </summary>
		private void SQLServerAuthenticationRadioButton_CheckedChanged(object sender, System.EventArgs e)
		{
			bool selected = this.SQLServerAuthenticationRadioButton.Checked;
			this.LoginNameTextBox.Enabled	= selected;
			this.PasswordTextBox.Enabled	= selected;
			if(selected)this.LoginNameTextBox.Focus();
		}
		/// <summary>
		/// Closing the wizard control closes the whole form.
		/// </summary>
		private void wizardForm1_WizardClosed(object sender, System.EventArgs e)
		{
			this.Close();
		}
		private void UserInput_Load(object sender, System.EventArgs e)
		{
			// Fills the "{0} v.{1}" title with the product name and version. This must run before
			// LoadSettings, which does not touch the title.
			this.Text = string.Format(this.Text,Application.ProductName,Application.ProductVersion);
			this.LoadSettings();
		}
		private void UserInput_Closed(object sender, System.EventArgs e)
		{
		}
		/// <summary>
		/// Rebuilds the summary each time the final page appears, so it reflects the latest choices
		/// after the user goes Back and changes them.
		/// </summary>
		private void wizardForm1_PageShown(object sender, UtilityLibrary.Wizards.WizardForm.EventNextArgs e)
		{
			UtilityLibrary.Wizards.WizardPageBase page = (UtilityLibrary.Wizards.WizardPageBase) sender;
			if(page.Equals(WizardFinalPage))
				WizardFinalPage.Description2 = string.Format("Selected server:\r\n - {0}\r\n\r\nThe new schema is:\r\n - {1}\r\n\r\nThe following databases will be upgraded: \r\n - {2}",
				this.ServerName,
				this.NewSchemaDatabaseName,
				string.Join("\r\n - ", this.DatabaseList));
		}
		/// <summary>
		/// Passes the state the item is about to take; see DisplaySelectedDatabasesCount.
		/// </summary>
		private void DatabaseListCheckedListBox_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			this.DisplaySelectedDatabasesCount(e.NewValue);
		}
		/// <summary>
		/// Each page check sets e.Step to 0 when it fails, after showing the error. Leaving the
		/// server page loads the database list, so an unreachable server or a failed login stops
		/// there.
		/// </summary>
		private void wizardForm1_Next(object sender, UtilityLibrary.Wizards.WizardForm.EventNextArgs e)
		{
			UtilityLibrary.Wizards.WizardPageBase page = (UtilityLibrary.Wizards.WizardPageBase) sender;
			if(page.Equals(this.SelectServerWizardPage))
			{
				try
				{
					this.LoadDatabasesList();
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message,Application.ProductName,MessageBoxButtons.OK,MessageBoxIcon.Error);
					e.Step = 0;
				}
			}
			if(page.Equals(this.SelectDatabasesPage))
			{
				if(this.DatabaseListCheckedListBox.CheckedItems.Count==0)
				{
					MessageBox.Show("You have to select at least one database to be upgraded",Application.ProductName,MessageBoxButtons.OK,MessageBoxIcon.Error);
					e.Step = 0;
				}
				else
				{
					// The step of 2 here pairs with the step of 2 in the Back handler for the page
					// at index 4. The two moves mirror each other around the schema-type page at
					// index 3.
					e.Step = 2;
					try
					{
						// Replaces the names set at design time with the catalogs on the chosen
						// server. The new schema can therefore be any database the login can see
						// there.
						this.NewSchemaComboBox.Items.Clear();
						this.NewSchemaComboBox.Items.AddRange(this.GetDatabaseList(this.ServerName,this.WindowsAuthentication,this.LoginName,this.Password));
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message,Application.ProductName,MessageBoxButtons.OK,MessageBoxIcon.Error);
						e.Step = 0;
					}
				}			
			}
			if(page.Equals(this.SettingsWizardPage))
			{
				// Finish reads the timeout as a number, so anything else keeps the wizard here.
				int queryTimeout;
				if(!int.TryParse(this.QueryTimeoutTextBox.Text,out queryTimeout))
				{
					MessageBox.Show("The query timeout has to be a whole number of seconds",Application.ProductName,MessageBoxButtons.OK,MessageBoxIcon.Error);
					e.Step = 0;
				}
			}
		}
		/// <summary>
		/// Only the new-schema page changes the step. Other pages keep the wizard's own Back step.
		/// </summary>
		private void UserInputWizard_Back(object sender, UtilityLibrary.Wizards.WizardForm.EventNextArgs e)
		{
			UtilityLibrary.Wizards.WizardPageBase page = (UtilityLibrary.Wizards.WizardPageBase) sender;
			if(page.Equals(this.DatabaseSchemaLocationWizardPage))
				e.Step = 2;		
		}
		
		/// <summary>
		/// Settings are saved before the form is hidden, while the controls still hold the user's
		/// choices; DatabaseList and the other values are still read from the form's controls after
		/// Hide. The form is hidden rather than closed, since under mono closing the main form ends
		/// the program before the closing message shows; Application.Exit closes it at the end. A
		/// database whose upgrade fails is named with the error, and the others are still upgraded.
		/// </summary>
		private void wizardForm1_Finish(object sender, UtilityLibrary.Wizards.WizardForm.EventNextArgs e)
		{
			if(this.SaveSettingsCheckBox.Checked)
				this.SaveSettings();
			this.Hide();
			// DatabaseList is read once to drive the loop. Each entry is upgraded with the same
			// server, login, schema, timeout and drop option.
			foreach(string userDatabase in this.DatabaseList)
			{
				try
				{
					// The Next check on the settings page has already accepted this text with
					// int.TryParse. Convert.ToInt32 accepts the same integer forms, so the
					// conversion succeeds.
					this.UpdateDatabase(this.ServerName,this.WindowsAuthentication,this.LoginName,this.Password,this.NewSchemaDatabaseName,userDatabase,Convert.ToInt32(this.QueryTimeoutTextBox.Text),this.DropOldObjectsCheckBox.Checked);
				}
				catch (Exception ex)
				{
					MessageBox.Show(userDatabase + ": " + ex.Message,Application.ProductName,MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
			}
			// Shown after the loop, whether or not any database failed.
			MessageBox.Show("Upgrade(s) are completed","SQL Expeditor",MessageBoxButtons.OK,MessageBoxIcon.Information);
			Application.Exit();
		}
		/// <summary>
		/// Both connections sign in as the user chose in the wizard, as the database lists do.
		/// </summary>
		private void UpdateDatabase(string server, bool windowsAuthentication, string loginName, string password, string newDb, string userDb, int queryTimeout, bool dropOldObjects)
		{
			// Refresh Newly Released Database Design
			// Refresh Existing User Database Design
			// Update One To Another
			System.DateTime start = System.DateTime.Now;
			Console.WriteLine();
			Console.WriteLine("Updating database design of {0}",userDb);
			Console.WriteLine("------------------------");
			// One builder serves both connections. Only InitialCatalog changes between them, so
			// the two strings differ only in the database name.
			System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder();
			builder.DataSource			= server;
			builder.IntegratedSecurity	= windowsAuthentication;
			builder.UserID				= loginName;
			builder.Password			= password;
			builder.InitialCatalog		= newDb;
			// ConnectionString is read as a string at this point. Changing InitialCatalog on the
			// next line does not affect the connection already given to New.
			Selvoro.System.Database.Design.SQL.SqlDatabaseDesign New	= new Selvoro.System.Database.Design.SQL.SqlDatabaseDesign(builder.ConnectionString);
			builder.InitialCatalog		= userDb;
			Selvoro.System.Database.Design.SQL.SqlDatabaseDesign User  = new Selvoro.System.Database.Design.SQL.SqlDatabaseDesign(builder.ConnectionString);
			// The timeout and the drop option are set on the user database's design only, before
			// UpdateSchemaTo reads them.
			User.QueryTimeout = queryTimeout;
			User.DropOldObjects = dropOldObjects;
			User.UpdateSchemaTo(New);
			Console.WriteLine("------------------------");
			// Elapsed time is printed as a TimeSpan, for example 00:01:05 followed by fractions of
			// a second.
			Console.WriteLine("Completed updating database {0}\r\n Time elapsed = {1}",userDb,System.DateTime.Now.Subtract(start).ToString());
			Console.WriteLine();
		}
	}
}
