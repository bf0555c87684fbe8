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
    /// <summary>单据编号</summary>
    public class DASystemFormBill
    {
        /// <summary>取表 tableName 的下一个单据编号</summary>
        public string GetCode(DbBase db, string tableName, string userId)
        {
            throw BaseErp.NotConnected("单据编号");
        }

        /// <summary>取某类单据（id 为 id）的下一个单据编号</summary>
        public string GetID(DbBase db, EnumFormType formType, string userId, string id)
        {
            throw BaseErp.NotConnected("单据编号");
        }
    }
}

namespace Cloud.Public.DataAccess
{
    internal static class BaseErp
    {
        internal static Exception NotConnected(string what)
        {
            return new NotSupportedException(what + "：数据库尚未接入");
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
        /// <summary>重算配货单的合计</summary>
        public void RefreshQuota(DbBase db, string id)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotConnected("配货单刷新");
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
            throw Cloud.Public.DataAccess.BaseErp.NotConnected("补吊牌");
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
            throw Cloud.Public.DataAccess.BaseErp.NotConnected("调价");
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
            throw Cloud.Public.DataAccess.BaseErp.NotConnected("锁账检查");
        }

        /// <summary>配货单登账检查</summary>
        public FormCheckResult GetQuota(DbBase db, string id)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotConnected("配货单检查");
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
            throw Cloud.Public.DataAccess.BaseErp.NotConnected("配货单审核");
        }

        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            throw Cloud.Public.DataAccess.BaseErp.NotConnected("配货单登账");
        }
    }
}
