/*
 * Posts a first-level allocation document inside the caller's transaction with one SQL batch.
 * Detail quantities, summed per region and clothing, are added to kf_num in c_hr_b_stock, and the
 * same quantities, summed per clothing, come off kf_num in b_stock for the header's setdepot_id.
 */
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
        /// 登账（在调用方的事务内）：分货数加入各虚拟区域的可分库存，并从分货仓的可分库存中扣除
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            // The addition is a MERGE that inserts missing region rows, but the deduction is an
            // inner-join UPDATE, so a pair with no b_stock row stays unchanged.
            db.Execute(@"
--虚拟区域可分库存增加
MERGE INTO c_hr_b_stock AS t
USING
(
    SELECT a.regiondpt_id AS depot_id,a.clothing_id,SUM(a.nums) AS nums
    FROM c_hr_first_fhsub a
    WHERE a.code=@code
    GROUP BY a.regiondpt_id,a.clothing_id
) AS s ON (t.depot_id=s.depot_id AND t.clothing_id=s.clothing_id)
WHEN MATCHED THEN UPDATE SET t.kf_num=ISNULL(t.kf_num,0)+s.nums
WHEN NOT MATCHED THEN INSERT(depot_id,clothing_id,kf_num) VALUES(s.depot_id,s.clothing_id,s.nums);

--分货仓可分库存减少
UPDATE a SET a.kf_num=ISNULL(a.kf_num,0)-b.nums
FROM b_stock a
INNER JOIN
(
    SELECT bb.setdepot_id,aa.clothing_id,SUM(aa.nums) AS nums
    FROM c_hr_first_fhsub aa INNER JOIN c_hr_first_fh bb ON aa.code=bb.id
    WHERE aa.code=@code
    GROUP BY bb.setdepot_id,aa.clothing_id
) b ON (a.depot_id=b.setdepot_id AND a.clothing_id=b.clothing_id);
", new { code = id });
        }
    }
}
