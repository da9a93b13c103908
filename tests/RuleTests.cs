/*
 * Tests the rules under the jobs directly, without the main window. They cover database, folder
 * and data file naming, which files a copy skips and which a verification exempts, share lookup,
 * and the CheckAvailability pre-flight checks. Those checks fill a dictionary of ErrorReport
 * entries keyed by check name. Non-public fields and methods of the controller are reached by
 * reflection through Call and Set. NewForm supplies a MainForm built on the UI thread with a
 * do-nothing m_UpdateString, so accessors can report progress with no window shown. The shared
 * "ui" collection keeps these tests from running alongside JobTests, which also use the static
 * lists of the controller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace CopyProject_CS.Tests
{
	/// <summary>
	/// The rules the jobs rest on: naming, skipping, comparing and the pre-flight branches.
	/// </summary>
	[Collection("ui")]
	public class RuleTests
	{
		static object Call(object target, string method, params object[] args)
		{
			// Only non-public instance methods are found; any other name gives null from GetMethod
			// and a NullReferenceException on Invoke, and an overloaded name throws
			// AmbiguousMatchException.
			return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
		}

		static void Set(object target, string field, object value)
		{
			target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
		}

		static object Get(object target, string field)
		{
			return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		static MainForm NewForm()
		{
			// Reading Handle creates the window handle on the UI thread without showing the form.
			MainForm form = Ui.Run(() => { MainForm f = new MainForm(); IntPtr h = f.Handle; return f; });
			form.m_UpdateString = text => { };
			return form;
		}

		[Fact]
		public void DestinationDatabaseNamesAvoidLeadingDigitAndTakenNames()
		{
			// Six hex characters keep the database names from colliding with ones left by earlier
			// runs.
			string unique = Guid.NewGuid().ToString("N").Substring(0, 6);
			DatabaseAccessor db = new DatabaseAccessor();
			// Worked case: "9 W-abc123" has its space and hyphen turned into underscores and gains
			// a leading "D" because it starts with a digit, giving "D9_W_abc123_1".
			Assert.Equal("D9_W_" + unique + "_1", db.CreateDestinationDatabaseName(Server.Computer, "9 W-" + unique));
			// Attached in lower case, the "_1" name still counts as taken, so matching ignores
			// case and the next name is "_2".
			Server.Attach("d9_w_" + unique + "_1");
			Assert.Equal("D9_W_" + unique + "_2", db.CreateDestinationDatabaseName(Server.Computer, "9 W-" + unique));

			string taken = "P" + unique;
			string free;
			// A free name comes back unchanged, with the check still returning true.
			Assert.True(db.CheckDestinationDatabase(Server.Computer, taken, out free));
			Assert.Equal(taken, free);
			Server.Attach(taken);
			Server.Attach(taken + "_2");
			Server.Attach(taken.ToLower() + "_7");
			Server.Attach(taken + "_x");
			Assert.True(db.CheckDestinationDatabase(Server.Computer, taken, out free));
			// Taken, "_2", lower-case "_7" and "_x" attached: the non-numeric suffix is ignored
			// and the result is one above the highest number, "_8".
			Assert.Equal(taken + "_8", free);
		}

		[Fact]
		public void ProjectFileNewestVersionWins()
		{
			string dir = Project.Dir("versions");
			File.WriteAllText(dir + "V.xml", "<TKSProjConfig><Connect_74>A\\" + Server.Instance + "</Connect_74><Database_74>Old</Database_74>" +
				"<Connect_83>B\\" + Server.Instance + "</Connect_83><Database_83>New</Database_83><Database_84>Half</Database_84></TKSProjConfig>");
			string server = null, version = null;
			// Version 84 has a Database entry but no Connect entry, so it is passed over. Version
			// 83 then beats 74, and its database, version and server come back through the return
			// value and both ref arguments.
			Assert.Equal("New", FileSystemAccessor.GetSrcDatabaseInfo(Project.Win(dir), "V", ref server, ref version));
			Assert.Equal("83", version);
			Assert.Equal("B\\" + Server.Instance, server);
		}

		[Fact]
		public void FolderNamesTakePostfixAndLoseSuffix()
		{
			string name = null;
			FileSystemAccessor.SetFolderName("P", ref name, SQLExpressTKSProjectManagementController.OperationType.PROJECT_ARCHIVE);
			// Archive names are the project name, "_Portable_", an eight-digit date, a six-digit
			// time and AM or PM.
			Assert.Matches(@"^P_Portable_\d{8}_\d{6}_(AM|PM)$", name);
			FileSystemAccessor.SetFolderName("P", ref name, SQLExpressTKSProjectManagementController.OperationType.PROJECT_BACKUP);
			Assert.StartsWith("P_Backup_", name);
			FileSystemAccessor.SetFolderName("P", ref name, SQLExpressTKSProjectManagementController.OperationType.PROJECT_RESTORE);
			// Restore names append the timestamp straight to the project name, with no word
			// between.
			Assert.Matches(@"^P\d{8}_", name);

			string above = Project.Dir("restore-folders");
			Directory.CreateDirectory(above + "Taken");
			SQLExpressTKSProjectManagementController c = new SQLExpressTKSProjectManagementController(NewForm());
			Dictionary<string, ErrorReport> set = new Dictionary<string, ErrorReport>();
			Set(c, "dstTKSProjectAboveDirectory", Project.Win(above));
			// Each source folder name loses its suffix to give the restore folder name.
			// "Taken_Backup_2" maps to the existing folder Taken, so only it fails the check.
			foreach (string folder in new[] { "Free_Archived_1", "Taken_Backup_2", "_Backup" })
			{
				Set(c, "srcTKSProjectDirectory", Project.Win(above + "x/" + folder + "/"));
				// The same dictionary is reused across calls, so the check must overwrite its
				// NoIdenticalFolder entry rather than add it.
				Call(c, "CheckIfIdenticalRestoreFolderExists", set, SQLExpressTKSProjectManagementController.OperationType.PROJECT_RESTORE);
				Assert.Equal(folder.StartsWith("Taken") ? false : true, set["NoIdenticalFolder"].result);
			}
			// A name made only of the suffix is kept whole.
			Assert.Equal("_Backup", c.DestinationFolderName);

			Set(c, "srcTKSProjectDirectory", Project.Win(above + "Plain/"));
			Call(c, "CheckIfIdenticalRestoreFolderExists", set, SQLExpressTKSProjectManagementController.OperationType.PROJECT_ATTACH);
			// For Attach, the destination is the source directory itself.
			Assert.Equal(Project.Win(above + "Plain/"), c.DestinationTKSDirectoryName);
		}

		[Fact]
		public void CopySkipsLockDatabaseAndFilteredFiles()
		{
			string src = Project.Dir("skip-src");
			Directory.CreateDirectory(src + "Sub");
			foreach (string f in new[] { "a.txt", "p.~lk", "d.mdf", "l.LDF", "p.bak", "Sub/p.bak", "Sub/e.mdf" })
				File.WriteAllText(src + f, f);
			string dst = Project.Dir("skip-dst");
			FileSystemAccessor fs = new FileSystemAccessor(NewForm());

			// Without a filter, .~lk, .mdf and .LDF files are skipped at every level, with
			// extensions matched regardless of case; .bak files are copied.
			fs.CopyDirectory(Project.Win(src), Project.Win(dst + "plain"), false);
			Assert.Equal(new[] { "a.txt", "p.bak" }, Names(dst + "plain"));
			Assert.Equal(new[] { "p.bak" }, Names(dst + "plain/Sub"));

			// With a filter and true, database files are copied. The filter name is skipped
			// case-insensitively only at the top level, so Sub/p.bak is copied, while the lock
			// file is still skipped.
			fs.CopyDirectory(Project.Win(src), Project.Win(dst + "filtered"), "P.BAK", true);
			Assert.Equal(new[] { "a.txt", "d.mdf", "l.LDF" }, Names(dst + "filtered"));
			Assert.Equal(new[] { "e.mdf", "p.bak" }, Names(dst + "filtered/Sub"));
		}

		static string[] Names(string dir)
		{
			string[] names = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
			// Ordinal sorting keeps the expected arrays fixed whatever the directory listing
			// order.
			Array.Sort(names, StringComparer.Ordinal);
			return names;
		}

		[Fact]
		public void VerificationExemptsRenamedAndRewrittenFiles()
		{
			string src = Project.Dir("verify-src");
			string dst = Project.Dir("verify-dst");
			foreach (string f in new[] { "same.txt", "P.xml", "P.tks", "P.bak", "databaseinfo.xml", "changed.txt", "gone.txt" })
				File.WriteAllText(src + f, f);
			foreach (string f in new[] { "same.txt", "P.xml" })
				File.Copy(src + f, dst + f);
			File.WriteAllText(dst + "changed.txt", "changedXYZ");
			File.WriteAllText(dst + "P.xml", "rewritten");
			// specialFileList is static and shared, so it is cleared before the two exempt names
			// are added.
			SQLExpressTKSProjectManagementController.specialFileList.Clear();
			SQLExpressTKSProjectManagementController.specialFileList.AddRange(new[] { "P.xml", "databaseinfo.xml" });

			// A read-only source file is compared too.
			Project.Immutable(src + "same.txt", true);
			try
			{
				new FileSystemAccessor(NewForm()).FileCopyVerification(Project.Win(src), Project.Win(dst));
			}
			finally
			{
				Project.Immutable(src + "same.txt", false);
			}
			// Stored paths use backslashes, which are turned into slashes before taking the file
			// name.
			List<string> corrupt = SQLExpressTKSProjectManagementController.corruptFileList.ConvertAll(f => Path.GetFileName(f.Replace('\\', '/')));
			corrupt.Sort(StringComparer.Ordinal);
			// Only the changed and missing plain files are reported. The rewritten P.xml and the
			// missing P.tks, P.bak and databaseinfo.xml are not.
			Assert.Equal(new[] { "changed.txt", "gone.txt" }, corrupt);
		}

		[Fact]
		public void NewDataAndLogFileNamesShareFreeSuffix()
		{
			string dir = Project.Dir("datafiles");
			string mdf, ldf;
			FileSystemAccessor.GetNewDataAndLogFileNames(dir, "Db", out mdf, out ldf);
			// With nothing in the folder, the plain names are used.
			Assert.Equal(new[] { dir + "Db.mdf", dir + "Db_log.ldf" }, new[] { mdf, ldf });
			File.WriteAllText(dir + "Db_log.ldf", "");
			File.WriteAllText(dir + "Db_1.mdf", "");
			FileSystemAccessor.GetNewDataAndLogFileNames(dir, "Db", out mdf, out ldf);
			// Db_log.ldf blocks the plain pair and Db_1.mdf blocks "_1", so both files move
			// together to "_2".
			Assert.Equal(new[] { dir + "Db_2.mdf", dir + "Db_2_log.ldf" }, new[] { mdf, ldf });
		}

		[Fact]
		public void SharingUsesLongestMatchingShare()
		{
			SQLExpressTKSProjectManagementController c = new SQLExpressTKSProjectManagementController(NewForm());
			Set(c, "dirList", new List<DirectorySharing>
			{
				new DirectorySharing { localName = @"\data\", uncName = @"\\srv\data" },
				new DirectorySharing { localName = @"\data\proj\", uncName = @"\\srv\proj\" },
				new DirectorySharing { localName = @"\database\", uncName = @"\\srv\db" }
			});
			// Matching ignores case, and the longest local prefix wins: \data\proj\ beats \data\,
			// and the rest of the path, A\, is appended to that share.
			Assert.Equal(@"\\srv\proj\A\", Call(c, "CheckDirectorySharing", @"\Data\Proj\A\"));
			// A share name without a trailing backslash gets one before the rest is appended.
			Assert.Equal(@"\\srv\data\other\", Call(c, "CheckDirectorySharing", @"\data\other\"));
			// \dat\ is a prefix of no local share name, so no UNC path comes back.
			Assert.Null(Call(c, "CheckDirectorySharing", @"\dat\"));
		}

		/// <summary>
		/// The project's size against the destination volume's real free space, in megabytes.
		/// </summary>
		[Fact]
		public void FreeDiskComparesProjectWithVolume()
		{
			Project p = new Project("Huge");
			using (FileStream sparse = File.Create(p.Folder + "huge.dat"))
				sparse.SetLength(8L << 40);
			string dst = Project.Win(Project.Dir("huge-" + p.Name));
			Dictionary<string, ErrorReport> report = new Dictionary<string, ErrorReport>();
			new SQLExpressTKSProjectManagementController(NewForm()).CheckAvailability(Project.Win(p.Folder), p.Name, dst,
				SQLExpressTKSProjectManagementController.OperationType.PROJECT_MOVE, ref report);
			Assert.False(report["AvailableFreeDisk"].result);
			Assert.Contains("Required space 8388608", report["AvailableFreeDisk"].comments);

			string comments = report["AvailableFreeDisk"].comments;
			int at = comments.IndexOf("available space ") + 16;
			double available = double.Parse(comments.Substring(at, comments.IndexOf("KB", at) - at), System.Globalization.CultureInfo.InvariantCulture);
			// stat -f prints the free block count and block size for /tmp. Their product over
			// 1048576 is the free space in MB, allowed to differ from the report by 256.
			System.Diagnostics.Process stat = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("stat", "-f -c \"%f %S\" /tmp") { RedirectStandardOutput = true, UseShellExecute = false });
			string[] blocks = stat.StandardOutput.ReadToEnd().Trim().Split(' ');
			Assert.InRange(available, long.Parse(blocks[0]) * long.Parse(blocks[1]) / 1048576.0 - 256, long.Parse(blocks[0]) * long.Parse(blocks[1]) / 1048576.0 + 256);

			// The main window asks, and No leaves everything where it was.
			Window w = new Window();
			w.Start("Move", Project.Win(p.Folder), dst);
			// The warning lets the user go on; answering No cancels the move before anything is
			// touched.
			Assert.Contains("you can ignore this warning and continue", Ui.Answer("Warning", "No"));
			w.WaitIdle();
			w.Close();
			Assert.True(File.Exists(p.Folder + p.Name + ".tks"));
			Assert.Empty(Directory.GetFileSystemEntries(Project.Dir("huge-" + p.Name)));

			File.Delete(p.Folder + "huge.dat");
			// The same report dictionary is filled again once the large file is gone, and the
			// space check now passes.
			new SQLExpressTKSProjectManagementController(NewForm()).CheckAvailability(Project.Win(p.Folder), p.Name, dst,
				SQLExpressTKSProjectManagementController.OperationType.PROJECT_MOVE, ref report);
			Assert.True(report["AvailableFreeDisk"].result);
		}

		/// <summary>
		/// A project whose server does not answer gets the "not running" comment, not an exception.
		/// </summary>
		[Fact]
		public void SourceServerNotRunningIsReported()
		{
			Project p = new Project("Down");
			// The project's .xml points at a host that does not answer.
			File.WriteAllText(p.Folder + p.Name + ".xml", "<TKSProjConfig><Connect_84>absent-host\\" + Server.Instance + "</Connect_84><Database_84>X</Database_84></TKSProjConfig>");
			string dst = Project.Win(Project.Dir("down-" + p.Name));
			MainForm form = NewForm();
			// The destination server is this machine, so only the source check fails.
			form.dstComputerName_SqlExpServer = Server.Computer;
			foreach (SQLExpressTKSProjectManagementController.OperationType op in new[] {
				SQLExpressTKSProjectManagementController.OperationType.PROJECT_ARCHIVE, SQLExpressTKSProjectManagementController.OperationType.PROJECT_BACKUP,
				SQLExpressTKSProjectManagementController.OperationType.PROJECT_COPY, SQLExpressTKSProjectManagementController.OperationType.PROJECT_DELETE })
			{
				Dictionary<string, ErrorReport> report = new Dictionary<string, ErrorReport>();
				new SQLExpressTKSProjectManagementController(form).CheckAvailability(Project.Win(p.Folder), p.Name,
					op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_ARCHIVE || op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_DELETE ? null : dst, op, ref report);
				Assert.Equal("The SQL Express Server on absent-host is not running.", report["srcSqlExpressRunning"].comments);
			}
		}

		/// <summary>
		/// A destination server that is not this machine takes the sharing and file-system checks.
		/// </summary>
		[Fact]
		public void CopyToAnotherServerChecksDestinationFileSystem()
		{
			Project p = new Project("Remote");
			MainForm form = NewForm();
			// A destination on another computer gets the sharing and file-system checks.
			form.dstComputerName_SqlExpServer = "absent-host";
			Dictionary<string, ErrorReport> report = new Dictionary<string, ErrorReport>();
			new SQLExpressTKSProjectManagementController(form).CheckAvailability(Project.Win(p.Folder), p.Name, Project.Win(Project.Dir("remote-" + p.Name)),
				SQLExpressTKSProjectManagementController.OperationType.PROJECT_COPY, ref report);
			Assert.False(report["dstSqlExpressRunning"].result);
			Assert.Equal("The destination disk is not using an NTSF file system.", report["IsNTFS"].comments);
		}
	}
}
