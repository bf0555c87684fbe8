// Stand-in for the "Cloud" platform library: DbFactory (one database connection and the calls the files make on it),
// DbBase (the business database) and DbPower (the power database, whose name the files put into their SQL).
using System;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public class DbFactory : IDisposable
    {
        public DbFactory(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }

        /// <summary>查询，返回所有行</summary>
        public DbArray Query(string sql, object param = null)
        {
            throw NotConnected();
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
            throw NotConnected();
        }

        public int Insert(string table, object data)
        {
            throw NotConnected();
        }

        public int Update(string table, object data, object where)
        {
            throw NotConnected();
        }

        public int Delete(string table, object where)
        {
            throw NotConnected();
        }

        /// <summary>分页查询：pt.Sql 按 pt.PrimaryKey 排序，取第 PageIndex 页</summary>
        public DbPageTable PageQuery(DbPageTable pt, object param)
        {
            throw NotConnected();
        }

        public void BeginTransaction()
        {
            throw NotConnected();
        }

        public void Commit()
        {
            throw NotConnected();
        }

        public void Rollback()
        {
            throw NotConnected();
        }

        public void Dispose()
        {
        }

        private static Exception NotConnected()
        {
            return new NotSupportedException("数据库尚未接入");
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
