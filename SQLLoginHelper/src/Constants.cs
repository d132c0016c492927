/*
 * Holds string constants: the result-column names and XML attribute names the authentication
 * analysis reads, literal values it compares against, connection-string keys and display text.
 */
namespace SQLLoginHelper
{
    /// <summary>
    /// Column names here must match the aliases in the trace query in BrasaFenFacade; renaming
    /// either side breaks row lookups.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Program name including its release label.
        /// </summary>
        public const string ProgramName = "SQL Login Helper (Beta 1)";

        public static class BrasaFen
        {
            public const string ErrorNumberColumn = "err_number";
            public const string ErrorStateColumn = "err_state";
            public const string ErrorMessageColumn = "err_message";
            public const string ErrorTimeColumn = "err_time";
            public const string UserNameColumn = "username";
            public const string NtUserNameColumn = "nt_username";
            public const string SessionNtUserName = "session_nt_username";
            public const string DataBaseIdColumn = "DbId";
            public const string SqlTextColumn = "sql_text";
            public const string DataBaseContextColumn = "db_context";
            public const string ClientApplicationNameColumn = "client_app_name";
            public const string ClientPid = "client_pid";
            public const string ClientHostName = "client_hostname";
            public const string SessionIdColumn = "session_id";
            /// <summary>
            /// Holds the ring-buffer records as text from FOR XML RAW, ROOT: a root element with
            /// row elements whose attributes are SPID, APIName, CallingAPIName and ErrorCode.
            /// </summary>
            public const string RbErrorColumn = "RB_Error";
            public const string DataBaseNameColumn = "Db_name";
            /// <summary>
            /// These three are not aliases in the trace query; they match column names of SQL
            /// Server catalog views.
            /// </summary>
            public const string AccessModeColumn = "user_access_desc";
            public const string StateDescriptionColumn = "state_desc";
            public const string MirroringDescriptionColumn = "mirroring_role_desc";
            
            public static class AccessModes
            {
                public const string MultiUser = "MULTI_USER";
            }

            /// <summary>
            /// Attribute names of the row elements in the RB_Error XML. CallingAPIName has no
            /// constant here.
            /// </summary>
            public static class ApiFailuresAttributes
            {
                public const string SPID = "SPID";
                public const string ApiName = "APIName";
                public const string ErrorCode = "ErrorCode";
            }

            public static class Classes
            {
                /// <summary>
                /// Class descriptions as SQL Server permission views report them.
                /// </summary>
                public const string Endpoint = "ENDPOINT";
                public const string Server = "SERVER";
            }

            public static class Descriptions
            {
                public const string Online = "ONLINE";
                public const string Mirror = "MIRROR";
            }

            public static class LoginTokens
            {
                /// <summary>
                /// Names of the built-in public role and guest user.
                /// </summary>
                public const string Public = "public";
                public const string Guest = "guest";
            }

            public static class Permissions
            {
                /// <summary>
                /// Single-letter permission state codes as SQL Server reports them: deny, grant and
                /// revoke.
                /// </summary>
                public const string Denied = "D";
                public const string Granted = "G";
                public const string Revoked = "R";
            }

            public static class WinApi
            {
                /// <summary>
                /// APIName values that can appear in ring-buffer security records.
                /// </summary>
                public const string ImpersonateSecurityContext = "ImpersonateSecurityContext";
                public const string NetValidatePasswordPolicy = "NetValidatePasswordPolicy";
            }
        }

        public static class SqlServer
        {
            public const string ServerNameColumnName = "ServerName";
            public const string ConnectionStringServerItem = "Server";
            public const string ConnectionStringTrustedConnectionItem = "Trusted_Connection";
        }

        /// <summary>
        /// Inside Constants this nested class hides the System namespace, so code placed here must
        /// write global::System to reach it.
        /// </summary>
        public static class System
        {
            /// <summary>
            /// Written in Windows environment-variable syntax.
            /// </summary>
            public const string UserNameKey = "%username%";
            public const string DomainSeparator = "\\";
            public const string PathSeparator = @"\";
            public const string HexNumberIndicator = "0x";
        }

        public static class UI
        {
            public const string ConsoleGreetingsSeparator = "********************************";
        }
    }
}
