/*
 * Exposes the virtual region depot setup as API endpoints: a paged list, save (insert or update),
 * delete, attaching shops and users to a depot code, and listing those shops and users. Each
 * endpoint reads request values through self.Get, rejects missing required values with
 * CheckStringParams, opens DbBase (plus DbPower for shop merges) in using blocks, and leaves the
 * SQL to DAVirtualDistributeSet. Results go back in a CloudDataEntity, usually as JSON in Data.
 * The "2" variants first look for conflicting rows for the depot's d_types; if any are found they
 * return those rows with Tag -1 and write nothing. Both shop removal endpoints unconditionally
 * throw.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using GALROLIA.Hr.DataAccess;


namespace GALROLIA.Hr.BusinessLogic
{
    /// <summary>
    /// The self object used throughout comes from BaseBusiness; it supplies request parameters,
    /// user identity, new ids, the current date and database connections.
    /// </summary>
    [Cloud.Public.ApiAttr("客户定制-虚拟分货设置")]
    public class BLVirtualDistributeSet : BaseBusiness
    {
        #region  客户定制-虚拟分货设置

        /// <summary>
        /// 查询虚拟区域仓
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.query", "获取虚拟区域仓(分页)")]
        public CloudDataEntity QueryRegionDptList()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbBase = self.GetDbBase())
            {
                DAVirtualDistributeSet query = new DAVirtualDistributeSet();
                DbPageTable pageTable = new DbPageTable();
                pageTable.PageIndex = self.Get("pageindex").ToInt32();
                pageTable.PageSize = self.Get("pagesize").ToInt32();

                // The pager call is given the whole parameter set, and pageTable.Data and
                // RecordCount are read back afterwards, so it must fill pageTable in place.
                query.QueryRegionDptListPager(dbBase, pageTable, self.Params);

                foreach (var item in pageTable.Data as DbArray)
                {
                    // Each digit 0–4 in d_types is replaced by its order-type label; the labels
                    // contain no digits, so later replacements cannot alter earlier ones. For
                    // example "0,2" becomes "订货单,铺货单". A null or empty value gives "", and digits
                    // 5–9 pass through unchanged.
                    string d_typesname = (string.IsNullOrEmpty(item.GetString("d_types")) ? "" : item.GetString("d_types")).Replace("0", "订货单").Replace("1", "补货单").Replace("2", "铺货单").Replace("3", "代销单").Replace("4", "买断单");
                    item.Set("d_typesname", d_typesname);
                }

                entity.Data = JsonHelper.ModelTofastJSON(pageTable.Data);
                // RecordCount is the total row count reported by the pager, separate from the rows
                // on the current page.
                entity.RecordCount = pageTable.RecordCount;
            }

            return entity;
        }

        /// <summary>
        /// 保存虚拟区域仓
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.save", "保存虚拟区域仓")]
        public CloudDataEntity SaveRegionDpt()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                DAVirtualDistributeSet save = new DAVirtualDistributeSet();

                // Every field is read as a raw string; only code and name are validated below, and
                // the rest are stored as given.
                string id = self.Get("id").Value;
                string states = self.Get("states").Value;
                string code = self.Get("code").Value;
                string name = self.Get("name").Value;
                string comment = self.Get("comment").Value;
                string showorder = self.Get("showorder").Value;
                string itemtype = self.Get("itemtype").Value;
                string d_types = self.Get("d_types").Value;

                self.CheckStringParams("虚拟区域仓编号", code, true, EnumErrorType.ParamsError);
                self.CheckStringParams("虚拟区域仓名称", name, true, EnumErrorType.ParamsError);

                // A non-empty id means an update of the existing row, and states is taken from the
                // request. An empty id means an insert, and the new row always starts with states
                // 0 whatever the request sends.
                if (!string.IsNullOrEmpty(id))
                {
                    save.UpdateRegionDpt(dbBase, new
                    {
                        states = states,
                        code = code,
                        name = name,
                        update_name = base.self.UserName,
                        update_date = base.self.GetDate,
                        comment = comment,
                        showorder = showorder,
                        itemtype = itemtype,
                        d_types = d_types
                    }, id);
                }
                else
                {
                    // The new id is generated here, not by the database, so it can be returned to
                    // the caller straight away.
                    id = self.NewId;
                    save.InsertRegionDpt(dbBase, new
                    {
                        id = id,
                        states = 0,
                        code = code,
                        name = name,
                        adduserid = self.UserId,
                        cr_name = self.UserName,
                        cr_date = base.self.GetDate,
                        comment = comment,
                        showorder = showorder,
                        itemtype = itemtype,
                        d_types = d_types
                    });

                    // Only the insert path puts the id in Data. An update returns an entity with
                    // Data left unset.
                    entity.Data = id;
                }
            }

            return entity;
        }

       

        /// <summary>
        /// 删除虚拟区域仓
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.del", "删除草稿状态的虚拟区域仓")]
        public CloudDataEntity DelRegionDpt()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            // The id is validated before any connection is opened, so a missing id fails without
            // touching the database.
            self.CheckStringParams("id", id, true, EnumErrorType.ParamsError);

            using (DbBase dbBase = self.GetDbBase())
            {
                DAVirtualDistributeSet del = new DAVirtualDistributeSet();

                // The delete runs inside an explicit transaction. If DeleteRegionDpt throws,
                // Commit is never reached.
                dbBase.BeginTransaction();
                del.DeleteRegionDpt(dbBase, id);
                dbBase.Commit();
            }

            return entity;
        }

        /// <summary>
        /// 添加店铺
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.mergedpts", "添加店铺")]
        public CloudDataEntity RegionMergeDpts()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string code = self.Get("code").Value;
            self.CheckStringParams("code", code, true, EnumErrorType.ParamsError);

            // Shop merging needs both the business connection and the Database value of the
            // DbPower connection. Both stay open across the merge and the follow-up query.
            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase dbBase = self.GetDbBase())
                {
                    DAVirtualDistributeSet set = new DAVirtualDistributeSet();

                    // The merge runs first. The following query then reads, for the same user and
                    // depot code, the shops that could not be merged, and that list becomes the
                    // response Data.
                    set.RegionMergeDpts(dbBase, dbPower.Database, self.UserId, code);
                    entity.Data = JsonHelper.ModelToJson(set.GetMergeFailedDpts(dbBase, dbPower.Database, self.UserId, code));
                }
            }

            return entity;
        }

        /// <summary>
        /// 查询店铺列表
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.querydpts", "查询店铺")]
        public CloudDataEntity QueryRegionDptSub()
        {
            CloudDataEntity entity = new CloudDataEntity();

            string code = self.Get("code").Value;
            self.CheckStringParams("code", code, true, EnumErrorType.ParamsError);

            var query = new DAVirtualDistributeSet();

            using (DbBase dbBase = self.GetDbBase())
            {
                // Returns the shops currently attached to the depot code as JSON.
                entity.Data = JsonHelper.ModelToJson(query.QueryRegionDptSub(dbBase, code));
            }

            return entity;
        }

        /// <summary>
        /// 添加用户
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.mergeusers", "添加用户")]
        public CloudDataEntity RegionMergeUsers()
        {
            CloudDataEntity entity = new CloudDataEntity();

            DAVirtualDistributeSet query = new DAVirtualDistributeSet();

            string code = self.Get("code").Value;
            self.CheckStringParams("code", code, true, EnumErrorType.ParamsError);

            using (DbBase dbBase = self.GetDbBase())
            {
                // The users to attach are not read here; the full request parameter set is passed
                // through to the data-access method.
                query.RegionMergeUsers(dbBase, code, this.self.Params);
            }

            return entity;
        }

        /// <summary>
        ///  查询区域操作员
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.queryusers", "查询区域操作员")]
        public CloudDataEntity QueryRegionUser()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string code = self.Get("code").Value;
            self.CheckStringParams("code", code, true, EnumErrorType.ParamsError);

            var query = new DAVirtualDistributeSet();

            using (DbBase dbBase = self.GetDbBase())
            {
                entity.Data = JsonHelper.ModelToJson(query.QueryRegionUser(dbBase, code));
            }

            return entity;
        }

        /// <summary>
        /// 删除操作员
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.virtual.regionuser.del", "删除操作员")]
        public CloudDataEntity DelRegionUser()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string id = self.Get("id").Value;
            self.CheckStringParams("id", id, true, EnumErrorType.ParamsError);

            var del = new DAVirtualDistributeSet();

            using (DbBase dbBase = self.GetDbBase())
            {
                // Unlike DelRegionDpt, this delete opens no explicit transaction.
                del.DeleteRegionUser(dbBase, id);
            }

            return entity;
        }

        /// <summary>
        /// 清空店铺
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.virtual.regiondptsub.clear", "删除某个虚拟仓下的所有店铺")]
        public CloudDataEntity ClearRegionDptSub()
        {
            // Shops cannot be removed once they join a region, so this endpoint exists only to
            // reject the call with that message.
            throw new Exception("区域店铺加入之后不允许移除。");
        }

        /// <summary>
        /// 删除店铺
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.virtual.regiondptsub.del", "删除店铺")]
        public CloudDataEntity DelRegionDptSub()
        {
            // Same rule as ClearRegionDptSub: removing a single shop is always refused.
            throw new Exception("区域店铺加入之后不允许移除。");
        }




        /// <summary>
        /// 保存虚拟区域仓2
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.save2", "保存虚拟区域仓")]
        public CloudDataEntity SaveRegionDpt2()
        {
            CloudDataEntity entity = new CloudDataEntity();

            using (DbBase dbBase = self.GetDbBase())
            {
                DAVirtualDistributeSet save = new DAVirtualDistributeSet();

                string id = self.Get("id").Value;
                string states = self.Get("states").Value;
                string code = self.Get("code").Value;
                string itemtype = self.Get("itemtype").Value;
                string name = self.Get("name").Value;
                string comment = self.Get("comment").Value;
                string showorder = self.Get("showorder").Value;
                string d_types = self.Get("d_types").Value;

                self.CheckStringParams("虚拟区域编号", code, true, EnumErrorType.ParamsError);
                self.CheckStringParams("虚拟区域名称", name, true, EnumErrorType.ParamsError);


                // The conflict check runs only when d_types is given. On an insert, id is still
                // empty when it is passed to the check.
                if (!string.IsNullOrEmpty(d_types))
                {
                    DbArray dbArr = save.CheckMergeFailedDpts2(dbBase, id, d_types);

                    // Any conflict row stops the save before an update or insert is attempted. The
                    // caller gets Tag -1 and the conflict rows as Data.
                    if (dbArr.Count > 0)
                    {
                        foreach (var item in dbArr)
                        {
                          // Each conflict row has one integer type, unlike the digit string mapped
                          // in QueryRegionDptList. A value outside 0–4 leaves d_typename empty;
                          // for example d_type 3 gives "代销单".
                          int d_type= item.GetInt32("d_type");
                          string d_typename = "";

                          if (d_type == 0)
                              d_typename = "订货单";
                          else if (d_type == 1)
                              d_typename = "补货单";
                          else if (d_type == 2)
                              d_typename = "铺货单";
                          else if (d_type == 3)
                              d_typename = "代销单";
                          else if (d_type == 4)
                              d_typename = "买断单";

                          item.Set("d_typename", d_typename);
                        }

                        // Tag -1 tells the caller that Data holds conflicts rather than a saved
                        // id.
                        entity.Tag = -1;
                        entity.Data = JsonHelper.ModelToJson(dbArr);
                        return entity;
                    }

                }

                // Same insert-or-update split as SaveRegionDpt, except that itemtype is also saved
                // here.
                if (!string.IsNullOrEmpty(id))
                {
                    save.UpdateRegionDpt(dbBase, new
                    {
                        states = states,
                        code = code,
                        itemtype = itemtype,
                        name = name,
                        update_name = base.self.UserName,
                        update_date = base.self.GetDate,
                        comment = comment,
                        showorder = showorder,
                        d_types = d_types
                    }, id);

                }
                else
                {
                    id = self.NewId;
                    save.InsertRegionDpt(dbBase, new
                    {
                        id = id,
                        states = 0,
                        code = code,
                        itemtype = itemtype,
                        name = name,
                        adduserid = self.UserId,
                        cr_name = self.UserName,
                        cr_date = base.self.GetDate,
                        comment = comment,
                        showorder = showorder,
                        d_types = d_types
                    });

                    entity.Data = id;
                }

                // Tag 1 marks a successful save for both update and insert. It is reached only
                // when the conflict check returned no rows or was skipped.
                entity.Tag = 1;
            }

           

            return entity;
        }

        /// <summary>
        /// 添加店铺2
        /// </summary>
        [Cloud.Public.ApiAttr("business.virtual.regiondpt.mergedpts2", "按计算方式+添加店铺")]
        public CloudDataEntity RegionMergeDpts2()
        {
            CloudDataEntity entity = new CloudDataEntity();
            string code = self.Get("code").Value;
            self.CheckStringParams("code", code, true, EnumErrorType.ParamsError);

            using (DbPower dbPower = self.GetDbPower())
            {
                using (DbBase dbBase = self.GetDbBase())
                {
                    DAVirtualDistributeSet set = new DAVirtualDistributeSet();
                   
                    // d_types comes from the stored depot record for this code, not from the
                    // request, so the check below uses whatever was last saved by the save
                    // endpoints.
                    var dpt = set.GetRegionDpt(dbBase, code);
                    var d_types = dpt.GetString("d_types");

                    if (!string.IsNullOrEmpty(d_types))
                    {
                        // Conflicts are checked before any merge. If rows come back, nothing is
                        // merged and they are returned with Tag -1 and their type labels.
                        DbArray dbArr = set.GetMergeFailedDpts2(dbBase, dbPower.Database, self.UserId, code, d_types);

                        if (dbArr.Count > 0)
                        {
                            foreach (var item in dbArr)
                            {
                               int d_type= item.GetInt32("d_type");
                               string d_typename = "";

                               // Same 0–4 label mapping as in SaveRegionDpt2; other values give an
                               // empty label.
                               if (d_type == 0)
                                   d_typename = "订货单";
                               else if (d_type == 1)
                                   d_typename = "补货单";
                               else if (d_type == 2)
                                   d_typename = "铺货单";
                               else if (d_type == 3)
                                   d_typename = "代销单";
                               else if (d_type == 4)
                                   d_typename = "买断单";

                               item.Set("d_typename", d_typename);
                            }

                            entity.Tag = -1;
                            entity.Data = JsonHelper.ModelToJson(dbArr);
                            return entity;
                        }

                    }

                    // The merge runs only when d_types is empty or no conflicts were found. Unlike
                    // RegionMergeDpts, no list of failed shops is queried afterwards, and Data and
                    // Tag are left unset.
                    set.RegionMergeDpts2(dbBase, dbPower.Database, self.UserId, code);
                }
            }

            return entity;
        }

        #endregion
    }
}
