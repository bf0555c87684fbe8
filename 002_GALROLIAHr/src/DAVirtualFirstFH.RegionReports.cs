/*
 * Builds the working data behind virtual-region allocation screens and edits quota bills, all
 * through SQL run on the caller's connection. The two Step methods are meant to be called twice
 * with the same temptable: step 1 creates and fills a long table of (itemname, region, style,
 * color, size, nums) rows, and step 2 pivots it into one row per region/style/color with a column
 * per item and size plus item totals. Both steps read a #sty session table of style ids that they
 * never create, so it must already exist on the connection. The remaining methods return per-SKU
 * demand and allocated quantities for one region, style and color, clamp and prune quota lines,
 * and read bill rows; ToIdList turns a region list string into an SQL IN list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    /// <summary>
    /// 虚拟一代智能分货
    /// </summary>
    public partial class DAVirtualFirstFH
    {
        /// <summary>
        /// 计算总货，数据写到临时表
        /// </summary>
        public string StepQueryCompairnumsJHF(DbBase db, CloudParamEntity p, string stepname, string temptable, string regions,string depot_id)
        {
            //<!--创建块：数据表名称表块--> 实体： SqlBuilderEntity
            SqlBuilderEntity tableNameBuilder = new SqlBuilderEntity(db);
            // The builder is created for every step, but step 1 runs its text through db.Execute
            // with explicit parameters, while step 2 runs it through the builder's own Execute.
            tableNameBuilder.AddPowerStyle(p);

            // A step name matching neither branch runs no SQL and returns this empty string.
            string result = "";
            #region 块:计算数据

            // Step names are compared exactly, including the numeric prefix and the Chinese text.
            if (stepname.Equals("1.计算库存数据"))
            {
                // #tmp only provides the column layout; SELECT * INTO copies it into {0} with no
                // rows, so {0} must not already exist. Region rows come from crossing every SKU of
                // the chosen styles with each listed region (ON 1=1), so a SKU with no
                // c_hr_b_stock row still gets a 'vkf_' row with NULL nums. Warehouse kf_num, p_num
                // and k_num at @depot_id are turned into 'kf_', 'kp_' and 'mq_' rows, and each of
                // those rows is copied to every listed region.
                tableNameBuilder.AppendLine(string.Format(@"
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

--区域可分
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'vkf_' AS itemname,b.id,a.style_id,a.color_id,a.size_id,c.kf_num
FROM b_clothing a (nolock)
inner join c_hr_virtual_regiondpt b(nolock) on(1=1)
left  join c_hr_b_stock c (nolock) on b.id=c.depot_id and a.id=c.clothing_id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa WHERE aa.style_id=a.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=a.style_id)
AND b.id IN {1}

--仓库可分 可配 目前
IF OBJECT_ID('tempdb..#tmp1')<>0 DROP TABLE #tmp1;
SELECT b.style_id,b.color_id,b.size_id,a.kf_num,a.p_num,a.k_num
into #tmp1
FROM b_stock a (nolock)
LEFT JOIN b_clothing b ON a.clothing_id=b.id
WHERE EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
AND a.depot_id=@depot_id

--列转行
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT t.itemname,b.id,t.style_id,t.color_id,t.size_id,t.nums FROM
(
 SELECT itemname='kf_',style_id,color_id,size_id,nums=kf_num FROM #tmp1 a 
 UNION ALL
 SELECT itemname='kp_',style_id,color_id,size_id,nums=p_num FROM #tmp1 a
 UNION ALL
 SELECT itemname='mq_',style_id,color_id,size_id,nums=k_num FROM #tmp1 a
) t inner join c_hr_virtual_regiondpt b(nolock) on(1=1)
AND b.id IN {1}

", temptable, ToIdList(regions)));
                // ToIdList has already rebuilt the region list from parsed integers before it is
                // placed in the SQL text; depot_id is passed as a parameter.
                db.Execute(tableNameBuilder.Sql.ToString(), new { depot_id });
            }
            #endregion

            #region 块:汇总计算数据

            else if (stepname.Equals("2.汇总计算数据"))
            {
                // Builds one pivot column per distinct (itemname, size) pair, ordered by
                // b_size.showorder. Each column is named itemname plus the size code, so 'vkf_'
                // rows for a size with sizeid M become column [vkf_M]. When the table has no rows
                // that join to b_size, @sql stays NULL. The IF branch then starts the list without
                // a leading comma, so the appended total columns still form a valid select list.
                tableNameBuilder.AppendLine(string.Format(@"

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[size_id]='''+LTRIM(a.[size_id])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+b.[sizeid]) 
FROM {0} a INNER JOIN b_size b on a.size_id=b.id GROUP BY a.[itemname],a.[size_id],b.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''vkf_'' then [nums] else NULL end) as '+QUOTENAME('vkf_total') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''vkf_'' then [nums] else NULL end) as '+QUOTENAME('vkf_total') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''kf_'' then [nums] else NULL end) as '+QUOTENAME('kf_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''kp_'' then [nums] else NULL end) as '+QUOTENAME('kp_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''mq_'' then [nums] else NULL end) as '+QUOTENAME('mq_total') 

", temptable));
                // The dynamic query groups by region, style and color, numbers rows by region
                // code, style code and color code, and writes into @@temptable instead of {0}. The
                // {0} table stays unchanged and remains the input for the pivot.
                tableNameBuilder.AppendLine(string.Format(@"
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
                // The empty object means the statement uses no parameters, because everything it
                // needs is already in the SQL text.
                tableNameBuilder.Execute(new { });
                // Only step 2 returns a table name, and it is the builder's TableName, not the
                // temptable argument.
                result = tableNameBuilder.TableName;
            }

            #endregion

            return result;
        }
        /// <summary>
        /// 计算总货，数据写到临时表
        /// </summary>
        public string StepQueryRegionNumsInfo(DbBase db, CloudParamEntity p, string stepname, string temptable, string regiondpt_id,string begdate,string enddate)
        {
            //<!--创建块：数据表名称表块--> 实体： SqlBuilderEntity
            SqlBuilderEntity tableNameBuilder = new SqlBuilderEntity(db);
            // Same two-step contract as StepQueryCompairnumsJHF. Here the rows cover a single
            // region over a confirmation-date range.
            tableNameBuilder.AddPowerStyle(p);

            // Any stepname other than the two handled below leaves this empty.
            string result = "";
            #region 块:计算数据

            // This step name differs from the one in StepQueryCompairnumsJHF ("1.计算数据" rather than
            // "1.计算库存数据").
            if (stepname.Equals("1.计算数据"))
            {
                // 'fh_' sums confirmed bill lines with dtype 0 and 'hs_' sums those with dtype 1,
                // both where sure_date is within the range and the line belongs to @regiondpt_id.
                // 'yf_' is computed per SKU as fh_ minus the matching hs_, with a missing hs_
                // counted as 0. For example, fh_ 10 and hs_ 3 give yf_ 7. A SKU that has hs_ rows
                // but no fh_ row gets no yf_ row, because the outer side is filtered to 'fh_'.
                tableNameBuilder.AppendLine(string.Format(@"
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

--分货
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'fh_',@regiondpt_id,c.style_id,c.color_id,c.size_id,SUM(b.nums)
FROM c_hr_first_fh a  (NOLOCK)
LEFT JOIN c_hr_first_fhsub b (NOLOCK) on a.id=b.code 
LEFT JOIN b_clothing c(nolock) ON b.clothing_id=c.id
WHERE a.sure>0
AND a.dtype=0
AND a.sure_date BETWEEN @begdate AND @enddate
AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
AND b.regiondpt_id=@regiondpt_id
GROUP BY b.regiondpt_id,c.style_id,c.color_id,c.size_id

--回收
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'hs_',@regiondpt_id,c.style_id,c.color_id,c.size_id,SUM(b.nums)
FROM c_hr_first_fh a (NOLOCK) 
LEFT JOIN c_hr_first_fhsub b (NOLOCK) on a.id=b.code 
LEFT JOIN b_clothing c(nolock) ON b.clothing_id=c.id
WHERE a.sure>0
AND a.dtype=1
AND a.sure_date BETWEEN @begdate AND @enddate
AND EXISTS(SELECT 1 FROM u_fh_fhstyle aa (NOLOCK) WHERE aa.style_id=b.style_id)
AND EXISTS(SELECT 1 FROM #sty aa WHERE aa.id=b.style_id)
AND b.regiondpt_id=@regiondpt_id
GROUP BY b.regiondpt_id,c.style_id,c.color_id,c.size_id

--已分
INSERT INTO {0}(itemname,regiondpt_id,style_id,color_id,size_id,nums)
SELECT 'yf_',@regiondpt_id,a.style_id,a.color_id,a.size_id,ISNULL(a.nums,0)-ISNULL(b.nums,0)
FROM {0} a LEFT JOIN {0} b on (b.itemname='hs_' and a.style_id=b.style_id and a.color_id=b.color_id and a.size_id=b.size_id)
WHERE a.itemname='fh_'
", temptable));
                // begdate and enddate are passed through as given, and BETWEEN includes both ends.
                db.Execute(tableNameBuilder.Sql.ToString(), new { begdate, enddate, regiondpt_id });
            }
            #endregion

            #region 块:汇总计算数据

            else if (stepname.Equals("2.汇总计算数据"))
            {
                // Same dynamic column build as in StepQueryCompairnumsJHF, but the totals are
                // fh_total, hs_total and yf_total.
                tableNameBuilder.AppendLine(string.Format(@"

declare @sql varchar(max)
select @sql=isnull(@sql+','+CHAR(13),'')+
'sum(case when a.[itemname]='''+ltrim(a.[itemname])+''' and a.[size_id]='''+LTRIM(a.[size_id])+
''' then [nums] else NULL end) as '+QUOTENAME(a.[itemname]+b.[sizeid]) 
FROM {0} a INNER JOIN b_size b on a.size_id=b.id GROUP BY a.[itemname],a.[size_id],b.[sizeid],b.showorder ORDER BY b.showorder ASC 

IF @sql IS NULL
BEGIN
SELECT @sql=''
select @sql=@sql+CHAR(13)+'sum(case when [itemname]=''fh_'' then [nums] else NULL end) as '+QUOTENAME('fh_total') 
END
ELSE
BEGIN
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''fh_'' then [nums] else NULL end) as '+QUOTENAME('fh_total') 
END
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''hs_'' then [nums] else NULL end) as '+QUOTENAME('hs_total') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''yf_'' then [nums] else NULL end) as '+QUOTENAME('yf_total') 
", temptable));
                // The pivot and joins are the same as in StepQueryCompairnumsJHF, so the output
                // layout differs only in its item columns.
                tableNameBuilder.AppendLine(string.Format(@"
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
                tableNameBuilder.Execute(new { });
                
                // Callers get the pivot's table name only from this step.
                result = tableNameBuilder.TableName;
            }

            #endregion

            return result;
        }

        /// <summary>
        /// Returns one row per SKU of the given style and color, provided depot_id is a
        /// c_hr_virtual_regiondpt id. If it is not, the cross join yields no SKUs and the result is
        /// empty.
        /// </summary>
        public DbArray GetRowDatas(DbBase db, string code,string depot_id,string style_id,string color_id)
        {
            // Every quantity starts at 0 and is overwritten only where the demand view, the
            // allocated view or the lines of bill @code have rows. qf_nums is worked out last as
            // demand minus allocated minus this bill. For example, xq 10, yf 4 and bc 3 give qf 3,
            // and it can go negative. The UPDATEs must run in this order, because the last one
            // reads the three columns the earlier ones set.
            string sql = string.Format(@"
--SKU
IF OBJECT_ID(N'tempdb.dbo.#TMP1') IS NOT NULL DROP TABLE #TMP1;
SELECT A.ID AS clothing_id,CAST(0 AS INT) AS xq_nums,CAST(0 AS INT) AS yf_nums,CAST(0 AS INT) AS qf_nums,CAST(0 AS INT) AS bc_nums
INTO #TMP1
FROM B_CLOTHING A(NOLOCK) INNER JOIN c_hr_virtual_regiondpt B(NOLOCK) ON(1=1)
WHERE B.ID=@depot_id AND A.STYLE_ID=@style_id AND A.color_id=@color_id

--需求
IF OBJECT_ID(N'tempdb.dbo.#TMP2') IS NOT NULL DROP TABLE #TMP2;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS xq_nums
INTO #TMP2
FROM view_vfh_nums_xq A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.regiondpt_id=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--已分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS yf_nums
INTO #TMP3
FROM view_vfh_nums_yf A INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.regiondpt_id=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--本次
IF OBJECT_ID(N'tempdb.dbo.#TMP4') IS NOT NULL DROP TABLE #TMP4;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS bc_nums
INTO #TMP4
FROM c_hr_first_fhsub A 
INNER JOIN c_hr_first_fh C ON A.CODE=C.ID  
INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.CODE=@code
AND A.regiondpt_id=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--更新数据
UPDATE A SET A.XQ_NUMS=B.XQ_NUMS FROM #TMP1 A INNER JOIN #TMP2 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.YF_NUMS=B.YF_NUMS FROM #TMP1 A INNER JOIN #TMP3 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.BC_NUMS=B.BC_NUMS FROM #TMP1 A INNER JOIN #TMP4 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.QF_NUMS=ISNULL(A.XQ_NUMS,0)-ISNULL(A.YF_NUMS,0)-ISNULL(A.BC_NUMS,0) FROM #TMP1 A;

SELECT * FROM #TMP1;
");
            // Results come back in whatever order #TMP1 returns them, because the query has no
            // ORDER BY.
            return db.Query(sql, new { code, depot_id, style_id, color_id });
        }
        //==智能分货
        public DbArray GetRowDatas_JHF(DbBase db, string code, string depot_id, string style_id, string color_id)
        {
            // Identical to GetRowDatas except that demand comes from view_vfh_jhf_nums_xq and the
            // reads carry NOLOCK hints, so the yf, bc and qf columns mean the same thing here.
            string sql = string.Format(@"
--SKU
IF OBJECT_ID(N'tempdb.dbo.#TMP1') IS NOT NULL DROP TABLE #TMP1;
SELECT A.ID AS clothing_id,CAST(0 AS INT) AS xq_nums,CAST(0 AS INT) AS yf_nums,CAST(0 AS INT) AS qf_nums,CAST(0 AS INT) AS bc_nums
INTO #TMP1
FROM B_CLOTHING A(NOLOCK) INNER JOIN c_hr_virtual_regiondpt B(NOLOCK) ON(1=1)
WHERE B.ID=@depot_id AND A.STYLE_ID=@style_id AND A.color_id=@color_id

--需求
IF OBJECT_ID(N'tempdb.dbo.#TMP2') IS NOT NULL DROP TABLE #TMP2;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS xq_nums
INTO #TMP2
FROM view_vfh_jhf_nums_xq A (NOLOCK) INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.regiondpt_id=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--已分
IF OBJECT_ID(N'tempdb.dbo.#TMP3') IS NOT NULL DROP TABLE #TMP3;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS yf_nums
INTO #TMP3
FROM view_vfh_nums_yf A (NOLOCK) INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.regiondpt_id=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--本次
IF OBJECT_ID(N'tempdb.dbo.#TMP4') IS NOT NULL DROP TABLE #TMP4;
SELECT B.ID AS clothing_id,SUM(A.NUMS) AS bc_nums
INTO #TMP4
FROM c_hr_first_fhsub A (NOLOCK) 
INNER JOIN c_hr_first_fh C (NOLOCK) ON A.CODE=C.ID  
INNER JOIN B_CLOTHING B(NOLOCK) ON(A.CLOTHING_ID=B.ID)
WHERE A.CODE=@code
AND A.regiondpt_id=@depot_id AND B.STYLE_ID=@style_id AND B.color_id=@color_id
GROUP BY B.ID

--更新数据
UPDATE A SET A.XQ_NUMS=B.XQ_NUMS FROM #TMP1 A INNER JOIN #TMP2 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.YF_NUMS=B.YF_NUMS FROM #TMP1 A INNER JOIN #TMP3 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.BC_NUMS=B.BC_NUMS FROM #TMP1 A INNER JOIN #TMP4 B ON A.CLOTHING_ID=B.CLOTHING_ID;
UPDATE A SET A.QF_NUMS=ISNULL(A.XQ_NUMS,0)-ISNULL(A.YF_NUMS,0)-ISNULL(A.BC_NUMS,0) FROM #TMP1 A;

SELECT * FROM #TMP1;
");
            return db.Query(sql, new { code, depot_id, style_id, color_id });
        }

        /// <summary>
        /// Sets each line of quota bill id to the lower of its own nums and the region's kf_num,
        /// with a floor of 0. A missing stock row counts as kf 0. For example, nums 5 with kf 8
        /// gives 5, kf 3 gives 3, and kf -2 or no row gives 0.
        /// </summary>
        public void FixedQuotaNumsAsKFNUMS(DbFactory db, string id, string vregion_id)
        {
            SqlBuilderEntity builder = new SqlBuilderEntity(db);
            // MERGE matches on the line id, so only lines of this bill change, and lines are never
            // inserted or deleted here.
            builder.AppendLine(@"MERGE INTO u_quotasub AS a
USING
(
	SELECT b.id,CASE WHEN ISNULL(c.kf_num,0) > ISNULL(b.nums,0) THEN b.nums 
        WHEN ISNULL(c.kf_num,0)<=0 THEN 0 ELSE c.kf_num END AS nums
	FROM dbo.u_quota a
	INNER JOIN u_quotasub b ON a.id = b.code 
	LEFT JOIN c_hr_b_stock c(nolock) ON c.depot_id=@depot_id AND b.clothing_id = c.clothing_id
	WHERE a.id = @id		
	) AS b ON a.id = b.id
WHEN MATCHED THEN UPDATE SET a.nums = b.nums;
");
            // The SQL names its parameter @depot_id, so vregion_id is passed under that name.
            builder.Execute(new { id, depot_id = vregion_id });
        }

        /// <summary>
        /// Lines that FixedQuotaNumsAsKFNUMS set to 0 meet the first DELETE's condition.
        /// </summary>
        public void DeleteQuotaSubByNumsInZero(DbFactory db, string id)
        {
            // The line delete has to come first. After it, any style row of this bill that has no
            // remaining line with style_code equal to its id is removed, including styles whose
            // lines were all 0.
            db.Execute(@"
--删除数量为0的明细
DELETE a FROM u_quotasub a WHERE a.code = @id AND a.nums=0

--删除数量为0的款式明细
DELETE a FROM dbo.u_quotastyle a 
WHERE NOT EXISTS (SELECT TOP 1 1 FROM u_quotasub t1 WHERE t1.code=@id and t1.style_code=a.id)
AND a.code = @id", new { id });
        }


        /// <summary>
        /// 取单据明细数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbArray GetBillSubs(DbBase db,string tablename, string id)
        {
            // TOP 1 with nums>0 makes this an existence check. An empty result means the bill has
            // no positive line. tablename is put straight into the SQL text.
            string sql = string.Format(@"
select top 1 id from {0} where code=@id and nums>0; 
", tablename);

            return db.Query(sql, new { id });
        }

        /// <summary>
        /// 取单据更新状态数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tablename"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public DbObject GetBillStates(DbBase db,string tablename, string id)
        {
            // Reads only the states column of the row whose id matches. tablename is placed
            // directly into the SQL text.
            string sql = string.Format(@"
select [states] from {0} where id=@id; 
", tablename);

            // Returns whatever db.Single yields for a single row.
            return db.Single(sql, new { id });
        }

        /// <summary>
        /// Normalises region lists such as "('12', 7,)" into "(12,7)", so only integers reach the
        /// IN clause built in StepQueryCompairnumsJHF.
        /// </summary>
        private static string ToIdList(string regions)
        {
            // A null input is treated as empty. Every leading '(' and trailing ')' is removed
            // before splitting on commas.
            string[] parts = (regions ?? "").Trim().TrimStart('(').TrimEnd(')').Split(',');
            List<string> ids = new List<string>();
            foreach (string part in parts)
            {
                // Quotes are stripped around each item, so quoted and unquoted ids give the same
                // result.
                string value = part.Trim().Trim('\'').Trim();
                // Empty items, such as the one after a trailing comma, are skipped instead of
                // causing an error.
                if (value.Length == 0) continue;
                long id;
                // Any item that is not an integer fits in long aborts the whole call with
                // ArgumentException, so no partial list is ever returned.
                if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    throw new ArgumentException("regions");
                ids.Add(id.ToString(CultureInfo.InvariantCulture));
            }
            // Each id is written back from the parsed long, which drops leading zeros and spaces,
            // for example "007" becomes "7".
            return "(" + string.Join(",", ids.ToArray()) + ")";
        }

    }


}
