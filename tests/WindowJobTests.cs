/*
 * Tests that drive the window's jobs against the SQL Server process that StandInServer starts,
 * either through BrasaFenFacade directly or through a real MainForm wrapped by Window. Each test
 * sets up its own folder, working directory, config home and Console.Out in the constructor, and
 * Dispose restores them afterwards. Login failures come from a second client before a run starts,
 * so the captured session already holds the event when the run reads it. Window keeps one Windows
 * Forms thread for the whole test run. Tests click and read on that thread, and answer each dialog
 * through a background task that polls the open forms.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SQLLoginHelper;
using SQLLoginHelper.BrasaFen;
using SQLLoginHelper.Commands;
using SQLLoginHelper.Controls;
using SQLLoginHelper.Forms;
using AppConsole = SQLLoginHelper.Utils.AppConsole;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The window's tests change process-wide state (Console.Out, the window console, the repeat
    /// filter), so they run alone, after the tests that run in parallel.
    /// </summary>
    [CollectionDefinition("Window", DisableParallelization = true)]
    public class WindowCollection
    {
    }

    /// <summary>
    /// The window's jobs against the stand-in SQL Server, through the classes that MainForm joins;
    /// a real window (under DISPLAY) only where the job needs one. Failures are reproduced by a
    /// second client before a run starts, because a run waits until an event exists.
    /// </summary>
    [Collection("Window")]
    public class WindowJobTests : IClassFixture<StandInServer>, IDisposable
    {
        /// <summary>
        /// A single server is shared by every test of this class through IClassFixture, so all
        /// tests see the same logins and databases.
        /// </summary>
        private readonly StandInServer _server;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder and
        /// therefore no remembered servers.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "window-" + Guid.NewGuid().ToString("N"));
        private readonly string _directory = Environment.CurrentDirectory;
        private readonly string _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// These three values are saved before the constructor changes them, so Dispose can restore
        /// them.
        /// </summary>
        private readonly TextWriter _out = Console.Out;

        public WindowJobTests(StandInServer server)
        {
            _server = server;
            // Must run before any process or form is started here; see the constructor of
            // StandInServer.
            Window.Start();
            Directory.CreateDirectory(_folder);
            // The error logs and the remembered servers (isolated storage) go to this test's folder.
            Environment.CurrentDirectory = _folder;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            // The program's console output goes into a discarded writer for the length of the
            // test, so it does not mix with the test runner's output.
            Console.SetOut(new StringWriter());
        }

        public void Dispose()
        {
            Console.SetOut(_out);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            Environment.CurrentDirectory = _directory;
            // Deleting recursively also removes the error logs and isolated storage written under
            // this folder.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Uses the same "host,port" form as StandInServer.ConnectionString. The dialog tests
        /// compare the remembered server list to exactly this text.
        /// </summary>
        private string Server
        {
            get { return "127.0.0.1," + _server.Port; }
        }

        /// <summary>
        /// The caller owns the returned open connection and disposes it with using.
        /// </summary>
        private SqlConnection OpenConnection()
        {
            var connection = new SqlConnection(_server.ConnectionString());
            connection.Open();
            return connection;
        }

        [Fact]
        public async Task TroubleshooterAsksTheNameOfAFailedExplicitDatabase()
        {
            using (var connection = OpenConnection())
            {
                // The session is created before the failing login, so that login's event falls
                // inside it.
                var session = BrasaFenFacade.CreateXEventSession(connection);
                // The database name is deliberately misspelled. The report should say it does not
                // exist and suggest "Sales", the name the dialog below is not given.
                Assert.Equal(4060, _server.FailLogin("bob", "BobPass1", "Salse"));
                // The dialog task starts before the run because the run shows EnterDBNameForm and
                // waits on this thread until the dialog is answered.
                Task answered = Window.Answer<EnterDBNameForm>(dialog =>
                {
                    Window.Find(dialog, "txtDBName").Text = "Salse";
                    ((Button)Window.Find(dialog, "btnOk")).PerformClick();
                });
                string report = BrasaFenFacade.AuthenticationTroubleshooterRun(session).GalvefenReport.GetContent();

                // Awaiting the task rethrows any failure from inside the dialog's answer, such as
                // a missing control.
                await answered;
                Assert.Contains(string.Format(BrasaFenResources.DbDoesnotExistOnThisInstance, "Salse"), report);
                Assert.Contains(BrasaFenResources.DidYouMeanThisDb + Environment.NewLine + "Sales" + Environment.NewLine, report);
            }
        }

        [Fact]
        public void ASecondRunReportsAFailureThatRepeatsTheLastOneOfTheRunBefore()
        {
            using (var connection = OpenConnection())
            {
                // Each pass creates a new session and makes the same lockout failure. The second
                // pass checks that a failure equal to the last one of the first run still appears
                // in the report.
                for (int run = 1; run <= 2; run++)
                {
                    var session = BrasaFenFacade.CreateXEventSession(connection);
                    Assert.Equal(18486, _server.FailLogin("dave", "DavePass1"));
                    string report = BrasaFenFacade.AuthenticationTroubleshooterRun(session).GalvefenReport.GetContent();

                    Assert.Contains(string.Format(BrasaFenResources.LoginLockedOut, "'dave'"), report);
                }
            }
        }

        [Fact]
        public void MonitorCountsTheFailuresByTypeAndUser()
        {
            using (var connection = OpenConnection())
            {
                var session = BrasaFenFacade.CreateXEventSession(connection);
                // Three failures: two by "bob" and one by "bobb". The total is therefore 3, and
                // the per-user lines are "bob" 2 and "bobb" 1.
                Assert.Equal(18456, _server.FailLogin("bob", "wrong"));
                Assert.Equal(18456, _server.FailLogin("bobb", "x"));
                Assert.Equal(18456, _server.FailLogin("bob", "wrong again"));
                string report = BrasaFenFacade.MonitorRun(connection, session).GalvefenReport.GetContent();

                Assert.Contains(string.Format(BrasaFenResources.TotalNumberOfErrors, 3), report);
                // The three failures fall under two type lines with counts 2 and 1. The spacing in
                // the expected text must match the report's layout exactly.
                Assert.Contains("18456, 8:        2", report);
                Assert.Contains("18456, 5:        1", report);
                Assert.Contains("bob:        2", report);
                Assert.Contains("bobb:        1", report);
            }
        }

        [Fact]
        public async Task ConnectDialogConnectsPreparesTheSessionAndRemembersTheServer()
        {
            using (var window = new Window())
            {
                window.Connect(Server, "sa", "StandIn#1");

                // Connect has already waited for this label, so these checks read the settled
                // state.
                Assert.Equal(Window.SessionState(Resources.XEventSessionReady), window.Status("lblXEventStatus"));
                Assert.Equal(Window.ConnectionState(Resources.ConnectionStateOpen), window.Status("lblState"));
                Assert.Contains(Server, window.Get(() => window.Form.Text));

                string[] listed = null;
                string login = null;
                // Connect is reopened from the menu. Click uses BeginInvoke, so the modal dialog
                // does not block this thread.
                window.Click("connectToolStripMenuItem");
                await Window.Answer<ConnectionForm>(dialog =>
                {
                    var servers = (ComboBox)Window.Find(dialog, "cbServers");
                    listed = servers.Items.Cast<object>().Select(item => item.ToString()).ToArray();
                    // Clearing the selection and the login, then reselecting the server, shows
                    // that choosing a remembered server fills its login back in.
                    servers.SelectedIndex = -1;
                    Window.Find(dialog, "txtLogin").Text = string.Empty;
                    servers.SelectedIndex = Array.IndexOf(listed, Server);
                    login = Window.Find(dialog, "txtLogin").Text;
                    ((Button)Window.Find(dialog, "btnCancel")).PerformClick();
                });

                // Only the one server is listed, because this test's config folder started empty.
                Assert.Equal(new[] { Server }, listed);
                Assert.Equal("sa", login);
            }
        }

        [Fact]
        public async Task RefreshReportsThatDiscoveryFailedAndKeepsTheRememberedServers()
        {
            using (var window = new Window())
            {
                window.Connect(Server, "sa", "StandIn#1");
                window.Click("connectToolStripMenuItem");
                // The dialog stays open after Refresh, so the second Answer below finds the same
                // kind of dialog again.
                await Window.Answer<ConnectionForm>(dialog => ((Button)Window.Find(dialog, "btnUpdateServers")).PerformClick());

                // Mono's server discovery is not implemented, so every Refresh fails here.
                window.WaitFor(() => window.ConsoleText.Contains(Resources.InformationAboutServersRefreshed));
                // The console text is taken once the refresh message appears, so it also holds the
                // error printed before that message.
                string error = window.ConsoleText;
                string[] listed = null;
                await Window.Answer<ConnectionForm>(dialog =>
                {
                    listed = ((ComboBox)Window.Find(dialog, "cbServers")).Items.Cast<object>().Select(item => item.ToString()).ToArray();
                    ((Button)Window.Find(dialog, "btnCancel")).PerformClick();
                });
                // Compares against the runtime's default message for NotImplementedException
                // rather than a fixed string.
                Assert.Contains(new NotImplementedException().Message, error);
                Assert.Equal(new[] { Server }, listed);
            }
        }

        [Fact]
        public async Task AWrongPasswordShowsTheErrorAndKeepsTheCurrentConnection()
        {
            using (var window = new Window())
            {
                window.Connect(Server, "sa", "StandIn#1");
                // The connection is kept so the test can later check that the failed attempt
                // neither replaced nor closed it.
                SqlConnection connection = window.Form.CurrentConnection;

                window.Click("connectToolStripMenuItem");
                // Waiting for the error box starts before the dialog is filled, so the box is
                // caught as soon as it is shown. The match by title picks it out among other plain
                // forms.
                Task error = Window.Answer<Form>(box => box.Close(), box => box.Text == Resources.ErrorInTheApplication);
                await Window.Answer<ConnectionForm>(dialog => Window.Fill(dialog, Server, "sa", "wrong"));

                await error;
                window.WaitFor(() => window.ConsoleText.Contains(Resources.ErrorOccuredDuringOpeningConnection));
                // Window.OpenForms is read from this test thread. Its retry handles the collection
                // changing while the UI thread opens or closes forms.
                Window.WaitFor(() => !Window.OpenForms().OfType<ConnectionForm>().Any(dialog => dialog.Visible));
                Assert.Same(connection, window.Form.CurrentConnection);
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal(Window.SessionState(Resources.XEventSessionReady), window.Status("lblXEventStatus"));
            }
        }

        [Fact]
        public void ReconnectOpensTheConnectionAgainWithANewSession()
        {
            using (var window = new Window())
            {
                window.Connect(Server, "sa", "StandIn#1");
                SqlConnection connection = window.Form.CurrentConnection;
                // The preparation worker is read through reflection to see whether it is still
                // busy.
                var preparation = (System.ComponentModel.BackgroundWorker)Window.Field(window.Form, "bwPrepareXEventSession");

                // Reconnect again while the session is being prepared: the second reconnect opens
                // the connection too, and the preparation is not started twice.
                window.Click("reconnectToolStripMenuItem");
                window.Click("reconnectToolStripMenuItem");
                // Both reconnects must have printed their message and the preparation must be idle
                // before the connection state is checked.
                window.WaitFor(() => Window.Count(window.ConsoleText, string.Format(Resources.Reconnecting, Server)) == 2 && !window.Get(() => preparation.IsBusy));
                Assert.Equal(ConnectionState.Open, connection.State);

                // The count of ready messages so far is the baseline. One more reconnect must add
                // exactly one.
                int ready = Window.Count(window.ConsoleText, BrasaFenResources.XEventSessionReady);
                window.Click("reconnectToolStripMenuItem");
                window.WaitFor(() => Window.Count(window.ConsoleText, BrasaFenResources.XEventSessionReady) == ready + 1);

                Assert.Contains(string.Format(Resources.Reconnecting, Server), window.ConsoleText);
                Assert.Contains(BrasaFenResources.XEventSessionClosed, window.ConsoleText);
                Assert.Same(connection, window.Form.CurrentConnection);
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal(Window.SessionState(Resources.XEventSessionReady), window.Status("lblXEventStatus"));
            }
        }

        [Fact]
        public void AConnectionLostDuringARunIsShownAsClosed()
        {
            // A separate server is used here because it is killed partway through the test, and
            // the shared fixture must stay alive for the other tests.
            using (var server = new StandInServer())
            using (var window = new Window())
            {
                window.Connect("127.0.0.1," + server.Port, "sa", "StandIn#1");
                window.Click("troubleshooterToolStripMenuItem");
                window.WaitFor(() => window.ConsoleText.Contains(BrasaFenResources.RetrievingData));

                // While the connection breaks, a control changed from another thread fails, as under
                // a debugger (for this while only: Mono's own message loop does not keep to it).
                Control.CheckForIllegalCrossThreadCalls = true;
                try
                {
                    // Killing the server process breaks the connection while the troubleshooter is
                    // still retrieving data.
                    server.Dispose();
                    window.WaitFor(() => window.Status("lblState") == Window.ConnectionState(Resources.ConnectionStateClose));
                }
                finally
                {
                    // The check is switched off again even if the wait times out, because the flag
                    // is process-wide and later tests run on Mono's loop.
                    Control.CheckForIllegalCrossThreadCalls = false;
                }
                // The run ends (the window refuses to close before that).
                window.WaitFor(() => !window.Get(() => ((System.ComponentModel.BackgroundWorker)Window.Field(window.Form, "bwFetchAuthInfo")).IsBusy));
            }
        }

        [Fact]
        public void CloseConnectionClosesItAndItsSession()
        {
            using (var window = new Window())
            {
                window.Connect(Server, "sa", "StandIn#1");
                SqlConnection connection = window.Form.CurrentConnection;

                window.Click("closeConnectionToolStripMenuItem");
                window.WaitFor(() => window.Status("lblState") == Window.ConnectionState(Resources.ConnectionStateClose));

                Assert.Contains(BrasaFenResources.XEventSessionClosed, window.ConsoleText);
                Assert.Equal(ConnectionState.Closed, connection.State);
                Assert.Equal(Window.SessionState(Resources.XEventSessionNotReady), window.Status("lblXEventStatus"));
                // With the connection closed, the troubleshooter item is disabled.
                Assert.False(window.Get(() => window.Item("troubleshooterToolStripMenuItem").Enabled));
            }
        }

        [Fact]
        public void PrintReportAgainPrintsTheReportOfTheTroubleshooterRunFromTheMenu()
        {
            using (var window = new Window())
            {
                window.Connect(Server, "sa", "StandIn#1");
                Assert.Equal(18456, _server.FailLogin("bob", "wrong"));
                string advice = string.Format(BrasaFenResources.PasswordForLoginIsIncorrect, "'bob'");

                window.Click("troubleshooterToolStripMenuItem");
                // Ready appears once after Connect and once more when the run prepares its session
                // again, so a count of 2 means the run has finished.
                window.WaitFor(() => Window.Count(window.ConsoleText, BrasaFenResources.XEventSessionReady) == 2);
                // The advice appears exactly once before Print Report Again, so a count of 2
                // afterwards shows that the menu item printed it a second time.
                Assert.Equal(1, Window.Count(window.ConsoleText, advice));

                window.Click("printReportAgainToolStripMenuItem");
                window.WaitFor(() => Window.Count(window.ConsoleText, advice) == 2);
                Assert.Contains(Resources.PrintingLastReport, window.ConsoleText);
            }
        }

        [Fact]
        public async Task SaveReportWritesTheStatisticsOfTheMonitorRunToTheChosenFile()
        {
            using (var window = new Window())
            {
                window.Connect(Server, "sa", "StandIn#1");
                Assert.Equal(18456, _server.FailLogin("bob", "wrong"));
                string total = string.Format(BrasaFenResources.TotalNumberOfErrors, 1);

                window.Click("monitorToolStripMenuItem");
                window.WaitFor(() => Window.Count(window.ConsoleText, BrasaFenResources.XEventSessionReady) == 2);
                Assert.Contains(total, window.ConsoleText);

                string file = Path.Combine(_folder, "report.txt");
                // The file name is set on the UI thread through Get, which returns the assigned
                // value. The dialog then opens with this path already chosen.
                window.Get(() => ((SaveFileDialog)Window.Field(window.Form, "saveReportDialog")).FileName = file);
                // Mono shows the save dialog as CommonDialog's inner form; Save is its accept button.
                Task saved = Window.Answer<Form>(dialog => dialog.AcceptButton.PerformClick(),
                                                 dialog => dialog.GetType().DeclaringType == typeof(CommonDialog));
                window.Click("saveReportToolStripMenuItem");

                await saved;
                window.WaitFor(() => window.ConsoleText.Contains(string.Format(Resources.ReportSavedToFile, file)));
                string written = File.ReadAllText(file);
                Assert.Contains(total, written);
                // The saved file holds the same statistics the console showed: one failure, by
                // "bob".
                Assert.Contains("bob:        1", written);
            }
        }

        [Fact]
        public void ClearConsoleEmptiesTheConsolePane()
        {
            using (var window = new Window())
            {
                // Cancelling the start dialog still prints to the console, so there is text to
                // clear.
                window.Cancel();
                Assert.NotEqual(string.Empty, window.ConsoleText);

                window.Click("clearConsoleToolStripMenuItem");
                window.WaitFor(() => window.ConsoleText == string.Empty);
            }
        }

        [Fact]
        public async Task AboutProgramShowsTheProgramNameAndVersion()
        {
            using (var window = new Window())
            {
                window.Cancel();
                string shown = null;

                window.Click("aboutProgramToolStripMenuItem");
                await Window.Answer<AboutProgramBox>(box =>
                {
                    shown = Window.Find(box, "lblProgramName").Text + " " + Window.Find(box, "lblVersion").Text;
                    ((Button)Window.Find(box, "btnOk")).PerformClick();
                });

                // The expected text is the program name, the word "Version" and the assembly
                // version, joined by single spaces.
                Assert.Equal(Constants.ProgramName + " Version " + typeof(MainForm).Assembly.GetName().Version, shown);
            }
        }

        [Fact]
        public async Task ExitIsRefusedWhileARunIsBusy()
        {
            using (var window = new Window())
            {
                window.Connect(Server, "sa", "StandIn#1");
                window.Click("troubleshooterToolStripMenuItem");
                window.WaitFor(() => window.ConsoleText.Contains(BrasaFenResources.RetrievingData));

                // The refusal box is matched by its Information title.
                Task refused = Window.Answer<Form>(box => box.Close(), box => box.Text == CommandsResources.Information);
                window.Click("exitToolStripMenuItem");

                await refused;
                Assert.True(window.Get(() => window.Form.Visible));
                // Nothing is printed about exiting, which shows that Exit stopped at the refusal.
                Assert.DoesNotContain(Resources.ExitingApplication, window.ConsoleText);
                // The run goes on to its report; then the window closes (Dispose) as Exit closes it.
                Assert.Equal(18456, _server.FailLogin("bob", "wrong"));
                // A second ready message means the run finished. Only then is Dispose able to
                // close the window.
                window.WaitFor(() => Window.Count(window.ConsoleText, BrasaFenResources.XEventSessionReady) == 2);
            }
        }
    }

    /// <summary>
    /// The window as a user sees it, run on the one thread that pumps Windows Forms messages for
    /// all the tests, as Program.Main runs it. The test clicks its menu items and reads its console
    /// and status bar on that thread, and answers each dialog on the dialog's own thread.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        /// <summary>
        /// This is the longest time any wait in these tests will wait.
        /// </summary>
        public static readonly TimeSpan Patience = TimeSpan.FromMinutes(2);
        /// <summary>
        /// A static field initializer runs no later than the first read of the field, so the first
        /// use of Ui starts the thread.
        /// </summary>
        private static readonly Control Ui = StartUiThread();
        public readonly MainForm Form;
        /// <summary>
        /// The writer in place when the window was made is put back by Dispose.
        /// </summary>
        private readonly TextWriter _out = Console.Out;

        /// <summary>
        /// Mono posts the BackgroundWorker completions of every thread to one hidden control, made
        /// by the first thread that used Windows Forms; once that thread stops pumping, no
        /// completion runs again. So one thread pumps for the whole test run and owns that control.
        /// Application.Exit would end its loop, so the tests close the window instead of exiting.
        /// </summary>
        private static Control StartUiThread()
        {
            // Mono's X input-method support now and then crashes a process that opens and closes
            // many windows; the tests type no text through it.
            Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
            // These locals are set on the new thread and read here after started is signalled.
            Control ui = null;
            System.Windows.Forms.Timer wakeup = null;
            Exception failure = null;
            var started = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                try
                {
                    // Controls created next on this thread get the Windows Forms context, so work
                    // posted to it runs on this thread.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    ui = new Control();
                    ui.CreateControl();
                    // Mono's message loop now and then misses the wake-up of a cross-thread Invoke
                    // and sleeps on; a timer makes it look at its queue every tenth of a second.
                    wakeup = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
                    // Reads a private static field of Mono's context class by name. On a runtime
                    // without that field nothing is set.
                    FieldInfo hidden = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
                    if (hidden != null)
                        hidden.SetValue(null, ui);
                }
                catch (Exception ex)
                {
                    failure = ex;
                    return;
                }
                finally
                {
                    // Signalled in finally so the waiting thread is released both after a failure
                    // and after success.
                    started.Set();
                }
                // A message loop with no form runs until Application.Exit, which the tests never
                // call.
                Application.Run();
                // Keeps the timer reachable for as long as the loop runs, so it is not collected
                // and stopped.
                GC.KeepAlive(wakeup);
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment for its dialogs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The start is waited for here so that a failure on the new thread is rethrown on the
            // caller's thread.
            if (!started.Wait(Patience))
                throw new TimeoutException("Windows Forms did not start.");
            if (failure != null)
                throw failure;
            return ui;
        }

        /// <summary>Starts the Windows Forms thread, if not yet, before a test shows any form.</summary>
        public static void Start()
        {
            // Reading the field is enough to force the static initializer.
            Ui.GetHashCode();
        }

        public Window()
        {
            MainForm form = null;
            var created = new ManualResetEventSlim();
            // Shown opens the Connect dialog, modal, so the window is shown without waiting for it.
            Ui.BeginInvoke(AsUser(() =>
            {
                try
                {
                    // The form is created on the UI thread so that it and its controls belong to
                    // the message loop.
                    form = new MainForm();
                }
                finally
                {
                    // Signalled in finally so the test thread is not left waiting if the MainForm
                    // constructor throws.
                    created.Set();
                }
                form.Show();
            }));
            created.Wait();
            Form = form;
            // Form.Invoke and BeginInvoke need a window handle, so nothing may use them before
            // this.
            WaitFor(() => Form.IsHandleCreated);
        }

        /// <summary>Answers the Connect dialog shown at start and waits until the session is ready.</summary>
        public void Connect(string server, string login, string password)
        {
            // Blocks until the dialog is found and answered, then waits for the session that the
            // connection prepares.
            Answer<ConnectionForm>(dialog => Fill(dialog, server, login, password)).Wait();
            WaitFor(() => Status("lblXEventStatus") == SessionState(Resources.XEventSessionReady));
        }

        /// <summary>Cancels the Connect dialog shown at start.</summary>
        public void Cancel()
        {
            Answer<ConnectionForm>(dialog => ((Button)Find(dialog, "btnCancel")).PerformClick()).Wait();
        }

        /// <summary>
        /// Mono runs an invoked delegate in the caller's context, so a click made from a test thread
        /// would start the program's background workers without the window's synchronization
        /// context; a user's click has it.
        /// </summary>
        private static MethodInvoker AsUser(MethodInvoker action)
        {
            return () =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                action();
            };
        }

        /// <summary>
        /// The fields are filled in the same order a user fills them before clicking Connect.
        /// </summary>
        public static void Fill(ConnectionForm dialog, string server, string login, string password)
        {
            Find(dialog, "cbServers").Text = server;
            Find(dialog, "txtLogin").Text = login;
            Find(dialog, "txtPassword").Text = password;
            ((Button)Find(dialog, "btnConnect")).PerformClick();
        }

        public void Click(string menuItem)
        {
            // BeginInvoke returns at once because many menu items open modal dialogs that would
            // otherwise block the test.
            Form.BeginInvoke(AsUser(() => Item(menuItem).PerformClick()));
        }

        public T Get<T>(Func<T> read)
        {
            // Runs the read on the UI thread and waits for it. The returned object is cast back to
            // T.
            return (T)Form.Invoke(read);
        }

        public ToolStripItem Item(string name)
        {
            // Menu and status items are read through the form's private fields of the same name.
            return (ToolStripItem)Field(Form, name);
        }

        public string Status(string label)
        {
            return Get(() => Item(label).Text);
        }

        public string ConsoleText
        {
            // The text comes from the first child control of the form's console field.
            get { return Get(() => ((ConsoleField)Field(Form, "ucConsole")).Controls[0].Text); }
        }

        public void WaitFor(Func<bool> condition)
        {
            // If the wait times out, the exception includes the console text to show what the
            // window printed.
            WaitFor(condition, () => ConsoleText);
        }

        public static string SessionState(string state)
        {
            return string.Format(Resources.XEventSessionState, state);
        }

        public static string ConnectionState(string state)
        {
            return string.Format(Resources.ConnectionStateTextFormat, Resources.ConnectionState, state);
        }

        public static object Field(object owner, string name)
        {
            // Only fields declared on the object's own type are found. An unknown name makes
            // GetField return null, and the GetValue call on it then throws.
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public static Control Find(Control parent, string name)
        {
            // The search includes nested controls. Single throws when there is no match or more
            // than one.
            return parent.Controls.Find(name, true).Single();
        }

        public static int Count(string text, string part)
        {
            int count = 0;
            // Counts matches that do not overlap. For example, "aaaa" with "aa" finds positions 0
            // and 2, giving 2.
            for (int at = text.IndexOf(part); at >= 0; at = text.IndexOf(part, at + part.Length))
                count++;
            return count;
        }

        public static Form[] OpenForms()
        {
            while (true)
            {
                try
                {
                    // Copying to an array takes a snapshot, so the caller can filter it while
                    // forms keep opening and closing.
                    return Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                    // The collection changed while it was read; read it again.
                }
            }
        }

        /// <summary>
        /// Waits in the background for a shown dialog of the type (and match), then answers it on
        /// the dialog's own thread.
        /// </summary>
        public static Task Answer<T>(Action<T> answer, Func<T, bool> match = null) where T : Form
        {
            // Runs in the background so the caller can start it before the action that shows the
            // dialog, and await it afterwards.
            return Task.Run(() =>
            {
                T dialog = null;
                // A dialog must be visible and have a handle before Invoke on it can run.
                WaitFor(() => (dialog = OpenForms().OfType<T>().FirstOrDefault(
                    form => form.Visible && form.IsHandleCreated && (match == null || match(form)))) != null);
                // Invoke waits for the answer, so an exception thrown by the answer fails the
                // task.
                dialog.Invoke(AsUser(() => answer(dialog)));
            });
        }

        public static void WaitFor(Func<bool> condition, Func<string> seen = null)
        {
            // Polls every 50 ms until the condition holds or the deadline passes.
            var deadline = DateTime.Now + Patience;
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("Not seen in time." + (seen == null ? string.Empty : "\n" + seen()));
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Puts back the writer and clears the program's console field before closing, so later
            // output does not go to a disposed control.
            Console.SetOut(_out);
            AppConsole.ConsoleField = null;
            // The form is closed instead of calling Application.Exit so the shared message loop
            // keeps running. A form shown with Show is disposed when it closes, which is what the
            // wait below checks for.
            Form.BeginInvoke(AsUser(Form.Close));
            WaitFor(() => Form.IsDisposed);
        }
    }
}
