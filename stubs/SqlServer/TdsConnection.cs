// Stand-in for SQL Server, written for SQL Expeditor: the TDS that mono's SqlClient needs
// (see ../shared/TDS-NOTES.md): PRELOGIN without encryption, LOGIN7 accepted whoever signs in,
// SQL batches answered with rows, DONE or ERROR.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
	public class TdsConnection
	{
		private TcpClient client;
		private Stream stream;
		private SortedDictionary<string, Database> databases;
		private Database database;
		private Dictionary<string, string> settings = new Dictionary<string, string>();

		public TdsConnection(TcpClient client, SortedDictionary<string, Database> databases)
		{
			this.client = client;
			this.stream = client.GetStream();
			this.databases = databases;
		}

		public void Run()
		{
			try
			{
				byte type;
				byte[] message;
				while((message = this.ReadMessage(out type)) != null)
					this.Answer(type, message);
			}
			catch(IOException)
			{
			}
			finally
			{
				this.client.Close();
			}
		}

		/// <summary>
		/// Reads packets up to the one whose status ends the message; null when the client has gone.
		/// </summary>
		private byte[] ReadMessage(out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if(!this.ReadFully(header))
					return null;
				type = header[0];
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				if(!this.ReadFully(body))
					return null;
				message.Write(body, 0, body.Length);
			}
			while((header[1] & 0x01) == 0);
			return message.ToArray();
		}
		private bool ReadFully(byte[] buffer)
		{
			for(int read = 0, n; read < buffer.Length; read += n)
				if((n = this.stream.Read(buffer, read, buffer.Length - read)) <= 0)
					return false;
			return true;
		}

		private void Answer(byte type, byte[] message)
		{
			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(reply, Encoding.Unicode);
			switch(type)
			{
				case 0x12:
					// PRELOGIN: only ENCRYPTION, set to NOT_SUP, so LOGIN7 comes in clear.
					writer.Write(new byte[] {0x01, 0x00, 0x06, 0x00, 0x01, 0xff, 0x02});
					break;
				case 0x10:
					this.Login(message, writer);
					break;
				case 0x01:
					// ALL_HEADERS, its length first, then the batch in UTF-16.
					int headers = BitConverter.ToInt32(message, 0);
					string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
					Console.WriteLine("[{0}] {1}", this.database.Name, sql.Trim());
					try
					{
						DataTable result;
						if(sql.Contains("INFORMATION_SCHEMA.SCHEMATA"))
						{
							result = Database.Result("CATALOG_NAME");
							foreach(string name in this.databases.Keys)
								result.Rows.Add(name);
						}
						else
							lock(this.database)
								result = this.database.Execute(sql, this.settings);
						if(result != null)
							WriteRows(writer, result);
						else
							WriteDone(writer, 0, 0, 0);
					}
					catch(DatabaseException e)
					{
						Console.WriteLine("  error {0}: {1}", e.Number, e.Message);
						WriteError(writer, e.Number, e.Message);
					}
					break;
				default:
					// Transaction requests and attentions need no more than DONE.
					WriteDone(writer, type == 0x06 ? 0x20 : 0, 0, 0);
					break;
			}
			this.Send(reply.ToArray());
		}

		/// <summary>
		/// Any login is accepted, with a password or with the SSPI blob of integrated security;
		/// the login's database, else the first database, becomes the connection's database.
		/// </summary>
		private void Login(byte[] login, BinaryWriter writer)
		{
			string name = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
			if(name == "")
				foreach(string first in this.databases.Keys)
				{
					name = first;
					break;
				}
			if(!this.databases.TryGetValue(name, out this.database))
			{
				WriteError(writer, 4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", name));
				return;
			}
			byte[] dbName = Encoding.Unicode.GetBytes(this.database.Name);
			writer.Write((byte)0xe3);
			writer.Write((ushort)(3 + dbName.Length));
			writer.Write((byte)0x01);
			writer.Write((byte)this.database.Name.Length);
			writer.Write(dbName);
			writer.Write((byte)0);
			writer.Write(new byte[] {0xe3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xd0, 0x00, 0x34, 0x00});
			byte[] program = Encoding.Unicode.GetBytes("SQL Server");
			writer.Write((byte)0xad);
			writer.Write((ushort)(10 + program.Length));
			writer.Write(new byte[] {0x01, 0x74, 0x00, 0x00, 0x04, (byte)(program.Length / 2)});
			writer.Write(program);
			writer.Write(new byte[] {8, 0, 0, 194});
			WriteDone(writer, 0, 0, 0);
		}

		/// <summary>
		/// Int32 columns go as nullable INTN, all others as nullable NVARCHAR(4000).
		/// </summary>
		private static void WriteRows(BinaryWriter writer, DataTable table)
		{
			writer.Write((byte)0x81);
			writer.Write((ushort)table.Columns.Count);
			foreach(DataColumn column in table.Columns)
			{
				writer.Write(0);
				writer.Write((ushort)0x0009);
				if(column.DataType == typeof(int))
					writer.Write(new byte[] {0x26, 0x04});
				else
					writer.Write(new byte[] {0xe7, 0x40, 0x1f, 0x09, 0x04, 0xd0, 0x00, 0x34});
				writer.Write((byte)column.ColumnName.Length);
				writer.Write(Encoding.Unicode.GetBytes(column.ColumnName));
			}
			foreach(DataRow row in table.Rows)
			{
				writer.Write((byte)0xd1);
				foreach(DataColumn column in table.Columns)
				{
					object value = row[column];
					if(column.DataType == typeof(int))
					{
						writer.Write((byte)(value == DBNull.Value ? 0 : 4));
						if(value != DBNull.Value)
							writer.Write((int)value);
					}
					else if(value == DBNull.Value)
						writer.Write((ushort)0xffff);
					else
					{
						byte[] text = Encoding.Unicode.GetBytes((string)value);
						writer.Write((ushort)text.Length);
						writer.Write(text);
					}
				}
			}
			WriteDone(writer, 0x10, 0xc1, table.Rows.Count);
		}
		private static void WriteDone(BinaryWriter writer, int status, int command, long count)
		{
			writer.Write((byte)0xfd);
			writer.Write((ushort)status);
			writer.Write((ushort)command);
			writer.Write(count);
		}
		private static void WriteError(BinaryWriter writer, int number, string message)
		{
			byte[] text = Encoding.Unicode.GetBytes(message);
			byte[] server = Encoding.Unicode.GetBytes("SQL Server");
			writer.Write((byte)0xaa);
			writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
			writer.Write(number);
			writer.Write((byte)1);
			writer.Write((byte)16);
			writer.Write((ushort)message.Length);
			writer.Write(text);
			writer.Write((byte)(server.Length / 2));
			writer.Write(server);
			writer.Write((byte)0);
			writer.Write(1);
			WriteDone(writer, 0x02, 0, 0);
		}

		/// <summary>
		/// The reply goes in packets of at most 4096 bytes, the last one ending the message.
		/// </summary>
		private void Send(byte[] reply)
		{
			int offset = 0;
			byte id = 1;
			do
			{
				int length = Math.Min(4088, reply.Length - offset);
				byte[] packet = new byte[length + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(offset + length == reply.Length ? 0x01 : 0x00);
				packet[2] = (byte)((length + 8) >> 8);
				packet[3] = (byte)(length + 8);
				packet[6] = id++;
				Array.Copy(reply, offset, packet, 8, length);
				this.stream.Write(packet, 0, packet.Length);
				offset += length;
			}
			while(offset < reply.Length);
		}
	}
}
