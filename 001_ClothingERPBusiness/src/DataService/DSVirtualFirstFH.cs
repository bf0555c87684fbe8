using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>
    /// 一级分货单登账
    /// </summary>
    public class DSVirtualFirstFH
    {
        private readonly CloudParamEntity p;

        public DSVirtualFirstFH(CloudParamEntity p)
        {
            this.p = p;
        }

        /// <summary>
        /// 登账（在调用方的事务内）
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            throw new NotSupportedException("一级分货登账尚未实现");
        }
    }
}
