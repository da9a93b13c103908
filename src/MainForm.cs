/*
 * Collects an operation, a source folder with one of its projects, a destination folder and a SQL
 * Server computer, then hands the work to a new SQLExpressTKSProjectManagementController. Typing a
 * source folder lists its projects. Start checks the fields and runs the controller's
 * CheckAvailability. It lets the user stop on any failed check, then calls the Process method for
 * the chosen operation. The public delegate fields forward to a FileCopyProgressbarForm that
 * exists only between ShowProgressbarWindow and CloseWindow. Start sets sourceDirectory,
 * operation, controller and verificationRan, and DisplaySummary reads them later.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.ExceptionMessageBox;

namespace CopyProject_CS
{
	/// <summary>
	/// Main window: picks the operation, the project and the destination, runs the pre-flight
	/// checks and starts the work. The controller reports back through the delegates below.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		#region memeber variables

		public delegate void StringDelegate(string text);
		public delegate void IntDelegate(int value);

		public StringDelegate m_UpdateString;
		public StringDelegate m_UpdateSimpleProgressString;
		public IntDelegate m_SetProgressbarScope;
		public MethodInvoker m_ShowProgressbarWindow;
		public MethodInvoker m_ValidationProgress;
		public MethodInvoker m_ProgressBarPerformStep;
		public MethodInvoker m_OperationFailure;
		public MethodInvoker m_CloseWindow;

		/// <summary>
		/// OperationFailure shows this exception, so it has to be set before m_OperationFailure is
		/// invoked.
		/// </summary>
		public Exception ExSave;
		/// <summary>
		/// Start sets this to the trimmed server text only for copy, restore and attach; otherwise
		/// it is null.
		/// </summary>
		public string dstComputerName_SqlExpServer;
		public bool IsSourceSqlExpressServerLocal;
		public bool IsSourceSqlExpressServerLocalToProject;
		public bool IsDstSqlExpressServerLocal;
		public bool IsDstSqlExpressServerLocalToProject;
		/// <summary>
		/// Start resets this to false, and only OperationFailure sets it to true.
		/// </summary>
		public bool OperationFailed;

		private SQLExpressTKSProjectManagementController controller;
		/// <summary>
		/// This is null until ShowProgressbarWindow and again after CloseWindow. The forwarding
		/// methods below dereference it, so calling them outside that span throws
		/// NullReferenceException.
		/// </summary>
		private FileCopyProgressbarForm progressForm;
		private string sourceDirectory;
		private SQLExpressTKSProjectManagementController.OperationType operation;
		/// <summary>
		/// Start resets this, ValidationProgress sets it, and DisplaySummary reads it to decide
		/// whether to list the verification result.
		/// </summary>
		private bool verificationRan;

		/// <summary>
		/// The operations in the order of the list; the portable copy is a backup that
		/// ProcessBackup names _Portable_.
		/// </summary>
		private static readonly SQLExpressTKSProjectManagementController.OperationType[] operations =
		{
			SQLExpressTKSProjectManagementController.OperationType.PROJECT_COPY,
			SQLExpressTKSProjectManagementController.OperationType.PROJECT_MOVE,
			SQLExpressTKSProjectManagementController.OperationType.PROJECT_BACKUP,
			SQLExpressTKSProjectManagementController.OperationType.PROJECT_MAKE_PORT_PROJ_ALL,
			SQLExpressTKSProjectManagementController.OperationType.PROJECT_ARCHIVE,
			SQLExpressTKSProjectManagementController.OperationType.PROJECT_DELETE,
			SQLExpressTKSProjectManagementController.OperationType.PROJECT_RESTORE,
			SQLExpressTKSProjectManagementController.OperationType.PROJECT_ATTACH
		};

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Label operationLabel;
		private System.Windows.Forms.ComboBox operationComboBox;
		private System.Windows.Forms.Label sourceLabel;
		private System.Windows.Forms.TextBox sourceTextBox;
		private System.Windows.Forms.ListBox projectListBox;
		private System.Windows.Forms.Label destinationLabel;
		private System.Windows.Forms.TextBox destinationTextBox;
		private System.Windows.Forms.Label serverLabel;
		private System.Windows.Forms.TextBox serverTextBox;
		private System.Windows.Forms.CheckBox verifyCheckBox;
		private System.Windows.Forms.Button startButton;
		private System.Windows.Forms.Button closeButton;
		#endregion

		#region constructors
		public MainForm()
		{
			InitializeComponent();
			// Selecting the first entry keeps SelectedIndex off -1, which would throw an index
			// exception in SelectedOperation.
			operationComboBox.SelectedIndex = 0;
			serverTextBox.Text = Environment.GetEnvironmentVariable("COMPUTERNAME");

			m_UpdateString = new StringDelegate(UpdateString);
			// Both string delegates end in the same progressForm.UpdateProgressBar call.
			m_UpdateSimpleProgressString = new StringDelegate(UpdateString);
			m_SetProgressbarScope = new IntDelegate(SetProgressbarScope);
			m_ShowProgressbarWindow = new MethodInvoker(ShowProgressbarWindow);
			m_ValidationProgress = new MethodInvoker(ValidationProgress);
			m_ProgressBarPerformStep = new MethodInvoker(ProgressBarPerformStep);
			m_OperationFailure = new MethodInvoker(OperationFailure);
			m_CloseWindow = new MethodInvoker(CloseWindow);
		}
		#endregion

		#region public member functions

		/// <summary>
		/// Shows what the finished operation made, and the verification's result when it ran.
		/// </summary>
		public void DisplaySummary()
		{
			// The operation comes from the field Start stored, so this must run after a Start on
			// the same controller.
			SQLExpressTKSProjectManagementController.OperationType op = operation;
			string text;
			if (op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_DELETE)
				text = "Deleted the project folder " + sourceDirectory;
			else if (op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_BACKUP
				|| op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_MAKE_PORT_PROJ_ALL
				|| op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_ARCHIVE)
				text = "Project folder: " + controller.DestinationArchivedDirectory;
			else
				text = "Project folder: " + controller.DestinationTKSDirectoryName;

			if (controller.DestinationDatabaseName != null)
				text += "\nDatabase: " + controller.DestinationDatabaseName;

			if (verificationRan)
			{
				// The list is static on the controller class rather than on this run's instance.
				if (SQLExpressTKSProjectManagementController.corruptFileList.Count == 0)
					text += "\nAll files were verified.";
				else
					text += "\nThese files differ or are missing:\n" + string.Join("\n", SQLExpressTKSProjectManagementController.corruptFileList.ToArray());
			}

			MessageBox.Show(this, text, "Summary");
			// This re-enables the buttons that Start disabled.
			ActivateButtons();
		}

		public void ActivateButtons()
		{
			startButton.Enabled = true;
			closeButton.Enabled = true;
		}

		#endregion

		#region private member functions

		private SQLExpressTKSProjectManagementController.OperationType SelectedOperation
		{
			// The combo box position picks from operations, so both lists must keep eight entries
			// in the same order. Index 3 gives PROJECT_MAKE_PORT_PROJ_ALL and index 4 gives
			// PROJECT_ARCHIVE.
			get { return operations[operationComboBox.SelectedIndex]; }
		}

		private void UpdateString(string text)
		{
			progressForm.UpdateProgressBar(text);
		}

		private void SetProgressbarScope(int max)
		{
			progressForm.SetProgressScope(max);
		}

		private void ShowProgressbarWindow()
		{
			int count = 0;
			// The bar's range is the file count that CountFileNumberOfDirectory gives for the
			// source folder chosen at Start.
			FileSystemAccessor.CountFileNumberOfDirectory(sourceDirectory, ref count);
			progressForm = new FileCopyProgressbarForm(this);
			progressForm.SetProgressScope(count);
			progressForm.Show(this);
		}

		private void ValidationProgress()
		{
			// The flag is set before validation starts, so DisplaySummary reports the result.
			verificationRan = true;
			progressForm.RunValidation();
		}

		private void ProgressBarPerformStep()
		{
			progressForm.PerformStep();
		}

		private void OperationFailure()
		{
			// This re-enables the buttons but leaves the progress window to CloseWindow.
			OperationFailed = true;
			new ExceptionMessageBox(ExSave).Show(this);
			ActivateButtons();
		}

		/// <summary>
		/// Some operations ask twice; the second finds no window and does nothing.
		/// </summary>
		private void CloseWindow()
		{
			FileCopyProgressbarForm form = progressForm;
			// The field is cleared before closing, so a repeated call finds null.
			progressForm = null;
			if (form != null)
				form.CloseProgressbarForm();
		}

		/// <summary>
		/// Lists the projects of the source folder: each .tks file, or .tks.bak in a backup.
		/// </summary>
		private void sourceTextBox_TextChanged(object sender, System.EventArgs e)
		{
			// The list is rebuilt on every text change. Any scan exception is swallowed, so a
			// half-typed path raises no error.
			projectListBox.Items.Clear();
			List<string> files = new List<string>();
			try
			{
				new FileSystemAccessor(this).FindTKSProjectFiles(sourceTextBox.Text, files);
			}
			catch (Exception)
			{
			}
			foreach (string file in files)
				projectListBox.Items.Add(file.Substring(0, file.ToLower().IndexOf(".tks")));
			if (projectListBox.Items.Count > 0)
				projectListBox.SelectedIndex = 0;
		}

		private void startButton_Click(object sender, System.EventArgs e)
		{
			SQLExpressTKSProjectManagementController.OperationType op = SelectedOperation;
			// Archive, delete and attach need no destination folder. Attach still needs a server,
			// so the two flags differ.
			bool needsDestination = op != SQLExpressTKSProjectManagementController.OperationType.PROJECT_ARCHIVE
				&& op != SQLExpressTKSProjectManagementController.OperationType.PROJECT_DELETE
				&& op != SQLExpressTKSProjectManagementController.OperationType.PROJECT_ATTACH;
			bool needsServer = op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_COPY
				|| op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_RESTORE
				|| op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_ATTACH;

			string source = sourceTextBox.Text.Trim();
			// A null destination is what CheckAvailability receives when none is needed.
			string destination = needsDestination ? destinationTextBox.Text.Trim() : null;
			if (source.Length == 0 || (needsDestination && destination.Length == 0) || (needsServer && serverTextBox.Text.Trim().Length == 0))
			{
				MessageBox.Show(this, "Please fill in the source folder" + (needsDestination ? ", the destination folder" : "") + (needsServer ? " and the destination SQL Server computer." : "."), "Missing information");
				return;
			}
			if (projectListBox.SelectedItem == null)
			{
				MessageBox.Show(this, "The source folder holds no project.", "No project");
				return;
			}
			// The trailing backslash lets the folder name be taken at 341: "C:\Jobs\Site" becomes
			// "C:\Jobs\Site\", then "C:\Jobs\Site", then "Site".
			if (!source.EndsWith(@"\"))
				source += @"\";
			sourceDirectory = source;
			operation = op;
			string projectName = (string)projectListBox.SelectedItem;
			dstComputerName_SqlExpServer = needsServer ? serverTextBox.Text.Trim() : null;

			// Disabling Start blocks a second run. Every exit below must reach ActivateButtons, or
			// the form stays locked.
			startButton.Enabled = false;
			closeButton.Enabled = false;
			OperationFailed = false;
			verificationRan = false;
			// A fresh controller per run means DisplaySummary sees only this run's names.
			controller = new SQLExpressTKSProjectManagementController(this);

			// A portable copy is checked as a backup.
			SQLExpressTKSProjectManagementController.OperationType checkType =
				op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_MAKE_PORT_PROJ_ALL
				? SQLExpressTKSProjectManagementController.OperationType.PROJECT_BACKUP : op;
			Dictionary<string, ErrorReport> report = new Dictionary<string, ErrorReport>();
			string folderName = null;
			try
			{
				controller.CheckAvailability(source, projectName, destination, checkType, ref report);

				bool stop = false;
				// Every failed check shows its message before any stop. Low disk space asks
				// Yes/No. A duplicate folder in restore or attach continues under a new name, and
				// any other failure stops.
				foreach (KeyValuePair<string, ErrorReport> check in report)
				{
					if (check.Value.result)
						continue;
					if (check.Key == "AvailableFreeDisk")
					{
						// Using |= means a later Yes cannot undo an earlier No.
						stop |= MessageBox.Show(this, check.Value.comments + "\n\nContinue?", "Warning", MessageBoxButtons.YesNo) != DialogResult.Yes;
					}
					else if (check.Key == "NoIdenticalFolder" && (op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_RESTORE
						|| op == SQLExpressTKSProjectManagementController.OperationType.PROJECT_ATTACH))
					{
						// Restore and attach go on under a new folder name.
						FileSystemAccessor.SetFolderName(controller.DestinationFolderName, ref folderName, op);
						// folderName stays null unless this branch runs, and restore and attach
						// then fall back to DestinationFolderName.
						MessageBox.Show(this, check.Value.comments + " " + folderName, "Warning");
					}
					else
					{
						MessageBox.Show(this, check.Value.comments, "Warning");
						stop = true;
					}
				}
				if (stop)
				{
					ActivateButtons();
					return;
				}

				bool verify = verifyCheckBox.Checked;
				string sourceFolderName = source.Substring(0, source.Length - 1);
				sourceFolderName = sourceFolderName.Substring(sourceFolderName.LastIndexOf(@"\") + 1);
				// Only the delete case shows the summary from here.
				switch (op)
				{
					case SQLExpressTKSProjectManagementController.OperationType.PROJECT_COPY:
						controller.ProcessCopy(sourceFolderName, verify);
						break;
					case SQLExpressTKSProjectManagementController.OperationType.PROJECT_MOVE:
						controller.ProcessMove(sourceFolderName, verify);
						break;
					case SQLExpressTKSProjectManagementController.OperationType.PROJECT_BACKUP:
					case SQLExpressTKSProjectManagementController.OperationType.PROJECT_MAKE_PORT_PROJ_ALL:
						// Passing op through lets ProcessBackup tell a portable copy from a plain
						// backup.
						controller.ProcessBackup(sourceFolderName, verify, op);
						break;
					case SQLExpressTKSProjectManagementController.OperationType.PROJECT_ARCHIVE:
						controller.ProcessArchive(sourceFolderName, verify);
						break;
					case SQLExpressTKSProjectManagementController.OperationType.PROJECT_DELETE:
						controller.ProcessDelete();
						DisplaySummary();
						break;
					case SQLExpressTKSProjectManagementController.OperationType.PROJECT_RESTORE:
						controller.ProcessRestore(folderName ?? controller.DestinationFolderName, verify);
						break;
					case SQLExpressTKSProjectManagementController.OperationType.PROJECT_ATTACH:
						controller.ProcessAttach(folderName ?? controller.DestinationFolderName);
						break;
				}
			}
			catch (Exception ex)
			{
				// An exception from the checks or from a Process call ends here, with the buttons
				// re-enabled.
				new ExceptionMessageBox(ex).Show(this);
				ActivateButtons();
			}
		}

		private void closeButton_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.operationLabel = new System.Windows.Forms.Label();
			this.operationComboBox = new System.Windows.Forms.ComboBox();
			this.sourceLabel = new System.Windows.Forms.Label();
			this.sourceTextBox = new System.Windows.Forms.TextBox();
			this.projectListBox = new System.Windows.Forms.ListBox();
			this.destinationLabel = new System.Windows.Forms.Label();
			this.destinationTextBox = new System.Windows.Forms.TextBox();
			this.serverLabel = new System.Windows.Forms.Label();
			this.serverTextBox = new System.Windows.Forms.TextBox();
			this.verifyCheckBox = new System.Windows.Forms.CheckBox();
			this.startButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// operationLabel
			// 
			this.operationLabel.AutoSize = true;
			this.operationLabel.Location = new System.Drawing.Point(12, 15);
			this.operationLabel.Name = "operationLabel";
			this.operationLabel.Text = "Operation";
			// 
			// operationComboBox
			// 
			this.operationComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.operationComboBox.Items.AddRange(new object[] {
				"Copy", "Move", "Backup", "Portable copy", "Make portable", "Delete", "Restore", "Attach"});
			this.operationComboBox.Location = new System.Drawing.Point(130, 12);
			this.operationComboBox.Name = "operationComboBox";
			this.operationComboBox.Size = new System.Drawing.Size(180, 21);
			this.operationComboBox.TabIndex = 0;
			// 
			// sourceLabel
			// 
			this.sourceLabel.AutoSize = true;
			this.sourceLabel.Location = new System.Drawing.Point(12, 45);
			this.sourceLabel.Name = "sourceLabel";
			this.sourceLabel.Text = "Source folder";
			// 
			// sourceTextBox
			// 
			this.sourceTextBox.Location = new System.Drawing.Point(130, 42);
			this.sourceTextBox.Name = "sourceTextBox";
			this.sourceTextBox.Size = new System.Drawing.Size(330, 20);
			this.sourceTextBox.TabIndex = 1;
			this.sourceTextBox.TextChanged += new System.EventHandler(this.sourceTextBox_TextChanged);
			// 
			// projectListBox
			// 
			this.projectListBox.Location = new System.Drawing.Point(130, 68);
			this.projectListBox.Name = "projectListBox";
			this.projectListBox.Size = new System.Drawing.Size(330, 56);
			this.projectListBox.TabIndex = 2;
			// 
			// destinationLabel
			// 
			this.destinationLabel.AutoSize = true;
			this.destinationLabel.Location = new System.Drawing.Point(12, 135);
			this.destinationLabel.Name = "destinationLabel";
			this.destinationLabel.Text = "Destination folder";
			// 
			// destinationTextBox
			// 
			this.destinationTextBox.Location = new System.Drawing.Point(130, 132);
			this.destinationTextBox.Name = "destinationTextBox";
			this.destinationTextBox.Size = new System.Drawing.Size(330, 20);
			this.destinationTextBox.TabIndex = 3;
			// 
			// serverLabel
			// 
			this.serverLabel.AutoSize = true;
			this.serverLabel.Location = new System.Drawing.Point(12, 165);
			this.serverLabel.Name = "serverLabel";
			this.serverLabel.Text = "Destination SQL Server";
			// 
			// serverTextBox
			// 
			this.serverTextBox.Location = new System.Drawing.Point(130, 162);
			this.serverTextBox.Name = "serverTextBox";
			this.serverTextBox.Size = new System.Drawing.Size(180, 20);
			this.serverTextBox.TabIndex = 4;
			// 
			// verifyCheckBox
			// 
			this.verifyCheckBox.AutoSize = true;
			this.verifyCheckBox.Location = new System.Drawing.Point(130, 192);
			this.verifyCheckBox.Name = "verifyCheckBox";
			this.verifyCheckBox.TabIndex = 5;
			this.verifyCheckBox.Text = "Verify the copied files";
			// 
			// startButton
			// 
			this.startButton.Location = new System.Drawing.Point(304, 225);
			this.startButton.Name = "startButton";
			this.startButton.Size = new System.Drawing.Size(75, 24);
			this.startButton.TabIndex = 6;
			this.startButton.Text = "Start";
			this.startButton.Click += new System.EventHandler(this.startButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.Location = new System.Drawing.Point(385, 225);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(75, 24);
			this.closeButton.TabIndex = 7;
			this.closeButton.Text = "Close";
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(480, 262);
			this.Controls.Add(this.operationLabel);
			this.Controls.Add(this.operationComboBox);
			this.Controls.Add(this.sourceLabel);
			this.Controls.Add(this.sourceTextBox);
			this.Controls.Add(this.projectListBox);
			this.Controls.Add(this.destinationLabel);
			this.Controls.Add(this.destinationTextBox);
			this.Controls.Add(this.serverLabel);
			this.Controls.Add(this.serverTextBox);
			this.Controls.Add(this.verifyCheckBox);
			this.Controls.Add(this.startButton);
			this.Controls.Add(this.closeButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "MainForm";
			this.Text = "Project Management";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
