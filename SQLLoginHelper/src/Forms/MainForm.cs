/*
 * Main window that keeps one SqlConnection, routes menu, toolbar and context-menu clicks to
 * command objects, and runs the XEvent session preparation, troubleshooter and monitor on three
 * BackgroundWorkers. Setting a connection closes the old one, refreshes the status bar and starts
 * a session preparation whose completion enables the troubleshooter and monitor commands. A
 * troubleshooter or monitor run returns a Report that ReceiveReport prints, stores for saving and
 * reprinting, and then follows with a fresh session preparation. The workers read
 * _currentConnection and _currentXEventSession from their own threads, while two ControlFreezer
 * groups and direct Enabled settings switch the commands on and off around each run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SQLLoginHelper.Commands;
using SQLLoginHelper.Properties;
using SQLLoginHelper.UserFriendly;
using SQLLoginHelper.Utils;
using SQLLoginHelper.Utils.Freezer;
using SQLLoginHelper.BrasaFen;

namespace SQLLoginHelper.Forms
{
    public partial class MainForm : Form
    {
        // models/entities

        private static readonly TimeSpan OneSecond = new TimeSpan(0, 0, 1);
        /// <summary>
        /// Elapsed time shown in the status bar; OnBeginFetching resets it to zero and each timer
        /// tick adds one second.
        /// </summary>
        private TimeSpan _fetchingTime;
        /// <summary>
        /// Report from the latest completed run, or null; it is set only through SetLastReport so
        /// the save and reprint commands follow it.
        /// </summary>
        private Report _lastReport;
        /// <summary>
        /// Session from the last successful preparation; it is reset to null when a preparation
        /// completes with an error or a result of another type, and it is passed to the run and
        /// cleanup calls.
        /// </summary>
        private XEventSessionParams _currentXEventSession;

        // controls

        private Dictionary<ConnectionState, string> _connectionStates;

        /// <summary>
        /// Reconnect and close: UpdateState freezes them while there is no connection and unfreezes
        /// them once one is set.
        /// </summary>
        private ControlFreezer _connectionNullGroup;
        /// <summary>
        /// The five commands that must stay unusable while a run or a session preparation is in
        /// progress.
        /// </summary>
        private ControlFreezer _runningBrasaFenGroup;

        private ExitApplicationCommand ExitApplicationCommand;

        /// <summary>
        /// RegisterCommands creates these objects; the freezer groups and SetLastReport reference
        /// them, so they must exist before either is used.
        /// </summary>
        private ConnectToServerCommand ConnectToServerCommand;
        private CloseConnectionCommand CloseConnectionCommand;
        private ClearConsoleCommand ClearConsoleCommand;
        private ReconnectCommand ReconnectCommand;
        private AuthentificationTroubleshooterRunCommand AuthentificationTroubleshooterRunCommand;
        private PrintReportAgainCommand PrintReportAgainCommand;
        private SaveReportCommand SaveReportCommand;

        private MonitorCommand MonitorCommand;

        /// <summary>
        /// Read-only view of the active connection; it can be null, and after
        /// CloseCurrentConnection it may still refer to the closed connection.
        /// </summary>
        public SqlConnection CurrentConnection { get { return _currentConnection; } }
        private SqlConnection _currentConnection;



        #region Initialization

        /// <summary>
        /// Initialize must come first because it creates the commands and freezers that
        /// SetCurrentConnection(null) uses; that call then sets the offline image and disables
        /// close before the form is shown.
        /// </summary>
        public MainForm() {
            InitializeComponent();
            Initialize();

            // Clears the placeholder text so the label shows only the online or offline image.
            lblStatusImage.Text = string.Empty;
            SetCurrentConnection(null);

            SetupIcons();
        }

        private void SetupIcons()
        {
            this.connectToolStripMenuItem.Image = Resources.Connect;
            this.closeConnectionToolStripMenuItem.Image = Resources.CloseConnection;
            this.saveReportToolStripMenuItem.Image = Resources.SaveReport;
            this.troubleshooterToolStripMenuItem.Image = Resources.Run;
            this.monitorToolStripMenuItem.Image = Resources.Monitor;

            // Each toolbar button reuses the Image object of its menu item, so both show the same
            // picture.
            this.tsbConnect.Image = this.connectToolStripMenuItem.Image;
            this.tsbCloseConnection.Image = this.closeConnectionToolStripMenuItem.Image;
            this.tsbSaveReport.Image = this.saveReportToolStripMenuItem.Image;
            this.tsbTroubleshooter.Image = this.troubleshooterToolStripMenuItem.Image;
            this.tsbMonitor.Image = this.monitorToolStripMenuItem.Image;
        }

        /// <summary>
        /// The report is stored either way, but save and reprint are enabled only when it has
        /// non-empty content; passing null, as UpdateState does, disables both.
        /// </summary>
        private void SetLastReport(Report report)
        {
            _lastReport = report;

            var isReady = _lastReport != null && !string.IsNullOrEmpty(_lastReport.GalvefenReport.GetContent());
            SaveReportCommand.Enabled = isReady;
            PrintReportAgainCommand.Enabled = isReady;
        }

        /// <summary>
        /// The order is required: RegisterCommands creates the commands that
        /// InitializeControlsFreezers adds to groups, and UpdateState needs both the groups and the
        /// commands.
        /// </summary>
        private void Initialize() {
            InitializeConnectionStatesInfos();
            SetupAppConsole();
            RegisterCommands();
            InitializeControlsFreezers();

            UpdateState();
            WriteGreeting();
        }

        /// <summary>
        /// Reconnect and close belong to both groups, so either group can freeze them.
        /// </summary>
        private void InitializeControlsFreezers() {
            _connectionNullGroup = new ControlFreezer();
            _connectionNullGroup.AddControl(ReconnectCommand);
            _connectionNullGroup.AddControl(CloseConnectionCommand);

            _runningBrasaFenGroup = new ControlFreezer();
            _runningBrasaFenGroup.AddControl(ConnectToServerCommand);
            _runningBrasaFenGroup.AddControl(CloseConnectionCommand);
            _runningBrasaFenGroup.AddControl(ReconnectCommand);
            _runningBrasaFenGroup.AddControl(AuthentificationTroubleshooterRunCommand);
            _runningBrasaFenGroup.AddControl(MonitorCommand);
        }

        /// <summary>
        /// All AppConsole output goes to ucConsole, including the writes made from the worker
        /// threads.
        /// </summary>
        private void SetupAppConsole() {
            AppConsole.ConsoleField = ucConsole;
        }

        /// <summary>
        /// Each command is bound to every menu item and toolbar button that triggers it. Connect
        /// and close take a method of this form, clear takes the console, exit takes nothing, and
        /// the rest take the form itself.
        /// </summary>
        private void RegisterCommands() {
            ExitApplicationCommand = new ExitApplicationCommand();
            UIHelper.RegisterToolStripMenuClickHandler(exitToolStripMenuItem, ExitApplicationCommand);

            ConnectToServerCommand = new ConnectToServerCommand(ShowConnectToServerDialog);
            UIHelper.RegisterToolStripMenuClickHandler(connectToolStripMenuItem, ConnectToServerCommand);
            UIHelper.RegisterToolStripMenuClickHandler(tsbConnect, ConnectToServerCommand);

            CloseConnectionCommand = new CloseConnectionCommand(CloseCurrentConnection);
            UIHelper.RegisterToolStripMenuClickHandler(closeConnectionToolStripMenuItem, CloseConnectionCommand);
            UIHelper.RegisterToolStripMenuClickHandler(tsbCloseConnection, CloseConnectionCommand);

            ClearConsoleCommand = new ClearConsoleCommand(ucConsole);
            UIHelper.RegisterToolStripMenuClickHandler(clearConsoleToolStripMenuItem, ClearConsoleCommand);
            UIHelper.RegisterToolStripMenuClickHandler(clearConsoleWindowToolStripMenuItem, ClearConsoleCommand);

            ReconnectCommand = new ReconnectCommand(this);
            UIHelper.RegisterToolStripMenuClickHandler(reconnectToolStripMenuItem, ReconnectCommand);

            AuthentificationTroubleshooterRunCommand = new AuthentificationTroubleshooterRunCommand(this);
            UIHelper.RegisterToolStripMenuClickHandler(troubleshooterToolStripMenuItem, AuthentificationTroubleshooterRunCommand);
            UIHelper.RegisterToolStripMenuClickHandler(tsbTroubleshooter, AuthentificationTroubleshooterRunCommand);

            PrintReportAgainCommand = new PrintReportAgainCommand(this);
            UIHelper.RegisterToolStripMenuClickHandler(printReportAgainToolStripMenuItem, PrintReportAgainCommand);

            SaveReportCommand = new SaveReportCommand(this);
            UIHelper.RegisterToolStripMenuClickHandler(saveReportToolStripMenuItem, SaveReportCommand);
            UIHelper.RegisterToolStripMenuClickHandler(tsbSaveReport, SaveReportCommand);

            MonitorCommand = new MonitorCommand(this);
            UIHelper.RegisterToolStripMenuClickHandler(monitorToolStripMenuItem, MonitorCommand);
            UIHelper.RegisterToolStripMenuClickHandler(tsbMonitor, MonitorCommand);
        }

        private void WriteGreeting() {
            ucConsole.WriteGreeting(Greeting.Next());
            ucConsole.WriteGreeting("********************************");
        }

        /// <summary>
        /// Only Open and Closed have friendly texts; for any other state,
        /// GetStateOfCurrentConnection falls back to the enum name.
        /// </summary>
        private void InitializeConnectionStatesInfos() {
            _connectionStates = new Dictionary<ConnectionState, string>() {
                { ConnectionState.Open, Resources.ConnectionStateOpen },
                { ConnectionState.Closed, Resources.ConnectionStateClose },
            };
        } 

        #endregion



        #region State

        /// <summary>
        /// This runs on every connection change and on every state-change event. Besides the labels
        /// and the title, it clears the last report and marks the session not ready. So any state
        /// change disables save, reprint, troubleshooter and monitor until a later preparation
        /// succeeds.
        /// </summary>
        private void UpdateState() {
            this.Text = "SQL Login Helper (Beta 1)";

            string state = Resources.NotConnected;
            if(_currentConnection != null) {
                state = GetStateOfCurrentConnection();
                this.Text = string.Format(Resources.ProgramTitleWhenConnectedFormat, "SQL Login Helper (Beta 1)", ConnectionHelper.GetServerName(_currentConnection));
                _connectionNullGroup.Unfreeze();
            } else {
                _connectionNullGroup.Freeze();
            }

            SetStateText(state);
            UpdateFetchingTimeLabel();
            SetLastReport(null);
            SetXEventNotReady();
        }

        /// <summary>
        /// Example: a connection in the Broken state has no dictionary entry, so the label shows
        /// "Broken".
        /// </summary>
        private string GetStateOfCurrentConnection() {
            var state = _currentConnection.State.ToString();
            if(_connectionStates.ContainsKey(_currentConnection.State)) {
                state = _connectionStates[_currentConnection.State];
            }
            return state;
        }

        private void SetStateText(string state) {
            UIHelper.InvokeSafely(this, () => {
                lblState.Text = string.
                    Format(Resources.ConnectionStateTextFormat,
                    Resources.ConnectionState,
                    state);
            });
        }

        /// <summary>
        /// bwPrepareXEventSession_DoWork calls this from a worker thread, so the label write goes
        /// through UIHelper.InvokeSafely.
        /// </summary>
        private void SetXEventState(string state) {
            UIHelper.InvokeSafely(this, () => {
                lblXEventStatus.Text = string
                    .Format(Resources.XEventSessionState, state);
            });
        }

        /// <summary>
        /// Asks for a connection as soon as the window first appears.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e) {
            ShowConnectToServerDialog();
        }

        #endregion



        #region Connection to server

        /// <summary>
        /// The existing connection is handed to the dialog. The current one is replaced only when
        /// the dialog returns OK with a non-null Connection, so cancelling keeps it.
        /// </summary>
        private void ShowConnectToServerDialog() {
            using(var form = new ConnectionForm(_currentConnection)) {
                if(form.ShowDialog() == DialogResult.OK && form.Connection != null) {
                    SetCurrentConnection(form.Connection);
                }
            }
        }
        
        /// <summary>
        /// The XEvent cleanup comes first because CloseXEventSession posts it only while the
        /// connection is still open. Removing the handler stops the old connection from updating
        /// this form. _currentConnection itself is not cleared here.
        /// </summary>
        private void CloseCurrentConnection() {
            if(_currentConnection != null) {
                CloseXEventSession();
                ConnectionHelper.CloseConnection(_currentConnection);
                _currentConnection.StateChange -= OnConnectionStateChange;
            }
            SetConnectionStatusOffLine();
            CloseConnectionCommand.Enabled = false;
        }

        private void SetConnectionStatusOffLine() {
            SetConnectionStatusImage(Resources.OffLine.ToBitmap());
        }

        /// <summary>
        /// Each call receives a new bitmap from ToBitmap. The previous bitmap is disposed only
        /// after the label holds the new one, and on the first call there is no previous image.
        /// </summary>
        private void SetConnectionStatusImage(Bitmap bmp) {
            Image previous = lblStatusImage.Image;
            lblStatusImage.Image = bmp;
            if(previous != null) {
                previous.Dispose();
            }
        }

        /// <summary>
        /// Marks the session not ready first, so troubleshooter and monitor are disabled even when
        /// the connection is already closed and no cleanup can be posted.
        /// </summary>
        private void CloseXEventSession() {
            SetXEventNotReady();
            if(_currentConnection != null && _currentConnection.State == ConnectionState.Open) {
                BrasaFenFacade.PostCleanup(_currentConnection, _currentXEventSession);
            }
        }

        /// <summary>
        /// Closes the previous connection together with its session, then refreshes state, which
        /// freezes or unfreezes reconnect and close. For a non-null connection it also sets the
        /// online image, listens for state changes and starts a session preparation; passing null
        /// leaves the form disconnected.
        /// </summary>
        public void SetCurrentConnection(SqlConnection connection) {
            CloseCurrentConnection();
            _currentConnection = connection;
            UpdateState();
            if(connection != null) {
                SetConnectionStatusOnLine();
                connection.StateChange += OnConnectionStateChange;  
                PrepareXEventSession();
            }
        }

        private void SetConnectionStatusOnLine() {
            SetConnectionStatusImage(Resources.OnLine.ToBitmap());
        }

        private void PrepareXEventSession() {
            // Connect, close and reconnect stay frozen until the preparation completes (a reconnect
            // that opens the connection unfreezes the last two). One preparation at a time:
            // RunWorkerAsync on a busy worker throws.
            DisableCommandsWhichDependOnFetchAuthInfo();
            if(!bwPrepareXEventSession.IsBusy) {
                bwPrepareXEventSession.RunWorkerAsync();
            }
        }

        private void OnConnectionStateChange(object sender, StateChangeEventArgs e) {
            // A connection that breaks during a run raises this on the worker thread.
            if(InvokeRequired) {
                // Invoke blocks until the UI thread has handled the change; the call on the worker
                // thread then returns at once.
                Invoke(new StateChangeEventHandler(OnConnectionStateChange), sender, e);
                return;
            }
            if (e.CurrentState == ConnectionState.Open) {
                SetConnectionStatusOnLine();
            } else {
                SetConnectionStatusOffLine();
            }
            // This also clears the last report and disables troubleshooter and monitor, even when
            // the new state is Open.
            UpdateState();
        }

        #endregion



        #region FetchAuthentificationTroubleshooter

        /// <summary>
        /// If the troubleshooter worker is still busy, the request only writes a notice. Otherwise
        /// the timer starts from zero before the worker runs.
        /// </summary>
        public void FetchAuthentificationInfo() {
            if(!bwFetchAuthInfo.IsBusy) {
                OnBeginFetching();
                bwFetchAuthInfo.RunWorkerAsync();
            } else {
                AppConsole.WriteLine(Resources.WaitUntilThisRequestEnded);
            }
        }

        /// <summary>
        /// Runs on a worker thread. The result, or any exception thrown by the facade, reaches
        /// bwFetchAuthInfo_RunWorkerCompleted as e.Result or e.Error.
        /// </summary>
        private void bwFetchAuthInfo_DoWork(object sender, DoWorkEventArgs e) {
            if (_currentXEventSession == null) {
                AppConsole.WriteLine(Resources.XEventSessionNotYetReady);
            }

            // The freeze changes controls, so from this worker thread it is sent through
            // UIHelper.InvokeSafely.
            UIHelper.InvokeSafely(this, DisableCommandsWhichDependOnFetchAuthInfo);

            AppConsole.WriteLine(Resources.FetchingTroubleInfo);
            e.Result = BrasaFenFacade.AuthenticationTroubleshooterRun(_currentXEventSession);
            AppConsole.WriteLine(Resources.TroubleInfoFetched);
        }

        private void DisableCommandsWhichDependOnFetchAuthInfo() {
            _runningBrasaFenGroup.Freeze();
        }

        /// <summary>
        /// Re-enables only connect, close and reconnect. Troubleshooter and monitor stay off until
        /// bwPrepareXEventSession_RunWorkerCompleted finds a ready session.
        /// </summary>
        private void EnableControlsWhichDependsOnFetchAuthInfo() {
            CloseConnectionCommand.Enabled = true;
            ConnectToServerCommand.Enabled = true;
            ReconnectCommand.Enabled = true;
        }

        private void bwFetchAuthInfo_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            ReceiveReport(e);
        }

        #endregion



        #region Reports

        private void PrintReport(Report report)
        {
            if (report == null)
            {
                return;
            }

            var fullText = report.GalvefenReport.GetContent();
            // Example: for the content "x" + SeparatingLine + "  " + SeparatingLine + "y",
            // RemoveEmptyEntries keeps all three pieces because "  " is not empty. After Trim the
            // blank middle piece is skipped, so only "x" and "y" are written.
            foreach (var line in fullText.Split(new[] { BrasaFenResources.SeparatingLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine))
                {
                    continue;
                }
                AppConsole.WriteSeparately(trimmedLine);
            }
        }

        public void PrintLastReport() {
            if(_lastReport != null) {
                AppConsole.WriteInfo(Resources.PrintingLastReport);
                PrintReport(_lastReport);
            } else {
                AppConsole.WriteError(Resources.ThereIsNoReport);
            }
        }

        /// <summary>
        /// Overwrites the chosen file, since append is false, with the whole report text plus a
        /// line break. Unlike PrintReport it does not split at separating lines, and cancelling the
        /// dialog writes nothing.
        /// </summary>
        public void SaveLastReport()
        {
            if (_lastReport == null)
            {
                AppConsole.WriteError(Resources.ThereIsNoReport);
                return;
            }

            if (this.saveReportDialog.ShowDialog() == DialogResult.OK)
            {
                using (var writer = new StreamWriter(this.saveReportDialog.FileName, false))
                {
                    writer.WriteLine(_lastReport.GalvefenReport.GetContent());
                }
                AppConsole.WriteLine(string.Format(Resources.ReportSavedToFile, this.saveReportDialog.FileName));
            }
        }

        #endregion



        #region Fetching time

        /// <summary>
        /// The interval is 1000 ms, so each tick adds one second; after 75 ticks the label reads
        /// 00:01:15. The value counts ticks, not wall-clock time.
        /// </summary>
        private void tmrFetchingTime_Tick(object sender, EventArgs e) {
            _fetchingTime = _fetchingTime.Add(OneSecond);
            UpdateFetchingTimeLabel();
        }

        private void UpdateFetchingTimeLabel() {
            lblFetchingTime.Text = string.Format(
                Resources.FetchingExecutionTimeFormat,
                Resources.FetchingExecutionTime,
                _fetchingTime.ToString());
        }

        /// <summary>
        /// Resets the time to zero and shows it before enabling the timer, so a new run never
        /// continues the previous total.
        /// </summary>
        private void OnBeginFetching() {
            this._fetchingTime = new TimeSpan();
            UpdateFetchingTimeLabel();
            tmrFetchingTime.Enabled = true;
        }

        /// <summary>
        /// The label keeps the last total until the next run resets it.
        /// </summary>
        private void OnEndFetching() {
            tmrFetchingTime.Enabled = false;
        }

        #endregion



        #region XEventSession preparation

        /// <summary>
        /// Runs on a worker thread and passes the created session, or the exception, to the
        /// completed handler.
        /// </summary>
        private void bwPrepareXEventSession_DoWork(object sender, DoWorkEventArgs e) {
            if(this.CurrentConnection == null) {
                AppConsole.WriteError(Resources.ThereIsNoConnection);
            }
            SetXEventState(Resources.PreparingTroubleshooter);
            e.Result = BrasaFenFacade.CreateXEventSession(this.CurrentConnection);
        }

        /// <summary>
        /// Runs on the UI thread, because PrepareXEventSession starts the worker from there.
        /// </summary>
        private void bwPrepareXEventSession_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            try
            {
                // Cleared first so that an error or an unexpected result leaves no stale session;
                // the as cast yields null for any other type.
                _currentXEventSession = null;

                if (e.Error != null)
                {
                    Logging.Handle(e.Error);
                }
                else
                {
                    _currentXEventSession = e.Result as XEventSessionParams;
                }

                if (_currentXEventSession == null) {
                    SetXEventNotReady();
                } else {
                    SetXEventState(Resources.XEventSessionReady);
                    AuthentificationTroubleshooterRunCommand.Enabled = true;
                    MonitorCommand.Enabled = true;
                }
            }
            finally
            {
                // Runs even if logging or the state update throws, so connect, close and reconnect
                // are re-enabled after every preparation.
                EnableControlsWhichDependsOnFetchAuthInfo();
            }
        }

        /// <summary>
        /// UpdateState and CloseXEventSession also call this. It leaves _currentXEventSession
        /// unchanged.
        /// </summary>
        private void SetXEventNotReady() {
            SetXEventState(Resources.XEventSessionNotReady);
            UIHelper.InvokeSafely(this, () => {
                AuthentificationTroubleshooterRunCommand.Enabled = false;
                MonitorCommand.Enabled = false;
            });
        }

        #endregion



        private void aboutProgramToolStripMenuItem_Click(object sender, EventArgs e) {
            using(var dialog = new AboutProgramBox()) {
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Closing is refused while a monitor or troubleshooter run is busy. Otherwise the
        /// connection is closed, which posts the XEvent cleanup while the connection is still open.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
            if(!(bwRunMonitor.IsBusy || bwFetchAuthInfo.IsBusy)) {
                AppConsole.WriteLine(Resources.ExitingApplication);
                CloseCurrentConnection();
            } else {
                e.Cancel = true;
                MessageBox.Show(Resources.WaitWhileThisOperationNotEnded,
                    CommandsResources.Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Freezes the run commands and starts the timer before the monitor worker runs;
        /// ReceiveReport then handles its result just like a troubleshooter run.
        /// </summary>
        public void RunMonitor() {
            DisableCommandsWhichDependOnFetchAuthInfo();
            OnBeginFetching();
            bwRunMonitor.RunWorkerAsync();
        }

        /// <summary>
        /// Reads the connection and session fields from the worker thread.
        /// </summary>
        private void bwRunMonitor_DoWork(object sender, DoWorkEventArgs e) {
            e.Result = BrasaFenFacade.MonitorRun(_currentConnection, _currentXEventSession);
        }

        private void bwRunMonitor_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            ReceiveReport(e);
        }

        /// <summary>
        /// Shared completion path for both kinds of run, called on the UI thread. On error nothing
        /// is printed and the stored report becomes null, which disables save and reprint.
        /// </summary>
        private void ReceiveReport(RunWorkerCompletedEventArgs e)
        {
            Report report = null;
            try
            {
                if (e.Error != null)
                {
                    Logging.Handle(e.Error);
                }
                else
                {
                    report = e.Result as Report;
                    PrintReport(report);
                    DisableCommandsWhichDependOnFetchAuthInfo();
                }
            }
            finally
            {
                // Every run ends here: the report is stored, the timer stops, and a new session
                // preparation starts. That preparation freezes the run commands again until it
                // completes, and the old _currentXEventSession stays set until then.
                SetLastReport(report);
                this.OnEndFetching();
                this.PrepareXEventSession();
            }
        }
    }
}
