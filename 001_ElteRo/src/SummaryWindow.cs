/*
 * Export summary form: FillFromContext first lists the collected warnings and the statistics in
 * the tree, then either the cloud calls (CloudTransferStart, any number of CloudTransferProgress,
 * then CloudTransferFinish or TransferFailed) or the local pair LocalTransferStart and
 * LocalTransferFinish report progress. The close button stays disabled until a finish or failure
 * call enables it, and while it is disabled a user close asks for confirmation. Worker threads
 * route these calls through ActionFromThread.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.UI;

namespace ElteRo
{
	public partial class SummaryWindow : Form
	{
		/// <summary>
		/// Totals set by CloudTransferStart; CloudTransferProgress must not run before it, since
		/// both fields stay null until then.
		/// </summary>
		UploadProgress toTransfer;
		UploadProgress transferred;
		private string sceneLink;

		public SummaryWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Adds a child node only for each property that is set; a color is shown only when it has
		/// exactly three components.
		/// </summary>
		internal void AddLightInfo(TreeNode node, JsonLight light)
		{
			if (light == null)
				return;

			if (light.color != null && light.color.Length == 3)
				node.Nodes.Add("Color: " + Util.RgbToString(light.color));
			if (light.strength != null)
				node.Nodes.Add($"Strength: {light.strength.Value}");
			if (light.angle != null)
				node.Nodes.Add($"Angle: {light.angle.Value}");
			if (!string.IsNullOrEmpty(light.photometricProfile))
				node.Nodes.Add("Photometric profile: "+light.photometricProfile);
			if (light.size != null)
				node.Nodes.Add($"Size: {light.size.Value}");
			if (!string.IsNullOrEmpty(light.type))
				node.Nodes.Add("Type: "+light.type);
		}

		/// <summary>
		/// Initializes export summary window based on the given exporting context 
		/// </summary>
		internal void FillFromContext(ExportContext context)
		{
			// Redraw is suspended while nodes are added and resumed by EndUpdate below.
			treeView.BeginUpdate();
			var nodes = treeView.Nodes;
			// Each warning becomes a top-level node placed before the Statistics node.
			var warnings = Logger.StopCollectingWarnings();
			if(warnings != null && warnings.Count > 0)
			{
				mainLabel.Text = $"Scene converted with warnings ({warnings.Count})";
				warnings.ForEach(s => nodes.Add(s));
			}
			else
			{
				mainLabel.Text = "Scene converted without warnings";
			}
			var statistics = nodes.Add("Statistics");
			FillStatistics(context, statistics.Nodes);
			treeView.EndUpdate();
		}

		/// <summary>
		/// Appends statistics to the summary window based on the given exporting context
		/// </summary>
		private void FillStatistics(ExportContext context, TreeNodeCollection nodes)
		{
			var materials = context.jsonMaterials;
			var lights = context.lightTypeIdToJson;
			var textures = context.GetTextures();
			nodes.Add($"Triangles ({context.buffers.TriangleCount})");
			nodes.Add($"Materials ({materials.Count})");
			nodes.Add($"Lights ({lights.Count})");
			nodes.Add($"Textures ({textures.Length})");
		}

		public void CloudTransferStart(UploadProgress toTransfer)
		{
			transferLabel.Visible = true;
			progressBar.Visible = true;
			this.toTransfer = toTransfer;
			// The running sum restarts at zero for each transfer.
			transferred = new UploadProgress { Files = 0, Bytes = 0L };
			UpdateLabel();
		}

		public void CloudTransferProgress(UploadProgress progress)
		{
			transferred.Bytes += progress.Bytes;
			transferred.Files += progress.Files;
			// The product is taken in long before dividing, so the default 0–100 bar gets a
			// percentage: 512 of 2048 bytes gives 51200 / 2048 = 25. toTransfer.Bytes must be
			// nonzero.
			progressBar.Value = (int)(transferred.Bytes * 100L / toTransfer.Bytes);
			UpdateLabel();
		}

		private void UpdateLabel()
		{
			transferLabel.Text = $"Uploading files ({transferred.Files}/{toTransfer.Files} finished)";
			// KBytes truncates, so the tooltip can show 0 KB for small files.
			bytesToolTip.SetToolTip(progressBar, $"{transferred.KBytes} / {toTransfer.KBytes} KB");
		}

		public void CloudTransferFinish(string sceneLink)
		{
			// Fills the bar even if the reported byte counts fall short of the total.
			progressBar.Value = progressBar.Maximum;
			transferLabel.Text = "All files uploaded";
			closeButton.Enabled = true;
			if(!string.IsNullOrEmpty(sceneLink))
			{
				this.sceneLink = sceneLink;
				sceneLinkLabel.Text = "Import job is now running, you can edit and publish the scene at " + sceneLink;
				// The link covers only the URL: IndexOf finds where it starts in the text and its
				// length ends it.
				sceneLinkLabel.LinkArea = new LinkArea(sceneLinkLabel.Text.IndexOf(sceneLink), sceneLink.Length);
				sceneLinkLabel.Visible = true;
			}
		}

		public void TransferFailed(string errorMessage)
		{
			transferLabel.Text = "Export failed: " + errorMessage;
			transferLabel.Visible = true;
			progressBar.Visible = false;
			closeButton.Enabled = true;
		}

		public void LocalTransferStart()
		{
			transferLabel.Text = "Scene import in progress...";
			transferLabel.Visible = true;
		}

		public void LocalTransferFinish()
		{
			transferLabel.Text = "Scene import finished, you can now open the scene in the Fennorix desktop app";
			closeButton.Enabled = true;
		}

		private void CloseButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Invoke blocks the calling thread until the action has run on the UI thread.
		/// </summary>
		public void ActionFromThread(Action action)
		{
			if (InvokeRequired)
				Invoke(new MethodInvoker(() => { action(); }));
			else
				action();
		}

		private void SummaryWindow_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Only a user close while the close button is still disabled prompts; answering No
			// cancels the close.
			if (e.CloseReason == CloseReason.UserClosing && !closeButton.Enabled)
				if (TaskDialog.Show("Transfer in progress", "Are you sure you want to close this window before export is finished?", TaskDialogCommonButtons.No | TaskDialogCommonButtons.Yes) == TaskDialogResult.No)
					e.Cancel = true;
		}

		private void SceneLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Shell execution opens the link with its default handler.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sceneLink) { UseShellExecute = true });
		}
	}
}
