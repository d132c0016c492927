/*
 * Holds the program's user-facing text as public string constants: usage lines, console prompts,
 * error hints, report headings and T-SQL the user is told to run. The BrasaFen entry code prints
 * several of these around the steps of its extended-events session. Others carry {0} slots that
 * must be filled by a composite-format call. Main and AuthenticationTroubleshooterRun print
 * literal copies of the usage and SQL-exception lines instead of reading these constants, so
 * editing those constants does not change what those two methods print.
 */
using System;

namespace BrasaFen
{
    /// <summary>
    /// Every member is a public const string, so the compiler copies each value into the code that
    /// reads it, and an assembly using them must be rebuilt to pick up new text; sealed only blocks
    /// deriving from the class, and instances can still be created because no private constructor
    /// is declared.
    /// </summary>
    public sealed class Messages
    {

        /// <summary>
        /// Main prints this same text as a literal rather than reading this constant.
        /// </summary>
        public const string strUsage = "Usage: BrasaFen.exe connection_string [-M]";

        /// <summary>
        /// The space after 'string.' keeps the two joined literals from running together; the + of
        /// two literals still folds into one compile-time constant.
        /// </summary>
        public const string strUsageConectionString = "connection_string        Valid SQL Server connection string. " +
                    "User must have SQL Server sysadmin privileges in order for this tool to work.";

        /// <summary>
        /// The padding brings '[-M]' to 25 characters, the same width as 'connection_string' plus
        /// its eight spaces, so both descriptions start in one column when printed one above the
        /// other.
        /// </summary>
        public const string strUsageM = "[-M]                     " +
                    "If started with this flag, the tool will work in monitoring mode, collecting statistic about 'Login failed' error.";

        public const string strUsageExample = "Example: BrasaFen.exe \"server=SQLServer01;Trusted_Connection=true\" ";

        /// <summary>
        /// Main prints literal copies of this and the following connection and exit messages, so
        /// these constants do not drive its output.
        /// </summary>
        public const string strInvalidConnectionString = "Invalid connection string.";

        public const string strSeeErrorLog = "See Error Log for details.";

        public const string strCannotConnect = "Cannot connect with the given connection string.";

        public const string strConnTroublshooterNotImplemened = "Connectivity troubleshooter is not implemented yet.";

        public const string strPressAnyKey = "Press any key to exit.";

        /// <summary>
        /// AuthenticationTroubleshooterRun prints this after the session has started and the
        /// highest security ring-buffer record id has been read, so only errors the user triggers
        /// from then on fall into the ring-buffer part of the result.
        /// </summary>
        public const string strReady = "Ready. Try to connect to SQL Server now.";

        /// <summary>
        /// Only a reply equal to 'C', compared ordinally and ignoring case, cancels; any other
        /// line, 'A' or not, goes on to data retrieval. A cancel returns before the in-try stop,
        /// and the finally block then stops and drops the session.
        /// </summary>
        public const string strPressA = "Press 'A' after you hit 'Login failed' error or 'C' for exit.";

        /// <summary>
        /// Printed in both modes just before the command that polls the event file once a second
        /// until it holds a record; that command has a 90-second timeout, and expiry raises a
        /// SqlException.
        /// </summary>
        public const string strRetrievingData = "Retrieving data. Please, wait...";

        /// <summary>
        /// Printed when the event-file query returns no rows; the error table then stays empty, no
        /// row is analysed, and AnalyseErrors.SendMSReport is still called with the empty table.
        /// </summary>
        public const string strNoAuthError = "No authentication errors have been detected.";

        /// <summary>
        /// MonitorRun's SqlException handler prints this, then the four numbered reasons below in
        /// order, then strSeeErrorLog, and logs the exception message; the numbers are part of the
        /// text, so reordering the calls would scramble the list.
        /// </summary>
        public const string strSQLException = "SQL Exception has occured. Possible resons: ";

        public const string strNoPerms = "1) you do not have sufficient permissions to run this tool;";

        public const string strSQLVersion = "2) SQL Server version is earlier than 2008;";

        public const string strNoAuthError3 = "3) no authentication errors have been detected;";

        public const string strTimeout4 = "4) timeout occured;";

        /// <summary>
        /// MonitorRun's general exception handler prints this with strTryAgain and strSeeErrorLog;
        /// an exception thrown with strPathNotFound ends up here, and its text reaches only the
        /// error log.
        /// </summary>
        public const string strUnexpectedError = "An unexpected error has occurred.";

        public const string strTryAgain = "Try to run the tool again.";

        /// <summary>
        /// Printed with strSeeErrorLog when anything in a finally block's cleanup throws: closing a
        /// reader, stopping and dropping the session, or closing the connection.
        /// </summary>
        public const string strConnLost = "Connection lost.";

