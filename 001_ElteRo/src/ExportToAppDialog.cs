/*
 * Builds a fixed-size modal form in code for choosing whether to create or update a scene, its
 * name, a level of detail from 0 to 15 and whether to include the sun. Rows are stacked top to
 * bottom by advancing a running Y position, each with a label on the left. Execute seeds the
 * controls from its ref arguments and writes them back only when OK is pressed. The scene name
 * check keeps OK disabled while the name is invalid.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElteRo
{
	class ExportToAppDialog : Form
	{
		/// <summary>
		/// Layout is in pixels at 96 DPI. Inputs start at 100 + 12 = 112, and the client width is
		/// 100 + 2 * 12 + 200 = 324, which leaves one margin on each side.
		/// </summary>
		private const int
			margin = 12,
			labelWidth = 100,
			inputLocationX = labelWidth + margin,
			inputWidth = 200,
			lodValueWidth = 24,
			buttonsLocationX = inputLocationX,
			buttonWidth = 94,
			buttonHeight = 24,
			clientWidth = labelWidth + 2 * margin + inputWidth,
			sceneNameMaxLength = 50;

		private readonly ComboBox exportTypeInput;
		private readonly TextBox sceneNameInput;
		private readonly TrackBar lodInput;
		private readonly Label lodValue;
		private readonly CheckBox includeSunInput;
		private readonly Label errorMessage;
		private readonly Button okButton;

		private ExportToAppDialog()
		{
			Icon = Env.FennorixIcon;
			Text = "Export to Fennorix";
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MinimizeBox = MaximizeBox = HelpButton = false;
			ShowInTaskbar = false;
			TopMost = true;

			// Each row below places its control at locationY and then advances by the control's
			// height plus one margin. The final value becomes the client height.
			int locationY = margin;

			exportTypeInput = new ComboBox()
			{
				Location = new Point(inputLocationX, locationY),
				Width = inputWidth,
				DropDownStyle = ComboBoxStyle.DropDownList,
			};
			exportTypeInput.Items.Add("Create a new scene");
			exportTypeInput.Items.Add("Update an existing scene");
			exportTypeInput.SelectedIndex = 0;
			Controls.Add(exportTypeInput);
			AddInputLabel("Export Type", locationY, exportTypeInput.Height);
			locationY += exportTypeInput.Height + margin;

			sceneNameInput = new TextBox()
			{
				Location = new Point(inputLocationX, locationY),
				Width = inputWidth,
				MaxLength = sceneNameMaxLength,
			};
			sceneNameInput.TextChanged += SceneNameInput_TextChanged;
			Controls.Add(sceneNameInput);
			AddInputLabel("Scene Name", locationY, sceneNameInput.Height);
			locationY += sceneNameInput.Height + margin;

			lodInput = new TrackBar()
			{
				Location = new Point(inputLocationX, locationY),
				Width = inputWidth - lodValueWidth,
				TickStyle = TickStyle.BottomRight,
				Minimum = 0,
				Maximum = 15,
				SmallChange = 1,
				LargeChange = 1,
				Value = 0
			};
			lodInput.ValueChanged += LodInput_ValueChanged;
			Controls.Add(lodInput);
			// Shows the current slider value to the right of the slider, which is 200 - 24 = 176
			// pixels wide, so the label sits at x = 112 + 176 = 288.
			lodValue = new Label()
			{
				Location = new Point(inputLocationX + lodInput.Width, locationY),
				Size = new Size(lodValueWidth, lodInput.Height),
				TextAlign = ContentAlignment.MiddleRight,
				Text = lodInput.Value.ToString(),
			};
			Controls.Add(lodValue);
			AddInputLabel("Level of Detail", locationY, lodInput.Height);
			locationY += lodInput.Height + margin;

			includeSunInput = new CheckBox()
			{
				Location = new Point(inputLocationX, locationY),
			};
			Controls.Add(includeSunInput);
			AddInputLabel("Include Sun", locationY, includeSunInput.Height);
			locationY += includeSunInput.Height + margin;

			// Spans from the left margin under both the label and input columns, 100 + 200 pixels
			// wide. It is hidden while the name is valid.
			errorMessage = new Label()
			{
				Location = new Point(margin, locationY),
				Width = labelWidth + inputWidth,
				TextAlign = ContentAlignment.BottomLeft,
				ForeColor = Color.Red,
			};
			Controls.Add(errorMessage);
			locationY += errorMessage.Height + margin;

			okButton = new Button()
			{
				Location = new Point(buttonsLocationX, locationY),
				Size = new Size(buttonWidth, buttonHeight),
				Text = "OK",
			};
			okButton.Click += OkButton_Click;
			Controls.Add(okButton);
			AcceptButton = okButton;

			Button cancelButton = new Button()
			{
				Location = new Point(buttonsLocationX + buttonWidth + margin, locationY),
				Size = new Size(buttonWidth, buttonHeight),
				Text = "Cancel",
			};
			Controls.Add(cancelButton);
			CancelButton = cancelButton;
			locationY += buttonHeight + margin;

			ClientSize = new Size(clientWidth, locationY);
			InitializeComponent();
		}

		private void AddInputLabel(string text, int locationY, int inputHeight)
		{
			Controls.Add(new Label()
			{
				Text = text,
				Location = new Point(margin, locationY),
				Size = new Size(labelWidth, inputHeight),
				TextAlign = ContentAlignment.MiddleLeft,
			});
		}

		/// <summary>
		/// A name is valid only when it is non-empty and left unchanged by Sanitize.SaneSceneName.
		/// An invalid name shows the reason and disables OK.
		/// </summary>
		private void SceneNameInput_TextChanged(object sender, EventArgs e)
		{
			string error = null;
			if (sceneNameInput.Text.Length == 0)
			{
				error = "Empty scene name";
			}
			else if (Sanitize.SaneSceneName(sceneNameInput.Text) != sceneNameInput.Text)
			{
				error = "Scene name may contain only lower case letters, digits and underscore optionally separated with dash";
			}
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

		/// <summary>
		/// Cancel needs no handler: as CancelButton it closes the form with DialogResult.Cancel,
		/// and so does Escape.
		/// </summary>
		private void OkButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Returns false on Cancel or when the window is closed, leaving the ref arguments
		/// unchanged. Index 1 of the export type list means update. Assigning lodInput.Value throws
		/// if levelOfDetail is outside 0 to 15.
		/// </summary>
		public static bool Execute(ref bool updateScene, ref string sceneName, ref int levelOfDetail, ref bool includeSun)
		{
			using (ExportToAppDialog dialog = new ExportToAppDialog())
			{
				dialog.exportTypeInput.SelectedIndex = updateScene ? 1 : 0;
				// Setting a changed text raises TextChanged; an empty name does not, so the
				// handler is called as well and an empty default name disables OK straight away.
				dialog.sceneNameInput.Text = sceneName;
				dialog.SceneNameInput_TextChanged(dialog.sceneNameInput, EventArgs.Empty);
				dialog.lodInput.Value = levelOfDetail;
				dialog.includeSunInput.Checked = includeSun;
				if (dialog.ShowDialog() == DialogResult.OK)
				{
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
		/// DPI autoscaling against a 96 DPI base scales the pixel layout above on higher-DPI
		/// screens.
		/// </summary>
		private void InitializeComponent()
		{
			SuspendLayout();
			AutoScaleDimensions = new SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			AutoSize = true;
			Name = "ExportToAppDialog";
			ResumeLayout(false);
		}
	}
}
