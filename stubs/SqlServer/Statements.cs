// Stand-in SQL Server: part of the stand-in for this project's tests and tries, not SQL Server.
// Statements.cs answers the event-session statements from the catalog and
// the recorded events; anything else goes to CatalogQueries. A statement is
// recognised by a distinctive fragment of its text, with whitespace collapsed and case ignored,
// and its placeholders (session GUID, folder, ring-buffer id) are pulled out with regexes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class Statements
    {
        private const string SessionPrefix = "galvefen_session_";

        /// <summary>
        /// Runs one batch (or sp_executesql statement), adding its results in order. waitForAttention
        /// blocks up to the given milliseconds and returns true when the client sent an attention.
        /// May throw SqlServerError; results added before it are still sent.
        /// </summary>
        public static void Execute(Catalog catalog, Session session, string sql, IDictionary<string, object> parameters,
            List<Result> results, Func<int, bool> waitForAttention)
        {
            // Statements are recognised by fixed text fragments rather than parsed, so a reworded
            // but equivalent statement falls through to CatalogQueries or fails with error 102,
            // unlike SQL Server, which parses any valid T-SQL.
            string text = Regex.Replace(sql, @"\s+", " ").Trim().ToLowerInvariant();
            bool serverState = text.Contains("sys.dm_xe_sessions") || text.Contains("sys.fn_xe_file_target_read_file")
                || text.Contains("sys.dm_os_ring_buffers");
            // Only sysadmin membership passes this check, unlike SQL Server, which also lets in a
            // login that holds a separate VIEW SERVER STATE grant.
            if (serverState && !Logins.IsSysadmin(catalog, session.UserName))
                throw new SqlServerError(300, 1, 14, "VIEW SERVER STATE permission was denied on object 'server', database 'master'.");

            if (text.Contains("select distinct f.object_name as event"))
                ReadEvents(catalog, sql, text, results);
            else if (text.Contains("state = stop; select count(*) from sys.fn_xe_file_target_read_file"))
                CountEvents(sql, text, results);
            else if (text.Contains("select err_number , err_state, count (*) from tevents"))
                Group(sql, results, new Column("err_number", ColumnType.Int), new Column("err_state", ColumnType.Int),
                    e => new object[] { e.Number, e.State });
            else if (text.Contains("select client_app_name, count (*) from tevents"))
                Group(sql, results, new Column("client_app_name", ColumnType.NVarChar, 255), null,
                    e => new object[] { Truncate(e.AppName) });
            else if (text.Contains("select client_hostname, count (*) from tevents"))
                Group(sql, results, new Column("client_hostname", ColumnType.NVarChar, 255), null,
                    e => new object[] { Truncate(e.HostName) });
            else if (text.Contains("select coalesce(username, session_nt_username), count (*) from tevents"))
                Group(sql, results, new Column("", ColumnType.NVarChar, 255), null,
                    e => new object[] { Truncate(e.UserName ?? e.SessionNtUserName) });
            else if (text.Contains("while (select count(*) from sys.fn_xe_file_target_read_file("))
                WaitForEvent(sql, waitForAttention);
            else if (text.Contains("create event session [" + SessionPrefix))
                CreateSession(catalog, session, sql, text, results);
            else if (text.Contains("drop event session [" + SessionPrefix))
                CleanUp(catalog, session, text, results);
            else if (text.StartsWith("if not exists(") && text.Contains("on server state = start"))
                StartSession(text, results);
            else if (text.Contains("select max(convert(xml, record).value('(/record/@id)[1]','int'))"))
                RingBufferMax(results);
            else if (text.Contains("from sys.sysfiles where name = 'mastlog'"))
                MasterLog(catalog, session, text, results);
            else
            {
                var answer = CatalogQueries.TryAnswer(catalog, session, sql, parameters);
                // A valid statement that neither this engine nor CatalogQueries recognises is
                // rejected here as a syntax error, whereas SQL Server would run it.
                if (answer == null)
                    throw new SqlServerError(102, 1, 15, string.Format("Incorrect syntax near '{0}'.",
                        text.Split(' ').FirstOrDefault(w => w.Length > 0) ?? ""));
                results.AddRange(answer);
            }
        }

        // ---- The master log file (the event files go beside it) ----

        private static void MasterLog(Catalog catalog, Session session, string text, List<Result> results)
        {
            if (text.StartsWith("use master"))
                CatalogQueries.Use(catalog, session, "master", results);
            var rs = new ResultSet();
            rs.Columns.Add(new Column("filename", ColumnType.NChar, 260));
            // With no masterLog attribute in the catalog, the result set has no rows, unlike SQL
            // Server, whose master database always has its log file.
            if (catalog.MasterLogPath != null)
                rs.Rows.Add(new object[] { catalog.MasterLogPath });
            results.Add(rs);
        }

        // ---- The event session's life ----

        private static string SessionName(string text)
        {
            // Only session names made of the prefix and a 36-character GUID are accepted, unlike
            // SQL Server, which takes any valid identifier.
            var m = Regex.Match(text, Regex.Escape(SessionPrefix) + @"([0-9a-f\-]{36})");
            if (!m.Success)
                throw new SqlServerError(102, 1, 15, "Incorrect syntax near 'event session'.");
            return SessionPrefix + m.Groups[1].Value;
        }

        private static void RequireControlServer(Catalog catalog, Session session)
        {
            // Only sysadmins pass here, unlike SQL Server, which also allows logins granted ALTER
            // ANY EVENT SESSION.
            if (!Logins.IsSysadmin(catalog, session.UserName))
                throw new SqlServerError(15247, 1, 16, "User does not have permission to perform this action.");
        }

        /// <summary>Use master; stop the session if it runs; drop it if it is defined.</summary>
        private static void CleanUp(Catalog catalog, Session session, string text, List<Result> results)
        {
            if (text.StartsWith("use master"))
                CatalogQueries.Use(catalog, session, "master", results);
            string name = SessionName(text);
            if (Events.IsRunning(name))
                Events.Stop(name);
            if (Events.IsDefined(name))
                Events.Drop(name);
            results.Add(new Done());
        }

        /// <summary>Define the session (stopped) with its error-number filter and file target.</summary>
        private static void CreateSession(Catalog catalog, Session session, string sql, string text, List<Result> results)
        {
            RequireControlServer(catalog, session);
            // Only the error numbers are taken from the predicate, and any other conditions in it
            // are never evaluated, unlike SQL Server, which applies the whole predicate.
            var numbers = Regex.Matches(text, @"\berror = (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            var file = Regex.Match(sql, @"\bset\s+filename\s*=\s*N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            if (!file.Success)
                throw new SqlServerError(25602, 1, 16, "The target, \"package0.asynchronous_file_target\", encountered a configuration error during initialization.  Object cannot be added to the event session. (null)");
            // Nothing is written to disk, unlike SQL Server, which creates the .xel file when the
            // session starts. Events are kept in memory under the generated file name.
            Events.Create(SessionName(text), numbers, file.Groups[1].Value.Replace("''", "'"));
            results.Add(new Done());
        }

        /// <summary>Start the session unless it runs.</summary>
        private static void StartSession(string text, List<Result> results)
        {
            string name = SessionName(text);
            if (!Events.IsRunning(name))
                Events.Start(name);
            results.Add(new Done());
        }

        /// <summary>The prefix of the event read and the event count: stop the session if it runs.</summary>
        private static void StopIfRunning(string text)
        {
            string name = SessionName(text);
            if (Events.IsRunning(name))
                Events.Stop(name);
        }

        // ---- The newest security ring-buffer record ----

        private static void RingBufferMax(List<Result> results)
        {
            var rs = new ResultSet();
            rs.Columns.Add(new Column("", ColumnType.Int));
            rs.Rows.Add(new object[] { Events.MaxRingBufferId() });
            results.Add(rs);
        }

        // ---- Reading the file target ----

        /// <summary>The events of the files named by the fn_xe_file_target_read_file pattern.</summary>
        private static List<LoginEvent> TargetEvents(string sql)
        {
            var m = Regex.Match(sql, @"fn_xe_file_target_read_file\s*\(\s*N?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new SqlServerError(102, 1, 15, "Incorrect syntax near 'fn_xe_file_target_read_file'.");
            return Events.Read(m.Groups[1].Value.Replace("''", "'"));
        }

        /// <summary>Wait until the file target holds an event, or until the client's attention.</summary>
        private static void WaitForEvent(string sql, Func<int, bool> waitForAttention)
        {
            while (TargetEvents(sql).Count == 0)
                if (waitForAttention(200))
                    return;
        }

        private static string Truncate(string s)
        {
            return s != null && s.Length > 255 ? s.Substring(0, 255) : s;
        }

        private static readonly Column[] EventColumns =
        {
            new Column("event", ColumnType.NVarChar, 256),
            new Column("err_number", ColumnType.Int),
            new Column("err_state", ColumnType.Int),
            new Column("err_message", ColumnType.NVarChar, 255),
            new Column("DbId", ColumnType.Int),
            new Column("sql_text", ColumnType.NVarChar, 900),
            new Column("db_context", ColumnType.NVarChar, 900),
            new Column("client_app_name", ColumnType.NVarChar, 255),
            new Column("client_pid", ColumnType.Int),
            new Column("client_hostname", ColumnType.NVarChar, 255),
            new Column("nt_username", ColumnType.NVarChar, 255),
            new Column("session_nt_username", ColumnType.NVarChar, 255),
            new Column("username", ColumnType.NVarChar, 255),
            new Column("session_id", ColumnType.Int),
            new Column("RB_Error", ColumnType.NVarCharMax),
            new Column("Db_name", ColumnType.NVarChar, 128),
            new Column("err_time", ColumnType.VarChar, 125)
        };

        /// <summary>Stop the session, then every distinct event with the ring-buffer records newer than the given ring-buffer id.</summary>
        private static void ReadEvents(Catalog catalog, string sql, string text, List<Result> results)
        {
            StopIfRunning(text);
            var id = Regex.Match(text, @"value\('\(/record/@id\)\[1\]','int'\) > (-?\d+)");
            var records = Events.RingBufferAfter(id.Success ? int.Parse(id.Groups[1].Value) : 0);
            string ringBuffer = records.Count == 0 ? null : "<root>" + string.Concat(records.Select(r => string.Format(
                "<row SPID=\"{0}\" APIName=\"{1}\" CallingAPIName=\"{2}\" ErrorCode=\"{3}\"/>",
                r.Spid, Xml(r.ApiName), Xml(r.CallingApiName), Xml(r.ErrorCode)))) + "</root>";

            var rs = new ResultSet();
            rs.Columns.AddRange(EventColumns);
            var seen = new HashSet<string>();
            foreach (var e in TargetEvents(sql))
            {
                var db = e.DatabaseId.HasValue ? catalog.FindDatabase(e.DatabaseId.Value) : null;
                var row = new object[]
                {
                    "error_reported", e.Number, e.State, Truncate(e.Message), e.DatabaseId, e.SqlText, e.DatabaseContext,
                    Truncate(e.AppName), e.ClientPid, Truncate(e.HostName), Truncate(e.NtUserName), Truncate(e.SessionNtUserName),
                    Truncate(e.UserName), e.SessionId, ringBuffer, db == null ? null : db.Name, e.Timestamp
                };
                if (seen.Add(string.Join("\u0001", row.Select(v => v == null ? "\u0002" : v.ToString()))))
                    rs.Rows.Add(row);
            }
            rs.Rows = rs.Rows
                .OrderBy(r => (int)r[1]).ThenBy(r => (int)r[2])
                .ThenByDescending(r => (string)r[3], StringComparer.OrdinalIgnoreCase)
                .ToList();
            results.Add(rs);
        }

        private static string Xml(string s)
        {
            return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;");
        }

        /// <summary>Events the statistics count: the message ends with ']' (the [CLIENT: ...] part).</summary>
        private static List<LoginEvent> Counted(string sql)
        {
            return TargetEvents(sql).Where(e => (Truncate(e.Message) ?? "").EndsWith("]")).ToList();
        }

        /// <summary>Stop the session, then count the login-failure events.</summary>
        private static void CountEvents(string sql, string text, List<Result> results)
        {
            StopIfRunning(text);
            var rs = new ResultSet();
            rs.Columns.Add(new Column("", ColumnType.Int));
            rs.Rows.Add(new object[] { Counted(sql).Count });
            results.Add(rs);
        }

        /// <summary>The counted events grouped by one or two keys, with their counts.</summary>
        private static void Group(string sql, List<Result> results, Column first, Column second, Func<LoginEvent, object[]> key)
        {
            var rs = new ResultSet();
            rs.Columns.Add(first);
            if (second != null)
                rs.Columns.Add(second);
            rs.Columns.Add(new Column("", ColumnType.Int));
            foreach (var g in Counted(sql).GroupBy(e => string.Join("\u0001", key(e).Select(v => v == null ? "\u0002" : v.ToString().ToUpperInvariant()))))
                rs.Rows.Add(key(g.First()).Concat(new object[] { g.Count() }).ToArray());
            results.Add(rs);
        }
    }
}
