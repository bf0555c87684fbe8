/*
 * Runs a recycling-bill workflow through API entry points: paged listing, header create and
 * update, choosing styles, editing per-size quantities per virtual region store, a detail report,
 * and state changes from draft (0) to reviewed (1) to posted (2) and back from 1 to 0. Each public
 * method opens a DbBase from self, hands the SQL work to DAVirtualReturn, and returns a new
 * CloudDataEntity whose Data is usually JSON text. Most editing endpoints first call getstates,
 * which opens its own connection and rejects any bill whose states is above 0. The request's
 * system_menu_id picks between two query variants in the bill, review and report endpoints.
 */
using System;
using System.Linq;
using System.Text;

using Cloud.Public;
using Cloud.Public.Domain;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic;
using GALROLIA.Hr.BusinessLogic;
using GALROLIA.Hr.DataAccess;

namespace GALROLIA.Hr.BusinessLogic
{
    /// <summary>
    /// Every member reads its input through self, either as the posted object (self.GetDbObject) or
    /// as named values (self.Get). It builds its reply in a fresh CloudDataEntity, so no state
    /// carries over between calls.
    /// </summary>
    [ApiAttr("红人定制-区域回收")]
    public class BLVirtualReturn : BaseBusiness
    {
        #region 回收管理
        /// <summary>
        /// 获取分页信息
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.bills.get", "回收管理-分页查询回收单")]
        public CloudDataEntity GetBillListPager()
        {
            CloudDataEntity cce = new CloudDataEntity();
            DbPageTable pageTable = new DbPageTable();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                // Page index and size are parsed with ToInt32. The whole request parameter set
                // also goes to the DAO, which takes its filters from there. pageTable is replaced
                // by the object the DAO returns.
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageSize = self.Get("pagesize").ToInt32();
                pageTable = baDAO.GetBillsPager(db, pageTable, this.self.Params);
            }
            // Serialization runs after the using block has disposed the connection. It works only
            // on the rows the DAO already returned in pageTable.Data.
            cce.Data = JsonHelper.ModelTofastJSON<DbArray>(pageTable.Data);
            cce.RecordCount = pageTable.RecordCount;
            return cce;
        }

