/*
 * Defines storage of a connection string per data source, and loading all stored pairs back.
 */
using System.Collections.Generic;

namespace SQLLoginHelper.ConnectionStringsManagement
{
    interface IConnectionStringsSaver
    {
        void Save(string dataSource, string connectionString);
        IDictionary<string, string> Load();
    }
}
