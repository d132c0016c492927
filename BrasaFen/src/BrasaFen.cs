using System;
using System.Data.SqlClient;
using System.Data;


namespace BrasaFen
{
    /// <summary>
    /// Console entry point. It connects with the connection string from the command line, then runs
    /// one diagnosis pass or, with -M, one monitoring pass, and finally prints and saves the report
    /// it built.
    /// </summary>
    class BrasaFen
    {
        /// <summary>
        /// Exactly one or two arguments are accepted. A second argument must be exactly "-M",
        /// compared case-sensitively, and a first argument of "?", "/?" or "-?" shows the usage
        /// text instead of being used as a connection string.
        /// </summary>
        static void Main(string[] args)
        {

            // Checking if the connection string is provided and the parameter for monitoring mode.
            if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && !args[1].Equals("-M")) 
                || (args.Length >= 1 && (args[0].Equals("?") || args[0].Equals("/?") || args[0].Equals(@"-?"))))
            {
                // These lines repeat the text of Messages.strUsage, strUsageConectionString,
                // strUsageM and strUsageExample, so a change to the wording has to be made in both
                // places.
                Console.WriteLine("Usage: BrasaFen.exe connection_string [-M]");
                Console.WriteLine("connection_string        Valid SQL Server connection string. "+
                    "User must have SQL Server sysadmin privileges in order for this tool to work.");
                Console.WriteLine("[-M]                     " +
                    "If started with this flag, the tool will work in monitoring mode, collecting statistic about 'Login failed' error.");
                Console.WriteLine("Example: BrasaFen.exe \"server=SQLServer01;Trusted_Connection=true\" ");
                // Returning here means no connection or report is created, and the "press any key"
                // prompt at the end of Main is never shown.
                return;
            }

