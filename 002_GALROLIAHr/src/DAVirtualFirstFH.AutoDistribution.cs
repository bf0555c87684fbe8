/*
 * Computes, stores and reports how many units of each SKU an allocation order sends to virtual
 * regions, all in SQL batches run through the passed database object. For each SKU and region, the
 * shortfall is demand minus what is already allocated. AutoFHItemSave and AutoFHSave turn that
 * shortfall into rows of c_hr_first_fhsub. When stock at the depot is short, they scale the rows
 * down in proportion. The Get methods read shortfall, available stock and pivoted detail grids
 * back for display, and Del and DelSub1 remove order data. Comma-separated id lists and view names
 * are spliced into the SQL text, so every method that does that runs CheckIdList and
 * CheckObjectName on them first.
 */
namespace GALROLIA.Hr.DataAccess
{
    using System;
    using System.Text.RegularExpressions;
    using Cloud.Public;

    public partial class DAVirtualFirstFH
    {
        /// <summary>
        /// 按需求数自动获取配货数--商品类型
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="setdepot_id"></param>
        /// <param name="itemtypes"></param>
        /// <param name="user_id"></param>
        public void AutoFHItemSave(DbBase db, string id, string setdepot_id, string itemtypes,string user_id)
        {
            // One batch does the whole job. It builds a SKU × user-region × item-type grid, fills
            // in demand and allocated counts from the item views, and keeps only rows with a
            // positive shortfall. It scales those against the stock at @setdepot_id that is not
            // yet taken by regions outside this user's set. Then it replaces this user's regions'
            // rows for the order. In the scaling step, with kf_num 10, a clothing-wide sum of 20
            // and a row shortfall of 8, the row gets FLOOR(10/20*8)=4. With kf_num 30 the raw 12
            // is capped back to 8. A SKU with no stock row gets NULL and is skipped by the final
            // nums>0 insert.
            string sql = $@"
--基础数据
IF OBJECT_ID(N'tempdb.dbo.#temp_data') IS NOT NULL DROP TABLE #temp_data;
select c.itemtype,b.code as regiondpt_id,a.id as clothing_id,@code as code,d.id as style_code,a.style_id,
CAST(0 AS INT) AS xq_nums,CAST(0 AS INT) AS yf_nums,CAST(0 AS INT) AS nums
into #temp_data
from b_clothing a (nolock) 
inner join c_hr_virtual_regiondptuser b on 1=1
inner join (select str2table as itemtype from [dbo].[func_str2table](@itemtypes))c on 1=1
inner join c_hr_first_fhstyle d(nolock) on (d.code=@code and d.style_id=a.style_id)
where d.code=@code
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

--更新需求 已分 欠分
update a set a.xq_nums=b.xq_nums from #temp_data a inner join #temp_xq b on(a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id);
update a set a.yf_nums=b.yf_nums from #temp_data a inner join #temp_yf b on(a.itemtype=b.itemtype and a.regiondpt_id=b.regiondpt_id and a.clothing_id=b.clothing_id);
update a set a.nums=isnull(a.xq_nums,0)-isnull(a.yf_nums,0) from #temp_data a;

--删除欠分<=0的数据行
DELETE FROM #temp_data WHERE ISNULL(NUMS,0)<=0;

--按欠分比例分配
update a
--set a.nums=FLOOR((a.nums*1.00/b.sum_nums)*v.kf_num)
set a.nums=CASE WHEN FLOOR(v.kf_num*1.00/b.sum_nums*a.nums)>isnull(a.nums,0) then isnull(a.nums,0)
else FLOOR(v.kf_num*1.00/b.sum_nums*a.nums) end
from #temp_data a
left join
(
    select 
    bb.clothing_id,
    case when sum(bb.nums)=0 then NULL else sum(bb.nums) end as sum_nums
    from #temp_data bb
    group by bb.clothing_id
) b on a.clothing_id=b.clothing_id
left join (select vv.clothing_id,isnull(vv.kf_num,0)-isnull((select sum(ss.nums) from c_hr_first_fhsub ss where ss.code=@code and ss.clothing_id=vv.clothing_id and ss.regiondpt_id not in(select uu.code from c_hr_virtual_regiondptuser uu where uu.user_id=@user_id)),0) as kf_num from view_b_stock vv where vv.depot_id=@setdepot_id) v on (v.clothing_id=a.clothing_id)
--where b.sum_nums>isnull(v.kf_num,0)

--SELECT * FROM #tmp;

DELETE FROM c_hr_first_fhsub where code=@code and regiondpt_id in(select uu.code from c_hr_virtual_regiondptuser uu where uu.user_id=@user_id);

--插入更新数据
insert into c_hr_first_fhsub(id,code,style_code,regiondpt_id,style_id,clothing_id,nums,itemtype)
select dbo.func_newid(),aa.code,aa.style_code,aa.regiondpt_id,aa.style_id,aa.clothing_id,aa.nums,aa.itemtype
from #temp_data aa
where aa.nums>0 and aa.regiondpt_id is not null

";
            // Values are bound as SQL parameters, so the item-type string reaches func_str2table
            // as data rather than as SQL text. The method id becomes @code.
            var Pars = new { code = id, itemtypes = itemtypes, setdepot_id = setdepot_id, user_id = user_id };
            // The delete of the user's regions and the insert run in this single Execute. If the
            // batch fails after the DELETE, whether the old rows survive depends on the
            // transaction held by db.
            db.Execute(sql, Pars);
        }

