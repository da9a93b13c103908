using System.IO;
using System.Linq;
using Xunit;

namespace CopyProject_CS.Tests
{
	/// <summary>
	/// One test a job, each through the main window and the stand-in server.
	/// </summary>
	[Collection("ui")]
	public class JobTests
	{
		[Fact]
		public void CopyMakesFolderAndNewDatabase()
		{
			Project p = new Project("Alpha");
			string dst = Project.Dir("copy-" + p.Database);
			Window w = new Window();
			w.Start("Copy", Project.Win(p.Folder), Project.Win(dst), verify: true);
			string summary = Ui.Answer("Summary", "OK");
			w.WaitIdle();
			w.Close();

			Assert.True(File.Exists(dst + "Alpha/Alpha.tks"));
			Assert.True(File.Exists(dst + "Alpha/Sub/file1.dat"));
			Assert.Contains("All files were verified", summary);
			string xml = File.ReadAllText(dst + "Alpha/Alpha.xml");
			Assert.Contains("<Database_84>Alpha_1</Database_84>", xml);
		}
	}
}
