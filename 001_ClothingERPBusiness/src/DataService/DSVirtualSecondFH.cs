using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>
    /// 二级分货单登账
    /// </summary>
    public class DSVirtualSecondFH
    {
        private readonly CloudParamEntity p;

        public DSVirtualSecondFH(CloudParamEntity p)
        {
            this.p = p;
        }

        /// <summary>
        /// 登账（在调用方的事务内）
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            throw new NotSupportedException("二级分货登账尚未实现");
        }
    }
}