            // Building connection string from the argument passed
            SqlConnection ServerConnection = null;
            // The SqlConnection constructor parses the string and throws on bad syntax, so a
            // malformed argument is reported here, before any attempt to reach the server.
            try
            {

                // Constructing the connection does not open it. Whether the server can be reached
                // is checked later by ConnectSucceed.
                ServerConnection = new SqlConnection(args[0]);

            }
            catch(Exception ex)
            {
                Console.WriteLine("Invalid connection string.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(ex.Message);
                return;
            }

            
            // Both modes write into this report. It is created before connecting, so it is never
            // null when the check below runs.
            Reporting fileReport = new Reporting();
            // This stays null in monitoring mode and when the user cancels the diagnosis, so the
            // second save only happens after a completed diagnosis run.
            Reporting msReport = null;
            

            // ConnectSucceed opens the connection. Both run methods depend on it already being
            // open, and each one closes it in its finally block.
            if (ServerConnection != null && ConnectSucceed(ServerConnection))
            {
                // Run troubleshooter
                if (args.Length == 2 && args[1].Equals("-M"))
                {
                    MonitorRun(ServerConnection, fileReport);
                }
                else
                {
                    msReport = AuthenticationTroubleshooterRun(ServerConnection, fileReport);
                }

                // The report is printed and saved even when the run failed or was cancelled, so it
                // may hold only partial output.
                if (fileReport != null)
                {
                    fileReport.Print();
                    // The false and true arguments passed to Save separate the normal report from
                    // the msReport data save. Messages.strWantToSaveReport and strWantToSendToMS
                    // hold the two matching prompts.
                    fileReport.Save(false);
                }
                if (msReport != null)
                {
                    msReport.Save(true);

                }
                                

            }
            else
            {   
                // Any exception from Open ends up here, whatever the reason the connection failed.
                Console.WriteLine("Cannot connect with the given connection string.");
                Console.WriteLine("Connectivity troubleshooter is not implemented yet.");   

            }

            // This keeps the console window open when the tool is started outside an existing
            // console, and it runs on every path except the usage return.
            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();      
            

        }
        // Try to connect. If failed, return false
        private static bool ConnectSucceed(SqlConnection ServerConnection)
        {
            // Every exception is swallowed and reported only as false, so the reason the
            // connection failed is neither logged nor shown.
            try
            {
                ServerConnection.Open();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        // Run the Authentication Troubleshooter. Collect data about errors and save them into a file.
        private static Reporting AuthenticationTroubleshooterRun (SqlConnection ServerConnection, Reporting GALVEFENReport)
        {

            // Diagnosis mode. It records the login-failure errors the user reproduces while a
            // temporary Extended Events session is running, then analyses each distinct error. It
            // returns the data report built by AnalyseErrors.SendMSReport, or null when the user
            // cancels or any step throws.
            SqlDataReader reader = null;
            SqlDataReader reader2 = null;
            SqlDataReader reader3 = null;
            // The GUID makes the session and file names unique to this run, so several runs
            // against the same server do not use each other's session or .xel files.
            string SessionIdentifier = Guid.NewGuid().ToString();
            Reporting msReport = null;
            try
            {
                // Define the path, where log files should be saved
                SqlCommand sqlc = new SqlCommand(@"use master
    select filename from sys.sysfiles where name = 'mastlog'", ServerConnection);
                reader3 = sqlc.ExecuteReader();
                string path;
                if( reader3.Read())
                {
                    // The event files are written next to the master log file, so they go in a
                    // folder the server process can write to. For example, C:\Data\mastlog.ldf
                    // becomes C:\Data.
                    path = reader3.GetValue(0).ToString();
                    // If the file name contains no backslash, LastIndexOf returns -1 and Substring
                    // throws. That exception is caught by the general catch below.
                    path = path.Substring(0, path.LastIndexOf("\\"));

                }
                else {
                    throw new Exception(Messages.strPathNotFound);
                }
                reader3.Close();

                // To distinguish log entries of this execution from others
                int TraceID = 0;
                // If there are some issues with previously created session

                SqlCommand sqlc2 = new SqlCommand(string.Format(@"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;", SessionIdentifier), ServerConnection);
                // The name includes a fresh GUID, so this stop-and-drop normally finds nothing. It
                // only makes the create statement below safe to run.
                sqlc2.ExecuteNonQuery();

                // Create XE session
                SqlCommand sqlcreate = new SqlCommand();
                // Only errors 18451 through 18488 from the list are captured, which are the
                // login-failure errors. startup_state = off means the session does not come back
                // on its own after a server restart.
                sqlcreate.CommandText = string.Format(@"create event session [galvefen_session_{1}] on server
                    add event sqlserver.error_reported
                    (action (sqlserver.database_id, sqlserver.sql_text, sqlserver.database_context, sqlserver.client_app_name, sqlserver.client_pid,sqlserver.client_hostname, sqlserver.nt_username,
                     sqlserver.session_nt_username, sqlserver.username, sqlserver.session_id, package0.collect_system_time)
                     where error = 18451 or error = 18452 or error = 18456 or error = 18458 or error = 18459 or error = 18460 or error = 18461 or error = 18462 or error = 18463 or error = 18464 or error = 18465 or error = 18466 or error = 18467 or error = 18468 or error = 18470 or error = 18471 or error = 18486 or error = 18487 or error = 18488
                    )
                    add target package0.asynchronous_file_target (set filename = '{0}\GALVEFEN_{1}.xel', metadatafile = '{0}\GALVEFEN_{1}.xem') with (startup_state = off)",path, SessionIdentifier);
                sqlcreate.Connection = ServerConnection;
                sqlcreate.ExecuteNonQuery();

                //Start XE session
                SqlCommand sqlstart = new SqlCommand(string.Format(@"if not exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = start", SessionIdentifier), ServerConnection);
                // The session is created stopped, so it has to be started here before the user
                // tries to log in. The "if not exists" guard makes the start harmless if the
                // session is already running.
                sqlstart.ExecuteNonQuery();

                //Get Max ID of ring_buffer
                SqlCommand sqlc3 = new SqlCommand(@"Select MAX(CONVERT(xml, record).value('(/Record/@id)[1]','int')) from sys.dm_os_ring_buffers where ring_buffer_type = 'RING_BUFFER_SECURITY_ERROR'", ServerConnection);
                reader2 = sqlc3.ExecuteReader();
                if (reader2.Read())
                {
                    // When the ring buffer is empty, MAX returns NULL. Using 0 then lets every
                    // later record through the id filter.
                    if (reader2.IsDBNull(0))
                    {
                        TraceID = 0;
                    }
                    else
                    {
                        TraceID = reader2.GetInt32(0);
                    }

                }
                else {
                    TraceID = 0;
                }
                reader2.Close();

                // Prompting the user to reproduce issue
                Console.WriteLine(Messages.strReady);
                Console.WriteLine(Messages.strPressA);
                // Any answer other than C, not only A, continues the run. If standard input is
                // closed, ReadLine returns null and Equals throws, which is handled by the general
                // catch.
                string str = Console.ReadLine();
                // If the user pressed "C", we stop.
                if (str.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    // Returning from inside the try still runs the finally block, so the session
                    // is dropped and the connection closed even when the user cancels.
                    return null;          
                    

               }
                Console.WriteLine(Messages.strRetrievingData);

                // Sometimes even stopping the session and having sufficient waitfor to wait when events in the file have been flushed, but still some events are not
                // there. I found out only reading from the file will flush them.
                // That's why read the file until at least something has been flushed.
                // After the write events to a file, it reads the file to force all events to be written to the output file.
                SqlCommand sqlwait = new SqlCommand();
                // The loop polls once a second until the file target returns at least one event.
                // If nothing was recorded, it waits until the 90-second command timeout fires a
                // SqlException. That is why the SQL exception message lists "no authentication
                // errors" and "timeout" as possible causes.
                sqlwait.CommandText = string.Format(@"while (select count(*) from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null)) = 0
                                        begin
	                                        WAITFOR DELAY '00:00:01' 
                                        end", path, SessionIdentifier);
                sqlwait.Connection = ServerConnection;
                sqlwait.CommandTimeout = 90; // Timeout in second if no result is returned by select statement
                sqlwait.ExecuteNonQuery();

                // Stop XE session and get data from its output
                SqlCommand sqlget = new SqlCommand();
                // The first value is the error number, the third is the state and the fifth is the
                // message text. RB_Error packs every ring-buffer security error newer than the
                // saved id into one XML string per row, and DISTINCT removes events that are
                // duplicated.
                sqlget.CommandText = string.Format(@"if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{1}') alter event session [galvefen_session_{1}] on server state = stop;
    select DISTINCT f.object_name as event, CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', 
	CONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',CONVERT(xml, f.event_data).value('(/event/action[@name = ''sql_text'']/value)[1]','nvarchar(900)') as 'sql_text',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''database_context'']/value)[1]','nvarchar(900)') as 'db_context', CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',
	CONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_id'']/value)[1]','int') as 'session_id',
	'RB_Error' = cast((Select CONVERT(xml, rb1.record).value('(/Record/Error/SPID)[1]','int') as 'SPID', CONVERT(xml, rb1.record).value('(/Record/Error/APIName)[1]','nvarchar(255)')as 'APIName',
	CONVERT(xml, rb1.record).value('(/Record/Error/CallingAPIName)[1]','nvarchar(255)')as 'CallingAPIName', CONVERT(xml, rb1.record).value('(/Record/Error/ErrorCode)[1]','varchar(255)')as 'ErrorCode'
    from sys.dm_os_ring_buffers rb1	where rb1.ring_buffer_type = 'RING_BUFFER_SECURITY_ERROR' and CONVERT(xml, rb1.record).value('(/Record/@id)[1]','int') > {2}
	FOR XML RAW, ROOT) as nvarchar(max)),
    db_name(CONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int')) as 'Db_name',
    CONVERT(xml, f.event_data).value('(/event/@timestamp)[1]','varchar(125)') as 'err_time'
    from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null) f 
    order by 'err_number', 'err_state', 'err_message' desc", path, SessionIdentifier, TraceID);
                sqlget.CommandTimeout = 90;
                sqlget.Connection = ServerConnection;
                reader = sqlget.ExecuteReader();

                DataTable errors = new DataTable();
                // HasRows is checked before Load because Load consumes the reader. When there are
                // no rows, the error table stays empty and the loop below does nothing.
                if (!reader.HasRows)
                {
                    Console.WriteLine(Messages.strNoAuthError);
                }
                else
                {
                    Console.WriteLine(Messages.strAnalyzing);
                    errors.Load(reader);
                }
                reader.Close();

                // Analyse every error found
                foreach (DataRow row in errors.Rows)
                {
                    AnalyseErrors.FindErrorAndAnalyse(row, ServerConnection, GALVEFENReport);
                }
                // This runs over the complete error table after the per-row analysis has finished,
                // and it is called even when the table is empty.
                msReport = AnalyseErrors.SendMSReport(errors, GALVEFENReport);
                
                //Stop and Drop XE session 
                SqlCommand sqlstop = new SqlCommand(string.Format(@"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;", SessionIdentifier), ServerConnection);
                // This normal cleanup runs only on success. The finally block repeats it, and
                // because of the existence checks the second run has no effect.
                sqlstop.ExecuteNonQuery();
                

            }
            catch (SqlException ex)
            {
                Console.WriteLine("SQL Exception has occured. Possible resons: ");
                Console.WriteLine("1) you do not have sufficient permissions to run this tool;");
                Console.WriteLine("2) SQL Server version is earlier than 2008;");
                Console.WriteLine("3) no authentication errors have been detected;");
                Console.WriteLine("4) timeout occured;");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(ex.Message);
            }
            catch(Exception ex)
            {
                Console.WriteLine("An unexpected error has occurred.");
                Console.WriteLine("Try to run the tool again.");
                Console.WriteLine("See Error Log for details.");
                Logging.LogTheError(ex.Message);
            }
            // Clean up and closing all connections, dropping XE session if something goes wrong.
            finally
            {
                 
                // Cleanup failures are caught inside the finally block so they cannot replace an
                // exception already being handled, or end Main. If this command fails, Close is
                // skipped.
                try
                {
                    // A reader that a failed step left open would make the cleanup command fail.
                    if (reader3 != null) reader3.Close();
                    if (reader2 != null) reader2.Close();
                    if (reader != null) reader.Close();
                    // Just checking the XE session once again to delete it if it still exists and connection is alive.
                    // It also may generate an error if connection has been lost. So that's why 'try' here.
                    SqlCommand sqlcleanup = new SqlCommand(string.Format(@"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;", SessionIdentifier), ServerConnection);
                    sqlcleanup.ExecuteNonQuery();
                    ServerConnection.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Messages.strConnLost);
                    Console.WriteLine(Messages.strSeeErrorLog);
                    Logging.LogTheError(ex.Message);
                }

                 
            }
            
            return msReport;
            

        }

        // Run tool in Monitoring mode
        private static void MonitorRun(SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
            SqlDataReader reader = null;
            string SessionIdentifier = Guid.NewGuid().ToString();

            try
            {
                // Define the path, where log files should be saved
                SqlCommand sqlc = new SqlCommand(@"use master
    select filename from sys.sysfiles where name = 'mastlog'", ServerConnection);
                // If a step throws while this reader is open, the finally block closes it before
                // the cleanup command runs.
                reader = sqlc.ExecuteReader();
                string path;
                if (reader.Read())
                {
                    path = reader.GetValue(0).ToString();
                    path = path.Substring(0, path.LastIndexOf("\\"));

                }
                else
                {
                    throw new Exception(Messages.strPathNotFound);
                }
                reader.Close();

                // If there are some issues with previously created session
                SqlCommand sqlc2 = new SqlCommand(string.Format(@"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;", SessionIdentifier), ServerConnection);
                sqlc2.ExecuteNonQuery();

                // Create XE session
                SqlCommand sqlcreate = new SqlCommand();
                sqlcreate.CommandText = string.Format(@"create event session [galvefen_session_{1}] on server
                    add event sqlserver.error_reported
                    (action (sqlserver.database_id, sqlserver.sql_text, sqlserver.database_context, sqlserver.client_app_name, sqlserver.client_pid,sqlserver.client_hostname, sqlserver.nt_username,
                     sqlserver.session_nt_username, sqlserver.username, sqlserver.session_id, package0.collect_system_time)
                     where error = 18451 or error = 18452 or error = 18456 or error = 18458 or error = 18459 or error = 18460 or error = 18461 or error = 18462 or error = 18463 or error = 18464 or error = 18465 or error = 18466 or error = 18467 or error = 18468 or error = 18470 or error = 18471 or error = 18486 or error = 18487 or error = 18488
                    )
                    add target package0.asynchronous_file_target (set filename = '{0}\GALVEFEN_{1}.xel', metadatafile = '{0}\GALVEFEN_{1}.xem') with (startup_state = off)", path, SessionIdentifier);
                sqlcreate.Connection = ServerConnection;
                sqlcreate.ExecuteNonQuery();

                //Start XE session
                SqlCommand sqlstart = new SqlCommand(string.Format(@"if not exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = start", SessionIdentifier), ServerConnection);
                sqlstart.ExecuteNonQuery();

                // The start time is taken after the session is started, so the elapsed time covers
                // only the span in which events could be recorded.
                DateTime startTime = DateTime.Now;

                // Prompting the user to reproduce issue
                Console.WriteLine(Messages.strMonitorStarted);
                Console.WriteLine(Messages.strPressA2);
                string str = Console.ReadLine();
                // If the user pressed "C", we stop.
                if (str.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    // On cancel, the finally block still stops and drops the session, but nothing
                    // is written to the report.
                    return;
                }

                Console.WriteLine(Messages.strRetrievingData);

                // Sometimes even stopping the session and having sufficient waitfor to wait when events in the file have been flushed, but still some events are not
                // there. I found out only reading from the file will flush them.
                // That's why read the file until at least something has been flushed.
                // After the write events to a file, it reads the file to force all events to be written to the output file.
                SqlCommand sqlwait = new SqlCommand();
                // This is the same flush wait as in diagnosis mode. If no login failure happened
                // during monitoring, it ends in a timeout SqlException and no statistics are
                // written.
                sqlwait.CommandText = string.Format(@"while (select count(*) from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null)) = 0
                                        begin
	                                        WAITFOR DELAY '00:00:01' 
                                        end", path, SessionIdentifier);
                sqlwait.Connection = ServerConnection;
                sqlwait.CommandTimeout = 90; // Timeout in second if no result is returned by select statement
                sqlwait.ExecuteNonQuery();

                // The end time includes the flush wait, so the reported elapsed time can be up to
                // about 90 seconds longer than the time the user actually waited.
                DateTime endTime = DateTime.Now;

                Console.WriteLine(Messages.strAnalyzing);

                // Calculate time elapsed
                TimeSpan elapsed = endTime.Subtract(startTime);
                GALVEFENReport.Write(Messages.strSeparatingLine);
                GALVEFENReport.Write(Messages.strTimeElapsed);
                // The elapsed TimeSpan is right-aligned in a 21-character field, for example "
                // 00:05:12.3456789".
                GALVEFENReport.WriteFormat("{0,21}", elapsed);
                GALVEFENReport.Write("");

                // Analyzing XE data
                Analyse.GetStatistics(ServerConnection, GALVEFENReport, path, SessionIdentifier);

                GALVEFENReport.Write(Messages.strSeparatingLine);

                // Stop and Drop XE session
                SqlCommand sqlstop = new SqlCommand(string.Format(@"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;", SessionIdentifier), ServerConnection);
                sqlstop.ExecuteNonQuery();


            }
            catch (SqlException ex)
            {
                Console.WriteLine(Messages.strSQLException);
                Console.WriteLine(Messages.strNoPerms);
                Console.WriteLine(Messages.strSQLVersion);
                Console.WriteLine(Messages.strNoAuthError3);
                Console.WriteLine(Messages.strTimeout4);
                Console.WriteLine(Messages.strSeeErrorLog);
                Logging.LogTheError(ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Messages.strUnexpectedError);
                Console.WriteLine(Messages.strTryAgain);
                Console.WriteLine(Messages.strSeeErrorLog);
                Logging.LogTheError(ex.Message);
            }
            // Clean up and closing all connections, dropping XE session if something goes wrong.
            finally
            {

                try
                {
                    if (reader != null) reader.Close();
                    // Just checking the XE session once again to delete it if it still exists and connection is alive.
                    // It also may generate an error if connection has been lost. So that's why 'try' here.
                    SqlCommand sqlcleanup = new SqlCommand(string.Format(@"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;", SessionIdentifier), ServerConnection);
                    sqlcleanup.ExecuteNonQuery();
                    ServerConnection.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Messages.strConnLost);
                    Console.WriteLine(Messages.strSeeErrorLog);
                    Logging.LogTheError(ex.Message);
                }


            }

        }
    }


        

}
