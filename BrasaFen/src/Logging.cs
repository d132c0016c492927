using System;
using System.IO;
using System.Text;

namespace BrasaFen
{
    /// <summary>
    /// Writes error messages to GALVEFENErrorLog.txt in the current working directory, each entry headed
    /// by the local time.
    /// </summary>
    internal static class Logging
    {
        private static StringBuilder Content;
        private static DateTime CurrentTime;

        // This function is used to log the exception messages in GALVEFENErrorLog.txt file.
        public static void LogTheError(string Error)
        {
            // write the exception message to the error log file.
            CurrentTime = DateTime.Now;
            Content = new StringBuilder(string.Format("\r\n{0} Authentication troubleshooter Error logging. \r\n", CurrentTime.ToString()));
            Content.AppendLine(Error);
            string fileName = "GALVEFENErrorLog.txt";
            try
            {
                // AppendAllText also creates a missing file, so both branches give the same
                // result.
                if (!File.Exists(fileName))
                {
                    File.WriteAllText(fileName, Content.ToString());
                }
                else
                {
                    File.AppendAllText(fileName, Content.ToString());
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Cannot write to error log.");
            }
        }
    }
}
