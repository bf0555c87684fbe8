/*
 * Tests for the region settings APIs: creating, listing, updating and deleting regions, and adding
 * shops and operators to them. Regions are created through the API, while depots and users are
 * inserted directly with SQL. Items are ticked before the merge calls that take them. Assertions
 * check both the rows the APIs return and the table contents.
 */
using System.Linq;
using Xunit;
using static GALROLIA.Hr.Tests.TestData;

namespace GALROLIA.Hr.Tests
{
    /// <summary>虚拟分货设置: regions, their shops and operators</summary>
    public class DistributeSetTests
    {
        private static string NewRegion(string code, string dTypes)
        {
            // save2 returns the new region's id in Data; showorder is sent empty.
            return CallOk("business.virtual.regiondpt.save2", new { code, name = "区域" + code, d_types = dTypes, showorder = "" }).Data;
        }

        private static long NewDepot()
        {
            // The depotid "D" + id is what conflict rows later report.
            long id = NewId();
            Sql("INSERT INTO b_depot (id, depotid, s_name, states) VALUES (@id, @code, @name, 1)", new { id, code = "D" + id, name = "店" + id });
            return id;
        }

        [Fact]
        public void QueryPagesRegionsByCodeWithTypeNames()
        {
            // A unique prefix lets this test pick out its two regions among all the regions the
            // query returns.
            string prefix = "Q" + NewId();
            NewRegion(prefix + "1", "0,3");
            NewRegion(prefix + "2", "4");

            var all = Rows(CallOk("business.virtual.regiondpt.query", new { pageindex = 1, pagesize = 1000 }));
            var mine = all.Where(r => ((string)r["code"]).StartsWith(prefix)).ToList();
            // d_types codes come back as names joined in the same order: "0,3" as two names and
            // "4" as one.
            Assert.Equal(new[] { "订货单,代销单", "买断单" }, mine.Select(r => (string)r["d_typesname"]));

            // Page 2 with size 1 holds one row, while RecordCount still counts every region, the
            // same total that the large first page returned.
            var page = CallOk("business.virtual.regiondpt.query", new { pageindex = 2, pagesize = 1 });
            Assert.Single(Rows(page));
            Assert.Equal(all.Count, page.RecordCount);
        }

        [Fact]
        public void SaveCreatesThenUpdatesAndChecksItsRequiredFields()
        {
            string code = "S" + NewId();
            // Without an id, save creates the region and returns its id; with the id, the same row
            // is updated: name and d_types are replaced, states becomes 1, and both creator and
            // updater names are filled.
            string id = CallOk("business.virtual.regiondpt.save", new { code, name = "华东", d_types = "0", showorder = "3" }).Data;
            CallOk("business.virtual.regiondpt.save", new { id, code, name = "华东二", states = "1", d_types = "0,1", showorder = "3" });

            var row = Sql("SELECT states, name, cr_name, update_name, d_types FROM c_hr_virtual_regiondpt WHERE id = @id", new { id }).Single();
            Assert.Equal(1, row.GetInt32("states"));
            Assert.Equal("华东二", row.GetString("name"));
            Assert.Equal("0,1", row.GetString("d_types"));
            Assert.False(string.IsNullOrEmpty(row.GetString("cr_name")));
            Assert.False(string.IsNullOrEmpty(row.GetString("update_name")));

            // An empty code fails with a message that names the region code field.
            var missing = Call("business.virtual.regiondpt.save", new { code = "", name = "x" });
            Assert.False(missing.Success);
            Assert.Contains("虚拟区域仓编号", missing.MessageInfo);
        }

        [Fact]
        public void Save2RefusesACalculationTypeThatAnotherRegionOfTheSameShopHas()
        {
            long depot = NewDepot();
            string first = NewRegion("A" + NewId(), "1");
            string second = NewRegion("B" + NewId(), "2");
            // The one ticked depot is merged into both regions through mergedpts2, so the two
            // regions share a shop.
            Tick("power_dpt", depot);
            CallOk("business.virtual.regiondpt.mergedpts2", new { code = first });
            CallOk("business.virtual.regiondpt.mergedpts2", new { code = second });

            // first already has type 1, so asking second for "1,2" clashes on type 1: Tag is -1
            // and the returned rows name the shared depot and the clashing type.
            var conflict = CallOk("business.virtual.regiondpt.save2", new { id = second, code = "B", name = "B", d_types = "1,2" });
            Assert.Equal(-1, conflict.Tag);
            var row = Rows(conflict).Single();
            Assert.Equal("D" + depot, (string)row["depotid"]);
            Assert.Equal("补货单", (string)row["d_typename"]);

            // "2,3" clashes with nothing, and the save answers Tag 1.
            Assert.Equal(1, CallOk("business.virtual.regiondpt.save2", new { id = second, code = "B", name = "B", d_types = "2,3" }).Tag);
        }

