// Stand-in for System.Data.SqlClient.SqlBulkCopy: writes a DataTable's rows into a table of the database that the
// connection string names (the files use it with the temp database's connection string), by PostgreSQL's COPY.
// Columns are matched by position; a three-part name db.dbo.table is the table of schema db.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Npgsql;

namespace System.Data.SqlClient
{
    public class SqlBulkCopy : IDisposable
    {
        private readonly string connectionString;

        public SqlBulkCopy(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public int BatchSize { get; set; }

        public string DestinationTableName { get; set; }

        public void WriteToServer(DataTable table)
        {
            string[] parts = DestinationTableName.Split('.');
            string name = parts.Length == 3 ? parts[0] + "." + parts[2] : DestinationTableName;
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var writer = connection.BeginTextImport("COPY " + name + " FROM STDIN"))
                {
                    foreach (DataRow row in table.Rows)
                    {
                        writer.Write(string.Join("\t", row.ItemArray.Select(Field)) + "\n");
                    }
                }
            }
        }

        private static string Field(object value)
        {
            if (value == null || value == DBNull.Value) return "\\N";
            return Convert.ToString(value, CultureInfo.InvariantCulture)
                .Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        public void Dispose()
        {
        }
    }
}
