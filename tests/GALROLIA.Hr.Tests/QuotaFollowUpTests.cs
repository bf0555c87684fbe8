/*
 * Posts one second-level bill with Posted, which yields one quota bill per shop, and then works on
 * those quota bills. The first test adjusts a quota's lines from uploaded shipped and
 * actual-allocation figures. It then shows that posting is refused while the warehouse's lock date
 * covers the bill date, and that the refused call leaves line prices unchanged. Once the lock is
 * cleared the quota is posted, and further adjustments are refused. The second test records a
 * shipment against shop 2's quota and walks the 二级分货数据 report's four steps, carrying the first
 * reply's temp table name into each later step.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static GALROLIA.Hr.Tests.TestData;

namespace GALROLIA.Hr.Tests
{
    /// <summary>the quota bills that second-level posting made: follow-up, fixes, and the 二级分货数据 report</summary>
    public class QuotaFollowUpTests
    {
        /// <summary>posts a bill giving shop 1 7 of size 0 (订货) and shop 2 1 of size 0 and 5 of size 1 (补货); gives its id</summary>
        private static string Posted(SecondFHTests.Region r)
        {
            string id = r.NewBill();
            // Shop 1 gets one 订货 line and shop 2 gets two 补货 lines, one per size.
            r.Edit(id, r.Shop1, "订货发货", 0, 7);
            r.Edit(id, r.Shop2, "补货发货", 0, 1);
            r.Edit(id, r.Shop2, "补货发货", 1, 5);
            foreach (string step in new[] { "审核", "登账" })
                CallOk("business.virtual.secondfh.states.edit", new { id, typename = step, date = "2026-06-10" });
            return id;
        }

        [Fact]
        public void QuotaBillsAreFixedFromUploadedFiguresAndPosted()
        {
            var r = new SecondFHTests.Region();
            string bill = Posted(r);
            var quotas = Rows(CallOk("business.virtual.secondfh.quotabills.get", new { id = bill }));
            // Two shops give two quota bills.
            Assert.Equal(2, quotas.Count);
            // Shop 2's 补货 quota holds two lines: small for size 0 with 1, and large for size 1
            // with 5.
            string quota = (string)quotas.Single(q => (string)q["selltype"] == "补货")["id"];
            var lines = Sql("SELECT id, clothing_id FROM u_quotasub WHERE code = @quota", new { quota });
            string small = lines.Single(l => long.Parse(l.GetString("clothing_id")) == r.Sku[0, 0]).GetString("id");
            string large = lines.Single(l => long.Parse(l.GetString("clothing_id")) == r.Sku[0, 1]).GetString("id");

            // Setting large's shipped figure to 3 replaces its 5, so the quota total becomes 1 + 3
            // = 4.
            CallOk("business.virtual.region.reffh.fix", new { id = quota, data = new[] { new { id = large, fh_nums = "3" } } });
            Assert.Equal(4, Sql("SELECT znums FROM u_quota WHERE id = @quota", new { quota }).Single().GetInt32("znums"));
            // An actual-allocation figure of 0 for small removes that line, leaving only large's
            // 3.
            CallOk("business.virtual.region.sjkf.fix", new { id = quota, data = new[] { new { id = small, sjkf_nums = "0" } } });
            Assert.Equal(new[] { 3 }, Sql("SELECT nums FROM u_quotasub WHERE code = @quota", new { quota }).Select(l => l.GetInt32("nums")));

            // With the price changed, a posting that went through would have to write 99 onto the
            // lines. The lock date is set on the warehouse and covers the bill date of 2026-06-10.
            Sql("UPDATE b_style SET x_price = 99 WHERE id = @s; UPDATE b_depot SET lock_date = '2026-06-30' WHERE id = @w", new { s = r.Style, w = r.Warehouse });
            // Posting is refused with the lock-date message; the next check shows no line took the
            // new price.
            Assert.Equal("单据日期已锁账，不允许登账！", Call("business.virtual.secondfh.quotabill.singlesure", new { id = quota, sure_quota = "true", dpk = "true", date = "2026-06-10", is_auto = "true" }).MessageInfo);
            Assert.Empty(Sql("SELECT id FROM u_quotasub WHERE code = @quota AND x_price = 99", new { quota }));
            Sql("UPDATE b_depot SET lock_date = NULL WHERE id = @w", new { w = r.Warehouse });
            // With the lock cleared, the same call succeeds and leaves the quota at states 2 and
            // sure 1.
            Assert.True(CallOk("business.virtual.secondfh.quotabill.singlesure", new { id = quota, sure_quota = "true", dpk = "true", date = "2026-06-10", is_auto = "true" }).Success);
            Assert.Equal("2|1", string.Join("|", Sql("SELECT states, sure FROM u_quota WHERE id = @quota", new { quota }).Single().Values));
            Assert.Equal(47, Sql("SELECT p_num FROM b_stock WHERE depot_id = @w AND clothing_id = @sku", new { w = r.Warehouse, sku = r.Sku[0, 1] }).Single().GetInt32("p_num"));
            // Once posted, the quota refuses any further shipped-figure adjustment.
            Assert.Equal("单据已审核或已登账，不允许此操作！", Call("business.virtual.region.reffh.fix", new { id = quota, data = new[] { new { id = large, fh_nums = "1" } } }).MessageInfo);
        }

        [Fact]
        public void SecondLevelReportCountsDemandAllocatedOwedAndShipped()
        {
            var r = new SecondFHTests.Region();
            string bill = Posted(r);
            // Shop 2's quota is found by the posted bill's id in vfh_id and by the shop.
            string quota = Sql("SELECT id FROM u_quota WHERE vfh_id = @bill AND depot_id = @shop", new { bill, shop = r.Shop2 }).Single().GetString("id");
            long sell = NewId();
            // A sell of 4 of the size-1 SKU is recorded against that quota through cz_id, giving
            // the report a shipment to count.
            Sql("INSERT INTO u_sell (id, depot_id, sure, cz_id) VALUES (@sell, @shop, 1, @quota); INSERT INTO u_sellsub (id, code, clothing_id, nums) VALUES (@line, @sell, @sku, 4)",
                new { sell, shop = r.Shop2, quota, line = NewId(), sku = r.Sku[0, 1] });
            Tick("power_dpt", r.Shop1, r.Shop2);

            // The first step is sent an empty temptable; the name in its reply goes with every
            // later step.
            string temptable = "";
            JObject data = null;
            foreach (string stepname in new[] { "1.计算二级需求", "2.计算二级已分", "3.计算二级欠分", "4.汇总计算数据" })
            {
                data = JObject.Parse(CallOk("business.vfh.secondinfo.query", new { stepname, temptable, regions = "(" + r.Id + ")", itemtypes = "订货发货,补货发货", filter = "按店铺+款式汇总" }).Data);
                if (temptable == "") temptable = (string)data["temptable"];
            }
            var shop2 = JArray.Parse((string)data["items"]).Single(i => (long)i["depot_id"] == r.Shop2);
            // For shop 2: allocated yf is 1 + 5 = 6, owed qf is 9 − 6 = 3, and shipped sjfh is the
            // 4 sold.
            Assert.Equal("9|6|3|4", string.Join("|", new[] { "xq_total", "yf_total", "qf_total", "sjfh_total" }.Select(k => (int)shop2[k])));

            // The quota is posted with dpk false before the sub report is read. Its lines are then
            // summed by item names starting "01" and "02".
            CallOk("business.virtual.secondfh.quotabill.singlesure", new { id = quota, sure_quota = "true", dpk = "false", date = "2026-06-10", is_auto = "false" });
            var sub = Rows(CallOk("business.vfh.secondinfosub.query", new { style_id = r.Style, pageindex = 1, pagesize = 50 }));
            Assert.Equal("16|6", sub.Where(s => ((string)s["itemname"]).StartsWith("01")).Sum(s => (int)s["nums"]) + "|"
                + sub.Where(s => ((string)s["itemname"]).StartsWith("02")).Sum(s => (int)s["nums"]));
        }
    }
}
