namespace ElteRo
{
	partial class SummaryWindow
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SummaryWindow));
			this.closeButton = new System.Windows.Forms.Button();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.transferLabel = new System.Windows.Forms.Label();
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.bytesToolTip = new System.Windows.Forms.ToolTip(this.components);
			this.sceneLinkLabel = new System.Windows.Forms.LinkLabel();
			this.treeView = new System.Windows.Forms.TreeView();
			this.mainLabel = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// closeButton
			// 
			this.closeButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.closeButton.Enabled = false;
			this.closeButton.Location = new System.Drawing.Point(217, 305);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(96, 24);
			this.closeButton.TabIndex = 0;
			this.closeButton.Text = "Close window";
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.Location = new System.Drawing.Point(15, 236);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(500, 32);
			this.progressBar.TabIndex = 1;
			this.bytesToolTip.SetToolTip(this.progressBar, "0/0 KB");
			this.progressBar.Visible = false;
			// 
			// transferLabel
			// 
			this.transferLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.transferLabel.AutoSize = true;
			this.transferLabel.Location = new System.Drawing.Point(12, 212);
			this.transferLabel.Name = "transferLabel";
			this.transferLabel.Size = new System.Drawing.Size(85, 13);
			this.transferLabel.TabIndex = 2;
			this.transferLabel.Text = "Uploading files...";
			this.transferLabel.Visible = false;
			// 
			// sceneLinkLabel
			// 
			this.sceneLinkLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.sceneLinkLabel.AutoSize = true;
			this.sceneLinkLabel.Location = new System.Drawing.Point(12, 279);
			this.sceneLinkLabel.Name = "sceneLinkLabel";
			this.sceneLinkLabel.Size = new System.Drawing.Size(49, 13);
			this.sceneLinkLabel.TabIndex = 4;
			this.sceneLinkLabel.TabStop = true;
			this.sceneLinkLabel.Text = "linkLabel";
			this.sceneLinkLabel.Visible = false;
			this.sceneLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.SceneLinkLabel_LinkClicked);
			// 
			// treeView
			// 
			this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.treeView.FullRowSelect = true;
			this.treeView.Location = new System.Drawing.Point(15, 30);
			this.treeView.Name = "treeView";
			this.treeView.Size = new System.Drawing.Size(500, 172);
			this.treeView.TabIndex = 0;
			// 
			// mainLabel
			// 
			this.mainLabel.AutoSize = true;
			this.mainLabel.Location = new System.Drawing.Point(12, 9);
			this.mainLabel.Name = "mainLabel";
			this.mainLabel.Size = new System.Drawing.Size(55, 13);
			this.mainLabel.TabIndex = 5;
			this.mainLabel.Text = "mainLabel";
			// 
			// SummaryWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(531, 341);
			this.Controls.Add(this.mainLabel);
			this.Controls.Add(this.treeView);
			this.Controls.Add(this.sceneLinkLabel);
			this.Controls.Add(this.transferLabel);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.closeButton);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(2);
			this.Name = "SummaryWindow";
			this.Text = "Export summary";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SummaryWindow_FormClosing);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		public System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Label transferLabel;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;
		private System.Windows.Forms.ToolTip bytesToolTip;
		private System.Windows.Forms.LinkLabel sceneLinkLabel;
		private System.Windows.Forms.TreeView treeView;
		private System.Windows.Forms.Label mainLabel;
	}
}
