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

namespace Cloud.Public.DataAccess
{
    internal static class BaseErp
    {
        internal static Exception NotYet(string what)
        {
            return new NotSupportedException(what + "尚未实现");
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
        /// <summary>重算配货单的合计（总数量）</summary>
        public void RefreshQuota(DbBase db, string id)
        {
            db.Execute("UPDATE u_quota SET znums=(SELECT ISNULL(SUM(b.nums),0) FROM u_quotasub b WHERE b.code=@id) WHERE id=@id", new { id });
        }
    }
}

namespace Cloud.Public.BusinessLogic.archives
{
    /// <summary>款式档案</summary>
    public class BLArchivesStyle
    {
        /// <summary>按款式补配货单的吊牌价</summary>
        public void GetStyleQuotadp(DbBase db, string id, EnumStyleDpkGetWay way)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotYet("补吊牌");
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

        /// <summary>按发布价刷新配货单价格</summary>
        public void RefreshPricePublic(DbBase db, string id, EnumStyleDpkGetWay way)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotYet("调价");
        }
    }

    /// <summary>单据登账检查</summary>
    public class BLFormCheckCommon
    {
        public BLFormCheckCommon(CloudParamEntity p)
        {
        }

        /// <summary>日期在仓库的锁账日期之前时抛出异常</summary>
        public void CheckLockzmDate(DbBase db, string depotId, DateTime date)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotYet("锁账检查");
        }

        /// <summary>配货单登账检查</summary>
        public FormCheckResult GetQuota(DbBase db, string id)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotYet("配货单检查");
        }
    }
}

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>配货单审核、登账</summary>
    public class DSQuota
    {
        public DSQuota(CloudParamEntity p)
        {
        }

        public void ChkSure(DbBase db, string id, DateTime date, string remark)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotYet("配货单审核");
        }

        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotYet("配货单登账");
        }
    }
}
