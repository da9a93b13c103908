// Stand-in for the host application's SqlEOperations library, which no registry serves: the
// members the tool calls. Attach and detach run as stored procedures on the SQL Server instance.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace SqlEOperations
{
	/// <summary>
	/// Outcome of a query: MsgType 0 on success, negative with Msg on failure.
	/// </summary>
	public class MsgArgs
	{
		public int MsgType;
		public string Msg;
		public DataSet MyDataSet;
	}

	/// <summary>
	/// Where an auto-SSE project keeps its database files: in its own folder.
	/// </summary>
	public class SqlCommandsCompose
	{
		public static string ComposeMdfFileName(string projectPath, string projectName)
		{
			return projectPath + projectName + ".mdf";
		}

		public static string ComposeLdfFileName(string projectPath, string projectName)
		{
			return projectPath + projectName + "_log.ldf";
		}
	}

	public class SSEOperations
	{
		/// <summary>
		/// True when the project's data file lies in the project folder.
		/// </summary>
		public static bool IsSSESimpleProject(string projectPath, string projectName)
		{
			return File.Exists(SqlCommandsCompose.ComposeMdfFileName(projectPath, projectName));
		}

		/// <summary>
		/// Attaches the project's data and log files to the instance serverName names, under the
		/// project's name or the first free name_n. hWnd is for the host's dialogs.
		/// </summary>
		public static bool AttachDatabase(IntPtr hWnd, string projectPath, string projectName, ref string serverName, ref string databaseName)
		{
			try
			{
				using (SqlConnection connection = Connect(serverName))
				{
					List<string> names = new List<string>();
					using (SqlCommand list = new SqlCommand("SELECT name FROM sys.databases", connection))
					using (SqlDataReader reader = list.ExecuteReader())
						while (reader.Read())
							names.Add(reader.GetString(0).ToLowerInvariant());

					string name = projectName;
					for (int n = 1; names.Contains(name.ToLowerInvariant()); n++)
						name = projectName + "_" + n;

					RunProcedure(connection, "sp_attach_db", "@dbname", name,
						"@filename1", SqlCommandsCompose.ComposeMdfFileName(projectPath, projectName),
						"@filename2", SqlCommandsCompose.ComposeLdfFileName(projectPath, projectName));
					databaseName = name;
				}
				return true;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Detaches the database and leaves its files.
		/// </summary>
		public static void DetachDatabase(IntPtr hWnd, string projectName, string serverName, string databaseName)
		{
			using (SqlConnection connection = Connect(serverName))
				RunProcedure(connection, "sp_detach_db", "@dbname", databaseName);
		}

		private static SqlConnection Connect(string serverName)
		{
			SqlConnection connection = new SqlConnection("data source=" + serverName + ";initial catalog=master;user id=sa;password=");
			connection.Open();
			return connection;
		}

		private static void RunProcedure(SqlConnection connection, string procedure, params string[] parameters)
		{
			using (SqlCommand command = new SqlCommand(procedure, connection))
			{
				command.CommandType = CommandType.StoredProcedure;
				for (int i = 0; i < parameters.Length; i += 2)
					command.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
				command.ExecuteNonQuery();
			}
		}
	}
}
