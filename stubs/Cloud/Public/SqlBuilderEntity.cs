// Stand-in for the "Cloud" platform library: SqlBuilderEntity, a SQL text built in parts and run on one connection,
// with the platform's placeholders (@@temptable, ##power@user) and the user's power tables (#sty, #dpt).
using System.Text;

namespace Cloud.Public
{
    public class SqlBuilderEntity
    {
        private readonly DbFactory db;
        private readonly CloudParamEntity param;
        private string tableName;

        public SqlBuilderEntity(DbFactory db)
        {
            this.db = db;
            Sql = new StringBuilder();
        }

        public SqlBuilderEntity(DbFactory db, CloudParamEntity p) : this(db)
        {
            param = p;
        }

        public StringBuilder Sql { get; private set; }

        /// <summary>@@temptable 所代表的临时库表名</summary>
        public string TableName
        {
            get
            {
                if (tableName == null) tableName = CloudContext.NewTempTable();
                return tableName;
            }
        }

        public SqlBuilderEntity Append(string text)
        {
            Sql.Append(text);
            return this;
        }

        public SqlBuilderEntity AppendLine(string text)
        {
            Sql.AppendLine(text);
            return this;
        }

        public SqlBuilderEntity AppendFormat(string format, params object[] args)
        {
            Sql.AppendFormat(format, args);
            return this;
        }

        /// <summary>前置用户勾选的款式临时表 #sty(id)</summary>
        public void AddPowerStyle(CloudParamEntity p)
        {
            Sql.Insert(0, string.Format("IF OBJECT_ID('tempdb..#sty') IS NOT NULL DROP TABLE #sty;\n"
                + "select id into #sty from {0}.dbo.power_sty{1} where access=1 and selection=1;\n", p.PowerDatabase, p.UserId));
        }

        /// <summary>前置用户勾选的店铺临时表 #dpt(id)</summary>
        public void AddPowerDepot(CloudParamEntity p)
        {
            Sql.Insert(0, string.Format("IF OBJECT_ID('tempdb..#dpt') IS NOT NULL DROP TABLE #dpt;\n"
                + "select id into #dpt from {0}.dbo.power_dpt{1} where access=1 and selection=1;\n", p.PowerDatabase, p.UserId));
        }

        public int Execute(object param)
        {
            return db.Execute(Text(), param);
        }

        public DbArray Query(object param)
        {
            return db.Query(Text(), param);
        }

        public override string ToString()
        {
            return Sql.ToString();
        }

        private string Text()
        {
            string text = Sql.ToString().Replace("@@temptable", TableName);
            if (param != null) text = text.Replace("##power@user", param.PowerDatabase + ".dbo.power_user" + param.UserId);
            return text;
        }
    }
}
