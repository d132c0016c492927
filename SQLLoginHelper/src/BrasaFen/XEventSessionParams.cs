using System.Data.SqlClient;

namespace SQLLoginHelper.BrasaFen
{
    /// <summary>
    /// Holds params for working with event sessions
    /// </summary>
    public class XEventSessionParams
    {
        #region Fields

        private string _exePath;
        /// <summary>
        /// Starts at 0 until a caller sets it.
        /// </summary>
        private int _lastTmpStmp = 0;
        private string _xFileName;

        /// <summary>
        /// Stores the caller's connection; this class neither opens nor closes it.
        /// </summary>
        private SqlConnection _serverConnection = null;

        #endregion
        #region Properties

        public string ExePath
        {
            get { return _exePath; }
            set { _exePath = value; }
        }

        public int LastTmpStamp
        {
            get { return _lastTmpStmp; }
            set { _lastTmpStmp = value; }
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
