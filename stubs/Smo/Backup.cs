// Stand-in for SQL Server Management Objects (Microsoft.SqlServer.Management.Smo): backup and
// restore of a database to a file. Only the members the tool calls.
using System.Collections.Generic;
using System.Data;

namespace Microsoft.SqlServer.Management.Smo
{
	public enum BackupActionType { Database }

	public enum RestoreActionType { Database }

	public enum DeviceType { File }

	public class BackupDeviceList : List<string>
	{
		public void AddDevice(string name, DeviceType deviceType)
		{
			Add(name);
		}
	}

	public class Backup
	{
		public BackupActionType Action;
		public string Database;
		public bool Initialize;
		public readonly BackupDeviceList Devices = new BackupDeviceList();

		/// <summary>
		/// Backs the database up to the first device; Initialize overwrites the file's backup sets.
		/// </summary>
		public void SqlBackup(Server srv)
		{
			srv.Connection.Execute("BACKUP DATABASE @database TO DISK = @file" + (Initialize ? " WITH INIT" : ""),
				"@database", Database, "@file", Devices[0]);
		}
	}

	public class Restore
	{
		public RestoreActionType Action;
		public readonly BackupDeviceList Devices = new BackupDeviceList();

		/// <summary>
		/// The backup sets in the first device's file, one row each.
		/// </summary>
		public DataTable ReadBackupHeader(Server srv)
		{
			return srv.Connection.Execute("RESTORE HEADERONLY FROM DISK = @file", "@file", Devices[0]);
		}
	}
}
