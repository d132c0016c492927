/*
 * Analyses rows describing failed SQL Server logins and writes explanations to a Reporting object.
 * FindErrorAndAnalyse looks up each row's err_number and err_state in a fixed table of handlers
 * and calls the first entry that matches. The public helpers give those handlers shared tools:
 * pulling a quoted user name out of a row, parsing the RB_Error XML for failed Windows API calls
 * and turning their codes into system messages, reading a login's token sids, and judging whether
 * a login can connect to a database. CheckUserMapping needs GetLoginTokenMembership to fill its
 * token list first, and CheckAPIFailures chains GetAPIErrors, IsWinAPI and GetErrorMessage in that
 * order. SendMSReport dumps the columns of a whole result table to a derived reporter.
 */
using System.Data.SqlClient;
using System.Data;
using System.Security.Principal;
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml;
using System.IO;
using System.Text;
using System.Globalization;
using System.Runtime.InteropServices;


namespace BrasaFen
{
    static class AnalyseErrors
    {
        /// <summary>
        /// Wildcard status: an entry whose StatusCode equals this matches every err_state in
        /// FindErrorAndAnalyse, so a real state with the same value would be indistinguishable from
        /// the wildcard.
        /// </summary>
        const int ANY_STATE = 10000;

        /// <summary>
        /// Compared as exact text against the convert(...,1) sid strings that CheckUserMapping
        /// collects; when the token list contains this string, the database mapping check is
        /// skipped entirely.
        /// </summary>
        public const string SysAdminSID = "0x03";
        /// <summary>
        /// Compared case-insensitively with the ErrorCode attribute in CheckAPIFailures, and only
        /// together with NetValidatePasswordPolicy; because the match is on text, a code written
        /// with leading zeros will not match.
        /// </summary>
        public const string ServerAccountLockedOutErr = "0x1F";

        /// <summary>
        /// Flags for the kernel32 FormatMessage call; GetErrorMessage combines ALLOCATE_BUFFER,
        /// IGNORE_INSERTS and FROM_SYSTEM, asking Windows to look the id up in its system message
        /// table, leave insert sequences unexpanded and allocate the output buffer itself.
        /// </summary>
        public const Int32 FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        public const Int32 FORMAT_MESSAGE_IGNORE_INSERTS =  0x00000200;
        public const Int32 FORMAT_MESSAGE_FROM_STRING =     0x00000400;
        public const Int32 FORMAT_MESSAGE_FROM_HMODULE =    0x00000800;
        public const Int32 FORMAT_MESSAGE_FROM_SYSTEM =     0x00001000;
        public const Int32 FORMAT_MESSAGE_ARGUMENT_ARRAY =  0x00002000;
        public const Int32 FORMAT_MESSAGE_MAX_WIDTH_MASK =  0x000000FF;
        public const Int32 HEX_NUMBER = 0x206;

        public static int LastError = 0;
        public static int LastStatus = 0;

        /// <summary>
        /// P/Invoke declaration of the Win32 FormatMessage function; its return value is the count
        /// of characters written, which GetErrorMessage ignores in favour of inspecting the buffer.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int FormatMessage(Int32 dwFlags, IntPtr lpSource, Int32 dwMessageId, Int32 dwLanguageId, out StringBuilder lpBuffer, Int32 nSize, IntPtr va_list);


        /// <summary>
        /// Shape every handler in ErrorCodesFuncArr shares: the error row, an open connection for
        /// follow-up queries, and the report to write to.
        /// </summary>
        private delegate void AnalyseDelegate(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport);


        /// <summary>
        /// Immutable triple pairing an error number and state with its handler; the fields are set
        /// only by the constructor and exposed through read-only properties.
        /// </summary>
        private struct ErrorCodesFunc
        {
            int Error;
            int Status;
            AnalyseDelegate AnalyseFn;

