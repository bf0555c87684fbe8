/*
 * Tests for first-level allocation bills, which share a warehouse's allocatable stock out to the
 * regions according to what each region still owes. Each test builds a World: a warehouse with
 * per-SKU allocatable stock, two enabled regions that each have a shop and the signed-in user as
 * operator, and one confirmed demand bill per region. Bills are opened through firstfh.save and
 * selectsty. Quantities are entered by hand per region or per distribution type, or produced by
 * the automatic allocation calls. They are read back from the APIs or as sorted
 * "region:sku-index:nums" strings from the line table, and posting is checked through kf_num in
 * b_stock for the warehouse and c_hr_b_stock for the regions.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static GALROLIA.Hr.Tests.TestData;

namespace GALROLIA.Hr.Tests
{
    /// <summary>a warehouse holding one style (2 colours x 2 sizes), two enabled regions with posted demand</summary>
    internal class World
    {
        public long Warehouse, Style, ShopA, ShopB;
        public long[] Colors, Sizes;
        public long[,] Sku;
        public string A, B;

        /// <summary>
        /// stock, demandA and demandB each hold four numbers in the order Sku[0,0], Sku[0,1],
        /// Sku[1,0], Sku[1,1]; index i maps to Sku[i / 2, i % 2], so i = 2 is colour 1, size 0.
        /// </summary>
        public World(int[] stock, int[] demandA, int[] demandB)
        {
            Sku = NewStyle(out Style, out Colors, out Sizes);
            Warehouse = NewId();
            Sql("INSERT INTO b_depot (id, depotid, s_name, states) VALUES (@id, @code, '总仓', 1)", new { id = Warehouse, code = "W" + Warehouse });
            A = NewRegionWithShop(out ShopA);
            B = NewRegionWithShop(out ShopB);
            Tick("power_user", long.Parse(Cloud.Public.ConfigHelper.GetValue("User_Id")));
            int order = 0;
            foreach (string region in new[] { A, B })
            {
                // ++order gives A showorder 1 and B showorder 2, the region order that the
                // automatic allocation follows.
                CallOk("business.virtual.regiondpt.save2", new { id = region, code = "R" + region, name = "区域" + region, states = "1", d_types = "0", showorder = ++order });
                CallOk("business.virtual.regiondpt.mergeusers", new { code = region });
            }
            for (int i = 0; i < 4; i++)
            {
                // Every SKU gets k_num and p_num of 50 and zt_num of 0; only kf_num, the
                // allocatable quantity, varies with the test's stock array.
                Sql("INSERT INTO b_stock (depot_id, clothing_id, k_num, zt_num, p_num, kf_num) VALUES (@w, @sku, 50, 0, 50, @kf)", new { w = Warehouse, sku = Sku[i / 2, i % 2], kf = stock[i] });
            }
            // A's demand is an 订货 bill and B's is a 补货 bill, which is why B's quantities appear
            // under the 补货备量 type.
            Demand(A, "订货", demandA);
            Demand(B, "补货", demandB);
        }

        private void Demand(string region, string selltype, int[] nums)
        {
            long id = NewId();
            // Demand is inserted already confirmed (states 2, sure 1), so it counts as owed from
            // the start.
            Sql("INSERT INTO c_hr_virtual_indent (id, states, code, regiondpt_id, selltype, sure, sure_date) VALUES (@id, 2, @code, @region, @selltype, 1, '2026-06-01')",
                new { id, code = "I" + id, region, selltype });
            for (int i = 0; i < 4; i++)
            {
                Sql("INSERT INTO c_hr_virtual_indentsub (id, code, style_id, clothing_id, nums) VALUES (@sub, @id, @style, @sku, @n)",
                    new { sub = NewId(), id, style = Style, sku = Sku[i / 2, i % 2], n = nums[i] });
            }
        }

        public string NewBill()
        {
            // The header's id comes back inside Data; the style is ticked only after saving, so
            // selectsty takes it into this draft.
            string id = (string)JObject.Parse(CallOk("business.virtual.firstfh.save", new { setdepot_id = Warehouse, comment = "一级" }).Data)["id"];
            Tick("power_sty", Style);
            CallOk("business.virtual.firstfh.selectsty", new { id });
            return id;
        }

        public string StyleCode(string id)
        {
            // Enter sends this id as style_code; Single fails the test unless the bill holds
            // exactly one style line.
            return Sql("SELECT id FROM c_hr_first_fhstyle WHERE code = @id", new { id }).Single().GetString("id");
        }

        /// <summary>lines of colour 0 for one region: nums per size</summary>
        public Cloud.Public.CloudDataEntity Enter(string id, string region, params int[] nums)
        {
            // nums[0] and nums[1] go to sizes 0 and 1 of colour 0, and every line names the region
            // as its depot_id.
            var subs = Enumerable.Range(0, 2).Select(s => new { clothing_id = Sku[0, s], nums = nums[s], depot_id = region });
            return Call("business.virtual.firstfh.stylesub.save", new
            {
                id, style_id = Style, style_code = StyleCode(id), setdepot_id = Warehouse, depot_id = region, color_id = Colors[0],
                system_menu_id = FirstFHTests.Standard, subs
            });
        }

        /// <summary>the bill's lines as region:sku-index:nums</summary>
        public string[] Lines(string id)
        {
            // Region ids map to "A" or "B" and SKUs to their 0-3 index, then the strings are
            // sorted so comparisons ignore row order; for example, 4 of Sku[0,0] for A reads
            // "A:0:4".
            return Sql("SELECT regiondpt_id, clothing_id, nums FROM c_hr_first_fhsub WHERE code = @id", new { id })
                .Select(r => (r.GetString("regiondpt_id") == A ? "A" : "B") + ":" + Index(long.Parse(r.GetString("clothing_id"))) + ":" + r.GetInt32("nums"))
                .OrderBy(x => x).ToArray();
        }

        private int Index(long sku)
        {
            // Returns -1 for a SKU that is not part of this World's style.
            for (int i = 0; i < 4; i++) if (Sku[i / 2, i % 2] == sku) return i;
            return -1;
        }

        public int Kf(string table, object depot, int index)
        {
            // table selects warehouse stock (b_stock) or region stock (c_hr_b_stock); a missing
            // row reads as 0.
            var row = Sql("SELECT kf_num FROM " + table + " WHERE depot_id = @depot AND clothing_id = @sku", new { depot, sku = Sku[index / 2, index % 2] });
            return row.Count == 0 ? 0 : row[0].GetInt32("kf_num");
        }
    }

    /// <summary>一级分货: the warehouse's allocatable stock shared out to the regions</summary>
    public class FirstFHTests
    {
        /// <summary>
        /// Menu id sent with the firstfh calls in these tests.
        /// </summary>
        internal const string Standard = "6002403";

        /// <summary>
        /// Runs one status step and returns its message, where empty means success; extra travels
        /// as asItem.
        /// </summary>
        private static string Step(string id, string typename, object extra = null)
        {
            return Call("business.virtual.firstfh.editstates", new { id, typename, date = "2026-06-10", system_menu_id = Standard, asItem = extra }).MessageInfo;
        }

        [Fact]
        public void HeaderIsSavedListedOpenedAndDeleted()
        {
            // Each SKU has 5 allocatable, so the style's kf_num is 4 × 5 = 20; each region demands
            // 1 per SKU, so x_nums is 2 × 4 = 8.
            var w = new World(new[] { 5, 5, 5, 5 }, new[] { 1, 1, 1, 1 }, new[] { 1, 1, 1, 1 });
            string id = w.NewBill();
            CallOk("business.virtual.firstfh.save", new { id, setdepot_id = w.Warehouse, comment = "改过" + id });

            var list = Rows(CallOk("business.virtual.firstfh.list", new { pageindex = 1, pagesize = 10, filter_search_text = "改过" + id }));
            Assert.Equal("W" + w.Warehouse, (string)list.Single()["setdepotid"]);
            var bill = JObject.Parse(CallOk("business.vistual.firstfh.get", new { id, system_menu_id = Standard }).Data);
            Assert.Equal(w.Warehouse, (long)bill["main"]["setdepot_id"]);
            var style = bill["styles"].Single();
            Assert.Equal(20, (int)style["kf_num"]);
            Assert.Equal(8, (int)style["x_nums"]);

            // The second delete finds no bill and reports that it does not exist.
            CallOk("business.virtual.firstfh.del", new { id });
            Assert.Equal("单据不存在！", Call("business.virtual.firstfh.del", new { id }).MessageInfo);
        }

        [Fact]
        public void StylesAreTakenFromThePickerOncePerDraft()
        {
            var w = new World(new[] { 5, 5, 5, 5 }, new[] { 1, 1, 1, 1 }, new[] { 1, 1, 1, 1 });
            string id = w.NewBill();
            // A second draft that selects the same ticked style is refused with Tag 1 because the
            // first draft already holds it.
            var taken = Call("business.virtual.firstfh.selectsty", new { id = (string)JObject.Parse(CallOk("business.virtual.firstfh.save", new { setdepot_id = w.Warehouse }).Data)["id"] });
            Assert.Equal(1, taken.Tag);
            Assert.Equal("存在款式占用！", taken.MessageInfo);

            // Entering 1 and 1 for A gives two lines after refresh; deletesty removes the style
            // and its lines together.
            Assert.True(w.Enter(id, w.A, 1, 1).Success);
            CallOk("business.virtual.firstfh.bill.refresh", new { id });
            Assert.Equal(2, w.Lines(id).Length);
            CallOk("business.virtual.firstfh.deletesty", new { id });
            Assert.Empty(Sql("SELECT id FROM c_hr_first_fhstyle WHERE code = @id", new { id }));
            Assert.Empty(w.Lines(id));
        }

        [Fact]
        public void ManualEntryKeepsWithinOwedAndTheWarehousesAllocatable()
        {
            // For Sku[0,0], 6 are allocatable, A owes 4 and B owes 5; A also owes 2 of Sku[0,1].
            var w = new World(new[] { 6, 9, 9, 9 }, new[] { 4, 2, 0, 0 }, new[] { 5, 0, 0, 0 });
            string id = w.NewBill();

            // The detail view shows the warehouse's 6 allocatable and B's 5 owed for Sku[0,0].
            var detail = JObject.Parse(CallOk("business.virtual.firstfh.detail.get", new { id, style_id = w.Style, depot_id = w.Warehouse, color_id = w.Colors[0], system_menu_id = Standard }).Data);
            Assert.Equal(6, (int)detail["datas"].Single(d => (string)d["typename"] == "可分" && (long)d["clothing_id"] == w.Sku[0, 0])["nums"]);
            Assert.Equal(5, (int)detail["datas"].Single(d => (string)d["typename"] == "欠分" && (string)d["depot_id"] == w.B && (long)d["clothing_id"] == w.Sku[0, 0])["nums"]);

            // Entering 4 and 2 for A echoes their total of 6; 5 would exceed A's owed 4; 3 for B
            // exceeds what remains, 6 - 4 = 2; a negative is refused; 2 for B fits exactly.
            var saved = w.Enter(id, w.A, 4, 2);
            Assert.Equal("6", saved.Data);
            Assert.Equal("分货数不能超出欠分数", w.Enter(id, w.A, 5, 0).MessageInfo);
            Assert.Equal("分货数不能超出分货仓的可分数", w.Enter(id, w.B, 3, 0).MessageInfo);
            Assert.Equal("输入的数据不能为负数！", w.Enter(id, w.B, -1, 0).MessageInfo);
            Assert.True(w.Enter(id, w.B, 2, 0).Success);
            Assert.Equal(new[] { "A:0:4", "A:1:2", "B:0:2" }, w.Lines(id));

            // B's total demand for Sku[0,0] stays 5, and the remaining allocatable for Z0 is 6 - 4
            // - 2 = 0.
            var sum = JObject.Parse(CallOk("business.virtual.firstfh.regionsum.get", new { id, style_id = w.Style, setdepot_id = w.Warehouse, depot_id = w.B, color_id = w.Colors[0], system_menu_id = Standard }).Data);
            Assert.Equal(5, (int)sum["datas"].Single(d => (string)d["typename"] == "总需求数" && (long)d["clothing_id"] == w.Sku[0, 0])["nums"]);
            var sizes = Rows(CallOk("business.virtual.firstfh.stylecnums.get", new { id, style_id = w.Style, depot_id = w.Warehouse, color_id = w.Colors[0], system_menu_id = Standard }));
            Assert.Equal(0, (int)sizes.Single(r => (string)r["款式尺码"] == "剩余可分")["Z0"]);
        }

        [Fact]
        public void EntryByDistributionType()
        {
            // 9 of Sku[0,0] are allocatable; A owes 3 and B owes 4.
            var w = new World(new[] { 9, 9, 9, 9 }, new[] { 3, 0, 0, 0 }, new[] { 4, 0, 0, 0 });
            string id = w.NewBill();
            // Enters 2 for B directly under the 补货备量 type for size Z0; -1 on the same line is
            // refused.
            object line = new { id, style_id = w.Style, color_id = w.Colors[0], regiondpt_id = w.B, itemtype = "补货备量", sizeid = "Z0", nums = 2 };
            CallOk("business.virtual.firstfh.sub.edit", line);
            Assert.Equal("不允许为负数！", Call("business.virtual.firstfh.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], regiondpt_id = w.B, itemtype = "补货备量", sizeid = "Z0", nums = -1 }).MessageInfo);

            var data = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.firstfh.sub.query",
                new { id, setdepot_id = w.Warehouse, style_id = w.Style, color_id = w.Colors[0], itemtypes = "订货备量,补货备量" }).Data)["data"]);
            var b = data.Single(r => (string)r["regiondpt_id"] == w.B && (string)r["itemtype"] == "补货备量");
            // B's row shows demand 4, this bill 2 and owed 4, so the owed figure does not subtract
            // this draft's quantity.
            Assert.Equal("4|2|4", (int)b["xq_Z0"] + "|" + (int)b["bc_Z0"] + "|" + (int)b["qf_Z0"]);
        }

        [Fact]
        public void AutoDistributionSplitsByOwedThenTopsUpInRegionOrder()
        {
            // For Sku[0,0], 7 are allocatable; A owes 2 and B owes 10.
            var w = new World(new[] { 7, 9, 9, 9 }, new[] { 2, 0, 0, 0 }, new[] { 10, 0, 0, 0 });
            string id = w.NewBill();
            // autofh gives A its full 2 and B the remaining 7 - 2 = 5.
            CallOk("business.virtual.firstfh.autofh.save", new { id, depot_id = w.Warehouse, system_menu_id = Standard });
            Assert.Equal(new[] { "A:0:2", "B:0:5" }, w.Lines(id));

            // With B's showorder 0 ahead of A's 1, autofh2 gives B all 7 of the 10 it owes and A
            // nothing; the Where drops "A:0:0" because a zero quantity produces no line.
            Sql("UPDATE c_hr_virtual_regiondpt SET showorder = 0 WHERE id = @b", new { b = w.B });
            CallOk("business.virtual.firstfh.autofh2.save", new { id, depot_id = w.Warehouse, system_menu_id = Standard });
            Assert.Equal(new[] { "A:0:0", "B:0:7" }.Where(x => !x.EndsWith(":0")).ToArray(), w.Lines(id));

            // Allocating by both types gives A 1 and B 5; with no type ticked, the call is
            // refused.
            CallOk("business.virtual.firstfh.autofh.item.save", new { id, depot_id = w.Warehouse, itemtypes = "订货备量,补货备量" });
            Assert.Equal(new[] { "A:0:1", "B:0:5" }, w.Lines(id));
            Assert.Equal("请勾选需要分货的分货类型！", Call("business.virtual.firstfh.autofh.item.save", new { id, depot_id = w.Warehouse, itemtypes = "" }).MessageInfo);

            // a user of A alone keeps B's lines and the stock they take
            Sql(@"UPDATE c_hr_virtual_regiondpt SET itemtype = CASE WHEN id = @a THEN '100020' ELSE '100021' END WHERE id IN (@a, @b);
UPDATE c_hr_first_fhsub SET nums = 6 WHERE code = @id AND regiondpt_id = @b; DELETE FROM c_hr_virtual_regiondptuser WHERE code = @b", new { a = w.A, b = w.B, id });
            // Both user parameters are switched for this block and switched back in finally, so a
            // failing assertion still leaves them as they were for later calls.
            Cloud.Public.ConfigHelper.Set("UserParams.P100023", "false");
            Cloud.Public.ConfigHelper.Set("UserParams.P100020", "true");
            try
            {
                // Each of the three allocation calls recomputes only A's line, to 1, and leaves
                // B's fixed 6 as it is.
                foreach (string api in new[] { "autofh2.save", "autofh.save", "autofh.item.save" })
                {
                    CallOk("business.virtual.firstfh." + api, new { id, depot_id = w.Warehouse, system_menu_id = Standard, itemtypes = "订货备量,补货备量" });
                    Assert.Equal(new[] { "A:0:1", "B:0:6" }, w.Lines(id));
                }
            }
            finally
            {
                Cloud.Public.ConfigHelper.Set("UserParams.P100020", "false");
                Cloud.Public.ConfigHelper.Set("UserParams.P100023", "true");
            }
        }

        [Fact]
        public void PostingMovesAllocatableFromTheWarehouseToTheRegions()
        {
            // For Sku[0,0], 6 are allocatable, A owes 4 and B owes 5.
            var w = new World(new[] { 6, 9, 9, 9 }, new[] { 4, 2, 0, 0 }, new[] { 5, 0, 0, 0 });
            string id = w.NewBill();
            Assert.Equal("没有明细，不允许操作！", Step(id, "审核"));
            // A takes 4 and 2, and B takes 2 of Sku[0,0] under 补货备量, so the bill needs all 6 of
            // Sku[0,0].
            w.Enter(id, w.A, 4, 2);
            CallOk("business.virtual.firstfh.sub.edit", new { id, style_id = w.Style, color_id = w.Colors[0], regiondpt_id = w.B, itemtype = "补货备量", sizeid = "Z0", nums = 2 });
            // With allocatable cut to 5, the review check answers Tag 2 instead of a refusal
            // message.
            Sql("UPDATE b_stock SET kf_num = 5 WHERE clothing_id = @sku", new { sku = w.Sku[0, 0] });
            var tag2 = Call("business.virtual.firstfh.editstates", new { id, typename = "审核", date = "2026-06-10", system_menu_id = Standard });
            Assert.Equal(2, tag2.Tag);
            // With allocatable back at 6 but B's demand cut to 1, below the 2 it was given, the
            // answer is Tag 1; the demand goes back to 5 before the real steps.
            Sql("UPDATE b_stock SET kf_num = 6 WHERE clothing_id = @sku; UPDATE c_hr_virtual_indentsub SET nums = 1 WHERE clothing_id = @sku AND nums = 5", new { sku = w.Sku[0, 0] });
            Assert.Equal(1, Call("business.virtual.firstfh.editstates", new { id, typename = "审核", date = "2026-06-10", system_menu_id = Standard }).Tag);
            Sql("UPDATE c_hr_virtual_indentsub SET nums = 5 WHERE clothing_id = @sku AND nums = 1", new { sku = w.Sku[0, 0] });

            // Posting needs a reviewed bill and review can be undone; a posted bill can be neither
            // reversed nor deleted.
            Assert.Equal("非审核状态的单不允许登账！", Step(id, "登账"));
            Assert.Equal("", Step(id, "审核"));
            Assert.Equal("", Step(id, "反审核"));
            Assert.Equal("", Step(id, "审核"));
            Assert.Equal("", Step(id, "登账"));
            Assert.Equal("不允许反登账！", Step(id, "反登账"));
            Assert.Equal("非草稿状态的单不允许删除！", Call("business.virtual.firstfh.del", new { id }).MessageInfo);

            // Posting took 6 of Sku[0,0] from the warehouse (6 - 6 = 0) and 2 of Sku[0,1] (9 - 2 =
            // 7); A received 4 and B received 2 of Sku[0,0].
            Assert.Equal(0, w.Kf("b_stock", w.Warehouse, 0));
            Assert.Equal(7, w.Kf("b_stock", w.Warehouse, 1));
            Assert.Equal(4, w.Kf("c_hr_b_stock", w.A, 0));
            Assert.Equal(2, w.Kf("c_hr_b_stock", w.B, 0));
            // A new bill sees B owing 5 - 2 = 3, and B's 分入 panel shows the 2 it received.
            var detail = JObject.Parse(CallOk("business.virtual.firstfh.detail.get", new { id = w.NewBill(), style_id = w.Style, depot_id = w.Warehouse, color_id = w.Colors[0], system_menu_id = Standard }).Data);
            Assert.Equal(3, (int)detail["datas"].Single(d => (string)d["typename"] == "欠分" && (string)d["depot_id"] == w.B && (long)d["clothing_id"] == w.Sku[0, 0])["nums"]);
            var panel = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.firstfh.fhinfo.query", new { regiondpt_id = w.B, style_id = w.Style, color_id = w.Colors[0], itemtypes = "分入" }).Data)["data"]);
            Assert.Equal(2, (int)panel.Single(r => (string)r["typename"] == "分入")["xq_Z0"]);
        }

        [Fact]
        public void PanelsShowStockDemandAndShopOrders()
        {
            var w = new World(new[] { 6, 9, 9, 9 }, new[] { 4, 2, 0, 0 }, new[] { 5, 0, 0, 0 });
            // Seeds the warehouse into u_fh_fhdpt and two plans for Sku[0,0]: a confirmed one of
            // 20 and an unconfirmed one of 100.
            Sql(@"INSERT INTO u_fh_fhdpt (depot_id) VALUES (@w); INSERT INTO u_plan (id, depot_id, sure) VALUES (@posted, @w, 1), (@draft, @w, 0);
INSERT INTO u_plansub (id, code, clothing_id, nums) VALUES (@l1, @posted, @sku, 20), (@l2, @draft, @sku, 100)",
                new { w = w.Warehouse, posted = NewId(), draft = NewId(), l1 = NewId(), l2 = NewId(), sku = w.Sku[0, 0] });
            // The purchase panel shows allocatable 6 and the confirmed plan's 20 under A采购; the
            // unconfirmed 100 appears in the D可配 row under xq_Z1nums.
            var po = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.firstfh.po.query", new { depot_id = w.Warehouse, style_id = w.Style, color_id = w.Colors[0] }).Data)["data"]);
            Assert.Equal(6, (int)po.Single(r => (string)r["typename"] == "E可分")["xq_Z0"]);
            Assert.Equal(20, (int)po.Single(r => (string)r["typename"] == "A采购")["xq_Z0"]);
            Assert.Equal(100, (int)po.Single(r => (string)r["typename"] == "D可配")["xq_Z1nums"]);

            // A's demand panel totals colour 0 as 4 + 2 = 6 under xq_Z1nums.
            var indents = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.firstfh.indent.query", new { regiondpt_id = w.A, style_id = w.Style, color_id = w.Colors[0], itemtypes = "备量" }).Data)["data"]);
            Assert.Equal(6, (int)indents.Single()["xq_Z1nums"]);
        }

        [Fact]
        public void KfNumFixCapsADraftQuotaAtTheRegionsAllocatable()
        {
            var w = new World(new[] { 9, 9, 9, 9 }, new[] { 1, 1, 1, 1 }, new[] { 1, 1, 1, 1 });
            // A holds 3 of Sku[0,0] and nothing of Sku[0,1].
            Sql("INSERT INTO c_hr_b_stock (depot_id, clothing_id, kf_num) VALUES (@a, @sku, 3)", new { a = w.A, sku = w.Sku[0, 0] });
            long quota = NewId(), style = NewId(), done = NewId();
            // The draft quota (states, chk_sure and sure all 0) asks 5 of Sku[0,0] and 4 of
            // Sku[0,1]; the second quota is already reviewed.
            Sql(@"INSERT INTO u_quota (id, code, states, chk_sure, sure, vregion_id) VALUES (@quota, 'Q', 0, 0, 0, @a), (@done, 'Q2', 1, 1, 0, @a);
INSERT INTO u_quotastyle (id, code, style_id) VALUES (@style, @quota, @s);
INSERT INTO u_quotasub (id, code, style_code, clothing_id, nums) VALUES (@l1, @quota, @style, @k1, 5), (@l2, @quota, @style, @k2, 4)",
                new { quota, done, style, a = w.A, s = w.Style, l1 = NewId(), l2 = NewId(), k1 = w.Sku[0, 0], k2 = w.Sku[0, 1] });

            // The fix caps the Sku[0,0] line from 5 to A's 3 and leaves no Sku[0,1] line, since A
            // holds none; znums becomes the new total of 3, and the reviewed quota is refused.
            CallOk("business.virtual.region.kfnum.fix", new { tablename = "u_quota", vregion_id = w.A, id = quota });
            Assert.Equal(new[] { 3 }, Sql("SELECT nums FROM u_quotasub WHERE code = @quota", new { quota }).Select(r => r.GetInt32("nums")));
            Assert.Equal(3, Sql("SELECT znums FROM u_quota WHERE id = @quota", new { quota }).Single().GetInt32("znums"));
            Assert.Equal("单据已审核或已登账，不允许此操作！", Call("business.virtual.region.kfnum.fix", new { tablename = "u_quota", vregion_id = w.A, id = done }).MessageInfo);
        }

        [Fact]
        public void DetailTableShowsDemandAllocatedOwedAndThisBillPerRegion()
        {
            var w = new World(new[] { 6, 9, 9, 9 }, new[] { 4, 2, 0, 0 }, new[] { 5, 0, 0, 0 });
            string id = w.NewBill();
            // A gets 3 and 2 against its demand of 4 and 2.
            w.Enter(id, w.A, 3, 2);
            // The table lists sizes Z0 and Z1 and one row per region code and colour: A's row
            // shows demand 4, bd 3 as entered, and owed still 4.
            var mxb = JObject.Parse(CallOk("business.virtual.firstfh.mxb.get", new { id, depot_id = w.Warehouse, system_menu_id = Standard }).Data);
            Assert.Equal(new[] { "Z0", "Z1" }, mxb["sizes"].Select(s => (string)s["sizeid"]));
            var a = mxb["datas"].Single(r => (string)r["depotid"] == "R" + w.A && (string)r["colorid"] == "C0");
            Assert.Equal("4|3|4", (int)a["xq_Z0"] + "|" + (int)a["bd_Z0"] + "|" + (int)a["qf_Z0"]);
        }
    }
}
