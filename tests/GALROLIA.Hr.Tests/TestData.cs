/*
 * Test helpers that send API calls through ApiHost.Call with JSON-serialized parameters, run
 * parameterized SQL against the database named by the "DbBase" setting, and seed fixture rows. All
 * ids come from one shared counter, so rows and the codes built from them differ across the whole
 * run. NewRegionWithShop calls Tick between saving the region and merging it, so the new shop is
 * the only ticked department when the merge runs.
 */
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
        /// <summary>
        /// Seeds from the clock: ticks modulo 1e9, times 1000, so the base is at most
        /// 999,999,999,000 and differs between runs. For example, ticks ending in 123456789 give
        /// 123456789000, and the first id is 123456789001.
        /// </summary>
        private static long last = System.DateTime.UtcNow.Ticks % 1000000000L * 1000;

        /// <summary>a new id, also usable as a unique code</summary>
        public static long NewId()
        {
            // The atomic increment means concurrent callers never receive the same value.
            return Interlocked.Increment(ref last);
        }

        public static CloudDataEntity Call(string api, object parameters)
        {
            return ApiHost.Call(api, JsonConvert.SerializeObject(parameters));
        }

        public static CloudDataEntity CallOk(string api, object parameters)
        {
            CloudDataEntity result = Call(api, parameters);
            // A failed call stops the test with the API name and the host's message.
            Assert.True(result.Success, api + ": " + result.MessageInfo);
            return result;
        }

        public static JArray Rows(CloudDataEntity result)
        {
            // Expects Data to hold a JSON array; other JSON makes Parse throw.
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

        /// <summary>a released style with two colours x two sizes; gives the SKU ids [colour, size]</summary>
        public static long[,] NewStyle(out long style, out long[] colors, out long[] sizes)
        {
            style = NewId();
            Sql("INSERT INTO b_style (id, styleid, helpid, s_name) VALUES (@id, @code, @code, '款' + @code); INSERT INTO u_fh_fhstyle (style_id) VALUES (@id)",
                new { id = style, code = "ST" + style });
            colors = new[] { NewId(), NewId() };
            sizes = new[] { NewId(), NewId() };
            var skus = new long[2, 2];
            for (int c = 0; c < 2; c++)
            {
                Sql("INSERT INTO b_color (id, colorid, colorname) VALUES (@id, @code, @code); INSERT INTO b_stylesubc (style_id, color_id) VALUES (@style, @id)",
                    new { id = colors[c], code = "C" + c, style });
                // The showorder value is the loop index, so sizes[0] sorts before sizes[1],
                // matching the size index used for the SKUs.
                Sql("INSERT INTO b_size (id, sizeid, sizename, showorder) VALUES (@id, @code, @code, @c); INSERT INTO b_stylesubs (style_id, size_id) VALUES (@style, @id)",
                    new { id = sizes[c], code = "Z" + c, c, style });
            }
            for (int c = 0; c < 2; c++)
            {
                for (int s = 0; s < 2; s++)
                {
                    skus[c, s] = NewId();
                    // skus[c, s] joins colors[c] with sizes[s]. For example, skus[1, 0] gets codes
                    // C1 and Z0. Colour and size codes repeat across styles; only the ids are
                    // unique.
                    Sql("INSERT INTO b_clothing (id, clothingid, styleid, style_id, color_id, size_id, colorid, sizeid) VALUES (@id, @code, @styleid, @style, @color, @size, @colorid, @sizeid)",
                        new { id = skus[c, s], code = "K" + skus[c, s], styleid = "ST" + style, style, color = colors[c], size = sizes[s], colorid = "C" + c, sizeid = "Z" + s });
                }
            }
            return skus;
        }

        public static string NewRegionWithShop(out long shop)
        {
            shop = NewId();
            Sql("INSERT INTO b_depot (id, depotid, s_name, states) VALUES (@id, @code, @code, 1)", new { id = shop, code = "D" + shop });
            // The save returns the new region's code in Data, and that code is passed to the
            // merge.
            string region = CallOk("business.virtual.regiondpt.save2", new { code = "R" + NewId(), name = "区域", d_types = "0" }).Data;
            Tick("power_dpt", shop);
            CallOk("business.virtual.regiondpt.mergedpts", new { code = region });
            return region;
        }

        /// <summary>ticks exactly these ids in one of the signed-in user's power tables (power_dpt, power_sty, power_user)</summary>
        public static void Tick(string table, params long[] ids)
        {
            // The table name is built by appending the configured user id to the table name,
            // inside the configured power database.
            string name = ConfigHelper.GetValue("PowerDatabase") + ".dbo." + table + ConfigHelper.GetValue("UserId");
            // Clears every selection first, so only the given ids end up ticked. With no ids,
            // nothing is ticked.
            Sql("UPDATE " + name + " SET selection = 0");
            foreach (long id in ids)
            {
                // Deleting before inserting leaves exactly one row per id, even when an id already
                // exists or is passed twice.
                Sql("DELETE FROM " + name + " WHERE id = @id; INSERT INTO " + name + " (id, access, selection) VALUES (@id, 1, 1)", new { id });
            }
        }
    }
}
