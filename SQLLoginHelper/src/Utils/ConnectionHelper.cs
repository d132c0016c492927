using System.Data;
using System.Data.SqlClient;

namespace SQLLoginHelper.Utils
{
    /// <summary>
    /// Provides you with a support related to opening/closing <see cref="SqlConnection"/>
    /// </summary>
    public static class ConnectionHelper
    {
        /// <summary>
        /// Tries to open a specified connection
        /// </summary>
        /// <param name="connection">An instance of connection to open</param>
        /// <returns>TRUE if operation succeed</returns>
        public static bool OpenConnection(SqlConnection connection)
        {
            // Defaults: an error dialog is shown and the error is swallowed, so the caller only
            // sees false.
            return OpenConnection(connection, true, false);
        }

        /// <summary>
        /// Tries to open a specified connection
        /// </summary>
        /// <param name="connection">An instance of connection to open</param>
        /// <param name="showDialogOnError">TRUE to display a dialog when the exception occur; otherwise this function doesn't display anything and just return a flag</param>
        /// <param name="throwException">TRUE if an exception should not be catched and processed</param>
        /// <returns>TRUE if operation succeed</returns>
        public static bool OpenConnection(SqlConnection connection, bool showDialogOnError, bool throwException)
        {
            Verification.CheckArgumentForNull(connection, "connection");

            // Stays false on any failed open unless the exception is rethrown.
            bool connectionWasEstablished = false;

            try
            {
                AppConsole.WriteLine(string.Format(Resources.TryingToOpenConnectionToTheServer, connection.DataSource));
                // Only SqlException is caught below; other exceptions from Open, such as
                // InvalidOperationException on a connection that is already open, pass to the
                // caller with no dialog or close.
                connection.Open();
                AppConsole.WriteLine(string.Format(Resources.ConnectionToServerWasEstablished, connection.DataSource));
                connectionWasEstablished = true;
            }
            catch (SqlException error)
            {
                Logging.Handle(error);
                // Always true here, since null was rejected on entry.
                if (connection != null)
                {
                    try
                    {
                        // try to close possibly broken connection
                        connection.Close();
                    }
                    catch (System.Exception base_error)
                    {
                        Logging.Handle(base_error);
                    }
                }
                // The dialog is shown before any rethrow, so with both flags true the user sees it
                // and the caller still gets the exception.
                if (showDialogOnError)
                    UIHelper.ShowConnectionErrorDialog(error);
                if (throwException)
                    throw;
            }
            return connectionWasEstablished;
        }

        /// <summary>
        /// Closes a specified connection if its state allows it
        /// </summary>
        /// <param name="connectionToClose">Connection to close</param>
        /// <returns>TRUE if operation succeed and FALSE otherwise</returns>
        public static bool CloseConnection(SqlConnection connectionToClose)
        {
            // Null gives false; the two-argument overload handles null the same way, so this check
            // only makes it explicit.
            return connectionToClose == null ? false : CloseConnection(connectionToClose, false);
        }

        /// <summary>
        /// Closes a specified connection if its state allows it
        /// </summary>
        /// <param name="connectionToClose">Connection to close</param>
        /// <param name="showDialog">TURE to show an exception dialog if error occured</param>
        /// <returns>TRUE if operation succeed and FALSE otherwise</returns>
        public static bool CloseConnection(SqlConnection connectionToClose, bool showDialog)
        {
            bool connectionWasClosed = false;

            // check whether connection is valid
            if (connectionToClose != null)
            {
                // An already closed connection gives false, not true, so false does not always
                // mean an error.
                if (connectionToClose.State != ConnectionState.Closed)
                {
                    try
                    {
                        AppConsole.WriteLine(string.Format(Resources.TryingToCloseConnectionToTheServer, connectionToClose.DataSource));

                        connectionToClose.Close();
                        // Set before the second console line, so a failure writing that line does
                        // not turn a completed close into false.
                        connectionWasClosed = true;

                        AppConsole.WriteLine(Resources.ConnectionClosed);
                    }
                    catch (SqlException error)
                    {
                        Logging.Handle(error);
                        // show error dialog
                        if (showDialog)
                            UIHelper.ShowConnectionErrorDialog(error);
                    }
                }
            }

            return connectionWasClosed;
        }

        /// <summary>
        /// Checks whether connection is in the specified state
        /// </summary>
        /// <param name="Connection">connection to check</param>
        /// <param name="State">State to compare</param>
        /// <returns></returns>
        public static bool CheckWhetherConnectionInSpecifiedState(SqlConnection Connection, ConnectionState State)
        {
            // A null connection is never in any state, so it gives false even for Closed.
            return Connection != null ? Connection.State == State : false;
        }

        /// <summary>
        /// Returns name of server that specified connection connects to
        /// </summary>
        /// <param name="connection">Connect to process</param>
        /// <returns>Name of server</returns>
        public static string GetServerName(SqlConnection connection)
        {
            // This is the data source of the connection string as set, not a name asked from the
            // server.
            Verification.CheckArgumentForNull(connection, "connection");

            return connection.DataSource;
        }
    }
}