        [Fact]
        public void DelRemovesADraftRegion()
        {
            // A draft region that has an operator is deleted together with its operator rows.
            string id = NewRegion("X" + NewId(), "0");
            Tick("power_user", long.Parse(Cloud.Public.ConfigHelper.GetValue("User_Id")));
            CallOk("business.virtual.regiondpt.mergeusers", new { code = id });
            CallOk("business.virtual.regiondpt.del", new { id });
            Assert.Empty(Sql("SELECT id FROM c_hr_virtual_regiondpt WHERE id = @id UNION ALL SELECT id FROM c_hr_virtual_regiondptuser WHERE code = @id", new { id }));

            long shop;
            string enabled = NewRegionWithShop(out shop);
            // Once enabled with states 1, the region refuses deletion and keeps its shop row.
            CallOk("business.virtual.regiondpt.save2", new { id = enabled, code = "E" + enabled, name = "启用", states = "1", d_types = "0" });
            Assert.Equal("非草稿状态的虚拟区域仓不允许删除！", Call("business.virtual.regiondpt.del", new { id = enabled }).MessageInfo);
            Assert.Single(Sql("SELECT id FROM c_hr_virtual_regiondptsub WHERE code = @enabled", new { enabled }));
        }

        [Fact]
        public void MergeDptsAddsTickedShopsAndReportsThoseOfAnotherRegion()
        {
            long d1 = NewDepot(), d2 = NewDepot(), unticked = NewDepot();
            string first = NewRegion("M" + NewId(), "0"), second = NewRegion("N" + NewId(), "0");
            Tick("power_dpt", d1, d2);

            // Merging the ticked d1 and d2 into the first region reports no failures and lists
            // both; the unticked depot is never added.
            Assert.Empty(Rows(CallOk("business.virtual.regiondpt.mergedpts", new { code = first })));
            var shops = Rows(CallOk("business.virtual.regiondpt.querydpts", new { code = first }));
            Assert.Equal(new[] { d1, d2 }, shops.Select(s => (long)s["depot_id"]).OrderBy(x => x));

            // Merging the same shops into the second region reports all of them as failed because
            // they already belong to the first, and the second region gets none.
            var failed = Rows(CallOk("business.virtual.regiondpt.mergedpts", new { code = second }));
            Assert.Equal(new[] { d1, d2 }, failed.Select(s => (long)s["depot_id"]).OrderBy(x => x));
            Assert.Empty(Rows(CallOk("business.virtual.regiondpt.querydpts", new { code = second })));
            Assert.DoesNotContain(unticked, shops.Select(s => (long)s["depot_id"]));

            // Removing or clearing region shops is refused with the same message, whatever id is
            // sent.
            Assert.Equal("区域店铺加入之后不允许移除。", Call("business.virtual.regiondptsub.del", new { id = "1" }).MessageInfo);
            Assert.Equal("区域店铺加入之后不允许移除。", Call("business.virtual.regiondptsub.clear", new { id = "1" }).MessageInfo);
        }

        [Fact]
        public void OperatorsAreAddedFromTheUserPickerAndRemoved()
        {
            long user = NewId();
            Sql("INSERT INTO plat_user (id, userid, username) VALUES (@id, @code, '操作员')", new { id = user, code = "u" + user });
            string region = NewRegion("U" + NewId(), "0");
            Tick("power_user", user);

            // Merging the same ticked user twice still leaves a single operator row.
            CallOk("business.virtual.regiondpt.mergeusers", new { code = region });
            CallOk("business.virtual.regiondpt.mergeusers", new { code = region });
            var users = Rows(CallOk("business.virtual.regiondpt.queryusers", new { code = region }));
            Assert.Equal("u" + user, (string)users.Single()["userid"]);

            // Operators are removed by the row id that queryusers returns, not by the user's id.
            CallOk("business.virtual.regionuser.del", new { id = (string)users.Single()["id"] });
            Assert.Empty(Rows(CallOk("business.virtual.regiondpt.queryusers", new { code = region })));
        }
    }
}
