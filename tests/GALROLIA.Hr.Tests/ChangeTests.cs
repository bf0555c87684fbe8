/*
 * Tests for moving allocatable stock between regions through the host's API calls, each test
 * building its own Regions fixture. The fixture seeds regions, shop orders and region stock partly
 * through the APIs and partly with direct SQL. Manual bills are created with change.bill.save and
 * then filled one target region at a time. Applications start from a target region through
 * changesq.sure and produce one bill per source region. Results are read from API responses and
 * straight from the tables, and posting and reversing are checked by comparing each region's
 * kf_num before and after.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static GALROLIA.Hr.Tests.TestData;

namespace GALROLIA.Hr.Tests
{
    /// <summary>区域调整: allocatable stock moved between regions, by hand or on a region's application</summary>
    public class ChangeTests
    {
        /// <summary>
        /// The two system_menu_id values that bills are opened under; the same bill reads back with
        /// a different setdepot_id depending on which one is passed.
        /// </summary>
        private const string Standard = "6002406", Jhf = "6002453";

        /// <summary>three enabled regions A, B, C with a shop each; A holds 8 and B 5 of SKU[0,0]; C's shop ordered 6 of it, A's 1;
        /// the signed-in user operates region A only</summary>
        private class Regions
        {
            public long Style, ShopA, ShopC;
            public long[] Colors, Sizes;
            /// <summary>
            /// Indexed [colour, size]; every test in this class works only on Sku[0,0], the first
            /// size of the first colour.
            /// </summary>
            public long[,] Sku;
            public string A, B, C;

            /// <summary>
            /// Order matters: the regions are enabled before the signed-in user is ticked and
            /// merged as an operator of A alone, so later calls run with A's rights and are refused
            /// on B's bills.
            /// </summary>
            public Regions()
            {
                // Receives B's shop id; nothing reads it afterwards.
                long shop;
                Sku = NewStyle(out Style, out Colors, out Sizes);
                A = NewRegionWithShop(out ShopA);
                B = NewRegionWithShop(out shop);
                C = NewRegionWithShop(out ShopC);
                // states "1" enables each region and d_types "0" gives it a single calculation
                // type.
                foreach (string region in new[] { A, B, C })
                    CallOk("business.virtual.regiondpt.save2", new { id = region, code = "R" + region, name = "区域" + region, states = "1", d_types = "0" });
                // The signed-in user's id is read from the User_Id setting, ticked, and then taken
                // by mergeusers into A only; B and C get no operator.
                Tick("power_user", long.Parse(Cloud.Public.ConfigHelper.GetValue("User_Id")));
                CallOk("business.virtual.regiondpt.mergeusers", new { code = A });
                // Region stock is seeded directly: A holds 8 and B holds 5 of Sku[0,0], and C has
                // no row, so Kf(C) reads 0 until something posts into it.
                Sql("INSERT INTO c_hr_b_stock (depot_id, clothing_id, kf_num) VALUES (@a, @sku, 8), (@b, @sku, 5)", new { a = A, b = B, sku = Sku[0, 0] });
                foreach (var order in new[] { new { shop = ShopC, nums = 6 }, new { shop = ShopA, nums = 1 } })
                {
                    // Each order is inserted already confirmed (sure 1); C's order of 6 is what
                    // the application query later reports as C's owed quantity.
                    Sql(@"INSERT INTO u_indent (id, code, depot_id, d_type, sure, sure_date, ov_sure) VALUES (@id, 'U', @shop, 0, 1, '2026-06-01', 0);
INSERT INTO u_indentsub (id, code, clothing_id, nums) VALUES (@line, @id, @sku, @nums)", new { id = NewId(), order.shop, line = NewId(), sku = Sku[0, 0], order.nums });
                }
                // The style is ticked last, so the bill and application calls that pick styles
                // find it.
                Tick("power_sty", Style);
            }

            public int Kf(string region)
            {
                // A region with no stock row counts as 0 instead of failing the test.
                var row = Sql("SELECT kf_num FROM c_hr_b_stock WHERE depot_id = @region AND clothing_id = @sku", new { region, sku = Sku[0, 0] });
                return row.Count == 0 ? 0 : row[0].GetInt32("kf_num");
            }

            /// <summary>a bill moving stock out of A, to B and C</summary>
            public string NewBill()
            {
                // The saved header's id comes back inside Data as a JSON object; calc with ids
                // "(B,C)" then records B and C as the bill's target regions in c_hr_first_fhdpt.
                string id = (string)JObject.Parse(CallOk("business.virtual.change.bill.save", new { setdepot_id = A, comment = "调整" }).Data)["id"];
                CallOk("business.virtual.change.bill.calc", new { id, depot_id = A, ids = "(" + B + "," + C + ")" });
                return id;
            }

            public Cloud.Public.CloudDataEntity Save(string id, string target, int nums)
            {
                // The style line's own id, looked up by bill id, is sent as style_code; Single
                // fails the test unless the bill has exactly one style line.
                string style_code = Sql("SELECT id FROM c_hr_first_fhstyle WHERE code = @id", new { id }).Single().GetString("id");
                // Sends one line for Sku[0,0] to the target; Call is used instead of CallOk so
                // tests can inspect refusals, such as asking for more than A's 8.
                return Call("business.virtual.change.stylesub.save", new
                {
                    id, style_id = Style, style_code, setdepot_id = A, depot_id = target, color_id = Colors[0],
                    subs = new[] { new { clothing_id = Sku[0, 0], nums, depot_id = target } }
                });
            }
        }

        /// <summary>
        /// Runs one status step named by typename and returns only its message; an empty string
        /// means the step succeeded.
        /// </summary>
        private static string Edit(string api, string id, string typename)
        {
            return Call(api, new { id, typename, date = "2026-06-20" }).MessageInfo;
        }

        [Fact]
        public void BillsAreListedAndOpenedOnBothMenus()
        {
            var r = new Regions();
            string id = r.NewBill();
            r.Save(id, r.B, 3);
            // Filtering on region A finds the bill with A's name as its source, while an empty
            // region list "()" yields no records at all.
            var list = Rows(CallOk("business.virtual.change.bills.get", new { pageindex = 1, pagesize = 10, filter_region = "1", regions = "(" + r.A + ")", filter_cr_user = "1" }));
            Assert.Equal("区域" + r.A, (string)list.Single()["setdepots"]);
            Assert.Equal(0, CallOk("business.virtual.change.bills.get", new { pageindex = 1, pagesize = 10, filter_region = "1", regions = "()" }).RecordCount);

            // Under Standard the bill reads back with B as setdepot_id and the entered 3 as colour
            // 0's bc_nums; under Jhf the same bill shows A.
            var standard = JObject.Parse(CallOk("business.virtual.change.bill.get", new { id, system_menu_id = Standard }).Data);
            Assert.Equal(r.B, (string)standard["main"]["setdepot_id"]);
            Assert.Equal(3, (int)standard["styles"].Single(s => (long)s["color_id"] == r.Colors[0])["bc_nums"]);
            var jhf = JObject.Parse(CallOk("business.virtual.change.bill.get", new { id, system_menu_id = Jhf }).Data);
            Assert.Equal(r.A, (string)jhf["main"]["setdepot_id"]);
        }

        [Fact]
        public void ManualBillChoosesRegionsAndStylesAndKeepsWithinTheSourcesStock()
        {
            var r = new Regions();
            string id = r.NewBill();
            // calc registered exactly B and C as targets; both sides are sorted so their order
            // does not matter.
            Assert.Equal(new[] { r.B, r.C }.OrderBy(x => x), Sql("SELECT depot_id FROM c_hr_first_fhdpt WHERE code = @id", new { id }).Select(d => d.GetString("depot_id")).OrderBy(x => x));
            // B takes 5 of A's 8 and Data echoes the 5; adding 4 for C would make 9 > 8, so it is
            // refused, while 3 uses up A's stock exactly.
            Assert.Equal("5", r.Save(id, r.B, 5).Data);
            Assert.StartsWith("调整数不能超出虚拟区域的可分数", r.Save(id, r.C, 4).MessageInfo);
            Assert.True(r.Save(id, r.C, 3).Success);

            foreach (string menu in new[] { Standard, Jhf })
            {
                // C's 本次调整 row holds 3 in the SKU column under both menus.
                var detail = JObject.Parse(CallOk("business.virtual.change.detail.get", new { id, style_id = r.Style, depot_id = r.A, color_id = r.Colors[0], system_menu_id = menu }).Data);
                Assert.Equal(3, (int)detail["datas"].Single(d => (string)d["depot_id"] == r.C && (string)d["itemname"] == "本次调整")[r.Sku[0, 0].ToString()]);
                // The size view shows 8 under Z0, which equals 5 + 3 across both targets, even
                // though it is queried for C.
                var sizes = Rows(CallOk("business.virtual.change.stylesub.get", new { id, style_id = r.Style, depot_id = r.C, color_id = r.Colors[0], colorid = "C0", colorname = "C0", system_menu_id = menu }));
                Assert.Equal(8, (int)sizes.Single(s => (string)s["类型名称"] == "本次调整")["Z0"]);
            }

            // Removing C as a target and refreshing leaves lines for B only; deleting the styles
            // and then the bill clears the style rows and the header.
            CallOk("business.virtual.change.dpts.del", new { id, ids = "(" + r.C + ")" });
            CallOk("business.virtual.change.bill.refresh", new { id, depot_id = r.A });
            Assert.Equal(new[] { r.B }, Sql("SELECT DISTINCT regiondpt_id FROM c_hr_first_fhsub WHERE code = @id", new { id }).Select(d => d.GetString("regiondpt_id")));
            CallOk("business.virtual.change.styles.del", new { id });
            Assert.Empty(Sql("SELECT id FROM c_hr_first_fhstyle WHERE code = @id", new { id }));
            CallOk("business.virtual.change.del", new { id });
            Assert.Empty(Sql("SELECT id FROM c_hr_first_fh WHERE id = @id", new { id }));
        }

        [Fact]
        public void PostingMovesStockFromTheSourceToEachTarget()
        {
            var r = new Regions();
            string id = r.NewBill();
            // Review is refused while the bill has no lines, and posting is refused before review.
            Assert.Equal("没有明细，不允许操作！", Edit("business.virtual.change.edit", id, "审核"));
            r.Save(id, r.B, 2);
            r.Save(id, r.C, 3);
            Assert.Equal("非审核状态的单不允许登账！", Edit("business.virtual.change.edit", id, "登账"));
            // Review, unreview, review and post succeed in that order; reversing the posting is
            // refused on this API, and a posted bill can no longer be saved.
            Assert.Equal("", Edit("business.virtual.change.edit", id, "审核"));
            Assert.Equal("", Edit("business.virtual.change.edit", id, "反审核"));
            Assert.Equal("", Edit("business.virtual.change.edit", id, "审核"));
            Assert.Equal("", Edit("business.virtual.change.edit", id, "登账"));
            Assert.Equal("不允许反登账！", Edit("business.virtual.change.edit", id, "反登账"));
            Assert.Equal("非草稿状态的单不允许编辑！", Call("business.virtual.change.bill.save", new { id, setdepot_id = r.C, comment = "改" }).MessageInfo);
            // Posting moved 2 to B and 3 to C out of A: A 8 - 5 = 3, B 5 + 2 = 7, C 0 + 3 = 3.
            Assert.Equal("3|7|3", r.Kf(r.A) + "|" + r.Kf(r.B) + "|" + r.Kf(r.C));
            // The header ends with states 2 and sure 1; the joined string follows the column order
            // of the SELECT.
            Assert.Equal("2|1", string.Join("|", Sql("SELECT states, sure FROM c_hr_first_fh WHERE id = @id", new { id }).Single().Values));
        }

        [Fact]
        public void ApplicationMakesOneBillPerSourceRegionWithItsOwnLines()
        {
            var r = new Regions();
            // C's own view: its shop ordered 6, so qf_Z0 is 6, and C holds no stock, so sjkf_Z0 is
            // null and prints as empty.
            var mine = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.changesq.query1", new { regiondpt_id = r.C }).Data)["data"]).Single();
            Assert.Equal("6|", (int)mine["qf_Z0"] + "|" + (int?)mine["sjkf_Z0"]);
            // The view of other regions shows A's actual allocatable 8 for the same size.
            var others = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.changesq.query2", new { regiondpt_id = r.C, style_id = r.Style, color_id = r.Colors[0] }).Data)["data"]);
            Assert.Equal(8, (int)others.Single(o => (string)o["regiondpt_id"] == r.A)["sjkf_Z0"]);

            // The application asks 2 from A and 1 from B, all for C.
            var data = new[] { new { regiondpt_id = r.A, style_id = r.Style, color_id = r.Colors[0], sizeid = "Z0", nums = "2" },
                new { regiondpt_id = r.B, style_id = r.Style, color_id = r.Colors[0], sizeid = "Z0", nums = "1" } };
            CallOk("business.virtual.changesq.sure", new { regiondpt_id = r.C, data });
            // dtype 2 marks the bills made from the application; ordering by nums puts B's 1
            // before A's 2.
            var bills = Sql(@"SELECT a.setdepot_id, b.regiondpt_id, b.nums, b.x_nums FROM c_hr_first_fh a INNER JOIN c_hr_first_fhsub b ON b.code = a.id
WHERE a.dtype = 2 AND a.setdepot_id IN (@a, @b) ORDER BY b.nums", new { a = r.A, b = r.B });
            // Each source region got a bill of its own, every line targets C, and x_nums equals
            // nums when the bill is created.
            Assert.Equal(new[] { r.B + ">" + r.C + ":1:1", r.A + ">" + r.C + ":2:2" },
                bills.Select(b => b.GetString("setdepot_id") + ">" + b.GetString("regiondpt_id") + ":" + b.GetString("nums") + ":" + b.GetString("x_nums")));
        }

        [Fact]
        public void TheSourceRegionReviewsPostsAndReversesAnApplication()
        {
            var r = new Regions();
            var data = new[] { new { regiondpt_id = r.A, style_id = r.Style, color_id = r.Colors[0], sizeid = "Z0", nums = "2" },
                new { regiondpt_id = r.B, style_id = r.Style, color_id = r.Colors[0], sizeid = "Z0", nums = "1" } };
            CallOk("business.virtual.changesq.sure", new { regiondpt_id = r.C, data });
            // There is one application bill per source region, found by setdepot_id and dtype 2.
            string fromA = Sql("SELECT id FROM c_hr_first_fh WHERE setdepot_id = @a AND dtype = 2", new { a = r.A }).Single().GetString("id");
            string fromB = Sql("SELECT id FROM c_hr_first_fh WHERE setdepot_id = @b AND dtype = 2", new { b = r.B }).Single().GetString("id");

            // A raises the quantity for C from the applied 2 to 4; the query then shows bc 4 (this
            // bill), sq 2 (applied) and sjkf 8 (A's stock).
            CallOk("business.virtual.change.sub.edit", new { id = fromA, style_id = r.Style, color_id = r.Colors[0], regiondpt_id = r.C, sizeid = "Z0", nums = 4 });
            var sub = JArray.Parse((string)JObject.Parse(CallOk("business.virtual.change.sub.query", new { id = fromA, style_id = r.Style, color_id = r.Colors[0] }).Data)["data"]).Single();
            Assert.Equal("4|2|8", (int)sub["bc_Z0"] + "|" + (int)sub["sq_Z0"] + "|" + (int)sub["sjkf_Z0"]);
            // save2 updates an existing bill, but without an id it refuses to create one, so these
            // bills only come from applications.
            CallOk("business.virtual.change.bill.save2", new { id = fromA, comment = "同意" });
            Assert.Equal("不允许新增区域调整单，请做区域调整申请！", Call("business.virtual.change.bill.save2", new { comment = "新" }).MessageInfo);

            // The user operates A only, so a step on B's bill is refused.
            Assert.Equal("此登录账号没有调出区域的操作权限！", Edit("business.virtual.change.edit2", fromB, "审核"));
            Assert.Equal("", Edit("business.virtual.change.edit2", fromA, "审核"));
            // Posting moves 4 from A to C, giving 8 - 4 = 4 and 0 + 4 = 4.
            Assert.Equal("", Edit("business.virtual.change.edit2", fromA, "登账"));
            Assert.Equal("4|4", r.Kf(r.A) + "|" + r.Kf(r.C));
            // Reversal restores 8 and 0; a second reversal is refused because the bill is no
            // longer posted.
            Assert.Equal("", Edit("business.virtual.change.edit2", fromA, "反登账"));
            Assert.Equal("8|0", r.Kf(r.A) + "|" + r.Kf(r.C));
            Assert.Equal("非登账状态的单不允许反登账！", Edit("business.virtual.change.edit2", fromA, "反登账"));
        }
    }
}
