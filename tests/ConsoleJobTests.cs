/*
 * Drives the built console program through its jobs end to end: each test starts a ConsoleRun in a
 * fresh folder, waits for a prompt, has the shared StandInServer refuse logins as a second client,
 * answers the prompts through standard input and then checks the printed text and any files left
 * in the run's folder. The prompt texts must match the output exactly, since WaitFor looks for
 * them as substrings and throws after two minutes or once the process has exited without printing
 * them.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The console program's jobs, run from the built BrasaFen.exe against the stand-in SQL Server
    /// as a user runs them: the test answers the prompts and fails logins as a second client.
    /// </summary>
    public class ConsoleJobTests : IClassFixture<StandInServer>
    {
        /// <summary>
        /// IClassFixture makes xUnit create one StandInServer for this class and pass that same
        /// instance to every test in it.
        /// </summary>
        private readonly StandInServer _server;

        public ConsoleJobTests(StandInServer server)
        {
            _server = server;
        }

        [Fact]
        public void MonitorCountsTheFailuresByTypeApplicationHostAndUser()
        {
            using (var run = new ConsoleRun(_server.ConnectionString(), "-M"))
            {
                // The failures are made after this prompt appears and before 'A' is sent, so they
                // happen while the monitor is running.
                run.WaitFor("Press 'A' when you are ready to to get the statistics or 'C' for exit.");
                Assert.Equal(18456, _server.FailLogin("bob", "wrong"));
                Assert.Equal(18456, _server.FailLogin("bobb", "wrong"));
                Assert.Equal(18456, _server.FailLogin("bob", "wrong again"));
                run.Send("A");
                run.WaitFor("Do you want to save this repot to a file? (Y/N)");
                run.Send("N");
                string printed = run.Finish();

                Assert.Contains("Time elapsed: ", printed);
                // Worked count: three refusals in all, the two for bob under state 8 and the one
                // for bobb under state 5, and all three come from this machine, so the host line
                // shows 3 as well.
                Assert.Contains("Total number of 'Login failed' errors:     3", printed);
                Assert.Contains("18456, 8:        2", printed);
                Assert.Contains("18456, 5:        1", printed);
                // The search starts at the application heading because ":       3" alone would
                // also match the host line above it.
                Assert.Contains(":       3", printed.Substring(printed.IndexOf("Errors by Client Application:")));
                Assert.Contains(Environment.MachineName + ":       3", printed);
                Assert.Contains("bob:       2", printed);
                Assert.Contains("bobb:       1", printed);
            }
        }

        [Fact]
        public void DiagnosisPrintsTheAdviceForEachFailureAndSavesTheReport()
        {
            using (var run = new ConsoleRun(_server.ConnectionString()))
            {
                run.WaitFor("Press 'A' after you hit 'Login failed' error or 'C' for exit.");
                Assert.Equal(18456, _server.FailLogin("bobb", "x"));
                Assert.Equal(18456, _server.FailLogin("bob", "wrong"));
                // With the right password but the database Salse the refusal is 4060, which is why
                // the program later asks for a database name and gets "Salse".
                Assert.Equal(4060, _server.FailLogin("bob", "BobPass1", "Salse"));
                run.Send("A");
                run.WaitFor("Enter the name of the database. If you don't know the name, press 'Enter'.");
                run.Send("Salse");
                run.WaitFor("Do you want to save this repot to a file? (Y/N)");
                run.Send("Y");
                // The file name is sent right after "Y" without waiting; report.txt lands in
                // run.Folder because that is the program's working directory.
                run.Send("report.txt");
                run.WaitFor("Do you want to save all the data and send it to Microsoft for investigation? (Y/N)");
                run.Send("N");
                string printed = run.Finish();

                Assert.Contains("The following SQL Server logins exist on this instance:", printed);
                Assert.Contains("Did you mean this login:" + Environment.NewLine + "bob", printed);
                Assert.Contains("The password supplied for login 'bob' is incorrect.", printed);
                Assert.Contains("Database Salse does not exist on this instance.", printed);
                Assert.Contains("Did you mean this database?", printed);
                Assert.Contains("The report has been saved.", printed);
                string saved = File.ReadAllText(Path.Combine(run.Folder, "report.txt"));
                Assert.Contains("The password supplied for login 'bob' is incorrect.", saved);
            }
        }

        [Fact]
        public void CancellingAtThePromptEndsTheRunWithoutAnalysis()
        {
            using (var run = new ConsoleRun(_server.ConnectionString()))
            {
                run.WaitFor("Press 'A' after you hit 'Login failed' error or 'C' for exit.");
                // Cancelling skips the analysis, but the save question still follows, so it must
                // be answered before the run can finish.
                run.Send("C");
                run.WaitFor("Do you want to save this repot to a file? (Y/N)");
                run.Send("N");
                string printed = run.Finish();

                Assert.DoesNotContain("Retrieving", printed);
                Assert.DoesNotContain("Connection has been lost", printed);
            }
        }

        [Fact]
        public void AnExistingReportFileIsAppendedToWhenAsked()
        {
            using (var run = new ConsoleRun(_server.ConnectionString()))
            {
                // The file is written before the first prompt, and its presence is what makes the
                // program ask Overwrite/Append/Cancel.
                File.WriteAllText(Path.Combine(run.Folder, "report.txt"), "earlier report");
                run.WaitFor("Press 'A' after you hit 'Login failed' error or 'C' for exit.");
                run.Send("C");
                run.WaitFor("Do you want to save this repot to a file? (Y/N)");
                run.Send("Y");
                run.Send("report.txt");
                run.WaitFor("Overwrite/ Append/ Cancel? (O/A/C)");
                run.Send("A");
                run.WaitFor("The report has been saved.");
                run.Finish();

                string saved = File.ReadAllText(Path.Combine(run.Folder, "report.txt"));
                // Appending keeps the old text at the start and adds the new report after it,
                // beginning with a line of '=' characters.
                Assert.StartsWith("earlier report", saved);
                Assert.Contains("=========================================================", saved);
            }
        }

        [Fact]
        public void AnInvalidConnectionStringIsReportedAndLogged()
        {
            // The unknown keyword makes the program stop without any prompt, so the test only
            // waits for the exit instead of calling Finish.
            using (var run = new ConsoleRun("Server=127.0.0.1;Frobnicate=yes"))
            {
                string printed = run.WaitForExit();

                Assert.Contains("Invalid connection string.", printed);
                // The log is lowered before the search so the test does not depend on the case in
                // which the keyword is logged.
                Assert.Contains("frobnicate", File.ReadAllText(Path.Combine(run.Folder, "GALVEFENErrorLog.txt")).ToLowerInvariant());
            }
        }

        [Fact]
        public void AServerThatDoesNotAnswerIsReported()
        {
            // Port 1 on the local host with a three-second timeout makes the connect fail quickly;
            // the program still prints its exit prompt, so Finish is used.
            using (var run = new ConsoleRun("Server=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=3"))
            {
                Assert.Contains("Cannot connect with the given connection string.", run.Finish());
            }
        }
    }
}
