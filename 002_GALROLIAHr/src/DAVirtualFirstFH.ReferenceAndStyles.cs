/*
 * Reads and edits first-shipment allocation data for one style and colour in SQL Server through
 * the DbBase and DbFactory helpers. The larger report queries fill a temporary #tmp table with one
 * row per source and size. They then assemble and EXEC a pivot statement that turns sizes into
 * columns and adds a total. Values are bound as parameters from anonymous objects, while database,
 * table and view names are pasted into the text with string.Format after QuoteName brackets them.
 * SelectSty and DeleteSty change a document's style list from the user's selection table, then
 * remove detail lines that no longer point at a listed style; DelSub removes single detail lines.
 */
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    /// <summary>
    /// 首货类
    /// </summary>
    public partial class DAVirtualFirstFH
    {
        /// <summary>
        /// 采购件数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray QueryPO(DbBase db, string depot_id, string style_id, string color_id, string user_id)
        {
            // Each letter-prefixed typename gets one row per SKU of the style and colour, because
            // every block starts from b_clothing with left joins. The A, B and C blocks count a
            // document line only when its header is confirmed (sure>0) and its depot is listed in
            // u_fh_fhdpt; otherwise the CASE yields NULL. C nets receipts against returns, e.g.
            // 100 received and 10 returned gives 90. H is demand minus allocated per SKU with NULL
            // read as 0, so demand 10 with nothing allocated gives 10.
            string appSql = string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    typename varchar(50),--采购 实裁 净入库 可配 可分 需求 已分 未分
    itemname varchar(50),
    clothing_id bigint,
    style_id bigint,
    color_id bigint,
    size_id bigint,
    sizeid varchar(33),
    nums bigint,
)

--采购数据（商品计划单）
insert into #tmp(typename,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 'A采购','xq_',c.id,c.style_id,c.color_id,c.size_id,c.sizeid,sum(case when d.depot_id is not null then b.nums end) as nums
from b_clothing c(nolock) 
left join u_plansub b(nolock) on b.clothing_id=c.id
left join u_plan a(nolock) on (a.id=b.code and a.sure>0)
left join u_fh_fhdpt d on d.depot_id=a.depot_id
where c.style_id=@style_id and c.color_id=@color_id
group by c.id,c.style_id,c.color_id,c.size_id,c.sizeid

--实裁数据（商品裁床单）
insert into #tmp(typename,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 'B实裁','xq_',c.id,c.style_id,c.color_id,c.size_id,c.sizeid,sum(case when d.depot_id is not null then b.nums end) as nums
from b_clothing c(nolock) 
left join u_planskedsub b(nolock) on b.clothing_id=c.id
left join u_plansked a(nolock) on (a.id=b.code and a.sure>0)
left join u_fh_fhdpt d on d.depot_id=a.depot_id
where c.style_id=@style_id and c.color_id=@color_id
group by c.id,c.style_id,c.color_id,c.size_id,c.sizeid

--净入库数据（商品入库单-商品退厂单）
insert into #tmp(typename,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 'C净入库','xq_',a.id,a.style_id,a.color_id,a.size_id,a.sizeid,sum(a.nums)
from(
    select c.id,c.style_id,c.color_id,c.size_id,c.sizeid,case when d.depot_id is not null then b.nums end as nums
    from b_clothing c(nolock) 
    left join u_indepotsub b(nolock) on b.clothing_id=c.id
    left join u_indepot a(nolock) on (a.id=b.code and a.sure>0)
    left join u_fh_fhdpt d on d.depot_id=a.depot_id
    where c.style_id=@style_id and c.color_id=@color_id

    union all
    
    select c.id,c.style_id,c.color_id,c.size_id,c.sizeid,case when d.depot_id is not null then -1*b.nums end
    from b_clothing c(nolock) 
    left join u_outdepotsub b(nolock) on b.clothing_id=c.id
    left join u_outdepot a(nolock) on (a.id=b.code and a.sure>0)
    left join u_fh_fhdpt d on d.depot_id=a.depot_id
    where c.style_id=@style_id and c.color_id=@color_id
) a
group by a.id,a.style_id,a.color_id,a.size_id,a.sizeid


--可配
insert into #tmp(typename,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 'D可配','xq_',c.id,c.style_id,c.color_id,c.size_id,c.sizeid,sum(b.p_num) as nums
from b_clothing c(nolock) 
left join view_b_stock b on(b.depot_id=@depot_id and c.id=b.clothing_id)
where c.style_id=@style_id and c.color_id=@color_id
group by c.id,c.style_id,c.color_id,c.size_id,c.sizeid

--可分
insert into #tmp(typename,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 'E可分','xq_',c.id,c.style_id,c.color_id,c.size_id,c.sizeid,sum(b.kf_num) as nums
from b_clothing c(nolock) 
left join view_b_stock b on(b.depot_id=@depot_id and c.id=b.clothing_id)
where c.style_id=@style_id and c.color_id=@color_id
group by c.id,c.style_id,c.color_id,c.size_id,c.sizeid

--需求
insert into #tmp(typename,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 'F需求','xq_',c.id,c.style_id,c.color_id,c.size_id,c.sizeid,sum(b.nums) as nums
from b_clothing c(nolock) 
left join
(
    select aa.clothing_id,sum(nums) as nums
    from view_vfh_nums_item_xq aa 
    inner join c_hr_virtual_regiondptuser bb on(aa.regiondpt_id=bb.code)
    left join b_clothing cc(nolock) on aa.clothing_id=cc.id
    where bb.user_id=@user_id and cc.style_id=@style_id and cc.color_id=@color_id
    group by aa.clothing_id
)b on c.id=b.clothing_id
where c.style_id=@style_id and c.color_id=@color_id
group by c.id,c.style_id,c.color_id,c.size_id,c.sizeid

--已分
insert into #tmp(typename,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 'G已分','xq_',c.id,c.style_id,c.color_id,c.size_id,c.sizeid,sum(b.nums) as nums
from b_clothing c(nolock)
left join
(
    select aa.clothing_id,sum(nums) as nums
    from view_vfh_nums_item_yf aa 
    inner join c_hr_virtual_regiondptuser bb on(aa.regiondpt_id=bb.code)
    left join b_clothing cc(nolock) on aa.clothing_id=cc.id
    where bb.user_id=@user_id and cc.style_id=@style_id and cc.color_id=@color_id
    and aa.itemtype is not null
    group by aa.clothing_id
)b on c.id=b.clothing_id
where c.style_id=@style_id and c.color_id=@color_id
group by c.id,c.style_id,c.color_id,c.size_id,c.sizeid

--未分
insert into #tmp(typename,itemname,clothing_id,style_id,color_id,size_id,sizeid,nums)
select 'H未分','xq_',c.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid,isnull(c.nums,0)-isnull(d.nums,0)
from #tmp c left join #tmp d on (c.typename='F需求' and d.typename='G已分' and c.clothing_id=d.clothing_id)
where c.typename='F需求'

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
    select [typename],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [typename],[style_id],[color_id]
) a 
ORDER BY a.typename asc;
'
EXEC(@sql)
");
            // The SQL builds its select list at run time: one SUM(CASE) column per itemname and
            // sizeid pair, named xq_ plus sizeid and ordered by b_size.showorder. Commas go only
            // between items because @sql starts as NULL. If #tmp is empty the list holds just the
            // xq_Z1nums total. Output has one row per typename, and sorting on typename gives
            // A-to-H order through the letter prefixes. depot_id feeds only the D and E stock
            // rows, and user_id only selects the regions for F and G.
            return db.Query(appSql, new { style_id = style_id, color_id = color_id, depot_id = depot_id, user_id = user_id });
        }
        /// <summary>
        /// 需求数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray QueryIndent(DbBase db, string style_id, string color_id, string indentypes, string regiondpt_id, string need_bl)
        {
            // @indentypes is split by dbo.func_str2table with empty pieces dropped, so an empty
            // string matches no order type. Only confirmed orders whose ov_sure is NULL or below
            // 1, from depots in the region's c_hr_virtual_regiondptsub list, are kept. d_type 0, 1
            // and 2 become the three labels and any other value an empty name. With @need_bl equal
            // to '1', confirmed virtual orders of the region itself are added, with the region's
            // code, name and showorder in the depot and level columns.
            string appSql = string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    typename varchar(50),--订货 补货 铺货 备量
    itemname varchar(50),
    code varchar(50),--单据code
    suredate varchar(50),
    depot_id bigint,
    depotid varchar(50),
    depotname varchar(50),
    st_level varchar(50),
    clothing_id bigint,
    style_id bigint,
    color_id bigint,
    size_id bigint,
    sizeid varchar(33),
    nums bigint,
)

