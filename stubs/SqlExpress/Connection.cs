// Stand-in for a SQL Server Express named instance: one client's TDS 7.4 connection. Pre-login
// (no encryption), login, SQL batches and RPC requests (sp_executesql and stored procedures by
// name, with parameters); results as nvarchar columns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlExpress
{
	class Connection
	{
		const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
		const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		readonly TcpClient client;
		readonly Stream stream;
		readonly Catalog catalog;
		string instance;
		int packetSize = 4096;
		string database = "master";

		public Connection(TcpClient client, Catalog catalog, string instance)
		{
			this.client = client;
			this.stream = client.GetStream();
			this.catalog = catalog;
			this.instance = instance;
		}

		public void Run()
		{
			try
			{
				byte type;
				byte[] message;
				while (ReadMessage(out type, out message))
				{
					MemoryStream tokens = new MemoryStream();
					BinaryWriter w = new BinaryWriter(tokens, Encoding.Unicode);
					switch (type)
					{
						case PreLogin:
							WritePreLogin(w);
							break;
						case Login7:
							if (!Login(w, message))
							{
								Send(tokens.ToArray());
								return;
							}
							break;
						case SqlBatch:
							Batch(w, message);
							break;
						case Rpc:
							Procedure(w, message);
							break;
						case Attention:
							Done(w, 0xFD, DoneAttention, 0);
							break;
						default:
							Error(w, 102, "Unsupported TDS message type " + type + ".");
							Done(w, 0xFD, DoneError, 0);
							break;
					}
					Send(tokens.ToArray());
				}
			}
			catch (IOException)
			{
			}
			catch (SocketException)
			{
			}
			finally
			{
				client.Close();
			}
		}

		bool ReadMessage(out byte type, out byte[] message)
		{
			MemoryStream data = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			message = null;
			while (true)
			{
				if (!ReadFully(header))
					return false;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(body))
					return false;
				data.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0)
					break;
			}
			message = data.ToArray();
			return true;
		}

		bool ReadFully(byte[] buffer)
		{
			int read = 0;
			while (read < buffer.Length)
			{
				int n = stream.Read(buffer, read, buffer.Length - read);
				if (n <= 0)
					return false;
				read += n;
			}
			return true;
		}

		/// <summary>
		/// Sends a reply in packets of the negotiated size.
		/// </summary>
		void Send(byte[] data)
		{
			int chunk = packetSize - 8, offset = 0;
			byte packetId = 1;
			do
			{
				int length = Math.Min(chunk, data.Length - offset);
				bool last = offset + length >= data.Length;
				byte[] packet = new byte[length + 8];
				packet[0] = Reply;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((length + 8) >> 8);
				packet[3] = (byte)(length + 8);
				packet[6] = packetId++;
				Array.Copy(data, offset, packet, 8, length);
				stream.Write(packet, 0, packet.Length);
				offset += length;
			} while (offset < data.Length);
			stream.Flush();
		}

		static void WritePreLogin(BinaryWriter w)
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT (matches), THREADID, MARS (off).
			byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				w.Write((byte)i);
				w.Write((byte)(offset >> 8));
				w.Write((byte)offset);
				w.Write((byte)0);
				w.Write((byte)options[i].Length);
				offset += options[i].Length;
			}
			w.Write((byte)0xFF);
			foreach (byte[] option in options)
				w.Write(option);
		}

		/// <summary>
		/// Accepts any login into an existing database; the password is not read.
		/// </summary>
		bool Login(BinaryWriter w, byte[] login)
		{
			Func<int, string> field = at => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
			int requested = BitConverter.ToInt32(login, 8);
			string user = field(40);
			if (instance == null)
				instance = field(52);
			string requestedDatabase = field(68);
			if (requestedDatabase.Length > 0)
			{
				if (!catalog.Exists(requestedDatabase))
				{
					Error(w, 4060, "Cannot open database \"" + requestedDatabase + "\" requested by the login. The login failed.");
					Error(w, 18456, "Login failed for user '" + user + "'.");
					Done(w, 0xFD, DoneError, 0);
					return false;
				}
				database = requestedDatabase;
			}
			EnvChange(w, 1, database, "master");
			w.Write((byte)0xE3);
			w.Write((ushort)(1 + 1 + Collation.Length + 1));
			w.Write((byte)7);
			w.Write((byte)Collation.Length);
			w.Write(Collation);
			w.Write((byte)0);
			if (requested >= 512 && requested <= 32767)
				EnvChange(w, 4, requested.ToString(), packetSize.ToString());

			string program = "Microsoft SQL Server";
			w.Write((byte)0xAD);
			w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			w.Write((byte)program.Length);
			w.Write(Encoding.Unicode.GetBytes(program));
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			Done(w, 0xFD, 0, 0);
			if (requested >= 512 && requested <= 32767)
				packetSize = requested;
			return true;
		}

		void Batch(BinaryWriter w, byte[] message)
		{
			int start = BitConverter.ToInt32(message, 0);
			string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
			try
			{
				Result result = catalog.Execute(sql, database, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
				WriteRows(w, result);
				Done(w, 0xFD, result.Columns != null ? DoneCount : (ushort)0, result.Rows.Count);
			}
			catch (Exception e)
			{
				Error(w, e is SqlError ? ((SqlError)e).Number : 3013, e.Message);
				Done(w, 0xFD, DoneError, 0);
			}
		}

		void Procedure(BinaryWriter w, byte[] message)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
			r.BaseStream.Position = r.ReadInt32();
			ushort nameLength = r.ReadUInt16();
			// Only ProcID 10, sp_executesql, is known. Any other ProcID becomes "#", which
			// ExecuteProcedure answers with 2812, whereas SQL Server also runs sp_prepare,
			// sp_execute and the other procedures called by ID.
			string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "#") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
			r.ReadUInt16();
			List<string> values = new List<string>();
			Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				while (r.BaseStream.Position < r.BaseStream.Length)
				{
					string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
					// The status flags are skipped, so an output parameter never comes back in a
					// RETURNVALUE token as it does from SQL Server, and the return status below is
					// always 0.
					r.ReadByte();
					string value = ReadValue(r);
					values.Add(value);
					if (name.Length > 0)
						parameters[name] = value;
				}
				Result result = procedure == "sp_executesql"
					? catalog.Execute(values[0], database, parameters)
					: catalog.ExecuteProcedure(procedure, parameters);
				if (result.Columns != null)
				{
					WriteRows(w, result);
					Done(w, 0xFF, DoneMore | DoneCount, result.Rows.Count);
				}
				w.Write((byte)0x79);
				w.Write(0);
				Done(w, 0xFE, 0, 0);
			}
			catch (Exception e)
			{
				Error(w, e is SqlError ? ((SqlError)e).Number : 3013, e.Message);
				Done(w, 0xFE, DoneError, 0);
			}
		}

		/// <summary>
		/// A parameter's value as text: the character types and whole numbers.
		/// </summary>
		static string ReadValue(BinaryReader r)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case 0xE7: case 0xEF: case 0xA7: case 0xAF:
					Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
					ushort maxLength = r.ReadUInt16();
					// The collation is skipped, so varchar and char values are always decoded as
					// code page 1252, not in their collation's code page as SQL Server does.
					r.ReadBytes(5);
					if (maxLength != 0xFFFF)
					{
						ushort length = r.ReadUInt16();
						return length == 0xFFFF ? null : encoding.GetString(r.ReadBytes(length));
					}
					if (r.ReadUInt64() == ulong.MaxValue)
						return null;
					MemoryStream data = new MemoryStream();
					for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
						data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
					return encoding.GetString(data.ToArray());
				case 0x26:
					r.ReadByte();
					byte size = r.ReadByte();
					return size == 0 ? null : size == 1 ? r.ReadByte().ToString() : size == 2 ? r.ReadInt16().ToString()
						: size == 4 ? r.ReadInt32().ToString() : r.ReadInt64().ToString();
				default:
					throw new SqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x" + type.ToString("X2") + " is not supported by this server.");
			}
		}

		static void WriteRows(BinaryWriter w, Result result)
		{
			if (result.Columns == null)
				return;
			w.Write((byte)0x81);
			w.Write((ushort)result.Columns.Length);
			foreach (string column in result.Columns)
			{
				w.Write(0u);
				w.Write((ushort)0x0001);
				// Every column is declared nvarchar(4000) (type 0xE7, 8000 bytes); SQL Server
				// sends each column's own type, such as int for sum(size).
				w.Write((byte)0xE7);
				w.Write((ushort)8000);
				w.Write(Collation);
				w.Write((byte)column.Length);
				w.Write(Encoding.Unicode.GetBytes(column));
			}
			foreach (string[] row in result.Rows)
			{
				w.Write((byte)0xD1);
				foreach (string value in row)
				{
					if (value == null)
					{
						w.Write((ushort)0xFFFF);
						continue;
					}
					byte[] bytes = Encoding.Unicode.GetBytes(value);
					w.Write((ushort)bytes.Length);
					w.Write(bytes);
				}
			}
		}

		static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
		{
			w.Write((byte)0xE3);
			w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
			w.Write(type);
			w.Write((byte)newValue.Length);
			w.Write(Encoding.Unicode.GetBytes(newValue));
			w.Write((byte)oldValue.Length);
			w.Write(Encoding.Unicode.GetBytes(oldValue));
		}

		void Error(BinaryWriter w, int number, string message)
		{
			if (message.Length > 4000)
				message = message.Substring(0, 4000);
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + instance.Length * 2 + 1 + 4));
			w.Write(number);
			w.Write((byte)1);
			// State is always 1, class always 16 and the line number 1 in this stub; SQL Server
			// gives each error its own severity, for example 14 for login failure 18456.
			w.Write((byte)16);
			w.Write((ushort)message.Length);
			w.Write(Encoding.Unicode.GetBytes(message));
			w.Write((byte)instance.Length);
			w.Write(Encoding.Unicode.GetBytes(instance));
			w.Write((byte)0);
			w.Write(1);
		}

		static void Done(BinaryWriter w, byte token, ushort status, long rows)
		{
			w.Write(token);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(rows);
		}
	}
}
