/*
 * Holds T-SQL templates with numbered placeholders such as {0}, used to capture failed-login
 * errors through an extended events session and to run server-, login- and database-level checks.
 * The capture templates share one naming scheme: a session named galvefen_session_ plus a suffix,
 * writing files named GALVEFEN_ plus the same suffix into a directory, so every template for one
 * capture must get the same suffix and directory. Their order matters: CREATE EVENT SESSION fails
 * if the name already exists, which Cleanup removes, and the file readers find nothing until the
 * session has been created and started. LastRbEntry returns the highest security-error ring-buffer
 * record id, or NULL when there are none, and Analyse takes that value as {2}.
 */
namespace SSAT.BrasaFen
{
    /// <summary>
    /// Every member is a constant, so values are filled in by formatting the text where it is used.
    /// Where a placeholder stands bare, as in name = {0}, the caller must pass a complete T-SQL
    /// literal. Where it sits inside quotes or brackets, the caller passes the bare value.
    /// </summary>
    public static class Queries
    {
        //results uses xquery, results = select column.value('xquery expression', 'type').i.e. (Select c.value('(/ErrorStr)[1]','varchar(255)') from sys.sysprocesses)
        public const string LastRbEntry = "Select MAX(CONVERT(xml, record).value('(/Record/@id)[1]','int')) from sys.dm_os_ring_buffers where ring_buffer_type = 'RING_BUFFER_SECURITY_ERROR'";
        /// <summary>
        /// Returns the full path recorded for the file whose logical name is mastlog; use master
        /// comes first because sys.sysfiles lists only the current database's files.
        /// </summary>
        public const string FilePath = @"use master
    select filename from sys.sysfiles where name = 'mastlog'";
        /// <summary>
        /// {0} is the session suffix. The stop step checks sys.dm_xe_sessions, which lists running
        /// sessions, and the drop step checks sys.server_event_sessions, which lists defined ones,
        /// so the script succeeds whether the session is running, only defined, or absent.
        /// </summary>
        public const string Cleanup = @"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;";

        /// <summary>
        /// Here {0} is the directory and {1} the suffix, the reverse of Cleanup and StartSession.
        /// The session records error_reported only for the listed error numbers and attaches the
        /// actions Analyse later reads by name. With startup_state = off it never starts by itself,
        /// so StartSession must follow. For example, directory D:\x and suffix 7 give
        /// D:\x\GALVEFEN_7.xel, which the readers match as GALVEFEN_7*.xel so that file names the
        /// target extends still match.
        /// </summary>
        public const string CreateSession = @"create event session [galvefen_session_{1}] on server
                    add event sqlserver.error_reported
                    (action (sqlserver.database_id, sqlserver.sql_text, sqlserver.database_context, sqlserver.client_app_name, sqlserver.client_pid,sqlserver.client_hostname, sqlserver.nt_username,
                     sqlserver.session_nt_username, sqlserver.username, sqlserver.session_id, package0.collect_system_time)
                     where error = 18451 or error = 18452 or error = 18456 or error = 18458 or error = 18459 or error = 18460 or error = 18461 or error = 18462 or error = 18463 or error = 18464 or error = 18465 or error = 18466 or error = 18467 or error = 18468 or error = 18470 or error = 18471 or error = 18486 or error = 18487 or error = 18488
                    )
                    add target package0.asynchronous_file_target (set filename = '{0}\GALVEFEN_{1}.xel', metadatafile = '{0}\GALVEFEN_{1}.xem') with (startup_state = off)";

        /// <summary>
        /// {0} is the suffix; checking the running sessions first turns a repeated call into a
        /// no-op instead of a failed start.
        /// </summary>
        public const string StartSession = @"if not exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = start";

        /// <summary>
        /// Rereads all of the session's files once a second until they hold at least one event; if
        /// no listed error occurs it does not end by itself and runs until the command times out or
        /// is cancelled. {0} and {1} are as in CreateSession.
        /// </summary>
        public const string Wait = @"while (select count(*) from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null)) = 0
                                        begin
	                                        WAITFOR DELAY '00:00:01' 
                                        end";

        /// <summary>
        /// Stops the session first, so later errors are not recorded, then returns one row per
        /// distinct event. Error number, state and message come from data values 1, 3 and 5, and
        /// the actions are read by name. RB_Error is a subquery not tied to the event row, so every
        /// row carries the same XML text of all security-error ring-buffer records with id above
        /// {2}. Db_name gives NULL for a DbId that no longer exists.
        /// </summary>
        public const string Analyse = @"if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{1}') alter event session [galvefen_session_{1}] on server state = stop;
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
    order by 'err_number', 'err_state', 'err_message' desc";

