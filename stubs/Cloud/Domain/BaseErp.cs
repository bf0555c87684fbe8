// Stand-in for the base clothing ERP's own business classes that this customisation calls (the platform's
// "Cloud.Public.BusinessLogic.*", "Cloud.Public.DataAccess.system", "Cloud.Domain.BusinessLogic(.business)" and
// "Cloud.DataService.BusinessLogic" assemblies): bill numbering, quota (配货单) refresh, audit and posting.
// Only the members the files call.
using System;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.business;
using Cloud.Public;
using Cloud.Public.BusinessLogic.system;

namespace Cloud.Public.DataAccess.system
{
    /// <summary>单据编号：日期 yyyyMMdd 加当天的 4 位流水号，每张表（每类单据）一个流水，记在 s_formbill_code</summary>
    public class DASystemFormBill
    {
        /// <summary>取表 tableName 的下一个单据编号</summary>
        public string GetCode(DbBase db, string tableName, string userId)
        {
            string day = DateTime.Today.ToString("yyyyMMdd");
            DbObject row = db.Single(@"
MERGE INTO s_formbill_code AS a
USING (SELECT @tablename AS tablename, @day AS code_date) AS b ON a.tablename = b.tablename
WHEN MATCHED THEN UPDATE SET seq = CASE WHEN a.code_date = b.code_date THEN a.seq + 1 ELSE 1 END, code_date = b.code_date
WHEN NOT MATCHED THEN INSERT (tablename, code_date, seq) VALUES (b.tablename, b.code_date, 1);
SELECT seq FROM s_formbill_code WHERE tablename = @tablename;", new { tablename = tableName, day = day });
            return day + row.GetInt32("seq").ToString("0000");
        }

        /// <summary>取某类单据（id 为 id）的下一个单据编号</summary>
        public string GetID(DbBase db, EnumFormType formType, string userId, string id)
        {
            return GetCode(db, formType == EnumFormType.Quota ? "u_quota" : formType.ToString(), userId);
        }
    }
}

namespace Cloud.Public.BusinessLogic.system
{
    /// <summary>单据类型</summary>
    public enum EnumFormType
    {
        /// <summary>配货单</summary>
        Quota
    }
}

namespace Cloud.Public.Domain
{
    /// <summary>the files import this namespace but call none of its types</summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Cloud.Public.BusinessLogic.domain
{
    /// <summary>单据汇总刷新</summary>
    public class BLRefreshSummary
    {
        /// <summary>重算配货单的合计：总数量、吊牌金额、结算金额</summary>
        public void RefreshQuota(DbBase db, string id)
        {
            db.Execute(@"UPDATE u_quota SET
znums=(SELECT ISNULL(SUM(b.nums),0) FROM u_quotasub b WHERE b.code=@id),
xpsums=(SELECT ISNULL(SUM(b.nums*b.x_price),0) FROM u_quotasub b WHERE b.code=@id),
spsums=(SELECT ISNULL(SUM(b.nums*b.s_price),0) FROM u_quotasub b WHERE b.code=@id)
WHERE id=@id", new { id });
        }
    }
}

namespace Cloud.Public.BusinessLogic.archives
{
    /// <summary>款式档案</summary>
    public class BLArchivesStyle
    {
        /// <summary>按款式档案补配货单缺少的吊牌价</summary>
        public void GetStyleQuotadp(DbBase db, string id, EnumStyleDpkGetWay way)
        {
            db.Execute(@"
UPDATE a SET a.x_price=c.x_price FROM u_quotasub a INNER JOIN u_quotastyle b ON a.style_code=b.id INNER JOIN b_style c ON b.style_id=c.id
WHERE a.code=@id AND ISNULL(a.x_price,0)=0;
UPDATE a SET a.x_price=c.x_price FROM u_quotastyle a INNER JOIN b_style c ON a.style_id=c.id
WHERE a.code=@id AND ISNULL(a.x_price,0)=0;", new { id });
        }
    }
}

namespace Cloud.Domain.BusinessLogic
{
    /// <summary>单据检查结果：tag 为 0 时通过</summary>
    public class FormCheckResult
    {
        public int tag;
    }
}

namespace Cloud.Domain.BusinessLogic.business
{
    /// <summary>吊牌价取法</summary>
    public enum EnumStyleDpkGetWay
    {
        /// <summary>系统发布价</summary>
        SystemPublish
    }

    /// <summary>款式调价</summary>
    public class BLStylePriceRefreshPublic
    {
        public BLStylePriceRefreshPublic(CloudParamEntity p)
        {
        }

        /// <summary>按款式档案当前的吊牌价刷新配货单价格（结算价 = 吊牌价 × 折扣）</summary>
        public void RefreshPricePublic(DbBase db, string id, EnumStyleDpkGetWay way)
        {
            db.Execute(@"
UPDATE a SET a.x_price=c.x_price,a.s_price=c.x_price*ISNULL(a.discount,1)
FROM u_quotasub a INNER JOIN u_quotastyle b ON a.style_code=b.id INNER JOIN b_style c ON b.style_id=c.id
WHERE a.code=@id;
UPDATE a SET a.x_price=c.x_price,a.s_price=c.x_price*ISNULL(a.discount,1)
FROM u_quotastyle a INNER JOIN b_style c ON a.style_id=c.id
WHERE a.code=@id;", new { id });
        }
    }

    /// <summary>单据登账检查</summary>
    public class BLFormCheckCommon
    {
        public BLFormCheckCommon(CloudParamEntity p)
        {
        }

        /// <summary>日期不晚于仓库的锁账日期时抛出异常</summary>
        public void CheckLockzmDate(DbBase db, string depotId, DateTime date)
        {
            DbObject depot = db.QueryItem("SELECT lock_date FROM b_depot WHERE id=@id AND lock_date>=@date", new { id = depotId, date });
            if (!depot.IsEmpty())
            {
                throw new Exception("单据日期已锁账，不允许登账！");
            }
        }

        /// <summary>配货单登账检查：单据存在、未登账且有数量时 tag 为 0</summary>
        public FormCheckResult GetQuota(DbBase db, string id)
        {
            DbObject quota = db.QueryItem(@"
SELECT a.id FROM u_quota a WHERE a.id=@id AND ISNULL(a.sure,0)=0
AND EXISTS(SELECT 1 FROM u_quotasub b WHERE b.code=a.id AND b.nums>0)", new { id });
            return new FormCheckResult { tag = quota.IsEmpty() ? 1 : 0 };
        }
    }
}

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>配货单审核、登账</summary>
    public class DSQuota
    {
        private readonly CloudParamEntity p;

        public DSQuota(CloudParamEntity p)
        {
            this.p = p;
        }

        /// <summary>审核</summary>
        public void ChkSure(DbBase db, string id, DateTime date, string remark)
        {
            db.Execute("UPDATE u_quota SET states=1,chk_sure=1,chk_date=@date,chk_name=@name WHERE id=@id AND ISNULL(sure,0)=0",
                new { id, date, name = p.UserName });
        }

        /// <summary>
        /// 登账：配出仓的可配库存减少；虚拟分货生成的配货单在 P1005013（草稿配货单占用区域可分）开启时同时扣减区域可分
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            db.Execute(@"
UPDATE a SET a.p_num=ISNULL(a.p_num,0)-b.nums
FROM b_stock a INNER JOIN
(
    SELECT bb.setdepot_id,aa.clothing_id,SUM(aa.nums) AS nums FROM u_quotasub aa INNER JOIN u_quota bb ON aa.code=bb.id
    WHERE bb.id=@id GROUP BY bb.setdepot_id,aa.clothing_id
) b ON (a.depot_id=b.setdepot_id AND a.clothing_id=b.clothing_id);
UPDATE u_quota SET states=2,sure=1,sure_date=@date,sure_name=@name WHERE id=@id", new { id, date, name = p.UserName });
            if (p.SystemParams.GetBoolean("P1005013"))
            {
                db.Execute(@"
UPDATE a SET a.kf_num=ISNULL(a.kf_num,0)-b.nums
FROM c_hr_b_stock a INNER JOIN
(
    SELECT bb.vregion_id,aa.clothing_id,SUM(aa.nums) AS nums FROM u_quotasub aa INNER JOIN u_quota bb ON aa.code=bb.id
    WHERE bb.id=@id AND bb.vfh_id>0 GROUP BY bb.vregion_id,aa.clothing_id
) b ON (a.depot_id=b.vregion_id AND a.clothing_id=b.clothing_id);", new { id });
            }
        }
    }
}
