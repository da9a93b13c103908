using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace CopyProject_CS.Tests
{
	/// <summary>
	/// The user-interface thread the windows live on, with its message loop, as in the host.
	/// </summary>
	static class Ui
	{
		static Control control;

		static Control marshal
		{
			get
			{
				lock (typeof(Ui))
				{
					if (control == null)
					{
						Control made = null;
						ManualResetEvent ready = new ManualResetEvent(false);
						Thread thread = new Thread(() =>
						{
							made = new Control();
							IntPtr handle = made.Handle;
							ready.Set();
							Application.Run();
						});
						thread.SetApartmentState(ApartmentState.STA);
						thread.IsBackground = true;
						thread.Start();
						ready.WaitOne();
						control = made;
					}
					return control;
				}
			}
		}

		public static T Run<T>(Func<T> f)
		{
			return (T)marshal.Invoke(f);
		}

		/// <summary>
		/// Queues an action that may open a modal dialog, so the caller can answer it.
		/// </summary>
		public static void Post(Action a)
		{
			marshal.BeginInvoke(a);
		}

		/// <summary>
		/// Waits for a shown window with this title and returns its text, then clicks its button.
		/// </summary>
		public static string Answer(string title, string button, int seconds = 30)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (DateTime.Now < end)
			{
				string text = Run(() =>
				{
					Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Text == title);
					if (form == null)
						return null;
					FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					string message = field != null ? (string)field.GetValue(form)
						: string.Join("\n", form.Controls.Cast<Control>().Where(c => c is Label || c is TextBox).Select(c => c.Text));
					Button target = form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button);
					marshal.BeginInvoke((Action)(() => target.PerformClick()));
					return message;
				});
				if (text != null)
					return text;
				Thread.Sleep(100);
			}
			throw new TimeoutException("No window titled " + title + "; open: " + Run(() => string.Join(", ",
				Application.OpenForms.Cast<Form>().Where(f => f.Visible).Select(f => f.Text + " (" + string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text)) + ")"))));
		}

		public static bool IsOpen(string title)
		{
			return Run(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == title));
		}
	}

	/// <summary>
	/// The main window, driven through its controls as a user would.
	/// </summary>
	class Window
	{
		public readonly MainForm Form;

		public Window()
		{
			Form = Ui.Run(() =>
			{
				CopyProjectMgr manager = new CopyProjectMgr();
				manager.StartCopyProject();
				return manager.mainForm;
			});
		}

		public void Start(string operation, string source, string destination = null, bool verify = false)
		{
			Ui.Run(() =>
			{
				Control(typeof(ComboBox), "operationComboBox").Text = operation;
				Control(typeof(TextBox), "sourceTextBox").Text = source;
				Control(typeof(TextBox), "destinationTextBox").Text = destination ?? "";
				((CheckBox)Control(typeof(CheckBox), "verifyCheckBox")).Checked = verify;
				return 0;
			});
			Ui.Post(() => ((Button)Control(typeof(Button), "startButton")).PerformClick());
		}

		public Control Control(Type type, string name)
		{
			return Form.Controls.Find(name, true).First(c => type.IsInstanceOfType(c));
		}

		/// <summary>
		/// Waits until the operation is over and the buttons are back.
		/// </summary>
		public void WaitIdle(int seconds = 30)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!Ui.Run(() => Control(typeof(Button), "startButton").Enabled) && DateTime.Now < end)
				Thread.Sleep(100);
		}

		public void Close()
		{
			Ui.Run(() => { Form.Close(); return 0; });
		}
	}

	/// <summary>
	/// The SQL Server stand-in, asked directly.
	/// </summary>
	static class Server
	{
		public static readonly string Computer = Environment.GetEnvironmentVariable("COMPUTERNAME");

		/// <summary>
		/// The named instance the tool asks for, as DatabaseAccessor names it.
		/// </summary>
		public static readonly string Instance = (string)typeof(DatabaseAccessor)
			.GetField("CALLEMEXSqlInstanceName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		static SqlConnection Connect(string database)
		{
			return new SqlConnection("data source=" + Computer + @"\" + Instance + ";initial catalog=" + database + ";user id=sa;password=");
		}

		public static List<string[]> Query(string database, string sql, params string[] parameters)
		{
			using (SqlConnection c = Connect(database))
			using (SqlCommand command = new SqlCommand(sql, c))
			{
				for (int i = 0; i < parameters.Length; i += 2)
					command.Parameters.AddWithValue(parameters[i], parameters[i + 1]);
				c.Open();
				List<string[]> rows = new List<string[]>();
				using (SqlDataReader r = command.ExecuteReader())
					while (r.Read())
						rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetString(i)).ToArray());
				return rows;
			}
		}

		public static bool Has(string database)
		{
			return Query("master", "select name from sys.databases").Any(r => string.Compare(r[0], database, true) == 0);
		}

		/// <summary>
		/// The database's data and log file paths.
		/// </summary>
		public static string[] Files(string database)
		{
			return Query(database, "select name, physical_name from sys.database_files").Select(r => r[1]).ToArray();
		}

		/// <summary>
		/// Writes a data and a log file for the database and attaches them.
		/// </summary>
		public static void Attach(string database)
		{
			string files = Project.Dir("server-" + database);
			File.WriteAllText(files + database + ".mdf", "data of " + database);
			File.WriteAllText(files + database + "_log.ldf", "log of " + database);
			using (SqlConnection c = Connect("master"))
			using (SqlCommand command = new SqlCommand("sp_attach_db", c))
			{
				command.CommandType = System.Data.CommandType.StoredProcedure;
				command.Parameters.AddWithValue("@dbname", database);
				command.Parameters.AddWithValue("@filename1", files + database + ".mdf");
				command.Parameters.AddWithValue("@filename2", files + database + "_log.ldf");
				c.Open();
				command.ExecuteNonQuery();
			}
		}
	}

	/// <summary>
	/// A project made for a test: a folder with name.tks, name.xml naming this machine's server
	/// and a database attached in the stand-in, under a folder of the test's own.
	/// </summary>
	class Project
	{
		public static readonly string Root = "/tmp/copyproject-tests/" + Guid.NewGuid().ToString("N").Substring(0, 8) + "/";

		public readonly string Name;
		public readonly string Database;
		public readonly string Folder;

		/// <summary>
		/// autoSse keeps the database files in the project folder, detached.
		/// </summary>
		public Project(string name, bool autoSse = false, int extraFiles = 3)
		{
			Name = name + Guid.NewGuid().ToString("N").Substring(0, 6);
			Database = Name + "_db";
			Folder = Dir("src-" + Name) + Name + "/";
			Directory.CreateDirectory(Folder + "Sub");
			File.WriteAllText(Folder + Name + ".tks", "project " + Name);
			File.WriteAllText(Folder + Name + ".xml", "<TKSProjConfig><Connect_84>" + Server.Computer + @"\" + Server.Instance + "</Connect_84><Database_84>" + Database + "</Database_84></TKSProjConfig>");
			for (int i = 0; i < extraFiles; i++)
				File.WriteAllText(Folder + (i % 2 == 0 ? "" : "Sub/") + "file" + i + ".dat", "data " + i + " of " + Name);
			if (autoSse)
			{
				File.WriteAllBytes(Folder + Name + ".mdf", new byte[20000]);
				File.WriteAllBytes(Folder + Name + "_log.ldf", new byte[9000]);
			}
			else
			{
				Server.Attach(Database);
			}
		}

		/// <summary>
		/// The database a project's .xml names.
		/// </summary>
		public static string DatabaseOf(string xmlFile)
		{
			string xml = File.ReadAllText(xmlFile);
			int start = xml.IndexOf("<Database_84>") + 13;
			return xml.Substring(start, xml.IndexOf("</Database_84>") - start);
		}

		/// <summary>
		/// A new folder under the tests' root, with a trailing slash.
		/// </summary>
		public static string Dir(string name)
		{
			Directory.CreateDirectory(Root + name);
			return Root + name + "/";
		}

		/// <summary>
		/// Makes a file unwritable even for root (chattr +i), or writable again.
		/// </summary>
		public static void Immutable(string file, bool on)
		{
			System.Diagnostics.Process chattr = System.Diagnostics.Process.Start("chattr", (on ? "+i \"" : "-i \"") + file + "\"");
			chattr.WaitForExit();
			if (chattr.ExitCode != 0)
				throw new IOException("chattr failed on " + file);
		}

		/// <summary>
		/// A path in the Windows form the tool takes, e.g. \tmp\x\Alpha\.
		/// </summary>
		public static string Win(string path)
		{
			return path.Replace('/', '\\');
		}
	}
}
