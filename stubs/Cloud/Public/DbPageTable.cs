// Stand-in for the "Cloud" platform library: DbPageTable, one page of a query (DbFactory.PageQuery).
namespace Cloud.Public.Entity
{
    public class DbPageTable
    {
        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public string Sql { get; set; }

        /// <summary>排序（ORDER BY 的内容）</summary>
        public string PrimaryKey { get; set; }

        public object Data { get; set; }

        public int RecordCount { get; set; }
    }
}
