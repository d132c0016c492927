using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

using SSAT.Utils;

namespace SSAT.ConnectionStringsManagement
{
    /// <summary>
    /// Provides access for connection strings storage.
    /// </summary>
    internal sealed class ConnectionStringsStorage : IEnumerable<KeyValuePair<string, string>>
    {
        private IDictionary<string,string> _connectionStrings = new Dictionary<string, string>();
        private readonly IConnectionStringsSaver _saver;

        /// <summary>
        /// Returns number of saved connections.
        /// </summary>
        /// <value>Number of saved connections.</value>
        public int Count
        {
            get { return _connectionStrings.Count; }
        }

        /// <summary>
        /// Returns connection string for specified data source.
        /// </summary>
        /// <value>Connection string for specified data source.</value>
        /// <param name="dataSource">Targeted data source</param>
        public string this[string dataSource]
        {
            // Throws KeyNotFoundException for an unknown data source; call Contains first.
            get { return _connectionStrings[dataSource]; }
        } 

        /// <summary>
        /// Creates a new instance of connection with specified saver.
        /// </summary>
        /// <param name="saver">Saver for connections</param>
        public ConnectionStringsStorage(IConnectionStringsSaver saver)
        {
            Verification.CheckArgumentForNull(saver, "saver");

            this._saver = saver;
        }

        /// <summary>
        /// Creates a new instance of connection with default saver.
        /// </summary>
        /// <remarks>Default saver is <see cref="SSAT.ConnectionStringsManagement.IsolatedStorageStringsSaver"/>.</remarks>
        public ConnectionStringsStorage() : this(new IsolatedStorageStringsSaver())
        {
        }

        /// <summary>
        /// Saves specified connection string.
        /// </summary>
        /// <param name="connectionString">Connection string to save</param>
        public void Save(string connectionString)
        {
            Verification.CheckStringForNullOrEmpty(connectionString, "connectionString");

            var builder = new SqlConnectionStringBuilder(connectionString);
            Save(builder);
        }

        /// <summary>
        /// Saves specified connection string.
        /// </summary>
        /// <param name="builder">Connection string builder</param>
        public void Save(SqlConnectionStringBuilder builder)
        {
            // Entries are keyed by data source, so a string without one has nothing to key on and
            // is dropped silently rather than rejected.
            if (String.IsNullOrEmpty(builder.DataSource))
                return;

            var connectionStringToSave= PrepareConnectionStringToSave(builder);

            // The saver is written before the in-memory dictionary, so if persisting throws, the
            // cache does not claim an entry that was never stored.
            _saver.Save(builder.DataSource, connectionStringToSave);

            // Saving the same data source again replaces the earlier entry; there is never more
            // than one per server.
            _connectionStrings[builder.DataSource] = connectionStringToSave;
        }

        /// <summary>
        /// Strips the password and then refuses a result that is empty, so an input holding only
        /// credentials is rejected rather than stored as a blank entry.
        /// </summary>
        private static string PrepareConnectionStringToSave(SqlConnectionStringBuilder builder)
        {
            Verification.CheckArgumentForNull(builder, "builder");

            var result = GetConnectionStringWithoutPassword(builder);

            Verification.CheckStringForNullOrEmpty(result, "builder", Resources.ConnectionStringMustContainOtherInformationBesidesUIDandPWD);

            return result;
        }

        /// <summary>
        /// Loads connection strings.
        /// </summary>
        public void Load()
        {
            // Replaces the whole cache with what the saver returns; any entries held only in
            // memory are discarded.
            _connectionStrings = _saver.Load();
        }

        /// <summary>
        /// A copy of the builder is made so the caller's builder keeps its password for the live
        /// connection. For example "Data Source=srv;User ID=sa;Password=x" is stored without its
        /// password value.
        /// </summary>
        private static string GetConnectionStringWithoutPassword(SqlConnectionStringBuilder builder)
        {
            var noPasswordConnectionStringBuilder = new SqlConnectionStringBuilder(builder.ConnectionString)
            {
                Password = String.Empty
            };

            return noPasswordConnectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// Removes all stored connections.
        /// </summary>
        public void Clear()
        {
            // Only the in-memory cache is cleared; the saver is not called, so entries return on
            // the next Load.
            _connectionStrings.Clear();
        }

        /// <summary>
        /// Tells either connection with specified data source key is stored.
        /// </summary>
        /// <param name="dataSource">Specified data source key</param>
        /// <returns><c>true</c> if connection is found; otherwise <c>false</c>.</returns>
        public bool Contains(string dataSource)
        {
            return _connectionStrings.ContainsKey(dataSource);
        }

        IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator()
        {
            return _connectionStrings.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, string>>) this).GetEnumerator();
        }
    }
}