            public ErrorCodesFunc(int er, int sts, AnalyseDelegate fn)
            {
                Error = er;
                Status = sts;
                AnalyseFn = fn;
            }
            public int ErrorCode
            {
                get { return Error; }
            }
            public int StatusCode
            {
                get { return Status; }
            }
            public AnalyseDelegate AnalyseErrorFn
            {
                get { return AnalyseFn; }
            }
        }

        /// <summary>
        /// Scanned in order by FindErrorAndAnalyse. Error 18456 has one entry per state from 1
        /// through 58, so an 18456 row with any other state falls through to the unknown-error
        /// output, while every other number uses ANY_STATE and matches regardless of state. Several
        /// states share a handler; states 3, 4 and 19 all go to LoginFailedSecUnprotectMem. Since
        /// the first match wins, a specific-state entry must come before an ANY_STATE entry for the
        /// same number.
        /// </summary>
        static ErrorCodesFunc[] ErrorCodesFuncArr =
        {
            new ErrorCodesFunc(18456,  1, new AnalyseDelegate(Analyse.LoginFailedDefault_NoOutput)),
            new ErrorCodesFunc(18456,  2, new AnalyseDelegate(Analyse.LoginFailedSecGetLogin1)),
            new ErrorCodesFunc(18456,  3, new AnalyseDelegate(Analyse.LoginFailedSecUnprotectMem)),
            new ErrorCodesFunc(18456,  4, new AnalyseDelegate(Analyse.LoginFailedSecUnprotectMem)),
            new ErrorCodesFunc(18456,  5, new AnalyseDelegate(Analyse.LoginFailedSecGetLogin2)),
            new ErrorCodesFunc(18456,  6, new AnalyseDelegate(Analyse.LoginFailedSecLoginType)),
            new ErrorCodesFunc(18456,  7, new AnalyseDelegate(Analyse.LoginFailedSecLoginDisabled)),
            new ErrorCodesFunc(18456,  8, new AnalyseDelegate(Analyse.LoginFailedSecPasswordNotMatch)),
            new ErrorCodesFunc(18456,  9, new AnalyseDelegate(Analyse.LoginFailedSecBadPassword)),
            new ErrorCodesFunc(18456, 10, new AnalyseDelegate(Analyse.LoginFailedSecBadResult)),
            new ErrorCodesFunc(18456, 11, new AnalyseDelegate(Analyse.LoginFailedSecFCheckSrvAccess1)),
            new ErrorCodesFunc(18456, 12, new AnalyseDelegate(Analyse.LoginFailedSecFCheckSrvAccess2)),
            new ErrorCodesFunc(18456, 13, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 14, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 15, new AnalyseDelegate(Analyse.LoginFailedLoginSwitchDb)),
            new ErrorCodesFunc(18456, 16, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 17, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 18, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 19, new AnalyseDelegate(Analyse.LoginFailedSecUnprotectMem)),
            new ErrorCodesFunc(18456, 20, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 21, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 22, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 23, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 24, new AnalyseDelegate(Analyse.LoginFailedLoginSwitchDb)),
            new ErrorCodesFunc(18456, 25, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 26, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 27, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 28, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 29, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 30, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 31, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 32, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 33, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 34, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 35, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 36, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 37, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 38, new AnalyseDelegate(Analyse.LoginFailedLoginSessDb_UseDbExplicit)),
            new ErrorCodesFunc(18456, 39, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 40, new AnalyseDelegate(Analyse.LoginFailedLoginSessDb_UseDbImplicit)),
            new ErrorCodesFunc(18456, 41, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 42, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 43, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 44, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 45, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 46, new AnalyseDelegate(Analyse.LoginFailedLoginSessDb_UseDbExplicit)),
            new ErrorCodesFunc(18456, 47, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 48, new AnalyseDelegate(Analyse.LoginFailedLoginSessDb_UseDbImplicit)),
            new ErrorCodesFunc(18456, 49, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 50, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 51, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 52, new AnalyseDelegate(Analyse.LoginFailedSecImpersonatinOrTocken)),
            new ErrorCodesFunc(18456, 53, new AnalyseDelegate(Analyse.LoginFailedSecImpersonatinOrTocken)),
            new ErrorCodesFunc(18456, 54, new AnalyseDelegate(Analyse.LoginFailedSecImpersonatinOrTocken)),
            new ErrorCodesFunc(18456, 55, new AnalyseDelegate(Analyse.LoginFailedSecImpersonatinOrTocken)),
            new ErrorCodesFunc(18456, 56, new AnalyseDelegate(Analyse.LoginFailedSecImpersonatinOrTocken)),
            new ErrorCodesFunc(18456, 57, new AnalyseDelegate(Analyse.LoginFailedDefault)),
            new ErrorCodesFunc(18456, 58, new AnalyseDelegate(Analyse.LoginFailedWinAuthOnlyErr)),
            
            new ErrorCodesFunc(18451, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedDefault)),

