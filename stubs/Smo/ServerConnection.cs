// Stand-in for SQL Server Management Objects (Microsoft.SqlServer.Management.Common), whose
// package can't run under Mono. Only the members the tool calls; each sends T-SQL through
// System.Data.SqlClient to the instance named in the connection.
using System.Data;
using System.Data.SqlClient;

namespace Microsoft.SqlServer.Management.Common
{
	public class ServerConnection
	{
		private readonly string connectionString;
		private SqlCommand running;

		public ServerConnection(string serverInstance, string userName, string password)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			builder.DataSource = serverInstance;
			builder.InitialCatalog = "master";
			builder.UserID = userName;
			builder.Password = password;
			connectionString = builder.ConnectionString;
		}

		/// <summary>
		/// Cancels the command that is running, if any; the connection stays usable.
		/// </summary>
		public void Cancel()
		{
			SqlCommand command = running;
			if (command != null)
				command.Cancel();
		}

		/// <summary>
		/// Runs one statement with its parameters (name, value pairs) on a connection of its own
		/// and returns the first result set; a server error comes back as SqlException.
		/// </summary>
		internal DataTable Execute(string sql, params string[] parameters)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			using (SqlCommand command = new SqlCommand(sql, connection))
			{
				for (int i = 0; i < parameters.Length; i += 2)
					command.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
				connection.Open();
				running = command;
				try
				{
					DataTable table = new DataTable();
					using (SqlDataReader reader = command.ExecuteReader())
						table.Load(reader);
					return table;
				}
				finally
				{
					running = null;
				}
			}
		}
	}
}
