using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>
    /// 区域回收单登账
    /// </summary>
    public class DSVirtualReturn
    {
        private readonly CloudParamEntity p;

        public DSVirtualReturn(CloudParamEntity p)
        {
            this.p = p;
        }

        /// <summary>
        /// 登账（在调用方的事务内）
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            throw new NotSupportedException("区域回收登账尚未实现");
        }
    }
}
