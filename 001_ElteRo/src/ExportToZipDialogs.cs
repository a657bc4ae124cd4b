/*
 * Provides the two prompts used by the ZIP export: a small modal box for one integer and Revit's
 * file save dialog. Both report success through their return value and set a default out value
 * when the user cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElteRo
{
	class ExportToZipDialogs
	{
		/// <summary>
		/// Works only for buttons placed directly on the form, since the parent is cast to Form.
		/// </summary>
		private static void Ok_Click(object sender, EventArgs e)
		{
			Form form = (sender as Control).Parent as Form;
			form.DialogResult = DialogResult.OK;
			form.Close();
		}

		/// <summary>
		/// Returns false, with value 0, when the box is closed without OK or when the text does not
		/// parse as an Int32, for example "7a".
		/// </summary>
		public static bool ShowIntInputBox(string title, int defaultValue, out int value)
		{
			Form inputBox = new Form()
			{
				Text = title,
				HelpButton = false,
				MinimizeBox = false,
				MaximizeBox = false,
				ShowIcon = false,
				ShowInTaskbar = false,
				TopMost = true,
				Height = 100,
				Width = 300
			};
			inputBox.MinimumSize = new Size(inputBox.Width, inputBox.Height);

			int margin = 5;
			Size clientSize = inputBox.ClientSize;

			TextBox textBox = new TextBox()
			{
				TextAlign = HorizontalAlignment.Right,
				Height = 20,
				Width = clientSize.Width - 2 * margin,
				Location = new Point(margin, margin),
				Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
				Text = defaultValue.ToString()
			};
			inputBox.Controls.Add(textBox);

			Button okButton = new Button()
			{
				Text = "Ok",
				Height = 23,
				Width = 75,
				Anchor = AnchorStyles.Bottom,
			};
			// Centres OK horizontally at half the client height. The bottom anchor keeps that
			// distance from the lower edge when the form is resized.
			okButton.Location = new Point(clientSize.Width / 2 - okButton.Width / 2, clientSize.Height / 2);
			okButton.Click += (Ok_Click);
			inputBox.Controls.Add(okButton);
			inputBox.AcceptButton = okButton;

			using (inputBox)
			{
				if (inputBox.ShowDialog() == DialogResult.OK && Int32.TryParse(textBox.Text, out value))
				{
					return true;
				}
			}
			value = 0;
			return false;
		}

		public static bool ShowFileSaveDialog(string title, string filter, string initialFileName, out string path)
		{
			var dialog = new Autodesk.Revit.UI.FileSaveDialog(filter)
			{
				Title = title,
				InitialFileName = initialFileName,
			};

			if (dialog.Show() == Autodesk.Revit.UI.ItemSelectionDialogResult.Confirmed)
			{
				Autodesk.Revit.DB.ModelPath modelPath = dialog.GetSelectedModelPath();
				// Converts Revit's ModelPath into the plain file system string that FileStream
				// opens.
				path = Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
				return true;
			}

			path = null;
			return false;
		}
	}
}
