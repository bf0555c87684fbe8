/*
 * Data access for regional virtual warehouses, stored in three tables: a header table
 * c_hr_virtual_regiondpt, its depot rows in c_hr_virtual_regiondptsub and its user rows in
 * c_hr_virtual_regiondptuser. The depot and user rows point to their header through a code column
 * that holds the header id. Depots are added by MERGE statements that copy the rows a user has
 * selected in a per-user power_dpt table in another database. The GetMergeFailed and
 * CheckMergeFailed queries report depots that clash with other regions. Each method runs one or a
 * few statements on the DbBase or DbFactory it receives and keeps no state of its own.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using Cloud.Public;
using Cloud.Public.Entity;

namespace GALROLIA.Hr.DataAccess
{
    public class DAVirtualDistributeSet
    {
        /// <summary>
        /// Returns one page of region headers. The states condition is added only when
        /// filter_states is present, but its value is bound either way, and PrimaryKey is set to
        /// the ordering expression code asc.
        /// </summary>
        public DbPageTable QueryRegionDptListPager(DbFactory db, DbPageTable pt, CloudParamEntity p)
        {
            StringBuilder sbFilter = new StringBuilder();

            sbFilter.Append(string.Format(@"
select
a.id,
a.states,
a.code,
a.name,
a.cr_name,
a.cr_date,
a.update_name,
a.update_date,
a.comment,
a.showorder,
a.itemtype,
a.d_types
from [c_hr_virtual_regiondpt] a
"));

            // WHERE 1=1 lets each optional condition start with and.
            sbFilter.AppendLine(" WHERE 1=1 ");

            if (p.CheckParameter("filter_states"))
            {
                sbFilter.AppendLine("and a.states=@filter_states");
            }

            pt.Sql = sbFilter.ToString();
            pt.PrimaryKey = "code asc";

            return db.PageQuery(pt, new { filter_states = p.Get("filter_states").Value }
            );
        }


        /// <summary>
        /// 设置区域仓下店铺 根据 权限店铺表
        /// </summary>
        public void RegionMergeDpts(DbBase db, string powerdb, string userid, string code)
        {
            // Copies every depot with access = 1 and selection = 1 from the power_dpt table built
            // from powerdb and userid into region @code. The MERGE matches on depot_id alone, so a
            // depot already attached to any region is skipped, and GetMergeFailedDpts lists
            // exactly those skipped depots. cr_name is written as the userid text.
            string sql = string.Format(@"
MERGE INTO c_hr_virtual_regiondptsub AS t
USING
(
    select 
    @code as code,
    power.id as depot_id
    from {0}.dbo.power_dpt{1} as power
    where power.access = 1 and power.selection=1
) AS s ON (t.depot_id=s.depot_id)
WHEN NOT MATCHED THEN INSERT(id,code,depot_id,cr_date,cr_name)
VALUES(dbo.func_newid(),s.code,s.depot_id,GETDATE(),'{1}');
", powerdb, userid);

            db.Execute(sql, new { code = code });

        }

        /// <summary>
        /// 设置权限人员
        /// </summary>
        public void RegionMergeUsers(DbBase db, string code, CloudParamEntity p)
        {
           // Adds the users marked selection = 1 in the ##power@user temporary table to region
           // @regiondpt_id, so that table must exist when the statement runs. Matching on both
           // user_id and code means a rerun adds only users not yet linked to this region.
           SqlBuilderEntity sb=new SqlBuilderEntity(db,p);
           sb.AppendLine(@"MERGE INTO c_hr_virtual_regiondptuser AS a
USING
(
	SELECT id,@regiondpt_id AS regiondpt_id
	FROM ##power@user where selection = 1
	) AS b ON a.user_id = b.id AND a.code = b.regiondpt_id
	WHEN NOT MATCHED THEN INSERT(id,code,user_id)
	VALUES(dbo.func_newid(),b.regiondpt_id,b.id);");

           sb.Execute(new { regiondpt_id = code });
        }

        /// <summary>
        /// 获取已设置在其他区域仓下的权限店铺
        /// </summary>
        public DbArray GetMergeFailedDpts(DbBase db, string powerdb, string userid, string code)
        {
            // Lists selected depots that already sit under a region other than @code, together
            // with that region's code and name. c.id is not null drops depots with no
            // c_hr_virtual_regiondptsub row. For example, a selected depot in region R2 is
            // returned when @code is R1 and omitted when @code is R2.
            string sql = string.Format(@"
select 
d.code as regiondpt_code,
d.name as regiondpt_name,
power.id as depot_id,
b.depotid,
b.s_name as depotname
from {0}.dbo.power_dpt{1} as power 
left join b_depot b on power.id=b.id
left join c_hr_virtual_regiondptsub c on power.id=c.depot_id
left join c_hr_virtual_regiondpt d on c.code=d.id
where power.access = 1 and power.selection=1
and c.id is not null
and c.code!=@code
order by b.depotid
", powerdb, userid);
            return db.Query(sql, new { code = code });
        }

        /// <summary>
        /// 获取区域仓详细
        /// </summary>
        public DbObject GetRegionDpt(DbBase db, string id)
        {
            StringBuilder sql = new StringBuilder();
            // Reads only the d_types column of the header with this id.
            sql.AppendLine(@"
SELECT a.d_types
FROM c_hr_virtual_regiondpt a
where a.id=@id");
            return db.Single(sql.ToString(), new { id = id });
        }

        /// <summary>
        /// 设置区域仓下店铺 根据 权限店铺表
        /// </summary>
        public void RegionMergeDpts2(DbBase db, string powerdb, string userid, string code)
        {
            // Same copy as RegionMergeDpts, but it matches on code and depot_id. A depot may
            // therefore belong to several regions, yet never appears twice in the same one.
            string sql = string.Format(@"
MERGE INTO c_hr_virtual_regiondptsub AS t
USING
(
    select 
    @code as code,
    power.id as depot_id
    from {0}.dbo.power_dpt{1} as power
    where power.access = 1 and power.selection=1
) AS s ON (t.code=s.code AND t.depot_id=s.depot_id)
WHEN NOT MATCHED THEN INSERT(id,code,depot_id,cr_date,cr_name)
VALUES(dbo.func_newid(),s.code,s.depot_id,GETDATE(),'{1}');
", powerdb, userid);

            db.Execute(sql, new { code = code });

        }


        /// <summary>
        /// 判断 计算方式相同的需求店铺 不能出现在两个区域仓的需求店铺内
        /// </summary>
        public DbArray GetMergeFailedDpts2(DbBase db, string powerdb, string userid, string id, string d_types)
        {
            // Finds selected depots attached to another region (b.id <> @id) whose d_types shares
            // at least one value with @d_types, comparing the rows dbo.func_str2table returns for
            // each side. d_type holds the first shared value found. Depots with no shared value
            // get null there and are removed by the outer where.
            string sql = string.Format(@"
--判断 计算方式相同的需求店铺 不能出现在两个区域仓的需求店铺内
SELECT * FROM(
    select 
    b.code as regioncode,
    b.name as regionname,
    d.depotid,
    d.s_name as depotname,
    (
        select top 1 bb.str2table
        from dbo.func_str2table(@d_types) bb
        where bb.str2table in 
        (
            select cc.str2table
            from dbo.func_str2table(b.d_types) cc
        )
    ) as d_type
    from {0}.dbo.power_dpt{1} as power 
    inner join c_hr_virtual_regiondptsub a on power.id=a.depot_id
    inner join c_hr_virtual_regiondpt b on a.code=b.id
    left join b_depot d on d.id=a.depot_id
    where power.access = 1 and power.selection=1
    and b.id<>@id
) a
where a.d_type is not null;

", powerdb, userid);

            return db.Query(sql, new { id = id, d_types = d_types });
        }


        /// <summary>
        /// 保存时判断 计算方式相同的需求店铺 不能出现在两个区域仓的需求店铺内
        /// </summary>
        public DbArray CheckMergeFailedDpts2(DbBase db, string id, string d_types)
        {
            // Same clash test as GetMergeFailedDpts2, but it checks the depots already saved under
            // region @id, found through the e subquery, rather than the user's selection. The
            // inner join to b_depot also drops depot ids missing from b_depot.
            string sql = string.Format(@"
--判断 计算方式相同的需求店铺 不能出现在两个区域仓的需求店铺内
SELECT * FROM(
    select 
    b.code as regioncode,
    b.name as regionname,
    d.depotid,
    d.s_name as depotname,
    (
        select top 1 bb.str2table
        from dbo.func_str2table(@d_types) bb
        where bb.str2table in 
        (
            select cc.str2table
            from dbo.func_str2table(b.d_types) cc
        )
    ) as d_type
    from c_hr_virtual_regiondpt b
    inner join c_hr_virtual_regiondptsub a on a.code=b.id
    inner join b_depot d on d.id=a.depot_id
    INNER JOIN (SELECT aa.code,aa.depot_id FROM c_hr_virtual_regiondptsub aa WHERE aa.CODE=@id) e ON e.depot_id=a.depot_id
    where b.id<>@id
) a
where a.d_type is not null;

");

            return db.Query(sql, new { id = id, d_types = d_types });
        }

        /// <summary>
        /// 获取区域仓下店铺列表
        /// </summary>
        public DbArray QueryRegionDptSub(DbFactory db, string code)
        {
            // The left join keeps depot rows with no b_depot match, returning null depotid and
            // depotname for them.
            string sql = @"
select 
a.id,
a.depot_id,
b.depotid,
b.s_name as depotname
from c_hr_virtual_regiondptsub a left join b_depot b on a.depot_id=b.id
where a.code=@code;
";
            return db.Query(sql, new { code = code });
        }

        /// <summary>
        /// 获取区域仓下人员
        /// </summary>
        public DbArray QueryRegionUser(DbFactory db, string code)
        {
            // The left join keeps user rows with no plat_user match, returning null userid and
            // username for them.
            string sql = @"
select 
a.id,
a.user_id,
b.userid,
b.username
from c_hr_virtual_regiondptuser a left join plat_user b on a.user_id=b.id
where a.code=@code;
";
            return db.Query(sql, new { code = code });
        }


        /// <summary>
        /// 修改区域仓头信息
        /// </summary>
        public void UpdateRegionDpt(DbBase db, object data, string id)
        {
            db.Update("c_hr_virtual_regiondpt", data, new { id = id });
        }

        /// <summary>
        /// 新增区域仓头信息
        /// </summary>
        public void InsertRegionDpt(DbBase db, object data)
        {
            db.Insert("c_hr_virtual_regiondpt", data);
        }

        /// <summary>
        /// 删除区域仓设置
        /// </summary>
        public void DeleteRegionDpt(DbBase db, string id)
        {
            // Deletes the region's depot and user rows first, then deletes the header only if
            // states = 0. When no header row is deleted, because the id is missing or the region
            // is not a draft, the method throws after the child deletes have already run.
            db.Delete("c_hr_virtual_regiondptsub", new { code = id });
            db.Delete("c_hr_virtual_regiondptuser", new { code = id });
            if (db.Delete("c_hr_virtual_regiondpt", new { id = id, states = 0 }) <= 0)
            {
                throw new Exception("非草稿状态的虚拟区域仓不允许删除！");
            }
        }

        /// <summary>
        /// 清空区域仓下店铺
        /// </summary>
        public void ClearRegionDptSub(DbBase db, string id)
        {
            // Removes all depot rows of one region by region id; DeleteRegionDptSub instead
            // removes a single depot row by its own id.
            string sql = @"
delete from c_hr_virtual_regiondptsub where code=@code;
";
            db.Execute(sql, new { code = id });
        }

        /// <summary>
        /// 删除单个区域仓单个店铺
        /// </summary>
        public void DeleteRegionDptSub(DbBase db, string id)
        {
            db.Delete("c_hr_virtual_regiondptsub", new { id = id });
        }

        /// <summary>
        /// 删除单个区域仓单个人员
        /// </summary>
        public void DeleteRegionUser(DbBase db, string id)
        {
            db.Delete("c_hr_virtual_regiondptuser", new { id = id });
        }
    }
}