        /// <summary>
        /// 按需求数自动获取配货数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <param name="viewName"></param>
        /// <param name="ids"></param>
        public void AutoFHSave(DbBase db, string id, string depot_id, string viewName, string ids)
        {
            // ids goes into three IN(...) lists as raw text, so it must match IdListPattern first.
            // Otherwise an ArgumentException is thrown before any SQL runs.
            ids = CheckIdList(ids);
            // viewName is spliced in as the FROM source of the demand query, so it must look like
            // a one- to four-part object name.
            viewName = CheckObjectName(viewName);
            // This follows the same steps as AutoFHItemSave, but over the explicit region ids, a
            // caller-chosen demand view and view_vfh_nums_yf, without item types. The "where
            // b.sum_nums>isnull(v.kf_num,0)" filter rescales only SKUs whose total shortfall
            // exceeds the available stock. When stock covers demand, each row keeps its full
            // shortfall. Available stock is the depot's kf_num minus what this order already gives
            // regions not in ids. The rows for the listed regions are deleted and then written
            // back through MERGE on code, style line, region and SKU.
            string sql = $@"

--SKU
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
SELECT @code AS code,C.ID AS style_code,
B.ID AS depot_id,A.ID AS clothing_id,
CAST(0 AS INT) AS xq_nums,CAST(0 AS INT) AS yf_nums,CAST(0 AS INT) AS nums
INTO #tmp
FROM B_CLOTHING A(NOLOCK) 
INNER JOIN c_hr_virtual_regiondpt B(NOLOCK) ON(1=1)
INNER JOIN c_hr_first_fhstyle C(NOLOCK) ON A.STYLE_ID=C.STYLE_ID
WHERE C.CODE=@code AND B.ID IN({ids});

--需求
IF OBJECT_ID(N'tempdb.dbo.#TMP2') IS NOT NULL DROP TABLE #TMP2;
SELECT A.regiondpt_id AS depot_id,B.ID AS clothing_id,SUM(A.NUMS) AS xq_nums
INTO #TMP2
FROM {viewName} A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE 1=1
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle AA WHERE AA.CODE=@code AND AA.STYLE_ID=B.STYLE_ID)
GROUP BY A.regiondpt_id,B.ID

--已分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT A.regiondpt_id AS depot_id,B.ID AS clothing_id,SUM(A.NUMS) AS yf_nums
INTO #TMP3
FROM view_vfh_nums_yf A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE 1=1
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle AA WHERE AA.CODE=@code AND AA.STYLE_ID=B.STYLE_ID)
GROUP BY A.regiondpt_id,B.ID

--更新数据
UPDATE A SET A.XQ_NUMS=B.XQ_NUMS FROM #tmp A INNER JOIN #TMP2 B ON (A.DEPOT_ID=B.DEPOT_ID AND A.CLOTHING_ID=B.CLOTHING_ID);
UPDATE A SET A.YF_NUMS=B.YF_NUMS FROM #tmp A INNER JOIN #TMP3 B ON (A.DEPOT_ID=B.DEPOT_ID AND A.CLOTHING_ID=B.CLOTHING_ID);
UPDATE A SET A.NUMS=ISNULL(A.XQ_NUMS,0)-ISNULL(A.YF_NUMS,0) FROM #tmp A;

--删除欠分<=0的数据行
DELETE FROM #tmp WHERE ISNULL(NUMS,0)<=0;

--按欠分比例分配
update a
--set a.nums=FLOOR((a.nums*1.00/b.sum_nums)*v.kf_num)
set a.nums=CASE WHEN FLOOR(v.kf_num*1.00/b.sum_nums*a.nums)>isnull(a.nums,0) then isnull(a.nums,0)
else FLOOR(v.kf_num*1.00/b.sum_nums*a.nums) end

from #tmp a
left join
(
    select 
    bb.clothing_id,
    case when sum(bb.nums)=0 then NULL else sum(bb.nums) end as sum_nums
    from #tmp bb
    group by bb.clothing_id
) b on a.clothing_id=b.clothing_id
left join (select vv.clothing_id,isnull(vv.kf_num,0)-isnull((select sum(ss.nums) from c_hr_first_fhsub ss where ss.code=@code and ss.clothing_id=vv.clothing_id and ss.regiondpt_id not in({ids})),0) as kf_num from view_b_stock vv where vv.depot_id=@depot_id) v on (v.clothing_id=a.clothing_id)
where b.sum_nums>isnull(v.kf_num,0)

--SELECT * FROM #tmp;

DELETE FROM c_hr_first_fhsub where code=@code and regiondpt_id in({ids});

--插入更新数据
MERGE INTO c_hr_first_fhsub AS t
USING
(
    select aa.*,bb.style_id 
    from #tmp aa inner join b_clothing bb on aa.clothing_id=bb.id
    WHERE aa.nums>0 and aa.depot_id IS NOT null
) AS s ON (t.code=s.code and t.style_code=s.style_code and s.depot_id=t.regiondpt_id and s.clothing_id=t.clothing_id)
WHEN NOT MATCHED THEN INSERT(id,code,style_code,regiondpt_id,style_id,clothing_id,nums)
VALUES(dbo.func_newid(),s.code,s.style_code,s.depot_id,s.style_id,s.clothing_id,s.nums)
WHEN MATCHED THEN UPDATE SET t.nums=s.nums;

";
            // Only @code and @depot_id are parameters. The region list and view name are already
            // embedded in the text.
            var Pars = new { code = id, depot_id = depot_id };
            db.Execute(sql, Pars);
        }

        /// <summary>
        /// 改单模式--获取区域需求、已分及欠分
        /// </summary>
        public DbArray GetRegionFHDetail(DbBase db, string id, string viewName, string ids)
        {
            // This is the same validation as in AutoFHSave, because ids and viewName are again
            // concatenated into the SQL.
            ids = CheckIdList(ids);
            // This validation is for the view name used as the demand source.
            viewName = CheckObjectName(viewName);
            // Shortfall rows are built per region and SKU with typename '欠分'. This order's stored
            // allocation rows are then added for the same regions with typename '分货'. A dynamic
            // statement pivots them into one summed column per distinct typename. Only region/SKU
            // pairs whose 欠分 column is positive are returned, ordered by region showorder. Unlike
            // the save methods, rows with zero or negative shortfall are not deleted here, and the
            // pivot filter drops them.
            string sql = $@"

--SKU
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
SELECT B.ID AS depot_id,A.ID AS clothing_id,'欠分' AS typename,
CAST(0 AS INT) AS xq_nums,CAST(0 AS INT) AS yf_nums,CAST(0 AS INT) AS nums
INTO #tmp
FROM B_CLOTHING A(NOLOCK) 
INNER JOIN c_hr_virtual_regiondpt B(NOLOCK) ON(1=1)
INNER JOIN c_hr_first_fhstyle C(NOLOCK) ON A.STYLE_ID=C.STYLE_ID
WHERE C.CODE=@code AND B.ID IN({ids});

--需求
IF OBJECT_ID(N'tempdb.dbo.#TMP2') IS NOT NULL DROP TABLE #TMP2;
SELECT A.regiondpt_id AS depot_id,B.ID AS clothing_id,SUM(A.NUMS) AS xq_nums
INTO #TMP2
FROM {viewName} A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE 1=1
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle AA WHERE AA.CODE=@code AND AA.STYLE_ID=B.STYLE_ID)
GROUP BY A.regiondpt_id,B.ID

