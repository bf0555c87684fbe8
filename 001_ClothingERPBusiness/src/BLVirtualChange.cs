/*
 * Handles region stock-allocation adjustment bills through API endpoints: a header row in
 * c_hr_first_fh and per-size detail rows in c_hr_first_fhsub. Each endpoint reads its inputs from
 * self.GetDbObject or self.Get, opens a DbBase and passes the queries to DAVirtualChange; posting
 * and unposting go to DSVirtualChange. Bills move between state 0 (draft), 1 (audited) and 2
 * (posted), and most write paths first call getstates, which reads the state on its own connection
 * and throws when no bill matches. Several reads choose between two query families by the caller's
 * system_menu_id. Bulk region proposals go into a temp table through SqlBulkCopy, and new bills
 * are generated from that table.
 */
using System;
using Cloud.Public.Entity;
using Cloud.Public;
using GALROLIA.Hr.DataAccess;
using System.Data;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.Domain;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic;

namespace GALROLIA.Hr.BusinessLogic
{
    /// <summary>
    /// Each public method tagged with ApiAttr is an endpoint returning a CloudDataEntity. Data
    /// holds a JSON string or a plain count, or stays unset when the call only performs an action;
    /// failures are raised as exceptions, except for the structured stock failure that Edit2
    /// returns.
    /// </summary>
    [ApiAttr("红人定制-区域调整")]
    public class BLVirtualChange : BaseBusiness
    {
        #region 新虚拟区域分货
        /// <summary>
        /// Returns a JSON object with "main" (the header) and "styles" (its style list). A missing
        /// bill is not an error: Data becomes an empty string, so callers must test for that before
        /// parsing.
        /// </summary>
        [ApiAttr("business.virtual.change.bill.get", "区域分货调整- 获取虚拟区域分货调整单")]
        public CloudDataEntity GetBill()
        {
            CloudDataEntity m = new CloudDataEntity();
            string id = self.GetDbObject.GetString("id");
            // The id is required; CheckStringParams reports a ParamsError before any query runs.
            self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                DbObject ret = vc.GetBillInfo(db, id);
                DbObject data = new DbObject();
                if (ret != null)
                {
                    DbArray styles = new DbArray();
                    // The menu id picks the query family. 6002453 lists styles with the header's
                    // own setdepot_id. 6002406 first replaces the region fields. Any other menu
                    // leaves styles as an empty array, but main is still returned.
                    string menu = self.Get("system_menu_id").Value; //获取菜单
                    if (menu.Equals("6002453"))
                    {
                        styles = vc.GetSSStyle_JHF(db, id, ret.GetString("setdepot_id"));
                    }
                    else if (menu.Equals("6002406"))
                    {
                        //根据单号获取区域分货调整的调入区域 
                        DbObject regiondpt = vc.GetRegiondpt(db, id);
                        // The three region fields of the returned header are overwritten with the
                        // inbound region found by GetRegiondpt. The GetSSStyle call below reads
                        // setdepot_id back from ret, so it runs against the replaced region;
                        // reordering these lines changes which region is queried.
                        ret.Set("setdepot_id", regiondpt.GetString("setdepot_id"));
                        ret.Set("setdepotid", regiondpt.GetString("setdepotid"));
                        ret.Set("setdepotname", regiondpt.GetString("setdepotname"));

                        styles = vc.GetSSStyle(db, id, ret.GetString("setdepot_id"));
                    }
                    data.Set("main", ret);
                    data.Set("styles", styles);
                    m.Data = JsonHelper.ModelToJson<DbObject>(data);
                }
                else
                {
                    m.Data = "";
                }
            }
            return m;
        }

        /// <summary>
        /// Creates or edits a header. An edit needs a draft bill and changes only setdepot_id and
        /// comment. A new bill gets a fresh id and a generated code. The response always carries id
        /// and code; on edit the code is the one the caller sent.
        /// </summary>
        [ApiAttr("business.virtual.change.bill.save", "区域分货调整- 保存新增的单")]
        public CloudDataEntity SaveBill()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                DASystemFormBill bill = new DASystemFormBill();

                string id = string.Empty;
                string code = string.Empty;

                id = self.GetDbObject.GetString("id");
                code = self.GetDbObject.GetString("code");

                string setdepot_id = self.GetDbObject.GetString("setdepot_id");
                string comment = self.GetDbObject.GetString("comment");

