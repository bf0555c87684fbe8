/*
 * Builds per-size and per-depot quantity reports for virtual regions out of demand, allocation,
 * sales and stock data. Most methods fill a work table, pivot it with dynamic SQL into one column
 * per size or depot plus total columns, write the pivot into @@temptable and return sbe.TableName.
 * The two step methods are called in sequence with the same temptable name: the first step creates
 * that table, middle steps insert into or update it, and only the last step builds and returns the
 * report. GetTempDownloadTBSubsPagerJHF then pages over a produced table by its xuhao column.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using System;
using System.Linq;
using System.Text;
namespace GALROLIA.Hr.DataAccess
{
    /// <summary>
    /// 虚拟分货一级分货数据处理层
    /// </summary>
    public partial class DAVirtualFirstFH
    {
        /// <summary>
        /// Reports demand, allocated and shortfall quantities per virtual region, style and color
        /// for the bill whose key is id. It only counts styles and regions that appear on that
        /// bill, and adds the bill's own lines as extra per-size columns. The result has one row
        /// per region, style and color, numbered by xuhao in region code, style and color order.
        /// </summary>
        public string StepQueryFirstBillInfoJHF(DbBase db, CloudParamEntity p, string id)
        {
            SqlBuilderEntity sbe = new SqlBuilderEntity(db);
            // The qf_ rows must be inserted after both xq_ and yf_ are loaded. Allocation with no
            // matching demand gives a negative shortfall (yf 3, no xq: qf -3), and demand gives
            // demand minus allocation (xq 10, yf 4: qf 6; no yf: qf 10). The dynamic column list
            // adds one sum per item and size named item plus size code, such as [xq_M], ordered by
            // size showorder. bc_ rows get per-size columns but no total. When nothing joins to
            // b_size, @sql is NULL, so the xq_total column is added without a leading comma.
            sbe.AppendLine(@"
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

INSERT INTO #tmp(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'xq_',a.regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_jhf_nums_xq a (NOLOCK) LEFT JOIN b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE 1=1 
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle aa (NOLOCK) WHERE aa.code=@code and aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM c_hr_first_fhsub aa (NOLOCK) WHERE aa.code=@code and aa.regiondpt_id=a.regiondpt_id)
GROUP BY a.regiondpt_id,b.style_id,b.color_id,b.size_id

INSERT INTO #tmp(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'yf_',a.regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_nums_yf a (NOLOCK) LEFT JOIN b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE 1=1
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle aa (NOLOCK) WHERE aa.code=@code and aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM c_hr_first_fhsub aa (NOLOCK) WHERE aa.code=@code and aa.regiondpt_id=a.regiondpt_id)
GROUP BY a.regiondpt_id,b.style_id,b.color_id,b.size_id

INSERT INTO #tmp(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'bc_',a.regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM c_hr_first_fhsub a (NOLOCK) LEFT JOIN b_clothing b (NOLOCK) ON a.clothing_id=b.id
WHERE a.code=@code
GROUP BY a.regiondpt_id,b.style_id,b.color_id,b.size_id

--没有需求的数据的欠分
INSERT INTO #tmp(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'qf_',aa.regiondpt_id,aa.style_id,aa.color_id,aa.size_id,-1*aa.nums
FROM #tmp aa LEFT JOIN #tmp bb ON(bb.itemname='xq_' AND aa.regiondpt_id=bb.regiondpt_id AND aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id)
WHERE aa.itemname='yf_'
AND bb.regiondpt_id IS NULL

--有需求的数据的欠分
INSERT INTO #tmp(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'qf_',aa.regiondpt_id,aa.style_id,aa.color_id,aa.size_id,ISNULL(aa.nums,0)-ISNULL(bb.nums,0)
FROM #tmp aa LEFT JOIN #tmp bb ON(bb.itemname='yf_' AND aa.regiondpt_id=bb.regiondpt_id AND aa.style_id=bb.style_id AND aa.color_id=bb.color_id AND aa.size_id=bb.size_id)
WHERE aa.itemname='xq_'

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[size_id]='''+LTRIM(a.[size_id])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+b.[sizeid]) 
FROM #tmp a INNER JOIN b_size b on a.size_id=b.id GROUP BY a.[itemname],a.[size_id],b.[sizeid],b.showorder ORDER BY b.showorder ASC 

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
    from #tmp a
    group by [regiondpt_id],[style_id],[color_id]
) a 
LEFT JOIN b_style c on a.style_id=c.id
LEFT JOIN b_color d on a.color_id=d.id
LEFT JOIN c_hr_virtual_regiondpt e on a.regiondpt_id=e.id
'
EXEC(@sql)

");
            // id is bound to @code, which filters the bill lines as well as the style and region
            // EXISTS checks.
            sbe.Execute(new
            {
                code = id
            });
            return sbe.TableName;
        }


        /// <summary>
        /// Lists every line of confirmed (sure&gt;0) bills of dtype 0 or 1 whose clothing belongs
        /// to style_id, with depot, region, color and size details and the date as yyyy-mm-dd. The
        /// itemname labels start with 02 for dtype 0 and 03 for dtype 1, so ordering xuhao by
        /// itemname puts dtype 0 bills first, then color and size by showorder. Because of the
        /// c.style_id filter, lines with no matching clothing are dropped despite the LEFT JOIN.
        /// </summary>
        public string CreateTempDownloadTBJHF(DbBase db, string style_id)
        {
            SqlBuilderEntity sbe = new SqlBuilderEntity(db);
            sbe.Append(@"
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

");
            // style_id is passed as a parameter and is not spliced into the SQL text.
            sbe.Execute(new
            {
                style_id = style_id,
            });
            return sbe.TableName;
        }

        /// <summary>
        /// Returns one page of every row in temptable, ordered by xuhao ascending through
        /// pt.PrimaryKey. temptable is concatenated into the SQL as a table name, so it must be a
        /// name returned by one of the report methods here; no parameters are bound.
        /// </summary>
        public DbPageTable GetTempDownloadTBSubsPagerJHF(DbBase db, Cloud.Public.Entity.DbPageTable pt, string temptable)
        {
            StringBuilder sbSql = new StringBuilder();
            sbSql.AppendLine(@"SELECT 
a.*
FROM " + temptable + @" a
");
           
            sbSql.AppendLine(" WHERE 1=1 ");
            pt.Sql = sbSql.ToString();
            pt.PrimaryKey = "xuhao asc";
            return db.PageQuery(pt,new
            {
            });
        }



        /// <summary>
        /// Runs one step of the region-level comparison per call, picked by stepname, all writing
        /// into the table named temptable. The steps must run in their numbered order: step 1
        /// creates the table, steps 2 to 4 add rows, and step 5 pivots it and returns the report
        /// table name; other steps, or an unknown name, return an empty string. regions is spliced
        /// after IN, so it must be a parenthesized id list such as (5,7).
        /// </summary>
        public string StepQueryCYnumsJHF(DbBase db, CloudParamEntity p, string stepname, string temptable, string regions)
        {
            SqlBuilderEntity sbe = new SqlBuilderEntity(db);
            // Each step's SQL is appended after AddPowerStyle(p), and every step that filters
            // styles reads #sty.
            sbe.AddPowerStyle(p);
            string tablename = "";
            // SELECT INTO from the empty #tmp creates temptable with #tmp's columns, so this step
            // fails if that table already exists. Demand rows become dh_ for d_type 0 and bh_ for
            // d_type 1.
            if (stepname.Equals("1.计算需求"))
            {
                sbe.AppendLine(string.Format(@"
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
SELECT CASE a.d_type WHEN 0 THEN 'dh_' ELSE 'bh_' END AS itemname,
a.regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_jhf_nums_xq a  (NOLOCK)
LEFT JOIN b_clothing b ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND a.regiondpt_id IN {1}
AND a.d_type IN(0,1)
GROUP BY a.regiondpt_id,a.d_type,b.style_id,b.color_id,b.size_id
", temptable, regions));
                // Steps 1 to 4 run the builder's text directly through db.Execute and produce no
                // report table.
                db.Execute(sbe.Sql.ToString(), new
                {
                });
            }
            else if (stepname.Equals("2.计算分货"))
            {
                // Adds allocated quantities as yf_ rows per region, style, color and size.
                sbe.AppendLine(string.Format(@"
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'yf_',a.regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM view_vfh_nums_yf a (NOLOCK) LEFT JOIN b_clothing b ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND a.regiondpt_id IN {1}
GROUP BY a.regiondpt_id,b.style_id,b.color_id,b.size_id
", temptable, regions));
                db.Execute(sbe.Sql.ToString(), new
                {
                });
            }
            else if (stepname.Equals("3.计算发货"))
            {
                // Adds shipped quantities as fh_ rows from confirmed sales whose quota's indent
                // has D_TYPE 0. A sale's depot is mapped to its virtual region through
                // c_hr_virtual_regiondptsub, so a depot listed under several regions counts once
                // in each.
                sbe.AppendLine(string.Format(@"

INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'fh_',d.regiondpt_id,b.style_id,b.color_id,b.size_id,SUM(a.nums)
FROM u_sellsub a(nolock) 
LEFT JOIN U_SELL m(NOLOCK) ON a.code=m.id
LEFT JOIN b_clothing b(nolock) ON a.clothing_id=b.id
LEFT JOIN U_QUOTA Q (NOLOCK) ON M.CZ_ID=Q.ID
LEFT JOIN U_INDENT N (NOLOCK) ON Q.CZ_ID=N.ID
INNER JOIN(
	SELECT aa.d_types,aa.id AS regiondpt_id,bb.depot_id
	FROM c_hr_virtual_regiondpt aa (NOLOCK) INNER JOIN c_hr_virtual_regiondptsub bb (NOLOCK) ON aa.id=bb.code
)d ON m.depot_id=d.depot_id
WHERE
1=1
AND m.sure>0
--AND (CHARINDEX(','+ CAST((m.d_type-2) AS varchar(10)) +','  ,  ','+d.d_types+',')>0 
AND N.D_TYPE=0
AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
AND d.regiondpt_id IN {1}
GROUP BY d.regiondpt_id,b.style_id,b.color_id,b.size_id


", temptable, regions));

                db.Execute(sbe.Sql.ToString(), new
                {
                });
            }
            else if (stepname.Equals("4.计算库存"))
            {
                // Stock rows (kc_) are matched on depot_id against the same regions list and
                // stored in the regiondpt_id column. dbfc_ is demand minus shipment per key and
                // needs steps 1 and 3 done first: dh 20 and fh 12 give 8, while fh 5 with no dh
                // gives -5.
                sbe.AppendLine(string.Format(@"
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'kc_',a.depot_id,b.style_id,b.color_id,b.size_id,SUM(a.kf_num)
FROM c_hr_b_stock a (NOLOCK) LEFT JOIN b_clothing b ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
AND a.depot_id IN {1}
GROUP BY a.depot_id,b.style_id,b.color_id,b.size_id

--订发差
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT aa.itemname,aa.regiondpt_id,aa.style_id,aa.color_id,aa.size_id,SUM(aa.nums)
FROM
(
    SELECT 'dbfc_' AS itemname,a.regiondpt_id,a.style_id,a.color_id,a.size_id,ISNULL(a.nums,0) AS nums
    FROM {0} a 
    WHERE a.itemname='dh_'

    UNION ALL

    SELECT 'dbfc_' AS itemname,a.regiondpt_id,a.style_id,a.color_id,a.size_id,-1*ISNULL(a.nums,0) AS nums
    FROM {0} a 
    WHERE a.itemname='fh_'
)aa
GROUP BY aa.itemname,aa.regiondpt_id,aa.style_id,aa.color_id,aa.size_id

", temptable, regions));

                db.Execute(sbe.Sql.ToString(), new
                {
                });
            }
            else if (stepname.Equals("5.汇总计算数据"))
            {
                // Builds per-item, per-size sum columns as in the single-bill report, then appends
                // a total column for each of the six item prefixes.
                sbe.AppendLine(string.Format(@"

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[size_id]='''+LTRIM(a.[size_id])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+b.[sizeid]) 
FROM {0} a INNER JOIN b_size b on a.size_id=b.id GROUP BY a.[itemname],a.[size_id],b.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''dh_'' then [nums] else NULL end) as '+QUOTENAME('dh_total') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''dh_'' then [nums] else NULL end) as '+QUOTENAME('dh_total') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''bh_'' then [nums] else NULL end) as '+QUOTENAME('bh_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''yf_'' then [nums] else NULL end) as '+QUOTENAME('yf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''fh_'' then [nums] else NULL end) as '+QUOTENAME('fh_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''kc_'' then [nums] else NULL end) as '+QUOTENAME('kc_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''dbfc_'' then [nums] else NULL end) as '+QUOTENAME('dbfc_total') 

", temptable));

                // The filter value picks the grouping: this label groups by region and style, the
                // next by region, style and color. If it matches neither, no final SELECT is
                // appended and nothing is written into @@temptable.
                if (p.Get("filter").Value == "按虚拟区域+款式汇总")
                {
                    sbe.AppendLine(string.Format(@"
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
                    sbe.AppendLine(string.Format(@"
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
                // Only step 5 goes through sbe.Execute and returns its TableName.
                sbe.Execute(new
                {
                });
                tablename= sbe.TableName;
            }
            return tablename;
        }

        /// <summary>
        /// Runs one step of the depot-level shortfall for a single region per call, in numbered
        /// order, keeping work rows per depot and clothing in temptable. Step 1 creates the table,
        /// step 2 fills shipped and shortfall quantities, and step 3 returns a report with one row
        /// per clothing and one shortfall column per depot; other steps return an empty string.
        /// </summary>
        public string StepQueryQFnumsJHF(DbBase db, CloudParamEntity p, string stepname, string temptable, string regiondpt_id)
        {
            SqlBuilderEntity sbe = new SqlBuilderEntity(db);
            sbe.AddPowerStyle(p);
            string tablename = "";
            if (stepname.Equals("1.计算需求"))
            {
                // Only demand of d_type 0 for the given region is loaded; itemname stays NULL
                // until step 2.
                sbe.AppendLine(string.Format(@"
IF OBJECT_ID('tempdb..#tmp')<>0 DROP TABLE #tmp;
CREATE TABLE #tmp
(
    itemname VARCHAR(50),
    depot_id BIGINT,
    clothing_id BIGINT,
    xq_nums INT,--需求数量
    fh_nums INT,--发货数量
    qf_nums INT,--未发数量
)

SELECT * INTO {0} FROM #tmp;

INSERT INTO {0}(depot_id,clothing_id,xq_nums)
SELECT 
a.depot_id,a.clothing_id,SUM(a.nums)
FROM view_vfh_jhf_nums_xq a  (NOLOCK)
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND a.d_type=0
AND a.regiondpt_id=@regiondpt_id
GROUP BY a.depot_id,a.clothing_id
", temptable));
                db.Execute(sbe.Sql.ToString(), new
                {
                    regiondpt_id= regiondpt_id,
                });
            }
            else if (stepname.Equals("2.计算发货"))
            {
                // Shipments are summed per depot and clothing across all depots, but the UPDATE
                // only touches rows already in temptable, so shipments without a demand row are
                // ignored. Rows with no shipment get fh 0, so their shortfall equals demand (xq
                // 10, fh 4: qf 6). Every row is then labelled dp_.
                sbe.AppendLine(string.Format(@"

IF OBJECT_ID('tempdb..#fh_nums')<>0 DROP TABLE #fh_nums;
SELECT m.depot_id,a.clothing_id,SUM(a.nums) as nums INTO #fh_nums
FROM u_sellsub a(nolock)
LEFT JOIN U_SELL m(NOLOCK) ON a.code=m.id
LEFT JOIN b_clothing b(nolock) ON a.clothing_id=b.id
LEFT JOIN U_QUOTA Q  (NOLOCK) ON M.CZ_ID=Q.ID
LEFT JOIN U_INDENT N (NOLOCK) ON Q.CZ_ID=N.ID
WHERE
1=1
AND m.sure>0
AND N.D_TYPE=0
AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
GROUP BY m.depot_id,a.clothing_id

--更新发货数量
UPDATE A SET A.fh_nums=ISNULL(B.nums,0)
FROM {0} A LEFT JOIN #fh_nums B ON(A.depot_id=B.depot_id AND A.clothing_id=B.clothing_id) 

--更新未发数量
UPDATE A SET A.qf_nums=ISNULL(A.xq_nums,0)-ISNULL(A.fh_nums,0),A.itemname='dp_'
FROM {0} A 

", temptable));
                db.Execute(sbe.Sql.ToString(), new
                {
                    regiondpt_id=regiondpt_id,
                });
            }
            else if (stepname.Equals("3.汇总计算数据"))
            {
                // One column per depot, named dp_ plus the depot code and ordered by depot code,
                // sums qf_nums; dp_total follows, with no leading comma when no depot joins to
                // b_depot.
                sbe.AppendLine(string.Format(@"

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[depot_id]='''+LTRIM(a.[depot_id])+
''' then [qf_nums] else NULL end) as '+QUOTENAME(a.[itemname]+b.[depotid]) 
FROM {0} a INNER JOIN b_depot b on a.depot_id=b.id GROUP BY a.[itemname],a.[depot_id],b.[depotid] ORDER BY b.depotid ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''dp_'' then [qf_nums] else NULL end) as '+QUOTENAME('dp_total') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''dp_'' then [qf_nums] else NULL end) as '+QUOTENAME('dp_total') 
END

", temptable));

                // EXEC runs the dynamic text in its own scope where @regiondpt_id is not visible,
                // so the value is cast to BIGINT and inlined as a literal; a non-numeric value
                // makes the cast fail. The region id is matched as a depot_id in c_hr_b_stock, and
                // missing stock shows as kf_num 0.
                sbe.AppendLine(string.Format(@"
SELECT @sql='
SELECT 
ROW_NUMBER() OVER(ORDER BY c.styleid,d.colorid,s.showorder) AS xuhao,
a.*,
c.styleid,c.s_name as stylename,c.helpid,
d.colorid,d.colorname,s.sizeid,
ISNULL(e.kf_num,0) as kf_num
INTO @@temptable
FROM(
    select [clothing_id],
    '+@sql+' 
    from {0} a
    group by [clothing_id]
) a 
LEFT JOIN b_clothing clo(NOLOCK) ON a.clothing_id=clo.id
LEFT JOIN b_style c on clo.style_id=c.id
LEFT JOIN b_color d on clo.color_id=d.id
LEFT JOIN b_size s on clo.size_id=s.id
LEFT JOIN c_hr_b_stock e on (e.depot_id='+CAST(CAST(@regiondpt_id AS BIGINT) AS VARCHAR(20))+' AND e.clothing_id=a.clothing_id)
'
EXEC(@sql)

", temptable));
                    // This call binds @regiondpt_id for the cast above.
                    sbe.Execute(new
                    {
                        regiondpt_id= regiondpt_id,
                    });
                    tablename = sbe.TableName;
            }
            return tablename;
        }

    }
}