--需求类型
IF OBJECT_ID('tempdb..#tmp_dtype')<>0 DROP TABLE #tmp_dtype;
select str2table as d_type into #tmp_dtype from [dbo].[func_str2table](@indentypes) where str2table<>''

--需求数据
insert into #tmp(typename,itemname,code,suredate,depot_id,depotid,depotname,st_level,clothing_id,style_id,color_id,size_id,sizeid,nums)
select case a.d_type when 0 then '订货' when 1 then '补货' when 2 then '铺货' else '' end,
'xq_',a.code,CONVERT(varchar(100), a.sure_date, 23),a.depot_id,d.depotid,d.s_name,d.st_level,
b.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid,b.nums
from u_indent a(nolock) 
left join u_indentsub b(nolock) on a.id=b.code
left join b_clothing c(nolock) on b.clothing_id=c.id
left join b_depot d(nolock) on a.depot_id=d.id
where c.style_id=@style_id and c.color_id=@color_id
and a.sure>0 and isnull(a.ov_sure,0)<1
and exists(select 1 from #tmp_dtype aa where aa.d_type=a.d_type)
and exists(select 1 from c_hr_virtual_regiondptsub aa where aa.code=@regiondpt_id and aa.depot_id=a.depot_id)

if @need_bl='1' 
begin
    --备量数据
    insert into #tmp(typename,itemname,code,suredate,depot_id,depotid,depotname,st_level,clothing_id,style_id,color_id,size_id,sizeid,nums)
    select a.selltype,
    'xq_',a.code,CONVERT(varchar(100), a.sure_date, 23),a.regiondpt_id,d.code,d.name,d.showorder,
    b.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid,b.nums
    from c_hr_virtual_indent a(nolock) 
    left join c_hr_virtual_indentsub b(nolock) on a.id=b.code
    left join b_clothing c(nolock) on b.clothing_id=c.id
    left join c_hr_virtual_regiondpt d(nolock) on a.regiondpt_id=d.id
    where c.style_id=@style_id and c.color_id=@color_id
    and a.sure>0 and isnull(a.ov_sure,0)<1
    and a.regiondpt_id=@regiondpt_id;
end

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
    select [typename],[code],[suredate],[depot_id],[depotid],[depotname],[st_level],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [typename],[code],[suredate],[depot_id],[depotid],[depotname],[st_level],[style_id],[color_id]
) a 
ORDER BY a.suredate desc;
'
EXEC(@sql)
");
            // Rows come out one per document and depot, with the same size pivot and total as
            // QueryPO. suredate is formatted with style 23 as yyyy-mm-dd, so the descending text
            // sort puts the newest first. The text goes through string.Format with no arguments,
            // so a literal brace added to it would throw a FormatException.
            return db.Query(appSql, new { indentypes = indentypes, style_id = style_id, color_id = color_id, regiondpt_id = regiondpt_id, need_bl = need_bl });
        }
        /// <summary>
        /// 首货单
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public DbArray QueryFHInfo(DbBase db, string style_id, string color_id, string regiondpt_id, string fh_in, string fh_out, string fh_hs, string fh_movein, string fh_moveout)
        {
            // Each flag equal to '1' adds one kind of movement, and only detail lines with a
            // non-null itemtype are taken. In c_hr_first_fh, dtype 0 gives 分入 and dtype 1 gives
            // 回收, both matched on the line's region and shown against the header's setdepot_id.
            // dtype 2 is a move between regions: it reads as 调入 when the line's region is
            // @regiondpt_id and as 调出 when the header's setdepot_id is, with the depot columns
            // naming the other region. 分出 comes from c_hr_second_fh headers of this region, shown
            // per depot on the line.
            string appSql = string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemtype varchar(50), 
    typename varchar(50),--分入 分出 回收 调入 调出
    itemname varchar(50),
    code varchar(50),--单据code
    suredate varchar(50),
    depot_id bigint,
    depotid varchar(50),
    depotname varchar(50),
    clothing_id bigint,
    style_id bigint,
    color_id bigint,
    size_id bigint,
    sizeid varchar(33),
    nums bigint,
)