        /// <summary>
        /// Thrown as an exception message when the query for the master file named 'mastlog'
        /// returns no row; the event files are written to that file's folder, so without it no
        /// session can be created.
        /// </summary>
        public const string strPathNotFound = "Path not found.";

        /// <summary>
        /// Printed by MonitorRun right after the session starts; the elapsed time in the report
        /// runs from just before this line to the end of the file-polling wait.
        /// </summary>
        public const string strMonitorStarted = "Monitoring has been started.";

        /// <summary>
        /// Same rule as strPressA: only 'C', in either case, returns early, and the finally block
        /// still removes the session.
        /// </summary>
        public const string strPressA2 = "Press 'A' when you are ready to to get the statistics or 'C' for exit.";

        /// <summary>
        /// In monitoring mode this prints after the wait every time; in troubleshooting mode only
        /// when the event query returned rows.
        /// </summary>
        public const string strAnalyzing = "Analyzing...";

        /// <summary>
        /// MonitorRun writes this rule into the report before the elapsed time and again after
        /// Analyse.GetStatistics adds its figures, framing the statistics block.
        /// </summary>
        public const string strSeparatingLine = @"=========================================================";

        /// <summary>
        /// Followed in the report by the elapsed TimeSpan formatted with '{0,21}', which
        /// right-aligns it in 21 characters; 00:02:05.1234567 is 16 characters and gains five
        /// leading spaces.
        /// </summary>
        public const string strTimeElapsed = "Time elapsed: ";

        public const string strUsingSQLAuth = "You are trying to use SQL Server Authentication.";

        public const string strVerifySpelling = "Verify that you spelled the login name correctly. The following SQL Server logins exist on this instance:";

        public const string strDidYouMeanThisLogin = "Did you mean this login:";

        public const string strUsingWinLogin = "If you are trying to use a Windows login, make sure that you are using a Trusted Connection.";

        public const string strSQLException2 = "SQL Exception has occured. Verify that SQL Server is running and accepts connections.";

        public const string strUsinSQLAuth2 = "You are trying to use SQL Server Authentication while using a Windows account name.";

        /// <summary>
        /// Each message with a {0} slot needs one argument in a composite-format call; formatting
        /// it with no argument throws FormatException, while writing it unformatted prints the
        /// braces literally.
        /// </summary>
        public const string strWinLoginNotExist = "Windows account {0} does exists on this instance.";

        public const string strUseTrustedConn = "You must use a trusted connection to login as {0}.";

        public const string strLoginDisabled = "The login {0} is disabled and the password provided is incorrect.";

        /// <summary>
        /// Only this piece ends with a space; strAlterLogin, strEnable and strToEnableAndConfirm
        /// have none, so any code joining them must add its own separators.
        /// </summary>
        public const string strExecute = "Execute ";

        public const string strAlterLogin = "ALTER LOGIN {0}";

        public const string strEnable = "ENABLE";
     
        public const string strToEnableAndConfirm = "to enable the login and confirm that the password is valid.";

        public const string strIncorrectPassword = "The password supplied for login {0} is incorrect.";

        public const string strDisableCheckPolicy = "As a workaround, consider disabling CHECK_POLICY for the login.";

        /// <summary>
        /// strConnPermEP, strDeniedTo and strDeniedBy each take their own {0}, so a full sentence
        /// needs three separate format calls, one for each name.
        /// </summary>
        public const string strConnPermEP = "CONNECT permission on endpoint {0}";

        public const string strDeniedTo = "has been denied to {0}";

        public const string strDeniedBy = "by {0}.";

        public const string strConnPermSQL = "CONNECT SQL permission has been Denied to {0}";

        public const string strConnPermSQLRevoked = "CONNECT SQL permission has been Revoked to {0}";

        public const string strConnPermDeniedToWinGroup = "CONNECT SQL permission has been Denied to at least one Windows Group the login {0} is a member of.";

        public const string strWinGroupsDeniedConnect = "The following Windows groups has been denied Connect SQL permission:";

        public const string strConnPerm = "Make sure that login {0} as well as any server roles or Windows groups that the login is a member of has 'CONNECT SQL' "+
                                        "permission or 'CONNECT ON ENDPOINT::<endpoint_name>' permission if you connecting to the specified endpoint.";

        /// <summary>
        /// '\\' in these regular literals is the C# escape for a single backslash in the text.
        /// </summary>
        public const string strWinVista = "Note: If you are using Windows Vista and UAC (User Account Control) is enabled, members of the BUILTIN \\Administrators group must have individually authorized logins. ";

