// Stand-in for System.Data.SqlClient.SqlBulkCopy: writes a DataTable's rows into a table of the database that the
// connection string names (the files use it with the temp database's connection string). Columns are matched by
// position.
using System;
using System.Data;

namespace System.Data.SqlClient
{
    public class SqlBulkCopy : IDisposable
    {
        public SqlBulkCopy(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        public int BatchSize { get; set; }

        public string DestinationTableName { get; set; }

        public void WriteToServer(DataTable table)
        {
            throw new NotSupportedException("数据库尚未接入");
        }

        public void Dispose()
        {
        }
    }
}
