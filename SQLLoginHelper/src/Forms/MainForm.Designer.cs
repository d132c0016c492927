namespace SQLLoginHelper.Forms
{
    partial class MainForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.ucConsole = new SQLLoginHelper.Controls.ConsoleField();
            this.ssStatusBar = new System.Windows.Forms.StatusStrip();
            this.lblStatusImage = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblState = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblFetchingTime = new System.Windows.Forms.ToolStripStatusLabel();
            this.lblXEventStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.connectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeConnectionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.printReportAgainToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveReportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.clearConsoleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.analysisToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.troubleshooterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.monitorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutProgramToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.clearConsoleWindowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bwFetchAuthInfo = new System.ComponentModel.BackgroundWorker();
            this.tmrFetchingTime = new System.Windows.Forms.Timer(this.components);
            this.bwPrepareXEventSession = new System.ComponentModel.BackgroundWorker();
            this.saveReportDialog = new System.Windows.Forms.SaveFileDialog();
            this.msMainMenu = new System.Windows.Forms.MenuStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.bwRunMonitor = new System.ComponentModel.BackgroundWorker();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.tsbConnect = new System.Windows.Forms.ToolStripButton();
            this.tsbCloseConnection = new System.Windows.Forms.ToolStripButton();
            this.tsbSaveReport = new System.Windows.Forms.ToolStripButton();
            this.tsbTroubleshooter = new System.Windows.Forms.ToolStripButton();
            this.tsbMonitor = new System.Windows.Forms.ToolStripButton();
            this.ssStatusBar.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.msMainMenu.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // ucConsole
            // 
            this.ucConsole.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ucConsole.ContextMenuStrip = this.contextMenuStrip1;
            this.ucConsole.ErrorColor = System.Drawing.Color.Red;
            this.ucConsole.ForegroundColor = System.Drawing.SystemColors.WindowText;
            this.ucConsole.GreetingColor = System.Drawing.Color.Purple;
            this.ucConsole.InfoColor = System.Drawing.Color.Green;
            this.ucConsole.Location = new System.Drawing.Point(0, 52);
            this.ucConsole.Name = "ucConsole";
            this.ucConsole.Size = new System.Drawing.Size(574, 376);
            this.ucConsole.TabIndex = 0;
            // 
            // ssStatusBar
            // 
            this.ssStatusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.lblStatusImage,
            this.lblState,
            this.lblFetchingTime,
            this.lblXEventStatus});
            this.ssStatusBar.Location = new System.Drawing.Point(0, 431);
            this.ssStatusBar.Name = "ssStatusBar";
            this.ssStatusBar.Size = new System.Drawing.Size(574, 22);
            this.ssStatusBar.TabIndex = 1;
            this.ssStatusBar.Text = "statusStrip1";
            // 
            // lblStatusImage
            // 
            this.lblStatusImage.Name = "lblStatusImage";
            this.lblStatusImage.Size = new System.Drawing.Size(75, 17);
            this.lblStatusImage.Text = "Status image";
            // 
            // lblState
            // 
            this.lblState.Name = "lblState";
            this.lblState.Size = new System.Drawing.Size(33, 17);
            this.lblState.Text = "State";
            // 
            // lblFetchingTime
            // 
            this.lblFetchingTime.Name = "lblFetchingTime";
            this.lblFetchingTime.Size = new System.Drawing.Size(136, 17);
            this.lblFetchingTime.Text = "Execution Time: 00:00:00";
            // 
            // lblXEventStatus
            // 
            this.lblXEventStatus.Name = "lblXEventStatus";
            this.lblXEventStatus.Size = new System.Drawing.Size(81, 17);
            this.lblXEventStatus.Text = "XEvent Status:";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.connectToolStripMenuItem,
            this.reconnectToolStripMenuItem,
            this.closeConnectionToolStripMenuItem,
            this.toolStripMenuItem2,
            this.printReportAgainToolStripMenuItem,
            this.saveReportToolStripMenuItem,
            this.clearConsoleToolStripMenuItem,
            this.toolStripMenuItem1,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // connectToolStripMenuItem
            // 
            this.connectToolStripMenuItem.Name = "connectToolStripMenuItem";
            this.connectToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N)));
            this.connectToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.connectToolStripMenuItem.Text = "Connect";
            // 
            // reconnectToolStripMenuItem
            // 
            this.reconnectToolStripMenuItem.Name = "reconnectToolStripMenuItem";
            this.reconnectToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.R)));
            this.reconnectToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.reconnectToolStripMenuItem.Text = "Reconnect";
            // 
            // closeConnectionToolStripMenuItem
            // 
            this.closeConnectionToolStripMenuItem.Name = "closeConnectionToolStripMenuItem";
            this.closeConnectionToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)(((System.Windows.Forms.Keys.C | System.Windows.Forms.Keys.Control) 
            | System.Windows.Forms.Keys.Alt)));
            this.closeConnectionToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.closeConnectionToolStripMenuItem.Text = "Close Connection";
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(230, 6);
            // 
            // printReportAgainToolStripMenuItem
            // 
            this.printReportAgainToolStripMenuItem.Name = "printReportAgainToolStripMenuItem";
            this.printReportAgainToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.printReportAgainToolStripMenuItem.Text = "Print Report Again";
            // 
            // saveReportToolStripMenuItem
            // 
            this.saveReportToolStripMenuItem.Name = "saveReportToolStripMenuItem";
            this.saveReportToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.saveReportToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.saveReportToolStripMenuItem.Text = "Save Report";
            // 
            // clearConsoleToolStripMenuItem
            // 
            this.clearConsoleToolStripMenuItem.Name = "clearConsoleToolStripMenuItem";
            this.clearConsoleToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)(((((System.Windows.Forms.Keys.RButton | System.Windows.Forms.Keys.MButton) 
            | System.Windows.Forms.Keys.Back) 
            | System.Windows.Forms.Keys.Space) 
            | System.Windows.Forms.Keys.Alt)));
            this.clearConsoleToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.clearConsoleToolStripMenuItem.Text = "Clear Console";
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(230, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.F4 | System.Windows.Forms.Keys.Alt)));
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(233, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            // 
            // analysisToolStripMenuItem
            // 
            this.analysisToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.troubleshooterToolStripMenuItem,
            this.monitorToolStripMenuItem});
            this.analysisToolStripMenuItem.Name = "analysisToolStripMenuItem";
            this.analysisToolStripMenuItem.Size = new System.Drawing.Size(62, 20);
            this.analysisToolStripMenuItem.Text = "Analysis";
            // 
            // troubleshooterToolStripMenuItem
            // 
            this.troubleshooterToolStripMenuItem.Name = "troubleshooterToolStripMenuItem";
            this.troubleshooterToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F5;
            this.troubleshooterToolStripMenuItem.Size = new System.Drawing.Size(174, 22);
            this.troubleshooterToolStripMenuItem.Text = "Troubleshooter";
            // 
            // monitorToolStripMenuItem
            // 
            this.monitorToolStripMenuItem.Name = "monitorToolStripMenuItem";
            this.monitorToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F6;
            this.monitorToolStripMenuItem.Size = new System.Drawing.Size(174, 22);
            this.monitorToolStripMenuItem.Text = "Monitor";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutProgramToolStripMenuItem});
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.aboutToolStripMenuItem.Text = "Help";
            // 
            // aboutProgramToolStripMenuItem
            // 
            this.aboutProgramToolStripMenuItem.Name = "aboutProgramToolStripMenuItem";
            this.aboutProgramToolStripMenuItem.Size = new System.Drawing.Size(156, 22);
            this.aboutProgramToolStripMenuItem.Text = "About Program";
            this.aboutProgramToolStripMenuItem.Click += new System.EventHandler(this.aboutProgramToolStripMenuItem_Click);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.clearConsoleWindowToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(195, 26);
            // 
            // clearConsoleWindowToolStripMenuItem
            // 
            this.clearConsoleWindowToolStripMenuItem.Name = "clearConsoleWindowToolStripMenuItem";
            this.clearConsoleWindowToolStripMenuItem.Size = new System.Drawing.Size(194, 22);
            this.clearConsoleWindowToolStripMenuItem.Text = "Clear Console Window";
            // 
            // bwFetchAuthInfo
            // 
            this.bwFetchAuthInfo.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwFetchAuthInfo_DoWork);
            this.bwFetchAuthInfo.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwFetchAuthInfo_RunWorkerCompleted);
            // 
            // tmrFetchingTime
            // 
            this.tmrFetchingTime.Interval = 1000;
            this.tmrFetchingTime.Tick += new System.EventHandler(this.tmrFetchingTime_Tick);
            // 
            // bwPrepareXEventSession
            // 
            this.bwPrepareXEventSession.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwPrepareXEventSession_DoWork);
            this.bwPrepareXEventSession.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwPrepareXEventSession_RunWorkerCompleted);
            // 
            // saveReportDialog
            // 
            this.saveReportDialog.Filter = "Text Files (*.txt)|*.txt|All files|*.*";
            // 
            // msMainMenu
            // 
            this.msMainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.analysisToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.msMainMenu.Location = new System.Drawing.Point(0, 0);
            this.msMainMenu.Name = "msMainMenu";
            this.msMainMenu.Size = new System.Drawing.Size(574, 24);
            this.msMainMenu.TabIndex = 2;
            this.msMainMenu.Text = "menuStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(118, 17);
            this.toolStripStatusLabel1.Text = "toolStripStatusLabel1";
            // 
            // bwRunMonitor
            // 
            this.bwRunMonitor.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bwRunMonitor_DoWork);
            this.bwRunMonitor.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.bwRunMonitor_RunWorkerCompleted);
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbConnect,
            this.tsbCloseConnection,
            this.tsbSaveReport,
            this.tsbTroubleshooter,
            this.tsbMonitor});
            this.toolStrip1.Location = new System.Drawing.Point(0, 24);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(574, 25);
            this.toolStrip1.TabIndex = 3;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // tsbConnect
            // 
            this.tsbConnect.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbConnect.Image = ((System.Drawing.Image)(resources.GetObject("tsbConnect.Image")));
            this.tsbConnect.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbConnect.Name = "tsbConnect";
            this.tsbConnect.Size = new System.Drawing.Size(23, 22);
            this.tsbConnect.Text = "Connect";
            // 
            // tsbCloseConnection
            // 
            this.tsbCloseConnection.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbCloseConnection.Image = ((System.Drawing.Image)(resources.GetObject("tsbCloseConnection.Image")));
            this.tsbCloseConnection.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbCloseConnection.Name = "tsbCloseConnection";
            this.tsbCloseConnection.Size = new System.Drawing.Size(23, 22);
            this.tsbCloseConnection.Text = "Close Connection";
            // 
            // tsbSaveReport
            // 
            this.tsbSaveReport.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbSaveReport.Image = ((System.Drawing.Image)(resources.GetObject("tsbSaveReport.Image")));
            this.tsbSaveReport.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbSaveReport.Name = "tsbSaveReport";
            this.tsbSaveReport.Size = new System.Drawing.Size(23, 22);
            this.tsbSaveReport.Text = "Save Report";
            // 
            // tsbTroubleshooter
            // 
            this.tsbTroubleshooter.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbTroubleshooter.Image = ((System.Drawing.Image)(resources.GetObject("tsbTroubleshooter.Image")));
            this.tsbTroubleshooter.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbTroubleshooter.Name = "tsbTroubleshooter";
            this.tsbTroubleshooter.Size = new System.Drawing.Size(23, 22);
            this.tsbTroubleshooter.Text = "Run Troubleshooter";
            // 
            // tsbMonitor
            // 
            this.tsbMonitor.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbMonitor.Image = ((System.Drawing.Image)(resources.GetObject("tsbMonitor.Image")));
            this.tsbMonitor.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbMonitor.Name = "tsbMonitor";
            this.tsbMonitor.Size = new System.Drawing.Size(23, 22);
            this.tsbMonitor.Text = "Run Monitor";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(574, 453);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.ssStatusBar);
            this.Controls.Add(this.msMainMenu);
            this.Controls.Add(this.ucConsole);
            this.KeyPreview = true;
            this.MainMenuStrip = this.msMainMenu;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SQLLoginHelper";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.ssStatusBar.ResumeLayout(false);
            this.ssStatusBar.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.msMainMenu.ResumeLayout(false);
            this.msMainMenu.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private SQLLoginHelper.Controls.ConsoleField ucConsole;
        private System.Windows.Forms.StatusStrip ssStatusBar;
        private System.ComponentModel.BackgroundWorker bwFetchAuthInfo;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripStatusLabel lblState;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem connectToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem closeConnectionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem clearConsoleToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem clearConsoleWindowToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem reconnectToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem analysisToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem troubleshooterToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem saveReportToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem printReportAgainToolStripMenuItem;
        private System.Windows.Forms.Timer tmrFetchingTime;
        private System.Windows.Forms.ToolStripStatusLabel lblFetchingTime;
        private System.ComponentModel.BackgroundWorker bwPrepareXEventSession;
        private System.Windows.Forms.SaveFileDialog saveReportDialog;
        private System.Windows.Forms.ToolStripStatusLabel lblXEventStatus;
        private System.Windows.Forms.MenuStrip msMainMenu;
        private System.Windows.Forms.ToolStripMenuItem aboutProgramToolStripMenuItem;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripMenuItem monitorToolStripMenuItem;
        private System.ComponentModel.BackgroundWorker bwRunMonitor;
        private System.Windows.Forms.ToolStripStatusLabel lblStatusImage;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton tsbConnect;
        private System.Windows.Forms.ToolStripButton tsbCloseConnection;
        private System.Windows.Forms.ToolStripButton tsbSaveReport;
        private System.Windows.Forms.ToolStripButton tsbTroubleshooter;
        private System.Windows.Forms.ToolStripButton tsbMonitor;
    }
}
