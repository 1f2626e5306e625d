namespace CylaLia.Connection.Queries
{
    /// Batches in stock: one row a batch in a warehouse's bin (BinAbsEntry 0 without bins), Quantity its quantity there.
    public class BatchQuery : RowQuery<BatchQuery>
    {
        public BatchQuery(WMSConnection connection) : base(connection)
        {
        }

        protected override string Sql =>
            "SELECT B.\"AbsEntry\", B.\"ItemCode\", B.\"DistNumber\", B.\"ExpDate\", W.\"WhsCode\", COALESCE(BB.\"BinAbs\", 0) AS \"BinAbsEntry\", " +
            "COALESCE(BB.\"BinAbs\", 0) AS \"BinAbs\", BIN.\"BinCode\", COALESCE(BB.\"OnHandQty\", W.\"Quantity\") AS \"Quantity\", " +
            "COALESCE(BB.\"OnHandQty\", W.\"Quantity\") AS \"OnHandQty\" FROM \"OBTN\" B INNER JOIN \"OBTQ\" W ON W.\"MdAbsEntry\" = B.\"AbsEntry\" " +
            "LEFT JOIN \"OBBQ\" BB ON BB.\"SnBMDAbs\" = B.\"AbsEntry\" AND BB.\"WhsCode\" = W.\"WhsCode\" AND BB.\"OnHandQty\" > 0 " +
            "LEFT JOIN \"OBIN\" BIN ON BIN.\"AbsEntry\" = BB.\"BinAbs\" WHERE W.\"Quantity\" > 0";

        protected override string Order => "Q.\"DistNumber\", Q.\"BinAbsEntry\"";

        /// The batch of that number (the storage unit line it was taken for is not a column of the stock).
        public BatchQuery DistNumber(string distNumber, int? subLineId) => ByDistNumber(distNumber);
    }
}
