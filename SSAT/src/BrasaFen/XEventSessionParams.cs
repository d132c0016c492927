using System;
using System.Data.SqlClient;

namespace SSAT.BrasaFen
{
    /// <summary>
    /// Settings for one extended-event session: the executable path, the last timestamp, the event
    /// file name and the server connection.
    /// </summary>
    public class XEventSessionParams
    {
        private string _exePath;
        /// <summary>
        /// Raw Int32 value; nothing in this class restricts its range or format.
        /// </summary>
        private Int32 _lastTmpStmp;
        private string _xFileName;
        private SqlConnection _serverConnection;

        public string ExePath
        {
            get { return _exePath; }
            set { _exePath = value; }
        }

        public Int32 LastTmpStamp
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
    }

}
