// Stand-in SQL Server: part of this project's stand-in for SQL Server, used by its tests and tries.
// CatalogQueries answers the diagnosis's catalog statements from the
// catalog: logins, SOUNDEX look-ups, login tokens, server and database CONNECT permissions and
// database status. Statements are recognised by their distinctive fragments (whitespace collapsed,
// case ignored); their literal and identifier arguments are read with regular expressions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class CatalogQueries
    {
        const int SysName = 128;
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// Answers one of the catalog statements, or returns null when the text is none of them.
        /// sql is the statement as received; parameters holds the sp_executesql parameters by
        /// name without '@' (empty for a batch). May throw SqlServerError.
        /// </summary>
        public static List<Result> TryAnswer(Catalog catalog, Session session, string sql, IDictionary<string, object> parameters)
        {
            string text = Collapse(sql).ToLowerInvariant();
            if (parameters == null)
                parameters = new Dictionary<string, object>();

            if (text == "select name from sys.server_principals where type = 's'")
                return SqlLogins(catalog);
            if (text.Contains("from sys.server_principals where soundex(name)= soundex("))
                return SoundexLogins(catalog, sql);
            if (text.Contains("select default_database_name from sys.server_principals where name ="))
                return DefaultDatabase(catalog, sql);
            if (text.StartsWith("declare @tmp_lgns table(") && text.Contains("select t.group_name from"))
                return LoginToken(catalog, sql, false);
            if (text.StartsWith("declare @tmp_lgns table(") && text.Contains("select convert(nvarchar(255),t.sid,1) from"))
                return LoginToken(catalog, sql, true);
            if (text.Contains("select sperms.class_desc, sperms.state"))
                return ConnectPermissions(catalog, sql);
            if (text.Contains("sp.principal_id not in (select spr.grantee_principal_id"))
                return ConnectSqlAbsent(catalog, session, sql);
            if (text.Contains("sp.type = 'g' and spr.type = 'cosq' and spr.state = 'd'"))
                return DeniedWindowsGroups(catalog, session, sql);
            if (text.Contains("select name,is_cleanly_shutdown, state_desc"))
                return DatabaseStatus(catalog, sql, parameters);
            if (text == "select name from sys.databases")
                return AllDatabases(catalog);
            if (text.Contains("select name from sys.databases where soundex(name)= soundex(@"))
                return SoundexDatabases(catalog, sql, parameters);
            if (text.Contains("select convert(nvarchar(255),dp.sid,1), dp.name"))
                return DatabaseUsers(catalog, session, sql);
            return null;
        }

        // The SQL logins.
        static List<Result> SqlLogins(Catalog catalog)
        {
            var set = NewResultSet(new Column("name", ColumnType.NVarChar, SysName));
            foreach (var p in ServerPrincipals(catalog).Where(p => p.Type == "S"))
                set.Rows.Add(new object[] { p.Name });
            return Results(set);
        }

        // The SQL logins that sound like the literal.
        static List<Result> SoundexLogins(Catalog catalog, string sql)
        {
            string argument = Argument(sql, @"soundex\(\s*name\s*\)\s*=\s*soundex\((.*)\)\s+and\s+type\s*=\s*'S'\s*;?\s*$");
            string wanted = Soundex(ParseLiteral(argument));
            var set = NewResultSet(new Column("name", ColumnType.NVarChar, SysName));
            foreach (var p in ServerPrincipals(catalog).Where(p => p.Type == "S" && Soundex(p.Name) == wanted))
                set.Rows.Add(new object[] { p.Name });
            return Results(set);
        }

        // The default database of a login; no row when there is no such principal.
        static List<Result> DefaultDatabase(Catalog catalog, string sql)
        {
            string name = ParseLiteral(Argument(sql, @"\bwhere\s+name\s*=\s*(.*?)\s*;?\s*$"));
            var set = NewResultSet(new Column("default_database_name", ColumnType.NVarChar, SysName));
            foreach (var p in ServerPrincipals(catalog).Where(p => SameName(p.Name, name)))
                set.Rows.Add(new object[] { p.DefaultDatabase });
            return Results(set);
        }

        // The login's token. The batch unions (member, role) for each role membership,
        // (account, group) for each xp_logininfo permission path that is a server principal, and
        // (principal, principal) for every principal; then keeps the rows of the login and public.
        static List<Result> LoginToken(Catalog catalog, string sql, bool sids)
        {
            string login = ParseLiteral(Argument(sql, @"\bwhere\s+t\.name\s*=\s*(.*)\s+or\s+t\.name\s*=\s*'public'\s*;?\s*$"));

            var rows = new List<Tuple<string, string, string>>();   // name, sid, group_name
            foreach (var member in catalog.RoleMembers)
            {
                var role = catalog.FindPrincipal(member.Key);
                var principal = catalog.FindPrincipal(member.Value);
                if (role != null && principal != null)
                    rows.Add(Tuple.Create(principal.Name, role.Sid, role.Name));
            }
            if (login.Contains("\\"))
            {
                foreach (var path in LoginInfo(catalog, login))
                {
                    var group = catalog.FindPrincipal(path.Value);
                    if (group != null)
                        rows.Add(Tuple.Create(path.Key, group.Sid, group.Name));
                }
            }
            foreach (var p in ServerPrincipals(catalog))
                rows.Add(Tuple.Create(p.Name, p.Sid, p.Name));

            var set = sids
                ? NewResultSet(new Column("", ColumnType.NVarChar, 255))
                : NewResultSet(new Column("group_name", ColumnType.NVarChar, SysName));
            var seen = new HashSet<string>();
            foreach (var row in rows)
            {
                if (!SameName(row.Item1, login) && !SameName(row.Item1, "public"))
                    continue;
                string key = row.Item1.ToUpperInvariant() + "\n" + row.Item2 + "\n" + row.Item3.ToUpperInvariant();
                if (!seen.Add(key))
                    continue;   // UNION removes duplicate rows
                set.Rows.Add(new object[] { sids ? SidText(row.Item2) : row.Item3 });
            }
            return Results(set);
        }

        // What "exec xp_logininfo 'DOMAIN\account', 'all'" inserts into @tmp_lgns: one (account_name,
        // permission path) per Windows group the account belongs to. An account that Windows does not
        // know raises 15404, which ends the batch.
        static List<KeyValuePair<string, string>> LoginInfo(Catalog catalog, string account)
        {
            var paths = new List<KeyValuePair<string, string>>();
            List<string> groups;
            if (catalog.WindowsGroupsOf.TryGetValue(account, out groups))
            {
                string accountName = catalog.WindowsGroupsOf.Keys.First(k => SameName(k, account));
                foreach (var group in groups)
                    paths.Add(new KeyValuePair<string, string>(accountName, group));
                return paths;
            }
            var principal = catalog.FindPrincipal(account);
            if (principal != null && (principal.Type == "U" || principal.Type == "G"))
                return paths;
            throw new SqlServerError(15404, 11, 16,
                "Could not obtain information about Windows NT group/user '" + account + "', error code 0x534.");
        }

        // A principal's CONNECT (endpoint) and CONNECT SQL permissions.
        static List<Result> ConnectPermissions(Catalog catalog, string sql)
        {
            string name = ParseLiteral(Argument(sql, @"\bwhere\s+spr\.name\s*=\s*(.*)\s+and\s+sperms\.type\s+in\s*\("));
            var set = NewResultSet(
                new Column("class_desc", ColumnType.NVarChar, 60),
                new Column("state", ColumnType.Char, 1),
                new Column("endpoint", ColumnType.NVarChar, SysName),
                new Column("grantor", ColumnType.NVarChar, SysName));
            var grantee = ServerPrincipals(catalog).FirstOrDefault(p => SameName(p.Name, name));
            if (grantee == null)
                return Results(set);
            foreach (var permission in catalog.Permissions.Where(x => SameName(x.Grantee, grantee.Name)))
            {
                bool endpoint = permission.Type == "CO";
                if (!endpoint && permission.Type != "COSQ")
                    continue;
                var grantor = catalog.FindPrincipal(permission.Grantor);
                set.Rows.Add(new object[]
                {
                    endpoint ? "ENDPOINT" : "SERVER",
                    permission.State,
                    endpoint ? EndpointName(catalog, permission.Endpoint) : null,
                    grantor == null ? null : grantor.Name
                });
            }
            return Results(set);
        }

        // Use master, then the login when it holds no CONNECT SQL row at all.
        static List<Result> ConnectSqlAbsent(Catalog catalog, Session session, string sql)
        {
            string name = ParseLiteral(Argument(sql, @"\bwhere\s+sp\.name\s*=\s*(.*)\s+and\s+sp\.principal_id\s+not\s+in\b"));
            var results = new List<Result>();
            Use(catalog, session, "master", results);
            var set = NewResultSet(new Column("name", ColumnType.NVarChar, SysName));
            foreach (var p in ServerPrincipals(catalog).Where(p => SameName(p.Name, name)))
                if (!catalog.Permissions.Any(x => x.Type == "COSQ" && SameName(x.Grantee, p.Name)))
                    set.Rows.Add(new object[] { p.Name });
            results.Add(set);
            return results;
        }

        // Use master, then every Windows group denied CONNECT SQL.
        static List<Result> DeniedWindowsGroups(Catalog catalog, Session session, string sql)
        {
            var results = new List<Result>();
            Use(catalog, session, "master", results);
            var set = NewResultSet(new Column("name", ColumnType.NVarChar, SysName));
            foreach (var p in ServerPrincipals(catalog).Where(p => p.Type == "G"))
                foreach (var permission in catalog.Permissions)
                    if (permission.Type == "COSQ" && permission.State == "D" && SameName(permission.Grantee, p.Name))
                        set.Rows.Add(new object[] { p.Name });
            results.Add(set);
            return results;
        }

        // One database's status and mirroring row, by the sp_executesql parameter.
        static List<Result> DatabaseStatus(Catalog catalog, string sql, IDictionary<string, object> parameters)
        {
            string name = ParameterValue(parameters, Argument(sql, @"\bwhere\s+name\s*=\s*@(\w+)\s*;?\s*$"));
            var set = NewResultSet(
                new Column("name", ColumnType.NVarChar, SysName),
                new Column("is_cleanly_shutdown", ColumnType.Bit),
                new Column("state_desc", ColumnType.NVarChar, 60),
                new Column("log_reuse_wait_desc", ColumnType.NVarChar, 60),
                new Column("user_access_desc", ColumnType.NVarChar, 60),
                new Column("mirroring_partner_instance", ColumnType.NVarChar, 128),
                new Column("mirroring_partner_name", ColumnType.NVarChar, 128),
                new Column("mirroring_role_desc", ColumnType.NVarChar, 60));
            foreach (var db in Databases(catalog).Where(d => name != null && SameName(d.Name, name)))
                set.Rows.Add(new object[]
                {
                    db.Name, db.CleanlyShutdown, db.State, db.LogReuseWait, db.UserAccess,
                    db.PartnerInstance, db.PartnerName, db.MirroringRole
                });
            return Results(set);
        }

        // Every database.
        static List<Result> AllDatabases(Catalog catalog)
        {
            var set = NewResultSet(new Column("name", ColumnType.NVarChar, SysName));
            foreach (var db in Databases(catalog))
                set.Rows.Add(new object[] { db.Name });
            return Results(set);
        }

        // The databases that sound like the sp_executesql parameter.
        static List<Result> SoundexDatabases(Catalog catalog, string sql, IDictionary<string, object> parameters)
        {
            string name = ParameterValue(parameters, Argument(sql, @"soundex\(\s*@(\w+)\s*\)"));
            var set = NewResultSet(new Column("name", ColumnType.NVarChar, SysName));
            if (name != null)
            {
                string wanted = Soundex(name);
                foreach (var db in Databases(catalog).Where(d => Soundex(d.Name) == wanted))
                    set.Rows.Add(new object[] { db.Name });
            }
            return Results(set);
        }

        // Use [db], then its principals with their CONNECT permission, then use master.
        static List<Result> DatabaseUsers(Catalog catalog, Session session, string sql)
        {
            const string identifier = @"(\[(?:\]\]|[^\]])*\]|[^\s;\[\]]+)";
            string first = Argument(sql, @"^\s*use\s+" + identifier);
            var results = new List<Result>();
            var db = Use(catalog, session, ParseIdentifier(first), results);

            var set = NewResultSet(
                new Column("", ColumnType.NVarChar, 255),
                new Column("name", ColumnType.NVarChar, SysName),
                new Column("principal_id", ColumnType.Int),
                new Column("", ColumnType.NVarChar, SysName),
                new Column("state", ColumnType.Char, 1));
            foreach (var user in db.Users.OrderBy(u => u.Id))
            {
                var permissions = db.Permissions.Where(x => SameName(x.Grantee, user.Name)).ToList();
                if (permissions.Count == 0)
                    set.Rows.Add(new object[] { SidText(user.Sid), user.Name, user.Id, null, null });
                foreach (var permission in permissions)
                {
                    var grantor = db.Users.FirstOrDefault(u => SameName(u.Name, permission.Grantor));
                    set.Rows.Add(new object[] { SidText(user.Sid), user.Name, user.Id, grantor == null ? null : grantor.Name, permission.State });
                }
            }
            results.Add(set);

            var last = Regex.Match(sql, @"\buse\s+" + identifier + @"\s*;?\s*$", Options);
            if (last.Success && last.Index > 0)
                Use(catalog, session, ParseIdentifier(last.Groups[1].Value), results);
            return results;
        }

        /// <summary>
        /// USE: switches the session to an existing database that can be opened, and adds the
        /// database change to results; raises the errors a real server gives otherwise.
        /// </summary>
        public static Database Use(Catalog catalog, Session session, string name, List<Result> results)
        {
            var db = catalog.FindDatabase(name);
            if (db == null)
                throw new SqlServerError(911, 1, 16, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            if (string.Equals(db.MirroringRole, "MIRROR", StringComparison.OrdinalIgnoreCase))
                throw new SqlServerError(954, 1, 14, "The database \"" + db.Name + "\" cannot be opened. It is acting as a mirror database.");
            switch ((db.State ?? "ONLINE").ToUpperInvariant())
            {
                case "ONLINE":
                case "EMERGENCY":
                    break;
                case "OFFLINE":
                    throw new SqlServerError(942, 4, 14, "Database '" + db.Name + "' cannot be opened because it is offline.");
                case "RESTORING":
                    throw new SqlServerError(927, 2, 14, "Database '" + db.Name + "' cannot be opened. It is in the middle of a restore.");
                case "RECOVERING":
                    throw new SqlServerError(922, 1, 14, "Database '" + db.Name + "' is being recovered. Waiting until recovery is finished.");
                case "SUSPECT":
                    throw new SqlServerError(926, 1, 14, "Database '" + db.Name + "' cannot be opened. It has been marked SUSPECT by recovery. See the SQL Server errorlog for more information.");
                default:
                    throw new SqlServerError(945, 2, 14, "Database '" + db.Name + "' cannot be opened due to inaccessible files or insufficient memory or disk space.  See the SQL Server errorlog for details.");
            }
            var login = catalog.FindPrincipal(session.UserName);
            if (login == null || !Logins.MayOpen(catalog, login, db))
                throw new SqlServerError(916, 1, 14, string.Format(
                    "The server principal \"{0}\" is not able to access the database \"{1}\" under the current security context.", session.UserName, db.Name));
            results.Add(new DatabaseChange { OldName = session.Database, NewName = db.Name });
            session.Database = db.Name;
            return db;
        }

        /// <summary>
        /// SQL Server's SOUNDEX: the first letter upper-cased and three digits. After the first letter,
        /// vowels and Y separate codes, H and W are skipped without separating, adjacent equal codes
        /// count once (the first letter's code included), and the digits are padded with zeros.
        /// Leading characters that are not letters are skipped; no letter at all gives "".
        /// </summary>
        public static string Soundex(string value)
        {
            if (value == null)
                return null;
            int start = 0;
            while (start < value.Length && !IsLetter(value[start]))
                start++;
            if (start == value.Length)
                return "";
            var code = new StringBuilder();
            code.Append(char.ToUpperInvariant(value[start]));
            char previous = SoundexDigit(value[start]);
            for (int i = start + 1; i < value.Length && code.Length < 4; i++)
            {
                char c = char.ToUpperInvariant(value[i]);
                if (c == 'H' || c == 'W')
                    continue;
                char digit = SoundexDigit(c);
                if (digit != '0' && digit != previous)
                    code.Append(digit);
                previous = digit;
            }
            return code.ToString().PadRight(4, '0');
        }

        static char SoundexDigit(char c)
        {
            switch (char.ToUpperInvariant(c))
            {
                case 'B': case 'F': case 'P': case 'V':
                    return '1';
                case 'C': case 'G': case 'J': case 'K': case 'Q': case 'S': case 'X': case 'Z':
                    return '2';
                case 'D': case 'T':
                    return '3';
                case 'L':
                    return '4';
                case 'M': case 'N':
                    return '5';
                case 'R':
                    return '6';
                default:
                    return '0';   // vowels, Y and anything that is not a letter
            }
        }

        static bool IsLetter(char c)
        {
            c = char.ToUpperInvariant(c);
            return c >= 'A' && c <= 'Z';
        }

        // --- helpers ---

        static string Collapse(string sql)
        {
            return Regex.Replace(sql ?? "", @"\s+", " ").Trim();
        }

        // The first group of pattern in sql; a statement of the right kind in the wrong shape is a syntax error.
        static string Argument(string sql, string pattern)
        {
            var match = Regex.Match(sql, pattern, Options);
            if (!match.Success)
                throw SyntaxError(Collapse(sql));
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Reads a T-SQL string literal ('...' or N'...', with '' for a quote) that must fill text.
        /// An unclosed literal or text after it is the syntax error a real server gives.
        /// </summary>
        static string ParseLiteral(string text)
        {
            text = text.Trim();
            int i = 0;
            if (text.StartsWith("N'", StringComparison.OrdinalIgnoreCase))
                i = 1;
            if (i >= text.Length || text[i] != '\'')
                throw SyntaxError(text);
            var value = new StringBuilder();
            for (i++; ; i++)
            {
                if (i >= text.Length)
                    throw new SqlServerError(105, 1, 15, "Unclosed quotation mark after the character string '" + value + "'.");
                if (text[i] != '\'')
                    value.Append(text[i]);
                else if (i + 1 < text.Length && text[i + 1] == '\'')
                    value.Append(text[++i]);
                else
                    break;
            }
            string rest = text.Substring(i + 1).Trim();
            if (rest.Length > 0)
                throw SyntaxError(rest);
            return value.ToString();
        }

        // [name] with ]] for ], or a plain name.
        static string ParseIdentifier(string text)
        {
            if (text.StartsWith("[") && text.EndsWith("]") && text.Length >= 2)
                return text.Substring(1, text.Length - 2).Replace("]]", "]");
            return text;
        }

        static SqlServerError SyntaxError(string near)
        {
            var token = Regex.Match(near, @"^\s*(\w+|\S)");
            return new SqlServerError(102, 1, 15, "Incorrect syntax near '" + (token.Success ? token.Groups[1].Value : near) + "'.");
        }

        // The value of an sp_executesql parameter as a string; null for SQL NULL.
        static string ParameterValue(IDictionary<string, object> parameters, string name)
        {
            foreach (var pair in parameters)
                if (string.Equals(pair.Key.TrimStart('@'), name, StringComparison.OrdinalIgnoreCase))
                    return pair.Value == null || pair.Value is DBNull ? null : pair.Value.ToString();
            throw new SqlServerError(137, 2, 15, "Must declare the scalar variable \"@" + name + "\".");
        }

        // Name equality under the default collation: case ignored, trailing spaces ignored.
        static bool SameName(string a, string b)
        {
            if (a == null || b == null)
                return false;
            return Catalog.Names.Equals(a.TrimEnd(' '), b.TrimEnd(' '));
        }

        static string SidText(string sid)
        {
            if (sid == null)
                return null;
            return sid.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? "0x" + sid.Substring(2).ToUpperInvariant() : sid.ToUpperInvariant();
        }

        static string EndpointName(Catalog catalog, string name)
        {
            foreach (var endpoint in catalog.Endpoints.Values)
                if (SameName(endpoint, name))
                    return endpoint;
            return null;
        }

        static IEnumerable<Principal> ServerPrincipals(Catalog catalog)
        {
            return catalog.Principals.OrderBy(p => p.Id);
        }

        static IEnumerable<Database> Databases(Catalog catalog)
        {
            return catalog.Databases.OrderBy(d => d.Id);
        }

        static ResultSet NewResultSet(params Column[] columns)
        {
            var set = new ResultSet();
            set.Columns.AddRange(columns);
            return set;
        }

        static List<Result> Results(params Result[] results)
        {
            return new List<Result>(results);
        }
    }
}