        /// <summary>
        /// Also stops the session, then returns one count of captured events whose message ends
        /// with ']'. The GetErrorsBy queries use the same filter over the same files, so their
        /// group counts add up to this total.
        /// </summary>
        public const string GetMonitor = @"if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{1}') alter event session [galvefen_session_{1}] on server state = stop;
    select count(*)
    from sys.fn_xe_file_target_read_file('{0}\GALVEFEN_{1}*.xel', '{0}\GALVEFEN_{1}*.xem', null, null) f 
    where Right(CONVERT(xml, f.event_data).value('(/event/data/value)[5]','nvarchar(255)'),1) = ']'";

        /// <summary>
        /// tEvents pulls the same per-event fields as Analyse for messages ending in ']', though
        /// only the grouped columns are used. Example: three events with state 8 and one with state
        /// 5, all with error number 18456, give two rows: (18456, 8, 3) and (18456, 5, 1). Unlike
        /// Analyse and GetMonitor, it leaves the session running.
        /// </summary>
        public const string GetErrorsByType = @"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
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
    group by err_number , err_state";

        /// <summary>
        /// Same CTE as GetErrorsByType, counted per client_app_name; events with no application
        /// name form a single NULL group.
        /// </summary>
        public const string GetErrorsByApplication = @"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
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
    group by client_app_name";

        /// <summary>
        /// Same CTE, counted per client_hostname, with a missing host name forming a NULL group.
        /// </summary>
        public const string GetErrorsByClientHost = @"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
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
    group by client_hostname";

        /// <summary>
        /// Groups by username, falling back to session_nt_username when username is NULL. For
        /// example, rows (NULL, A), (B, A) and (B, NULL) give A with 1 and B with 2.
        /// </summary>
        public const string GetErrorsByUser = @"WITH tEvents (err_number, err_state,err_message, DbId, client_app_name, client_pid, client_hostname, nt_username,session_nt_username, username) AS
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
    group by coalesce(username, session_nt_username)";
        /// <summary>
        /// Same text as Cleanup, with {0} again the suffix; dropping the session leaves the .xel
        /// and .xem files in the directory.
        /// </summary>
        public const string PostCleanup = @"use master;
    if exists(select * from sys.dm_xe_sessions where name='galvefen_session_{0}') alter event session [galvefen_session_{0}] on server state = stop;
    if exists(select * from sys.server_event_sessions where name='galvefen_session_{0}') drop event session [galvefen_session_{0}] on server;";

