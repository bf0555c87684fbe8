/*
 * Reads and writes distribution bills: a header row in c_hr_first_fh and child rows in
 * c_hr_first_fhdpt (regions), c_hr_first_fhstyle (styles) and c_hr_first_fhsub (quantity lines),
 * each tied to the header through its code column. Most read methods fill a temp table with
 * labelled rows per size or per clothing item, compute derived figures such as owed = demand −
 * allocated, and then pivot them with dynamic SQL into one column per size. Every method runs its
 * own SQL on the DbBase or DbFactory the caller passes in. The only shared state is
 * view_second_yf, which the constructor picks and QueryRegion1 and QueryRegion2 splice in as the
 * source of allocated numbers. Calc and DelSelectStyles/DelSelectDpts change the style and region
 * rows, and DelSub1/DelSub2 then remove lines whose style or region row no longer exists.
 */
using System;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    public class DAVirtualChange
    {
        /// <summary>
        /// Name of the view that QueryRegion1 and QueryRegion2 read allocated quantities from,
        /// formatted into their SQL as {0}. The parameterless constructor leaves it null, so those
        /// two methods need an instance built with CloudParamEntity.
        /// </summary>
        string view_second_yf;

        public DAVirtualChange() { }

        public DAVirtualChange(CloudParamEntity p)
        {
            // The boolean system parameter "P1005013" chooses between the two allocated-quantity
            // views. True selects the name ending in yf2, and false or unset selects the plain yf
            // view.
            view_second_yf = p.SystemParams.GetBoolean("P1005013")
                ? "view_vfh_nums_second_item_yf2"
                : "view_vfh_nums_second_item_yf"
                ;
        }

        #region 查询一次表头

        #region 获取一次基本信息

        #region 获取大区库区

        /// <summary>
        /// Lists every virtual region depot in c_hr_virtual_regiondpt, sorted by showorder. code
        /// and name are renamed to depotid and depotname, the same aliases the detail grids use.
        /// </summary>
        public DbArray GetRegionDpt(DbBase db)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT a.id,a.states,a.depot_id,a.showorder,
a.code depotid,a.name as depotname
FROM c_hr_virtual_regiondpt a
ORDER BY a.showorder asc");
            // The empty anonymous object is passed because the query has no parameters.
            return db.Query(sql.ToString(), new { });
        }
        #endregion
        #region 获明细数据 SS

        public DbArray GetStyleSizeDetail(DbBase db, string id, string style_id, string depot_id, string color_id)
        {
            // Row 01 sums the demand view per clothing item for the region, then groups by size.
            // Its LEFT JOIN keeps sizes with no demand, where SUM gives NULL. Row 03 is computed
            // from rows 01 and 02 already in #tmp, so it must run after them. Example: demand 10
            // and allocated 4 for size M gives owed 6, and a missing 02 row counts as 0 through
            // isnull. Row 04 sums fhsub lines for the bill across all its regions. The final block
            // builds a sum(case…) column per sizeid, ordered by b_size.showorder, and runs it with
            // EXEC.
            string sql = string.Format(@"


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

--尺码的需求明细 需求数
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
    select aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_vfh_nums_xq aa
    where aa.style_id=@style_id and aa.regiondpt_id=@depot_id
    GROUP BY aa.clothing_id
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
isnull(sum(k.nums),0),
2
from 
b_clothing c 
left join 
(   
    select aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_vfh_nums_yf aa
    where aa.style_id=@style_id and aa.regiondpt_id=@depot_id
    GROUP BY aa.clothing_id
) k on k.clothing_id=c.id
where 
c.style_id=@style_id and c.color_id=@color_id
group by c.style_id,c.size_id,c.sizeid

--尺码的欠分明细
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'03',
'欠分明细' as itemname,
c.size_id,
c.sizeid,
isnull(c.nums,0)-isnull(d.nums,0),
3
from 
#tmp c left join #tmp d on( c.size_id=d.size_id and d.itemcode='02')
WHERE c.itemcode='01'

--尺码的本次调整
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'04',
'本次调整' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN c_hr_first_fhsub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的可分库存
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
left join c_hr_b_stock v on (a.id=v.clothing_id and v.depot_id=@depot_id)
where a.style_id=@style_id  and a.color_id=@color_id
GROUP BY b.sizeid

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
");
            // Only code, depot_id, style_id and color_id are referenced by the SQL. id reaches it
            // under the name code.
            return db.Query(sql, new
                {
                    code = id,
                    depot_id = depot_id,
                    style_id = style_id,
                    color_id = color_id
                });
        }
        #endregion
        #region 获明细数据JHF

        /// <summary>
        /// Same five-row size grid as GetStyleSizeDetail. The only difference is that demand (row
        /// 01) comes from view_vfh_JHF_nums_xq instead of view_vfh_nums_xq. Allocated, adjustment
        /// and stock use the same sources, so changes to one method usually belong in both.
        /// </summary>
        public DbArray GetStyleSizeDetail_JHF(DbBase db, string id, string style_id, string depot_id, string color_id)
        {
            // Rows are inserted in order 01–05, and row 03 reads rows 01 and 02 from #tmp, so that
            // order must be kept. Example: JHF demand 7 and allocated 7 for a size gives owed 0
            // for that size.
            string sql = string.Format(@"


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

--尺码的需求明细 需求数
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
    select aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_vfh_JHF_nums_xq aa
    where aa.style_id=@style_id and aa.regiondpt_id=@depot_id
    GROUP BY aa.clothing_id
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
isnull(sum(k.nums),0),
2
from 
b_clothing c 
left join 
(   
    select aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_vfh_nums_yf aa
    where aa.style_id=@style_id and aa.regiondpt_id=@depot_id
    GROUP BY aa.clothing_id
) k on k.clothing_id=c.id
where 
c.style_id=@style_id and c.color_id=@color_id
group by c.style_id,c.size_id,c.sizeid

--尺码的欠分明细
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'03',
'欠分明细' as itemname,
c.size_id,
c.sizeid,
isnull(c.nums,0)-isnull(d.nums,0),
3
from 
#tmp c left join #tmp d on( c.size_id=d.size_id and d.itemcode='02')
WHERE c.itemcode='01'

--尺码的本次调整
insert into #tmp(itemcode,itemname,size_id,sizeid,nums,showorder)
select 
'04',
'本次调整' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN c_hr_first_fhsub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的可分库存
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
left join c_hr_b_stock v on (a.id=v.clothing_id and v.depot_id=@depot_id)
where a.style_id=@style_id  and a.color_id=@color_id
GROUP BY b.sizeid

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
");
            // The parameter names must match the @code, @depot_id, @style_id and @color_id
            // placeholders in the batch above.
            return db.Query(sql, new
            {
                code = id,
                depot_id = depot_id,
                style_id = style_id,
                color_id = color_id
            });
        }
        #endregion

        #endregion

        #region 获取一次SSDETAIL

        /// <summary>
        /// Lists the sizes registered for a style in b_stylesubs, in size showorder. Each size is
        /// paired with the clothing item of the given color. The join to b_clothing is a LEFT JOIN,
        /// so a size with no item in that color still appears, with a NULL clothing_id.
        /// </summary>
        public DbArray GetStyleSize(DbBase db, string style_id, string color_id)
        {
            string sql = @"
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
            // color_id is used only in the join condition, so it narrows the clothing match but
            // never removes size rows.
            return db.Query(sql, new { style_id = style_id, color_id = color_id });
        }
        #endregion


        #region 获明细数据 SS

        public DbArray GetSSDetail(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // "c_hr_first_fhdpt LEFT JOIN b_clothing ON (code=@code)" pairs each region row of
            // this bill with every clothing item. Rows of other bills get NULL clothing, and the
            // WHERE on style and color then drops them. The adjustment rows match fhsub by region
            // and item. Owed (showorder 4) is demand − allocated, looked up by itemname in #tmp,
            // so it must follow both inserts. Example: demand 12 and allocated 5 gives 7. The
            // pivot columns are named after clothing_id values, and the final SELECT drops
            // showorder 3 and orders by depotid and then figure.
            string sql = string.Format(@"

--DECLARE @code VARCHAR(100)='5074430513095216989'
--DECLARE @depot_id VARCHAR(100)='5202484211320894807'
--DECLARE @style_id VARCHAR(100)='5365017869770063619'
--DECLARE @color_id VARCHAR(100)='5070407671488209984'

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [st_level] VARCHAR(50),
 [itemname] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的本次调整
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
b.depot_id,
MAX(d.code),
MAX(d.name),
MAX(d.showorder),
'本次调整' as itemname,
a.id,
SUM(sub.nums),
1
FROM 
c_hr_first_fhdpt b LEFT JOIN b_clothing a ON(b.code=@code)
LEFT JOIN c_hr_first_fhsub sub ON (b.depot_id=sub.regiondpt_id and a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN c_hr_virtual_regiondpt d ON b.depot_id=d.id
where a.style_id=@style_id AND a.color_id=@color_id
GROUP BY b.depot_id,a.id

--尺码的需求明细 
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.code),
MAX(e.name),
MAX(e.showorder),
'需求明细',
d.id,
SUM(k.nums) AS nums,
2
from 
c_hr_first_fhdpt dpt LEFT JOIN b_clothing d ON(dpt.code=@code)
LEFT JOIN 
(
    select aa.regiondpt_id,aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_vfh_nums_xq aa
    where aa.style_id=@style_id
    GROUP BY aa.regiondpt_id,aa.clothing_id
) k ON (k.regiondpt_id = dpt.depot_id AND d.id=k.clothing_id)
LEFT JOIN c_hr_virtual_regiondpt e ON dpt.depot_id=e.id
where d.style_id=@style_id AND d.color_id=@color_id
GROUP BY dpt.depot_id,d.id

--尺码的已分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.code),
MAX(e.name),
MAX(e.showorder),
'已分明细' as itemname,
c.id,
isnull(SUM(k.nums),0),
3
from 
c_hr_first_fhdpt dpt LEFT JOIN b_clothing c ON(dpt.code=@code)
left join 
(
    select aa.regiondpt_id,aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_vfh_nums_yf aa
    where aa.style_id=@style_id
    GROUP BY aa.regiondpt_id,aa.clothing_id
) k on (k.regiondpt_id = dpt.depot_id and k.clothing_id=c.id)
LEFT JOIN c_hr_virtual_regiondpt e ON dpt.depot_id=e.id
where 
c.style_id=@style_id AND c.color_id=@color_id
group by dpt.depot_id,c.id

--尺码的欠分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
a.depot_id,
a.depotid,
a.depotname,
a.st_level,
'欠分明细' as itemname,
a.clothing_id,
isnull(a.nums,0)-isnull(b.nums,0),
4
from #tmp a LEFT JOIN #tmp b ON (a.depot_id=b.depot_id and b.itemname='已分明细' AND a.clothing_id=b.clothing_id)
where a.itemname='需求明细' 

--尺码的库存明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
e.id,
e.code,
e.name,
e.showorder,
'库存明细' as itemname,
a.id,
v.kf_num as nums,
6
from 
c_hr_first_fhdpt dpt LEFT JOIN b_clothing a ON(dpt.code=@code)
left join c_hr_b_stock v on (a.id=v.clothing_id and v.depot_id=dpt.depot_id)
LEFT JOIN c_hr_virtual_regiondpt e ON dpt.depot_id=e.id
where a.style_id=@style_id AND a.color_id=@color_id

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[clothing_id]='''+LTRIM(#tmp.clothing_id)+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.clothing_id) 
FROM #tmp LEFT JOIN b_clothing clo ON #tmp.clothing_id=clo.id
LEFT JOIN b_size b ON clo.size_id=b.id GROUP BY #tmp.[clothing_id] ORDER BY MAX(b.showorder)
SELECT @sql='select [depot_id],[depotid],[depotname],[itemname],'+@sql+',sum([nums]) as [小计] from #tmp WHERE #tmp.showorder<>3 group by [depot_id],[depotid],depotname,itemname order by depotid, max(showorder)'
--PRINT @sql
EXEC(@sql)

");
            // code carries the bill id, and style_id and color_id limit the clothing items.
            // depot_id is passed along but not referenced.
            return db.Query(sql, new
            {
                code = id,
                depot_id = depot_id,
                style_id = style_id,
                color_id = color_id
            });
        }
        #endregion
        #region 获明细数据 JHF

        /// <summary>
        /// Same per-region, per-item grid as GetSSDetail. The only difference is that the demand
        /// rows come from view_vfh_JHF_nums_xq. Allocated, stock and adjustment figures share their
        /// sources with GetSSDetail.
        /// </summary>
        public DbArray GetSSDetail_JHF(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // The steps and their order match GetSSDetail. The owed step reads the demand and
            // allocated rows from #tmp, and the allocated rows (showorder 3) are excluded only in
            // the final pivot. Example: JHF demand 4 and allocated 6 gives owed −2, since nothing
            // clamps the result at zero.
            string sql = string.Format(@"

--DECLARE @code VARCHAR(100)='5074430513095216989'
--DECLARE @depot_id VARCHAR(100)='5202484211320894807'
--DECLARE @style_id VARCHAR(100)='5365017869770063619'
--DECLARE @color_id VARCHAR(100)='5070407671488209984'

IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [depotid] VARCHAR(50),
 [depotname] VARCHAR(50),
 [st_level] VARCHAR(50),
 [itemname] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [nums] INT,
 showorder INT
)

--尺码的本次调整
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
b.depot_id,
MAX(d.code),
MAX(d.name),
MAX(d.showorder),
'本次调整' as itemname,
a.id,
SUM(sub.nums),
1
FROM 
c_hr_first_fhdpt b LEFT JOIN b_clothing a ON(b.code=@code)
LEFT JOIN c_hr_first_fhsub sub ON (b.depot_id=sub.regiondpt_id and a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN c_hr_virtual_regiondpt d ON b.depot_id=d.id
where a.style_id=@style_id AND a.color_id=@color_id
GROUP BY b.depot_id,a.id

--尺码的需求明细 
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.code),
MAX(e.name),
MAX(e.showorder),
'需求明细',
d.id,
SUM(k.nums) AS nums,
2
from 
c_hr_first_fhdpt dpt LEFT JOIN b_clothing d ON(dpt.code=@code)
LEFT JOIN 
(
    select aa.regiondpt_id,aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_vfh_JHF_nums_xq aa
    where aa.style_id=@style_id
    GROUP BY aa.regiondpt_id,aa.clothing_id
) k ON (k.regiondpt_id = dpt.depot_id AND d.id=k.clothing_id)
LEFT JOIN c_hr_virtual_regiondpt e ON dpt.depot_id=e.id
where d.style_id=@style_id AND d.color_id=@color_id
GROUP BY dpt.depot_id,d.id

--尺码的已分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
SELECT
dpt.depot_id,
MAX(e.code),
MAX(e.name),
MAX(e.showorder),
'已分明细' as itemname,
c.id,
isnull(SUM(k.nums),0),
3
from 
c_hr_first_fhdpt dpt LEFT JOIN b_clothing c ON(dpt.code=@code)
left join 
(
    select aa.regiondpt_id,aa.clothing_id,sum(aa.nums)AS nums
    from dbo.view_vfh_nums_yf aa
    where aa.style_id=@style_id
    GROUP BY aa.regiondpt_id,aa.clothing_id
) k on (k.regiondpt_id = dpt.depot_id and k.clothing_id=c.id)
LEFT JOIN c_hr_virtual_regiondpt e ON dpt.depot_id=e.id
where 
c.style_id=@style_id AND c.color_id=@color_id
group by dpt.depot_id,c.id

--尺码的欠分明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
a.depot_id,
a.depotid,
a.depotname,
a.st_level,
'欠分明细' as itemname,
a.clothing_id,
isnull(a.nums,0)-isnull(b.nums,0),
4
from #tmp a LEFT JOIN #tmp b ON (a.depot_id=b.depot_id and b.itemname='已分明细' AND a.clothing_id=b.clothing_id)
where a.itemname='需求明细' 

--尺码的库存明细
insert into #tmp([depot_id],[depotid],[depotname],[st_level],itemname,clothing_id,nums,showorder)
select 
e.id,
e.code,
e.name,
e.showorder,
'库存明细' as itemname,
a.id,
v.kf_num as nums,
6
from 
c_hr_first_fhdpt dpt LEFT JOIN b_clothing a ON(dpt.code=@code)
left join c_hr_b_stock v on (a.id=v.clothing_id and v.depot_id=dpt.depot_id)
LEFT JOIN c_hr_virtual_regiondpt e ON dpt.depot_id=e.id
where a.style_id=@style_id AND a.color_id=@color_id

--SELECT * FROM #tmp

--行转列
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[clothing_id]='''+LTRIM(#tmp.clothing_id)+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.clothing_id) 
FROM #tmp LEFT JOIN b_clothing clo ON #tmp.clothing_id=clo.id
LEFT JOIN b_size b ON clo.size_id=b.id GROUP BY #tmp.[clothing_id] ORDER BY MAX(b.showorder)
SELECT @sql='select [depot_id],[depotid],[depotname],[itemname],'+@sql+',sum([nums]) as [小计] from #tmp WHERE #tmp.showorder<>3 group by [depot_id],[depotid],depotname,itemname order by depotid, max(showorder)'
--PRINT @sql
EXEC(@sql)

");
            // Parameter names line up with the placeholders in the batch. @depot_id is not used by
            // this SQL.
            return db.Query(sql, new
            {
                code = id,
                depot_id = depot_id,
                style_id = style_id,
                color_id = color_id
            });
        }
        #endregion

        #region 获取二次明细数据SS

        public DbArray GetRegionDptSizeDetail(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // depot_id in #tmp is filled from c_hr_virtual_regiondpt through the stock row's
            // depot, so it is NULL whenever no stock row matched.
            string sql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
 [depot_id] VARCHAR(50),
 [styleid] VARCHAR(50),
 [colorid] VARCHAR(50),
 [sizeid] VARCHAR(50),
 [clothing_id] VARCHAR(50),
 [nums] int,
)

--可分数据
insert into #tmp(depot_id,styleid,colorid,sizeid,clothing_id,nums)
select 
b.id,
a.styleid,
a.colorid,
a.sizeid,
a.id as clothing_id,
v.kf_num
from b_clothing a 
left join c_hr_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
left join c_hr_virtual_regiondpt b on v.depot_id=b.id
left join b_size d on a.size_id=d.id
where a.style_id=@style_id and a.color_id=@color_id

select * from #tmp;
");
            return db.Query(sql, new
            {
                id = id,
                depot_id = depot_id,
                style_id = style_id,
                color_id = color_id
            });
        }
        #endregion

        #region 二次通用代码

        #region 获取已分数量

        /// <summary>
        /// Sums this bill's fhsub quantities for one clothing item over every region except
        /// depot_id. isnull makes the result 0 when there are no such lines. Example: lines of 3 in
        /// region A, 2 in region B and 4 in the excluded region give 5.
        /// </summary>
        public DbObject GetYF(DbBase db, string code, string depot_id, string clothing_id)
        {
            string sql = @"select isnull(sum(a.nums),0) as nums from c_hr_first_fhsub a where a.code=@code and a.regiondpt_id<>@depot_id and a.clothing_id=@clothing_id";
            return db.Single(sql, new { code = code, depot_id = depot_id, clothing_id = clothing_id });
        }
        #endregion
        #region 获取单据信息

        /// <summary>
        /// Loads one header row by id with all its columns. It adds setdepotid and setdepotname
        /// from the region its setdepot_id points to, or NULLs if that region is not found.
        /// </summary>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            string sql = string.Format(@"
select a.*,
b.code as setdepotid,
b.name as setdepotname
from c_hr_first_fh a left join c_hr_virtual_regiondpt b on a.setdepot_id=b.id
where a.id=@id
");
            return db.Single(sql, new { id = id });
        }
        /// <summary>
        /// Takes the region of a row from this bill's fhsub lines (top 1) and returns it under the
        /// setdepot_* aliases used by GetBillInfo. If the bill has no lines, QueryItem receives an
        /// empty result.
        /// </summary>
        public DbObject GetRegiondpt(DbBase db, string id)
        {
            string sql = string.Format(@"
select top 1 a.regiondpt_id as setdepot_id,b.code as setdepotid,b.name as setdepotname
from c_hr_first_fhsub a left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
where a.code=@id
");
            return db.QueryItem(sql, new { id = id });
        }
        #endregion
        #region 保存编辑单据、款式、尺码明细

        /// <summary>
        /// Inserts the header row. data must map to the columns of c_hr_first_fh.
        /// </summary>
        public void SaveBill(DbBase db,object data)
        {
            db.Insert("c_hr_first_fh", data);
        }
        public void SaveSub(DbBase db, string sql,string code, string style_id, string style_code, string depot_id, string color_id)
        {
            db.Execute(sql, new { code = code, style_id = style_id, style_code = style_code, depot_id = depot_id, color_id = color_id });
        }
        /// <summary>
        /// Updates the header row whose id matches, using the columns given in data.
        /// </summary>
        public void UpdateBill(DbBase db, object data, string id)
        {
            db.Update("c_hr_first_fh", data, new { id = id });
        }
        /// <summary>
        /// Deletes this bill's fhsub lines whose style_code no longer matches the id of one of the
        /// bill's fhstyle rows. Run it after styles are removed, for example by Calc or
        /// DelSelectStyles, so no lines are left pointing at a deleted style. Returns the number of
        /// rows deleted.
        /// </summary>
        public int DelSub1(DbFactory db, string code)
        {
            return db.Execute(string.Format(@"

delete from c_hr_first_fhsub
where code=@code 
and style_code not in
(
    select aa.id
    from c_hr_first_fhstyle aa
    where aa.code=@code
)
"), new { code = code });
        }
        /// <summary>
        /// Deletes this bill's fhsub lines whose regiondpt_id no longer matches a depot_id in the
        /// bill's region rows. It is the region counterpart of DelSub1 and is used after Calc or
        /// DelSelectDpts change the region set. Returns the number of rows deleted.
        /// </summary>
        public int DelSub2(DbFactory db, string code)
        {
            return db.Execute(string.Format(@"

delete from c_hr_first_fhsub
where code=@code 
and regiondpt_id not in
(
    select aa.depot_id
    from c_hr_first_fhDPT aa
    where aa.code=@code
)
"), new { code = code });
        }
        #endregion
        #region 删除款式/仓库数据

        /// <summary>
        /// Deletes the bill's region rows whose depot_id is in ids. Only ids ({3}) is used in the
        /// text. powerdb, userid and username are formatted in but not referenced.
        /// </summary>
        public void DelSelectDpts(string ids, DbBase db, string id, string powerdb, string userid, string username)
        {
            // ids is placed right after "in", so it must already be a parenthesised list, for
            // example "(1,2,3)", for the statement to parse.
            string sql = string.Format(@"
delete from c_hr_first_fhdpt
where code=@id and depot_id in {3}
", powerdb, userid, username,ids);
            db.Execute(sql, new { id = id });
        }
        /// <summary>
        /// Deletes the bill's style rows for the styles currently selected in the per-user table
        /// power_sty{userid} inside the powerdb database (access = 1 and selection = 1). Lines for
        /// those styles stay in fhsub until DelSub1 runs.
        /// </summary>
        public void DelSelectStyles(DbBase db, string id, string powerdb, string userid, string username)
        {
            string sql = string.Format(@"
delete from c_hr_first_fhstyle
where code=@id and style_id in(
    select power.id as style_id from {0}.dbo.power_sty{1} as power 
    where power.access = 1 and power.selection=1
)
", powerdb, userid, username);
            db.Execute(sql, new { id = id });
        }
        #endregion
        #region 更新二次调整款式、部门  

        /// <summary>
        /// Brings the bill's region and style rows in line with the current selection. Regions come
        /// from ids when it is given, and styles come from the user's selected styles that also
        /// appear in u_fh_fhstyle. Both steps run in one batch.
        /// </summary>
        public void Calc(string ids, DbBase db, string powerdb, string userid, string username, string id, string depot_id)
        {
            StringBuilder sql = new StringBuilder();
            // With no ids, the region MERGE is skipped and the existing region rows stay as they
            // are, apart from the delete of depot_id that follows.
            if (!string.IsNullOrEmpty(ids))
            {
                // The MERGE inserts a region row for every id in ids that the bill lacks (new id
                // from dbo.func_newid) and deletes the bill's region rows not in ids. The "AND
                // t.code=@id" guard keeps NOT MATCHED BY SOURCE from deleting other bills' rows.
                // ids ({5}) must be a parenthesised list.
                sql.Append(string.Format(@"
    --更新已选择的区域
    merge into c_hr_first_fhdpt as t
    using(
        select
        power.id as depot_id
        from c_hr_virtual_regiondpt as power
        where power.id in {5}
    ) as s on(t.code= @id and t.depot_id= s.depot_id)
    when not matched BY TARGET then insert(id, code, depot_id) values(dbo.func_newid(),@id,s.depot_id)
    WHEN NOT MATCHED BY SOURCE AND t.code=@id THEN DELETE;
", powerdb, userid, username, id, depot_id,ids));
            }
            // Removing depot_id comes after the region MERGE, so the bill's own depot is dropped
            // even if it appears in ids. The style MERGE then adds missing selected styles and
            // removes this bill's styles that are no longer selected. As above, the code guard
            // confines the delete to this bill.
            sql.Append(string.Format(@"
DELETE FROM c_hr_first_fhdpt WHERE CODE=@id AND depot_id=@depot_id;

--更新已选择的款式
MERGE INTO c_hr_first_fhstyle AS t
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
WHEN NOT MATCHED BY TARGET THEN INSERT(id,code,style_id) VALUES(dbo.func_newid(),s.code,s.style_id)
WHEN NOT MATCHED BY SOURCE AND t.code=@id THEN DELETE;
", powerdb, userid, username, id, depot_id,ids));
            // Only @id and @depot_id are bound. powerdb and userid reach the SQL through string
            // formatting.
            db.Execute(sql.ToString(), new { id = id, depot_id = depot_id });
        }
        #endregion
        #region 获取二次款式单身

        /// <summary>
        /// Groups this bill's fhsub lines by style and color, with style and color descriptions.
        /// bc_nums sums nums and sq_nums sums x_nums, each 0 when NULL. setdepot_id is not
        /// referenced by the SQL.
        /// </summary>
        public DbArray GetSSStyle(DbBase db, string code,string setdepot_id)
        {
            string sql = string.Format(@"
select cc.style_id,cc.color_id,dd.styleid,dd.s_name as stylename,ee.colorid,ee.colorname,dd.st_bd,dd.st_xz,dd.st_patern,dd.x_price,
isnull(sum(aa.nums),0) as bc_nums,isnull(sum(aa.x_nums),0) as sq_nums
from c_hr_first_fhsub aa 
left join c_hr_first_fh bb on aa.code=bb.id
left join b_clothing cc on aa.clothing_id=cc.id
left join b_style dd on cc.style_id=dd.id
left join b_color ee on cc.color_id=ee.id
where aa.code=@code
GROUP BY cc.style_id,cc.color_id,dd.styleid,dd.s_name,ee.colorid,ee.colorname,dd.st_bd,dd.st_xz,dd.st_patern,dd.x_price

");
            return db.Query(sql,new { code=code});
        }
        #endregion
        #region 获取二次款式单身 进货分调整专用

        /// <summary>
        /// One row per style on the bill, taken from fhstyle, with five figures. kf_num is total
        /// allocatable stock at the bill's set depot across all of the style's clothing items.
        /// b_nums is this bill's adjustment, x_nums is JHF demand and m_nums is allocated. q_nums =
        /// x_nums − m_nums.
        /// </summary>
        public DbArray GetSSStyle_JHF(DbBase db, string code, string setdepot_id)
        {
            // The clothing join repeats each style row once per item, so kf_num is summed across
            // them and the other scalar columns use MAX to collapse the copies. Each figure
            // subquery is LEFT JOINed and wrapped in ISNULL. Example: demand 20 and allocated 12
            // gives q_nums 8, and a style with no demand rows gets x_nums 0 and q_nums equal to
            // −m_nums.
            string sql = string.Format(@"
select 
a.*,
ISNULL(d.nums,0) as b_nums,
ISNULL(b.nums,0) as x_nums,
ISNULL(c.nums,0) as m_nums,--已分
ISNULL(b.nums,0)-ISNULL(c.nums,0) as q_nums--欠分
from(
    select 
    max(a.id) as id,
    max(a.code) as code,
    sum(d.kf_num) as kf_num,
    max(b.image_url) as image_url,
    a.style_id,
    max(b.styleid) as styleid,
    max(b.s_name) as stylename,
    max(b.st_bd) as st_bd,
    max(b.x_price) as x_price
    from c_hr_first_fhstyle a 
    left join b_style b on a.style_id=b.id
    left join b_clothing c on c.style_id=a.style_id
    left join c_hr_b_stock d on (c.id=d.clothing_id and d.depot_id=@setdepot_id)
    where a.code=@code
    group by a.style_id
) a
LEFT JOIN (
    --需求数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_vfh_JHF_nums_xq aa
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    GROUP BY aa.style_id
) b on a.style_id=b.style_id
LEFT JOIN
(
    --已分数
    select aa.style_id,sum(aa.nums) nums
    from dbo.view_vfh_nums_yf aa
    where 1=1
    AND EXISTS (SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
    GROUP BY aa.style_id
) c on a.style_id=c.style_id
LEFT JOIN
(
    --本次
    select cc.style_id,sum(aa.nums) as nums
    from c_hr_first_fhsub aa left join c_hr_first_fh bb on aa.code=bb.id
    left join b_clothing cc on aa.clothing_id=cc.id
    where aa.code=@code
    GROUP BY cc.style_id
) d on a.style_id=d.style_id
");
            return db.Query(sql, new { code=code,setdepot_id=setdepot_id});
        }
        #endregion
        #region 获取已本次调整总数量

        /// <summary>
        /// Sums this bill's fhsub quantities for all clothing items of one style, returning 0 when
        /// there are none.
        /// </summary>
        public DbObject GetBCNUMS(DbFactory db, string code, string style_id)
        {
            string sql = @"
--本次调整
select isnull(sum(aa.nums),0) as nums
from c_hr_first_fhsub aa 
left join b_clothing cc on aa.clothing_id=cc.id
where aa.code=@code and cc.style_id=@style_id
";
            return db.Single(sql, new { code=code,style_id=style_id});
        }
        #endregion

        #region 获取单据操作状态

        /// <summary>
        /// Reads the states column of the row with this id in the table named by tablename. That
        /// table must have both an id and a states column.
        /// </summary>
        public DbObject GetBillStates(DbBase db, string tablename, string id)
        {
            string sql = string.Format(@"
select [states] from {0} where id=@id; 
", tablename);
            return db.Single(sql,new { id=id});
        }
        #endregion
        #region 删除在途分货

        /// <summary>
        /// Deletes the header and all its style, line and region rows, matched by id and code, in
        /// one batch. No explicit transaction is opened here, so atomicity depends on the caller's
        /// db.
        /// </summary>
        public int Del(DbBase db,string id)
        {
            return db.Execute(@"
delete from c_hr_first_fh where id=@id;
delete from c_hr_first_fhstyle where code=@id;
delete from c_hr_first_fhsub where code=@id;
delete from c_hr_first_fhdpt where code=@id;
", new { id = id });
        }
        #endregion

        #endregion

        #region 获取在途公司分货列表

        /// <summary>
        /// Pages through headers with dtype = 2 and adds a filter for each request parameter that
        /// is present. Each row lists its set depot and, in getdepots, the distinct names of the
        /// regions on its lines, comma-joined.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt,CloudParamEntity p)
        {
            StringBuilder sql = new StringBuilder();
            // STUFF(... FOR XML PATH('')) concatenates ",A,B" from the grouped region names and
            // drops the first character, giving "A,B". A bill with no lines gets NULL.
            sql.AppendLine(@"

SELECT 
a.id,
a.states,
a.code,
b.name as setdepots,
(SELECT STUFF((SELECT ','+bb.name FROM c_hr_first_fhsub aa inner join c_hr_virtual_regiondpt bb on aa.regiondpt_id=bb.id where aa.code=a.id group by bb.name for xml path('')),1,1,'')) as getdepots,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date

FROM c_hr_first_fh a left join c_hr_virtual_regiondpt b on a.setdepot_id=b.id
");
            // The "1=1" lets every optional filter below start with "and" whatever its position.
            sql.AppendLine(" WHERE a.dtype=2 and 1=1 ");
            if(p.CheckParameter("filter_states"))
            {
                sql.AppendLine("and a.states=@filter_states");
            }
            // Limits results to bills created under the current user's name whose set depot is one
            // of the user's regions in c_hr_virtual_regiondptuser.
            if (p.CheckParameter("filter_cr_user"))
            {
                sql.AppendLine("and a.cr_name = @filter_username");
                sql.AppendLine("and exists(select 1 from c_hr_virtual_regiondptuser mm where mm.code=a.setdepot_id and mm.user_id=@user_id)");
            }
            // filter_date picks the date column for the @filter_begdate–@filter_enddate range: 0
            // for cr_date, 1 for chk_date, 2 for sure_date. Any other value adds no date
            // condition.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sql.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sql.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sql.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            // @regions is a comma-separated string turned into rows by dbo.func_str2table. It is
            // built from the "regions" parameter in the anonymous object below.
            if (p.CheckParameter("filter_region"))
            {
                sql.Append(@"
and a.setdepot_id in (select str2table from dbo.func_str2table(@regions))
");
            }
            // The fragment from p.GetStyle is placed inside exists(...) over c_hr_first_fhstyle,
            // so a bill passes when it has at least one style row that satisfies that fragment.
            if (p.CheckParameter("filter_style"))
            {
                sql.AppendFormat(" AND EXISTS(SELECT top 1 1 FROM (SELECT code FROM dbo.c_hr_first_fhstyle a WHERE exists({0})) b WHERE code=a.id)",
                    p.GetStyle(1, "a.style_id"));
            }
            
            // Matches the text anywhere in the set depot's code or name, or in the bill's code or
            // comment.
            if (p.CheckParameter("filter_search_text"))
            {
                sql.AppendLine(@" and (b.code like '%'+@filter_search_text+'%' 
            or b.name like '%'+@filter_search_text+'%' 
            or a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }
            pt.Sql = sql.ToString();
            // PrimaryKey is given "cr_date desc", a column with a direction, for PageQuery to use.
            pt.PrimaryKey = "cr_date desc";
            // Every filter value is bound even when its filter is off. regions is reduced to a
            // bare list: "('1','2')" becomes "'1','2')" after TrimStart, then "'1','2'" after
            // TrimEnd, and "1,2" once the quotes are removed.
            return db.PageQuery(pt, new
            {
                filter_states=p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
                user_id = p.User_Id,
                regions = p.Get("regions").Value.Trim().TrimStart('(').TrimEnd(')').Replace("'", "")
            });

        }
        #endregion

        #region 通用数据交换
        /// <summary>
        /// Updates header rows matching where with values and returns the affected row count from
        /// db.Update.
        /// </summary>
        public int edit(DbBase db, object values, object where)
        {
            return db.Update("c_hr_first_fh", values, where);
        }
        #endregion

        #region 检查二次调整操作/1、检查实际可分是否不足 2、检查欠分数是否足够可分

        /// <summary>
        /// Returns the bill's lines whose adjustment quantity exceeds the quantity actually
        /// allocatable at the bill's set depot. That quantity is stock kf_num minus what draft
        /// quota orders already hold. An empty result means every line fits.
        /// </summary>
        public DbArray CheckRegionSJKF(DbBase db, string id)
        {
            // #temp_data holds one row per set depot and clothing item with bc_nums. kf_nums is
            // filled by an inner-join update, so items with no stock row keep 0. Holdings come
            // from unconfirmed quota headers (sure < 1) with vfh_id > 0 and vregion_id > 0.
            // Example: kf 10 and held 3 gives sjkf 7. With bc 9 the row is returned with cy_nums 7
            // − 9 = −2.
            string sql = @"
IF OBJECT_ID(N'tempdb.dbo.#temp_data') IS NOT NULL DROP TABLE #temp_data;

--本次
select b.setdepot_id as regiondpt_id,a.clothing_id,sum(a.nums) as bc_nums,cast(0 as int) as kf_nums,
cast(0 as int) as zy_nums,cast(0 as int) as sjkf_nums
into #temp_data
from c_hr_first_fhsub a
LEFT JOIN c_hr_first_fh b ON a.code=b.id
where a.code=@code
group by b.setdepot_id,a.clothing_id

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
            return db.Query(sql, new { code = id });
        }

        /// <summary>
        /// 检查库存是否足够配货
        /// </summary>
        public DbArray checkkfnum(DbBase db, string id)
        {
            // Groups the bill's lines by set depot and item and keeps those whose summed quantity
            // is above kf_num at the set depot. A missing stock row counts as 0, so a line of 5
            // with no stock is returned. Unlike CheckRegionSJKF, quantities held by draft quota
            // orders are not subtracted.
            string sql = @"
select a.clothing_id ,max(c.styleid) AS styleid
from c_hr_first_fhsub a
LEFT JOIN c_hr_first_fh b ON a.code=b.id
left join c_hr_b_stock v on(a.clothing_id=v.clothing_id and v.depot_id=b.setdepot_id)
LEFT JOIN b_clothing c ON a.clothing_id=c.id
where a.code=@code
group by b.setdepot_id,a.clothing_id
HAVING sum(a.nums)>isnull(MAX(v.kf_num),0)

";
            return db.Query(sql, new { code = id });
        }
        #endregion

        #region 提交二次分货/是否有可用明细?

        /// <summary>
        /// Returns at most one id from the table named by tablename for this bill with nums &gt; 0.
        /// A non-empty result means the bill has at least one positive line.
        /// </summary>
        public DbArray GetBillSubs(DbBase db, string tablename, string id)
        {
            string sql = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
", tablename);
            return db.Query(sql, new { id = id });
        }
        #endregion

        #region 二次调整明细

        public DbArray QueryRegion1(DbFactory db, CloudParamEntity p,
            string calc_sjkf, string regiondpt_id)
        {
            // The SqlBuilderEntity collects the whole batch. AddPowerStyle is applied before the
            // SQL below is appended, and that SQL joins #sty without creating it.
            SqlBuilderEntity b = new SqlBuilderEntity(db);
            b.AddPowerStyle(p);
            // Demand is taken from depots belonging to the region in c_hr_virtual_regiondptsub,
            // for styles in #sty that also appear in u_fh_fhstyle. #tmp1 then gets every size of
            // those style/color pairs. Style/color groups whose summed demand or owed is not above
            // zero are deleted, and a group of only NULLs also fails the HAVING. Example: xq 10
            // and yf 4 gives qf 6. With sjkf 9 (kf 11 − 2 held) that gives cy 9 − 6 = 3. The five
            // figures are then stacked into #tmp under the itemname prefixes.
            b.Sql.AppendLine(string.Format(@"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    regiondpt_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    xq_nums int,--需求
    yf_nums int,--已分
    qf_nums int,--欠分
    sjkf_nums int,--实际可分
    cy_nums INT,--欠分-实际可分
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    regiondpt_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    nums INT,
)

--需求预先处理
IF OBJECT_ID('tempdb..#tmp_colorxq')<>0 DROP TABLE #tmp_colorxq;
select aa.depot_id,aa.style_id,aa.color_id,sum(aa.nums) xq_nums
into #tmp_colorxq
from view_vfh_nums_second_item_xq aa 
left join c_hr_virtual_regiondptsub dpt on(aa.depot_id=dpt.depot_id)
left join #sty bb on bb.id=aa.style_id
where dpt.code=@regiondpt_id
and exists(select 1 from u_fh_fhstyle m where m.style_id=bb.id)
group by aa.depot_id,aa.style_id,aa.color_id
having sum(aa.nums)>0

--插入基础数据
INSERT INTO #tmp1(regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT c.id,a.id,a.style_id,a.color_id,a.size_id,a.sizeid
FROM b_clothing a
INNER JOIN (SELECT distinct bb.style_id,bb.color_id from #tmp_colorxq bb) b ON(a.style_id=b.style_id and a.color_id=b.color_id)
INNER JOIN c_hr_virtual_regiondpt c on 1=1
where c.id=@regiondpt_id

--需求
IF OBJECT_ID('tempdb..#tmp_xq')<>0 DROP TABLE #tmp_xq;
select aa.regiondpt_id,aa.clothing_id,sum(bb.nums) xq_nums,cast(0 as int) as yf_nums, cast(0 as int) as qf_nums
into #tmp_xq
from #tmp1 aa 
left join view_vfh_nums_second_item_xq bb on (aa.clothing_id=bb.clothing_id)
left join c_hr_virtual_regiondptsub cc on (bb.depot_id=cc.depot_id and aa.regiondpt_id=cc.code)
where cc.code=@regiondpt_id
group by aa.regiondpt_id,aa.clothing_id

--更新需求
update aa set aa.xq_nums=bb.xq_nums from #tmp1 aa LEFT JOIN #tmp_xq bb on (aa.regiondpt_id=bb.regiondpt_id and aa.clothing_id=bb.clothing_id)

--删除没有需求的记录
delete a from #tmp1 a
where not exists( 
    select 1
    from #tmp1 aa 
    where aa.regiondpt_id=a.regiondpt_id and aa.style_id=a.style_id and aa.color_id=a.color_id
    group by aa.regiondpt_id,aa.style_id,aa.color_id
    having sum(aa.xq_nums)>0
)

--已分
UPDATE a
SET a.yf_nums=b.yf_nums
FROM #tmp_xq a LEFT JOIN 
(
    select aa.regiondpt_id,aa.clothing_id,sum(bb.nums) yf_nums
    from #tmp1 aa left join {0} bb on (aa.clothing_id=bb.clothing_id)
    left join c_hr_virtual_regiondptsub cc on bb.depot_id=cc.depot_id
    where cc.code=@regiondpt_id
    group by aa.regiondpt_id,aa.clothing_id
)b on (a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)

--更新欠分
update a set a.qf_nums=isnull(a.xq_nums,0)-isnull(a.yf_nums,0) from #tmp_xq a;

--更新欠分
update a set a.qf_nums=b.qf_nums,a.yf_nums=b.yf_nums
from #tmp1 a LEFT JOIN #tmp_xq b on (a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)

--删除欠分<=0的
delete a from #tmp1 a
where not exists( 
    select 1
    from #tmp1 aa 
    where aa.regiondpt_id=a.regiondpt_id and aa.style_id=a.style_id and aa.color_id=a.color_id
    group by aa.regiondpt_id,aa.style_id,aa.color_id
    having sum(aa.qf_nums)>0
)

--二级可分
UPDATE a
SET a.sjkf_nums=b.kf_num
FROM #tmp1 a left join c_hr_b_stock b(nolock) on (a.regiondpt_id=b.depot_id and a.clothing_id=b.clothing_id)

--计算未登账的配货数
if {1}='1'
begin
    --由虚拟分货产生的草稿的配货单占用二级可分
    if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
    select a.vregion_id as regiondpt_id,b.clothing_id,sum(b.nums) as zy_num into #temp_zy
    from u_quota a (nolock) 
    inner join u_quotasub b(nolock) on a.id=b.code
    where isnull(a.sure,0)<1
    and a.vfh_id>0
    and a.vregion_id=@regiondpt_id
    and exists(select 1 from #tmp1 aa where aa.clothing_id=b.clothing_id)
    group by a.vregion_id,b.clothing_id

    --更新二级可分 = 二级可分 - 占用数
    update a set a.sjkf_nums=isnull(a.sjkf_nums,0)-isnull(b.zy_num,0)
    from #tmp1 a left join #temp_zy b on(a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
end

--更新差异
update a set a.cy_nums=isnull(a.sjkf_nums,0)-isnull(a.qf_nums,0) from #tmp1 a;

--更新本次
--UPDATE a
--SET a.bc_nums=b.nums
--FROM #tmp1 a LEFT JOIN 
--(
--    SELECT aa.itemtype,aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
--    FROM c_hr_second_fhsub aa
--    WHERE aa.code=@code
--    GROUP BY aa.itemtype,aa.depot_id,aa.clothing_id
--)b on (a.itemtype=b.itemtype and a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--列转行
INSERT INTO #tmp(itemname,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums)
SELECT * FROM
(
 SELECT itemname='xq_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=xq_nums FROM #tmp1
 UNION ALL
 SELECT itemname='yf_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=yf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='qf_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=qf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='sjkf_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=sjkf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='cy_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=cy_nums FROM #tmp1
) t
", view_second_yf, calc_sjkf));
            // Builds a column per itemname+sizeid, for example xq_M, ordered by size showorder,
            // then appends the Z1nums total per figure. When #tmp is empty, @sql is NULL, so the
            // first total is added without a leading comma. NULL rather than 0 in the CASE leaves
            // cells with no data NULL.
            b.Sql.AppendLine(@"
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
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sjkf_'' then [nums] else NULL end) as '+QUOTENAME('sjkf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''cy_'' then [nums] else NULL end) as '+QUOTENAME('cy_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.code,e.name as regionname
FROM(
    select [regiondpt_id],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [regiondpt_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
ORDER BY e.code,c.styleid,d.colorid;
'
EXEC(@sql)
");
            // Only @regiondpt_id is bound. calc_sjkf and the allocated view name were formatted
            // into the text.
            return b.Query(new { regiondpt_id = regiondpt_id });
        }

        #endregion

        #region 二次调整款式/颜色数据明细

        public DbArray QueryRegion2(DbFactory db, CloudParamEntity p,string calc_sjkf, 
            string regiondpt_id, string style_id,string color_id)
        {
            SqlBuilderEntity b = new SqlBuilderEntity(db);
            // The region filters use <> @regiondpt_id, so each other virtual region depot gets its
            // own rows in #tmp1 through the cross join. Demand and allocated figures are limited
            // to the given style and color. The step that deletes groups with owed ≤ 0 is
            // commented out, so groups with demand but nothing owed still appear. Holdings by
            // draft quota orders are subtracted for every region other than the given one.
            b.Sql.AppendLine(string.Format(@"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    regiondpt_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    xq_nums int,--需求
    yf_nums int,--已分
    qf_nums int,--欠分
    sjkf_nums int,--实际可分
    cy_nums INT,--欠分-实际可分
    sq_nums INT,--申请数量
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    regiondpt_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    nums INT,
)

--需求预先处理
IF OBJECT_ID('tempdb..#tmp_colorxq')<>0 DROP TABLE #tmp_colorxq;
select aa.depot_id,aa.style_id,aa.color_id,sum(aa.nums) xq_nums
into #tmp_colorxq
from view_vfh_nums_second_item_xq aa 
left join c_hr_virtual_regiondptsub dpt on(aa.depot_id=dpt.depot_id)
where dpt.code<>@regiondpt_id
and aa.style_id=@style_id and aa.color_id=@color_id
group by aa.depot_id,aa.style_id,aa.color_id
having sum(aa.nums)>0

--插入基础数据
INSERT INTO #tmp1(regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT c.id,a.id,a.style_id,a.color_id,a.size_id,a.sizeid
FROM b_clothing a
INNER JOIN (SELECT distinct bb.style_id,bb.color_id from #tmp_colorxq bb) b ON(a.style_id=b.style_id and a.color_id=b.color_id)
INNER JOIN c_hr_virtual_regiondpt c on 1=1
where c.id<>@regiondpt_id
and a.style_id=@style_id and a.color_id=@color_id

--需求
IF OBJECT_ID('tempdb..#tmp_xq')<>0 DROP TABLE #tmp_xq;
select aa.regiondpt_id,aa.clothing_id,sum(bb.nums) xq_nums,cast(0 as int) as yf_nums, cast(0 as int) as qf_nums
into #tmp_xq
from #tmp1 aa 
left join view_vfh_nums_second_item_xq bb on (aa.clothing_id=bb.clothing_id)
left join c_hr_virtual_regiondptsub cc on (bb.depot_id=cc.depot_id and aa.regiondpt_id=cc.code)
where cc.code<>@regiondpt_id
and bb.style_id=@style_id and bb.color_id=@color_id
group by aa.regiondpt_id,aa.clothing_id

--更新需求
update aa set aa.xq_nums=bb.xq_nums from #tmp1 aa LEFT JOIN #tmp_xq bb on (aa.regiondpt_id=bb.regiondpt_id and aa.clothing_id=bb.clothing_id)

--删除没有需求的记录
delete a from #tmp1 a
where not exists( 
    select 1
    from #tmp1 aa 
    where aa.regiondpt_id=a.regiondpt_id and aa.style_id=a.style_id and aa.color_id=a.color_id
    group by aa.regiondpt_id,aa.style_id,aa.color_id
    having sum(aa.xq_nums)>0
)

--已分
UPDATE a
SET a.yf_nums=b.yf_nums
FROM #tmp_xq a LEFT JOIN 
(
    select aa.regiondpt_id,aa.clothing_id,sum(bb.nums) yf_nums
    from #tmp1 aa left join {0} bb on (aa.clothing_id=bb.clothing_id)
    left join c_hr_virtual_regiondptsub cc on (bb.depot_id=cc.depot_id and aa.regiondpt_id=cc.code)
    where cc.code<>@regiondpt_id
    and bb.style_id=@style_id and bb.color_id=@color_id
    group by aa.regiondpt_id,aa.clothing_id
)b on (a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)

--更新欠分
update a set a.qf_nums=isnull(a.xq_nums,0)-isnull(a.yf_nums,0) from #tmp_xq a;

--更新欠分
update a set a.qf_nums=b.qf_nums,a.yf_nums=b.yf_nums
from #tmp1 a LEFT JOIN #tmp_xq b on (a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)

--删除欠分<=0的
--delete a from #tmp1 a
--where not exists( 
    --select 1
    --from #tmp1 aa 
    --where aa.regiondpt_id=a.regiondpt_id and aa.style_id=a.style_id and aa.color_id=a.color_id
    --group by aa.regiondpt_id,aa.style_id,aa.color_id
    --having sum(aa.qf_nums)>0
--)

--二级可分
UPDATE a
SET a.sjkf_nums=b.kf_num
FROM #tmp1 a left join c_hr_b_stock b(nolock) on (a.regiondpt_id=b.depot_id and a.clothing_id=b.clothing_id)

--计算未登账的配货数
if {1}='1'
begin
    --由虚拟分货产生的草稿的配货单占用二级可分
    if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
    select a.vregion_id as regiondpt_id,b.clothing_id,sum(b.nums) as zy_num into #temp_zy
    from u_quota a (nolock) 
    inner join u_quotasub b(nolock) on a.id=b.code
    where isnull(a.sure,0)<1
    and a.vfh_id>0
    and a.vregion_id<>@regiondpt_id
    and exists(select 1 from #tmp1 aa where aa.clothing_id=b.clothing_id)
    group by a.vregion_id,b.clothing_id

    --更新二级可分 = 二级可分 - 占用数
    update a set a.sjkf_nums=isnull(a.sjkf_nums,0)-isnull(b.zy_num,0)
    from #tmp1 a left join #temp_zy b on(a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
end

--更新差异
update a set a.cy_nums=isnull(a.sjkf_nums,0)-isnull(a.qf_nums,0) from #tmp1 a;

--更新本次
--UPDATE a
--SET a.bc_nums=b.nums
--FROM #tmp1 a LEFT JOIN 
--(
--    SELECT aa.itemtype,aa.depot_id,aa.clothing_id,sum(aa.nums) as nums
--    FROM c_hr_second_fhsub aa
--    WHERE aa.code=@code
--    GROUP BY aa.itemtype,aa.depot_id,aa.clothing_id
--)b on (a.itemtype=b.itemtype and a.depot_id=b.depot_id and a.clothing_id=b.clothing_id)

--列转行
INSERT INTO #tmp(itemname,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums)
SELECT * FROM
(
 SELECT itemname='xq_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=xq_nums FROM #tmp1
 UNION ALL
 SELECT itemname='yf_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=yf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='qf_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=qf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='sjkf_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=sjkf_nums FROM #tmp1
 UNION ALL
 SELECT itemname='cy_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=cy_nums FROM #tmp1
 UNION ALL
 SELECT itemname='sq_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=sq_nums FROM #tmp1
) t
", view_second_yf, calc_sjkf));
            // Same pivot as QueryRegion1, with one more Z1nums total column for the sq_ figure.
            b.Sql.AppendLine(@"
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
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sjkf_'' then [nums] else NULL end) as '+QUOTENAME('sjkf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''cy_'' then [nums] else NULL end) as '+QUOTENAME('cy_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sq_'' then [nums] else NULL end) as '+QUOTENAME('sq_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.code,e.name as regionname
FROM(
    select [regiondpt_id],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [regiondpt_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
ORDER BY e.code,c.styleid,d.colorid;
'
EXEC(@sql)
");
            // The three bound names match @regiondpt_id, @style_id and @color_id in the batch.
            return b.Query(new { 
                regiondpt_id = regiondpt_id,
                style_id = style_id,
                color_id=color_id
            });
        }
        #endregion

        #region 通用变化子单

        /// <summary>
        /// Builds the grid for one style and color of a bill at its set depot, with three figures.
        /// bc_ is this bill's quantity, sq_ is the x_nums quantity, and sjkf_ is allocatable stock
        /// less draft holdings when calc_sjkf is "1". Each figure has one column per size plus
        /// totals.
        /// </summary>
        public DbArray QueryChangeSub(DbFactory db, CloudParamEntity p, string calc_sjkf,
            string code, string style_id, string color_id)
        {
            SqlBuilderEntity b = new SqlBuilderEntity(db);
            // The power-style temp tables are added to the batch, though the SQL below does not
            // refer to #sty.
            b.AddPowerStyle(p);
            // #tmp1 gets one row per set depot and clothing item from the bill's lines for this
            // style and color. bc_nums and sq_nums are summed per clothing item across all regions
            // of the bill, not per region. Example: lines of 3 and 2 for size M give bc 5. With kf
            // 8 and 1 held, sjkf is 7.
            b.Sql.AppendLine(string.Format(@"
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
CREATE TABLE #tmp1
(
    regiondpt_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    sq_nums int,--申请数量
    bc_nums int,--本次数量
    sjkf_nums int,--实际可分
)

IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(10),
    regiondpt_id BIGINT,
    clothing_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    sizeid VARCHAR(33),
    nums INT,
)

--插入基础数据
INSERT INTO #tmp1(regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid)
SELECT b.setdepot_id,a.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid
FROM c_hr_first_fhsub a
INNER JOIN c_hr_first_fh b on a.code=b.id
INNER JOIN b_clothing c on a.clothing_id=c.id
where a.code=@code
and c.style_id=@style_id and c.color_id=@color_id
group by b.setdepot_id,a.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid


--二级可分
UPDATE a
SET a.sjkf_nums=b.kf_num
FROM #tmp1 a left join c_hr_b_stock b(nolock) on (a.regiondpt_id=b.depot_id and a.clothing_id=b.clothing_id)

--计算未登账的配货数
if {1}='1'
begin
    --由虚拟分货产生的草稿的配货单占用二级可分
    if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
    select a.vregion_id as regiondpt_id,b.clothing_id,sum(b.nums) as zy_num into #temp_zy
    from u_quota a (nolock) 
    inner join u_quotasub b(nolock) on a.id=b.code
    where isnull(a.sure,0)<1
    and a.vfh_id>0
    and exists(select 1 from #tmp1 aa where aa.regiondpt_id=a.vregion_id)
    and exists(select 1 from #tmp1 aa where aa.clothing_id=b.clothing_id)
    group by a.vregion_id,b.clothing_id

    --更新二级可分 = 二级可分 - 占用数
    update a set a.sjkf_nums=isnull(a.sjkf_nums,0)-isnull(b.zy_num,0)
    from #tmp1 a left join #temp_zy b on(a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id)
end

--更新本次
UPDATE a
SET a.bc_nums=b.bc_nums,a.sq_nums=b.sq_nums
FROM #tmp1 a LEFT JOIN 
(
    SELECT aa.clothing_id,isnull(sum(aa.nums),0) as bc_nums,isnull(sum(aa.x_nums),0) as sq_nums
    FROM c_hr_first_fhsub aa
    WHERE aa.code=@code
    GROUP BY aa.clothing_id
)b on (a.clothing_id=b.clothing_id)

--列转行
INSERT INTO #tmp(itemname,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums)
SELECT * FROM
(
 SELECT itemname='bc_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=bc_nums FROM #tmp1
 UNION ALL
 SELECT itemname='sq_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=sq_nums FROM #tmp1
 UNION ALL
 SELECT itemname='sjkf_',regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=sjkf_nums FROM #tmp1
) t
", view_second_yf, calc_sjkf));
            // Pivots the bc_, sq_ and sjkf_ figures into itemname+sizeid columns with a Z1nums
            // total for each. The NULL check on @sql again avoids a leading comma when there are
            // no rows.
            b.Sql.AppendLine(@"
declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[sizeid]='''+LTRIM(a.[sizeid])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+a.[sizeid]) 
FROM #tmp a LEFT JOIN b_size b on a.sizeid=b.sizeid GROUP BY a.[itemname],a.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''bc_'' then [nums] else NULL end) as '+QUOTENAME('bc_Z1nums') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''bc_'' then [nums] else NULL end) as '+QUOTENAME('bc_Z1nums') 
END

select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sq_'' then [nums] else NULL end) as '+QUOTENAME('sq_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sjkf_'' then [nums] else NULL end) as '+QUOTENAME('sjkf_Z1nums') 

SELECT @sql='
SELECT a.*,
c.styleid,c.s_name as stylename,c.[st_bd],c.[x_price],
d.colorid,d.colorname,
e.code,e.name as regionname
FROM(
    select [regiondpt_id],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [regiondpt_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
ORDER BY e.code,c.styleid,d.colorid;
'
EXEC(@sql)
");
            // code, style_id and color_id are the parameters the batch uses.
            return b.Query(new { 
                code=code,
                style_id = style_id, 
                color_id=color_id 
            });
        }
        #endregion

        #region 临时表

        public string CreateTMP(DbFactory db, string fields_type)
        {
            SqlBuilderEntity b = new SqlBuilderEntity(db);
            // SELECT * INTO from the just-created, empty #tmp copies the column layout with no
            // rows.
            b.Sql.AppendLine(string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
CREATE TABLE #tmp
(
    {0}
)

SELECT *
INTO @@temptable
FROM #tmp
", fields_type));
            b.Execute(new { });
            return b.TableName;
        }
        #endregion

        #region 二次调整

        /// <summary>
        /// Adds a region row for regiondpt_id and style rows for the styles in tablename, then
        /// lines built from the tablename rows whose regiondpt_id equals setregiondpt_id. tablename
        /// is formatted into the SQL, typically the name returned by CreateTMP.
        /// </summary>
        public void AddSub(DbFactory db, string code, string tablename, string setregiondpt_id, string regiondpt_id)
        {
            // The style insert must come first, because the line insert joins c_hr_first_fhstyle
            // to get style_code. Any existing style rows of this bill for the same style also
            // match that join. Lines are matched to b_clothing by style, color and sizeid and
            // summed per clothing item. Example: two rows for size M with nums 3 and 2 give one
            // line with nums 5 and x_nums 5. Rows with no matching clothing item are dropped by
            // the inner join.
            string sql = string.Format(@"
insert into c_hr_first_fhdpt(id,code,depot_id)
select dbo.func_newid(),@code,@regiondpt_id

insert into c_hr_first_fhstyle(id,code,style_id)
select dbo.func_newid(),@code,style_id
from {0} aa 
where aa.regiondpt_id=@setregiondpt_id
group by aa.style_id

insert into c_hr_first_fhsub(id,code,style_code,regiondpt_id,style_id,clothing_id,nums,x_nums)
select dbo.func_newid(),@code,sty.id,@regiondpt_id,aa.style_id,bb.id,sum(cast(aa.nums as int)),sum(cast(aa.nums as int))
from {0} aa 
inner join c_hr_first_fhstyle sty on (sty.code=@code and aa.style_id=sty.style_id)
inner join b_clothing bb(nolock) on (aa.style_id=bb.style_id and aa.color_id=bb.color_id and aa.sizeid=bb.sizeid)
where aa.regiondpt_id=@setregiondpt_id
group by sty.id,aa.style_id,bb.id
", tablename);
            // code, setregiondpt_id and regiondpt_id are bound. tablename went into the text
            // through string.Format.
            db.Execute(sql, new
            {
                code = code,
                setregiondpt_id=setregiondpt_id,
                regiondpt_id=regiondpt_id
            });
        }
        #endregion

        #endregion
    }
}
