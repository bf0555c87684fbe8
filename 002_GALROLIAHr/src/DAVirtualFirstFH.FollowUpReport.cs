/*
 * Builds and runs T-SQL for an allocation follow-up report and for a staged trial calculation.
 * getFHMXBdatas_JHF fills a temp table with four row kinds per style, color, size and region: this
 * document, shortfall, allocated and demand. It then pivots sizes into dynamic columns with a
 * total for each kind. StepQueryFirst is called once per step name with the same temptable. Steps
 * 1–3 add rows to that table, and step 4 pivots it into a result table whose name is returned.
 * CheckTableName limits the characters of the table name that every step formats into its SQL.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    public partial class DAVirtualFirstFH
    {
    /// <summary>
    /// 获取需求分货明细数据
    /// </summary>
        public DbArray getFHMXBdatas_JHF(DbBase db,string code, string depot_id)
        {
            // The showorder value (1 this document, 2 shortfall, 3 allocated, 4 demand) sets both
            // column order and the per-kind totals. Each size is prefixed bd_/qf_/yf_/xq_ so every
            // kind gets its own pivot columns. Demand rows cross join every clothing item of the
            // styles under @code with every region whose states=1, so a missing demand sum leaves
            // nums NULL. Allocated rows use an inner join, so only combinations that have
            // allocations appear. This-document rows are kept only where a region code was found.
            string sql = @"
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
            // Only @code is referenced inside the batch. The returned columns depend on which
            // prefixed sizes exist for this code, so callers cannot assume a fixed column set.
            return db.Query(sql, new { code = code, depot_id = depot_id });
        }

        /// <summary>
        /// 虚拟试算
        /// </summary>
        public string StepQueryFirst(DbBase db,CloudParamEntity p,string stepname,string temptable,string regions)
        {
            // The table name is placed into the SQL text by string.Format rather than bound as a
            // parameter, so it is checked first; a null or empty name is passed through unchanged.
            temptable = CheckTableName(temptable);
            // The result is formatted directly after IN in every step, so it must already be a
            // parenthesized list.
            regions = ToIdList(regions);
            SqlBuilderEntity sb = new SqlBuilderEntity(db);
            // This is applied before any step text is appended, so whatever it adds comes first in
            // sb.Sql.
            sb.AddPowerStyle(p);
            // This stays empty for steps 1–3 and for any unrecognized step name, so only step 4
            // returns a table name.
            string temptablename = "";
            // Equals is an exact ordinal comparison, so the name must match including its number
            // prefix and punctuation.
            if (stepname.Equals("1.计算需求"))
            {
                // Step 1 creates the empty target table with #tmp's column shape through SELECT
                // INTO, then inserts demand rows with flag 0. Three item types get dh/bh/ph
                // prefixes, and any other type, including NULL, falls into qtxq_. Rows are grouped
                // per item type, region, style, color and size, and only styles present in both
                // u_fh_fhstyle and #sty are kept.
                sb.AppendLine(string.Format(@"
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
SELECT 0,case a.itemtype when '订货备量' then 'dhxq_'
                         when '补货备量' then 'bhxq_'
                         when '铺货备量' then 'phxq_' else 'qtxq_' end,
c.id as regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_nums_item_xq a 
left join c_hr_virtual_regiondpt c(nolock) on a.regiondpt_id=c.id
left join b_clothing b(nolock) ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa(nolock) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND c.id IN {1}
GROUP BY a.itemtype,c.id,b.style_id,b.color_id,b.size_id
", temptable,regions));
                // This runs the builder's whole text, including anything AddPowerStyle added, with
                // no bound parameters.
                db.Execute(sb.Sql.ToString(), new { });
            }
            else if (stepname.Equals("2.计算已分"))
            {
                // Step 2 relies on step 1 having created the table. It adds allocated rows with
                // flag 1 and the same prefix rule, but it skips NULL item types, so no qtyf_ row
                // comes from a missing type.
                sb.AppendLine(string.Format(@"
INSERT INTO {0}(flag,itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 1,case a.itemtype when '订货备量' then 'dhyf_'
                         when '补货备量' then 'bhyf_'
                         when '铺货备量' then 'phyf_' else 'qtyf_' end,
c.id as regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_nums_item_yf a 
left join c_hr_virtual_regiondpt c(nolock) on a.regiondpt_id=c.id
left join b_clothing b(nolock) ON a.clothing_id=b.id
WHERE a.itemtype is not null
AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa(nolock) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND c.id IN {1}
GROUP BY a.itemtype,c.id,b.style_id,b.color_id,b.size_id
", temptable,regions));
                db.Execute(sb.Sql.ToString(), new { });
            }
            else if (stepname.Equals("3.计算欠分"))
            {
                // Step 3 derives the shortfall per item type by adding demand and subtracting
                // allocation. For example, dhxq_ 10 and dhyf_ 4 give dhqf_ 6. The inserted rows
                // leave flag NULL, so the flag filters here never read them back. Total available
                // (zkf_) sums kf_num over every u_fh_fhdpt depot and repeats the same figure for
                // each region. Actual available (sjkf_) uses stock held under the region id, minus
                // unconfirmed quota lines that have a vfh_id. For example, 20 in stock with 5 held
                // gives 15, and no stock with 5 held gives -5.
                sb.AppendLine(string.Format(@"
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

", temptable, regions));
                // Step 3 has to run after steps 1 and 2, because it reads their flag 0 and flag 1
                // rows.
                db.Execute(sb.Sql.ToString(), new { });
            }
            else if (stepname.Equals("4.汇总计算数据"))
            {
                // Step 4 builds one column per item type and size pair, named by item type plus
                // sizeid (for example dhxq_ with size S becomes dhxq_S). These columns are ordered
                // by the size's showorder, so item types interleave within each size. ELSE NULL
                // makes absent combinations NULL instead of 0. If no rows join b_size, @sql is
                // NULL and the first total starts without a leading comma. The zxq and zyf totals
                // count only dh/bh/ph, and zwf is their difference.
                sb.AppendLine(string.Format(@"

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
select @sql=@sql+','+CHAR(13)+'sum(case when ([itemname]=''dhxq_'' or [itemname]=''bhxq_'' or [itemname]=''phxq_'') then [nums] else NULL end) as '+QUOTENAME('zxq_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when ([itemname]=''dhyf_'' or [itemname]=''bhyf_'' or [itemname]=''phyf_'') then [nums] else NULL end) as '+QUOTENAME('zyf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when ([itemname]=''dhxq_'' or [itemname]=''bhxq_'' or [itemname]=''phxq_'') then [nums] when ([itemname]=''dhyf_'' or [itemname]=''bhyf_'' or [itemname]=''phyf_'') then -1*[nums] else NULL end) as '+QUOTENAME('zwf_total') 
", temptable));
                // The filter value picks exactly one grouping. If none of the four texts matches,
                // the column list is declared but nothing is selected into a table. In each
                // branch, the INTO target is the literal @@temptable token.
                if (p.Get("filter").Value == "按虚拟区域+款式汇总")
                {
// This groups by region and style, and numbers the rows by region code and then style code.
sb.AppendLine(string.Format(@"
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

                if (p.Get("filter").Value == "按虚拟区域+款式+颜色汇总")
                {
                    // This grouping adds color, and the row numbers are ordered by style, color
                    // and then region code.
                    sb.AppendLine(string.Format(@"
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

                if (p.Get("filter").Value == "按款式汇总")
                {
                    // This grouping collapses regions, but step 3 repeated the same zkf_ figure
                    // for every region. zkf_ rows are therefore taken only from the smallest
                    // regiondpt_id. For example, three regions each holding 100 sum to 100, not
                    // 300.
                    sb.AppendLine(string.Format(@"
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

                if (p.Get("filter").Value == "按款式+颜色汇总")
                {
                    // This uses the same single-region rule for zkf_ as the style-only grouping,
                    // grouped by style and color.
                    sb.AppendLine(string.Format(@"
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


                // Unlike steps 1–3, which call db.Execute, this step runs through the builder, and
                // sb.TableName is read from it afterwards.
                sb.Execute(new { });
                temptablename = sb.TableName;
            }
            // The caller gets the step 4 table name, or an empty string for any other step.
            return temptablename;
        }

        /// <summary>
        /// The allowed characters are letters, digits, _, #, @, $ and dot. char.IsLetterOrDigit
        /// also accepts non-Latin letters. Spaces, quotes, brackets and semicolons throw an
        /// ArgumentException with message "temptable", so a bracketed name such as [dbo].[t] is
        /// rejected.
        /// </summary>
        private static string CheckTableName(string name)
        {
            // A null or empty name is returned unchanged, and the steps then format it into their
            // SQL as it is.
            if (string.IsNullOrEmpty(name)) return name;
            if (!name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$' || c == '.'))
                throw new ArgumentException("temptable");
            return name;
        }
    }
}
