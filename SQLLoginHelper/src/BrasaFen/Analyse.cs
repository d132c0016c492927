/*
 * Turns one failed-login event, held as a DataRow with columns such as err_message, err_time,
 * err_number, err_state, Db_name, RB_Error and session_id, into diagnostic text written to a
 * ReportDetails report. There is one public handler per failure reason, and all of them share the
 * signature (DataRow, SqlConnection, ReportDetails). Many handlers query catalog views such as
 * sys.server_principals, sys.server_permissions and sys.databases over the given connection to
 * find logins, denied permissions, database state or similar-sounding names. Six handlers read and
 * update AnalyseErrors.LastError and LastStatus so that a repeated error number and state pair is
 * reported once. GetStatistics separately reads extended-event files and writes counts grouped by
 * error, application, host and user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml.XPath;
using SQLLoginHelper.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.BrasaFen
{
    /// <summary>
    /// Holds no state of its own; the only shared state it touches is AnalyseErrors.LastError and
    /// LastStatus. Because the public handlers share one parameter list, any of them can stand in
    /// for another where a handler of that shape is expected.
    /// </summary>
    internal static class Analyse
    {
        #region Constant Variables

        /// <summary>
        /// Goes between a statistics label and its count in GetStatistics output. For example, an
        /// application name X with count 12 is written as X, then this separator, then 12.
        /// </summary>
        private const string StatisticsSeparator = ":        ";
        /// <summary>
        /// Joins err_number and err_state in the errors-by-type list. For example, number 100,
        /// state 2 and count 3 are written as "100, 2", then StatisticsSeparator, then 3.
        /// </summary>
        private const string StatisticsValuesSeparator = ", ";

        #endregion

        #region Private and Public Functions

        /// <summary>
        /// Fallback handler that records only the event's message and time and runs no server
        /// query.
        /// </summary>
        public static void LoginFailedDefault(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
        }

        /// <summary>
        /// Nearly every handler starts with this call, so each report entry opens with the raw
        /// server message followed by the time formatted through the ErrorTime resource. Both
        /// columns must exist in the row, because the DataRow indexer throws on an unknown column
        /// name. A DBNull value prints as an empty string.
        /// </summary>
        private static void WriteErrorAndTime(DataRow errorReader, ReportDetails galvefenReport)
        {
            galvefenReport.Write(errorReader["err_message"].ToString());
            galvefenReport.WriteFormat(BrasaFenResources.ErrorTime, errorReader["err_time"].ToString());
        }

        /// <summary>
        /// Writes nothing, so choosing this handler for an event keeps that event out of the report
        /// altogether.
        /// </summary>
        public static void LoginFailedDefaultNoOutput(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
        }
        
        /// <summary>
        /// Login Name or account name could be misspelled, which causes this failure.
        /// </summary>
        /// <param name="errorReader">Event containing failed login.</param>
        /// <param name="serverConnection">A serverConnection to the sql server.</param>
        /// <param name="galvefenReport">Report the analysis is written to.</param>
        public static void LoginFailedSecurityGetLogin1(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            // Delegates entirely to LoginFailedSecurityGetLogin2, so both cases produce identical
            // report text.
            LoginFailedSecurityGetLogin2(errorReader,serverConnection,galvefenReport);
        }
        
        /// <summary>
        /// Writes the message and time, then the API failure details from CheckApiFailures. The
        /// third argument is true here, as in the bad-password, bad-result and
        /// FastCheckServerAccess2 handlers; the impersonation and FastCheckServerAccess1 handlers
        /// pass false.
        /// </summary>
        public static void LoginFailedSecurityUnprotectMem(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            AnalyseErrors.CheckApiFailures(errorReader, galvefenReport, true);
        }

        /// <summary>
        /// Runs three steps in order. It lists every SQL Server authentication login, then the
        /// logins whose SOUNDEX code equals that of the name in the event, and finally adds a
        /// trusted-connection hint when that name contains a backslash. The first reader is closed
        /// before the second ExecuteReader on the same connection, because a connection normally
        /// allows only one open reader unless MARS is enabled.
        /// </summary>
        public static void LoginFailedSecurityGetLogin2(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            SqlDataReader serverReader = null;
            try
            {
                // In sys.server_principals, type 'S' selects SQL logins. Each name is written on
                // its own report line.
                SqlCommand serverCommand = new SqlCommand("Select name from sys.server_principals where type = 'S'",serverConnection);
                serverReader = serverCommand.ExecuteReader();
                galvefenReport.Write(BrasaFenResources.YouAreTryingToUseSQLServerAuthenitification);
                galvefenReport.Write(BrasaFenResources.VerifyLoginSpelling);
                while (serverReader.Read())
                {
                    galvefenReport.Write(serverReader.GetValue(0).ToString());
                }
                CloseReader(serverReader);
                string userName = GetUserName(errorReader);
                // The name is placed between the SOUNDEX parentheses with no surrounding quotes,
                // so the statement parses only if the value from GetUserName already carries its
                // own quoting. SOUNDEX matches names that sound alike; for example, Robert and
                // Rupert both yield R163, so a login Rupert would be suggested for an event naming
                // Robert.
                serverCommand.CommandText = string.Format("Select name from sys.server_principals where SOUNDEX(name)= SOUNDEX({0}) and type = 'S'", userName);
                serverReader = serverCommand.ExecuteReader();
                while (serverReader.Read())
                {
                    // The DidYouMeanThisLogin heading is written before every match, so several
                    // similar logins repeat the heading.
                    galvefenReport.Write(BrasaFenResources.DidYouMeanThisLogin);
                    galvefenReport.Write(serverReader.GetValue(0).ToString());
                }
                CloseReader(serverReader);
                // A backslash marks the DOMAIN\account form of a Windows account, which cannot
                // sign in through SQL authentication. That is why the trusted-connection hint is
                // added.
                if (userName.Contains("\\"))
                {
                    galvefenReport.Write(BrasaFenResources.IfYouAreUsingWindowsLoginCheckTrustedConnection);
                }
            }
            catch (SqlException e)
            {
                // Report lines written before the failure stay in the report; the handler then
                // returns normally.
                HandleException(e);
            }
            finally
            {
                // Closes whichever reader an exception may have left open; CloseReader ignores a
                // null reference.
                CloseReader(serverReader);
            }
        }
        
        /// <summary>
        /// Runs no query. It explains that SQL authentication was attempted with a Windows account
        /// name, and puts that name into two formatted messages.
        /// </summary>
        public static void LoginFailedSecurityLoginType(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            galvefenReport.Write(BrasaFenResources.YouAreTryingToUseSQLAuthWhileUsingWindowsAccount);
            string userName = GetUserName(errorReader);
            galvefenReport.WriteFormat(BrasaFenResources.WindowsAccountDoesntExistOnThisInstance,userName);
            galvefenReport.WriteFormat(BrasaFenResources.YouMustUseTrustedConnectionToLoginAs,userName);
        }

        /// <summary>
        /// Thin wrapper so that handlers in this class share one way of extracting the name from
        /// the event row.
        /// </summary>
        private static string GetUserName(DataRow errorReader)
        {
            return AnalyseErrors.GetUserName(errorReader);
        }
        
        /// <summary>
        /// Writes a ready-to-run script across three report lines (ALTER LOGIN name, ENABLE, GO).
        /// The name returned by GetUserName is inserted verbatim into that script.
        /// </summary>
        public static void LoginFailedSecurityLoginDisabled(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            string userName = GetUserName(errorReader);
            galvefenReport.WriteFormat(BrasaFenResources.LoginDisabledAndPasswordIsIncorrect, userName);
            galvefenReport.Write(BrasaFenResources.Execute);
            galvefenReport.WriteFormat("ALTER LOGIN {0}", userName);
            galvefenReport.Write("ENABLE");
            galvefenReport.Write("GO");
            galvefenReport.Write(BrasaFenResources.ToEnableAndConfirmThatPasswordIsValid);
        }

        /// <summary>
        /// Runs no query; it writes the message, time and a password-mismatch note naming the
        /// login.
        /// </summary>
        public static void LoginFailedSecurityPasswordNotMatch(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            string userName = GetUserName(errorReader);
            galvefenReport.WriteFormat(BrasaFenResources.PasswordForLoginIsIncorrect, userName);
        }
        
        /// <summary>
        /// Produces exactly the same output as LoginFailedSecurityBadResult: the API failure
        /// details followed by the DisableCheckPolicy hint.
        /// </summary>
        public static void LoginFailedSecurityBadPassword(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            AnalyseErrors.CheckApiFailures(errorReader, galvefenReport, true);
            galvefenReport.Write(BrasaFenResources.DisableCheckPolicy);
        }

        /// <summary>
        /// Same sequence as the bad-password handler, so the two events can only be told apart by
        /// the error message line.
        /// </summary>
        public static void LoginFailedSecurityBadResult(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            AnalyseErrors.CheckApiFailures(errorReader, galvefenReport, true);
            galvefenReport.Write(BrasaFenResources.DisableCheckPolicy);
        }

        /// <summary>
        /// Starts by calling CheckWhetherPermissionWasRevokedFromPrimaryPrincipal, which reports
        /// explicit denies and revokes and returns a status. Only when no deny or revoke was found
        /// (status "G") does it search for Windows groups that were denied CONNECT SQL, and it
        /// names only the groups the login belongs to. The endpoint and UAC guidance and the API
        /// details (flag false) are written in every outcome that reaches them.
        /// </summary>
        public static void LoginFailedSecurityFastCheckServerAccess1(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            SqlDataReader serverReader = null;
            SqlCommand serverCommand = null;
            // Filled by LoginFailedCheck with the login's token membership and read again by the
            // group filter below, so the same list instance must be passed to both.
            LinkedList<string> loginTokenMembership = new LinkedList<string>();
            try
            {
                // The command and reader are passed by ref so that a reader the helper leaves open
                // is still the one the finally block closes.
                Utils.Tuple<string> userAndStatus = CheckWhetherPermissionWasRevokedFromPrimaryPrincipal(errorReader, serverConnection, galvefenReport, ref serverCommand, ref serverReader, loginTokenMembership);
                string userName = userAndStatus.Field1;
                string status = userAndStatus.Field2;
                // Status codes: "G" is the starting value, "D" means an explicit deny was reported
                // and "R" means a revoke was reported. Only "G" leads on to the group search.
                if (status == "G")
                {
                    // Selects Windows groups (type 'G') whose CONNECT SQL permission (COSQ) is in
                    // state 'D', meaning denied. The query text has no placeholder.
                    serverCommand = new SqlCommand(string.Format(
                        @"use master
    select sp.name from sys.server_principals sp, sys.server_permissions spr
    where sp.principal_id = spr.grantee_principal_id and sp.type = 'G' and spr.type = 'COSQ' and spr.state = 'D'", 
                        userName), serverConnection);
                    serverReader = serverCommand.ExecuteReader();
                    bool memberDenied = false;
                    // Membership entries are stored in the marker-wrapped form, so each group name
                    // is wrapped the same way before the comparison. A denied group whose wrapped
                    // name is not in the list is skipped.
                    while (serverReader.Read())
                    {
                        // Only the denied groups the login is a member of are named.
                        if (!loginTokenMembership.Contains(AnalyseErrors.GetUserNameSurroundedByUserNameMarkers(serverReader.GetValue(0).ToString())))
                        {
                            continue;
                        }
                        // memberDenied makes the two heading lines appear once, before the first
                        // matching group, and not at all when no listed group matches.
                        if (!memberDenied)
                        {
                            galvefenReport.WriteFormat(BrasaFenResources.ConnectSqlPermissionHasBeenDeniedToAtLeastOneWindowsGroup, userName);
                            galvefenReport.Write(BrasaFenResources.FollowingWindowsGroupsDeniedToConnect);
                            memberDenied = true;
                        }
                        galvefenReport.Write(serverReader.GetValue(0).ToString());
                    }
                    CloseReader(serverReader);
                }
                galvefenReport.WriteFormat(BrasaFenResources.PermissionToConnectToSpecifiedEndpoint, userName);
                galvefenReport.Write(BrasaFenResources.WinVistaUAC);
                galvefenReport.Write(BrasaFenResources.ThereforeSQLServerDoesnotRecognizeBUILTIN_AdminGroup);
                galvefenReport.Write(BrasaFenResources.AddThisWindowsAccountExplicitly);
                // Passes false here, unlike FastCheckServerAccess2, which passes true.
                AnalyseErrors.CheckApiFailures(errorReader, galvefenReport, false);
            }
            catch (SqlException ex)
            {
                HandleException(ex);
            }
            finally
            {
                CloseReader(serverReader);
            }
        }

        /// <summary>
        /// Runs the same deny and revoke checks as FastCheckServerAccess1 but with a fresh list
        /// whose contents are discarded afterwards, so there is no group search. It then writes the
        /// endpoint hint and the API details with flag true.
        /// </summary>
        public static void LoginFailedSecurityFastCheckServerAccess2(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            SqlCommand serverCommand = null;
            SqlDataReader serverReader = null;
            try
            {
                Utils.Tuple<string> userAndStatus = CheckWhetherPermissionWasRevokedFromPrimaryPrincipal(errorReader, serverConnection, galvefenReport, ref serverCommand, ref serverReader, new LinkedList<string>());
                string userName = userAndStatus.Field1;
                galvefenReport.WriteFormat(BrasaFenResources.PermissionToConnectToSpecifiedEndpoint, userName);
                AnalyseErrors.CheckApiFailures(errorReader, galvefenReport, true);
            }
            catch (SqlException ex)
            {
                HandleException(ex);
            }
            finally
            {
                CloseReader(serverReader);
            }
        }

        /// <summary>
        /// First runs LoginFailedCheck. If no deny was reported (status "G"), it looks for a server
        /// principal with the event's user name that has no COSQ row at all in
        /// sys.server_permissions. It returns a tuple of the user name and the possibly updated
        /// status.
        /// </summary>
        private static Utils.Tuple<string> CheckWhetherPermissionWasRevokedFromPrimaryPrincipal(DataRow errorReader, SqlConnection serverConnection, ReportDetails galvefenReport, 
            ref SqlCommand serverCommand, ref SqlDataReader serverReader, LinkedList<string> loginTokenMembership)
        {
            string userName;
            string status;
            LoginFailedCheck(errorReader, serverConnection, galvefenReport, ref serverReader, ref serverCommand, out userName, out status, loginTokenMembership);
            if (status == "G")
            {
                // {0} again goes into the statement unquoted. If no principal has that name, the
                // query returns no rows and the status stays "G".
                serverCommand = new SqlCommand(string.Format(
                    @"use master
    select sp.name from sys.server_principals sp
    where sp.name = {0} and sp.principal_id NOT IN (Select spr.grantee_principal_id from sys.server_permissions spr where spr.type = 'COSQ')", userName), serverConnection);
                serverReader = serverCommand.ExecuteReader();
                // Any row means the login exists but holds neither a grant nor a deny of CONNECT
                // SQL. That situation is reported as revoked, and the status becomes "R".
                if (serverReader.HasRows)
                {
                    galvefenReport.WriteFormat(BrasaFenResources.ConnectSqlPermissionHasBeenRevoked,userName);
                    status = "R";
                }
                CloseReader(serverReader);
            }
            return new Utils.Tuple<string>(userName, status);
        }

        /// <summary>
        /// Writes the message and time, then fills loginTokenMembership with the principals whose
        /// permissions apply to this login. For each of them it queries the CONNECT and CONNECT SQL
        /// permission rows and reports denies at endpoint and server level. status starts as "G"
        /// and becomes "D" on the first deny; nothing sets it back.
        /// </summary>
        private static void LoginFailedCheck(DataRow errorReader, SqlConnection serverConnection, ReportDetails galvefenReport, 
            ref SqlDataReader serverReader, ref SqlCommand serverCommand, out string userNameProvided, out string status, LinkedList<string> loginTokenMembership)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            userNameProvided = AnalyseErrors.GetUserName(errorReader);
            // For a name containing a backslash, the batch first stores the Windows group paths
            // from xp_logininfo 'all' in a table variable. It then unions three sources: server
            // role memberships, group paths that match server principals, and each principal
            // paired with itself. It keeps rows for the given name or for public, which adds
            // public's own permissions to the check. {0} appears unquoted in both CHARINDEX and
            // the WHERE clause.
            AnalyseErrors.GetLoginTokenMembership(serverConnection, loginTokenMembership, string.Format(
@"declare @tmp_lgns table(account_name varchar(255), type varchar(255), privilege varchar(255), [mapped login name] varchar(255), [permission path] varchar(255))
    if(CHARINDEX('\',{0}) != 0) 
    begin
        insert @tmp_lgns
        exec xp_logininfo {0}, 'all'
    end
    Select t.group_name from
        (Select sp.name as name, sp1.sid as sid, sp1.name as group_name from sys.server_role_members srm join sys.server_principals sp
            on srm.member_principal_id = sp.principal_id 
            join sys.server_principals sp1 on srm.role_principal_id = sp1.principal_id
        UNION
        Select srm.account_name as name, sp.sid as sid, sp.name as group_name from @tmp_lgns srm join sys.server_principals sp on srm.[permission path] = sp.name
        UNION
        Select sp.name as name, sp.sid as sid, sp.name as group_name from sys.server_principals sp) t
    where t.name = {0} or t.name = 'public'", userNameProvided), false);
            status = "G";
            // One permission query is run per membership entry, and each entry's reader is closed
            // before the next query runs.
            foreach (string userName in loginTokenMembership)
            {
                serverCommand =
                    new SqlCommand(
                        string.Format(
                            @"select sperms.class_desc, sperms.state, 'endpoint' = (Select se.name from sys.endpoints se where sperms.major_id = se.endpoint_id), 
    'grantor' = (select spr1.name from sys.server_principals spr1 where spr1.principal_id = sperms.grantor_principal_id) 
    from sys.server_permissions sperms, sys.server_principals spr
    where spr.name = {0} and sperms.type in ('CO','COSQ') and sperms.grantee_principal_id = spr.principal_id",
                            userName), serverConnection);
                serverReader = serverCommand.ExecuteReader();
                while (serverReader.Read())
                {
                    // Column positions follow the SELECT list: 0 is class_desc, 1 is state, 2 is
                    // the endpoint name from the subquery and 3 is the grantor's name.
                    string class_desc = serverReader.GetValue(0).ToString();
                    string state = serverReader.GetValue(1).ToString();
                    string grantor = serverReader.GetValue(3).ToString();
                    if (class_desc.Equals("ENDPOINT", StringComparison.OrdinalIgnoreCase))
                    {
                        string endpoint = serverReader.GetValue(2).ToString();
                        // In sys.server_permissions, state 'D' is DENY. Grant rows of either class
                        // write nothing.
                        if (state.Equals("D", StringComparison.OrdinalIgnoreCase))
                        {
                            galvefenReport.WriteFormat(BrasaFenResources.ConnectPermissionOnEndpoint, endpoint);
                            galvefenReport.WriteFormat(BrasaFenResources.ConnectPermissionTo, userName);
                            galvefenReport.WriteFormat(BrasaFenResources.DeniedBy, grantor);
                            // Several denies all get reported and status stays "D"; a later grant
                            // row cannot clear it.
                            status = "D";
                        }
                    }
                    else if (class_desc.Equals("SERVER", StringComparison.OrdinalIgnoreCase))
                    {
                        if (state.Equals("D", StringComparison.OrdinalIgnoreCase))
                        {
                            galvefenReport.WriteFormat(BrasaFenResources.ConnectSqlPermissionHasBeenDeniedTo, userName);
                            galvefenReport.WriteFormat(BrasaFenResources.DeniedBy, grantor);
                            status = "D";
                        }
                    }
                }
                CloseReader(serverReader);
            }
        }

        /// <summary>
        /// Takes the database name from the event's Db_name column. An empty name writes
        /// InvalidCurrentDb. Otherwise it looks the database up in sys.databases: an access mode
        /// other than MULTI_USER is reported, and a MULTI_USER database goes on to
        /// CheckUserMapping. If no database row is found, nothing follows the two opening lines.
        /// </summary>
        public static void LoginFailedLoginSwitchDb(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            string userNameProvided = GetUserName(errorReader);
            string databaseName = errorReader["Db_name"].ToString();
            SqlDataReader serverReader = null;
            // Written before the try block, so these two lines appear even if the lookup fails.
            galvefenReport.WriteFormat(BrasaFenResources.LoginDoesnotHaveAccessToTheCurrentDb, userNameProvided);
            galvefenReport.WriteFormat(BrasaFenResources.CurrentDbIs, databaseName);
            try
            {
                // A DBNull Db_name prints as an empty string, so a missing name takes the else
                // branch.
                if (!databaseName.Equals(String.Empty))
                {
                    SqlCommand serverCommand =
                        new SqlCommand(
                            @"select name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc
    from sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)
    where name = @databaseName", serverConnection);
                    // The name is sent as a parameter, so it needs no quoting inside the SQL text.
                    serverCommand.Parameters.AddWithValue("@databaseName", databaseName);
                    serverReader = serverCommand.ExecuteReader();
                    // The table is loaded only when there are rows; an empty table makes the loop
                    // below run zero times.
                    DataTable dbResultTable = new DataTable();
                    if (serverReader.HasRows)
                    {
                        dbResultTable.Load(serverReader);
                    }
                    // Closed before CheckUserMapping runs its own queries on the same connection.
                    CloseReader(serverReader);
                    foreach (DataRow dbInfoRow in dbResultTable.Rows)
                    {
                        if (!dbInfoRow["user_access_desc"].ToString().Equals("MULTI_USER", StringComparison.OrdinalIgnoreCase))
                        {
                            galvefenReport.WriteFormat(BrasaFenResources.AccessModeOfTheDbIs, dbInfoRow["user_access_desc"].ToString());
                        }
                        else
                        {
                            AnalyseErrors.CheckUserMapping(serverConnection, galvefenReport, userNameProvided, databaseName);
                        }
                    }
                }
                else
                {
                    galvefenReport.Write(BrasaFenResources.InvalidCurrentDb);
                }
            }
            catch (SqlException ex)
            {
                HandleException(ex);
            }
            finally
            {
                CloseReader(serverReader);
            }
        }

        /// <summary>
        /// Logs the exception and prints two console lines without rethrowing, so the calling
        /// handler ends normally after its catch block.
        /// </summary>
        private static void HandleException(Exception ex)
        {
            Logging.Handle(ex);
            Console.WriteLine(BrasaFenResources.SqlExceptionVerifyThatItWorking);
            Console.WriteLine(BrasaFenResources.SeeErrorLogsForDetails);
        }

        /// <summary>
        /// Asks the user for a database name in a modal dialog and then branches three ways. An
        /// empty name writes generic guidance with sample queries. A name with no visible database
        /// row writes a not-found note, the full database list and SOUNDEX suggestions. A found
        /// database goes on to MakeAnalysisOfFailedLoginSessionDb.
        /// </summary>
        public static void LoginFailedLoginSessionDbUseDbExplicit(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            string userNameProvided = GetUserName(errorReader);
            // These console lines appear before the dialog opens, and the dialog blocks until it
            // is closed.
            Console.WriteLine(BrasaFenResources.MoreInfoNeeded);
            Console.WriteLine(BrasaFenResources.YouTryingToConnectToAnExplicitlySpecifiedDb);
            string databaseName = EnterDatabaseName();
            SqlDataReader serverReader = null;
            try
            {
                if (!databaseName.Equals(String.Empty))
                {
                    SqlCommand serverCommand =
                        new SqlCommand(
                            @"select name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc
    from sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)
    where name = @databaseName", serverConnection);
                    serverCommand.Parameters.AddWithValue("@databaseName", databaseName);
                    serverReader = serverCommand.ExecuteReader();
                    if (!serverReader.HasRows)
                    {
                        //DB not exists on this instance or login has no permit to view it
                        galvefenReport.WriteFormat(BrasaFenResources.DbDoesnotExistOnThisInstance, databaseName);
                        galvefenReport.Write(BrasaFenResources.VerifyThatYouSpelledTheNameCorrectly);
                        galvefenReport.Write(BrasaFenResources.DbAvailable);
                        // Closed before the command is reused, because the connection's one reader
                        // slot is needed for the next query.
                        CloseReader(serverReader);
                        serverCommand.CommandText = "select name from sys.databases";
                        serverReader = serverCommand.ExecuteReader();
                        while (serverReader.Read())
                        {
                            galvefenReport.Write(serverReader.GetValue(0).ToString());
                        }
                        CloseReader(serverReader);
                        // The command still carries the @databaseName parameter added earlier, so
                        // this query can use it without adding it again. For example, an entered
                        // name "Sales" would also match a database named "Sails", since both have
                        // the same SOUNDEX code.
                        serverCommand.CommandText = "Select name from sys.databases where SOUNDEX(name)= SOUNDEX(@databaseName)";
                        serverReader = serverCommand.ExecuteReader();
                        while (serverReader.Read())
                        {
                            galvefenReport.Write(BrasaFenResources.DidYouMeanThisDb);
                            galvefenReport.Write(serverReader.GetValue(0).ToString());
                        }
                    }
                    else
                    {
                        DataTable dbResultTable = new DataTable();
                        dbResultTable.Load(serverReader);
                        CloseReader(serverReader);
                        // fAccessible starts as true, and the returned result is not used here.
                        MakeAnalysisOfFailedLoginSessionDb(serverConnection, galvefenReport, userNameProvided, databaseName, dbResultTable, true);
                    }
                }
                else
                {
                    // Reached when the dialog yields an empty name. The report then gets manual
                    // checks: the SelectFromDatabases query, and a sys.database_principals query
                    // to run inside the target database, each followed by GO.
                    galvefenReport.Write(BrasaFenResources.DbIsNotAccessible);
                    galvefenReport.Write(BrasaFenResources.DbCanBeNotAccessibleBecause);
                    galvefenReport.Write(BrasaFenResources.ToCheckTheDbStatusUseTheFollowingQuery);
                    galvefenReport.Write(TroubleshootQueriesForUser.SelectFromDatabases);
                    galvefenReport.Write("GO");
                    galvefenReport.Write(BrasaFenResources.ToCheckThatTheLoginHasAMappedUserRunFollowingQuery);
                    galvefenReport.Write("USE <database_name>");
                    galvefenReport.Write("GO");
                    galvefenReport.Write("SELECT * FROM sys.database_principals");
                    galvefenReport.Write("GO");
                }
            }
            catch (SqlException ex)
            {
                HandleException(ex);
            }
            finally
            {
                CloseReader(serverReader);
            }
        }

        /// <summary>
        /// ShowDialog blocks until the form closes. DBName is read before the using block disposes
        /// the form, and the dialog result is ignored, so whatever DBName holds is returned.
        /// </summary>
        private static string EnterDatabaseName()
        {
            using (EnterDBNameForm getDBName = new EnterDBNameForm())
            {
                getDBName.ShowDialog();
                return getDBName.DBName;
            }
        }
        
        /// <summary>
        /// Looks up the login's default_database_name. If that is empty, meaning the login is
        /// missing or has no default, it writes InvalidDefaultDbOrLoginDoesnotExist. If the
        /// database does not exist, it writes a dropped-database hint. Otherwise the row goes to
        /// MakeAnalysisOfFailedLoginSessionDb.
        /// </summary>
        public static void LoginFailedLoginSessionDbUseDbImplicit(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            string userNameProvided = GetUserName(errorReader);
            string databaseName = String.Empty;
            SqlDataReader serverReader = null;
            try
            {
                // The user name is inserted unquoted, as in the other name-based lookups.
                SqlCommand serverCommand =
                    new SqlCommand(
                        string.Format("Select default_database_name from sys.server_principals where name = {0}",
                                      userNameProvided), serverConnection);
                serverReader = serverCommand.ExecuteReader();
                // Each row overwrites databaseName, so the last row read wins. If there is no row,
                // the value stays empty.
                while (serverReader.Read())
                {
                    databaseName = serverReader.GetValue(0).ToString();
                }
                CloseReader(serverReader);
                if (!databaseName.Equals(String.Empty))
                {
                    // Reuses the same command with new text; the first query had no parameters, so
                    // adding @databaseName here does not duplicate one.
                    serverCommand.CommandText =
                        @"select name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc
    from sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)
    where name = @databaseName";
                    serverCommand.Parameters.AddWithValue("@databaseName", databaseName);
                    serverReader = serverCommand.ExecuteReader();
                    if (!serverReader.HasRows)
                    {
                        //DB doesn't exist on this instance
                        galvefenReport.WriteFormat(BrasaFenResources.DbDoesnotExistOnThisInstance,databaseName);
                        galvefenReport.Write(BrasaFenResources.IfTheDbHasBeenDroppedYouMustAlterTheLogin);
                    } 
                    else
                    {
                        DataTable dbResultTable = new DataTable();
                        dbResultTable.Load(serverReader);
                        CloseReader(serverReader);
                        MakeAnalysisOfFailedLoginSessionDb(serverConnection, galvefenReport, userNameProvided, databaseName, dbResultTable, true);
                    }
                }
                else
                {
                    galvefenReport.Write(BrasaFenResources.InvalidDefaultDbOrLoginDoesnotExist);
                }
            }
            catch (SqlException ex)
            {
                HandleException(ex);
            }
            finally
            {
                CloseReader(serverReader);
            }
        }

        /// <summary>
        /// Makes an analysis on failures which are caused by the state of the DB.
        /// If  such failures were found, FALSE will be returned
        /// </summary>
        private static bool MakeAnalysisOfFailedLoginSessionDb(SqlConnection serverConnection, ReportDetails galvefenReport, string userNameProvided, string databaseName, DataTable dbResultTable, bool fAccessible)
        {
            // Handles each database row in turn. It first writes DbOnlineNotRestricted, then a
            // separate line for each failed check: state not ONLINE, access not MULTI_USER, or
            // mirroring role MIRROR. Once fAccessible is false it stays false. For example, a
            // RESTORING, MULTI_USER database with no mirror writes the status line, skips the
            // user-mapping check and returns false.
            foreach (DataRow dbInfoRow in dbResultTable.Rows)
            {
                galvefenReport.WriteFormat(BrasaFenResources.DbOnlineNotRestricted,databaseName);
                if (!dbInfoRow["state_desc"].ToString().Equals("ONLINE", StringComparison.OrdinalIgnoreCase))
                {
                    fAccessible = false;
                    // Db isn't accessible
                    galvefenReport.WriteFormat(BrasaFenResources.StatusOfDbIs, dbInfoRow["state_desc"].ToString());
                }
                if (!dbInfoRow["user_access_desc"].ToString().Equals("MULTI_USER", StringComparison.OrdinalIgnoreCase))
                {
                    //DB isn't multi-user DB - fail
                    fAccessible = false;
                    galvefenReport.WriteFormat(BrasaFenResources.AccessModeOfTheDbIs,dbInfoRow["user_access_desc"].ToString());
                }
                // With no mirroring row, the left join yields a null role, which prints as an
                // empty string and does not equal MIRROR.
                if (dbInfoRow["mirroring_role_desc"].ToString().Equals("MIRROR", StringComparison.OrdinalIgnoreCase))
                {
                    fAccessible = false;
                    galvefenReport.WriteFormat(BrasaFenResources.DbIsAMirrorOfTheDb, dbInfoRow["mirroring_partner_instance"].ToString());
                }
                // The user mapping is checked only when every previous test on every row so far
                // has passed.
                if (fAccessible)
                {
                    AnalyseErrors.CheckUserMapping(serverConnection, galvefenReport, userNameProvided, databaseName);
                }
            }
            return fAccessible;
        }

        /// <summary>
        /// Writes the message and time, then the API failure details with flag false; it runs no
        /// query.
        /// </summary>
        public static void LoginFailedSecurityImpersonationOrToken(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            AnalyseErrors.CheckApiFailures(errorReader, galvefenReport, false);
        }

        /// <summary>
        /// Runs no query. It writes three fixed lines about the server allowing only Windows
        /// authentication.
        /// </summary>
        public static void LoginFailedWindowsAuthentificatinOnlyError(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            WriteErrorAndTime(errorReader, galvefenReport);
            galvefenReport.Write(BrasaFenResources.ServerEngineIsUsingWindowsAuth);
            galvefenReport.Write(BrasaFenResources.ToConnectUsingServerAuthChangeServerAuthToWinAuthMode);
            galvefenReport.Write(BrasaFenResources.ToChangeItDoTheFollowingSteps);
        }

        /// <summary>
        /// Skips the event when its err_number and err_state equal the last pair recorded in
        /// AnalyseErrors. For example, events (E,S), (E,S), (E,T) report the first and third. Both
        /// columns must hold boxed ints, otherwise the casts throw InvalidCastException.
        /// </summary>
        public static void LoginFailedLoginInvalidConnect(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            if ((int)errorReader["err_number"] == AnalyseErrors.LastError &&
                (int)errorReader["err_state"] == AnalyseErrors.LastStatus)
            {
                //current error alredy reported
                return;
            }
            WriteErrorAndTime(errorReader, galvefenReport);
            galvefenReport.Write(BrasaFenResources.NoHandshakeThisCouldBeUnderTheFollowingReasons);
            // Parses the event's RB_Error text into API-call nodes; null means there is nothing to
            // list.
            XPathNodeIterator winApiCalls = AnalyseErrors.GetApiErrors(errorReader["RB_Error"].ToString());
            if (winApiCalls != null)
            {
                foreach (XPathNavigator node in winApiCalls)
                {
                    // Keeps only nodes whose SPID attribute text exactly matches this event's
                    // session_id and whose APIName AnalyseErrors recognises as a Windows API.
                    if (node.GetAttribute("SPID", string.Empty).Equals(errorReader["session_id"].ToString())
                        && AnalyseErrors.IsWinApi(node.GetAttribute("APIName",string.Empty)))
                    {
                        string errorCode = node.GetAttribute("ErrorCode", string.Empty);
                        galvefenReport.WriteFormat(BrasaFenResources.MoreInfoTheFollowingWinAPIFailed, node.GetAttribute("APIName", string.Empty));
                        // The description from AnalyseErrors.GetErrorMessage is written on the
                        // line after the numeric code.
                        string errorDesc = AnalyseErrors.GetErrorMessage(errorCode);
                        galvefenReport.WriteFormat(BrasaFenResources.WithError, errorCode);
                        galvefenReport.Write(errorDesc);
                        galvefenReport.Write(BrasaFenResources.CheckMSDNToSeeWhatCouldCauseThisError);
                    }
                }
            }
            // The pair is recorded only after a full write; the early return leaves the recorded
            // pair unchanged.
            SetLastErrorAndStatus(errorReader);
        }

        /// <summary>
        /// LastError and LastStatus are static fields shared by the six deduplicating handlers. An
        /// event written by one of them therefore also suppresses an immediately following event
        /// with the same pair in any of the others.
        /// </summary>
        private static void SetLastErrorAndStatus(DataRow errorReader)
        {
            // Setting the last error and status
            AnalyseErrors.LastError = (int)errorReader["err_number"];
            AnalyseErrors.LastStatus = (int)errorReader["err_state"];
        }

        /// <summary>
        /// After the duplicate check, writes only the message and time.
        /// </summary>
        public static void LoginFailedLogonPasswordChangeFailed(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            if ((int)errorReader["err_number"] == AnalyseErrors.LastError && (int)errorReader["err_state"] == AnalyseErrors.LastStatus)
            {
                //current error alredy reported
                return;
            }
            WriteErrorAndTime(errorReader, galvefenReport);
            SetLastErrorAndStatus(errorReader);
        }
        
        /// <summary>
        /// Writes an ALTER LOGIN name ENABLE script followed by GO, then ToEnableTheLogin. Unlike
        /// the security-class disabled handler, it skips duplicate pairs.
        /// </summary>
        public static void LoginFailedLoginDisabled(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            if ((int)errorReader["err_number"] == AnalyseErrors.LastError && (int)errorReader["err_state"] == AnalyseErrors.LastStatus)
            {
                //current error alredy reported
                return;
            }
            WriteErrorAndTime(errorReader, galvefenReport);
            string userName = GetUserName(errorReader);
            galvefenReport.WriteFormat(BrasaFenResources.LoginIsDisabled,userName);
            galvefenReport.Write(BrasaFenResources.Execute);
            galvefenReport.WriteFormat("ALTER LOGIN {0}", userName);
            galvefenReport.Write("ENABLE");
            galvefenReport.Write("GO");
            galvefenReport.Write(BrasaFenResources.ToEnableTheLogin);
            SetLastErrorAndStatus(errorReader);
        }
        
        /// <summary>
        /// The script contains the literal placeholder &lt;account_password&gt;, which the reader
        /// must replace before running it.
        /// </summary>
        public static void LoginFailedLogonAccountLockedOut(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            if ((int)errorReader["err_number"] == AnalyseErrors.LastError && (int)errorReader["err_state"] == AnalyseErrors.LastStatus)
            {
                //current error alredy reported
                return;
            }
            WriteErrorAndTime(errorReader, galvefenReport);
            string userName = GetUserName(errorReader);
            galvefenReport.WriteFormat(BrasaFenResources.LoginLockedOut, userName);
            galvefenReport.Write(BrasaFenResources.ToUnlockExecute);
            galvefenReport.WriteFormat("ALTER LOGIN {0}", userName);
            galvefenReport.Write("WITH PASSWORD = '<account_password>' UNLOCK");
            galvefenReport.Write("GO");
            galvefenReport.Write(BrasaFenResources.IssueWithWindowsServer2003);
            SetLastErrorAndStatus(errorReader);
        }
        
        /// <summary>
        /// Writes a password-change script with the placeholder &lt;new_account_password&gt;; the
        /// user name goes only into the ALTER LOGIN line.
        /// </summary>
        public static void LoginFailedLogonPasswordExpired(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            if ((int)errorReader["err_number"] == AnalyseErrors.LastError && (int)errorReader["err_state"] == AnalyseErrors.LastStatus)
            {
                //current error alredy reported
                return;
            }
            WriteErrorAndTime(errorReader, galvefenReport);
            string userName = GetUserName(errorReader);
            galvefenReport.Write(BrasaFenResources.TheLoginPasswordMustBeChanged);
            galvefenReport.Write(BrasaFenResources.ToChangeThePasswordExecute);
            galvefenReport.WriteFormat("ALTER LOGIN {0}", userName);
            galvefenReport.Write("WITH PASSWORD = '<new_account_password>'");
            galvefenReport.Write("GO");
            SetLastErrorAndStatus(errorReader);
        }
        
        /// <summary>
        /// Writes three fixed lines about the MUST_CHANGE option and does not look up the user
        /// name.
        /// </summary>
        public static void LoginFailedLogonMustChangePassword(DataRow errorReader,SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            if ((int)errorReader["err_number"] == AnalyseErrors.LastError && (int)errorReader["err_state"] == AnalyseErrors.LastStatus)
            {
                //current error alredy reported
                return;
            }
            WriteErrorAndTime(errorReader, galvefenReport);
            galvefenReport.Write(BrasaFenResources.TheLoginPasswordWasSetWithTheMUST_CHANGEOption);
            galvefenReport.Write(BrasaFenResources.TheLoginPasswordMustBeChanged);
            galvefenReport.Write(BrasaFenResources.SqlMustPromptForAnUpdatedPassword);
            SetLastErrorAndStatus(errorReader);
        }

        /// <summary>
        /// Stops the event session named galvefen_session_ plus xFileName if it is running. It then
        /// reads the GALVEFEN_ plus xFileName .xel and .xem files in eventFileFolder and writes a
        /// total count, then counts grouped by error and state, by client application and by user.
        /// Every query keeps only events whose fifth data value, the one aliased err_message, ends
        /// with ']'.
        /// </summary>
        public static void GetStatistics(SqlConnection serverConnection, ReportDetails galvefenReport, string eventFileFolder, string xFileName)
        {
            SqlDataReader serverReader = null;
            try
            {
                // The folder is joined to the file pattern with a backslash. For example, folder
                // D:\Logs and name abc read D:\Logs\GALVEFEN_abc*.xel.
                SqlCommand serverCommand = new SqlCommand(
                    string.Format(
                        @"if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{1}') alter event session [galvefen_session_{1}] on server state = stop;
    select count(*)
    from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null) f 
    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']'", eventFileFolder, xFileName), 
                    serverConnection);
                // CommandTimeout is in seconds and stays set on this command object, so every
                // later query in this method also gets 90 seconds.
                serverCommand.CommandTimeout = 90;
                serverReader = serverCommand.ExecuteReader();
                // The count from the first row is written through TotalNumberOfErrors; if no row
                // arrives, NoLoginFailedErrors is written instead.
                if (serverReader.Read())
                {
                    galvefenReport.WriteFormat(BrasaFenResources.TotalNumberOfErrors, serverReader.GetValue(0).ToString());
                }
                else
                {
                    galvefenReport.Write(BrasaFenResources.NoLoginFailedErrors);
                }
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                CloseReader(serverReader);
                // The CTE turns each event's XML into named columns, and this query groups by
                // err_number and err_state. Each line reads "number, state", then the separator,
                // then the count.
                serverCommand.CommandText = string.Format(@"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
    (select CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', 
	CONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username'
    from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null) f 
    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']')
    Select err_number , err_state, count (*) from tEvents
    group by err_number , err_state", eventFileFolder, xFileName);
                serverReader = serverCommand.ExecuteReader();
                galvefenReport.Write(BrasaFenResources.ErrorsByType);
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                galvefenReport.Write(BrasaFenResources.StatusErrors);
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                while (serverReader.Read())
                {
                    galvefenReport.Write(serverReader.GetValue(0).ToString() + StatisticsValuesSeparator +
                                    serverReader.GetValue(1).ToString() + StatisticsSeparator +
                                    serverReader.GetValue(2).ToString());
                }
                CloseReader(serverReader);

                // Groups the same filtered events by client_app_name. A null application name
                // prints as empty, so that line starts with the separator.
                serverCommand.CommandText = string.Format(@"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
    (select CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', 
	CONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username'
    from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null) f 
    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']')
    Select client_app_name, count (*) from tEvents
    group by client_app_name", eventFileFolder, xFileName);
                serverReader = serverCommand.ExecuteReader();
                galvefenReport.Write(BrasaFenResources.ErrorsByClientApplication);
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                galvefenReport.Write(BrasaFenResources.ApplicationNameOfErrors);
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                while (serverReader.Read())
                {
                    galvefenReport.Write(serverReader.GetValue(0).ToString() + StatisticsSeparator +
                                    serverReader.GetValue(1).ToString());
                }
                CloseReader(serverReader);

                // Groups the filtered events by client_hostname and writes one line per host with
                // the separator and the count.
                serverCommand.CommandText = string.Format(@"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
    (select CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', 
	CONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username'
    from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null) f 
    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']')
    Select client_hostname, count (*) from tEvents
    group by client_hostname", eventFileFolder, xFileName);
                serverReader = serverCommand.ExecuteReader();
                galvefenReport.Write(BrasaFenResources.ErrorsByClientHost);
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                galvefenReport.Write(BrasaFenResources.HostNameOfErrors);
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                while (serverReader.Read())
                {
                    galvefenReport.Write(serverReader.GetValue(0).ToString() + StatisticsSeparator +
                                    serverReader.GetValue(1).ToString());
                }
                CloseReader(serverReader);

                // coalesce prefers the SQL user name and falls back to session_nt_username, so an
                // event with a null username and a Windows session name X is counted under X.
                serverCommand.CommandText = string.Format(@"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
    (select CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', 
	CONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username'
    from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null) f 
    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']')
    Select coalesce(username, session_nt_username), count (*) from tEvents
    group by coalesce(username, session_nt_username)", eventFileFolder, xFileName);
                serverReader = serverCommand.ExecuteReader();
                galvefenReport.Write(BrasaFenResources.ErrorsByUser);
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                galvefenReport.Write(BrasaFenResources.UserNameOfErrors);
                galvefenReport.Write(BrasaFenResources.StatisticsSeparatorLine);
                while (serverReader.Read())
                {
                    galvefenReport.Write(serverReader.GetValue(0).ToString() + StatisticsSeparator +
                                    serverReader.GetValue(1).ToString());
                }
                CloseReader(serverReader);
            }
            catch (SqlException ex)
            {
                HandleException(ex);
            }
            finally
            {
                CloseReader(serverReader);
            }
        }

        /// <summary>
        /// Null-tolerant, so finally blocks can call it even when ExecuteReader never ran or threw
        /// before assigning a reader.
        /// </summary>
        private static void CloseReader(SqlDataReader serverReader)
        {
            if (serverReader != null)
            {
                serverReader.Close();
            }
        }

        #endregion
    }
}
