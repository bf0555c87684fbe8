/*
 * Reads and writes a virtual recovery bill, which has three parts: a header in c_hr_first_fh, the
 * styles picked for it in c_hr_first_fhstyle (linked by code = header id), and quantity rows in
 * c_hr_first_fhsub keyed by bill, region, item type and SKU, whose style_code holds a style row's
 * id. Each method takes an open DbBase or DbFactory, sends one SQL batch, and returns rows, a
 * single row, or nothing. Many batches use temp tables or build a pivot as a string and run it
 * with EXEC. Quantities are weighed against region stock in c_hr_b_stock, depot stock in B_STOCK,
 * and the demand and allocated views. The check queries return only the rows that break their
 * rule. The style-changing methods end by deleting detail rows whose style row is gone, and the
 * class keeps no state of its own.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    /// <summary>
    /// 虚拟退货管理
    /// </summary>
    public class DAVirtualReturn
    {
        /// <summary>
        /// Turns a comma list such as "('12', 34)" into "(12,34)" so it can be pasted after IN.
        /// Each element has its spaces and single quotes stripped and must parse as a 64-bit
        /// integer.
        /// </summary>
        private static string ToIdList(string value)
        {
            // Null becomes an empty string, and empty elements are dropped by RemoveEmptyEntries.
            // Any element that is not an integer makes long.Parse throw FormatException, and the
            // exception escapes to the caller before any SQL runs.
            var ids = (value ?? string.Empty).Trim().TrimStart('(').TrimEnd(')')
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => long.Parse(s.Trim().Trim('\'').Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture));
            // Re-joins the parsed numbers with commas and no spaces. With no elements the result
            // is "()", which SQL Server rejects after IN, so callers must pass at least one id.
            return "(" + string.Join(",", ids) + ")";
        }
        #region 回收明细表
        /// <summary>
        /// Returns a single row with nums, the total quantity already entered on this bill for
        /// every SKU of one style.
        /// </summary>
        public DbObject GetBCNUMS(DbFactory db,string code,string style_id)
        {
            // The LEFT JOIN to b_clothing is filtered on cc.style_id in WHERE, so only detail rows
            // whose SKU belongs to the style count. ISNULL makes the answer 0 rather than NULL
            // when nothing matches.
            string sql = @"
--本次回收
select isnull(sum(aa.nums),0) as nums
from c_hr_first_fhsub aa 
left join b_clothing cc on aa.clothing_id=cc.id
where aa.code=@code and cc.style_id=@style_id
";
            // Single returns the one aggregate row, which always exists because an aggregate
            // without GROUP BY yields one row.
            return db.Single(sql,new { code= code ,style_id= style_id });
        }
        #endregion

        #region 回收区域与回收仓库
        /// <summary>
        /// Lists the active regions (states=1) that quantities can be entered for, in their display
        /// order.
        /// </summary>
        public DbArray GetRegionDpt(DbBase db)
        {
            StringBuilder strSql = new StringBuilder();
            // The region id is returned twice, as id and as depot_id, and the region code is
            // returned as depotid. Callers can therefore treat a region like a depot record.
            strSql.AppendLine(@"
SELECT a.id,a.states,a.id as depot_id,a.showorder,
a.code as depotid,a.name as depotname
FROM c_hr_virtual_regiondpt a
where a.states=1
ORDER BY a.showorder asc");
            // The empty anonymous object means the query has no parameters.
            return db.Query(strSql.ToString(), new { });
        }
        #endregion

        #region 款式选择
        /// <summary>
        /// Adds to the bill every style currently ticked in the user's power table, skipping styles
        /// the bill already has.
        /// </summary>
        public void HSSelectStyle(DbBase db, string powerdb, string userid, string username, string id, string depot_id)
        {
            // The database name goes in at {0} and the user id is appended to the table name at
            // {1}, which gives something like powerdb.dbo.power_sty42. Only rows with both access
            // and selection equal to 1 are taken. The MERGE inserts only when the (style_id, code)
            // pair is missing, so calling it again adds no duplicates. New ids come from
            // dbo.func_newid().
            var sql = string.Format(@"

MERGE INTO c_hr_first_fhstyle AS t
USING
(
    select 
    power.id as style_id,
    @code as code
    from {0}.dbo.power_sty{1} as power
    left join b_style a on power.id=a.id
    where power.access = 1 and power.selection=1
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN NOT MATCHED
THEN INSERT(id,code,style_id)
VALUES(dbo.func_newid(),s.code,s.style_id);", powerdb, userid, username, id, depot_id);

            // @code is the bill id, which is stored as code on each style row.
            db.Execute(sql, new { code = id });
        }
        #endregion

        #region 款式尺码明细
        /// <summary>
        /// Builds a small grid for one style, colour and depot. It has one row per figure (current
        /// stock, distributable stock, this bill's quantity) and one column per size.
        /// </summary>
        public DbArray GetStyleSizeDetail(DbBase db,string id, string style_id, string depot_id,string color_id)
        {
            // Each figure is inserted into #tmp per sizeid with a fixed showorder (1, 3, 4), which
            // later sets the row order. The batch then assembles a SELECT string with one
            // sum(case…) column per sizeid, ordered by b_size.showorder and named with QUOTENAME,
            // followed by [小计] as the row total. EXEC runs it. Example: sizes S and M give the
            // columns [款式尺码],[S],[M],[小计]. Unmatched cells add 0, so a size with no stock shows 0
            // rather than NULL.
            var sql = string.Format(@"


IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(

 [itemname] VARCHAR(50),
 [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的目前库存
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'目前库存' as itemname,
MAX(b.id),
b.sizeid,
SUM(v.k_num) as nums,
1
from b_clothing a 
LEFT join b_size b on a.size_id=b.id
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=@depot_id)
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的可分库存
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'可分库存' as itemname,
MAX(b.id),
b.sizeid,
SUM(v.kf_num) as nums,
3
from b_clothing a 
left join b_size b on a.size_id=b.id
left join view_b_stock v on (a.id=v.clothing_id and v.depot_id=@depot_id)
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的本次回收
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'本次回收' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN c_hr_first_fhsub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)
SELECT @sql='select [itemname] as [款式尺码],'+@sql+',sum([nums]) as [小计] from #tmp group by itemname order by max(showorder)'
--PRINT @sql
EXEC(@sql)
");
            // The anonymous member code carries the bill id. depot_id, style_id and color_id keep
            // their own names, matching the @ parameters.
            return db.Query(sql, new { code = id,depot_id,style_id,color_id});
        }
        #endregion
        #region 款式尺码
        /// <summary>
        /// Lists the sizes defined for a style in b_stylesubs. For each size it gives the SKU id
        /// that matches the given colour.
        /// </summary>
        public DbArray GetStyleSize(DbBase db,string style_id,string color_id)
        {
            // The SKU is LEFT JOINed, so a size with no SKU in this colour still appears, with
            // clothing_id NULL. Rows follow the size display order.
            var sql = @"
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
";
            // Both values are bound as parameters, not formatted into the SQL.
            return db.Query(sql, new { style_id, color_id });
        }
        #endregion
        #region 款式尺码剩余可配
        /// <summary>
        /// For one style and colour, returns per size how much distributable stock at the depot is
        /// left after this bill's quantities.
        /// </summary>
        public DbArray GetStyleColorSYKP(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // The inner query totals this bill's detail rows per size_id for the same style and
            // colour. The outer query subtracts that total from the depot's kf_num, with ISNULL on
            // both sides. Example: kf_num 10 with 3 already on the bill gives 7. The result is not
            // floored, so entering more than kf_num yields a negative number.
            var sql = @"
select
a.size_id,
c.sizeid,
c.sizename,
(isnull(v.kf_num,0)-isnull(b.nums,0)) as nums --剩余可分
from 
b_clothing a 
left join view_b_stock v on (a.id=v.clothing_id AND v.depot_id=@depot_id)
left join (
    select 
    sub2.size_id,
    sum(sub1.nums) as nums
    from c_hr_first_fhsub sub1
    left join b_clothing sub2 on sub1.clothing_id=sub2.id
    where sub1.code=@code and sub2.style_id=@style_id and sub2.color_id=@color_id
    group by sub2.size_id
) b on a.size_id=b.size_id
left join b_size c on a.size_id=c.id
where a.style_id=@style_id
and a.color_id=@color_id
ORDER BY c.showorder asc
";
            // code is the bill id and depot_id selects the stock row. The trailing semicolon and
            // space do nothing.
            return db.Query(sql,new { code = id,style_id, color_id, depot_id }); 
        }
        #endregion

        /// <summary>
        /// Returns rows of two kinds for one style and colour. 可分 rows give each active region's
        /// distributable quantity per SKU, capped by what the recovery depot can give. 回收 rows give
        /// this bill's quantities per region.
        /// </summary>
        public DbArray GetRegionHSDetail(DbBase db,string id, string style_id, string color_id, string hsdepot_id)
        {
            // The 可分 rows come from c_hr_b_stock joined to active regions. #TMP3 then computes
            // p_num minus kf_num per SKU at hsdepot_id, and the UPDATE keeps the smaller of the
            // two numbers. Example: a region has 8, and the depot has p_num 20 and kf_num 15, so
            // CY_NUMS is 5 and the row shows 5. A SKU with no B_STOCK row gets CY_NUMS 0 through
            // ISNULL, so its 可分 value becomes 0. The 回收 rows are appended afterwards and are not
            // capped.
            var sql = string.Format(@"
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

--可分数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
b.id,
b.code,
b.name as depotname,
a.id as clothing_id,
d.id as size_id,
d.sizeid,
d.sizename,
'可分',
v.kf_num
from b_clothing a 
left join c_hr_b_stock v on(a.id=v.clothing_id)
left join c_hr_virtual_regiondpt b on v.depot_id=b.id
left join b_size d on a.size_id=d.id
where a.style_id=@style_id and a.color_id=@color_id
AND b.states=1


--回收仓可配 回收仓可分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT B.ID AS clothing_id,ISNULL(A.P_NUM,0)-ISNULL(A.KF_NUM,0) AS CY_NUMS
INTO #TMP3
FROM B_STOCK A(NOLOCK) INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.DEPOT_ID=@hsdepot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id

--更新可分=MIN(区域可分,CY_NUMS)
UPDATE A SET A.NUMS=CASE WHEN ISNULL(A.NUMS,0)>ISNULL(B.CY_NUMS,0) THEN ISNULL(B.CY_NUMS,0) ELSE ISNULL(A.NUMS,0) END FROM #tmp A LEFT JOIN #TMP3 B ON A.CLOTHING_ID=B.CLOTHING_ID WHERE A.typename='可分';

--本单回收数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.regiondpt_id,
b.code,
b.name as depotname,
c.id as clothing_id,
c.size_id,
d.sizeid,
d.sizename,
'回收',
a.nums
from c_hr_first_fhsub a 
left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_size d on c.size_id=d.id
where a.code=@code
and c.style_id=@style_id 
and c.color_id=@color_id

select * from #tmp;
");
            // code is the bill id and hsdepot_id is the recovery depot whose B_STOCK row limits
            // the 可分 figures.
            return db.Query(sql, new { code = id,style_id, color_id, hsdepot_id});
        }

        #region 获取单据数据
        /// <summary>
        /// Loads one bill header with the code and name of its set depot. The LEFT JOIN keeps the
        /// header even when setdepot_id does not match a b_depot row.
        /// </summary>
        public DbObject GetBillInfo(DbBase db,string id)
        {
            // string.Format is given no arguments here, and the braces-free text passes through
            // unchanged.
            string sql = string.Format(@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname
from c_hr_first_fh a left join b_depot b on a.setdepot_id=b.id
where a.id=@id
");
            // Single yields the one row, or whatever DbBase returns when the id is absent.
            return db.Single(sql, new { id});
        }

        #endregion

        #region 获取列表数据
        /// <summary>
        /// Builds the paged bill list from optional filters in p. Each filter adds a SQL fragment
        /// only when CheckParameter reports that it is present.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder strSql = new StringBuilder();
            // Selects header fields plus the set depot code and name. The LEFT JOIN keeps headers
            // whose depot is missing.
            strSql.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
b.depotid as setdepotid,
b.s_name as setdepotname,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date

FROM c_hr_first_fh a left join b_depot b on a.setdepot_id=b.id
");
            // Only headers with dtype=1 are listed. The constant 1=1 lets each optional filter
            // start with "and".
            strSql.AppendLine(" WHERE a.dtype=1 and 1=1 ");
            //状态
            if (p.CheckParameter("filter_states"))
            {
                // The bound value is p.Get("filter_states").ToInt32(), passed in the parameter
                // object at the end.
                strSql.AppendLine(@"and a.states=@filter_states");
            }
            //创建人
            if (p.CheckParameter("filter_cr_user"))
            {
                // The filter is switched on by filter_cr_user, but it compares against p.UserName,
                // the current user, bound as @filter_username.
                strSql.AppendLine(@"and a.cr_name = @filter_username");
            }
            //日期
            if (p.CheckParameter("filter_date"))
            {
                // filter_date selects which date column the begin/end range applies to: "0" uses
                // cr_date, "1" uses chk_date and "2" uses sure_date. Any other value adds no date
                // condition.
                if (p.Get("filter_date").Value== "0")
                {
                    strSql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value== "1")
                {
                    strSql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    strSql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            //分货仓
            if (p.CheckParameter("filter_fhdpt"))
            {
                // The depot id list is read from fhdpts, not from filter_fhdpt. ToIdList rewrites
                // it as integers before it is pasted after IN.
                strSql.Append(string.Format(@"
and a.setdepot_id in {0}
", ToIdList(p.Get("fhdpts").Value)));
            }
            //区域
            if (p.CheckParameter("filter_region"))
            {
                // A bill matches when at least one of its detail rows has a regiondpt_id in the
                // list read from regions.
                strSql.Append(string.Format(@"
and exists(select 1 from c_hr_first_fhsub aa where aa.code=a.id and aa.regiondpt_id in {0})
",ToIdList(p.Get("regions").Value)));
            }
            //款式
            if (p.CheckParameter("filter_style"))
            {
                // The condition is inserted from p.GetStyle(1, "a.style_id") inside the EXISTS. A
                // bill passes when some of its style rows satisfy that condition.
                strSql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.c_hr_first_fhstyle a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            //过滤查询方式
            if (p.CheckParameter("filter_search_text"))
            {
                // Each condition is a substring match of filter_search_text against the depot
                // code, depot name, bill code or comment, and any one of the four is enough.
                strSql.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
            or b.s_name like '%'+@filter_search_text+'%' 
            or a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            // The finished SQL text is handed to the page table, and PageQuery adds the paging.
            pt.Sql = strSql.ToString();
            // The value "cr_date desc" is given to pt.PrimaryKey as the ordering expression.
            pt.PrimaryKey = "cr_date desc";


            // All five parameters are always passed, even when their filter was not added. The
            // fragments above refer only to the ones they need.
            return db.PageQuery(pt, new { filter_states = p.Get("filter_states").ToInt32()
                , filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username=p.UserName});
        }
        #endregion

        #region 保存虚拟回收单单主表（虚拟回收单号自动生成）
        /* 未登帐保存 */
        public void SaveHSBill(DbBase db, object data)
        {
            // Inserts data as one new row into c_hr_first_fh. The column values come from data's
            // members.
            db.Insert("c_hr_first_fh", data);
        }
        #endregion

        #region 选择款式
        /// <summary>
        /// Re-syncs the bill's styles with the user's ticked styles, keeping only styles that also
        /// appear in u_fh_fhstyle. It then removes detail rows that lost their style.
        /// </summary>
        public void SelectSty(DbBase db, string powerdb, string userid, string username, string id)
        {
            // The MERGE only inserts missing (style_id, code) pairs and never removes existing
            // ones. The DELETE drops detail rows whose style_code no longer matches the id of any
            // style row on this bill. The statements must stay in this order so that the cleanup
            // sees the merged set.
            var sql = string.Format(@"

--更新已选择的款式
MERGE INTO c_hr_first_fhstyle AS t
USING
(
    select 
    power.id as style_id,
    @code as code
    from {0}.dbo.power_sty{1} as power
    where power.access = 1 and power.selection=1
    and exists
    (
        select 1 from u_fh_fhstyle aa
        where aa.style_id=power.id
    )
) AS s ON (s.style_id=t.style_id and s.code=t.code)
WHEN NOT MATCHED THEN INSERT(id,code,style_id)VALUES(dbo.func_newid(),s.code,s.style_id);

delete from c_hr_first_fhsub
where code=@code 
and style_code not in
(
    select aa.id
    from c_hr_first_fhstyle aa
    where aa.code=@code
)
", powerdb, userid, username, id);
            // @code binds to the bill id, and both statements in the batch use it.
            db.Execute(sql, new { code = id });
        }

        #endregion

        #region 取消选择款式
        /// <summary>
        /// Removes from the bill every style the user currently has ticked. It then deletes detail
        /// rows left without a style row.
        /// </summary>
        public void DeleteSty(DbBase db, string powerdb, string userid, string username, string id)
        {
            // Styles are chosen through the same per-user power table as in SelectSty, using
            // access=1 and selection=1. The second statement needs the first to have run, because
            // it keys on the style rows that remain.
            var sql = string.Format(@"
DELETE FROM c_hr_first_fhstyle WHERE code=@code and style_id in
(select power.id from {0}.dbo.power_sty{1} as power where power.access = 1 and power.selection=1)

delete from c_hr_first_fhsub
where code=@code 
and style_code not in
(
    select aa.id
    from c_hr_first_fhstyle aa
    where aa.code=@code
)
", powerdb, userid, username, id);
            // Both statements share the one @code parameter.
            db.Execute(sql, new { code=id});
        }
        #endregion

        /* 未登帐删除分货明细表数据 */
        #region 删除所选款式以外的明细
        public int DelSub1(DbFactory db, string code)
        {
            // Deletes this bill's detail rows whose style_code does not match any of its style
            // rows. It is the same cleanup that SelectSty and DeleteSty end with. It returns the
            // value reported by db.Execute.
            return db.Execute(string.Format(@"

delete from c_hr_first_fhsub
where code=@code 
and style_code not in
(
    select aa.id
    from c_hr_first_fhstyle aa
    where aa.code=@code
)
"), new { code});
        }
        #endregion
        /// <summary>
        /// Runs SQL supplied by the caller. The batch may use the five parameters code, style_id,
        /// style_code, depot_id and color_id.
        /// </summary>
        public void SaveSub(DbBase db, string sql, string code, string style_id, string style_code, string depot_id, string color_id)
        {
            // Members the SQL never references are still bound and are not used.
            db.Execute(sql, new
            {
                code,
                style_id,
                style_code,
                depot_id,
                color_id
            });
        }

        #region 保存虚拟回收单单主表（虚拟回收单号自动生成）
        /* 未登帐保存 */
        public void UpdateHSBill(DbBase db, object data,string id)
        {
            // Updates the c_hr_first_fh row whose id matches, setting the columns taken from
            // data's members.
            db.Update("c_hr_first_fh", data,new { id});
        }
        #endregion
        #region 获取分货款式数据
        /// <summary>
        /// Returns one row per style on the bill. Each row sums stock over all the style's SKUs at
        /// depot_id and adds the style's demand, allocated and this-bill totals.
        /// </summary>
        public DbArray GetHSStyle(DbBase db, string code, string depot_id)
        {
            // Stock figures are summed over every SKU of the style in subquery a. The demand (b)
            // and allocated (c) figures count only active regions. q_nums is x_nums minus m_nums;
            // for example, a demand of 50 with 20 allocated gives 30. b_nums is this bill's
            // quantity for the style from subquery d. ISNULL makes a style with no demand or
            // allocation show 0.
            var sql = string.Format(@"
select 
a.*,
ISNULL(d.nums,0) as b_nums,--本次分货
ISNULL(b.nums,0) as x_nums,--需求数
ISNULL(c.nums,0) as m_nums,--已分数
ISNULL(b.nums,0)-ISNULL(c.nums,0) as q_nums--欠分数
from(
    select 
    max(a.id) as id,
    max(a.code) as code,
    sum(d.kf_num) as kf_num,--可分库存
    sum(d.k_num) as k_num,
    sum(d.p_num) as p_num,
    sum(d.zt_num) as zt_num,
    max(b.image_url) as image_url,
    a.style_id,
    max(b.styleid) as styleid,
    max(b.s_name) as stylename,
    max(b.st_bd) as st_bd,
    max(b.x_price) as x_price
    from c_hr_first_fhstyle a 
    left join b_style b on a.style_id=b.id
    left join b_clothing c on c.style_id=a.style_id
    left join view_b_stock d on (c.id=d.clothing_id and d.depot_id=@depot_id)
    where a.code=@code
    group by a.style_id
) a
LEFT JOIN (
    --需求数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_vfh_nums_xq aa
    where 1=1
    AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
	AND EXISTS(SELECT 1 FROM c_hr_virtual_regiondpt n where n.id=aa.regiondpt_id and n.states=1)
    GROUP BY aa.style_id
) b on a.style_id=b.style_id
LEFT JOIN
(
    --已分数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_vfh_nums_yf aa
    where 1=1
    AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    AND EXISTS(SELECT 1 FROM c_hr_virtual_regiondpt n where n.id=aa.regiondpt_id and n.states=1)
    GROUP BY aa.style_id
) c on a.style_id=c.style_id
LEFT JOIN
(
    --本次分货
    select aa.style_id,sum(aa.nums) as nums
    from c_hr_first_fhsub aa left join c_hr_first_fh bb on aa.code=bb.id
    where aa.code=@code
    GROUP BY aa.style_id
) d on a.style_id=d.style_id
");
            // code is the bill id, and depot_id picks the stock rows from view_b_stock.
            return db.Query(sql, new { code,depot_id});
        }
        #endregion

        #region 获取关联款式颜色
        /// <summary>
        /// Lists each style on the bill once for every colour defined in b_stylesubc. Each row
        /// carries style attributes and the colour's id, code and name.
        /// </summary>
        public DbArray GetFHStylec(DbBase db, string code)
        {
            // A style with no colours still yields one row, with NULL colour fields, because of
            // the LEFT JOINs. Rows are ordered by style code and then by colour display order.
            var sql = string.Format(@"
select
a.id,
a.code,
a.style_id,
b.styleid,
b.s_name as stylename,
b.st_bd,
b.st_xz,
b.st_brand,
b.st_patern,
b.image_url,
d.id as color_id,
d.colorid,
d.colorname
from c_hr_first_fhstyle a 
left join b_style b on a.style_id=b.id
left join b_stylesubc c on c.style_id=a.style_id
left join b_color d on c.color_id=d.id
where a.code=@code
order by b.styleid,d.showorder;
");
            // The only parameter is the bill id.
            return db.Query(sql, new {code });
        }
        #endregion
        #region 获取分货款式数据 (JHF)
        /// <summary>
        /// Same result shape as GetHSStyle, except that demand is read from view_vfh_jhf_nums_xq.
        /// The allocated and this-bill figures come from the same sources.
        /// </summary>
        public DbArray GetHSStyle_JHF(DbBase db, string code, string depot_id)
        {
            // Only the demand subquery b differs from GetHSStyle. Changes to the shared parts have
            // to be made in both methods.
            var sql = string.Format(@"
select 
a.*,
ISNULL(d.nums,0) as b_nums,--本次分货
ISNULL(b.nums,0) as x_nums,--需求数
ISNULL(c.nums,0) as m_nums,--已分数
ISNULL(b.nums,0)-ISNULL(c.nums,0) as q_nums--欠分数
from(
    select 
    max(a.id) as id,
    max(a.code) as code,
    sum(d.kf_num) as kf_num,--可分库存
    sum(d.k_num) as k_num,
    sum(d.p_num) as p_num,
    sum(d.zt_num) as zt_num,
    max(b.image_url) as image_url,
    a.style_id,
    max(b.styleid) as styleid,
    max(b.s_name) as stylename,
    max(b.st_bd) as st_bd,
    max(b.x_price) as x_price
    from c_hr_first_fhstyle a 
    left join b_style b on a.style_id=b.id
    left join b_clothing c on c.style_id=a.style_id
    left join view_b_stock d on (c.id=d.clothing_id and d.depot_id=@depot_id)
    where a.code=@code
    group by a.style_id
) a
LEFT JOIN (
    --需求数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_vfh_jhf_nums_xq aa
    where 1=1
    AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
	AND EXISTS(SELECT 1 FROM c_hr_virtual_regiondpt n where n.id=aa.regiondpt_id and n.states=1)
    GROUP BY aa.style_id
) b on a.style_id=b.style_id
LEFT JOIN
(
    --已分数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_vfh_nums_yf aa
    where 1=1
    AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    AND EXISTS(SELECT 1 FROM c_hr_virtual_regiondpt n where n.id=aa.regiondpt_id and n.states=1)
    GROUP BY aa.style_id
) c on a.style_id=c.style_id
LEFT JOIN
(
    --本次分货
    select aa.style_id,sum(aa.nums) as nums
    from c_hr_first_fhsub aa left join c_hr_first_fh bb on aa.code=bb.id
    where aa.code=@code
    GROUP BY aa.style_id
) d on a.style_id=d.style_id
");
            // Binds the same two parameters as GetHSStyle.
            return db.Query(sql, new { code, depot_id });
        }
        #endregion

        #region 查询分货标准
        /// <summary>
        /// Builds the entry grid for one style and colour. It has one row per item type and region
        /// and, for each size, six figures (xq_, qf_, yf_, bc_, sykhs_, qysjkf_) plus their totals.
        /// </summary>
        public DbArray QuerySub(DbBase db,string calc_sjkf,string id,string setdepot_id,string style_id,string color_id, string itemtypes,string user_id)
        {

            var sql = string.Format(@"
IF OBJECT_ID('tempdb..#temp_data')<>0 DROP TABLE #temp_data;
CREATE TABLE #temp_data
(
    itemtype varchar(50),--分货类型
    regiondpt_id BIGINT,--虚拟区域id
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    xq_nums int,--需求
    yf_nums int,--已分
    qf_nums int,--欠分
    bc_nums int,--本次
    total_bc int,--SKU本次合计(类型无关)
    sykhs_nums int,--剩余可回收
    qysjkf_nums int,--区域实际可分
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    itemtype varchar(50),--分货类型
    regiondpt_id BIGINT,--虚拟区域id
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    nums INT,
)
--基础数据
insert into #temp_data(itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid)
select c.itemtype,b.code,a.id,a.style_id,a.color_id,a.size_id,a.sizeid
from b_clothing a (nolock) inner join c_hr_virtual_regiondptuser b on 1=1
inner join 
(
    select str2table as itemtype from [dbo].[func_str2table](@itemtypes) where str2table<>''
    union
    select itemtype from c_hr_first_fhsub aa left join b_clothing bb(nolock) on aa.clothing_id=bb.id 
    where aa.code=@code and bb.style_id=@style_id and bb.color_id=@color_id group by aa.itemtype
)c on 1=1
where a.style_id=@style_id and a.color_id=@color_id
and b.user_id=@user_id;

--计算分货类型的需求数
IF OBJECT_ID('tempdb..#temp_xq')<>0 DROP TABLE #temp_xq;
select a.itemtype,a.regiondpt_id,a.clothing_id,sum(b.nums) as xq_nums
into #temp_xq
from #temp_data a left join view_vfh_nums_item_xq b on (a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
group by a.itemtype,a.regiondpt_id,a.clothing_id

--计算分货类型的已分数
IF OBJECT_ID('tempdb..#temp_yf')<>0 DROP TABLE #temp_yf;
select a.itemtype,a.regiondpt_id,a.clothing_id,sum(b.nums) as yf_nums
into #temp_yf
from #temp_data a left join view_vfh_nums_item_yf b on (a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
group by a.itemtype,a.regiondpt_id,a.clothing_id

--计算本次
IF OBJECT_ID('tempdb..#temp_bc')<>0 DROP TABLE #temp_bc;
select a.itemtype,a.regiondpt_id,a.clothing_id,sum(b.nums) as bc_nums
into #temp_bc
from #temp_data a left join c_hr_first_fhsub b on (b.code=@code and a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
where b.code=@code
group by a.itemtype,a.regiondpt_id,a.clothing_id

--更新需求 已分 欠分 本次
update a set a.xq_nums=b.xq_nums from #temp_data a inner join #temp_xq b on(a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id);
update a set a.yf_nums=b.yf_nums from #temp_data a inner join #temp_yf b on(a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id);
update a set a.qf_nums=isnull(a.xq_nums,0)-isnull(a.yf_nums,0) from #temp_data a;
update a set a.bc_nums=b.bc_nums from #temp_data a inner join #temp_bc b on(a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id);

--更新区域的可分
update a set a.qysjkf_nums=b.kf_num
from #temp_data a left join c_hr_b_stock b (nolock) on (a.regiondpt_id=b.depot_id and a.clothing_id=b.clothing_id)

--查询占用的区域可分
--计算未登账的配货数
if @calc_sjkf='1'
begin
    --由虚拟分货产生的草稿的配货单占用二级可分
    if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
    select a.vregion_id regiondpt_id,b.clothing_id,sum(b.nums) as zy_num into #temp_zy
    from u_quota a (nolock) 
    inner join u_quotasub b(nolock) on a.id=b.code
    where isnull(a.sure,0)<1
    and a.vfh_id>0
    and exists(select 1 from #temp_data aa where aa.clothing_id=b.clothing_id)
    group by a.vregion_id,b.clothing_id

    --更新
    update a set a.qysjkf_nums=isnull(a.qysjkf_nums,0)-isnull(b.zy_num,0)
    from #temp_data a left join #temp_zy b on (a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
end

--更新SKU的本次合计数量
update a set a.total_bc=b.nums
from #temp_data a left join 
(select aa.regiondpt_id,aa.clothing_id,sum(aa.bc_nums) as nums from #temp_data aa group by aa.regiondpt_id,aa.clothing_id)
b on (a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)

--更新剩余可回收
update a set a.sykhs_nums=isnull(a.qysjkf_nums,0)-isnull(a.total_bc,0) from #temp_data a;
--update a set a.sykhs_nums=case when a.sykhs_nums>isnull(a.yf_nums,0) then isnull(a.yf_nums,0) else a.sykhs_nums end from #temp_data a;

--列转行
INSERT INTO #tmp(itemname,itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums)
SELECT * FROM
(
 SELECT itemname='xq_',itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=xq_nums FROM #temp_data
 UNION ALL
 SELECT itemname='qf_',itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=qf_nums FROM #temp_data
 UNION ALL
 SELECT itemname='yf_',itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=yf_nums FROM #temp_data
 UNION ALL
 SELECT itemname='bc_',itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=bc_nums FROM #temp_data
 UNION ALL
 SELECT itemname='sykhs_',itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=sykhs_nums FROM #temp_data
 UNION ALL
 SELECT itemname='qysjkf_',itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=qysjkf_nums FROM #temp_data
) t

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
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''yf_'' then [nums] else NULL end) as '+QUOTENAME('yf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''qf_'' then [nums] else NULL end) as '+QUOTENAME('qf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''bc_'' then [nums] else NULL end) as '+QUOTENAME('bc_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sykhs_'' then [nums] else NULL end) as '+QUOTENAME('sykhs_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''qysjkf_'' then [nums] else NULL end) as '+QUOTENAME('qysjkf_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.code as regioncode,e.name as regionname
FROM(
    select [itemtype],[regiondpt_id],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [itemtype],[regiondpt_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
left join view_fhorder px on px.itemtype=a.itemtype
ORDER BY px.showorder,e.code,c.styleid,d.colorid;
'
EXEC(@sql)
");
            // calc_sjkf must be the string "1" to subtract draft quotas; setdepot_id is bound but
            // the batch never reads it.
            return db.Query(sql, new { code = id, setdepot_id, style_id,color_id, itemtypes, user_id, calc_sjkf });
        }
        #endregion

        /* 校验区域分货总和是否大于区域某一尺码的二级可分数量 分明细*/
        public DbArray checkItemYfnum(DbBase db,string id)
        { 
            // Groups this bill's detail rows by item type, region and SKU. It attaches demand and
            // allocated counts, and cy_nums = bc_nums − yf_nums. It returns only rows where
            // cy_nums > 0, meaning the bill holds more than was already allocated. Example: bc 5
            // and yf 3 give cy 2, and the row is returned. depotname is shown as itemtype, a
            // hyphen, and the region name. The allocated count comes back as ok_nums.
            var sql = string.Format(@"
--基础数据
IF OBJECT_ID(N'tempdb.dbo.#temp_data') IS NOT NULL DROP TABLE #temp_data;
select a.itemtype,a.regiondpt_id,a.clothing_id,sum(a.nums) as bc_nums,
CAST(0 AS INT) AS xq_nums,CAST(0 AS INT) AS yf_nums,CAST(0 AS INT) AS qf_nums,CAST(0 AS INT) AS cy_nums
into #temp_data
from c_hr_first_fhsub a (nolock) 
where a.code=@code
group by a.itemtype,a.regiondpt_id,a.clothing_id;

--计算分货类型的需求数
IF OBJECT_ID('tempdb..#temp_xq')<>0 DROP TABLE #temp_xq;
select a.itemtype,a.regiondpt_id,a.clothing_id,sum(b.nums) as xq_nums
into #temp_xq
from #temp_data a left join view_vfh_nums_item_xq b on (a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
group by a.itemtype,a.regiondpt_id,a.clothing_id

--计算分货类型的已分数
IF OBJECT_ID('tempdb..#temp_yf')<>0 DROP TABLE #temp_yf;
select a.itemtype,a.regiondpt_id,a.clothing_id,sum(b.nums) as yf_nums
into #temp_yf
from #temp_data a left join view_vfh_nums_item_yf b on (a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
group by a.itemtype,a.regiondpt_id,a.clothing_id

--更新需求 已分 欠分
update a set a.xq_nums=b.xq_nums from #temp_data a inner join #temp_xq b on(a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id);
update a set a.yf_nums=b.yf_nums from #temp_data a inner join #temp_yf b on(a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id);
update a set a.qf_nums=isnull(a.xq_nums,0)-isnull(a.yf_nums,0) from #temp_data a;

--更新差异数量
UPDATE aa SET aa.cy_nums=ISNULL(aa.bc_nums,0)-ISNULL(aa.yf_nums,0) FROM #temp_data aa;

SELECT b.code as depotid,a.itemtype+'-'+b.name as depotname,c.clothingid,d.styleid,d.s_name as stylename,c.colorid,c.sizeid,
a.bc_nums,a.yf_nums as ok_nums,a.cy_nums
FROM #temp_data a
LEFT JOIN c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
LEFT JOIN b_clothing c on a.clothing_id=c.id
LEFT JOIN b_style d on c.style_id=d.id
WHERE a.cy_nums>0
ORDER BY b.code,d.styleid,c.clothingid
");
            // An empty result means no item type, region and SKU exceeds its allocated count.
            return db.Query(sql, new { code = id });
        }

        /* 校验分货的区域总和是否大于区域某一尺码的可分（占用数量）数量 */
        public DbArray CheckRegionSJKF(DbBase db,string calc_zy, string id)
        {
            // Totals this bill's quantities per region and SKU and compares them with the region's
            // actual distributable stock. sjkf_nums is kf_num from c_hr_b_stock (0 when there is
            // no stock row, because of the INNER JOIN update). When calc_zy is "1", the quantities
            // on draft quotas created from virtual distribution for the same region and SKU are
            // subtracted. Rows where bc_nums exceeds sjkf_nums are returned. Example: kf 10 with 4
            // held on drafts gives sjkf 6, so a bill quantity of 8 is reported.
            var sql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#temp_data') IS NOT NULL DROP TABLE #temp_data;

--本次
select a.regiondpt_id,a.clothing_id,sum(a.nums) as bc_nums,cast(0 as int) as kf_nums,
cast(0 as int) as zy_nums,cast(0 as int) as sjkf_nums
into #temp_data
from c_hr_first_fhsub a
LEFT JOIN c_hr_first_fh b ON a.code=b.id
where a.code=@code
group by a.regiondpt_id,a.clothing_id

--区域可分
update a set a.kf_nums=b.kf_num
from #temp_data a inner join c_hr_b_stock b on (a.regiondpt_id=b.depot_id and a.clothing_id=b.clothing_id)

if @calc_zy='1'
begin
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
end
else
begin
--更新实际可分
update a set a.sjkf_nums=isnull(a.kf_nums,0)
from #temp_data a
end

--查询本次大于实际可分
select b.name as regionname,c.styleid,c.colorid,c.sizeid,a.sjkf_nums,a.bc_nums,c.clothingid
from #temp_data a 
left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
left join b_clothing c on a.clothing_id=c.id
where isnull(a.bc_nums,0)>isnull(a.sjkf_nums,0)

");
            // calc_zy must be exactly "1" to take draft quotas into account; any other value
            // compares against kf_num alone.
            return db.Query(sql, new { code = id, calc_zy });
        }

        /// <summary>
        /// Deletes the bill's detail rows for one region, item type and SKU together. All four
        /// values must match.
        /// </summary>
        public void DelSub(DbFactory db, string code, string regiondpt_id, string itemtype, string clothing_id)
        {
            // All four keys are bound parameters.
            db.Execute(@"
delete from c_hr_first_fhsub 
where code=@code 
and regiondpt_id=@regiondpt_id 
and itemtype=@itemtype 
and clothing_id=@clothing_id", new { code, regiondpt_id,itemtype,clothing_id });

        }



        /// <summary>
        /// Deletes the given style rows and every detail row pointing at them through style_code.
        /// </summary>
        public DbArray DelBillHSStyle(DbBase db,string ids)
        {
            // ToIdList rewrites ids as a list of integers that appears in both IN clauses. The
            // detail rows are matched on style_code, which holds the style row id and not
            // style_id.
            var sql = string.Format(@"
delete from c_hr_first_fhstyle where id in {0};
delete from c_hr_first_fhsub where style_code in{0};
", ToIdList(ids));
            // The deletes are run through Query, and the returned array is whatever that call
            // yields for statements with no SELECT.
            return db.Query(sql, new { });
        }

        /* 打开单据时获取单据的状态 */
        public DbObject GetBillStates(DbBase db,string tablename,string id)
        {
            // tablename is pasted into the SQL as-is, so it must name a table that has id and
            // states columns. Only id is bound as a parameter.
            string sql = string.Format(@"
select [states] from {0} where id=@id; 
",tablename);
            // Single returns the states row for the id.
            return db.Single(sql, new
            {
                id
            });
        }

        #region 未登帐执行分货
        /// <summary>
        /// Fills this bill's detail rows automatically. Every SKU of every selected style receives,
        /// for each active region, the region's distributable stock, capped by what the bill's set
        /// depot can release.
        /// </summary>
        public void AutoHSSave(DbBase db,string id)
        {
            // #tmp takes kf_num from c_hr_b_stock for each region whose id is in the active region
            // list. #TMP3 takes p_num − kf_num from B_STOCK at the header's setdepot_id for SKUs
            // of the bill's styles. The UPDATE keeps the smaller number for each row; a SKU with
            // no depot row is capped at 0. Example: a region has 6 and the depot difference is 4,
            // so the row gets 4. All existing detail rows of the bill are then deleted. The MERGE
            // inserts only rows with nums > 0 and a depot_id, and style_code is set to the style
            // row id.
            var sql = string.Format(@"

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [code] VARCHAR(50),
 [style_code] VARCHAR(50),
 [depot_id] VARCHAR(50),
 [style_id] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [nums] int,
)

--可分数据
insert into #tmp(code,style_code,depot_id,style_id,clothing_id,nums)
select
main.code,
main.id AS style_code,
v.depot_id,
main.style_id,
a.id as clothing_id,
v.kf_num AS nums
from c_hr_first_fhstyle main 
left join b_clothing a on main.style_id=a.style_id
left join b_size b on a.size_id = b.id
left join c_hr_b_stock v on (v.clothing_id=a.id)
where main.code = @code
and v.depot_id in(select id from c_hr_virtual_regiondpt where states=1)


--回收仓可配 回收仓可分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT B.ID AS clothing_id,ISNULL(A.P_NUM,0)-ISNULL(A.KF_NUM,0) AS CY_NUMS
INTO #TMP3
FROM B_STOCK A(NOLOCK) INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.DEPOT_ID IN(SELECT SETDEPOT_ID FROM c_hr_first_fh AA WHERE AA.ID=@code)
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle AA WHERE AA.CODE=@code AND AA.STYLE_ID=B.STYLE_ID)

--更新可分=MIN(区域可分,CY_NUMS)
UPDATE A SET A.NUMS=CASE WHEN ISNULL(A.NUMS,0)>ISNULL(B.CY_NUMS,0) THEN ISNULL(B.CY_NUMS,0) ELSE ISNULL(A.NUMS,0) END FROM #tmp A LEFT JOIN #TMP3 B ON A.CLOTHING_ID=B.CLOTHING_ID;


--SELECT * FROM #tmp;
DELETE FROM c_hr_first_fhsub WHERE code=@code;

--插入更新数据
MERGE INTO c_hr_first_fhsub AS t
USING
(
    select * from #tmp WHERE nums>0 and depot_id IS NOT null
) AS s ON (t.code=s.code and t.style_code=s.style_code and s.depot_id=t.regiondpt_id and s.clothing_id=t.clothing_id)
WHEN NOT MATCHED THEN INSERT(id,code,style_code,regiondpt_id,style_id,clothing_id,nums)
VALUES(dbo.func_newid(),s.code,s.style_code,s.depot_id,s.style_id,s.clothing_id,s.nums)
WHEN MATCHED THEN UPDATE SET t.nums=s.nums;

");
            // The bill id is both @code and the key used to find the header's setdepot_id.
            db.Execute(sql, new { code = id });
        }
        #endregion

        #region 未登帐删除虚拟回收单
        public int HSDel(DbBase db,string id)
        {
            // Deletes the header, its style rows and its detail rows in one batch. The return
            // value is whatever db.Execute reports for the batch.
            return db.Execute(@"
delete from c_hr_first_fh where id=@id;
delete from c_hr_first_fhstyle where code=@id;
delete from c_hr_first_fhsub where code=@id;
", new { id});
        }
        #endregion



        /// <summary>
        /// Updates c_hr_first_fh using any values and where condition the caller supplies. It
        /// returns db.Update's result.
        /// </summary>
        public int edit(DbBase db, object values, object where)
        {
            return db.Update("c_hr_first_fh", values, where);
        }

        #region 检查库存
        /// <summary>
        /// Lists the region and SKU pairs on this bill whose total quantity exceeds the region's
        /// kf_num in c_hr_b_stock.
        /// </summary>
        public DbArray checkkfnum(DbBase db, string id)
        {
            // A missing stock row counts as 0 through ISNULL(MAX(v.kf_num),0), so any positive
            // quantity there is reported. Example: a total of 7 against kf_num 5 is returned with
            // the style code.
            var sql = @"
select a.regiondpt_id,a.clothing_id,max(c.styleid) AS styleid
from c_hr_first_fhsub a
LEFT JOIN c_hr_first_fh b ON a.code=b.id
left join c_hr_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=a.regiondpt_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
where a.code=@code
group by a.regiondpt_id,a.clothing_id
HAVING sum(a.nums)>isnull(MAX(v.kf_num),0)

";
            // An empty array means every pair fits within region stock.
            return db.Query(sql, new { code = id });
        }
        #endregion

        #region 检查SKU总合计大于分货仓SKU的可分+配
        /// <summary>
        /// Lists SKUs whose bill total plus the set depot's kf_num exceeds its p_num in B_STOCK.
        /// </summary>
        public DbArray checkkfnumBigThenpnum(DbBase db,string id)
        {
            // #temp1 totals hs_nums per set depot and SKU, then copies kf_num and p_num from
            // B_STOCK. The INNER JOIN update leaves both at 0 when there is no stock row. The
            // check hs + kf > p is the same as hs > p − kf, the cap used in AutoHSSave. Example:
            // hs 4, kf 10 and p 12 give 14 > 12, so the row is returned.
            var sql = @"

IF OBJECT_ID(N'tempdb.dbo.#temp1') IS NOT NULL DROP TABLE #temp1;
SELECT b.setdepot_id,a.clothing_id,c.clothingid,c.styleid,sum(a.nums) as hs_nums,0 as kf_num,0 as p_num
INTO #temp1
FROM c_hr_first_fhsub a
LEFT JOIN c_hr_first_fh b ON a.code=b.id
LEFT JOIN b_clothing c ON a.clothing_id=c.id
where a.code=@code
GROUP BY b.setdepot_id,a.clothing_id,c.clothingid,c.styleid

UPDATE A SET A.kf_num=b.kf_num,a.p_num=b.p_num
FROM #temp1 A INNER JOIN B_STOCK B ON (A.clothing_id=b.clothing_id and b.depot_id=a.setdepot_id)

SELECT A.*
FROM #temp1 A
WHERE ISNULL(A.HS_NUMS,0)+ISNULL(A.KF_NUM,0)>ISNULL(A.P_NUM,0)

";
            // Rows come back with all #temp1 columns.
            return db.Query(sql, new { code = id });
        }
        #endregion

        #region 生成调拨单
        /// <summary>
        /// Runs a caller-built SQL statement with no parameters. Any values must already be inside
        /// the string.
        /// </summary>
        public void createMoveBill(DbBase db, string sql)
        {
            db.Execute(sql, new { });
        }


        #endregion
        #region 分货明细表头
        /// <summary>
        /// Returns the distinct sizes that appear as column headers of the detail grid. A size is
        /// included only if some active or inactive region has demand for the style, colour and
        /// size.
        /// </summary>
        public DbArray getHSMXBsizes(DbBase db,string code)
        {
            // Sizes are expanded from b_stylesubs and colours from b_stylesubc for each selected
            // style, then matched to demand rows by style, colour and size. The condition h.code
            // IS NOT NULL drops combinations with no demand in a known region. The rows are
            // ordered by size showorder.
            var sql = @"
SELECT 
DISTINCT(f.sizeid),f.showorder
FROM dbo.c_hr_first_fhstyle a 
LEFT JOIN b_style b ON a.style_id=b.id
LEFT JOIN b_stylesubc c ON a.style_id=c.style_id
LEFT JOIN b_stylesubs d ON a.style_id=d.style_id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON d.size_id=f.id
LEFT JOIN 
(
    --需求数
    select
    aa.regiondpt_id as depot_id,
    aa.clothing_id,
    bb.style_id,bb.color_id,bb.size_id
    from
    dbo.view_vfh_nums_xq aa INNER JOIN b_clothing bb on aa.clothing_id=bb.id
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.regiondpt_id,aa.clothing_id,bb.style_id,bb.color_id,bb.size_id
) AS g ON g.style_id=a.style_id AND g.color_id=c.color_id AND g.size_id=d.size_id
LEFT JOIN dbo.c_hr_virtual_regiondpt h ON g.depot_id=h.id
WHERE a.code=@code AND h.code IS NOT NULL
ORDER BY f.showorder
";
            // The bill id is the only parameter.
            return db.Query(sql, new { code});
        }

        /// <summary>
        /// Same size header as getHSMXBsizes, except that demand is read from view_vfh_jhf_nums_xq.
        /// </summary>
        public DbArray getHSMXBsizes_JHF(DbBase db, string code)
        {
            // Only the demand view differs from getHSMXBsizes.
            var sql = @"
SELECT 
DISTINCT(f.sizeid),f.showorder
FROM dbo.c_hr_first_fhstyle a 
LEFT JOIN b_style b ON a.style_id=b.id
LEFT JOIN b_stylesubc c ON a.style_id=c.style_id
LEFT JOIN b_stylesubs d ON a.style_id=d.style_id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON d.size_id=f.id
LEFT JOIN 
(
    --需求数
    select
    aa.regiondpt_id as depot_id,
    aa.clothing_id,
    bb.style_id,bb.color_id,bb.size_id
    from
    dbo.view_vfh_jhf_nums_xq aa INNER JOIN b_clothing bb on aa.clothing_id=bb.id
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.regiondpt_id,aa.clothing_id,bb.style_id,bb.color_id,bb.size_id
) AS g ON g.style_id=a.style_id AND g.color_id=c.color_id AND g.size_id=d.size_id
LEFT JOIN dbo.c_hr_virtual_regiondpt h ON g.depot_id=h.id
WHERE a.code=@code AND h.code IS NOT NULL
ORDER BY f.showorder
";
            // Same parameter as getHSMXBsizes.
            return db.Query(sql, new { code });
        }

        #endregion 
        #region 分货明细表身
        /// <summary>
        /// Builds the body of the detail grid. It has one row per style, colour and region, and per
        /// size columns for this bill, shortfall, allocated and demand, plus totals.
        /// </summary>
        public DbArray getHSMXBdatas(DbBase db, string code)
        {
            // #tmp collects four kinds of row, each with its own showorder and sizeid prefix. 需求
            // (4, xq_) is demand for every active region and SKU, and may be NULL. 本单 (1, bd_) is
            // this bill's quantities. 已分 (3, yf_) is allocated counts, present only where the
            // allocated view has rows. 欠分 (2, qf_) is derived from each 需求 row minus the matching
            // 已分 row, with qf_ replacing xq_. Example: demand 10 with 4 allocated gives qf_M 6.
            // The prefix means each size gives four columns, such as bd_M, qf_M, yf_M and xq_M,
            // ordered by kind and then by size. bd_total, qf_total, yf_total and xq_total sum each
            // kind. [小计] adds all four kinds together. The rows are ordered by region code and
            // style.
            var sql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
[typename] VARCHAR(50),
[showorder] int,
 [styleid] VARCHAR(50),
 [stylename] VARCHAR(50),
 [colorid] VARCHAR(50),
 [colorname] VARCHAR(50),
  [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [nums] INT
)
INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'需求',
4,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'xq_'+f.sizeid,
c.code depotid,
c.name AS depotname,
g.x_nums

FROM dbo.c_hr_first_fhstyle a 
inner join b_clothing d on a.style_id=d.style_id
inner JOIN b_style b ON d.style_id=b.id
inner JOIN b_color e ON d.color_id=e.id
inner JOIN b_size f ON d.size_id=f.id
inner JOIN 
(
    select aa.*
    from c_hr_virtual_regiondpt aa
    where aa.states=1
)c on (1=1)
LEFT JOIN 
(
    --需求数
    select aa.regiondpt_id,aa.clothing_id,sum(aa.nums) as x_nums
    from dbo.view_vfh_nums_xq aa
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.regiondpt_id,aa.clothing_id
) AS g ON (c.id=g.regiondpt_id and d.id=g.clothing_id)
WHERE a.code=@code
and b.styleid is not null

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'本单',
1,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'bd_'+f.sizeid,
h.code as depotid,
h.name AS depotname,
g.nums
FROM dbo.c_hr_first_fhstyle a 
LEFT JOIN b_style b ON a.style_id=b.id
LEFT JOIN b_stylesubc c ON a.style_id=c.style_id
LEFT JOIN b_stylesubs d ON a.style_id=d.style_id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON d.size_id=f.id
LEFT JOIN 
(
        select
        quotasub.regiondpt_id as depot_id,
        sub1.style_id,
        sub1.color_id,
        sub1.size_id,
        quotasub.nums as nums
        from 
        c_hr_first_fhsub quotasub
        left join b_clothing sub1 on sub1.id=quotasub.clothing_id
        WHERE quotasub.code=@code
) AS g ON g.style_id=a.style_id AND g.color_id=c.color_id AND g.size_id=d.size_id
LEFT JOIN dbo.c_hr_virtual_regiondpt h ON g.depot_id=h.id
WHERE a.code=@code
AND h.code IS NOT NULL

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'已分',
3,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'yf_'+f.sizeid,
c.code depotid,
c.name AS depotname,
isnull(g.yf_nums,0)as yf_nums
FROM dbo.c_hr_first_fhstyle a 
inner join b_clothing d on a.style_id=d.style_id
inner JOIN b_style b ON d.style_id=b.id
inner JOIN b_color e ON d.color_id=e.id
inner JOIN b_size f ON d.size_id=f.id
inner JOIN 
(
    select aa.*
    from c_hr_virtual_regiondpt aa
    where aa.states=1
)c on (1=1)
INNER JOIN 
(
    --已分
    select aa.regiondpt_id,aa.clothing_id,sum(aa.nums) as yf_nums
    from dbo.view_vfh_nums_yf aa
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.regiondpt_id,aa.clothing_id
) AS g ON (c.id=g.regiondpt_id and d.id=g.clothing_id)
WHERE a.code=@code and b.styleid is not null

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'欠分',
2,
a.styleid,
a.stylename,
a.colorid,
a.colorname,
a.size_id,
REPLACE(a.sizeid,'xq_','qf_'),
a.depotid,
a.depotname,
ISNULL(a.nums,0)-ISNULL(b.nums,0) AS nums
FROM #tmp a LEFT JOIN #tmp b on(b.showorder=3 and a.depotid=b.depotid and a.styleid=b.styleid and a.colorid=b.colorid and a.size_id=b.size_id)
where a.showorder=4 

--SELECT * FROM #tmp

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(#tmp.showorder), MAX(b.showorder)
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=1 then [nums] else 0 end) as '+QUOTENAME('bd_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=2 then [nums] else 0 end) as '+QUOTENAME('qf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=3 then [nums] else 0 end) as '+QUOTENAME('yf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=4 then [nums] else 0 end) as '+QUOTENAME('xq_total') 
SELECT @sql='select [styleid],[stylename],[colorid],[colorname],[depotid],[depotname],'+@sql+',sum([nums]) as [小计] from #tmp where styleid is not null group by [styleid],[stylename],[colorid],[colorname],[depotid],[depotname]  order by depotid,styleid '
--PRINT @sql
EXEC(@sql)
";
            // The bill id is the only parameter.
            return db.Query(sql, new { code });
        }

        /// <summary>
        /// Same grid as getHSMXBdatas, except that demand rows come from view_vfh_jhf_nums_xq. The
        /// allocated rows use the same view as getHSMXBdatas.
        /// </summary>
        public DbArray getHSMXBdatas_JHF(DbBase db, string code)
        {
            // Only the 需求 insert differs from getHSMXBdatas. The 欠分 rows are therefore computed
            // against this other demand.
            var sql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
[typename] VARCHAR(50),
[showorder] int,
 [styleid] VARCHAR(50),
 [stylename] VARCHAR(50),
 [colorid] VARCHAR(50),
 [colorname] VARCHAR(50),
  [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [nums] INT
)
INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'需求',
4,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'xq_'+f.sizeid,
c.code depotid,
c.name AS depotname,
g.x_nums

FROM dbo.c_hr_first_fhstyle a 
inner join b_clothing d on a.style_id=d.style_id
inner JOIN b_style b ON d.style_id=b.id
inner JOIN b_color e ON d.color_id=e.id
inner JOIN b_size f ON d.size_id=f.id
inner JOIN 
(
    select aa.*
    from c_hr_virtual_regiondpt aa
    where aa.states=1
)c on (1=1)
LEFT JOIN 
(
    --需求数
    select aa.regiondpt_id,aa.clothing_id,sum(aa.nums) as x_nums
    from dbo.view_vfh_jhf_nums_xq aa
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.regiondpt_id,aa.clothing_id
) AS g ON (c.id=g.regiondpt_id and d.id=g.clothing_id)
WHERE a.code=@code
and b.styleid is not null

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'本单',
1,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'bd_'+f.sizeid,
h.code as depotid,
h.name AS depotname,
g.nums
FROM dbo.c_hr_first_fhstyle a 
LEFT JOIN b_style b ON a.style_id=b.id
LEFT JOIN b_stylesubc c ON a.style_id=c.style_id
LEFT JOIN b_stylesubs d ON a.style_id=d.style_id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON d.size_id=f.id
LEFT JOIN 
(
        select
        quotasub.regiondpt_id as depot_id,
        sub1.style_id,
        sub1.color_id,
        sub1.size_id,
        quotasub.nums as nums
        from 
        c_hr_first_fhsub quotasub
        left join b_clothing sub1 on sub1.id=quotasub.clothing_id
        WHERE quotasub.code=@code
) AS g ON g.style_id=a.style_id AND g.color_id=c.color_id AND g.size_id=d.size_id
LEFT JOIN dbo.c_hr_virtual_regiondpt h ON g.depot_id=h.id
WHERE a.code=@code
AND h.code IS NOT NULL

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'已分',
3,
b.styleid,
b.s_name AS stylename,
e.colorid,
e.colorname,
f.id,
'yf_'+f.sizeid,
c.code depotid,
c.name AS depotname,
isnull(g.yf_nums,0)as yf_nums
FROM dbo.c_hr_first_fhstyle a 
inner join b_clothing d on a.style_id=d.style_id
inner JOIN b_style b ON d.style_id=b.id
inner JOIN b_color e ON d.color_id=e.id
inner JOIN b_size f ON d.size_id=f.id
inner JOIN 
(
    select aa.*
    from c_hr_virtual_regiondpt aa
    where aa.states=1
)c on (1=1)
INNER JOIN 
(
    --已分
    select aa.regiondpt_id,aa.clothing_id,sum(aa.nums) as yf_nums
    from dbo.view_vfh_nums_yf aa
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    group by aa.regiondpt_id,aa.clothing_id
) AS g ON (c.id=g.regiondpt_id and d.id=g.clothing_id)
WHERE a.code=@code and b.styleid is not null

INSERT INTO #tmp(typename,showorder, styleid ,stylename ,colorid ,colorname ,size_id,sizeid ,depotid ,depotname ,nums)
SELECT 
'欠分',
2,
a.styleid,
a.stylename,
a.colorid,
a.colorname,
a.size_id,
REPLACE(a.sizeid,'xq_','qf_'),
a.depotid,
a.depotname,
ISNULL(a.nums,0)-ISNULL(b.nums,0) AS nums
FROM #tmp a LEFT JOIN #tmp b on(b.showorder=3 and a.depotid=b.depotid and a.styleid=b.styleid and a.colorid=b.colorid and a.size_id=b.size_id)
where a.showorder=4 

--SELECT * FROM #tmp

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(#tmp.showorder), MAX(b.showorder)
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=1 then [nums] else 0 end) as '+QUOTENAME('bd_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=2 then [nums] else 0 end) as '+QUOTENAME('qf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=3 then [nums] else 0 end) as '+QUOTENAME('yf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [showorder]=4 then [nums] else 0 end) as '+QUOTENAME('xq_total') 
SELECT @sql='select [styleid],[stylename],[colorid],[colorname],[depotid],[depotname],'+@sql+',sum([nums]) as [小计] from #tmp where styleid is not null group by [styleid],[stylename],[colorid],[colorname],[depotid],[depotname]  order by depotid,styleid '
--PRINT @sql
EXEC(@sql)
";
            // Same parameter as getHSMXBdatas.
            return db.Query(sql, new { code });
        }

        #endregion


        #region 打开单据时获取单据的明细
        /// <summary>
        /// Returns at most one id from tablename where code matches and nums is positive. A
        /// non-empty result shows that the bill has at least one positive detail row.
        /// </summary>
        public DbArray GetBillSubs(DbBase db, string tablename, string id)
        {
            // As with GetBillStates, the table name is pasted in directly and must have id, code
            // and nums columns.
            string sql = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
", tablename);
            // id binds to @id, which is compared with code.
            return db.Query(sql, new
            {
                id
            });
        }
        #endregion

        #region 带出区域数据
        /// <summary>
        /// For one region, style and colour, returns each SKU's region stock, recovery depot
        /// figures, this bill's quantity, and the quantity still recoverable.
        /// </summary>
        public DbArray GetRowDatas(DbBase db, string code, string hsdepot_id, string depot_id, string style_id, string color_id)
        {
            // #TMP1 has one row per SKU of the style and colour, but only when depot_id matches a
            // region row. The zero defaults stay in place wherever the INNER JOIN updates find no
            // source row. cy_nums is kp_nums − kf_nums at hsdepot_id, and khs_nums is
            // min(vkf_nums, cy_nums) − bc_nums. Example: region 8, depot p 20 and kf 15 give cy 5;
            // min(8, 5) is 5; minus bc 2 leaves 3. The result is not floored, so it can go
            // negative.
            var sql = string.Format(@"
--SKU
IF OBJECT_ID(N'tempdb.dbo.#TMP1') IS NOT NULL DROP TABLE #TMP1;
SELECT A.ID AS clothing_id,
CAST(0 AS INT) AS vkf_nums,--区域可分
CAST(0 AS INT) AS kp_nums,--回收仓可配
CAST(0 AS INT) AS kf_nums,--回收仓可分
CAST(0 AS INT) AS cy_nums,--差异数=回收仓可配-回收仓可分
CAST(0 AS INT) AS bc_nums,--本次回收
CAST(0 AS INT) AS khs_nums--可回收 = MIN(区域可分,差异数) - 本次回收
INTO #TMP1
FROM B_CLOTHING A(NOLOCK) INNER JOIN c_hr_virtual_regiondpt B(NOLOCK) ON(1=1)
WHERE B.ID=@depot_id AND A.STYLE_ID=@style_id AND A.color_id=@color_id

--区域可分
IF OBJECT_ID(N'tempdb.dbo.#TMP2') IS NOT NULL DROP TABLE #TMP2;
SELECT B.ID AS clothing_id,SUM(A.KF_NUM) AS vkf_nums
INTO #TMP2
FROM C_HR_B_STOCK A(NOLOCK) INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.DEPOT_ID=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--回收仓可配 回收仓可分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT B.ID AS clothing_id,SUM(A.P_NUM) AS kp_nums,SUM(A.KF_NUM) AS kf_nums
INTO #TMP3
FROM B_STOCK A(NOLOCK) INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.DEPOT_ID=@hsdepot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--本次
IF OBJECT_ID(N'tempdb.dbo.#TMP4') IS NOT NULL DROP TABLE #TMP4;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS bc_nums
INTO #TMP4
FROM c_hr_first_fhsub A 
INNER JOIN c_hr_first_fh C ON A.CODE=C.ID  
INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.CODE=@code
AND A.REGIONDPT_ID=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--更新数据
UPDATE A SET A.VKF_NUMS=B.VKF_NUMS FROM #TMP1 A INNER JOIN #TMP2 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.KP_NUMS=B.KP_NUMS,A.KF_NUMS=B.KF_NUMS,A.CY_NUMS=ISNULL(B.KP_NUMS,0)-ISNULL(B.KF_NUMS,0) FROM #TMP1 A INNER JOIN #TMP3 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.BC_NUMS=B.BC_NUMS FROM #TMP1 A INNER JOIN #TMP4 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.KHS_NUMS=CASE WHEN ISNULL(A.VKF_NUMS,0)>ISNULL(A.CY_NUMS,0) THEN ISNULL(A.CY_NUMS,0) ELSE ISNULL(A.VKF_NUMS,0) END - ISNULL(A.BC_NUMS,0) FROM #TMP1 A;

SELECT * FROM #TMP1;
");
            // code selects this bill's rows, hsdepot_id the B_STOCK depot, and depot_id the
            // region.
            return db.Query(sql, new { code,hsdepot_id,depot_id,style_id,color_id});
        }
        #endregion
    }
}