if @fh_in='1' 
begin
    --分入
    insert into #tmp(itemtype,typename,itemname,code,suredate,depot_id,depotid,depotname,clothing_id,style_id,color_id,size_id,sizeid,nums)
    select b.itemtype,'分入',
    'xq_',a.code,CONVERT(varchar(100), a.sure_date, 23),a.setdepot_id,d.depotid,d.s_name,
    b.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid,b.nums
    from c_hr_first_fh a(nolock) 
    left join c_hr_first_fhsub b(nolock) on a.id=b.code
    left join b_clothing c(nolock) on b.clothing_id=c.id
    left join b_depot d(nolock) on a.setdepot_id=d.id
    where c.style_id=@style_id and c.color_id=@color_id
    and a.sure>0
    and a.dtype=0
    and b.regiondpt_id=@regiondpt_id
    and b.itemtype is not null
end

if @fh_out='1' 
begin
    --分出
    insert into #tmp(itemtype,typename,itemname,code,suredate,depot_id,depotid,depotname,clothing_id,style_id,color_id,size_id,sizeid,nums)
    select b.itemtype,'分出',
    'xq_',a.code,CONVERT(varchar(100), a.sure_date, 23),b.depot_id,d.depotid,d.s_name,
    b.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid,b.nums
    from c_hr_second_fh a(nolock) 
    left join c_hr_second_fhsub b(nolock) on a.id=b.code
    left join b_clothing c(nolock) on b.clothing_id=c.id
    left join b_depot d(nolock) on b.depot_id=d.id
    where c.style_id=@style_id and c.color_id=@color_id
    and a.sure>0
    and a.regiondpt_id=@regiondpt_id
    and b.itemtype is not null