                // A non-empty id means edit. An empty or missing id means insert, and anything
                // sent as code is then replaced by the generated one.
                if (!string.IsNullOrEmpty(id))
                {
                    //**编辑**//
                    if (getstates("c_hr_first_fh", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }
                    vc.UpdateBill(db, new { setdepot_id = setdepot_id, comment = comment }, id);
                }
                else
                {
                    id = self.NewId;
                    // The code comes from the numbering of form "c_hr_first_fh" for the current
                    // user. The row starts as a draft (states 0) with dtype 2 and sure and finish
                    // both 0, which is the same layout SureSQ uses.
                    code = bill.GetCode(db, "c_hr_first_fh", self.UserId);
                    vc.SaveBill(db, new { id = id, states = 0, dtype = 2, code = code, setdepot_id = setdepot_id, cr_name = self.UserName, cr_date = self.GetDate, sure = 0, finish = 0, comment = comment });
                }
                DbObject retobj = new DbObject();
                retobj.Set("id", id);
                retobj.Set("code", code);
                m.Data = JsonHelper.ModelToJson<DbObject>(retobj);
            }
            return m;
        }

        /// <summary>
        /// Clears a draft bill's detail. Style rows (DelSub1) and style-size rows (DelSub2) are
        /// both deleted for the bill id. The region id must be present, but it only takes part in
        /// that check.
        /// </summary>
        [ApiAttr("business.virtual.change.bill.refresh", "区域分货调整 - 刷新单据")]
        public CloudDataEntity SSSelectStyle()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbPower dbp = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAVirtualChange vc = new DAVirtualChange();
                    string id = self.GetDbObject.GetString("id");
                    string depotid = self.GetDbObject.GetString("depot_id");
                    int type = self.GetDbObject.GetInt32("type");

                    self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                    self.CheckStringParams("虚拟区域", depotid, true, EnumErrorType.ParamsError);

                    // getstates runs on its own connection and throws "单据不存在" for an unknown id.
                    // The state gate therefore fails before any delete runs.
                    if (getstates("c_hr_first_fh", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }
                    //删除所有款式明细
                    vc.DelSub1(db, id);
                    //删除所有款式尺码明细
                    vc.DelSub2(db, id);
                }
            }
            return m;
        }

        /// <summary>
        /// Returns the size-level rows of one style and colour in one region, using the same menu
        /// split as GetBill. Other menus yield an empty array.
        /// </summary>
        [ApiAttr("business.virtual.change.stylesub.get", "区域分货调整- 获取款式明细")]
        public CloudDataEntity GetStyleSizeDetail()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                string id = self.GetDbObject.GetString("id");
                string styleid = self.GetDbObject.GetString("style_id");
                string colorid = self.GetDbObject.GetString("color_id");
                string setdepot_id = self.GetDbObject.GetString("depot_id"); //虚拟区域id
                string colorid1 = self.GetDbObject.GetString("colorid"); //颜色编码
                string colorname = self.GetDbObject.GetString("colorname"); //颜色
                self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                self.CheckStringParams("款式id", styleid, true, EnumErrorType.ParamsError);
                self.CheckStringParams("color_id", colorid, true, EnumErrorType.ParamsError);
                // All four ids are mandatory; colorid and colorname are optional display values.
                self.CheckStringParams("虚拟区域", setdepot_id, true, EnumErrorType.ParamsError);
                DbArray ret = new DbArray();
                string menu = self.Get("system_menu_id").Value; //获取菜单
                if (menu.Equals("6002453"))
                {
                    //获取款色尺码联动
                    ret = vc.GetStyleSizeDetail_JHF(db, id, styleid, setdepot_id, colorid);
                }
                else if (menu.Equals("6002406"))
                {
                    ret = vc.GetStyleSizeDetail(db, id, styleid, setdepot_id, colorid);
                }
                // The caller's colour code and name are copied onto every row, so each row carries
                // them for display. An empty result array is serialized as it is.
                foreach (DbObject item in ret)
                {
                    item.Set("colorid", colorid1);
                    item.Set("colorname", colorname);
                }
                m.Data = JsonHelper.ModelToJson<DbArray>(ret);
            }
            return m;
        }

        /// <summary>
        /// Thin endpoint that reads four ids and delegates to getDetail on the same connection.
        /// Validation happens inside getDetail, so a missing id still fails with a ParamsError.
        /// </summary>
        [ApiAttr("business.virtual.change.detail.get", "虚拟区域分货调整- 获取本单的明细")]
        public CloudDataEntity GetDetail()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                string id = self.GetDbObject.GetString("id");
                string style_id = self.GetDbObject.GetString("style_id");
                string setdepot_id = self.GetDbObject.GetString("depot_id");
                string color_id = self.GetDbObject.GetString("color_id");
                m = getDetail(db, id, style_id, setdepot_id, color_id);
            }
            return m;
        }

        /// <summary>
        /// Recalculates a draft bill for the region. The ids text is passed through to
        /// DAVirtualChange.Calc, along with the user and the power database.
        /// </summary>
        [ApiAttr("business.virtual.change.bill.calc", "计算单据")]
        public CloudDataEntity Calc()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbPower dbp = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAVirtualChange vc = new DAVirtualChange();

                    string id = self.GetDbObject.GetString("id");
                    string setdepot_id = self.GetDbObject.GetString("depot_id"); //虚拟区域id
                    string ids = self.GetDbObject.GetString("ids");

                    self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                    self.CheckStringParams("虚拟区域", setdepot_id, true, EnumErrorType.ParamsError);

                    // The draft check comes before BeginTransaction and uses a separate
                    // connection, so a bill that is not in draft never opens the transaction.
                    if (getstates("c_hr_first_fh", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许操作！");
                    }
                    //开启事务
                    db.BeginTransaction();
                    //计算
                    vc.Calc(ids, db, dbp.Database, self.UserId, self.UserName, id, setdepot_id);
                    //删除所有空单
                    vc.DelSub1(db, id);
                    // Both delete calls share the transaction with Calc, so the calculation and
                    // the cleanup commit together. An exception before Commit means nothing is
                    // committed.
                    vc.DelSub2(db, id);

                    //提交事务
                    db.Commit();
                }
            }
            return m;
        }

        /// <summary>
        /// Deletes the selected styles of a draft bill through DelSelectStyles. The id is not
        /// checked for emptiness here; getstates throws when it matches no bill.
        /// </summary>
        [ApiAttr("business.virtual.change.styles.del", "批量删除款式")]
        public CloudDataEntity DelStyles()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbPower dbp = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAVirtualChange vc = new DAVirtualChange();

                    string id = self.GetDbObject.GetString("id");

                    if (getstates("c_hr_first_fh", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许删除！");
                    }
                    vc.DelSelectStyles(db, id, dbp.Database, self.UserId, self.UserName);

                }
            }
            return m;
        }

        /// <summary>
        /// Deletes the selected regions, given as the ids text, from a draft bill. It uses the same
        /// draft gate as DelStyles.
        /// </summary>
        [ApiAttr("business.virtual.change.dpts.del", "批量删除虚拟区域")]
        public CloudDataEntity DelDpts()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbPower dbp = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAVirtualChange vc = new DAVirtualChange();
                    string id = self.GetDbObject.GetString("id");
                    string ids = self.GetDbObject.GetString("ids");
                    if (getstates("c_hr_first_fh", id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许删除！");
                    }
                    vc.DelSelectDpts(ids, db, id, dbp.Database, self.UserId, self.UserName);
                }
            }
            return m;
        }
        #endregion

        #region 虚拟区域分货
        /// <summary>
        /// Builds the size grid for one style and colour. "sizes" holds the sizes of the style and
        /// colour from GetStyleSize, and "datas" holds the bill rows chosen by the menu split. On
        /// an unknown menu, datas stays empty while sizes is still filled.
        /// </summary>
        private CloudDataEntity getDetail(DbBase db, string id, string style_id, string depot_id, string color_id)
        {
            CloudDataEntity m = new CloudDataEntity();

            self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
            self.CheckStringParams("款式id", style_id, true, EnumErrorType.ParamsError);
            self.CheckStringParams("虚拟区域", depot_id, true, EnumErrorType.ParamsError);
            self.CheckStringParams("颜色id", color_id, true, EnumErrorType.ParamsError);
            //数据库
            DAVirtualChange vc = new DAVirtualChange();
            DbArray sizes = vc.GetStyleSize(db, style_id, color_id); //获取尺码
            DbArray datas = new DbArray();
            string menu = self.Get("system_menu_id").Value; //获取菜单
            if (menu.Equals("6002453"))
            {
                datas = vc.GetSSDetail_JHF(db, id, depot_id, style_id, color_id); //获取明细
            }
            else if (menu.Equals("6002406"))
            {
                datas = vc.GetSSDetail(db, id, depot_id, style_id, color_id); //获取明细
            }
            DbObject obj = new DbObject();
            obj.Set("sizes", sizes);
            obj.Set("datas", datas);
            m.Data = JsonHelper.ModelToJson<DbObject>(obj);
            return m;
        }

        /// <summary>
        /// Saves the per-size quantities of one style and colour. The "subs" JSON array holds rows
        /// with depot_id, clothing_id and nums. Each positive row is validated against the region's
        /// available quantity, then the whole batch is rewritten inside one transaction. The
        /// response is the style's quantity total from GetBCNUMS, returned as a string.
        /// </summary>
        [ApiAttr("business.virtual.change.stylesub.save", "虚拟区域分货调整- 保存款式明细")]
        public CloudDataEntity SaveStyleSizeDetail()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                //数据库
                DAVirtualChange vc = new DAVirtualChange();
                //结构传参

                string id = self.GetDbObject.GetString("id");
                string styleid = self.GetDbObject.GetString("style_id");
                string stylecode = self.GetDbObject.GetString("style_code");
                string regionid = self.GetDbObject.GetString("setdepot_id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                string color_id = self.GetDbObject.GetString("color_id");
                // The rows come from the raw "subs" parameter rather than GetDbObject.
                DbArray datas = JsonHelper.JsonToDbArray(self.Get("subs").Value);

                //检查

                //判断单据是否已存在
                self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                //判断是 被单据引用且是非草稿状态的单
                if (getstates("c_hr_first_fh", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }

                // The region's available rows for this style and colour are loaded once, and each
                // input row is matched to them by clothing_id.
                DbArray regiondpt = vc.GetRegionDptSizeDetail(db, id, regionid, styleid, color_id);

                foreach (DbObject obj in datas)
                {
                    // Rows with nums of 0 or below skip validation. Only rows that add quantity
                    // can exceed the limit.
                    int nums = obj.GetInt32("nums");
                    string clothing_id = obj.GetString("clothing_id");
                    if (nums > 0)
                    {
                        //从单据区域获取是否有
                        DbObject sqdpt = vc.GetYF(db, id, obj.GetString("depot_id"), clothing_id);
                        //从虚拟区域获取需求数
                        DbObject reobj = regiondpt.Find((p) => { return p.GetString("clothing_id") == clothing_id; });
                        // A missing allocation row counts as 0 already allocated, and a missing
                        // region row counts as 0 available. A row with no region match therefore
                        // always fails once nums is positive.
                        int vkfnums = sqdpt == null ? 0 : sqdpt.GetInt32("nums");
                        int regiondptnum = reobj == null ? 0 : reobj.GetInt32("nums");
                        // Example: region available 10, already allocated 4, new 7. 4+7=11 is more
                        // than 10, so the save throws, and the message shows 10-7-4 = -1 as the
                        // difference.
                        if (vkfnums + nums > regiondptnum)
                        {
                            if (reobj == null)
                            {
                                throw new Exception("调整数不能超出虚拟区域的可分数");
                            }
                            else
                            {
                                throw new Exception("调整数不能超出虚拟区域的可分数,差异：" + (regiondptnum - nums - vkfnums) + "\n[款式编号]" + reobj.GetString("styleid") + "\n[颜色]" + reobj.GetString("colorid") + "\n[尺码]" + reobj.GetString("sizeid"));
                            }
                        }
                    }
                }
                //生成sql保存
                string sql = "";
                sql = "";
                // Each row with nums of 0 or more adds a delete followed by an insert keyed on
                // code, style_code, regiondpt_id and clothing_id. Resaving therefore replaces the
                // line instead of duplicating it. A 0 is stored as a 0 row, and a negative row is
                // neither deleted nor inserted.
                foreach (DbObject dat in datas) //所有尺码数据
                {
                    if (dat.GetInt32("nums") >= 0)
                    {
                        // Text values pass through SqlText, which doubles single quotes. @code and
                        // @style_code are left as placeholders in the batch text, which goes to
                        // SaveSub together with id and stylecode.
                        sql += @"
delete from c_hr_first_fhsub where code=@code and style_code=@style_code and regiondpt_id='" + SqlText(dat.GetString("depot_id")) + "' and clothing_id='" + SqlText(dat.GetString("clothing_id")) + @"';
insert into c_hr_first_fhsub(id,code,style_code,regiondpt_id,style_id,clothing_id,nums)
values(dbo.func_newid(),@code,@style_code,'" + SqlText(dat.GetString("depot_id")) + @"','" + SqlText(styleid) + @"','" + SqlText(dat.GetString("clothing_id")) + @"'," + dat.GetInt32("nums") + ");";
                    }
                }

                //执行
                //开启事务
                db.BeginTransaction();
                //调用
                vc.SaveSub(db, sql, id, styleid, stylecode, regionid, color_id);
                //提交事务
                db.Commit();

                // The total is read after Commit, so it includes the rows just written.
                int skuNum = vc.GetBCNUMS(db, id, styleid).GetInt32("nums");
                m.Data = skuNum.ToString();
            }
            return m;
        }

        /// <summary>
        /// Moves a bill between states by typename. "审核" turns draft into audited, "登账" turns
        /// audited into posted, and "反审核" turns audited back into draft; "反登账" is always refused.
        /// An unknown typename leaves ret at 0 and ends in "操作失败".
        /// </summary>
        [ApiAttr("business.virtual.change.edit", "虚拟区域分货调整- 编辑状态")]
        public CloudDataEntity Edit()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                string id = self.GetDbObject.GetString("id");
                string typename = self.GetDbObject.GetString("typename");
                DateTime date = self.GetDbObject.GetDateTime("date");
                string comment = self.GetDbObject.GetString("comment");
                bool dpk = self.GetDbObject.GetBoolean("dpk");

                int ret = 0;
                DbArray nums = new DbArray();
                DSVirtualChange vcds = new DSVirtualChange(self.Params);
                switch (typename)
                {
                    // An audit requires a draft bill, at least one detail row and an empty result
                    // from checkkfnum. Otherwise it reports the styleid of the first
                    // over-allocated row. The caller-supplied date becomes chk_date.
                    case "审核":
                        if (getstates("c_hr_first_fh", id) > 0)
                        {
                            throw new Exception("非草稿状态的单不允许审核！");
                        }
                        if (getsubscnt("c_hr_first_fhsub", id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }
                        nums = checkkfnum(id);
                        if (nums.Count > 0)
                        {
                            throw new Exception("虚拟区域库的可分库存超出：" + nums[0].GetString("styleid"));
                        }
                        ret = vc.edit(db, new { states = 1, chk_sure = 1, sure = 0, chk_name = self.UserName, chk_date = date }, new { id = id });
                        break;
                    // A post is only allowed from state 1. The detail and stock checks run again
                    // on their own connections before the transaction opens.
                    case "登账":
                        if (getstates("c_hr_first_fh", id) == 1)
                        {
                            if (getsubscnt("c_hr_first_fhsub", id) <= 0)
                            {
                                throw new Exception("没有明细，不允许操作！");
                            }
                            nums = checkkfnum(id);                           
                            if (nums.Count > 0)
                            {
                                throw new Exception("虚拟区域库的可分库存超出：" + nums[0].GetString("styleid"));
                            }
                            //开启事务
                            db.BeginTransaction();
                            // DSVirtualChange.Sure and the header update to states 2 share one
                            // transaction, so the stock posting and the state change commit
                            // together.
                            vcds.Sure(db, id, self.GetDate, "");
                            ret = vc.edit(db, new { states = 2, chk_sure = 1, sure = 1, sure_name = self.UserName, sure_date = date }, new { id = id });
                            //提交事务
                            db.Commit();

                        }
                        else
                        {
                            throw new Exception("非审核状态的单不允许登账！");
                        }
                        break;
                    case "反审核":
                        if (getstates("c_hr_first_fh", id) == 1)
                        {
                            // Unauditing resets states, chk_sure and sure to 0 and stamps chk_date
                            // with the server date, not the caller's date.
                            ret = vc.edit(db, new { states = 0, chk_sure = 0, sure = 0, chk_name = self.UserName, chk_date = self.GetDate }, new { id = id });
                        }
                        else
                        {
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                        break;
                    case "反登账":
                        throw new Exception("不允许反登账！");
                }
                // ret is the result of vc.edit. A value of 0 or below, meaning no row updated or
                // no branch taken, is reported as a failure.
                if (ret <= 0)
                {
                    throw new Exception("操作失败！");
                }
            }
            return m;
        }

        /// <summary>
        /// 新虚拟区域分货调整按区域调整
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.change.bills.get", "虚拟区域分货调整-分页查询虚拟区域分货调整")]
        public CloudDataEntity GetBillListPager()
        {
            // Returns one page of bills. Page index and size come from the request, and
            // GetBillsPager applies the remaining filters from self.Params. RecordCount carries
            // the total for the pager, and the rows are serialized with fastJSON after the
            // connection is closed.
            CloudDataEntity m = new CloudDataEntity();
            DbPageTable pt = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                pt.PageIndex = self.Get("pageindex").ToInt32();
                pt.PageSize = self.Get("pagesize").ToInt32();
                pt = vc.GetBillsPager(db, pt, self.Params);
            }
            m.Data = JsonHelper.ModelTofastJSON<DbArray>(pt.Data);
            m.RecordCount = pt.RecordCount;
            return m;
        }

        /// <summary>
        /// Deletes a draft bill inside a transaction. It commits only when Del reports at least one
        /// affected row; otherwise it rolls back and throws "删除失败".
        /// </summary>
        [ApiAttr("business.virtual.change.del", "虚拟区域分货调整-删除")]
        public CloudDataEntity HSDel()
        {
            CloudDataEntity m = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                string id = self.GetDbObject.GetString("id");
                //检查
                //判断是 被单据引用且是非草稿状态的单
                if (getstates("c_hr_first_fh", id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }

                //开启事务
                db.BeginTransaction();
                if (vc.Del(db, id) > 0)
                {
                    //提交事务
                    db.Commit();
                }
                else
                {
                    //回滚事务
                    db.Rollback();
                    throw new Exception("删除失败！");
                }
            }
            return m;
        }

        /// <summary>
        /// 按区域 查询 调入区域的需求已分欠分实际可分
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.changesq.query1", "查询调入区域的需求已分欠分实际可分")]
        public CloudDataEntity QueryRegion1()
        {
            // Lists demand, allocated, shortfall, actual-available and difference figures for the
            // inbound region. Alongside the data, "fs" lists the quantity columns found in the
            // first row.
            CloudDataEntity m = new CloudDataEntity();
            DAVirtualChange vc = new DAVirtualChange(self.Params);
            using (DbBase db = self.GetDbBase())
            {
                string regiondpt_id = self.Get("regiondpt_id").Value;
                DbObject obj = new DbObject();

                // The P1005013 system setting is passed to the query as the string "1" or "0".
                DbArray ret = vc.QueryRegion1(db, self.Params, self.SystemParams.GetBoolean("P1005013") ? "1" : "0", regiondpt_id);

                //返回fs字段格式
                DbArray fs = new DbArray();
                // Column names are matched with Contains, so a prefix anywhere in the name counts.
                // An empty result gives an empty fs. fs and data are serialized to JSON strings
                // first and then nested inside the outer JSON object.
                if (ret.Count > 0)
                {
                    foreach (string colName in ret[0].Keys)
                    {
                        if (colName.Contains("xq_") || colName.Contains("yf_") || colName.Contains("qf_") || colName.Contains("sjkf_") || colName.Contains("cy_"))
                        {
                            DbObject field = new DbObject();
                            field.Set("fieldname", colName);
                            fs.Add(field);
                        }
                    }
                }
                obj.Set("fs", JsonHelper.ModelToJson<DbArray>(fs));
                obj.Set("data", JsonHelper.ModelToJson<DbArray>(ret));
                m.Data = JsonHelper.ModelToJson<DbObject>(obj);
            }
            return m;
        }

        /// <summary>
        /// 按区域 查询 调出区域的需求已分欠分实际可分
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.changesq.query2", "查询调出区域的需求已分欠分实际可分")]
        public CloudDataEntity QueryRegion2()
        {
            // Same shape as QueryRegion1 but for the outbound side, narrowed by style and colour.
            // Its fs also picks up sq_ columns.
            CloudDataEntity m = new CloudDataEntity();
            DAVirtualChange vc = new DAVirtualChange(self.Params);
            using (DbBase db = self.GetDbBase())
            {
                string regiondpt_id = self.Get("regiondpt_id").Value;
                string styleid = self.Get("style_id").Value;
                string colorid = self.Get("color_id").Value;
                DbObject obj = new DbObject();

                DbArray ret = vc.QueryRegion2(db, self.Params, self.SystemParams.GetBoolean("P1005013") ? "1" : "0", regiondpt_id, styleid, colorid);

                //返回fs字段格式
                DbArray fs = new DbArray();
                if (ret.Count > 0)
                {
                    foreach (string colName in ret[0].Keys)
                    {
                        if (colName.Contains("xq_") || colName.Contains("yf_") || colName.Contains("qf_") || colName.Contains("sjkf_") || colName.Contains("cy_") || colName.Contains("sq_"))
                        {
                            DbObject field = new DbObject();
                            field.Set("fieldname", colName);
                            fs.Add(field);
                        }
                    }
                }
                obj.Set("fs", JsonHelper.ModelToJson<DbArray>(fs));
                obj.Set("data", JsonHelper.ModelToJson<DbArray>(ret));
                m.Data = JsonHelper.ModelToJson<DbObject>(obj);
            }
            return m;
        }

        /// <summary>
        /// 按区域生成区域调整单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.changesq.sure", "生成区域调整单")]
        public CloudDataEntity SureSQ()
        {
            // Turns a submitted grid of region rows into new adjustment bills. Rows grouped under
            // the request's own region are skipped; every other region gets one new draft bill.
            // Example: rows for regions A and B with regiondpt_id A produce a single bill for B.
            CloudDataEntity m = new CloudDataEntity();
            DAVirtualChange vc = new DAVirtualChange(self.Params);
            DASystemFormBill bill = new DASystemFormBill();

            string setdepot_id = self.Get("regiondpt_id").Value;
            string data = self.Get("data").Value;
            string tempTab = string.Empty;

            //先将数据写入临时表
            using(DbFactory db = self.GetDbTemp())
            {
                // The JSON is converted to a DataTable and bulk-copied into a temp table on the
                // temp connection. Only the table name is kept, and the main connection reads from
                // that table afterwards.
                tempTab = GetTMPtable(db, JsonHelper.JsonToModel<DataTable>(data));
            }
            
            using (DbBase db = self.GetDbBase())
            {
                //获取生成单据的区域id                
                DbArray wids = db.Query("select regiondpt_id from " + tempTab + " group by regiondpt_id", new { });
                foreach (DbObject obj in wids)
                {
                    string id = string.Empty;
                    string code = string.Empty;
                    string wsetdepot_id = obj.GetString("regiondpt_id");

                    if (wsetdepot_id .Equals (setdepot_id))
                    {
                        continue;
                    }

                    id = self.NewId;
                    // The code is generated before the transaction opens. Each bill commits in its
                    // own transaction, so bills created earlier in the loop stay committed if a
                    // later one fails.
                    code = bill.GetCode(db, "c_hr_first_fh", self.UserId);
                    //开启事务
                    db.BeginTransaction();
                    //单表
                    vc.SaveBill(db, new { id = id, states = 0, dtype = 2, code = code, setdepot_id = wsetdepot_id, cr_name = self.UserName, cr_date = self.GetDate, sure = 0, finish = 0, comment = "" });
                    //明细
                    vc.AddSub(db, id, tempTab, wsetdepot_id, setdepot_id);
                    //提交事务
                    db.Commit();
                }
            }
            return m;
        }

        /// <summary>
        /// 查询需求已分欠分
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.change.sub.query", "查询调入区域的需求已分欠分实际可分")]
        public CloudDataEntity QueryChangeSub()
        {
            // Bill-level version of the region queries, filtered by style and colour. Its fs lists
            // sq_, bc_ and sjkf_ columns.
            CloudDataEntity m = new CloudDataEntity();
            DAVirtualChange vc = new DAVirtualChange(self.Params);
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                string styleid = self.Get("style_id").Value;
                string colorid = self.Get("color_id").Value;
                DbObject obj = new DbObject();

                DbArray ret = vc.QueryChangeSub(db, self.Params, self.SystemParams.GetBoolean("P1005013") ? "1" : "0" , id, styleid, colorid);

                //返回fs字段格式
                DbArray fs = new DbArray();
                if (ret.Count > 0)
                {
                    foreach (string colName in ret[0].Keys)
                    {
                        if (colName.Contains("sq_") || colName.Contains("bc_") || colName.Contains("sjkf_"))
                        {
                            DbObject field = new DbObject();
                            field.Set("fieldname", colName);
                            fs.Add(field);
                        }
                    }
                }
                obj.Set("fs", JsonHelper.ModelToJson<DbArray>(fs));
                obj.Set("data", JsonHelper.ModelToJson<DbArray>(ret));
                m.Data = JsonHelper.ModelToJson<DbObject>(obj);
            }
            return m;
        }

        [ApiAttr("business.virtual.change.sub.edit", "编辑数量")]
        public CloudDataEntity EditItemSub()
        {
            // Sets the quantity of one size in one region of a draft bill. The state is checked
            // before any connection for this call opens.
            CloudDataEntity m = new CloudDataEntity();
            DbObject iObj = self.GetDbObject;
            string id = iObj.GetString("id");
            string style_id = iObj.GetString("style_id");
            string color_id = iObj.GetString("color_id");
            string regiondpt_id = self.GetDbObject.GetString("regiondpt_id");
            string sizeid = iObj.GetString("sizeid");
            int nums = iObj.GetInt32("nums");

            if (getstates("c_hr_first_fh", id) > 0)
            {
                throw new Exception("非草稿状态的单不允许编辑！");
            }
            //数据库
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange(self.Params);
                // Both lookups must succeed. The bill's style row must exist (keyed by the bill id
                // in column code), and the style, colour and size must resolve to a clothing id in
                // b_clothing.
                DbObject sub = db.Single("SELECT id from c_hr_first_fhstyle a where a.code=@code and a.style_id=@style_id;", new { code = id, style_id = style_id });
                DbObject cid = db.Single("SELECT id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id and a.sizeid=@sizeid;", new { style_id = style_id, color_id = color_id, sizeid = sizeid });
                if (sub == null || cid == null)
                {
                    throw new Exception("未找到款色明细表内容或货号不存在！");
                }
                string clothing_id = cid.GetString("id");
                // Zero is allowed and negatives are refused. The check runs after the lookups, so
                // a missing item is reported first.
                if (nums < 0)
                {
                    throw new Exception("不允许为负数！");
                }
                //开启事务
                db.BeginTransaction();
                // All fhsub rows matching bill, region and clothing id get the new quantity; the
                // affected-row count is not checked.
                db.Update("c_hr_first_fhsub", new { nums = nums }, new { code = id, regiondpt_id = regiondpt_id ,clothing_id = clothing_id});
                //提交事务
                db.Commit();
            }
            return m;
        }
        #endregion

        #region 新区域分货调整
        [ApiAttr("business.virtual.change.edit2", "虚拟区域分货调整- 编辑状态(权限控制)")]
        public CloudDataEntity Edit2()
        {
            // Same state machine as Edit with two additions: a permission lookup and a structured
            // stock check. It also allows unposting from state 2.
            CloudDataEntity m = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                string id = self.GetDbObject.GetString("id");
                string typename = self.GetDbObject.GetString("typename");
                DateTime date = self.GetDbObject.GetDateTime("date");
                string comment = self.GetDbObject.GetString("comment");
                bool dpk = self.GetDbObject.GetBoolean("dpk");

                int ret = 0;
                DbArray nums = new DbArray();
                DSVirtualChange vcds = new DSVirtualChange(self.Params);

                // Fetched once before the switch. The result holds a row only when the current
                // user is listed in c_hr_virtual_regiondptuser for the bill's setdepot_id. Every
                // branch reports a permission message through ShowRaiseMessage when it is empty.
                DbObject power = db.QueryItem("select top 1 a.id from c_hr_first_fh a where a.id=@id and exists(select 1 from c_hr_virtual_regiondptuser aa where aa.code=a.setdepot_id and aa.user_id=@user_id)", new { id = id, user_id = self.User_Id });

                switch (typename)
                {
                    case "审核":
                        if (getstates("c_hr_first_fh", id) > 0)
                        {
                            throw new Exception("非草稿状态的单不允许审核！");
                        }
                        if (getsubscnt("c_hr_first_fhsub", id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }
                        if (power.IsEmpty())
                        {
                            self.ShowRaiseMessage("此登录账号没有调出区域的操作权限！");
                        }
                        // Unlike Edit, a stock shortage does not throw. The failure entity from
                        // CheckNums is returned unchanged, with Success false, Tag 3 and the
                        // offending rows as JSON in Data.
                        CloudDataEntity cdem = CheckNums(id);
                        if (!cdem.Success)
                        {
                            return cdem;
                        }
                        ret = vc.edit(db, new { states = 1, chk_sure = 1, sure = 0, chk_name = self.UserName, chk_date = date }, new { id = id });
                        break;
                    case "登账":
                        if (getstates("c_hr_first_fh", id) == 1)
                        {
                            if (getsubscnt("c_hr_first_fhsub", id) <= 0)
                            {
                                throw new Exception("没有明细，不允许操作！");
                            }
                            if (power.IsEmpty())
                            {
                                self.ShowRaiseMessage("此登录账号没有调出区域的操作权限！");
                            }
                            CloudDataEntity cdei = CheckNums(id);
                            if (!cdei.Success)
                            {
                                return cdei;
                            }
                            //开启事务
                            db.BeginTransaction();
                            vcds.Sure(db, id, self.GetDate, "");
                            ret = vc.edit(db, new { states = 2, chk_sure = 1, sure = 1, sure_name = self.UserName, sure_date = date }, new { id = id });
                            //提交事务
                            db.Commit();

                        }
                        else
                        {
                            throw new Exception("非审核状态的单不允许登账！");
                        }
                        break;
                    case "反审核":
                        if (getstates("c_hr_first_fh", id) == 1)
                        {
                            if (power.IsEmpty())
                            {
                                self.ShowRaiseMessage("此登录账号没有调出区域的操作权限！");
                            }
                            ret = vc.edit(db, new { states = 0, chk_sure = 0, sure = 0, chk_name = self.UserName, chk_date = self.GetDate }, new { id = id });
                        }
                        else
                        {
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                        break;
                    case "反登账":
                        // Unposting is only allowed from state 2. DSVirtualChange.Unsure and the
                        // header update back to states 1 run in one transaction, and the caller's
                        // date becomes chk_date.
                        if (getstates("c_hr_first_fh", id) == 2)
                        {
                            if (power.IsEmpty())
                            {
                                self.ShowRaiseMessage("此登录账号没有调出区域的操作权限！");
                            }
                            //开启事务
                            db.BeginTransaction();
                            vcds.Unsure(db, id, self.GetDate, "");
                            ret = vc.edit(db, new { states = 1, chk_sure = 1, sure = 0, chk_name = self.UserName, chk_date = date }, new { id = id });
                            //提交事务
                            db.Commit();
                        }
                        else
                        {
                            throw new Exception("非登账状态的单不允许反登账！");
                        }
                        break;
                }
                if (ret <= 0)
                {
                    throw new Exception("操作失败！");
                }
            }
            return m;
        }

        /// <summary>
        /// 调入区域不变
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.change.bill.save2", "区域分货调整- 保存新增的单(调入区域不变)")]
        public CloudDataEntity SaveBill2()
        {
            // Edit-only save that changes nothing but the comment, so the bill's inbound region
            // stays fixed. New bills are not made here; the message points the user to the region
            // adjustment request instead.
            CloudDataEntity m = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                DASystemFormBill bill = new DASystemFormBill();

                string id = string.Empty;
                string code = string.Empty;

                id = self.GetDbObject.GetString("id");
                code = self.GetDbObject.GetString("code");

                string comment = self.GetDbObject.GetString("comment");

                // This path has no draft check, so the comment can be changed in any state.
                if (!string.IsNullOrEmpty(id))
                {
                    //**编辑**//
                    vc.UpdateBill(db, new {comment = comment }, id);
                }
                else
                {
                    self.ShowRaiseMessage("不允许新增区域调整单，请做区域调整申请！");
                }
                DbObject retobj = new DbObject();
                retobj.Set("id", id);
                retobj.Set("code", code);
                m.Data = JsonHelper.ModelToJson<DbObject>(retobj);
            }
            return m;
        }
        #endregion

        /// <summary>
        /// 判断实际可分
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private CloudDataEntity CheckNums(string id)
        {
            // Wraps CheckRegionSJKF. Any returned row means some region's actual available stock
            // would go negative. The entity is then marked failed with Tag 3, and the rows are
            // returned in Data so the caller can show them.
            CloudDataEntity cde = new CloudDataEntity();
            DbArray ret = new DbArray();
            //判断实际可分是否负数
            ret = CheckRegionSJKF(id);
            if (ret.Count > 0)
            {
                cde.Success = false;
                cde.MessageInfo = "区域的实际可分库存不足";
                cde.Data = JsonHelper.ModelToJson<DbArray>(ret);
                cde.Tag = 3;
                return cde;
            }
            return cde;
        }

        /// <summary>
        /// 检查实际可分
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray CheckRegionSJKF(string id)
        {
            // Runs the available-stock check on its own connection, with DAVirtualChange built
            // from the request parameters.
            DbArray m = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange(self.Params);
                m = vc.CheckRegionSJKF(db, id);
            }
            return m;
        }

        /// <summary>
        /// 数据表创建临时表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        private string GetTMPtable(DbFactory db, DataTable dt)
        {
            // Creates a temp table with one VARCHAR(333) column per DataTable column, then
            // bulk-loads the rows and returns the generated table name.
            DAVirtualChange vc = new DAVirtualChange();

            //根据datatable创建表
            string strsql = string.Empty;
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                // Names are wrapped in brackets with "]" doubled, so a column "a]b" becomes
                // "[a]]b] VARCHAR(333),". The list passed to CreateTMP ends with a comma.
                strsql += "[" + dt.Columns[i].ColumnName.Replace("]", "]]") + "] VARCHAR(333),";
            }
            string TableName = vc.CreateTMP(db, strsql);

            // The bulk copy opens its own connection from the "DbTemp" setting and sends rows in
            // batches of 100. With no column mappings, SqlBulkCopy maps columns by position, which
            // matches the order used when the table was created.
            using (System.Data.SqlClient.SqlBulkCopy bulk = new System.Data.SqlClient.SqlBulkCopy(ConfigHelper.GetValue("DbTemp")))
            {
                bulk.BatchSize = 100;
                bulk.DestinationTableName = TableName;
                bulk.WriteToServer(dt);
            }
            return TableName;
        }

        /// <summary>
        /// 检查单据明细里的实际可分库存
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray checkkfnum(string id)
        {
            // Runs the stock check used by Edit on a separate connection. Any returned row blocks
            // the audit or post.
            DbArray m = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                m = vc.checkkfnum(db, id);
            }
            return m;
        }

        /// <summary>
        /// 获取单据子表个数
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private int getsubscnt(string tablename, string id)
        {
            // Counts the detail rows of the bill in the given table; 0 means the bill has no
            // detail yet.
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                DbArray ret = vc.GetBillSubs(db, tablename, id);
                return ret.Count;
            }
        }

        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private int getstates(string tablename, string id)
        {
            // Reads the state on a fresh connection, outside any transaction the caller holds. A
            // missing bill throws "单据不存在", so every state gate also rejects unknown ids.
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualChange vc = new DAVirtualChange();
                DbObject ret = vc.GetBillStates(db, tablename, id);
                if (ret == null)
                {
                    throw new Exception("单据不存在！");
                }
                return ret.GetInt32("states");
            }
        }

        /// <summary>
        /// SQL字符串转义
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Null becomes an empty string and each single quote is doubled, so a'b becomes a''b,
            // giving a valid SQL string literal.
            return value == null ? string.Empty : value.Replace("'", "''");
        }
    }
}
