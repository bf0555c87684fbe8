/*
 * Drives the region stock-up indent bill through its API. The tests cover creating and saving
 * drafts, merging posted shop orders into a bill, and setting quantities per SKU. They also cover
 * adding styles, the audit and posting workflow, listing, deleting, and looking up regions.
 * NewOrder writes shop orders straight to the tables so that merge has data to draw on. NewBill
 * creates a draft through the save call. EditSub and ZNums read back the bill total, which each
 * change to the lines keeps in step. The tests check both the figures returned and the messages of
 * calls the bill must refuse in its current state.
 */
using System.Linq;
using CloudHost;
using Newtonsoft.Json.Linq;
using Xunit;
using static GALROLIA.Hr.Tests.TestData;

namespace GALROLIA.Hr.Tests
{
    /// <summary>分区备量单: a region's stock-up indent</summary>
    public class RegionIndentTests
    {
        /// <summary>
        /// Writes one order header and one line. type goes to d_type, sure marks the order posted,
        /// and date goes to sure_date, the date the merge range is compared with.
        /// </summary>
        private static void NewOrder(long shop, int type, int sure, string date, long sku, int nums)
        {
            long id = NewId();
            Sql("INSERT INTO u_indent (id, depot_id, d_type, sure, sure_date, ov_sure) VALUES (@id, @shop, @type, @sure, @date, 0);"
                + "INSERT INTO u_indentsub (id, code, clothing_id, nums) VALUES (@sub, @id, @sku, @nums)",
                new { id, shop, type, sure, date, sub = NewId(), sku, nums });
        }

        /// <summary>
        /// Saves a new draft for the region, checks that the returned code is twelve digits, and
        /// gives the new bill's id.
        /// </summary>
        private static string NewBill(string region, string comment = "备量")
        {
            var saved = JObject.Parse(CallOk("business.virtual.regionindent.save", new { regiondpt_id = region, selltype = "订货", comment }).Data);
            Assert.Matches("^[0-9]{12}$", (string)saved["code"]);
            return (string)saved["id"];
        }

        /// <summary>
        /// Reads the stored bill total straight from c_hr_virtual_indent rather than through the
        /// API.
        /// </summary>
        private static int ZNums(string id)
        {
            return Sql("SELECT znums FROM c_hr_virtual_indent WHERE id = @id", new { id }).Single().GetInt32("znums");
        }

        /// <summary>
        /// Sets, not adds to, the quantity of one colour and size of a style. The reply data is the
        /// bill's new total as a string.
        /// </summary>
        private static string EditSub(string id, long style, long color, long size, int nums)
        {
            return CallOk("business.virtual.regionindent.editsub", new { id, style_id = style, color_id = color, size_id = size, nums }).Data;
        }

        [Fact]
        public void DelSubWithoutIdIsRefusedByTheParameterCheck()
        {
            // Calls the host directly with raw JSON so that the empty id reaches the parameter
            // check.
            var result = ApiHost.Call("business.virtual.regionindent.delsub", "{\"id\":\"\"}");

            Assert.False(result.Success);
            Assert.Contains("[id]", result.MessageInfo);
        }

        [Fact]
        public void MergeTakesThePostedOrdersOfTheRegionsShopsInTheDatesAndTypes()
        {
            long style, shop, other = NewId();
            long[] colors, sizes;
            var sku = NewStyle(out style, out colors, out sizes);
            string region = NewRegionWithShop(out shop);
            // The first two orders are posted, in range, and of types 0 and 1 on sku[0,0], so
            // together they give 5 + 4 = 9. The time of day on the first date still falls inside
            // the range.
            NewOrder(shop, 0, 1, "2026-05-02 10:00", sku[0, 0], 5);
            NewOrder(shop, 1, 1, "2026-05-03", sku[0, 0], 4);
            NewOrder(shop, 4, 1, "2026-05-03", sku[1, 1], 7);   // 买断
            NewOrder(shop, 3, 1, "2026-05-03", sku[1, 1], 50);  // 代销, not ticked
            NewOrder(shop, 0, 0, "2026-05-03", sku[0, 1], 50);  // not posted
            NewOrder(shop, 0, 1, "2026-06-01", sku[0, 1], 50);  // after the range
            NewOrder(other, 0, 1, "2026-05-03", sku[0, 1], 50); // not a shop of the region
            string id = NewBill(region);

            // Only dh_flag, bh_flag and md_flag are set, and use_style and use_depot are both 0.
            CallOk("business.virtual.regionindent.merge", new
            {
                id, regiondpt_id = region, begdate = "2026-05-01", enddate = "2026-05-31", use_style = "0", use_depot = "0",
                dh_flag = "1", bh_flag = "1", ph_flag = "0", md_flag = "1", dx_flag = "0"
            });

            var lines = Rows(CallOk("business.virtual.regionindent.billnums.query", new { id }));
            // One line per SKU, in this order: 9 for sku[0,0] and 7 for sku[1,1]. The four
            // excluded orders add nothing.
            Assert.Equal(new[] { "K" + sku[0, 0] + ":9", "K" + sku[1, 1] + ":7" }, lines.Select(l => (string)l["clothingid"] + ":" + (int)l["nums"]));
            // The total 16 is 9 + 7.
            Assert.Equal(16, ZNums(id));

            // With every type flag at 0 the merge is refused, and the total of 16 stays unchanged.
            Assert.Equal("请选择需求类型！", Call("business.virtual.regionindent.merge", new
            {
                id, regiondpt_id = region, begdate = "2026-05-01", enddate = "2026-05-31", use_style = "0", use_depot = "0",
                dh_flag = "0", bh_flag = "0", ph_flag = "0", md_flag = "0", dx_flag = "0"
            }).MessageInfo);
            Assert.Equal(16, ZNums(id));
        }

