/*
 * Runs an authentication troubleshooter and a monitor against a SQL Server through an extended
 * event session that records chosen error_reported events to files in the master log's folder.
 * CreateXEventSession must be called first: it creates and starts the session and returns the file
 * name, folder and ring buffer mark that the run methods read from the same parameters. Each run
 * method blocks until the session has written at least one event, reads or summarises the events,
 * and then always stops and drops the session in its finally block. Output builds up in
 * ReportDetails buffers, which are returned as a Report even when a step failed and left them
 * empty.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Text;
using System.Data;
using SSAT;
using SSAT.Utils;

namespace SSAT.BrasaFen {
    // RAW DATA
    internal sealed class ReportDetails {
        /// <summary>
        /// Text buffer for the report; every write appends a whole line.
        /// </summary>
        StringBuilder _content;

        public ReportDetails() {
            _content = InitializeContent(string.Empty);
        }

        /// <summary>
        /// Copies the other report's text as it stands now, so later writes to either buffer do not
        /// show in the other.
        /// </summary>
        public ReportDetails(ReportDetails report) {
            _content = InitializeContent(report.GetContent());
        }

        static StringBuilder InitializeContent(string content) {
            return new StringBuilder(content);
        }

        /// <summary>
        /// Always returns true; a failure inside AppendLine surfaces as an exception instead.
        /// </summary>
        public bool Write(string newString) {
            _content.AppendLine(newString);
            return true;
        }

        /// <summary>
        /// The format string receives exactly one argument, so only {0} placeholders can be used,
        /// as in the "{0,21}" elapsed-time line.
        /// </summary>
        public bool WriteFormat(string newString, Object obj) {
            _content.AppendFormat(newString, obj);
            _content.AppendLine();
            return true;
        }

        public string GetContent() {
            return _content.ToString();
        }
    }

    /// <summary>
    /// Drives the event session lifecycle: create, wait for events, analyse, then stop and drop in
    /// cleanup.
    /// </summary>
    internal static class BrasaFenFacade {
        // Authentication troubleshooter
        public static Report AuthenticationTroubleshooterRun(XEventSessionParams xEventSessionParams) {
            Verification.CheckArgumentForNull(xEventSessionParams, "xEventSessionParams");

            SqlConnection ServerConnection = xEventSessionParams.ServerConnection;
            string xFileName = xEventSessionParams.XFileName;
            string eventFileFolder = xEventSessionParams.EventFileFolder;
            int lastRbEntryId = xEventSessionParams.LastRbEntryId;
            // Declared outside the try block so the finally block can close it if a step fails
            // while it is open.
            SqlDataReader dr = null;
            ReportDetails report = new ReportDetails();
            ReportDetails rawData = new ReportDetails();
            try {
                System.Console.WriteLine(BrasaFenResources.RetrievingData);
                new SqlCommand() {
                    // Polls the event files once a second until they hold at least one event. If
                    // none arrives within the 90 second timeout, the command fails with a
                    // SqlException, which lands in the permissions catch below.
                    CommandText = string.Format(@"while (select count(*) from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null)) = 0
                                        begin
	                                        WAITFOR DELAY '00:00:01' 
                                        end", EscapeSqlLiteral(eventFileFolder), xFileName),
                    Connection = ServerConnection,
                    CommandTimeout = 90
                }.ExecuteNonQuery();

                // Read events
                dr = new SqlCommand() {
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
                                EscapeSqlLiteral(eventFileFolder), xFileName, lastRbEntryId),
                    CommandTimeout = 90,
                    Connection = ServerConnection
                }.ExecuteReader();
                {
                    // Stays empty when no events are read, so the loop below does nothing and
                    // SendMsReport gets an empty table.
                    var tableResultSet = new DataTable();

                    if (!dr.HasRows) {
                        System.Console.WriteLine(BrasaFenResources.NoAuthentificationErrorsFound);
                    }
                    else {
                        System.Console.WriteLine(BrasaFenResources.Analyzing);
                        tableResultSet.Load(dr);
                    }

                    // Closed before analysis because FindErrorAndAnalyse is given the same
                    // connection, which cannot run further commands while this reader is open.
                    dr.Close();

                    // Each event row is analysed on its own, and its findings are added to
                    // rawData.
                    foreach (DataRow row in tableResultSet.Rows) {
                        AnalyseErrors.FindErrorAndAnalyse(row, ServerConnection, rawData);
                    }

                    //Build a MS report
                    report = AnalyseErrors.SendMsReport(tableResultSet, rawData);
                }
            }
            catch (SqlException exc) {
                // Both catch blocks log the exception and print advice; neither rethrows, so the
                // caller still receives a Report.
                Logging.Handle(exc);
                NotifyAboutNotSufficientPermissions();
            }
            catch (Exception exc) {
                Logging.Handle(exc);
                NotifyAboutUnexpectedErrorsAndTryAgain();
            }
            finally {
                // A reader left open by a failed step would make the cleanup fail.
                if (dr != null) {
                    dr.Close();
                }
                // Runs after success and after failure, so the session created by
                // CreateXEventSession never outlives this run.
                Cleanup(xFileName, ServerConnection);
            }

            // After a failure the buffers hold whatever was written before it, possibly nothing.
            return new Report(rawData, report);
        }

        // Cleanup
        private static void Cleanup(string xFileName, SqlConnection serverConnection) {
            // Swallows cleanup failures after logging them, so an error here never hides the run's
            // result or its earlier error.
            try {
                PostCleanup(serverConnection, xFileName);
            }
            catch (Exception ex) {
                Logging.Handle(ex);
                NotifyConnectionLostAndSeeErrorLog();
            }
        }

        /// <summary>
        /// Returns everything the run methods need; the same connection must stay open until one of
        /// them finishes.
        /// </summary>
        public static XEventSessionParams CreateXEventSession(SqlConnection serverConnection) {
            System.Console.WriteLine(BrasaFenResources.PreparingXEvent, serverConnection.DataSource);
            string xFileName = string.Empty;
            // Fills xFileName with a new GUID string, which names both the session and its event
            // files.
            string eventFileFolder = SetupXEventSession(serverConnection, ref xFileName);
            // Get last timestamp to eliminate later possible conflicts
            var command = new SqlCommand(@"Select MAX(CONVERT(xml, record).value('(/Record/@id)[1]','int')) from sys.dm_os_ring_buffers where ring_buffer_type = 'RING_BUFFER_SECURITY_ERROR'", serverConnection);
            // MAX over an empty ring buffer yields a single NULL row, read as 0. If the largest
            // record id is 120, the later RB_Error subquery keeps only records with id 121 and up.
            SqlDataReader dr = command.ExecuteReader();
            var lastRbEntryId = 0;
            if (dr.Read()) {
                lastRbEntryId = dr.IsDBNull(0) ? 0 : dr.GetInt32(0);
            }
            dr.Close();
            System.Console.WriteLine(BrasaFenResources.XEventSessionReady);

            // The returned object carries the GUID, folder, mark and connection that the run
            // methods and the public PostCleanup read.
            return new XEventSessionParams {
                XFileName = xFileName,
                EventFileFolder = eventFileFolder,
                LastRbEntryId = lastRbEntryId,
                ServerConnection = serverConnection,
            };
        }

        /// <summary>
        /// Stops the session only if it is running, then drops it only if it exists, so calling
        /// this twice or after a failed setup does not fail on a missing session.
        /// </summary>
        private static void PostCleanup(SqlConnection serverConnection, string xFileName) {
            // Stop & remove session
            System.Console.WriteLine(BrasaFenResources.ClosingXEventSession);
            var command = new SqlCommand(string.Format(@"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;", xFileName), serverConnection);
            command.ExecuteNonQuery();
            System.Console.WriteLine(BrasaFenResources.XEventSessionClosed);
        }

        /// <summary>
        /// Checks the connection argument; a null args skips cleanup, for callers whose session
        /// setup never returned parameters.
        /// </summary>
        public static void PostCleanup(SqlConnection serverConnection, XEventSessionParams args) {
            Verification.CheckArgumentForNull(serverConnection, "serverConnection");
            // args can be null
            if (args != null) {
                PostCleanup(serverConnection, args.XFileName);
            }
        }

        /// <summary>
        /// Order matters here: read the folder, remove any session with the same name, create the
        /// session stopped, then start it.
        /// </summary>
        private static string SetupXEventSession(SqlConnection serverConnection, ref string xFileName) {
            xFileName = Guid.NewGuid().ToString();
            string eventFileFolder;
            // Get path
            var command = new SqlCommand(@"use master
    select filename from sys.sysfiles where name = 'mastlog'", serverConnection);
            // Looks up the physical file path of the master database entry named mastlog; the
            // event files are written next to it.
            SqlDataReader dr = command.ExecuteReader();
            if (dr.Read()) {
                eventFileFolder = dr.GetValue(0).ToString();
                // Keeps everything before the last backslash, so "D:\Data\mastlog.ldf" becomes
                // "D:\Data". A path with no backslash makes Substring get a length of -1 and throw
                // ArgumentOutOfRangeException.
                eventFileFolder = eventFileFolder.Substring(0, eventFileFolder.LastIndexOf(@"\"));
            }
            else {
                // With no matching file row, no folder is known and no session is created.
                throw new Exception(BrasaFenResources.PathNotFound);
            }
            dr.Close();
            // Clears out a leftover session of the same name before creating one, since create
            // event session fails if the name already exists.
            command = new SqlCommand(string.Format(@"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;", xFileName), serverConnection);
            command.ExecuteNonQuery();
            // Create new session
            new SqlCommand() {
                // Records only error_reported events whose error number is in the listed set, each
                // with client, user and session actions. The file target is created with the
                // session not starting automatically, and the readers match its files with a
                // wildcard after the base name.
                CommandText = string.Format(@"create event session [galvefen_session_{1}] on server
                    add event sqlserver.error_reported
                    (action (sqlserver.database_id, sqlserver.sql_text, sqlserver.database_context, sqlserver.client_app_name, sqlserver.client_pid,sqlserver.client_hostname, sqlserver.nt_username,
                     sqlserver.session_nt_username, sqlserver.username, sqlserver.session_id, package0.collect_system_time)
                     where error = 18451 or error = 18452 or error = 18456 or error = 18458 or error = 18459 or error = 18460 or error = 18461 or error = 18462 or error = 18463 or error = 18464 or error = 18465 or error = 18466 or error = 18467 or error = 18468 or error = 18470 or error = 18471 or error = 18486 or error = 18487 or error = 18488
                    )
                    add target package0.asynchronous_file_target (set filename = '{0}\GALVEFEN_{1}.xel', metadatafile = '{0}\GALVEFEN_{1}.xem') with (startup_state = off)", EscapeSqlLiteral(eventFileFolder), xFileName),
                Connection = serverConnection
            }.ExecuteNonQuery();
            // Start session
            var command2 = new SqlCommand(string.Format(@"if not exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = start", xFileName), serverConnection);
            // Starts the session only if it is not already running, because altering a running
            // session to start raises an error.
            command2.ExecuteNonQuery();
            return eventFileFolder;
        }

        /// <summary>
        /// Doubles single quotes so the folder stays inside its T-SQL string literal; "D:\SQL's
        /// Data" becomes "D:\SQL''s Data". Null passes through as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value) {
            return value == null ? null : value.Replace("'", "''");
        }

        private static void NotifyConnectionLostAndSeeErrorLog() {
            AppConsole.WriteInfo(BrasaFenResources.ConnectionLost);
            AppConsole.WriteInfo(BrasaFenResources.SeeErrorLogsForDetails);
        }

        private static void NotifyAboutUnexpectedErrorsAndTryAgain() {
            AppConsole.WriteInfo(BrasaFenResources.UnexpectedErrorOccured);
            AppConsole.WriteInfo(BrasaFenResources.TryToRunTheToolAgain);
            AppConsole.WriteInfo(BrasaFenResources.SeeErrorLogsForDetails);
        }

        private static void NotifyAboutNotSufficientPermissions() {
            AppConsole.WriteInfo(BrasaFenResources.PossibleReasonsOfSQLException);
            AppConsole.WriteInfo(BrasaFenResources.SeeErrorLogsForDetails);
        }

        /// <summary>
        /// Measures how long the server takes to record its first matching event, then writes
        /// elapsed time and statistics into one report.
        /// </summary>
        public static Report MonitorRun(SqlConnection serverConnection, XEventSessionParams xEventSessionParams) {
            Verification.CheckArgumentForNull(serverConnection, "serverConnection");
            Verification.CheckArgumentForNull(xEventSessionParams, "xEventSessionParams");

            ReportDetails report = new ReportDetails();
            string xFileName = xEventSessionParams.XFileName;
            string eventFileFolder = xEventSessionParams.EventFileFolder;

            try {
                //monitor run starts here
                DateTime startTime = DateTime.Now;
                System.Console.WriteLine(BrasaFenResources.MonitoringStarted);
                System.Console.WriteLine(BrasaFenResources.RetrievingData);

                //Wait for records
                new SqlCommand() {
                    // Same blocking wait as the troubleshooter: it returns once the event files
                    // hold at least one event, or times out after 90 seconds.
                    CommandText = string.Format(@"while (select count(*) from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null)) = 0
                                        begin
	                                        WAITFOR DELAY '00:00:01' 
                                        end", EscapeSqlLiteral(eventFileFolder), xFileName),
                    Connection = serverConnection,
                    CommandTimeout = 90
                }.ExecuteNonQuery();

                {
                    //monitor run ends here
                    DateTime stopTime = DateTime.Now;
                    System.Console.WriteLine(BrasaFenResources.Analyzing);
                    {
                        // Elapsed time covers the wait above: from just before the polling command
                        // until it returned.
                        var elapsedTime = stopTime.Subtract(startTime);

                        // Write general statistics
                        report.Write(BrasaFenResources.SeparatingLine);
                        report.Write(BrasaFenResources.TimeElapsed);
                        // Right-aligns the TimeSpan in a 21-character field under the TimeElapsed
                        // heading.
                        report.WriteFormat("{0,21}", elapsedTime);

                        // Write general statistics
                        Analyse.GetStatistics(serverConnection, report, eventFileFolder, xFileName);

                        // Print Delimeter
                        report.Write(BrasaFenResources.SeparatingLine);
                    }
                }
            }
            catch (SqlException exc) {
                Logging.Handle(exc);
                NotifyAboutNotSufficientPermissions();
            }
            catch (Exception exc) {
                Logging.Handle(exc);
                NotifyAboutUnexpectedErrorsAndTryAgain();
            }
            finally {
                // Always stops and drops the session, whether the statistics were written or an
                // exception was caught.
                Cleanup(xFileName, serverConnection);
            }

            // The statistics go in the first position and a new, empty ReportDetails in the
            // second.
            return new Report(report, new ReportDetails());
        }
    }
}