end

if @fh_hs='1' 
begin
    --回收
    insert into #tmp(itemtype,typename,itemname,code,suredate,depot_id,depotid,depotname,clothing_id,style_id,color_id,size_id,sizeid,nums)
    select b.itemtype,'回收',
    'xq_',a.code,CONVERT(varchar(100), a.sure_date, 23),a.setdepot_id,d.depotid,d.s_name,
    b.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid,b.nums
    from c_hr_first_fh a(nolock) 
    left join c_hr_first_fhsub b(nolock) on a.id=b.code
    left join b_clothing c(nolock) on b.clothing_id=c.id
    left join b_depot d(nolock) on a.setdepot_id=d.id
    where c.style_id=@style_id and c.color_id=@color_id
    and a.sure>0
    and a.dtype=1
    and b.regiondpt_id=@regiondpt_id
    and b.itemtype is not null
end

if @fh_movein='1' 
begin
    --调入
    insert into #tmp(itemtype,typename,itemname,code,suredate,depot_id,depotid,depotname,clothing_id,style_id,color_id,size_id,sizeid,nums)
    select b.itemtype,'调入',
    'xq_',a.code,CONVERT(varchar(100), a.sure_date, 23),a.setdepot_id,d.code,d.name,
    b.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid,b.nums
    from c_hr_first_fh a(nolock) 
    left join c_hr_first_fhsub b(nolock) on a.id=b.code
    left join b_clothing c(nolock) on b.clothing_id=c.id
    left join c_hr_virtual_regiondpt d(nolock) on a.setdepot_id=d.id
    where c.style_id=@style_id and c.color_id=@color_id
    and a.sure>0
    and a.dtype=2
    and b.regiondpt_id=@regiondpt_id
    and b.itemtype is not null
