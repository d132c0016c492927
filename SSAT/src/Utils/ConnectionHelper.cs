/*
 * Opens and closes SqlConnection instances, writing progress messages to the application console
 * and logging any SqlException. Opening shows an error dialog by default and rethrows only when
 * asked; closing shows no dialog by default. The boolean results tell callers whether the open or
 * close call actually completed, so they can branch on success instead of catching exceptions.
 */
using System.Data;
using System.Data.SqlClient;
using SSAT.Utils;

namespace SSAT.Utils {
    public static class ConnectionHelper {
        public static bool OpenConnection(SqlConnection connection) {
            return OpenConnection(connection, true, false);
        }

        public static bool OpenConnection(SqlConnection connection, bool showDialogOnError, bool throwException) {
            Verification.CheckArgumentForNull(connection, "connection");
            bool result = false;
            try {
                AppConsole.WriteLine(string.Format(Resources.TryingToOpenConnectionToTheServer, connection.DataSource));
                connection.Open();
                AppConsole.WriteLine(string.Format(Resources.ConnectionToServerWasEstablished, connection.DataSource));
                result = true;
            }
            catch (SqlException sqlExc) {
                Logging.Handle(sqlExc);
                if (connection != null) {
                    try {
                        connection.Close();
                    }
                    catch (System.Exception ex) {
                        Logging.Handle(ex);
                    }
                }
                if (showDialogOnError) {
                    UIHelper.ShowConnectionErrorDialog(sqlExc);
                }
                if (throwException) {
                    // A bare throw keeps the original stack trace; without it the method returns
                    // false.
                    throw;
                }
            }

            return result;
        }

        public static bool CloseConnection(SqlConnection connectionToClose) {
            // A null connection yields false without calling the two-argument overload.
            return connectionToClose != null && CloseConnection(connectionToClose, false);
        }

        public static bool CloseConnection(SqlConnection connectionToClose, bool showDialog) {
            bool result = false;
            if (connectionToClose != null) {
                // A connection that is already closed is skipped and reports false, so closing
                // twice returns true and then false; only SqlException is caught here.
                if (connectionToClose.State != ConnectionState.Closed) {
                    try {
                        AppConsole.WriteLine(string.Format(Resources.TryingToCloseConnectionToTheServer, connectionToClose.DataSource));
                        connectionToClose.Close();
                        result = true;
                        AppConsole.WriteLine(Resources.ConnectionClosed);
                    }
                    catch (SqlException sqlExc) {
                        Logging.Handle(sqlExc);
                        if (showDialog) {
                            UIHelper.ShowConnectionErrorDialog(sqlExc);
                        }
                    }
                }
            }

            return result;
        }

        public static bool CheckWhetherConnectionInSpecifiedState(SqlConnection Connection, ConnectionState State) {
            // A null connection counts as being in no state, so it returns false even for
            // ConnectionState.Closed.
            return Connection != null && Connection.State == State;
        }

        public static string GetServerName(SqlConnection connection) {
            Verification.CheckArgumentForNull(connection, "connection");
            return connection.DataSource;
        }
    }
}
