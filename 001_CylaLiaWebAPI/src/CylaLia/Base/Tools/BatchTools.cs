using CylaLia.Connection;

namespace CylaLia.Base.Tools
{
    /// The order batches are offered in.
    public class BatchTools
    {
        public static BatchTools Manager { get; } = new BatchTools();

        /// First in, first out: the ORDER BY of batch rows (alias of the batch table OBTN) by admission date.
        public string GetOrderByQueryBatchQueue(WMSConnection conn, string itemCode, string alias = "T0") =>
            " ORDER BY " + alias + ".\"InDate\", " + alias + ".\"AbsEntry\"";
    }
}
