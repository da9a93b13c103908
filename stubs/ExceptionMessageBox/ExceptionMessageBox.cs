// Stand-in for Microsoft.ExceptionMessageBox, which no registry serves: a modal dialog with the
// exception's message, OK, and a technical-details button that shows the whole exception.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.ExceptionMessageBox
{
	public class ExceptionMessageBox
	{
		private readonly Exception exception;

		public ExceptionMessageBox(Exception exception)
		{
			this.exception = exception;
		}

		public DialogResult Show(IWin32Window owner)
		{
			using (Form dialog = new Form())
			{
				dialog.Text = "Error";
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.ClientSize = new Size(460, 260);
				dialog.StartPosition = FormStartPosition.CenterParent;

				Label message = new Label();
				message.Name = "message";
				// Only the top exception's Message is shown. The library's box also lists the
				// messages of inner exceptions below it.
				message.Text = exception.Message;
				message.SetBounds(12, 12, 436, 60);

				TextBox details = new TextBox();
				details.Name = "details";
				details.Multiline = true;
				details.ReadOnly = true;
				details.ScrollBars = ScrollBars.Both;
				details.Visible = false;
				details.SetBounds(12, 76, 436, 140);

				Button detailsButton = new Button();
				detailsButton.Name = "detailsButton";
				detailsButton.Text = "Technical details";
				detailsButton.SetBounds(12, 224, 120, 26);
				detailsButton.Click += delegate
				{
					details.Text = exception.ToString();
					details.Visible = true;
				};

				Button ok = new Button();
				ok.Name = "okButton";
				ok.Text = "OK";
				ok.DialogResult = DialogResult.OK;
				ok.SetBounds(368, 224, 80, 26);

				dialog.Controls.AddRange(new Control[] { message, details, detailsButton, ok });
				dialog.AcceptButton = ok;
				return dialog.ShowDialog(owner);
			}
		}
	}
}
