/*
 * Builds SQL Server reports that compare demand, allocated and outstanding quantities per virtual
 * region, style, color and size, and a download list of confirmed documents for one style.
 * StepQueryFirstInfo and StepQueryFirstInfoJHF are called step by step with the same work table
 * name: the first step creates the table, later steps insert rows into it, and the last step
 * pivots it into a result table whose name is returned. CreateTempDownloadTB fills a numbered
 * result table, which GetTempDownloadTBSubsPager then reads page by page in xuhao order. The step
 * SQL filters styles through a #sty table that these statements read but never create, so it must
 * already exist on the same connection.
 */
using System;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    public partial class DAVirtualFirstFH
    {
        /// <summary>
        /// Runs one named step against the work table temptable. It returns the pivot table name
        /// from the fourth step and an empty string from every other step, including an
        /// unrecognised step name. Steps must run in order 1 to 4 on the same temptable, because
        /// each later step reads rows written by earlier ones. regions is pasted directly after IN,
        /// so it must be a parenthesised SQL list such as (5,7).
        /// </summary>
        public string StepQueryFirstInfo(DbBase db, CloudParamEntity p, string stepname, string temptable,string regions)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.AddPowerStyle(p);
            string tablename = "";
            // The work table is created here by copying the empty #tmp's columns with SELECT INTO,
            // so this step must run first and only once per temptable. Rows written here carry
            // flag 0 and an item prefix chosen from the document type.
            if (stepname.Equals("1.计算需求"))
            {
                builder.AppendLine(string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    flag int,--0需求 1已分
    itemname VARCHAR(50),
    regiondpt_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    nums INT,
)

SELECT * INTO {0} FROM #tmp; 

INSERT INTO {0}(flag,itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 0,case a.itemtype when '订货发货' then 'dhxq_'
                       when '补货发货' then 'bhxq_'
                       when '铺货发货' then 'phxq_' else 'qtxq_' end,
c.code as regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_nums_second_item_xq a 
left join c_hr_virtual_regiondptsub c(nolock) on a.depot_id=c.depot_id
left join b_clothing b(nolock) ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa(nolock) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND c.code IN {1}
GROUP BY a.itemtype,c.code,b.style_id,b.color_id,b.size_id
" , temptable, regions));

                // Only the SQL text is taken from the builder and run directly, so no generated
                // result table is filled in this step.
                db.Execute(builder.Sql.ToString(), new object[] { new { } });
            }
            else if (stepname.Equals("2.计算已分"))
            {
                // Adds flag 1 rows holding allocated quantities. They use the same grouping keys
                // as step 1, so step 3 can net the two against each other.
                builder.AppendLine(string.Format(@"
INSERT INTO {0}(flag,itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 1,case a.itemtype when '订货发货' then 'dhyf_'
                       when '补货发货' then 'bhyf_'
                       when '铺货发货' then 'phyf_' else 'qtyf_' end,
c.code as regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_nums_second_item_yf2 a 
left join c_hr_virtual_regiondptsub c(nolock) on a.depot_id=c.depot_id
left join b_clothing b(nolock) ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa(nolock) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND c.code IN {1}
GROUP BY a.itemtype,c.code,b.style_id,b.color_id,b.size_id
", temptable,regions));

                db.Execute(builder.Sql.ToString(), new object[] { new { } });
            }
            else if (stepname.Equals("3.计算欠分"))
            {
                // Outstanding rows are demand minus allocated: flag 0 rows keep their sign, flag 1
                // rows are negated, and both are renamed to the matching qf_ prefix before
                // grouping. For example, dhxq_ 10 and dhyf_ 4 for one size give dhqf_ 6. These
                // rows and the stock rows below leave flag NULL. zkf_ cross joins every region
                // with the stock of every u_fh_fhdpt depot, so each region gets the same figure.
                builder.AppendLine(string.Format(@"
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
select a.itemname,a.regiondpt_id,a.style_id,a.color_id,a.size_id,sum(a.nums)
from
(
    SELECT case aa.itemname when 'dhxq_' then 'dhqf_' when 'bhxq_' then 'bhqf_' when 'phxq_' then 'phqf_' else 'qtqf_' end as itemname,aa.regiondpt_id,aa.style_id,aa.color_id,aa.size_id,aa.nums
    FROM {0} aa
    WHERE aa.flag=0
    
    union all

    SELECT case aa.itemname when 'dhyf_' then 'dhqf_' when 'bhyf_' then 'bhqf_' when 'phyf_' then 'phqf_' else 'qtqf_' end as itemname,aa.regiondpt_id,aa.style_id,aa.color_id,aa.size_id,-1*aa.nums
    FROM {0} aa
    WHERE aa.flag=1    
)a
group by a.itemname,a.regiondpt_id,a.style_id,a.color_id,a.size_id

--总可分
IF OBJECT_ID('tempdb..#tmp_stock1')<>0 DROP TABLE #tmp_stock1;
select rdpt.id as regiondpt_id,b.id as clothing_id,b.style_id,b.color_id,b.size_id,sum(c.kf_num) as zkf_nums into #tmp_stock1
from b_clothing b(nolock)
left join u_fh_fhdpt dpt(nolock) on 1=1
left join c_hr_virtual_regiondpt rdpt on 1=1
left join #sty sty on b.style_id=sty.id
left join view_b_stock c on(dpt.depot_id=c.depot_id and b.id=c.clothing_id)
where EXISTS(SELECT 1 FROM u_fh_fhstyle aa(nolock) WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
AND rdpt.id IN {1}
group by rdpt.id,b.id,b.style_id,b.color_id,b.size_id

--区域实际可分
IF OBJECT_ID('tempdb..#tmp_stock2')<>0 DROP TABLE #tmp_stock2;
select rdpt.id as regiondpt_id,b.id as clothing_id,b.style_id,b.color_id,b.size_id,sum(c.kf_num) as sjkf_nums into #tmp_stock2
from b_clothing b(nolock)
left join c_hr_virtual_regiondpt rdpt on 1=1
left join #sty sty on b.style_id=sty.id
left join c_hr_b_stock c on(rdpt.id=c.depot_id and b.id=c.clothing_id)
where EXISTS(SELECT 1 FROM u_fh_fhstyle aa(nolock) WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
AND rdpt.id IN {1}
group by rdpt.id,b.id,b.style_id,b.color_id,b.size_id

--由虚拟分货产生的草稿的配货单占用二级可分
if object_id('tempdb..#temp_zy')<>0 drop table #temp_zy;
select a.vregion_id,b.clothing_id,sum(b.nums) as zy_num into #temp_zy
from u_quota a (nolock) 
inner join u_quotasub b(nolock) on a.id=b.code
where isnull(a.sure,0)<1
and a.vfh_id>0
and a.vregion_id IN {1}
and exists(select 1 from #tmp_stock2 aa where aa.clothing_id=b.clothing_id)
group by a.vregion_id,b.clothing_id

--更新区域实际可分
update a set a.sjkf_nums=isnull(a.sjkf_nums,0)-isnull(b.zy_num,0)
from #tmp_stock2 a left join #temp_zy b on(a.regiondpt_id=b.vregion_id and a.clothing_id=b.clothing_id)

--插入数据
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
select 'zkf_',regiondpt_id,style_id,color_id,size_id,zkf_nums from #tmp_stock1

INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
select 'sjkf_',regiondpt_id,style_id,color_id,size_id,sjkf_nums from #tmp_stock2

--总未分
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
select 'zwf_',bb.code,cc.style_id,cc.color_id,cc.size_id,SUM(aa.zwf_nums) as zwf_nums
from [view_vfh_nums_second_item_zwf] aa 
left join c_hr_virtual_regiondptsub bb on aa.depot_id=bb.depot_id
left join b_clothing cc(nolock) on aa.clothing_id=cc.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa(nolock) WHERE aa.style_id=CC.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=CC.style_id)
and bb.code in {1}
group by bb.code,cc.style_id,cc.color_id,cc.size_id

" , temptable,regions));

                // Before this runs, the batch also derives sjkf_ and zwf_. sjkf_ is each region's
                // own stock from c_hr_b_stock minus quantities in unconfirmed u_quota documents
                // for that region with vfh_id above 0. For example, 20 in stock and 5 in drafts
                // gives 15, and a region with no drafts subtracts 0. zwf_ is summed from the
                // unallocated view by region code.
                db.Execute(builder.Sql.ToString(), new object[] { new { } });
            }
            else if (stepname.Equals("4.汇总计算数据"))
            {
                // Builds the pivot column list in @sql: one SUM(CASE) column per item prefix and
                // size found in the work table, named prefix plus b_size.sizeid (dhxq_ with sizeid
                // M gives [dhxq_M]) and ordered by b_size.showorder. One total column per prefix
                // follows. ISNULL(@sql+',','') starts the first concatenated row without a comma.
                // If no row joins to b_size, @sql stays NULL and the first total is added without
                // a leading comma. Rows whose size_id has no b_size match appear only in the
                // totals.
                builder.AppendLine(string.Format(@"

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[size_id]='''+LTRIM(a.[size_id])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+b.[sizeid]) 
FROM {0} a INNER JOIN b_size b on a.size_id=b.id GROUP BY a.[itemname],a.[size_id],b.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''dhxq_'' then [nums] else NULL end) as '+QUOTENAME('dhxq_total') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''dhxq_'' then [nums] else NULL end) as '+QUOTENAME('dhxq_total') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''bhxq_'' then [nums] else NULL end) as '+QUOTENAME('bhxq_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''phxq_'' then [nums] else NULL end) as '+QUOTENAME('phxq_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''dhyf_'' then [nums] else NULL end) as '+QUOTENAME('dhyf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''bhyf_'' then [nums] else NULL end) as '+QUOTENAME('bhyf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''phyf_'' then [nums] else NULL end) as '+QUOTENAME('phyf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''zkf_'' then [nums] else NULL end) as '+QUOTENAME('zkf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sjkf_'' then [nums] else NULL end) as '+QUOTENAME('sjkf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''zwf_'' then [nums] else NULL end) as '+QUOTENAME('zwf_total') 

" , temptable));

                // The filter value picks how the final result is grouped. The four values are
                // distinct, so at most one block is appended. Each block embeds @sql in a SELECT
                // INTO the @@temptable placeholder and runs it with EXEC.
                if (p.Get("filter").Value == "按虚拟区域+款式汇总")
                {
                    // Groups per region and style, numbered by region code and then style code.
                    builder.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY e.code,c.styleid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,c.st_bd,
e.code regioncode,e.name as regionname
INTO @@temptable
FROM(
    select [regiondpt_id],[style_id],
    '+@sql+' 
    from {0} a
    group by [regiondpt_id],[style_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
'
EXEC(@sql)

", temptable));
                }

                // Groups per region, style and color; numbering here orders by style and color
                // before region.
                if (p.Get("filter").Value == "按虚拟区域+款式+颜色汇总")
                {
                    builder.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY c.styleid,d.colorid,e.code) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,c.st_bd,
d.colorid,d.colorname,
e.code regioncode,e.name as regionname
INTO @@temptable
FROM(
    select [regiondpt_id],[style_id],[color_id],
    '+@sql+' 
    from {0} a
    group by [regiondpt_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
'
EXEC(@sql)

", temptable));
                }

                // Keeps zkf_ rows only for the lowest regiondpt_id, because every region carries
                // the same zkf_ figure. Three regions each holding 10 would otherwise sum to 30
                // instead of 10. All other prefixes are added up across regions.
                if (p.Get("filter").Value == "按款式汇总")
                {
                    builder.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY c.styleid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,c.st_bd
INTO @@temptable
FROM(
    select [style_id],
    '+@sql+' 
    from {0} a where a.itemname<>''zkf_'' or a.regiondpt_id=(select min(b.regiondpt_id) from {0} b)
    group by [style_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
'
EXEC(@sql)

", temptable));
                }

                // Applies the same single-region zkf_ rule as the style-only summary, grouped by
                // style and color.
                if (p.Get("filter").Value == "按款式+颜色汇总")
                {
                    builder.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY c.styleid,d.colorid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,c.st_bd,
d.colorid,d.colorname
INTO @@temptable
FROM(
    select [style_id],[color_id],
    '+@sql+' 
    from {0} a where a.itemname<>''zkf_'' or a.regiondpt_id=(select min(b.regiondpt_id) from {0} b)
    group by [style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
'
EXEC(@sql)

", temptable));
                }

                // Runs through the builder rather than db.Execute. The name held in
                // builder.TableName afterwards is what this step returns.
                builder.Execute(new { });

                tablename = builder.TableName;
            }

            // Still empty unless the fourth step ran.
            return tablename;
        }

        /// <summary>
        /// 创建临时表（下载）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="style_id"></param>
        /// <returns></returns>
        public string CreateTempDownloadTB(DbBase db, string style_id)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);

            // Collects confirmed (sure>0) lines from c_hr_virtual_indent and from c_hr_first_fh
            // with dtype 0 or 1, labelled by dtype, into #tmp. It then copies them INTO
            // @@temptable with a row number. The 01/02/03 prefixes make the ORDER BY on itemname
            // list the three kinds in that sequence, then by style, color showorder and size
            // showorder. CONVERT style 23 turns dates into yyyy-mm-dd text, and
            // c_hr_virtual_indent rows leave both set-depot columns NULL.
            builder.Append(string.Format(@"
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

--备量需求单
insert into #tmp(itemname,code,sure_date,setdepotid,setdepotname,regioncode,regionname,clothingid,styleid,stylename,colorid,colorname,colororder,sizeid,sizename,sizeorder,nums)
select
'01备量需求单',
a.code,
CONVERT(varchar(100), a.sure_date, 23),
NULL,NULL,
r.code as regioncode,r.name as regionname,
c.clothingid,
d.styleid,d.s_name as stylename,
e.colorid,e.colorname,e.showorder as colororder,
f.sizeid,f.sizename,f.showorder as sizeorder,
b.nums
FROM c_hr_virtual_indent a LEFT JOIN c_hr_virtual_indentsub b ON a.id=b.code
LEFT JOIN b_clothing c ON b.clothing_id=c.id
LEFT JOIN b_style d ON c.style_id=d.id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON c.size_id=f.id
LEFT JOIN c_hr_virtual_regiondpt r ON a.regiondpt_id=r.id
WHERE a.sure>0
AND c.style_id=@style_id

--一级分货单 回收单
insert into #tmp(itemname,code,sure_date,setdepotid,setdepotname,regioncode,regionname,clothingid,styleid,stylename,colorid,colorname,colororder,sizeid,sizename,sizeorder,nums)
select
CASE a.dtype WHEN 0 THEN '02一级分货单' ELSE '03回收单' END as itemname,
a.code,
CONVERT(varchar(100), a.sure_date, 23),
g.depotid as setdepotid,g.s_name as depotname,
r.code as regioncode,r.name as regionname,
c.clothingid,
d.styleid,d.s_name as stylename,
e.colorid,e.colorname,e.showorder as colororder,
f.sizeid,f.sizename,f.showorder as sizeorder,
b.nums
FROM c_hr_first_fh a LEFT JOIN c_hr_first_fhsub b ON a.id=b.code
LEFT JOIN b_clothing c ON b.clothing_id=c.id
LEFT JOIN b_style d ON c.style_id=d.id
LEFT JOIN b_color e ON c.color_id=e.id
LEFT JOIN b_size f ON c.size_id=f.id
LEFT JOIN b_depot g ON a.setdepot_id=g.id
LEFT JOIN c_hr_virtual_regiondpt r ON b.regiondpt_id=r.id
WHERE a.sure>0
AND a.dtype IN(0,1)
AND c.style_id=@style_id

SELECT 
a.*,
ROW_NUMBER() OVER(ORDER BY a.itemname,a.styleid,a.colororder,a.sizeorder) as xuhao
INTO @@temptable FROM #tmp a;

", new object[]{}));

            // style_id is bound to @style_id, and both inserts filter on b_clothing.style_id.
            // Lines whose clothing_id has no b_clothing match are therefore left out despite the
            // LEFT JOIN.
            builder.Execute(new { style_id });

            // Callers pass this name to GetTempDownloadTBSubsPager.
            return builder.TableName;
        }     

        /// <summary>
        /// 分页获取下载临时表数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pt"></param>
        /// <param name="temptable"></param>
        /// <returns></returns>
        public DbPageTable GetTempDownloadTBSubsPager(DbBase db, DbPageTable pt, string temptable)
        {
            StringBuilder builder = new StringBuilder();
            // Reads every column of the given table with no filter.
            builder.AppendLine(string.Format(@"SELECT 
a.*
FROM {0} a
", temptable));

            builder.AppendLine(" WHERE 1=1 ");

            //自定义排序
            pt.Sql = builder.ToString();
            // Pages follow xuhao, the row number CreateTempDownloadTB assigns, so they keep its
            // kind, style, color and size ordering.
            pt.PrimaryKey = "xuhao asc";

            //执行
            return db.PageQuery(pt, new object[]{
                new { }
            });
        }

        #region 集货仓
        /// <summary>
        /// Follows the same four-step flow as StepQueryFirstInfo, but with only xq_, yf_ and qf_
        /// items and a work table without a flag column. regions is matched against the views'
        /// regiondpt_id. The u_fh_fhstyle check is commented out here, so only #sty limits styles,
        /// and only the fourth step returns a table name.
        /// </summary>
        public string StepQueryFirstInfoJHF(DbBase db, CloudParamEntity p, string stepname, string temptable, string regions)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            builder.AddPowerStyle(p);
            string tablename = "";
            // Creates the work table from #tmp's empty column layout, so this step must come first
            // for each temptable.
            if (stepname.Equals("1.计算一级需求"))
            {
                builder.AppendLine(string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(50),
    regiondpt_id BIGINT,
    style_id BIGINT,
    color_id BIGINT,
    size_id BIGINT,
    nums INT,
)

SELECT * INTO {0} FROM #tmp; 

INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'xq_',a.regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_jhf_nums_xq a (NOLOCK) LEFT JOIN b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE 1=1 
--AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND a.regiondpt_id IN {1}
GROUP BY a.regiondpt_id,b.style_id,b.color_id,b.size_id
", temptable,regions));

                db.Execute(builder.Sql.ToString(), new object[] { new { } });
            }
            else if (stepname.Equals("2.计算一级已分"))
            {
                // Allocated rows use the same keys as the demand rows, so step 3 can join them one
                // to one.
                builder.AppendLine(string.Format(@"
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'yf_',a.regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_nums_yf a (NOLOCK) LEFT JOIN b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE 1=1
--AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND a.regiondpt_id IN {1}
GROUP BY a.regiondpt_id,b.style_id,b.color_id,b.size_id
", temptable, regions));

                db.Execute(builder.Sql.ToString(), new object[] { new { } });
            }
            else if (stepname.Equals("3.计算一级欠分"))
            {
                // Outstanding is computed in two inserts joined on all five keys. Allocated rows
                // with no demand row give the negated allocation. Each demand row gives demand
                // minus its allocation, or demand minus 0 when there is none. For example, demand
                // 10 with allocation 4 gives 6, and an allocation of 3 with no demand gives -3.
                // Both queries read only xq_ and yf_ rows, so the first insert's qf_ rows cannot
                // feed the second.
                builder.AppendLine(string.Format(@"

--没有需求的数据的欠分
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'qf_',aa.regiondpt_id,aa.style_id,aa.color_id,aa.size_id,-1*aa.nums
FROM {0} aa LEFT JOIN {0} bb ON(bb.itemname='xq_' AND aa.regiondpt_id=bb.regiondpt_id AND aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id)
WHERE aa.itemname='yf_'
AND bb.regiondpt_id IS NULL

--有需求的数据的欠分
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'qf_',aa.regiondpt_id,aa.style_id,aa.color_id,aa.size_id,ISNULL(aa.nums,0)-ISNULL(bb.nums,0)
FROM {0} aa LEFT JOIN {0} bb ON(bb.itemname='yf_' AND aa.regiondpt_id=bb.regiondpt_id AND aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id)
WHERE aa.itemname='xq_'

", temptable, regions));

                db.Execute(builder.Sql.ToString(), new object[] { new { } });
            }
            else if (stepname.Equals("4.汇总计算数据"))
            {
                // Builds the same pivot column list as the main report, with totals only for xq_,
                // yf_ and qf_.
                builder.AppendLine(string.Format(@"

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
" , temptable));

                // Numbering orders by region code first in both region groupings of this report.
                if (p.Get("filter").Value == "按虚拟区域+款式汇总")
                {
                    builder.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY e.code,c.styleid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,
e.code regioncode,e.name as regionname
INTO @@temptable
FROM(
    select [regiondpt_id],[style_id],
    '+@sql+' 
    from {0} a
    group by [regiondpt_id],[style_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
'
EXEC(@sql)

", temptable));
                }

                if (p.Get("filter").Value == "按虚拟区域+款式+颜色汇总")
                {
                    builder.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY e.code,c.styleid,d.colorid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,
d.colorid,d.colorname,
e.code regioncode,e.name as regionname
INTO @@temptable
FROM(
    select [regiondpt_id],[style_id],[color_id],
    '+@sql+' 
    from {0} a
    group by [regiondpt_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
'
EXEC(@sql)

", temptable));
                }

                // Style-level summaries here add every prefix across all regions, since no item in
                // this work table repeats one figure per region.
                if (p.Get("filter").Value == "按款式汇总")
                {
                    builder.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY c.styleid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid
INTO @@temptable
FROM(
    select [style_id],
    '+@sql+' 
    from {0} a
    group by [style_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
'
EXEC(@sql)

", temptable));
                }

                if (p.Get("filter").Value == "按款式+颜色汇总")
                {
                    builder.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY c.styleid,d.colorid) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,
d.colorid,d.colorname
INTO @@temptable
FROM(
    select [style_id],[color_id],
    '+@sql+' 
    from {0} a
    group by [style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
'
EXEC(@sql)

", temptable));
                }

                // As in the main report, the pivot runs through the builder, and TableName
                // supplies the returned name.
                builder.Execute(new { });

                tablename = builder.TableName;
            }

            return tablename;
        }
        #endregion

    }
}
