/*
 * Drives the application end to end through its main window. Each test builds a project with
 * Project, starts an operation through Window.Start and answers dialogs by their titles with
 * Ui.Answer. It then waits for the window to go idle, closes it, and checks the folders and the
 * server's databases. Run packages that sequence for jobs that end in a Summary dialog. Tests that
 * expect a warning, an error or no summary repeat the steps by hand, and some replace a form
 * delegate to act in the middle of a job.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CopyProject_CS.Tests
{
	/// <summary>
	/// One test a job, each started from the main window as the host opens it, with the stand-in
	/// server; the dialogs are answered as a user would.
	/// </summary>
	[Collection("ui")]
	public class JobTests
	{
		/// <summary>
		/// Runs one operation from a new main window and answers its summary.
		/// </summary>
		static string Run(string operation, string source, string destination = null, bool verify = false)
		{
			Window w = new Window();
			// Reads Visible through Ui.Run, so Start is only called once the form has been shown.
			Assert.True(Ui.Run(() => w.Form.Visible));
			w.Start(operation, Project.Win(source), destination == null ? null : Project.Win(destination), verify);
			// Ui.Answer returns the dialog's text, which is what tests search for phrases such as
			// the verification result.
			string summary = Ui.Answer("Summary", "OK");
			w.WaitIdle();
			w.Close();
			return summary;
		}

		static string Only(string folder, string pattern)
		{
			// Single throws unless exactly one folder matches, so a job that made no timestamped
			// folder, or several, fails the test; the trailing slash lets callers append file
			// names.
			return Directory.GetDirectories(folder, pattern).Single() + "/";
		}

		[Fact]
		public void CopyMakesFolderAndNewDatabase()
		{
			Project p = new Project("Copy");
			string dst = Project.Dir("copy-" + p.Name);
			string summary = Run("Copy", p.Folder, dst, verify: true);

			string copy = dst + p.Name + "/";
			Assert.True(File.Exists(copy + p.Name + ".tks"));
			Assert.True(File.Exists(copy + "Sub/file1.dat"));
			// No leftover database backup of the new name may be copied into the project folder.
			Assert.False(File.Exists(copy + p.Name + "_1.bak"));
			string database = Project.DatabaseOf(copy + p.Name + ".xml");
			// The source database still exists, so the copy's database takes the project name with
			// the first free suffix, "_1".
			Assert.Equal(p.Name + "_1", database);
			Assert.True(Server.Has(database));
			// Every file the server lists for the new database must exist on disk.
			Assert.All(Server.Files(database), f => Assert.True(File.Exists(f)));
			Assert.True(Server.Has(p.Database));
			Assert.Contains("All files were verified", summary);
		}

		[Fact]
		public void MoveTakesFolderWithDatabaseFiles()
		{
			Project p = new Project("Move", extraFiles: 2);
			// A database file inside the folder travels with a Move, unlike Copy, which skips .mdf
			// files.
			File.WriteAllText(p.Folder + "local.mdf", "kept");
			string dst = Project.Dir("move-" + p.Name);
			Run("Move", p.Folder, dst);

			Assert.False(Directory.Exists(p.Folder));
			Assert.True(File.Exists(dst + p.Name + "/local.mdf"));
			Assert.True(File.Exists(dst + p.Name + "/" + p.Name + ".tks"));
			// Move keeps the project on its existing database name.
			Assert.Equal(p.Database, Project.DatabaseOf(dst + p.Name + "/" + p.Name + ".xml"));
		}

		[Fact]
		public void BackupAndPortableCopyHoldDatabaseBackup()
		{
			Project p = new Project("Backup");
			string dst = Project.Dir("backup-" + p.Name);
			Run("Backup", p.Folder, dst);
			Run("Portable copy", p.Folder, dst);

			// Both jobs leave one timestamped folder each under the destination, holding the
			// database backup, its databaseinfo.xml and the project file renamed to .tks.bak.
			foreach (string folder in new[] { Only(dst, p.Name + "_Backup_*"), Only(dst, p.Name + "_Portable_*") })
			{
				Assert.True(File.Exists(folder + p.Database + ".bak"));
				Assert.True(File.Exists(folder + "databaseinfo.xml"));
				Assert.True(File.Exists(folder + p.Name + ".tks.bak"));
				Assert.False(File.Exists(folder + p.Name + ".tks"));
			}
			Assert.True(Server.Has(p.Database));
		}

		[Fact]
		public void BackupRestoresOnTheSameServer()
		{
			Project p = new Project("Restore");
			string backups = Project.Dir("backups-" + p.Name);
			Run("Backup", p.Folder, backups);
			string dst = Project.Dir("restored-" + p.Name);
			// The backup folder itself is the source of the restore.
			Run("Restore", Only(backups, "*_Backup_*"), dst);

			string restored = dst + p.Name + "/";
			Assert.True(File.Exists(restored + p.Name + ".tks"));
			Assert.True(File.Exists(restored + "file2.dat"));
			string database = Project.DatabaseOf(restored + p.Name + ".xml");
			// The original database is still attached, so the restored project gets a different
			// name.
			Assert.NotEqual(p.Database, database);
			Assert.True(Server.Has(database));
		}

		[Fact]
		public void ArchiveThenAttachBringsProjectBack()
		{
			Project p = new Project("Attach");
			// With no destination, the portable folder is placed beside the project, in this
			// parent folder.
			string above = Path.GetDirectoryName(p.Folder.TrimEnd('/')) + "/";
			Run("Make portable", p.Folder, null);

			string portable = Only(above, p.Name + "_Portable_*");
			Assert.False(Directory.Exists(p.Folder));
			// Make portable removes the project folder and also takes the database off the server.
			Assert.False(Server.Has(p.Database));
			Assert.True(File.Exists(portable + p.Database + ".bak"));
			Assert.True(File.Exists(portable + p.Name + ".tks.bak"));

			// Attach rebuilds the project in its old folder, removes the portable folder and
			// leaves none of the backup files behind.
			Run("Attach", portable, null);
			Assert.False(Directory.Exists(portable));
			Assert.False(File.Exists(p.Folder + p.Database + ".bak"));
			Assert.False(File.Exists(p.Folder + "databaseinfo.xml"));
			Assert.True(File.Exists(p.Folder + p.Name + ".tks"));
			Assert.True(Server.Has(Project.DatabaseOf(p.Folder + p.Name + ".xml")));
		}

		[Fact]
		public void DeleteDropsDatabaseAndFolder()
		{
			Project p = new Project("Delete");
			Run("Delete", p.Folder, null);

			Assert.False(Directory.Exists(p.Folder));
			Assert.False(Server.Has(p.Database));

			// A folder that cannot be deleted is reported as an error, not as deleted.
			Project stuck = new Project("DeleteFails");
			// Makes file0.dat undeletable; the finally block clears the flag so the file can be
			// removed afterwards.
			Project.Immutable(stuck.Folder + "file0.dat", true);
			try
			{
				Window w = new Window();
				w.Start("Delete", Project.Win(stuck.Folder));
				Ui.Answer("Error", "OK");
				w.WaitIdle();
				// Checked before Close, since a Summary would mean the failed delete was reported
				// as done.
				bool summary = Ui.IsOpen("Summary");
				w.Close();
				Assert.False(summary);
			}
			finally
			{
				Project.Immutable(stuck.Folder + "file0.dat", false);
			}
			Assert.True(File.Exists(stuck.Folder + "file0.dat"));
		}

		[Fact]
		public void ProjectInUseIsReportedBeforeWork()
		{
			Project p = new Project("InUse");
			// A .~lk file beside the project marks it as in use.
			File.WriteAllText(p.Folder + p.Name + ".~lk", "");
			string dst = Project.Dir("inuse-" + p.Name);
			Window w = new Window();
			w.Start("Copy", Project.Win(p.Folder), Project.Win(dst));
			string report = Ui.Answer("Warning", "OK");
			w.WaitIdle();
			w.Close();

			Assert.Equal("The Source project is currently in use.", report);
			// The warning comes before any work, so the destination stays empty.
			Assert.Empty(Directory.GetFileSystemEntries(dst));
		}

		[Fact]
		public void VerificationListsFileThatDiffers()
		{
			Project p = new Project("Verify");
			string dst = Project.Dir("verify-" + p.Name);
			Window w = new Window();
			MethodInvoker validation = w.Form.m_ValidationProgress;
			// Rewrites a source file as soon as verification reports progress, then calls the
			// original delegate, so the verify step sees a file that changed after it was copied.
			w.Form.m_ValidationProgress = () => { File.WriteAllText(p.Folder + "file0.dat", "changed meanwhile"); validation(); };
			w.Start("Copy", Project.Win(p.Folder), Project.Win(dst), verify: true);
			string summary = Ui.Answer("Summary", "OK");
			w.WaitIdle();
			w.Close();

			Assert.Contains("file0.dat", summary);
			// Only the changed file is listed; the untouched file2.dat is not.
			Assert.DoesNotContain("file2.dat", summary);
		}

		[Fact]
		public void AbortStopsCopy()
		{
			Project p = new Project("Abort", extraFiles: 40);
			string dst = Project.Dir("abort-" + p.Name);
			Window w = new Window();
			MainForm.StringDelegate update = w.Form.m_UpdateString;
			// Every progress text update also clicks the progress form's abort button, so the copy
			// stops after its first update.
			w.Form.m_UpdateString = text =>
			{
				update(text);
				Form progress = Application.OpenForms.Cast<Form>().First(f => f is FileCopyProgressbarForm);
				((Button)progress.Controls.Find("abortButton", true)[0]).PerformClick();
			};
			w.Start("Copy", Project.Win(p.Folder), Project.Win(dst));
			w.WaitIdle();
			bool summary = Ui.IsOpen("Summary");
			w.Close();

			Assert.False(summary);
			// The destination holds fewer files than the source, so the copy was cut short.
			Assert.True(Directory.GetFiles(dst + p.Name, "*", SearchOption.AllDirectories).Length < Directory.GetFiles(p.Folder, "*", SearchOption.AllDirectories).Length);
			Assert.False(Server.Has(p.Name + "_1"));
			// The break flag must be cleared after the abort, or the next job would stop at once.
			Assert.False(BreakController.BreakSign);
		}

		[Fact]
		public void AutoSseProjectAsksForConversion()
		{
			Project yes = new Project("Sse", autoSse: true);
			string dst = Project.Dir("sse-" + yes.Name);
			Window w = new Window();
			w.Start("Copy", Project.Win(yes.Folder), Project.Win(dst));
			Ui.Answer("Convert to Manual SSE", "Yes");
			Ui.Answer("Summary", "OK");
			w.WaitIdle();

			Assert.True(Server.Has(Project.DatabaseOf(dst + yes.Name + "/" + yes.Name + ".xml")));
			// After conversion, no database named after the project is on the server, while the
			// source .mdf stays in its folder.
			Assert.False(Server.Has(yes.Name));
			Assert.True(File.Exists(yes.Folder + yes.Name + ".mdf"));

			Project no = new Project("Sse", autoSse: true);
			w.Start("Copy", Project.Win(no.Folder), Project.Win(dst));
			// Declining the conversion ends the job with a warning and copies nothing.
			Ui.Answer("Convert to Manual SSE", "No");
			string report = Ui.Answer("Warning", "OK");
			w.WaitIdle();
			w.Close();

			Assert.Equal("The source project is a SSE Project. It is already portable.", report);
			Assert.False(Directory.Exists(dst + no.Name));

			// Deleting it leaves alone a database of the name its .xml gives.
			Server.Attach(no.Database);
			// Server.Attach above puts a database of the .xml's name on the server before this
			// delete.
			Run("Delete", no.Folder, null);
			Assert.False(Directory.Exists(no.Folder));
			Assert.True(Server.Has(no.Database));
		}
	}
}
