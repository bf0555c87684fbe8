/*
 * Reads and writes allocation bills, which are header rows in c_hr_first_fh with detail in
 * c_hr_first_fhsub and style lists in c_hr_first_fhstyle, on SQL Server through a DbBase handle
 * that the caller passes to each method. GetBillsPager builds a filtered paging query for the bill
 * list, and GetBillInfo, SaveFHBill and UpdateFHBill handle a single header row. GetFHStyle,
 * GetFHStylec and QuerySub return demand, already-allocated, outstanding, this-bill and stock
 * figures at finer and finer grain: per style, then per style and color within one user's regions,
 * then per item type, region and size. Each of those three methods drops its temp tables before
 * rebuilding them, so calling it again on the same connection works.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    public partial class DAVirtualFirstFH
    {

        /// <summary>
        /// Only bills with dtype 0 are listed; every optional filter adds an AND clause when its
        /// checkbox parameter is present, and the values are then bound as named parameters in the
        /// PageQuery call.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(@"SELECT 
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
            // The trailing 1=1 means each later clause can begin with "and" whatever filters come
            // before it.
            builder.AppendLine(" WHERE a.dtype=0 and 1=1 ");
            //单据状态
            if (p.CheckParameter("filter_states"))
            {
                builder.AppendLine("and a.states=@filter_states");
            }
            //制单人
            if (p.CheckParameter("filter_cr_user"))
            {
                // The value compared here is p.UserName from the parameter object, so this filter
                // limits the list to bills whose creator name matches that user.
                builder.AppendLine("and a.cr_name = @filter_username");
            }
            //按日期查询
            if (p.CheckParameter("filter_date"))
            {
                // filter_date picks the date column: "0" uses the creation date, "1" the check
                // date and "2" the confirm date. Any other value adds no date clause, even when
                // the filter is switched on.
                if (p.Get("filter_date").Value == "0")
                {
                    builder.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    builder.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    builder.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }
            //发货单位
            if (p.CheckParameter("filter_fhdpt"))
            {
                // The id list is written straight into the SQL text, so it first goes through
                // SafeIdList. For example "(3,7)" stays as is, while a value holding any other
                // character becomes "(NULL)", which matches no rows.
                builder.Append(string.Format(@"
and a.setdepot_id in {0}
", SafeIdList(p.Get("fhdpts").Value)));
            }
            //配货区域
            if (p.CheckParameter("filter_region"))
            {
  // A bill is kept if at least one of its detail rows belongs to one of the listed region
  // departments; the list is checked by SafeIdList in the same way as the depot filter.
  builder.Append(string.Format(@"
and exists(select 1 from c_hr_first_fhsub aa where aa.code=a.id and aa.regiondpt_id in {0})
", SafeIdList(p.Get("regions").Value)));
            }
            //款号名称
            if (p.CheckParameter("filter_style"))
            {
                // The condition text from p.GetStyle is placed inside the EXISTS against the
                // detail table, which is aliased a inside the subquery. The outer WHERE code=a.id
                // ties each match back to the bill row.
                builder.AppendFormat(@" AND EXISTS(SELECT top 1 1 FROM (SELECT a.code FROM dbo.c_hr_first_fhsub a WHERE exists({0})) b WHERE code=a.id)", p.GetStyle(1, "a.style_id"));
            }
            //搜索框
            if (p.CheckParameter("filter_search_text"))
            {
                // The single search text is matched as a substring against the depot code, depot
                // name, bill code and comment. It is bound as a parameter and not spliced into the
                // SQL.
                builder.AppendLine(@" and (b.depotid like '%'+@filter_search_text+'%' 
            or b.s_name like '%'+@filter_search_text+'%' 
            or a.code like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            pt.Sql = builder.ToString();
            // The string assigned is an ordering expression, not a key column, so results are
            // expected newest-created first.
            pt.PrimaryKey = "cr_date desc";
            // Every parameter is passed even when its filter is off. Unused ones are harmless, but
            // filter_states is always converted to Int32.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName
            });
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise each character must be a digit,
        /// comma, parenthesis, space or single quote; one character outside that set turns the
        /// whole value into "(NULL)".
        /// </summary>
        private static string SafeIdList(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            foreach (char ch in value)
            {
                bool allowed = (ch >= '0' && ch <= '9') || ch == ',' || ch == '(' || ch == ')' || ch == ' ' || ch == '\'';
                if (!allowed)
                {
                    return "(NULL)";
                }
            }
            return value;
        }

        public void UpdateFHBill(DbBase db, Object data, String id)
        {
            // The row is matched on id alone, and the columns written come from the members of the
            // data object.
            db.Update("c_hr_first_fh", data, new { id = id });

        }

        public void SaveFHBill(DbBase db, Object data)
        {
            db.Insert("c_hr_first_fh", data);
        }

        /// <summary>
        /// One bill header row, plus the allocating depot's code and name and that depot's merchant
        /// id, code and name. If the depot or merchant is missing, the left joins leave those
        /// columns null.
        /// </summary>
        public DbObject GetBillInfo(DbBase db, String id)
        {
            string sql = string.Format(@"
select a.*,
b.depotid as setdepotid,
b.s_name as setdepotname,
c.id as setmerchant_id,
c.merchantid as setmerchantid,
c.s_name as setmerchantname
from c_hr_first_fh a 
left join b_depot b on a.setdepot_id=b.id
left join b_merchant c on b.merchant_id=c.id
where a.id=@id
");
            return db.Single(sql, new { id = id });
        }

        public DbArray GetFHStyle(DbBase db, String code, string setdepot_id, string viewName)
        {
            // viewName is placed as the FROM source of the demand figures, so the caller chooses
            // which demand view is summed. Each result row is one style on the bill, with stock
            // from view_b_stock at setdepot_id summed over all of the style's SKUs.
            string sql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#TMP_SKU') IS NOT NULL DROP TABLE #TMP_SKU;
select a.code,b.id as clothing_id
into #TMP_SKU
from c_hr_first_fhstyle a inner join b_clothing b on a.style_id=b.style_id
WHERE a.code=@code
group by a.code,b.id

--需求数
IF OBJECT_ID(N'tempdb.dbo.#TMP_XQ') IS NOT NULL DROP TABLE #TMP_XQ;
select aa.style_id,sum(aa.nums) nums INTO #TMP_XQ
from {0} aa 
INNER JOIN c_hr_first_fhstyle mm on (mm.code=@code and aa.style_id=mm.style_id)
left join #TMP_SKU bb on aa.clothing_id=bb.clothing_id
where bb.code=@code
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
GROUP BY aa.style_id

--已分数
IF OBJECT_ID(N'tempdb.dbo.#TMP_YF') IS NOT NULL DROP TABLE #TMP_YF;
select aa.style_id,sum(aa.nums) nums INTO #TMP_YF
from dbo.view_vfh_nums_yf aa
where 1=1
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
AND EXISTS(SELECT 1 FROM c_hr_virtual_regiondpt n where n.id=aa.regiondpt_id)
GROUP BY aa.style_id

--本次分货数
IF OBJECT_ID(N'tempdb.dbo.#TMP_BC') IS NOT NULL DROP TABLE #TMP_BC;
select aa.style_id,sum(aa.nums) as nums INTO #TMP_BC
from c_hr_first_fhsub aa left join c_hr_first_fh bb on aa.code=bb.id
where aa.code=@code
GROUP BY aa.style_id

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
    left join view_b_stock d on (c.id=d.clothing_id and d.depot_id=@setdepot_id)
    where a.code=@code
    group by a.style_id
) a
LEFT JOIN #TMP_XQ b on a.style_id=b.style_id
LEFT JOIN #TMP_YF c on a.style_id=c.style_id
LEFT JOIN #TMP_BC d on a.style_id=d.style_id
", viewName);
            return db.Query(sql, new { code = code, setdepot_id = setdepot_id });
        }

        /// <summary>
        /// Results are per style and color. Demand and allocated figures count only region
        /// departments linked to user_id in c_hr_virtual_regiondptuser, and only rows with a
        /// non-empty itemtype.
        /// </summary>
        public DbArray GetFHStylec(DbBase db, String code, string setdepot_id, string user_id)
        {
            // kf_num is the distributable stock at setdepot_id summed over every size of the style
            // and color. If the depot has no stock row, ISNULL turns it into 0. A color with no
            // demand shows xq_nums 0, and qf_nums then equals minus the allocated count.
            string sql = string.Format(@"
IF OBJECT_ID(N'tempdb.dbo.#TMP_SKU') IS NOT NULL DROP TABLE #TMP_SKU;
select a.code,b.style_id,b.color_id
into #TMP_SKU
from c_hr_first_fhstyle a inner join b_clothing b on a.style_id=b.style_id
WHERE a.code=@code
group by a.code,b.style_id,b.color_id

--需求数
IF OBJECT_ID(N'tempdb.dbo.#TMP_XQ') IS NOT NULL DROP TABLE #TMP_XQ;
select bb.style_id,bb.color_id,sum(aa.nums) nums INTO #TMP_XQ
from view_vfh_nums_item_xq aa 
inner join c_hr_virtual_regiondptuser dpt on(DPT.CODE=aa.regiondpt_id and dpt.user_id=@user_id)
inner join b_clothing dd on aa.clothing_id=dd.id
inner join #TMP_SKU bb on (dd.style_id=bb.style_id and dd.color_id=bb.color_id)
where bb.code=@code
AND EXISTS(SELECT 1 FROM c_hr_first_fhstyle m WHERE m.code=@code AND m.style_id=aa.style_id)
and aa.itemtype is not null and aa.itemtype<>''
GROUP BY bb.style_id,bb.color_id

--已分数
IF OBJECT_ID(N'tempdb.dbo.#TMP_YF') IS NOT NULL DROP TABLE #TMP_YF;
select bb.style_id,bb.color_id,sum(aa.nums) nums INTO #TMP_YF
from view_vfh_nums_item_yf aa
inner join c_hr_virtual_regiondptuser dpt on(DPT.CODE=aa.regiondpt_id and dpt.user_id=@user_id)
inner join b_clothing dd on aa.clothing_id=dd.id
inner join #TMP_SKU bb on (dd.style_id=bb.style_id and dd.color_id=bb.color_id)
where bb.code=@code
and aa.itemtype is not null and aa.itemtype<>''
GROUP BY bb.style_id,bb.color_id

--本次分货数
--IF OBJECT_ID(N'tempdb.dbo.#TMP_BC') IS NOT NULL DROP TABLE #TMP_BC;
--select cc.style_id,cc.color_id,sum(aa.nums) as nums INTO #TMP_BC
--from c_hr_first_fhsub aa 
--left join b_clothing cc on aa.clothing_id=cc.id
--where aa.code=@code
--GROUP BY cc.style_id,cc.color_id

--一级可分
IF OBJECT_ID(N'tempdb.dbo.#TMP_YJKF') IS NOT NULL DROP TABLE #TMP_YJKF;
select cc.style_id,cc.color_id,sum(dd.kf_num) as nums INTO #TMP_YJKF
from #TMP_SKU aa 
left join b_clothing cc on (aa.style_id=cc.style_id and aa.color_id=cc.color_id)
left join view_b_stock dd(nolock) on(dd.depot_id=@setdepot_id and cc.id=dd.clothing_id)
GROUP BY cc.style_id,cc.color_id


select 
a.*,
--ISNULL(d.nums,0) as bc_nums,--本次分货
ISNULL(b.nums,0) as xq_nums,--一级需求数
ISNULL(c.nums,0) as yf_nums,--一级已分数
ISNULL(b.nums,0)-ISNULL(c.nums,0) as qf_nums,--欠分数(需求-已分)
ISNULL(e.nums,0) as kf_num --一级可分数
from(
    select 
    max(a.id) as id,
    max(a.code) as code,
    max(subc.image_url) as image_url,
    max(b.image_url) as sty_image_url,
    a.style_id,c.color_id,
    max(color.colorid) as colorid,
    max(color.colorname) as colorname,
    max(b.styleid) as styleid,
    max(b.s_name) as stylename,
    max(b.st_bd) as st_bd,
    max(b.x_price) as x_price
    from c_hr_first_fhstyle a 
    left join b_style b on a.style_id=b.id
    left join b_clothing c on c.style_id=a.style_id
    left join b_color color on c.color_id=color.id
    left join b_stylesubc subc on (b.id=subc.style_id and color.id=subc.color_id)
    where a.code=@code
    group by a.style_id,c.color_id
) a
LEFT JOIN #TMP_XQ b on (a.style_id=b.style_id and a.color_id=b.color_id)
LEFT JOIN #TMP_YF c on (a.style_id=c.style_id and a.color_id=c.color_id)
--LEFT JOIN #TMP_BC d on (a.style_id=d.style_id and a.color_id=d.color_id)
LEFT JOIN #TMP_YJKF e on(a.style_id=e.style_id and a.color_id=e.color_id)

"
            );
            // setdepot_id and user_id go in only as bound parameters; this query places no value
            // into the SQL text.
            return db.Query(sql, new { code = code, setdepot_id = setdepot_id, user_id = user_id });
        }

        /// <param name="id">单号</param>
        /// <param name="setdepot_id">分货仓库</param>
        /// <param name="style_id">款号id</param>
        /// <param name="color_id">颜色id</param>
        public DbArray QuerySub(DbBase db, string id, string setdepot_id, string style_id, string color_id, string itemtypes, string user_id)
        {
            // The grid is every SKU of the given style and color, times every region department of
            // user_id, times every item type. The item types are those listed in @itemtypes plus
            // those already on this bill for that style and color, and UNION removes duplicates.
            // If the user has no regions, or there are no item types, the grid is empty.
            string sql = string.Format(@"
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
    kf_nums int,--分货仓可分(类型无关)
    total_bc int,--SKU本次合计(类型无关)
    sykf_nums int,--剩余可分=kf_nums-total_bc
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

--更新分货仓可分
update a set a.kf_nums=b.kf_num
from #temp_data a left join view_b_stock b on (b.depot_id=@setdepot_id and a.clothing_id=b.clothing_id)
where b.depot_id=@setdepot_id

--更新SKU的本次合计数量
update a set a.total_bc=b.nums
from #temp_data a left join 
(select aa.clothing_id,sum(aa.bc_nums) as nums from #temp_data aa group by aa.clothing_id)
b on (a.clothing_id=b.clothing_id)

--更新剩余可分
update a set a.sykf_nums=isnull(a.kf_nums,0)-isnull(a.total_bc,0) from #temp_data a;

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
 SELECT itemname='sykf_',itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=sykf_nums FROM #temp_data
 UNION ALL
 SELECT itemname='yjkf_',itemtype,regiondpt_id,clothing_id,style_id,color_id,size_id,sizeid,nums=kf_nums FROM #temp_data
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
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''sykf_'' then [nums] else NULL end) as '+QUOTENAME('sykf_Z1nums') 
select @sql=@sql+','+CHAR(13)+'sum(case when [itemname]=''yjkf_'' then [nums] else NULL end) as '+QUOTENAME('yjkf_Z1nums') 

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
ORDER BY px.showorder,a.itemtype,e.code,c.styleid,d.colorid;
'
EXEC(@sql)
");
            // The method's id parameter is bound as @code, which is the bill id that the detail
            // rows refer to.
            return db.Query(sql, new
            {
                code = id,
                setdepot_id = setdepot_id,
                style_id = style_id,
                color_id = color_id,
                itemtypes = itemtypes,
                user_id=user_id
            });
        }
    }

}
