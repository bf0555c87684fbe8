/*
 * Data access for virtual transfer bills raised against a region: a header in c_hr_virtual_indent
 * with SKU lines in c_hr_virtual_indentsub, linked through code = header id. Lines arrive in three
 * ways. SelectSty adds one zero-quantity SKU for each newly selected style. MergeIndent rebuilds
 * all lines from confirmed orders of the region's depots within a date range. InsertSub, after
 * DelSubByClothingId, handles single edits. RefreshZNums writes the header total from the lines as
 * they stand, so the total is current only when it runs after line changes. The remaining queries
 * page, read and delete bills, and list regions, SKUs and sizes for editing.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    public class DAVirtualRegionIndent
    {
        /// <summary>
        /// Pages bills along with their region code and name. Each condition is appended only when
        /// its parameter is present, while every parameter value is bound regardless.
        /// </summary>
        public DbPageTable GetBillsPager(DbBase db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sbFilter = new StringBuilder();

            sbFilter.AppendLine(@"SELECT 
a.id,
a.states,
a.code,
b.code as rdepotid,
b.name as rdepotname,
a.selltype,
a.znums,
a.comment,
a.cr_name,
a.chk_name,
a.sure_name,
a.cr_date,
a.chk_date,
a.sure_date

FROM c_hr_virtual_indent a left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
");

            sbFilter.AppendLine(" WHERE 1=1 ");
            if (p.CheckParameter("filter_states"))
            {
                sbFilter.AppendLine("and a.states=@filter_states");
            }

            // The creator condition compares cr_name with p.UserName, the current user's name, not
            // with the value of filter_cr_user.
            if (p.CheckParameter("filter_cr_user"))
            {
                sbFilter.AppendLine("and a.cr_name = @filter_username");
            }

            // filter_date chooses the date column: 0 for cr_date, 1 for chk_date, 2 for sure_date.
            // Any other value adds no date condition.
            if (p.CheckParameter("filter_date"))
            {
                if (p.Get("filter_date").Value == "0")
                {
                    sbFilter.AppendLine(" and a.cr_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "1")
                {
                    sbFilter.AppendLine(" and a.chk_date between @filter_begdate and @filter_enddate");
                }
                if (p.Get("filter_date").Value == "2")
                {
                    sbFilter.AppendLine(" and a.sure_date between @filter_begdate and @filter_enddate");
                }
            }

            // Matches regiondpt_id against the rows dbo.func_str2table returns for @regions.
            if (p.CheckParameter("filter_region"))
            {
                sbFilter.Append(@"
and a.regiondpt_id in (select str2table from dbo.func_str2table(@regions))
");
            }

            if (p.CheckParameter("filter_style"))
            {
                // Keeps bills that have at least one line whose style meets the condition returned
                // by p.GetStyle for aa.style_id.
                sbFilter.AppendFormat(" and exists(select 1 from c_hr_virtual_indentsub aa  where aa.code=a.id and exists({0}))", p.GetStyle(1, "aa.style_id"));
            }

            if (p.CheckParameter("filter_search_text"))
            {
                sbFilter.AppendLine(@" and (
            a.code like '%'+@filter_search_text+'%'
            or b.code like '%'+@filter_search_text+'%'
            or b.name like '%'+@filter_search_text+'%'
            or a.comment like '%'+@filter_search_text+'%')");
            }

            pt.Sql = sbFilter.ToString();
            pt.PrimaryKey = "cr_date desc";

            // regions is cleaned before binding: surrounding spaces are trimmed, leading ( and
            // trailing ) are removed, and single quotes are dropped. For example, " ('r1','r2') "
            // becomes r1,r2. filter_states is bound as an integer through ToInt32.
            return db.PageQuery(pt, new
            {
                filter_states = p.Get("filter_states").ToInt32(),
                filter_begdate = p.Get("filter_begdate").Value,
                filter_enddate = p.Get("filter_enddate").Value,
                filter_search_text = p.Get("filter_search_text").Value,
                filter_username = p.UserName,
                regions = p.Get("regions").Value.Trim().TrimStart('(').TrimEnd(')').Replace("'", "")
            }
            );
        }

        /// <summary>
        /// Returns one bill header with the region shown as its code and name joined by a space. If
        /// either part is null, the joined text is null.
        /// </summary>
        public DbObject GetBillInfo(DbBase db, string id)
        {
            string sql = string.Format(@"
select a.id,a.states,a.code,regiondpt_id,a.selltype,a.comment,
(b.code+' '+b.name) as rdepotname
from c_hr_virtual_indent a
left join c_hr_virtual_regiondpt b on a.regiondpt_id=b.id
where a.id=@id
");
            return db.Single(sql, new { id = id });
        }

        public DbObject GetBillStates(DbBase db, string tablename, string id)
        {
            // The table name is formatted into the SQL text, so tablename must name a table that
            // has id and states columns.
            string sql = string.Format(@"
select [states] from {0} where id=@id; 
", tablename);
            return db.Single(sql, new { id = id });
        }

        /// <summary>
        /// 查询区域仓虚拟调拨单明细
        /// </summary>
        public DbArray QueryStyle(DbFactory db, string id, string keywords)
        {
            // Quantities are summed per style for bill @code before joining b_style, so each style
            // appears once with its total.
            string sql = @"
select 
b.id as style_id,
b.styleid,
b.helpid,
b.s_name as stylename,
b.st_year,
b.st_month,
b.st_dl,
b.st_xl,
b.x_price,
b.image_url,
a.nums
from 
(   
    select aa.style_id,sum(aa.nums) as nums
    from c_hr_virtual_indentsub aa
    where aa.code=@code
    group by aa.style_id
) a
left join b_style b on a.style_id=b.id
where 1=1 
and b.styleid like '%'+@keywords+'%' or b.s_name like '%'+@keywords+'%' or b.helpid like '%'+@keywords+'%'
order by b.styleid;
";

            return db.Query(sql, new { code = id, keywords = keywords });
        }

        /// <summary>
        /// 选择的款式 筛选明细表中不存在的
        /// </summary>
        public void SelectSty(
            DbBase db,
            string powerdb,
            string userid,
            string username,
            string code)
        {
            // Runs as one batch using temporary tables in three steps. First, #tmp_sty collects
            // the user's selected styles that appear in u_fh_fhstyle and are not yet on bill
            // @code. Next, #tmp_sku takes, for each of those styles, the clothing row with the
            // highest id. Finally, one line per style is inserted with nums 0. Styles with no
            // b_clothing row drop out at the inner join, and a rerun adds nothing for styles
            // already on the bill.
            string sql = string.Format(@"
--选择的款式 筛选明细表中不存在的
IF OBJECT_ID(N'tempdb.dbo.#tmp_sty') IS NOT NULL DROP TABLE #tmp_sty;
select power.id as style_id,@code as code into #tmp_sty
from {0}.dbo.power_sty{1} as power
where power.access = 1 and power.selection=1
and exists(select 1 from u_fh_fhstyle aa where aa.style_id=power.id)
and not exists(select 1 from c_hr_virtual_indentsub aa where aa.code=@code and aa.style_id=power.id)

--获取需要插入明细的款的分组第一个SKU插入
IF OBJECT_ID(N'tempdb.dbo.#tmp_sku') IS NOT NULL DROP TABLE #tmp_sku;
select a.style_id,a.code,max(b.id) as clothing_id into #tmp_sku
from #tmp_sty a inner join b_clothing b(nolock) on a.style_id=b.style_id
group by a.style_id,a.code

--更新数据
insert into c_hr_virtual_indentsub(id,code,style_id,clothing_id,nums)
select dbo.func_newid(),a.code,a.style_id,a.clothing_id,0
from #tmp_sku a;


", powerdb, userid, username);
            db.Execute(sql, new { code = code });
        }

        /// <summary>
        /// 编辑头信息
        /// </summary>
        public void UpdateBill(DbBase db, object data, string id)
        {
            db.Update("c_hr_virtual_indent", data, new { id = id });
        }

        /// <summary>
        /// 新增头信息
        /// </summary>
        public void SaveBill(DbBase db, object data)
        {
            db.Insert("c_hr_virtual_indent", data);
        }

        /// <summary>
        /// Removes every line of the bill and leaves the header in place.
        /// </summary>
        public void DeleteRegionIndentSub(DbBase db, string id)
        {
            db.Delete("c_hr_virtual_indentsub", new { code = id });
        }

        /// <summary>
        /// Deletes the lines before the header, in one batch.
        /// </summary>
        public int DelBill(DbBase db, string id)
        {
            string sql = @"
delete from c_hr_virtual_indentsub where code=@id;
delete from c_hr_virtual_indent where id=@id;
";
            return db.Execute(sql, new { id = id });
        }

        /// <summary>
        /// Removes every SKU line of one style from the bill.
        /// </summary>
        public int DelBillStyle(DbBase db, string id, string style_id)
        {
            string sql = @"
delete from c_hr_virtual_indentsub where code=@code and style_id=@style_id;
";
            return db.Execute(sql, new { code = id, style_id = style_id });
        }

        public void RefreshZNums(DbFactory db, string code)
        {
            // The source always yields one row because the sum has no group by. A bill with no
            // lines therefore gets znums set to null rather than 0, while lines of 3 and 5 give
            // znums 8.
            string sql = @"
merge into c_hr_virtual_indent t
using
(
    select @code as code,sum(aa.nums) as znums 
    from c_hr_virtual_indentsub aa where aa.code=@code
) as s on t.id=s.code
when matched then update set t.znums=s.znums;
";
            db.Execute(sql, new { code = code });
        }

        /// <summary>
        /// 检查单据是否有明细
        /// </summary>
        public DbArray GetBillSubs(DbBase db, string tablename, string id)
        {
            // At most one row comes back, and an empty result means the bill has no lines.
            // tablename must have id and code columns.
            string sql = string.Format(@"
select top 1 id from {0} where code=@id; 
", tablename);
            return db.Query(sql, new { id = id });
        }

        #region   区域调拨汇总设置
        /// <summary>
        /// Updates bill headers using caller-built values and where objects, and returns the count
        /// that db.Update reports.
        /// </summary>
        public int Edit(DbBase db, object values, object where)
        {
            return db.Update("c_hr_virtual_indent", values, where);
        }

        /// <summary>
        /// Lists every region regardless of states, returning the id both as id and as rdepot_id.
        /// </summary>
        public DbArray GetVirtualRegionDpt(DbBase db)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT 
a.id,
a.states,
a.id as rdepot_id,
a.code as rdepotid,
a.name as rdepotname
FROM c_hr_virtual_regiondpt a
ORDER BY a.code asc;
");
            return db.Query(sql.ToString(), new { });
        }

        public DbArray GetVirtualRegionBillSubs(DbBase db, string code)
        {
            StringBuilder sql = new StringBuilder();
            // Lists only lines whose nums is non-zero, with null counted as 0, sorted by style,
            // color and size showorder.
            sql.AppendLine(@"
SELECT 
b.clothingid,c.styleid,c.s_name as stylename,d.colorid,d.colorname,e.sizeid,e.sizename,a.nums
FROM c_hr_virtual_indentsub a 
left join b_clothing b(nolock) on a.clothing_id=b.id
left join b_style c on b.style_id=c.id
left join b_color d on b.color_id=d.id
left join b_size e on b.size_id=e.id
where a.code=@code and isnull(a.nums,0)<>0
ORDER BY c.styleid,d.colorid,e.showorder
");
            return db.Query(sql.ToString(), new { code = code });
        }

        public DbArray GetVirtualRegionDptEnable(DbBase db, string userpower,string user_id)
        {
            StringBuilder sql = new StringBuilder();
            sql.AppendLine(@"
SELECT 
a.id,
a.states,
a.id as rdepot_id,
a.code as rdepotid,
a.name as rdepotname
FROM c_hr_virtual_regiondpt a
where a.states=1
");
            // Lists only regions with states = 1. A non-empty userpower further limits them to
            // regions linked to user_id in c_hr_virtual_regiondptuser; an empty or null userpower
            // returns all enabled regions.
            if (!string.IsNullOrEmpty(userpower))
            {
                sql.AppendLine(" and a.id in(select aa.code from c_hr_virtual_regiondptuser aa where user_id=@user_id)");
            }
            sql.AppendLine(" ORDER BY a.code asc;");
            return db.Query(sql.ToString(), new { user_id=user_id});
        }
        #endregion

        /// <summary>
        /// 汇总 合并虚拟调拨单
        /// </summary>
        public void MergeIndent(
            DbFactory db,
            string powerdb,
            string userid,
            string regiondpt_id, 
            string code,
            string begdate,
            string enddate, 
            string use_style, 
            string use_depot, 
            string d_types)
        {
            StringBuilder sql = new StringBuilder();
            // Deletes every line of bill @code first, so the merge replaces the lines instead of
            // adding to them. It then sums quantities per style and SKU from orders with sure > 0,
            // ov_sure null or below 1 and sure_date between the two dates, restricted to enabled
            // depots attached to region @regiondpt_id and to styles in u_fh_fhstyle. d_types is
            // placed as text after in, so it must already be a parenthesised list.
            sql.Append(string.Format(@"
delete from c_hr_virtual_indentsub where code=@code;

insert into c_hr_virtual_indentsub(id,code,style_id,clothing_id,nums)
select dbo.func_newid(),@code,c.style_id,b.clothing_id,sum(b.nums)
from u_indent a 
left join u_indentsub b on a.id=b.code
left join b_clothing c on b.clothing_id=c.id 
left join b_depot d(nolock) on a.depot_id=d.id
where a.sure>0 
and d.states=1
and isnull(a.ov_sure,0)<1
and a.sure_date between @begdate and @enddate
and a.d_type in {0}
and exists
(
    select 1 from u_fh_fhstyle aa
    where aa.style_id=c.style_id
)
and exists
(
    select 1 from c_hr_virtual_regiondptsub aa
    where aa.code=@regiondpt_id and aa.depot_id=a.depot_id
)
", d_types));

            // use_style and use_depot are tested with Equals, so neither may be null. A value of
            // "1" limits the sum to styles, respectively depots, selected in the user's power
            // tables.
            if (use_style.Equals("1"))
            {
                sql.Append(string.Format(@"
and exists(select 1 from {0}.dbo.power_sty{1} m where m.id=c.style_id and m.access = 1 and m.selection=1)
", powerdb, userid));
            }

            if (use_depot.Equals("1"))
            {
                sql.Append(string.Format(@"
and exists(select 1 from {0}.dbo.power_dpt{1} m where m.id=a.depot_id and m.access = 1 and m.selection=1)
", powerdb, userid));
            }
            // The group by is appended last so that the optional conditions become part of the
            // where clause ahead of it.
            sql.Append(@"
group by c.style_id,b.clothing_id;
");
            db.Execute(sql.ToString(), new { regiondpt_id = regiondpt_id, code = code, begdate = begdate, enddate = enddate });
        }

        /// <summary>
        /// 获取一个款下面的颜色尺码维度
        /// </summary>
        public DbArray GetStyleClothings(DbBase db, string style_id)
        {
            string sql = @"
select 
a.id as clothing_id,
a.style_id,
a.color_id,
a.size_id
from b_clothing a 
where a.style_id=@style_id;
";
            return db.Query(sql, new { style_id = style_id });
        }

        /// <summary>
        /// 获取款的明细里面的尺码
        /// </summary>
        public DbArray GetStyleSizes(DbBase db, string style_id)
        {
            // Lists the style's sizes from b_stylesubs in showorder order; the left join keeps
            // entries with no b_size match as nulls.
            string sql = @"
select 
b.id as size_id,
b.sizeid,
b.sizename
from b_stylesubs a left join b_size b on a.size_id=b.id
where a.style_id=@style_id
order by b.showorder asc
";
            return db.Query(sql, new { style_id = style_id });
        }

        /// <summary>
        /// 获取区域仓虚拟调拨单明细列表
        /// </summary>
        public DbArray GetRegionIndentSub(DbBase db, string id, string style_id)
        {
            // Starts from every SKU of the style, so the grid includes colors and sizes that have
            // no line yet, with null nums. Existing lines are summed per SKU before the join.
            string sql = string.Format(@"
SELECT 
a.id as clothing_id,
a.style_id,
a.color_id,
b.colorid,
b.colorname,
s.id as size_id,
s.sizeid,
s.sizename,
c.nums
FROM dbo.b_clothing a 
left join b_style sty on a.style_id=sty.id
LEFT JOIN b_color b ON a.color_id=b.id
LEFT JOIN b_size s ON a.size_id=s.id
LEFT JOIN
(
    select aa.clothing_id,sum(aa.nums) as nums
    from c_hr_virtual_indentsub aa
    where aa.code=@id and aa.style_id=@style_id
    group by aa.clothing_id
)
c ON c.clothing_id=a.id
WHERE a.style_id=@style_id
ORDER BY b.colorid asc;
");
            return db.Query(sql, new { id = id, style_id = style_id });
        }

        /// <summary>
        /// 清除指定虚拟调拨单指定SKU明细
        /// </summary>
        public void DelSubByClothingId(DbFactory db, string code, string clothing_id)
        {
            // Removes all lines of one SKU on the bill; followed by InsertSub, this replaces that
            // SKU's quantity.
            db.Execute(@"
delete from c_hr_virtual_indentsub 
where code=@code 
and clothing_id=@clothing_id", new { code = code, clothing_id = clothing_id });
        }

        /// <summary>
        /// 插入新的明细记录
        /// </summary>
        public void InsertSub(DbBase db, object data)
        {
            db.Insert("c_hr_virtual_indentsub", data);
        }

        /// <summary>
        /// 获取款式的数量
        /// </summary>
        public DbObject GetStyleNumsObj(DbBase db, string code, string style_id)
        {
            // ISNULL makes the result 0 when the bill has no lines for the style.
            string sql = @"
select ISNULL(sum(nums),0) as nums
from c_hr_virtual_indentsub
where code=@code and style_id=@style_id;
";
            return db.Single(sql, new { code = code, style_id = style_id });
        }
    }
}
