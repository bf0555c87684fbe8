/*
 * Tests for second-level distribution bills, which share a region's allocatable stock out to its
 * shops and, on posting, turn into quota rows. Each test builds a fresh Region, creates a bill
 * with NewBill and enters lines through Edit or stylesub.save. It then checks lines, lookups,
 * state changes and stock through SQL and the service's answers. Lines reads c_hr_second_fhsub
 * back as short sorted strings, so a whole bill can be compared in one assert. WithSetting
 * switches a system parameter on around a single block.
 */
using System;
using System.Linq;
using Cloud.Public;
using Newtonsoft.Json.Linq;
using Xunit;
using static GALROLIA.Hr.Tests.TestData;

namespace GALROLIA.Hr.Tests
{
    /// <summary>二级分货: a region's allocatable stock shared out to its shops, posted into quota bills</summary>
    public class SecondFHTests
    {
        /// <summary>a region with two shops, holding 8 of SKU[0,0] and 6 of SKU[0,1]; shop 1 ordered (订货) 7 of SKU[0,0],
        /// shop 2 asked (补货) 4 of SKU[0,0] and 5 of SKU[0,1]</summary>
        internal class Region
        {
            /// <summary>
            /// Ids of the rows the constructor creates. Id is the region's id as save2 returns it,
            /// kept as a string.
            /// </summary>
            public long Warehouse, Style, Shop1, Shop2;
            public long[] Colors, Sizes;
            public long[,] Sku;
            public string Id;

            public Region()
            {
                // NewStyle fills in the style, its colours and sizes and returns the SKU grid,
                // which is used here as [colour, size].
                Sku = NewStyle(out Style, out Colors, out Sizes);
                Warehouse = NewId();
                Shop1 = NewId();
                Shop2 = NewId();
                // The warehouse and both shops become depot rows whose code and short name are "D"
                // plus the id. The listing later shows the warehouse by that code.
                foreach (long depot in new[] { Warehouse, Shop1, Shop2 })
                    Sql("INSERT INTO b_depot (id, depotid, s_name, states, merchant_id, st_level) VALUES (@depot, @code, @code, 1, 1, '01')", new { depot, code = "D" + depot });
                // The region's id comes back in Data. Ticking the two shops before mergedpts puts
                // them into the region.
                Id = CallOk("business.virtual.regiondpt.save2", new { code = "R" + NewId(), name = "区域", d_types = "0,1" }).Data;
                Tick("power_dpt", Shop1, Shop2);
                CallOk("business.virtual.regiondpt.mergedpts", new { code = Id });
                // i / 2 and i % 2 walk i = 0..3 over [0,0], [0,1], [1,0] and [1,1], giving the
                // warehouse 50 of each SKU.
                for (int i = 0; i < 4; i++)
                    Sql("INSERT INTO b_stock (depot_id, clothing_id, k_num, zt_num, p_num, kf_num) VALUES (@w, @sku, 50, 0, 50, 0)", new { w = Warehouse, sku = Sku[i / 2, i % 2] });
                // The region's own allocatable stock is 8 of SKU[0,0] and 6 of SKU[0,1]. This, not
                // the warehouse's 50, is what the bills draw on.
                Sql("INSERT INTO c_hr_b_stock (depot_id, clothing_id, kf_num) VALUES (@r, @a, 8), (@r, @b, 6)", new { r = Id, a = Sku[0, 0], b = Sku[0, 1] });
                // Shop 1's order has d_type 0 and shop 2's requests have d_type 1, all inserted
                // with sure 1. Colour-0 demand is 7 + 4 on size 0 and 5 on size 1, 16 in all.
                Order(Shop1, 0, Sku[0, 0], 7);
                Order(Shop2, 1, Sku[0, 0], 4);
                Order(Shop2, 1, Sku[0, 1], 5);
            }

