/*
 * Runs SqlServer.exe under mono as a child process on a free port, takes its first output line as
 * the sign that it is ready, and gives tests the address and connection strings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SQLExpeditor.Tests
{
	/// <summary>
	/// Starts the SQL Server stand-in on a free port of 127.0.0.1 with the example databases, or
	/// with the scripts of another folder, and stops it on Dispose.
	/// </summary>
	public class StandIn : IDisposable
	{
		private Process process;
		public readonly string Server;

		public StandIn() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"))
		{
		}
		public StandIn(string dataFolder)
		{
			// Port 0 makes the OS pick a free port; the listener is stopped so the child process
			// can bind it.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			// SQL Server addresses take the form host, comma, port.
			this.Server = "127.0.0.1," + port;
			ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} \"{2}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe"), port, dataFolder));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			this.process = Process.Start(start);
			// Blocks until the first line arrives; null means standard output ended with no line,
			// so the process did not start listening.
			string line = this.process.StandardOutput.ReadLine();
			if(line == null || !line.Contains("listening"))
				throw new InvalidOperationException("The SQL Server stand-in did not start: " + line);
			// Drains the rest of the output in the background, so the child never stalls on a full
			// pipe; the task is not awaited.
			this.process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
		}
		public string ConnectionString(string database)
		{
			// Trusted_Connection=Yes requests Windows authentication.
			return string.Format("SERVER={0};DATABASE={1};Trusted_Connection=Yes", this.Server, database);
		}
		public void Dispose()
		{
			this.process.Kill();
			this.process.WaitForExit();
		}
	}
}
