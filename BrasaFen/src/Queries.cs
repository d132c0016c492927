/*
 * Holds the SQL text the tool runs against SQL Server, as composite format strings whose {n}
 * placeholders the caller fills with string.Format. The queries fall into two groups. One group
 * sets up and reads an extended events session: it finds the newest security ring buffer record,
 * finds the master log file path, drops any old session, creates and starts a new one, waits for
 * events, then reads and summarises them and drops the session. The other group looks up logins,
 * permissions, role and group membership, and database state for a given login or database name.
 */
namespace BrasaFen
{
    //This class has all the global queries and variables used in the tool.

    public sealed class Queries
    {
        /// <summary>
        /// Returns the highest record id currently in the security error ring buffer; strAnalyse
        /// compares records against this id through its {2} placeholder, so only records added
        /// after this snapshot are included.
        /// </summary>
        public const string strLastRBEntry = "Select MAX(CONVERT(xml, record).value('(/Record/@id)[1]','int')) from sys.dm_os_ring_buffers where ring_buffer_type = 'RING_BUFFER_SECURITY_ERROR'";
        /// <summary>
        /// Returns the full file name of the master log file; nothing here cuts it to a folder, so
        /// the caller must strip the file name before passing a directory as {0} to the session
        /// queries.
        /// </summary>
        public const string strFilePath = "use master\r\n    select filename from sys.sysfiles where name = 'mastlog'";
        /// <summary>
        /// Here {0} is the session suffix, unlike strCreateSession and the read queries where the
        /// suffix is {1}. It stops the session only if it is running, then drops it only if it is
        /// defined, so it can run when neither is true.
        /// </summary>
        public const string strCleanup = "use master;\r\n    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;\r\n    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;";
        /// <summary>
        /// {0} is the target folder and {1} the session suffix, which names both the session and
        /// the .xel/.xem files. Only error_reported events whose error number is in the fixed list
        /// are kept, each with the listed client and user actions. Because startup_state is off,
        /// the session does not restart with the server, and it only begins collecting after
        /// strStartSession.
        /// </summary>
        public const string strCreateSession = "create event session [galvefen_session_{1}] on server\r\n                    add event sqlserver.error_reported\r\n                    (action (sqlserver.database_id, sqlserver.sql_text, sqlserver.database_context, sqlserver.client_app_name, sqlserver.client_pid,sqlserver.client_hostname, sqlserver.nt_username,\r\n                     sqlserver.session_nt_username, sqlserver.username, sqlserver.session_id, package0.collect_system_time)\r\n                     where error = 18451 or error = 18452 or error = 18456 or error = 18458 or error = 18459 or error = 18460 or error = 18461 or error = 18462 or error = 18463 or error = 18464 or error = 18465 or error = 18466 or error = 18467 or error = 18468 or error = 18470 or error = 18471 or error = 18486 or error = 18487 or error = 18488\r\n                    )\r\n                    add target package0.asynchronous_file_target (set filename = '{0}\\GALVEFEN_{1}.xel', metadatafile = '{0}\\GALVEFEN_{1}.xem') with (startup_state = off)";
        /// <summary>
        /// {0} is the suffix. Starting only when the session is not already in sys.dm_xe_sessions
        /// lets this run twice without failing on an already-started session.
        /// </summary>
        public const string strStartSession = "if not exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = start";
        /// <summary>
        /// Blocks server-side, polling once per second, until at least one event has been written
        /// to files matching GALVEFEN_{1}*.xel. If no failure ever occurs this never returns on its own,
        /// so the command timeout of the caller is the only limit. The wildcard is needed because
        /// the file target appends a suffix to the file name.
        /// </summary>
        public const string strWait = "while (select count(*) from sys.fn_xe_file_target_read_file('{0}\\GALVEFEN_{1}*.xel', '{0}\\GALVEFEN_{1}*.xem', null, null)) = 0\r\n                                        begin\r\n\t                                        WAITFOR DELAY '00:00:01' \r\n                                        end";
        /// <summary>
        /// Stops the session if it is still running, then reads every event from the file target.
        /// Event fields come from data/value positions 1, 3 and 5 as number, state and message, and
        /// client fields come from named actions. RB_Error is one uncorrelated subquery, so every
        /// row carries the same XML of all ring buffer records with id above {2}, and DISTINCT then
        /// removes repeated rows. desc applies only to err_message; the first two sort keys stay
        /// ascending.
        /// </summary>
        public const string strAnalyse = "if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{1}') alter event session [galvefen_session_{1}] on server state = stop;\r\n    select DISTINCT f.object_name as event, CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', \r\n\tCONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',CONVERT(xml, f.event_data).value('(/event/action[@name = ''sql_text'']/value)[1]','nvarchar(900)') as 'sql_text',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''database_context'']/value)[1]','nvarchar(900)') as 'db_context', CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_id'']/value)[1]','int') as 'session_id',\r\n\t'RB_Error' = cast((Select CONVERT(xml, rb1.record).value('(/Record/Error/SPID)[1]','int') as 'SPID', CONVERT(xml, rb1.record).value('(/Record/Error/APIName)[1]','nvarchar(255)')as 'APIName',\r\n\tCONVERT(xml, rb1.record).value('(/Record/Error/CallingAPIName)[1]','nvarchar(255)')as 'CallingAPIName', CONVERT(xml, rb1.record).value('(/Record/Error/ErrorCode)[1]','varchar(255)')as 'ErrorCode'\r\n    from sys.dm_os_ring_buffers rb1\twhere rb1.ring_buffer_type = 'RING_BUFFER_SECURITY_ERROR' and CONVERT(xml, rb1.record).value('(/Record/@id)[1]','int') > {2}\r\n\tFOR XML RAW, ROOT) as nvarchar(max)),\r\n    db_name(CONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int')) as 'Db_name',\r\n    CONVERT(xml, f.event_data).value('(/event/@timestamp)[1]','varchar(125)') as 'err_time'\r\n    from sys.fn_xe_file_target_read_file('{0}\\GALVEFEN_{1}*.xel', '{0}\\GALVEFEN_{1}*.xem', null, null) f \r\n    order by 'err_number', 'err_state', 'err_message' desc";
        /// <summary>
        /// Stops the session if it is running, then counts only events whose message text ends in
        /// ']'; the three grouped queries below use the same filter, so this count equals the sum
        /// of their group counts.
        /// </summary>
        public const string strGetMonitor = "if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{1}') alter event session [galvefen_session_{1}] on server state = stop;\r\n    select count(*)\r\n    from sys.fn_xe_file_target_read_file('{0}\\GALVEFEN_{1}*.xel', '{0}\\GALVEFEN_{1}*.xem', null, null) f \r\n    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']'";
        /// <summary>
        /// The CTE is copied unchanged in the next three queries, and only the final grouping
        /// differs. A change to the columns or the ']' filter has to be made in all four. This
        /// query, like the other grouped ones, does not stop the session, so it relies on
        /// strGetMonitor or strAnalyse having run first. It returns one row per err_number and
        /// err_state pair, with its count.
        /// </summary>
        public const string strGetErrorsByType = "WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS\r\n    (select CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', \r\n\tCONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username'\r\n    from sys.fn_xe_file_target_read_file('{0}\\GALVEFEN_{1}*.xel', '{0}\\GALVEFEN_{1}*.xem', null, null) f \r\n    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']')\r\n    Select err_number , err_state, count (*) from tEvents\r\n    group by err_number , err_state";
        /// <summary>
        /// Returns one row per client_app_name, with its count; events whose action is missing fall
        /// together into a single NULL group.
        /// </summary>
        public const string strGetErrorsByApp = "WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS\r\n    (select CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', \r\n\tCONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username'\r\n    from sys.fn_xe_file_target_read_file('{0}\\GALVEFEN_{1}*.xel', '{0}\\GALVEFEN_{1}*.xem', null, null) f \r\n    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']')\r\n    Select client_app_name, count (*) from tEvents\r\n    group by client_app_name";
        /// <summary>
        /// Returns one row per client_hostname, with its count, using the same filtered event set
        /// as the other grouped queries.
        /// </summary>
        public const string strGetErrorsByClientHost = "WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS\r\n    (select CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', \r\n\tCONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username'\r\n    from sys.fn_xe_file_target_read_file('{0}\\GALVEFEN_{1}*.xel', '{0}\\GALVEFEN_{1}*.xem', null, null) f \r\n    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']')\r\n    Select client_hostname, count (*) from tEvents\r\n    group by client_hostname";
        /// <summary>
        /// Groups by username when it is present and by session_nt_username otherwise, so an event
        /// with neither value lands in one NULL group.
        /// </summary>
        public const string strGetErrorsByUser = "WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS\r\n    (select CONVERT(xml, f.event_data).value('(/event/data/value)[1]','int') as 'err_number', \r\n\tCONVERT(xml, f.event_data).value('(/event/data/value)[3]','int') as 'err_state', CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)') as 'err_message',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''database_id'']/value)[1]','int') as 'DbId',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_app_name'']/value)[1]','nvarchar(255)') as 'client_app_name',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''client_pid'']/value)[1]','int') as 'client_pid',CONVERT(xml, f.event_data).value('(/event/action[@name = ''client_hostname'']/value)[1]','nvarchar(255)') as 'client_hostname',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''nt_username'']/value)[1]','nvarchar(255)') as 'nt_username',CONVERT(xml, f.event_data).value('(/event/action[@name = ''session_nt_username'']/value)[1]','nvarchar(255)') as 'session_nt_username',\r\n\tCONVERT(xml, f.event_data).value('(/event/action[@name = ''username'']/value)[1]','nvarchar(255)') as 'username'\r\n    from sys.fn_xe_file_target_read_file('{0}\\GALVEFEN_{1}*.xel', '{0}\\GALVEFEN_{1}*.xem', null, null) f \r\n    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']')\r\n    Select coalesce(username, session_nt_username), count (*) from tEvents\r\n    group by coalesce(username, session_nt_username)";
        /// <summary>
        /// Text is identical to strCleanup, and {0} is again the session suffix.
        /// </summary>
        public const string strPostCleanup = "use master;\r\n    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;\r\n    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;";
        /// <summary>
        /// Lists the names of server principals of type 'S'.
        /// </summary>
        public const string strSelectFromServerPrincipals = "Select name from sys.server_principals where type = 'S'";
        /// <summary>
        /// {0} sits outside quotes, so the caller must pass a complete quoted SQL literal. For
        /// example, a value of N'sa' yields SOUNDEX(N'sa'). Results are type 'S' principals whose
        /// SOUNDEX code equals that of the given name.
        /// </summary>
        public const string strSelectSOUNDEXofPrincipals = "Select name from sys.server_principals where SOUNDEX(name)= SOUNDEX({0}) and type = 'S'";
        /// <summary>
        /// {0} is again unquoted and must arrive as a quoted literal; no row comes back when the
        /// name is not a server principal.
        /// </summary>
        public const string strSelectDefaultDB = "Select default_database_name from sys.server_principals where name = {0}";
        /// <summary>
        /// Joins permissions to principals in the WHERE clause rather than with JOIN, and keeps
        /// only types 'CO' and 'COSQ' held by the named principal. The endpoint and grantor columns
        /// are scalar subqueries, so endpoint is NULL for a permission whose major_id matches no
        /// endpoint row.
        /// </summary>
        public const string strConnectPerms = "select sperms.class_desc, sperms.state, 'endpoint' = (Select se.name from sys.endpoints se where sperms.major_id = se.endpoint_id), \r\n    'grantor' = (select spr1.name from sys.server_principals spr1 where spr1.principal_id = sperms.grantor_principal_id) \r\n    from sys.server_permissions sperms, sys.server_principals spr\r\n    where spr.name = {0} and sperms.type in ('CO','COSQ') and sperms.grantee_principal_id = spr.principal_id";
        /// <summary>
        /// xp_logininfo runs only when {0} contains a backslash; otherwise the table variable stays
        /// empty and the second UNION branch adds nothing. The three branches give server role
        /// memberships, groups taken from the permission path, and each principal mapped to itself.
        /// The result is every group_name recorded for {0} or for public, with duplicates removed
        /// by UNION.
        /// </summary>
        public const string strGetLoginToken = "declare @tmp_lgns table(account_name varchar(255), type varchar(255), privilege varchar(255), [mapped login name] varchar(255), [permission path] varchar(255))\r\n    if(CHARINDEX('\\',{0}) != 0) \r\n    begin\r\n        insert @tmp_lgns\r\n        exec xp_logininfo {0}, 'all'\r\n    end\r\n    Select t.group_name from\r\n        (Select sp.name as name, sp1.sid as sid, sp1.name as group_name from sys.server_role_members srm join sys.server_principals sp\r\n            on srm.member_principal_id = sp.principal_id \r\n            join sys.server_principals sp1 on srm.role_principal_id = sp1.principal_id\r\n        UNION\r\n        Select srm.account_name as name, sp.sid as sid, sp.name as group_name from @tmp_lgns srm join sys.server_principals sp on srm.[permission path] = sp.name\r\n        UNION\r\n        Select sp.name as name, sp.sid as sid, sp.name as group_name from sys.server_principals sp) t\r\n    where t.name = {0} or t.name = 'public'";
        /// <summary>
        /// Builds the same union as strGetLoginToken but returns each SID as text. Convert style 1
        /// renders binary as a hex string with a 0x prefix, so the values can be compared with
        /// those from strUsers.
        /// </summary>
        public const string strGetLoginTokenSid = "declare @tmp_lgns table(account_name varchar(255), type varchar(255), privilege varchar(255), [mapped login name] varchar(255), [permission path] varchar(255))\r\n    if(CHARINDEX('\\',{0}) != 0) \r\n    begin\r\n        insert @tmp_lgns\r\n        exec xp_logininfo {0}, 'all'\r\n    end\r\n    Select convert(nvarchar(255),t.sid,1) from\r\n        (Select sp.name as name, sp1.sid as sid, sp1.name as group_name from sys.server_role_members srm join sys.server_principals sp\r\n            on srm.member_principal_id = sp.principal_id \r\n            join sys.server_principals sp1 on srm.role_principal_id = sp1.principal_id\r\n        UNION\r\n        Select srm.account_name as name, sp.sid as sid, sp.name as group_name from @tmp_lgns srm join sys.server_principals sp on srm.[permission path] = sp.name\r\n        UNION\r\n        Select sp.name as name, sp.sid as sid, sp.name as group_name from sys.server_principals sp) t\r\n    where t.name = {0} or t.name = 'public'";
        /// <summary>
        /// {0} is placed inside quotes here, so the caller passes a bare name. The left join keeps
        /// databases without a mirroring row, and their mirroring columns come back NULL.
        /// </summary>
        public const string strDbsStatus = "select name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc\r\n    from sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)\r\n    where name = '{0}'";
        public const string strDbsExist = "select name from sys.databases";
        /// <summary>
        /// Lists databases where either state or log_reuse_wait is nonzero.
        /// </summary>
        public const string strDbsOffline = "select name, state_desc,log_reuse_wait_desc from sys.databases where state <> 0 OR log_reuse_wait <> 0";
        /// <summary>
        /// Lists databases whose user_access is nonzero.
        /// </summary>
        public const string strDbsAccessMode = "select name,user_access_desc from sys.databases where user_access <> 0";
        /// <summary>
        /// Names the databases whose mirroring_role equals 2 in sys.database_mirroring.
        /// </summary>
        public const string strDbsMirror = "select db_name(database_id) from sys.database_mirroring where mirroring_role = 2";
        /// <summary>
        /// Switches to database {0}, lists each database principal with its SID as 0x-prefixed hex,
        /// then returns to master so later queries on the same connection run there. The left join
        /// keeps principals that have no 'CO' permission row, leaving grantor and state NULL.
        /// </summary>
        public const string strUsers = "use {0}\r\n    select convert(nvarchar(255),dp.sid,1), dp.name, dp.principal_id, user_name(dperms.grantor_principal_id), dperms.state from sys.database_principals dp left join \r\n    (select * from sys.database_permissions dperms1 where dperms1.type = 'CO') dperms on dp.principal_id = dperms.grantee_principal_id\r\n    use master";
        /// <summary>
        /// {0} is unquoted, as in strSelectSOUNDEXofPrincipals, and must be a quoted literal.
        /// </summary>
        public const string strSelectSOUNDEXofDatabases = "Select name from sys.databases where SOUNDEX(name)= SOUNDEX({0})";
        /// <summary>
        /// Runs in database {0} and returns rows only when principal id 2 holds a granted 'CO'
        /// permission; the trailing use master restores the context.
        /// </summary>
        public const string strGuestCOPerm = "use {0};\r\n    select * from sys.database_permissions\r\n    where type = 'CO' and grantee_principal_id = 2 and state = 'G';\r\n    use master";
        /// <summary>
        /// Returns the login name only when it has no 'COSQ' row at all. Because state is not
        /// filtered, a denied row counts the same as a grant.
        /// </summary>
        public const string strConnectSQLRevoked = "use master\r\n    select sp.name from sys.server_principals sp\r\n    where sp.name = {0} and sp.principal_id NOT IN (Select spr.grantee_principal_id from sys.server_permissions spr where spr.type = 'COSQ')";
        /// <summary>
        /// Lists principals of type 'G' that hold a 'COSQ' permission in state 'D'.
        /// </summary>
        public const string strWinGroupsDeniedPerm = "use master\r\n    select sp.name from sys.server_principals sp, sys.server_permissions spr\r\n    where sp.principal_id = spr.grantee_principal_id and sp.type = 'G' and spr.type = 'COSQ' and spr.state = 'D'";
    }
}