end


if @fh_moveout='1' 
begin
    --调出
    insert into #tmp(itemtype,typename,itemname,code,suredate,depot_id,depotid,depotname,clothing_id,style_id,color_id,size_id,sizeid,nums)
    select b.itemtype,'调出',
    'xq_',a.code,CONVERT(varchar(100), a.sure_date, 23),b.regiondpt_id,d.code,d.name,
    b.clothing_id,c.style_id,c.color_id,c.size_id,c.sizeid,b.nums
    from c_hr_first_fh a(nolock) 
    left join c_hr_first_fhsub b(nolock) on a.id=b.code
    left join b_clothing c(nolock) on b.clothing_id=c.id
    left join c_hr_virtual_regiondpt d(nolock) on b.regiondpt_id=d.id
    where c.style_id=@style_id and c.color_id=@color_id
    and a.sure>0
    and a.dtype=2
    and a.setdepot_id=@regiondpt_id
    and b.itemtype is not null
end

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
    select [itemtype],[typename],[code],[suredate],[depot_id],[depotid],[depotname],[style_id],[color_id],
    '+@sql+' 
    from #tmp a
    group by [itemtype],[typename],[code],[suredate],[depot_id],[depotid],[depotname],[style_id],[color_id]
) a 
ORDER BY a.suredate desc;
'
EXEC(@sql)
");
            // itemtype is a grouping column, so one document splits into one row per itemtype,
            // with the size pivot and newest-first order of QueryIndent. A flag other than '1',
            // including null, skips its block. If every flag is off, only the total column is
            // built and no rows return.
            return db.Query(appSql, new { regiondpt_id = regiondpt_id, style_id = style_id, color_id = color_id, fh_in = fh_in, fh_out = fh_out, fh_hs = fh_hs, fh_movein = fh_movein, fh_moveout = fh_moveout });
        }
        /// <summary>
        /// 删除首货单子表
        /// </summary>
        /// <param name="db"></param>
        /// <param name="code"></param>
        /// <param name="itemtype"></param>
        /// <returns></returns>
        public void DelSub(DbFactory db, string code, string regiondpt_id, string itemtype, string clothing_id)
        {
            // Only lines matching the document, region, itemtype and SKU together are removed; a
            // line is kept if any one of the four differs, and no match deletes nothing.
            string appSql = @"
delete from c_hr_first_fhsub 
where code=@code 
and regiondpt_id=@regiondpt_id 
and itemtype=@itemtype 
and clothing_id=@clothing_id";

            // Unlike the read methods this takes a DbFactory and runs through Execute with a void
            // return, so the caller gets no count of removed rows.
            db.Execute(appSql, new
            {
                code = code,
                regiondpt_id = regiondpt_id,
                itemtype = itemtype,
                clothing_id = clothing_id
            });
        }
        /// <summary>
        /// 款式选择作业
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray QueryStyleZY(DbBase db, string powerdb, string userid, string id)
        {
            // {0} and {1} become the bracketed database name and the per-user table power_sty plus
            // userid, e.g. userid 42 gives [power_sty42]. #TEMP takes styles in that table with
            // access=1 and selection=1 that are also listed in u_fh_fhstyle. The query then lists
            // the styles of other unconfirmed dtype 0 documents (sure NULL or at most 0, id not
            // @id) that fall among those styles, sorted by style code.
            string appSql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#TEMP') IS NOT NULL DROP TABLE #TEMP;
CREATE TABLE #TEMP(
 [style_id] VARCHAR(50),
)

