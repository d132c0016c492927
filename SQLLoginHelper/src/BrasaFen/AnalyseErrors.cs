/*
 * Turns rows describing failed SQL Server logins into text written to a ReportDetails.
 * FindErrorAndAnalyse finds the row's err_number and err_state in the ErrorCodesMethods table and
 * passes the row, the open connection and the report to the matching handler. GetUserName pulls a
 * quoted login name out of a row. CheckUserMapping queries the server and the target database to
 * judge whether that login may connect. CheckApiFailures parses the RB_Error XML and reports
 * failed Windows API calls for the row's session, getting system error text through FormatMessage.
 * SendMsReport instead copies every row, column by column, into a new report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace SQLLoginHelper.BrasaFen
{
    internal static class AnalyseErrors
    {
        public static int LastError = 0;
        public static int LastStatus = 0;

        /// <summary>
        /// Sentinel state. A table entry holding this value matches every err_state of its error
        /// number, so such errors need only one entry.
        /// </summary>
        private const int AnyState = 10000;

        /// <summary>
        /// Immutable triple of error number, state and the handler that reports on it. Each row of
        /// ErrorCodesMethods is one of these.
        /// </summary>
        private struct ErrorCodesFunc
        {
            private readonly int _error;
            private readonly int _status;
            private readonly AnalyseDelegate _analyseMethod;

            public ErrorCodesFunc(int error, int status, AnalyseDelegate analyseDelegate)
            {
                this._error = error;
                this._status = status;
                this._analyseMethod = analyseDelegate;
            }

            public int ErrorCode
            {
                get { return _error; }
            }

            public int StatusCode
            {
                get { return _status; }
            }

            public AnalyseDelegate AnalyseErrorMethod
            {
                get { return _analyseMethod; }
            }
        }

        /// <summary>
        /// Signature every handler in ErrorCodesMethods must have: the failed-login row, the open
        /// server connection and the report to write into.
        /// </summary>
        private delegate void AnalyseDelegate(DataRow errorReader, SqlConnection serverConnection, ReportDetails galvefenReport);

        /// <summary>
        /// Constants
        /// </summary>
        public const string SysAdminSid = "0x03";
        /// <summary>
        /// Compared without regard to case against the ErrorCode attribute text in
        /// CheckApiFailures, so "0x1f" matches but "1F" without the prefix does not.
        /// </summary>
        public const string ServerAccountLockedOutErr = "0x1F";
        /// <summary>
        /// XPath used by GetApiErrors. It selects only row elements that are direct children of a
        /// root element named root; rows nested deeper or under another root name are not returned.
        /// </summary>
        public const string ApiErrorsXPathQuery = "/root/row";
        /// <summary>
        /// SendMsReport joins the columns with this single space, so a column whose text itself
        /// contains spaces can't be told apart from its neighbours in the output.
        /// </summary>
        public const string MicrosoftReportDataSeparator = " ";
        /// <summary>
        /// Single quote. GetUserName returns names wrapped in it, and GetSqlStringLiteral both
        /// strips an outer pair and doubles any inner ones.
        /// </summary>
        public const char UserNameMarker = '\'';

        /// <summary>
        /// Constants used from native platform invokes
        /// </summary>
        public const int FormatMessageAllocateBuffer = 256;
        /// <summary>
        /// Flag bits for FormatMessage's dwFlags. GetErrorMessage ORs 256, 512 and 4096 into 4864:
        /// the system allocates the buffer, insert sequences are left as they are, and the system
        /// message table is searched.
        /// </summary>
        public const int FormatMessageIgnoreInserts = 512;
        public const int FormatMessageFromString = 1024;
        public const int FormatMessageFromHmodule = 2048;
        public const int FormatMessageFromSystem = 4096;
        public const int FormatMessageArgumentArray = 8192;
        public const int FormatMessageMaxWidthMask = 255;
        public const int HexNumber = 518;

        /// <summary>
        /// FindErrorAndAnalyse scans this table in order, and the first entry whose error matches
        /// and whose state equals the row's or is AnyState wins. Error 18456 has one entry per
        /// state from 1 to 58, and many states share a handler. A new 18456 state needs its own
        /// entry, or it falls through to the unknown-error output.
        /// </summary>
        private static readonly ErrorCodesFunc[] ErrorCodesMethods = {
                        new ErrorCodesFunc(18456, 1, Analyse.LoginFailedDefaultNoOutput),
                        new ErrorCodesFunc(18456, 2, Analyse.LoginFailedSecurityGetLogin1),
                        new ErrorCodesFunc(18456, 3, Analyse.LoginFailedSecurityUnprotectMem),
                        new ErrorCodesFunc(18456, 4, Analyse.LoginFailedSecurityUnprotectMem),
                        new ErrorCodesFunc(18456, 5, Analyse.LoginFailedSecurityGetLogin2),
                        new ErrorCodesFunc(18456, 6, Analyse.LoginFailedSecurityLoginType),
                        new ErrorCodesFunc(18456, 7, Analyse.LoginFailedSecurityLoginDisabled),
                        new ErrorCodesFunc(18456, 8, Analyse.LoginFailedSecurityPasswordNotMatch),
                        new ErrorCodesFunc(18456, 9, Analyse.LoginFailedSecurityBadPassword),
                        new ErrorCodesFunc(18456, 10, Analyse.LoginFailedSecurityBadResult),
                        new ErrorCodesFunc(18456, 11, Analyse.LoginFailedSecurityFastCheckServerAccess1),
                        new ErrorCodesFunc(18456, 12, Analyse.LoginFailedSecurityFastCheckServerAccess2),
                        new ErrorCodesFunc(18456, 13, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 14, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 15, Analyse.LoginFailedLoginSwitchDb),
                        new ErrorCodesFunc(18456, 16, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 17, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 18, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 19, Analyse.LoginFailedSecurityUnprotectMem),
                        new ErrorCodesFunc(18456, 20, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 21, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 22, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 23, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 24, Analyse.LoginFailedLoginSwitchDb),
                        new ErrorCodesFunc(18456, 25, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 26, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 27, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 28, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 29, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 30, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 31, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 32, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 33, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 34, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 35, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 36, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 37, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 38, Analyse.LoginFailedLoginSessionDbUseDbExplicit),
                        new ErrorCodesFunc(18456, 39, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 40, Analyse.LoginFailedLoginSessionDbUseDbImplicit),
                        new ErrorCodesFunc(18456, 41, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 42, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 43, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 44, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 45, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 46, Analyse.LoginFailedLoginSessionDbUseDbExplicit),
                        new ErrorCodesFunc(18456, 47, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 48, Analyse.LoginFailedLoginSessionDbUseDbImplicit),
                        new ErrorCodesFunc(18456, 49, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 50, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 51, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 52, Analyse.LoginFailedSecurityImpersonationOrToken),
                        new ErrorCodesFunc(18456, 53, Analyse.LoginFailedSecurityImpersonationOrToken),
                        new ErrorCodesFunc(18456, 54, Analyse.LoginFailedSecurityImpersonationOrToken),
                        new ErrorCodesFunc(18456, 55, Analyse.LoginFailedSecurityImpersonationOrToken),
                        new ErrorCodesFunc(18456, 56, Analyse.LoginFailedSecurityImpersonationOrToken),
                        new ErrorCodesFunc(18456, 57, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18456, 58, Analyse.LoginFailedWindowsAuthentificatinOnlyError),     
                        new ErrorCodesFunc(18451, AnyState, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18452, AnyState, Analyse.LoginFailedLoginInvalidConnect),
                        new ErrorCodesFunc(18458, AnyState, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18459, AnyState, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18460, AnyState, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18461, AnyState, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18462, AnyState, Analyse.LoginFailedLogonPasswordChangeFailed),
                        new ErrorCodesFunc(18463, AnyState, Analyse.LoginFailedLogonPasswordChangeFailed),
                        new ErrorCodesFunc(18464, AnyState, Analyse.LoginFailedLogonPasswordChangeFailed),
                        new ErrorCodesFunc(18465, AnyState, Analyse.LoginFailedLogonPasswordChangeFailed),
                        new ErrorCodesFunc(18466, AnyState, Analyse.LoginFailedLogonPasswordChangeFailed),
                        new ErrorCodesFunc(18467, AnyState, Analyse.LoginFailedLogonPasswordChangeFailed),
                        new ErrorCodesFunc(18468, AnyState, Analyse.LoginFailedLogonPasswordChangeFailed),
                        new ErrorCodesFunc(18470, AnyState, Analyse.LoginFailedLoginDisabled),
                        new ErrorCodesFunc(18471, AnyState, Analyse.LoginFailedDefault),
                        new ErrorCodesFunc(18486, AnyState, Analyse.LoginFailedLogonAccountLockedOut),
                        new ErrorCodesFunc(18487, AnyState, Analyse.LoginFailedLogonPasswordExpired),
                        new ErrorCodesFunc(18488, AnyState, Analyse.LoginFailedLogonMustChangePassword)
                    };

        /// <summary>
        /// WinApi Functions which may occur during Login
        /// process
        /// </summary>
        private static readonly string[] WinApis = new[] {
                                        "NetValidatePasswordPolicy",
                                        "NetUserModalsGet",
                                        "OpenProcess" ,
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
                                        "CryptGenRandom"
                                    };

        /// <summary>
        /// Platform invoke into kernel32 FormatMessage. GetErrorMessage reads the text from
        /// lpBuffer and ignores the int return value.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int FormatMessage(
            int dwFlags,
            IntPtr lpSource,
            int dwMessageId,
            int dwLanguageId,
            out StringBuilder lpBuffer,
            int nSize,
            IntPtr vaList);

        /// <summary>
        /// Example: err_number 18456 with err_state 38 runs LoginFailedLoginSessionDbUseDbExplicit,
        /// and 18470 with any state runs LoginFailedLoginDisabled. For 18456 with state 60 no entry
        /// matches, so UnknownError and the raw err_message are written with no separator line.
        /// </summary>
        public static void FindErrorAndAnalyse(DataRow errorReader, SqlConnection serverConnection, ReportDetails galvefenReport)
        {
            // These unboxing casts need Int32 values. DBNull or another numeric type throws
            // InvalidCastException, and nothing here catches it.
            int err = (int)errorReader["err_number"];
            int stat = (int)errorReader["err_state"];
            foreach (var methodStruct in ErrorCodesMethods)
            {
                if (methodStruct.ErrorCode == err)
                {
                    if ((methodStruct.StatusCode == stat) || (methodStruct.StatusCode == AnyState))
                    {
                        methodStruct.AnalyseErrorMethod(errorReader, serverConnection, galvefenReport);
                        // The separator is written only after a handled error, and the return
                        // stops any later entry from also running.
                        galvefenReport.Write(BrasaFenResources.SeparatingLine);
                        return;
                    }
                }
            }
            // Reached only when no table entry matches both the error and the state.
            galvefenReport.Write(BrasaFenResources.UnknownError);
            galvefenReport.Write(errorReader["err_message"].ToString());
        }

        /// <summary>
        /// Turns a hexadecimal Windows error code string into its system message text. For example,
        /// "0x1F" becomes "1F", which parses to 31 and is passed to FormatMessage. Null input,
        /// non-hex text and overflow all throw inside the try and yield UnknownError.
        /// </summary>
        public static string GetErrorMessage(string errorCode)
        {
            StringBuilder buffer;
            try
            {
                // Replace removes every "0x" in the string, not just a leading one.
                // NumberStyles.HexNumber rejects the prefix, so it has to be removed before
                // parsing.
                if (errorCode.Contains("0x"))
                    errorCode = errorCode.Replace("0x", string.Empty);
                // Up to eight hex digits parse, and values above 7FFFFFFF wrap to negative:
                // "80004005" becomes -2147467259. Nine or more significant digits throw
                // OverflowException.
                int num = int.Parse(errorCode, NumberStyles.HexNumber);
                // A language id of 0 lets the system pick the message language.
                FormatMessage(FormatMessageAllocateBuffer | FormatMessageIgnoreInserts | FormatMessageFromSystem, IntPtr.Zero, num, 0, out buffer, 0, IntPtr.Zero);
            }
            catch
            {
                return BrasaFenResources.UnknownError;
            }
            // A call that failed or produced no text still yields a readable message.
            if (buffer == null || buffer.Length == 0)
                return BrasaFenResources.UnknownError;
            return buffer.ToString();
        }

        /// <summary>
        /// Wraps the text in single quotes without escaping it: "bob" becomes "'bob'", and embedded
        /// quotes stay as they are.
        /// </summary>
        internal static string GetUserNameSurroundedByUserNameMarkers(string text)
        {
            return string.Format("{0}{1}{0}", UserNameMarker, text);
        }

        private static string GetEmptyUserName()
        {
            return GetUserNameSurroundedByUserNameMarkers(string.Empty);
        }

        /// <summary>
        /// Builds a quoted T-SQL string literal. One outer pair of quotes is stripped first so an
        /// already-wrapped name isn't wrapped twice, then inner quotes are doubled: "'O'Brien'" and
        /// "O'Brien" both become "'O''Brien'". Null stays null.
        /// </summary>
        private static string GetSqlStringLiteral(string userName)
        {
            if (userName == null)
            {
                return null;
            }

            var text = userName;
            // A lone "'" has length 1, so it is not stripped and becomes "''''".
            if (text.Length >= 2 && text[0] == UserNameMarker && text[text.Length - 1] == UserNameMarker)
            {
                text = text.Substring(1, text.Length - 2);
            }

            return GetUserNameSurroundedByUserNameMarkers(text.Replace("'", "''"));
        }

        /// <summary>
        /// Builds a bracketed T-SQL identifier. One outer bracket pair is stripped, then each "]"
        /// is doubled: "my]db" and "[my]db]" both become "[my]]db]". Null stays null.
        /// </summary>
        private static string GetSqlIdentifier(string name)
        {
            if (name == null)
            {
                return null;
            }

            var text = name;
            if (text.Length >= 2 && text[0] == '[' && text[text.Length - 1] == ']')
            {
                text = text.Substring(1, text.Length - 2);
            }

            return "[" + text.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Picks the login name in a fixed order: the username column, then session_nt_username,
        /// then the text between the first and last quote of err_message. The result is always
        /// wrapped in quotes, and "''" stands for no name found.
        /// </summary>
        public static string GetUserName(DataRow errorReader)
        {
            var message = errorReader["err_message"].ToString();
            var username = errorReader["username"].ToString();
            var sessionNtUsername = errorReader["session_nt_username"].ToString();

            // A DBNull column's ToString is empty, so null columns fall through to the next
            // source.
            if (!username.Equals(string.Empty))
            {
                return GetUserNameSurroundedByUserNameMarkers(username);
            }
            if (!sessionNtUsername.Equals(string.Empty))
            {
                return GetUserNameSurroundedByUserNameMarkers(sessionNtUsername);
            }

            // else try obtain username from message
            var firstOccurance = message.IndexOf(UserNameMarker);
            // Using the first and the last quote means several quoted parts form one span. For
            // "Login failed for user 'sa'. Reason: ..." the span is "'sa'".
            var lastOccurance = message.LastIndexOf(UserNameMarker);
            string obtainedUserName;

            // With no quote, or only one, nothing can be enclosed, so the empty name is used.
            if (firstOccurance < 0 || lastOccurance < 0 || lastOccurance <= firstOccurance)
            {
                obtainedUserName = GetEmptyUserName();
            }
            else
            {
                obtainedUserName = message.Substring(firstOccurance, lastOccurance - firstOccurance + 1);
            }

            // A span holding nothing between its quotes fails Length > 2 and ends in the same "''"
            // result.
            if (obtainedUserName[0].Equals(UserNameMarker))
            {
                if (obtainedUserName[obtainedUserName.Length - 1].Equals(UserNameMarker) && obtainedUserName.Length > 2)
                {
                    return obtainedUserName;
                }
            }

            return GetEmptyUserName();
        }

        /// <summary>
        /// Parses the RB_Error XML and returns an iterator over its /root/row elements. Any
        /// exception returns null, so callers must check for null before iterating.
        /// </summary>
        public static XPathNodeIterator GetApiErrors(string rbXml)
        {
            XPathNodeIterator nodeIter;
            try
            {
                // On .NET Framework, Encoding.Default is the system ANSI code page, so characters
                // outside it are replaced before parsing.
                Stream stream = new MemoryStream(Encoding.Default.GetBytes(rbXml));

                // Prohibiting DTDs makes a document with a DOCTYPE throw, and therefore return
                // null. With no resolver, no external resource is fetched.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                // XPathDocument reads the whole document at this point, so malformed or empty XML
                // throws here, inside the try.
                XPathDocument doc = new XPathDocument(XmlReader.Create(stream, settings));
                XPathNavigator nav = doc.CreateNavigator();
                nodeIter = nav.Select(ApiErrorsXPathQuery);
            }
            catch
            {
                return null;
            }
            return nodeIter;
        }

        /// <summary>
        /// Runs sqlCommandText and appends the first column of each row to loginTokens, as the raw
        /// value when sid is true or wrapped in quotes when it is false. Returns 0 on success and
        /// -1 on any exception.
        /// </summary>
        public static int GetLoginTokenMembership(SqlConnection serverConnection, LinkedList<string> loginTokens, string sqlCommandText, bool sid)
        {
            // if sid==true, add sid value..., else if sid==false add local name value
            SqlDataReader loginReader = null;
            try
            {
                var loginTokenCommand = new SqlCommand(sqlCommandText, serverConnection);
                loginReader = loginTokenCommand.ExecuteReader();
                while (loginReader.Read())
                {
                    var val = loginReader.GetValue(0).ToString();
                    // Sids are kept raw so CheckUserMapping can match them exactly against
                    // database principal sids.
                    loginTokens.AddLast(sid ? val : GetUserNameSurroundedByUserNameMarkers(val));
                }
            }
            catch
            {
                // Rows read before the failure stay in the list, so a -1 result can leave a
                // partial list.
                return -1;
            }
            finally
            {
                // Runs on success and on failure, closing the reader whenever it was opened.
                if (loginReader != null)
                {
                    loginReader.Close();
                }
            }
            return 0;
        }

        /// <summary>
        /// Case-insensitive membership test against WinApis. Null or empty names are false.
        /// </summary>
        public static bool IsWinApi(string functionName)
        {
            if (!string.IsNullOrEmpty(functionName))
            {
                foreach (var winApiName in WinApis)
                {
                    if (winApiName.Equals(functionName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Writes one line per row into a new ReportDetails built from galvefenReport. Every listed
        /// column must exist, or the indexer throws. DBNull renders as empty text, which leaves two
        /// adjacent separators.
        /// </summary>
        public static ReportDetails SendMsReport(DataTable resultTable, ReportDetails galvefenReport)
        {
            // The rows are written only to this new report, which the method returns;
            // galvefenReport only seeds its construction.
            var resultReport = new ReportDetails(galvefenReport);

            foreach (DataRow row in resultTable.Rows)
            {
                var resultLine = new[] {
                    row["err_number"].ToString(),
                    row["err_state"].ToString(),
                    row["err_message"].ToString(),
                    row["DbId"].ToString(),
                    row["sql_text"].ToString(),
                    row["db_context"].ToString(),
                    row["client_app_name"].ToString(),
                    row["client_pid"].ToString(),
                    row["client_hostname"].ToString(),
                    row["nt_username"].ToString(),
                    row["session_nt_username"].ToString(),
                    row["username"].ToString(),
                    row["session_id"].ToString(),
                    row["RB_Error"].ToString(),
                    row["Db_name"].ToString()
                };
                var lineOfResult = string.Join(MicrosoftReportDataSeparator, resultLine);
                resultReport.Write(lineOfResult);
            }

            return resultReport;
        }

        /// <summary>
        /// Writes why the login may fail to connect to databaseName, and writes nothing when
        /// sysadmin membership or a grant is found. A sysadmin is recognised by the role sid 0x03
        /// in the token list. Otherwise CONNECT permission rows are checked for the login's own
        /// sids, public and guest.
        /// </summary>
        public static void CheckUserMapping(SqlConnection serverConnection, ReportDetails galvefenReport, string userNameProvided, string databaseName)
        {
            /* sysadmin members are allowed to log in (always are...) */
            var loginTokens = new LinkedList<string>();
            // The batch expands Windows logins, those containing a backslash, through xp_logininfo
            // 'all' to find their group permission paths. It then takes the union of server role
            // memberships (yielding the role's sid), those groups' principals and the principals
            // themselves, keeping rows for the user or public. CONVERT style 1 returns each sid as
            // "0x" followed by hex digits.
            var getTokenCommandStr = string.Format(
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
    where t.name = {0} or t.name = 'public'", GetSqlStringLiteral(userNameProvided));
            // After a failure the list may be empty or partial, so no mapping can be judged.
            if (GetLoginTokenMembership(serverConnection, loginTokens, getTokenCommandStr, true) != 0)
            {
                // Nothing is written to the report in this case.
                return;
            }

            SqlDataReader dbReadRecord = null;
            // LinkedList.Find compares strings exactly, so the sysadmin sid has to come back from
            // the server as exactly "0x03".
            if (loginTokens.Find(SysAdminSid) == null)
            {
                // The batch runs USE on the target database, lists every database principal with
                // any CONNECT ('CO') permission row, then runs USE master to put the connection
                // back. Errors from ExecuteReader are not caught here.
                var useDbCommand = new SqlCommand(string.Format(
                    @"use {0}
    select convert(nvarchar(255),dp.sid,1), dp.name, dp.principal_id, user_name(dperms.grantor_principal_id), dperms.state from sys.database_principals dp left join 
    (select * from sys.database_permissions dperms1 where dperms1.type = 'CO') dperms on dp.principal_id = dperms.grantee_principal_id
    use master", GetSqlIdentifier(databaseName)), serverConnection);
                dbReadRecord = useDbCommand.ExecuteReader();

                // "R" means no grant or deny has been seen for guest yet. Only "G" keeps the
                // not-mapped messages from being written.
                string methodOfAccess = "R";
                bool madeDecision = false;
                while (dbReadRecord.Read())
                {
                    // The rows considered are the login's own sids, from the token list, plus the
                    // public and guest principals by name.
                    if (loginTokens.Find(dbReadRecord.GetValue(0).ToString()) != null ||
                        dbReadRecord.GetValue(1).ToString().Equals("public") ||
                        dbReadRecord.GetValue(1).ToString().Equals("guest"))
                    {
                        // State "D" is a deny. Rows with a null sid are ignored for both deny and
                        // grant.
                        if ((!dbReadRecord.IsDBNull(0)) && dbReadRecord.GetValue(4).ToString().Equals("D"))
                        {
                            if (dbReadRecord.GetValue(1).ToString().Equals("guest"))
                            // its public or guest, make a decision after it has been explorded
                            {
                                // The guest result is only recorded, and the decision waits until
                                // all rows have been read.
                                methodOfAccess = "D";
                            }
                            else
                            {
                                // A deny on the login's own principal, or on public, is reported
                                // together with the grantor's name.
                                galvefenReport.WriteFormat(BrasaFenResources.ConnectPermissionDenied, dbReadRecord.GetValue(1).ToString());
                                galvefenReport.WriteFormat(BrasaFenResources.DeniedBy, dbReadRecord.GetValue(3).ToString());
                                madeDecision = true;
                            }
                        }
                        if ((!dbReadRecord.IsDBNull(0)) && dbReadRecord.GetValue(4).ToString().Equals("G"))
                        {
                            if (dbReadRecord.GetValue(1).ToString().Equals("guest"))
                            {
                                methodOfAccess = "G";
                            }
                            else
                            {
                                // A grant to the login's principal, or to public, settles the
                                // question with no output.
                                madeDecision = true;
                            }
                        }
                    }
                }


                // Example: with no mapped principal and guest without a grant, both messages are
                // written. If guest holds a grant, nothing is written.
                if (!madeDecision && (methodOfAccess != "G"))
                {
                    galvefenReport.WriteFormat(BrasaFenResources.LoginNotMapped, userNameProvided);
                    galvefenReport.WriteFormat(BrasaFenResources.GuestDoesNotHavePermissionsToConnect, userNameProvided);
                }
                dbReadRecord.Close();
            }
        }

        /// <summary>
        /// Reports failed API calls listed in RB_Error. A row is reported when its SPID equals
        /// session_id and its API is in WinApis. If the XML is unreadable, nothing is written.
        /// </summary>
        public static void CheckApiFailures(DataRow errorReader, ReportDetails galvefenReport, bool fSqlAuth)
        {
            // Unreadable XML returns null from GetApiErrors, and the loop is skipped.
            var xmlApiErrors = GetApiErrors(errorReader["RB_Error"].ToString());
            if (xmlApiErrors != null)
            {
                foreach (XPathNavigator apiError in xmlApiErrors)
                {
                    // GetAttribute returns an empty string for a missing attribute, so a row
                    // without SPID matches only an empty session_id. Under SQL authentication,
                    // ImpersonateSecurityContext failures are skipped.
                    if ((apiError.GetAttribute("SPID", string.Empty).Equals(errorReader["session_id"].ToString()))
                        && IsWinApi(apiError.GetAttribute("APIName", string.Empty)))
                    {
                        // workaround. Impersonation is done by SQL Server API
                        if (!(fSqlAuth && apiError.GetAttribute("APIName", string.Empty).Equals("ImpersonateSecurityContext",
                                System.StringComparison.OrdinalIgnoreCase)))
                        {
                            var errorCode = apiError.GetAttribute("ErrorCode", string.Empty);
                            galvefenReport.WriteFormat(BrasaFenResources.WinApiFailed, apiError.GetAttribute("APIName", string.Empty));
                            // The raw ErrorCode text is written as it is, followed by its system
                            // message, or UnknownError if it doesn't parse.
                            var apiCallErrorMsg = GetErrorMessage(errorCode);
                            galvefenReport.WriteFormat(BrasaFenResources.WithError, errorCode);
                            galvefenReport.Write(apiCallErrorMsg);
                            galvefenReport.Write(BrasaFenResources.CheckMSDNToSeeWhatCouldCauseThisError);

                            // Both the error code and the API must match for the service account
                            // lock-out advice.
                            if ((errorCode.Equals(ServerAccountLockedOutErr, System.StringComparison.OrdinalIgnoreCase)) &&
                                (apiError.GetAttribute("APIName", string.Empty).Equals("NetValidatePasswordPolicy", System.StringComparison.OrdinalIgnoreCase)))
                            // 0x1F (server account probably locked out)
                            {
                                galvefenReport.Write(BrasaFenResources.ServiceAccountLockedOut);
                                galvefenReport.Write(BrasaFenResources.TurnOnTraceFlag4614ToAllowAuthentificationSucceeed);
                                // Returning here stops the loop, so API rows after this one are
                                // not reported.
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