--已分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT A.regiondpt_id AS depot_id,B.ID AS clothing_id,SUM(A.NUMS) AS yf_nums
INTO #TMP3
FROM view_vfh_nums_yf A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE 1=1
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle AA WHERE AA.CODE=@code AND AA.STYLE_ID=B.STYLE_ID)
GROUP BY A.regiondpt_id,B.ID

--更新数据
UPDATE A SET A.XQ_NUMS=B.XQ_NUMS FROM #tmp A INNER JOIN #TMP2 B ON (A.DEPOT_ID=B.DEPOT_ID AND A.CLOTHING_ID=B.CLOTHING_ID);
UPDATE A SET A.YF_NUMS=B.YF_NUMS FROM #tmp A INNER JOIN #TMP3 B ON (A.DEPOT_ID=B.DEPOT_ID AND A.CLOTHING_ID=B.CLOTHING_ID);
UPDATE A SET A.NUMS=ISNULL(A.XQ_NUMS,0)-ISNULL(A.YF_NUMS,0) FROM #tmp A;

--本单分货数据
insert into #tmp(depot_id,clothing_id,typename,nums)
select 
a.regiondpt_id,
c.id as clothing_id,
'分货',
a.nums
from c_hr_first_fhsub a 
left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
left join b_clothing c on a.clothing_id=c.id
left join b_size d on c.size_id=d.id
where a.code=@code and b.id in ({ids})

