using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.ConnectionStringsManagement
{
    /// <summary>
    /// Represents storage for connection strings.
    /// </summary>
    /// <remarks>Before you use this class for the first time you need to use <see cref="ConnectionStringsStorage.Load"/> method 
    /// to load information about connection strings from the protected storage.</remarks>
    internal sealed class ConnectionStringsStorage : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly IConnectionStringsSaver _saver;
        private IDictionary<string, string> _connectionStrings = new Dictionary<string, string>();

        /// <summary>
        /// Initializes new instance of the class.
        /// </summary>
        public ConnectionStringsStorage(IConnectionStringsSaver saver)
        {
            Verification.CheckArgumentForNull(saver, "saver");
            _saver = saver;
        }

        /// <summary>
        /// Defaults to isolated storage, so settings are kept separately for each user.
        /// </summary>
        public ConnectionStringsStorage() : this(new IsolatedStorageStringsSaver())
        {
        }

        /// <summary>
        /// Gets count of the inner collection.
        /// </summary>
        public int Count
        {
            get
            {
                return _connectionStrings.Count;
            }
        }
        
        /// <summary>
        /// Gets connection string by data source.
        /// </summary>
        /// <param name="dataSource">Data source that represents address of the server.</param>
        public string this[string dataSource]
        {
            // Throws KeyNotFoundException for an unknown data source; callers should check
            // Contains first.
            get { return _connectionStrings[dataSource]; }
        }

        /// <summary>
        /// Adds connection string to the storage.
        /// </summary>
        /// <param name="connectionString">Connection string to be saved.</param>
        public void Save(string connectionString)
        {
            // A malformed string makes the builder throw before any storage is touched.
            Verification.CheckStringForNullOrEmpty(connectionString, "connectionString");
            var builder = new SqlConnectionStringBuilder(connectionString);
            Save(builder);
        }

        /// <summary>
        /// Adds connection string to the storage.
        /// </summary>
        /// <param name="builder">Builder representing connection string to be saved.</param>
        public void Save(SqlConnectionStringBuilder builder)
        {
            // A builder with no data source is ignored silently, because the data source is the
            // dictionary key and could not be stored.
            if (string.IsNullOrEmpty(builder.DataSource)) return;
            
            // Fails with an exception when nothing but the password remains, so the saver and the
            // cache are both left untouched.
            string connectionString = PrepareConnectionStringToSave(builder);

            // The persistent store is written first, so if the saver throws, the cache never holds
            // an entry that was not saved.
            _saver.Save(builder.DataSource, connectionString);

            // Indexer assignment overwrites an existing entry for the same data source instead of
            // throwing on a duplicate key.
            _connectionStrings[builder.DataSource] = connectionString;
        }

        private static string PrepareConnectionStringToSave(SqlConnectionStringBuilder builder)
        {
            Verification.CheckArgumentForNull(builder, "builder");

            string connectionStringWithoutPassword = GetConnectionStringWithoutPassword(builder);

            // If connection string without password will be equal to null or empty it means
            // that connection string doesn't contain any user-related information (such as UID and PWD properties)
            Verification.CheckStringForNullOrEmpty(connectionStringWithoutPassword, "builder",
                                                   Resources.ConnectionStringMustContainOtherInformationBesidesUIDandPWD);

            return connectionStringWithoutPassword;
        }

        /// <summary>
        /// Clears connection strings cache and refreshes connection strings from the protected storage.
        /// </summary>
        /// <remarks>This method must be called before first usage of the class.</remarks>
        public void Load()
        {
            // Replaces the whole cache with the saver's result, so entries added since the last
            // load and never saved are discarded.
            _connectionStrings = _saver.Load();
        }

        private static string GetConnectionStringWithoutPassword(SqlConnectionStringBuilder builder)
        {
            // The caller's builder is copied so its password survives, and the copy's password is
            // blanked before the text is produced.
            var builderCopy = new SqlConnectionStringBuilder(builder.ConnectionString) {Password = string.Empty};

            return builderCopy.ConnectionString;
        }

        /// <summary>
        /// Clears connection strings cache.
        /// </summary>
        public void Clear()
        {
            // Only the in-memory cache is emptied; the saver still holds the entries, and Load
            // brings them back.
            _connectionStrings.Clear();
        }

        /// <summary>
        /// Returns true if connection string with specified data source exists in the cell; otherwise false.
        /// </summary>
        /// <param name="dataSource">Data source that represents address of the server.</param>
        public bool Contains(string dataSource)
        {
            return _connectionStrings.ContainsKey(dataSource);
        }

        IEnumerator<KeyValuePair<string, string>> IEnumerable<KeyValuePair<string, string>>.GetEnumerator()
        {
            // The live dictionary is enumerated, so a Save or Load during enumeration invalidates
            // the enumerator.
            return _connectionStrings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, string>>)this).GetEnumerator();
        }
    }
}