        [Fact]
        public void OpenShowsHeaderStylesAndTheColourSizeGrid()
        {
            long style, shop;
            long[] colors, sizes;
            NewStyle(out style, out colors, out sizes);
            string id = NewBill(NewRegionWithShop(out shop), "打开");
            EditSub(id, style, colors[1], sizes[0], 3);

            var bill = JObject.Parse(CallOk("business.virtual.regionindent.get", new { id, keywords = "" }).Data);
            // main and style come back as JSON strings inside the data, so each needs a second
            // parse.
            Assert.Equal("打开", (string)JObject.Parse((string)bill["main"])["comment"]);
            Assert.Equal(3, (int)JArray.Parse((string)bill["style"]).Single()["nums"]);
            // getstyle filters by keyword: the style's code finds it, and an unknown word finds
            // nothing.
            Assert.Single(Rows(CallOk("business.virtual.regionindent.getstyle", new { id, keywords = "ST" + style })));
            Assert.Empty(Rows(CallOk("business.virtual.regionindent.getstyle", new { id, keywords = "nothing" })));

            var grid = JObject.Parse(CallOk("business.virtual.regionindent.getsub", new { id, style_id = style }).Data);
            Assert.Equal(new[] { "Z0", "Z1" }, JArray.Parse((string)grid["sizes"]).Select(s => (string)s["sizeid"]));
            var datas = JArray.Parse((string)grid["datas"]);
            // The grid holds four cells although only one was set, so cells without a line still
            // appear.
            Assert.Equal(4, datas.Count);
            Assert.Equal(3, (int)datas.Single(d => (long)d["color_id"] == colors[1] && (long)d["size_id"] == sizes[0])["nums"]);
        }

        [Fact]
        public void SaveEditsOnlyADraft()
        {
            long shop;
            string region = NewRegionWithShop(out shop);
            string id = NewBill(region);
            // Saving with an existing id changes the draft's type and comment in place, and
            // cr_name is not left empty.
            CallOk("business.virtual.regionindent.save", new { id, regiondpt_id = region, selltype = "补货", comment = "改" });
            var row = Sql("SELECT selltype, comment, cr_name FROM c_hr_virtual_indent WHERE id = @id", new { id }).Single();
            Assert.Equal("补货|改", row.GetString("selltype") + "|" + row.GetString("comment"));
            Assert.False(string.IsNullOrEmpty(row.GetString("cr_name")));

            // Forcing states to 1 in the table makes the bill a non-draft, which save refuses.
            Sql("UPDATE c_hr_virtual_indent SET states = 1 WHERE id = @id", new { id });
            Assert.Equal("非草稿状态的单不允许保存！", Call("business.virtual.regionindent.save", new { id, comment = "x" }).MessageInfo);
        }

