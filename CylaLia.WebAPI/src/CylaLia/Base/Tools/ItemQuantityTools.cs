using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.WorkflowStepSettings;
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

            /// The first bin (AbsEntry) of the warehouse holding the batch, in bin code order; 0 when none.
            public int GetFirstBinAbsForBatchBasedOnQueueType(TransactionWMS transactionWMS, WMSConnection conn, string itemCode, string distNumber, string whsCode, BusinessItem screen, int wmsLineNum = -1) =>
                conn.ExecuteScalar<int>("SELECT T0.\"BinAbs\" FROM \"OBBQ\" T0 INNER JOIN \"OBTN\" T1 ON T1.\"AbsEntry\" = T0.\"SnBMDAbs\" INNER JOIN \"OBIN\" T2 ON T2.\"AbsEntry\" = T0.\"BinAbs\" "
                    + "WHERE T1.\"ItemCode\" = @p0 AND T1.\"DistNumber\" = @p1 AND T0.\"WhsCode\" = @p2 AND T0.\"OnHandQty\" > 0 ORDER BY T2.\"BinCode\"", Args(itemCode, distNumber, whsCode));

            /// The item's batches in stock in the warehouse (DistNumber, OnHandQty), in the batch queue's order.
            public List<SimpleBusinessItem> PreparelistBatchQueueWhs(TransactionWMS transactionWMS, WMSConnection conn, string itemCode, string whsCode) =>
                conn.ExecuteList("SELECT T1.\"DistNumber\", T0.\"Quantity\" AS \"OnHandQty\" FROM \"OBTQ\" T0 INNER JOIN \"OBTN\" T1 ON T1.\"AbsEntry\" = T0.\"MdAbsEntry\" "
                    + "WHERE T1.\"ItemCode\" = @p0 AND T0.\"WhsCode\" = @p1 AND T0.\"Quantity\" > 0" + BatchTools.Manager.GetOrderByQueryBatchQueue(conn, itemCode, "T1"), Args(itemCode, whsCode), out _);

            /// Each batch row's quantity columns become the batch's real stock in the bin.
            public void PrepareListBatchForBinRealAvailableQty(TransactionWMS transactionWMS, WMSConnection conn, List<SimpleBusinessItem> list, string itemCode, string whsCode, int binAbs,
                BusinessItem doc, int baseDocEntry, string baseDocType, ItemDetailsBatchWorkflowEnum details) =>
                SetQty(list, row => conn.BatchOnHandQuantityForBin(transactionWMS, row.GetValue<string>("DistNumber"), itemCode, binAbs));

            /// Each batch row's quantity columns become the batch's real stock in the warehouse.
            public void PrepareListBatchForWhsRealAvailableQty(TransactionWMS transactionWMS, WMSConnection conn, List<SimpleBusinessItem> list, string itemCode, string whsCode,
                BusinessItem doc = null, int baseDocEntry = -1, string baseDocType = "") =>
                SetQty(list, row => conn.BatchOnHandQuantityForWhs(transactionWMS, row.GetValue<string>("DistNumber"), itemCode, whsCode));

            /// The item's rows get the item's real stock in the warehouse in their quantity columns.
            public void PrepareListForWhsRealAvailableQty(TransactionWMS transactionWMS, WMSConnection conn, List<SimpleBusinessItem> list, string itemCode, string whsCode, BusinessItem bo) =>
                SetQty(list.Where(r => string.Equals(r.GetValue<string>("ItemCode"), itemCode, StringComparison.InvariantCultureIgnoreCase)).ToList(),
                    row => conn.ItemOnHandQuantityForWhs(transactionWMS, itemCode, whsCode));

            /// Each location row's quantity columns become the batch's real stock in the row's bin (in the warehouse for rows without a bin).
            public void PrepareListLocationRealAvailableQty(TransactionWMS transactionWMS, WMSConnection conn, List<SimpleBusinessItem> list, string itemCode, string whsCode, string distNumber,
                BusinessItem doc) =>
                SetQty(list, row => BinOf(row) > 0 ? conn.BatchOnHandQuantityForBin(transactionWMS, row.GetValue("DistNumber", distNumber), itemCode, BinOf(row))
                    : conn.BatchOnHandQuantityForWhs(transactionWMS, row.GetValue("DistNumber", distNumber), itemCode, whsCode));
        }

        private static void SetQty(List<SimpleBusinessItem> list, Func<SimpleBusinessItem, double> qty)
        {
            var columns = ListFieldsNameToChangeQty(list).ToList();
            foreach (var row in list)
            {
                var value = qty(row);
                columns.ForEach(c => row.Header[c] = value);
            }
        }

        /// The bin (AbsEntry) of a location row: its BinAbs, else its AbsEntry.
        private static int BinOf(SimpleBusinessItem row) => row.GetValue("BinAbs", row.GetValue("AbsEntry", 0));

        /// The list's quantity columns (names ending in Qty or Quantity) that carry the stock to show.
        public static IEnumerable<string> ListFieldsNameToChangeQty(List<SimpleBusinessItem> list) =>
            list.SelectMany(r => r.Header.Select(p => p.Name)).Distinct().Where(n => n.EndsWith("Qty", StringComparison.InvariantCultureIgnoreCase) || n.EndsWith("Quantity", StringComparison.InvariantCultureIgnoreCase));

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

            /// Each location row's quantity columns become its serial number's real stock in the row's bin (in the warehouse for rows without a bin).
            public void PrepareListLocationRealAvailableQty(TransactionWMS transactionWMS, WMSConnection conn, List<SimpleBusinessItem> list, string itemCode, string whsCode, BusinessItem doc) =>
                SetQty(list, row => BinOf(row) > 0 ? GetRealAvailableQtyForSerialAndBin(conn, itemCode, row.GetValue("DistNumber", ""), BinOf(row))
                    : GetRealAvailableQtyForSerialAndWhs(conn, itemCode, row.GetValue("DistNumber", ""), whsCode));
        }

        /// Stock of items managed by neither batch nor serial number.
        public class ManageNone
        {
            public static ManageNone Manager { get; } = new ManageNone();

            /// Each location row's quantity columns become the item's real stock in the row's bin (in the warehouse for rows without a bin).
            public void PrepareListLocationRealAvailableQty(TransactionWMS transactionWMS, WMSConnection conn, List<SimpleBusinessItem> list, string itemCode, string whsCode, BusinessItem doc,
                bool allowFIFO) =>
                SetQty(list, row => BinOf(row) > 0 ? conn.ItemOnHandQuantityForBin(BinOf(row), itemCode) : conn.ItemOnHandQuantityForWhs(transactionWMS, itemCode, whsCode));
        }
    }
}
