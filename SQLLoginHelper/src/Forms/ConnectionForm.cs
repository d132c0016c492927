/*
 * Runs a modal dialog that collects a SQL Server name and sign-in settings, opens a connection on
 * a background worker, and hands the result back through the Connection property. The server combo
 * box is filled from remembered connection strings when the form is built, and it can be rebuilt
 * from network discovery. Selecting an entry copies its saved settings back into the fields. Two
 * freezers disable overlapping sets of controls while the refresh or connect worker runs, and each
 * unfreeze recomputes whether Connect is enabled. Closing is blocked while Cancel is disabled, so
 * the connect completion handler unfreezes before it closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.Drawing;
using System.Windows.Forms;
using SQLLoginHelper.ConnectionStringsManagement;
using SQLLoginHelper.Controls;
using SQLLoginHelper.Utils;
using SQLLoginHelper.Utils.Freezer;

namespace SQLLoginHelper.Forms
{
    public class ConnectionForm : Form
    {
        private IContainer components;
        private ComboBox cbServers;
        private Label lblServer;
        private Button btnUpdateServers;
        private CheckBox chkRememberServer;
        private Button btnCancel;
        private Button btnConnect;
        private BackgroundWorker bwRefreshServerList;
        private BackgroundWorker bwConnectToDB;
        private LoadingProgress ucLoadingProgress;
        private Panel pnlLoginPassword;
        private TextBox txtPassword;
        private Label lblPassword;
        private Label lblLogin;
        private TextBox txtLogin;
        private CheckBox chkWindowsIdentity;

        /// <summary>
        /// Both freezers are filled by SetupControlFreezers. Each one is frozen when its worker
        /// starts and unfrozen in that worker's completion handler.
        /// </summary>
        private readonly ControlFreezer _refreshOperationFreezer = new ControlFreezer();
        private readonly ControlFreezer _connectOperationFreezer = new ControlFreezer();
        /// <summary>
        /// Set by bwConnectToDB_RunWorkerCompleted or by the Connection setter, and null after a
        /// failed attempt.
        /// </summary>
        private SqlConnection _connectionToDb;

        /// <summary>
        /// Combo item that keeps a remembered or discovered connection string; ToString makes the
        /// combo box show only its DataSource.
        /// </summary>
        private class ServersComboBoxItem
        {
            /// <summary>
            /// Built from the stored string without being opened. It is read only for its
            /// DataSource and, through ExtractConnectionStringInfo, for its ConnectionString.
            /// </summary>
            public readonly SqlConnection Connection;

            public ServersComboBoxItem(string connectionString)
            {
                Connection = new SqlConnection(connectionString);
            }

            public override string ToString()
            {
                return Connection.DataSource;
            }
        }

        public ConnectionForm()
        {
            // Controls must exist before the freezers register them and before remembered servers
            // are added to the combo box.
            InitializeComponent();
            SetupControlFreezers();
            LoadPreviousConnectionStrings();
            this.Icon = Icon.FromHandle(Resources.Connect.GetHicon());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the controls and wires every event handler used below. Remember Server starts
        /// checked and the progress bar starts hidden. Connect is the AcceptButton, so Enter starts
        /// a connect attempt, and Cancel is the CancelButton and carries DialogResult.Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbServers = new ComboBox();
            this.lblServer = new Label();
            this.btnUpdateServers = new Button();
            this.chkRememberServer = new CheckBox();
            this.btnCancel = new Button();
            this.btnConnect = new Button();
            this.bwRefreshServerList = new BackgroundWorker();
            this.bwConnectToDB = new BackgroundWorker();
            this.pnlLoginPassword = new Panel();
            this.txtPassword = new TextBox();
            this.lblPassword = new Label();
            this.lblLogin = new Label();
            this.txtLogin = new TextBox();
            this.chkWindowsIdentity = new CheckBox();
            this.ucLoadingProgress = new LoadingProgress();
            this.pnlLoginPassword.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbServers
            // 
            this.cbServers.FormattingEnabled = true;
            this.cbServers.Location = new Point(59, 18);
            this.cbServers.Name = "cbServers";
            this.cbServers.Size = new Size(210, 21);
            this.cbServers.TabIndex = 0;
            this.cbServers.SelectedIndexChanged += new EventHandler(this.cbServers_SelectedIndexChanged);
            this.cbServers.TextChanged += new EventHandler(this.cbServers_TextChanged);
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.ImeMode = ImeMode.NoControl;
            this.lblServer.Location = new Point(11, 23);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new Size(41, 13);
            this.lblServer.TabIndex = 1;
            this.lblServer.Text = "Server:";
            // 
            // btnUpdateServers
            // 
            this.btnUpdateServers.ImeMode = ImeMode.NoControl;
            this.btnUpdateServers.Location = new Point(275, 18);
            this.btnUpdateServers.Name = "btnUpdateServers";
            this.btnUpdateServers.Size = new Size(75, 26);
            this.btnUpdateServers.TabIndex = 1;
            this.btnUpdateServers.Text = "Refresh";
            this.btnUpdateServers.UseVisualStyleBackColor = true;
            this.btnUpdateServers.Click += new EventHandler(this.btnUpdateServers_Click);
            // 
            // chkRememberServer
            // 
            this.chkRememberServer.AutoSize = true;
            this.chkRememberServer.Checked = true;
            this.chkRememberServer.CheckState = CheckState.Checked;
            this.chkRememberServer.ImeMode = ImeMode.NoControl;
            this.chkRememberServer.Location = new Point(59, 120);
            this.chkRememberServer.Name = "chkRememberServer";
            this.chkRememberServer.Size = new Size(111, 17);
            this.chkRememberServer.TabIndex = 5;
            this.chkRememberServer.Text = "Remember Server";
            this.chkRememberServer.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.ImeMode = ImeMode.NoControl;
            this.btnCancel.Location = new Point(12, 142);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 26);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // btnConnect
            // 
            this.btnConnect.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnConnect.ImeMode = ImeMode.NoControl;
            this.btnConnect.Location = new Point(275, 142);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(75, 26);
            this.btnConnect.TabIndex = 7;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
            // 
            // bwRefreshServerList
            // 
            this.bwRefreshServerList.WorkerSupportsCancellation = true;
            this.bwRefreshServerList.DoWork += new DoWorkEventHandler(this.bwRefreshServerList_DoWork);
            this.bwRefreshServerList.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bwRefreshServerList_RunWorkerCompleted);
            // 
            // bwConnectToDB
            // 
            this.bwConnectToDB.WorkerSupportsCancellation = true;
            this.bwConnectToDB.DoWork += new DoWorkEventHandler(this.bwConnectToDB_DoWork);
            this.bwConnectToDB.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bwConnectToDB_RunWorkerCompleted);
            // 
            // pnlLoginPassword
            // 
            this.pnlLoginPassword.Controls.Add(this.txtPassword);
            this.pnlLoginPassword.Controls.Add(this.lblPassword);
            this.pnlLoginPassword.Controls.Add(this.lblLogin);
            this.pnlLoginPassword.Controls.Add(this.txtLogin);
            this.pnlLoginPassword.Location = new Point(14, 61);
            this.pnlLoginPassword.Name = "pnlLoginPassword";
            this.pnlLoginPassword.Size = new Size(255, 53);
            this.pnlLoginPassword.TabIndex = 3;
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new Point(58, 29);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new Size(194, 20);
            this.txtPassword.TabIndex = 4;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.ImeMode = ImeMode.NoControl;
            this.lblPassword.Location = new Point(3, 36);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new Size(56, 13);
            this.lblPassword.TabIndex = 2;
            this.lblPassword.Text = "Password:";
            // 
            // lblLogin
            // 
            this.lblLogin.AutoSize = true;
            this.lblLogin.ImeMode = ImeMode.NoControl;
            this.lblLogin.Location = new Point(22, 6);
            this.lblLogin.Name = "lblLogin";
            this.lblLogin.Size = new Size(36, 13);
            this.lblLogin.TabIndex = 1;
            this.lblLogin.Text = "Login:";
            // 
            // txtLogin
            // 
            this.txtLogin.Location = new Point(58, 3);
            this.txtLogin.Name = "txtLogin";
            this.txtLogin.Size = new Size(194, 20);
            this.txtLogin.TabIndex = 3;
            // 
            // chkWindowsIdentity
            // 
            this.chkWindowsIdentity.AutoSize = true;
            this.chkWindowsIdentity.ImeMode = ImeMode.NoControl;
            this.chkWindowsIdentity.Location = new Point(59, 41);
            this.chkWindowsIdentity.Name = "chkWindowsIdentity";
            this.chkWindowsIdentity.Size = new Size(107, 17);
            this.chkWindowsIdentity.TabIndex = 2;
            this.chkWindowsIdentity.Text = "Windows Identity";
            this.chkWindowsIdentity.UseVisualStyleBackColor = true;
            this.chkWindowsIdentity.CheckedChanged += new EventHandler(this.chkWindowsIdentity_CheckedChanged);
            // 
            // ucLoadingProgress
            // 
            this.ucLoadingProgress.Location = new Point(12, 2);
            this.ucLoadingProgress.Name = "ucLoadingProgress";
            this.ucLoadingProgress.Size = new Size(338, 15);
            this.ucLoadingProgress.TabIndex = 6;
            this.ucLoadingProgress.Visible = false;
            // 
            // ConnectionForm
            // 
            this.AcceptButton = this.btnConnect;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(362, 170);
            this.Controls.Add(this.chkWindowsIdentity);
            this.Controls.Add(this.pnlLoginPassword);
            this.Controls.Add(this.ucLoadingProgress);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.chkRememberServer);
            this.Controls.Add(this.btnUpdateServers);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.cbServers);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConnectionForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Connect to Server";
            this.FormClosing += new FormClosingEventHandler(this.ConnectionForm_FormClosing);
            this.Load += new EventHandler(this.ConnectForm_Load);
            this.pnlLoginPassword.ResumeLayout(false);
            this.pnlLoginPassword.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void SetupControlFreezers()
        {
            // Cancel is left out here, so the dialog can still be closed while servers are being
            // discovered.
            _refreshOperationFreezer.AddAListOfControls(new Control[] { btnUpdateServers, btnConnect, cbServers });
            // Unlike the refresh freezer, this one also disables Cancel, and
            // ConnectionForm_FormClosing reads btnCancel.Enabled to block closing while a
            // connection attempt runs.
            _connectOperationFreezer.AddAListOfControls(new Control[] { btnUpdateServers, btnConnect, btnCancel, cbServers });
            // A freezer can re-enable Connect even with an empty server name, so availability is
            // recomputed after each unfreeze.
            _refreshOperationFreezer.OnUnfreezed += OnControlsUnfreezed;
            _connectOperationFreezer.OnUnfreezed += OnControlsUnfreezed;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the remembered servers are listed
        /// before the given connection's settings are copied into the fields.
        /// </summary>
        public ConnectionForm(SqlConnection connection) : this()
        {
            // With a null connection the fields stay empty and only the remembered servers are
            // listed.
            if (connection != null)
            {
                ExtractConnectionStringInfo(connection);
            }
        }

        /// <summary>
        /// Adds each stored connection string in the storage's enumeration order. Only the value of
        /// each pair is used.
        /// </summary>
        private void LoadPreviousConnectionStrings()
        {
            ConnectionStringsStorage previousConnectionStrings = new ConnectionStringsStorage();
            previousConnectionStrings.Load();

            foreach (KeyValuePair<string, string> keyValuePair in previousConnectionStrings)
            {
                AddToServersComboBox(keyValuePair.Value);
            }
        }

        /// <summary>
        /// Items are wrapper objects rather than strings, so cbServers_SelectedIndexChanged can
        /// recover the whole connection string from the selection.
        /// </summary>
        private void AddToServersComboBox(string connectionString)
        {
            cbServers.Items.Add(new ServersComboBoxItem(connectionString));
        }

        #region Event handlers

        /// <summary>
        /// Setting cbServers.Text raises TextChanged, which updates the Connect button. Login and
        /// password are copied only for password sign-in; with integrated security the text boxes
        /// keep their values.
        /// </summary>
        private void ExtractConnectionStringInfo(SqlConnection connection)
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(connection.ConnectionString);
            cbServers.Text = sb.DataSource;
            // Setting Checked raises CheckedChanged, which enables or disables the login panel to
            // match.
            chkWindowsIdentity.Checked = sb.IntegratedSecurity;
            if (!chkWindowsIdentity.Checked)
            {
                txtLogin.Text = sb.UserID;
                txtPassword.Text = sb.Password;
            }
        }

        private void OnControlsUnfreezed(object sender, EventArgs e)
        {
            SetConnectButtonAvailability();
        }

        /// <summary>
        /// An empty server name raises no TextChanged during construction, so Connect is disabled
        /// explicitly here in that case.
        /// </summary>
        private void ConnectForm_Load(object sender, EventArgs e)
        {
            SetConnectButtonAvailability();
        }

        private void btnUpdateServers_Click(object sender, EventArgs e)
        {
            // Controls are frozen before the worker starts, so Refresh cannot be clicked again
            // while bwRefreshServerList is busy; RunWorkerAsync on a busy worker would throw.
            FreezeControlsForPerfomingRefreshCommand();
            ucLoadingProgress.Start();
            bwRefreshServerList.RunWorkerAsync();
        }

        private void FreezeControlsForPerfomingRefreshCommand()
        {
            _refreshOperationFreezer.Freeze();
        }

        private void UnfreezeControlsAfterPerfomingRefreshCommand()
        {
            _refreshOperationFreezer.Unfreeze();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The button's DialogResult.Cancel becomes the form's result, and Connection keeps
            // whatever value it already had.
            Close();
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // Connect is frozen before the worker starts, so a second click cannot call
            // RunWorkerAsync while bwConnectToDB is busy.
            _connectOperationFreezer.Freeze();
            ucLoadingProgress.Start();
            // The form's fields are read here, on the UI thread, and handed to the worker.
            bwConnectToDB.RunWorkerAsync(CreateConnectionString());
        }

        /// <summary>
        /// The combo box is read through InvokeSafely, so any thread may call this. Returns an
        /// empty string when nothing was read.
        /// </summary>
        private string GetSelectedServer()
        {
            object selected = null;
            Utils.UIHelper.InvokeSafely(cbServers, () =>
                                                       {
                                                           selected = GetSelectedValueFromServersComboBox();
                                                       });

            return selected != null ? selected.ToString() : string.Empty;
        }

        private object GetSelectedValueFromServersComboBox()
        {
            // Text is used rather than SelectedItem, so a server typed by hand works too. For a
            // picked item the text is its DataSource.
            return cbServers.Text;
        }

        private void bwRefreshServerList_DoWork(object sender, DoWorkEventArgs e)
        {
            AppConsole.WriteLine(Resources.RefreshingInformationAboutServers);

            // Network discovery can take several seconds, which is why it runs on the worker
            // rather than the UI thread.
            DataTable table = SqlDataSourceEnumerator.Instance.GetDataSources();
            AppConsole.WriteLine(string.Format(Resources.FoundServers, table.Rows.Count.ToString()));

            // The table reaches bwRefreshServerList_RunWorkerCompleted through e.Result.
            e.Result = table;
        }

        private void bwRefreshServerList_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // On error the return comes before Clear, so the existing items stay, and the
                // finally block still restores the controls.
                if (e.Error != null)
                {
                    Logging.Handle(e.Error);
                    return;
                }
                // Remembered entries are dropped here and rebuilt from the found servers.
                cbServers.Items.Clear();
                DataTable servers = e.Result as DataTable;
                AddFoundServersToComboBox(servers);
            }
            finally
            {
                // Runs in finally so the controls come back even when reading the result or
                // filling the list throws.
                UnfreezeControlsAfterPerfomingRefreshCommand();
                ucLoadingProgress.Finish();

                AppConsole.WriteLine(Resources.InformationAboutServersRefreshed);
            }
        }

        /// <summary>
        /// For a found server that has a remembered entry keyed by the same DataSource, the
        /// remembered string is used so its saved sign-in settings return on selection.
        /// </summary>
        private void AddFoundServersToComboBox(DataTable table)
        {
            ConnectionStringsStorage previousConnectionStrings = new ConnectionStringsStorage();
            previousConnectionStrings.Load();

            foreach (DataRow row in table.Rows)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                // ServerName and InstanceName are columns of the table returned by
                // SqlDataSourceEnumerator.GetDataSources.
                builder.DataSource = row["ServerName"].ToString();
                // A named instance is reached as server\instance.
                if (!string.IsNullOrEmpty(row["InstanceName"].ToString()))
                    builder.DataSource += "\\" + row["InstanceName"];

                // Example: ServerName DB01 with InstanceName SQLEXPRESS gives DataSource
                // DB01\SQLEXPRESS, and the string holds only that data source.
                string cs = builder.ConnectionString;
                // A server with no remembered entry keeps the bare string, so selecting it fills
                // in no sign-in settings.
                if (previousConnectionStrings.Contains(builder.DataSource))
                {
                    cs = previousConnectionStrings[builder.DataSource];
                }

                AddToServersComboBox(cs);
            }
        }

        private void bwConnectToDB_DoWork(object sender, DoWorkEventArgs e)
        {
            AppConsole.WriteLine(Resources.Connecting);

            string connectionString = (string)e.Argument;
            SqlConnection connection = new SqlConnection(connectionString);
            // The connection is stored before opening; if opening throws, the worker reports the
            // exception in e.Error instead.
            e.Result = connection;
            // Any exception thrown while opening ends up in e.Error for the completion handler.
            ConnectionHelper.OpenConnection(connection, true, true);
        }

        /// <summary>
        /// Creates a connection string to SQL Server connect to
        /// </summary>
        private string CreateConnectionString()
        {
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();
            // Server and Trusted_Connection are set by keyword through the indexer, and the
            // builder maps them to DataSource and IntegratedSecurity.
            connectionStringBuilder["Server"] = GetSelectedServer();
            connectionStringBuilder["Trusted_Connection"] = chkWindowsIdentity.Checked;
            // With Windows identity the builder carries no user ID or password, even if the text
            // boxes still hold values.
            if (!chkWindowsIdentity.Checked)
            {
                connectionStringBuilder.UserID = txtLogin.Text;
                connectionStringBuilder.Password = txtPassword.Text;
            }

            // Saving happens while the string is built, before the connection is opened, so the
            // server is remembered even if opening fails.
            if (chkRememberServer.Checked)
            {
                ConnectionStringsStorage saver = new ConnectionStringsStorage();
                saver.Save(connectionStringBuilder);
            }

            return connectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// The form always closes with OK; on failure Connection is null, so callers must check it
        /// rather than the dialog result.
        /// </summary>
        private void bwConnectToDB_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                ucLoadingProgress.Finish();
                if (e.Error != null)
                {
                    AppConsole.WriteError(Resources.ErrorOccuredDuringOpeningConnection);
                    // A failed attempt also clears any connection set earlier through the
                    // Connection property.
                    _connectionToDb = null;
                    Logging.Handle(e.Error);
                }
                else
                {
                    _connectionToDb = e.Result as SqlConnection;

                    if (_connectionToDb == null)
                    {
                        // The throw happens inside try, so the finally block still unfreezes and
                        // closes the form with Connection left null.
                        throw new InvalidOperationException(Resources.SQLConnectionWasDamaged);
                    }
                }
            }
            finally
            {
                // Unfreeze must come before Close: with Cancel still disabled,
                // ConnectionForm_FormClosing would cancel this close.
                _connectOperationFreezer.Unfreeze();
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void cbServers_TextChanged(object sender, EventArgs e)
        {
            SetConnectButtonAvailability();
        }

        private void SetConnectButtonAvailability()
        {
            // Only a non-empty server name is checked; login fields are not required.
            btnConnect.Enabled = !String.IsNullOrEmpty(cbServers.Text);
        }

        private void chkWindowsIdentity_CheckedChanged(object sender, EventArgs e)
        {
            // Disabling the panel disables both text boxes inside it without clearing their text.
            pnlLoginPassword.Enabled = !chkWindowsIdentity.Checked;
        }

        private void cbServers_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The as-cast and the null check skip the case where no item is selected.
            ServersComboBoxItem item = cbServers.SelectedItem as ServersComboBoxItem;
            if (item != null)
            {
                ExtractConnectionStringInfo(item.Connection);
            }
        }

        /// <summary>
        /// Handles closing of the form when connecting is in progress.
        /// The form should not be closeable in this case.
        /// </summary>
        private void ConnectionForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Close() called from code also reports UserClosing, so this check applies to it too,
            // not only to the title bar button.
            if(e.CloseReason == CloseReason.UserClosing)
            {
                // Only the connect freezer disables Cancel, so only a running connect attempt
                // blocks closing.
                e.Cancel = !btnCancel.Enabled;
            }
        }

        /// <summary>
        /// Read after the dialog returns. The setter lets a caller preset or clear the value, and a
        /// finished connect attempt overwrites it.
        /// </summary>
        public SqlConnection Connection
        {
            get { return _connectionToDb; }
            set { _connectionToDb = value; }
        }

        #endregion
    }
}