            private void Order(long shop, int type, long sku, int nums)
            {
                long id = NewId();
                // Header and line are written in one batch, with the line's code holding the
                // header id.
                Sql(@"INSERT INTO u_indent (id, code, setdepot_id, depot_id, d_type, sure, sure_date, ov_sure) VALUES (@id, @code, @w, @shop, @type, 1, '2026-06-01', 0);
INSERT INTO u_indentsub (id, code, clothing_id, nums) VALUES (@sub, @id, @sku, @nums)", new { id, code = "U" + id, w = Warehouse, shop, type, sub = NewId(), sku, nums });
            }

            /// <summary>a new bill with the region's shops and the style chosen</summary>
            public string NewBill()
            {
                // calc builds the bill's shop and style rows from the power_dpt and power_sty
                // ticks, so both are set right before it.
                string id = (string)JObject.Parse(CallOk("business.virtual.secondfh.save", new { setdepot_id = Warehouse, regiondpt_id = Id, comment = "二级" }).Data)["id"];
                Tick("power_dpt", Shop1, Shop2);
                Tick("power_sty", Style);
                CallOk("business.virtual.secondfh.calc", new { id });
                return id;
            }

            /// <summary>
            /// size is an index turned into the size code "Z0" or "Z1". The raw result lets callers
            /// read refusals.
            /// </summary>
            public CloudDataEntity Edit(string id, long shop, string itemtype, int size, int nums)
            {
                return Call("business.virtual.secondfh.sub.edit", new { id, style_id = Style, color_id = Colors[0], depot_id = shop, itemtype, sizeid = "Z" + size, nums });
            }

            /// <summary>the bill's lines as shop(1/2):size:itemtype:nums</summary>
            public string[] Lines(string id)
            {
                // Any shop other than Shop1 shows as 2 and any SKU other than SKU[0,0] as 1.
                // Sorting makes the array independent of row order.
                return Sql("SELECT depot_id, clothing_id, itemtype, nums FROM c_hr_second_fhsub WHERE code = @id", new { id })
                    .Select(r => (long.Parse(r.GetString("depot_id")) == Shop1 ? "1" : "2") + ":" + (long.Parse(r.GetString("clothing_id")) == Sku[0, 0] ? 0 : 1) + ":" + r.GetString("itemtype") + ":" + r.GetInt32("nums"))
                    .OrderBy(x => x).ToArray();
            }

            public int RegionKf(int size)
            {
                // Single throws, failing the test, if the region has no stock row for that SKU.
                return Sql("SELECT kf_num FROM c_hr_b_stock WHERE depot_id = @r AND clothing_id = @sku", new { r = Id, sku = Sku[0, size] }).Single().GetInt32("kf_num");
            }
        }

        private static string State(string id, string typename)
        {
            // An empty MessageInfo means the change was accepted.
            return Call("business.virtual.secondfh.states.edit", new { id, typename, date = "2026-06-10" }).MessageInfo;
        }

        private static void WithSetting(string key, string value, Action action)
        {
            // The finally block sets the key to "false" even when an assertion inside throws, so
            // the switch does not carry into later code. It writes "false" whatever the value was
            // before.
            ConfigHelper.Set(key, value);
            try
            {
                action();
            }
            finally
            {
                ConfigHelper.Set(key, "false");
            }
        }

        [Fact]
        public void BillIsSavedListedOpenedAndDeleted()
        {
            var r = new Region();
            string id = r.NewBill();
            var list = Rows(CallOk("business.virtual.secondfh.list", new { pageindex = 1, pagesize = 10, filter_region = "1", regions = "(" + r.Id + ")" }));
            // Filtered by the region id list, the listing holds only this bill and shows the
            // warehouse by its "D" code.
            Assert.Equal("D" + r.Warehouse, (string)list.Single()["setdepotid"]);

            var bill = JObject.Parse(CallOk("business.vistual.secondfh.bill.get", new { id }).Data);
            Assert.Equal(r.Id, (string)bill["main"]["regiondpt_id"]);
            var red = bill["styles"].Single(s => (long)s["color_id"] == r.Colors[0]);
            // For colour 0, demand xq_nums is 7 + 4 + 5 = 16 and owed qf_nums is also 16.
            // sjkf_nums is the region's 8 + 6 = 14.
            Assert.Equal("16|16|14", (int)red["xq_nums"] + "|" + (int)red["qf_nums"] + "|" + (int)red["sjkf_nums"]);

            CallOk("business.virtual.secondfh.del", new { id });
            // A second delete finds no bill and reports that instead of succeeding.
            Assert.Equal("单据不存在！", Call("business.virtual.secondfh.del", new { id }).MessageInfo);
        }

        [Fact]
        public void ShopsAndStylesComeFromThePickersAndTheirLinesGoWithThem()
        {
            var r = new Region();
            string id = r.NewBill();
            // calc added both shops ticked in NewBill.
            Assert.Equal(new[] { r.Shop1, r.Shop2 }, Sql("SELECT depot_id FROM c_hr_second_fhdpt WHERE code = @id", new { id }).Select(x => long.Parse(x.GetString("depot_id"))).OrderBy(x => x));
            r.Edit(id, r.Shop1, "订货发货", 0, 1);
            r.Edit(id, r.Shop2, "补货发货", 0, 1);

            // With only Shop2 ticked, dpts.del removes that shop and its line and leaves Shop1's.
            Tick("power_dpt", r.Shop2);
            CallOk("business.virtual.secondfh.dpts.del", new { id });
            Assert.Equal(new[] { "1:0:订货发货:1" }, r.Lines(id));
            CallOk("business.virtual.secondfh.bill.refresh", new { id });
            Assert.Single(r.Lines(id));
            // Removing the styles removes every line along with the style rows.
            CallOk("business.virtual.secondfh.styles.del", new { id });
            Assert.Empty(r.Lines(id));
            Assert.Empty(Sql("SELECT id FROM c_hr_second_fhstyle WHERE code = @id", new { id }));
        }

