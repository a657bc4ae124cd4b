/*
 * A modal WinForms dialog that collects four export options: create or update, scene name, level
 * of detail and whether to include the sun. Execute builds the dialog, seeds each control from the
 * caller's ref values, shows it, and copies the control values back only when the user confirms.
 * The constructor lays the controls out top to bottom. The scene-name handler keeps the OK button
 * disabled while the name is empty or not already in sanitized form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElteRo
{
    class ExportToAppDialog : Form
    {
        /// <summary>
        /// Index 0 means create a new scene and index 1 means update an existing one; Execute maps
        /// the updateScene flag to and from these indexes.
        /// </summary>
        private readonly ComboBox exportTypeInput;
        private readonly TextBox sceneNameInput;
        private readonly TrackBar lodInput;
        /// <summary>
        /// Shows the track bar's current number, since a TrackBar displays no value of its own;
        /// LodInput_ValueChanged keeps it in step.
        /// </summary>
        private readonly Label lodValue;
        private readonly CheckBox includeSunInput;
        /// <summary>
        /// Hidden while the name is valid; SceneNameInput_TextChanged sets its text and visibility.
        /// </summary>
        private readonly Label errorMessage;

        private readonly Button okButton;

        /// <summary>
        /// Layout constants in pixels: labels sit at x = 12, and inputs and buttons start at 12 +
        /// 100 = 112.
        /// </summary>
        private const int margin = 12;
        private const int labelWidth = 100;

        private const int inputLocationX = margin + labelWidth;
        private const int inputWidth = 200;
        private const int lodValueWidth = 24;

        private const int buttonsLocationX = margin + labelWidth;
        private const int buttonWidth = 94;
        private const int buttonHeight = 24;

        /// <summary>
        /// 112 + 200 + 12 = 324, so an input column 200 wide gets the same 12-pixel margin on the
        /// right as on the left.
        /// </summary>
        private const int clientWidth = inputLocationX + inputWidth + margin;

        private const int sceneNameMaxLength = 50;

        private ExportToAppDialog()
        {
            Icon = Env.FennorixIcon;
            Text = "Export to Fennorix";
            FormBorderStyle = FormBorderStyle.Fixed3D;
            MinimizeBox = MaximizeBox = HelpButton = false;
            ShowInTaskbar = false;
            TopMost = true;

            // Running y position: each row adds its control's height plus a 12-pixel margin, so
            // row heights follow the controls' default sizes.
            var locationY = margin;
            
            exportTypeInput = new ComboBox
            {
                Location = new Point(inputLocationX, locationY),
                Width = inputWidth,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            exportTypeInput.Items.Add("Create a new scene");
            exportTypeInput.Items.Add("Update an existing scene");
            exportTypeInput.SelectedIndex = 0;
            Controls.Add(exportTypeInput);
            AddInputLabel("Export Type", locationY, exportTypeInput.Height);
            locationY += exportTypeInput.Height + margin;

            sceneNameInput = new TextBox
            {
                Location = new Point(inputLocationX, locationY),
                Width = inputWidth,
                MaxLength = sceneNameMaxLength
            };
            sceneNameInput.TextChanged += SceneNameInput_TextChanged;
            Controls.Add(sceneNameInput);
            AddInputLabel("Scene Name", locationY, sceneNameInput.Height);
            locationY += sceneNameInput.Height + margin;

            // The range 0 to 15 matches the level-of-detail values the dialog accepts. The bar is
            // 200 - 24 = 176 wide, leaving room for the value label on its right.
            lodInput = new TrackBar
            {
                Location = new Point(inputLocationX, locationY),
                Width = inputWidth - lodValueWidth,
                TickStyle = TickStyle.Both,
                Minimum = 0,
                Maximum = 15,
                SmallChange = 1,
                LargeChange = 1,
                Value = 0
            };
            lodInput.ValueChanged += LodInput_ValueChanged;
            Controls.Add(lodInput);
            // Placed at x = 112 + 176 = 288, in the 24 pixels left at the end of the input column.
            lodValue = new Label
            {
                Location = new Point(inputLocationX + inputWidth - lodValueWidth, locationY),
                Size = new Size(lodValueWidth, lodInput.Height),
                TextAlign = ContentAlignment.MiddleRight,
                Text = lodInput.Value.ToString()
            };
            Controls.Add(lodValue);
            AddInputLabel("Level of Detail", locationY, lodInput.Height);
            locationY += lodInput.Height + margin;

            includeSunInput = new CheckBox { Location = new Point(inputLocationX, locationY) };
            Controls.Add(includeSunInput);
            AddInputLabel("Include Sun", locationY, includeSunInput.Height);
            locationY += includeSunInput.Height + margin;

            // Spans 324 - 2 * 12 = 300 pixels, the full client width inside the margins.
            errorMessage = new Label
            {
                Location = new Point(margin, locationY),
                Width = clientWidth - 2 * margin,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Red
            };
            Controls.Add(errorMessage);
            locationY += errorMessage.Height + margin;

            okButton = new Button
            {
                Location = new Point(buttonsLocationX, locationY),
                Size = new Size(buttonWidth, buttonHeight),
                Text = "OK"
            };
            okButton.Click += OkButton_Click;
            Controls.Add(okButton);
            // Pressing Enter clicks OK, so it obeys the same enabled state as the button.
            AcceptButton = okButton;

            // Placed at x = 112 + 94 + 12 = 218, one button width and one margin right of OK.
            var cancelButton = new Button
            {
                Location = new Point(buttonsLocationX + buttonWidth + margin, locationY),
                Size = new Size(buttonWidth, buttonHeight),
                Text = "Cancel"
            };
            Controls.Add(cancelButton);
            CancelButton = cancelButton;
            locationY += buttonHeight + margin;

            // The final locationY already includes the bottom margin after the button row.
            ClientSize = new Size(clientWidth, locationY);

            // Runs after all controls exist, so DPI scaling and AutoSize act on the finished
            // layout.
            InitializeComponent();
        }

        /// <summary>
        /// The label takes the input's height and centers its text vertically, so it lines up with
        /// the control on the same row.
        /// </summary>
        private void AddInputLabel(string text, int locationY, int inputHeight)
        {
            Controls.Add(new Label
            {
                Text = text,
                Location = new Point(margin, locationY),
                Size = new Size(labelWidth, inputHeight),
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        /// <summary>
        /// Execute also calls it for the initial text. A stored or default name is therefore
        /// checked before the dialog opens, and an empty one starts with OK disabled.
        /// </summary>
        private void SceneNameInput_TextChanged(object sender, EventArgs e)
        {
            string error = null;
            if (sceneNameInput.Text.Length == 0)
            {
                error = "Empty scene name";
            }
            else
            {
                var sanitizedName = Sanitize.SaneSceneName(sceneNameInput.Text);
                // A name counts as valid only if sanitizing leaves it unchanged. For example, if
                // sanitizing changes "My Scene", that name is rejected.
                if (sanitizedName != sceneNameInput.Text)
                {
                    error =
                        "Scene name may contain only lower case letters, digits and underscore optionally separated with dash";
                }
            }

            // OK's enabled state follows the latest check, so the dialog cannot return OK with an
            // empty or unsanitized name.
            if (error == null)
            {
                errorMessage.Text = "";
                errorMessage.Visible = false;
                okButton.Enabled = true;
            }
            else
            {
                errorMessage.Text = error;
                errorMessage.Visible = true;
                okButton.Enabled = false;
            }
        }

        private void LodInput_ValueChanged(object sender, EventArgs e)
        {
            lodValue.Text = lodInput.Value.ToString();
        }

        void OkButton_Click(object sender, EventArgs e)
        {
            // Setting DialogResult to OK is what makes ShowDialog report success to Execute.
            DialogResult = DialogResult.OK;
            Close();
        }

        public static bool Execute(ref bool updateScene, ref string sceneName, ref int levelOfDetail, ref bool includeSun)
        {
            // The object initializer sets these after the constructor. This fires TextChanged and
            // ValueChanged with the caller's values; an empty name raises no TextChanged, so the
            // name is checked once more here.
            using (var dialog = new ExportToAppDialog
            {
                exportTypeInput = { SelectedIndex = updateScene ? 1 : 0 },
                sceneNameInput = { Text = sceneName },
                lodInput = { Value = levelOfDetail },
                includeSunInput = { Checked = includeSun }
            })
            {
                dialog.SceneNameInput_TextChanged(dialog.sceneNameInput, EventArgs.Empty);
                // Any way of closing other than OK skips the copy-back, so the ref parameters keep
                // the caller's values.
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // SelectedIndex 1 ("Update an existing scene") sets updateScene to true; index
                    // 0 sets it to false.
                    updateScene = dialog.exportTypeInput.SelectedIndex == 1;
                    sceneName = dialog.sceneNameInput.Text;
                    levelOfDetail = dialog.lodInput.Value;
                    includeSun = dialog.includeSunInput.Checked;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scales the form from a 96 DPI design base; AutoSize lets the form grow when scaled
        /// controls need more room.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // ExportToAppDialog
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            Name = "ExportToAppDialog";
            ResumeLayout(false);
        }
    }
}
