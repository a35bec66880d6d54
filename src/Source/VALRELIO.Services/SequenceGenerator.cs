/*
 * Hands out per-name counters kept in T_SYS_SEQUENCE through a single upsert statement run by
 * LiteDB.
 */
using System.Data;
using System.Runtime.CompilerServices;
using VALRELIO.Services.GSqlWraper;

namespace VALRELIO.Services
{
    /// <summary>
    /// 序列生成器：每个序列名在表T_SYS_SEQUENCE中占一行，首值为1
    /// </summary>
    public class SequenceGenerator
    {
        public static readonly SequenceGenerator Default = new SequenceGenerator();

        /// <summary>
        /// 取序列的下一个值（在同一数据库上跨调用、跨运行唯一）
        /// </summary>
        public long GetNextSequence(string strSeqName)
        {
            // The first call for a name inserts 1 and RETURNING yields 1; later calls hit the
            // F_NAME conflict and increment, so 1 becomes 2. ON CONFLICT(F_NAME) requires a unique
            // key on F_NAME.
            string strSQL = @"INSERT INTO T_SYS_SEQUENCE(F_NAME,F_VALUE) VALUES(:F_NAME,1)";
            strSQL = strSQL + " ON CONFLICT(F_NAME) DO UPDATE SET F_VALUE=F_VALUE+1 RETURNING F_VALUE;";
            StrongBox<long> nextValue = LiteDB.ExecuteAndGetInstance<StrongBox<long>>(strSQL, (dr, box) => box.Value = dr.GetInt64(0), p =>
            {
                p.AddWithValue("F_NAME", DbType.String, strSeqName);
            });
            return nextValue.Value;
        }
    }
}
