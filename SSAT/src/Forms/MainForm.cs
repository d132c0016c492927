/*
 * The main window of a SQL Server troubleshooting tool. It holds one SqlConnection, uses a
 * background worker to prepare an XEvent session on it, and runs either the authentication
 * troubleshooter or the monitor against that session on two more workers, printing each returned
 * report to the console control. Commands bound to menu items and toolbar buttons call back into
 * the public methods. Two ControlFreezer groups plus direct Enabled settings gate those commands
 * by connection and run state. Setting a connection starts session preparation, and every finished
 * run stores its report, stops the elapsed-time timer and prepares a fresh session, so
 * _currentConnection, _currentXEventSession and _lastReport are shared between UI handlers and
 * worker threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.IO;
using SSAT.BrasaFen;
using SSAT.Controls;
using SSAT.Utils;
using SSAT.UserFriendly;
using SSAT.Properties;
using SSAT.Utils.Freezer;
using SSAT.Commands;

namespace SSAT.Forms
{
    public partial class MainForm : Form
    {
        private SqlConnection _currentConnection;
        /// <summary>
        /// Elapsed time of the current run, reset by OnBeginFetching and advanced one second per
        /// timer tick.
        /// </summary>
        private TimeSpan _fetchingTime;

        static readonly TimeSpan OneSecond = new TimeSpan(0, 0, 1);
        /// <summary>
        /// Null until bwPrepareXEventSession completes with a result, and reset to null at the
        /// start of every completion, so a failed preparation leaves no stale session.
        /// </summary>
        private XEventSessionParams _currentXEventSession = null;
        /// <summary>
        /// Report of the last finished run; always set through SetLastReport so the save and
        /// print-again commands follow it.
        /// </summary>
        private Report _lastReport = null;
        /// <summary>
        /// Display text for connection states; filled by InitializeConnectionStatesInfos before the
        /// first UpdateState reads it.
        /// </summary>
        private Dictionary<ConnectionState, string> _connectionStates;

        /// <summary>
        /// Frozen while there is no connection, unfrozen by UpdateState once one is set.
        /// </summary>
        private ControlFreezer _connectionNullGroup = null;
        /// <summary>
        /// Frozen while a session is being prepared or a run is in progress.
        /// </summary>
        private ControlFreezer _runningBrasaFenGroup = null;
        private ExitApplicationCommand ExitApplicationCommand;
        private ConnectToServerCommand ConnectToServerCommand;
        private CloseConnectionCommand CloseConnectionCommand;
        private ClearConsoleCommand ClearConsoleCommand;
        private ReconnectCommand ReconnectCommand;
        private AuthentificationTroubleshooterRunCommand AuthentificationTroubleshooterRunCommand;
        private PrintReportAgainCommand PrintReportAgainCommand;
        private SaveReportCommand SaveReportCommand;
        private MonitorCommand MonitorCommand;

        public SqlConnection CurrentConnection
        {
	        get 
	        { 
		        return _currentConnection;
	        }
        }

        public MainForm()
        {
            // Initialize must follow InitializeComponent, because it binds commands to the
            // designer's menu items and buttons.
            InitializeComponent();

            Initialize();

            // Leaves only the online/offline image in this label.
            lblStatusImage.Text = string.Empty;

            // Runs CloseCurrentConnection with nothing open, which sets the offline image and
            // disables the close command at startup.
            SetCurrentConnection(null);

            SetupIcons();
        }

        private void SetupIcons()
        {
            connectToolStripMenuItem.Image = Resources.Connect;
            closeConnectionToolStripMenuItem.Image = Resources.CloseConnection;
            saveReportToolStripMenuItem.Image = Resources.SaveReport;
            troubleshooterToolStripMenuItem.Image = Resources.Run;
            monitorToolStripMenuItem.Image = Resources.Monitor;

            // Toolbar buttons reuse the menu item images, so each pair shows the same bitmap.
            tsbConnect.Image = connectToolStripMenuItem.Image;
            tsbCloseConnection.Image = closeConnectionToolStripMenuItem.Image;
            tsbSaveReport.Image = saveReportToolStripMenuItem.Image;
            tsbTroubleshooter.Image = troubleshooterToolStripMenuItem.Image;
            tsbMonitor.Image = monitorToolStripMenuItem.Image;
        }

        private void SetLastReport(Report report)
        {
            _lastReport = report;
            // A report whose content is null or empty counts as absent, so saving and reprinting
            // stay disabled for it.
            bool exists = _lastReport != null && !string.IsNullOrEmpty(_lastReport.GalvefenReport.GetContent());
            SaveReportCommand.Enabled = exists;
            PrintReportAgainCommand.Enabled = exists;            
        }

        private void UpdateState()
        {
            // Base title; with a connection it is formatted together with the server name.
            Text = "Authentification Troubleshooter";
            string state = Resources.NotConnected;

            if (_currentConnection != null)
            {
                state = GetStateOfCurrentConnection();
                Text = string.Format(Resources.ProgramTitleWhenConnectedFormat, Text, ConnectionHelper.GetServerName(_currentConnection));
                
                // With a connection, reconnect and close are unfrozen here, which is how a
                // reopened connection re-enables them.
                _connectionNullGroup.Unfreeze();
            }
            else
            {
                _connectionNullGroup.Freeze();
            }

            SetStateText(state);

            UpdateFetchingTimeLabel();

            // Any connection or state change drops the last report and marks the XEvent session
            // not ready, so the report commands and run commands are disabled until a new run or
            // preparation.
            SetLastReport(null);

            SetXEventNotReady();
        }

        private string GetStateOfCurrentConnection()
        {
            // Open and Closed get display text from resources; any other state falls back to the
            // enum name, so ConnectionState.Broken shows as "Broken".
            string state = _currentConnection.State.ToString();
            if (_connectionStates.ContainsKey(_currentConnection.State))
            {
                state = _connectionStates[_currentConnection.State];
            }
            return state;
        }

        private void SetStateText(string state)
        {
            // Called from UpdateState, which also runs from OnConnectionStateChange, so the label
            // write goes through UIHelper.InvokeSafely.
            UIHelper.InvokeSafely(this, delegate()
            {
                lblState.Text = string.Format(Resources.ConnectionStateTextFormat, Resources.ConnectionState, state);
            });
        }

        private void SetXEventState(string state)
        {
            // Also called from bwPrepareXEventSession_DoWork on a worker thread, hence
            // UIHelper.InvokeSafely.
            UIHelper.InvokeSafely(this, delegate()
            {
                lblXEventStatus.Text = string.Format(Resources.XEventSessionState, state);
            });
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // The connection dialog opens as soon as the window is first shown.
            ShowConnectToServerDialog();
        }

        private void ShowConnectToServerDialog()
        {
            // The dialog receives the current connection; only an OK result replaces it.
            using (ConnectionForm form = new ConnectionForm(CurrentConnection))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    SetCurrentConnection(form.Connection);
                }
            }
        }

        private void CloseCurrentConnection()
        {
            if (_currentConnection != null)
            {
                // The XEvent session is cleaned up before the connection closes, since PostCleanup
                // needs it open.
                CloseXEventSession();
                ConnectionHelper.CloseConnection(_currentConnection);

                // The handler is removed so a replaced connection no longer updates this form.
                _currentConnection.StateChange -= new StateChangeEventHandler(OnConnectionStateChange);
            }

            SetConnectionStatusOffLine();
            
            // Disabled even when there was no connection; SetCurrentConnection re-enables it
            // through UpdateState and the preparation completion.
            CloseConnectionCommand.Enabled = false;
        }

        private void SetConnectionStatusOffLine()
        {
            SetConnectionStatusImage(Resources.OffLine.ToBitmap());
        }

        private void SetConnectionStatusImage(Bitmap bmp)
        {
            Image previous = lblStatusImage.Image;
            // The label gets the new image before the old one is disposed, so it never shows a
            // disposed bitmap; each caller passes a fresh ToBitmap result that the label then
            // owns.
            lblStatusImage.Image = bmp;
            if (previous != null)
            {
                previous.Dispose();
            }
        }

        private void CloseXEventSession()
        {
            SetXEventNotReady();

            // Cleanup needs an open connection; otherwise only the ready state is cleared.
            if (_currentConnection != null && _currentConnection.State == ConnectionState.Open)
            {
                BrasaFenFacade.PostCleanup(_currentConnection, _currentXEventSession);
            }
        }

        public void SetCurrentConnection(SqlConnection connection)
        {
            // The old connection and its XEvent session are closed before the field is replaced,
            // and the handler is attached only after UpdateState has run for the new one.
            CloseCurrentConnection();

            _currentConnection = connection;
            
            UpdateState();

            if (connection != null)
            {
                SetConnectionStatusOnLine();
                
                connection.StateChange += new StateChangeEventHandler(OnConnectionStateChange);

                PrepareXEventSession();
            }
        }

        private void SetConnectionStatusOnLine()
        {
            SetConnectionStatusImage(Resources.OnLine.ToBitmap());
        }

        private void PrepareXEventSession()
        {
            // Connect, close and reconnect stay frozen until the preparation completes (a reconnect
            // that opens the connection unfreezes the last two). One preparation at a time:
            // RunWorkerAsync on a busy worker throws.
            DisableCommandsWhichDependOnFetchAuthInfo();
            if (!bwPrepareXEventSession.IsBusy)
            {
                bwPrepareXEventSession.RunWorkerAsync();
            }
        }

        private void OnConnectionStateChange(object sender, StateChangeEventArgs e)
        {
            // A connection that breaks during a run raises this on the worker thread.
            if (InvokeRequired)
            {
                // Re-raises the same event on the UI thread and returns, so the code below only
                // runs on the UI thread.
                Invoke(new StateChangeEventHandler(OnConnectionStateChange), sender, e);
                return;
            }
            if (e.CurrentState == ConnectionState.Open)
            {
                SetConnectionStatusOnLine();
            }
            else
            {
                SetConnectionStatusOffLine();
            }

            UpdateState();
        }

        public void FetchAuthentificationInfo()
        {
            // Only one troubleshooter run at a time; a second request just prints a wait message.
            if (!bwFetchAuthInfo.IsBusy)
            {
                OnBeginFetching();
                bwFetchAuthInfo.RunWorkerAsync();
            }
            else
            {
                AppConsole.WriteLine(Resources.WaitUntilThisRequestEnded);
            }
        }

        private void bwFetchAuthInfo_DoWork(object sender, DoWorkEventArgs e)
        {
            // The run goes ahead even without a ready session; the console only warns.
            if (_currentXEventSession == null)
            {
                AppConsole.WriteLine(Resources.XEventSessionNotYetReady);
            }

            // Freezing touches command state, so it runs through UIHelper.InvokeSafely from this
            // worker thread.
            UIHelper.InvokeSafely(this, DisableCommandsWhichDependOnFetchAuthInfo);

            AppConsole.WriteLine(Resources.FetchingTroubleInfo);
                        
            // An exception here is caught by BackgroundWorker and handed to ReceiveReport as
            // e.Error.
            e.Result = BrasaFenFacade.AuthenticationTroubleshooterRun(_currentXEventSession);

            AppConsole.WriteLine(Resources.TroubleInfoFetched);
        }

        private void DisableCommandsWhichDependOnFetchAuthInfo()
        {
            _runningBrasaFenGroup.Freeze();
        }

        /// <summary>
        /// Sets the three connection commands directly rather than unfreezing the group, so the run
        /// commands stay off until a session is ready.
        /// </summary>
        private void EnableControlsWhichDependsOnFetchAuthInfo()
        {
            CloseConnectionCommand.Enabled = true;
            ConnectToServerCommand.Enabled = true;
            ReconnectCommand.Enabled = true;
        }

        private void bwFetchAuthInfo_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ReceiveReport(e);
        }

        private void PrintReport(Report report)
        {
            if (report == null)
                return;

            string content = report.GalvefenReport.GetContent();

            // Splits the report on the separating line and drops empty pieces; e.g. "X" +
            // separator + "  " + separator + "Y" yields "X", "  " and "Y", and the whitespace-only
            // middle block is skipped after Trim, so two blocks are written.
            string[] blocks = content.Split(new string[] { BrasaFenResources.SeparatingLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string block in blocks)
            {
                string info = block.Trim();
                if (!string.IsNullOrEmpty(info))
                {
                    AppConsole.WriteSeparately(info);
                }
            }
        }

        public void PrintLastReport()
        {
            if (_lastReport != null)
            {
                AppConsole.WriteInfo(Resources.PrintingLastReport);
                PrintReport(_lastReport);
            }
            else
            {
                AppConsole.WriteError(Resources.ThereIsNoReport);
            }
        }

        public void SaveLastReport()
        {
            if (_lastReport == null)
            {
                AppConsole.WriteError(Resources.ThereIsNoReport);
                return;
            }

            // A cancelled dialog writes nothing; an OK overwrites the chosen file, since append is
            // false.
            if (saveReportDialog.ShowDialog() == DialogResult.OK)
            {
                using (StreamWriter sw = new StreamWriter(saveReportDialog.FileName, false))
                {
                    sw.WriteLine(_lastReport.GalvefenReport.GetContent());
                }
                AppConsole.WriteLine(string.Format(Resources.ReportSavedToFile, saveReportDialog.FileName));
            }
        }

        private void tmrFetchingTime_Tick(object sender, EventArgs e)
        {
            // The elapsed time counts timer ticks (1000 ms interval) rather than reading a clock;
            // after 65 ticks the label shows 00:01:05.
            _fetchingTime = _fetchingTime.Add(OneSecond);
            UpdateFetchingTimeLabel();
        }

        private void UpdateFetchingTimeLabel()
        {
            lblFetchingTime.Text = string.Format(Resources.FetchingExecutionTimeFormat, Resources.FetchingExecutionTime, _fetchingTime.ToString());
        }

        private void OnBeginFetching()
        {
            // Starts each run from zero before the timer is enabled.
            _fetchingTime = new TimeSpan();
            UpdateFetchingTimeLabel();
            tmrFetchingTime.Enabled = true;
        }

        private void OnEndFetching()
        {
            tmrFetchingTime.Enabled = false;
        }

        private void bwPrepareXEventSession_DoWork(object sender, DoWorkEventArgs e)
        {
            // Only writes an error; CreateXEventSession is still called, and any exception reaches
            // the completion handler as e.Error.
            if (CurrentConnection == null)
            {
                AppConsole.WriteError(Resources.ThereIsNoConnection);
            }

            SetXEventState(Resources.PreparingTroubleshooter);

            e.Result = BrasaFenFacade.CreateXEventSession(CurrentConnection);
        }

        private void bwPrepareXEventSession_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Cleared first, so an error or a result of another type leaves the session null.
                _currentXEventSession = null;
                if (e.Error != null)
                {
                    Logging.Handle(e.Error);
                }
                else
                {
                    _currentXEventSession = e.Result as XEventSessionParams;
                }

                if (_currentXEventSession == null)
                {
                    SetXEventNotReady();
                }
                else
                {
                    SetXEventState(Resources.XEventSessionReady);
                    // The run commands are enabled only here, when a session exists.
                    AuthentificationTroubleshooterRunCommand.Enabled = true;
                    MonitorCommand.Enabled = true;
                }
            }
            finally
            {
                // In a finally block so connect, close and reconnect come back even when
                // preparation throws.
                EnableControlsWhichDependsOnFetchAuthInfo();
            }
        }

        private void SetXEventNotReady()
        {
            SetXEventState(Resources.XEventSessionNotReady);
            // Command changes go through UIHelper.InvokeSafely because this method is also reached
            // from UpdateState on any thread that calls it.
            UIHelper.InvokeSafely(this, delegate()
            {
                AuthentificationTroubleshooterRunCommand.Enabled = false;
                MonitorCommand.Enabled = false;
            });
        }

        private void aboutProgramToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using (AboutProgramBox box = new AboutProgramBox())
            {
                box.ShowDialog();
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while a monitor or troubleshooter run is in progress; session
            // preparation does not block it.
            if (bwRunMonitor.IsBusy || bwFetchAuthInfo.IsBusy)
            {
                e.Cancel = true;
                MessageBox.Show(Resources.WaitWhileThisOperationNotEnded, CommandsResources.Information,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            AppConsole.WriteLine(Resources.ExitingApplication);
            // Cleans up the XEvent session and closes the connection before the window goes away.
            CloseCurrentConnection();
        }

        /// <summary>
        /// Does not check IsBusy; it relies on MonitorCommand being disabled during runs and
        /// preparations, since RunWorkerAsync throws on a busy worker.
        /// </summary>
        public void RunMonitor()
        {
            DisableCommandsWhichDependOnFetchAuthInfo();

            OnBeginFetching();

            bwRunMonitor.RunWorkerAsync();
        }

        private void bwRunMonitor_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reads the shared connection and session fields from the worker thread; errors
            // surface as e.Error in ReceiveReport.
            e.Result = BrasaFenFacade.MonitorRun(_currentConnection, _currentXEventSession);
        }

        private void bwRunMonitor_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ReceiveReport(e);
        }

        /// <summary>
        /// Shared completion path for both the troubleshooter and the monitor workers.
        /// </summary>
        private void ReceiveReport(RunWorkerCompletedEventArgs e)
        {
            Report reportInfo = null;

            try
            {
                if (e.Error != null)
                {
                    Logging.Handle(e.Error);
                }
                else
                {
                    reportInfo = e.Result as Report;
                    PrintReport(reportInfo);

                    // Keeps the run commands frozen after printing, until the new session below is
                    // ready.
                    DisableCommandsWhichDependOnFetchAuthInfo();
                }
            }
            finally
            {
                // In a finally block, so an error stores a null report, and the timer stops and a
                // fresh session is prepared after every run, failed or not.
                SetLastReport(reportInfo);
                OnEndFetching();
                PrepareXEventSession();
            }
        }

        /// <summary>
        /// Order matters: commands must exist before the freezers reference them, and both before
        /// UpdateState, which freezes groups and sets command Enabled flags.
        /// </summary>
        private void Initialize()
        {
            InitializeConnectionStatesInfos();
            SetupAppConsole();
            RegisterCommands();
            InitializeControlsFreezers();
            UpdateState();
            WriteGreeting();
        }

        private void InitializeControlsFreezers()
        {
            _connectionNullGroup = new ControlFreezer();
            // Reconnect and close belong to both groups, so either condition can freeze them.
            _connectionNullGroup.AddControl(ReconnectCommand);
            _connectionNullGroup.AddControl(CloseConnectionCommand);

            _runningBrasaFenGroup = new ControlFreezer();
            _runningBrasaFenGroup.AddControl(ConnectToServerCommand);
            _runningBrasaFenGroup.AddControl(CloseConnectionCommand);
            _runningBrasaFenGroup.AddControl(ReconnectCommand);
            _runningBrasaFenGroup.AddControl(AuthentificationTroubleshooterRunCommand);
            _runningBrasaFenGroup.AddControl(MonitorCommand);
        }

        private void SetupAppConsole()
        {
            AppConsole.ConsoleField = ucConsole;
        }

        private void RegisterCommands()
        {
            ExitApplicationCommand = new ExitApplicationCommand();
            // Each command is one instance shared by its menu item and toolbar button, so both
            // follow the same command object.
            UIHelper.RegisterToolStripMenuClickHandler(exitToolStripMenuItem, ExitApplicationCommand);

            ConnectToServerCommand = new ConnectToServerCommand(ShowConnectToServerDialog);
            UIHelper.RegisterToolStripMenuClickHandler(connectToolStripMenuItem, ConnectToServerCommand);
            UIHelper.RegisterToolStripMenuClickHandler(tsbConnect, ConnectToServerCommand);

            CloseConnectionCommand = new CloseConnectionCommand(CloseCurrentConnection);
            UIHelper.RegisterToolStripMenuClickHandler(closeConnectionToolStripMenuItem, CloseConnectionCommand);
            UIHelper.RegisterToolStripMenuClickHandler(tsbCloseConnection, CloseConnectionCommand);
            
            // Both the File menu entry and the console's context menu clear the same console.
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

        private void WriteGreeting()
        {
            string greeting = Greeting.Next();

            // The second line is a fixed separator under the greeting.
            ucConsole.WriteGreeting(greeting);
            ucConsole.WriteGreeting("********************************");
        }

        private void InitializeConnectionStatesInfos()
        {
            _connectionStates = new Dictionary<ConnectionState, string>()
            {
                {ConnectionState.Open, Resources.ConnectionStateOpen},
                {ConnectionState.Closed, Resources.ConnectionStateClose}
            };
        }
    }
}
