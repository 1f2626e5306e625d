/*
 * Lists serial numbers with stock, one row per warehouse or per bin. Rows with no positive OSBQ
 * bin quantity fall back to the warehouse quantity with bin 0.
 */
namespace CylaLia.Connection.Queries
{
    /// Serial numbers in stock: one row a serial in a warehouse's bin (BinAbs 0 without bins).
    public class SerialNumberQuery : RowQuery<SerialNumberQuery>
    {
        public SerialNumberQuery(WMSConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// BinAbsEntry and BinAbs carry the same value, for ByBin and for readers of BinAbs.
        /// W.Quantity &gt; 0 drops serials no longer in stock.
        /// </summary>
        protected override string Sql =>
            "SELECT S.\"AbsEntry\", S.\"ItemCode\", S.\"DistNumber\", S.\"ExpDate\", W.\"WhsCode\", COALESCE(SB.\"BinAbs\", 0) AS \"BinAbsEntry\", " +
            "COALESCE(SB.\"BinAbs\", 0) AS \"BinAbs\", BIN.\"BinCode\", COALESCE(SB.\"OnHandQty\", W.\"Quantity\") AS \"Quantity\" " +
            "FROM \"OSRN\" S INNER JOIN \"OSRQ\" W ON W.\"MdAbsEntry\" = S.\"AbsEntry\" " +
            "LEFT JOIN \"OSBQ\" SB ON SB.\"SnBMDAbs\" = S.\"AbsEntry\" AND SB.\"WhsCode\" = W.\"WhsCode\" AND SB.\"OnHandQty\" > 0 " +
            "LEFT JOIN \"OBIN\" BIN ON BIN.\"AbsEntry\" = SB.\"BinAbs\" WHERE W.\"Quantity\" > 0";

        protected override string Order => "Q.\"DistNumber\"";
    }
}
