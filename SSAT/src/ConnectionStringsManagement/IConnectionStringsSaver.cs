/*
 * Contract for saving one connection string per data source and loading all of them back as a
 * dictionary.
 */
using System.Collections.Generic;
namespace SSAT.ConnectionStringsManagement
{
    interface IConnectionStringsSaver
    {
        void Save(string dataSource, string connectionString);
        IDictionary<string, string> Load();
    }
}
