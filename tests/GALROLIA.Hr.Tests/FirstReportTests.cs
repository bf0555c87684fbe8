/*
 * Builds one posted first-level bill with Posted, then walks each follow-up report and each
 * collecting-warehouse (JHF) report through its numbered steps and checks a few size-Z0 figures
 * for region A. The expected figures follow from the world's fixed quantities. Walk takes the temp
 * table name from the first step's reply and sends it with every later step. The steps therefore
 * share one server-side table and must run in the listed order. Row and the Single lookups pick
 * one region's line out of the last step's items. RefusesTempTable checks that every report,
 * sub-queries included, rejects a table name it never handed out.
 */
using System.Linq;
using Cloud.Public;
using Newtonsoft.Json.Linq;
using Xunit;
using static GALROLIA.Hr.Tests.TestData;

namespace GALROLIA.Hr.Tests
{
    /// <summary>一级分货的跟进报表和集货仓(JHF)报表, each walked step by step</summary>
    public class FirstReportTests
    {
        /// <summary>
        /// world: warehouse stock 6/9/9/9, region A's indent 4 and B's 5 of the first SKU; A's shop ordered 7 of it and got 2
        /// shipped; a posted bill gave A 3 (订货备量). Gives the posted bill's id.
        /// </summary>
        private static string Posted(World w)
        {
            // The shop's order of 7, its quota and the sell of 2 are written straight to the
            // tables. They are chained through cz_id: the quota points at the order and the sell
            // at the quota, which lets the reports tie the shipment back to the order.
            Sql("INSERT INTO u_fh_fhdpt (depot_id) VALUES (@w)", new { w = w.Warehouse });
            long order = NewId(), quota = NewId(), sell = NewId();
            Sql(@"INSERT INTO u_indent (id, code, depot_id, d_type, sure, sure_date, ov_sure) VALUES (@order, 'U', @shop, 0, 1, '2026-06-02', 0);
INSERT INTO u_indentsub (id, code, clothing_id, nums) VALUES (@l1, @order, @sku, 7);
INSERT INTO u_quota (id, code, states, chk_sure, sure, depot_id, cz_id, vfh_id) VALUES (@quota, 'Q', 2, 1, 1, @shop, @order, 0);
INSERT INTO u_sell (id, depot_id, sure, cz_id) VALUES (@sell, @shop, 1, @quota);
INSERT INTO u_sellsub (id, code, clothing_id, nums) VALUES (@l2, @sell, @sku, 2)",
                new { order, quota, sell, shop = w.ShopA, sku = w.Sku[0, 0], l1 = NewId(), l2 = NewId() });
            string id = w.NewBill();
            // Gives region A 3 of size Z0 in the first colour under 订货备量. The loop below then
            // audits (审核) and posts (登账) the bill on the same date.
            CallOk("business.virtual.firstfh.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], regiondpt_id = w.A, itemtype = "订货备量", sizeid = "Z0", nums = 3 });
            foreach (string step in new[] { "审核", "登账" })
                CallOk("business.virtual.firstfh.editstates", new { id, typename = step, date = "2026-06-10", system_menu_id = FirstFHTests.Standard });
            Tick("power_sty", w.Style);
            return id;
        }

        /// <summary>walks the report's steps, handing on the temp table; gives the last step's items</summary>
        private static JArray Walk(string api, object parameters, params string[] steps)
        {
            // The first call is sent an empty name so the report starts a new temp table. The name
            // in its reply is kept and sent with every later step, so all steps work on the same
            // table.
            string temptable = "";
            CloudDataEntity result = null;
            foreach (string stepname in steps)
            {
                var request = JObject.FromObject(parameters);
                request["stepname"] = stepname;
                request["temptable"] = temptable;
                result = CallOk(api, request);
                // Only the first reply is read for the name, so later steps keep the name first
                // handed out.
                if (temptable == "") temptable = (string)JObject.Parse(result.Data)["temptable"];
            }
            // Only the last step's items are returned, parsed from a JSON string inside the reply.
            // steps must hold at least one entry, or result is still null here.
            return JArray.Parse((string)JObject.Parse(result.Data)["items"]);
        }

        /// <summary>each report refuses a temp table name that it could not have handed out</summary>
        private static void RefusesTempTable(params string[] apiSteps)
        {
            foreach (string apiStep in apiSteps)
            {
                // Each entry is "report|step". For the sub-queries the part after '|' is empty, so
                // stepname is sent empty. "tmp 1", with its space, is a name no report hands out.
                string[] parts = apiStep.Split('|');
                Assert.Equal("临时表名无效！", Call("business.vfh." + parts[0] + ".query", new { stepname = parts[1], temptable = "tmp 1", regions = "(1)", pageindex = 1, pagesize = 50 }).MessageInfo);
            }
        }

        private static JToken Row(JArray items, string region)
        {
            // Picks the region's line whose colour equals the first item's colour. items must not
            // be empty, and Single throws unless exactly one line matches.
            return items.Single(r => (string)r["regiondpt_id"] == region && (long)r["color_id"] == (long)items[0]["color_id"]);
        }

        [Fact]
        public void FollowUpReportsCountDemandAllocatedOwedAndStock()
        {
            var w = new World(new[] { 6, 9, 9, 9 }, new[] { 4, 2, 0, 0 }, new[] { 5, 0, 0, 0 });
            string bill = Posted(w);
            string regions = "(" + w.A + "," + w.B + ")";
            // The four steps share one temp table through Walk, so a later step works on what
            // earlier ones wrote.
            string[] steps = { "1.计算需求", "2.计算已分", "3.计算欠分", "4.汇总计算数据" };

            var a = Walk("business.vfh.first.query", new { regions, filter = "按虚拟区域+款式汇总" }, steps).Single(r => (string)r["regiondpt_id"] == w.A);
            // Traced for region A: demand dhxq is A's indent of 4, allocated dhyf is the bill's 3,
            // and owed dhqf is 4 − 3 = 1.
            Assert.Equal("4|3|1|3|12|1", string.Join("|", new[] { "dhxq_Z0", "dhyf_Z0", "dhqf_Z0", "sjkf_Z0", "zkf_Z0", "zwf_Z0" }.Select(k => (int)a[k])));
            var style = Walk("business.vfh.first.query", new { regions, filter = "按款式汇总" }, steps).Single();
            // Grouped by style alone, the query yields a single row covering both regions.
            Assert.Equal("12|3|9", (int)style["zkf_Z0"] + "|" + (int)style["sjkf_Z0"] + "|" + (int)style["zxq_Z0"]);

            foreach (string filter in new[] { "按虚拟区域+款式+颜色汇总", "按款式+颜色汇总" })
                Assert.NotEmpty(Walk("business.vfh.firstinfo.query", new { regions, filter }, steps));
            var info = Walk("business.vfh.firstinfo.query", new { regions, filter = "按虚拟区域+款式汇总" }, steps).Single(r => (string)r["regiondpt_id"] == w.A);
            // The info report counts A's demand as 7, the shop order's quantity, not the indent of
            // 4 that the first report used.
            Assert.Equal(7, (int)info["dhxq_Z0"]);

            var sub = CallOk("business.vfh.firstinfosub.query", new { style_id = w.Style, pageindex = 1, pagesize = 50 });
            var rows = Rows(sub);
            // Among the sub lines, the one whose item name starts with "02" and whose region code
            // is "R" plus A's id carries the bill's 3.
            Assert.Equal(3, (int)rows.Single(r => ((string)r["itemname"]).StartsWith("02") && (string)r["regioncode"] == "R" + w.A)["nums"]);
            // Sending the first call's MessageInfo back as temptable reads the same rows again
            // without the style filter, so the counts agree.
            Assert.Equal(rows.Count, CallOk("business.vfh.firstinfosub.query", new { temptable = sub.MessageInfo, pageindex = 1, pagesize = 50 }).RecordCount);
            RefusesTempTable("first|4.汇总计算数据", "firstinfo|4.汇总计算数据", "firstinfosub|");
        }

        [Fact]
        public void CollectingWarehouseReportsFollowShopOrdersAndShipments()
        {
            var w = new World(new[] { 6, 9, 9, 9 }, new[] { 4, 2, 0, 0 }, new[] { 5, 0, 0, 0 });
            string bill = Posted(w);
            string regions = "(" + w.A + "," + w.B + ")";

            var billInfo = JArray.Parse((string)JObject.Parse(CallOk("business.vfh.jhf.firstbillinfo.query", new { id = bill }).Data)["items"]);
            // A's line of the bill: bc is the 3 given, xq the shop's 7 ordered, yf the 3
            // allocated, and qf is 7 − 3 = 4 still owed.
            Assert.Equal("3|7|3|4", string.Join("|", new[] { "bc_Z0", "xq_Z0", "yf_Z0", "qf_Z0" }.Select(k => (int)Row(billInfo, w.A)[k])));

            var info = Walk("business.vfh.jhf.firstinfo.query", new { regions, filter = "按虚拟区域+款式+颜色汇总" }, "1.计算一级需求", "2.计算一级已分", "3.计算一级欠分", "4.汇总计算数据");
            Assert.Equal(4, (int)Row(info, w.A)["qf_Z0"]);
            // The JHF sub query for the style holds exactly one line, the bill's 3.
            Assert.Equal(3, (int)Rows(CallOk("business.vfh.jhf.firstinfosub.query", new { style_id = w.Style, pageindex = 1, pagesize = 50 })).Single()["nums"]);

            var cy = Walk("business.vfh.jhf.cynums.query", new { regions, filter = "按虚拟区域+款式+颜色汇总" }, "1.计算需求", "2.计算分货", "3.计算发货", "4.计算库存", "5.汇总计算数据");
            // For A: dh is the 7 ordered, fh the 2 shipped, dbfc 7 − 2 = 5 not yet shipped, and kc
            // is 3.
            Assert.Equal("7|2|5|3", string.Join("|", new[] { "dh_Z0", "fh_Z0", "dbfc_Z0", "kc_Z0" }.Select(k => (int)Row(cy, w.A)[k])));

            var qf = Walk("business.vfh.jhf.qfnums.query", new { regions = w.A }, "1.计算需求", "2.计算发货", "3.汇总计算数据").Single();
            // Columns are named per shop as dp_D plus the shop id; shop A still waits for 7 − 2 =
            // 5.
            Assert.Equal(5, (int)qf["dp_D" + w.ShopA]);

            // The bill was posted on 2026-06-10, inside the June range, so A's shipped figure is
            // the 3 it was given.
            var nums = Walk("business.vfh.jhf.regionnums.query", new { regions = w.A, begdate = "2026-06-01", enddate = "2026-06-30" }, "1.计算数据", "2.汇总计算数据");
            Assert.Equal(3, (int)Row(nums, w.A)["fh_Z0"]);

            var compare = Walk("business.vfh.jhf.compairnums.query", new { regions, depot_id = w.Warehouse }, "1.计算库存数据", "2.汇总计算数据");
            Assert.Equal("3|3", (int)Row(compare, w.A)["vkf_Z0"] + "|" + (int)Row(compare, w.A)["kf_Z0"]);
            // Each JHF report is tried with its last summary step; the sub query is sent no step.
            RefusesTempTable("jhf.firstinfo|4.汇总计算数据", "jhf.firstinfosub|", "jhf.cynums|5.汇总计算数据", "jhf.qfnums|3.汇总计算数据", "jhf.regionnums|2.汇总计算数据", "jhf.compairnums|2.汇总计算数据");
        }
    }
}
