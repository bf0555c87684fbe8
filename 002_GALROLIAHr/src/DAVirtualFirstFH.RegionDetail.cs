/*
 * Builds and runs T-SQL batches that serve region-level allocation bills for one style and color.
 * They list active virtual region depots, assemble per-size rows from stock, demand and allocated
 * views and the bill's sub rows, pivot source bills into one column per size, and return bill
 * lines whose quantity exceeds available stock or owed demand. Most methods create session temp
 * tables, fill them in ordered insert steps tagged by a typename column, and end with a select, so
 * each batch runs as a single command on the given DbBase. Two methods splice a caller-supplied
 * view name into the SQL, and both pass it through CheckViewName first.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    public partial class DAVirtualFirstFH
    {
        /// <summary>
        /// Returns active region depots (states=1) ordered by code; passing itemtype 100023 makes
        /// the OR branch true for every row, so depots of all item types come back instead of one
        /// type.
        /// </summary>
        public DbArray GetVRegionDpt(DbBase db,int itemtype)
        {
            string sql = @"
SELECT a.id as depot_id,a.states,a.code as depotid,a.name as depotname
FROM c_hr_virtual_regiondpt a
where a.states=1
AND (a.itemtype=@itemtype OR @itemtype=100023)
ORDER BY a.code asc;";

            return db.Query(sql,new { itemtype = itemtype });
        }

        public DbArray GetVRegionFHDetail(DbBase db, string id, string setdepot_id, string style_id, string color_id)
        {
            // Fills #tmp with three row groups told apart by typename: available stock per SKU at
            // the shipping depot, this bill's allocation lines, and owed quantities per region
            // depot. Because stock is left-joined, a SKU with no stock row still appears with null
            // depot columns and null nums. Owed rows cross join every SKU of the style and color
            // with every active region depot, and nums is demand minus allocated with missing
            // sides treated as 0: demand 10 and allocated 4 give 6, while no demand and allocated
            // 3 give -3.
            string sql = string.Format(@"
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
b.depotid,
b.s_name as depotname,
a.id as clothing_id,
d.id as size_id,
d.sizeid,
d.sizename,
'可分',
v.kf_num
from b_clothing a 
left join view_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
left join b_depot b on v.depot_id=b.id
left join b_size d on a.size_id=d.id
where a.style_id=@style_id and a.color_id=@color_id

--本单分货数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.regiondpt_id,
b.code as depotid,
b.name as depotname,
c.id as clothing_id,
c.size_id,
d.sizeid,
d.sizename,
'分货',
a.nums
from c_hr_first_fhsub a 
left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_size d on c.size_id=d.id
where a.code=@code


--需求数
IF OBJECT_ID(N'tempdb.dbo.#TMP_XQ') IS NOT NULL DROP TABLE #TMP_XQ;
SELECT
aa.regiondpt_id as depot_id,
aa.clothing_id,
sum(aa.nums) as x_nums
INTO #TMP_XQ
FROM 
dbo.view_vfh_nums_xq aa
INNER JOIN b_clothing bb on bb.id=aa.clothing_id
WHERE 1=1
AND aa.style_id=@style_id and bb.color_id=@color_id
GROUP BY aa.regiondpt_id,aa.style_id,aa.clothing_id

--已分数
IF OBJECT_ID(N'tempdb.dbo.#TMP_YF') IS NOT NULL DROP TABLE #TMP_YF;
SELECT
aa.regiondpt_id as depot_id,
aa.clothing_id,
sum(aa.nums) as yf_nums
INTO #TMP_YF
FROM 
dbo.view_vfh_nums_yf aa
INNER JOIN b_clothing bb on bb.id=aa.clothing_id
WHERE 1=1
AND aa.style_id=@style_id and bb.color_id=@color_id
GROUP BY aa.regiondpt_id,aa.style_id,aa.clothing_id

--欠分数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
f.id,
f.code as depotid,
f.name as depotname,
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'欠分',
(ISNULL(c.x_nums,0)-ISNULL(d.yf_nums,0)) as nums
from b_clothing a 
INNER JOIN b_size b on a.size_id=b.id
INNER JOIN c_hr_virtual_regiondpt f on 1=1
LEFT JOIN #TMP_XQ c on (a.id = c.clothing_id and f.id=c.depot_id)
LEFT JOIN #TMP_YF d on (a.id = d.clothing_id and f.id=d.depot_id)
where a.style_id=@style_id 
and a.color_id=@color_id
AND EXISTS(SELECT 1 FROM c_hr_virtual_regiondpt aa where aa.states=1 and aa.id=f.id)

select * from #tmp;
");
            // The bill id binds to @code, and setdepot_id binds to @depot_id, which this SQL uses
            // only to pick the stock depot for the available rows.
            return db.Query(sql,new { code = id, style_id = style_id, color_id = color_id, depot_id = setdepot_id });
        }

        public DbArray GetVRegionFHDetail_JHF(DbBase db, string id, string setdepot_id, string style_id, string color_id)
        {
            // Same three-group result as GetVRegionFHDetail, except demand is read from
            // view_vfh_jhf_nums_xq; allocated still comes from view_vfh_nums_yf, so changes to the
            // shared steps must be made in both methods.
            string sql = string.Format(@"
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
b.depotid,
b.s_name as depotname,
a.id as clothing_id,
d.id as size_id,
d.sizeid,
d.sizename,
'可分',
v.kf_num
from b_clothing a 
left join view_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
left join b_depot b on v.depot_id=b.id
left join b_size d on a.size_id=d.id
where a.style_id=@style_id and a.color_id=@color_id

--本单分货数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.regiondpt_id,
b.code as depotid,
b.name as depotname,
c.id as clothing_id,
c.size_id,
d.sizeid,
d.sizename,
'分货',
a.nums
from c_hr_first_fhsub a 
left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_size d on c.size_id=d.id
where a.code=@code

--需求数
IF OBJECT_ID(N'tempdb.dbo.#TMP_XQ') IS NOT NULL DROP TABLE #TMP_XQ;
SELECT
aa.regiondpt_id as depot_id,
aa.clothing_id,
sum(aa.nums) as x_nums
INTO #TMP_XQ
FROM 
dbo.view_vfh_jhf_nums_xq aa
INNER JOIN b_clothing bb on bb.id=aa.clothing_id
WHERE 1=1
AND aa.style_id=@style_id and bb.color_id=@color_id
GROUP BY aa.regiondpt_id,aa.style_id,aa.clothing_id

--已分数
IF OBJECT_ID(N'tempdb.dbo.#TMP_YF') IS NOT NULL DROP TABLE #TMP_YF;
SELECT
aa.regiondpt_id as depot_id,
aa.clothing_id,
sum(aa.nums) as yf_nums
INTO #TMP_YF
FROM 
dbo.view_vfh_nums_yf aa
INNER JOIN b_clothing bb on bb.id=aa.clothing_id
WHERE 1=1
AND aa.style_id=@style_id and bb.color_id=@color_id
GROUP BY aa.regiondpt_id,aa.style_id,aa.clothing_id

--欠分数据
insert into #tmp(depot_id,depotid,depotname,clothing_id,size_id,sizeid,sizename,typename,nums)
select 
f.id,
f.code as depotid,
f.name as depotname,
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'欠分',
(ISNULL(c.x_nums,0)-ISNULL(d.yf_nums,0)) as nums
from b_clothing a 
INNER JOIN b_size b on a.size_id=b.id
INNER JOIN c_hr_virtual_regiondpt f on 1=1
LEFT JOIN #TMP_XQ c on (a.id = c.clothing_id and f.id=c.depot_id)
LEFT JOIN #TMP_YF d on (a.id = d.clothing_id and f.id=d.depot_id)
where a.style_id=@style_id 
and a.color_id=@color_id
AND EXISTS(SELECT 1 FROM c_hr_virtual_regiondpt aa where aa.states=1 and aa.id=f.id)

select * from #tmp;
");
            return db.Query(sql, new { code = id, style_id = style_id, color_id = color_id, depot_id = setdepot_id });
        }

        public void SaveSub(DbBase db,string sql, string code, string style_id, string style_code, string depot_id, string color_id)
        {
            // Runs the caller's statement with a fixed parameter object, so the SQL may only refer
            // to @code, @style_id, @style_code, @depot_id and @color_id.
            db.Execute(sql,new { code = code, style_id = style_id, style_code = style_code, depot_id = depot_id,color_id=color_id });
        }

        public DbObject GetBCFH(DbBase db,string id,string style_id)
        {
            // ISNULL around SUM turns the empty case into 0, so a bill with no lines for the style
            // yields one row with nums 0 rather than a null value.
            string strSql = string.Format(@"
select isnull(sum(aa.nums),0) as nums
from c_hr_first_fhsub aa 
where aa.code=@code and aa.style_id=@style_id
");

            return db.Single(strSql, new { code = id, style_id = style_id });
        }

        //计算每个区域仓的需求数量
        public DbArray GetRegionSum(DbBase db,string id,string setdepot_id,string depot_id,string style_id,string color_id,string viewName)
        {
            // Must run before string.Format, because viewName replaces {0} as the demand source in
            // the FROM clause.
            CheckViewName(viewName);
            // Builds five row groups per SKU of the style and color, in this order: total demand
            // for region depot @depot_id from the given view, allocated from view_vfh_nums_yf,
            // owed, available stock and current stock at @setdepot_id. The owed step self-joins
            // #tmp on clothing_id and so depends on the first two groups already being inserted;
            // each SKU appears once per group, so the join gives one row per SKU. For example,
            // total 12 and allocated 5 give owed 7. Demand and allocated default to 0, while stock
            // rows keep null when the view has no row.
            string sql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [clothing_id] VARCHAR(50),
 [size_id] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [sizename] VARCHAR(50),
 [typename] VARCHAR(50),
 [nums] int,
)

--总需求数
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'总需求数',
ISNULL(c.x_nums,0) as nums
from b_clothing a 
left join b_size b on a.size_id=b.id
left join (
        --需求数
        SELECT
        aa.clothing_id,
        sum(aa.nums) as x_nums
        FROM 
        {0} aa
        INNER JOIN b_clothing bb on bb.id=aa.clothing_id
        WHERE 1=1
        and aa.regiondpt_id=@depot_id
        AND aa.style_id=@style_id and bb.color_id=@color_id
        GROUP BY aa.clothing_id
) c on a.id=c.clothing_id
where 
a.style_id=@style_id 
and a.color_id=@color_id

--已分明细
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.id as clothing_id,
a.size_id,
b.sizeid,
b.sizename,
'已分明细',
ISNULL(d.yf_nums,0) as nums
from b_clothing a 
left join b_size b on a.size_id=b.id
left join (
        --已分数
        SELECT
        aa.clothing_id,
        sum(aa.nums) as yf_nums
        FROM 
        dbo.view_vfh_nums_yf aa
        INNER JOIN b_clothing bb on bb.id=aa.clothing_id
        WHERE 1=1
        AND aa.regiondpt_id=@depot_id
        AND aa.style_id=@style_id and bb.color_id=@color_id
        GROUP BY aa.clothing_id
) d on (a.id=d.clothing_id)
where 
a.style_id=@style_id 
and a.color_id=@color_id

--欠分明细
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
c.clothing_id,
c.size_id,
c.sizeid,
c.sizename,
'欠分明细',
ISNULL(c.nums,0)-ISNULL(d.nums,0) as nums
from #tmp c left join #tmp d on (c.clothing_id=d.clothing_id and d.typename='已分明细')
WHERE c.typename='总需求数'

--可分库存
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.id as clothing_id,
b.id AS size_id,
b.sizeid,
b.sizename,
'可分库存',
v.kf_num as nums
from b_clothing a 
left join b_size b on a.size_id=b.id
left join view_b_stock v on(v.depot_id=@setdepot_id and v.clothing_id=a.id)
where 
a.style_id=@style_id 
and a.color_id=@color_id

--目前库存
insert into #tmp(clothing_id,size_id,sizeid,sizename,typename,nums)
select 
a.id as clothing_id,
b.id AS size_id,
b.sizeid,
b.sizename,
'目前库存',
v.k_num as nums
from b_clothing a 
left join b_size b on a.size_id=b.id
left join view_b_stock v on(v.depot_id=@setdepot_id and v.clothing_id=a.id)
where 
a.style_id=@style_id 
and a.color_id=@color_id

select * from #tmp;
",viewName);

            // depot_id selects the region depot for demand and allocated, while setdepot_id
            // selects the depot whose stock columns are read.
            return db.Query(sql, new { id = id, style_id = style_id, color_id = color_id, depot_id = depot_id, setdepot_id = setdepot_id });
        }

        public DbArray getRegionBills(DbBase db,string style_id,string depot_id,string color_id)
        {
            // Loads confirmed virtual indent lines (sure > 0) for the region depot, style and
            // color into #tmp, one row per bill and size. It then concatenates one sum(case ...)
            // column per distinct sizeid, ordered by the largest showorder among that size's rows.
            // ISNULL(@sql + ',', '') leaves the first column without a leading comma. The outer
            // statement groups by bill columns and adds a total, so sizes S, M and L become
            // columns [S], [M], [L] plus [小计]. The insert lists target columns explicitly, so the
            // x_nums alias lands in nums by position.
            string strSql = @"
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
        
        --需求数(店铺向区域仓做的【订、补、铺、买断、代销】需求数量汇总。)
        SELECT
        '备量单据' AS 'itemname',
        indent.selltype AS 'typename',
        indent.code,
        MAX(b.code) AS setdepotid,
        MAX(b.name) AS setdepotname,
        MAX(CONVERT(varchar(100), indent.sure_date, 23)) AS sure_date,
        MAX(d.styleid) AS styleid,
        MAX(e.colorid) AS colorid,
        MAX(f.sizeid) AS sizeid,
        MAX(f.id) AS size_id,
        isnull(sum(indentsub.nums),0) as x_nums
        from 
        c_hr_virtual_indent indent
        left join c_hr_virtual_indentsub indentsub on indent.id=indentsub.code
        left join b_clothing sub1 on sub1.id=indentsub.clothing_id
        LEFT JOIN c_hr_virtual_regiondpt b ON indent.regiondpt_id=b.id
        LEFT JOIN b_style d on sub1.style_id=d.id
        LEFT JOIN b_color e ON sub1.color_id=e.id
        LEFT JOIN b_size f ON sub1.size_id=f.id
        where isnull(indent.sure,0)>0 
        and indent.regiondpt_id=@depot_id
        and sub1.style_id=@style_id and sub1.color_id=@color_id
        GROUP BY indent.code,indent.selltype,indent.regiondpt_id,sub1.style_id,sub1.color_id,sub1.size_id,f.showorder

--SELECT * FROM #tmp
declare @sql varchar(max)

select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)

--select @sql=@sql+','+CHAR(13)+'sum(case when [Specific]=0 then [qty] else 0 end) as '+QUOTENAME('其它') 
SELECT @sql='select [itemname] as [需求类型],[typename] as [单据类型],[code] as [单据编号],[setdepotid] as [区域仓编号],[setdepotname] as [区域仓名称],[sure_date] as [登账日期],[styleid] as [款式编号],[colorid] as [色号],'+@sql+',sum([nums]) as [小计] from #tmp group by itemname,[typename],[code],[setdepotid],[setdepotname],[sure_date],[styleid],[colorid]'
--PRINT @sql
EXEC(@sql)
";

            // The same three values feed the insert filter; the dynamic statement run by EXEC
            // reads only #tmp, which stays visible to it within the session.
            return db.Query(strSql, new { depot_id = depot_id, style_id = style_id, color_id = color_id });
        }

        public DbArray getRegionBills_JHF(DbBase db, string style_id, string depot_id, string color_id)
        {
            // Same pivot as getRegionBills, but the source is store bills from u_indent. A store
            // is kept only when c_hr_virtual_regiondptsub links it to the region depot given as
            // @depot_id. itemname is a label chosen from d_type 0 to 4, or empty text for other
            // values, and the output columns carry store number and name instead of region depot.
            string strSql = @"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [itemname] VARCHAR(50),
 [typename] VARCHAR(50),
 [code] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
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
          depotid ,
          depotname ,
          sure_date ,
          styleid ,
          colorid ,
          sizeid,
          size_id,
          nums
        )
        
        SELECT
        CASE indent.d_type WHEN 0 THEN '订货单' 
                           WHEN 1 THEN '补货单'
                           WHEN 2 THEN '铺货单'
                           WHEN 3 THEN '代销单'
                           WHEN 4 THEN '买断单'

        ELSE '' END AS 'itemname',
        indent.selltype AS 'typename',
        indent.code,
        MAX(b.depotid) AS depotid,
        MAX(b.s_name) AS depotname,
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
        LEFT JOIN b_depot b ON indent.depot_id=b.id
        LEFT JOIN b_style d on sub1.style_id=d.id
        LEFT JOIN b_color e ON sub1.color_id=e.id
        LEFT JOIN b_size f ON sub1.size_id=f.id
        where isnull(indent.sure,0)>0
        AND EXISTS(SELECT 1 FROM c_hr_virtual_regiondptsub aa WHERE aa.CODE=@depot_id AND aa.depot_id=b.id) 
        and sub1.style_id=@style_id and sub1.color_id=@color_id
        GROUP BY indent.code,indent.d_type,indent.selltype,indent.depot_id,sub1.style_id,sub1.color_id,sub1.size_id,f.showorder

--SELECT * FROM #tmp
declare @sql varchar(max)

select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[sizeid]='''+LTRIM(#tmp.[sizeid])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[sizeid]) 
FROM #tmp LEFT JOIN b_size b ON #tmp.size_id=b.id GROUP BY #tmp.[sizeid] ORDER BY MAX(b.showorder)

--select @sql=@sql+','+CHAR(13)+'sum(case when [Specific]=0 then [qty] else 0 end) as '+QUOTENAME('其它') 
SELECT @sql='select [itemname] as [需求类型],[typename] as [单据类型],[code] as [单据编号],[depotid] as [店铺编号],[depotname] as [店铺名称],[sure_date] as [登账日期],[styleid] as [款式编号],[colorid] as [色号],'+@sql+',sum([nums]) as [小计] from #tmp group by itemname,[typename],[code],[depotid],[depotname],[sure_date],[styleid],[colorid]'
--PRINT @sql
EXEC(@sql)
";

            return db.Query(strSql, new { depot_id = depot_id, style_id = style_id, color_id = color_id });
        }


        //检查实发数和可分数
        public DbArray checkfnum(DbBase db, string id)
        {
            // Groups the bill's lines per SKU and compares their summed quantity with available
            // stock (kf_num) at the bill header's setdepot_id. MAX picks the single stock value
            // repeated on every joined line. HAVING keeps only SKUs whose bill total exceeds
            // stock, with missing stock treated as 0: bill 8 against stock 5 gives cy_nums 3.
            string strSql = @"
select a.clothing_id,s.styleid,s.s_name as stylename,
m.depotid,m.s_name depotname,
max(c.clothingid) AS clothingid,max(c.colorid) AS colorid,max(c.sizeid) AS sizeid,
sum(a.nums) as bc_nums,max(v.kf_num) as ok_nums,isnull(sum(a.nums),0)-isnull(max(v.kf_num),0) as cy_nums
from c_hr_first_fhsub a
LEFT JOIN c_hr_first_fh b ON a.code=b.id
LEFT JOIN view_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=b.setdepot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
left join b_depot m on m.id=b.setdepot_id
left join b_style s on s.id=c.style_id
where a.code=@code
group by a.clothing_id,s.styleid,s.s_name,m.depotid,m.s_name
HAVING sum(a.nums)>isnull(MAX(v.kf_num),0)

";
            return db.Query(strSql, new { code = id });
        }

        /// <summary>
        /// 按照类型检查每个店铺的欠分数量
        /// </summary>
        public DbArray checkItemQfnum(DbBase db, string id)
        {
            // Aggregates bill quantity per itemtype, region depot and SKU, then reads demand and
            // allocated from the item-level views for exactly those keys. The left joins with SUM
            // can yield null, which later ISNULL calls treat as 0. Owed is demand minus allocated,
            // and the difference is bill minus owed. Only rows where the bill exceeds owed are
            // returned: demand 10, allocated 6, owed 4 and bill 5 give cy_nums 1. ok_nums carries
            // the owed amount, and depotname prefixes the region name with the itemtype.
            string sql = string.Format(@"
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
UPDATE aa SET aa.cy_nums=ISNULL(aa.bc_nums,0)-ISNULL(aa.qf_nums,0) FROM #temp_data aa;

SELECT b.code as depotid,a.itemtype+'-'+b.name as depotname,c.clothingid,d.styleid,d.s_name as stylename,c.colorid,c.sizeid,
a.bc_nums,a.qf_nums as ok_nums,a.cy_nums
FROM #temp_data a
LEFT JOIN c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
LEFT JOIN b_clothing c on a.clothing_id=c.id
LEFT JOIN b_style d on c.style_id=d.id
WHERE a.cy_nums>0
ORDER BY b.code,d.styleid,c.clothingid
");

            // The bill id binds to @code, which filters c_hr_first_fhsub.
            return db.Query(sql, new { code = id });
        }

        //检查区域仓单店的备量单与分货单的差异
        public DbArray checkqfnum(DbBase db, string id, string viewName)
        {
            // Validated first because viewName is formatted in as the demand source of the first
            // MERGE.
            CheckViewName(viewName);
            // Seeds #TEMP with each bill line's region depot, SKU and quantity. The first MERGE
            // adds demand from the given view into ok_nums, and the second subtracts allocated
            // from view_vfh_nums_yf. Both treat a null ok_nums as 0, and neither inserts rows,
            // since only WHEN MATCHED is present. cy_nums is bill minus owed, and only positive
            // differences are returned: demand 9, allocated 4 and bill 7 give ok_nums 5 and
            // cy_nums 2. A line with neither demand nor allocated keeps a null ok_nums, so its
            // difference is the full bill quantity.
            string sql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#TEMP') IS NOT NULL DROP TABLE #TEMP;
CREATE TABLE #TEMP
(
 [depot_id] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [bc_nums] int,
 [ok_nums] int,
 [cy_nums] int,
)

--店铺+SKU
INSERT INTO #TEMP(depot_id,clothing_id,bc_nums)
SELECT regiondpt_id,clothing_id,nums FROM c_hr_first_fhsub WHERE CODE=@CODE

--需求
MERGE INTO #TEMP t
USING
(
	SELECT aa.regiondpt_id as depot_id,aa.clothing_id,SUM(aa.nums) as nums
	FROM {0} aa
	WHERE 1=1
	AND EXISTS (SELECT 1 FROM #TEMP m WHERE m.depot_id=aa.regiondpt_id AND m.clothing_id=aa.clothing_id)
	GROUP BY aa.regiondpt_id,aa.clothing_id
) AS s ON(t.depot_id=s.depot_id AND t.clothing_id=s.clothing_id)
WHEN MATCHED THEN UPDATE SET t.ok_nums=ISNULL(t.ok_nums,0)+s.nums;

--已分
MERGE INTO #TEMP t
USING
(
	SELECT aa.regiondpt_id as depot_id,aa.clothing_id,SUM(aa.nums) as nums
	FROM view_vfh_nums_yf aa
	WHERE 1=1
	AND EXISTS (SELECT 1 FROM #TEMP m WHERE m.depot_id=aa.regiondpt_id AND m.clothing_id=aa.clothing_id)
	GROUP BY aa.regiondpt_id,aa.clothing_id
) AS s ON(t.depot_id=s.depot_id AND t.clothing_id=s.clothing_id)
WHEN MATCHED THEN UPDATE SET t.ok_nums=ISNULL(t.ok_nums,0)-s.nums;

--更新差异数量
UPDATE aa SET aa.cy_nums=ISNULL(aa.bc_nums,0)-ISNULL(aa.ok_nums,0) FROM #TEMP aa;

SELECT b.code as depotid,b.name as depotname,c.clothingid,d.styleid,d.s_name as stylename,c.colorid,c.sizeid,
a.bc_nums,a.ok_nums,a.cy_nums
FROM #TEMP a
LEFT JOIN c_hr_virtual_regiondpt b on a.depot_id=b.id
LEFT JOIN b_clothing c on a.clothing_id=c.id
LEFT JOIN b_style d on c.style_id=d.id
WHERE a.cy_nums>0
ORDER BY b.code,d.styleid,c.clothingid
",viewName);
            return db.Query(sql, new { code = id });
        }

        public int edit(DbBase db, object values, object where)
        {
            // Passes values and the where filter straight to DbBase.Update against the bill header
            // table c_hr_first_fh and returns the integer that call reports.
            return db.Update("c_hr_first_fh", values, where);
        }

        private static void CheckViewName(string viewName)
        {
            // Accepts only names made entirely of letters, digits, underscores, dots and square
            // brackets, so "dbo.view_vfh_nums_xq" passes while a name with a space or quote throws
            // ArgumentException; null or empty input skips the check.
            if (!string.IsNullOrEmpty(viewName) && !Regex.IsMatch(viewName, @"^[A-Za-z0-9_\.\[\]]+$"))
                throw new ArgumentException("Invalid view name.", "viewName");
        }
    }
}