        public const string strWinVista2 = "Therefore, SQL Server does not recognize the account as a member of the BUILTIN\\Administrators group.";

        public const string strWinVista3 = "Consider adding this Windows account explicitly using 'Create Login' or run the client application with Administrator permissions.";

        public const string strNoDbAccess = "Login {0} does not have access to the current database.";

        public const string strCurrDb = "The current database is {0}.";

        public const string strDbAccessMode = "The access mode of the database is: {0}";

        public const string strInvalidCurrDb = "Invalid current database.";

        public const string strMoreInfoNeeded = "Additional information is required...";

        public const string strUsingExplicitDb = "You are trying to connect to an explicedly specified database.";

        public const string strEnterDbName = "Enter the name of the database. If you don't know the name, press 'Enter'.";

        public const string strDbNotExist = "Database {0} does not exist on this instance.";

        public const string strVerifySpelling2 = "Verify that you spelled the name correctly.";

        public const string strDbAvailable = "The following databases exist on this instance :";

        public const string strYouMeanThisDb = "Did you mean this database?";


        /// <summary>
        /// Two literals joined by +; the trailing space after 'single user,' keeps the halves
        /// apart.
        /// </summary>
        public const string strDbOnlineNotRestricted = "Make sure that the database {0} is online, access mode is not restricted or single user, "+
                                                        "it is not a mirror, and the user mapped to the current login exists in the database.";

        public const string strDbStatus = "The status of the database is: {0}";

        public const string strDbMirror = "The database is a mirror of following instance: {0}";

        public const string strDbNotAccessible = "The database you specified is not accessible.";

        public const string strDbNotAccessible2 = "This could be because 1) the database is not online 2) the access mode to the database is restricted "+
                                                    "3) the database is a mirror 4) The login does not have this mapped user in the database.";

        public const string strDbNotAccessible3 = "To check the database status, access mode, and mirror mode run following query:";

        /// <summary>
        /// strSelectFromDatabases through strSelectFromDatabases3 are the three lines of one query
        /// for the user, with strGO after it; &lt;database_name&gt; is plain text to be typed over,
        /// not a format slot.
        /// </summary>
        public const string strSelectFromDatabases = "SELECT name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc";

        public const string strSelectFromDatabases2 = "FROM sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)";

        public const string strSelectFromDatabases3 = "WHERE name = <database_name>";
              
        public const string strGO="GO";
        
        public const string strCheckLoginHasUser = "To check that the login has a mapped user in the database run following query:";

        /// <summary>
        /// strUseDb and strSelectFromDbPrincipals form a second two-line query of the same kind,
        /// again with &lt;database_name&gt; as plain text.
        /// </summary>
        public const string strUseDb = "USE <database_name>";

        public const string strSelectFromDbPrincipals = "SELECT * FROM sys.database_principals";

        public const string strIfDbDropped = "If this database has been dropped, you must alter the login to set a new default database.";

        public const string strInvalidDefaultDb = "Invalid default database or login doesn' exist.";

        public const string strEnginUsingWinAuth = "The SQL Server Database Engine is using 'Windows Authentication'.";

        public const string strChangeAuthMode = "To connect using SQL Server Authentication change Server Authentication mode to 'SQL Server and Windows Authentication mode'.";

        public const string strToChangeIt = "To change it:";

        public const string strChangeAuthMode1 = "1)In SQL Server Management Studio Object Explorer, right-click the server, and then click Properties;";

        public const string strChangeAuthMode2 = "2)On the Security page, under Server Authentication, select the new server authentication mode, and then click OK;";

        public const string strChangeAuthMode3 = "3)In the SQL Server Management Studio dialog box, click OK to acknowledge the requirement to restart SQL Server.";

        public const string strChangeAuthMode4 = "To restart SQL Server: in Object Explorer, right-click your server, and then click Restart. If SQL Server Agent is running, restart it as well.";

        public const string strChangeAuthMode5 = "To enable the 'sa' login run following:";

        public const string strChangeAuthMode6 = "ALTER LOGIN sa ENABLE ;";

        /// <summary>
        /// The four literals joined by + fold into a single constant; the angle-bracket text is
        /// part of the string, not a format slot.
        /// </summary>
        public const string strChangeAuthMode7 = "ALTER LOGIN sa WITH PASSWORD = " + "'" + "<enterStrongPasswordHere>" + "'" + " ;";

        public const string strNoHandshake = "No handshake could be established between Server and Client.";

        public const string strReasons = "Possible reasons could be:";

        public const string strReason1 = "1)The user is from an un-trusted domain, including a local user from a remote machine;";

        public const string strReason2 = "2)A local System/Network Service from a remote machine over NTLM (instead of Kerberos);";

