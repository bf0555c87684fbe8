/*
 * Tests for return bills, which take back stock that a posted first-level bill handed to regions
 * and give it to the warehouse. Each test starts from Distributed and opens a return bill with
 * NewReturn. It then enters lines through Save or the sub.edit call and checks listings, lookups,
 * limits and state changes through the service calls. The style and line rows are read back from
 * c_hr_first_fhstyle and c_hr_first_fhsub, keyed to the bill id through their code column.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static GALROLIA.Hr.Tests.TestData;

namespace GALROLIA.Hr.Tests
{
    /// <summary>区域回收: stock that posted first-level bills gave the regions called back to the warehouse</summary>
    public class ReturnTests
    {
        /// <summary>
        /// These are menu ids sent as system_menu_id, and the same bill answers differently under
        /// each. Under Jhf it opens with one style carrying b_nums, under Item with two styles, and
        /// approval gives a different refusal under each.
        /// </summary>
        private const string Item = "6002405", Jhf = "6002452";

        /// <summary>a posted first-level bill gave region A 4 and region B 5 of SKU[0,0] (warehouse left with 0 of 9 free)</summary>
        private static World Distributed()
        {
            // Builds the world, then one bill with two lines on SKU[0,0], colour 0, size Z0: 4 to
            // region A as 订货备量 and 5 to region B as 补货备量. These 4 and 5 are the limits every later
            // return is checked against.
            var w = new World(new[] { 9, 9, 9, 9 }, new[] { 4, 2, 0, 0 }, new[] { 5, 0, 0, 0 });
            string id = w.NewBill();
            CallOk("business.virtual.firstfh.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], regiondpt_id = w.A, itemtype = "订货备量", sizeid = "Z0", nums = 4 });
            CallOk("business.virtual.firstfh.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], regiondpt_id = w.B, itemtype = "补货备量", sizeid = "Z0", nums = 5 });
            // The two state names are sent in this order, approval before posting.
            foreach (string step in new[] { "审核", "登账" })
                CallOk("business.virtual.firstfh.editstates", new { id, typename = step, date = "2026-06-10", system_menu_id = FirstFHTests.Standard });
            return w;
        }

        /// <summary>
        /// Saves a header for the warehouse with both item types and checks that its generated code
        /// is twelve digits. It then picks the world's style into the bill. The returned id is the
        /// key that the code column of the style and line tables refers to.
        /// </summary>
        private static string NewReturn(World w, string comment = "回收")
        {
            var saved = JObject.Parse(CallOk("business.virtual.hs.bill.save", new { setdepot_id = w.Warehouse, comment, itemtypes = "订货备量,补货备量" }).Data);
            Assert.Matches("^[0-9]{12}$", (string)saved["code"]);
            string id = (string)saved["id"];
            // selectstyle takes the style from the power_sty pick, so the tick comes first.
            Tick("power_sty", w.Style);
            CallOk("business.virtual.hs.selectstyle", new { id, depot_id = w.Warehouse });
            return id;
        }

        private static Cloud.Public.CloudDataEntity Save(World w, string id, string region, int nums)
        {
            // The bill's style row is found by its code column holding the bill id, and its own id
            // is sent as style_code. Single fails the test if that row is missing or doubled.
            string style_code = Sql("SELECT id FROM c_hr_first_fhstyle WHERE code = @id", new { id }).Single().GetString("id");
            // Returns the raw result rather than using CallOk, so callers can assert on a refusal
            // message.
            return Call("business.virtual.hs.stylesub.save", new
            {
                id, style_id = w.Style, style_code, setdepot_id = w.Warehouse, depot_id = region, color_id = w.Colors[0],
                subs = new[] { new { clothing_id = w.Sku[0, 0], nums, depot_id = region } }
            });
        }

        private static string State(string id, string typename, string menu = Jhf)
        {
            // An empty MessageInfo means the state change went through, while refusals come back
            // as text. Jhf is the default menu.
            return Call("business.virtual.hs.edit", new { id, typename, date = "2026-06-20", system_menu_id = menu }).MessageInfo;
        }

        [Fact]
        public void BillsAreListedOpenedOnBothMenusAndDeleted()
        {
            var w = Distributed();
            // A unique comment lets the list search below find exactly this bill.
            string text = "回收" + NewId();
            string id = NewReturn(w, text);
            Save(w, id, w.A, 3);
            // Saving again with the existing id updates this bill's header, and the list below
            // still returns a single row.
            CallOk("business.virtual.hs.bill.save", new { id, setdepot_id = w.Warehouse, comment = text, itemtypes = "" });

            var list = Rows(CallOk("business.virtual.hs.bills.get", new { pageindex = 1, pagesize = 10, filter_search_text = text }));
            Assert.Equal(id, (string)list.Single()["id"]);
            var jhf = JObject.Parse(CallOk("business.virtual.hs.bill.get", new { id, system_menu_id = Jhf }).Data);
            Assert.Equal(1, (int)jhf["main"]["dtype"]);
            Assert.Equal(3, (int)jhf["styles"].Single()["b_nums"]);
            var item = JObject.Parse(CallOk("business.virtual.hs.bill.get", new { id, system_menu_id = Item }).Data);
            Assert.Equal(2, item["styles"].Count());

            foreach (string menu in new[] { Jhf, Item })
            {
                var mxb = JObject.Parse(CallOk("business.virtual.hs.mxb.get", new { id, system_menu_id = menu }).Data);
                // The detail grid names region rows as "R" plus the region id and colours as "C0".
                // The 3 entered for A shows as bd_Z0 under both menus.
                Assert.Equal(3, (int)mxb["datas"].Single(d => (string)d["depotid"] == "R" + w.A && (string)d["colorid"] == "C0")["bd_Z0"]);
            }
            CallOk("business.virtual.hs.del", new { id });
            // Deleting removes the header row itself.
            Assert.Empty(Sql("SELECT id FROM c_hr_first_fh WHERE id = @id", new { id }));
        }

        [Fact]
        public void StylesComeFromThePickerAndTheirLinesGoWithThem()
        {
            var w = Distributed();
            string id = NewReturn(w);
            Save(w, id, w.A, 1);
            // Refresh keeps the one line entered for the picked style.
            CallOk("business.virtual.hs.bill.refresh", new { id });
            Assert.Single(Sql("SELECT id FROM c_hr_first_fhsub WHERE code = @id", new { id }));
            CallOk("business.virtual.hs.styles.del", new { id });
            Assert.Empty(Sql("SELECT id FROM c_hr_first_fhstyle WHERE code = @id", new { id }));

            id = NewReturn(w);
            Save(w, id, w.A, 1);
            // This delete takes a parenthesised id list and removes the style row together with
            // its lines. The UNION ALL over both tables checks that in one query.
            CallOk("business.virtual.billhsstyle.del", new { ids = "(" + Sql("SELECT id FROM c_hr_first_fhstyle WHERE code = @id", new { id }).Single().GetString("id") + ")" });
            Assert.Empty(Sql("SELECT id FROM c_hr_first_fhstyle WHERE code = @id UNION ALL SELECT id FROM c_hr_first_fhsub WHERE code = @id", new { id }));
        }

        [Fact]
        public void QuantitiesPerRegionAndSizeStayWithinWhatTheRegionCanGiveBack()
        {
            var w = Distributed();
            string id = NewReturn(w);
            var detail = JObject.Parse(CallOk("business.virtual.hs.detail.get", new { id, style_id = w.Style, depot_id = w.Warehouse, color_id = w.Colors[0] }).Data);
            // Region B can give back 5 of type 可分, the amount it was allocated.
            Assert.Equal(5, (int)detail["datas"].Single(d => (string)d["typename"] == "可分" && (string)d["depot_id"] == w.B)["nums"]);

            // A was given only 4, so 5 is refused. 3 fits, and the call returns the saved quantity
            // as text.
            Assert.Equal("回收数不能超出可回收数", Save(w, id, w.A, 5).MessageInfo);
            Assert.Equal("3", Save(w, id, w.A, 3).Data);
            var sizes = Rows(CallOk("business.virtual.hs.stylesub.get", new { id, style_id = w.Style, depot_id = w.Warehouse, color_id = w.Colors[0] }));
            // The size grid's 本次回收 row shows the 3 just saved under Z0.
            Assert.Equal(3, (int)sizes.Single(s => (string)s["款式尺码"] == "本次回收")["Z0"]);

            CallOk("business.virtual.autohs.save", new { id, depot_id = w.Warehouse });
            Assert.Equal(new[] { 4, 5 }, Sql("SELECT nums FROM c_hr_first_fhsub WHERE code = @id ORDER BY nums", new { id }).Select(r => r.GetInt32("nums")));
        }

        [Fact]
        public void QuantitiesPerRegionAndDistributionType()
        {
            var w = Distributed();
            string id = NewReturn(w);
            object line = new { id, style_id = w.Style, color_id = w.Colors[0], sizeid = "Z0", regiondpt_id = w.B, itemtype = "补货备量", nums = 2 };
            CallOk("business.virtual.hs.sub.edit", line);
            // This edit repeats line's fields with -1 to reach the negative-number refusal.
            Assert.Equal("不允许为负数！", Call("business.virtual.hs.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], sizeid = "Z0", regiondpt_id = w.B, itemtype = "补货备量", nums = -1 }).MessageInfo);
            CallOk("business.virtual.hs.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], sizeid = "Z0", regiondpt_id = w.A, itemtype = "订货备量", nums = 1 });

            var data = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.hs.sub.query",
                new { id, setdepot_id = w.Warehouse, style_id = w.Style, color_id = w.Colors[0], itemtypes = "订货备量,补货备量" }).Data)["data"]);
            var b = data.Single(r => (string)r["regiondpt_id"] == w.B && (string)r["itemtype"] == "补货备量");
            // For B, yf_Z0 is the 5 allocated and bc_Z0 is the 2 entered here.
            Assert.Equal("5|2", (int)b["yf_Z0"] + "|" + (int)b["bc_Z0"]);
            var a = data.First(r => (string)r["regiondpt_id"] == w.A);
            // Both values are read from the sykhs_Z0 column: 4 − 1 = 3 for A and 5 − 2 = 3 for B.
            Assert.Equal("3|3", (int)a["sykhs_Z0"] + "|" + (int)b["sykhs_Z0"]);
        }

        [Fact]
        public void PostingGivesTheStockBackToTheWarehouseAndTheChecksRefuseMoreThanAllocated()
        {
            var w = Distributed();
            string id = NewReturn(w);
            // A bill without lines can't be approved.
            Assert.Equal("没有明细，不允许操作！", State(id, "审核"));
            CallOk("business.virtual.hs.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], sizeid = "Z0", regiondpt_id = w.B, itemtype = "补货备量", nums = 6 });
            // 6 is more than the 5 B was given as 补货备量. Under Item the refusal carries Tag 6 and a
            // per-type message; under Jhf it names the region's 可分 stock and returns a JSON array
            // holding B's row.
            var item = Call("business.virtual.hs.edit", new { id, typename = "审核", date = "2026-06-20", system_menu_id = Item });
            Assert.Equal("6|回收数量大于此类型的已分数量", item.Tag + "|" + item.MessageInfo);
            var kf = Call("business.virtual.hs.edit", new { id, typename = "审核", date = "2026-06-20", system_menu_id = Jhf });
            Assert.Equal("虚拟区域的可分库存不足", kf.MessageInfo);
            Assert.Equal(w.B, (string)JArray.Parse(kf.Data).Single()["regiondpt_id"]);

            // Lowering B to 2 lets approval pass. The steps below check that posting needs
            // approval first, that approval can be undone and redone, and that a posted bill can
            // be neither un-posted nor deleted.
            CallOk("business.virtual.hs.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], sizeid = "Z0", regiondpt_id = w.B, itemtype = "补货备量", nums = 2 });
            Assert.Equal("非审核状态的单不允许登账！", State(id, "登账", Item));
            Assert.Equal("", State(id, "审核", Item));
            Assert.Equal("", State(id, "反审核", Item));
            Assert.Equal("", State(id, "审核", Item));
            Assert.Equal("", State(id, "登账", Item));
            Assert.Equal("不允许反登账！", State(id, "反登账"));
            Assert.Equal("非草稿状态的单不允许删除！", Call("business.virtual.hs.del", new { id }).MessageInfo);

            // After posting, the c_hr_b_stock figure for B is 5 − 2 = 3, and the warehouse's
            // b_stock figure is the 2 returned.
            Assert.Equal("3|2", w.Kf("c_hr_b_stock", w.B, 0) + "|" + w.Kf("b_stock", w.Warehouse, 0));
            var bill = Sql("SELECT states, sure, sure_date FROM c_hr_first_fh WHERE id = @id", new { id }).Single();
            // The posted bill has states 2, sure 1, and sure_date set to the date sent with the
            // posting call.
            Assert.Equal("2|1|2026-06-20", bill.GetString("states") + "|" + bill.GetString("sure") + "|" + bill.GetDateTime("sure_date").ToString("yyyy-MM-dd"));
            var yf = Sql("SELECT SUM(nums) AS n FROM view_vfh_nums_yf WHERE regiondpt_id = @b AND clothing_id = @sku", new { b = w.B, sku = w.Sku[0, 0] }).Single();
            // The allocated-quantity view for B on SKU[0,0] now sums to 5 − 2 = 3.
            Assert.Equal(3, yf.GetInt32("n"));
        }
    }
}
