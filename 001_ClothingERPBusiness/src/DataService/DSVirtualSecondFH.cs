/*
 * Posts a second-level allocation document in the caller's transaction. Unless system parameter
 * P1005013 is on, detail quantities summed per clothing come off kf_num in c_hr_b_stock for the
 * header's regiondpt_id.
 */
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
        /// 登账（在调用方的事务内）：分出的数量从虚拟区域的可分库存中扣除。
        /// 系统参数 P1005013（草稿配货单占用区域可分）开启时不在此扣除：生成的配货单登账时才扣除
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            if (p.SystemParams.GetBoolean("P1005013"))
            {
                return;
            }
            // This is an inner-join UPDATE, so a clothing with no stock row for that region is not
            // deducted.
            db.Execute(@"
UPDATE a SET a.kf_num=ISNULL(a.kf_num,0)-b.nums
FROM c_hr_b_stock a
INNER JOIN
(
    SELECT bb.regiondpt_id,aa.clothing_id,SUM(aa.nums) AS nums
    FROM c_hr_second_fhsub aa INNER JOIN c_hr_second_fh bb ON aa.code=bb.id
    WHERE aa.code=@code
    GROUP BY bb.regiondpt_id,aa.clothing_id
) b ON (a.depot_id=b.regiondpt_id AND a.clothing_id=b.clothing_id);
", new { code = id });
        }
    }
}
