/*
 * Reads and writes second-level distribution bills. A bill is a header in c_hr_second_fh, plus its
 * depots, styles and per-depot, per-SKU quantities in c_hr_second_fhdpt, c_hr_second_fhstyle and
 * c_hr_second_fhsub. Each method builds T-SQL, often temp-table batches ending in a dynamic pivot
 * run by EXEC, and runs it on the DbBase or DbFactory passed in; no connection or transaction is
 * kept here. The one shared state is the already-distributed view name fixed in the constructor
 * and substituted as {0}. Calc fills a bill's depots and styles, the DelSub methods prune them,
 * AutoFHSave allocates quantities, and the query and check methods compare demand, distributed,
 * this-bill and stock figures.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{  
    /// <summary>
    /// Holds no per-call state besides view_second_yf, so one instance built from the system
    /// parameters can serve any number of calls.
    /// </summary>
    public class DAVirtualSecondFH
    {
        /// <summary>
        /// Name of the view read as already-distributed quantities. It is chosen once in the
        /// constructor and spliced into every batch that uses the {0} placeholder.
        /// </summary>
        private string view_second_yf;

        public DAVirtualSecondFH(CloudParamEntity p)
        {
            // System parameter P1005013, read as a boolean, picks view_vfh_nums_second_item_yf2
            // when true and view_vfh_nums_second_item_yf otherwise. Every method that formats
            // view_second_yf then reads whichever view was picked here.
            view_second_yf = p.SystemParams.GetBoolean("P1005013") ? "view_vfh_nums_second_item_yf2" : "view_vfh_nums_second_item_yf";
        }
         
        #region 单据列表
        /// <summary>
        /// 单据列表
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            // Builds the paged bill list: header columns plus the warehouse code and name from
            // b_depot and the region code and name from c_hr_virtual_regiondpt. Both are left
            // joins, so a bill lacking either still lists, with nulls in those columns.
            StringBuilder pSql = new StringBuilder();
            pSql.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
c.depotid as setdepotid,
c.s_name as setdepotname,
b.code as regioncode,
b.name as regionname,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date

FROM c_hr_second_fh a 
left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
left join b_depot c on c.id=a.setdepot_id
");
            // Only dtype 0 headers are listed; the 1=1 term lets every optional filter below begin
            // with and.
            pSql.AppendLine(" WHERE a.dtype=0 and 1=1 ");
            // Each filter is appended only when CheckParameter accepts its flag. Values are bound
            // as parameters in the PageQuery call, except the two id lists, which are spliced into
            // the text.
            if (p.CheckParameter("filter_states"))
            {
                pSql.AppendLine("and a.states=@filter_states");
            }
            // This flag limits the list to bills created by the current user: the bound value is
            // p.UserName, not a value read from the filter.
            if (p.CheckParameter("filter_cr_user"))
            {
                pSql.AppendLine("and a.cr_name = @filter_username");
            }
            // filter_date chooses the date column: 0 creation, 1 check, 2 confirmation. Any other
            // value adds no date condition. BETWEEN includes both bounds.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    pSql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    pSql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    pSql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // The flag is filter_fhdpt but the ids come from fhdpts. ToIdList turns (1,'2') into
            // (1,2) and throws ArgumentException if any entry is not an integer, so only integer
            // text reaches the SQL.
            if (p.CheckParameter("filter_fhdpt"))
            {
                pSql.Append(string.Format(@"
and a.setdepot_id in {0}
", ToIdList(p.Get("fhdpts").Value)));
            }
            // Same conversion for the region ids in regions, matched against the header's
            // regiondpt_id.
            if (p.CheckParameter("filter_region"))
            {
                pSql.Append(string.Format(@"
and a.regiondpt_id in {0}
", ToIdList(p.Get("regions").Value)));
            }
            // Keeps a bill when any of its detail rows passes the style condition text returned by
            // p.GetStyle. Inside the derived table, alias a means c_hr_second_fhsub; code=a.id
            // outside it refers back to the header.
            if (p.CheckParameter("filter_style"))
            {
                pSql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT a.code FROM dbo.c_hr_second_fhsub a WHERE exists({0})) b WHERE code=a.id)"
                    , p.GetStyle(1, "a.style_id"));
            }
            // Substring match on bill code or comment. The text is bound as a parameter and
            // wrapped in % inside SQL.
            if (p.CheckParameter("filter_search_text"))
            {
                pSql.AppendLine(@" and (a.code like '%'+@filter_search_text+'%'
                    or a.comment like '%'+@filter_search_text+'%')");
            }
            pt.Sql = pSql.ToString();
            // Sort key handed to PageQuery: newest creation date first.
            pt.PrimaryKey = "cr_date desc";

            // All parameters are bound whether or not their condition was appended; filter_states
            // goes through ToInt32.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
            });
        }

        /// <summary>
        /// Normalises an id list for an IN clause. It trims, strips the outer parentheses, splits
        /// on commas, trims spaces and single quotes from each part and drops blanks. Example: "
        /// (12, '34', ,56) " gives (12,34,56).
        /// </summary>
        private static string ToIdList(string value)
        {
            string[] items = (value ?? "").Trim().TrimStart('(').TrimEnd(')').Split(',')
                .Select(s => s.Trim().Trim('\'').Trim()).Where(s => s.Length > 0).ToArray();
            foreach (string item in items)
            {
                long n;
                // Every remaining part must parse as a long; one bad part fails the whole list
                // with ArgumentException rather than being skipped.
                if (!long.TryParse(item, out n))
                {
                    throw new ArgumentException("Invalid id list.");
                }
            }
            // An empty list becomes (NULL), which keeps the IN clause valid and matches no rows.
            return "(" + (items.Length == 0 ? "NULL" : string.Join(",", items)) + ")";
        }

        /// <summary>
        /// Turns a comma list into quoted SQL string literals for an IN clause whose parentheses
        /// are in the caller's text. One surrounding quote pair is removed, embedded quotes are
        /// doubled and blanks dropped. Example: A, 'B', C'D gives 'A','B','C''D'.
        /// </summary>
        private static string ToQuotedList(string value)
        {
            string[] items = (value ?? "").Split(',')
                .Select(s => s.Trim())
                .Select(s => s.Length >= 2 && s.StartsWith("'") && s.EndsWith("'") ? s.Substring(1, s.Length - 2) : s)
                .Where(s => s.Length > 0)
                .Select(s => "'" + s.Replace("'", "''") + "'")
                .ToArray();
            // With nothing left the result is the bare word NULL, so the caller's IN (NULL)
            // matches no item type.
            return items.Length == 0 ? "NULL" : string.Join(",", items);
        }
        #endregion

        #region 修改运营分货单
        public void UpdateFHBill(DbBase db,object data,string id)
        {
            // Updates the header whose id matches; the columns changed are the properties of data.
            db.Update("c_hr_second_fh", data, new { id = id });
        }
        #endregion

        #region 保存二级分货
        public void SaveFHBill(DbBase db, object data)
        {
            // Inserts a header row built from the properties of data. Depot and style rows are
            // added separately, for example by Calc.
            db.Insert("c_hr_second_fh", data);
        }
        #endregion

        #region 获取单据信息
        /// <summary>
        /// 获取单据信息
        /// </summary>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            // One header row with all its columns plus warehouse and region codes and names.
            // string.Format without arguments leaves the text unchanged.
            string pSql = string.Format(@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname,
c.code as regioncode,
c.name as regionname
from c_hr_second_fh a
left join b_depot b on a.setdepot_id=b.id 
left join c_hr_virtual_regiondpt c on a.regiondpt_id=c.id
where a.id=@id
");
            return db.Single(pSql, new { id = id });
        }
        #endregion

        #region 获取分货款号
        /// <summary>
        /// Returns one row per style and color of bill code, with first-level p_num at setdepot_id,
        /// this bill's quantity, demand, distributed, shortfall and region stock. Each temp table
        /// is dropped before SELECT INTO, because SELECT INTO fails on an existing table and the
        /// session may still hold one from an earlier call.
        /// </summary>
        public DbArray GetFHStyle(DbBase db,string calc_zy,string code,string setdepot_id,string regiondpt_id)
        {
            // #TMP_SKU lists the style-color pairs of the bill's styles. #TMP_XQ sums demand and
            // #TMP_YF sums quantities from the chosen view, both limited to the bill's depots and
            // those pairs. #TMP_BC sums this bill's rows; #TMP_SJKF sums region kf_num. When
            // calc_zy is 1, unconfirmed virtual-distribution quota lines of the same region (sure
            // below 1, vfh_id above 0) are subtracted. Example: demand 10, distributed 4, region
            // stock 9 and drafts 3 give qf_nums 6 and sjkf_nums 6.
            string pSql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#TMP_SKU') IS NOT NULL DROP TABLE #TMP_SKU;
select a.code,b.style_id,b.color_id
into #TMP_SKU
from c_hr_second_fhstyle a inner join b_clothing b on a.style_id=b.style_id
WHERE a.code=@code
group by a.code,b.style_id,b.color_id

--需求数
IF OBJECT_ID(N'tempdb.dbo.#TMP_XQ') IS NOT NULL DROP TABLE #TMP_XQ;
select aa.style_id,aa.color_id,sum(aa.nums) nums INTO #TMP_XQ
from view_vfh_nums_second_item_xq aa 
left join c_hr_second_fhdpt dpt on(DPT.CODE=@code and aa.depot_id=dpt.depot_id)
left join #TMP_SKU bb on (aa.style_id=bb.style_id and aa.color_id=bb.color_id)
where bb.code=@code and dpt.code=@code
AND EXISTS(SELECT 1 FROM c_hr_second_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
AND EXISTS(SELECT 1 FROM c_hr_second_fhdpt n where n.code=@code and n.depot_id=aa.depot_id)
GROUP BY aa.style_id,aa.color_id

--已分数
IF OBJECT_ID(N'tempdb.dbo.#TMP_YF') IS NOT NULL DROP TABLE #TMP_YF;
select aa.style_id,aa.color_id,sum(aa.nums) nums INTO #TMP_YF
from {0} aa
left join c_hr_second_fhdpt cc on (cc.code=@code and aa.depot_id=cc.depot_id)
left join #TMP_SKU bb on (aa.style_id=bb.style_id and aa.color_id=bb.color_id)
where bb.code=@code and cc.code=@code
GROUP BY aa.style_id,aa.color_id

--本次分货数
IF OBJECT_ID(N'tempdb.dbo.#TMP_BC') IS NOT NULL DROP TABLE #TMP_BC;
select cc.style_id,cc.color_id,sum(aa.nums) as nums INTO #TMP_BC
from c_hr_second_fhsub aa 
left join b_clothing cc on aa.clothing_id=cc.id
where aa.code=@code
GROUP BY cc.style_id,cc.color_id

--区域实际可分
IF OBJECT_ID(N'tempdb.dbo.#TMP_SJKF') IS NOT NULL DROP TABLE #TMP_SJKF;
select cc.style_id,cc.color_id,sum(dd.kf_num) as nums INTO #TMP_SJKF
from #TMP_SKU aa 
left join b_clothing cc on (aa.style_id=cc.style_id and aa.color_id=cc.color_id)
left join c_hr_b_stock dd(nolock) on(dd.depot_id=@regiondpt_id and cc.id=dd.clothing_id)
GROUP BY cc.style_id,cc.color_id

--计算未登账的配货数
if @calc_zy='1'
begin
    --由虚拟分货产生的草稿的配货单占用二级可分
    if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
    select c.style_id,c.color_id,sum(b.nums) as zy_num into #temp_zy
    from u_quota a (nolock) 
    inner join u_quotasub b(nolock) on a.id=b.code
    left join b_clothing c(nolock) on b.clothing_id=c.id
    where isnull(a.sure,0)<1
    and a.vfh_id>0
    and a.vregion_id=@regiondpt_id
    and exists(select 1 from #TMP_SKU aa where aa.style_id=c.style_id and aa.color_id=c.color_id)
    group by c.style_id,c.color_id

    --更新
    update a set a.nums=isnull(a.nums,0)-isnull(b.zy_num,0)
    from #TMP_SJKF a left join #temp_zy b on(a.style_id=b.style_id and a.color_id=b.color_id)
end


select 
a.*,
ISNULL(d.nums,0) as bc_nums,--本次分货
ISNULL(b.nums,0) as xq_nums,--二级需求数
ISNULL(c.nums,0) as yf_nums,--二级已分数
ISNULL(b.nums,0)-ISNULL(c.nums,0) as qf_nums,--欠分数(二级需求-二级已分)
ISNULL(e.nums,0) as sjkf_nums --实际可分数
from(
    select 
    max(a.id) as id,
    max(a.code) as code,
    isnull(sum(d.p_num),0) as p_num,--一级可配
    --sum(e.kf_num) as kf_num,--二级可分
    max(subc.image_url) as image_url,
    max(b.image_url) as sty_image_url,
    a.style_id,c.color_id,
    max(color.colorid) as colorid,
    max(color.colorname) as colorname,
    max(b.styleid) as styleid,
    max(b.s_name) as stylename,
    max(b.st_bd) as st_bd,
    max(b.x_price) as x_price
    from c_hr_second_fhstyle a 
    left join b_style b on a.style_id=b.id
    left join b_clothing c on c.style_id=a.style_id
    left join b_color color on c.color_id=color.id
    left join b_stylesubc subc on (b.id=subc.style_id and color.id=subc.color_id)
    left join view_b_stock d on (c.id=d.clothing_id and d.depot_id=@setdepot_id)
    --left join c_hr_b_stock e on (c.id=e.clothing_id and e.depot_id=@regiondpt_id)
    where a.code=@code
    group by a.style_id,c.color_id
) a
LEFT JOIN #TMP_XQ b on (a.style_id=b.style_id and a.color_id=b.color_id)
LEFT JOIN #TMP_YF c on (a.style_id=c.style_id and a.color_id=c.color_id)
LEFT JOIN #TMP_BC d on (a.style_id=d.style_id and a.color_id=d.color_id)
LEFT JOIN #TMP_SJKF e on(a.style_id=e.style_id and a.color_id=e.color_id)

", view_second_yf);
            // calc_zy is compared as text inside SQL, so only the exact string 1 turns on the
            // draft deduction.
            return db.Query(pSql, new { code = code, setdepot_id = setdepot_id, regiondpt_id = regiondpt_id, calc_zy = calc_zy });
        }
        #endregion

        #region 查询款式占用
        /// <summary>
        /// Lists unconfirmed bills other than id that already contain a style currently selected by
        /// the user, one row per bill and style, ordered by style code.
        /// </summary>
        public DbArray QueryStyleZY(DbBase db,string powerdb,string userid,string id)
        {
            // powerdb and userid are spliced in to name the selection table {0}.dbo.power_sty{1}.
            // A style counts when access and selection are both 1 and it appears in u_fh_fhstyle.
            // A header with sure null or 0 counts as unconfirmed.
            string pSql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#TEMP') IS NOT NULL DROP TABLE #TEMP;
CREATE TABLE #TEMP(
 [style_id] VARCHAR(50),
)

INSERT INTO #TEMP(style_id)
SELECT id FROM {0}.dbo.power_sty{1} as power 
WHERE power.access = 1 and power.selection=1
AND EXISTS(select 1 from u_fh_fhstyle aa where aa.style_id=power.id)

SELECT a.code,b.style_id,c.styleid,c.s_name as stylename,a.cr_name,
CONVERT(varchar(100), a.cr_date, 120) as cr_date
FROM c_hr_second_fh a
LEFT JOIN c_hr_second_fhstyle b ON a.id=b.code
LEFT JOIN b_style c on b.style_id=c.id
WHERE ISNULL(a.sure,0)<=0
AND a.id!=@id
AND EXISTS(SELECT 1 FROM #TEMP aa WHERE aa.style_id=b.style_id)
ORDER BY c.styleid;
",powerdb,userid);
            return db.Query(pSql, new { id = id });
        }
        #endregion

        #region 生成分货

        /// <summary>
        /// Adds to bill id every selected depot of region regiondpt_id and every selected style
        /// listed in u_fh_fhstyle. MERGE inserts only pairs not yet present, with ids from
        /// dbo.func_newid(). Calling it again therefore adds no duplicates and never removes rows;
        /// removal goes through DelSelectDpts, DelSelectStyles and the DelSub methods.
        /// </summary>
        public void Calc(DbBase db, string powerdb, string userid, string username, string id, string regiondpt_id)
        {
            // A depot must meet both conditions: selected in the power_dpt table named from
            // powerdb and userid, and listed in c_hr_virtual_regiondptsub under the region.
            string pSql = string.Format(@"

--更新已选择的分货店铺
merge into c_hr_second_fhdpt as t
using(
    select 
    power.id as depot_id
    from {0}.dbo.power_dpt{1} as power
    where power.access = 1 and power.selection=1
    and power.id in(select aa.depot_id from c_hr_virtual_regiondptsub aa left join c_hr_virtual_regiondpt bb on aa.code=bb.id where bb.id=@regiondpt_id)
) as s on(t.code=@id and t.depot_id=s.depot_id)
when not matched BY TARGET then insert(id,code,depot_id) values(dbo.func_newid(),@id,s.depot_id);
--WHEN NOT MATCHED BY SOURCE AND t.code=@id THEN DELETE;

--更新已选择的分货款式
MERGE INTO c_hr_second_fhstyle AS t
USING
(
    select 
    power.id as style_id,
    @id as code,
    a.x_price
    from {0}.dbo.power_sty{1} as power
    left join b_style a on power.id=a.id
    where power.access = 1 and power.selection=1
    and exists
    (
        select 1 from u_fh_fhstyle aa
        where aa.style_id=a.id
    )
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN NOT MATCHED BY TARGET THEN INSERT(id,code,style_id)VALUES(dbo.func_newid(),s.code,s.style_id);
",powerdb,userid,username);
            db.Execute(pSql, new { id = id, regiondpt_id = regiondpt_id });
        }

        /// <summary>
        /// Deletes detail rows of bill code whose style_code no longer matches the id of any style
        /// row of the bill, for example after DelSelectStyles removed a style. Returns the count
        /// from Execute.
        /// </summary>
        public int DelSub1(DbFactory db,string code)
        {
            return db.Execute(string.Format(@"

delete from c_hr_second_fhsub
where code=@code 
and style_code not in
(
    select aa.id
    from c_hr_second_fhstyle aa
    where aa.code=@code
)
"),new { code=code});
        }

        /// <summary>
        /// Deletes depot rows of bill code for depots that are not members of region regiondpt_id,
        /// so the bill keeps only depots of that region.
        /// </summary>
        public int DelSub2(DbFactory db, string code, string regiondpt_id)
        {
            return db.Execute(string.Format(@"

delete from c_hr_second_fhdpt
where code=@code
and depot_id not in
(
    select bb.depot_id
    from c_hr_virtual_regiondpt aa inner join c_hr_virtual_regiondptsub bb on aa.id=bb.code
    where aa.id=@regiondpt_id
)

"), new { code = code, regiondpt_id= regiondpt_id });
        }

        /// <summary>
        /// Deletes detail rows whose depot is no longer in the bill's depot list. It must run after
        /// DelSub2 or DelSelectDpts to catch the depots they removed.
        /// </summary>
        public int DelSub3(DbFactory db, string code)
        {
            return db.Execute(string.Format(@"

delete from c_hr_second_fhsub
where code=@code 
and depot_id not in
(
    select aa.depot_id
    from c_hr_second_fhdpt aa
    where aa.code=@code
)
"), new { code = code });
        }

        /// <summary>
        /// Removes from bill id every depot currently selected in the user's power_dpt table;
        /// detail rows for those depots stay until DelSub3 runs.
        /// </summary>
        public void DelSelectDpts(DbBase db,string id,string powerdb,string userid,string username)
        {
            string pSql = string.Format(@"
delete from c_hr_second_fhdpt
where code=@id and depot_id in(
    select power.id as style_id from {0}.dbo.power_dpt{1} as power 
    where power.access = 1 and power.selection=1
)
",powerdb,userid,username);
            db.Execute(pSql,new {id=id});
        }

        /// <summary>
        /// Removes the currently selected styles from bill id. Their detail rows stay until DelSub1
        /// runs, since DelSub1 matches on the style row ids deleted here.
        /// </summary>
        public void DelSelectStyles(DbBase db, string id, string powerdb, string userid, string username)
        {
            string pSql = string.Format(@"
delete from c_hr_second_fhstyle
where code=@id and style_id in(
    select power.id as style_id from {0}.dbo.power_sty{1} as power 
    where power.access = 1 and power.selection=1
)
",powerdb,userid,username);
            db.Execute(pSql, new { id = id });
        }

        public string CreateTMP(DbFactory db, string fields_type)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.Sql.AppendLine(string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    {0}
)

SELECT *
INTO @@temptable
FROM #tmp
", fields_type));
            sb.Execute(new { });
            return sb.TableName;
        }

        /// <summary>
        /// Sets u_quotasub.nums to fh_nums for each row of tablename whose id matches a detail id.
        /// tablename must have id and fh_nums columns; detail rows with no match keep their
        /// quantity.
        /// </summary>
        public void FixedQuotaNumsAsFHNUMS(DbFactory db, string tablename)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AppendLine(string.Format(@"MERGE INTO u_quotasub AS a
USING
(
	select aa.id,aa.fh_nums from {0} aa	
) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.fh_nums;
", tablename));
            sb.Execute(new { });
        }

        /// <summary>
        /// Same as FixedQuotaNumsAsFHNUMS but copies sjkf_nums.
        /// </summary>
        public void FixedQuotaNumsAsSJKFNUMS(DbFactory db, string tablename)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            sb.AppendLine(string.Format(@"MERGE INTO u_quotasub AS a
USING
(
	select aa.id,aa.sjkf_nums from {0} aa	
) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.sjkf_nums;
", tablename));
            sb.Execute(new { });
        }

        /// <summary>
        /// Cleans quota bill id. First it deletes detail lines with null or zero quantity, then
        /// style rows of the bill that no longer have any detail line. The order matters, because
        /// the second delete looks at what the first left.
        /// </summary>
        public void DeleteQuotaSubByNumsInZero(DbFactory db, string id)
        {
            db.Execute(@"
--删除数量为0的明细
DELETE a FROM u_quotasub a WHERE a.code = @id AND isnull(a.nums,0)=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_quotastyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_quotasub t1 WHERE t1.code=@id and t1.style_code=a.id)
AND a.code = @id", new { id = id });
        }

        /// <summary>
        /// Replaces all detail rows of bill id with an automatic allocation. For each item type,
        /// active depot and SKU of the bill's depots and styles, shortfall is demand minus already
        /// distributed; rows with zero shortfall are dropped. Per SKU, allocatable stock is the
        /// smaller of first-level p_num at setdepot_id and region kf_num, less draft quota
        /// quantities when calc_sjkf is 1. Each SKU's stock is then handed out depot by depot in
        /// rank order until shortfalls or stock run out.
        /// </summary>
        public void AutoFHSave(DbBase db, string calc_sjkf, string id, string setdepot_id, string regiondpt_id)
        {
            // #temp_xuhao numbers each item type and depot pair once. It orders by
            // view_fhorder.showorder of the item type, then depots with a store level before those
            // without, then the first two characters of st_level, then depotid. The nums total in
            // #temp_xq_sum is still 0 here, so REMAIN_STOCK_NUMS equals sjkf_nums. Only SKUs with
            // positive stock and positive total shortfall enter the loop. Example: stock 7, rank 1
            // short 5, rank 2 short 4: rank 1 gets 5, rank 2 gets 2, and the loop stops at 0.
            string pSql = string.Format(@"

--需求
IF OBJECT_ID(N'tempdb.dbo.#temp_xq') IS NOT NULL DROP TABLE #temp_xq;
select aa.itemtype,aa.depot_id,aa.clothing_id,sum(aa.nums) as xq_nums,cast(0 as int) as yf_nums,cast(0 as int) as qf_nums,cast(0 as int) as nums
,0 as xuhao
into #temp_xq
from view_vfh_nums_second_item_xq aa 
inner join c_hr_second_fhdpt bb on aa.depot_id=bb.depot_id
inner join c_hr_second_fhstyle cc on aa.style_id=cc.style_id
left join b_depot dd (nolock) on aa.depot_id=dd.id
where 1=1 and dd.states=1
and bb.code=@code and cc.code=@code
GROUP BY aa.itemtype,aa.depot_id,aa.clothing_id

--已分
IF OBJECT_ID(N'tempdb.dbo.#temp_yf') IS NOT NULL DROP TABLE #temp_yf;
select aa.itemtype,aa.depot_id,aa.clothing_id,sum(aa.nums) as yf_nums 
into #temp_yf
from {0} aa 
inner join c_hr_second_fhdpt bb on aa.depot_id=bb.depot_id
inner join c_hr_second_fhstyle cc on aa.style_id=cc.style_id
where 1=1
and bb.code=@code and cc.code=@code
GROUP BY aa.itemtype,aa.depot_id,aa.clothing_id

--更新欠分
update aa set aa.yf_nums=bb.yf_nums,aa.qf_nums=ISNULL(aa.xq_nums,0)-ISNULL(bb.yf_nums,0) from #temp_xq aa left join #temp_yf bb on aa.itemtype=bb.itemtype and aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id

--删除欠分为0的
delete from #temp_xq where isnull(qf_nums,0)=0;

--SKU
IF OBJECT_ID(N'tempdb.dbo.#temp_sku') IS NOT NULL DROP TABLE #temp_sku;
select clothing_id into #temp_sku from #temp_xq group by clothing_id;

--计算实际可分
IF OBJECT_ID(N'tempdb.dbo.#temp_stock') IS NOT NULL DROP TABLE #temp_stock;
select aa.clothing_id,cast(0 as int) as kp_nums,kf_num as kf_nums,cast(0 as int) as sjkf_nums into #temp_stock
from #temp_sku aa left join c_hr_b_stock bb (nolock) on (bb.depot_id=@regiondpt_id and aa.clothing_id=bb.clothing_id)

update aa set aa.kp_nums=bb.p_num from #temp_stock aa left join view_b_stock bb on (bb.depot_id=@setdepot_id and aa.clothing_id=bb.clothing_id)
update aa set aa.sjkf_nums=case when isnull(aa.kp_nums,0)>isnull(aa.kf_nums,0) then isnull(aa.kf_nums,0) else aa.kp_nums end from #temp_stock aa

--计算未登账的配货数
if @calc_sjkf='1'
begin
    --由虚拟分货产生的草稿的配货单占用二级可分
    if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
    select b.clothing_id,sum(b.nums) as zy_num into #temp_zy
    from u_quota a (nolock) 
    inner join u_quotasub b(nolock) on a.id=b.code
    where isnull(a.sure,0)<1
    and a.vfh_id>0
    and a.vregion_id=@regiondpt_id
    and exists(select 1 from #temp_stock aa where aa.clothing_id=b.clothing_id)
    group by b.clothing_id

    --更新
    update a set a.sjkf_nums=isnull(a.sjkf_nums,0)-isnull(b.zy_num,0)
    from #temp_stock a left join #temp_zy b on(a.clothing_id=b.clothing_id)
end


--更新店铺序号 分货类型+店铺等级
if object_id('tempdb..#temp_xuhao')<>0 drop table #temp_xuhao;
select a.itemtype,a.depot_id,
row_number() over(order by c.showorder asc,case when isnull(b.st_level,'')='' then 1 else 0 end asc,SUBSTRING(b.st_level,1,2) asc,b.depotid asc) as xuhao
into #temp_xuhao
from #temp_xq a inner join b_depot b on a.depot_id=b.id
inner join view_fhorder c on a.itemtype=c.itemtype
GROUP BY a.itemtype,a.depot_id,c.showorder,b.st_level,b.depotid

--按欠分比例分配
--update a
--set a.nums=CASE WHEN FLOOR(v.sjkf_nums*1.00/b.sum_nums*a.qf_nums)>isnull(a.qf_nums,0) then isnull(a.qf_nums,0)
--else FLOOR(v.sjkf_nums*1.00/b.sum_nums*a.qf_nums) end
--from #temp_xq a
--left join
--(
--    select 
--    bb.clothing_id,
--    case when sum(bb.qf_nums)=0 then NULL else sum(bb.qf_nums) end as sum_nums
--    from #temp_xq bb
--    group by bb.clothing_id
--) b on a.clothing_id=b.clothing_id
--left join #temp_stock v on (v.clothing_id=a.clothing_id)

if object_id('tempdb..#temp_xq_sum')<>0 drop table #temp_xq_sum;
SELECT CLOTHING_ID,sum(qf_nums) AS QF_NUMS,sum(nums) AS YF_NUMS 
INTO #temp_xq_sum
FROM #temp_xq
GROUP BY CLOTHING_ID

--SKU的欠分>本次按比例分的数量 且库存数量>本次按比例分的数量
if object_id('tempdb..#temp_stock_remain')<>0 drop table #temp_stock_remain;
SELECT A.CLOTHING_ID,ISNULL(A.sjkf_nums,0)-ISNULL(B.YF_NUMS,0) AS REMAIN_STOCK_NUMS
INTO #temp_stock_remain
FROM #temp_stock A LEFT JOIN #temp_xq_sum B ON A.CLOTHING_ID=B.CLOTHING_ID
WHERE ISNULL(A.sjkf_nums,0)>ISNULL(B.YF_NUMS,0) 
AND ISNULL(B.QF_NUMS,0)>ISNULL(B.YF_NUMS,0)

--循环SKU 按序号分配未分完的剩余数量
DECLARE @tmp_clothing_id BIGINT;
DECLARE @tmp_sjkfnums INT;
WHILE EXISTS(SELECT clothing_id FROM #temp_stock_remain)
BEGIN
	SET ROWCOUNT 1
	SELECT @tmp_clothing_id=clothing_id,@tmp_sjkfnums=REMAIN_STOCK_NUMS FROM #temp_stock_remain ORDER BY clothing_id asc;
	SET ROWCOUNT 0

	update a set a.xuhao=-1 from #temp_xq a;

	update a set a.xuhao=b.xuhao
	from #temp_xq a inner join #temp_xuhao b on (a.depot_id=b.depot_id and a.itemtype=b.itemtype)
	where a.clothing_id=@tmp_clothing_id and isnull(a.qf_nums,0)>isnull(a.nums,0)

	DECLARE @MAX_XUHAO INT=0;
	DECLARE @xuhao int=1;
	DECLARE @OK_BF_NUMS INT=0;--可以补分的数量
	SET @OK_BF_NUMS=@tmp_sjkfnums;

	SELECT @xuhao=MIN(xuhao),@MAX_XUHAO=max(xuhao) from #temp_xq WHERE XUHAO>0;

	WHILE(@xuhao>0 AND @xuhao<=@MAX_XUHAO and @OK_BF_NUMS>0)
	BEGIN
		--补分数量
		DECLARE @BF_NUMS INT;
		SELECT @BF_NUMS=CASE WHEN isnull(qf_nums,0)-isnull(nums,0)<=@OK_BF_NUMS THEN isnull(qf_nums,0)-isnull(nums,0) ELSE @OK_BF_NUMS END
		FROM #temp_xq 
		WHERE xuhao=@xuhao;

		UPDATE A SET A.nums=isnull(a.nums,0)+@BF_NUMS 
		FROM #temp_xq a
		WHERE a.xuhao=@xuhao;

		SET @OK_BF_NUMS=@OK_BF_NUMS-@BF_NUMS;
		SELECT @xuhao=ISNULL(MIN(XUHAO),-1)
		FROM #temp_xq A
		WHERE A.XUHAO>@xuhao
	END
		
	DELETE FROM #temp_stock_remain WHERE clothing_id=@tmp_clothing_id;
END

DELETE FROM c_hr_second_fhsub WHERE CODE=@CODE;

--插入更新数据
insert into c_hr_second_fhsub(id,code,style_code,depot_id,style_id,clothing_id,nums,itemtype)
select dbo.func_newid(),@code,cc.id,aa.depot_id,bb.style_id,aa.clothing_id,aa.nums,aa.itemtype
from 
#temp_xq aa 
left join b_clothing bb on aa.clothing_id=bb.id
left join c_hr_second_fhstyle cc on (cc.code=@code and bb.style_id=cc.style_id)
WHERE aa.nums>0 and aa.depot_id IS NOT null
and cc.code=@code

", view_second_yf);
            // The batch ends by deleting every existing detail row of the bill and inserting the
            // rows with a positive allocation, taking style_code from the bill's style row. Any
            // earlier detail rows of this bill are therefore replaced. Only the exact text 1 in
            // calc_sjkf turns on the draft deduction.
            db.Execute(pSql, new { code = id, setdepot_id = setdepot_id, regiondpt_id = regiondpt_id, calc_sjkf = calc_sjkf });
        }

        #endregion

        #region 获取可分数
        /// <summary>
        /// For each SKU of the bill's styles with positive kf_num at depot_id, returns that stock
        /// minus this bill's total for the SKU across all depots. The result goes negative when the
        /// bill already exceeds stock.
        /// </summary>
        public DbArray GetKF(DbFactory db,string id,string depot_id)
        {
            string pSql = @"
select 
v.depot_id,
a.id as clothing_id,
isnull(v.kf_num,0)-isnull(b.nums,0) as kf_num
from b_clothing a 
left join c_hr_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
left join (
    select 
    aa.clothing_id,
    sum(aa.nums) as nums
    from c_hr_second_fhsub aa
    where aa.code=@code
    group by aa.clothing_id
) b on a.id=b.clothing_id
WHERE EXISTS (SELECT 1 FROM dbo.c_hr_second_fhstyle aa WHERE aa.code=@code AND aa.style_id=a.style_id )
and ISNULL(v.kf_num,0)>0
";
            return db.Query(pSql, new {
                code = id,
                depot_id = depot_id
            });
        }
        #endregion

        #region 获取二级分货明细
        /// <summary>
        /// Builds #tmp with two kinds of row per depot and SKU. 分货 is this bill's quantity; 欠分 is
        /// demand from view_vfh_nums_second_xq minus distributed from the chosen view, over every
        /// combination of the bill's depots and the SKUs of its styles. The pivot then yields one
        /// column per kind and keeps only pairs with positive shortfall, ordered by store level.
        /// </summary>
        public DbArray GetFHDetail(DbBase db, string id)
        {
            // The pivot concatenates one SUM(CASE) expression per distinct typename into @sql,
            // naming each column with QUOTENAME. With both kinds present it reads sum(case when
            // ...='分货' then nums else 0 end) as [分货], then the same for [欠分]. The outer WHERE
            // names the [欠分] column, which exists only when #tmp holds at least one 欠分 row.
            string pSql = string.Format(@"

--DECLARE @code VARCHAR(50)=5436362882460697264
--DECLARE @depot_id VARCHAR(50)=5434594156817741739


IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [sizename] VARCHAR(50),
 [typename] VARCHAR(50),
 [nums] int,
)

--本单分货数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.depot_id,
b.depotid,
b.s_name as depotname,
c.id as clothing_id,
c.size_id,
d.sizeid,
d.sizename,
'分货',
a.nums
from c_hr_second_fhsub a 
left join b_depot b on a.depot_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_size d on c.size_id=d.id
where a.code=@code

--欠分数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
f.id AS depot_id,
f.depotid,
f.s_name as depotname,
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'欠分',
ISNULL(c.x_nums,0)-ISNULL(d.nums,0) as nums
from 
b_depot f
left JOIN b_clothing a ON (1=1)
left join b_size b on a.size_id=b.id
left join (
    --需求数
    select
    aa.depot_id,
    aa.clothing_id,
    isnull(sum(aa.nums),0) as x_nums
    from 
    dbo.view_vfh_nums_second_xq aa
    where 1=1 
    AND EXISTS (SELECT 1 FROM dbo.c_hr_second_fhstyle m WHERE m.code=@code AND aa.style_id=m.style_id )
    AND EXISTS (SELECT 1 FROM dbo.c_hr_second_fhdpt m WHERE m.code=@code AND aa.depot_id=m.depot_id )
    group by aa.depot_id,aa.clothing_id
) c on (c.clothing_id = a.id and c.depot_id=f.id)
left join (
    --已分
    select aa.depot_id,aa.clothing_id,sum(aa.nums) as nums 
    from {0} aa
    where 1=1
    AND EXISTS(SELECT 1 FROM c_hr_second_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    AND EXISTS(SELECT 1 FROM c_hr_second_fhdpt m WHERE m.code=@code AND aa.depot_id=m.depot_id )
    GROUP BY aa.depot_id,aa.clothing_id
) d on (d.clothing_id = a.id and d.depot_id=f.id)
WHERE 1=1 
AND EXISTS(SELECT 1 FROM dbo.c_hr_second_fhstyle aa WHERE aa.code=@code AND aa.style_id=a.style_id )
AND EXISTS(SELECT 1 FROM dbo.c_hr_second_fhdpt aa WHERE aa.code=@code and aa.depot_id=f.id )

--SELECT * FROM #tmp

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[typename]='''+LTRIM(#tmp.[typename])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[typename]) 
FROM #tmp GROUP BY #tmp.[typename]
SELECT @sql='select * from(select [depot_id],[clothing_id],b.st_level,'+@sql+' from #tmp LEFT JOIN b_depot b ON #tmp.depot_id=b.id group by #tmp.[depot_id],#tmp.[clothing_id],b.st_level) a where a.欠分>0  order by a.st_level  '
--PRINT @sql
EXEC(@sql)

", view_second_yf);
            return db.Query(pSql, new { code = id });
        }
        #endregion

        #region 查询店铺明细
        /// <summary>
        /// Returns up to six rows for one style and color at one depot, with sizes as columns in
        /// b_size.showorder order plus a 小计 total. Rows: 01 demand at depot_id, 02 distributed
        /// there, 03 = 01 minus 02, 04 this bill's quantity over all its depots, 05 region kf_num
        /// at regiondpt_id, 06 = 05 minus 04.
        /// </summary>
        public DbArray GetStyleSizeDetail(DbBase db, string id, string style_id, string regiondpt_id, string color_id, string depot_id)
        {
            // Row 02 filters on b.depot_id in WHERE, so sizes without distributed rows get no 02
            // row and 03 treats them as 0. Rows 03 and 06 are computed from #tmp itself and must
            // be inserted after the rows they read. Example: for one size, demand 6 and
            // distributed 2 give 03 = 4; region stock 10 and this bill 7 give 06 = 3.
            string pSql = string.Format(@"


IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [itemcode] VARCHAR(50),
 [itemname] VARCHAR(50),
 [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的需求明细
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select
'01',
'需求明细' as itemname,
MAX(e.id),
e.sizeid,
SUM(k.nums) AS nums,
1
from b_clothing d 
LEFT JOIN 
(
    --需求数
    select
    aa.clothing_id,
    isnull(sum(aa.nums),0) as nums
    from 
    dbo.view_vfh_nums_second_xq aa
    where 1=1 
    and aa.style_id=@style_id
    AND aa.depot_id=@depot_id
    group by aa.clothing_id
) k ON d.id=k.clothing_id
left join b_size e on d.size_id=e.id
where d.style_id=@style_id and d.color_id=@color_id
GROUP BY e.sizeid
ORDER BY MAX(e.showorder)

--尺码的已分明细
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select
'02',
'已分明细' as itemname,
c.size_id,
c.sizeid,
sum(b.nums),
2
from 
b_clothing c 
left join {0} b on b.clothing_id=c.id
where 1=1
and b.depot_id=@depot_id
and c.style_id=@style_id and c.color_id=@color_id
group by c.style_id,c.size_id,c.sizeid

--尺码的欠分明细
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'03',
'欠分明细' as itemname,
a.size_id,
a.sizeid,
isnull(a.nums,0)-isnull(b.nums,0),
3
from #tmp a LEFT JOIN #tmp b ON (a.sizeid=b.sizeid and b.itemname='已分明细')
where a.itemname='需求明细' 

--尺码的本次分货
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'04',
'本次分货' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN c_hr_second_fhsub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的二级可分库存
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'05',
'可分库存' as itemname,
MAX(b.id),
b.sizeid,
SUM(v.kf_num) as nums,
5
from b_clothing a 
left join b_size b on a.size_id=b.id
left join c_hr_b_stock v on (a.id=v.clothing_id and v.depot_id=@regiondpt_id)
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的剩余可分
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'06',
'剩余可分' as itemname,
aa.size_id,
aa.sizeid,
isnull(aa.nums,0)-isnull(bb.nums,0),
6
from #tmp aa 
left join #tmp bb on (aa.size_id=bb.size_id and bb.itemcode='04')
where aa.itemcode='05'

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)
SELECT @sql='select [itemcode] as [类型编号], [itemname] as [类型名称],'+@sql+',sum([nums]) as [小计] from #tmp group by itemcode,itemname order by max(showorder)'
--PRINT @sql
EXEC(@sql)
", view_second_yf);
            return db.Query(pSql, new { code = id,regiondpt_id=regiondpt_id,style_id=style_id,color_id=color_id,depot_id = depot_id });
        }
        #endregion

        #region 获取本次分货数量
        /// <summary>
        /// Total quantity of style_id in bill code across all depots and SKUs; ISNULL makes it 0
        /// when the bill has none.
        /// </summary>
        public DbObject GetBCNUMS(DbFactory db,string code,string style_id)
        {
            string pSql = @"
--本次
select isnull(sum(aa.nums),0) as nums
from c_hr_second_fhsub aa 
where aa.code=@code and aa.style_id=@style_id
";
            return db.Single(pSql, new { code = code, style_id = style_id });
        }
        #endregion

        #region 查询单据列表
        /// <summary>
        /// 查询单据列表
        /// </summary>
        public DbArray QueryQuotaBillList(DbBase db, string id)
        {
            // Quota bills created from this distribution bill (vfh_id = id), newest first. ye is
            // the merchant account's yfsums minus yssums, with each missing side taken as 0.
            string pSql = @"
select 
a.id,
a.states,
a.code,
b.depotid,
b.s_name as depotname,
a.znums,
a.xpsums,
a.spsums,
c.s_name as merchantname,
isnull(d.yfsums,0)-isnull(d.yssums,0) as ye,
a.selltype,
a.comment
from u_quota a
left join b_depot b on a.depot_id=b.id
left join b_merchant c on a.merchant_id=c.id
left join s_merchant_account d on c.id=d.merchant_id
where a.vfh_id=@id
order by a.cr_date desc,a.code desc 
";
            return db.Query(pSql, new { id = id });
        }
        #endregion

        #region 订单窗口查询
        /// <summary>
        /// Lists confirmed demand orders (sure above 0) of depot_id for one style and color, one
        /// row per order with sizes pivoted into columns and a 小计 total. d_type values 0 to 4 get
        /// fixed labels; any other value gets 未知类型.
        /// </summary>
        public DbArray getIndentBills(DbBase db,string style_id,string depot_id,string color_id)
        {
            // Sizes become columns in b_size.showorder order, and the final SELECT renames the
            // header columns to Chinese captions. Rows come out newest confirmation date first;
            // the date is kept as yyyy-mm-dd text, so text order matches date order.
            string pSql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [itemname] VARCHAR(50),
 [typename] VARCHAR(50),
 [code] VARCHAR(50),
 [setdepotid] VARCHAR(50),
 [setdepotname] VARCHAR(50),
 [sure_date] VARCHAR(50),
 [styleid] VARCHAR(50),
 [colorid] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [size_id] VARCHAR(50),
 [nums] INT
)

INSERT INTO #tmp
        ( itemname ,
          typename ,
          code ,
          setdepotid ,
          setdepotname ,
          sure_date ,
          styleid ,
          colorid ,
          sizeid,
          size_id,
          nums
        )
        
        --需求数
        SELECT
        '需求单' AS 'itemname',
        CASE indent.d_type WHEN 0 THEN '订货' 
        WHEN 1 THEN '补货' 
        WHEN 2 THEN '铺货' 
        WHEN 3 THEN '代销'
        WHEN 4 THEN '买断' ELSE  '未知类型' END AS 'typename',
        indent.code,
        MAX(b.depotid) AS setdepotid,
        MAX(b.s_name) AS setdepotname,
        MAX(CONVERT(varchar(100), indent.sure_date, 23)) AS sure_date,
        MAX(d.styleid) AS styleid,
        MAX(e.colorid) AS colorid,
        MAX(f.sizeid) AS sizeid,
        MAX(f.id) AS size_id,
        isnull(sum(indentsub.nums),0) as x_nums
        from 
        u_indent indent
        left join u_indentsub indentsub on indent.id=indentsub.code
        left join b_clothing sub1 on sub1.id=indentsub.clothing_id
        LEFT JOIN b_depot b ON indent.setdepot_id=b.id
        LEFT JOIN b_style d on sub1.style_id=d.id
        LEFT JOIN b_color e ON sub1.color_id=e.id
        LEFT JOIN b_size f ON sub1.size_id=f.id
        where isnull(indent.sure,0)>0 
        and indent.depot_id=@depot_id
        and sub1.style_id=@style_id and sub1.color_id=@color_id
        GROUP BY indent.code,indent.d_type,indent.depot_id,sub1.style_id,sub1.color_id,sub1.size_id,f.showorder

--SELECT * FROM #tmp
declare @sql varchar(max)

select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)

--select @sql=@sql+','+CHAR(13)+'sum(case when [Specific]=0 then [qty] else 0 end) as '+QUOTENAME('其它') 
SELECT @sql='select [itemname] as [单据类型],[typename] as [需求类型],[code] as [单据编号],[setdepotid] as [发货地编号],[setdepotname] as [发货地名称],[sure_date] as [登账日期],[styleid] as [款式编号],[colorid] as [色号],'+@sql+',sum([nums]) as [小计] from #tmp group by itemname,[typename],[code],[setdepotid],[setdepotname],[sure_date],[styleid],[colorid] ORDER BY SURE_DATE DESC'
--PRINT @sql
EXEC(@sql)
";
            return db.Query(pSql,new {
                depot_id=depot_id,
                style_id=style_id,
                color_id=color_id,
            });
        }
        #endregion

        #region 验收查询剩余可分数
        /// <summary>
        /// 验收查询剩余可分数
        /// </summary>
        public DbObject GetSYKF(DbBase db,string code,string setdepot_id,string depot_id,string regiondpt_id,string clothing_id)
        {
            // For one depot and SKU, returns the stock still open to it: the smaller of
            // first-level p_num at setdepot_id and region kf_num, minus this bill's quantity at
            // all other depots. Demand and shortfall at the depot come back too. Example: p_num
            // 10, kf_num 6 and 4 at other depots give sykf_nums 2.
            string pSql = string.Format(@"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    depot_id bigint,
    clothing_id BIGINT,
    bc_nums int,
    xq_nums int,
    yf_nums int,
    qf_nums int,--欠分
    sykf_nums int,--剩余可分
)

INSERT INTO #tmp1(depot_id,clothing_id,sykf_nums)
SELECT @depot_id,@clothing_id,0

--需求
IF OBJECT_ID('tempdb..#tmp_xq')<>0 DROP TABLE #tmp_xq;
select aa.depot_id,aa.clothing_id,sum(bb.nums) xq_nums,cast(0 as int) as yf_nums, cast(0 as int) as qf_nums
into #tmp_xq
from #tmp1 aa left join view_vfh_nums_second_xq bb on (aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id)
where aa.depot_id=@depot_id
group by aa.depot_id,aa.clothing_id

--已分
UPDATE a
SET a.yf_nums=b.yf_nums
FROM #tmp_xq a LEFT JOIN 
(
    select aa.depot_id,aa.clothing_id,sum(bb.nums) yf_nums
    from #tmp1 aa left join {0} bb on (aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id)
    where aa.depot_id=@depot_id
    group by aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新欠分
update a set a.qf_nums=isnull(a.xq_nums,0)-isnull(a.yf_nums,0) from #tmp_xq a;

--更新 需求 欠分
update a set a.xq_nums=b.xq_nums,a.qf_nums=b.qf_nums
from #tmp1 a LEFT JOIN #tmp_xq b on (a.clothing_id=b.clothing_id)

--一级可配
IF OBJECT_ID('tempdb..#tmp_stock')<>0 DROP TABLE #tmp_stock;
select aa.clothing_id,bb.p_num as kp_nums,cast(0 as int) as kf_nums, cast(0 as int) as sykf_nums
into #tmp_stock
from #tmp1 aa left join view_b_stock bb on (bb.depot_id=@setdepot_id and aa.clothing_id=bb.clothing_id)
where aa.clothing_id=@clothing_id

--二级可分
UPDATE a
SET a.kf_nums=b.kf_num
FROM #tmp_stock a left join c_hr_b_stock b on (b.depot_id=@regiondpt_id and a.clothing_id=b.clothing_id)
where a.clothing_id=@clothing_id

--更新本次分货
UPDATE a
SET a.bc_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.clothing_id,sum(aa.nums) as nums
    FROM c_hr_second_fhsub aa
    WHERE aa.code=@code and aa.depot_id<>@depot_id
    GROUP BY aa.clothing_id
)b on (a.clothing_id=b.clothing_id)

--更新 剩余可分
update a set a.sykf_nums=case when isnull(a.kp_nums,0)>isnull(a.kf_nums,0) then isnull(a.kf_nums,0) else isnull(a.kp_nums,0) end from #tmp_stock a;
update a set a.sykf_nums=isnull(b.sykf_nums,0)-isnull(a.bc_nums,0) from #tmp1 a LEFT JOIN #tmp_stock b on (a.clothing_id=b.clothing_id)

select * from #tmp1;
", view_second_yf);
            // #tmp1 is seeded with exactly one row from depot_id and clothing_id, so the final
            // select returns that single row.
            return db.QueryItem(pSql, new { code = code, setdepot_id = setdepot_id, depot_id = depot_id, regiondpt_id = regiondpt_id, clothing_id = clothing_id });
        }
        #endregion

        #region 查询款色尺码欠分明细
        /// <summary>
        /// Builds the per-size grid for one style and color of bill id, one row per item type and
        /// depot. Size columns cover demand, shortfall, total and remaining undistributed, this
        /// bill, stock available and remaining, and optionally recent sales and depot stock. Item
        /// types are those in itemtypes plus those already used in the bill for this color. Depots
        /// are the bill's depots with positive color demand for the item type.
        /// </summary>
        public DbArray QueryQuotaStylec2(DbFactory db,string calc_sjkf,string itemtypes,string setdepot_id,string regiondpt_id,string id,string style_id,string color_id
            ,string retail,string stock,string qf,int retaildays=7)
        {
            // Rows are dropped where a depot's color has no demand for the item type. When qf is
            // 1, rows also go where the color's total shortfall is not positive and where
            // zwf_nums, summed over all item types, is not positive. syzwf_nums is zwf_nums minus
            // this bill's quantity at the depot. kf_nums and sykf_nums both start as the smaller
            // of p_num and region kf_num, less drafts when calc_sjkf is 1. sykf_nums then loses
            // this bill's total over all depots.
            string pSql = string.Format(@"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    itemtype varchar(100),
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    xq_nums int,--需求
    qf_nums int,--欠分
    zwf_nums int,--店SKU的 总未分
    syzwf_nums int,--店SKU的 剩余总未分
    bc_nums INT,--本次调入
    kf_nums int,--可分
    sykf_nums int,--剩余可分
    retail_nums INT,--销售数量
    ypwf_nums int,--已配未发
    k_num INT,--库存(包含在途)
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    itemtype varchar(100),
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    nums INT,
)
--类型
IF OBJECT_ID('tempdb..#tmp_itemtype')<>0 DROP TABLE #tmp_itemtype;
SELECT a.itemtype into #tmp_itemtype from(
select str2table as itemtype from [dbo].[func_str2table](@itemtypes) where str2table<>''
union
select itemtype from c_hr_second_fhsub aa left join b_clothing bb(nolock) on aa.clothing_id=bb.id 
where aa.code=@code and bb.style_id=@style_id and bb.color_id=@color_id group by aa.itemtype
) a

--需求预先处理
IF OBJECT_ID('tempdb..#tmp_colorxq')<>0 DROP TABLE #tmp_colorxq;
select aa.itemtype,aa.depot_id,aa.color_id,sum(aa.nums) xq_nums
into #tmp_colorxq
from view_vfh_nums_second_item_xq aa 
left join c_hr_second_fhdpt dpt on(aa.depot_id=dpt.depot_id)
left join #tmp_itemtype bb on(aa.itemtype=bb.itemtype)
where dpt.code=@code
and aa.style_id=@style_id and aa.color_id=@color_id
group by aa.itemtype,aa.depot_id,aa.color_id
having sum(aa.nums)>0

--插入基础数据 分货类型+店铺+SKU
INSERT INTO #tmp1(itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT d.itemtype,a.depot_id,c.id,c.style_id,c.color_id,c.size_id,c.sizeid
FROM c_hr_second_fhdpt a 
LEFT JOIN c_hr_second_fhstyle b ON(a.code=b.code)
LEFT JOIN b_clothing c on (b.style_id=c.style_id)
inner join #tmp_itemtype d on 1=1
WHERE 1=1
AND a.code=@code
AND b.style_id=@style_id
AND c.color_id=@color_id
AND EXISTS(SELECT 1 FROM #tmp_colorxq aa where aa.itemtype=d.itemtype and aa.depot_id=a.depot_id)
AND c.id IS NOT NULL

--更新库存数量
if @stock='1'
begin
UPDATE a
SET a.k_num=ISNULL(b.k_num,0)+ISNULL(b.zt_num,0)
FROM #tmp1 a LEFT JOIN VIEW_B_STOCK b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)
end

--需求
IF OBJECT_ID('tempdb..#tmp_xq')<>0 DROP TABLE #tmp_xq;
select aa.itemtype,aa.depot_id,aa.clothing_id,sum(bb.nums) xq_nums,cast(0 as int) as yf_nums, cast(0 as int) as qf_nums
into #tmp_xq
from #tmp1 aa left join view_vfh_nums_second_item_xq bb on (aa.itemtype=bb.itemtype and aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id)
group by aa.itemtype,aa.depot_id,aa.clothing_id

--更新需求
update a set a.xq_nums=b.xq_nums
from #tmp1 a LEFT JOIN #tmp_xq b on (a.itemtype=b.itemtype and a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--删除没有需求的记录
delete a from #tmp1 a
where not exists( 
    select 1
    from #tmp1 aa 
    where aa.itemtype=a.itemtype and aa.depot_id=a.depot_id and aa.style_id=a.style_id and aa.color_id=a.color_id
    group by aa.depot_id,aa.style_id,aa.color_id
    having sum(aa.xq_nums)>0
)

delete a from #tmp_xq a
where not exists( 
    select 1
    from #tmp1 aa 
    where aa.itemtype=a.itemtype and aa.depot_id=a.depot_id and aa.clothing_id=a.clothing_id
)

--已分
UPDATE a
SET a.yf_nums=b.yf_nums
FROM #tmp_xq a LEFT JOIN 
(
    select aa.itemtype,aa.depot_id,aa.clothing_id,sum(bb.nums) yf_nums
    from #tmp1 aa left join {0} bb on (aa.itemtype=bb.itemtype and aa.depot_id=bb.depot_id and aa.clothing_id=bb.clothing_id)
    group by aa.itemtype,aa.depot_id,aa.clothing_id
)b on (a.itemtype=b.itemtype and a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新欠分
update a set a.qf_nums=isnull(a.xq_nums,0)-isnull(a.yf_nums,0) from #tmp_xq a;

--更新欠分
update a set a.qf_nums=b.qf_nums
from #tmp1 a LEFT JOIN #tmp_xq b on (a.itemtype=b.itemtype and a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--删除欠分<=0的
if @qf='1'
begin
--delete from #tmp1 where isnull(qf_nums,0)<=0;

delete a from #tmp1 a
where not exists( 
    select 1
    from #tmp1 aa 
    where aa.itemtype=a.itemtype and aa.depot_id=a.depot_id and aa.style_id=a.style_id and aa.color_id=a.color_id
    group by aa.depot_id,aa.style_id,aa.color_id
    having sum(aa.qf_nums)>0
)

end

--更新总未分
update a set a.zwf_nums=isnull(b.zwf_nums,0) 
from #tmp1 a left join
(
    select aa.depot_id,aa.clothing_id,sum(aa.zwf_nums) as zwf_nums
    from [view_vfh_nums_second_item_zwf] aa
    group by aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新 剩余总未分
update a set a.syzwf_nums=isnull(a.zwf_nums,0)-isnull(b.nums,0)
from #tmp1 a LEFT JOIN (
    SELECT aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
    FROM c_hr_second_fhsub aa
    WHERE aa.code=@code
    GROUP BY aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

if @qf='1'
begin
--删除总未分的明细 <=0的数据
delete from #tmp1 where isnull(zwf_nums,0)<=0;
end

--一级可配
IF OBJECT_ID('tempdb..#tmp_stock')<>0 DROP TABLE #tmp_stock;
select aa.clothing_id,bb.p_num as kp_nums,cast(0 as int) as kf_nums, cast(0 as int) as sykf_nums
into #tmp_stock
from #tmp1 aa left join view_b_stock bb on (bb.depot_id=@setdepot_id and aa.clothing_id=bb.clothing_id)

--二级可分
UPDATE a
SET a.kf_nums=b.kf_num
FROM #tmp_stock a left join c_hr_b_stock b on (b.depot_id=@regiondpt_id and a.clothing_id=b.clothing_id)

--计算未登账的配货数
if @calc_sjkf='1'
begin
    --由虚拟分货产生的草稿的配货单占用二级可分
    if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
    select b.clothing_id,sum(b.nums) as zy_num into #temp_zy
    from u_quota a (nolock) 
    inner join u_quotasub b(nolock) on a.id=b.code
    where isnull(a.sure,0)<1
    and a.vfh_id>0
    and a.vregion_id=@regiondpt_id
    and exists(select 1 from #tmp_stock aa where aa.clothing_id=b.clothing_id)
    group by b.clothing_id

    --更新二级可分 = 二级可分 - 占用数
    update a set a.kf_nums=isnull(a.kf_nums,0)-isnull(b.zy_num,0)
    from #tmp_stock a left join #temp_zy b on(a.clothing_id=b.clothing_id)
end


--更新本次
UPDATE a
SET a.bc_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.itemtype,aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
    FROM c_hr_second_fhsub aa
    WHERE aa.code=@code
    GROUP BY aa.itemtype,aa.depot_id,aa.clothing_id
)b on (a.itemtype=b.itemtype and a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)


--更新 剩余可分
update a set a.sykf_nums=case when isnull(a.kp_nums,0)>isnull(a.kf_nums,0) then isnull(a.kf_nums,0) else isnull(a.kp_nums,0) end from #tmp_stock a;
update a set a.sykf_nums=isnull(b.sykf_nums,0),a.kf_nums=isnull(b.sykf_nums,0) 
from #tmp1 a inner JOIN #tmp_stock b on a.clothing_id=b.clothing_id

update a set a.sykf_nums=isnull(a.sykf_nums,0)-isnull(b.nums,0)
from #tmp1 a LEFT JOIN (
    SELECT aa.clothing_id,sum(aa.nums) as nums
    FROM c_hr_second_fhsub aa
    WHERE aa.code=@code
    GROUP BY aa.clothing_id
)b on (a.clothing_id=b.clothing_id)


--更新销售数量
if @retail='1'
begin
UPDATE a
SET a.retail_nums=b.nums
FROM #tmp1 a LEFT JOIN
(
    SELECT aa.depot_id,bb.clothing_id,SUM(bb.nums) as nums
    FROM U_RETAIL aa (NOLOCK) LEFT JOIN u_retailsub bb (NOLOCK) on aa.id=bb.code
    WHERE DateDiff(dd, aa.sure_date, getdate()) <= @retaildays
    GROUP BY aa.depot_id,bb.clothing_id
) b on a.depot_id=b.depot_id and a.clothing_id=b.clothing_id
end

--列转行
INSERT INTO #tmp(itemname,itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums)
SELECT * FROM
(
 SELECT itemname='xq_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=xq_nums FROM #tmp1
 UNION ALL
 SELECT itemname='qf_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=qf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='zwf_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=zwf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='syzwf_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=syzwf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='0_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=bc_nums FROM #tmp1
 UNION ALL
 SELECT itemname='kf_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=kf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='sykf_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=sykf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='1_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=retail_nums FROM #tmp1 where @retail='1'
 UNION ALL
 SELECT itemname='2_',itemtype,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=k_num FROM #tmp1 where @stock='1'
) t
", view_second_yf);

            // The pivot is appended as plain text so both parts run as one batch, and the
            // EXEC(@sql) scope still sees #tmp. Columns are the item prefix plus sizeid (for
            // example xq_S, qf_S) in size order, then one total per prefix named prefix plus
            // Z1nums. When #tmp is empty @sql is NULL, so the first total starts without a leading
            // comma. Prefixes 0_, 1_ and 2_ carry this bill, recent sales and depot stock; only
            // active depots are returned.
            pSql += @"
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END

select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''2_'' then [nums] else NULL end) as '+QUOTENAME('2_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''xq_'' then [nums] else NULL end) as '+QUOTENAME('xq_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''qf_'' then [nums] else NULL end) as '+QUOTENAME('qf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sykf_'' then [nums] else NULL end) as '+QUOTENAME('sykf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''kf_'' then [nums] else NULL end) as '+QUOTENAME('kf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''zwf_'' then [nums] else NULL end) as '+QUOTENAME('zwf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''syzwf_'' then [nums] else NULL end) as '+QUOTENAME('syzwf_Z1nums') 
--select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''4_'' then [nums] else NULL end) as '+QUOTENAME('4_Z1nums') 



SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.depotid,e.s_name as depotname,e.st_level,
CASE WHEN e.d_type IN(0,1,10,80,81,90,91) THEN ''仓'' ELSE ''店'' END AS depottype
FROM(
    select [itemtype],[depot_id],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [itemtype],[depot_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN b_depot e on a.depot_id=e.id
left join view_fhorder px on px.itemtype=a.itemtype
where e.states=1
ORDER BY e.depotid,c.styleid,d.colorid,px.showorder asc,a.itemtype;
'
EXEC(@sql)
";
            // retaildays bounds the sales window: sales confirmed at most that many days before
            // now count, 7 by default. retail, stock, qf and calc_sjkf each switch their part on
            // only with the text 1.
            return db.Query(pSql, new
            {
                itemtypes = itemtypes,
                setdepot_id = setdepot_id,
                regiondpt_id = regiondpt_id,
                code = id,
                style_id = style_id,
                color_id = color_id,
                retaildays = retaildays,
                calc_sjkf = calc_sjkf,
                retail = retail,
                stock = stock,
                qf = qf
            });
        }
        #endregion

        #region 查询明细表数据
        /// <summary>
        /// Per depot and SKU of bill id, collects this bill's quantity, shortfall, distributed and
        /// demand. It pivots them into one row per depot, style and color, with size columns
        /// prefixed 0_, 1_, 2_ and 3_ and totals named prefix plus Z1nums. Demand and distributed
        /// count only the bill's styles and depots.
        /// </summary>
        public DbArray QueryStylecMXB(DbFactory db,string id)
        {
            // Shortfall is demand minus distributed with missing values as 0, so a depot
            // distributed beyond its demand shows a negative shortfall. Example: demand 3 and
            // distributed 5 give -2.
            string pSql = string.Format(@"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    bc_nums INT,--本次分货
    qf_nums INT,--欠分明细
    yf_nums int,--已分明细
    xq_nums INT,--需求明细
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    depot_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    nums INT,
)

--插入基础数据 店铺+SKU
INSERT INTO #tmp1(depot_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT a.depot_id,c.id,c.style_id,c.color_id,c.size_id,c.sizeid
FROM c_hr_second_fhdpt a 
LEFT JOIN c_hr_second_fhstyle b ON(a.code=b.code)
LEFT JOIN b_clothing c on (b.style_id=c.style_id)
WHERE 1=1
AND a.code=@code
AND c.id IS NOT NULL

--更新本次分货
UPDATE a
SET a.bc_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
    FROM c_hr_second_fhsub aa
    WHERE aa.code=@code
    GROUP BY aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新需求明细
UPDATE a
SET a.xq_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    select aa.depot_id,aa.clothing_id,sum(aa.nums) nums
    from dbo.view_vfh_nums_second_xq aa
    where 1=1
    AND EXISTS(SELECT 1 FROM c_hr_second_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    AND EXISTS(select 1 from c_hr_second_fhdpt dpt where dpt.code=@code and dpt.depot_id=aa.depot_id)
    GROUP BY aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新已分明细
UPDATE a
SET a.yf_nums=b.nums
FROM #tmp1 a LEFT JOIN 
(
    select aa.depot_id,aa.clothing_id,sum(aa.nums) nums
    from {0} aa
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_second_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    AND EXISTS(select 1 from c_hr_second_fhdpt dpt where dpt.code=@code and dpt.depot_id=aa.depot_id)
    GROUP BY aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--更新欠分
UPDATE a
SET a.qf_nums=ISNULL(a.xq_nums,0)-ISNULL(a.yf_nums,0)
FROM #tmp1 a 

--列转行
INSERT INTO #tmp(itemname,depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums)
SELECT * FROM
(
 SELECT itemname='0_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=bc_nums FROM #tmp1
 UNION ALL
 SELECT itemname='1_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=qf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='2_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=yf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='3_',depot_id,clothing_id,style_id,color_id,size_id,sizeid,nums=xq_nums FROM #tmp1
) t
", view_second_yf);
            // Same pivot shape as QueryQuotaStylec2; the NULL branch covers an empty #tmp. Rows
            // are ordered by depot code, style code and color code.
            pSql += @"
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''0_'' then [nums] else NULL end) as '+QUOTENAME('0_Z1nums') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''1_'' then [nums] else NULL end) as '+QUOTENAME('1_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''2_'' then [nums] else NULL end) as '+QUOTENAME('2_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''3_'' then [nums] else NULL end) as '+QUOTENAME('3_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''4_'' then [nums] else NULL end) as '+QUOTENAME('4_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.depotid,e.s_name as depotname,e.st_level,
CASE WHEN e.d_type IN(0,1,10,80,81,90,91) THEN ''仓'' ELSE ''店'' END AS depottype
FROM(
    select [depot_id],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [depot_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN b_depot e on a.depot_id=e.id
ORDER BY e.depotid,c.styleid,d.colorid;
'
EXEC(@sql)
";
            return db.Query(pSql, new { code=id});
        }
        #endregion

        #region 获取表尺码明细
        public DbArray GetStyleSize(DbBase db,string style_id,string color_id)
        {
            // Sizes defined for the style in b_stylesubs, in display order, each with the SKU id
            // for color_id. The left join leaves clothing_id null where that color has no SKU in
            // that size.
            string pSql = string.Format(@"
select 
b.id as size_id,
b.sizeid,
b.sizename,
c.id as clothing_id
from b_stylesubs a
left join b_size b on a.size_id=b.id 
left join b_clothing c on (c.style_id=a.style_id and c.color_id=@color_id and a.size_id=c.size_id)
where a.style_id=@style_id 
order by b.showorder asc
");
            return db.Query(pSql, new { style_id = style_id, color_id = color_id });
        }
        #endregion

        #region 查询颜色的尺码数量
        public DbArray GetNumsInfo(DbBase db,string code,string style_id,string color_id)
        {
            // For one style and color, builds rows per depot of bill code and per SKU: demand
            // (showorder 2), distributed (3), shortfall = demand minus distributed (4) and depot
            // stock k_num (6). Joining on dpt.code alone pairs every SKU with every depot of the
            // bill. The pivot uses size_id as column names and drops the distributed rows through
            // showorder<>3, so the grid shows demand, shortfall and stock per depot.
            string pSql = string.Format(@"

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [st_level] VARCHAR(50),
 [typename] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [color_id] VARCHAR(50),
 [size_id] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的需求明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.depotid),
MAX(e.s_name),
MAX(e.st_level),
'需求明细',
d.id,
d.color_id,
d.size_id,
SUM(k.nums) AS nums,
2
from 
b_clothing d 
LEFT JOIN c_hr_second_fhdpt dpt ON(dpt.code=@code)
LEFT JOIN 
(
    --需求数
    select
    aa.depot_id, 
    aa.clothing_id,
    isnull(sum(aa.nums),0) as nums
    from 
    dbo.view_vfh_nums_second_xq aa
    where 1=1 
    and aa.style_id=@style_id
    and aa.depot_id in(select depot_id from c_hr_second_fhdpt qdpt where qdpt.code=@code)
    group by aa.depot_id, aa.clothing_id
) k ON (k.depot_id = dpt.depot_id AND d.id=k.clothing_id)
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where d.style_id=@style_id AND d.color_id=@color_id
GROUP BY dpt.depot_id,d.id,d.color_id,d.size_id

--尺码的已分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.depotid),
MAX(e.s_name),
MAX(e.st_level),
'已分明细',
c.id,
c.color_id,
c.size_id,
sum(b.nums),
3
from 
b_clothing c 
LEFT JOIN c_hr_second_fhdpt dpt ON(dpt.code=@code)
LEFT JOIN
(
    select aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
    from {0} aa
    inner join b_clothing bb on aa.clothing_id=bb.id
    where 1=1
    and bb.style_id=@style_id 
    and bb.color_id=@color_id
    group by aa.depot_id,aa.clothing_id
) b on dpt.depot_id=b.depot_id and c.id=b.clothing_id
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where 
c.style_id=@style_id AND c.color_id=@color_id
group by dpt.depot_id,c.id,c.color_id,c.size_id

--尺码的欠分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder)
select 
a.depot_id,
a.depotid,
a.depotname,
a.st_level,
'欠分明细',
a.clothing_id,
a.color_id,
a.size_id,
isnull(a.nums,0)-isnull(b.nums,0),
4
from #tmp a LEFT JOIN #tmp b ON (b.typename='已分明细' and a.depot_id=b.depot_id AND a.clothing_id=b.clothing_id)
where a.typename='需求明细' 

--尺码的库存明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],typename,clothing_id,color_id,size_id,nums,showorder)
select 
e.id,
e.depotid,
e.s_name,
e.st_level,
'库存明细',
a.id,
a.color_id,
a.size_id,
v.k_num as nums,
6
from 
b_clothing a
LEFT JOIN c_hr_second_fhdpt dpt ON(dpt.code=@code)
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=dpt.depot_id)
LEFT JOIN b_depot e ON dpt.depot_id=e.id
where a.style_id=@style_id AND a.color_id=@color_id

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[size_id]='''+LTRIM(#tmp.size_id)+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.size_id) 
FROM #tmp 
LEFT JOIN b_size b ON #tmp.size_id=b.id 
GROUP BY #tmp.[size_id],b.id ORDER BY MAX(b.showorder)
SELECT @sql='select 8 as flag,[depot_id],dpt.[depotid] as [depotid],dpt.[s_name] as [depotname],dpt.[st_level] as [st_level],[typename],'+@sql+',sum([nums]) as [sums] from #tmp left join b_depot dpt on #tmp.depot_id=dpt.id WHERE #tmp.showorder<>3 group by [depot_id],dpt.[depotid],dpt.s_name,dpt.st_level,typename order by dpt.depotid, max(showorder)'
--PRINT @sql
EXEC(@sql)

", view_second_yf);
            DbArray ary = db.Query(pSql, new { code = code, style_id = style_id, color_id = color_id });
            // Each row gets retail_nums, k_num and zt_num set to 0, so the result carries these
            // keys whatever the pivot produced.
            foreach (DbObject item in ary)
            {
                item.Set("retail_nums", 0);
                item.Set("k_num", 0);
                item.Set("zt_num", 0);
            }
            return ary;
        }
        #endregion

        #region 验证欠分数
        public DbArray checkqfnum(DbBase db,string id)
        {
            // Checks this bill against remaining demand per item type, depot and SKU. ok_nums is
            // demand minus distributed, both matched on item type too, and cy_nums is this bill
            // minus ok_nums; only rows where the bill exceeds ok_nums return. Example: bill 5,
            // demand 6 and distributed 3 give ok 3 and cy 2. When neither source has a matching
            // row, ok_nums stays NULL and counts as 0.
            string pSql = string.Format(@"

IF OBJECT_ID(N'tempdb.dbo.#TEMP') IS NOT NULL DROP TABLE #TEMP;
CREATE TABLE #TEMP
(
 itemtype varchar(50),
 [depot_id] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [bc_nums] int,
 [ok_nums] int,
 [cy_nums] int,
)

--店铺+SKU
INSERT INTO #TEMP(itemtype,depot_id,clothing_id,bc_nums)
SELECT itemtype,depot_id,clothing_id,sum(nums) FROM c_hr_second_fhsub 
WHERE CODE=@CODE
group by itemtype,depot_id,clothing_id

--需求
MERGE INTO #TEMP t
USING
(
	SELECT aa.itemtype,aa.depot_id,aa.clothing_id,SUM(aa.nums) as nums
	FROM view_vfh_nums_second_item_xq aa
	WHERE 1=1
	AND EXISTS (SELECT 1 FROM #TEMP m WHERE m.depot_id=aa.depot_id AND m.clothing_id=aa.clothing_id)
	GROUP BY aa.itemtype,aa.depot_id,aa.clothing_id
) AS s ON(t.itemtype=s.itemtype and t.depot_id=s.depot_id AND t.clothing_id=s.clothing_id)
WHEN MATCHED THEN UPDATE SET t.ok_nums=ISNULL(t.ok_nums,0)+ISNULL(s.nums,0);

--已分
MERGE INTO #TEMP t
USING
(
	SELECT aa.itemtype,aa.depot_id,aa.clothing_id,SUM(aa.nums) as nums
	FROM {0} aa
	WHERE 1=1
	AND EXISTS (SELECT 1 FROM #TEMP m WHERE m.depot_id=aa.depot_id AND m.clothing_id=aa.clothing_id)
	GROUP BY aa.itemtype,aa.depot_id,aa.clothing_id
) AS s ON(t.itemtype=s.itemtype and t.depot_id=s.depot_id AND t.clothing_id=s.clothing_id)
WHEN MATCHED THEN UPDATE SET t.ok_nums=ISNULL(t.ok_nums,0)-ISNULL(s.nums,0);

--更新差异数量
UPDATE aa SET aa.cy_nums=ISNULL(aa.bc_nums,0)-ISNULL(aa.ok_nums,0) FROM #TEMP aa;

SELECT b.depotid,b.s_name+' '+a.itemtype as depotname,c.clothingid,d.styleid,d.s_name as stylename,c.colorid,c.sizeid,
a.bc_nums,a.ok_nums,a.cy_nums
FROM #TEMP a
LEFT JOIN b_depot b on a.depot_id=b.id
LEFT JOIN b_clothing c on a.clothing_id=c.id
LEFT JOIN b_style d on c.style_id=d.id
WHERE a.cy_nums>0
ORDER BY b.depotid,d.styleid,c.clothingid
", view_second_yf);
            // Like the other check methods, the result carries depotid, depotname, styleid,
            // stylename, colorid, sizeid, clothingid, ok_nums, bc_nums and cy_nums, so all check
            // results share one layout.
            return db.Query(pSql, new { code = id });
        }
        #endregion

        #region 验证区域实际可分
        public DbArray CheckRegionSJKF(DbBase db,string id)
        {
            // Checks this bill against region stock net of drafts. Per region and SKU, sjkf_nums
            // is kf_num minus quantities on unconfirmed virtual-distribution quota bills of that
            // region. Rows where the bill total exceeds sjkf_nums return, with cy_nums = sjkf_nums
            // minus bill. Example: kf 8, drafts 3 and bill 6 give sjkf 5 and cy -1. The inner join
            // to c_hr_b_stock leaves kf_nums at 0 for SKUs without a stock row.
            string pSql = @"
IF OBJECT_ID(N'tempdb.dbo.#temp_data') IS NOT NULL DROP TABLE #temp_data;

--本次
select b.regiondpt_id,a.clothing_id,sum(a.nums) as bc_nums,cast(0 as int) as kf_nums,
cast(0 as int) as zy_nums,cast(0 as int) as sjkf_nums
into #temp_data
from c_hr_second_fhsub a
LEFT JOIN c_hr_second_fh b ON a.code=b.id
where a.code=@code
group by b.regiondpt_id,a.clothing_id

--区域可分
update a set a.kf_nums=b.kf_num
from #temp_data a inner join c_hr_b_stock b on (a.regiondpt_id=b.depot_id and a.clothing_id=b.clothing_id)

--占用数量
--由虚拟分货产生的草稿的配货单占用二级可分
if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
select a.vregion_id,b.clothing_id,sum(b.nums) as zy_nums into #temp_zy
from u_quota a (nolock) 
inner join u_quotasub b(nolock) on a.id=b.code
inner join #temp_data c on (a.vregion_id=c.regiondpt_id and b.clothing_id=c.clothing_id)
where isnull(a.sure,0)<1
and a.vfh_id>0
and a.vregion_id>0
and exists(select 1 from #temp_data aa where aa.clothing_id=b.clothing_id and aa.regiondpt_id=a.vregion_id)
group by a.vregion_id,b.clothing_id

--更新实际可分
update a set a.sjkf_nums=isnull(a.kf_nums,0)-isnull(b.zy_nums,0),a.zy_nums=b.zy_nums
from #temp_data a left join #temp_zy b on(a.regiondpt_id=b.vregion_id and a.clothing_id=b.clothing_id)


--查询本次大于实际可分
select b.code as depotid,b.name as depotname,c.styleid,c.colorid,c.sizeid,a.sjkf_nums as ok_nums,a.bc_nums,c.clothingid
,d.s_name as stylename,isnull(a.sjkf_nums,0)-isnull(a.bc_nums,0) as cy_nums
from #temp_data a 
left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_style d on c.style_id=d.id
where isnull(a.bc_nums,0)>isnull(a.sjkf_nums,0)

";
            return db.Query(pSql, new { code = id });
        }
        #endregion

        #region 验证总未分
        /// <summary>
        ///  验证总未分
        /// </summary>
        public DbArray CheckZWF(DbBase db,string id)
        {
            // Checks this bill's quantity per depot and SKU against total undistributed from
            // view_vfh_nums_second_item_zwf, summed over item types. Rows where the bill is larger
            // return, with cy_nums = undistributed minus bill.
            string pSql = @"
IF OBJECT_ID(N'tempdb.dbo.#temp_data') IS NOT NULL DROP TABLE #temp_data;

--本次
select a.depot_id,a.clothing_id,sum(a.nums) as bc_nums,cast(0 as int) as zwf_nums
into #temp_data
from c_hr_second_fhsub a
LEFT JOIN c_hr_second_fh b ON a.code=b.id
where a.code=@code
group by a.depot_id,a.clothing_id

--更新总未分
update a set a.zwf_nums=isnull(b.zwf_nums,0) 
from #temp_data a left join
(
    select aa.depot_id,aa.clothing_id,sum(aa.zwf_nums) as zwf_nums
    from [view_vfh_nums_second_item_zwf] aa
    group by aa.depot_id,aa.clothing_id
)b on (a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--查询本次大于总未分
select b.depotid, b.s_name as depotname,c.styleid,d.s_name as stylename,c.colorid,c.sizeid,a.zwf_nums as ok_nums,a.bc_nums,isnull(a.zwf_nums,0)-isnull(a.bc_nums,0) as cy_nums,c.clothingid
from #temp_data a 
left join b_depot b on a.depot_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_style d on c.style_id=d.id
where isnull(a.bc_nums,0)>isnull(a.zwf_nums,0)

";
            return db.Query(pSql,new { code=id});
        }
        #endregion

        #region 验证区域可分
        public DbArray checkkfnum(DbBase db,string id)
        {
            // Checks each SKU's bill total against region kf_num with no draft deduction. HAVING
            // keeps SKUs whose total is larger, a missing stock row counting as 0. Here cy_nums is
            // bill minus stock, so it is positive, the opposite sign of CheckRegionSJKF.
            string pSql = @"
select a.clothing_id ,s.styleid,s.s_name as stylename,
m.code depotid,m.name as depotname,
max(c.clothingid) AS clothingid,max(c.colorid) AS colorid,max(c.sizeid) AS sizeid,
sum(a.nums) as bc_nums,max(v.kf_num) as ok_nums
,isnull(sum(a.nums),0)-isnull(max(v.kf_num),0) as cy_nums
from c_hr_second_fhsub a
LEFT JOIN c_hr_second_fh b ON a.code=b.id
LEFT JOIN c_hr_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=b.regiondpt_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
LEFT JOIN c_hr_virtual_regiondpt m on m.id=b.regiondpt_id
left join b_style s on s.id=c.style_id
where a.code=@code
group by m.code,m.name,a.clothing_id,s.styleid,s.s_name
HAVING sum(a.nums)>isnull(MAX(v.kf_num),0)

";
            return db.Query(pSql, new { code = id });
        }
        #endregion

        #region 验证配货库存
        public DbArray checkkpnum(DbBase db, string id)
        {
            // Same check against first-level p_num at the bill's setdepot_id from view_b_stock.
            string pSql = @"
select a.clothing_id,s.styleid,s.s_name as stylename,
m.depotid,m.s_name as depotname,
max(c.clothingid) AS clothingid,max(c.colorid) AS colorid,max(c.sizeid) AS sizeid,
sum(a.nums) as bc_nums,max(v.p_num) as ok_nums
,isnull(sum(a.nums),0)-isnull(max(v.p_num),0) as cy_nums
from c_hr_second_fhsub a
LEFT JOIN c_hr_second_fh b ON a.code=b.id
LEFT JOIN view_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=b.setdepot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
LEFT JOIN b_depot m on m.id=b.setdepot_id
left join b_style s on s.id=c.style_id
where a.code=@code
group by m.depotid,m.s_name,a.clothing_id,s.styleid,s.s_name
HAVING sum(a.nums)>isnull(MAX(v.p_num),0)

";
            return db.Query(pSql, new { code = id });
        }
        #endregion

        #region 编辑单据
        public int Edit(DbBase db,object values,object where)
        {
              // Updates header rows matching the properties of where with those of values,
              // returning the affected count.
              return db.Update("c_hr_second_fh", values, where);
        }
        public void SaveSub(DbBase db,string sql,string code,string style_id,string style_code,string depot_id,string color_id)
        {
            // Runs caller-supplied SQL for detail rows. The text may use only @code, @style_id,
            // @style_code, @depot_id and @color_id, which are always bound.
            db.Execute(sql, new
            {
                code = code,
                style_id = style_id,
                style_code = style_code,
                depot_id = depot_id,
                color_id = color_id
            });
        }
        #endregion

        #region 删除单据
        public int Del(DbBase db,string id)
        {
            // Deletes the header and all its depot, style and detail rows in one batch.
            return db.Execute(@"
delete from c_hr_second_fh where id=@id;
delete from c_hr_second_fhdpt where code=@id;
delete from c_hr_second_fhstyle where code=@id;
delete from c_hr_second_fhsub where code=@id;
"
, new { id = id });
        }
        #endregion

        #region 执行分货计划
        /// <summary>
        /// Runs one step of a four-step summary into temptable, chosen by exact stepname. The
        /// caller must run steps 1, 2, 3 and 4 in order with the same temptable: step 1 creates it,
        /// steps 2 and 3 add rows, and step 4 pivots it into a new table whose name is returned.
        /// Steps 1 to 3 return an empty string, and an unknown stepname runs no step SQL.
        /// </summary>
        public string StepQuerySecondInfo(DbBase db, CloudParamEntity p,string stepname,string temptable,string regions)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // The step SQL filters on #sty and #dpt and runs as sb.Sql, so it includes whatever
            // AddPowerStyle and AddPowerDepot appended for p.
            sb.AddPowerStyle(p);
            sb.AddPowerDepot(p);
            string result = "";

            //1.计算二级需求
            if (stepname.Equals("1.计算二级需求"))
            {
                // SELECT * INTO {0} FROM the empty #tmp creates temptable with #tmp's columns and
                // no rows. Demand rows labelled xq_ are then added per item type, depot, style,
                // color and size. They cover styles in u_fh_fhstyle and #sty, depots in #dpt, and
                // item types from itemtypes quoted by ToQuotedList.
                sb.AppendLine(string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemtype VARCHAR(50),
    itemname VARCHAR(50),
    depot_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    nums INT,
)

SELECT * INTO {0} FROM #tmp; 

INSERT INTO {0}(itemtype,itemname,depot_id,style_id,color_id,size_id,nums)
SELECT a.itemtype,'xq_',a.depot_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_nums_second_item_xq a LEFT JOIN b_clothing b ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND EXISTS(SELECT 1 FROM #dpt aa WHERE aa.id=a.depot_id)
AND a.itemtype in ({2})
GROUP BY a.itemtype,a.depot_id,b.style_id,b.color_id,b.size_id
", temptable, regions, ToQuotedList(p.Get("itemtypes").Value)));
                // Steps 1 to 3 run sb.Sql directly with db.Execute; only step 4, which writes
                // @@temptable, goes through sb.Execute.
                db.Execute(sb.Sql.ToString(), new { });
            }
            //2.计算二级已分
            else if (stepname.Equals("2.计算二级已分"))
            {
                // Adds yf_ rows for distributed quantities from the chosen view. It also adds
                // sjfh_ rows for quantities on sell bills linked to a quota through cz_id, grouped
                // by the quota's item type and the sell bill's depot. Rows with an empty item type
                // are skipped.
                sb.AppendLine(string.Format(@"
INSERT INTO {0}(itemtype,itemname,depot_id,style_id,color_id,size_id,nums)
SELECT a.itemtype,'yf_',a.depot_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM {2} a LEFT JOIN b_clothing b ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND EXISTS(SELECT 1 FROM #dpt aa WHERE aa.id=a.depot_id)
AND a.itemtype is not null and a.itemtype<>''
AND a.itemtype in ({3})
GROUP BY a.itemtype,a.depot_id,b.style_id,b.color_id,b.size_id

--计算实际发货
INSERT INTO {0}(itemtype,itemname,depot_id,style_id,color_id,size_id,nums)
SELECT q.itemtype,'sjfh_',a.depot_id,b.style_id,b.color_id,b.size_id,SUM(s.nums)
FROM u_sell a(nolock) inner join u_quota q(nolock) on a.cz_id=q.id
left join u_sellsub s(nolock) on a.id=s.code
LEFT JOIN b_clothing b ON s.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
AND EXISTS(SELECT 1 FROM #dpt aa WHERE aa.id=a.depot_id)
AND q.itemtype is not null and q.itemtype<>''
AND q.itemtype in ({3})
GROUP BY q.itemtype,a.depot_id,b.style_id,b.color_id,b.size_id

", temptable, regions,view_second_yf, ToQuotedList(p.Get("itemtypes").Value)));
                db.Execute(sb.Sql.ToString(), new { });
            }
            //3.计算二级欠分
            else if (stepname.Equals("3.计算二级欠分"))
            {
                // Derives qf_ rows. A yf_ row without a matching xq_ row gives the negated
                // distributed quantity; every xq_ row gives demand minus matching distributed.
                // Example: demand 5 and distributed 2 give 3; distributed 2 with no demand gives
                // -2. Both inserts read only xq_ and yf_ rows, so the new qf_ rows do not feed
                // back.
                sb.AppendLine(string.Format(@"

--没有需求的数据的欠分
INSERT INTO {0}(itemtype,itemname,depot_id,style_id,color_id,size_id,nums)
SELECT aa.itemtype,'qf_',aa.depot_id,aa.style_id,aa.color_id,aa.size_id,-1*aa.nums
FROM {0} aa LEFT JOIN {0} bb ON(bb.itemname='xq_' AND aa.itemtype=bb.itemtype AND aa.depot_id=bb.depot_id AND aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id)
WHERE aa.itemname='yf_'
AND bb.depot_id IS NULL

--有需求的数据的欠分
INSERT INTO {0}(itemtype,itemname,depot_id,style_id,color_id,size_id,nums)
SELECT aa.itemtype,'qf_',aa.depot_id,aa.style_id,aa.color_id,aa.size_id,ISNULL(aa.nums,0)-ISNULL(bb.nums,0)
FROM {0} aa LEFT JOIN {0} bb ON(bb.itemname='yf_' AND aa.itemtype=bb.itemtype AND aa.depot_id=bb.depot_id AND aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id)
WHERE aa.itemname='xq_'

", temptable, regions));
                db.Execute(sb.Sql.ToString(), new { });
            }
            //4.汇总计算数据
            else if (stepname.Equals("4.汇总计算数据"))
            {
                // Builds the column list: one column per label and size, named label plus sizeid
                // in size display order, then totals xq_total, yf_total, qf_total and sjfh_total.
                // The inner join to b_size keeps rows whose size_id has no b_size row out of the
                // size columns, though not out of the totals. With no size columns @sql is NULL,
                // and the first total goes in without a leading comma.
                sb.AppendLine(string.Format(@"

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[size_id]='''+LTRIM(a.[size_id])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+b.[sizeid]) 
FROM {0} a INNER JOIN b_size b on a.size_id=b.id GROUP BY a.[itemname],a.[size_id],b.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''xq_'' then [nums] else NULL end) as '+QUOTENAME('xq_total') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''xq_'' then [nums] else NULL end) as '+QUOTENAME('xq_total') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''yf_'' then [nums] else NULL end) as '+QUOTENAME('yf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''qf_'' then [nums] else NULL end) as '+QUOTENAME('qf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sjfh_'' then [nums] else NULL end) as '+QUOTENAME('sjfh_total') 

", temptable));
                // filter picks the grouping of the final table, and xuhao gives the row order that
                // GetTempDownloadTBSubsPager sorts on. If filter matches none of the four labels,
                // no SELECT INTO @@temptable runs, yet TableName is still returned.
                if (p.Get("filter").Value == "按店铺+款式汇总")
                {
                    // Groups by item type, depot and style; rows are numbered by depot code, then
                    // style code.
                    sb.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY e.depotid,c.styleid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,
e.depotid,e.s_name as depotname
INTO @@temptable
FROM(
    select [itemtype],[depot_id],[style_id],
    '+@sql+' 
    from {0} a
    group by [itemtype],[depot_id],[style_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_depot e on a.depot_id=e.id
'
EXEC(@sql)

", temptable));
                }
                if (p.Get("filter").Value == "按店铺+款式+颜色汇总")
                {
                    // Adds color to the grouping; rows are numbered by depot, style and color
                    // code.
                    sb.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY e.depotid,c.styleid,d.colorid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,
d.colorid,d.colorname,
e.depotid,e.s_name as depotname
INTO @@temptable
FROM(
    select [itemtype],[depot_id],[style_id],[color_id],
    '+@sql+' 
    from {0} a
    group by [itemtype],[depot_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN b_depot e on a.depot_id=e.id
'
EXEC(@sql)

", temptable));
                }
                if (p.Get("filter").Value == "按款式汇总")
                {
                    // Groups by item type and style only.
                    sb.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY c.styleid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid
INTO @@temptable
FROM(
    select [itemtype],[style_id],
    '+@sql+' 
    from {0} a
    group by [itemtype],[style_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
'
EXEC(@sql)

", temptable));
                }
                if (p.Get("filter").Value == "按款式+颜色汇总")
                {
                    // Groups by item type, style and color.
                    sb.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY c.styleid,d.colorid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,
d.colorid,d.colorname
INTO @@temptable
FROM(
    select [itemtype],[style_id],[color_id],
    '+@sql+' 
    from {0} a
    group by [itemtype],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
'
EXEC(@sql)

", temptable));
                }
                sb.Execute(new { });
                result = sb.TableName;
            }
            return result;
        }
        #endregion

        #region 生成下载临时表
        public string CreateTempDownloadTB(DbBase db, string style_id)
        {
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // Collects for one style all confirmed demand order lines and confirmed quota lines
            // created by virtual distribution (vfh_id above 0). The labels 01需求单 and 02配货单 put
            // demand lines first when xuhao orders by itemname, then by style, color and size
            // display order. Region code and name are filled only for quota lines.
            sb.Append(string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname varchar(50),
    code varchar(50),
    sure_date varchar(50),
    setdepotid varchar(50),
    setdepotname varchar(50),
    regioncode varchar(50),
    regionname varchar(50),
    depotid varchar(50),
    depotname varchar(50),
    clothingid varchar(50),
    styleid varchar(50),
    stylename varchar(50),
    colorid varchar(50),
    colorname varchar(50),
    colororder INT,
    sizeid varchar(50),
    sizename varchar(50),
    sizeorder INT,
    nums int,
)

--需求单
insert into #tmp(itemname,code,sure_date,setdepotid,setdepotname,regioncode,regionname,depotid,depotname,clothingid,styleid,stylename,colorid,colorname,colororder,sizeid,sizename,sizeorder,nums)
select
'01需求单',
a.code,
CONVERT(varchar(100), a.sure_date, 23),
g.depotid as setdepotid,g.s_name as setdepotname,
NULL,NULL,
h.depotid,h.s_name as depotname,
c.clothingid,
d.styleid,d.s_name as stylename,
e.colorid,e.colorname,e.showorder as colororder,
f.sizeid,f.sizename,f.showorder as sizeorder,
b.nums
FROM u_indent a LEFT JOIN u_indentsub b ON a.id=b.code
LEFT JOIN b_clothing c ON b.clothing_id=c.id
LEFT JOIN b_style d ON c.style_id=d.id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON c.size_id=f.id
LEFT JOIN b_depot g ON a.setdepot_id=g.id
LEFT JOIN b_depot h ON a.depot_id=h.id
WHERE a.sure>0
AND c.style_id=@style_id

--配货单
insert into #tmp(itemname,code,sure_date,setdepotid,setdepotname,regioncode,regionname,depotid,depotname,clothingid,styleid,stylename,colorid,colorname,colororder,sizeid,sizename,sizeorder,nums)
select
'02配货单' as itemname,
a.code,
CONVERT(varchar(100), a.sure_date, 23),
g.depotid as setdepotid,g.s_name as setdepotname,
r.code as regioncode,r.name as regionname,
h.depotid,h.s_name as depotname,
c.clothingid,
d.styleid,d.s_name as stylename,
e.colorid,e.colorname,e.showorder as colororder,
f.sizeid,f.sizename,f.showorder as sizeorder,
b.nums
FROM u_quota a LEFT JOIN u_quotasub b ON a.id=b.code
LEFT JOIN b_clothing c ON b.clothing_id=c.id
LEFT JOIN b_style d ON c.style_id=d.id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON c.size_id=f.id
LEFT JOIN b_depot g ON a.setdepot_id=g.id
LEFT JOIN b_depot h ON a.depot_id=h.id
LEFT JOIN c_hr_virtual_regiondpt r ON a.vregion_id=r.id
WHERE a.sure>0
AND ISNULL(a.vfh_id,0)>0
AND c.style_id=@style_id

SELECT 
a.*,
ROW_NUMBER() OVER(ORDER BY a.itemname,a.styleid,a.colororder,a.sizeorder) as xuhao
INTO @@temptable FROM #tmp a;

"));
            sb.Execute(new { style_id = style_id });
            // The returned name identifies the table SELECT INTO @@temptable created, which
            // GetTempDownloadTBSubsPager can page through.
            return sb.TableName;
        }
        #endregion

        #region 获取临时表任务条数分页
        public DbPageTable GetTempDownloadTBSubsPager(DbBase db, DbPageTable pt,string temptable)
        {
            StringBuilder pSql = new StringBuilder();
            // Pages through any table with an xuhao column, such as those from
            // CreateTempDownloadTB or step 4 of StepQuerySecondInfo; temptable is spliced into the
            // FROM clause.
            pSql.AppendLine(string.Format(@"SELECT 
a.*
FROM {0} a
",temptable));
            pSql.AppendLine(" WHERE 1=1 ");
            pt.Sql = pSql.ToString();
            pt.PrimaryKey = "xuhao asc";

            return db.PageQuery(pt, new {});
        }
        #endregion

        #region 获取指定订单的明细数据
        /// <summary>
        /// 获取指定订单的明细是否还有数据
        /// </summary>
        public DbArray GetBillSubs(DbBase db,string tablename,string id)
        {
            // Returns at most one id of a row of tablename under bill id with positive nums, so an
            // empty result means no positive quantity is left. tablename is spliced in and needs
            // code and nums columns.
            string pSql = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
", tablename);
            return db.Query(pSql,new {id=id});
        }
        public DbObject GetBillStates(DbBase db, string tablename, string id)
        {
            // Reads states of row id from tablename, which needs id and states columns.
            string pSql = string.Format(@"
select [states] from {0} where id=@id; 
", tablename);
            return db.Single(pSql, new { id = id });
        }
        public DbObject GetBillMainInfo(DbBase db,string id)
        {
            // Header row of bill id with all columns, without the joined names that GetBillInfo
            // adds.
            string pSql = string.Format(@"
select * from c_hr_second_fh where id=@id; 
");
            return db.Single(pSql, new { id = id });
        }
        #endregion

        #region 删除部分分货单明细
        public void DelSub(DbFactory db, string code,string depot_id,string itemtype,string clothing_id)
        {
            // Deletes the detail rows of bill code for one depot, item type and SKU; if several
            // rows match, all go.
            db.Execute(@"
delete from c_hr_second_fhsub 
where code=@code 
and depot_id=@depot_id 
and itemtype=@itemtype 
and clothing_id=@clothing_id", new { code = code, depot_id = depot_id, itemtype = itemtype, clothing_id = clothing_id });
        }
        #endregion

        #region 查询配货单
        public DbArray QueryPO(DbBase db, string code,string calc_zy, string depot_id, string regiondpt_id, string style_id, string color_id,string user_id)
        {
            // For one style and color, returns two rows pivoted into a column per size plus
            // xq_Z1nums, both labelled xq_. Flag 0 holds kf_num at warehouse depot_id from
            // view_b_stock; flag 1 holds kf_num at region regiondpt_id from c_hr_b_stock. The left
            // join to b_depot on 1=1, filtered by d.id, pairs each SKU with that one depot.
            string pSql = string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    flag int,
    id bigint,
    depotid varchar(50),
    depotname varchar(50),
    itemname varchar(50),
    clothing_id bigint,
    style_id bigint,
    color_id bigint,
    size_id bigint,
    sizeid varchar(33),
    nums bigint,
)

--仓的可分
insert into #tmp(flag,id,depotid,depotname,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 0,d.id,d.depotid,d.s_name,'xq_',c.id,c.style_id,c.color_id,c.size_id,c.sizeid,sum(b.kf_num) as nums
from b_clothing c(nolock) 
left join b_depot d on 1=1
left join view_b_stock b on(b.depot_id=@depot_id and c.id=b.clothing_id)
where c.style_id=@style_id and c.color_id=@color_id and d.id=@depot_id
group by d.id,d.depotid,d.s_name,c.id,c.style_id,c.color_id,c.size_id,c.sizeid

--区域可分
insert into #tmp(flag,id,depotid,depotname,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 1,d.id,d.code,d.name,'xq_',c.id,c.style_id,c.color_id,c.size_id,c.sizeid,sum(b.kf_num) as nums
from b_clothing c(nolock) 
left join c_hr_virtual_regiondpt d on 1=1
left join c_hr_b_stock b(nolock) on(b.depot_id=@regiondpt_id and c.id=b.clothing_id)
where c.style_id=@style_id and c.color_id=@color_id and d.id=@regiondpt_id
group by d.id,d.code,d.name,c.id,c.style_id,c.color_id,c.size_id,c.sizeid

--计算未登账的配货数
if @calc_zy='1'
begin
    --由虚拟分货产生的草稿的配货单占用二级可分
    if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
    select a.vregion_id,b.clothing_id,sum(b.nums) as zy_num into #temp_zy
    from u_quota a (nolock) 
    inner join u_quotasub b(nolock) on a.id=b.code
    inner join b_clothing c(nolock) on b.clothing_id=c.id
    where isnull(a.sure,0)<1
    and a.vfh_id>0
    and a.vregion_id=@regiondpt_id
    and c.style_id=@style_id and c.color_id=@color_id
    group by a.vregion_id,b.clothing_id

    --更新
    update a set a.nums=isnull(a.nums,0)-isnull(b.zy_num,0)
    from #tmp a left join #temp_zy b on(a.id=b.vregion_id and a.clothing_id=b.clothing_id)
end

--减去本次
--本次分货数
IF OBJECT_ID(N'tempdb.dbo.#TMP_BC') IS NOT NULL DROP TABLE #TMP_BC;
select bb.regiondpt_id,aa.clothing_id,sum(aa.nums) as nums INTO #TMP_BC
from c_hr_second_fhsub aa left join c_hr_second_fh bb on aa.code=bb.id
where aa.code=@code and isnull(bb.sure,0)<1
GROUP BY bb.regiondpt_id,aa.clothing_id

update a set a.nums=isnull(a.nums,0)-isnull(b.nums,0)
from #tmp a left join #TMP_BC b on(a.id=b.regiondpt_id and a.clothing_id=b.clothing_id)

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''xq_'' then [nums] else NULL end) as '+QUOTENAME('xq_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''xq_'' then [nums] else NULL end) as '+QUOTENAME('xq_Z1nums') 
END

SELECT @sql='
SELECT a.*
FROM(
    select [flag],[depotid],[depotname],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [flag],[depotid],[depotname],[style_id],[color_id]
) a 
ORDER BY a.depotid DESC;
'
EXEC(@sql)
");
            // Draft quantities (when calc_zy is 1) and this bill's quantities (only while it is
            // unconfirmed) are matched on #tmp.id equal to the region id, so they reduce the flag
            // 1 row. Example: region kf 9, drafts 2 and this bill 4 give 3 for that size.
            return db.Query(pSql,new {
                style_id=style_id,
                color_id = color_id,
                depot_id = depot_id,
                regiondpt_id = regiondpt_id,
                user_id = user_id,
                code=code,
                calc_zy = calc_zy
            });
        }
        #endregion
    }
}
