/*
 * Reports exceptions on the console and appends them to log files. Handle sends DbException
 * messages to the SQL log and other exceptions, with their full ToString text, to the application
 * log. All handling runs through HandleSafely, so a failure while handling is only reported and
 * never thrown to the caller. File writes are serialized by one lock. When even the console fails,
 * NotifyUserAboutError tries a dialog and then ends the process.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;

namespace SQLLoginHelper.Utils
{
    public static class Logging
    {
        public const string SqlExceptionsLogFileName = "SQLErrorLog.log";
        public const string ProgramExceptionsLogFileName = "Log.log";
        public const string LogEntrySeparator = "-------------------";
        public const string SqlExceptionMessagePrefix = "[SqlException]";
        public const string ErrorInTheApplication = "[Error in the Application]";

        private static readonly object _syncRoot = new object();

        public static void Handle(Exception error)
        {
            HandleSafely(ex =>
                             {
                                 // SqlException derives from DbException, so SQL errors take this
                                 // branch, which logs only the message and no stack trace.
                                 if (ex is DbException)
                                 {   
                                     ProcessDbExceptionMessage(ex.Message);
                                 }
                                 else
                                 {
                                     AppConsole.WriteError(string.Format("{0}: {1}", ErrorInTheApplication, ex.Message));
                                     WriteApplicationException(ex.ToString());
                                 }
                             }, error);
        }

        private static void ProcessDbExceptionMessage(string message)
        {
            // An exception with an empty message leaves no trace on the console or in the file.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            AppConsole.WriteError(string.Format("{0}: {1}", SqlExceptionMessagePrefix, message));
            WriteDbException(message);
        }

        /// <summary>
        /// A null error is ignored. An exception thrown by the handler is reported instead of
        /// propagated.
        /// </summary>
        private static void HandleSafely<T>(Action<T> handleMethod, T error)
            where T : class
        {
            if (error == null)
            {
                return;
            }

            try
            {
                handleMethod(error);
            }
            catch (Exception ex)
            {
                NotifyUserAboutError(string.Format("The following error occured during handling exception:\n{0}", ex.Message));
            }
        }

        /// <summary>
        /// RuntimeWrappedException wraps objects thrown that do not derive from Exception. It is
        /// unwrapped recursively, so a wrapped thrown string yields the string itself through
        /// ToString. A null error gives an empty string.
        /// </summary>
        public static string GetExceptionMessage(object error)
        {
            string exceptionMessage = string.Empty;
            if (error != null)
            {
                if (error is RuntimeWrappedException)
                {
                    exceptionMessage = GetExceptionMessage(((RuntimeWrappedException)error).WrappedException);
                }
                else if (error is Exception)
                {
                    exceptionMessage = ((Exception)error).Message;
                }
                else
                {
                    exceptionMessage = error.ToString();
                }
            }

            return exceptionMessage;
        }

        private static void WriteEntry(string file, string message)
        {
            try
            {
                // The lock serializes writers within this process only.
                lock (_syncRoot)
                {
                    DateTime logDate = DateTime.Now;
                    // Appends to the file, creating it if missing. The bare file name resolves
                    // against the process's current directory.
                    using (StreamWriter writer = new StreamWriter(file, true))
                    {
                        writer.WriteLine(LogEntrySeparator);
                        writer.WriteLine(string.Format("Date: {0}", logDate.ToString()));
                        writer.WriteLine(message);
                        writer.WriteLine(LogEntrySeparator);
                    }
                }
            }
            catch (Exception ex)
            {
                NotifyUserAboutError(string.Format(@"Can't log message to file ""{0}"", because ""{1}"".", file, ex.Message));
            }
        }


        private static void NotifyUserAboutError(string message)
        {
            // Last resort. If even the console fails, a dialog is tried, and the process exits
            // with code 1 whatever happens.
            try
            {
                AppConsole.WriteError(message);
            }
            catch (Exception fatalException)
            {
                try
                {
                    try
                    {
                        UIHelper.ShowErrorDialog(fatalException);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Placed in finally, so the exit happens even when the dialog throws.
                    Environment.Exit(1);
                }
            }
        }

        private static void WriteDbException(string error)
        {
            WriteEntry(SqlExceptionsLogFileName, error);
        }

        private static void WriteApplicationException(string error)
        {
            WriteEntry(ProgramExceptionsLogFileName, error);
        }
    }
}
