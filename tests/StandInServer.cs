using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts the stand-in SQL Server (stubs/SqlServer, copied beside the tests) on a free port of
    /// 127.0.0.1 for the tests of one class, and makes failed logins at it as a second client.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        public readonly int Port;
        private readonly Process _process;

        public StandInServer()
        {
            // Windows Forms starts before any process of the tests does: on Mono its start now and
            // then fails or hangs when a child process ends meanwhile.
            Window.Start();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            _process = Process.Start(new ProcessStartInfo("mono",
                string.Format("\"{0}\" 0 \"{1}\"", Path.Combine(folder, "SqlServerStandIn.exe"), Path.Combine(folder, "catalog.xml")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
            {
            }
            if (line == null)
                throw new InvalidOperationException("The stand-in SQL Server did not start.");
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
            _process.StandardOutput.ReadToEndAsync();
        }

        public string ConnectionString(string login = "sa", string password = "StandIn#1", string database = null)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = "127.0.0.1," + Port,
                UserID = login,
                Password = password,
                ConnectTimeout = 10,
                ConnectRetryCount = 0,
                Pooling = false
            };
            if (database != null)
                builder.InitialCatalog = database;
            return builder.ConnectionString;
        }

        /// <summary>Logs in as a second client and returns the error number of the refusal (0 when it succeeded).</summary>
        public int FailLogin(string login, string password, string database = null)
        {
            try
            {
                using (var connection = new SqlConnection(ConnectionString(login, password, database)))
                    connection.Open();
                return 0;
            }
            catch (SqlException ex)
            {
                return ex.Number;
            }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }
}
