using System.Threading;
using Cloud.Public;
using CloudHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// the tests share one database and the signed-in user's power tables
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALROLIA.Hr.Tests
{
    /// <summary>Calls through the host's dispatch and makes the data the tests need.</summary>
    internal static class TestData
    {
        private static long last = System.DateTime.UtcNow.Ticks % 1000000000L * 1000;

        /// <summary>a new id, also usable as a unique code</summary>
        public static long NewId()
        {
            return Interlocked.Increment(ref last);
        }

        public static CloudDataEntity Call(string api, object parameters)
        {
            return ApiHost.Call(api, JsonConvert.SerializeObject(parameters));
        }

        public static CloudDataEntity CallOk(string api, object parameters)
        {
            CloudDataEntity result = Call(api, parameters);
            Assert.True(result.Success, api + ": " + result.MessageInfo);
            return result;
        }

        public static JArray Rows(CloudDataEntity result)
        {
            return JArray.Parse(result.Data);
        }

        /// <summary>runs T-SQL on the business database</summary>
        public static DbArray Sql(string sql, object parameters = null)
        {
            using (var db = new DbBase(ConfigHelper.GetValue("DbBase")))
            {
                return db.Query(sql, parameters);
            }
        }

        /// <summary>ticks exactly these ids in one of the signed-in user's power tables (power_dpt, power_sty, power_user)</summary>
        public static void Tick(string table, params long[] ids)
        {
            string name = ConfigHelper.GetValue("PowerDatabase") + ".dbo." + table + ConfigHelper.GetValue("UserId");
            Sql("UPDATE " + name + " SET selection = 0");
            foreach (long id in ids)
            {
                Sql("DELETE FROM " + name + " WHERE id = @id; INSERT INTO " + name + " (id, access, selection) VALUES (@id, 1, 1)", new { id });
            }
        }
    }
}
