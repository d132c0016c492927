/*
 * Carries four settable values for event session work: an event file folder, an integer entry id,
 * a file name and a SQL Server connection. The class stores them without checking or acting on
 * them.
 */
using System.Data.SqlClient;

namespace SQLLoginHelper.BrasaFen
{
    /// <summary>
    /// Holds params for working with event sessions
    /// </summary>
    public class XEventSessionParams
    {
        #region Fields

        private string _eventFileFolder;
        /// <summary>
        /// Stays 0 until a caller sets LastRbEntryId.
        /// </summary>
        private int _lastRbEntryId = 0;
        private string _xFileName;

        /// <summary>
        /// Null until assigned; this class never opens or closes the connection.
        /// </summary>
        private SqlConnection _serverConnection = null;

        #endregion
        #region Properties

        public string EventFileFolder
        {
            get { return _eventFileFolder; }
            set { _eventFileFolder = value; }
        }

        public int LastRbEntryId
        {
            get { return _lastRbEntryId; }
            set { _lastRbEntryId = value; }
        }

        public string XFileName
        {
            get { return _xFileName; }
            set { _xFileName = value; }
        }

        public SqlConnection ServerConnection
        {
            get { return _serverConnection; }
            set { _serverConnection = value; }
        }

        #endregion
    }
}