        //windows level troubleshooting queries
        public const string SelectFromServerPrincipals = @"Select name from sys.server_principals where type = 'S'";
        /// <summary>
        /// {0} is inserted unquoted, so it must already be a literal such as N'name'. SOUNDEX
        /// matching returns type S principal names that sound like the input even when spelled
        /// differently.
        /// </summary>
        public const string SelectSOUNDEXofPrincipals = @"Select name from sys.server_principals where SOUNDEX(name)= SOUNDEX({0}) and type = 'S'";
        /// <summary>
        /// Returns the default database of the principal named by literal {0}; no row means no
        /// principal has that name.
        /// </summary>
        public const string SelectDefaultDb = @"Select default_database_name from sys.server_principals where name = {0}";
        /// <summary>
        /// For the login in literal {0}, lists its CO and COSQ server permissions with class,
        /// state, grantor name, and endpoint name when major_id matches an endpoint (NULL
        /// otherwise). A login without such permissions yields no rows.
        /// </summary>
        public const string ConnectPerms = @"select sperms.class_desc, sperms.state, 'endpoint' = (Select se.name from sys.endpoints se where sperms.major_id = se.endpoint_id), 
    'grantor' = (select spr1.name from sys.server_principals spr1 where spr1.principal_id = sperms.grantor_principal_id) 
    from sys.server_permissions sperms, sys.server_principals spr
    where spr.name = {0} and sperms.type in ('CO','COSQ') and sperms.grantee_principal_id = spr.principal_id";
        /// <summary>
        /// The table variable matches the five columns xp_logininfo returns and is filled only when
        /// {0} contains a backslash, that is, a domain\name account. The union then combines three
        /// sets: role memberships, permission paths from xp_logininfo that are server principals,
        /// and each principal paired with itself. It keeps rows named {0} or public and returns
        /// their group or role names, with UNION removing duplicates.
        /// </summary>
        public const string GetLoginToken = @"declare @tmp_lgns table(account_name varchar(255), type varchar(255), privilege varchar(255), [mapped login name] varchar(255), [permission path] varchar(255))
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
    where t.name = {0} or t.name = 'public'";
        /// <summary>
        /// Same as GetLoginToken but returns each matched SID; convert style 1 turns the binary
        /// into a hexadecimal string beginning with 0x, the same form Users returns.
        /// </summary>
        public const string GetLoginTokenSid = @"declare @tmp_lgns table(account_name varchar(255), type varchar(255), privilege varchar(255), [mapped login name] varchar(255), [permission path] varchar(255))
    if(CHARINDEX('\',{0}) != 0) 
    begin
        insert @tmp_lgns
        exec xp_logininfo {0}, 'all'
    end
    Select convert(nvarchar(255),t.sid,1) from
        (Select sp.name as name, sp1.sid as sid, sp1.name as group_name from sys.server_role_members srm join sys.server_principals sp
            on srm.member_principal_id = sp.principal_id 
            join sys.server_principals sp1 on srm.role_principal_id = sp1.principal_id
        UNION
        Select srm.account_name as name, sp.sid as sid, sp.name as group_name from @tmp_lgns srm join sys.server_principals sp on srm.[permission path] = sp.name
        UNION
        Select sp.name as name, sp.sid as sid, sp.name as group_name from sys.server_principals sp) t
    where t.name = {0} or t.name = 'public'";

        //database level troubleshooting queries
        public const string DbsStatus = @"select name,is_cleanly_shutdown, state_desc,log_reuse_wait_desc, user_access_desc, mirroring_partner_instance, mirroring_partner_name , mirroring_role_desc
    from sys.databases db left join sys.database_mirroring dbm on db.name = db_name(dbm.database_id)
    where name = '{0}'";
        /// <summary>
        /// Returns every database name, unfiltered.
        /// </summary>
        public const string DbsExist = @"select name from sys.databases";
        /// <summary>
        /// Picks databases whose state or log_reuse_wait is non-zero; the _desc columns give the
        /// readable form of those codes.
        /// </summary>
        public const string DbsOffline = @"select name, state_desc,log_reuse_wait_desc from sys.databases where state <> 0 OR log_reuse_wait <> 0";
        /// <summary>
        /// Picks databases whose user_access is non-zero, with its description.
        /// </summary>
        public const string DbsAccessMode = @"select name,user_access_desc from sys.databases where user_access <> 0";
        /// <summary>
        /// Databases that are not mirrored have a NULL mirroring_role, so only databases with role
        /// 2 are returned.
        /// </summary>
        public const string DbsMirror = @"select db_name(database_id) from sys.database_mirroring where mirroring_role = 2";

        /// <summary>
        /// {0} is a database name without brackets, with any ']' doubled; the query delimits it. The
        /// query switches back to master at the end so later queries on the same connection run there.
        /// </summary>
        public const string Users = @"use [{0}]
    select convert(nvarchar(255),dp.sid,1), dp.name, dp.principal_id, user_name(dperms.grantor_principal_id), dperms.state from sys.database_principals dp left join 
    (select * from sys.database_permissions dperms1 where dperms1.type = 'CO') dperms on dp.principal_id = dperms.grantee_principal_id
    use master";

        //database level troubleshooting
        public const string SelectSOUNDEXofDatabases= "Select name from sys.databases where SOUNDEX(name)= SOUNDEX({0})";
        /// <summary>
        /// Principal id 2 is guest; the query finds a granted CONNECT for guest in database {0},
        /// given as for Users.
        /// </summary>
        public const string GuestCoPerm = @"use [{0}];
    select * from sys.database_permissions
    where type = 'CO' and grantee_principal_id = 2 and state = 'G';
    use master";
        //SQL troubleshooting
        public const string ConnectSqlRevoked = @"use master
    select sp.name from sys.server_principals sp
    where sp.name = {0} and sp.principal_id NOT IN (Select spr.grantee_principal_id from sys.server_permissions spr where spr.type = 'COSQ')";
        /// <summary>
        /// Takes no placeholder and lists every Windows group principal (type G) on the server that
        /// holds a COSQ permission in state D.
        /// </summary>
        public const string WindowsGroupsDeniedPermission = @"use master
    select sp.name from sys.server_principals sp, sys.server_permissions spr
    where sp.principal_id = spr.grantee_principal_id and sp.type = 'G' and spr.type = 'COSQ' and spr.state = 'D'";
    }
}
