/*
 * Keeps a map from data source to connection string in one file of the per-user, per-assembly
 * isolated store. The file holds an entry count followed, for each entry, by the key, a has-value
 * flag and the value, with an empty string written for null. Save loads the whole map, sets one
 * entry and writes it all back. When reading fails, Load deletes the file and returns an empty
 * map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.ConnectionStringsManagement
{
    internal sealed class IsolatedStorageStringsSaver : IConnectionStringsSaver
    {
        public const string ConnectionsFile = "Conns.dat";

        public void Save(string dataSource, string connectionString)
        {
            IDictionary<string, string> connections = Load();
            connections[dataSource] = connectionString;
            // The file opens with OpenOrCreate and is not truncated. If the new content is shorter
            // than the old, stale bytes remain at the end, but Load stops after the written count,
            // so they are never read.
            using (var store = GetIsolatedStorageFile())
            using (var sw = GetConnectionsFile(store))
            using (var writer = new BinaryWriter(sw))
            {
                writer.Write(connections.Count);
                foreach (KeyValuePair<string, string> pair in connections)
                {
                    writer.Write(pair.Key);
                    // The flag lets Load restore null, which would otherwise come back as an empty
                    // string.
                    writer.Write(pair.Value != null);
                    writer.Write(pair.Value ?? string.Empty);
                }
            }
        }

        public IDictionary<string, string> Load()
        {
            IDictionary<string, string> connections = null;

            try
            {
                using (var store = GetIsolatedStorageFile())
                using (IsolatedStorageFileStream sw = GetConnectionsFile(store))
                using (var reader = new BinaryReader(sw))
                {
                    // A newly created empty file makes ReadInt32 throw EndOfStreamException, so
                    // the catch deletes the file and an empty map is returned.
                    int count = reader.ReadInt32();
                    var loaded = new Dictionary<string, string>();
                    for (int i = 0; i < count; i++)
                    {
                        string key = reader.ReadString();
                        bool hasValue = reader.ReadBoolean();
                        string value = reader.ReadString();
                        loaded[key] = hasValue ? value : null;
                    }
                    connections = loaded;
                }
            }
            catch (Exception)
            {
                try
                {
                    using (var store = GetIsolatedStorageFile())
                    {
                        // Deleting the unreadable file lets the next Save start a fresh file. An
                        // error here is only logged.
                        store.DeleteFile(ConnectionsFile);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Handle(ex);
                }
            }

            return connections ?? new Dictionary<string, string>();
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
            return IsolatedStorageFile.GetUserStoreForAssembly();
        }
    }
}