INSERT INTO #TEMP(style_id)
SELECT id FROM {0}.dbo.{1} as power 
WHERE power.access = 1 and power.selection=1
AND EXISTS(select 1 from u_fh_fhstyle aa where aa.style_id=power.id)

SELECT a.code,b.style_id,c.styleid,c.s_name as stylename,a.cr_name,
CONVERT(varchar(100), a.cr_date, 120) as cr_date

FROM c_hr_first_fh a
LEFT JOIN c_hr_first_fhstyle b ON a.id=b.code
LEFT JOIN b_style c on b.style_id=c.id
WHERE ISNULL(a.sure,0)<=0 AND a.dtype=0
AND a.id!=@id
AND EXISTS(SELECT 1 FROM #TEMP aa WHERE aa.style_id=b.style_id)
ORDER BY c.styleid;
", QuoteName(powerdb), QuoteName("power_sty" + userid));
            // Only @id is bound as a parameter; the database and table names are already inside
            // the text.
            return db.Query(appSql, new { id = id });
        }
        /// <summary>
        /// 款式选择作业 选择
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        /// <param name="id"></param>
        public void SelectSty(DbBase db, string powerdb, string userid, string username, string id)
        {
            // The MERGE has no WHEN MATCHED branch, so a style already linked to the document is
            // left as it is, and running it twice adds no duplicates. New link rows get their id
            // from dbo.func_newid(). The delete that follows removes detail lines whose style_code
            // does not point at one of this document's link rows. It reads the link table after
            // the MERGE, so it sees the rows just added.
            string appSql = string.Format(@"

--更新已选择的款式
MERGE INTO c_hr_first_fhstyle AS t
USING
(
    select 
    power.id as style_id,
    @code as code
    from {0}.dbo.{1} as power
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
", QuoteName(powerdb), QuoteName("power_sty" + userid));
            // The document id is bound as @code; userid only picks which selection table is read.
            db.Execute(appSql, new { code = id });
        }
        /// <summary>
        /// 款式选择作业 撤销
        /// </summary>
        /// <param name="db"></param>
        /// <param name="powerdb"></param>
        /// <param name="userid"></param>
        /// <param name="username"></param>
        /// <param name="id"></param>
        public void DeleteSty(DbBase db, string powerdb, string userid, string username, string id)
        {
            // Link rows are removed first for every style marked access=1 and selection=1 in the
            // user's table, and only then are orphaned detail lines deleted. Swapping the two
            // statements would leave the lines of removed styles in place, because their link rows
            // would still exist when the second delete runs.
            string appSql = string.Format(@"
DELETE FROM c_hr_first_fhstyle WHERE code=@code and style_id in
(select power.id from {0}.dbo.{1} as power where power.access = 1 and power.selection=1)

delete from c_hr_first_fhsub
where code=@code 
and style_code not in
(
    select aa.id
    from c_hr_first_fhstyle aa
    where aa.code=@code
)
", QuoteName(powerdb), QuoteName("power_sty" + userid));
            db.Execute(appSql, new { code = id });
        }
        /// <summary>
        /// 首货-首货单-款式尺码-商品明细
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="style_id"></param>
        /// <param name="depot_id"></param>
        /// <param name="color_id"></param>
        /// <param name="viewName"></param>
        /// <returns></returns>
        public DbArray GetStyleSizeDetail(DbBase db, string id, string style_id, string depot_id, string color_id, string viewName)
        {
            // Builds five rows per size: current stock k_num at @depot_id (showorder 1), demand
            // from the view named by viewName (2), divisible stock kf_num (3), quantity in this
            // document's detail lines (4), and remaining divisible as row 3 minus row 4 (5). For
            // example, 20 divisible and 8 allocated leaves 12. The view is bracketed with
            // QuoteName and must offer clothing_id, style_id and nums. It is filtered by style
            // only; the colour limit comes from the outer join to b_clothing.
            string sql = string.Format(@"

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

--尺码的需求明细 需求数
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select
'需求明细' as itemname,
MAX(e.id),
e.sizeid,
SUM(k.nums) AS nums,
2
from b_clothing d 
LEFT JOIN 
(
    select aa.clothing_id,sum(aa.nums)AS nums
    from {0} aa
    where aa.style_id=@style_id
    GROUP BY aa.clothing_id
) k ON d.id=k.clothing_id
left join b_size e on d.size_id=e.id
where d.style_id=@style_id and d.color_id=@color_id
GROUP BY e.sizeid
ORDER BY MAX(e.showorder)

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
where a.style_id=@style_id  and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的本次分货
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'本次分货' as itemname,
MAX(b.id),
b.sizeid,
SUM(sub.nums),
4
FROM b_clothing a 
LEFT JOIN c_hr_first_fhsub sub ON (a.id=sub.clothing_id AND sub.code=@code)
LEFT JOIN b_size b ON a.size_id=b.id
where a.style_id=@style_id and a.color_id=@color_id
GROUP BY b.sizeid

--尺码的剩余可分
insert into #tmp(itemname,size_id,sizeid,nums,showorder)
select 
'剩余可分' as itemname,
a.size_id,
a.sizeid,
isnull(a.nums,0)-isnull(b.nums,0),
5
from #tmp a LEFT JOIN #tmp b ON (b.itemname='本次分货' AND a.sizeid=b.sizeid)
where a.itemname='可分库存'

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
", QuoteName(viewName));
            // Pivot columns are named by the bare sizeid in size showorder, and missing values
            // count as 0 rather than NULL. [小计] adds all sizes of a row, and rows follow showorder
            // 1 to 5. The id argument is bound as @code.
            return db.Query(sql, new { code = id, depot_id = depot_id, style_id = style_id, color_id = color_id });
        }
        /// <summary>
        /// 首货-首货单-款式颜色-商品属性-剩余可分
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <param name="style_id"></param>
        /// <param name="color_id"></param>
        /// <returns></returns>
        public DbArray GetStyleColorSYKF(DbBase db, string id, string depot_id, string style_id, string color_id)
        {
            // Returns one row per SKU of the style and colour: divisible stock kf_num at @depot_id
            // minus what this document's detail lines already hold for that size, with NULL read
            // as 0. For example, 15 divisible and 5 allocated gives 10, and no stock row with 5
            // allocated gives -5. Allocations are summed per size_id inside the style and colour
            // first, so several lines for one size join as a single total.
            string sql = @"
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
            // id is bound as @code, the document whose detail lines are subtracted.
            return db.Query(sql, new { style_id = style_id, color_id = color_id, depot_id = depot_id, code = id });
        }
        /// <summary>
        /// 首货-首货单-款式颜色-款式尺码
        /// </summary>
        /// <returns></returns>
        public DbArray GetStyleSize(DbBase db, string style_id, string color_id)
        {
            // Sizes come from the style's size list in b_stylesubs, not from existing SKUs, so a
            // size with no SKU in @color_id still appears with a NULL clothing_id. Rows follow
            // b_size.showorder.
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
            return db.Query(sql, new { style_id = style_id, color_id = color_id });
        }

        /// <summary>
        /// Wraps each dot-separated part of a name in square brackets and doubles any ], so the
        /// value can sit in SQL text as an identifier. For example, db.dbo becomes [db].[dbo] and
        /// a]b becomes [a]]b].
        /// </summary>
        private static string QuoteName(string name)
        {
            return string.Join(".", name.Split('.').Select(p => "[" + p.Replace("]", "]]") + "]").ToArray());
        }
    }
}