            // 18452 Login failed. The login is from an untrusted domain and cannot be used with Windows authentication.
            new ErrorCodesFunc(18452, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogin_Invalid_Connect)),

            new ErrorCodesFunc(18458, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedDefault)),

            new ErrorCodesFunc(18459, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedDefault)),

            new ErrorCodesFunc(18460, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedDefault)),

            new ErrorCodesFunc(18461, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedDefault)),

            new ErrorCodesFunc(18462, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogonPasswordChangeFailed)),

            new ErrorCodesFunc(18463, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogonPasswordChangeFailed)),

            new ErrorCodesFunc(18464, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogonPasswordChangeFailed)),

            new ErrorCodesFunc(18465, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogonPasswordChangeFailed)),

            new ErrorCodesFunc(18466, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogonPasswordChangeFailed)),

            new ErrorCodesFunc(18467, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogonPasswordChangeFailed)),

            new ErrorCodesFunc(18468, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogonPasswordChangeFailed)),

            new ErrorCodesFunc(18470, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLoginDisabled)),

            new ErrorCodesFunc(18471, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedDefault)),

            // 18486 %hs_MSG, Account is locked out.
            new ErrorCodesFunc(18486, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogon_AccLockedOut)),

            // 18487 %hs_MSG, Logon_PwdExpired.
            new ErrorCodesFunc(18487, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogon_Logon_PwdExpired)),

            // 18488 %hs_MSG, Logon_PwdMustChange
            new ErrorCodesFunc(18488, ANY_STATE, new AnalyseDelegate(Analyse.LoginFailedLogon_Logon_PwdMustChange)),
        };


        /// <summary>
        /// Windows and COM function names that CheckAPIFailures reports on; IsWinAPI matches them
        /// case-insensitively, so an APIName attribute not listed here is skipped silently.
        /// Interface-qualified entries such as ICommandText::Execute must match the attribute text
        /// exactly apart from case.
        /// </summary>
        static string[] WinAPIs =
        {
            "NetValidatePasswordPolicy",
            "NetUserModalsGet",
            "OpenProcess",
            "OpenProcessToken",
            "OpenThreadToken",
            "GetTokenInformation",
            "DuplicateTokenEx",
            "GetSecurityInfo",
            "SetSecurityInfo",
            "LookupPrivilegeValue",
            "AdjustTokenPrivileges",
            "LoadUserProfile",
            "ImpersonateLoggedOnUser",
            "ImpersonateSelf",
            "ImpersonateSecurityContext",
            "SetEntriesInAcl",
            "AllocateLocallyUniqueId",

            "LookupAccountName",
            "LookupAccountSid",
            "ConvertStringSidToSid",
            "LogonUserEx",
            "LogonUser",
            "LsaConnectUntrusted",
            "LsaLookupAuthenticationPackage",
            "LsaLogonUser",
            "DsGetDcName",

            "CreateProcessAsUser",
            "GetProcessTimes",

            "OpenEvent",
            "SetEvent",

            "GetLongPathName",
            "CreateDirectory",
            "GetFileAttributesEx",
            "CopyFile",
            "WriteFile",
            "ReadFile",
            "SetFilePointer",

            "RegCreateKeyEx",
            "RegSetValueEx",
            "RegOpenKeyEx",
            "RegQueryValueEx",
            "SHGetFolderPath",

            "MultiByteToWideChar",
            "StringCchPrintf",
            "StringCchCat",

            "CoCreateInstance",
            "ICommandText::SetCommandText",
            "ICommandText::Execute",
            "IDataInitialize::GetDataSource",
            "IDbInitialize::Initialize",
            "IDbInitialize::QueryInterface",
            "IDbCreateSession::CreateSession",
            "IDbCreateCommand::CreateCommand",

            "CryptAcquireContext",
            "CryptGenRandom",
        };


        public static void FindErrorAndAnalyse(DataRow ErrorReader, SqlConnection ServerConnection, Reporting GALVEFENReport)
        {
           // The casts unbox directly, so err_number and err_state must be int columns; a DBNull
           // or a value of another numeric type throws InvalidCastException to the caller.
           int errnum = (int)ErrorReader["err_number"];
           int errstatus = (int)ErrorReader["err_state"];

            // Linear scan: err_number 18456 with err_state 8 stops at the eighth entry and calls
            // LoginFailedSecPasswordNotMatch, while 18470 with any state stops at its ANY_STATE
            // entry.
            for(int i = 0; i < ErrorCodesFuncArr.Length; i++)
            {
                if(ErrorCodesFuncArr[i].ErrorCode == errnum)
                {
                    if(ErrorCodesFuncArr[i].StatusCode == errstatus || ErrorCodesFuncArr[i].StatusCode == ANY_STATE)
                    {
                        // The handler receives the same row, connection and report unchanged, so
                        // it can pass them on to helpers such as GetUserName, CheckUserMapping or
                        // CheckAPIFailures.
                        ErrorCodesFuncArr[i].AnalyseErrorFn.Invoke(ErrorReader, ServerConnection, GALVEFENReport);
                        // The separator follows the handler's own output, dividing consecutive
                        // analysed rows in the report.
                        GALVEFENReport.Write("=========================================================");
                        // Returning here makes the first matching entry win; a later entry for the
                        // same number and state is never reached.
                        return;
                    }
                }                
            }
            // Reached when nothing matches, such as 18456 with state 59 or an unlisted number; the
            // raw message is written instead and no separator follows.
            GALVEFENReport.Write("Unknown error.");
            GALVEFENReport.Write(ErrorReader["err_message"].ToString());
        }

        // we need only NetValidatePasswordPolicy and ImpersonateSecurityContext, if 
        // this is SQL Server authentication error
        public static bool IsWinAPI(string FunctionName)
        {
            // A null or empty FunctionName returns false, because no list entry equals it and
            // string.Equals with a null argument does not throw.
            foreach(string funcName in WinAPIs)
            {
                if(funcName.Equals(FunctionName, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        // Gets the windows error message via error code
        public static string GetErrorMessage(string ErrorCode)
        {
            try
            {
                // Removes every "0x" occurrence so the remaining digits parse as hexadecimal;
                // codes without a prefix pass through unchanged. Example: "0xA" becomes "A" and
                // parses to 10.
                if (ErrorCode.Contains("0x"))
                {
                    ErrorCode = ErrorCode.Replace("0x", "");
                }

                StringBuilder lpBuffer;
                int dwFlags = FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM;
                // HexNumber accepts only hex digits and surrounding white space; a non-hex code,
                // an empty string after stripping or more than eight digits throws and is caught
                // below. Eight digits with the high bit set parse to a negative int carrying the
                // same 32-bit pattern.
                int dwMessageId = int.Parse(ErrorCode, NumberStyles.HexNumber);
                // Language id 0 lets FormatMessage pick the language; nSize 0 is the minimum size
                // when the system allocates the buffer.
                FormatMessage(dwFlags, IntPtr.Zero, dwMessageId, 0, out lpBuffer, 0, IntPtr.Zero);
                // An empty or missing buffer yields the same fallback text as the exception path,
                // so callers cannot tell a failed lookup from bad input.
                if(lpBuffer == null || lpBuffer.Length == 0)
                    return "Unknown error";
                return lpBuffer.ToString();
            }
            catch
            {
                // Any exception, including a null ErrorCode, a parse failure or a marshalling
                // error, becomes the fallback text instead of propagating.
                return "Unknown error";
            }
        }

        //makes sure that user name is in correct format(started with ' and ended with ')
        //check for another potential user name in the sessions table.
        public static string GetUserName(DataRow ErrorReader)
        {
            // ToString on a DBNull column gives an empty string, so a missing value counts as
            // absent in the checks below.
            string ErrorMessage = ErrorReader["err_message"].ToString();
            string UsernameFromSessionTable = ErrorReader["username"].ToString();
            string UserNameFromNT = ErrorReader["session_nt_username"].ToString();

            // Precedence is the session user name, then the Windows session name, each wrapped in
            // single quotes; the message text is parsed only when both are empty.
            if(!UsernameFromSessionTable.Equals(""))
                return ("'" + UsernameFromSessionTable + "'");
            if(!UserNameFromNT.Equals(""))
                return ("'" + UserNameFromNT + "'");

            
            // Takes the span from the first to the last single quote, quotes included. Example:
            // for Login failed for user 'bob'. m is the opening quote and n the closing one, so
            // str is 'bob'. A message with one quote or none gives n equal to m or a negative
            // index and falls back to ''.
            int m = ErrorMessage.IndexOf("'");
            int n = ErrorMessage.LastIndexOf("'");
            string str;
            if (m < 0 || n < 0 || n <= m)
                str = "''";
            else
                str = ErrorMessage.Substring(m, n - m + 1);

            // in case of incorrect user name if there are only three ' in err message such as 
            // for example "Login failed for user ''''"
            if (str[0].Equals('\''))
                if (str[str.Length - 1].Equals('\'') && str.Length > 2)
                    return str;
            // Both ends of str are always quotes when a span was taken, so the test above reduces
            // to length; a span of exactly two quotes, meaning an empty name, returns the same
            // placeholder as no span.
            return "''";
        }

        // parse xml string and get all API failures
        public static XPathNodeIterator GetAPIErrors(string RB_XML)
        {
            try
            {
                // The string is encoded with the system default code page before parsing, so
                // characters that code page lacks are replaced during encoding.
                Stream strm = new MemoryStream(Encoding.Default.GetBytes(RB_XML));
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are rejected and no resolver is set, so parsing fetches no external
                // entities or documents.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                XPathDocument xpathDoc = new XPathDocument(XmlReader.Create(strm, settings));
                XPathNavigator nav = xpathDoc.CreateNavigator();
                // Each /root/row element is one recorded API failure whose SPID, APIName and
                // ErrorCode attributes CheckAPIFailures reads. Malformed XML, an empty string
                // included, lands in the catch and returns null, which callers must test for.
                return nav.Select("/root/row");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs SQLCommandText and appends column 0 of every row to LoginTokens, returning 0 on
        /// success and -1 if executing or reading fails. Rows appended before a failure stay in the
        /// list. Sid chooses between raw sid text and single-quoted names.
        /// </summary>
        public static int GetLoginTokenMembership(SqlConnection ServerConnection, LinkedList<string> LoginTokens, string SQLCommandText,
            bool Sid)
        {
            SqlDataReader GetTokensReader = null;
            try
            {
                SqlCommand SQLStatement = new SqlCommand(SQLCommandText, ServerConnection);
                GetTokensReader = SQLStatement.ExecuteReader();
                while (GetTokensReader.Read())
                {
                    // A DBNull value becomes an empty string entry, or '' when names are being
                    // quoted.
                    string str = GetTokensReader.GetValue(0).ToString();
                    // Sids are stored as returned so they match convert(...,1) output. Names are
                    // wrapped in single quotes, the same form GetUserName returns.
                    if(Sid)
                        LoginTokens.AddLast(str);
                    else
                        LoginTokens.AddLast("'" + str + "'");
                }
            }
            catch 
            {
                // The connection is not closed here; CheckUserMapping treats -1 as a reason to
                // abandon its check without writing anything.
                return -1;
            }
            finally
            {
                // The finally runs on both paths, so the reader is closed before the -1 return as
                // well, freeing the connection for the next command.
                if (GetTokensReader != null)
                    GetTokensReader.Close();
            }
            return 0;
        }

        // turns a (possibly already quoted) name into a T-SQL string literal
        private static string QuoteLiteral(string Value)
        {
            // Null becomes the empty literal ''.
            if (Value == null)
                Value = "";
            // Strips one outer pair of quotes so names GetUserName already quoted are not quoted
            // twice, then doubles inner quotes. Example: 'O'Brien' becomes O'Brien and then
            // 'O''Brien'. A lone ' is too short to strip and becomes ''''.
            if (Value.Length >= 2 && Value.StartsWith("'") && Value.EndsWith("'"))
                Value = Value.Substring(1, Value.Length - 2);
            return "'" + Value.Replace("'", "''") + "'";
        }

        // turns a (possibly already bracketed) name into a T-SQL identifier
        private static string QuoteIdentifier(string Value)
        {
            if (Value == null)
                Value = "";
            // Same pattern for identifiers: one outer bracket pair is removed and inner closing
            // brackets are doubled. Example: [my]db] becomes my]db and then [my]]db].
            if (Value.Length >= 2 && Value.StartsWith("[") && Value.EndsWith("]"))
                Value = Value.Substring(1, Value.Length - 2);
            return "[" + Value.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Writes a report when a login whose tokens lack SysAdminSID has no route to CONNECT on
        /// DatabaseName. The login's token sids are gathered first, then every database principal
        /// and its CONNECT state is read and matched against them.
        /// </summary>
        public static void CheckUserMapping(SqlConnection ServerConnection, Reporting GALVEFENReport,
            string UserNameProvided, string DatabaseName)
        {
            // The query gathers sids for the login itself, the server roles it belongs to and,
            // when the name contains a backslash, the Windows groups xp_logininfo reports; rows
            // named public are included too. Each {0} receives the same QuoteLiteral output, so an
            // already quoted name still forms a single literal.
            LinkedList<string> GroupsTokens = new LinkedList<string>();
            // execute complicated sql statement; without the login's tokens no mapping can be judged
            if (GetLoginTokenMembership(ServerConnection, GroupsTokens, string.Format(
                @"declare @tmp_lgns table(account_name varchar(255), type varchar(255), privilege varchar(255), [mapped login name] varchar(255), [permission path] varchar(255))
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
    where t.name = {0} or t.name = 'public'", QuoteLiteral(UserNameProvided)), true) != 0)
                return;

            // if user don't belong to administrator group
            SqlDataReader UserMapReader = null;
            // GroupsTokens holds sids in the "0x..." text form made by convert(...,1), so the
            // lookup is an exact string match against SysAdminSID.
            if (GroupsTokens.Find(SysAdminSID) == null)
            {
                // The batch switches to the target database, reads each principal joined to its
                // CONNECT ('CO') permission row if any, then switches back to master. Principals
                // without such a row still appear, with nulls in the grantor and state columns,
                // because of the left join.
                SqlCommand SQLUserMembership = new SqlCommand(string.Format(@"use {0}
    select convert(nvarchar(255),dp.sid,1), dp.name, dp.principal_id, user_name(dperms.grantor_principal_id), dperms.state from sys.database_principals dp left join 
    (select * from sys.database_permissions dperms1 where dperms1.type = 'CO') dperms on dp.principal_id = dperms.grantee_principal_id
    use master", QuoteIdentifier(DatabaseName)), ServerConnection);  
                                       
                UserMapReader = SQLUserMembership.ExecuteReader();
                // callback will set to true, if connect is granted on any group this user belongs to
                // or on the user itsef
                bool MadeDecision = false;
                // Guest's CONNECT state is tracked apart from MadeDecision: R means no grant or
                // deny seen, D denied, G granted. Only G suppresses the final message.
                string fGuest = "R";  // Revoke
                // A row counts when its sid is among the tokens or the principal is public or
                // guest. Example: a login mapped to a user with CONNECT granted sets MadeDecision
                // and writes nothing, while a deny writes the principal and grantor.
                while (UserMapReader.Read())
                {
                    // if we found our group or user in this database 
                    if (GroupsTokens.Find(UserMapReader.GetValue(0).ToString()) != null ||
                        UserMapReader.GetValue(1).ToString().Equals("public") || UserMapReader.GetValue(1).ToString().Equals("guest"))
                    {
                        // Principals whose sid column is null are skipped, public and guest
                        // included.
                        if (!UserMapReader.IsDBNull(0))
                        {
                            // State D writes two lines naming the denied principal from column 1
                            // and the grantor from column 3; for guest it only records the deny.
                            if (UserMapReader.GetValue(4).ToString().Equals("D"))       // Deny
                            {
                                if(UserMapReader.GetValue(1).ToString().Equals("guest"))
                                    fGuest = "D";
                                else
                                {
                                    GALVEFENReport.WriteFormat("Connect permission was denied to user or group {0} in the database", UserMapReader.GetValue(1).ToString());
                                    GALVEFENReport.WriteFormat("by {0}.",UserMapReader.GetValue(3).ToString());
                                    GALVEFENReport.Write("");                             
                                    MadeDecision = true;
                                }
                            }
                                

                            // A grant on any matching principal other than guest is enough to
                            // settle access, and nothing is written for it.
                            if (UserMapReader.GetValue(4).ToString().Equals("G"))       // Grant
                            {
                                // if guest is not explicitly denied
                                if (UserMapReader.GetValue(1).ToString().Equals("guest"))
                                    fGuest = "G";
                                else
                                    MadeDecision = true;
                            }
                        }
                    }
                }

                // we didn't finds any groups or users to grant or deny the connect
                if(!MadeDecision && fGuest != "G")
                {
                    // Reached when no matching principal had a grant or deny and guest was not
                    // granted; a deny on guest alone also leads here.
                    GALVEFENReport.WriteFormat("Login {0} is not mapped to any database user who has a CONNECT permission in the database.", UserNameProvided);                    
                    GALVEFENReport.WriteFormat("'Guest' doesn't have CONNECT permission in the database.", UserNameProvided);                    
                    GALVEFENReport.Write("");                             
                }
                // Closing the reader frees the connection for the caller's next command; the
                // SysAdminSID branch never opens one.
                UserMapReader.Close();
            }           
        }

        /// <summary>
        /// Writes one block per failed Windows API call recorded for this row's session. With
        /// fSQLAuth set, ImpersonateSecurityContext failures are left out, matching the inline
        /// comment's view that they do not concern the connection.
        /// </summary>
        public static void CheckAPIFailures(DataRow ErrorReader, Reporting GALVEFENReport, bool fSQLAuth)
        {
            // A null iterator from malformed or empty XML means nothing is written.
            XPathNodeIterator iter = GetAPIErrors(ErrorReader["RB_Error"].ToString());
            if(iter != null) 
            {
                foreach(XPathNavigator nav in iter)
                {
                    // this is the our API function: a Windows API that failed in this session
                    if (nav.GetAttribute("SPID", string.Empty).Equals(ErrorReader["session_id"].ToString()) &&
                        IsWinAPI(nav.GetAttribute("APIName", string.Empty)))
                    {
                        // ImpersonateSecurityContext here would indicate a Windows API error, 
                        // but it are not related to the connection
                        if (!fSQLAuth || !nav.GetAttribute("APIName", string.Empty).Equals("ImpersonateSecurityContext", System.StringComparison.OrdinalIgnoreCase))
                        {
                            // output the report for this failure
                            string ErrorCode = nav.GetAttribute("ErrorCode", string.Empty);
                            // The code is reported as it appears in the XML, and the message comes
                            // from GetErrorMessage, which may be the Unknown error fallback.
                            GALVEFENReport.WriteFormat("The following Windows API failed: {0}", nav.GetAttribute("APIName", string.Empty));
                            string sMessage = AnalyseErrors.GetErrorMessage(ErrorCode);
                            GALVEFENReport.WriteFormat("with error: {0}: ", ErrorCode);
                            GALVEFENReport.Write(sMessage);
                            GALVEFENReport.Write("Check MSDN to see what could cause this error.");   
                            GALVEFENReport.Write("");   

                            // server account is locked out, so NetValidatePasswordPolicy fails, 
                            // even though password is correct. But trace flag 4614 would 
                            // allow such login
                            if(ErrorCode.Equals(AnalyseErrors.ServerAccountLockedOutErr, System.StringComparison.OrdinalIgnoreCase) &&
                                nav.GetAttribute("APIName", string.Empty).Equals("NetValidatePasswordPolicy", System.StringComparison.OrdinalIgnoreCase))
                            {
                                // The return after this advice stops the loop, so later matching
                                // rows for the session are not reported.
                                GALVEFENReport.Write("The API call might be failing because the SQL Server service account is locked out.");
                                GALVEFENReport.Write("Turn on a trace flag 4614, to allow the authentication to succeed.");
                                GALVEFENReport.Write("");   
                                return;
                            }
                        }

                    }
                }   
            }
 
        }

        /// <summary>
        /// Each column named below must exist in the table, or the indexer throws
        /// ArgumentException; an empty table returns a reporter this method wrote nothing to.
        /// </summary>
        public static Reporting SendMSReport(DataTable ResultTable, Reporting GALVEFENReport)
        {
            // Every row is written to a new reporter built from GALVEFENReport. The caller receives
            // that reporter and GALVEFENReport is not written to.
            Reporting DetailReporter = new Reporting(GALVEFENReport);
            foreach (DataRow ErrorReader in ResultTable.Rows)
            {
                // Columns are joined with single spaces in a fixed order: err_number, err_state,
                // err_message, DbId, sql_text, db_context, client_app_name, client_pid,
                // client_hostname, nt_username, session_nt_username, username, session_id,
                // RB_Error and Db_name. A DBNull value renders as an empty string, leaving two
                // adjacent spaces.
                string ErrorMessage = ErrorReader["err_number"].ToString() + " " +
                           ErrorReader["err_state"].ToString() + " " +
                           ErrorReader["err_message"].ToString() + " " +

                           ErrorReader["DbId"].ToString() + " " +
                           ErrorReader["sql_text"].ToString() + " " +
                           ErrorReader["db_context"].ToString() + " " +

                           ErrorReader["client_app_name"].ToString() + " " +
                           ErrorReader["client_pid"].ToString() + " " +
                           ErrorReader["client_hostname"].ToString() + " " +

                           ErrorReader["nt_username"].ToString() + " " +
                           ErrorReader["session_nt_username"].ToString() + " " +
                           ErrorReader["username"].ToString() + " " +
                           ErrorReader["session_id"].ToString() + " " +
                           ErrorReader["RB_Error"].ToString() + " " +
                           ErrorReader["Db_name"].ToString();

                DetailReporter.Write(ErrorMessage);
            }
            return DetailReporter;
        }
    }
}
