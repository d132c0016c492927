/*
 * Holds the settings for an extended-event session: a folder and a file name for event files, an
 * integer entry id, and a SQL Server connection. Each value is a plain read/write property over a
 * private field, with no validation or defaults beyond the field initial values (null or zero).
 */
using System;
using System.Data.SqlClient;

namespace SSAT.BrasaFen
{
    public class XEventSessionParams
    {
        private string _eventFileFolder;
        private Int32 _lastRbEntryId;
        private string _xFileName;
        private SqlConnection _serverConnection;

        public string EventFileFolder
        {
            get { return _eventFileFolder; }
            set { _eventFileFolder = value; }
        }

        public Int32 LastRbEntryId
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
    }

}
