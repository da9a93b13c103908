// Stand-in for a SQL Server Express named instance, reached by System.Data.SqlClient: the SQL
// Server Browser on UDP 1434 and TDS 7.4 on a TCP port, both on 127.0.0.1 only. Any login is
// accepted (there is no sign-in here); no encryption. It answers for the instance name a client
// asks for, or only for the instance name given.
// Usage: SqlExpress.exe <data folder> [instance name] [TCP port]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlExpress
{
	class Program
	{
		static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: SqlExpress.exe <data folder> [instance name] [TCP port]");
				Environment.Exit(2);
			}
			Catalog catalog = new Catalog(args[0]);
			string instance = args.Length > 1 ? args[1] : null;
			TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;

			UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
			Thread browserThread = new Thread(() => Browse(browser, instance, port));
			browserThread.IsBackground = true;
			browserThread.Start();
			Console.WriteLine("{0} listening on 127.0.0.1:{1}, data in {2}", instance ?? "Instance", port, Path.GetFullPath(args[0]));

			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread thread = new Thread(() => new Connection(client, catalog, instance).Run());
				thread.IsBackground = true;
				thread.Start();
			}
		}

		/// <summary>
		/// Answers a client's request for the instance's port (CLNT_UCAST_INST, 0x04 + name).
		/// </summary>
		static void Browse(UdpClient browser, string instance, int port)
		{
			while (true)
			{
				IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
				byte[] request;
				try
				{
					request = browser.Receive(ref from);
				}
				catch (SocketException)
				{
					continue;
				}
				if (request.Length < 1 || request[0] != 0x04)
					continue;
				string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
				if (instance != null && string.Compare(name, instance, true) != 0)
					continue;
				byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + (instance ?? name) +
					";IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
				byte[] response = new byte[3 + text.Length];
				response[0] = 0x05;
				BitConverter.GetBytes((ushort)text.Length).CopyTo(response, 1);
				text.CopyTo(response, 3);
				browser.Send(response, response.Length, from);
			}
		}
	}
}
