// Stand-in for SQL Server Management Objects (Microsoft.SqlServer.Management.Smo): the server,
// its databases and settings. Only the members the tool calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
	public class Server
	{
		internal readonly ServerConnection Connection;

		public Server(ServerConnection serverConnection)
		{
			Connection = serverConnection;
		}

		/// <summary>
		/// The databases on the server, read when asked for.
		/// </summary>
		public DatabaseCollection Databases
		{
			get
			{
				List<Database> list = new List<Database>();
				foreach (DataRow row in Connection.Execute("SELECT name FROM sys.databases").Rows)
					list.Add(new Database(this, (string)row[0]));
				return new DatabaseCollection(list);
			}
		}

		public Settings Settings
		{
			get { return new Settings(this); }
		}

		/// <summary>
		/// Drops the database.
		/// </summary>
		public void KillDatabase(string database)
		{
			Connection.Execute("DROP DATABASE [" + database.Replace("]", "]]") + "]");
		}
	}

	public class DatabaseCollection : IEnumerable
	{
		private readonly List<Database> databases;

		internal DatabaseCollection(List<Database> databases)
		{
			this.databases = databases;
		}

		/// <summary>
		/// The database of that name, compared without case; null for none.
		/// </summary>
		public Database this[string name]
		{
			get { return databases.Find(d => string.Compare(d.Name, name, true) == 0); }
		}

		public IEnumerator GetEnumerator()
		{
			return databases.GetEnumerator();
		}
	}

	public class Database
	{
		private readonly Server server;

		internal Database(Server server, string name)
		{
			this.server = server;
			Name = name;
		}

		public string Name { get; private set; }

		/// <summary>
		/// Data and log files together, in megabytes (the server counts 8 KB pages).
		/// </summary>
		public double Size
		{
			get
			{
				DataTable t = server.Connection.Execute("SELECT SUM(size) FROM sys.master_files WHERE database_id = DB_ID(@name)", "@name", Name);
				return Convert.ToDouble(t.Rows[0][0], CultureInfo.InvariantCulture) * 8 / 1024;
			}
		}
	}

	public class Settings
	{
		private readonly Server server;

		internal Settings(Server server)
		{
			this.server = server;
		}

		public string BackupDirectory
		{
			get { return Convert.ToString(server.Connection.Execute("SELECT SERVERPROPERTY('InstanceDefaultBackupPath')").Rows[0][0]); }
		}
	}
}
