/*
 * Two small blocking dialogs used by the ZIP export. One is a hand-built WinForms box that asks
 * for an integer, and the other wraps Revit's FileSaveDialog to get a target path. Both return
 * true only on confirmation and otherwise set a fallback out value: 0 or null.
 */
using System.Drawing;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;
using TextBox = System.Windows.Forms.TextBox;
using Point = System.Drawing.Point;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DialogResult = System.Windows.Forms.DialogResult;

namespace ElteRo
{
    class ExportToZipDialogs
    {
        /// <summary>
        /// Shared OK handler: it reaches the form through the clicked control's parent, which works
        /// because the button is added directly to the form.
        /// </summary>
        static void Ok_Click(object sender, System.EventArgs e)
        {
            var form = (sender as Control).Parent as Form;
            form.DialogResult = DialogResult.OK;
            form.Close();
        }

        public static bool ShowIntInputBox(string title, int defaultValue, out int value)
        {
            var form = new Form
            {
                Text = title,
                HelpButton = false,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowIcon = false,
                ShowInTaskbar = false,
                TopMost = true,
                Height = 100,
                Width = 300,
            };
            // Makes the starting size the smallest allowed, so the box can grow but never shrink
            // below 300 by 100.
            form.MinimumSize = new Size(form.Width, form.Height);

            var margin = 5;
            var clientSize = form.ClientSize;

            // Anchored left and right, so the text box widens with the form and keeps its 5-pixel
            // margins.
            var input = new TextBox
            {
                TextAlign = HorizontalAlignment.Right,
                Height = 20,
                Width = clientSize.Width - 2 * margin,
                Location = new Point(margin, margin),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Text = defaultValue.ToString()
            };
            form.Controls.Add(input);

            var button = new Button
            {
                Text = "Ok",
                Height = 23,
                Width = 75,
                Anchor = AnchorStyles.Bottom,
            };
            // Horizontally centered: for a client area 284 pixels wide, x = 142 - 37 = 105. It
            // sits at half the client height, measured once before any resize.
            button.Location = new Point(clientSize.Width / 2 - button.Width / 2, clientSize.Height / 2);
            button.Click += Ok_Click;
            form.Controls.Add(button);
            form.AcceptButton = button;

            using (form)
            {
                // Returns true only when OK was pressed and the text parses as an int; text such
                // as "abc" falls through to the false path even after OK.
                if (form.ShowDialog() == DialogResult.OK && int.TryParse(input.Text, out value))
                {
                    return true;
                }
            }

            value = 0;
            return false;
        }

        public static bool ShowFileSaveDialog(string title, string filter, string initialFileName, out string path)
        {
            var saveDialog = new FileSaveDialog(filter)
            {
                Title = title,
                InitialFileName = initialFileName,
            };
            if (saveDialog.Show() == ItemSelectionDialogResult.Confirmed)
            {
                var selectedModelPath = saveDialog.GetSelectedModelPath();
                // Converts Revit's model path into an ordinary file-system path string, which the
                // ZIP export passes to FileStream.
                path = ModelPathUtils.ConvertModelPathToUserVisiblePath(selectedModelPath);
                 return true;
            }
            else
            {
                path = null;
                return false;
            }
        }
    }
}
