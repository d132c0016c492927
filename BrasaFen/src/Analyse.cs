/*
 * Turns rows that describe failed SQL Server logins into written explanations on a Reporting
 * object, and prints summary counts from captured extended-event files. Every LoginFailed handler
 * takes the same three arguments: the error row, read by column names such as err_message,
 * err_time and err_number; an open connection for follow-up catalog queries; and the report. The
 * Logon handlers and LoginFailedLogin_Invalid_Connect read and update the static
 * AnalyseErrors.LastError and LastStatus pair, so a repeated number and state pair is reported
 * once. The methods that query close each reader before the connection runs another command. They
 * catch SqlException, print a console notice and log its message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml.XPath;
using System.Data;
using System.Runtime.InteropServices;


namespace BrasaFen
{
    /// <summary>
    /// Holds no fields of its own. The only state the handlers share is the LastError and
    /// LastStatus pair kept on AnalyseErrors, which is read and written here without any locking.
    /// </summary>
    static class Analyse
    {
        /// <summary>
        /// The minimal handler writes a blank separator, the raw message and its time.
        /// ServerConnection is never touched here, so this case runs no catalog query.
        /// </summary>
        public static void LoginFailedDefault(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write("");
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
        }
        /// <summary>
        /// Takes the same arguments as the other handlers and writes nothing, so a row passed here
        /// leaves no trace in the report.
        /// </summary>
        public static void LoginFailedDefault_NoOutput(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
        }
        /// <summary>
        /// Hands the whole report to LoginFailedSecGetLogin2, so both entry points give identical
        /// output, including the catalog queries run on ServerConnection.
        /// </summary>
        public static void LoginFailedSecGetLogin1(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            LoginFailedSecGetLogin2(ErrorReader, ServerConnection, GALVEFENReport);
        }
        
        /// <summary>
        /// Writes the message and time, then passes the row to CheckAPIFailures with true, the same
        /// flag the password-policy handlers use.
        /// </summary>
        public static void LoginFailedSecUnprotectMem(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write("");
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            AnalyseErrors.CheckAPIFailures(ErrorReader, GALVEFENReport,true);
        }

        /// <summary>
        /// Handles an unknown SQL-authentication login in three steps. It lists every SQL login,
        /// then offers logins that sound like the failed name, and adds a trusted-connection hint
        /// when the name looks like a Windows account. Output written before a SqlException stays
        /// in the report.
        /// </summary>
        public static void LoginFailedSecGetLogin2(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            // Declared outside the try so that the finally block can close whichever reader is
            // still open when a query throws.
            SqlDataReader MyReader = null;

            try
            {
                // Principal type 'S' limits the list to SQL Server authentication logins, so
                // Windows logins and groups do not appear among the names offered.
                SqlCommand Cmd = new SqlCommand(@"Select name from sys.server_principals where type = 'S'", ServerConnection);
                MyReader = Cmd.ExecuteReader();
                GALVEFENReport.Write("");
                GALVEFENReport.Write("You are trying to use SQL Server Authentication.");
                GALVEFENReport.Write("Verify that you spelled the login name correctly. The following SQL Server logins exist on this instance:");
                GALVEFENReport.Write("");
                while (MyReader.Read())
                {
                    GALVEFENReport.Write(MyReader.GetValue(0).ToString());            
                }
                // Closing the reader frees the connection for the rerun of Cmd below. Unless the
                // connection string enables MARS, a connection with an open reader rejects another
                // command.
                MyReader.Close();
                
                GALVEFENReport.Write("");
                // The name goes into the query text where a string literal is expected, so the
                // value from GetUserName must already be a valid T-SQL expression, such as a
                // quoted string, for the SOUNDEX query to parse.
                string LoginName = AnalyseErrors.GetUserName(ErrorReader);
                // SOUNDEX compares phonetic codes. A failed name 'Jonh' and an existing login
                // 'John' both give J500, so 'John' is offered. Each matching login prints its own
                // 'Did you mean' line, and when nothing matches only the blank line follows.
                Cmd.CommandText = String.Format(@"Select name from sys.server_principals where SOUNDEX(name)= SOUNDEX({0}) and type = 'S'", LoginName);

                MyReader = Cmd.ExecuteReader();
                while (MyReader.Read())
                {
                    GALVEFENReport.Write("Did you mean this login:");
                    GALVEFENReport.Write(MyReader.GetValue(0).ToString());
                }
                MyReader.Close();

                GALVEFENReport.Write("");
                if (LoginName.Contains("\\"))
                {
                    GALVEFENReport.Write("If you are trying to use a Windows login, make sure that you are using a Trusted Connection.");
                    GALVEFENReport.Write("");
                }
            }
            catch (SqlException SqlEx)
            {
                // Only SqlException is caught. The console gets a short notice, the message goes
                // to the error log, and the report keeps whatever lines were written before the
                // failure.
                Console.WriteLine("SQL Exception has occured. Verify that SQL Server is running and accepts connections.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(SqlEx.Message);
            }
            finally
            {
                // Covers a query that fails while a reader is open. Close on a reader that is
                // already closed does nothing, so the normal path passing through here is
                // harmless.
                if (MyReader != null)
                {
                    MyReader.Close();
                }
            }
        }

        /// <summary>
        /// Text only, with no query: it explains that a Windows-style name was sent with SQL
        /// authentication and that a trusted connection is needed for that account.
        /// </summary>
        public static void LoginFailedSecLoginType(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            GALVEFENReport.Write("");
            GALVEFENReport.Write("You are trying to use SQL Server Authentication while using a Windows account name.");
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            GALVEFENReport.WriteFormat("Windows account {0} does exists on this instance.", LoginName);
            GALVEFENReport.WriteFormat("You must use a trusted connection to login as {0}.", LoginName);
            GALVEFENReport.Write("");
        }
        /// <summary>
        /// Writes an ALTER LOGIN ... ENABLE batch spread over several lines, with the name from
        /// GetUserName inserted as-is, so the user can copy it. Nothing is executed against the
        /// server.
        /// </summary>
        public static void LoginFailedSecLoginDisabled(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}",ErrorReader["err_time"].ToString());
            GALVEFENReport.Write("");
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            GALVEFENReport.WriteFormat("The login {0} is disabled and the password provided is incorrect.",LoginName);
            GALVEFENReport.Write("Execute ");
            GALVEFENReport.WriteFormat("ALTER LOGIN {0}",LoginName);
            GALVEFENReport.Write("ENABLE");
            GALVEFENReport.Write("GO");
            GALVEFENReport.Write("");
            GALVEFENReport.Write("to enable the login and confirm that the password is valid.");
            GALVEFENReport.Write("");
        }
        /// <summary>
        /// Names the login and states that the password was wrong. No catalog lookup is made for
        /// this case.
        /// </summary>
        public static void LoginFailedSecPasswordNotMatch(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}",ErrorReader["err_time"].ToString());
            GALVEFENReport.Write("");
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            GALVEFENReport.WriteFormat("The password supplied for login {0} is incorrect.",LoginName);
            GALVEFENReport.Write("");
        }

        /// <summary>
        /// Writes the message, the time, the API failure details from CheckAPIFailures with true,
        /// and then the CHECK_POLICY workaround.
        /// </summary>
        public static void LoginFailedSecBadPassword(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            GALVEFENReport.Write("");
            AnalyseErrors.CheckAPIFailures(ErrorReader, GALVEFENReport,true);
            GALVEFENReport.Write("As a workaround, consider disabling CHECK_POLICY for the login.");
            GALVEFENReport.Write("");
        }
        /// <summary>
        /// Its body is identical to LoginFailedSecBadPassword, so a change to the wording of one
        /// does not reach the other.
        /// </summary>
        public static void LoginFailedSecBadResult(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            GALVEFENReport.Write("");
            AnalyseErrors.CheckAPIFailures(ErrorReader, GALVEFENReport, true);
            GALVEFENReport.Write("As a workaround, consider disabling CHECK_POLICY for the login.");
            GALVEFENReport.Write("");
        }

        /// <summary>
        /// Explains a login refused for lack of connect rights. It gathers the roles and groups the
        /// login belongs to and reports any explicit deny of CONNECT SQL or endpoint CONNECT on
        /// them. Only when no deny is found does it check for a missing CONNECT SQL grant, and
        /// after that for denied Windows groups among the memberships. General guidance and API
        /// failure details close the report.
        /// </summary>
        public static void LoginFailedSecFCheckSrvAccess1(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());

            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            // Filled by GetLoginTokenMembership. Its entries drive the per-principal permission
            // loop and the denied-group match further down.
            LinkedList<string> LoginMemberships = new LinkedList<string>();
            // The batch builds the membership list. For a name containing a backslash,
            // xp_logininfo first puts the Windows group paths into the table variable. The union
            // then adds server role memberships, those group paths matched to server principals,
            // and every principal paired with itself. The final filter keeps rows for the login
            // and for 'public'.
            AnalyseErrors.GetLoginTokenMembership(ServerConnection, LoginMemberships, String.Format(@"declare @tmp_lgns table(account_name varchar(255), type varchar(255), privilege varchar(255), [mapped login name] varchar(255), [permission path] varchar(255))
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
    where t.name = {0} or t.name = 'public'", LoginName), false);

            SqlDataReader MyReader = null;
            SqlCommand Cmd = null;
            // Later steps test this value in order. It stays G until the loop sees a deny, and
            // each later check runs only while it is still G. A D from the loop therefore
            // suppresses the revoke and group checks, and an R suppresses the group check.
            String PermissionState = "G"; // all good ([D]eny, [R]evoke, [G]ranted);

            try
            {
                GALVEFENReport.Write("");

                // Each membership name is placed straight into the query text where a literal is
                // expected, like LoginName. Each iteration runs its own command and closes its own
                // reader before the next one.
                foreach (string GroupOrRoleName in LoginMemberships)
                {
                    // Permission type CO is CONNECT, on an endpoint, and COSQ is CONNECT SQL. The
                    // grantor and endpoint names come from correlated subqueries and appear as
                    // columns 3 and 2.
                    Cmd = new SqlCommand(String.Format(@"select sperms.class_desc, sperms.state, 'endpoint' = (Select se.name from sys.endpoints se where sperms.major_id = se.endpoint_id), 
    'grantor' = (select spr1.name from sys.server_principals spr1 where spr1.principal_id = sperms.grantor_principal_id) 
    from sys.server_permissions sperms, sys.server_principals spr
    where spr.name = {0} and sperms.type in ('CO','COSQ') and sperms.grantee_principal_id = spr.principal_id", GroupOrRoleName), ServerConnection);
                    
                    MyReader = Cmd.ExecuteReader();
         
                    string ClassDesc;
                    string ActionPerformed;
                    string EndpointName;
                    string Grantor;

                    // class_desc chooses the wording. ENDPOINT rows also name the endpoint from
                    // column 2, while SERVER rows do not. Only state 'D', a deny, is reported;
                    // granted rows pass without output.
                    while (MyReader.Read())
                    {
                        ClassDesc = MyReader.GetValue(0).ToString();
                        ActionPerformed = MyReader.GetValue(1).ToString();
                        Grantor = MyReader.GetValue(3).ToString();

                        if (ClassDesc.Equals("ENDPOINT", StringComparison.OrdinalIgnoreCase))
                        {
                            EndpointName = MyReader.GetValue(2).ToString();
                            if (ActionPerformed.Equals("D", StringComparison.OrdinalIgnoreCase))
                            {
                                GALVEFENReport.WriteFormat("CONNECT permission on endpoint {0}", EndpointName);
                                GALVEFENReport.WriteFormat("has been denied to {0}", GroupOrRoleName);
                                GALVEFENReport.WriteFormat("by {0}.", Grantor);

                                // One deny is enough to skip both checks that follow the loop, but
                                // the loop keeps going so that every denied principal is listed.
                                PermissionState = "D";
                            }
                        }
                        else if (ClassDesc.Equals("SERVER", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ActionPerformed.Equals("D", StringComparison.OrdinalIgnoreCase))
                            {
                                GALVEFENReport.WriteFormat("CONNECT SQL permission has been Denied to {0}", GroupOrRoleName);
                                GALVEFENReport.WriteFormat("by {0}.", Grantor);
                                PermissionState = "D";
                            }
                        }
                    }
                    // Must close before the next membership's command runs on the same connection.
                    MyReader.Close();
                }

                // The NOT IN subquery returns the login only when no COSQ permission row of any
                // state exists for it, and the report calls that a revoke. For example, a login
                // with no COSQ row at all gives one row, so HasRows is true and the state becomes
                // R.
                if (PermissionState == "G")
                {
                    Cmd = new SqlCommand(String.Format(@"use master
    select sp.name from sys.server_principals sp
    where sp.name = {0} and sp.principal_id NOT IN (Select spr.grantee_principal_id from sys.server_permissions spr where spr.type = 'COSQ')", LoginName), ServerConnection);
                    
                    MyReader = Cmd.ExecuteReader();
                    // Only existence matters here, so HasRows is tested and no row is read.
                    if (MyReader.HasRows)
                    {
                        GALVEFENReport.WriteFormat("CONNECT SQL permission has been Revoked to {0}", LoginName);
                        PermissionState = "R";
                    }
                    MyReader.Close();
                }

                // Reached only when there is neither a deny nor a missing grant. The query lists
                // every Windows group on the server (type 'G') with a denied COSQ, and the loop
                // keeps only the groups the login is a member of.
                if (PermissionState == "G")
                {
                    Cmd = new SqlCommand(String.Format(@"use master
    select sp.name from sys.server_principals sp, sys.server_permissions spr
    where sp.principal_id = spr.grantee_principal_id and sp.type = 'G' and spr.type = 'COSQ' and spr.state = 'D'", LoginName), ServerConnection);

                    MyReader = Cmd.ExecuteReader();
                    bool fMemberDenied = false;
                    // Each group name is wrapped in single quotes before the lookup, so Find
                    // matches only membership entries stored in that quoted form. Groups the login
                    // does not belong to are skipped without output.
                    while (MyReader.Read())
                    {
                        // Only the denied groups the login is a member of are named.
                        if (LoginMemberships.Find("'" + MyReader.GetValue(0).ToString() + "'") == null)
                            continue;
                        // The two header lines are written once, before the first matching group.
                        // A login in no denied group therefore gets no header.
                        if (!fMemberDenied)
                        {
                            GALVEFENReport.WriteFormat("CONNECT SQL permission has been Denied to at least one Windows Group the login {0} is a member of.", LoginName);
                            GALVEFENReport.Write("The following Windows groups has been denied Connect SQL permission:");
                            fMemberDenied = true;
                        }
                        GALVEFENReport.Write(MyReader.GetValue(0).ToString());
                    }
                    MyReader.Close();
                }
                GALVEFENReport.Write("");
                // Written whatever the checks found, including when every check passed.
                GALVEFENReport.WriteFormat("Make sure that login {0} as well as any server roles or Windows groups that the login is a member of has 'CONNECT SQL' permission or 'CONNECT ON ENDPOINT::<endpoint_name>' permission if you connecting to the specified endpoint.", LoginName);
                GALVEFENReport.Write("");
                GALVEFENReport.Write("Note: If you are using Windows Vista and UAC (User Account Control) is enabled, members of the BUILTIN \\Administrators group must have individually authorized logins. ");
                GALVEFENReport.Write("Therefore, SQL Server does not recognize the account as a member of the BUILTIN\\Administrators group.");
                GALVEFENReport.Write("Consider adding this Windows account explicitly using 'Create Login' or run the client application with Administrator permissions.");
                GALVEFENReport.Write("");
                
                // Passes false here, while LoginFailedSecFCheckSrvAccess2 passes true. What the
                // flag changes is decided inside CheckAPIFailures.
                AnalyseErrors.CheckAPIFailures(ErrorReader, GALVEFENReport,false);                

            }
            catch (SqlException SqlEx)
            {
                Console.WriteLine("SQL Exception has occured. Verify that SQL Server is running and accepts connections.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(SqlEx.Message);
            }
            finally
            {
                if (MyReader != null)
                {
                    MyReader.Close();
                }
            }
        }

        /// <summary>
        /// Runs the same membership gathering, deny scan and revoke check as
        /// LoginFailedSecFCheckSrvAccess1. It has no denied-Windows-group pass and no UAC note, and
        /// it calls CheckAPIFailures with true.
        /// </summary>
        public static void LoginFailedSecFCheckSrvAccess2(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());

            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            LinkedList<string> LoginMemberships = new LinkedList<string>();
            // This query text is a separate copy of the one in LoginFailedSecFCheckSrvAccess1, so
            // an edit to one copy does not reach the other.
            AnalyseErrors.GetLoginTokenMembership(ServerConnection, LoginMemberships, String.Format(@"declare @tmp_lgns table(account_name varchar(255), type varchar(255), privilege varchar(255), [mapped login name] varchar(255), [permission path] varchar(255))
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
    where t.name = {0} or t.name = 'public'", LoginName), false);

            SqlCommand Cmd = null;
            SqlDataReader MyReader = null;

            // Same meaning as in the first variant, but here D only prevents the revoke check,
            // since no group pass follows.
            String PermissionState = "G"; // all good ([D]eny, [R]evoke, [G]ranted);

            try
            {
                GALVEFENReport.Write("");

                foreach (string GroupOrRoleName in LoginMemberships)
                {
                    Cmd = new SqlCommand(String.Format(@"select sperms.class_desc, sperms.state, 'endpoint' = (Select se.name from sys.endpoints se where sperms.major_id = se.endpoint_id), 
    'grantor' = (select spr1.name from sys.server_principals spr1 where spr1.principal_id = sperms.grantor_principal_id) 
    from sys.server_permissions sperms, sys.server_principals spr
    where spr.name = {0} and sperms.type in ('CO','COSQ') and sperms.grantee_principal_id = spr.principal_id", GroupOrRoleName), ServerConnection);

                    MyReader = Cmd.ExecuteReader();

                    string ClassDesc;
                    string ActionPerformed;
                    string EndpointName;
                    string Grantor;

                    while (MyReader.Read())
                    {
                        ClassDesc = MyReader.GetValue(0).ToString();
                        ActionPerformed = MyReader.GetValue(1).ToString();
                        Grantor = MyReader.GetValue(3).ToString();

                        // The same ENDPOINT and SERVER split as the first variant. Only denied
                        // rows produce output and set the state to D.
                        if (ClassDesc.Equals("ENDPOINT", StringComparison.OrdinalIgnoreCase))
                        {
                            EndpointName = MyReader.GetValue(2).ToString();
                            if (ActionPerformed.Equals("D", StringComparison.OrdinalIgnoreCase))
                            {
                                GALVEFENReport.WriteFormat("CONNECT permission on endpoint {0}", EndpointName);
                                GALVEFENReport.WriteFormat("has been denied to {0}", GroupOrRoleName);
                                GALVEFENReport.WriteFormat("by {0}.", Grantor);

                                PermissionState = "D";
                            }
                        }
                        else if (ClassDesc.Equals("SERVER", StringComparison.OrdinalIgnoreCase))
                        {
                            if (ActionPerformed.Equals("D", StringComparison.OrdinalIgnoreCase))
                            {
                                GALVEFENReport.WriteFormat("CONNECT SQL permission has been Denied to {0}", GroupOrRoleName);
                                GALVEFENReport.WriteFormat("by {0}.", Grantor);
                                PermissionState = "D";
                            }
                        }
                    }
                    MyReader.Close();
                }

                // Runs only if the loop found no deny. A login with no COSQ row of any state is
                // reported as revoked.
                if (PermissionState == "G")
                {
                    Cmd = new SqlCommand(String.Format(@"use master
    select sp.name from sys.server_principals sp
    where sp.name = {0} and sp.principal_id NOT IN (Select spr.grantee_principal_id from sys.server_permissions spr where spr.type = 'COSQ')", LoginName), ServerConnection);

                    MyReader = Cmd.ExecuteReader();
                    if (MyReader.HasRows)
                    {
                        GALVEFENReport.WriteFormat("CONNECT SQL permission has been Revoked to {0}", LoginName);
                        PermissionState = "R";
                    }
                    MyReader.Close();
                }

                GALVEFENReport.Write("");
                GALVEFENReport.WriteFormat("Make sure that login {0} as well as any server roles or Windows groups that the login is a member of has 'CONNECT SQL' permission or 'CONNECT ON ENDPOINT::<endpoint_name>' permission if you connecting to the specified endpoint.", LoginName);
                GALVEFENReport.Write("");

                // Called after the guidance text with true, the opposite flag to the first
                // variant.
                AnalyseErrors.CheckAPIFailures(ErrorReader, GALVEFENReport, true);                
            }
            catch (SqlException SqlEx)
            {
                Console.WriteLine("SQL Exception has occured. Verify that SQL Server is running and accepts connections.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(SqlEx.Message);
            }
            finally
            {
                if (MyReader != null)
                {
                    MyReader.Close();
                }
            }
        }

        /// <summary>
        /// Reports a login that lost access to the database it was using. The name comes from the
        /// row's Db_name column. A database found in MULTI_USER mode goes on to the user-mapping
        /// check; any other access mode is printed instead.
        /// </summary>
        public static void LoginFailedLoginSwitchDb(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());    
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            // The indexer throws if the row has no Db_name column. A DBNull value turns into an
            // empty string and takes the 'Invalid current database' path.
            string CurrentDatabase = ErrorReader["Db_name"].ToString();
            
            SqlDataReader MyReader = null;
            
            GALVEFENReport.WriteFormat("Login {0} does not have access to the current database.",LoginName);
            GALVEFENReport.WriteFormat("The current database is {0}.",CurrentDatabase);
            GALVEFENReport.Write("");

            try
            {
                // An empty name skips every query and writes only the invalid-database lines.
                if (!CurrentDatabase.Equals(""))
                {
                    SqlCommand Cmd = new SqlCommand(@"select name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc
    from sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)
    where name = @DbName", ServerConnection);
                    // The database name is bound as a parameter, unlike the login-name queries, so
                    // it needs no quoting inside the SQL text.
                    Cmd.Parameters.AddWithValue("@DbName", CurrentDatabase);

                    MyReader = Cmd.ExecuteReader();

                    DataTable CurDb = new DataTable();

                    // When no database has this name the table stays empty. The loop below then
                    // does not run and nothing follows the header lines.
                    if (MyReader.HasRows)
                    {
                        // Load copies the rows into memory, so the reader can be closed before
                        // anything else uses the connection, CheckUserMapping included.
                        CurDb.Load(MyReader);
                    }
                    MyReader.Close();

                    foreach (DataRow DbRow in CurDb.Rows)
                    {
                        // Any mode other than MULTI_USER, such as SINGLE_USER or RESTRICTED_USER,
                        // is printed by name and the mapping check is skipped. Only a MULTI_USER
                        // database reaches CheckUserMapping.
                        if (!DbRow["user_access_desc"].ToString().Equals("MULTI_USER", StringComparison.OrdinalIgnoreCase))
                        {
                            GALVEFENReport.WriteFormat("The access mode of the database is: {0}", DbRow["user_access_desc"].ToString());
                        }
                        else
                        {
                            AnalyseErrors.CheckUserMapping(ServerConnection, GALVEFENReport, LoginName, CurrentDatabase);
                        }
                    }
            
                }
                else
                {
                    GALVEFENReport.Write("Invalid current database.");
                    GALVEFENReport.Write("");
                }
            }
            catch (SqlException SqlEx)
            {
                Console.WriteLine("SQL Exception has occured. Verify that SQL Server is running and accepts connections.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(SqlEx.Message);
            }
            finally
            {
                if (MyReader != null)
                {
                    MyReader.Close();
                }
            }
        }
        /// <summary>
        /// Asks at the console for the database the connection named. An unknown name gets the full
        /// database list plus names that sound alike. A known name is checked for ONLINE state,
        /// MULTI_USER access and mirror role before its user mapping. A bare Enter gets generic
        /// advice with queries to run by hand.
        /// </summary>
        public static void LoginFailedLoginSessDb_UseDbExplicit(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            Console.WriteLine("Additional information is required...");
            Console.WriteLine("You are trying to connect to an explicedly specified database.");
            Console.WriteLine("Enter the name of the database. If you don't know the name, press 'Enter'.");
            // Blocks until the operator enters a line, so this handler needs an interactive
            // console. An empty line selects the generic-advice branch.
            string DbToCheck = Console.ReadLine();
            
            SqlDataReader MyReader = null;
            
            GALVEFENReport.Write("");
            try
            {
                if (!DbToCheck.Equals(""))
                {
                    SqlCommand Cmd = new SqlCommand(@"select name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc
    from sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)
    where name = @DbName", ServerConnection);
                    Cmd.Parameters.AddWithValue("@DbName", DbToCheck);

                    MyReader = Cmd.ExecuteReader();
            
                    // The first reader's HasRows chooses between the 'does not exist' path and the
                    // state checks.
                    if (!MyReader.HasRows)
                    {
                        GALVEFENReport.WriteFormat("Database {0} does not exist on this instance.", DbToCheck);
                        GALVEFENReport.Write("Verify that you spelled the name correctly.");
                        GALVEFENReport.Write("The following databases exist on this instance :");
                        // Closed before Cmd runs again with new text on the same connection.
                        MyReader.Close();

                        // Cmd keeps its @DbName parameter while its CommandText changes. This
                        // listing does not refer to it, and the SOUNDEX query below reuses it.
                        Cmd.CommandText = "select name from sys.databases";
                        MyReader = Cmd.ExecuteReader();
                        while(MyReader.Read())
                        {
                            GALVEFENReport.Write(MyReader.GetValue(0).ToString());
                        }
                        MyReader.Close();

                        // SOUNDEX('Salse') and SOUNDEX('Sales') are both S420, so a typed 'Salse'
                        // offers the real 'Sales'. Each match writes its own 'Did you mean' pair.
                        Cmd.CommandText = @"Select name from sys.databases where SOUNDEX(name)= SOUNDEX(@DbName)";

                        MyReader = Cmd.ExecuteReader();
                        while (MyReader.Read())
                        {
                            GALVEFENReport.Write("Did you mean this database?");
                            GALVEFENReport.Write(MyReader.GetValue(0).ToString());
                        }
                    }
                    else
                    {
                        DataTable CurDb = new DataTable();
                        // The whole row set is copied out so the reader can be closed before
                        // CheckUserMapping uses the connection.
                        CurDb.Load(MyReader);

                        MyReader.Close();
 
                        // A single flag for all three checks. Any check that fails writes its
                        // detail and blocks the mapping check.
                        bool GoodDBState = true;

                        foreach (DataRow DbRow in CurDb.Rows)
                        {
                            // The guidance is written for each row, before any check, so it
                            // appears even when every check passes.
                            GALVEFENReport.WriteFormat("Make sure that the database {0} is online, access mode is not restricted or single user, it is not a mirror, and the user mapped to the current login exists in the database.",DbToCheck);
                            GALVEFENReport.Write(""); 
                            if (!DbRow["state_desc"].ToString().Equals("ONLINE", StringComparison.OrdinalIgnoreCase)) 
	                        {
                                GoodDBState = false;
                                GALVEFENReport.WriteFormat("The status of the database is: {0}", DbRow["state_desc"].ToString());
	                        }
                            if (!DbRow["user_access_desc"].ToString().Equals("MULTI_USER", StringComparison.OrdinalIgnoreCase)) 
	                        {
                                GoodDBState = false;
                                GALVEFENReport.WriteFormat("The access mode of the database is: {0}", DbRow["user_access_desc"].ToString());
	                        }
                            // mirroring_role_desc comes through a left join, so an unmirrored
                            // database holds DBNull there. DBNull gives an empty string, which
                            // does not equal MIRROR, so the check passes.
                            if (DbRow["mirroring_role_desc"].ToString().Equals("MIRROR", StringComparison.OrdinalIgnoreCase)) 
	                        {
                                GoodDBState = false;
                                GALVEFENReport.WriteFormat("The database is a mirror of following instance: {0}", DbRow["mirroring_partner_instance"].ToString());
	                        }
                            // Only a database that is online, multi-user and not a mirror goes on
                            // to CheckUserMapping, with the name exactly as typed.
                            if (GoodDBState)
                            {
                               AnalyseErrors.CheckUserMapping(ServerConnection, GALVEFENReport, LoginName, DbToCheck);
                            } 
                        }
                    }
                }
                else
                {
                    // With no name to check, the report lists the possible causes and the two
                    // queries the user can run.
                    GALVEFENReport.Write("The database you specified is not accessible.");
                    GALVEFENReport.Write("This could be because 1) the database is not online 2) the access mode to the database is restricted 3) the database is a mirror 4) The login does not have this mapped user in the database.");
                    GALVEFENReport.Write("To check the database status, access mode, and mirror mode run following query:");
                    GALVEFENReport.Write("SELECT name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc");
                    GALVEFENReport.Write("FROM sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)");
                    GALVEFENReport.Write("WHERE name = <database_name>");
                    GALVEFENReport.Write("GO");
                    GALVEFENReport.Write("");
                    GALVEFENReport.Write("To check that the login has a mapped user in the database run following query:");
                    GALVEFENReport.Write("USE <database_name>");
                    GALVEFENReport.Write("GO");
                    GALVEFENReport.Write("SELECT * FROM sys.database_principals");
                    GALVEFENReport.Write("GO");
                    GALVEFENReport.Write("");
                }
            }
            catch (SqlException SqlEx)
            {
                Console.WriteLine("SQL Exception has occured. Verify that SQL Server is running and accepts connections.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(SqlEx.Message);
            }
            finally
            {
                if (MyReader != null)
                {
                    MyReader.Close();
                }
            }
        }

        /// <summary>
        /// Handles a failure to open the login's default database. It reads default_database_name
        /// for the login and then applies the same existence, state, access and mirror checks as
        /// the explicit variant.
        /// </summary>
        public static void LoginFailedLoginSessDb_UseDbImplicit(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            string LogDefaultDb = "";
          
            SqlDataReader MyReader = null;
            
            GALVEFENReport.Write("");
            try
            {
                // The login name is again inserted where a literal is expected, so it must already
                // be a valid T-SQL expression.
                SqlCommand Cmd = new SqlCommand(String.Format(@"Select default_database_name from sys.server_principals where name = {0}", LoginName), ServerConnection);

                MyReader = Cmd.ExecuteReader();

                // If several rows come back, the last one wins. With none, LogDefaultDb stays
                // empty and the invalid-default text is written.
                while (MyReader.Read())
                {
                    LogDefaultDb = MyReader.GetValue(0).ToString();
                }
                MyReader.Close();
                
                if (!LogDefaultDb.Equals(""))
                {
                    // The same command is reused with new text, and @DbName is added only now. The
                    // first query carried no parameters, so this is the only one.
                    Cmd.CommandText = @"select name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc
    from sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)
    where name = @DbName";
                    Cmd.Parameters.AddWithValue("@DbName", LogDefaultDb);

                    MyReader = Cmd.ExecuteReader();
            
                    // A missing database here means the login's default points at a database not
                    // on the instance. The advice is to alter the login, and no list or look-alike
                    // search is made.
                    if (!MyReader.HasRows)
                    {
                        GALVEFENReport.WriteFormat("Database {0} does not exist on this instance.", LogDefaultDb);
                        GALVEFENReport.Write("If this database has been dropped, you must alter the login to set a new default database.");

                    }
                    else
                    {
                        DataTable DefaultDb = new DataTable();
                        DefaultDb.Load(MyReader);
                        
                        MyReader.Close();

                        bool GoodDBState = true;
                        
                        foreach (DataRow DbRow in DefaultDb.Rows)
                        {
                            // Written once for each row returned, before the checks, in the same
                            // way as the explicit variant.
                            GALVEFENReport.WriteFormat("Make sure that the database {0} is online, access mode is not restricted or single user, it is not a mirror, and the user mapped to the current login exists in the database.", LogDefaultDb);
                            GALVEFENReport.Write("");
                            
                            if (!DbRow["state_desc"].ToString().Equals("ONLINE", StringComparison.OrdinalIgnoreCase))
                            {
                                GoodDBState = false;
                                GALVEFENReport.WriteFormat("The status of the database is: {0}", DbRow["state_desc"].ToString());
                            }
                            if (!DbRow["user_access_desc"].ToString().Equals("MULTI_USER", StringComparison.OrdinalIgnoreCase))
                            {
                                GoodDBState = false;
                                GALVEFENReport.WriteFormat("The access mode of the database is: {0}", DbRow["user_access_desc"].ToString());
                            }
                            if (DbRow["mirroring_role_desc"].ToString().Equals("MIRROR", StringComparison.OrdinalIgnoreCase))
                            {
                                GoodDBState = false;
                                GALVEFENReport.WriteFormat("The database is a mirror of following instance: {0}", DbRow["mirroring_partner_instance"].ToString());
                            }
                            MyReader.Close();

                            if(GoodDBState)
                            {
                               // Runs only when state, access mode and mirror role all passed,
                               // using the default database name read from the login.
                               AnalyseErrors.CheckUserMapping(ServerConnection, GALVEFENReport, LoginName, LogDefaultDb);
                            } 
                        }
                    }
                }
                else
                {
                    GALVEFENReport.Write("Invalid default database or login doesn' exist.");
                    GALVEFENReport.Write("");
                }
            }
            catch (SqlException SqlEx)
            {
                Console.WriteLine("SQL Exception has occured. Verify that SQL Server is running and accepts connections.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(SqlEx.Message);
            }
            finally
            {
                if (MyReader != null)
                {
                    MyReader.Close();
                }
            }
        }

        /// <summary>
        /// Writes the message and time, then the API failure details from CheckAPIFailures with
        /// false. No query is made.
        /// </summary>
        public static void LoginFailedSecImpersonatinOrTocken(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write("");
            GALVEFENReport.Write(ErrorReader["err_message"].ToString() );
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString() );
            AnalyseErrors.CheckAPIFailures(ErrorReader, GALVEFENReport, false);
        }

        /// <summary>
        /// Text only. It explains how to switch the server to mixed authentication, restart it, and
        /// enable sa with a new password.
        /// </summary>
        public static void LoginFailedWinAuthOnlyErr(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            GALVEFENReport.Write(ErrorReader["err_message"].ToString() );
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString() );
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            
            GALVEFENReport.Write("");
            GALVEFENReport.Write("The SQL Server Database Engine is using 'Windows Authentication'.");
            GALVEFENReport.Write("To connect using SQL Server Authentication change Server Authentication mode to 'SQL Server and Windows Authentication mode'.");
            GALVEFENReport.Write("To change it:");
            GALVEFENReport.Write("1)In SQL Server Management Studio Object Explorer, right-click the server, and then click Properties;");
            GALVEFENReport.Write("2)On the Security page, under Server Authentication, select the new server authentication mode, and then click OK;");
            GALVEFENReport.Write("3)In the SQL Server Management Studio dialog box, click OK to acknowledge the requirement to restart SQL Server.");
            GALVEFENReport.Write("To restart SQL Server: in Object Explorer, right-click your server, and then click Restart. If SQL Server Agent is running, restart it as well.");
            GALVEFENReport.Write("");
            GALVEFENReport.Write("To enable the 'sa' login run following:");
            GALVEFENReport.Write("ALTER LOGIN sa ENABLE ;");
            GALVEFENReport.Write("GO");
            GALVEFENReport.Write("ALTER LOGIN sa WITH PASSWORD = '<enterStrongPasswordHere>' ;");
            GALVEFENReport.Write("GO");
        }

        /// <summary>
        /// Skips the row when its number and state pair matches the one stored by the last handler
        /// that recorded a pair, so repeated rows for one failure appear once. Otherwise it writes
        /// handshake advice and the Windows API failures for this session, then stores the pair.
        /// </summary>
        public static void LoginFailedLogin_Invalid_Connect(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            // The int casts need err_number and err_state to hold Int32 values; any other type
            // throws InvalidCastException. With LastError 500 and LastStatus 1, a row with 500, 1
            // returns at once, while a row with 500, 2 is reported.
            if(AnalyseErrors.LastError == (int)ErrorReader["err_number"] && AnalyseErrors.LastStatus == (int)ErrorReader["err_state"]
                )
            {
                return;
            }
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            AnalyseErrors.GetUserName(ErrorReader);
            
            GALVEFENReport.Write("");
            GALVEFENReport.Write("No handshake could be established between Server and Client.");
            GALVEFENReport.Write("Possible reasons could be:");
            GALVEFENReport.Write("1)The user is from an un-trusted domain, including a local user from a remote machine;");
            GALVEFENReport.Write("2)A local System/Network Service from a remote machine over NTLM (instead of Kerberos);");
            GALVEFENReport.Write("3)A local connection with SPN that is not interpreted by SSPI to represent the local machine .");
            GALVEFENReport.Write("");

            // GetAPIErrors parses the row's RB_Error text. When it returns null, the API section
            // is skipped and only the advice above remains.
            XPathNodeIterator nodeIter = AnalyseErrors.GetAPIErrors(ErrorReader["RB_Error"].ToString());
               
            if (nodeIter != null)
            {
                string ErrorCode;
                string ErrorMessage;

                foreach (XPathNavigator APIErrorInfo in nodeIter)
                {
                    // Keeps entries whose SPID attribute equals this row's session_id, compared as
                    // strings, and whose APIName passes IsWinAPI. Each match writes the API name,
                    // its error code and the text from GetErrorMessage.
                    if (APIErrorInfo.GetAttribute("SPID", String.Empty).Equals(ErrorReader["session_id"].ToString()) && AnalyseErrors.IsWinAPI(APIErrorInfo.GetAttribute("APIName", String.Empty)))
                    {
                        ErrorCode = APIErrorInfo.GetAttribute("ErrorCode", String.Empty);
                        GALVEFENReport.WriteFormat("More info: The following Windows API failed: {0}", APIErrorInfo.GetAttribute("APIName", String.Empty));
                        ErrorMessage = AnalyseErrors.GetErrorMessage(ErrorCode);
                        GALVEFENReport.WriteFormat("with error: {0}: ", ErrorCode);
                        GALVEFENReport.Write(ErrorMessage);
                        GALVEFENReport.Write("Check MSDN to see what could cause this error.");
                        GALVEFENReport.Write("");
                    }
                }
            }
            // Stored only after a full report, so the early return above applies to the next row
            // that carries the same pair.
            AnalyseErrors.LastError = (int)ErrorReader["err_number"];
            AnalyseErrors.LastStatus = (int)ErrorReader["err_state"];
        }

        /// <summary>
        /// Uses the same duplicate guard as the other Logon handlers, and its report holds only a
        /// separator, the message and the time.
        /// </summary>
        public static void LoginFailedLogonPasswordChangeFailed(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            if (AnalyseErrors.LastError == (int)ErrorReader["err_number"] && AnalyseErrors.LastStatus == (int)ErrorReader["err_state"]
                )
            {
                return;
            }
            GALVEFENReport.Write("");
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            AnalyseErrors.LastError = (int)ErrorReader["err_number"];
            AnalyseErrors.LastStatus = (int)ErrorReader["err_state"];
        }

        /// <summary>
        /// Differs from LoginFailedSecLoginDisabled by the duplicate guard, and because it does not
        /// mention a wrong password.
        /// </summary>
        public static void LoginFailedLoginDisabled(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            if (AnalyseErrors.LastError == (int)ErrorReader["err_number"] && AnalyseErrors.LastStatus == (int)ErrorReader["err_state"]
                )
            {
                return;
            }
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            GALVEFENReport.Write("");
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            GALVEFENReport.WriteFormat("The login {0} is disabled.", LoginName);
            GALVEFENReport.Write("Execute ");
            GALVEFENReport.WriteFormat("ALTER LOGIN {0}", LoginName);
            GALVEFENReport.Write("ENABLE");
            GALVEFENReport.Write("GO");
            GALVEFENReport.Write("");
            GALVEFENReport.Write("to enable the login.");
            GALVEFENReport.Write("");
            AnalyseErrors.LastError = (int)ErrorReader["err_number"];
            AnalyseErrors.LastStatus = (int)ErrorReader["err_state"];
        }
        
        /// <summary>
        /// After the duplicate guard, writes an ALTER LOGIN ... UNLOCK batch with a placeholder
        /// password and a note about resetting the bad-password count by switching CHECK_POLICY off
        /// and on.
        /// </summary>
        public static void LoginFailedLogon_AccLockedOut(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            if (AnalyseErrors.LastError == (int)ErrorReader["err_number"] && AnalyseErrors.LastStatus == (int)ErrorReader["err_state"]
                )
            {
                return;
            }
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            GALVEFENReport.WriteFormat("The login {0} is locked out because LockoutThreshold has been reached.", LoginName);
            GALVEFENReport.Write("To unlock the account execute: ");
            GALVEFENReport.WriteFormat("ALTER LOGIN {0}", LoginName);
            GALVEFENReport.Write("WITH PASSWORD = '<account_password>' UNLOCK");
            GALVEFENReport.Write("GO");
            GALVEFENReport.Write("");
            GALVEFENReport.Write("Note: a known issue in Windows Server 2003 might prevent the bad password count from resetting after the Account Lockout threshold has been reached. This could cause an immediate lockout on subsequent failed login attempts. You can manually reset the bad password count by briefly setting CHECK_POLICY = OFF, followed by CHECK_POLICY = ON.");
            GALVEFENReport.Write("");
            AnalyseErrors.LastError = (int)ErrorReader["err_number"];
            AnalyseErrors.LastStatus = (int)ErrorReader["err_state"];
        }

        /// <summary>
        /// After the duplicate guard, writes an ALTER LOGIN batch with a placeholder for the new
        /// password, then stores the pair.
        /// </summary>
        public static void LoginFailedLogon_Logon_PwdExpired(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            if (AnalyseErrors.LastError == (int)ErrorReader["err_number"] && AnalyseErrors.LastStatus == (int)ErrorReader["err_state"]
                )
            {
                return;
            }
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            string LoginName = AnalyseErrors.GetUserName(ErrorReader);
            GALVEFENReport.Write("The login password must be changed.");
            GALVEFENReport.Write("To change the password execute: ");
            GALVEFENReport.WriteFormat("ALTER LOGIN {0}", LoginName);
            GALVEFENReport.Write("WITH PASSWORD = '<new_account_password>'");
            GALVEFENReport.Write("GO");
            GALVEFENReport.Write("");
            AnalyseErrors.LastError = (int)ErrorReader["err_number"];
            AnalyseErrors.LastStatus = (int)ErrorReader["err_state"];
        }

        /// <summary>
        /// Calls GetUserName but prints no name. The report states only that the MUST_CHANGE option
        /// requires a new password.
        /// </summary>
        public static void LoginFailedLogon_Logon_PwdMustChange(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            if (AnalyseErrors.LastError == (int)ErrorReader["err_number"] && AnalyseErrors.LastStatus == (int)ErrorReader["err_state"]
                )
            {
                return;
            }
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
            GALVEFENReport.WriteFormat("Time of error: {0}", ErrorReader["err_time"].ToString());
            AnalyseErrors.GetUserName(ErrorReader);
            GALVEFENReport.Write("The login password was set with the MUST_CHANGE option.");
            GALVEFENReport.Write("The login password must be changed.");
            GALVEFENReport.Write("SQL Server must prompt for an updated password.");
            GALVEFENReport.Write("");
            AnalyseErrors.LastError = (int)ErrorReader["err_number"];
            AnalyseErrors.LastStatus = (int)ErrorReader["err_state"];
        }

        /// <summary>
        /// Summarises the captured events. It stops the session galvefen_session_&lt;xFileName&gt;
        /// if it is running, then reads the GALVEFEN_&lt;xFileName&gt;*.xel files in
        /// eventFileFolder five times: for a total, and for counts by error number and state,
        /// client application, client host and user. Both arguments are placed inside T-SQL string
        /// literals, so a single quote in either would break the batch.
        /// </summary>
        public static void GetStatistics(SqlConnection ServerConnection, Reporting GALVEFENReport,string eventFileFolder,string xFileName)
        {
            SqlDataReader MyReader = null;
            
            try
            {
                // The session is stopped before reading so the files stop growing. The same stop
                // runs on every call and is skipped when no such session exists.
                SqlCommand Cmd = new SqlCommand(String.Format(@"if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{1}') alter event session [galvefen_session_{1}] on server state = stop;
    select count(*)
    from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null) f 
    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']'", eventFileFolder, xFileName), ServerConnection);
            
                // Allows the batch 90 seconds instead of the SqlCommand default of 30.
                Cmd.CommandTimeout = 90;

                MyReader = Cmd.ExecuteReader();
                
                GALVEFENReport.Write("");
                // An aggregate count always returns one row, so a run with no matching events
                // reports a total of 0.
                if (MyReader.Read())
                {
                    GALVEFENReport.WriteFormat("Total number of 'Login failed' errors:     {0}", MyReader.GetValue(0).ToString());
                }
                else
                {
                    GALVEFENReport.Write("No 'Login failed' errors has been detected.");
                }
                GALVEFENReport.Write("---------------------------------------------------------");
                MyReader.Close();

                GALVEFENReport.Write("");
                // Each breakdown repeats the whole CTE. It splits event_data into number ([1]),
                // state ([3]), message ([5]) and the action values, and keeps only events whose
                // message ends in ']'. Because this is the same filter as the total, the counts in
                // each breakdown add up to it.
                Cmd.CommandText = String.Format(@"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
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
                
                MyReader = Cmd.ExecuteReader();

                GALVEFENReport.Write("");
                GALVEFENReport.Write("Errors by type:");
                GALVEFENReport.Write("---------------------------------------------------------");    
                GALVEFENReport.Write("Error#: Status:        # of Errors:");
                GALVEFENReport.Write("---------------------------------------------------------");    
                while (MyReader.Read())
                {
                    // A group with error 500, state 1 and 12 events prints as '500, 1:        12'.
                    GALVEFENReport.Write(MyReader.GetValue(0).ToString() + ", " + MyReader.GetValue(1).ToString() + ":        " + MyReader.GetValue(2).ToString());
                }
                MyReader.Close();

                
                GALVEFENReport.Write("");
                Cmd.CommandText = String.Format(@"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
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

                
                MyReader = Cmd.ExecuteReader();
                
                GALVEFENReport.Write("");
                GALVEFENReport.Write("Errors by Client Application:");
                GALVEFENReport.Write("---------------------------------------------------------");
                GALVEFENReport.Write("Application Name:      # of Errors:");
                GALVEFENReport.Write("---------------------------------------------------------");
                while (MyReader.Read())
                {
                    // Events with no client_app_name form one group, and its label prints as an
                    // empty string.
                    GALVEFENReport.Write(MyReader.GetValue(0).ToString() + ":       " + MyReader.GetValue(1).ToString());
                }
                MyReader.Close();

                GALVEFENReport.Write("");
                Cmd.CommandText = String.Format(@"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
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

                
                MyReader = Cmd.ExecuteReader();

                GALVEFENReport.Write("");
                GALVEFENReport.Write("Errors by Client Host:");
                GALVEFENReport.Write("---------------------------------------------------------");
                GALVEFENReport.Write("Host Name:     # of Errors:");
                GALVEFENReport.Write("---------------------------------------------------------");
                while (MyReader.Read())
                {
                    // Grouped on client_hostname alone, so the same host seen under different
                    // applications counts together.
                    GALVEFENReport.Write(MyReader.GetValue(0).ToString() + ":       " + MyReader.GetValue(1).ToString());
                }
                MyReader.Close();


                GALVEFENReport.Write("");
                // coalesce falls back to session_nt_username when username is null. Events with
                // neither form one group under an empty label.
                Cmd.CommandText = String.Format(@"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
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

                
                MyReader = Cmd.ExecuteReader();
                
                GALVEFENReport.Write("");
                GALVEFENReport.Write("Errors by User:");
                GALVEFENReport.Write("---------------------------------------------------------");
                GALVEFENReport.Write("User Name:     # of Errors:");
                GALVEFENReport.Write("---------------------------------------------------------");
                while (MyReader.Read())
                {
                    GALVEFENReport.Write(MyReader.GetValue(0).ToString() + ":       " + MyReader.GetValue(1).ToString());
                }
                MyReader.Close();
                
                GALVEFENReport.Write("");
            }
            catch (SqlException SqlEx)
            {
                // A failure in any of the five queries ends the summary there. Lines already
                // written stay in the report, and the finally block closes the open reader.
                Console.WriteLine("SQL Exception has occured. Verify that SQL Server is running and accepts connections.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(SqlEx.Message);
            }
            finally
            {
                if (MyReader != null)
                {
                    MyReader.Close();
                }
            }
       }
    }
}
