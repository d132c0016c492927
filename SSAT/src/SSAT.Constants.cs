namespace SSAT
{
    /// <summary>
    /// Contains global constants of application
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Name of program.
        /// </summary>
        public const string ProgramName = "Authentification Troubleshooter";

        /// <summary>
        /// Contains constants specified to BrasaFen retrieval pattern.
        /// </summary>
        public static class BrasaFen
        {
            /// <summary>
            /// Common for all error reports name of number column.
            /// </summary>
            public const string ErrorNumberColumn = "err_number";
            /// <summary>
            /// Common for all error reports name of state column.
            /// </summary>
            public const string ErrorStateColumn = "err_state";
            /// <summary>
            /// Common for all error reports name of message column.
            /// </summary>
            public const string ErrorMessageColumn = "err_message";
            /// <summary>
            /// Common for all error reports name of time column.
            /// </summary>
            public const string ErrorTimeColumn = "err_time";
            /// <summary>
            /// Common for all error reports name of user column.
            /// </summary>
            public const string UserNameColumn = "username";
            /// <summary>
            /// Common for all error reports name of windows account column.
            /// </summary>
            public const string NtUserNameColumn = "nt_username";
            /// <summary>
            /// Common for all error reports name of session windows account column.
            /// </summary>
            public const string SessionNtUserName = "session_nt_username";
            /// <summary>
            /// Common for all error reports name of database id account column.
            /// </summary>
            public const string DataBaseIdColumn = "DbId";
            /// <summary>
            /// Common for all error reports name of sql text column.
            /// </summary>
            public const string SqlTextColumn = "sql_text";
            /// <summary>
            /// Common for all error reports name of database context column.
            /// </summary>
            public const string DataBaseContextColumn = "db_context";
            /// <summary>
            /// Common for all error reports name of client application column.
            /// </summary>
            public const string ClientApplicationNameColumn = "client_app_name";
            /// <summary>
            /// Common for all error reports name of client process id column.
            /// </summary>
            public const string ClientPid = "client_pid";
            /// <summary>
            /// Common for all error reports name of host name column.
            /// </summary>
            public const string ClientHostName = "client_hostname";
            /// <summary>
            /// Common for all error reports name of session id column.
            /// </summary>
            public const string SessionIdColumn = "session_id";
            /// <summary>
            /// Common for all error reports name of RB error column.
            /// </summary>
            public const string RbErrorColumn = "RB_Error";
            /// <summary>
            /// Common for all error reports name of database name column.
            /// </summary>
            public const string DataBaseNameColumn = "Db_name";
            /// <summary>
            /// Common for all error reports name of database access mode column.
            /// </summary>
            public const string AccessModeColumn = "user_access_desc";
            /// <summary>
            /// Common for all error reports name of database state column.
            /// </summary>
            public const string StateDescriptionColumn = "state_desc";
            /// <summary>
            /// Common for all error reports name of database mirroring state column.
            /// </summary>
            public const string MirroringDescriptionColumn = "mirroring_role_desc";

            /// <summary>
            /// Contains name of possible access modes to database.
            /// </summary>
            public static class AccessModes
            {
                /// <summary>
                /// Compared against values from the AccessModeColumn; only the multi-user mode has
                /// a named constant.
                /// </summary>
                public const string MultiUser = "MULTI_USER";
            }

            /// <summary>
            /// Contains name of possible API failures attributes.
            /// </summary>
            public static class ApiFailuresAttributes
            {
                /// <summary>
                /// Gets SPID attribute name.
                /// </summary>
                public const string SPID = "SPID";

                /// <summary>
                /// Gets ApiName attribute name.
                /// </summary>
                public const string ApiName = "APIName";

                /// <summary>
                /// Gets ErrorCode attribute name.
                /// </summary>
                public const string ErrorCode = "ErrorCode";
            }

            /// <summary>
            /// Contains name of possible classes of errors.
            /// </summary>
            public static class Classes
            {
                /// <summary>
                /// Gets name of endpoint class.
                /// </summary>
                public const string Endpoint = "ENDPOINT";

                /// <summary>
                /// Gets name of server class.
                /// </summary>
                public const string Server = "SERVER";
            }

            /// <summary>
            /// Contains name of possible descriptions of states.
            /// </summary>
            public static class Descriptions
            {
                /// <summary>
                /// Gets name of online description.
                /// </summary>
                public const string Online = "ONLINE";

                /// <summary>
                /// Gets name of mirror description.
                /// </summary>
                public const string Mirror = "MIRROR";
            }

            /// <summary>
            /// Contains tokens of possible login actions.
            /// </summary>
            public static class LoginTokens
            {
                /// <summary>
                /// Gets name of login token which has some restrictions.
                /// </summary>
                public const string Public = "public";

                /// <summary>
                /// Gets name of login token which has some restrictions.
                /// </summary>
                public const string Guest = "guest";
            }

            /// <summary>
            /// Contains representations of server permission states.
            /// </summary>
            public static class Permissions
            {
                /// <summary>
                /// Gets name of denied server permission which affects on user.
                /// </summary>
                public const string Denied = "D";

                /// <summary>
                /// Gets name of granted server permission which affects on user.
                /// </summary>
                public const string Granted = "G";

                /// <summary>
                /// Gets name of revoked server permission which affects on user.
                /// </summary>
                public const string Revoked = "R";
            }

            /// <summary>
            /// Names of Windows API functions matched against the APIName attribute of API failure
            /// records.
            /// </summary>
            public static class WinApi
            {
                /// <summary>
                /// Gets name of API function which was failed, but not detected.
                /// </summary>
                public const string ImpersonateSecurityContext = "ImpersonateSecurityContext";

                /// <summary>
                /// Gets name of API function which was failed, but not detected.
                /// </summary>
                public const string NetValidatePasswordPolicy = "NetValidatePasswordPolicy";
            }
        }

        /// <summary>
        /// Contains storage for constants specified to SQL server entities.
        /// </summary>
        public static class SqlServer
        {
            /// <summary>
            /// Gets name of column which represents name of server.
            /// </summary>
            public const string ServerNameColumnName = "ServerName";

            /// <summary>
            /// Gets name of property which is used to access information about server.
            /// </summary>
            public const string ConnectionStringServerItem = "Server";

            /// <summary>
            /// Gets name of proeprty which is used to access information about server.
            /// </summary>
            public const string ConnectionStringTrustedConnectionItem = "Trusted_Connection";
        }

        /// <summary>
        /// Contains constants which are defined to objects related to operation system.
        /// </summary>
        public static class System
        {
            /// <summary>
            /// Gets key with which request a user's account.
            /// </summary>
            public const string UserNameKey = "%username%";

            /// <summary>
            /// Gets separator between parts of log on.
            /// </summary>
            public const string DomainSeparator = "\\";

            /// <summary>
            /// Gets alternative path separator for .Net
            /// </summary>
            /// <remarks>Do not use System.IO.Path.PathSeparator, because this constatnt is for Unix-based levels too.</remarks>
            public const string PathSeparator = "\\";

            /// <summary>
            /// Gets string which indicates hex number.
            /// </summary>
            public const string HexNumberIndicator = "0x";
        }

        /// <summary>
        /// Contains UI constants.
        /// </summary>
        public static class UI
        {
            /// <summary>
            /// Keep this in step with the SeparatingLine resource if both must draw the same line;
            /// nothing links them.
            /// </summary>
            public const string ConsoleGreetingsSeparator = "********************************";
        }
    }
}
