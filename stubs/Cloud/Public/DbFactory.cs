// Stand-in for the "Cloud" platform library: DbFactory (one database connection and the calls the files make on it),
// DbBase (the business database) and DbPower (the power database, whose name the files put into their SQL).
// The SQL is T-SQL: TSqlRunner runs it on PostgreSQL; the connection lives as long as the object, so #temp tables
// live between calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public.DataAccess;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public class DbFactory : IDisposable
    {
        private readonly string connectionString;
        private TSqlRunner runner;

        public DbFactory(string connectionString)
        {
            this.connectionString = connectionString;
        }

        private TSqlRunner Runner
        {
            get
            {
                if (runner == null) runner = new TSqlRunner(connectionString);
                return runner;
            }
        }

        /// <summary>查询，返回最后一个返回行的语句的所有行</summary>
        public DbArray Query(string sql, object param = null)
        {
            int affected;
            return Runner.Run(sql, ToParameters(param), out affected) ?? new DbArray();
        }

        /// <summary>查询第一行，没有时为 null</summary>
        public DbObject Single(string sql, object param = null)
        {
            DbArray rows = Query(sql, param);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>查询第一行，没有时为空的 DbObject</summary>
        public DbObject QueryItem(string sql, object param = null)
        {
            return Single(sql, param) ?? new DbObject();
        }

        /// <summary>执行，返回影响的行数</summary>
        public int Execute(string sql, object param = null)
        {
            int affected;
            Runner.Run(sql, ToParameters(param), out affected);
            return affected;
        }

        public int Insert(string table, object data)
        {
            var values = ToParameters(data);
            return Execute(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table, string.Join(", ", values.Keys),
                string.Join(", ", values.Keys.Select(k => "@" + k))), values);
        }

        public int Update(string table, object data, object where)
        {
            var parameters = new Dictionary<string, object>();
            var values = ToParameters(data);
            foreach (var item in values) parameters["v_" + item.Key] = item.Value;
            var conditions = ToParameters(where);
            foreach (var item in conditions) parameters["w_" + item.Key] = item.Value;
            return Execute(string.Format("UPDATE {0} SET {1}{2}", table, string.Join(", ", values.Keys.Select(k => k + " = @v_" + k)),
                Where(conditions.Keys, "w_")), parameters);
        }

        public int Delete(string table, object where)
        {
            var conditions = ToParameters(where);
            return Execute(string.Format("DELETE FROM {0}{1}", table, Where(conditions.Keys, "")), conditions);
        }

        private static string Where(IEnumerable<string> columns, string prefix)
        {
            var list = columns.ToList();
            return list.Count == 0 ? "" : " WHERE " + string.Join(" AND ", list.Select(k => k + " = @" + prefix + k));
        }

        /// <summary>分页查询：pt.Sql 按 pt.PrimaryKey 排序，取第 PageIndex 页（从 1 起，PageSize 为 0 时取全部）</summary>
        public DbPageTable PageQuery(DbPageTable pt, object param)
        {
            var parameters = ToParameters(param);
            pt.RecordCount = Convert.ToInt32(Single("SELECT COUNT(1) AS cnt FROM (" + pt.Sql + ") page_query", parameters).Get("cnt"));
            string sql = "SELECT * FROM (" + pt.Sql + ") page_query ORDER BY " + pt.PrimaryKey;
            if (pt.PageSize > 0)
            {
                sql += string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", (Math.Max(pt.PageIndex, 1) - 1) * pt.PageSize, pt.PageSize);
            }
            pt.Data = Query(sql, parameters);
            return pt;
        }

        public void BeginTransaction()
        {
            Runner.BeginTransaction();
        }

        public void Commit()
        {
            Runner.Commit();
        }

        public void Rollback()
        {
            Runner.Rollback();
        }

        public void Dispose()
        {
            if (runner != null) runner.Dispose();
            runner = null;
        }

        /// <summary>参数对象（匿名对象、字典，或它们的数组）转为 名称→值</summary>
        internal static Dictionary<string, object> ToParameters(object param)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (param == null) return result;
            if (param is IDictionary<string, object>)
            {
                foreach (var item in (IDictionary<string, object>)param) result[item.Key] = item.Value;
            }
            else if (param is IEnumerable && !(param is string))
            {
                foreach (object item in (IEnumerable)param)
                {
                    foreach (var p in ToParameters(item)) result[p.Key] = p.Value;
                }
            }
            else
            {
                foreach (var property in param.GetType().GetProperties())
                {
                    result[property.Name] = property.GetValue(param);
                }
            }
            return result;
        }
    }

    /// <summary>业务库连接</summary>
    public class DbBase : DbFactory
    {
        public DbBase(string connectionString) : base(connectionString)
        {
        }
    }

    /// <summary>权限库连接</summary>
    public class DbPower : DbFactory
    {
        public DbPower(string connectionString, string database) : base(connectionString)
        {
            Database = database;
        }

        /// <summary>权限库名</summary>
        public string Database { get; private set; }
    }
}
