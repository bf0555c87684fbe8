/*
 * Posts a region return document in the caller's transaction with one SQL batch. Detail
 * quantities, summed per region and clothing, come off kf_num in c_hr_b_stock, and their
 * per-clothing totals go back onto kf_num in b_stock under the header's setdepot_id. The header is
 * then stamped sure=1 with the date and the current user's name.
 */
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
        /// 登账（在调用方的事务内）：回收数从各虚拟区域的可分库存中扣除，加回回收仓的可分库存，单据记为已登账
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            // Both stock updates are inner-join UPDATEs, so a pair with no existing stock row
            // changes nothing.
            db.Execute(@"
--虚拟区域可分库存减少
UPDATE a SET a.kf_num=ISNULL(a.kf_num,0)-b.nums
FROM c_hr_b_stock a
INNER JOIN
(
    SELECT aa.regiondpt_id,aa.clothing_id,SUM(aa.nums) AS nums
    FROM c_hr_first_fhsub aa
    WHERE aa.code=@code
    GROUP BY aa.regiondpt_id,aa.clothing_id
) b ON (a.depot_id=b.regiondpt_id AND a.clothing_id=b.clothing_id);

--回收仓可分库存增加
UPDATE a SET a.kf_num=ISNULL(a.kf_num,0)+b.nums
FROM b_stock a
INNER JOIN
(
    SELECT bb.setdepot_id,aa.clothing_id,SUM(aa.nums) AS nums
    FROM c_hr_first_fhsub aa INNER JOIN c_hr_first_fh bb ON aa.code=bb.id
    WHERE aa.code=@code
    GROUP BY bb.setdepot_id,aa.clothing_id
) b ON (a.depot_id=b.setdepot_id AND a.clothing_id=b.clothing_id);

UPDATE c_hr_first_fh SET sure=1,sure_date=@date,sure_name=@name WHERE id=@code;
", new { code = id, date, name = p.UserName });
        }
    }
}
