using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;

using SSAT.Utils;

namespace SSAT.ConnectionStringsManagement
{
    /// <summary>
    /// Saves and loads connections using <see cref="System.IO.IsolatedStorage"/>.
    /// </summary>
    internal sealed class IsolatedStorageStringsSaver : IConnectionStringsSaver
    {
        /// <summary>
        /// Gets a name of isolated storage file which is used to store connections.
        /// </summary>
        /// <value>Name of isolated storage file to store connections.</value>
        public const string ConnectionsFile = "Conns.dat";

        /// <summary>
        /// Saves specified connection string of named concection as value.
        /// </summary>
        /// <param name="dataSource">Key for specified connection string</param>
        /// <param name="connectionString">Connection string to save.</param>
        public void Save(string dataSource, string connectionString)
        {
            // Rewrites the whole file each time: existing entries are read first so that saving
            // one data source keeps all others.
            var connections = Load();
            connections[dataSource] = connectionString;

            // OpenOrCreate does not truncate, so a rewrite shorter than the old content leaves
            // trailing bytes after the last pair; Load stops at count and ignores them.
            using (var store = GetIsolatedStorageFile())
            using (var stream = GetConnectionsFile(store))
            using (var writer = new BinaryWriter(stream))
            {
                // File layout is an Int32 count followed by key/value string pairs in
                // BinaryWriter's length-prefixed format; Load must read the same order.
                writer.Write(connections.Count);
                foreach (var pair in connections)
                {
                    writer.Write(pair.Key);
                    // A null value is written as an empty string because BinaryWriter cannot write
                    // null.
                    writer.Write(pair.Value ?? String.Empty);
                }
            }
        }

        /// <summary>
        /// Loads named connections if such exist and saved properly; otherwise, truncate file.
        /// </summary>
        public IDictionary<string, string> Load()
        {
            IDictionary<string, string> result = null;

            try
            {

                using (var store = GetIsolatedStorageFile())
                using (var stream = GetConnectionsFile(store))
                using (var reader = new BinaryReader(stream))
                {
                    // An empty, new file makes this read fail, which goes to the catch block and
                    // yields an empty dictionary.
                    var count = reader.ReadInt32();
                    var connections = new Dictionary<string, string>();
                    for (var index = 0; index < count; index++)
                    {
                        var key = reader.ReadString();
                        connections[key] = reader.ReadString();
                    }
                    result = connections;
                }

            }
            catch (Exception)
            {
                // Any read failure deletes the file so the next Save starts a fresh layout; a
                // failed delete is only logged.
                try
                {
                    using (var store = GetIsolatedStorageFile())
                    {
                        store.DeleteFile(ConnectionsFile);
                    }
                }
                catch (Exception exception)
                {
                    Logging.Handle(exception);
                }
            }

            // Never returns null; a missing or unreadable file gives an empty dictionary.
            return result ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// The stream does not own the store; the caller disposes both.
        /// </summary>
        private static IsolatedStorageFileStream GetConnectionsFile(IsolatedStorageFile store)
        {
            return new IsolatedStorageFileStream(ConnectionsFile, FileMode.OpenOrCreate, store);
        }

        private static IsolatedStorageFile GetIsolatedStorageFile()
        {
            // Storage is scoped to user and assembly, so another user or assembly never sees these
            // entries.
            return IsolatedStorageFile.GetUserStoreForAssembly();
        }
    }
}
