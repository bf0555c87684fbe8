/*
 * Serves the API endpoints for a virtual second-level distribution bill, stored as a
 * c_hr_second_fh header with c_hr_second_fhstyle and c_hr_second_fhsub lines: listing and loading
 * bills, saving the header, calculating and trimming lines, editing quantities, approving and
 * posting, and correcting the u_quota bills that posting creates. Endpoints read inputs from self,
 * open a base connection and mostly leave the SQL to DAVirtualSecondFH. Editing endpoints usually
 * gate on getstates returning draft state 0. StatesEdit moves a bill from 0 to 1 on 审核, from 1 to
 * 2 on 登账 (one u_quota per item type and store), and from 1 back to 0 on 反审核.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Cloud.DataService.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.archives;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;
using GALROLIA.Hr.DataAccess;
using Cloud.Domain.BusinessLogic.business;

namespace GALROLIA.Hr.BusinessLogic
{
    /// <summary>
    /// 定制-虚拟二级分货
    /// </summary>
    [ApiAttr("星河定制-虚拟二级分货")]
    public class BLVirtualSecondFH : BaseBusiness
    {

        /// <summary>
        /// 分页查询虚拟二级分货单
        /// </summary>
        /// <returns></returns>
       [ApiAttr("business.virtual.secondfh.list", "二级分货-分页查询二级分货单")]
        public CloudDataEntity GetBillListPager()
        {
            // Paging comes from pageindex and pagesize; every other request value reaches
            // GetBillsPager through self.Params, so any filtering is decided there. The pager
            // returned by the DA replaces the local one, and its rows and total count are copied
            // into the response after the connection is closed.
            CloudDataEntity response = new CloudDataEntity();

            DbPageTable pager = new DbPageTable();

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);

                pager.PageIndex = self.Get("pageindex").ToInt32();
                pager.PageSize = self.Get("pagesize").ToInt32();
                pager = da.GetBillsPager(db, pager, self.Params);
            }
            response.Data = JsonHelper.ModelTofastJSON(pager.Data);
            response.RecordCount = pager.RecordCount;

            return response;
        }

        /// <summary>
        /// 获取单据及明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vistual.secondfh.bill.get", "获取分获单")]
        public CloudDataEntity GetFHBillInfo()
        {
            CloudDataEntity response = new CloudDataEntity();
            // The request's "id" is passed to GetBillInfo as a code; the loaded row's own id
            // column is what later keys the style query.
            var code = self.GetDbObject.GetString("id");
            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var mainInfo = da.GetBillInfo(db, code);
                var o = new DbObject();

                if (mainInfo != null)
                {
                    // The boolean system parameter P1005013 is turned into the string flag "1" or
                    // "0" before reaching the DA; the same conversion is repeated in AutoFHSave,
                    // GetSecondFHBillDetail and QueryPO. The set depot and region come from the
                    // loaded bill, not from the request.
                    var styles = da.GetFHStyle(db, self.SystemParams.GetBoolean("P1005013") ? "1" : "0", mainInfo.GetString("id"), mainInfo.GetString("setdepot_id"), mainInfo.GetString("regiondpt_id"));

                    foreach (var style in styles)
                    {
                        var image_url = style.GetString("image_url");
                        var sty_image_url = style.GetString("sty_image_url");

                        // The style row's image_url wins when present, otherwise sty_image_url is
                        // used. Both get the UpdateUrl setting plus /UploadFiles/styleimage/ in
                        // front, so image_url "" and sty_image_url "a.jpg" become UpdateUrl +
                        // "/UploadFiles/styleimage/a.jpg"; with both empty the result ends at the
                        // folder's trailing slash.
                        if (string.IsNullOrEmpty(image_url))
                        {
                            style.Set("image_url", ConfigHelper.GetValue("UpdateUrl")+"/UploadFiles/styleimage/"+sty_image_url);
                        }
                        else
                        {
                            style.Set("image_url", ConfigHelper.GetValue("UpdateUrl") + "/UploadFiles/styleimage/" + image_url);
                        } 
                    }
                   
                    // The payload is one object with the header under "main" and the style rows,
                    // already carrying full image URLs, under "styles".
                    o.Set("main", mainInfo);
                    o.Set("styles", styles);
                    response.Data = JsonHelper.ModelToJson(o); ;
                }
                else
                { 
                    // An unknown bill is not an error here: the caller receives an empty string
                    // instead of the main/styles object.
                    response.Data =""; 
                }

            }
            return response;
        }


        /// <summary>
        /// 保存单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.save", "保存新增的分货单")]
        public CloudDataEntity SaveFHBill()
        {
            CloudDataEntity response = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var daSystemFormBill = new DASystemFormBill();
                string code = string.Empty;
                string id = string.Empty;

                // A non-empty id selects the edit path and an empty one creates a bill. On edit
                // only set depot, region, comment and item types are written, and the code
                // returned is the one the client sent.
                id = self.GetDbObject.GetString("id");
                code = self.GetDbObject.GetString("code");
                var setdepot_id = self.GetDbObject.GetString("setdepot_id");
                var regiondpt_id = self.GetDbObject.GetString("regiondpt_id");
                var comment = self.GetDbObject.GetString("comment");
                var itemtypes = self.GetDbObject.GetString("itemtypes");
                //编辑
                if (!string.IsNullOrEmpty(id))
                { 
                    da.UpdateFHBill(db, new { setdepot_id, regiondpt_id, comment, itemtypes }, id);
                }
                //新增
                else
                {
                    // A new bill gets a fresh id and a numbered code from the form-code generator
                    // for c_hr_second_fh, and starts as a draft: states, tag, chk_sure and Sure
                    // are all 0, which is the state getstates must report before later edits are
                    // allowed.
                    id = self.NewId;
                    code = daSystemFormBill.GetCode(db, "c_hr_second_fh", self.UserId);
                    da.SaveFHBill(db, new { id, states = 0, tag = 0, code, setdepot_id, regiondpt_id, cr_name = self.UserName, cr_date = self.GetDate, chk_sure = 0, Sure = 0, comment, itemtypes });
                }

                // Returning id and code lets the client move from a new bill to editing it; later
                // calls pass this id back.
                var mo = new DbObject();
                mo.Set("id", id);
                mo.Set("code", code);
                response.Data = JsonHelper.ModelToJson(mo);
            }
            return response;
        }


        /// <summary>
        /// 计算
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.calc", "计算单据")]
        public CloudDataEntity Calc()
        {
            CloudDataEntity response = new CloudDataEntity();

            // Two connections are held: dbp is used only for its Database name, which the DA
            // receives alongside the base connection, while db carries the transaction.
            using (var dbp = self.GetDbPower())
            {
                using (var db = self.GetDbBase())
                {
                   
                    var da = new DAVirtualSecondFH(self.Params);
                    var id = self.GetDbObject.GetString("id");
                    self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                    // The header is read before the status check because the region id is needed
                    // both by Calc and by the DelSub2 cleanup.
                    var main = da.GetBillMainInfo(db, id);
                    var regiondptid = main.GetString("regiondpt_id");

                    //判断单据状态
                    if (getstates(id) > 0)
                    {
                        // getstates opens its own connection, so this draft check is read outside
                        // the transaction started below.
                        throw new Exception("非草稿状态的单不允许操作！");
                    }

                    // The transaction starts only after validation, so the calculation and the
                    // three cleanup deletes are committed together; Commit is reached only when
                    // all four steps return without an exception.
                    db.BeginTransaction();

                    //计算
                    da.Calc(db,dbp.Database,self.UserId,self.UserName,id, regiondptid);

                    //计算完成后，删除单据中的明细数据
                    //1.删除款式列表里中被设置为发货仓库的仓，防止批量货号计算后，把仓库的数据计算进来
                    da.DelSub1(db, id);
                    //2.删除 款式列表中，区域已分数量为0的款色数据
                    da.DelSub2(db, id, regiondptid);
                    //3.删除 分货明细中 分货数量和区域已分数量为0的数据
                    da.DelSub3(db, id);

                    db.Commit();

                }
            } 
            return response;
        }

        /// <summary>
        /// 批量删除已选店铺
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.dpts.del", "批量删除店铺")]
        public CloudDataEntity DelDpts()
        {
            CloudDataEntity response = new CloudDataEntity();

            // Unlike Calc, the bill header is not loaded, since neither step needs the region; the
            // power database name is still passed to DelSelectDpts together with the user id and
            // name.
            using (var dbp=self.GetDbPower())
            {
                using (var db=self.GetDbBase())
                {
                    var da = new DAVirtualSecondFH(self.Params);
                    var id = self.GetDbObject.GetString("id");
                    self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                    //判断单据状态
                    if (getstates(id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许删除！");
                    }
                    // Removing the stores and then purging lines whose distribution and region
                    // allotted quantities are both zero run in one transaction, committed at the
                    // end.
                    db.BeginTransaction();
                    //1.删除选中的店铺
                    da.DelSelectDpts(db, id, dbp.Database, self.UserId, self.UserName);

                    //2.删除 分货明细中 分货数量和区域已分数量为0的数据
                    da.DelSub3(db, id);

                    db.Commit();

                }
            }

            return response;
        }


        /// <summary>
        /// 批量删除已选款式
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.styles.del", "批量删除款式")]
        public CloudDataEntity DelStyles()
        {
            CloudDataEntity response = new CloudDataEntity();

            using (var dbp = self.GetDbPower())
            {
                using (var db = self.GetDbBase())
                {
                    var da = new DAVirtualSecondFH(self.Params);
                    // No CheckStringParams call guards this id; an id that matches no bill is
                    // rejected by getstates, which throws 单据不存在 when it finds no row.
                    var id = self.GetDbObject.GetString("id");
                    //判断单据状态
                    if (getstates(id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许删除！");
                    }
                    // Style removal is followed by DelSub1 inside the same transaction; unlike
                    // DelDpts, zero-quantity distribution lines are not purged here.
                    db.BeginTransaction();
                    //1.删除选中的款式
                    da.DelSelectStyles(db, id, dbp.Database, self.UserId, self.UserName);

                    //2.删除 款式列表里中被设置为发货仓库的仓，防止批量货号计算后，把仓库的数据计算进来
                    da.DelSub1(db, id);

                    db.Commit();

                }
            }

            return response;
        }

        /// <summary>
        /// 刷新单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.bill.refresh", "刷新单据")]
        public CloudDataEntity RefreshBill()
        {
            CloudDataEntity response = new CloudDataEntity();
            // Runs the same three cleanup deletes as the end of Calc, in the same order, but
            // without recalculating and without an explicit transaction, so each delete stands on
            // its own.
            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var id = self.GetDbObject.GetString("id");
                self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                // The header is loaded only to supply regiondpt_id to DelSub2.
                var main = da.GetBillMainInfo(db, id);
                //判断单据状态
                if (getstates(id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许编辑！");
                }

                //刷新：删除明细数据
                da.DelSub1(db, id);
                da.DelSub2(db, id, main.GetString("regiondpt_id"));
                da.DelSub3(db, id);
            }
            return response;
        }

        /// <summary>
        /// 欠分比例自动分量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.autofh.save", "按欠分比例自动分货")]
        public CloudDataEntity AutoFHSave()
        {
            CloudDataEntity response = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var id = self.GetDbObject.GetString("id");
                // Set depot and region come from the stored header, and the whole allocation by
                // owed ratio is delegated to one DA call; no transaction is opened at this level.
                var MainInfo = da.GetBillMainInfo(db, id);
                var depotid = MainInfo.GetString("setdepot_id");
                var regiondptid = MainInfo.GetString("regiondpt_id");

                //判断单据状态
                if (getstates(id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许操作！");
                }

                da.AutoFHSave(db, self.SystemParams.GetBoolean("P1005013") ? "1" : "0", id, depotid, regiondptid);
            }

            return response;
        }

        /// <summary>
        /// 获取款式明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.stylesub.get", "获取款式明细")]
        public CloudDataEntity GetStyleSizeDetail()
        {
            CloudDataEntity response = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                // Two colour inputs are read: color_id is validated and filters the query, while
                // colorid and colorname are only echoed onto every returned row so the client can
                // label them.
                var id = self.GetDbObject.GetString("id");
                var styleid = self.GetDbObject.GetString("style_id");
                var colorid = self.GetDbObject.GetString("color_id");
                var depotid = self.GetDbObject.GetString("depot_id");
                var colorId = self.GetDbObject.GetString("colorid");
                var colorName = self.GetDbObject.GetString("colorname");

                self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);
                self.CheckStringParams("款式id", styleid, true, EnumErrorType.ParamsError);
                self.CheckStringParams("颜色id", colorid, true, EnumErrorType.ParamsError);
                self.CheckStringParams("店铺id", depotid, true, EnumErrorType.ParamsError);

                // The size-detail query takes the region from the header but the store from the
                // request's depot_id.
                var main = da.GetBillMainInfo(db, id);
                var setdepotid = main.GetString("setdepot_id");
                var regiondptid = main.GetString("regiondpt_id");

                var list = da.GetStyleSizeDetail(db, id, styleid, regiondptid, colorid, depotid);

                foreach (var item in list)
                {
                    item.Set("colorid", colorId);
                    item.Set("colorname", colorName);
                }

                response.Data = JsonHelper.ModelToJson(list);

            }
            return response;
        }

        /// <summary>
        /// 获取本单的明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.detail.get", "获取本单的明细")]
        public CloudDataEntity GetSecondFHBillDetail()
        {
            var response = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                // Here "id" is the bill id, passed to the DA as code. Item types and the retail,
                // stock, owed and retail-days filters come from the request, while set depot and
                // region come from the bill header.
                var code = self.GetDbObject.GetString("id");
                var styleid = self.GetDbObject.GetString("style_id");
                var colorId = self.GetDbObject.GetString("color_id");
                var retaildays = self.GetDbObject.GetInt32("retail_days");
                var retail = self.GetDbObject.GetString("retail");
                var stock = self.GetDbObject.GetString("stock");
                var qf = self.GetDbObject.GetString("qf");
                var itemTypes = self.GetDbObject.GetString("itemtypes");


                var main = da.GetBillMainInfo(db, code);
                var setdepotid = main.GetString("setdepot_id");

                var regiondptid = main.GetString("regiondpt_id");

               var list = da.QueryQuotaStylec2(db,self.SystemParams.GetBoolean("P1005013")?"1":"0", itemTypes, setdepotid, regiondptid, code, styleid, colorId, retail, stock, qf, retaildays);


               // Column metadata is derived from the first row's keys: a key is listed when it
               // contains any of the prefixes, tested with Contains rather than StartsWith. For
               // keys style_code, 1_S and qf_M, fs becomes [{fieldname:1_S},{fieldname:qf_M}];
               // with no rows fs stays empty and the client gets no dynamic columns.
               var fs = new DbArray();
               if (list.Count > 0)
                {
                    foreach (var key in list[0].Keys)
                    {
                        if (key.Contains("0_") || key.Contains("1_") || key.Contains("2_") || key.Contains("3_") || key.Contains("4_") 
                            || key.Contains("xq_") || key.Contains("qf_") || key.Contains("syzwf_") || key.Contains("zwf_") || key.Contains("kf_")
                            || key.Contains("sykf_"))
                        {
                            DbObject field = new DbObject();
                            field.Set("fieldname", key); 
                            fs.Add(field);
                        }
                    }
                }
                var result = new DbObject();
                // fs and stylec are each serialized to JSON text and then embedded in the outer
                // object, which is serialized again, so the client must parse those two values a
                // second time.
                result.Set("fs", JsonHelper.ModelToJson(fs));
                result.Set("stylec",JsonHelper.ModelToJson(list));
                response.Data = JsonHelper.ModelToJson(result);
            }
            return response;
        }

        /// <summary>
        /// 获取分货明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.mxb.get", "获取分货明细")]
        public CloudDataEntity GetMXB()
        {
            var response = new CloudDataEntity(); 

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                string id = self.GetDbObject.GetString("id");
                  
                var result = new DbObject();
             
                // The distribution detail comes straight from QueryStylecMXB for the bill id.
                var list = da.QueryStylecMXB(db, id);

                // Only columns whose names contain 0_ to 4_ are reported as dynamic fields; the
                // owed and remaining prefixes checked in GetSecondFHBillDetail are not looked for
                // here.
                var fs = new DbArray();
                if (list.Count > 0)
                {
                    foreach (var key in list[0].Keys)
                    {
                        if (key.Contains("0_") || key.Contains("1_") || key.Contains("2_") || key.Contains("3_") || key.Contains("4_"))
                        {
                            DbObject field = new DbObject();
                            field.Set("fieldname", key);
                            fs.Add(field);
                        }
                    }
                }
                result.Set("fs", JsonHelper.ModelToJson(fs));
                result.Set("stylec", JsonHelper.ModelToJson(list));
                response.Data = JsonHelper.ModelToJson(result);
            }
            return response;
        }

        /// <summary>
        /// 获取 点击数据-数据详情
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.nums.get", "点击获取-仓店款色尺码相关数量的详细信息")]
        public CloudDataEntity GetNumsInfo()
        {
            CloudDataEntity response = new CloudDataEntity(); 

            var main = self.GetDbObject;
            var id = main.GetString("id");
            var styleid = main.GetString("style_id");
            var colorid = main.GetString("color_id");
            // All three ids are required and validated before a connection is opened; the response
            // carries the GetNumsInfo rows.
            self.CheckStringParams("id", id, true, EnumErrorType.ParamsError);
            self.CheckStringParams("style_id", styleid, true, EnumErrorType.ParamsError);
            self.CheckStringParams("color_id", colorid, true, EnumErrorType.ParamsError);

            var da = new DAVirtualSecondFH(self.Params);
            using (var db = self.GetDbBase())
            {

                var sizes = da.GetStyleSize(db, styleid, colorid);
                var list = da.GetNumsInfo(db, id, styleid, colorid);
                response.Data = JsonHelper.ModelToJson(list);
            }
        
            return response;
        }

        /// <summary>
        /// 批量保存数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.stylesub.save", "保存款式明细")]
        public CloudDataEntity SaveStyleSizeDetail()
        {
            CloudDataEntity response = new CloudDataEntity();

            using (var dbp = self.GetDbPower())
            {
                using (var db = self.GetDbBase())
                {
                    var da = new DAVirtualSecondFH(self.Params);
                    var id = self.GetDbObject.GetString("id");
                    var styleid = self.GetDbObject.GetString("style_id");
                    var stylecode = self.GetDbObject.GetString("style_code");
                    var depotid = self.GetDbObject.GetString("depot_id");
                    var colorid = self.GetDbObject.GetString("color_id");
                    var setdepotId = self.GetDbObject.GetString("setdepot_id");
                    var regiondptid = self.GetDbObject.GetString("regiondpt_id");
                    // subs is a JSON array; each element supplies sizeid, depot_id and nums for
                    // one size of the style and colour given in the request.
                    var subs = JsonHelper.JsonToDbArray(self.Get("subs").Value);

                    self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);

                    //判断单据状态


                    if (getstates(id) > 0)
                    {
                        throw new Exception("非草稿状态的单不允许编辑！");
                    }
                    var sqlsub = new StringBuilder();
                    foreach(var sub in subs)
                    {
                        var nums = sub.GetInt32("nums");
                        // The SKU id is resolved from style, colour and size; a size with no
                        // b_clothing row aborts the whole call with an exception.
                        var clothing_object=db.Single(@"SELECT id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id and a.sizeid=@sizeid;",
                            new{style_id=styleid,color_id=colorid,sizeid=sub.GetString("sizeid")});
                        if (clothing_object == null)
                        {
                            throw new Exception("未找到款色明细表内容或货号不存在！");
                        }
                        var clothing_id = clothing_object.GetString("id");

                      // GetSYKF returns qf_nums (owed) and sykf_nums (remaining distributable) for
                      // this bill, set depot, store, region and SKU; a nums above either value is
                      // reported through ShowRaiseMessage.
                      DbObject sykf=  da.GetSYKF(db, id, setdepotId, depotid, regiondptid, clothing_id);

                        if (sykf.GetInt32("qf_nums") < nums)
                        {
                            self.ShowRaiseMessage("分货数不能大于欠分数,欠分：" + sykf.GetInt32("qf_nums"));
                        }
                        if (sykf.GetInt32("sykf_nums") < nums)
                        {
                            self.ShowRaiseMessage("分货数不能大于剩余可分数,剩余可分：" + sykf.GetInt32("sykf_nums"));
                        }
                        // Statement text is appended and the builder is never cleared, so every
                        // SaveSub call runs the statements built for earlier subs as well;
                        // delete-before-insert keeps the resulting rows the same. Values are
                        // inlined through SqlText, while @code and @style_code stay as parameters
                        // for SaveSub, which receives id and stylecode.
                        sqlsub.Append("\r\ndelete from c_hr_second_fhsub where code=@code and style_code=@style_code and depot_id='"+ SqlText(sub.GetString("depot_id"))+ "' and clothing_id='"+ SqlText(clothing_id) + "'");

                        // A negative nums only appends its delete; that delete runs with the next
                        // non-negative sub's batch, or not at all if none follows. Each
                        // non-negative sub commits its own transaction, so earlier subs stay saved
                        // if a later one throws.
                        if (sub.GetInt32("nums") >= 0 ){
                            sqlsub.Append("\r\ninsert into c_hr_second_fhsub(id,code,style_code,depot_id,style_id,clothing_id,nums)\r\n"
                                +"values(dbo.func_newid(),@code,@style_code,'"+ SqlText(sub.GetString("depot_id")) + "','"+SqlText(styleid)+"','"+ SqlText(clothing_id) + "',"+sub.GetInt32("nums") + ");");
                            db.BeginTransaction();
                            da.SaveSub(db, sqlsub.ToString(),id, styleid, stylecode, depotid,colorid);
                            db.Commit();
                            // The response is overwritten after each save, so it ends up
                            // describing the last saved sub: Data is the bill's total for the
                            // style from GetBCNUMS, and MessageInfo is remaining distributable
                            // minus nums, e.g. sykf_nums 10 and nums 3 give "7".
                            var total = da.GetBCNUMS(db, id, styleid).GetInt32("nums");
                            response.Data = total.ToString();
                            response.MessageInfo = (sykf.GetInt32("sykf_nums") - nums).ToString();
                        }
                    } 
                }
            }
            return response;
        }

        /// <summary>
        /// 左侧列表分货数量-修改数值
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.sub.edit", "编辑数量(按分货类型)")]
        public CloudDataEntity EditItemSub()
        {
            var response = new CloudDataEntity();
            var main = self.GetDbObject;
            var id = main.GetString("id");
            var styleid = main.GetString("style_id");
            var colorid = main.GetString("color_id");
            var depotid  = self.GetDbObject.GetString("depot_id");
            var itemType = main.GetString("itemtype");
            var sizeID = main.GetString("sizeid");
            var qty = main.GetInt32("nums"); 

            //判断单据状态
            if(getstates(id) > 0)
            {
                // The draft check runs before the connection below is opened; getstates uses its
                // own.
                throw new Exception("非草稿状态的单不允许编辑！");
            }
            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                // The style_code stored on a line is the id of the bill's c_hr_second_fhstyle row,
                // not the style id; both it and the SKU must exist before anything is changed.
                DbObject styleInfo = db.Single("SELECT id from c_hr_second_fhstyle a where a.code=@code and a.style_id=@style_id;",new {code=id,style_id=styleid});
                DbObject clothingInfo = db.Single("SELECT id from b_clothing a where a.style_id=@style_id and a.color_id=@color_id and a.sizeid=@sizeid;", new { style_id = styleid, color_id = colorid, sizeid = sizeID });
                if (styleInfo == null || clothingInfo == null)
                {
                    throw new Exception("未找到款色明细表内容或货号不存在！");
                }
                var styleCodeId = styleInfo.GetString("id");
                var goodsId = clothingInfo.GetString("id");

                // Negative quantities are rejected only after both lookups succeed.
                if(qty < 0)
                {
                    throw new Exception("不允许为负数！");
                }
                //数量输入
                db.BeginTransaction();


                // The existing line for this bill, store, item type and SKU is deleted first and a
                // new one inserted only for a positive quantity, so 0 clears the cell and 5
                // replaces any earlier value with 5.
                da.DelSub(db, id, depotid, itemType, goodsId);

                if(qty > 0)
                {
                    //数量输入
                    db.Insert("c_hr_second_fhsub", new { id = self.NewId, code = id, style_code = styleCodeId, style_id= styleid, depot_id = depotid, itemtype = itemType, clothing_id = goodsId, nums = qty });
                }
 
                db.Commit();

            }


            return response;
        }

        /// <summary>
        /// 审核/反审核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.states.edit", "编辑状态")]
        public CloudDataEntity StatesEdit()
        {
            var response = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                // date is written as chk_date on 审核 and sure_date on 登账 and passed to ds.Sure; 反审核
                // stamps the server time instead.
                var id = self.GetDbObject.GetString("id");
                var type = self.GetDbObject.GetString("typename");
                DateTime date = self.GetDbObject.GetDateTime("date");
                var comment = self.GetDbObject.GetString("comment");
                var dpk = self.GetDbObject.GetBoolean("dpk");
                int ret = 0;

                DbArray styles = new DbArray();

                DbArray newIDs = new DbArray();

                var ds = new Cloud.DataService.BusinessLogic.DSVirtualSecondFH(self.Params);
                // Allowed transitions: 审核 from 0 to 1, 登账 from 1 to 2, 反审核 from 1 back to 0. 反登账
                // always throws, and any other typename leaves ret at 0, which ends in the 操作失败
                // exception below.
                switch (type)
                {
                    //审核
                    case "审核":
                        //判断单据状态
                        if (getstates(id) > 0)
                        {
                            throw new Exception("非草稿状态的单不允许审核！");
                        } 

                        //判断明细单数是否为零
                        if (getsubscnt(id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }
                        //判断明细里是否存在未启用的店铺
                        DbObject dpt = db.QueryItem("select top 1 b.depotid+b.s_name as name from c_hr_second_fhsub a inner join b_depot b on a.depot_id=b.id where a.code=@code and a.nums>0 and b.states!=1", new { code = id });
                        // The query returns the first store with a positive line whose states is
                        // not 1, labelled by its depot code followed by its short name; an empty
                        // result means every store involved is enabled.
                        if (!dpt.IsEmpty())
                        {
                            self.ShowRaiseMessage("店铺未启用，不允许此操作：" + dpt.GetString("name"));
                        }

                        // CheckNums runs the quantity checks in order and stops at the first
                        // failure; its response is returned as is, with Success false and a Tag
                        // naming the check, so the client gets the offending rows instead of an
                        // exception.
                        var checkResult = CheckNums(id);
                        if (!checkResult.Success)
                        {
                            return checkResult;
                        }
                        // Approval sets states 1 and chk_sure 1 with the approver and the
                        // requested date; Sure stays 0 until posting.
                        ret = da.Edit(db, new { states = 1, chk_sure = 1, Sure = 0, chk_name = self.UserName, chk_date = date }
                            , new { id = id });
                        break;

                    //登帐
                    case "登账":
                        //判断单据状态
                        if (getstates(id) != 1)
                        {
                            throw new Exception("非审核状态的单不允许登账！");
                        }

                        //判断明细单数是否为零
                        if (getsubscnt(id) <= 0)
                        {
                            throw new Exception("没有明细，不允许操作！");
                        }
                        //判断明细里是否存在未启用的店铺
                        dpt = db.QueryItem("select top 1 b.depotid+b.s_name as name from c_hr_second_fhsub a inner join b_depot b on a.depot_id=b.id where a.code=@code and a.nums>0 and b.states!=1", new { code = id });
                        if (!dpt.IsEmpty())
                        {
                            self.ShowRaiseMessage("店铺未启用，不允许此操作：" + dpt.GetString("name"));
                        }

                        checkResult = CheckNums(id);
                        if (!checkResult.Success)
                        {
                            return checkResult;
                        }

                        //按分货类型和店铺生成配货单
                        var daSystemFormBill = new DASystemFormBill();
                        // Posting splits the positive lines into one u_quota per item type and
                        // store; quotaIds collects the new ids for the response.
                        var quotaIds = new List<string>();
                        var depotMerchants = new Dictionary<string, string>();
                        // The header is joined to the set depot's merchant, which becomes
                        // setmerchant_id on every generated quota.
                        var bill = db.Single("select a.*,b.merchant_id as setmerchant_id from c_hr_second_fh a left join b_depot b on a.setdepot_id=b.id where a.id=@id", new { id = id });
                        // styles holds only the bill's style rows that have at least one positive
                        // line; subs holds every positive line with its store's merchant.
                        styles = db.Query("select a.* from c_hr_second_fhstyle a where a.code=@code and exists(select 1 from c_hr_second_fhsub b where b.style_code=a.id and b.nums>0)", new { code = id });
                        var subs = db.Query("select a.*,b.merchant_id from c_hr_second_fhsub a left join b_depot b on a.depot_id=b.id where a.code=@code and a.nums>0", new { code = id });

                        foreach (var sub in subs)
                        {
                            var subItemType = sub.GetString("itemtype");
                            var subDepotId = sub.GetString("depot_id");
                            if (string.IsNullOrEmpty(subItemType))
                            {
                                self.ShowRaiseMessage("明细不存在分货类型，操作失败！");
                            }
                            // Groups are keyed as itemtype@depot_id and keep the first merchant
                            // seen; the key is split back on '@' below, so neither part may
                            // contain '@'. A line without item type is reported before its key is
                            // built.
                            if (!depotMerchants.ContainsKey(subItemType + "@" + subDepotId))
                            {
                                depotMerchants.Add(subItemType + "@" + subDepotId, sub.GetString("merchant_id"));
                            }
                        }

                        // The transaction starts after all checks, so quota creation, ds.Sure and
                        // the state change commit together.
                        db.BeginTransaction();
                        var sqlQuota = new StringBuilder();
                        var sqlStyles = new StringBuilder();
                        foreach (var item in depotMerchants)
                        {
                            var item_itemtype = item.Key.Split('@')[0];
                            var item_depot_id = item.Key.Split('@')[1];
                            // d_type is derived from the item type: 订货发货 gives 2, 补货发货 3, 铺货发货 4,
                            // and any other type keeps the default 2.
                            var dtype = "2";
                            if (item_itemtype.Equals("订货发货"))
                            {
                                dtype = "2";
                            }
                            else if (item_itemtype.Equals("补货发货"))
                            {
                                dtype = "3";
                            }
                            else if (item_itemtype.Equals("铺货发货"))
                            {
                                dtype = "4";
                            }
                            var quotaId = self.NewId;
                            quotaIds.Add(quotaId);
                            var quotaCode = daSystemFormBill.GetID(db, EnumFormType.Quota, self.UserId, quotaId);

                            // sqlQuota is cleared and executed per group, so every quota header
                            // exists before the accumulated sqlStyles batch runs after the loop.
                            // selltype is the item type without 发货, e.g. 补货发货 becomes 补货;
                            // creation, check and set dates take the server time, and the quota
                            // starts unchecked and unposted with vfh_id pointing back to this
                            // bill.
                            sqlQuota.Clear();
                            sqlQuota.Append(string.Format("\r\ninsert into u_quota(id,selltype,states,code,cz_id,d_type,setmerchant_id,setdepot_id,depot_id,merchant_id,crdate,cr_date,cr_name,chk_date,chk_sure,chk_name,sure,set_date,comment,vfh_id,vregion_id,itemtype)\r\nvalues('{0}','{9}',0,'{1}',NULL,{13},'{3}','{4}','{5}','{6}','{7}','{7}','{8}','{7}',0,'{8}',0,'{7}','{10}','{2}','{11}','{12}');\r\n",
                                SqlText(quotaId), SqlText(quotaCode), SqlText(id), SqlText(bill.GetString("setmerchant_id")), SqlText(bill.GetString("setdepot_id")), SqlText(item_depot_id), SqlText(item.Value),
                                self.GetDate, SqlText(self.UserName), SqlText(item_itemtype.Replace("发货", "")), SqlText(bill.GetString("comment")), SqlText(bill.GetString("regiondpt_id")), SqlText(item_itemtype), dtype));
                            db.Execute(sqlQuota.ToString());

                            for (int i = 0; i < styles.Count; i++)
                            {
                                var quotaStyleId = self.NewId;
                                // boxid comes from the style's position in styles, not from a
                                // per-quota counter: the third style is L00003 in every quota, and
                                // a style with no lines for this group leaves its number unused
                                // there.
                                var boxid = "L" + (i + 1).ToString().PadLeft(5, '0');
                                // styleSubs only decides whether the style gets a u_quotastyle
                                // row; the loop below adds one u_quotasub per matching line,
                                // relying on subs already being limited to nums > 0.
                                var styleSubs = subs.FindAll(s => s.GetString("style_code") == styles[i].GetString("id") && item_depot_id == s.GetString("depot_id") && item_itemtype == s.GetString("itemtype") && s.GetInt32("nums") > 0);
                                if (styleSubs != null && styleSubs.Count > 0)
                                {
                                    // Cost and prices are copied from b_style with discount 1 and
                                    // s_price equal to x_price; the quota lines take the same
                                    // values from the style row.
                                    sqlStyles.Append(string.Format("\r\ninsert into u_quotastyle(id,code,boxid,style_id,j_cost,j_price,x_price,discount,s_price)\r\nselect '{0}','{1}','{2}','{3}',sty.j_cost,sty.j_price,sty.x_price,1,sty.x_price from b_style sty where sty.id='{3}'\r\n",
                                        SqlText(quotaStyleId), SqlText(quotaId), boxid, SqlText(styles[i].GetString("style_id"))));
                                    foreach (var sub in subs)
                                    {
                                        if (sub.GetString("style_code") == styles[i].GetString("id") && item_itemtype == sub.GetString("itemtype") && item_depot_id == sub.GetString("depot_id"))
                                        {
                                            var quotaSubId = self.NewId;
                                            sqlStyles.Append(string.Format("\r\ninsert into u_quotasub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,s_price,discount)\r\nselect '{0}','{1}','{2}','{3}',{4},a.j_cost,a.j_price,a.x_price,a.x_price,1 from b_style a where a.id='{5}';\r\n",
                                                SqlText(quotaSubId), SqlText(quotaId), SqlText(quotaStyleId), SqlText(sub.GetString("clothing_id")), sub.GetInt32("nums"), SqlText(styles[i].GetString("style_id"))));
                                        }
                                    }
                                }
                            }
                        }
                        db.Execute(sqlStyles.ToString());
                        // ds.Sure is called with this bill id and the requested date inside the
                        // same transaction, before the header is set to states 2 and Sure 1.
                        ds.Sure(db, id, date, "");
                        ret = da.Edit(db, new { states = 2, chk_sure = 1, Sure = 1, sure_name = self.UserName, sure_date = date }
                            , new { id = id });
                        db.Commit();

                        // The new quota ids are returned only after Commit, as an array of {id}
                        // objects.
                        foreach (var quotaId in quotaIds)
                        {
                            newIDs.Add(new DbObject("id", quotaId));
                        }
                        response.Data = JsonHelper.ModelToJson(newIDs);
                        break;

                    //反审核
                    case "反审核":
                        //判断单据状态
                        if (getstates(id) != 1)
                        {
                            throw new Exception("非审核状态的单不允许反审核！");
                        }
                        // Un-approval resets the flags to 0 and records the user and server time
                        // in the approval fields.
                        ret = da.Edit(db, new { states = 0, chk_sure = 0, Sure = 0, chk_name = self.UserName, chk_date = self.GetDate }
                               , new { id = id });
                        break;

                    //反登帐
                    case "反登账":
                        throw new Exception("不允许反登账！");

                    default:
                        break;
                }
                // ret is the Edit result; zero or less means no header row changed.
                if (ret <= 0)
                {
                    throw new Exception("操作失败！");
                }

            }

            return response;
        }

        /// <summary>
        /// 删除未审核的单据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.del", "删除")]
        public CloudDataEntity DelBill()
        {
            var response = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                // Only draft bills can be deleted; the DA removal runs inside its own transaction.
                var id = self.GetDbObject.GetString("id");

                //判断单据状态
                if (getstates(id) > 0)
                {
                    throw new Exception("非草稿状态的单不允许删除！");
                }
                db.BeginTransaction();
                da.Del(db, id);
                db.Commit();
            }
            return response;
        }

        /// <summary>
        /// 配货单审核登账(单个)
        /// </summary>
        /// <returns></returns> 
        [ApiAttr("business.virtual.secondfh.quotabill.singlesure", "审核登账配货单(单个)")]
        public CloudDataEntity SureQuotaBill()
        {
            var response = new CloudDataEntity();
            // Here id is a u_quota id, not a distribution bill id. sure_quota decides whether to
            // approve and post, dpk whether to fill tag data from the style, is_auto whether to
            // refresh prices; date is used only for the locked-period check.
            var id = this.self.Get("id").Value;
            var sure_quota = this.self.Get("sure_quota").ToBool(); //配货单是否登账
            var dpk = this.self.Get("dpk").ToBool();//根据款式补上吊牌信息
            var date = Convert.ToDateTime(self.Get("date").Value); //要登账的日期
            var auto = this.self.Get("is_auto").ToBool(); //款色标签是否及时刷新

            base.self.CheckStringParams("配货单id", id, true, EnumErrorType.ParamsError);
            var da = new DAVirtualSecondFH(self.Params);
            BLRefreshSummary blrs = new BLRefreshSummary();
            DSQuota ds = new DSQuota(base.self.Params);

            using (var db = base.self.GetDbBase())
            {
                try
                {
                    var quota = db.Single("SELECT * FROM u_quota where id=@id", new { id = id });

                    // An already posted quota returns at once without refreshing or checking.
                    if(quota.GetInt32("sure") > 0)
                    {
                        return response;
                    }

                    // Every refresh, optional fill-in and posting step runs in one transaction;
                    // any exception rolls it back and comes back as Success false with the message
                    // rather than being thrown.
                    db.BeginTransaction();
                    //刷新（还没有存款色的可以存，没有吊牌价的可以存）
                    //小异动1  配货单保存款式（因为需要保存新款）
                    blrs.RefreshQuota(db, id);

                    //是否根据款式补上吊牌信息
                    if (dpk)
                    {
                        // Filling in tag data changes the quota lines, so the summary is refreshed
                        // again afterwards.
                        new BLArchivesStyle().GetStyleQuotadp(db, id, EnumStyleDpkGetWay.SystemPublish);//补吊牌
                        blrs.RefreshQuota(db, id);//刷新
                    }

                    //是否及时调价
                    if (auto)
                    {
                        new BLStylePriceRefreshPublic(self.Params).RefreshPricePublic(db, id, EnumStyleDpkGetWay.SystemPublish);
                    }

                    //小异动4  冗余
                    blrs.RefreshQuota(db, id);

                    // Without sure_quota the call only refreshes and commits, and Success is left
                    // as the response was created.
                    if (sure_quota)
                    {
                        BLFormCheckCommon blFormCheckCommon = new BLFormCheckCommon(base.self.Params);
                        // The locked-date check uses the quota's set depot and the requested date;
                        // GetQuota returns a result whose non-zero tag stops posting.
                        blFormCheckCommon.CheckLockzmDate(db, quota.GetString("setdepot_id"), date);
                        var result = blFormCheckCommon.GetQuota(db, id);
                        if (result.tag != 0)
                        {
                            throw new Exception("登账检查失败");
                        }

                        //小异动5  配货审核标志
                        if (quota.GetInt32("chk_sure") > 0)
                        {
                            // chk_sure is read from the row loaded before the refreshes; an
                            // approved quota is posted directly, otherwise it is approved and then
                            // posted, both with the server time.
                            ds.Sure(db, id, base.self.GetDate, "二级分货自动生成");//如果已审核则直接登账                             
                        }
                        else
                        {
                            ds.ChkSure(db, id, base.self.GetDate, "二级分货自动生成");//没有审核则先审核再登账
                            ds.Sure(db, id, base.self.GetDate, "二级分货自动生成");
                        }
                        response.Success = true;
                    }
                    db.Commit();
                }
                catch (Exception ex)
                {
                    db.Rollback();
                    response.Success = false;  
                    response.MessageInfo = ex.Message;
                }
            }


            return response;
        }

        /// <summary>
        /// 查询配货单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.quotabills.get", "查询配货单")]
        public CloudDataEntity QueryQuotaBillList()
        {
            var response = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var id = self.GetDbObject.GetString("id");
                self.CheckStringParams("单据id", id, true, EnumErrorType.ParamsError);

                // Returns the quota bills the DA lists for this distribution bill id.
                DbArray list = da.QueryQuotaBillList(db, id);
                response.Data = JsonHelper.ModelToJson(list);
            }

            return response;
        }

        /// <summary>
        /// 点击获取右上角的需求明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.dptindent.get", "获取需求明细")]
        public CloudDataEntity GetDptIndent()
        {
            var response = new CloudDataEntity();

            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var id = self.GetDbObject.GetString("id");
                var styleId = self.GetDbObject.GetString("style_id");
                var depotId = self.GetDbObject.GetString("depot_id");
                var colorId = self.GetDbObject.GetString("color_id");
                var mo = new DbObject();

                // Indent bills are looked up by style, store and colour; the sizes of that style
                // and colour travel alongside so the client can lay out the columns.
                DbArray list = da.getIndentBills(db, styleId, depotId, colorId);
                mo.Set("sizes", da.GetStyleSize(db, styleId, colorId));
                mo.Set("bills", list);
                response.Data = JsonHelper.ModelToJson(mo);
            }

            return response;
        }

        /// <summary>
        /// 查询二级分货数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vfh.secondinfo.query", "查询二级分货数据")]
        public CloudDataEntity QuerySecondInfo()
        {
            var response = new CloudDataEntity();

            // The client runs the steps one call at a time, carrying the temp table name from call
            // to call.
            var stepName = this.self.Get("stepname").Value;
            var regions = this.self.Get("regions").Value;
            var tempTable = this.self.Get("temptable").Value;
            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var mo = new DbObject();
                //1.计算二级需求 || 4.汇总计算数据
                if (stepName.Equals("1.计算二级需求"))
                {
                    // Step 1 allocates a new temp table name and returns it; later steps must send
                    // that name back as temptable.
                    tempTable = self.GetTempTable;
                    da.StepQuerySecondInfo(db, self.Params, stepName, tempTable, regions);
                    mo = new DbObject();
                    mo.Set("temptable", tempTable);
                    response.Data =JsonHelper.ModelToJson(mo);
                }
                else if (stepName.Equals("4.汇总计算数据"))
                {
                    // Step 4 formats the name into SQL text, so it must consist of word
                    // characters, # and dots, e.g. #t_1 passes and a name containing a space or
                    // quote is rejected; the check is skipped when the name is empty.
                    if (!string.IsNullOrEmpty(tempTable) && !Regex.IsMatch(tempTable, @"^[\w#.]+$"))
                    {
                        throw new Exception("临时表名无效！");
                    }
                    string final_table=da.StepQuerySecondInfo(db, self.Params, stepName, tempTable, regions) ;

                    // Rows come from the table named by the DA, ordered by xuhao; the size columns
                    // come from the distinct sizes in the working table, in b_size showorder, with
                    // sizeid as both field name and caption.
                    var dat = db.Query(string.Format("SELECT a.* FROM {0} a ORDER BY a.xuhao; ", final_table));
                    var fs = db.Query(string.Format("SELECT DISTINCT b.sizeid AS fieldname,b.sizeid as caption,b.showorder FROM {0} a INNER JOIN b_size b ON a.size_id=b.id ORDER BY b.showorder", tempTable));

                    var Info = new DbObject();
                    Info.Set("fs", JsonHelper.ModelToJson(fs));
                    Info.Set("items", JsonHelper.ModelToJson(dat));
                    response.Data = JsonHelper.ModelToJson(Info);

                }
                else
                {
                    // Any other step name reuses the client's table and echoes its name back.
                    da.StepQuerySecondInfo(db, self.Params, stepName, tempTable, regions);
                    mo = new DbObject();
                    mo.Set("temptable", tempTable);
                    response.Data = JsonHelper.ModelToJson(mo);
                }
            }


            return response;
        }

        /// <summary>
        /// 查询二级分货数据明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.vfh.secondinfosub.query", "查询二级分货数据明细")]
        public CloudDataEntity QuerySecondInfosub()
        {
            var response = new CloudDataEntity();
             
            var tempTable = this.self.Get("temptable").Value;
            var style_id = this.self.Get("style_id").Value;
            DbPageTable pager = new DbPageTable();

 
            pager.PageIndex = self.Get("pageindex").ToInt32();
            pager.PageSize = self.Get("pagesize").ToInt32();


            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var mo = new DbObject();
                // With no temptable the download table is built from style_id; its name is
                // returned in MessageInfo so later pages can pass it and skip rebuilding.
                if (string.IsNullOrEmpty(tempTable))
                { 
                     tempTable = da.CreateTempDownloadTB(db,style_id);
                }
          
                pager= da.GetTempDownloadTBSubsPager(db, pager, tempTable);
                response.Data = JsonHelper.ModelTofastJSON(pager.Data);
                response.MessageInfo = tempTable;
                response.RecordCount = pager.RecordCount;
            }


            return response;
        }

        /// <summary>
        /// 按二级分货数量修正
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.region.reffh.fix", "按二级分货数量修正单据")]
        public CloudDataEntity FixNumsByFHNums()
        {
            var response = new CloudDataEntity();
            DAVirtualSecondFH da = new DAVirtualSecondFH(self.Params);
            BLRefreshSummary blrs = new BLRefreshSummary(); 
            // Here id is a u_quota id; data is a JSON table of corrected rows that is bulk-loaded
            // before the base connection is opened.
            var codeId = this.self.Get("id").Value;
            var datastr = this.self.Get("data").Value;
            string tmptb = "";

            using (var db = base.self.GetDbTemp())
            {
                // The upload uses the temp connection, which is closed before the base connection
                // opens; only the table name is carried across.
                tmptb=GetTMPtable(db,JsonHelper.JsonToModel<System.Data.DataTable>(datastr));             
            }
            using (var db = base.self.GetDbBase())
            {
                //判断单据状态
                if (db.QueryItem("SELECT TOP 1 1 FROM U_QUOTA WHERE ID=@id AND ISNULL(CHK_SURE,0)=0 AND ISNULL(SURE,0)=0", new { id = codeId }).IsEmpty())
                {
                    // Only a quota that is neither approved nor posted, with both flags null or 0,
                    // can be corrected.
                    throw new Exception("单据已审核或已登账，不允许此操作！");
                }
                // Quantities are overwritten from the loaded table, the quota summary is
                // refreshed, then lines left at zero are deleted, all in one transaction.
                db.BeginTransaction();
                da.FixedQuotaNumsAsFHNUMS(db, tmptb);                
                blrs.RefreshQuota(db, codeId);
                da.DeleteQuotaSubByNumsInZero(db, codeId);
                db.Commit(); 

            }      
            return response;
        }

        /// <summary>
        /// 按区域实际可分数量修正
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.region.sjkf.fix", "按区域实际可分数量修正单据")]
        public CloudDataEntity FixNumsBySJKFNums()
        {
            var response = new CloudDataEntity();
            DAVirtualSecondFH da = new DAVirtualSecondFH(self.Params);
            BLRefreshSummary blrs = new BLRefreshSummary();
            // Same flow as FixNumsByFHNums; only the DA correction differs, using the region's
            // actual distributable quantities instead of the distribution quantities.
            var codeId = this.self.Get("id").Value;
            var datastr = this.self.Get("data").Value;
            string tmptb = "";

            using (var db = base.self.GetDbTemp())
            {
                tmptb = GetTMPtable(db, JsonHelper.JsonToModel<System.Data.DataTable>(datastr));
            }
            using (var db = base.self.GetDbBase())
            {
                //判断单据状态
                if (db.QueryItem("SELECT TOP 1 1 FROM U_QUOTA WHERE ID=@id AND ISNULL(CHK_SURE,0)=0 AND ISNULL(SURE,0)=0", new { id = codeId }).IsEmpty())
                {
                    throw new Exception("单据已审核或已登账，不允许此操作！");
                } 
                db.BeginTransaction();
                da.FixedQuotaNumsAsSJKFNUMS(db, tmptb);
                blrs.RefreshQuota(db, codeId);
                da.DeleteQuotaSubByNumsInZero(db, codeId);
                db.Commit();

            }

            return response;
        }


        /// <summary>
        /// 获取仓库区域信息-参考
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.virtual.secondfh.po.query", "获取仓/区信息-参考信息")]
        public CloudDataEntity QueryPO()
        {
            var response = new CloudDataEntity();
            DAVirtualSecondFH da = new DAVirtualSecondFH(self.Params); 
            using (var db  = base.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                string depot_id = this.self.Get("depot_id").Value;
                string regiondpt_id = this.self.Get("regiondpt_id").Value;
                string style_id = this.self.Get("style_id").Value;
                string color_id = this.self.Get("color_id").Value;

                var mo = new DbObject();

                // QueryPO also receives the P1005013 flag and the current user id; only columns
                // containing xq_ are reported as dynamic fields.
                var dat = da.QueryPO(db, id, self.SystemParams.GetBoolean("P1005013") ? "1" : "0", depot_id,regiondpt_id,style_id,color_id,this.self.User_Id);

                DbArray fslist = new DbArray();
                if (dat.Count > 0)
                {
                    foreach (var key in dat[0].Keys)
                    {
                        if (key.Contains("xq_"))
                        {
                            DbObject field = new DbObject();
                            field.Set("fieldname", key);
                            fslist.Add(field);
                        }
                    }
                }
                mo.Set("fs", JsonHelper.ModelToJson(fslist));
                mo.Set("data", JsonHelper.ModelToJson(dat));
                response.Data = JsonHelper.ModelToJson(mo);
 
            }


            return response;
        }
        /// <summary>
        /// Creates a temp table with one VARCHAR(333) column per DataTable column and bulk-copies
        /// the rows into it, returning the name CreateTMP produced. Names are bracketed with ]
        /// doubled, so columns a and b]c give "[a] VARCHAR(333),[b]]c] VARCHAR(333)," with the
        /// trailing comma passed to CreateTMP as is. SqlBulkCopy opens its own connection from the
        /// DbTemp setting, sends 100 rows per batch, and with no column mappings matches columns by
        /// position.
        /// </summary>
        private string GetTMPtable(DbFactory db, System.Data.DataTable dt)
        {
            var da = new DAVirtualSecondFH(self.Params);
            var columns = string.Empty;
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                columns += "[" + dt.Columns[i].ColumnName.Replace("]", "]]") + "] VARCHAR(333),";
            }
            var tmptb = da.CreateTMP(db, columns); 
            using (System.Data.SqlClient.SqlBulkCopy sbc = new System.Data.SqlClient.SqlBulkCopy(ConfigHelper.GetValue("DbTemp")))
            {
                sbc.BatchSize = 100;
                sbc.DestinationTableName = tmptb;
                sbc.WriteToServer(dt);
            }
            return tmptb;
        }

        /// <summary>
        /// SQL 文本转义
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. O'Neil
            // becomes O''Neil; null passes through unchanged. It only fits values placed between
            // single quotes.
            return value == null ? null : value.Replace("'", "''");
        }

        #region 检查
        /// <summary>
        /// 审核前检检查
        /// </summary>
        /// <returns></returns>
        private CloudDataEntity CheckNums(string id)
        {
            // Runs the checks in a fixed order and returns at the first one that reports rows:
            // owed quantity (Tag 1, skipped when P1005011 is true), total undistributed (Tag 5),
            // region actual distributable stock (Tag 3), then warehouse allocatable stock (Tag 4).
            // Data holds the offending rows; when all pass, the response is returned untouched.
            CloudDataEntity response = new CloudDataEntity();
            DbArray list = new DbArray();
            if (!self.SystemParams.GetBoolean("P1005011"))
            {
                list = checkqfnum(id);
                if (list.Count > 0)
                {
                    response.Success = false;
                    response.MessageInfo = "本次分货超出欠分数";
                    response.Data = JsonHelper.ModelToJson(list);
                    response.Tag = 1;
                    return response;
                }
            }

            list = CheckZWF(id);
            if (list.Count > 0)
            {
                response.Success = false;
                response.MessageInfo = "款色超出总未分";
                response.Data = JsonHelper.ModelToJson(list);
                response.Tag = 5;
                return response;
            }

            list = CheckRegionSJKF(id);
            if (list.Count > 0)
            {
                response.Success = false;
                response.MessageInfo = "区域的实际可分库存不足";
                response.Data = JsonHelper.ModelToJson(list);
                response.Tag = 3;
                return response;
            }
            list = checkkpnum(id);
            if (list.Count > 0)
            {
                response.Success = false;
                response.MessageInfo = "分货仓库的可配库存不足";
                response.Data = JsonHelper.ModelToJson(list);
                response.Tag = 4;
                return response;
            }
            return response;
        } 
        /// <summary>
        /// 超出欠分数
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray checkqfnum(string id)
        {
            // Each check helper opens its own connection and returns the rows the DA reports; an
            // empty array means the check passed, and CheckNums treats any row here as a Tag 1
            // failure.
            DbArray list = new DbArray();
            using (var db = self.GetDbBase())
            {
                DAVirtualSecondFH da = new DAVirtualSecondFH(self.Params);
                list = da.checkqfnum(db, id);
            }
            return list;
        }
        /// <summary>
        /// 区域实际可分库存
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray CheckRegionSJKF(string id)
        {
            // Uses a fresh connection like the other checks; CheckNums treats any row as a Tag 3
            // failure.
            DbArray list = new DbArray();
            using (var db = self.GetDbBase())
            {
                DAVirtualSecondFH da = new DAVirtualSecondFH(self.Params);
                list = da.CheckRegionSJKF(db, id);
            }
            return list;
        }
        /// <summary>
        /// 本单总未分检查
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray CheckZWF(string id)
        {
            // Uses a fresh connection like the other checks; CheckNums treats any row as a Tag 5
            // failure.
            DbArray list = new DbArray();
            using (var db = self.GetDbBase())
            {
                DAVirtualSecondFH da = new DAVirtualSecondFH(self.Params);
                list = da.CheckZWF(db, id);
            }
            return list;
        }

        /// <summary>
        /// 可配库存检查
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private DbArray checkkpnum(string id)
        {
            // Uses a fresh connection like the other checks; CheckNums treats any row as a Tag 4
            // failure.
            DbArray list = new DbArray();
            using (var db = self.GetDbBase())
            {
                DAVirtualSecondFH da = new DAVirtualSecondFH(self.Params);
                list = da.checkkpnum(db, id);
            }

            return list;
        }

        /// <summary>
        /// 明细张数
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private int getsubscnt(string id)
        {
            // Counts the rows GetBillSubs returns from c_hr_second_fhsub for the bill; StatesEdit
            // refuses 审核 and 登账 when this is 0.
            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var r = da.GetBillSubs(db, "c_hr_second_fhsub", id);
                return r.Count;
            }
        }

        /// <summary>
        /// 获取单据状态
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private int getstates(string id)
        {
            // Reads the states column of c_hr_second_fh on its own connection and throws 单据不存在
            // when no row is found. Callers compare the value: draft 0 for edits, 1 for 登账 and
            // 反审核; StatesEdit writes 2 when posting.
            using (var db = self.GetDbBase())
            {
                var da = new DAVirtualSecondFH(self.Params);
                var r = da.GetBillStates(db, "c_hr_second_fh", id);
                if (r == null) { throw new Exception("单据不存在！"); }
                return r.GetInt32("states");
            }

        }
        #endregion
    }
}
