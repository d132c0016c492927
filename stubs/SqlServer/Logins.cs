// Stand-in SQL Server: part of the stand-in for this project's tests and tries, not SQL Server.
// Logins.cs checks a LOGIN7 request against the catalog as SQL Server checks it, and words the
// refusal twice: as the client is told (state 1, no reason) and as the server log and the
// error_reported event hold it (the state that names the reason, and the client address).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>What LOGIN7 carried.</summary>
    public sealed class LoginRequest
    {
        public string UserName, Password, AppName, HostName, Database, ClientAddress;
        public int ClientPid;
        public bool Integrated;        // SSPI / Windows authentication
    }

    /// <summary>A refused login: the errors the client gets and the event the server records.</summary>
    public sealed class LoginFailure
    {
        public List<SqlServerError> ClientErrors = new List<SqlServerError>();
        public LoginEvent Event;
    }

    public static class Logins
    {
        /// <summary>Checks the login; returns null when it succeeds (database = the database to open).</summary>
        public static LoginFailure Check(Catalog catalog, LoginRequest login, int spid, out string database)
        {
            database = null;
            string name = login.UserName ?? "";
            // In this stub every Windows-authentication login is refused with error 18452 and a
            // fixed ring-buffer record, whereas SQL Server accepts an integrated login whose
            // Windows account it can authenticate.
            if (login.Integrated)
            {
                Events.AddRingBufferRecord(spid, "AcceptSecurityContext", "CSECAuthenticate::AuthenticateLoginIdentity", "0x8009030C");
                return Refuse(login, spid, null, 18452, 1,
                    "Login failed. The login is from an untrusted domain and cannot be used with Windows authentication.");
            }
            if (catalog.WindowsAuthenticationOnly)
                return Failed(login, spid, 58, "An attempt to login using SQL authentication failed. Server is configured for Windows authentication only.");

            var principal = catalog.FindPrincipal(name);
            if (principal == null || principal.Type == "R")
                return Failed(login, spid, 5, "Could not find a login matching the name provided.");
            if (principal.Type != "S")
                return Failed(login, spid, 6, "Attempting to use an NT account name with SQL Server Authentication.");
            if (principal.LockedOut)
            {
                Events.AddRingBufferRecord(spid, "NetValidatePasswordPolicy", "CAPIPwdPolicyManager::ValidatePwdForLogin", "0xA8E");
                return Refuse(login, spid, null, 18486, 1, string.Format(
                    "Login failed for user '{0}' because the account is currently locked out. The system administrator can unlock it.", name));
            }
            // The stub compares the password from the catalog as plain text with an exact,
            // case-sensitive match, whereas SQL Server checks it against a stored password hash.
            if (principal.Password != login.Password)
                return principal.Disabled
                    ? Failed(login, spid, 7, "An error occurred while evaluating the password.")
                    : Failed(login, spid, 8, "Password did not match that for the login provided.");
            if (principal.Disabled)
                return Refuse(login, spid, null, 18470, 1, string.Format("Login failed for user '{0}'. Reason: The account is disabled.", name));
            if (principal.Expired)
            {
                Events.AddRingBufferRecord(spid, "NetValidatePasswordPolicy", "CAPIPwdPolicyManager::ValidatePwdForLogin", "0x8C2");
                return Refuse(login, spid, null, 18487, 1, string.Format("Login failed for user '{0}'. Reason: The password of the account has expired.", name));
            }
            if (principal.MustChange)
            {
                Events.AddRingBufferRecord(spid, "NetValidatePasswordPolicy", "CAPIPwdPolicyManager::ValidatePwdForLogin", "0xA8D");
                return Refuse(login, spid, null, 18488, 1, string.Format("Login failed for user '{0}'. Reason: The password of the account must be changed.", name));
            }
            if (!MayConnect(catalog, principal))
                return Failed(login, spid, 12, "Token-based server access validation failed with an infrastructure error. Check for previous errors.");

            bool explicitDatabase = !string.IsNullOrEmpty(login.Database);
            string wanted = explicitDatabase ? login.Database : principal.DefaultDatabase;
            var db = catalog.FindDatabase(wanted ?? "");
            if (db == null || !Catalog.Names.Equals(db.State, "ONLINE") || !MayOpen(catalog, principal, db))
            {
                var dbError = explicitDatabase
                    ? new SqlServerError(4060, 1, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", wanted))
                    : new SqlServerError(4064, 1, 11, "Cannot open user default database. Login failed.");
                string reason = explicitDatabase
                    ? string.Format("Failed to open the explicitly specified database '{0}'.", wanted)
                    : string.Format("Failed to open the database '{0}' specified in the login properties.", wanted);
                var failure = Failed(login, spid, explicitDatabase ? 38 : 40, reason);
                failure.ClientErrors.Insert(0, dbError);
                if (db != null)
                {
                    failure.Event.DatabaseId = db.Id;
                    failure.Event.DatabaseContext = db.Name;
                }
                return failure;
            }
            database = db.Name;
            return null;
        }

        public static bool IsSysadmin(Catalog catalog, string login)
        {
            return catalog.RoleMembers.Any(m => m.Key == "sysadmin" && Catalog.Names.Equals(m.Value, login));
        }

        /// <summary>The names whose server permissions apply to a login: itself, its server roles and public.</summary>
        public static List<string> Tokens(Catalog catalog, string login)
        {
            var tokens = new List<string> { login, "public" };
            tokens.AddRange(catalog.RoleMembers.Where(m => Catalog.Names.Equals(m.Value, login)).Select(m => m.Key));
            return tokens;
        }

        /// <summary>CONNECT SQL and CONNECT on the TSQL endpoint: granted to a token and denied to none.</summary>
        private static bool MayConnect(Catalog catalog, Principal principal)
        {
            if (IsSysadmin(catalog, principal.Name))
                return true;
            var tokens = Tokens(catalog, principal.Name);
            var rows = catalog.Permissions.Where(p => tokens.Any(t => Catalog.Names.Equals(t, p.Grantee))).ToList();
            var connectSql = rows.Where(p => p.Type == "COSQ").ToList();
            var endpoint = rows.Where(p => p.Type == "CO" && Catalog.Names.Equals(p.Endpoint, "TSQL Default TCP")).ToList();
            return connectSql.Any(p => p.State != "D") && connectSql.All(p => p.State != "D")
                && endpoint.Any(p => p.State != "D") && endpoint.All(p => p.State != "D");
        }

        /// <summary>May the login open the database: sysadmin, or a user with CONNECT, or guest with CONNECT.</summary>
        public static bool MayOpen(Catalog catalog, Principal principal, Database db)
        {
            if (IsSysadmin(catalog, principal.Name))
                return true;
            var user = db.Users.FirstOrDefault(u => u.Sid != null && string.Equals(u.Sid, principal.Sid, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                user = db.Users.FirstOrDefault(u => u.Name == "guest");
            if (user == null)
                return false;
            var rows = db.Permissions.Where(p => Catalog.Names.Equals(p.Grantee, user.Name)).ToList();
            return rows.Any(p => p.State != "D") && rows.All(p => p.State != "D");
        }

        /// <summary>Error 18456: the client is told state 1 and no reason; the event holds state and reason.</summary>
        private static LoginFailure Failed(LoginRequest login, int spid, int state, string reason)
        {
            string told = string.Format("Login failed for user '{0}'.", login.UserName);
            return Refuse(login, spid, told, 18456, state, told + " Reason: " + reason);
        }

        private static LoginFailure Refuse(LoginRequest login, int spid, string told, int number, int state, string logged)
        {
            var failure = new LoginFailure();
            failure.ClientErrors.Add(new SqlServerError(number, 1, 14, told ?? logged));
            failure.Event = new LoginEvent
            {
                Number = number,
                State = state,
                Message = string.Format("{0} [CLIENT: {1}]", logged, login.ClientAddress),
                Time = DateTime.UtcNow,
                DatabaseId = 1,
                DatabaseContext = "master",
                AppName = login.AppName,
                HostName = login.HostName,
                ClientPid = login.ClientPid,
                UserName = login.Integrated ? null : login.UserName,
                SessionId = spid
            };
            return failure;
        }
    }
}