        [Fact]
        public void QuantitiesAreEditedPerSkuAndTheTotalFollows()
        {
            long style, shop;
            long[] colors, sizes;
            NewStyle(out style, out colors, out sizes);
            string id = NewBill(NewRegionWithShop(out shop));

            // Each call returns the new total: 5, then 5 + 2 = 7, then resetting size 0 to 7 gives
            // 7 + 2 = 9, and setting size 0 to 0 leaves 2.
            Assert.Equal("5", EditSub(id, style, colors[0], sizes[0], 5));
            Assert.Equal("7", EditSub(id, style, colors[0], sizes[1], 2));
            Assert.Equal("9", EditSub(id, style, colors[0], sizes[0], 7));
            Assert.Equal(9, ZNums(id));
            Assert.Equal("2", EditSub(id, style, colors[0], sizes[0], 0));
            // A colour id that does not belong to the style is refused.
            Assert.Equal("未找到款色明细表内容或货号不存在！",
                Call("business.virtual.regionindent.editsub", new { id, style_id = style, color_id = NewId(), size_id = sizes[0], nums = 1 }).MessageInfo);

            // Removing the style removes its lines and brings the total to 0; ISNULL covers a
            // total left null.
            CallOk("business.virtual.regionindent.delstyle", new { id, style_id = style });
            Assert.Empty(Rows(CallOk("business.virtual.regionindent.getstyle", new { id, keywords = "" })));
            Assert.Equal(0, Sql("SELECT ISNULL(znums, 0) AS n FROM c_hr_virtual_indent WHERE id = @id", new { id }).Single().GetInt32("n"));

            EditSub(id, style, colors[1], sizes[1], 4);
            // delsub with only the bill id and no SKU removes every line, and the total drops to
            // 0.
            CallOk("business.virtual.regionindent.delsub", new { id });
            Assert.Empty(Rows(CallOk("business.virtual.regionindent.billnums.query", new { id })));
            Assert.Equal(0, ZNums(id));
        }

        [Fact]
        public void AddStyleAddsTickedReleasedStylesOnce()
        {
            long style, unreleased, shop;
            long[] colors, sizes;
            var sku = NewStyle(out style, out colors, out sizes);
            NewStyle(out unreleased, out colors, out sizes);
            // Removing the second style from u_fh_fhstyle leaves only the first one listed there,
            // though both are ticked below.
            Sql("DELETE FROM u_fh_fhstyle WHERE style_id = @unreleased", new { unreleased });
            string id = NewBill(NewRegionWithShop(out shop));
            Tick("power_sty", style, unreleased);

            // Two calls still yield a single line: the listed style is added once, with quantity 0
            // on sku[1,1]. The other style is not added at all.
            CallOk("business.virtual.regionindent.addstyle", new { id });
            CallOk("business.virtual.regionindent.addstyle", new { id });

            var line = Sql("SELECT style_id, clothing_id, nums FROM c_hr_virtual_indentsub WHERE code = @id", new { id }).Single();
            Assert.Equal(style, long.Parse(line.GetString("style_id")));
            Assert.Equal(sku[1, 1], long.Parse(line.GetString("clothing_id")));
            Assert.Equal(0, line.GetInt32("nums"));
        }

        [Fact]
        public void WorkflowAuditsPostsAndRefusesOutOfOrderSteps()
        {
            long style, shop;
            long[] colors, sizes;
            NewStyle(out style, out colors, out sizes);
            string id = NewBill(NewRegionWithShop(out shop));
            // Returns the message of one workflow call, which is empty when the step succeeds.
            System.Func<string, string, string> step = (typename, date) =>
                Call("business.virtual.regionindent.editstates", new { id, typename, date }).MessageInfo;

            Assert.Equal("没有明细，不允许操作！", step("审核", "2026-07-01"));
            EditSub(id, style, colors[0], sizes[0], 1);
            // Before any audit, both posting and un-auditing the draft are refused.
            Assert.Equal("非审核状态的单不允许登账！", step("登账", "2026-07-01"));
            Assert.Equal("非审核状态的单不允许反审核！", step("反审核", ""));
            Assert.Equal("", step("审核", "2026-07-01"));
            // A second audit is refused. Un-auditing returns the bill to draft so it can be
            // audited again with a new date.
            Assert.Equal("非草稿状态的单不允许审核！", step("审核", "2026-07-01"));
            Assert.Equal("", step("反审核", ""));
            Assert.Equal("", step("审核", "2026-07-02"));
            Assert.Equal("", step("登账", "2026-07-03"));
            // Once posted, the bill can be neither un-posted nor edited.
            Assert.Equal("不允许反登账！", step("反登账", ""));
            Assert.Equal("非草稿状态的单不允许操作！", Call("business.virtual.regionindent.editsub",
                new { id, style_id = style, color_id = colors[0], size_id = sizes[0], nums = 5 }).MessageInfo);

            var row = Sql("SELECT states, sure, chk_date, sure_date FROM c_hr_virtual_indent WHERE id = @id", new { id }).Single();
            // chk_date holds the second audit's 2026-07-02, replacing the first audit's 07-01, and
            // sure_date holds the posting's 07-03.
            Assert.Equal("2|1|2026-07-02|2026-07-03", row.GetString("states") + "|" + row.GetString("sure") + "|"
                + row.GetDateTime("chk_date").ToString("yyyy-MM-dd") + "|" + row.GetDateTime("sure_date").ToString("yyyy-MM-dd"));

            // Of the bill's dates, only the posting date of 07-03 lies in the 07-03 to 07-04
            // range. Every row listed is at states 2.
            var list = Rows(CallOk("business.virtual.regionindent.pager", new { pageindex = 1, pagesize = 1000, filter_states = "2", filter_date = "2", filter_begdate = "2026-07-03", filter_enddate = "2026-07-04" }));
            Assert.Contains(id, list.Select(r => (string)r["id"]));
            Assert.All(list, r => Assert.Equal(2, (int)r["states"]));
        }

