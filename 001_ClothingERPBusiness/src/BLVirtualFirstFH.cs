/*
 * Exposes the API endpoints for one kind of bill. The bill's header is in c_hr_first_fh, its
 * chosen styles are in c_hr_first_fhstyle, and its per-region, per-clothing quantities are in
 * c_hr_first_fhsub. Each public method reads request values from self, opens a DbBase, hands the
 * SQL work to DAVirtualFirstFH and returns a CloudDataEntity whose Data is usually JSON text. A
 * bill moves from states 0 to 1 and then 2 through FHEdit, and each method that changes lines
 * first calls getstates and refuses a bill past 0. Several endpoints choose DAO variants and the
 * demand view by system_menu_id, where 6002451 and 6002403 are the two ids tested. The report
 * endpoints run in numbered steps: the first step creates a temp table name and returns it, and
 * later steps receive that name back through CheckTempTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.DataAccess;

namespace GALROLIA.Hr.BusinessLogic
{
    using Cloud.Public;
    using Cloud.Public.DataAccess.system;
    using Cloud.Public.Entity;
    using GALROLIA.Hr.DataAccess;

    /// <summary>
    /// No state is kept between calls: the DAO, DbBase and any DbPower are created per request, and
    /// the bill's state lives only in the database tables.
    /// </summary>
    [ApiAttr("青禾定制-虚拟一级分货")]
    public class BLVirtualFirstFH : BaseBusiness
    {
        [ApiAttr("business.virtual.firstfh.list", "一级分货-分页查询一级分货单")]
        public CloudDataEntity GetBillListPager()
        {
            // The result starts empty, so an endpoint that sets nothing on it reports plain
            // success to the client.
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                DbPageTable dpt = new DbPageTable();
                // pageindex and pagesize go straight into DbPageTable, and the whole self.Params
                // goes to the DAO, so any list filters are applied there and not here.
                dpt.PageIndex = this.self.Get("pageindex").ToInt32();
                dpt.PageSize = this.self.Get("pagesize").ToInt32();

                dpt = dao.GetBillsPager(db, dpt, self.Params);
                // This uses ModelTofastJSON for the page rows, while most endpoints here use
                // ModelToJson. RecordCount carries the total count for the pager.
                result.Data = JsonHelper.ModelTofastJSON(dpt.Data);
                result.RecordCount = dpt.RecordCount;
            }

            return result;
        }

        [ApiAttr("business.vistual.firstfh.get", "获取分货单")]
        public CloudDataEntity GetFHBillInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            // id selects the header row, and query_nums only decides which style query runs below;
            // its value is not used otherwise.
            string id = this.self.GetDbObject.GetString("id");
            string querynums = this.self.GetDbObject.GetString("query_nums");
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                DbObject dot = dao.GetBillInfo(db, id);
                DbObject dot2 = new DbObject();
                if (dot != null)
                {
                    DbArray dt = new DbArray();
                    // With no query_nums, the style rows come through the demand view that
                    // GetXQViewName picks from the menu id. With any non-empty query_nums, they
                    // come from GetFHStylec, which is keyed on the current user.
                    if (string.IsNullOrEmpty(querynums))
                    {
                        dt = dao.GetFHStyle(db, dot.GetString("id"), dot.GetString("setdepot_id"), this.GetXQViewName(self.Params));
                    }
                    else
                    {
                        dt = dao.GetFHStylec(db, dot.GetString("id"), dot.GetString("setdepot_id"), self.User_Id);
                    }


                    foreach (DbObject item in dt)
                    {
                        string prefix = item.GetString("image_url");
                        string filename = item.GetString("sty_image_url");

                        // A per-row image_url file name takes precedence over the style's
                        // sty_image_url, and both go under UploadFiles/styleimage of the
                        // configured UpdateUrl. Example: image_url empty and sty_image_url a.jpg
                        // gives UpdateUrl + /UploadFiles/styleimage/a.jpg.
                        if (string.IsNullOrEmpty(prefix))
                        {
                            item.Set("image_url", ConfigHelper.GetValue("UpdateUrl")
                                            + "/UploadFiles/styleimage/"
                                            + filename);
                        }
                        else
                        {
                            item.Set("image_url", ConfigHelper.GetValue("UpdateUrl")
                                                + "/UploadFiles/styleimage/"
                                                + prefix);
                        }
                    }
                    // The header goes out as main and the style rows as styles in one object. When
                    // no bill matches the id, Data is an empty string instead.
                    dot2.Set("main", dot);
                    dot2.Set("styles", dt);
                    result.Data = JsonHelper.ModelToJson(dot2);
                }
                else
                    result.Data = "";
            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.save", "保存新增的分货单")]
        public CloudDataEntity SaveFHBill()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                DASystemFormBill daobill = new DASystemFormBill();

                // An id sent by the client means save an existing bill; no id means create one.
                // code is only trusted for echoing back in the edit case.
                string id = string.Empty, code = string.Empty;
                id = this.self.GetDbObject.GetString("id");
                code = this.self.GetDbObject.GetString("code");

                string setdepot_id = this.self.GetDbObject.GetString("setdepot_id");
                string comment = this.self.GetDbObject.GetString("comment");
                string selltype = this.self.GetDbObject.GetString("selltype");
                string itemtypes = this.self.GetDbObject.GetString("itemtypes");

                // In the edit branch only setdepot_id, comment, selltype and itemtypes are
                // rewritten. The code the client sent is returned unchanged.
                if (!string.IsNullOrEmpty(id))
                {
                    dao.UpdateFHBill(db, new { setdepot_id = setdepot_id, comment, selltype, itemtypes }, id);
                }
                else
                {
                    // A new bill gets a fresh id and a code numbered by DASystemFormBill for table
                    // c_hr_first_fh. It starts with states, sure and chk_sure all 0, which is the
                    // draft state that getstates checks for.
                    id = base.self.NewId;
                    code = daobill.GetCode(db, "c_hr_first_fh", base.self.UserId);
                    dao.SaveFHBill(db, new
                    {
                        id,
                        states = 0,
                        dtype = 0,
                        code,
                        setdepot_id = setdepot_id,
                        cr_name = base.self.UserName,
                        cr_date = base.self.GetDate,
                        sure = 0,
                        chk_sure = 0,
                        comment,
                        selltype,
                        itemtypes
                    });
                }
                // id and code are returned in both branches, so the client can address the bill in
                // later calls.
                DbObject obj = new DbObject();
                obj.Set("id", id);
                obj.Set("code", code);
                result.Data = JsonHelper.ModelToJson(obj);
            }

            return result;
        }

        [ApiAttr("business.virtual.firstfh.selectsty", "批量选择款式")]
        public CloudDataEntity SelStyles()
        {
            CloudDataEntity result = new CloudDataEntity();
            // The DbPower supplies power.Database to the DAO calls, alongside the DbBase
            // connection used for the transaction.
            using (DbPower power = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAVirtualFirstFH dao = new DAVirtualFirstFH();
                    string id = this.self.GetDbObject.GetString("id");
                    // Checks run in this order: a missing id fails in CheckStringParams, an
                    // unknown bill fails in getstates, and a non-draft bill fails with the draft
                    // message.
                    base.self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                    if (getstates(id) > 0)
                        throw new Exception("非草稿状态的单不允许操作！");

                    // If any style is reported as occupied, the call returns Success false, Tag 1
                    // and the occupying rows, and writes nothing. The client can tell this outcome
                    // apart from a thrown error.
                    DbArray da = dao.QueryStyleZY(db, power.Database, this.self.UserId, id);
                    if (da.Count > 0)
                    {
                        result.Success = false;
                        result.Tag = 1;
                        result.Data = JsonHelper.ModelToJson(da);
                        result.MessageInfo = "存在款式占用！";
                        return result;
                    }

                    // SelectSty runs inside a transaction, so all of its writes for the user and
                    // bill commit as one unit.
                    db.BeginTransaction();
                    dao.SelectSty(db, power.Database, this.self.UserId, this.self.UserName, id);
                    db.Commit();

                }
            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.deletesty", "批量删除款式")]
        public CloudDataEntity DelStyles()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower power = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAVirtualFirstFH dao = new DAVirtualFirstFH();

                    // This path has the same draft guard as SelStyles but no CheckStringParams
                    // step, so an empty id goes straight to getstates.
                    string id = this.self.GetDbObject.GetString("id");
                    if (getstates(id) > 0)
                        throw new Exception("非草稿状态的单不允许操作！");
                    db.BeginTransaction();
                    dao.DeleteSty(db, power.Database, this.self.UserId, this.self.UserName, id);
                    db.Commit();
                }

            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.stylecnums.get", "获取款色需求库存明细")]
        public CloudDataEntity GetStyleSizeDetail()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower power = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAVirtualFirstFH dao = new DAVirtualFirstFH();
                    // All four keys are required. The demand view depends on the menu id, so the
                    // same request can return different numbers under 6002451 and 6002403.
                    string id = this.self.GetDbObject.GetString("id");
                    string style_id = this.self.GetDbObject.GetString("style_id");
                    string color_id = this.self.GetDbObject.GetString("color_id");
                    string depot_id = this.self.GetDbObject.GetString("depot_id");
                    base.self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                    base.self.CheckStringParams("款式id", style_id, true, EnumErrorType.ParamsError);
                    base.self.CheckStringParams("color_id", color_id, true, EnumErrorType.ParamsError);
                    base.self.CheckStringParams("分货仓", depot_id, true, EnumErrorType.ParamsError);
                    DbArray d = dao.GetStyleSizeDetail(db, id, style_id, depot_id, color_id, this.GetXQViewName(self.Params));
                    result.Data = JsonHelper.ModelToJson(d);
                }

            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.sub.query", "获取本单的分货明细(按分货类型)")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAVirtualFirstFH daovir = new DAVirtualFirstFH();
            using (DbBase db = self.GetDbBase())
            {
                // These are read with Get(...).Value rather than GetDbObject, and all five keys
                // plus the user id go to the DAO query.
                string id = this.self.Get("id").Value;
                string setdepot_id = this.self.Get("setdepot_id").Value;
                string style_id = this.self.Get("style_id").Value;
                string color_id = this.self.Get("color_id").Value;
                string itemtypes = this.self.Get("itemtypes").Value;

                DbObject djson = new DbObject();
                DbArray da = daovir.QuerySub(db, id, setdepot_id, style_id, color_id, itemtypes, self.User_Id);

                DbArray fs = new DbArray();
                // The field list is built only from the first row's keys, so all rows are treated
                // as sharing the same dynamic columns, and an empty result gives an empty fs.
                // Matching uses Contains, so a key with one of these prefixes anywhere in its name
                // is listed.
                if (da.Count > 0)
                {
                    foreach (string fieldname in da[0].Keys)
                    {
                        if (fieldname.Contains("xq_") || fieldname.Contains("yf_") || fieldname.Contains("qf_") || fieldname.Contains("bc_")
                             || fieldname.Contains("sykf_") || fieldname.Contains("yjkf_"))
                        {
                            DbObject fsitem = new DbObject();
                            fsitem.Set("fieldname", fieldname);
                            fs.Add(fsitem);
                        }
                    }
                }
                // fs and data are serialized on their own first and then stored in the outer
                // object, so the client receives them as JSON text nested inside JSON.
                djson.Set("fs", JsonHelper.ModelToJson(fs));
                djson.Set("data", JsonHelper.ModelToJson(da));
                result.Data = JsonHelper.ModelToJson(djson);
            }

            return result;
        }

        [ApiAttr("business.virtual.firstfh.sub.edit", "编辑数量(按分货类型)")]
        public CloudDataEntity EditItemSub()
        {
            CloudDataEntity result = new CloudDataEntity();
            // Keys name one cell: bill id, region, item type and a clothing item given by style,
            // color and size.
            DbObject dot = this.self.GetDbObject;

            string id = dot.GetString("id");
            string style_id = dot.GetString("style_id");
            string color_id = dot.GetString("color_id");
            string regiondpt_id = dot.GetString("regiondpt_id");
            string itemtype = dot.GetString("itemtype");
            string sizeid = dot.GetString("sizeid");
            // nums 0 means remove the cell, and a positive value replaces the cell's amount.
            int nums = dot.GetInt32("nums");
            // The draft check runs before the DbBase below is opened, using the separate
            // connection inside getstates.
            if (getstates(id) > 0)
                throw new Exception("非草稿状态的单不允许编辑！");

            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                // code on c_hr_first_fhstyle holds the bill id, so this finds the bill's row for
                // the style. That row's id becomes style_code on the new line.
                DbObject dosty = db.Single(@"SELECT id from c_hr_first_fhstyle a where a.code=@code and a.style_id=@style_id;", new { code = id, style_id });
                // Style, color and size together pick the b_clothing row. If the style is not on
                // the bill or no such clothing exists, this throws before anything changes.
                DbObject doclo = db.Single(@"SELECT id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id and a.sizeid=@sizeid;", new { style_id, color_id, sizeid });

                if (dosty == null || doclo == null)
                    throw new Exception("未找到款色明细表内容或货号不存在！");
                string stylecode = dosty.GetString("id");
                string clothing_id = doclo.GetString("id");
                if (nums < 0)
                    throw new Exception("不允许为负数！");
                db.BeginTransaction();
                // The existing cell is deleted before the insert, so sending the same nums again
                // replaces the amount rather than adding to it. nums 0 only deletes.
                dao.DelSub(db, id, regiondpt_id, itemtype, clothing_id);
                if (nums > 0)
                {
                    db.Insert("c_hr_first_fhsub", new { id = base.self.NewId, code = id, style_code = stylecode, style_id = style_id, regiondpt_id = regiondpt_id, itemtype = itemtype, clothing_id = clothing_id, nums = nums });
                }
                db.Commit();
            }

            return result;
        }

        [ApiAttr("business.virtual.firstfh.autofh.item.save", "按欠分比例自动分货(按分货类型)")]
        public CloudDataEntity AutoFHItemSave()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                // depot_id is the set depot, and itemtypes lists the item types to allocate. An
                // empty itemtypes is refused before the state check.
                string id = this.self.GetDbObject.GetString("id");
                string depot_id = this.self.GetDbObject.GetString("depot_id");
                string itemtypes = this.self.GetDbObject.GetString("itemtypes");
                if (string.IsNullOrEmpty(itemtypes))
                    throw new Exception("请勾选需要分货的分货类型！");
                if (getstates(id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");
                db.BeginTransaction();
                // The whole allocation for the chosen item types is done by the DAO with the
                // current user id, inside one transaction.
                dao.AutoFHItemSave(db, id, depot_id, itemtypes, base.self.User_Id);
                db.Commit();
            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.po.query", "获取采购信息-参考信息")]
        public CloudDataEntity QueryPO()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAVirtualFirstFH daovir = new DAVirtualFirstFH();
            using (DbBase db = self.GetDbBase())
            {
                // The request's depot_id is passed as the region id. Only xq_ columns go into fs
                // here, unlike QuerySub.
                string regiondpt_id = this.self.Get("depot_id").Value;
                string style_id = this.self.Get("style_id").Value;
                string color_id = this.self.Get("color_id").Value;

                DbObject djson = new DbObject();
                DbArray da = daovir.QueryPO(db, regiondpt_id, style_id, color_id, self.User_Id);

                DbArray fs = new DbArray();
                if (da.Count > 0)
                {
                    foreach (string fieldname in da[0].Keys)
                    {
                        if (fieldname.Contains("xq_"))
                        {
                            DbObject fsitem = new DbObject();
                            fsitem.Set("fieldname", fieldname);
                            fs.Add(fsitem);
                        }
                    }
                }
                djson.Set("fs", JsonHelper.ModelToJson(fs));
                djson.Set("data", JsonHelper.ModelToJson(da));
                result.Data = JsonHelper.ModelToJson(djson);
            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.indent.query", "获取需求信息-参考信息")]
        public CloudDataEntity QueryIndent()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAVirtualFirstFH daovir = new DAVirtualFirstFH();
            using (DbBase db = self.GetDbBase())
            {
                string regiondpt_id = this.self.Get("regiondpt_id").Value;
                string style_id = this.self.Get("style_id").Value;
                string color_id = this.self.Get("color_id").Value;
                string itemtypes = this.self.Get("itemtypes").Value;
                // Item type names in itemtypes are turned into codes by substring test: 订货 becomes
                // 0, 补货 becomes 1, 铺货 becomes 2. Example: itemtypes 订货,铺货 gives needtypes 0,2;
                // none of the three gives an empty string.
                List<string> needtype = new List<string>();
                if (itemtypes.Contains("订货"))
                {
                    needtype.Add("0");
                }
                if (itemtypes.Contains("补货"))
                {
                    needtype.Add("1");
                }
                if (itemtypes.Contains("铺货"))
                {
                    needtype.Add("2");
                }
                string needtypes = string.Join(",", needtype);
                DbObject djson = new DbObject();
                // 备量 is passed separately as a 1 or 0 flag, not as a need type.
                DbArray da = daovir.QueryIndent(db, style_id, color_id, needtypes, regiondpt_id, itemtypes.Contains("备量") == true ? "1" : "0");

                DbArray fs = new DbArray();
                if (da.Count > 0)
                {
                    foreach (string fieldname in da[0].Keys)
                    {
                        if (fieldname.Contains("xq_") || fieldname.Contains("yf_") || fieldname.Contains("qf_") || fieldname.Contains("bc_")
                             || fieldname.Contains("sykf_") || fieldname.Contains("yjkf_"))
                        {
                            DbObject fsitem = new DbObject();
                            fsitem.Set("fieldname", fieldname);
                            fs.Add(fsitem);
                        }
                    }
                }
                djson.Set("fs", JsonHelper.ModelToJson(fs));
                djson.Set("data", JsonHelper.ModelToJson(da));
                result.Data = JsonHelper.ModelToJson(djson);
            }

            return result;
        }

        [ApiAttr("business.virtual.firstfh.fhinfo.query", "获取区域数量进出信息-参考信息")]
        public CloudDataEntity QueryFHInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAVirtualFirstFH daovir = new DAVirtualFirstFH();
            using (DbBase db = self.GetDbBase())
            {
                string regiondpt_id = this.self.Get("regiondpt_id").Value;
                string style_id = this.self.Get("style_id").Value;
                string color_id = this.self.Get("color_id").Value;
                string itemtypes = this.self.Get("itemtypes").Value;

                DbObject djson = new DbObject();
                // Each of 分入, 分出, 回收, 调入 and 调出 becomes a 1 or 0 flag according to whether
                // itemtypes contains it. The flags are passed in that fixed order after the region
                // id.
                DbArray da = daovir.QueryFHInfo(db, style_id, color_id, regiondpt_id, itemtypes.Contains("分入") == true ? "1" : "0", itemtypes.Contains("分出") == true ? "1" : "0", itemtypes.Contains("回收") == true ? "1" : "0", itemtypes.Contains("调入") == true ? "1" : "0", itemtypes.Contains("调出") == true ? "1" : "0");

                DbArray fs = new DbArray();
                if (da.Count > 0)
                {
                    foreach (string fieldname in da[0].Keys)
                    {
                        if (fieldname.Contains("xq_"))
                        {
                            DbObject fsitem = new DbObject();
                            fsitem.Set("fieldname", fieldname);
                            fs.Add(fsitem);
                        }
                    }
                }
                djson.Set("fs", JsonHelper.ModelToJson(fs));
                djson.Set("data", JsonHelper.ModelToJson(da));
                result.Data = JsonHelper.ModelToJson(djson);
            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.detail.get", "获取本单的分货明细")]
        public CloudDataEntity GetRegionFHDetail()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbPower power = self.GetDbPower())
            {
                using (DbBase db = self.GetDbBase())
                {
                    DAVirtualFirstFH dao = new DAVirtualFirstFH();

                    // The four keys are passed as they are to getDetail, which validates them. The
                    // result getDetail builds replaces the one created above.
                    string id = this.self.GetDbObject.GetString("id");
                    string style_id = this.self.GetDbObject.GetString("style_id");
                    string depot_id = this.self.GetDbObject.GetString("depot_id");
                    string color_id = this.self.GetDbObject.GetString("color_id");
                    result = this.getDetail(db, id, style_id, depot_id, color_id);
                }

            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.stylesub.save", "保存款式明细")]
        public CloudDataEntity SaveStyleSizeDetail()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                // id, style_id and color_id name the grid being saved. depot_id is the region
                // whose cells are written, and setdepot_id is the depot whose stock the grid is
                // read against.
                string id = this.self.GetDbObject.GetString("id");
                string style_id = this.self.GetDbObject.GetString("style_id");
                string style_code = this.self.GetDbObject.GetString("style_code");
                string setdepot_id = this.self.GetDbObject.GetString("setdepot_id");
                string depot_id = this.self.GetDbObject.GetString("depot_id");
                string color_id = this.self.GetDbObject.GetString("color_id");
                // subs is a JSON array of cells, each with nums, clothing_id and depot_id.
                DbArray subs = JsonHelper.JsonToDbArray(this.self.Get("subs").Value);
                base.self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);

                if (getstates(id) > 0)
                    throw new Exception("非草稿状态的单不允许编辑！");


                // da holds the current grid rows for the set depot, style and color, each tagged
                // by typename. Only menus 6002451 and 6002403 fill it; under any other menu da
                // stays empty and any non-zero cell fails the 欠分 check.
                DbArray da = new DbArray();
                string syscode = this.self.Get("system_menu_id").Value;
                if (syscode.Equals("6002451"))
                {
                    da = dao.GetVRegionFHDetail_JHF(db, id, setdepot_id, style_id, color_id);
                }
                else if (syscode.Equals("6002403"))
                {
                    da = dao.GetVRegionFHDetail(db, id, setdepot_id, style_id, color_id);
                }
                foreach (DbObject item in subs)
                {
                    int nums = item.GetInt32("nums");
                    string clothing_id = item.GetString("clothing_id");
                    // Zero cells skip validation but still take part in the delete below, so
                    // sending 0 clears a cell.
                    if (nums != 0)
                    {
                        if (nums < 0)
                            throw new Exception("输入的数据不能为负数！");

                        // The 欠分 row for this region and clothing caps the entered amount.
                        // Example: 欠分 5 allows up to 5, and entering 6 throws.
                        DbObject qf = da.Find(
                            delegate (DbObject x)
                            {
                                return x.GetString("depot_id") == depot_id && x.GetString("clothing_id") == clothing_id && x.GetString("typename") == "欠分";
                            }
                        );
                        if (qf == null || qf.GetInt32("nums") < nums)
                            throw new Exception("分货数不能超出欠分数");
                        DbObject kf = da.Find(
                           delegate (DbObject x)
                           {
                               return x.GetString("clothing_id") == clothing_id && x.GetString("typename") == "可分";
                           }
                       );
                        // The 分货 rows of other regions are summed because they draw on the same 可分
                        // stock. This region's own 分货 row is left out, since the new amount
                        // replaces it.
                        List<DbObject> fhs = da.FindAll(
                           delegate (DbObject x)
                           {
                               return x.GetString("clothing_id") == clothing_id && x.GetString("typename") == "分货";
                           }
                       );

                        int kfnums = 0;
                        if (fhs != null)
                        {
                            foreach (var fh in fhs)
                            {
                                if (fh.GetString("depot_id") != depot_id)
                                    kfnums = kfnums + fh.GetInt32("nums");
                            }

                        }
                        // Example: 可分 10 and other regions already at 6. Entering 3 gives 9 and
                        // passes; entering 5 gives 11 and throws.
                        if (kf == null || kf.GetInt32("nums") < (nums + kfnums))
                            throw new Exception("分货数不能超出分货仓的可分数");
                    }
                }
                string sql = "";
                // With a single cell, only that clothing's row for the region is deleted. With
                // several cells, every clothing of the style and color is cleared for the region
                // first, so sizes left out of subs end up removed.
                if (subs.Count == 1)
                {
                    sql = string.Format("delete from c_hr_first_fhsub where code=@code and style_code=@style_code and regiondpt_id=@depot_id and clothing_id='{0}';", SqlText(subs[0].GetString("clothing_id")));
                }
                else
                {
                    sql = "delete from c_hr_first_fhsub where code=@code and style_code=@style_code and regiondpt_id=@depot_id and clothing_id in(select a.id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id);";
                }

                // Only non-zero cells are inserted again. Text values pass through SqlText and
                // nums is formatted from an int, while code, style code and style id stay as
                // parameters.
                foreach (DbObject item in subs)
                {
                    if (item.GetInt32("nums") != 0)
                    {
                        sql = sql + @"
insert into c_hr_first_fhsub(id,code,style_code,regiondpt_id,style_id,clothing_id,nums)
values(dbo.func_newid(),@code,@style_code,'" + SqlText(item.GetString("depot_id")) + @"',@style_id,'" + SqlText(item.GetString("clothing_id")) + @"'," + item.GetInt32("nums").ToString() + ");";
                    }
                }
                db.BeginTransaction();
                // The DAO runs the built delete and inserts, with the request values as
                // parameters, inside one transaction.
                dao.SaveSub(db, sql, id, style_id, style_code, depot_id, color_id);
                db.Commit();
                // After commit, Data carries the nums from GetBCFH as text, or 0 when it finds no
                // row. MessageInfo carries the refreshed grid rows for the region so the client
                // can redraw them.
                DbObject dot = dao.GetBCFH(db, id, style_id);
                result.Data = dot == null ? "0" : dot.GetInt32("nums").ToString();
                if (syscode.Equals("6002451"))
                {
                    DbArray rows = dao.GetRowDatas_JHF(db, id, depot_id, style_id, color_id);
                    result.MessageInfo = JsonHelper.ModelToJson(rows);
                }
                else if (syscode.Equals("6002403"))
                {
                    DbArray rows = dao.GetRowDatas(db, id, depot_id, style_id, color_id);
                    result.MessageInfo = JsonHelper.ModelToJson(rows);
                }
            }

            return result;
        }

        [ApiAttr("business.virtual.firstfh.regionsum.get", "获取区域的汇总")]
        public CloudDataEntity GetRegionSum()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                // setdepot_id and depot_id are both passed to GetRegionSum, while only depot_id
                // selects the bills list below.
                string id = this.self.GetDbObject.GetString("id");
                string style_id = this.self.GetDbObject.GetString("style_id");
                string setdepot_id = this.self.GetDbObject.GetString("setdepot_id");
                string depot_id = this.self.GetDbObject.GetString("depot_id");
                string color_id = this.self.GetDbObject.GetString("color_id");
                DbArray dtypename = new DbArray();
                // These four labels are fixed row captions for the client's grid. The numbers come
                // from GetRegionSum using the menu-dependent demand view.
                dtypename.Add(new DbObject("typename", "总需求数"));
                dtypename.Add(new DbObject("typename", "已分明细"));
                dtypename.Add(new DbObject("typename", "欠分明细"));
                dtypename.Add(new DbObject("typename", "二级可分"));
                DbObject obj = new DbObject();
                obj.Set("sizes", dao.GetStyleSize(db, style_id, color_id));
                obj.Set("typenames", dtypename);
                obj.Set("datas", dao.GetRegionSum(db, id, setdepot_id, depot_id, style_id, color_id, this.GetXQViewName(self.Params)));
                DbArray bills = new DbArray();
                // bills stays empty under any menu id other than the two tested here.
                string syscode = this.self.Get("system_menu_id").Value;
                if (syscode.Equals("6002451"))
                {
                    bills = dao.getRegionBills_JHF(db, style_id, depot_id, color_id);
                }
                else if (syscode.Equals("6002403"))
                {
                    bills = dao.getRegionBills(db, style_id, depot_id, color_id);
                }
                obj.Set("bills", bills);
                result.Data = JsonHelper.ModelToJson(obj);
            }

            return result;
        }

        [ApiAttr("business.virtual.firstfh.editstates", "编辑状态")]
        public CloudDataEntity FHEdit()
        {
            CloudDataEntity result = new CloudDataEntity();
            CloudDataEntity temp = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                // typename chooses the transition. date is used as the audit or posting date sent
                // by the client.
                string id = this.self.GetDbObject.GetString("id");
                string typename = this.self.GetDbObject.GetString("typename");
                DateTime sure_date = this.self.GetDbObject.GetDateTime("date");
                string comment = this.self.GetDbObject.GetString("comment");
                bool dpk = this.self.GetDbObject.GetBoolean("dpk");
                // Any non-empty asItem selects CheckItemNums instead of CheckNums.
                bool asitem = string.IsNullOrEmpty(this.self.GetDbObject.GetString("asItem")) ? false : true;
                // i holds the row count the DAO reports. It stays 0 for an unknown typename, which
                // ends in the 操作失败 exception.
                int i = 0;

                // ds is only used by the posting branch, and it receives the full request
                // parameters.
                DSVirtualFirstFH ds = new DSVirtualFirstFH(base.self.Params);
                switch (typename)
                {
                    // Audit needs a draft with at least one line that passes the quantity checks.
                    // On a failed check, its result (Success false, Tag 1 or 2, offending rows) is
                    // returned and nothing is written. The client's date becomes chk_date.
                    case "审核":
                        {
                            if (getstates(id) > 0)
                                throw new Exception("非草稿状态的单不允许审核！");
                            if (getsubscnt(id) <= 0)
                                throw new Exception("没有明细，不允许操作！");

                            temp = asitem == true ? CheckItemNums(this.self.Params, id) : CheckNums(this.self.Params, id);
                            if (!temp.Success)
                                return temp;
                            i = dao.edit(db,
                                    new { states = 1, chk_sure = 1, sure = 0, chk_name = base.self.UserName, chk_date = sure_date },
                                    new { id });
                        }
                        break;
                    // Posting accepts audited bills only. DSVirtualFirstFH.Sure and the change to
                    // states 2 run in one transaction, so the posting and the flag commit
                    // together.
                    case "登账":
                        {
                            if (getstates(id) != 1)
                                throw new Exception("非审核状态的单不允许登账！");
                            if (getsubscnt(id) <= 0)
                                throw new Exception("没有明细，不允许操作！");

                            temp = asitem == true ? CheckItemNums(this.self.Params, id) : CheckNums(this.self.Params, id);
                            if (!temp.Success)
                                return temp;

                            db.BeginTransaction();
                            ds.Sure(db, id, sure_date, "");
                            i = dao.edit(db,
                                        new { states = 2, chk_sure = 1, sure = 1, sure_name = base.self.UserName, sure_date = sure_date },
                                        new { id });
                            db.Commit();
                        }
                        break;
                    // Unaudit accepts audited bills only and returns them to draft, with chk_date
                    // set to the server time. Posted bills are refused by the states check.
                    case "反审核":
                        {
                            if (getstates(id) != 1)
                                throw new Exception("非审核状态的单不允许反审核！");
                            i = dao.edit(db,
                                    new { states = 0, chk_sure = 0, sure = 0, chk_name = base.self.UserName, chk_date = base.self.GetDate },
                                    new { id });
                        }
                        break;
                    // Reversing a posting always throws, so states 2 is final through this API.
                    case "反登账":
                        {
                            throw new Exception("不允许反登账！");
                        }
                }
                // Example: 审核 on a draft where the update matches one row gives i 1 and succeeds.
                // If the update matches no row, or typename is none of the four, i is 0 and this
                // throws.
                if (i <= 0)
                    throw new Exception("操作失败！");
            }
            return result;


        }

        [ApiAttr("business.virtual.firstfh.autofh.save", "按欠分比例自动分货")]
        public CloudDataEntity AutoFHSave()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                // depot_id is the set depot whose 可分 is shared out among the account's regions.
                string id = this.self.GetDbObject.GetString("id");
                string depot_id = this.self.GetDbObject.GetString("depot_id");
                if (getstates(id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");

                DbArray d = new DbArray();
                // Only the first granted permission among P100020, P100021 and P100023, in that
                // order, lists the regions this account may touch. If none is granted there are no
                // regions and the call stops.
                if (this.self.UserParams.GetBoolean("P100020"))
                {
                    d = dao.GetVRegionDpt(db, 100020);
                }
                else if (this.self.UserParams.GetBoolean("P100021"))
                {
                    d = dao.GetVRegionDpt(db, 100021);
                }
                else if (this.self.UserParams.GetBoolean("P100023"))
                {
                    d = dao.GetVRegionDpt(db, 100023);
                }

                // depotids is a comma-joined list of those region depot ids, passed to the DAO
                // methods below.
                List<string> drs = d.Select(x => x.GetString("depot_id")).ToList();
                if (drs.Count <= 0)
                    throw new Exception("未设置此账号的可操作虚拟区域！");
                // 根据用户的权限设置，计算可操作的数据
                string depotids = string.Join(",", drs.ToArray());
                // The DAO's pass and the top-up built below share one transaction.
                db.BeginTransaction();
                dao.AutoFHSave(db, id, depot_id, this.GetXQViewName(self.Params), depotids);

                StringBuilder sb = new StringBuilder();
                // The region lines are read again after the DAO's pass. Each row carries 分货
                // (already allocated) and 欠分 for a region and clothing.
                DbArray subs = dao.GetRegionFHDetail(db, id, this.GetXQViewName(self.Params), depotids);
                // kfs holds the set depot's 可分 per clothing. Its kf_num is lowered in memory as
                // regions are topped up, so earlier rows in subs are served first.
                DbArray kfs = dao.GetKF(db, id, depot_id);
                foreach (DbObject item in subs)
                {
                    string clothing_id = item.GetString("clothing_id");
                    int fh = item.GetInt32("分货");
                    int qf = item.GetInt32("欠分");
                    DbObject each = kfs.Find(
                            delegate (DbObject p)
                            {
                                return p.GetString("clothing_id") == clothing_id;
                            }
                        );
                    int kf = each == null ? 0 : each.GetInt32("kf_num");
                    // A region receives more only while it is still short of its 欠分 and stock
                    // remains for that clothing.
                    if (fh < qf /*没有分足*/
                        && kf > 0/* 还有可分数量*/)
                    {
                        // Example: 欠分 10, 分货 4 and kf_num 5 give needfh 6 and eachfh 5. kf_num
                        // drops to 0, so later regions for that clothing get nothing.
                        int needfh = qf - fh;
                        if (needfh > 0)
                        {
                            int eachfh = 0;
                            eachfh = Math.Min(needfh, kf);
                            each.Set("kf_num", kf - eachfh);
                            if (eachfh > 0)
                            {
                                // A region that already has some 分货 is raised with an update. One
                                // with 分货 0 gets a new line, whose style_code and style_id come
                                // from joining b_clothing to the bill's style row.
                                if (fh != 0)
                                {
                                    sb.Append(string.Format(
                                        @"
update a
set a.nums=a.nums+{2}
from c_hr_first_fhsub a
where a.code=@code and a.REGIONDPT_ID='{0}' and a.clothing_id='{1}'
"
                                   , SqlText(item.GetString("depot_id"))
                                   , SqlText(clothing_id)
                                   , eachfh));
                                }
                                else
                                {
                                    sb.Append(string.Format(
                                        @"
insert into c_hr_first_fhsub(id,code,style_code,regiondpt_id,style_id,clothing_id,nums)
select dbo.func_newid(),@code,b.id,'{0}',b.style_id,'{1}',{2}
from b_clothing a inner join c_hr_first_fhstyle b on(a.style_id=b.style_id and b.code=@code)
where a.id='{1}'
"
                                  , SqlText(item.GetString("depot_id"))
                                  , SqlText(clothing_id)
                                  , eachfh));
                                }

                            }
                        }

                    }
                }

                // All updates and inserts go out as one batch with the bill id as @code. The
                // values formatted into the text pass through SqlText.
                db.Execute(sb.ToString(), new { code = id });
                db.Commit();
            }

            return result;
        }

        [ApiAttr("business.virtual.firstfh.autofh2.save", "按区域showorder优先自动分货")]
        public CloudDataEntity AutoFHSaveByOrder()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                // Draft bills only. depot_id again names the set depot whose stock is shared out.
                string id = this.self.GetDbObject.GetString("id");
                string depot_id = this.self.GetDbObject.GetString("depot_id");
                if (getstates(id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");

                StringBuilder sb = new StringBuilder();

                DbArray d = new DbArray();
                if (this.self.UserParams.GetBoolean("P100020"))
                {
                    d = dao.GetVRegionDpt(db, 100020);
                }
                else if (this.self.UserParams.GetBoolean("P100021"))
                {
                    d = dao.GetVRegionDpt(db, 100021);
                }
                else if (this.self.UserParams.GetBoolean("P100023"))
                {
                    d = dao.GetVRegionDpt(db, 100023);
                }

                // This uses the same first-match permission order and comma-joined region list as
                // AutoFHSave.
                List<string> drs = d.Select(x => x.GetString("depot_id")).ToList();
                if (drs.Count <= 0)
                    throw new Exception("未设置此账号的可操作虚拟区域！");
                // 根据用户的权限设置，计算可操作的数据
                string depotids = string.Join(",", drs.ToArray());

                // GetQFnums gives each region's shortfall per clothing, and the order of its rows
                // decides which region is served first.
                DbArray subs1 = dao.GetQFnums(db, id, this.GetXQViewName(self.Params), depotids);

                // kfs holds the current 可分 per clothing for the set depot and is only read here,
                // not lowered.
                DbArray kfs = dao.GetCurKF(db, id, depot_id);

                Dictionary<string, int> yfnums = new Dictionary<string, int>();
                // 其他区域在本单的分货保留，先占用可分
                foreach (DbObject item in db.Query(string.Format("select clothing_id,sum(nums) as nums from c_hr_first_fhsub where code=@code and regiondpt_id not in ({0}) group by clothing_id", depotids), new { code = id }))
                    yfnums.Add(item.GetString("clothing_id"), item.GetInt32("nums"));
                foreach (DbObject item in subs1)
                {
                    string region_id = item.GetString("depot_id");
                    string stylecode = item.GetString("style_code");
                    string clothing_id = item.GetString("clothing_id");
                    int nums = item.GetInt32("nums");
                    int yf = yfnums.ContainsKey(clothing_id) ? yfnums[clothing_id] : 0;
                    DbObject each = kfs.Find(
                           delegate (DbObject p)
                           {
                               return p.GetString("clothing_id") == clothing_id;
                           }
                       );
                    int kf = each == null ? 0 : each.GetInt32("kf_num");
                    // A region receives stock only while 可分 is greater than what is already taken.
                    if (kf > 0
                        /* 还有可分*/
                        && (kf - yf) > 0)
                    {
                        if (nums > 0)
                        {
                            // Example: kf_num 10 with other regions holding 3. A first region
                            // needing 4 gets 4 (taken becomes 7), the next needing 5 gets 3 (taken
                            // becomes 10), and any later one gets nothing.
                            int eachfh = Math.Min(kf - yf, nums);
                            if (yfnums.ContainsKey(clothing_id))
                                yfnums[clothing_id] = yfnums[clothing_id] + eachfh;
                            else
                                yfnums.Add(clothing_id, eachfh);

                            // Style code and style id come from the shortfall row itself, so no
                            // join is needed, unlike the insert in AutoFHSave.
                            sb.Append(string.Format(@"
insert into c_hr_first_fhsub(id,code,style_code,regiondpt_id,style_id,clothing_id,nums)
select dbo.func_newid(),@code,'{3}','{0}','{4}','{1}',{2}
", SqlText(region_id), SqlText(clothing_id), eachfh, SqlText(stylecode), SqlText(item.GetString("style_id"))));
                        }
                    }
                }
                db.BeginTransaction();
                // The account's region lines are deleted and rebuilt from sb in one transaction,
                // while other regions' lines stay as they were. The allocation above already left
                // the account's old lines out of yfnums.
                db.Execute(string.Format("delete from c_hr_first_fhsub where code=@code and regiondpt_id in ({0})", depotids), new { code = id });
                db.Execute(sb.ToString(), new { code = id });
                db.Commit();
            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.bill.refresh", "刷新单据")]
        public CloudDataEntity RefreshBill()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                // The id is required and the bill must be a draft. DelSub1 then runs with no
                // explicit transaction here.
                string id = this.self.GetDbObject.GetString("id");
                base.self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                if (getstates(id) > 0)
                    throw new Exception("非草稿状态的单不允许操作！");

                dao.DelSub1(db, id);
            }
            return result;
        }

        [ApiAttr("business.virtual.firstfh.del", "删除")]
        public CloudDataEntity DelBill()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                // Draft bills only. The DAO delete runs inside a transaction.
                string id = this.self.GetDbObject.GetString("id");
                if (getstates(id) > 0)
                    throw new Exception("非草稿状态的单不允许删除！");
                db.BeginTransaction();
                dao.Del(db, id);

                db.Commit();
            }
            return result;

        }

        [ApiAttr("business.virtual.firstfh.mxb.get", "分货明细表")]
        public CloudDataEntity GetFHMXB()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                string depot_id = this.self.GetDbObject.GetString("depot_id");
                string id = this.self.GetDbObject.GetString("id");
                DbObject obj = new DbObject();
                DbArray sizes = new DbArray();
                DbArray datas = new DbArray();
                // Size columns and data rows are chosen by menu id. Under any other id both come
                // back empty.
                string syscode = this.self.Get("system_menu_id").Value;
                if (syscode.Equals("6002451"))
                {
                    sizes = dao.getFHMXBsizes_JHF(db, id, depot_id);
                    datas = dao.getFHMXBdatas_JHF(db, id, depot_id);
                }
                else if (syscode.Equals("6002403"))
                {
                    sizes = dao.getFHMXBsizes(db, id, depot_id);
                    datas = dao.getFHMXBdatas(db, id, depot_id);
                }
                obj.Set("sizes", sizes);
                obj.Set("datas", datas);
                result.Data = JsonHelper.ModelToJson(obj);
            }
            return result;
        }

        [ApiAttr("business.virtual.region.kfnum.fix", "按虚拟区域的可分修正单据明细")]
        public CloudDataEntity FixNums()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAVirtualFirstFH daovir = new DAVirtualFirstFH();
            using (DbBase db = self.GetDbBase())
            {
                // tablename names the bill kind to fix, vregion_id names the virtual region whose
                // 可分 is applied, and id names the bill.
                string tablename = this.self.Get("tablename").Value;
                string vregion_id = this.self.Get("vregion_id").Value;
                string id = this.self.Get("id").Value;

                Cloud.Public.BusinessLogic.domain.BLRefreshSummary bl_summary = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();

                // Only tablename u_quota is handled. Any other value returns an empty success
                // without touching data.
                if (tablename != null && tablename.Equals("u_quota"))
                {
                    // The quota must exist with CHK_SURE and SURE both 0 or NULL, otherwise this
                    // throws.
                    if (db.QueryItem("SELECT TOP 1 1 FROM U_QUOTA WHERE ID=@id AND ISNULL(CHK_SURE,0)=0 AND ISNULL(SURE,0)=0", new { id }).IsEmpty())
                    {
                        throw new Exception("单据已审核或已登账，不允许此操作！");
                    }

                    // Inside the transaction the steps run in order: rewrite nums to the region's
                    // 可分, refresh the summary from those lines, then call
                    // DeleteQuotaSubByNumsInZero.
                    db.BeginTransaction();

                    daovir.FixedQuotaNumsAsKFNUMS(db, id, vregion_id);
                    bl_summary.RefreshQuota(db, id);
                    daovir.DeleteQuotaSubByNumsInZero(db, id);

                    db.Commit();
                }
            }
            return result;
        }


        [ApiAttr("business.vfh.first.query", "一级分货需分跟进报表")]
        public CloudDataEntity QueryFirst()
        {
            CloudDataEntity result = new CloudDataEntity();
            // The client drives this report step by step with stepname and sends back the temp
            // table name it received from the first step.
            string stepname = this.self.Get("stepname").Value;
            string regions = this.self.Get("regions").Value;
            // The name is checked first because it is formatted into SQL text below.
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                // Step 1.计算需求 ignores any incoming name and creates a new one, which is returned
                // for the later steps.
                if (stepname.Equals("1.计算需求"))
                {

                    temptable = this.self.GetTempTable;
                    dao.StepQueryFirst(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);
                }
                else if (stepname.Equals("4.汇总计算数据"))
                {
                    string tmp = dao.StepQueryFirst(db, this.self.Params, stepname, temptable, regions);
                    // The final step's DAO call returns the table to read, and rows are ordered by
                    // xuhao.
                    DbArray items = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ", tmp));
                    DbArray fs = new DbArray();
                    // The size columns are the distinct sizes of every style in that table, in
                    // size showorder.
                    DbArray sizes = db.Query(string.Format(@"
SELECT DISTINCT b.sizeid AS fieldname,b.sizeid as caption,b.showorder 
FROM {0} a INNER JOIN b_stylesubs c on a.style_id=c.style_id inner join b_size b ON c.size_id=b.id ORDER BY b.showorder", tmp));

                    //通配符
                    List<string> wildCard = new List<string>();
                    // Each prefix is combined with every size to name a dynamic column, giving 11
                    // entries per size before the totals. Example: sizes S and M give zkf_S
                    // through zwf_S and zkf_M through zwf_M, 22 entries.
                    wildCard.Add("zkf_");
                    wildCard.Add("sjkf_");
                    wildCard.Add("dhxq_");
                    wildCard.Add("bhxq_");
                    wildCard.Add("phxq_");
                    wildCard.Add("dhyf_");
                    wildCard.Add("bhyf_");
                    wildCard.Add("phyf_");
                    wildCard.Add("zxq_");
                    wildCard.Add("zyf_");
                    wildCard.Add("zwf_");//通配符有新增的，请自动加入即可

                    //动态列名
                    foreach (DbObject size in sizes)
                    {
                        foreach (string item in wildCard)
                        {
                            DbObject o = new DbObject();
                            o.Set("fieldname", item + size.GetString("fieldname"));
                            fs.Add(o);
                        }
                    }

                    // The _total columns are added once, after all per-size entries.
                    fs.Add(new DbObject("fieldname", "zkf_total"));
                    fs.Add(new DbObject("fieldname", "sjkf_total"));
                    fs.Add(new DbObject("fieldname", "dhxq_total"));
                    fs.Add(new DbObject("fieldname", "bhxq_total"));
                    fs.Add(new DbObject("fieldname", "phxq_total"));
                    fs.Add(new DbObject("fieldname", "dhyf_total"));
                    fs.Add(new DbObject("fieldname", "bhyf_total"));
                    fs.Add(new DbObject("fieldname", "phyf_total"));
                    fs.Add(new DbObject("fieldname", "zxq_total"));
                    fs.Add(new DbObject("fieldname", "zyf_total"));
                    fs.Add(new DbObject("fieldname", "zwf_total"));

                    //动态加值
                    foreach (DbObject size in sizes)
                    {
                        string sizeid = size.GetString("fieldname");
                        foreach (DbObject item in items)
                        {
                            // zxq, zyf and zwf are computed here for each size, and zwf must come
                            // after the other two because it reads them. Example: dhxq 3, bhxq 2,
                            // phxq 1 and dhyf 2, bhyf 1, phyf 0 give zxq 6, zyf 3 and zwf 3.
                            item.Set("zxq_" + sizeid, item.GetInt32("dhxq_" + sizeid)
                                + item.GetInt32("bhxq_" + sizeid)
                                + item.GetInt32("phxq_" + sizeid));
                            item.Set("zyf_" + sizeid, item.GetInt32("dhyf_" + sizeid)
                                + item.GetInt32("bhyf_" + sizeid)
                                + item.GetInt32("phyf_" + sizeid));
                            item.Set("zwf_" + sizeid, item.GetInt32("zxq_" + sizeid) - item.GetInt32("zyf_" + sizeid));//计算
                        }
                    }

                    DbObject temp = new DbObject();
                    temp.Set("fs", JsonHelper.ModelToJson(fs));
                    temp.Set("items", JsonHelper.ModelToJson(items));
                    result.Data = JsonHelper.ModelToJson(temp);
                }
                else
                {
                    // Any other step runs in the DAO against the passed name and returns that name
                    // unchanged.
                    dao.StepQueryFirst(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);

                }
            }

            return result;
        }


        [ApiAttr("business.vfh.firstinfo.query", "查询一级分货数据")]
        public CloudDataEntity QueryFirstInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            string stepname = this.self.Get("stepname").Value;
            string regions = this.self.Get("regions").Value;
            // This follows the same step protocol as QueryFirst, through StepQueryFirstInfo.
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                if (stepname.Equals("1.计算需求"))
                {

                    temptable = this.self.GetTempTable;
                    dao.StepQueryFirstInfo(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);
                }
                else if (stepname.Equals("4.汇总计算数据"))
                {
                    string tmp = dao.StepQueryFirstInfo(db, this.self.Params, stepname, temptable, regions);
                    // The final table's rows are returned ordered by xuhao, and sizes come from
                    // its styles as in QueryFirst.
                    DbArray items = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ",tmp));
                    DbArray fs = new DbArray();
                    DbArray sizes = db.Query(string.Format(@"
SELECT DISTINCT b.sizeid AS fieldname,b.sizeid as caption,b.showorder 
FROM {0} a INNER JOIN b_stylesubs c on a.style_id=c.style_id inner join b_size b ON c.size_id=b.id ORDER BY b.showorder", tmp));

                    //通配符
                    List<string> wildCard = new List<string>();

                    // Nine prefixes are used here, without zxq and zyf. No per-size values are
                    // computed in this method, so rows go out as the table holds them.
                    wildCard.Add("zkf_");
                    wildCard.Add("sjkf_");
                    wildCard.Add("dhxq_");
                    wildCard.Add("bhxq_");
                    wildCard.Add("phxq_");
                    wildCard.Add("dhyf_");
                    wildCard.Add("bhyf_");
                    wildCard.Add("phyf_");
                    wildCard.Add("zwf_");//通配符有新增的，请自动加入即可

                    //动态列名
                    foreach (DbObject size in sizes)
                    {
                        foreach (string item in wildCard)
                        {
                            DbObject o = new DbObject();
                            o.Set("fieldname", item + size.GetString("fieldname"));
                            fs.Add(o);
                        }
                    }

                    fs.Add(new DbObject("fieldname", "zkf_total"));
                    fs.Add(new DbObject("fieldname", "sjkf_total"));
                    fs.Add(new DbObject("fieldname", "dhxq_total"));
                    fs.Add(new DbObject("fieldname", "bhxq_total"));
                    fs.Add(new DbObject("fieldname", "phxq_total"));
                    fs.Add(new DbObject("fieldname", "dhyf_total"));
                    fs.Add(new DbObject("fieldname", "bhyf_total"));
                    fs.Add(new DbObject("fieldname", "phyf_total"));
                    fs.Add(new DbObject("fieldname", "zwf_total"));

                    DbObject temp = new DbObject();
                    temp.Set("fs", JsonHelper.ModelToJson(fs));
                    temp.Set("items", JsonHelper.ModelToJson(items));
                    result.Data = JsonHelper.ModelToJson(temp);
                }
                else
                {
                    dao.StepQueryFirstInfo(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);

                }
            }

            return result;
        }


        [ApiAttr("business.vfh.firstinfosub.query", "查询一级分货数据明细")]
        public CloudDataEntity QueryFirstInfosub()
        {
            CloudDataEntity result = new CloudDataEntity();
            // An empty temptable is allowed here and triggers building a new table, so only a
            // non-empty name is checked.
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            string style_id = this.self.Get("style_id").Value;
            DbPageTable ptable = new DbPageTable();

            ptable.PageIndex = this.self.Get("pageindex").ToInt32();
            ptable.PageSize = this.self.Get("pagesize").ToInt32();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                // With no table name, a download table is built for style_id. Its name is returned
                // in MessageInfo so later page requests reuse it instead of building again.
                if (string.IsNullOrEmpty(temptable))
                {
                    temptable = dao.CreateTempDownloadTB(db, style_id);
                }


                // Paging runs over the temp table, with pageindex and pagesize read above.
                ptable = dao.GetTempDownloadTBSubsPager(db, ptable, temptable);

                result.Data = JsonHelper.ModelTofastJSON(ptable.Data);
                result.MessageInfo = temptable;
                result.RecordCount = ptable.RecordCount;
            }
            return result;
        }


        [ApiAttr("business.vfh.jhf.firstbillinfo.query", "查询一级分货单据明细-远山")]
        public CloudDataEntity QueryJHFFirstBillInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAVirtualFirstFH dao = new DAVirtualFirstFH();
            // The request's id is used as the bill code, both for the DAO and as @code in the
            // column query.
            string code = this.self.Get("id").Value;
            using (DbBase db = self.GetDbBase())
            {


                string tmp = dao.StepQueryFirstBillInfoJHF(db, this.self.Params, code);
                DbArray items = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ", tmp));
                // fs pairs each prefix bc_, xq_, yf_ and qf_ with each size of the bill's styles
                // through the 1=1 join. Example: sizes S and M give 8 names such as bc_S and qf_M,
                // in size showorder.
                DbArray fs = db.Query(string.Format(@"
SELECT distinct d.prefix+c.sizeid AS fieldname,c.sizeid as caption,c.showorder 
FROM c_hr_first_fhstyle a 
INNER JOIN b_stylesubs b ON a.style_id=b.style_id 
INNER JOIN b_size c on b.size_id=c.id
INNER JOIN (
SELECT 'bc_' as prefix UNION SELECT 'xq_' as prefix UNION SELECT 'yf_' as prefix UNION SELECT 'qf_' as prefix 
)d on 1=1
WHERE a.code=@code
ORDER BY c.showorder
", tmp), new { code });




                DbObject temp = new DbObject();
                temp.Set("fs", JsonHelper.ModelToJson(fs));
                temp.Set("items", JsonHelper.ModelToJson(items));
                result.Data = JsonHelper.ModelToJson(temp);
            }
            return result;
        }

        [ApiAttr("business.vfh.jhf.firstinfo.query", "查询一级分货数据-远山")]
        public CloudDataEntity QueryJHFFirstInfo()
        {
            CloudDataEntity result = new CloudDataEntity();
            // This follows the same step protocol, but the first step is named 1.计算一级需求.
            string stepname = this.self.Get("stepname").Value;
            string regions = this.self.Get("regions").Value;
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                if (stepname.Equals("1.计算一级需求"))
                {

                    temptable = this.self.GetTempTable;
                    dao.StepQueryFirstInfoJHF(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);
                }
                else if (stepname.Equals("4.汇总计算数据"))
                {
                    string tmp = dao.StepQueryFirstInfoJHF(db, this.self.Params, stepname, temptable, regions);
                    DbArray items = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ", tmp));
                    // The columns here are just the sizes found through size_id in the client's
                    // temp table, not prefixed names.
                    DbArray sizes = db.Query(string.Format("SELECT DISTINCT b.sizeid AS fieldname,b.sizeid as caption,b.showorder FROM {0} a INNER JOIN b_size b ON a.size_id=b.id ORDER BY b.showorder", temptable));
                    

                    DbObject temp = new DbObject();
                    temp.Set("fs", JsonHelper.ModelToJson(sizes));
                    temp.Set("items", JsonHelper.ModelToJson(items));
                    result.Data = JsonHelper.ModelToJson(temp);
                }
                else
                {
                    dao.StepQueryFirstInfoJHF(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);

                }
            }

            return result;
        }

        [ApiAttr("business.vfh.jhf.firstinfosub.query", "查询一级分货数据明细-远山")]
        public CloudDataEntity QueryJHFFirstInfosub()
        {
            CloudDataEntity result = new CloudDataEntity();
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            string style_id = this.self.Get("style_id").Value;
            DbPageTable ptable = new DbPageTable();

            ptable.PageIndex = this.self.Get("pageindex").ToInt32();
            ptable.PageSize = this.self.Get("pagesize").ToInt32();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                if (string.IsNullOrEmpty(temptable))
                {
                    temptable = dao.CreateTempDownloadTBJHF(db, style_id);
                }


                ptable = dao.GetTempDownloadTBSubsPagerJHF(db, ptable, temptable);

                result.Data = JsonHelper.ModelTofastJSON(ptable.Data);
                result.MessageInfo = temptable;
                result.RecordCount = ptable.RecordCount;
            }
            return result;
        }

        [ApiAttr("business.vfh.jhf.cynums.query", "查询订发差-远山")]
        public CloudDataEntity QueryJHFCYnums()
        {
            CloudDataEntity result = new CloudDataEntity();
            // The final step here is 5.汇总计算数据, and its columns also come from the sizes in the
            // temp table.
            string stepname = this.self.Get("stepname").Value;
            string regions = this.self.Get("regions").Value;
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                if (stepname.Equals("1.计算需求"))
                {

                    temptable = this.self.GetTempTable;
                    dao.StepQueryCYnumsJHF(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);
                }
                else if (stepname.Equals("5.汇总计算数据"))
                {
                    string tmp = dao.StepQueryCYnumsJHF(db, this.self.Params, stepname, temptable, regions);
                    DbArray items = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ", tmp));
                    DbArray sizes = db.Query(string.Format("SELECT DISTINCT b.sizeid AS fieldname,b.sizeid as caption,b.showorder FROM {0} a INNER JOIN b_size b ON a.size_id=b.id ORDER BY b.showorder", temptable));


                    DbObject temp = new DbObject();
                    temp.Set("fs", JsonHelper.ModelToJson(sizes));
                    temp.Set("items", JsonHelper.ModelToJson(items));
                    result.Data = JsonHelper.ModelToJson(temp);
                }
                else
                {
                    dao.StepQueryCYnumsJHF(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);

                }
            }

            return result;
        }


        [ApiAttr("business.vfh.jhf.qfnums.query", "查询客户未发情况")]
        public CloudDataEntity QueryQFnums()
        {
            CloudDataEntity result = new CloudDataEntity();
            // The final step here is 3.汇总计算数据. Other steps only create or reuse the temp table
            // name.
            string stepname = this.self.Get("stepname").Value;
            string regions = this.self.Get("regions").Value;
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                if (stepname.Equals("1.计算需求"))
                {

                    temptable = this.self.GetTempTable;
                    dao.StepQueryQFnumsJHF(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);
                }
                else if (stepname.Equals("3.汇总计算数据"))
                {
                    string tmp = dao.StepQueryQFnumsJHF(db, this.self.Params, stepname, temptable, regions);
                    DbArray items = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ", tmp));
                    // Here the columns are depots rather than sizes: depotid is the field name and
                    // s_name the caption.
                    DbArray sizes = db.Query(string.Format("SELECT DISTINCT b.depotid AS fieldname,b.s_name as caption,b.depotid as showorder FROM {0} a INNER JOIN b_depot b ON a.depot_id=b.id ORDER BY b.depotid", temptable));


                    DbObject temp = new DbObject();
                    temp.Set("fs", JsonHelper.ModelToJson(sizes));
                    temp.Set("items", JsonHelper.ModelToJson(items));
                    result.Data = JsonHelper.ModelToJson(temp);
                }
                else
                {
                    dao.StepQueryQFnumsJHF(db, this.self.Params, stepname, temptable, regions);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);

                }
            }

            return result;
        }

        [ApiAttr("business.vfh.jhf.regionnums.query", "查询区域实际分货数量")]
        public CloudDataEntity QueryRegionNums()
        {
            CloudDataEntity result = new CloudDataEntity();
            // There are only two steps, and begdate and enddate go to both. Any other step name
            // returns a result with no Data.
            string stepname = this.self.Get("stepname").Value;
            string regions = this.self.Get("regions").Value;
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            string begdate = this.self.Get("begdate").Value;
            string enddate = this.self.Get("enddate").Value;

            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                if (stepname.Equals("1.计算数据"))
                {

                    temptable = this.self.GetTempTable;
                    dao.StepQueryRegionNumsInfo(db, this.self.Params, stepname, temptable, regions, begdate, enddate);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);
                }
                else if (stepname.Equals("2.汇总计算数据"))
                {
                    string tmp = dao.StepQueryRegionNumsInfo(db, this.self.Params, stepname, temptable, regions, begdate, enddate);
                    DbArray items = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ", tmp));
                    DbArray sizes = db.Query(string.Format("SELECT DISTINCT b.sizeid AS fieldname,b.sizeid as caption,b.showorder FROM {0} a INNER JOIN b_size b ON a.size_id=b.id ORDER BY b.showorder", temptable));


                    DbObject temp = new DbObject();
                    temp.Set("fs", JsonHelper.ModelToJson(sizes));
                    temp.Set("items", JsonHelper.ModelToJson(items));
                    result.Data = JsonHelper.ModelToJson(temp);
                }

            }

            return result;
        }

        [ApiAttr("business.vfh.jhf.compairnums.query", "查询查询区域可分与仓库可分对比")]
        public CloudDataEntity QueryCompairNums()
        {
            CloudDataEntity result = new CloudDataEntity();
            // depot_id is passed to both steps. As in QueryRegionNums, an unknown step name
            // returns no Data.
            string stepname = this.self.Get("stepname").Value;
            string regions = this.self.Get("regions").Value;
            string depot_id = this.self.Get("depot_id").Value;
            string temptable = CheckTempTable(this.self.Get("temptable").Value);
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();

                if (stepname.Equals("1.计算库存数据"))
                {

                    temptable = this.self.GetTempTable;
                    dao.StepQueryCompairnumsJHF(db, this.self.Params, stepname, temptable, regions, depot_id);
                    DbObject obj = new DbObject();
                    obj.Set("temptable", temptable);

                    result.Data = JsonHelper.ModelToJson(obj);
                }
                else if (stepname.Equals("2.汇总计算数据"))
                {
                    string tmp = dao.StepQueryCompairnumsJHF(db, this.self.Params, stepname, temptable, regions, depot_id);
                    DbArray items = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ", tmp));
                    DbArray sizes = db.Query(string.Format("SELECT DISTINCT b.sizeid AS fieldname,b.sizeid as caption,b.showorder FROM {0} a INNER JOIN b_size b ON a.size_id=b.id ORDER BY b.showorder", temptable));


                    DbObject temp = new DbObject();
                    temp.Set("fs", JsonHelper.ModelToJson(sizes));
                    temp.Set("items", JsonHelper.ModelToJson(items));
                    result.Data = JsonHelper.ModelToJson(temp);
                }

            }

            return result;
        }

        private string GetXQViewName(CloudParamEntity p)
        {
            // The menu id picks the demand view: 6002451 gives the jhf view, while 6002403 and
            // every other id give view_vfh_nums_xq.
            string code = p.Get("system_menu_id").Value;
            string result = "dbo.view_vfh_nums_xq";
            if (code.Equals("6002451"))
            {
                result = "dbo.view_vfh_jhf_nums_xq";
            }
            else if (code.Equals("6002403"))
            {
                result = "dbo.view_vfh_nums_xq";
            }
            return result;
        }

        /// <summary>
        /// 转义拼入SQL的文本值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Null becomes an empty string and each single quote is doubled, so a'b is written as
            // a''b inside the quoted literal.
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// 检查前端传回的临时表名
        /// </summary>
        /// <param name="temptable"></param>
        /// <returns></returns>
        private static string CheckTempTable(string temptable)
        {
            // A null or empty name passes through unchanged. Otherwise only letters, digits,
            // underscore, # and . are allowed. Example: #tmp_1 passes, while a name with a space
            // or semicolon throws.
            if (!string.IsNullOrEmpty(temptable) && !Regex.IsMatch(temptable, @"^[\w#.]+$"))
            {
                throw new Exception("临时表名无效！");
            }
            return temptable;
        }

        /// <summary>
        /// 保存分货-检查数据
        /// </summary>
        /// <param name="p"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private CloudDataEntity CheckNums(CloudParamEntity p, string id)
        {
            // The result starts as success, so a bill that passes both checks lets FHEdit go on to
            // the state change.
            CloudDataEntity result = new CloudDataEntity();
            DbArray da = new DbArray();

            // The stock check runs first and takes priority: if both checks would fail, only the
            // 可分 failure with Tag 2 is reported.
            da = this.checkfnum(id);

            // 先检查分货数不能于分货仓的可分数量
            if (da.Count > 0)
            {
                result.Success = false;
                result.MessageInfo = "分货仓库的可分库存不足";
                result.Data = JsonHelper.ModelToJson(da);
                result.Tag = 2;
                return result;
            }

            // An excess over 欠分 is reported with Tag 1, measured through the menu-dependent demand
            // view.
            da = this.checkqfnum(p, id);

            if (da.Count > 0)
            {
                result.Success = false;
                result.MessageInfo = "分货数超出欠分数";
                result.Data = JsonHelper.ModelToJson(da);
                result.Tag = 1;
                return result;
            }

            return result;
        }

        /// <summary>
        /// 修改明细检查数据
        /// </summary>
        /// <param name="p"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private CloudDataEntity CheckItemNums(CloudParamEntity p, string id)
        {
            // This differs from CheckNums only in its messages and in the second check.
            CloudDataEntity result = new CloudDataEntity();
            DbArray da = new DbArray();

            da = this.checkfnum(id);

            // 先检查分货数不能于分货仓的可分数量
            if (da.Count > 0)
            {
                result.Success = false;
                result.MessageInfo = "分货仓库的可分库存不足,点击确定查看明细。";
                result.Data = JsonHelper.ModelToJson(da);
                result.Tag = 2;
                return result;
            }

            // checkItemQfnum takes no view name, so this check does not depend on the menu id.
            da = this.checkItemQfnum(p, id);

            if (da.Count > 0)
            {
                result.Success = false;
                result.MessageInfo = "分货数超出欠分数,点击确定查看明细。";
                result.Data = JsonHelper.ModelToJson(da);
                result.Tag = 1;
                return result;
            }

            return result;
        }


        /// <summary>
        /// 保存分货-欠分检查
        /// </summary>
        /// <param name="p"></param>
        /// <param name="id">分货单ID</param>
        /// <returns></returns>
        private DbArray checkqfnum(CloudParamEntity p, string id)
        {
            DbArray da = new DbArray();
            // Each of these check helpers opens its own DbBase, separate from any connection the
            // caller holds.
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                da = dao.checkqfnum(db, id, this.GetXQViewName(p));
            }
            return da;
        }

        /// <summary>
        /// 修改明细-检查欠分数量
        /// </summary>
        /// <param name="p"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray checkItemQfnum(CloudParamEntity p, string id)
        {
            DbArray da = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                da = dao.checkItemQfnum(db, id);
            }
            return da;
        }
        /// <summary>
        /// 检查可分数量
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray checkfnum(string id)
        {
            // The DAO returns the rows whose allocation exceeds the set depot's 可分; an empty array
            // means the check passed.
            DbArray da = new DbArray();
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                da = dao.checkfnum(db, id);
            }
            return da;
        }

        private CloudDataEntity getDetail(DbBase db, string id, string style_id, string depot_id, string color_id)
        {
            // The four keys are validated before any query, so a missing one throws before the
            // grid is built.
            CloudDataEntity result = new CloudDataEntity();

            base.self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
            base.self.CheckStringParams("款式id", style_id, true, EnumErrorType.ParamsError);
            base.self.CheckStringParams("分货仓", depot_id, true, EnumErrorType.ParamsError);
            base.self.CheckStringParams("颜色id", color_id, true, EnumErrorType.ParamsError);

            DAVirtualFirstFH dao = new DAVirtualFirstFH();
            // sykfs, sizes, the account's regions and the grid rows are gathered into one JSON
            // object.
            DbArray sykfs = dao.GetStyleColorSYKF(db, id, depot_id, style_id, color_id);
            DbArray sizes = dao.GetStyleSize(db, style_id, color_id);

            DbArray regiondpts = new DbArray();
            // This uses the same first-match permission order as the auto allocation methods.
            if (this.self.UserParams.GetBoolean("P100020"))
            {
                regiondpts = dao.GetVRegionDpt(db, 100020);
            }
            else if (this.self.UserParams.GetBoolean("P100021"))
            {
                regiondpts = dao.GetVRegionDpt(db, 100021);
            }
            else if (this.self.UserParams.GetBoolean("P100023"))
            {
                regiondpts = dao.GetVRegionDpt(db, 100023);
            }

            // The grid rows are empty under a menu id other than the two tested here.
            DbArray datas = new DbArray();
            string syscode = this.self.Get("system_menu_id").Value;
            if (syscode.Equals("6002451"))
            {
                datas = dao.GetVRegionFHDetail_JHF(db, id, depot_id, style_id, color_id);
            }
            else if (syscode.Equals("6002403"))
            {
                datas = dao.GetVRegionFHDetail(db, id, depot_id, style_id, color_id);
            }

            DbObject obj = new DbObject();
            obj.Set("sykfs", sykfs);
            obj.Set("sizes", sizes);
            obj.Set("regiondpts", regiondpts);
            obj.Set("datas", datas);
            result.Data = JsonHelper.ModelToJson(obj);


            return result;
        }

        private int getsubscnt(string id)
        {
            DAVirtualFirstFH dao = new DAVirtualFirstFH();
            using (DbBase db = self.GetDbBase())
            {
                // This counts lines in c_hr_first_fhsub, and FHEdit requires at least one before
                // audit or posting.
                return dao.GetBillSubs(db, "c_hr_first_fhsub", id).Count;
            }
        }

        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private int getstates(string id)
        {
            // This is the guard for every changing endpoint: a missing bill throws here, and the
            // returned states is 0 for draft, 1 after audit and 2 after posting, as FHEdit sets
            // them.
            using (DbBase db = self.GetDbBase())
            {
                DAVirtualFirstFH dao = new DAVirtualFirstFH();
                DbObject bill = dao.GetBillStates(db, "c_hr_first_fh", id);
                if (bill == null)
                    throw new Exception("单据不存在！");
                return bill.GetInt32("states");
            }
        }
    }
}
