/*
 * Shows a dialog that sends one browse datagram to UDP port 1434 at the configured address and
 * lists the SQL Server instances that answer within one second. OK or a double-click closes it
 * with DialogResult.OK only when a name is selected, and the caller then reads SelectedServer.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace SQLExpeditor
{
	/// <summary>
	/// Lists the SQL Servers that answer a browse request sent to UDP port 1434 of the address
	/// set as BrowseAddress in the program's .config file.
	/// </summary>
	public class PickServerForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ListBox ServerListBox;
		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Button CancelButton1;

		public PickServerForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.ServerListBox = new System.Windows.Forms.ListBox();
			this.OKButton = new System.Windows.Forms.Button();
			this.CancelButton1 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(272, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "SQL Servers found on the network:";
			// 
			// ServerListBox
			// 
			this.ServerListBox.Location = new System.Drawing.Point(8, 32);
			this.ServerListBox.Name = "ServerListBox";
			this.ServerListBox.Size = new System.Drawing.Size(272, 160);
			this.ServerListBox.TabIndex = 1;
			this.ServerListBox.DoubleClick += new System.EventHandler(this.OKButton_Click);
			// 
			// OKButton
			// 
			this.OKButton.Location = new System.Drawing.Point(124, 200);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 2;
			this.OKButton.Text = "OK";
			this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
			// 
			// CancelButton1
			// 
			this.CancelButton1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelButton1.Location = new System.Drawing.Point(205, 200);
			this.CancelButton1.Name = "CancelButton1";
			this.CancelButton1.TabIndex = 3;
			this.CancelButton1.Text = "Cancel";
			// 
			// PickServerForm
			// 
			this.AcceptButton = this.OKButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.CancelButton1;
			this.ClientSize = new System.Drawing.Size(288, 232);
			this.Controls.Add(this.CancelButton1);
			this.Controls.Add(this.OKButton);
			this.Controls.Add(this.ServerListBox);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PickServerForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Select SQL Server";
			this.Load += new System.EventHandler(this.PickServerForm_Load);
			this.ResumeLayout(false);

		}

		public string	SelectedServer
		{
			get { return (string)this.ServerListBox.SelectedItem; }
		}

		/// <summary>
		/// Each answer is 0x05, a two-byte length and text such as
		/// "ServerName;NAME;InstanceName;MSSQLSERVER;...;;", one instance after another.
		/// </summary>
		private string[] SearchServers(string browseAddress, int waitMilliseconds)
		{
			ArrayList servers = new ArrayList();
			using(UdpClient client = new UdpClient())
			{
				client.EnableBroadcast = true;
				client.Send(new byte[] {0x02}, 1, browseAddress, 1434);
				DateTime end = DateTime.Now.AddMilliseconds(waitMilliseconds);
				while(DateTime.Now < end)
				{
					// Waits only for the time left, but at least 1 ms, because a ReceiveTimeout of
					// 0 would block without limit; 0.4 ms left casts to 0 and becomes 1.
					client.Client.ReceiveTimeout = Math.Max(1, (int)end.Subtract(DateTime.Now).TotalMilliseconds);
					IPEndPoint from = null;
					byte[] answer;
					try
					{
						answer = client.Receive(ref from);
					}
					catch(SocketException)
					{
						// A timeout, or any other socket error, ends the wait, and the names
						// already gathered are still returned.
						break;
					}
					if(answer.Length < 3 || answer[0] != 0x05)
						continue;
					// The length is little-endian in bytes 1 and 2 and is capped by what arrived:
					// 0x2C, 0x01 gives 44 + 256 = 300 characters.
					string text = Encoding.ASCII.GetString(answer, 3, Math.Min(answer.Length - 3, answer[1] + answer[2] * 256));
					foreach(string instance in text.Split(new string[] {";;"}, StringSplitOptions.RemoveEmptyEntries))
					{
						Hashtable values = new Hashtable();
						string[] parts = instance.Split(';');
						// Parts pair up as key;value, and an odd last part is dropped.
						for(int i=0; i+1<parts.Length; i+=2)
							values[parts[i]] = parts[i+1];
						if(values["ServerName"] == null)
							continue;
						string name = (string)values["ServerName"];
						// The default instance is listed by its server name alone, and a named one
						// as server\instance.
						if(values["InstanceName"] != null && (string)values["InstanceName"] != "MSSQLSERVER")
							name += "\\" + values["InstanceName"];
						if(!servers.Contains(name))
							servers.Add(name);
					}
				}
			}
			return (string[])servers.ToArray(typeof(string));
		}
		private void PickServerForm_Load(object sender, System.EventArgs e)
		{
			this.Cursor = Cursors.WaitCursor;
			try
			{
				this.ServerListBox.Items.AddRange(this.SearchServers(ConfigurationManager.AppSettings["BrowseAddress"], 1000));
			}
			finally
			{
				this.Cursor = Cursors.Arrow;
			}
		}
		private void OKButton_Click(object sender, System.EventArgs e)
		{
			// With nothing selected, the click is ignored and the dialog stays open.
			if(this.SelectedServer == null)
				return;
			this.DialogResult = DialogResult.OK;
			this.Close();
		}
	}
}
