/*
 * Checks the advice the diagnosis gives for nine refused logins, once through the console program
 * and once through BrasaFenFacade in this process, both against the StandInServer shared by the
 * class. FailEachKindOfLogin makes the refusals and pins the error number each one returns; each
 * test then looks for one piece of advice per refusal in the printed text or in the report.
 */
using System;
using System.Data.SqlClient;
using SQLLoginHelper.BrasaFen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The advice each kind of refused login gets from the diagnosis, in the console program and in
    /// the window's facade, against the stand-in SQL Server.
    /// </summary>
    public class DiagnosisTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;

        public DiagnosisTests(StandInServer server)
        {
            _server = server;
        }

        /// <summary>A Windows name with SQL authentication, a disabled login (right and wrong password),
        /// a locked-out one, an expired and a must-change password, a login denied CONNECT SQL, a
        /// default database that is offline and one without a user for the login.</summary>
        private void FailEachKindOfLogin()
        {
            // Four of these refusals return 18456 and two return 4064, so the number alone does
            // not tell them apart; only the advice asserted in the tests shows that the diagnosis
            // separated each case.
            Assert.Equal(18456, _server.FailLogin(@"CONTOSO\alice", "x"));
            // carol is refused twice: with the right password the error is 18470, with a wrong one
            // 18456, and the advice differs between the two.
            Assert.Equal(18470, _server.FailLogin("carol", "CarolPass1"));
            Assert.Equal(18456, _server.FailLogin("carol", "wrong"));
            Assert.Equal(18486, _server.FailLogin("dave", "DavePass1"));
            Assert.Equal(18487, _server.FailLogin("erin", "ErinPass1"));
            Assert.Equal(18488, _server.FailLogin("frank", "FrankPass1"));
            Assert.Equal(18456, _server.FailLogin("gina", "GinaPass1"));
            Assert.Equal(4064, _server.FailLogin("hank", "HankPass1"));
            Assert.Equal(4064, _server.FailLogin("ivan", "IvanPass1"));
        }

        [Fact]
        public void TheConsoleProgramAdvisesOnEachKindOfRefusal()
        {
            using (var run = new ConsoleRun(_server.ConnectionString()))
            {
                run.WaitFor("Press 'A' after you hit 'Login failed' error or 'C' for exit.");
                FailEachKindOfLogin();
                run.Send("A");
                run.WaitFor("Do you want to save this repot to a file? (Y/N)");
                run.Send("N");
                // The first "N" answers the save question and the second answers the question
                // about sending the data, which the diagnosis asks after it; both lines wait in
                // standard input until read.
                run.Send("N");
                string printed = run.Finish();

                Assert.Contains(@"You must use a trusted connection to login as 'CONTOSO\alice'.", printed);
                Assert.Contains("The login 'carol' is disabled and the password provided is incorrect.", printed);
                Assert.Contains("The login 'carol' is disabled.", printed);
                Assert.Contains("The login 'dave' is locked out because LockoutThreshold has been reached.", printed);
                Assert.Contains("ALTER LOGIN 'erin'", printed);
                Assert.Contains("The login password was set with the MUST_CHANGE option.", printed);
                Assert.Contains("CONNECT SQL permission has been Denied to 'gina'", printed);
                Assert.Contains("by sa.", printed);
                Assert.Contains("The status of the database is: OFFLINE", printed);
                Assert.Contains("Login 'ivan' is not mapped to any database user who has a CONNECT permission in the database.", printed);
            }
        }

        [Fact]
        public void TheWindowsFacadeAdvisesOnEachKindOfRefusal()
        {
            using (var connection = new SqlConnection(_server.ConnectionString()))
            {
                connection.Open();
                // The session is created on an open connection before any login fails, so all the
                // refusals below happen while it exists, and the run later reads them from it.
                var session = BrasaFenFacade.CreateXEventSession(connection);
                FailEachKindOfLogin();
                // This extra refusal for an unknown name is what brings the suggestion of bob into
                // the report.
                Assert.Equal(18456, _server.FailLogin("bobb", "x"));
                string report = BrasaFenFacade.AuthenticationTroubleshooterRun(session).GalvefenReport.GetContent();

                // Expected texts are built from the same resource strings with the names in
                // quotes, so these checks keep matching if the resource wording changes.
                Assert.Contains(BrasaFenResources.DidYouMeanThisLogin + Environment.NewLine + "bob", report);
                Assert.Contains(string.Format(BrasaFenResources.YouMustUseTrustedConnectionToLoginAs, @"'CONTOSO\alice'"), report);
                Assert.Contains(string.Format(BrasaFenResources.LoginDisabledAndPasswordIsIncorrect, "'carol'"), report);
                Assert.Contains(string.Format(BrasaFenResources.LoginIsDisabled, "'carol'"), report);
                Assert.Contains(string.Format(BrasaFenResources.LoginLockedOut, "'dave'"), report);
                Assert.Contains("ALTER LOGIN 'erin'", report);
                Assert.Contains(BrasaFenResources.TheLoginPasswordWasSetWithTheMUST_CHANGEOption, report);
                Assert.Contains(string.Format(BrasaFenResources.ConnectSqlPermissionHasBeenDeniedTo, "'gina'"), report);
                Assert.Contains(string.Format(BrasaFenResources.StatusOfDbIs, "OFFLINE"), report);
                Assert.Contains(string.Format(BrasaFenResources.LoginNotMapped, "'ivan'"), report);
            }
        }
    }
}
