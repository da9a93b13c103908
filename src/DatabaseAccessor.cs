/*
 * Runs the SQL Server work for a project copy against a fixed named instance on a given computer.
 * Each method opens its own connection, either an SMO Server through ConnectSqlExpressServer or a
 * SqlConnection with the same login, and closes it before returning, so no connection state is
 * shared between calls. The methods chain by their values: GetPhysicalFileNameOfDatabase yields
 * the logical data and log names that RestoreDatabase needs, and BackupDatabase writes a .bak
 * named after the destination database, which RestoreDatabase then reads back under that name.
 * Project lock state lives in the locked column of each project database's t_project table.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;

using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;

using SqlEOperations;

namespace CopyProject_CS
{
	internal class DatabaseAccessor
	{
		#region constants
		/// <summary>
		/// Every connection in this class targets computerName\SMTKINGDOM; the SQL login below uses
		/// the same string as its user id.
		/// </summary>
		const string CALLEMEXSqlInstanceName = "SMTKINGDOM";
		const string sqlExpressUsername = @"SMTKINGDOM";
		// The login's password is a setting of CopyProject_CS.dll.config, so it can change without a rebuild.
		static readonly string sqlExpressPassword = ConfigurationManager.OpenExeConfiguration(typeof(DatabaseAccessor).Assembly.Location).AppSettings.Settings["sqlExpressPassword"].Value;
		#endregion

		public DatabaseAccessor()
		{
		}

		/// <summary>
		/// Returns true only when the instance can be reached as an SMO Server and a database with
		/// this name exists on it, compared case-insensitively. nDatabaseName is always just
		/// databaseName.
		/// </summary>
		public static bool CheckSourceDatabase(string computerName, string databaseName, out string nDatabaseName)
		{
			nDatabaseName = databaseName;

			Server server;
			if (ConnectSqlExpressServer(computerName, out server))
			{
				if (FindDatabase(ref server, databaseName))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Maps each listed punctuation character and the space to an underscore so the name can be
		/// used as a database name. Example: "My Project (v2.1)" becomes "My_Project__v2_1_".
		/// </summary>
		private string ReplaceUnhandledChars(string strDbName) // change all the chars in the database name
		{
			string tmpStr = strDbName;

			tmpStr = tmpStr.Replace(".", "_");
			tmpStr = tmpStr.Replace(" ", "_");
			tmpStr = tmpStr.Replace("-", "_");
			tmpStr = tmpStr.Replace("(", "_"); 
			tmpStr = tmpStr.Replace(")", "_");
			tmpStr = tmpStr.Replace("~", "_");
			tmpStr = tmpStr.Replace("!", "_");
			tmpStr = tmpStr.Replace("%", "_");
			tmpStr = tmpStr.Replace("^", "_");
			tmpStr = tmpStr.Replace("&", "_");
			tmpStr = tmpStr.Replace("+", "_");
			tmpStr = tmpStr.Replace("@", "_");
			tmpStr = tmpStr.Replace("#", "_");
			tmpStr = tmpStr.Replace("$", "_");

			return tmpStr;
		}

		private static string EscapeLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		private static string EscapeIdentifier(string value)
		{
			return value == null ? null : value.Replace("]", "]]");
		}

		/// <summary>
		/// Builds the first free name of the form &lt;cleaned name&gt;_&lt;n&gt;, starting at n =
		/// 1. A cleaned name starting with a digit gets a "D" prefix, so "3D Plan" becomes
		/// "D3D_Plan_1", or "D3D_Plan_2" if _1 exists. An empty projectName throws
		/// IndexOutOfRangeException at the digit test. If the server cannot be reached, "_1" is
		/// returned without checking.
		/// </summary>
		public string CreateDestinationDatabaseName(string computerName, string projectName)
		{
			Server server;
			int count = 1;
			string newProjectName = ReplaceUnhandledChars(projectName);
			if (char.IsDigit(newProjectName[0]))
				newProjectName = "D" + newProjectName;
			string strDbName = newProjectName + "_" + count.ToString();

			if (ConnectSqlExpressServer(computerName, out server))
			{
				while (FindDatabase(ref server, strDbName))
				{
					count++;
					strDbName = newProjectName + "_" + count.ToString();
				}
			}

			return strDbName;
		}

		/// <summary>
		/// If the destination database name already exists, a new name will be generated and returned by 
		/// the out nDatabaseName
		/// </summary>
		public bool CheckDestinationDatabase(string computerName, string databaseName, out string nDatabaseName)
		{
			nDatabaseName = databaseName;
			Server server;
			if (ConnectSqlExpressServer(computerName, out server))
			{
				if (!FindDatabase(ref server, nDatabaseName))
				{
					return true;
				}
				else
				{
					// find the max suffix attached to the database name with the same name
					if (CompareDatabaseName(ref server, databaseName, ref nDatabaseName))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Unlike ConnectSqlExpressServer, this opens a real connection to master, so true means
		/// the instance answered and accepted the login. Any failure is written to the console and
		/// reported as false.
		/// </summary>
		public static bool CheckSqlExpressServerRunning(string computerName)
		{
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;

			string connectionString =
				"data source=" + dataSrc + ";" +
				"initial catalog=master" + ";" +
				"user id=" + uid + ";" +
				"password=" + pwd;

			SqlConnection conn = null;
			try
			{
				conn = new SqlConnection(connectionString);
				conn.Open();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				return false;
			}
			finally
			{
				if (conn != null)
				{
					conn.Close();
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true once the ServerConnection and Server objects are built. No query is run
		/// here, so a bad login or an unreachable host shows up only when the caller first reads
		/// from server. On false, server is null, which the existence checks test instead of the
		/// return value.
		/// </summary>
		public static bool ConnectSqlExpressServer(string computerName, out Server server)
		{
			server = null;
			string svrInstName = null;
			ServerConnection svrConn = null;
			try
			{
				svrInstName = computerName + @"\" + CALLEMEXSqlInstanceName;
				svrConn = new ServerConnection(svrInstName, sqlExpressUsername, sqlExpressPassword);
				server = new Server(svrConn);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				return false;
			}
			finally
			{
				if (svrConn != null)
					svrConn.Cancel();
			}
			return true;
		}

		/// <summary>
		/// KillDatabase drops the database and ends its open connections. Any exception, including
		/// a missing database, is reported as false.
		/// </summary>
		public bool DeleteDatabase(string computerName, string databaseName)
		{
			Server server = null;

			try
			{
				if (ConnectSqlExpressServer(computerName, out server))
				{
					server.KillDatabase(databaseName);
					return true;
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Database.Size is in megabytes. A missing database makes the indexer return null, and the
		/// resulting exception is caught, so failures and unknown names both return 0.0.
		/// </summary>
		public static double GetDatabaseSize(string computerName, string dbName)
		{
			double sizeMB = 0.0;
			Server server = null;

			try
			{
				if (ConnectSqlExpressServer(computerName, out server))
				{
					sizeMB = server.Databases[dbName].Size;
				}
			}
			catch (Exception e)
			{
				sizeMB = 0.0;
				Console.WriteLine(e.ToString());	
			}

			return sizeMB;
		}

		/// <summary>
		/// Returns 0 only when the first row's locked value is "N" in any case. "Y", an empty
		/// table, a NULL value and any other text all leave the result at 1. Connection and query
		/// errors are logged and rethrown.
		/// </summary>
		public int GetProjectLockStatus(string computerName, string databaseName)
		{
			int rtnStatus = 1;
			SqlConnection conn = null;
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;

			string connectionString =
				"data source=" + dataSrc + "; database=" + databaseName +
				";user id=" + uid + ";password=" + pwd;
			try
			{
				conn = new SqlConnection(connectionString);
				conn.Open();
				string strCmd = "select locked from dbo.t_project";
				SqlCommand cmd = new SqlCommand(strCmd, conn);
				string status = Convert.ToString(cmd.ExecuteScalar());
				// 'Y' means locked
				if (status.ToUpper() == "N")
				{
					rtnStatus = 0; // indicates success.  not locked
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				throw e;
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
			return rtnStatus;
		}

		public void LockDatabase(string computerName, string databaseName)
		{
			SqlConnection conn = null;
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;
			string connectionString =
				"data source=" + dataSrc + "; database=" + databaseName +
				";user id=" + uid + ";password=" + pwd;
			try
			{
				conn = new SqlConnection(connectionString);
				conn.Open();
				// The update has no WHERE clause, so every row of t_project is marked locked.
				// UnLockDatabase reverses this with 'N', which GetProjectLockStatus reports as 0.
				string strCmd = "update t_project set locked = 'Y' ";
				SqlCommand cmd = new SqlCommand(strCmd, conn);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
		}

		public void UnLockDatabase(string computerName, string databaseName)
		{
			SqlConnection conn = null;
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;
			string connectionString =
				"data source=" + dataSrc + "; database=" + databaseName +
				";user id=" + uid + ";password=" + pwd;
			try
			{
				conn = new SqlConnection(connectionString);
				conn.Open();
				string strCmd = "update t_project set locked = 'N' ";
				SqlCommand cmd = new SqlCommand(strCmd, conn);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
		}

		/// <summary>
		/// Backs up master to directory + "master.bak". The directory is joined by plain
		/// concatenation, so it must end with a path separator, and its quotes are doubled so it
		/// fits inside the T-SQL string literal. Errors are logged and reported as false.
		/// </summary>
		public bool BackupDatabase(string computerName, string directory)
		{
			SqlConnection conn = null;
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;

			string connectionString =
				"data source=" + dataSrc + ";" +
				"initial catalog=master" + ";" +
				"user id=" + uid + ";" +
				"password=" + pwd;

			string strBackupDir = directory.Replace("'", "''");
			try
			{
				conn = new SqlConnection(connectionString);
				conn.Open();
				SqlCommand cmd = new SqlCommand("backup database master to disk = '" + 
					strBackupDir + "master.bak';", conn);

				cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				return false;
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
			return true;
		}

		/// <summary>
		/// SMO backup of srcDatabaseName to &lt;dir&gt;\&lt;dstDatabaseName&gt;.bak. A null
		/// directory means the instance's default backup directory. backupFile is set before the
		/// backup runs, so the caller has the path even if SqlBackup throws.
		/// </summary>
		public static void BackupDatabase(string computerName, string directory, string srcDatabaseName, string dstDatabaseName, ref string backupFile)
		{
			Server server;
			if (!ConnectSqlExpressServer(computerName, out server))
			{
				throw new ApplicationException("Unable to connect to SQL Server Express instance.");
			}

			string backupDir = null;
			if (directory == null) 
			{
				backupDir = server.Settings.BackupDirectory;
			}
			else
			{
				backupDir = directory;
			}

			// Assigning backupFile before SqlBackup lets the caller clean up a partly written file
			// if the backup throws.
			backupFile = Path.Combine(backupDir, dstDatabaseName + ".bak");

			Backup bk = new Backup();
			bk.Action = BackupActionType.Database;
			bk.Database = srcDatabaseName;
			// Initialize = true overwrites any backup sets already in the file, so the .bak holds
			// only this backup.
			bk.Initialize = true;

			bk.Devices.AddDevice(backupFile, DeviceType.File);
			bk.SqlBackup(server);
		}

		/// <summary>
		/// T-SQL variant of the backup: the source name is bracket-escaped as an identifier and the
		/// file name is quote-escaped as a literal. directory is concatenated directly and must end
		/// with a separator. A null directory throws from Replace, and all errors propagate to the
		/// caller.
		/// </summary>
		public void BackupDatabase(string computerName, string directory, string srcDatabaseName, string dstDatabaseName)
		{
			SqlConnection conn = null;
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;

			string connectionString =
				"data source=" + dataSrc + ";" +
				"initial catalog=master" + ";" +
				"user id=" + uid + ";" +
				"password=" + pwd;
			try
			{
				conn = new SqlConnection(connectionString);
				conn.Open();

				string strBackupDir = directory.Replace("'", "''");
				SqlCommand cmd = new SqlCommand("backup database [" + EscapeIdentifier(srcDatabaseName) + 
					"] to disk = '" + strBackupDir + EscapeLiteral(dstDatabaseName) + ".bak';", conn);

				cmd.ExecuteNonQuery();
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
		}

		public void RestoreDatabase(string computerName, string databaseName, string backupDatabaseDir, 
			string dbBackupFileName, string dstDatabaseFilesDir, string dbName, string logName)
		{
			// dbName is the source's logical data file name from GetPhysicalFileNameOfDatabase.
			// Without it the MOVE clause cannot be built, so the restore is skipped without any
			// signal to the caller.
			if (dbName == null)
			{
				return;
			}

			SqlConnection conn = null;
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;

			string connectionString =
				"data source=" + dataSrc + ";" +
				"initial catalog=master" + ";" +
				"user id=" + uid + ";" +
				"password=" + pwd;

			string dbFileName; 
			string dbLogName; 

			// Supplies the physical paths in dstDatabaseFilesDir where the restored data and log
			// files will be placed, derived from the new database name.
			FileSystemAccessor.GetNewDataAndLogFileNames(dstDatabaseFilesDir, databaseName, out dbFileName, out dbLogName);

			try
			{
				conn = new SqlConnection(connectionString);
				conn.Open();

				// Reads <backupDatabaseDir><dbBackupFileName>.bak, so the directory needs a
				// trailing separator. The two MOVE clauses relocate the logical data and log
				// files, which keeps the restore from reusing the source's physical files.
				string sqlRestore1 = "restore database [" + EscapeIdentifier(databaseName) + "] from disk ='" +
					EscapeLiteral(backupDatabaseDir) + EscapeLiteral(dbBackupFileName) + ".bak' "; 
				string sqlRestore2 = "with move '" + EscapeLiteral(dbName) + " ' to '" + EscapeLiteral(dbFileName) + "', ";
				string sqlRestore3 = "move '" + EscapeLiteral(logName) + " ' to '" + EscapeLiteral(dbLogName) + "';";

				string cmdStr = sqlRestore1 + sqlRestore2 + sqlRestore3;
				SqlCommand cmd = new SqlCommand(cmdStr, conn);

				// With the SqlCommand default of 30 seconds, this allows 600 seconds.
				cmd.CommandTimeout = 20 * cmd.CommandTimeout; // restore can be a very time consuming process

				cmd.ExecuteNonQuery();
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
		}

		/// <summary>
		/// Reads only the backup header, which shows whether the file is a readable backup without
		/// restoring it. Here the parts are joined with Path.Combine, and dbBackupFileName must
		/// include its extension, unlike in RestoreDatabase.
		/// </summary>
		public bool CheckRestoreDatabase(string computerName, string backupDatabaseDir, string dbBackupFileName)
		{
			Server server;
			Restore rs = new Restore();

			try
			{
				ConnectSqlExpressServer(computerName, out server);
				if (server == null)
					return false;
				rs.Action = RestoreActionType.Database;
				rs.Devices.AddDevice(Path.Combine(backupDatabaseDir, dbBackupFileName), DeviceType.File);

				using (DataTable t = rs.ReadBackupHeader(server))
				{
					foreach (DataRow r in t.Rows)
					{
						Console.WriteLine(r.ToString());
					}
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		public bool CheckExistenceOfSourceSQLExpress(string srcComputerName)
		{
			Server server;
			ConnectSqlExpressServer(srcComputerName, out server);
			if (server == null)
			{
				return false;
			}

			return true;
		}

		public bool CheckExistenceOfDestinationSQLExpress(string dstComputerName)
		{
			Server server;
			ConnectSqlExpressServer(dstComputerName, out server);
			if (server == null)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Takes the first two rows of sys.database_files as the data file and the log file, in
		/// that order. srcDatabaseFilePath is the folder of the first file. If the query yields
		/// fewer rows, reading a column throws and the out values never reach the caller.
		/// </summary>
		public static void GetPhysicalFileNameOfDatabase(string computerName, string databaseName, 
			out string dbName, out string logName, out string srcDatabaseFilePath)
		{
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;

			string connectionString =
				"data source=" + dataSrc + ";" +
				"initial catalog=" + databaseName + ";" +
				"user id=" + uid + ";" +
				"password=" + pwd;

			SqlConnection conn = null;
			dbName = null;
			logName = null;
			srcDatabaseFilePath = null;
			
			try
			{
				conn = new SqlConnection(connectionString);
				conn.Open();
				string sql = "select name, physical_name from sys.database_files";

				SqlCommand cmd = new SqlCommand(sql, conn);
				SqlDataReader rs = cmd.ExecuteReader();
				rs.Read();
				dbName = (string)rs["name"];
				srcDatabaseFilePath = Path.GetDirectoryName((string) rs["physical_name"]);
				rs.Read();
				logName = (string)rs["name"];
			}
			finally
			{
				if (conn != null)
					conn.Close();
			}
		}

		public static string GetDatabaseInstallationDirectory(string computerName)
		{
			string dataSrc = computerName + @"\" + CALLEMEXSqlInstanceName;
			string uid = sqlExpressUsername;
			string pwd = sqlExpressPassword;

			string sqlServerConnectionString = 
				"data source=" + dataSrc + ";" +
				"initial catalog=master" + ";" +
				"user id=" + uid + ";" +
				"password=" + pwd;

			SqlConnection sqlServerConn = new SqlConnection(sqlServerConnectionString);
			try
			{
				sqlServerConn.Open();
				// Cuts physical_name off just before "master.mdf" to leave the folder with its
				// trailing separator. Example: "C:\Data\master.mdf" has CHARINDEX 9, so
				// SUBSTRING(…, 1, 8) gives "C:\Data\".
				string strFileLocation = @"SELECT SUBSTRING(physical_name, 1, CHARINDEX('master.mdf', LOWER(physical_name)) - 1) as 'FileLocation' " +
					" FROM master.sys.master_files WHERE (name = 'master') ";

				MsgArgs msgArgs = GetSQLData(sqlServerConn, strFileLocation);
				if (msgArgs.MsgType >= 0)
				{
					foreach (DataRow row in msgArgs.MyDataSet.Tables[0].Rows)
					{
						// Returns the first row's value. An empty result or a failed query
						// (MsgType -1) falls through to null.
						return row["FileLocation"].ToString();
					}
				}

			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				return null;
			}
			finally
			{
				if (sqlServerConn != null)
					sqlServerConn.Close();
			}
			return null;
		}

		private bool IsDatabaseAttachedOnServer(ref Server server, string databaseName)
		{
			foreach (Database db in server.Databases)
			{
				if (0 == String.Compare(db.Name, databaseName, true))
					return true;
			}

			return false;
		}

		private static bool FindDatabase(ref Server server, string databaseName)
		{
			foreach (Database db in server.Databases)
			{
				if (0 == String.Compare(databaseName, db.Name, true))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Scans every database whose name starts with databaseName, ignoring case. An exact-length
		/// match sets the return value, and a "_&lt;digits&gt;" tail raises maxSuffix. Tails that
		/// do not parse are logged and skipped, and negative numbers never exceed 0. maxStr always
		/// becomes databaseName_&lt;maxSuffix + 1&gt;, so it is "_1" when no suffix is found.
		/// </summary>
		private bool CompareDatabaseName(ref Server server, string databaseName, ref string maxStr)
		{
			int _srcLen = databaseName.Length;
			string _headSub;
			string _tailSub;
			bool rtnVal = false;

			int maxSuffix = 0;
			int n;
			string _remainingTail;

			foreach (Database db in server.Databases)
			{
				if (_srcLen <= db.Name.Length)
				{
					_headSub = db.Name.Substring(0, _srcLen);
					if (0 == String.Compare(_headSub.ToLower(), databaseName.ToLower(), true))
						if (_srcLen == db.Name.Length)
						{
							rtnVal = true;
						}
					if (0 == String.Compare(_headSub.ToLower(), databaseName.ToLower(), true) && _srcLen < db.Name.Length)
					{
						_tailSub = db.Name.Substring(_srcLen);
						if (_tailSub.Substring(0, 1) == "_")
						{
							try
							{
								_remainingTail = _tailSub.Substring(1);
								n = Int32.Parse(_remainingTail);
								if (n > maxSuffix)
								{
									maxSuffix = n;
								}
							}
							catch (Exception e)
							{
								Console.WriteLine(e.ToString());
							}

						}
					}
				}
			}
			maxSuffix = maxSuffix + 1;
			maxStr = databaseName + "_" + maxSuffix.ToString();

			return rtnVal;
		}

		/// <summary>
		/// Opens the connection if it is closed and fills a DataSet with the query. MsgType is 0 on
		/// success, and -1 with the message for a SqlException; other exceptions propagate. The
		/// connection is always closed afterwards, even if the caller had opened it.
		/// </summary>
		public static MsgArgs GetSQLData(SqlConnection mySqlConnection, string sql)
		{
			MsgArgs msgArgs = new MsgArgs();
			DataSet ds = new DataSet();
			try 
			{
				if (mySqlConnection.State == ConnectionState.Closed)
				{
					mySqlConnection.Open();
				}
				SqlDataAdapter da = new SqlDataAdapter(sql, mySqlConnection);
				da.Fill(ds);

				msgArgs.MsgType = 0; 
				msgArgs.MyDataSet = ds;
			}
			catch (SqlException e)
			{
				msgArgs.MsgType = -1; 
				msgArgs.Msg = e.Message;
				msgArgs.MyDataSet = ds;
			}
			finally
			{
				mySqlConnection.Close();
			}
			return msgArgs;
		}
	}
}