        public const string strReason3 = "3)A local connection with SPN that is not interpreted by SSPI to represent the local machine .";

        public const string strWinAPIFailed = "More info: The following Windows API failed: {0}";

        public const string strWithError = "with error: {0}: ";

        public const string strCheckMSDN = "Check MSDN to see what could cause this error.";

        public const string strLoginDisabled2 = "The login {0} is disabled.";

        public const string strToEnableLogin = "to enable the login.";

        public const string strLoginLockedOut = "The login {0} is locked out because LockoutThreshold has been reached.";

        public const string strToUnlockAccount = "To unlock the account execute: ";

        public const string strWithPasswordUnlock = "WITH PASSWORD = '<account_password>' UNLOCK";

        /// <summary>
        /// The three literals rely on their trailing spaces to separate the sentences once joined.
        /// </summary>
        public const string strWin2K3Issue = "Note: a known issue in Windows Server 2003 might prevent the bad password count from resetting after the Account Lockout threshold has been reached. "+
                                            "This could cause an immediate lockout on subsequent failed login attempts. "+
                                            "You can manually reset the bad password count by briefly setting CHECK_POLICY = OFF, followed by CHECK_POLICY = ON.";

        public const string strPasswordMustChange = "The login password must be changed.";

        public const string strToChangePassword = "To change the password execute: ";

        public const string strWithPassword = "WITH PASSWORD = '<new_account_password>'";

        public const string strLgnPswdChangeOption = "The login password was set with the MUST_CHANGE option.";

        public const string strSQLPromptForPswrd = "SQL Server must prompt for an updated password.";

        /// <summary>
        /// The run of spaces before {0} is literal padding and stays in the output with the number
        /// that fills the slot.
        /// </summary>
        public const string strNumberOfErrors = "Total number of 'Login failed' errors:     {0}";

        public const string strNoLgnFailed = "No 'Login failed' errors has been detected.";

        public const string strSeparatingLine3 = "---------------------------------------------------------";

        public const string strErrorsByType = "Errors by type:";

        /// <summary>
        /// Column headings for the statistics tables; literal spaces between the words set where
        /// each heading sits.
        /// </summary>
        public const string strStatusErrors = "Error#: Status:        # of Errors:";

        public const string strErrorsByApp = "Errors by Client Application:";

        public const string strAppNameErrors = "Application Name:      # of Errors:";

        public const string strErrorsByHost = "Errors by Client Host:";
        
        public const string strHostNameErrors = "Host Name:     # of Errors:";

        public const string strErrorsByUser = "Errors by User:";
        
        public const string strUserNameErrors = "User Name:     # of Errors:";

        public const string strUnknownError = "Unknown error.";
        
        public const string strConnPermDenied = "Connect permission was denied to user or group {0} in the database";

        public const string strLoginNotMapped = "Login {0} is not mapped to any database user who has a CONNECT permission in the database.";
        
        public const string strGuestNoConnPerm = "'Guest' doesn't have CONNECT permission in the database.";

        public const string strWinAPIFailed2 = "The following Windows API failed: {0}";

        public const string strIsServiceAccountLockedOut = "The API call might be failing because the SQL Server service account is locked out.";

        public const string strTF4614 = "Turn on a trace flag 4614, to allow the authentication to succeed.";

        /// <summary>
        /// Unlike strSeparatingLine, this one carries CRLF before it and a space plus CRLF after
        /// it, so one write gives a rule with its own line breaks.
        /// </summary>
        public const string strSeparatingLine2 = "\r\n========================================================= \r\n";

        /// <summary>
        /// The leading CRLF here and in strMSReport puts a blank line before the text.
        /// </summary>
        public const string strWantToSaveReport = "\r\n Do you want to save this repot to a file? (Y/N)";

        public const string strMSReport = "\r\n You can choose to help to improve this tool.";

        public const string strWantToSendToMS = @"Do you want to save all the data and send it to Microsoft for investigation? (Y/N)";

        public const string strFileNameWithPath = "Enter the file name  with path where you want to save the report";

        public const string strAlreadyExists = "{0} already exists.";

        public const string strOverwriteAppend = "Overwrite/ Append/ Cancel? (O/A/C)";

        public const string strUnknownAction = "Unknown action";

        public const string strCanNotSaveReport = "Cannot save the report.";

        public const string strReportSaved = "The report has been saved.";

        public const string strSendTheFile = "Please send the file to the community.";

        /// <summary>
        /// Carries CRLF at both ends and one {0} slot in front of the title text.
        /// </summary>
        public const string strErrorLogging = "\r\n{0} Authentication troubleshooter Error logging. \r\n";

        public const string strCanNotWriteToLog = "Cannot write to error log.";




    }
}
