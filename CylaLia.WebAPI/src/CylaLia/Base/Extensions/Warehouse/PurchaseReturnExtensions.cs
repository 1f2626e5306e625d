using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.CustomConfig;
using CylaLia.Tools.CustomConfig;
using CylaLia.Connection;

namespace CylaLia.Base.Extensions.Warehouse
{
    /// What the return to supplier (purchase return) steps read from the company.
    public static class PurchaseReturnExtensions
    {
        /// The company's settings the purchase return follows.
        public static ICustomConfigReaderDB GetPurchaseReturnSetup(WMSConnection conn) => CustomConfigurationManager.GetReader(conn);

        /// Whether the item is managed by batches or serial numbers (and, with a warehouse, kept in it).
        public static bool IsSerialBatchItem(WMSConnection conn, string itemCode, string whsCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" I WHERE I.\"ItemCode\" = @p0 AND (I.\"ManBtchNum\" = 'Y' OR I.\"ManSerNum\" = 'Y') " +
                "AND (@p1 = '' OR EXISTS (SELECT 1 FROM \"OITW\" W WHERE W.\"ItemCode\" = I.\"ItemCode\" AND W.\"WhsCode\" = @p1))", WMSConnection.Args(itemCode ?? "", whsCode ?? "")) > 0;

        /// The branch's default bank code, with its name and country; "" for no branch.
        public static string GetBPLDefaultBank(this string bplId, WMSConnection conn, ref string bankName, ref string bankCountry)
        {
            if (!int.TryParse(bplId, out int branch) || branch <= 0) return "";
            var bank = conn.ExecuteMultiFieldQuery("SELECT B.\"DflBnkCode\", B.\"Country\", D.\"BankName\" FROM \"OBPL\" B LEFT JOIN \"ODSC\" D ON D.\"BankCode\" = B.\"DflBnkCode\" " +
                "AND D.\"CountryCod\" = B.\"Country\" WHERE B.\"BPLId\" = @p0", WMSConnection.Args(branch));
            bankName = bank.GetValue<string>("BankName") ?? "";
            bankCountry = bank.GetValue<string>("Country") ?? "";
            return bank.GetValue<string>("DflBnkCode") ?? "";
        }

        /// The items on the vendor's open purchase order lines (of the warehouse, when given).
        public static List<string> GetPurchaseOrderItems(this string cardCode, WMSConnection conn, string whsCode = null) =>
            conn.ExecuteList("SELECT DISTINCT L.\"ItemCode\" FROM \"POR1\" L INNER JOIN \"OPOR\" H ON H.\"DocEntry\" = L.\"DocEntry\" WHERE H.\"CardCode\" = @p0 " +
                "AND L.\"LineStatus\" = 'O' AND (@p1 = '' OR L.\"WhsCode\" = @p1) ORDER BY L.\"ItemCode\"", WMSConnection.Args(cardCode ?? "", whsCode ?? ""), out int _)
                .Select(r => r.GetValue<string>("ItemCode")).ToList();

        /// The item's number: its place among the items by code (1 the first); 0 for no item.
        public static int ToInt32(this string itemCode, WMSConnection conn) =>
            string.IsNullOrEmpty(itemCode) ? 0 : conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"OITM\" WHERE \"ItemCode\" <= @p0", WMSConnection.Args(itemCode));

        /// Whether the warehouse uses bin locations; null for an unknown warehouse.
        public static bool? GetActiveLocations(this string whsCode, WMSConnection conn)
        {
            var row = conn.ExecuteMultiFieldQuery("SELECT \"BinActivat\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(whsCode ?? ""));
            return row.Header.Count == 0 ? (bool?)null : row.GetValue<string>("BinActivat") == "Y";
        }
    }
}
