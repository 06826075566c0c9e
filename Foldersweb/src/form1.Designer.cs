namespace Foldersweb;

partial class form1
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
		components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(form1));
		tabThreads = new System.Windows.Forms.TabPage();
		dgThreads = new System.Windows.Forms.DataGridView();
		tabControl = new System.Windows.Forms.TabControl();
		tabPageLog = new System.Windows.Forms.TabPage();
		txtLog = new System.Windows.Forms.TextBox();
		tabPageUpdated = new System.Windows.Forms.TabPage();
		txtUpdated = new System.Windows.Forms.TextBox();
		tabPageSystem = new System.Windows.Forms.TabPage();
		txtSystem = new System.Windows.Forms.TextBox();
		tabPageAbout = new System.Windows.Forms.TabPage();
		lblFulfillment = new System.Windows.Forms.Label();
		lblFoldersWeb = new System.Windows.Forms.Label();
		txtAbout = new System.Windows.Forms.TextBox();
		txtRoot = new System.Windows.Forms.TextBox();
		btnGo = new System.Windows.Forms.Button();
		lblRoot = new System.Windows.Forms.Label();
		txtBaseURL = new System.Windows.Forms.TextBox();
		lblBaseURL = new System.Windows.Forms.Label();
		progressBar = new CustomProgressBar();
		lblProgress = new System.Windows.Forms.Label();
		lblVersion = new System.Windows.Forms.Label();
		cbSite = new System.Windows.Forms.ComboBox();
		lblSite = new System.Windows.Forms.Label();
		menuStrip1 = new System.Windows.Forms.MenuStrip();
		mnuOptions = new System.Windows.Forms.ToolStripMenuItem();
		mnuOptionsClearDatabase = new System.Windows.Forms.ToolStripMenuItem();
		toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
		mnuOptionsClearThreads = new System.Windows.Forms.ToolStripMenuItem();
		mnuCustomFolders = new System.Windows.Forms.ToolStripMenuItem();
		mnuCustomFoldersSet = new System.Windows.Forms.ToolStripMenuItem();
		btnStop = new System.Windows.Forms.Button();
		tabThreads.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)dgThreads).BeginInit();
		tabControl.SuspendLayout();
		tabPageLog.SuspendLayout();
		tabPageUpdated.SuspendLayout();
		tabPageSystem.SuspendLayout();
		tabPageAbout.SuspendLayout();
		menuStrip1.SuspendLayout();
		SuspendLayout();
		// 
		// tabThreads
		// 
		tabThreads.Controls.Add(dgThreads);
		tabThreads.Location = new System.Drawing.Point(4, 24);
		tabThreads.Name = "tabThreads";
		tabThreads.Size = new System.Drawing.Size(970, 636);
		tabThreads.TabIndex = 4;
		tabThreads.Text = "Threads and Tasks (0)";
		tabThreads.UseVisualStyleBackColor = true;
		// 
		// dgThreads
		// 
		dgThreads.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
		dgThreads.Dock = System.Windows.Forms.DockStyle.Fill;
		dgThreads.Location = new System.Drawing.Point(0, 0);
		dgThreads.Name = "dgThreads";
		dgThreads.Size = new System.Drawing.Size(970, 636);
		dgThreads.TabIndex = 0;
		// 
		// tabControl
		// 
		tabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
		tabControl.Controls.Add(tabPageLog);
		tabControl.Controls.Add(tabPageUpdated);
		tabControl.Controls.Add(tabPageSystem);
		tabControl.Controls.Add(tabPageAbout);
		tabControl.Controls.Add(tabThreads);
		tabControl.Location = new System.Drawing.Point(4, 84);
		tabControl.Name = "tabControl";
		tabControl.SelectedIndex = 0;
		tabControl.Size = new System.Drawing.Size(978, 664);
		tabControl.TabIndex = 5;
		// 
		// tabPageLog
		// 
		tabPageLog.Controls.Add(txtLog);
		tabPageLog.Location = new System.Drawing.Point(4, 24);
		tabPageLog.Name = "tabPageLog";
		tabPageLog.Padding = new System.Windows.Forms.Padding(3);
		tabPageLog.Size = new System.Drawing.Size(970, 636);
		tabPageLog.TabIndex = 3;
		tabPageLog.Text = "Log";
		tabPageLog.UseVisualStyleBackColor = true;
		// 
		// txtLog
		// 
		txtLog.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
		txtLog.BackColor = System.Drawing.SystemColors.Window;
		txtLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
		txtLog.Location = new System.Drawing.Point(0, 0);
		txtLog.Multiline = true;
		txtLog.Name = "txtLog";
		txtLog.ReadOnly = true;
		txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
		txtLog.Size = new System.Drawing.Size(970, 636);
		txtLog.TabIndex = 2;
		txtLog.WordWrap = false;
		// 
		// tabPageUpdated
		// 
		tabPageUpdated.Controls.Add(txtUpdated);
		tabPageUpdated.Location = new System.Drawing.Point(4, 24);
		tabPageUpdated.Name = "tabPageUpdated";
		tabPageUpdated.Padding = new System.Windows.Forms.Padding(3);
		tabPageUpdated.Size = new System.Drawing.Size(970, 636);
		tabPageUpdated.TabIndex = 2;
		tabPageUpdated.Text = "Files and Folders Updated (0)";
		tabPageUpdated.UseVisualStyleBackColor = true;
		// 
		// txtUpdated
		// 
		txtUpdated.Dock = System.Windows.Forms.DockStyle.Fill;
		txtUpdated.Location = new System.Drawing.Point(3, 3);
		txtUpdated.Multiline = true;
		txtUpdated.Name = "txtUpdated";
		txtUpdated.ReadOnly = true;
		txtUpdated.ScrollBars = System.Windows.Forms.ScrollBars.Both;
		txtUpdated.Size = new System.Drawing.Size(964, 630);
		txtUpdated.TabIndex = 0;
		txtUpdated.WordWrap = false;
		// 
		// tabPageSystem
		// 
		tabPageSystem.Controls.Add(txtSystem);
		tabPageSystem.Location = new System.Drawing.Point(4, 24);
		tabPageSystem.Name = "tabPageSystem";
		tabPageSystem.Padding = new System.Windows.Forms.Padding(3);
		tabPageSystem.Size = new System.Drawing.Size(970, 636);
		tabPageSystem.TabIndex = 0;
		tabPageSystem.Text = "System";
		tabPageSystem.UseVisualStyleBackColor = true;
		// 
		// txtSystem
		// 
		txtSystem.Dock = System.Windows.Forms.DockStyle.Fill;
		txtSystem.Location = new System.Drawing.Point(3, 3);
		txtSystem.Multiline = true;
		txtSystem.Name = "txtSystem";
		txtSystem.ReadOnly = true;
		txtSystem.ScrollBars = System.Windows.Forms.ScrollBars.Both;
		txtSystem.Size = new System.Drawing.Size(964, 630);
		txtSystem.TabIndex = 2;
		txtSystem.WordWrap = false;
		// 
		// tabPageAbout
		// 
		tabPageAbout.Controls.Add(lblFulfillment);
		tabPageAbout.Controls.Add(lblFoldersWeb);
		tabPageAbout.Controls.Add(txtAbout);
		tabPageAbout.Location = new System.Drawing.Point(4, 24);
		tabPageAbout.Name = "tabPageAbout";
		tabPageAbout.Padding = new System.Windows.Forms.Padding(3);
		tabPageAbout.Size = new System.Drawing.Size(970, 636);
		tabPageAbout.TabIndex = 1;
		tabPageAbout.Text = "About";
		tabPageAbout.UseVisualStyleBackColor = true;
		// 
		// lblFulfillment
		// 
		lblFulfillment.AutoSize = true;
		lblFulfillment.Cursor = System.Windows.Forms.Cursors.Hand;
		lblFulfillment.ForeColor = System.Drawing.Color.Blue;
		lblFulfillment.Location = new System.Drawing.Point(3, 137);
		lblFulfillment.Name = "lblFulfillment";
		lblFulfillment.Size = new System.Drawing.Size(181, 15);
		lblFulfillment.TabIndex = 3;
		lblFulfillment.Text = "https://www.vendor-home.example";
		lblFulfillment.Click += lblFulfillment_Click;
		// 
		// lblFoldersWeb
		// 
		lblFoldersWeb.AutoSize = true;
		lblFoldersWeb.Cursor = System.Windows.Forms.Cursors.Hand;
		lblFoldersWeb.ForeColor = System.Drawing.Color.Blue;
		lblFoldersWeb.Location = new System.Drawing.Point(3, 161);
		lblFoldersWeb.Name = "lblFoldersWeb";
		lblFoldersWeb.Size = new System.Drawing.Size(155, 15);
		lblFoldersWeb.TabIndex = 2;
		lblFoldersWeb.Text = "https://www.product-home.example";
		lblFoldersWeb.Click += lblFoldersWeb_Click;
		// 
		// txtAbout
		// 
		txtAbout.Dock = System.Windows.Forms.DockStyle.Fill;
		txtAbout.Location = new System.Drawing.Point(3, 3);
		txtAbout.Multiline = true;
		txtAbout.Name = "txtAbout";
		txtAbout.ReadOnly = true;
		txtAbout.ScrollBars = System.Windows.Forms.ScrollBars.Both;
		txtAbout.Size = new System.Drawing.Size(964, 630);
		txtAbout.TabIndex = 0;
		txtAbout.Text = resources.GetString("txtAbout.Text");
		// 
		// txtRoot
		// 
		txtRoot.Location = new System.Drawing.Point(129, 28);
		txtRoot.Name = "txtRoot";
		txtRoot.Size = new System.Drawing.Size(359, 23);
		txtRoot.TabIndex = 0;
		txtRoot.TextChanged += txtRoot_TextChanged;
		txtRoot.Leave += txtRoot_Leave;
		// 
		// btnGo
		// 
		btnGo.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
		btnGo.Location = new System.Drawing.Point(838, 32);
		btnGo.Name = "btnGo";
		btnGo.Size = new System.Drawing.Size(67, 25);
		btnGo.TabIndex = 10;
		btnGo.Text = "Start";
		btnGo.UseVisualStyleBackColor = true;
		btnGo.Click += btnGo_Click;
		// 
		// lblRoot
		// 
		lblRoot.AutoSize = true;
		lblRoot.Location = new System.Drawing.Point(37, 31);
		lblRoot.Name = "lblRoot";
		lblRoot.Size = new System.Drawing.Size(85, 15);
		lblRoot.TabIndex = 5;
		lblRoot.Text = "Starting Path:";
		// 
		// txtBaseURL
		// 
		txtBaseURL.Location = new System.Drawing.Point(129, 57);
		txtBaseURL.Name = "txtBaseURL";
		txtBaseURL.Size = new System.Drawing.Size(359, 23);
		txtBaseURL.TabIndex = 3;
		txtBaseURL.Leave += txtBaseURL_Leave;
		// 
		// lblBaseURL
		// 
		lblBaseURL.AutoSize = true;
		lblBaseURL.Location = new System.Drawing.Point(13, 60);
		lblBaseURL.Name = "lblBaseURL";
		lblBaseURL.Size = new System.Drawing.Size(109, 15);
		lblBaseURL.TabIndex = 2;
		lblBaseURL.Text = "Web Site Base URL:";
		// 
		// progressBar
		// 
		progressBar.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
		progressBar.Location = new System.Drawing.Point(4, 754);
		progressBar.Name = "progressBar";
		progressBar.Size = new System.Drawing.Size(978, 23);
		progressBar.TabIndex = 20;
		progressBar.Visible = false;
		// 
		// lblProgress
		// 
		lblProgress.Anchor = (System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right);
		lblProgress.Location = new System.Drawing.Point(12, 779);
		lblProgress.Name = "lblProgress";
		lblProgress.Size = new System.Drawing.Size(970, 16);
		lblProgress.TabIndex = 21;
		lblProgress.Text = "Progress Text";
		lblProgress.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		lblProgress.Visible = false;
		// 
		// lblVersion
		// 
		lblVersion.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
		lblVersion.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
		lblVersion.ForeColor = System.Drawing.Color.Red;
		lblVersion.Location = new System.Drawing.Point(727, 60);
		lblVersion.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
		lblVersion.Name = "lblVersion";
		lblVersion.Size = new System.Drawing.Size(250, 18);
		lblVersion.TabIndex = 8;
		lblVersion.Text = "2.4.2";
		lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
		// 
		// cbSite
		// 
		cbSite.FormattingEnabled = true;
		cbSite.Location = new System.Drawing.Point(129, 3);
		cbSite.Name = "cbSite";
		cbSite.Size = new System.Drawing.Size(359, 23);
		cbSite.TabIndex = 11;
		cbSite.SelectedValueChanged += cbSite_SelectedValueChanged;
		// 
		// lblSite
		// 
		lblSite.AutoSize = true;
		lblSite.Location = new System.Drawing.Point(83, 6);
		lblSite.Name = "lblSite";
		lblSite.Size = new System.Drawing.Size(39, 15);
		lblSite.TabIndex = 12;
		lblSite.Text = "Site Preset:";
		// 
		// menuStrip1
		// 
		menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { mnuOptions, mnuCustomFolders });
		menuStrip1.Location = new System.Drawing.Point(0, 0);
		menuStrip1.Name = "menuStrip1";
		menuStrip1.Size = new System.Drawing.Size(984, 24);
		menuStrip1.TabIndex = 13;
		menuStrip1.Text = "menuStrip1";
		// 
		// mnuOptions
		// 
		mnuOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { mnuOptionsClearDatabase, toolStripMenuItem1, mnuOptionsClearThreads });
		mnuOptions.Name = "mnuOptions";
		mnuOptions.Size = new System.Drawing.Size(61, 20);
		mnuOptions.Text = "Reset...";
		// 
		// mnuOptionsClearDatabase
		// 
		mnuOptionsClearDatabase.Name = "mnuOptionsClearDatabase";
		mnuOptionsClearDatabase.Size = new System.Drawing.Size(177, 22);
		mnuOptionsClearDatabase.Text = "Reset Database...";
		mnuOptionsClearDatabase.Click += mnuOptionsClearDatabase_Click;
		// 
		// toolStripMenuItem1
		// 
		toolStripMenuItem1.Name = "toolStripMenuItem1";
		toolStripMenuItem1.Size = new System.Drawing.Size(174, 6);
		// 
		// mnuOptionsClearThreads
		// 
		mnuOptionsClearThreads.Name = "mnuOptionsClearThreads";
		mnuOptionsClearThreads.Size = new System.Drawing.Size(177, 22);
		mnuOptionsClearThreads.Text = "Kill Threads...";
		mnuOptionsClearThreads.Click += mnuOptionsClearThreads_Click;
		// 
		// mnuCustomFolders
		// 
		mnuCustomFolders.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { mnuCustomFoldersSet });
		mnuCustomFolders.Name = "mnuCustomFolders";
		mnuCustomFolders.Size = new System.Drawing.Size(90, 20);
		mnuCustomFolders.Text = "Custom Files";
		// 
		// mnuCustomFoldersSet
		// 
		mnuCustomFoldersSet.Name = "mnuCustomFoldersSet";
		mnuCustomFoldersSet.Size = new System.Drawing.Size(111, 22);
		mnuCustomFoldersSet.Text = "Set...";
		mnuCustomFoldersSet.Click += mnuCustomFoldersSet_Click;
		// 
		// btnStop
		// 
		btnStop.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
		btnStop.Enabled = false;
		btnStop.Location = new System.Drawing.Point(911, 32);
		btnStop.Name = "btnStop";
		btnStop.Size = new System.Drawing.Size(67, 25);
		btnStop.TabIndex = 14;
		btnStop.Text = "Stop";
		btnStop.UseVisualStyleBackColor = true;
		btnStop.Click += btnStop_Click;
		// 
		// form1
		// 
		AcceptButton = btnGo;
		AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
		AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		ClientSize = new System.Drawing.Size(984, 802);
		Controls.Add(btnStop);
		Controls.Add(menuStrip1);
		Controls.Add(lblSite);
		Controls.Add(cbSite);
		Controls.Add(lblVersion);
		Controls.Add(lblProgress);
		Controls.Add(progressBar);
		Controls.Add(txtRoot);
		Controls.Add(btnGo);
		Controls.Add(lblRoot);
		Controls.Add(txtBaseURL);
		Controls.Add(lblBaseURL);
		Controls.Add(tabControl);
		Icon = ((System.Drawing.Icon)resources.GetObject("$this.Icon"));
		FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		MainMenuStrip = menuStrip1;
		MaximizeBox = false;
		MinimumSize = new System.Drawing.Size(1000, 300);
		Name = "form1";
		StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = "Folder's Web (Create Website From Folders)";
		FormClosed += form1_FormClosed;
		Load += form1_Load;
		tabThreads.ResumeLayout(false);
		((System.ComponentModel.ISupportInitialize)dgThreads).EndInit();
		tabControl.ResumeLayout(false);
		tabPageLog.ResumeLayout(false);
		tabPageLog.PerformLayout();
		tabPageUpdated.ResumeLayout(false);
		tabPageUpdated.PerformLayout();
		tabPageSystem.ResumeLayout(false);
		tabPageSystem.PerformLayout();
		tabPageAbout.ResumeLayout(false);
		tabPageAbout.PerformLayout();
		menuStrip1.ResumeLayout(false);
		menuStrip1.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}

	#endregion

	private System.Windows.Forms.TextBox txtRoot;
	private System.Windows.Forms.Button btnGo;
	private System.Windows.Forms.Label lblRoot;
	private System.Windows.Forms.TextBox txtLog;
	private System.Windows.Forms.Label lblBaseURL;
	private System.Windows.Forms.TextBox txtBaseURL;
	private System.Windows.Forms.Label lblFoldersWeb;
	private System.Windows.Forms.Label lblFulfillment;
	private System.Windows.Forms.TabControl tabControl;
	private System.Windows.Forms.TabPage tabPageLog;
	private System.Windows.Forms.TabPage tabPageUpdated;
	private CustomProgressBar progressBar;
	private System.Windows.Forms.TextBox txtUpdated;
	private System.Windows.Forms.Label lblProgress;
	private System.Windows.Forms.TabPage tabPageAbout;
	private System.Windows.Forms.TextBox txtAbout;
	private System.Windows.Forms.TabPage tabPageSystem;
	private System.Windows.Forms.TextBox txtSystem;
	private System.Windows.Forms.Label lblVersion;
	private System.Windows.Forms.ComboBox cbSite;
	private System.Windows.Forms.Label lblSite;
	private System.Windows.Forms.MenuStrip menuStrip1;
	private System.Windows.Forms.ToolStripMenuItem mnuOptions;
	private System.Windows.Forms.ToolStripMenuItem mnuOptionsClearDatabase;
	private System.Windows.Forms.ToolStripMenuItem mnuCustomFolders;
	private System.Windows.Forms.ToolStripMenuItem mnuCustomFoldersSet;
	private System.Windows.Forms.Button btnStop;
	private System.Windows.Forms.TabPage tabThreads;
	private System.Windows.Forms.DataGridView dgThreads;
	private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
	private System.Windows.Forms.ToolStripMenuItem mnuOptionsClearThreads;
}
