/*
 * Shows the summary of a scene export in a window: a tree of conversion warnings and statistics,
 * then the state of a file transfer. FillFromContext fills the tree once conversion is done. A
 * cloud transfer runs CloudTransferStart, then any number of CloudTransferProgress calls, then
 * CloudTransferFinish or TransferFailed. A local transfer runs LocalTransferStart, then
 * LocalTransferFinish. The close button starts disabled and is enabled only by a finish or failure
 * call, and FormClosing reads it to decide whether to ask for confirmation. Worker threads reach
 * these methods through ActionFromThread.
 */
using Autodesk.Revit.UI;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace ElteRo
{
    /// <summary>
    /// Used both as a running total and as a per-report increment.
    /// </summary>
    public class UploadProgress
    {
        /// <summary>
        /// Number of files, either as a total or as the count finished since the last report.
        /// </summary>
        public int Files { get; set; }
        /// <summary>
        /// Byte count, with the same total-or-increment meaning as Files.
        /// </summary>
        public long Bytes { get; set; }

        public long KBytes
        {
            get
            {
                // Integer division truncates: 1536 bytes shows as 1 KB, and anything under 1024
                // bytes shows as 0.
                return Bytes / 1024;
            }
        }
    }

    public class SummaryWindow : Form
    {
        /// <summary>
        /// Expected totals for the whole upload. Set only by CloudTransferStart and used as the
        /// divisor for the progress percentage.
        /// </summary>
        private UploadProgress toTransfer;
        /// <summary>
        /// Running sum of every progress delta since the last CloudTransferStart.
        /// </summary>
        private UploadProgress transferred;

        /// <summary>
        /// Stays null until CloudTransferFinish receives a non-empty link. The link label only
        /// becomes visible after that, so the click handler never sees null.
        /// </summary>
        private string sceneLink = null;

        private System.ComponentModel.IContainer components = null;
        private ProgressBar progressBar;
        private Label transferLabel;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private ToolTip bytesToolTip;
        private LinkLabel sceneLinkLabel;
        private TreeView treeView;
        private Label mainLabel;
        /// <summary>
        /// Its Enabled state also serves as the flag that the transfer is over, which FormClosing
        /// reads.
        /// </summary>
        public Button closeButton;

        public SummaryWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Adds one child node under the given node for each light property that is present. Null
        /// or empty properties add nothing, and a null light leaves the node unchanged.
        /// </summary>
        internal void AddLightInfo(TreeNode node, JsonLight light)
        {
            if (light == null)
            {
                return;
            }

            // Only three-component colours are listed. Any other length is skipped.
            if (light.color != null && light.color.Length == 3)
            {
                node.Nodes.Add("Color: " + Util.RgbToString(light.color));
            }
            if (light.strength.HasValue)
            {
                node.Nodes.Add(String.Format("Strength: {0}", light.strength.Value));
            }
            if (light.angle.HasValue)
            {
                node.Nodes.Add(String.Format("Angle: {0}", light.angle.Value));
            }
            if (!String.IsNullOrEmpty(light.photometricProfile))
            {
                node.Nodes.Add("Photometric profile: " + light.photometricProfile);
            }
            if (light.size.HasValue)
            {
                node.Nodes.Add(String.Format("Size: {0}", light.size.Value));
            }
            if (!String.IsNullOrEmpty(light.type))
            {
                node.Nodes.Add("Type: " + light.type);
            }
        }

        /// <summary>
        /// Nodes are added to whatever the tree already holds, without clearing it, so a second
        /// call would list everything twice.
        /// </summary>
        internal void FillFromContext(ExportContext context)
        {
            // Must stay paired with EndUpdate below, or the tree stops repainting.
            treeView.BeginUpdate();   // disable redrawing
            var rootNodes = treeView.Nodes;

            // Warning collection stops here. Each warning becomes its own root node, placed before
            // the statistics node.
            var warnings = Logger.StopCollectingWarnings();
            if (warnings != null && warnings.Count > 0)
            {
                mainLabel.Text = String.Format("Scene converted with warnings ({0})", warnings.Count);
                warnings.ForEach((String s) =>
                {
                    rootNodes.Add(s);
                });
            }
            else
            {
                mainLabel.Text = "Scene converted without warnings";
            }

            var statisticsNode = rootNodes.Add("Statistics");
            FillStatistics(context, statisticsNode.Nodes);
            treeView.EndUpdate();
        }

        /// <summary>
        /// Adds four count nodes in a fixed order: triangles, materials, lights, textures. The
        /// texture count is the length of the array that GetTextures returns.
        /// </summary>
        private void FillStatistics(ExportContext context, TreeNodeCollection nodes)
        {
            var materials = context.jsonMaterials;
            var lights = context.lightTypeIdToJson;
            var textures = context.GetTextures();

            nodes.Add(String.Format("Triangles ({0})", context.buffers.TriangleCount));
            nodes.Add(String.Format("Materials ({0})", materials.Count));
            nodes.Add(String.Format("Lights ({0})", lights.Count));
            nodes.Add(String.Format("Textures ({0})", textures.Length));
        }

        /// <summary>
        /// Resets the transferred totals to zero, so each upload starts its count fresh.
        /// </summary>
        public void CloudTransferStart(UploadProgress toTransfer)
        {
            transferLabel.Visible = true;
            progressBar.Visible = true;
            this.toTransfer = toTransfer;
            transferred = new UploadProgress()
            {
                Files = 0,
                Bytes = 0
            };
            UpdateLabel();
        }

        /// <summary>
        /// CloudTransferStart must run first, or both totals are null. If the expected byte total
        /// is zero, the long division throws.
        /// </summary>
        public void CloudTransferProgress(UploadProgress progress)
        {
            // Each report is a delta, so it is added to the running totals rather than replacing
            // them.
            transferred.Bytes += progress.Bytes;
            transferred.Files += progress.Files;
            // Percent of bytes sent: 512 of 2048 bytes gives 25. The multiplication stays in long
            // before the cast to int.
            progressBar.Value = (int)(transferred.Bytes * 100 / toTransfer.Bytes);
            // The bar keeps its default Maximum of 100, so the percentage fits only while
            // transferred bytes do not exceed the expected total. For example, 3000 of 2048 gives
            // 146, and setting Value then throws.
            UpdateLabel();
        }

        /// <summary>
        /// Files are shown as a count. Bytes are shown in the tooltip in truncated KB, for example
        /// 1536 of 4096 bytes as "1 / 4 KB".
        /// </summary>
        private void UpdateLabel()
        {
            transferLabel.Text = String.Format("Uploading files ({0}/{1} finished)",
                                               transferred.Files,
                                               toTransfer.Files);
            bytesToolTip.SetToolTip(progressBar,
                String.Format("{0} / {1} KB", transferred.KBytes, toTransfer.KBytes));
        }

        public void CloudTransferFinish(string sceneLink)
        {
            // The bar is forced to full on finish, whatever the byte totals reached.
            progressBar.Value = progressBar.Maximum;
            transferLabel.Text = "All files uploaded";
            // Re-enabling the button also ends the close confirmation in FormClosing.
            closeButton.Enabled = true;
            if (!String.IsNullOrEmpty(sceneLink))
            {
                // Kept for the click handler, which opens this exact string.
                this.sceneLink = sceneLink;
                sceneLinkLabel.Text = "Import job is now running, you can edit and publish the scene at "
                                  + sceneLink;
                // Only the URL part of the text is clickable. Its start is found by searching the
                // composed text.
                sceneLinkLabel.LinkArea = new LinkArea(sceneLinkLabel.Text.IndexOf(sceneLink), sceneLink.Length);
                sceneLinkLabel.Visible = true;
            }
        }

        /// <summary>
        /// Hides the bar but leaves the link label as it was, and enables closing so no
        /// confirmation is asked.
        /// </summary>
        public void TransferFailed(string errorMessage)
        {
            transferLabel.Text = "Export failed: " + errorMessage;
            transferLabel.Visible = true;
            progressBar.Visible = false;
            closeButton.Enabled = true;
        }

        /// <summary>
        /// A local transfer shows only the label. The progress bar stays hidden.
        /// </summary>
        public void LocalTransferStart()
        {
            transferLabel.Text = "Scene import in progress...";
            transferLabel.Visible = true;
        }

        public void LocalTransferFinish()
        {
            transferLabel.Text = "Scene import finished, you can now open the scene in the Fennorix desktop app";
            // Enabling the button lets the window close without a prompt.
            closeButton.Enabled = true;
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Marshals calls from worker threads onto the UI thread. Invoke blocks the caller until
        /// the action has run.
        /// </summary>
        public void ActionFromThread(Action action)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() =>
                {
                    action();
                }));
            }
            else
            {
                // Already on the UI thread, so the action runs straight away on the caller's
                // stack.
                action();
            }
        }

        private void SummaryWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Other close reasons skip the confirmation entirely.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // A disabled close button means a transfer is still running. It becomes enabled on
                // finish or failure.
                if (!closeButton.Enabled)  // transfer is still in progress
                {
                    var dres = TaskDialog.Show("Transfer in progress",
                                               "Are you sure you want to close this window before export is finished?",
                                               TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);
                    // Only an explicit No keeps the window open. Yes lets the close go ahead.
                    if (dres == TaskDialogResult.No)
                    {
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs only through the link label, which is made visible after sceneLink is set.
        /// </summary>
        private void SceneLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The shell opens the link with the default handler for the URL.
            Process.Start(new ProcessStartInfo(sceneLink)
            {
                UseShellExecute = true
            });
        }

        protected override void Dispose(bool disposing)
        {
            // The container holds the tooltip, so disposing it also releases the tooltip.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the starting state the transfer methods rely on. The close button starts disabled,
        /// and the progress bar, transfer label and link label start hidden. The tree fills the top
        /// of the form, and the transfer controls are anchored to the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SummaryWindow));
            this.closeButton = new Button();
            this.progressBar = new ProgressBar();
            this.transferLabel = new Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.bytesToolTip = new ToolTip(this.components);
            this.sceneLinkLabel = new LinkLabel();
            this.treeView = new TreeView();
            this.mainLabel = new Label();
            this.SuspendLayout();
            //
            // closeButton
            //
            this.closeButton.Anchor = AnchorStyles.Bottom;
            this.closeButton.Enabled = false;
            this.closeButton.Location = new Point(217, 305);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(96, 24);
            this.closeButton.TabIndex = 0;
            this.closeButton.Text = "Close window";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new EventHandler(this.CloseButton_Click);
            //
            // progressBar
            //
            this.progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar.Location = new Point(15, 236);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(500, 32);
            this.progressBar.TabIndex = 1;
            this.bytesToolTip.SetToolTip(this.progressBar, "0/0 KB");
            this.progressBar.Visible = false;
            //
            // transferLabel
            //
            this.transferLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.transferLabel.AutoSize = true;
            this.transferLabel.Location = new Point(12, 212);
            this.transferLabel.Name = "transferLabel";
            this.transferLabel.Size = new Size(85, 13);
            this.transferLabel.TabIndex = 2;
            this.transferLabel.Text = "Uploading files...";
            this.transferLabel.Visible = false;
            //
            // sceneLinkLabel
            //
            this.sceneLinkLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.sceneLinkLabel.AutoSize = true;
            this.sceneLinkLabel.Location = new Point(12, 279);
            this.sceneLinkLabel.Name = "sceneLinkLabel";
            this.sceneLinkLabel.Size = new Size(49, 13);
            this.sceneLinkLabel.TabIndex = 4;
            this.sceneLinkLabel.TabStop = true;
            this.sceneLinkLabel.Text = "linkLabel";
            this.sceneLinkLabel.Visible = false;
            this.sceneLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.SceneLinkLabel_LinkClicked);
            //
            // treeView
            //
            this.treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.treeView.FullRowSelect = true;
            this.treeView.Location = new Point(15, 30);
            this.treeView.Name = "treeView";
            this.treeView.Size = new Size(500, 172);
            this.treeView.TabIndex = 0;
            //
            // mainLabel
            //
            this.mainLabel.AutoSize = true;
            this.mainLabel.Location = new Point(12, 9);
            this.mainLabel.Name = "mainLabel";
            this.mainLabel.Size = new Size(55, 13);
            this.mainLabel.TabIndex = 5;
            this.mainLabel.Text = "mainLabel";
            //
            // SummaryWindow
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(531, 341);
            this.Controls.Add(this.mainLabel);
            this.Controls.Add(this.treeView);
            this.Controls.Add(this.sceneLinkLabel);
            this.Controls.Add(this.transferLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.closeButton);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new Padding(2);
            this.Name = "SummaryWindow";
            this.Text = "Export summary";
            this.FormClosing += new FormClosingEventHandler(this.SummaryWindow_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
