// Stand-in SQL Server: a small TDS server for the tests and tries of this project, not SQL Server.
// Model.cs holds the catalog that the stand-in answers from (loaded from catalog.xml), the
// per-connection session, and the results that the statement engine hands to the TDS writer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    public enum ColumnType { Int, NVarChar, NVarCharMax, NChar, Char, VarChar, Bit }

    public sealed class Column
    {
        public string Name;      // "" for an unnamed column
        public ColumnType Type;
        public int Size;         // characters, for the character types
        public Column(string name, ColumnType type, int size = 0) { Name = name; Type = type; Size = size; }
    }

    /// <summary>One thing the engine hands back for a statement; the TDS writer sends them in order.</summary>
    public abstract class Result { }

    /// <summary>A result set; a null cell is SQL NULL. Values: int, string, bool.</summary>
    public sealed class ResultSet : Result
    {
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>The current database changed (ENVCHANGE type 1).</summary>
    public sealed class DatabaseChange : Result
    {
        public string OldName, NewName;
    }

    /// <summary>A statement that returns no rows: just DONE.</summary>
    public sealed class Done : Result
    {
    }

    /// <summary>A SQL Server error, sent as an ERROR token; the batch ends at it.</summary>
    public sealed class SqlServerError : Exception
    {
        public int Number; public byte State; public byte Class;
        public SqlServerError(int number, byte state, byte @class, string message) : base(message)
        {
            Number = number; State = state; Class = @class;
        }
    }

    /// <summary>One client connection after a successful login.</summary>
    public sealed class Session
    {
        public int Id;                 // spid
        public string Database;        // current database
        public string UserName;        // login name (SQL login) or Windows name
        public string AppName, HostName, ClientAddress;
        public int ClientPid;
    }

    public sealed class Principal
    {
        public int Id;
        public string Name;
        public string Sid;             // "0x" + upper-case hex
        public string Type;            // S SQL login, U Windows login, G Windows group, R server role
        public string DefaultDatabase; // null for roles
        public string Password;        // SQL logins only
        public bool Disabled, LockedOut, Expired, MustChange;
    }

    public sealed class ServerPermission
    {
        public string Grantee;         // principal name
        public string Type;            // CO (endpoint CONNECT) or COSQ (CONNECT SQL)
        public string State;           // G granted, D denied, W granted with grant option
        public string Endpoint;        // endpoint name for CO, else null
        public string Grantor;         // principal name
    }

    public sealed class DatabaseUser
    {
        public int Id;
        public string Name;
        public string Sid;             // null for principals without a SID (roles)
    }

    public sealed class DatabasePermission
    {
        public string Grantee, Grantor, State;  // CONNECT (CO) on the database
    }

    public sealed class Database
    {
        public int Id;
        public string Name;
        public string State = "ONLINE";            // state_desc
        public string UserAccess = "MULTI_USER";   // user_access_desc
        public string LogReuseWait = "NOTHING";    // log_reuse_wait_desc
        public bool CleanlyShutdown;
        public string MirroringRole, PartnerInstance, PartnerName;   // null when not mirrored
        public List<DatabaseUser> Users = new List<DatabaseUser>();
        public List<DatabasePermission> Permissions = new List<DatabasePermission>();
    }

    public sealed class Catalog
    {
        public bool WindowsAuthenticationOnly;
        public string MasterLogPath;
        public Dictionary<int, string> Endpoints = new Dictionary<int, string>();
        public List<Principal> Principals = new List<Principal>();
        public List<KeyValuePair<string, string>> RoleMembers = new List<KeyValuePair<string, string>>(); // role, member
        public List<ServerPermission> Permissions = new List<ServerPermission>();
        public List<Database> Databases = new List<Database>();
        public Dictionary<string, List<string>> WindowsGroupsOf =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);   // account -> groups

        public static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

        public Principal FindPrincipal(string name)
        {
            return Principals.FirstOrDefault(p => Names.Equals(p.Name, name));
        }

        public Database FindDatabase(string name)
        {
            return Databases.FirstOrDefault(d => Names.Equals(d.Name, name));
        }

        public Database FindDatabase(int id)
        {
            return Databases.FirstOrDefault(d => d.Id == id);
        }

        public static Catalog Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var catalog = new Catalog
            {
                WindowsAuthenticationOnly = (string)root.Attribute("authentication") == "Windows",
                MasterLogPath = (string)root.Attribute("masterLog")
            };
            foreach (var e in root.Elements("endpoint"))
                catalog.Endpoints[(int)e.Attribute("id")] = (string)e.Attribute("name");
            foreach (var e in root.Elements("principal"))
                catalog.Principals.Add(new Principal
                {
                    Id = (int)e.Attribute("id"),
                    Name = (string)e.Attribute("name"),
                    Sid = (string)e.Attribute("sid"),
                    Type = (string)e.Attribute("type"),
                    DefaultDatabase = (string)e.Attribute("defaultDatabase"),
                    Password = (string)e.Attribute("password"),
                    Disabled = (bool?)e.Attribute("disabled") ?? false,
                    LockedOut = (bool?)e.Attribute("lockedOut") ?? false,
                    Expired = (bool?)e.Attribute("expired") ?? false,
                    MustChange = (bool?)e.Attribute("mustChange") ?? false
                });
            foreach (var e in root.Elements("member"))
                catalog.RoleMembers.Add(new KeyValuePair<string, string>((string)e.Attribute("role"), (string)e.Attribute("name")));
            foreach (var e in root.Elements("permission"))
                catalog.Permissions.Add(new ServerPermission
                {
                    Grantee = (string)e.Attribute("grantee"),
                    Type = (string)e.Attribute("type"),
                    State = (string)e.Attribute("state"),
                    Endpoint = (string)e.Attribute("endpoint"),
                    Grantor = (string)e.Attribute("grantor")
                });
            foreach (var e in root.Elements("windowsAccount"))
                catalog.WindowsGroupsOf[(string)e.Attribute("name")] =
                    e.Elements("group").Select(g => (string)g.Attribute("name")).ToList();
            foreach (var e in root.Elements("database"))
            {
                var db = new Database
                {
                    Id = (int)e.Attribute("id"),
                    Name = (string)e.Attribute("name"),
                    State = (string)e.Attribute("state") ?? "ONLINE",
                    UserAccess = (string)e.Attribute("userAccess") ?? "MULTI_USER",
                    LogReuseWait = (string)e.Attribute("logReuseWait") ?? "NOTHING",
                    CleanlyShutdown = (bool?)e.Attribute("cleanlyShutdown") ?? false,
                    MirroringRole = (string)e.Attribute("mirroringRole"),
                    PartnerInstance = (string)e.Attribute("partnerInstance"),
                    PartnerName = (string)e.Attribute("partnerName")
                };
                foreach (var u in e.Elements("user"))
                    db.Users.Add(new DatabaseUser { Id = (int)u.Attribute("id"), Name = (string)u.Attribute("name"), Sid = (string)u.Attribute("sid") });
                foreach (var p in e.Elements("connect"))
                    db.Permissions.Add(new DatabasePermission
                    {
                        Grantee = (string)p.Attribute("grantee"),
                        Grantor = (string)p.Attribute("grantor"),
                        State = (string)p.Attribute("state")
                    });
                catalog.Databases.Add(db);
            }
            return catalog;
        }
    }
}