        /// <summary>
        /// Returns {main, styles} for one bill. If no bill row is found, Data is an empty string
        /// and no exception is thrown.
        /// </summary>
        [ApiAttr("business.virtual.hs.bill.get", "回收管理-获取回收单")]
        public CloudDataEntity GetHSBillState()
        {
            CloudDataEntity cce = new CloudDataEntity();
            string BillId = self.GetDbObject.GetString("id");
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                DbObject bill = baDAO.GetBillInfo(db, BillId);
                DbObject Res = new DbObject();
                if (bill != null)
                {
                    DbArray styles = new DbArray();
                    string pd = self.Get("system_menu_id").Value;
                    // The menu id picks the style query. One variant also passes the bill's
                    // setdepot_id. For any other menu id, styles stays an empty array while main
                    // is still returned.
                    if (pd.Equals("6002452"))
                    {
                        styles = baDAO.GetHSStyle_JHF(db, bill.GetString("id"), bill.GetString("setdepot_id"));
                    }
                    else if (pd.Equals("6002405"))
                    {
                        styles = baDAO.GetFHStylec(db, bill.GetString("id"));
                    }
                    Res.Set("main", bill);
                    Res.Set("styles", styles);
                    cce.Data = JsonHelper.ModelToJson<DbObject>(Res);
                }
                else
                {
                    cce.Data = "";
                }
                return cce;
            }

        }
        /// <summary>
        /// 新增保存回收单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.bill.save", "回收管理-保存新增的回收单")]
        public CloudDataEntity SaveHSBill()
        {
            // Saves either a new header or an edit of an existing one, depending on whether the
            // request carries an id. Either way the reply holds the id and code for the client to
            // keep.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                DASystemFormBill formBill = new DASystemFormBill();
                string id = string.Empty;
                string code = string.Empty;
                id = self.GetDbObject.GetString("id");
                code = self.GetDbObject.GetString("code");
                string setdepot_id = self.GetDbObject.GetString("setdepot_id");
                string comment = self.GetDbObject.GetString("comment");
                string itemtypes = self.GetDbObject.GetString("itemtypes");
                if (!string.IsNullOrEmpty(id))
                {
                    // An existing bill changes only setdepot_id, comment and itemtypes. The code
                    // returned is the one the client sent; it is not re-read from the database.
                    baDAO.UpdateHSBill(db, new { setdepot_id = setdepot_id, comment = comment, itemtypes = itemtypes }, id);
                }
                else
                {
                    id = this.self.NewId;
                    // A new bill gets a fresh id and a number generated against table
                    // c_hr_first_fh for the current user.
                    code = formBill.GetCode(db, "c_hr_first_fh", self.UserId);
                    // states = 0 is the draft value. getstates tests for it before any later edit,
                    // so a bill created here can be edited until it is reviewed.
                    var saveinfo = new
                    {
                        id = id,
                        states = 0,
                        dtype = 1,
                        depot_states = 1,
                        code = code,
                        setdepot_id = setdepot_id,
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                        dpk=0,
                        flag=0,
                        comment = comment,
                        itemtypes = itemtypes
                    };
                    baDAO.SaveHSBill(db, saveinfo);
                }
                DbObject bc = new DbObject();
                bc.Set("id", id);
                bc.Set("code", code);
                cce.Data = JsonHelper.ModelToJson<DbObject>(bc);
            }
            return cce;
        }
        /// <summary>
        /// 选择款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.selectstyle", "回收管理-选择款式")]
        public CloudDataEntity HSSelectStyle()
        {
            // Adds styles to a bill in a transaction. Two connections are open: powerDb supplies
            // only its database name to SelectSty, and db carries the transaction.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbPower powerDb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn fhBase = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");

                self.CheckStringParams("单据id", id);
                self.CheckStringParams("分货仓", depot_id);
                // Any states above 0 is rejected. getstates throws if the bill does not exist.
                // This check runs on its own connection before the transaction begins.
                if (getstates("c_hr_first_fh", id) > 0) throw new Exception("非草稿状态的单不允许编辑！");
                db.BeginTransaction();
                fhBase.SelectSty(db, powerDb.Database, self.UserId, self.UserName, id);
                db.Commit();
            }
            return cce;
        }

        /// <summary>
        /// 获取款式明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.stylesub.get", "回收管理-获取款式明细")]
        public CloudDataEntity GetStyleSizeDetail()
        {
            // The four identifiers are validated and passed to a single DAO query. Its rows are
            // returned as JSON.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                string style_id = self.GetDbObject.GetString("style_id");

                string color_id = self.GetDbObject.GetString("color_id");
                string depot_id = self.GetDbObject.GetString("depot_id");

                self.CheckStringParams("单据id", id);
                self.CheckStringParams("款式id", style_id);
                self.CheckStringParams("color_id", color_id);
                self.CheckStringParams("分货仓", depot_id);

                DbArray datas = baDAO.GetStyleSizeDetail(db, id, style_id, depot_id, color_id);
                cce.Data = JsonHelper.ModelToJson<DbArray>(datas);
            }
            return cce;
        }
        /// <summary>
        /// 获取本单的回收明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.detail.get", "回收管理-获取本单的回收明细")]
        public CloudDataEntity GetRegionHSDetail()
        {
            // Reads the four keys and delegates to getDetail, which reuses this connection.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.GetDbObject.GetString("id");
                string style_id = self.GetDbObject.GetString("style_id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                string color_id = self.GetDbObject.GetString("color_id");
                cce = getDetail(db, id, style_id, depot_id, color_id);
            }
            return cce;
        }
        #endregion

        #region
        [ApiAttr("business.virtual.hs.sub.query", "获取本单的回收明细(按分货类型)")]
        public CloudDataEntity QuerySub()
        {
            // Returns the per-item-type quantities for one style and color. It also returns the
            // list of dynamic quantity columns in the result, so the caller learns which columns
            // exist.
            CloudDataEntity cce = new CloudDataEntity();
            DAVirtualReturn dvrBase = new DAVirtualReturn();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                string setdepot_id = self.Get("setdepot_id").Value;
                string style_id = self.Get("style_id").Value;
                string color_id = self.Get("color_id").Value;
                string itemtypes = self.Get("itemtypes").Value;
                DbObject data = new DbObject();
                // The system parameter P1005013 is turned into the string "1" or "0" for the DAO.
                // The current user id is passed as well.
                DbArray ds = dvrBase.QuerySub(db, self.SystemParams.GetBoolean("P1005013") ? "1" : "0", id, setdepot_id, style_id, color_id, itemtypes, this.self.User_Id);
                DbArray f1s = new DbArray();
                // Column names come only from the first row's keys, so an empty result yields an
                // empty fs. A key qualifies if any listed prefix appears anywhere in it (Contains,
                // not StartsWith). For example, keys {clothing_id, xq_A, yf_A} give fs =
                // [{fieldname: xq_A}, {fieldname: yf_A}].
                if (ds.Count > 0)
                {
                    foreach (var item in ds[0].Keys)
                    {
                        if (item.Contains("xq_")
                            || item.Contains("yf_")
                            || item.Contains("qf_")
                            || item.Contains("bc_")
                            || item.Contains("sykhs_")
                            || item.Contains("qysjkf_"))
                        {
                            DbObject f1 = new DbObject();
                            f1.Set("fieldname", item);
                            f1s.Add(f1);
                        }
                    }
                }
                // fs and data are stored in the outer object as already-serialized JSON text, and
                // that outer object is serialized again.
                data.Set("fs", JsonHelper.ModelToJson<DbArray>(f1s));
                data.Set("data", JsonHelper.ModelToJson<DbArray>(ds));
                cce.Data = JsonHelper.ModelToJson<DbObject>(data);
            }
            return cce;
        }
        [ApiAttr("business.virtual.hs.sub.edit", "编辑数量(按分货类型)")]
        public CloudDataEntity EditItemSub()
        {
            // Sets one quantity, keyed by bill, region store, item type and clothing item (style +
            // color + size). Zero removes the row, and a positive value replaces it. For example,
            // nums = 5 deletes any existing row and inserts one with 5.
            CloudDataEntity cce = new CloudDataEntity();
            DbObject dObj = self.GetDbObject;
            string id = dObj.GetString("id");
            string style_id = dObj.GetString("style_id");
            string color_id = dObj.GetString("color_id");
            string sizeid = dObj.GetString("sizeid");
            string regiondpt_id = dObj.GetString("regiondpt_id");
            string itemtype = dObj.GetString("itemtype");
            int nums = dObj.GetInt32("nums");
            // The draft check runs before this method opens its own connection.
            if (getstates("c_hr_first_fh", id) > 0) throw new Exception("非草稿状态的单不允许编辑！");
            //找出sub的id
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                // c_hr_first_fhstyle stores the bill id in its code column. The row's own id
                // becomes style_code on the detail row.
                DbObject hsstys = db.Single("SELECT id from c_hr_first_fhstyle a where a.code=@code and a.style_id=@style_id;", new
                {
                    code = id,
                    style_id = style_id
                });
                DbObject cls = db.Single("SELECT id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id and a.sizeid=@sizeid;", new
                {
                    style_id = style_id,
                    color_id = color_id,
                    sizeid = sizeid
                });
                // Both lookups must succeed. The clothing id is resolved from style, color and
                // size in b_clothing.
                if (hsstys == null || cls == null) throw new Exception("未找到款色明细表内容或货号不存在！");
                string stylecode = hsstys.GetString("id");
                string clothing_id = cls.GetString("id");
                // Negative quantities are rejected before any transaction starts, so nothing is
                // deleted.
                if (nums < 0)
                {
                    throw new Exception("不允许为负数！");
                }
                else
                {
                    // The delete and the optional insert share one transaction. Without it, a
                    // failed insert could leave the quantity removed.
                    db.BeginTransaction();
                    //先删除
                    baDAO.DelSub(db, id, regiondpt_id, itemtype, clothing_id);
                    //若有新增
                    if (nums > 0)
                    {
                        // Only a positive nums reaches this insert. For nums = 0 the delete alone
                        // is the result.
                        var c = new
                        {
                            id = this.self.NewId,
                            code = id,
                            style_code = stylecode,
                            style_id = style_id,
                            regiondpt_id = regiondpt_id,
                            itemtype = itemtype,
                            clothing_id = clothing_id,
                            nums = nums
                        };
                        db.Insert("c_hr_first_fhsub", c);
                    }
                    db.Commit();
                }
            }
            return cce;
        }
        #endregion
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private CloudDataEntity getDetail(DbBase db, string id, string style_id, string depot_id, string color_id)
        {
            // Gathers four data sets for one style and color of a bill: recoverable quantities,
            // sizes, virtual region stores and existing detail rows. They go under keys sykfs,
            // sizes, regiondpts and datas. GetStyleColorSYKP takes depot_id before style_id, while
            // GetRegionHSDetail takes it last, so argument order must match each signature.
            CloudDataEntity cce = new CloudDataEntity();
            self.CheckStringParams("单据id", id);
            self.CheckStringParams("款式id", style_id);
            self.CheckStringParams("分货仓", depot_id);
            self.CheckStringParams("颜色id", color_id);
            DAVirtualReturn baDAO = new DAVirtualReturn();
            //款色可回收数
            DbArray sykfs = baDAO.GetStyleColorSYKP(db, id, depot_id, style_id, color_id);
            //尺码
            DbArray sizes = baDAO.GetStyleSize(db, style_id, color_id);
            //虚拟门店
            DbArray regiondpts = baDAO.GetRegionDpt(db);
            //明细
            DbArray datas = baDAO.GetRegionHSDetail(db, id, style_id, color_id, depot_id);
            DbObject obj = new DbObject();
            obj.Set("sykfs", sykfs);
            obj.Set("sizes", sizes);
            obj.Set("regiondpts", regiondpts);
            obj.Set("datas", datas);
            cce.Data = JsonHelper.ModelToJson<DbObject>(obj);
            return cce;
        }
        /// <summary>
        /// 保存款式明细，可以用来新增，修改，删除
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.stylesub.save", "回收管理-保存款式明细")]
        public CloudDataEntity SaveStyleSizeDetail()
        {
            // Replaces the detail rows for one style and color in one region store with the subs
            // array. Each sub's clothing_id, depot_id and nums are used. The reply carries the new
            // total and refreshed row data.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                string style_id = self.GetDbObject.GetString("style_id");
                string style_code = self.GetDbObject.GetString("style_code");
                string setdepot_id = self.GetDbObject.GetString("setdepot_id");

                //回收仓
                string depot_id = self.GetDbObject.GetString("depot_id");
                string color_id = self.GetDbObject.GetString("color_id");
                DbArray data_subs = JsonHelper.JsonToDbArray(self.Get("subs").Value);
                self.CheckStringParams("单据id", id);
                // The draft check runs after the parameters are read but before any detail is
                // loaded or written.
                if (getstates("c_hr_first_fh", id) > 0) throw new Exception("非草稿状态的单不允许编辑！");
                //循环所有的subs
                DbArray datas = baDAO.GetRegionHSDetail(db, id, style_id, color_id, setdepot_id);
                // Each nonzero sub must have a matching "可分" row for the request's depot_id and
                // its clothing_id, and must not exceed that row's nums. For example, a limit of 8
                // allows 8 but rejects 10. A missing row also rejects.
                foreach (DbObject item in data_subs)
                {
                    int nums = item.GetInt32("nums");
                    string clothing_id = item.GetString("clothing_id");
                    if (nums != 0)
                    {
                        var kf = datas.Find(p => p.GetString("depot_id") == depot_id && p.GetString("clothing_id") == clothing_id && p.GetString("typename") == "可分");
                        if (kf == null || kf.GetInt32("nums") < nums)
                        {
                            throw new Exception("回收数不能超出可回收数");
                        }
                    }
                }
                string delsql = "";
                // Delete scope depends on the number of subs. One sub deletes only that clothing
                // item. Any other count, zero included, deletes every clothing item of the style
                // and color for this store, so three subs for S, M and L clear all sizes before
                // reinserting.
                if (data_subs.Count == 1)
                {
                    // SqlText doubles single quotes so the clothing id can sit inside the quoted
                    // literal.
                    delsql = string.Format("delete from c_hr_first_fhsub where code=@code and style_code=@style_code and regiondpt_id=@depot_id and clothing_id='{0}';", SqlText(data_subs[0].GetString("clothing_id")));
                }
                else
                {
                    delsql = "delete from c_hr_first_fhsub where code=@code and style_code=@style_code and regiondpt_id=@depot_id and clothing_id in(select a.id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id);";
                }
                string addsql = "";
                // Only nonzero subs get an insert, so a zero leaves that size deleted. Ids come
                // from dbo.func_newid inside the SQL. Each insert writes the sub's own depot_id as
                // regiondpt_id.
                foreach (DbObject item in data_subs)
                {
                    if (item.GetInt32("nums") != 0)
                    {
                        addsql += "\r\ninsert into c_hr_first_fhsub(id,code,style_code,regiondpt_id,style_id,clothing_id,nums)\r\nvalues(dbo.func_newid(),@code,@style_code,'"
                            + SqlText(item.GetString("depot_id")) + "','" + SqlText(style_id) + "','" + SqlText(item.GetString("clothing_id")) + "'," + item.GetInt32("nums").ToString() + ");";
                    }
                }
                // The deletes and inserts run as one batch in one transaction. The @code,
                // @style_code, @depot_id, @style_id and @color_id placeholders are matched to the
                // values passed to SaveSub.
                db.BeginTransaction();
                //先删除，再新增
                baDAO.SaveSub(db, delsql + addsql, id, style_id, style_code, depot_id, color_id);
                db.Commit();
                // After commit, Data holds the bill's total from GetBCNUMS as text. MessageInfo
                // carries the refreshed rows for this color as JSON rather than a message.
                DbObject bcn = baDAO.GetBCNUMS(db, id, style_id);
                int bc = bcn.GetInt32("nums");
                cce.Data = bc.ToString();
                //更新这一行颜色的内容返回去
                DbArray newdatas = baDAO.GetRowDatas(db, id, setdepot_id, depot_id, style_id, color_id);
                cce.MessageInfo = JsonHelper.ModelToJson<DbArray>(newdatas);
            }
            return cce;
        }
        #region 状态相关
        /// <summary>
        ///  删除单据款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.billhsstyle.del", "删除单据款式")]
        public CloudDataEntity DelBillHSStyle()
        {
            // Removes bill styles by the ids value, which is passed to the DAO as the raw request
            // string.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                new DAVirtualReturn().DelBillHSStyle(db, self.Get("ids").Value);
            }
            return cce;
        }

        /// <summary>
        /// 按可分自动回收
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.autohs.save", "按可分自动回收")]
        public CloudDataEntity AutoHSSave()
        {
            // After the draft check, the DAO fills the bill's quantities from the "可分" figures in
            // one call.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                string depot_id = self.GetDbObject.GetString("depot_id");
                if (getstates("c_hr_first_fh", id) > 0) throw new Exception("非草稿状态的单不允许编辑！");
                baDAO.AutoHSSave(db, id);
            }
            return cce;
        }
        /// <summary>
        /// 删除明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.del", "删除")]
        public CloudDataEntity HSDel()
        {
            // The delete is committed only if the DAO reports more than zero affected rows. Zero
            // rolls back and throws, so a missing or already empty bill is reported as a failure.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                if (getstates("c_hr_first_fh", id) > 0) throw new Exception("非草稿状态的单不允许删除！");
                db.BeginTransaction();
                if (baDAO.HSDel(db, id) > 0)
                {
                    db.Commit();
                }
                else
                {
                    db.Rollback();
                    throw new Exception("删除失败！");
                }
            }
            return cce;
        }
        /// <summary>
        /// 删除款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.styles.del", "批量删除款式")]
        public CloudDataEntity DelStyles()
        {
            // Mirrors HSSelectStyle, but calls DeleteSty inside the transaction after the draft
            // check.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbPower powerDb = self.GetDbPower())
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn fhBase = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                if (getstates("c_hr_first_fh", id) > 0) throw new Exception("非草稿状态的单不允许删除！");
                db.BeginTransaction();
                fhBase.DeleteSty(db, powerDb.Database, self.UserId, self.UserName, id);
                db.Commit();
            }
            return cce;
        }
        /// <summary>
        /// 刷新单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.bill.refresh", "刷新单据")]
        public CloudDataEntity RefreshBill()
        {
            // After validation and the draft check, DelSub1 runs on the connection with no
            // transaction opened here.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                self.CheckStringParams("单据id", id);
                if (getstates("c_hr_first_fh", id) > 0) throw new Exception("非草稿状态的单不允许编辑！");
                baDAO.DelSub1(db, id);
            }
            return cce;
        }
        /// <summary>
        /// 编辑时状态（审核、登账）
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.edit", "编辑状态")]
        public CloudDataEntity HSEdit()
        {
            // Applies one state change named by typename. 审核 takes draft to 1, 登账 takes 1 to 2,
            // 反审核 takes 1 back to 0, and 反登账 always throws. A failed stock check returns Success =
            // false with the offending rows in Data and a Tag of 3 or 6, instead of throwing.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                string typename = self.GetDbObject.GetString("typename");
                // The request's date becomes chk_date on review and sure_date on posting, and is
                // also passed to Sure. Un-review uses the server's GetDate instead.
                DateTime date = self.GetDbObject.GetDateTime("date");
                string comment = self.GetDbObject.GetString("comment");
                bool dpk = self.GetDbObject.GetBoolean("dpk");
                // b holds the row count from baDAO.edit. It stays 0 for an unknown typename, so
                // the check at the end throws.
                int b = 0;
                DbArray data = new DbArray();
                DbArray data2 = new DbArray();
                string pd = self.Get("system_menu_id").Value;
                bool pd1 = false;
                // pd1 is true only for menu 6002405. That menu uses the two-step check (item-type
                // allocated quantity, then region stock); every other menu uses checkkfnum.
                if (pd.Equals("6002405"))
                {
                    pd1 = true;
                }
                // Built from the request parameters. It is used only by the posting branch, for
                // Sure.
                DSVirtualReturn ds = new DSVirtualReturn(self.Params);
                switch (typename)
                {
                    case "审核":
                        #region 审核检查是否有足够的可分库存
                            // Review requires draft state and at least one row in c_hr_first_fhsub
                            // for this bill.
                            if (getstates("c_hr_first_fh", id) > 0) throw new Exception("非草稿状态的单不允许审核！");
                            if (getsubscnt("c_hr_first_fhsub", id) <= 0) throw new Exception("没有明细，不允许操作！");
                            if (pd1)
                            {
                                data = checkItemYfnum(self.Params, id);
                                if (data.Count > 0)
                                {
                                    cce.Success = false;
                                    cce.MessageInfo = "回收数量大于此类型的已分数量";
                                    cce.Data = JsonHelper.ModelToJson<DbArray>(data);
                                    cce.Tag = 6;
                                    return cce;
                                }
                                // P1005013 is turned into "1" or "0", as in QuerySub.
                                data = CheckRegionSJKF(self.SystemParams.GetBoolean("P1005013") ? "1" : "0", id);
                                if (data.Count > 0)
                                {
                                    cce.Success = false;
                                    cce.MessageInfo = "虚拟区域的可分库存不足";
                                    cce.Data = JsonHelper.ModelToJson<DbArray>(data);
                                    cce.Tag = 3;
                                    return cce;
                                }
                            }
                            else
                            {
                                data = checkkfnum(id);
                                if (data.Count > 0)
                                {
                                    cce.Success = false;
                                    cce.MessageInfo = "虚拟区域的可分库存不足";
                                    cce.Data = JsonHelper.ModelToJson<DbArray>(data);
                                    cce.Tag = 6;
                                    return cce;
                                }
                            }          
                            data2 = checkkfnumBigThenpnum(id);
                            // Review sets states 1 and dpk 0, and records the reviewer's name and
                            // date.
                            b = baDAO.edit(dbBase, new { states = 1, depot_states = 1, dpk = 0, chk_name = self.UserName, chk_date = date }, new { id = id });
                        #endregion
                        break;
                    case "登账":
                        #region 登账检查是否有足够的可分库存
                            // Posting requires states exactly 1; draft and posted bills both reach
                            // the exception below.
                            if (getstates("c_hr_first_fh", id) == 1)
                            {
                                    if (getsubscnt("c_hr_first_fhsub", id) <= 0) throw new Exception("没有明细，不允许操作！");
                                    if (pd1)
                                    {
                                        data = checkItemYfnum(self.Params, id);
                                        if (data.Count > 0)
                                        {
                                            cce.Success = false;
                                            cce.MessageInfo = "回收数量大于此类型的已分数量";
                                            cce.Data = JsonHelper.ModelToJson<DbArray>(data);
                                            cce.Tag = 6;
                                            return cce;
                                        }
                                        data = CheckRegionSJKF(self.SystemParams.GetBoolean("P1005013") ? "1" : "0", id);
                                        if (data.Count > 0)
                                        {
                                            cce.Success = false;
                                            cce.MessageInfo = "虚拟区域的可分库存不足";
                                            cce.Data = JsonHelper.ModelToJson<DbArray>(data);
                                            cce.Tag = 3;
                                            return cce;
                                        }
                                    }
                                    else
                                    {
                                        data = checkkfnum(id);
                                        if (data.Count > 0)
                                        {
                                            cce.Success = false;
                                            cce.MessageInfo = "虚拟区域的可分库存不足";
                                            cce.Data = JsonHelper.ModelToJson<DbArray>(data);
                                            cce.Tag = 3;
                                            return cce;
                                        }
                                    }
                                    // After the stock checks pass, any row returned here aborts
                                    // posting. The message includes only the first row's
                                    // clothingid.
                                    data2 = checkkfnumBigThenpnum(id);
                                    if (data2.Count > 0)
                                    {
                                        throw new Exception("回收数量+回收仓可分数量 不可大于回收仓的可配数量！" + data2[0].GetString("clothingid"));
                                    }
                                        // Sure and the change to states 2 with dpk 1 share one
                                        // transaction, so the bill is marked posted only together
                                        // with Sure's writes.
                                        dbBase.BeginTransaction();
                                            ds.Sure(dbBase, id, date, "");
                                       b = baDAO.edit(dbBase, new { states = 2, depot_states = 1, dpk = 1, sure_name = self.UserName, sure_date = date }, new { id = id });
                                        dbBase.Commit();
                            }
                            else
                            {
                                throw new Exception("非审核状态的单不允许登账！");
                            }
                        #endregion
                        break;
                    case "反审核":
                        // Un-review works only from states 1. It resets states, depot_states and
                        // dpk to 0.
                        if (getstates("c_hr_first_fh", id) == 1)
                        {
                            b = baDAO.edit(dbBase, new { states = 0, depot_states = 0, dpk = 0, chk_name = self.UserName, chk_date = self.GetDate }, new { id = id });
                        }
                        else
                        {
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                        break;
                    case "反登账":
                        throw new Exception("不允许反登账！");
                    default:
                        break;
                }
                // Every branch that gets this far without returning must have updated at least one
                // row. The default branch never does, so it always throws.
                if (b <= 0)
                {
                    throw new Exception("操作失败！");
                }
            }
            return cce;
        }
        #endregion

        #region 回收明细表
        /// <summary>
        /// 回收明细表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.hs.mxb.get", "回收管理-回收明细表")]
        public CloudDataEntity GetHSMXB()
        {
            // Builds the detail report as {sizes, datas}. Both come from the same menu-selected
            // variant, and any other menu id returns two empty arrays.
            CloudDataEntity cce = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                string id = self.GetDbObject.GetString("id");
                DbObject mxb = new DbObject();
                DbArray sizes = new DbArray();
                DbArray datas = new DbArray();
                string pd = self.Get("system_menu_id").Value;
                if (pd.Equals("6002452"))
                {
                    sizes = baDAO.getHSMXBsizes_JHF(db, id);
                    datas = baDAO.getHSMXBdatas_JHF(db, id);
                }
                else if (pd.Equals("6002405"))
                {
                    sizes = baDAO.getHSMXBsizes(db, id);
                    datas = baDAO.getHSMXBdatas(db, id);
                }
                mxb.Set("sizes", sizes);
                mxb.Set("datas", datas);
                cce.Data = JsonHelper.ModelToJson<DbObject>(mxb);
            }
            return cce;
        }
        #endregion

        #region 方法
        //检查可分库存是否足够
        private DbArray checkkfnum(string id)
        {
            // Each check helper below opens its own connection and returns the DAO's rows as they
            // are. A non-empty result means the check failed, which is how HSEdit reads it.
            DbArray data = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn dvrDAO = new DAVirtualReturn();
                data = dvrDAO.checkkfnum(db, id);
            }
            return data;
        }

        //检查回收数量是否大于此类型的已分数量
        private DbArray checkItemYfnum(CloudParamEntity p, string id)
        {
            DbArray data = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn dvrDAO = new DAVirtualReturn();
                data = dvrDAO.checkItemYfnum(db, id);
            }
            return data;
        }

        //检查虚拟区域的可分库存是否足够
        private DbArray CheckRegionSJKF(string calc_zy, string id)
        {
            DbArray data = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn dvrDAO = new DAVirtualReturn();
                data = dvrDAO.CheckRegionSJKF(db, calc_zy, id);
            }
            return data;
        }

        //检查此仓可分数量+回收数量是否足够
        private DbArray checkkfnumBigThenpnum(string id)
        {
            DbArray data = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn dvrDAO = new DAVirtualReturn();
                data = dvrDAO.checkkfnumBigThenpnum(db, id);
            }
            return data;
        }
        /// <summary>
        /// 获取子表总数
        /// </summary>
        /// <returns></returns>
        private int getsubscnt(string tablename, string id)
        {
            // Counts the detail rows for the bill in the named table. A null result counts as 0,
            // so HSEdit rejects it as having no detail.
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                DbArray dr = baDAO.GetBillSubs(db, tablename, id);
                return dr == null ? 0 : dr.Count;
            }
        }

        /// <summary>
        /// 获取状态
        /// </summary>
        /// <returns></returns>
        private int getstates(string tablename, string id)
        {
            // Returns the bill's states from the named table on a separate connection. It throws
            // when no bill row exists, so every caller also gets an existence check.
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualReturn baDAO = new DAVirtualReturn();
                DbObject dr = baDAO.GetBillStates(db, tablename, id);
                if (dr == null) throw new Exception("单据不存在！");
                return dr.GetInt32("states");
            }
        }

        /// <summary>
        /// Doubles each single quote for embedding in a SQL literal; for example, a'b becomes a''b.
        /// A null input returns null, which string concatenation turns into empty text.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion
    }
}