        [Fact]
        public void PagerFindsBillsBySearchTextAndRegion()
        {
            long shop;
            string region = NewRegionWithShop(out shop);
            // The search text carries a new id, so no other bill can match it.
            string text = "找" + NewId();
            string id = NewBill(region, text);
            NewBill(region);

            var found = CallOk("business.virtual.regionindent.pager", new { pageindex = 1, pagesize = 10, filter_search_text = text });
            Assert.Equal(1, found.RecordCount);
            Assert.Equal(id, (string)Rows(found).Single()["id"]);
            // RecordCount counts both of the region's bills even with pagesize 1, and an empty
            // region list matches none.
            Assert.Equal(2, CallOk("business.virtual.regionindent.pager", new { pageindex = 1, pagesize = 1, filter_region = "1", regions = "(" + region + ")" }).RecordCount);
            Assert.Equal(0, CallOk("business.virtual.regionindent.pager", new { pageindex = 1, pagesize = 1, filter_region = "1", regions = "()" }).RecordCount);
        }

        [Fact]
        public void DelRemovesADraftWithItsLinesButNotAnAuditedBill()
        {
            long style, shop;
            long[] colors, sizes;
            NewStyle(out style, out colors, out sizes);
            string region = NewRegionWithShop(out shop);
            string draft = NewBill(region), audited = NewBill(region);
            EditSub(draft, style, colors[0], sizes[0], 1);
            EditSub(audited, style, colors[0], sizes[0], 1);
            // Only the second bill is audited before the deletions.
            CallOk("business.virtual.regionindent.editstates", new { id = audited, typename = "审核", date = "2026-07-01" });

            CallOk("business.virtual.regionindent.del", new { id = draft });
            // Both the draft's lines and its header are gone.
            Assert.Empty(Sql("SELECT id FROM c_hr_virtual_indentsub WHERE code = @draft UNION ALL SELECT id FROM c_hr_virtual_indent WHERE id = @draft", new { draft }));
            Assert.Equal("非草稿状态的单不允许删除！", Call("business.virtual.regionindent.del", new { id = audited }).MessageInfo);
        }

        [Fact]
        public void RegionLookUpListsAllOrTheEnabledOnesOfTheOperator()
        {
            long shop;
            string enabled = NewRegionWithShop(out shop);
            // Saving without states creates a region that the enable list leaves out. The first
            // region is then saved again with states 1.
            string draft = CallOk("business.virtual.regiondpt.save2", new { code = "R" + NewId(), name = "草稿", d_types = "0" }).Data;
            CallOk("business.virtual.regiondpt.save2", new { id = enabled, code = "E" + enabled, name = "启用", states = "1", d_types = "0" });

            var all = Rows(CallOk("business.virtual.rdpt.query", new { typename = "all" })).Select(r => (string)r["id"]).ToList();
            Assert.Contains(enabled, all);
            Assert.Contains(draft, all);
            var enable = Rows(CallOk("business.virtual.rdpt.query", new { typename = "enable" })).Select(r => (string)r["id"]).ToList();
            Assert.Contains(enabled, enable);
            Assert.DoesNotContain(draft, enable);

            // With userpower 1 the enabled region stays hidden. It appears only after Tick is run
            // on power_user with the configured User_Id and mergeusers is run for that region.
            Assert.DoesNotContain(enabled, Rows(CallOk("business.virtual.rdpt.query", new { typename = "enable", userpower = "1" })).Select(r => (string)r["id"]));
            Tick("power_user", long.Parse(Cloud.Public.ConfigHelper.GetValue("User_Id")));
            CallOk("business.virtual.regiondpt.mergeusers", new { code = enabled });
            Assert.Contains(enabled, Rows(CallOk("business.virtual.rdpt.query", new { typename = "enable", userpower = "1" })).Select(r => (string)r["id"]));
        }
    }
}
