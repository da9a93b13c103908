using Microsoft.SqlServer.Management.Smo;
using Microsoft.ExceptionMessageBox;

namespace CopyProject_CS
{
	/// <summary>
	/// Manages copying the open project in CALLEMEXKingdom to another project.
	/// </summary>
	public class CopyProjectMgr
	{
		public MainForm mainForm;

		/// <summary>
		/// Start the copy project process.
		/// </summary>
		public void StartCopyProject()
		{
			// Each call builds and shows a new MainForm, replacing the one referenced by mainForm.
			mainForm = new MainForm();
			mainForm.Show();
		}

	}
}
