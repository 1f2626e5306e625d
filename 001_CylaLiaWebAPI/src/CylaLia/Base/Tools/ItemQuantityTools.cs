using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Tools
{
    /// Stock available for picking, per batch and per serial number.
    public class ItemQuantityTools
    {
        public class ManageBatch
        {
            public static ManageBatch Manager { get; } = new ManageBatch();

            /// First in, first out: the bin of the warehouse holding the item's batch that came in first ("" when none).
            public string GetNextBinForItemWithFIFO(TransactionWMS transactionWMS, WMSConnection conn, string itemCode, string whsCode, BusinessItem parent) =>
                conn.ExecuteScalar<string>("SELECT T2.\"BinCode\" FROM \"OBBQ\" T0 INNER JOIN \"OBTN\" T1 ON T1.\"AbsEntry\" = T0.\"SnBMDAbs\" INNER JOIN \"OBIN\" T2 ON T2.\"AbsEntry\" = T0.\"BinAbs\" "
                    + "WHERE T0.\"ItemCode\" = @p0 AND T0.\"WhsCode\" = @p1 AND T0.\"OnHandQty\" > 0 ORDER BY T1.\"InDate\", T1.\"AbsEntry\", T2.\"BinCode\"", Args(itemCode, whsCode)) ?? "";
        }

        public class ManageSerial
        {
            public static ManageSerial Manager { get; } = new ManageSerial();

            /// The serial number's stock in the bin.
            public double GetRealAvailableQtyForSerialAndBin(WMSConnection conn, string itemCode, string distNumber, int binAbs, bool isRequest = false) =>
                conn.ExecuteScalar<double>("SELECT SUM(T0.\"OnHandQty\") FROM \"OSBQ\" T0 INNER JOIN \"OSRN\" T1 ON T1.\"AbsEntry\" = T0.\"SnBMDAbs\" "
                    + "WHERE T1.\"ItemCode\" = @p0 AND T1.\"DistNumber\" = @p1 AND T0.\"BinAbs\" = @p2", Args(itemCode, distNumber, binAbs));

            /// The serial number's stock in the warehouse.
            public double GetRealAvailableQtyForSerialAndWhs(WMSConnection conn, string itemCode, string distNumber, string whsCode, bool isRequest = false) =>
                conn.ExecuteScalar<double>("SELECT SUM(T0.\"Quantity\") FROM \"OSRQ\" T0 INNER JOIN \"OSRN\" T1 ON T1.\"AbsEntry\" = T0.\"MdAbsEntry\" "
                    + "WHERE T1.\"ItemCode\" = @p0 AND T1.\"DistNumber\" = @p1 AND T0.\"WhsCode\" = @p2", Args(itemCode, distNumber, whsCode));
        }
    }
}
