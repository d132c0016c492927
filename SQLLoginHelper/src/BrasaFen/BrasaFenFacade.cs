/*
 * Runs a SQL Server Extended Events session that writes selected error_reported events to a file
 * target in the folder of the master log file, then reads those events back for analysis.
 * CreateXEventSession creates and starts the session under a fresh GUID name and records the
 * highest security-error ring-buffer record id. The returned XEventSessionParams carries the
 * connection, name, folder and that id into AuthenticationTroubleshooterRun or MonitorRun. Both
 * runs wait until the file target holds an event, build their reports, and stop and drop the
 * session in a finally block. Failures inside a run's try block are logged and shown as console
 * hints instead of being thrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.BrasaFen
{
    internal static class BrasaFenFacade
    {
        #region MonitorDriver

        /// <summary>
        /// Returns the troubleshooter report in the first slot, filled row by row by
        /// FindErrorAndAnalyse, and the result of SendMsReport in the second. If a step throws, the
        /// caught exception is logged and the report holds whatever was written before the failure,
        /// while msReport stays an empty ReportDetails unless SendMsReport had already returned. A
        /// null argument throws before any server work starts.
        /// </summary>
        public static Report AuthenticationTroubleshooterRun(XEventSessionParams xEventSessionParams)
        {
            Verification.CheckArgumentForNull(xEventSessionParams, "xEventSessionParams");
            // Each run reports its own repeated failures afresh, whatever the run before saw last.
            AnalyseErrors.LastError = 0;
            AnalyseErrors.LastStatus = 0;

            SqlConnection serverConnection = xEventSessionParams.ServerConnection;
            string xFileName = xEventSessionParams.XFileName;
            // The folder is spliced into T-SQL string literals, so its quotes are doubled.
            // xFileName is spliced as it stands; values from CreateXEventSession are GUID strings
            // and hold no quotes.
            string eventFileFolder = EscapeLiteral(xEventSessionParams.EventFileFolder);
            // Only ring-buffer security records with an id above this value appear in the RB_Error
            // column of the read query.
            int lastRbEntryId = xEventSessionParams.LastRbEntryId;

            SqlDataReader resultsReader = null;
            ReportDetails msReport = new ReportDetails();
            ReportDetails galvefenReport = new ReportDetails();

            try
            {
                Console.WriteLine(BrasaFenResources.RetrievingData);
                // Polls once a second until the file target returns at least one event, so the
                // read below never sees an empty file set just because nothing was captured yet.
                // The asterisk matches the file names the target derives from the GALVEFEN_ base
                // name. With CommandTimeout 90, if no matching error arrives in about 90 seconds
                // the wait ends with a SqlException, which the catch reports through the
                // permissions hint.
                SqlCommand waitCommand = new SqlCommand
                                    {
                                        CommandText = string.Format(
                                            @"while (select count(*) from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null)) = 0
                                        begin
	                                        WAITFOR DELAY '00:00:01' 
                                        end", eventFileFolder, xFileName),
                                        Connection = serverConnection,
                                        CommandTimeout = 90
                                    };
                waitCommand.ExecuteNonQuery();

                // Stops the session before reading so no more events are appended. Only
                // ring-buffer records with an id above lastRbEntryId are included, which keeps out
                // security errors from before the session existed.
                resultsReader = new SqlCommand
                                 {
                                     CommandText = string.Format(@"if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{1}') alter event session [galvefen_session_{1}] on server state = stop;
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
    order by 'err_number', 'err_state', 'err_message' desc",
                                    eventFileFolder, xFileName, lastRbEntryId),
                                     CommandTimeout = 90,
                                     Connection = serverConnection
                                 }.ExecuteReader();

                {
                    // When the reader has no rows the table stays empty, so the loop below does
                    // nothing and SendMsReport receives a table without rows.
                    DataTable tableResultSet = new DataTable();

                    if (!resultsReader.HasRows)
                    {
                        Console.WriteLine(BrasaFenResources.NoAuthentificationErrorsFound);
                    }
                    else
                    {
                        Console.WriteLine(BrasaFenResources.Analyzing);
                        tableResultSet.Load(resultsReader);
                    }
                    // The reader must be closed before FindErrorAndAnalyse sends commands on the
                    // same connection, because a SqlConnection without multiple active result sets
                    // allows only one open reader.
                    resultsReader.Close();

                    // The ORDER BY on err_number, err_state and err_message puts rows with the
                    // same error number and state next to each other, and DISTINCT drops event
                    // rows whose selected columns are all equal.
                    foreach (DataRow currentRow in tableResultSet.Rows)
                    {
                        AnalyseErrors.FindErrorAndAnalyse(currentRow, serverConnection, galvefenReport);
                    }
                    msReport = AnalyseErrors.SendMsReport(tableResultSet, galvefenReport);
                }
            }
            catch (SqlException ex)
            {
                Logging.Handle(ex);
                // Every SqlException lands here, including the timeout of the wait command, so the
                // permissions hint is shown for those too.
                NotifyAboutNotSufficientPermissions();
            }
            catch (Exception ex)
            {
                Logging.Handle(ex);
                NotifyAboutUnexpectedErrorsAndTryAgain();
            }
            finally
            {
                // Runs on success and on failure, so the server-side session never outlives the
                // run. A reader left open by a failed step would make the cleanup fail.
                if (resultsReader != null)
                    resultsReader.Close();
                Cleanup(xFileName, serverConnection);
            }

            // Reached after caught failures as well, because Cleanup catches its own exceptions.
            return new Report(galvefenReport, msReport);
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a T-SQL '...' literal: C:\O'Data becomes
        /// C:\O''Data. A null value stays null, and string.Format renders it as an empty string.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps PostCleanup so a failure to stop or drop the session, such as a lost connection,
        /// is logged and shown and does not escape the callers' finally blocks, where it would
        /// replace the result.
        /// </summary>
        private static void Cleanup(string xFileName, SqlConnection serverConnection)
        {
            try
            {
                PostCleanup(serverConnection, xFileName);
            }
            catch (Exception ex)
            {
                Logging.Handle(ex);
                NotifyConnectionLostAndSeeErrorLog();
            }
        }

        /// <summary>
        /// Create new session and returns pramaters passed to monitor driver
        /// </summary>
        /// <param name="serverConnection">sql server connection to create session</param>
        /// <returns>params to pass to monitor driver</returns>
        public static XEventSessionParams CreateXEventSession(SqlConnection serverConnection)
        {
            Console.WriteLine(BrasaFenResources.PreparingXEvent, serverConnection.DataSource);

            // Filled by SetupXEventSession with the new GUID that names both the session and its
            // event files.
            string xFileName = string.Empty;
            string eventFileFolder = SetupXEventSession(serverConnection, ref xFileName);

            // MAX over the record ids of the security-error ring buffer. The snapshot is taken
            // after the session has started.
            SqlCommand lastRbEntryCommand = new SqlCommand("Select MAX(CONVERT(xml, record).value('(/Record/@id)[1]','int')) from sys.dm_os_ring_buffers where ring_buffer_type = 'RING_BUFFER_SECURITY_ERROR'", serverConnection);
            SqlDataReader lastRbEntryReader = lastRbEntryCommand.ExecuteReader();

            int lastRbEntryId = 0;
            if (lastRbEntryReader.Read())
            {
                // MAX over no rows returns NULL, so an empty ring buffer gives 0, and the read
                // query then accepts every record with an id above 0.
                lastRbEntryId = lastRbEntryReader.IsDBNull(0) ? 0 : lastRbEntryReader.GetInt32(0);
            }
            lastRbEntryReader.Close();

            Console.WriteLine(BrasaFenResources.XEventSessionReady);
            return new XEventSessionParams
                      {
                          XFileName = xFileName,
                          EventFileFolder = eventFileFolder,
                          LastRbEntryId = lastRbEntryId,
                          ServerConnection = serverConnection
                      };
        }

        /// <summary>
        /// Each step is guarded by an existence check. sys.dm_xe_sessions lists only running
        /// sessions and sys.server_event_sessions lists defined ones, so calling this twice, or
        /// after setup stopped partway, runs without error. The "use master" switch stays in effect
        /// on the connection.
        /// </summary>
        private static void PostCleanup(SqlConnection serverConnection, string xFileName)
        {
            Console.WriteLine(BrasaFenResources.ClosingXEventSession);
            SqlCommand cmdclose = new SqlCommand(
                string.Format(
                    @"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;",
                    xFileName), serverConnection);
            cmdclose.ExecuteNonQuery();
            Console.WriteLine(BrasaFenResources.XEventSessionClosed);
        }

        /// <summary>
        /// Close XEvent session
        /// </summary>
        /// <param name="serverConnection">sql server connection to close session</param>
        /// <param name="args">args passed from monitor driver after tests excecution</param>
        public static void PostCleanup(SqlConnection serverConnection, XEventSessionParams args)
        {
            // The connection is required even when args is null. A null args means no session to
            // close, and nothing is sent.
            Verification.CheckArgumentForNull(serverConnection, "serverConnection");

            if (args != null)
            {
                PostCleanup(serverConnection, args.XFileName);
            }
        }

        /// <summary>
        /// Picks a new GUID for xFileName, derives the event-file folder from the master log file's
        /// path, clears any session with that name, then creates and starts the session. The
        /// unescaped folder is returned, and callers escape it where they splice it.
        /// </summary>
        private static string SetupXEventSession(SqlConnection serverConnection, ref string xFileName)
        {
            xFileName = Guid.NewGuid().ToString();

            string eventFileFolder;
            SqlCommand cmd = new SqlCommand(@"use master
    select filename from sys.sysfiles where name = 'mastlog'", serverConnection);
            SqlDataReader sqlQueryResultReader = cmd.ExecuteReader();
            if (sqlQueryResultReader.Read())
            {
                eventFileFolder = sqlQueryResultReader.GetValue(0).ToString();
                // Keeps the part before the last backslash, so "D:\Data\mastlog.ldf" gives
                // "D:\Data". A path with no backslash makes LastIndexOf return -1, and Substring
                // then throws ArgumentOutOfRangeException.
                eventFileFolder = eventFileFolder.Substring(0, eventFileFolder.LastIndexOf("\\"));
            }
            else
            {
                // This exception, like any SQL error in this method, reaches the caller of
                // CreateXEventSession unhandled.
                throw new Exception(BrasaFenResources.PathNotFound);
            }
            sqlQueryResultReader.Close();

            SqlCommand cmd1 = new SqlCommand(
                string.Format(
                    @"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;",
                    xFileName), serverConnection);
            // Removes any session already registered under this name, so the create below cannot
            // fail on a duplicate.
            cmd1.ExecuteNonQuery();

            // The session captures error_reported only for the listed error numbers. Its action
            // names supply the action values that the read query extracts by name. startup_state =
            // off keeps the session from starting again on its own when the server restarts.
            SqlCommand cmd2 = new SqlCommand
                                 {
                                     CommandText = string.Format(
                                         @"create event session [galvefen_session_{1}] on server
                    add event sqlserver.error_reported
                    (action (sqlserver.database_id, sqlserver.sql_text, sqlserver.database_context, sqlserver.client_app_name, sqlserver.client_pid,sqlserver.client_hostname, sqlserver.nt_username,
                     sqlserver.session_nt_username, sqlserver.username, sqlserver.session_id, package0.collect_system_time)
                     where error = 18451 or error = 18452 or error = 18456 or error = 18458 or error = 18459 or error = 18460 or error = 18461 or error = 18462 or error = 18463 or error = 18464 or error = 18465 or error = 18466 or error = 18467 or error = 18468 or error = 18470 or error = 18471 or error = 18486 or error = 18487 or error = 18488
                    )
                    add target package0.asynchronous_file_target (set filename = '{0}\GALVEFEN_{1}.xel', metadatafile = '{0}\GALVEFEN_{1}.xem') with (startup_state = off)",
                                         EscapeLiteral(eventFileFolder), xFileName),
                                     Connection = serverConnection
                                 };
            cmd2.ExecuteNonQuery();

            SqlCommand cmd3 = new SqlCommand(
                string.Format(
                    @"if not exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = start",
                    xFileName), serverConnection);
            // Starting is skipped when the session already appears in the running-sessions view.
            cmd3.ExecuteNonQuery();
            return eventFileFolder;
        }

        private static void NotifyConnectionLostAndSeeErrorLog()
        {
            AppConsole.WriteInfo(BrasaFenResources.ConnectionLost);
            AppConsole.WriteInfo(BrasaFenResources.SeeErrorLogsForDetails);
        }

        private static void NotifyAboutUnexpectedErrorsAndTryAgain()
        {
            AppConsole.WriteInfo(BrasaFenResources.UnexpectedErrorOccured);
            AppConsole.WriteInfo(BrasaFenResources.TryToRunTheToolAgain);
            AppConsole.WriteInfo(BrasaFenResources.SeeErrorLogsForDetails);
        }

        private static void NotifyAboutNotSufficientPermissions()
        {
            AppConsole.WriteInfo(BrasaFenResources.PossibleReasonsOfSQLException);
            AppConsole.WriteInfo(BrasaFenResources.SeeErrorLogsForDetails);
        }

        #endregion MonitorDriver

        /// <summary>
        /// Waits for the first captured event like the troubleshooter run, then writes the elapsed
        /// wait and the output of Analyse.GetStatistics into one report. The second slot of the
        /// result is always an empty ReportDetails. This method opens no reader, so its finally
        /// block only calls Cleanup.
        /// </summary>
        public static Report MonitorRun(SqlConnection serverConnection, XEventSessionParams xEventSessionParams)
        {
            Verification.CheckArgumentForNull(serverConnection, "serverConnection");
            Verification.CheckArgumentForNull(xEventSessionParams, "xEventSessionParams");

            ReportDetails report = new ReportDetails();

            string xFileName = xEventSessionParams.XFileName;
            // Escaped only where it is spliced into the wait query. GetStatistics receives the raw
            // folder.
            string eventFileFolder = xEventSessionParams.EventFileFolder;
            
            try
            {
            // Taken before the wait, so timeElapsed covers the time until the first matching error
            // reaches the file target, bounded by the 90 second command timeout.
            DateTime callStart = DateTime.Now;
            Console.WriteLine(BrasaFenResources.MonitoringStarted);
            Console.WriteLine(BrasaFenResources.RetrievingData);
            SqlCommand waitCommand = new SqlCommand
                                 {
                                     CommandText = string.Format(
                                         @"while (select count(*) from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null)) = 0
                                        begin
	                                        WAITFOR DELAY '00:00:01' 
                                        end", EscapeLiteral(eventFileFolder), xFileName),
                                     Connection = serverConnection,
                                     CommandTimeout = 90
                                 };
            waitCommand.ExecuteNonQuery();

            {
                DateTime xEventEndTime = DateTime.Now;
                Console.WriteLine(BrasaFenResources.Analyzing);

                TimeSpan timeElapsed = xEventEndTime.Subtract(callStart);

                report.Write(BrasaFenResources.SeparatingLine);
                report.Write(BrasaFenResources.TimeElapsed);
                // Right-aligns the TimeSpan text in a 21-character field.
                report.WriteFormat("{0,21}", timeElapsed);

                Analyse.GetStatistics(serverConnection, report, eventFileFolder, xFileName);
                report.Write(BrasaFenResources.SeparatingLine);
            }
            }
            catch (SqlException ex)
            {
                Logging.Handle(ex);
                NotifyAboutNotSufficientPermissions();
            }
            catch (Exception ex)
            {
                Logging.Handle(ex);
                NotifyAboutUnexpectedErrorsAndTryAgain();
            }
            finally
            {
                Cleanup(xFileName, serverConnection);
            }

            return new Report(report, new ReportDetails());
        }
    }
}
