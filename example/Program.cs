// The host application's part: starts the tool as the host does and runs the message loop.
using System;
using System.Windows.Forms;
using CopyProject_CS;

namespace CopyProject_CS.Example
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			CopyProjectMgr manager = new CopyProjectMgr();
			manager.StartCopyProject();
			Application.Run(manager.mainForm);
		}
	}
}
