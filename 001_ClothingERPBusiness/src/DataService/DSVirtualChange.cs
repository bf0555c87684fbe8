using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>
    /// 区域调整单登账
    /// </summary>
    public class DSVirtualChange
    {
        private readonly CloudParamEntity p;

        public DSVirtualChange(CloudParamEntity p)
        {
            this.p = p;
        }

        /// <summary>
        /// 登账（在调用方的事务内）
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            throw new NotSupportedException("区域调整登账尚未实现");
        }

        /// <summary>
        /// 反登账（在调用方的事务内）
        /// </summary>
        public void Unsure(DbBase db, string id, DateTime date, string remark)
        {
            throw new NotSupportedException("区域调整反登账尚未实现");
        }
    }
}
