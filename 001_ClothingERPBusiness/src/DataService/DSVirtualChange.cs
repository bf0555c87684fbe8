/*
 * Posts and unposts a region adjustment document inside the caller's transaction. Both run one SQL
 * batch that moves available stock (kf_num in c_hr_b_stock) between the header's setdepot_id and
 * each detail line's regiondpt_id, with the sign choosing the direction.
 */
using System;
using Cloud.Public;

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>
    /// 区域调整单登账、反登账
    /// </summary>
    public class DSVirtualChange
    {
        private readonly CloudParamEntity p;

        public DSVirtualChange(CloudParamEntity p)
        {
            this.p = p;
        }

        /// <summary>
        /// 登账（在调用方的事务内）：调整数从调出区域（单据的 setdepot_id）的可分库存移到各明细的调入区域
        /// </summary>
        public void Sure(DbBase db, string id, DateTime date, string remark)
        {
            Move(db, id, 1);
        }

        /// <summary>
        /// 反登账（在调用方的事务内）：把登账移动的可分库存移回调出区域
        /// </summary>
        public void Unsure(DbBase db, string id, DateTime date, string remark)
        {
            Move(db, id, -1);
        }

        /// <summary>
        /// sign is 1 to post and -1 to unpost. Example: the details give clothing X 5 to R1 and 3
        /// to R2, and the setdepot is S. #tmp_move then holds R1 +5, R2 +3 and S -8, and MERGE adds
        /// each sum to kf_num, inserting any missing rows. With sign -1 the rows are R1 -5, R2 -3
        /// and S +8.
        /// </summary>
        private static void Move(DbBase db, string id, int sign)
        {
            db.Execute(@"
IF OBJECT_ID('tempdb..#tmp_move')<>0 DROP TABLE #tmp_move;
SELECT b.regiondpt_id AS depot_id,b.clothing_id,SUM(b.nums)*@sign AS nums
INTO #tmp_move
FROM c_hr_first_fhsub b
WHERE b.code=@code
GROUP BY b.regiondpt_id,b.clothing_id
UNION ALL
SELECT a.setdepot_id,b.clothing_id,-SUM(b.nums)*@sign
FROM c_hr_first_fh a INNER JOIN c_hr_first_fhsub b ON b.code=a.id
WHERE a.id=@code
GROUP BY a.setdepot_id,b.clothing_id;

MERGE INTO c_hr_b_stock AS t
USING
(
    SELECT depot_id,clothing_id,SUM(nums) AS nums FROM #tmp_move GROUP BY depot_id,clothing_id
) AS s ON (t.depot_id=s.depot_id AND t.clothing_id=s.clothing_id)
WHEN MATCHED THEN UPDATE SET t.kf_num=ISNULL(t.kf_num,0)+s.nums
WHEN NOT MATCHED THEN INSERT(depot_id,clothing_id,kf_num) VALUES(s.depot_id,s.clothing_id,s.nums);
", new { code = id, sign });
        }
    }
}