        [Fact]
        public void EntryIsCheckedAgainstOwedAndRegionStockAndTheLookUpsShowIt()
        {
            var r = new Region();
            string id = r.NewBill();
            // 5 is within shop 1's order of 7 and the region's 8, so it is accepted.
            Assert.True(r.Edit(id, r.Shop1, "订货发货", 0, 5).Success);
            Assert.Equal("不允许为负数！", r.Edit(id, r.Shop1, "订货发货", 0, -1).MessageInfo);
            string styleCode = Sql("SELECT id FROM c_hr_second_fhstyle WHERE code = @id", new { id }).Single().GetString("id");
            var tooMany = Call("business.virtual.secondfh.stylesub.save", new
            {
                id, style_id = r.Style, style_code = styleCode, depot_id = r.Shop2, color_id = r.Colors[0], setdepot_id = r.Warehouse, regiondpt_id = r.Id,
                subs = new[] { new { nums = 6, sizeid = "Z1", depot_id = r.Shop2 } }
            });
            // Shop 2 asked for 5 of size Z1, so 6 is refused and the message quotes the owed 5.
            Assert.Equal("分货数不能大于欠分数,欠分：5", tooMany.MessageInfo);
            // A size code the style doesn't have is refused with its own message.
            Assert.Equal("未找到款色明细表内容或货号不存在！", Call("business.virtual.secondfh.stylesub.save", new
            {
                id, style_id = r.Style, style_code = styleCode, depot_id = r.Shop2, color_id = r.Colors[0], setdepot_id = r.Warehouse, regiondpt_id = r.Id,
                subs = new[] { new { nums = 1, sizeid = "Z9", depot_id = r.Shop2 } }
            }).MessageInfo);

            var grid = Rows(CallOk("business.virtual.secondfh.stylesub.get", new { id, style_id = r.Style, color_id = r.Colors[0], depot_id = r.Shop1, colorid = "C0", colorname = "C0" }));
            // What is left to allocate on size 0 is the region's 8 less the 5 just given to shop
            // 1.
            Assert.Equal(3, (int)grid.Single(g => (string)g["类型名称"] == "剩余可分")["Z0"]);
            var detail = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.secondfh.detail.get",
                new { id, style_id = r.Style, color_id = r.Colors[0], retail_days = 7, retail = "1", stock = "1", qf = "1", itemtypes = "订货发货,补货发货" }).Data)["stylec"]);
            var shop1 = detail.Single(d => (long)d["depot_id"] == r.Shop1 && (string)d["itemtype"] == "订货发货");
            // xq_Z0 is shop 1's demand of 7, and 0_Z0 is this bill's 5.
            Assert.Equal("7|5", (int)shop1["xq_Z0"] + "|" + (int)shop1["0_Z0"]);
            var mxb = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.secondfh.mxb.get", new { id }).Data)["stylec"]);
            Assert.Equal(5, (int)mxb.Single(m => (long)m["depot_id"] == r.Shop1 && (long)m["color_id"] == r.Colors[0])["0_Z0"]);
            var nums = Rows(CallOk("business.virtual.secondfh.nums.get", new { id, style_id = r.Style, color_id = r.Colors[0] }));
            // Shop 2's demand over both sizes is 4 + 5 = 9.
            Assert.Equal(9, (int)nums.Single(n => (string)n["depot_id"] == r.Shop2.ToString() && (string)n["typename"] == "需求明细")["sums"]);
            var po = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.secondfh.po.query",
                new { id, depot_id = r.Warehouse, regiondpt_id = r.Id, style_id = r.Style, color_id = r.Colors[0] }).Data)["data"]);
            Assert.Equal(3, (int)po.Single(p => (int)p["flag"] == 1)["xq_Z0"]);
            var bills = JObject.Parse(CallOk("business.virtual.secondfh.dptindent.get", new { id, style_id = r.Style, depot_id = r.Shop2, color_id = r.Colors[0] }).Data)["bills"];
            // 小计 summed over shop 2's order bills gives the same 9.
            Assert.Equal(9, bills.Sum(b => (int)b["小计"]));
        }

        [Fact]
        public void AutoDistributionServesOrdersBeforeReplenishment()
        {
            var r = new Region();
            string id = r.NewBill();
            r.Edit(id, r.Shop2, "补货发货", 0, 2);
            // Automatic distribution replaces the hand-entered 2. On size 0, the region's 8 go
            // first to shop 1's order of 7, leaving 1 for shop 2's request of 4. On size 1, shop
            // 2's 5 fits in the 6 held.
            CallOk("business.virtual.secondfh.autofh.save", new { id });
            Assert.Equal(new[] { "1:0:订货发货:7", "2:0:补货发货:1", "2:1:补货发货:5" }, r.Lines(id));
        }

        [Fact]
        public void PostingMakesOneQuotaPerShopAndTypeAndUsesTheRegionsStock()
        {
            var r = new Region();
            string id = r.NewBill();
            r.Edit(id, r.Shop1, "订货发货", 0, 7);
            r.Edit(id, r.Shop2, "补货发货", 0, 1);
            r.Edit(id, r.Shop2, "补货发货", 1, 5);
            // Posting needs approval first, and approval can be undone and redone before posting.
            Assert.Equal("非审核状态的单不允许登账！", State(id, "登账"));
            Assert.Equal("", State(id, "审核"));
            Assert.Equal("", State(id, "反审核"));
            Assert.Equal("", State(id, "审核"));
            // The posting result's Data lists the ids of the quota rows it created.
            var posted = CallOk("business.virtual.secondfh.states.edit", new { id, typename = "登账", date = "2026-06-10" });
            Assert.Equal("不允许反登账！", State(id, "反登账"));

            var quotas = Sql("SELECT a.id, a.depot_id, a.itemtype, a.d_type, a.vregion_id, (SELECT SUM(b.nums) FROM u_quotasub b WHERE b.code = a.id) AS nums FROM u_quota a WHERE a.vfh_id = @id ORDER BY a.d_type", new { id });
            // The quotas linked to this bill through vfh_id are exactly those the call reported.
            Assert.Equal(JArray.Parse(posted.Data).Select(q => (string)q["id"]).OrderBy(x => x), quotas.Select(q => q.GetString("id")).OrderBy(x => x));
            Assert.Equal(new[] { "订货发货:2:7", "补货发货:3:6" }, quotas.Select(q => q.GetString("itemtype") + ":" + q.GetString("d_type") + ":" + q.GetString("nums")));
            Assert.Equal(r.Id, quotas[0].GetString("vregion_id"));
            // Posting took the stock from the region: 8 − 7 − 1 = 0 on size 0 and 6 − 5 = 1 on
            // size 1.
            Assert.Equal("0|1", r.RegionKf(0) + "|" + r.RegionKf(1));
            Assert.Equal(2, Sql("SELECT states FROM c_hr_second_fh WHERE id = @id", new { id }).Single().GetInt32("states"));
        }

        [Fact]
        public void OwedCheckAndItsSwitchAndDraftQuotasOccupyingStock()
        {
            var r = new Region();
            string id = r.NewBill();
            r.Edit(id, r.Shop2, "补货发货", 1, 6);
            // 6 is above shop 2's owed 5 on size 1. Approval answers with Tag 1, and with P1005011
            // on it answers with Tag 5.
            var over = Call("business.virtual.secondfh.states.edit", new { id, typename = "审核", date = "2026-06-10" });
            Assert.Equal(1, over.Tag);
            WithSetting("SystemParams.P1005011", "true", () => Assert.Equal(5, Call("business.virtual.secondfh.states.edit", new { id, typename = "审核", date = "2026-06-10" }).Tag));

            WithSetting("SystemParams.P1005013", "true", () =>
            {
                // Within the owed 5, the bill approves and posts.
                r.Edit(id, r.Shop2, "补货发货", 1, 5);
                Assert.Equal("", State(id, "审核"));
                CallOk("business.virtual.secondfh.states.edit", new { id, typename = "登账", date = "2026-06-10" });
                // With P1005013 on, posting leaves the region's c_hr_b_stock figure for size 1 at
                // 6.
                Assert.Equal(6, r.RegionKf(1));
                // Yet a new bill shows 5 under yf_nums and 14 − 5 = 9 as sjkf_nums. So the posted
                // quantity still counts against what the region can share.
                var next = JObject.Parse(CallOk("business.vistual.secondfh.bill.get", new { id = r.NewBill() }).Data)["styles"].Single(s => (long)s["color_id"] == r.Colors[0]);
                Assert.Equal("5|9", (int)next["yf_nums"] + "|" + (int)next["sjkf_nums"]);
            });
        }
    }
}
