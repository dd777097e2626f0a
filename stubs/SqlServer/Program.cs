// Stand-in for SQL Server, written for SQL Expeditor; it is not a database engine. It keeps each
// database of its data folder in memory, speaks as much TDS as mono's SqlClient needs, runs the
// statement forms that the program's design classes write, and answers the program's catalog
// queries from its model. It also answers SQL Server browse requests on UDP port 1434.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
	public class Program
	{
		/// <summary>
		/// SqlServer.exe [--port N] dataFolder: each dataFolder/NAME.sql is the script of database
		/// NAME, its batches split at lines reading GO.
		/// </summary>
		public static void Main(string[] args)
		{
			int port = 1433;
			string folder = "data";
			for(int i = 0; i < args.Length; i++)
			{
				if(args[i] == "--port")
					port = int.Parse(args[++i]);
				else
					folder = args[i];
			}
			SortedDictionary<string, Database> databases = new SortedDictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
			foreach(string file in Directory.GetFiles(folder, "*.sql"))
			{
				Database db = new Database(Path.GetFileNameWithoutExtension(file));
				Dictionary<string, string> settings = new Dictionary<string, string>();
				foreach(string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
					if(batch.Trim() != "")
						db.Execute(batch, settings);
				databases[db.Name] = db;
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0} with databases {1}", port, string.Join(", ", new List<string>(databases.Keys).ToArray()));
			Thread browser = new Thread(delegate() { Browse(port); });
			browser.IsBackground = true;
			browser.Start();
			while(true)
			{
				TdsConnection connection = new TdsConnection(listener.AcceptTcpClient(), databases);
				Thread thread = new Thread(connection.Run);
				thread.IsBackground = true;
				thread.Start();
			}
		}

		/// <summary>
		/// Answers each browse request (0x02) with 0x05, a two-byte length and the name this
		/// server is reached by.
		/// </summary>
		private static void Browse(int port)
		{
			UdpClient udp;
			try
			{
				udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
			}
			catch(SocketException e)
			{
				Console.WriteLine("No browse answers: UDP port 1434 {0}", e.Message);
				return;
			}
			string name = "127.0.0.1" + (port == 1433 ? "" : "," + port);
			byte[] text = Encoding.ASCII.GetBytes(string.Format("ServerName;{0};InstanceName;MSSQLSERVER;IsClustered;No;Version;8.00.194;tcp;{1};;", name, port));
			byte[] answer = new byte[text.Length + 3];
			answer[0] = 0x05;
			answer[1] = (byte)text.Length;
			answer[2] = (byte)(text.Length >> 8);
			text.CopyTo(answer, 3);
			while(true)
			{
				IPEndPoint from = null;
				byte[] request = udp.Receive(ref from);
				if(request.Length > 0 && request[0] == 0x02)
					udp.Send(answer, answer.Length, from);
			}
		}
	}
}