--SELECT * FROM #tmp

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when #tmp.[typename]='''+LTRIM(#tmp.[typename])+
''' then [nums] else 0 end) as '+QUOTENAME(#tmp.[typename]) 
FROM #tmp GROUP BY #tmp.[typename]
SELECT @sql='select * from(select [depot_id],[clothing_id],b.showorder,'+@sql+' from #tmp LEFT JOIN c_hr_virtual_regiondpt b ON #tmp.depot_id=b.id group by #tmp.[depot_id],#tmp.[clothing_id],b.showorder) a where a.欠分>0  order by a.showorder ASC  '
--PRINT @sql
EXEC(@sql)

";
            // Only the order code is bound. The pivot's column list is built inside the batch from
            // the typename values.
            var Pars = new { code = id };
            return db.Query(sql, Pars);
        }
                
        /// <summary>
        /// 获取库存可分数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="id"></param>
        /// <param name="depot_id"></param>
        /// <returns></returns>
        public DbArray GetKF(DbFactory db,string id,string depot_id) {
            // For each SKU of the order's styles, this takes the depot's available stock and
            // subtracts the units this order has allocated to any region. For example, stock 12
            // with 5 already allocated yields kf_num 7. SKUs whose depot stock is zero or missing
            // are excluded, but the result can still be zero or negative after the subtraction.
            string sql = @"
select 
v.depot_id,
a.id as clothing_id,
isnull(v.kf_num,0)-isnull(b.nums,0) as kf_num
from b_clothing a 
left join view_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
left join (
    select 
    aa.clothing_id,
    sum(aa.nums) as nums
    from c_hr_first_fhsub aa
    where aa.code=@code
    group by aa.clothing_id
) b on a.id=b.clothing_id
WHERE EXISTS (SELECT 1 FROM dbo.c_hr_first_fhstyle aa WHERE aa.code=@code AND aa.style_id=a.style_id )
and isnull(v.kf_num,0)>0
";
            // @depot_id selects the stock row in view_b_stock, and @code both limits the styles
            // and picks the allocation rows to subtract.
            var Pars = new { code = id, depot_id = depot_id };
            return db.Query(sql, Pars);
        }

        /// <summary>
        ///  获取欠分
        /// </summary>
        public DbArray GetQFnums(DbBase db, string id, string viewName, string ids)
        {
            // This is validated the same way as the other methods that splice the region list into
            // IN(...).
            ids = CheckIdList(ids);
            // This is the demand view name, checked against ObjectNamePattern before it is
            // concatenated.
            viewName = CheckObjectName(viewName);
            // The region/SKU shortfall is computed exactly as in AutoFHSave, but nothing is
            // written. Rows with a shortfall of zero or less are removed, and the rest are
            // returned with their style_id. Regions lacking a showorder sort after all ordered
            // ones.
            string sql = $@"

--SKU
IF OBJECT_ID(N'tempdb.dbo.#tmp') IS NOT NULL DROP TABLE #tmp;
SELECT @code AS code,C.ID AS style_code,
B.ID AS depot_id,A.ID AS clothing_id,A.style_id,
CAST(0 AS INT) AS xq_nums,CAST(0 AS INT) AS yf_nums,CAST(0 AS INT) AS nums
INTO #tmp
FROM B_CLOTHING A(NOLOCK) 
INNER JOIN c_hr_virtual_regiondpt B(NOLOCK) ON(1=1)
INNER JOIN c_hr_first_fhstyle C(NOLOCK) ON A.STYLE_ID=C.STYLE_ID
WHERE C.CODE=@code AND B.ID IN({ids});

--需求
IF OBJECT_ID(N'tempdb.dbo.#TMP2') IS NOT NULL DROP TABLE #TMP2;
SELECT A.regiondpt_id AS depot_id,B.ID AS clothing_id,SUM(A.NUMS) AS xq_nums
INTO #TMP2
FROM {viewName} A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE 1=1
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle AA WHERE AA.CODE=@code AND AA.STYLE_ID=B.STYLE_ID)
GROUP BY A.regiondpt_id,B.ID

--已分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT A.regiondpt_id AS depot_id,B.ID AS clothing_id,SUM(A.NUMS) AS yf_nums
INTO #TMP3
FROM view_vfh_nums_yf A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE 1=1
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle AA WHERE AA.CODE=@code AND AA.STYLE_ID=B.STYLE_ID)
GROUP BY A.regiondpt_id,B.ID

--更新数据
UPDATE A SET A.XQ_NUMS=B.XQ_NUMS FROM #tmp A INNER JOIN #TMP2 B ON (A.DEPOT_ID=B.DEPOT_ID AND A.CLOTHING_ID=B.CLOTHING_ID);
UPDATE A SET A.YF_NUMS=B.YF_NUMS FROM #tmp A INNER JOIN #TMP3 B ON (A.DEPOT_ID=B.DEPOT_ID AND A.CLOTHING_ID=B.CLOTHING_ID);
UPDATE A SET A.NUMS=ISNULL(A.XQ_NUMS,0)-ISNULL(A.YF_NUMS,0) FROM #tmp A;

--删除欠分<=0的数据行
DELETE FROM #tmp WHERE ISNULL(NUMS,0)<=0;

select a.*
from #tmp a left join c_hr_virtual_regiondpt b on a.depot_id=b.id
where a.depot_id is not null
ORDER BY case when b.showorder is null then 1 else 0 end asc,b.showorder asc
";
            var Pars = new { code = id };
            return db.Query(sql, Pars);
        }

        /// <summary>
        /// This returns the depot's raw available stock per SKU of the order's styles, without
        /// subtracting this order's allocations as GetKF does. The v.kf_num&gt;0 test also drops
        /// SKUs with no stock row, because a NULL comparison is not true.
        /// </summary>
        public DbArray GetCurKF(DbFactory db, string id, string depot_id)
        {
            string sql = @"
select 
v.depot_id,
a.id as clothing_id,
isnull(v.kf_num,0) as kf_num
from b_clothing a 
left join view_b_stock v on(a.id=v.clothing_id and v.depot_id=@depot_id)
WHERE EXISTS (SELECT 1 FROM dbo.c_hr_first_fhstyle aa WHERE aa.code=@code AND aa.style_id=a.style_id )
and v.kf_num>0
";
            var Pars = new { code = id, depot_id = depot_id };
            return db.Query(sql, Pars);
        }

        /// <summary>
        /// 清空多余明细--造数据用
        /// </summary>
        public int DelSub1(DbFactory db, string code)
        {
            // This deletes allocation rows of the order whose style_code no longer matches any
            // style line id in c_hr_first_fhstyle for that order. The return value is the
            // affected-row count reported by Execute.
            string sql = $@"

delete from c_hr_first_fhsub
where code=@code 
and style_code not in
(
    select aa.id
    from c_hr_first_fhstyle aa
    where aa.code=@code
)
";
            var Pars = new { code = code };
            return db.Execute(sql, Pars);
        }

        /// <summary>
        /// 删除配货
        /// </summary>
        public int Del(DbBase db,string id)
        {
            // This clears the order's header by id and its region, style and allocation child rows
            // by code, in one batch. Every table is keyed by the same order id.
            string sql = @"
delete from c_hr_first_fh where id=@id;
delete from c_hr_first_fhdpt where code=@id;
delete from c_hr_first_fhstyle where code=@id;
delete from c_hr_first_fhsub where code=@id;
";
            var Pars = new { id = id };
            return db.Execute(sql, Pars);
        }

        /// <summary>
        /// 动态生成列头列表-尺码
        /// </summary>
        public DbArray getFHMXBsizes(DbBase db, string code, string depot_id)
        {
            // This lists the distinct size codes to use as grid column headers, in size showorder.
            // A size appears only if some SKU of the order's styles has a demand row in
            // view_vfh_nums_xq for a region found in c_hr_virtual_regiondpt. The h.code IS NOT
            // NULL test turns the outer joins into that filter.
            string sql = $@"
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
            // depot_id is bound as a parameter, but the query text never refers to @depot_id.
            var Pars = new { code = code, depot_id = depot_id };
            return db.Query(sql, Pars);
        }

        /// <summary>
        /// 动态生成列头列表-尺码10.24 JHF
        /// </summary>
        public DbArray getFHMXBsizes_JHF(DbBase db, string code, string depot_id)
        {
            // This is identical to getFHMXBsizes except that demand is read from
            // view_vfh_jhf_nums_xq, so headers follow that view's data.
            string sql = $@"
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
            var Pars = new { code = code, depot_id = depot_id };
            return db.Query(sql, Pars);
        }

        /// <summary>
        /// 动态生成列头列表-尺码
        /// </summary>
        public DbArray getFHMXBdatas(DbBase db, string code, string depot_id)
        {
            // A long-format #tmp is filled with four kinds of row, told apart by showorder. This
            // part adds demand (4) for every SKU of the order × every region with states=1. sizeid
            // is prefixed 'xq_' so each kind later becomes its own set of pivot columns. SKUs
            // without demand still get a row with NULL nums.
            string sql = $@"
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
";
            // This adds this order's stored allocation (showorder 1, prefix 'bd_') by matching sub
            // rows to the style's colour and size lines. Only rows tied to a known region are
            // kept.
            sql += $@"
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
";
            // This adds already-allocated counts (showorder 3, prefix 'yf_'). The inner join keeps
            // only region/SKU pairs that actually have allocated units.
            sql += $@"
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
";
            // Shortfall (showorder 2, prefix 'qf_') is derived from the demand rows minus the
            // matching allocated rows, with missing values read as 0. For example, demand 5 and
            // allocated 2 gives 3, and demand with no allocated row gives the full demand. This
            // must run after the showorder 3 and 4 inserts, since it reads them from #tmp.
            sql += $@"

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
";
            // This builds one summed column per prefixed size, ordered by kind (bd_, qf_, yf_, xq_
            // through MAX(showorder)) and then by size showorder. It then adds a total per kind
            // and a 小计 column summing nums across all four kinds. The result is grouped per style,
            // colour and region.
            sql += $@"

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
            // Only @code is used by the batch, and depot_id is bound without being referenced.
            var Pars = new { code = code, depot_id = depot_id };
            return db.Query(sql, Pars);
        }

        /// <summary>
        /// An id list is accepted as one or more comma-separated items. Each item is a
        /// single-quoted literal, optionally N-prefixed, with embedded quotes doubled, or an
        /// optionally negative run of word characters and dots. For example, "'A1', N'B''2', 7"
        /// passes, while an empty string or an item holding a space or semicolon outside quotes
        /// fails. \z forbids anything, even a newline, after the last item.
        /// </summary>
        private static readonly Regex IdListPattern = new Regex(
            @"^\s*(?:N?'(?:[^']|'')*'|-?[\w.]+)(?:\s*,\s*(?:N?'(?:[^']|'')*'|-?[\w.]+))*\s*\z");

        /// <summary>
        /// A name is accepted as one to four dot-separated parts. Each part is either bracketed
        /// text without ']' or plain word characters, as in view_x, dbo.view_x or [dbo].[view x].
        /// </summary>
        private static readonly Regex ObjectNamePattern = new Regex(
            @"^(?:\[[^\]]+\]|\w+)(?:\.(?:\[[^\]]+\]|\w+)){0,3}\z");

        /// <summary>
        /// This returns the input unchanged when it matches IdListPattern, so callers can reassign
        /// it in place. It throws ArgumentException on null or on any other text.
        /// </summary>
        private static string CheckIdList(string ids)
        {
            if (ids == null || !IdListPattern.IsMatch(ids))
                throw new ArgumentException("Invalid id list.", nameof(ids));
            return ids;
        }

        /// <summary>
        /// This returns viewName unchanged when it matches ObjectNamePattern, and throws
        /// ArgumentException on null or on any other text.
        /// </summary>
        private static string CheckObjectName(string viewName)
        {
            if (viewName == null || !ObjectNamePattern.IsMatch(viewName))
                throw new ArgumentException("Invalid view name.", nameof(viewName));
            return viewName;
        }
    }
}
