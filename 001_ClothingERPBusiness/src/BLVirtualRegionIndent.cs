/*
 * Serves the API endpoints for a regional reserve-quantity bill: paging the list, loading and
 * saving the header, editing per-style size and colour quantities, pulling lower-level demand into
 * the bill, and moving it through its states. Each endpoint opens a DbBase, hands the work to
 * DAVirtualRegionIndent and returns JSON text in a CloudDataEntity. States run 0 (draft), 1
 * (audited) and 2 (posted), and most changes are guarded by getstates so they only apply to
 * drafts. Writes that add or remove detail lines run RefreshZNums afterwards so the bill's totals
 * match its remaining lines.
 */
using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.BusinessLogic
{
    //定制需求
    [ApiAttr("星禾定制-虚拟分货分区备量单")]
    public class BLVirtualRegionIndent : BaseBusiness
    {
        #region 单据
        [ApiAttr("business.virtual.regionindent.pager", "单据列表查询")]
        public CloudDataEntity GetBillListPager()
        {
            CloudDataEntity cde = new CloudDataEntity();
            // The DAL fills dpt with one page of rows plus the total row count, which goes into
            // RecordCount so the client can page.
            DbPageTable dpt = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                //获取分页
                dpt.PageIndex = self.Get("pageindex").ToInt32();
                // Page index and size come from request parameters as they are, and the remaining
                // request parameters go to GetBillsPager as filters.
                dpt.PageSize = self.Get("pagesize").ToInt32();
                dpt = dal.GetBillsPager(db, dpt, self.Params);
            }
            cde.Data = JsonHelper.ModelTofastJSON(dpt.Data);
            cde.RecordCount = dpt.RecordCount;
            return cde;
        }
        [ApiAttr("business.virtual.regionindent.get", "单据查询")]
        public CloudDataEntity GetBillInfo()
        {
            CloudDataEntity cde = new CloudDataEntity();
            string id = self.GetDbObject.GetString("id");
            string keywords = self.GetDbObject.GetString("keywords");
            using (DbBase db = self.GetDbBase())
            {
                // The response wraps two JSON strings: "main" holds the header from GetBillInfo,
                // and "style" holds the bill's styles filtered by keywords. The client therefore
                // has to parse the nested values a second time.
                DbObject main = new DbObject();
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                main = dal.GetBillInfo(db, id);
                DbObject dbo = new DbObject();
                dbo.Set("main", JsonHelper.ModelToJson(main));
                dbo.Set("style", JsonHelper.ModelToJson(dal.QueryStyle(db, id, keywords)));
                cde.Data = JsonHelper.ModelToJson(dbo);
            }
            return cde;
        }
        [ApiAttr("business.virtual.regionindent.save", "单据保存")]
        public CloudDataEntity SaveBill()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                Cloud.Public.DataAccess.system.DASystemFormBill formBill = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string id = string.Empty;
                string code = string.Empty;
                DbObject dbo = self.GetDbObject;
                id = dbo.GetString("id");
                code = dbo.GetString("code");
                string regiondpt_id = dbo.GetString("regiondpt_id");
                string selltype = dbo.GetString("selltype");
                string comment = dbo.GetString("comment");
                // An empty id means a new bill. An existing id must still be in draft (states 0),
                // and getstates throws if the bill does not exist.
                if (!string.IsNullOrEmpty(id))
                {
                    if (getstates("c_hr_virtual_indent", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许保存！");
                    }
                    // Only the region, sell type and comment are updated. The code returned below
                    // is echoed back from the request.
                    dal.UpdateBill(db, new { regiondpt_id, selltype, comment }, id);
                }
                else
                {
                    id = self.NewId;
                    // New bills get their code from the form-bill numbering for table
                    // c_hr_virtual_indent and the current user, and start with states, isedit and
                    // sure all at 0.
                    code = formBill.GetCode(db, "c_hr_virtual_indent", self.UserId);
                    var model = new { id, states = 0, code, regiondpt_id, selltype, cr_name = self.UserName, cr_date = self.GetDate, isedit = 0, sure = 0, comment };
                    dal.SaveBill(db, model);
                }
                DbObject outdbo = new DbObject();
                // Returns id and code so the client can keep editing the bill it just created.
                outdbo.Set("id", id);
                outdbo.Set("code", code);
                cde.Data = JsonHelper.ModelToJson(outdbo);
            }
            return cde;
        }
        [ApiAttr("business.virtual.regionindent.delsub", "删除备量明细")]
        public CloudDataEntity DelRegionIndentSub()
        {
            CloudDataEntity cde = new CloudDataEntity();
            string id = self.Get("id").Value;
            // id is required. Deleting detail lines and recomputing totals happen in one
            // transaction.
            self.CheckStringParams("id", id, true, EnumErrorType.ParamsError);
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                db.BeginTransaction();
                dal.DeleteRegionIndentSub(db, id);
                // Must run after the delete so the recomputed totals reflect only the lines that
                // remain.
                dal.RefreshZNums(db, id);
                db.Commit();
            }
            return cde;
        }
        [ApiAttr("business.virtual.regionindent.addstyle", "选款")]
        public CloudDataEntity AddRegionIndentStyle()
        {
            CloudDataEntity cde = new CloudDataEntity();
            string id = self.Get("id").Value;
            self.CheckStringParams("id", id, true, EnumErrorType.ParamsError);
            // DbPower supplies dbp.Database, which SelectSty receives together with the user id,
            // user name and bill id.
            using (DbPower dbp = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                    db.BeginTransaction();
                    dal.SelectSty(db, dbp.Database, self.UserId, self.UserName, id);
                    db.Commit();
                }
            }
            return cde;
        }
        [ApiAttr("business.virtual.regionindent.del", "删除")]
        public CloudDataEntity DelBill()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                string id = self.GetDbObject.GetString("id");
                // The draft check runs on its own connection before the transaction begins.
                if (getstates("c_hr_virtual_indent", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }
                db.BeginTransaction();
                dal.DelBill(db, id);
                db.Commit();
            }
            return cde;
        }
        [ApiAttr("business.virtual.regionindent.editstates", "审核登账")]
        public CloudDataEntity StatesEdit()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                string id = self.GetDbObject.GetString("id");
                string typename = self.GetDbObject.GetString("typename");
                DateTime date = self.GetDbObject.GetDateTime("date");
                string comment = self.GetDbObject.GetString("comment");
                int editcnt = 0;
                // Valid transitions: 审核 moves 0 to 1 and needs at least one detail line; 登账 moves
                // 1 to 2 and sets sure=1; 反审核 moves 1 back to 0. For example, an audited bill with
                // 3 lines that receives 登账 ends with states 2 and sure 1.
                switch (typename)
                {
                    case "审核":
                        if (getstates("c_hr_virtual_indent", id) > 0)
                        {
                            throw new Exception("非草稿状态的单不允许审核！");
                        }
                        if (getsubscnt("c_hr_virtual_indentsub", id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }
                        // Edit returns the number of rows changed, and the check below treats 0 as
                        // a failure.
                        editcnt = dal.Edit(db, new { states = 1, isedit = 1, sure = 0, chk_name = self.UserName, chk_date = date },
                            new { id });
                        break;
                    case "登账":
                        if (getstates("c_hr_virtual_indent", id) != 1)
                        {
                            throw new Exception("非审核状态的单不允许登账！");
                        }
                        if (getsubscnt("c_hr_virtual_indentsub", id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }
                        editcnt = dal.Edit(db, new { states = 2, isedit = 1, sure = 1, sure_name = self.UserName, sure_date = date },
                            new { id });
                        break;
                    case "反审核":
                        if (getstates("c_hr_virtual_indent", id) != 1)
                        {
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                        // Un-auditing overwrites chk_name and chk_date with the current user and
                        // server time instead of clearing them.
                        editcnt = dal.Edit(db, new { states = 0, isedit = 0, sure = 0, chk_name = self.UserName, chk_date = self.GetDate },
                            new { id });
                        break;
                    case "反登账":
                        // After ShowRaiseMessage returns, editcnt is still 0. Any unmatched
                        // typename also leaves it at 0, so in both cases the check below throws.
                        self.ShowRaiseMessage("不允许反登账！");
                        break;
                }
                if (editcnt <= 0)
                {
                    throw new Exception("操作失败！");
                }
            }
            return cde;
        }
        #endregion
        #region 没用部分
        [ApiAttr("business.virtual.rdpt.query", "查询区域仓")]
        public CloudDataEntity GetRegionDpt()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                string type = self.GetDbObject.GetString("typename");
                DbArray da = new DbArray();
                // "all" returns every regional depot and "enable" filters by the userpower
                // parameter and self.User_Id. Any other value serializes an empty DbArray.
                if (type == "all")
                {
                    da = dal.GetVirtualRegionDpt(db);
                }
                else if (type == "enable")
                {
                    da = dal.GetVirtualRegionDptEnable(db, self.GetDbObject.GetString("userpower"), self.User_Id);
                }
                cde.Data = JsonHelper.ModelToJson(da);
            }
            return cde;
        }
        [ApiAttr("business.virtual.regionindent.billnums.query", "查询单据明细")]
        public CloudDataEntity GetRegionBillSubs()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
            string id = self.Get("id").Value;
            using (DbBase db = self.GetDbBase())
            {
                DbArray da = new DbArray();
                // Returns the detail lines of the bill with the given id, with no state check.
                da = dal.GetVirtualRegionBillSubs(db, id);
                cde.Data = JsonHelper.ModelToJson(da);
            }
            return cde;
        }
        #endregion
        #region 款号维护
        [ApiAttr("business.virtual.regionindent.merge", "提取下级需求")]
        public CloudDataEntity MergeIndent()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbPower dbp = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                    string id = self.Get("id").Value;
                    // Extends both dates to cover whole days: begdate D becomes "D 00:00:00.000"
                    // and enddate D becomes "D 23:59:59.888".
                    string begdate = self.Get("begdate").Value + " 00:00:00.000";
                    string enddate = self.Get("enddate").Value + " 23:59:59.888";
                    string use_style = self.Get("use_style").Value;
                    string use_depot = self.Get("use_depot").Value;
                    string dh_flag = self.Get("dh_flag").Value;
                    string bh_flag = self.Get("bh_flag").Value;
                    string ph_flag = self.Get("ph_flag").Value;
                    string md_flag = self.Get("md_flag").Value;
                    string dx_flag = self.Get("dx_flag").Value;
                    string regiondpt_id=self.Get("regiondpt_id").Value;
                    // Only draft bills may pull in lower-level demand.
                    if (getstates("c_hr_virtual_indent", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许操作！");
                    }
                    //生成类型
                    string type_value = "(";
                    type_value += dh_flag.Equals("1") ? "0," : "";
                    type_value += bh_flag.Equals("1") ? "1," : "";
                    type_value += ph_flag.Equals("1") ? "2," : "";
                    type_value += md_flag.Equals("1") ? "4," : "";
                    type_value += dx_flag.Equals("1") ? "3," : "";
                    // When no flag equals "1", type_value is still just "(", so its length of 1
                    // triggers this error.
                    if (type_value.Length <= 1)
                    {
                        throw new Exception("请选择需求类型！");
                    }
                    // Drops the trailing comma and closes the list. For example, with dh and md
                    // set, "(0,4," becomes "(0,4)".
                    type_value = type_value.Substring(0, type_value.Length - 1) + ")";
                    db.BeginTransaction();
                    // Merging and the total refresh share one transaction, so a failure in either
                    // leaves the bill unchanged.
                    dal.MergeIndent(db, dbp.Database, self.UserId, regiondpt_id, id, begdate, enddate, use_style, use_depot, type_value);
                    dal.RefreshZNums(db, id);
                    db.Commit();
                }
            }
            return cde;
        }
        #endregion
        #region 区域款号备量
        /// <summary>
        /// 查询单据下的款号
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.regionindent.getstyle", "单据查询款式")]
        public CloudDataEntity GetBillStyle()
        {
            CloudDataEntity cde = new CloudDataEntity();
            string id = self.Get("id").Value;
            string keywords = self.Get("keywords").Value;
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                // Runs the same style query that GetBillInfo puts under "style", without the
                // header.
                cde.Data = JsonHelper.ModelToJson(dal.QueryStyle(db, id, keywords));
            }
            return cde;
        }

        [ApiAttr("business.virtual.regionindent.getsub", "单据查询款式下的明细")]
        /// <summary>
        /// 查询单据款式下的明细
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity GetBillSub()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                string id = self.Get("id").Value;
                string style_id = self.Get("style_id").Value;
                // Both the bill id and the style id are required.
                self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                self.CheckStringParams("款式id", style_id, true, EnumErrorType.ParamsError);
                //获取行
                DbArray clothings = dal.GetStyleClothings(db, style_id);
                //获取列
                DbArray sizes = dal.GetStyleSizes(db, style_id);
                //获取数据
                DbArray datas = dal.GetRegionIndentSub(db, id, style_id);
                // The client builds a grid from this: clothings are the rows, sizes are the
                // columns, and datas are the quantities already stored for this bill and style.
                DbObject dbo = new DbObject();
                dbo.Set("clothings", JsonHelper.ModelToJson(clothings));
                dbo.Set("sizes", JsonHelper.ModelToJson(sizes));
                dbo.Set("datas", JsonHelper.ModelToJson(datas));
                cde.Data = JsonHelper.ModelToJson(dbo);
                // Returning inside the using block still disposes the connection.
                return cde;
            }
        }
        [ApiAttr("business.virtual.regionindent.delstyle", "删除")]
        public CloudDataEntity DelBillStyle()
        {
            CloudDataEntity cde = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                string id = self.Get("id").Value;
                string style_id = self.Get("style_id").Value;
                // Removes every line of one style from a draft bill and then recomputes the totals
                // in the same transaction.
                if (getstates("c_hr_virtual_indent", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }
                db.BeginTransaction();
                dal.DelBillStyle(db, id, style_id);
                dal.RefreshZNums(db, id);
                db.Commit();
            }
            return cde;
        }
        [ApiAttr("business.virtual.regionindent.editsub", "编辑数量")]
        public CloudDataEntity EditSub()
        {
            CloudDataEntity cde = new CloudDataEntity();
            DbObject dbo = self.GetDbObject;
            string id = dbo.GetString("id");
            string style_id = dbo.GetString("style_id");
            string color_id = dbo.GetString("color_id");
            string size_id = dbo.GetString("size_id");
            int nums = dbo.GetInt32("nums");
            // The draft check runs before this method opens its own connection.
            if (getstates("c_hr_virtual_indent", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许操作！");
            }
            using (DbBase db = self.GetDbBase())
            {
                DataAccess.DAVirtualRegionIndent dal = new DataAccess.DAVirtualRegionIndent();
                // Resolves the single clothing item for the style, colour and size combination. If
                // no row matches, nothing is written.
                var bcl = db.Single("SELECT id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id and a.size_id=@size_id;",
                    new { style_id, color_id, size_id });
                if (bcl == null)
                {
                    throw new Exception("未找到款色明细表内容或货号不存在！");
                }
                string clothing_id = bcl.GetString("id");
                db.BeginTransaction();
                // The new quantity replaces the old one, it is not added to it. If the line holds
                // 3 and nums is 5, the line ends at 5. A nums of 0 only deletes the line, and any
                // other value, including a negative one, is inserted.
                dal.DelSubByClothingId(db, id, clothing_id);
                if (nums != 0)
                {
                    // The detail row's code column holds the bill id, which links the line to its
                    // bill.
                    dal.InsertSub(db, new { id = self.NewId, code = id, style_id, clothing_id, nums });
                }
                db.Commit();
                //刷新
                dal.RefreshZNums(db, id);
                DbObject rdbo = dal.GetStyleNumsObj(db, id, style_id);
                cde.Data = rdbo.GetInt32("nums").ToString();
            }
            return cde;
        }
        #endregion
        #region 公用方法
        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private int getstates(string tablename, string id)
        {
            // Opens a separate connection for each call, so it reads the state outside any
            // transaction the caller has open. A missing bill throws, so every state guard also
            // checks that the bill exists.
            using (DbBase db = self.GetDbBase())
            {
                DbObject dbo = new DataAccess.DAVirtualRegionIndent().GetBillStates(db, tablename, id);
                if (dbo == null) { throw new Exception("单据不存在！"); }
                return dbo.GetInt32("states");
            }
        }
        /// <summary>
        /// 获取单据明细数量
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private int getsubscnt(string tablename, string id)
        {
            using (DbBase db = self.GetDbBase())
            {
                // Counts the rows GetBillSubs returns for the bill in the given detail table. The
                // workflow uses this to reject bills with no lines.
                return new DataAccess.DAVirtualRegionIndent().GetBillSubs(db, tablename, id).Count;
            }
        }
        #endregion
    }
}
