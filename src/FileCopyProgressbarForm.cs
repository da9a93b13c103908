/*
 * Shows a fixed-size dialog for a copy run: the caller sets the bar's range with SetProgressScope
 * and advances it one step per item, optionally with a new label. Abort only sets the shared
 * BreakController.BreakSign flag. CloseProgressbarForm then reads that flag and
 * mainForm.OperationFailed to decide whether MainForm shows its summary or reactivates its
 * buttons.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CopyProject_CS
{
	public class FileCopyProgressbarForm : System.Windows.Forms.Form
	{
		#region memeber variables

		private MainForm mainForm;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button abortButton;
		private System.Windows.Forms.Label fileName;
		private System.Windows.Forms.ProgressBar progressBar1;
		#endregion


		#region constructors
		public FileCopyProgressbarForm(MainForm mainForm)
		{
			// Hiding the control box leaves CloseProgressbarForm as the way the dialog closes, so
			// the flag reset and MainForm callbacks always run.
			this.ControlBox = false;
			this.mainForm = mainForm;
			InitializeComponent();
		}

		#endregion

		private void fileName_Click(object sender, System.EventArgs e)
		{
		
		}

		private void progressBar1_Click(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// The summary appears only for a run that was neither aborted nor failed. An aborted run
		/// reactivates MainForm's buttons instead. Clearing BreakSign keeps the next run from
		/// starting as aborted.
		/// </summary>
		public void CloseProgressbarForm()
		{
			if (BreakController.BreakSign == false)
			{
				if (mainForm.OperationFailed == false)
				{
					mainForm.DisplaySummary();
				}
			}
			else
			{
				mainForm.ActivateButtons();
			}

			BreakController.BreakSign = false;

			this.Close();
		}

		public void UpdateProgressBar(string text)
		{
			this.fileName.Text = text;
			this.progressBar1.PerformStep();
		}

		public void PerformStep()
		{
			this.progressBar1.PerformStep();
		}

		/// <summary>
		/// Resets the bar to zero for the validation pass but keeps the Maximum set earlier.
		/// </summary>
		public void RunValidation()
		{
			progressBar1.Value = 0;
			this.Text = "Validating";
		}

		/// <summary>
		/// With Step = 1, max should equal the number of PerformStep or UpdateProgressBar calls
		/// expected. Example: 40 files fill the bar after 40 calls.
		/// </summary>
		public void SetProgressScope(int max)
		{
			progressBar1.Maximum = max;
			progressBar1.Step = 1;
			progressBar1.Minimum = 0;
			progressBar1.Value = 0;
		}

		#region private member functions

		/// <summary>
		/// This sets the flag only. Stopping the copy is left to code that reads
		/// BreakController.BreakSign.
		/// </summary>
		private void abortButton_Click(object sender, System.EventArgs e)
		{
			BreakController.BreakSign = true;
			Console.WriteLine("breaksign: {0}", BreakController.BreakSign);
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
			this.abortButton = new System.Windows.Forms.Button();
			this.fileName = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// abortButton
			// 
			this.abortButton.Location = new System.Drawing.Point(253, 98);
			this.abortButton.Name = "abortButton";
			this.abortButton.Size = new System.Drawing.Size(69, 24);
			this.abortButton.TabIndex = 0;
			this.abortButton.Text = "Abort";
			this.abortButton.UseVisualStyleBackColor = true;
			this.abortButton.Click += new System.EventHandler(this.abortButton_Click);
			// 
			// fileName
			// 
			this.fileName.AutoSize = true;
			this.fileName.Location = new System.Drawing.Point(37, 28);
			this.fileName.Name = "fileName";
			this.fileName.Size = new System.Drawing.Size(0, 13);
			this.fileName.TabIndex = 1;
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(40, 67);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(282, 14);
			this.progressBar1.TabIndex = 2;
			this.progressBar1.Click += new System.EventHandler(this.progressBar1_Click);
			// 
			// FileCopyProgressbarForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(375, 143);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.fileName);
			this.Controls.Add(this.abortButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "FileCopyProgressbarForm";
			this.Text = "Copying";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
