// Stand-in for a SQL Server Express named instance: its catalog of databases and the statements
// the tool, the SMO stand-in and the SqlEOperations stand-in send. Databases are files in the
// data folder; master.mdf holds the catalog, one line a database: its name, then the logical name
// and path of each file, the data file first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlExpress
{
	class SqlError : Exception
	{
		public readonly int Number;

		public SqlError(int number, string message) : base(message)
		{
			Number = number;
		}
	}

	/// <summary>
	/// A statement's rows; Columns is null for a statement that returns none.
	/// </summary>
	class Result
	{
		public string[] Columns;
		public List<string[]> Rows = new List<string[]>();
	}

	class DatabaseFile
	{
		public string LogicalName;
		public string PhysicalName;
	}

	class Catalog
	{
		// A value in a statement: a string literal, a parameter, a bracketed or a plain name.
		const string V = @"(N?'(?:[^']|'')*'|@\w+|\[(?:[^\]]|\]\])*\]|[\w.]+)";
		const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		static readonly Regex BackupDatabase = new Regex(@"^backup\s+database\s+" + V + @"\s+to\s+disk\s*=\s*" + V + @"(\s+with\s+init)?$", Options);
		static readonly Regex RestoreDatabase = new Regex(@"^restore\s+database\s+" + V + @"\s+from\s+disk\s*=\s*" + V + @"(?:\s+with\s+(?<moves>move\s.*))?$", Options);
		static readonly Regex Move = new Regex(@"^move\s+" + V + @"\s+to\s+" + V + @"\s*(?:,\s*|$)", Options);
		static readonly Regex RestoreHeader = new Regex(@"^restore\s+headeronly\s+from\s+disk\s*=\s*" + V + "$", Options);
		static readonly Regex DatabaseFiles = new Regex(@"^select\s+name\s*,\s*physical_name\s+from\s+sys\.database_files$", Options);
		static readonly Regex FileLocation = new Regex(@"^select\s+substring\s*\(\s*physical_name\s*,\s*1\s*,\s*charindex\s*\(\s*" + V + @"\s*,\s*lower\s*\(\s*physical_name\s*\)\s*\)\s*-\s*1\s*\)\s+as\s+" + V + @"\s+from\s+master\.sys\.master_files\s+where\s+\(?\s*name\s*=\s*" + V + @"\s*\)?$", Options);
		static readonly Regex DatabaseNames = new Regex(@"^select\s+name\s+from\s+sys\.databases$", Options);
		static readonly Regex DatabaseSize = new Regex(@"^select\s+sum\s*\(\s*size\s*\)\s+from\s+sys\.master_files\s+where\s+database_id\s*=\s*db_id\s*\(\s*" + V + @"\s*\)$", Options);
		static readonly Regex DropDatabase = new Regex(@"^drop\s+database\s+" + V + "$", Options);
		static readonly Regex BackupPath = new Regex(@"^select\s+serverproperty\s*\(\s*'InstanceDefaultBackupPath'\s*\)$", Options);

		/// <summary>
		/// Only master and model count as system databases in this stub; SQL Server also has msdb
		/// and tempdb, which this catalog neither lists nor protects from drop or detach.
		/// </summary>
		static readonly string[] SystemDatabases = { "master", "model" };

		readonly string folder;
		readonly string catalogFile;
		readonly Dictionary<string, List<DatabaseFile>> databases = new Dictionary<string, List<DatabaseFile>>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Opens the data folder's catalog, creating master and model on first start.
		/// </summary>
		public Catalog(string folder)
		{
			this.folder = Path.GetFullPath(folder);
			catalogFile = Path.Combine(this.folder, "master.mdf");
			Directory.CreateDirectory(this.folder);
			if (!File.Exists(catalogFile))
			{
				Register("master", NewFile("master", "master.mdf"), NewFile("mastlog", "mastlog.ldf"));
				Register("model", NewFile("modeldev", "model.mdf"), NewFile("modellog", "modellog.ldf"));
				foreach (DatabaseFile f in databases.Values.SelectMany(files => files).Where(f => !File.Exists(f.PhysicalName)))
					File.WriteAllBytes(f.PhysicalName, new byte[8192]);
				Save();
			}
			foreach (string line in File.ReadAllLines(catalogFile))
			{
				string[] parts = line.Split('\t');
				List<DatabaseFile> files = new List<DatabaseFile>();
				for (int i = 1; i + 1 < parts.Length; i += 2)
					files.Add(new DatabaseFile { LogicalName = parts[i], PhysicalName = parts[i + 1] });
				databases[parts[0]] = files;
				names[parts[0]] = parts[0];
			}
		}

		DatabaseFile NewFile(string logicalName, string fileName)
		{
			return new DatabaseFile { LogicalName = logicalName, PhysicalName = Path.Combine(folder, fileName) };
		}

		void Register(string name, params DatabaseFile[] files)
		{
			databases[name] = files.ToList();
			names[name] = name;
		}

		void Save()
		{
			File.WriteAllLines(catalogFile, databases.Keys.Select(name => names[name] + "\t" +
				string.Join("\t", databases[name].Select(f => f.LogicalName + "\t" + f.PhysicalName))));
		}

		public bool Exists(string database)
		{
			lock (this)
				return databases.ContainsKey(database);
		}

		/// <summary>
		/// Runs one statement in the session's database, with its parameters.
		/// </summary>
		public Result Execute(string sql, string database, Dictionary<string, string> parameters)
		{
			// Each pattern below is anchored to the whole text, so a batch can hold only one
			// statement here, whereas SQL Server runs a batch of many statements.
			sql = sql.Trim().TrimEnd(';').Trim();
			Func<string, string> value = v => Value(v, parameters);
			Match m;
			lock (this)
			{
				if ((m = BackupDatabase.Match(sql)).Success)
					return Backup(value(m.Groups[1].Value), ServerPath(value(m.Groups[2].Value)));
				if ((m = RestoreDatabase.Match(sql)).Success)
				{
					Dictionary<string, string> moves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					string rest = m.Groups["moves"].Value;
					Match move;
					while (rest.Length > 0 && (move = Move.Match(rest)).Success)
					{
						moves[value(move.Groups[1].Value).TrimEnd()] = ServerPath(value(move.Groups[2].Value));
						rest = rest.Substring(move.Length);
					}
					if (rest.Length > 0)
						throw new SqlError(102, "Incorrect syntax near '" + rest + "'.");
					return Restore(value(m.Groups[1].Value), ServerPath(value(m.Groups[2].Value)), moves);
				}
				if ((m = RestoreHeader.Match(sql)).Success)
				{
					string databaseName;
					int backupType;
					using (BinaryReader reader = OpenBackup(ServerPath(value(m.Groups[1].Value))))
					{
						databaseName = reader.ReadString();
						backupType = reader.ReadInt32();
					}
					// RESTORE HEADERONLY gives only BackupType and DatabaseName in one row here;
					// SQL Server returns many more columns and a row for each backup set in the
					// file.
					return Rows(new[] { "BackupType", "DatabaseName" }, new[] { backupType.ToString(), databaseName });
				}
				if (DatabaseFiles.IsMatch(sql))
					return Rows(new[] { "name", "physical_name" }, Files(database).Select(f => new[] { f.LogicalName, f.PhysicalName }).ToArray());
				if ((m = FileLocation.Match(sql)).Success)
				{
					string search = value(m.Groups[1].Value).ToLowerInvariant();
					string logicalName = value(m.Groups[3].Value);
					List<string[]> rows = new List<string[]>();
					foreach (DatabaseFile f in databases.Values.SelectMany(files => files).Where(f => string.Equals(f.LogicalName.TrimEnd(), logicalName.TrimEnd(), StringComparison.OrdinalIgnoreCase)))
					{
						int index = f.PhysicalName.ToLowerInvariant().IndexOf(search) + 1;
						if (index == 0)
							throw new SqlError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
						rows.Add(new[] { f.PhysicalName.Substring(0, index - 1) });
					}
					return Rows(new[] { value(m.Groups[2].Value) }, rows.ToArray());
				}
				if (DatabaseNames.IsMatch(sql))
					return Rows(new[] { "name" }, databases.Keys.Select(name => new[] { names[name] }).ToArray());
				if ((m = DatabaseSize.Match(sql)).Success)
				{
					List<DatabaseFile> files;
					string pages = databases.TryGetValue(value(m.Groups[1].Value), out files)
						? files.Sum(f => (new FileInfo(f.PhysicalName).Length + 8191) / 8192).ToString() : null;
					return Rows(new[] { "" }, new[] { pages });
				}
				if ((m = DropDatabase.Match(sql)).Success)
					return Drop(value(m.Groups[1].Value));
				if (BackupPath.IsMatch(sql))
					return Rows(new[] { "" }, new[] { folder + Path.DirectorySeparatorChar });
			}
			// Any statement not matched above fails with 102 in this stub, where SQL Server would
			// run it.
			throw new SqlError(102, "Statement not supported by this server: " + sql);
		}

		/// <summary>
		/// Runs a stored procedure called by name with its named parameters.
		/// </summary>
		public Result ExecuteProcedure(string procedure, Dictionary<string, string> parameters)
		{
			lock (this)
			{
				switch (procedure.ToLowerInvariant().Replace("master.dbo.", "").Replace("dbo.", ""))
				{
					case "sp_attach_db":
						return Attach(Parameter(parameters, "@dbname"), parameters.Where(p => p.Key.StartsWith("@filename", StringComparison.OrdinalIgnoreCase))
							.OrderBy(p => int.Parse(p.Key.Substring(9))).Select(p => ServerPath(p.Value)).ToArray());
					case "sp_detach_db":
						string name = Parameter(parameters, "@dbname");
						Files(name);
						if (IsSystem(name))
							throw new SqlError(15010, "Cannot detach the system database '" + name + "'.");
						databases.Remove(name);
						Save();
						return new Result();
				}
			}
			throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
		}

		Result Backup(string database, string file)
		{
			List<DatabaseFile> files = Files(database);
			if (!Directory.Exists(Path.GetDirectoryName(file)))
				throw new SqlError(3201, "Cannot open backup device '" + file + "'. Operating system error 3(The system cannot find the path specified.).");
			// The backup is this program's own BinaryWriter layout (name, type, then each file's
			// names and bytes), not the Microsoft Tape Format that SQL Server writes. File.Create
			// always replaces the file, so WITH INIT is matched but ignored, whereas SQL Server
			// without INIT appends a new backup set.
			using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
			{
				writer.Write(names[database]);
				writer.Write(1);
				writer.Write(files.Count);
				foreach (DatabaseFile f in files)
				{
					byte[] content = File.ReadAllBytes(f.PhysicalName);
					writer.Write(f.LogicalName);
					writer.Write(f.PhysicalName);
					writer.Write(content.Length);
					writer.Write(content);
				}
			}
			return new Result();
		}

		Result Restore(string database, string file, Dictionary<string, string> moves)
		{
			// Any existing database of this name raises 3154 here, and WITH REPLACE is not
			// accepted; SQL Server raises 3154 only when the backup came from a different
			// database.
			if (databases.ContainsKey(database))
				throw new SqlError(3154, "The backup set holds a backup of a database other than the existing '" + database + "' database.");
			List<DatabaseFile> files = new List<DatabaseFile>();
			List<byte[]> contents = new List<byte[]>();
			using (BinaryReader reader = OpenBackup(file))
			{
				string source = reader.ReadString();
				reader.ReadInt32();
				for (int count = reader.ReadInt32(); count > 0; count--)
				{
					DatabaseFile f = new DatabaseFile { LogicalName = reader.ReadString(), PhysicalName = reader.ReadString() };
					contents.Add(reader.ReadBytes(reader.ReadInt32()));
					string target;
					if (moves.TryGetValue(f.LogicalName.TrimEnd(), out target))
					{
						moves.Remove(f.LogicalName.TrimEnd());
						f.PhysicalName = target;
					}
					files.Add(f);
				}
				foreach (string logicalName in moves.Keys)
					throw new SqlError(3234, "Logical file '" + logicalName + "' is not part of database '" + source + "'. Use RESTORE FILELISTONLY to list the logical file names.");
			}
			foreach (DatabaseFile f in files)
			{
				CheckFree(f.PhysicalName);
				if (!Directory.Exists(Path.GetDirectoryName(f.PhysicalName)))
					throw new SqlError(5133, "Directory lookup for the file \"" + f.PhysicalName + "\" failed with the operating system error 3(The system cannot find the path specified.).");
			}
			for (int i = 0; i < files.Count; i++)
				File.WriteAllBytes(files[i].PhysicalName, contents[i]);
			Register(database, files.ToArray());
			Save();
			return new Result();
		}

		/// <summary>
		/// Registers existing files; each file's logical name is its name without the extension.
		/// </summary>
		Result Attach(string database, string[] paths)
		{
			if (databases.ContainsKey(database))
				throw new SqlError(1801, "Database '" + database + "' already exists. Choose a different database name.");
			if (paths.Length == 0)
				throw new SqlError(201, "Procedure or function 'sp_attach_db' expects parameter '@filename1', which was not supplied.");
			foreach (string path in paths)
			{
				if (!File.Exists(path))
					throw new SqlError(5120, "Unable to open the physical file \"" + path + "\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
				CheckFree(path);
			}
			Register(database, paths.Select(p => new DatabaseFile { LogicalName = Path.GetFileNameWithoutExtension(p), PhysicalName = p }).ToArray());
			Save();
			return new Result();
		}

		Result Drop(string database)
		{
			if (!databases.ContainsKey(database))
				throw new SqlError(3701, "Cannot drop the database '" + database + "', because it does not exist or you do not have permission.");
			if (IsSystem(database))
				throw new SqlError(3708, "Cannot drop the database '" + database + "' because it is a system database.");
			foreach (DatabaseFile f in databases[database])
				File.Delete(f.PhysicalName);
			databases.Remove(database);
			Save();
			return new Result();
		}

		void CheckFree(string path)
		{
			foreach (KeyValuePair<string, List<DatabaseFile>> d in databases)
				if (d.Value.Any(f => string.Equals(Path.GetFullPath(f.PhysicalName), Path.GetFullPath(path))))
					throw new SqlError(1834, "The file '" + path + "' cannot be overwritten.  It is being used by database '" + names[d.Key] + "'.");
		}

		List<DatabaseFile> Files(string database)
		{
			List<DatabaseFile> files;
			if (!databases.TryGetValue(database, out files))
				throw new SqlError(911, "Database '" + database + "' does not exist. Make sure that the name is entered correctly.");
			return files;
		}

		static bool IsSystem(string database)
		{
			return SystemDatabases.Contains(database, StringComparer.OrdinalIgnoreCase);
		}

		static BinaryReader OpenBackup(string file)
		{
			if (!File.Exists(file))
				throw new SqlError(3201, "Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).");
			return new BinaryReader(File.OpenRead(file));
		}

		static Result Rows(string[] columns, params string[][] rows)
		{
			return new Result { Columns = columns, Rows = rows.ToList() };
		}

		static string Parameter(Dictionary<string, string> parameters, string name)
		{
			string v;
			if (!parameters.TryGetValue(name, out v))
				throw new SqlError(201, "Procedure or function expects parameter '" + name + "', which was not supplied.");
			return v;
		}

		static string Value(string token, Dictionary<string, string> parameters)
		{
			if (token.StartsWith("@"))
				return Parameter(parameters, token);
			if (token.StartsWith("N'", StringComparison.OrdinalIgnoreCase))
				token = token.Substring(1);
			if (token.StartsWith("'"))
				return token.Substring(1, token.Length - 2).Replace("''", "'");
			if (token.StartsWith("["))
				return token.Substring(1, token.Length - 2).Replace("]]", "]");
			return token;
		}

		/// <summary>
		/// A path as a Windows server takes it, with backslashes, in this machine's form.
		/// </summary>
		static string ServerPath(string path)
		{
			// Backslashes become slashes so that a Windows path from the client names a file on
			// this machine; SQL Server uses the path as given.
			return path.Replace('\\', '/');
		}
	}
}
