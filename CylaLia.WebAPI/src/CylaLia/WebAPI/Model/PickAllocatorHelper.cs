using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    /// Starts the packing (source side) and the receiving (destination side) of a stock transfer in the WMS: the transfer's
    /// allocation items (one per batch of a line, one per line without batches) are checked by the caller, then the transfer's
    /// WMS status (OWTR.U_WMS_Status) becomes 1 (packing) or 2 (receiving).
    public static class PickAllocatorHelper
    {
        public static Task<bool> InitInventoryTransferAsync(Action<List<SubBusinessItemContainer>> check, ObjectIdentifier identifier) =>
            Task.FromResult(Init(identifier, false, check, 1));

        public static bool InitInventoryTransferReceiving(TransferObjects objects, Action<List<SubBusinessItemContainer>> check, ObjectIdentifier identifier) =>
            Init(identifier, true, check, 2);

        /// The allocation items that can be packed: those with a quantity.
        public static List<SubBusinessItemContainer> GetWMSPackingTransferAllocations(List<SubBusinessItemContainer> items) =>
            items.Where(i => i.GetValue<double>("Quantity", 0) > 0).ToList();

        /// Gives the document its lines when it has none yet and each line its WMSLineNum (its LineNum) where it has none.
        public static void SetWmsLineNum(TransferObjects objects, BusinessItem.BusinessItem document)
        {
            if (document.Lines.Count == 0)
                document.Lines.AddRange(Core.BusinessItemBase.Getter.Lines.ByDocEntry(ConnectionResolver.GetCompanyService(), document.DocEntry, objects));
            foreach (var line in document.Lines.Where(l => !l.Exists("WMSLineNum")))
                line.SetValue("WMSLineNum", line.GetValue<int>("LineNum"));
        }

        /// The items to receive: each allocation item at its line's destination warehouse and bin.
        public static List<SubBusinessItemContainer> GenerateReceivingItemsForTransfer(List<SubBusinessItemContainer> items, BusinessItem.BusinessItem document, BinLocationAccesser binLocation) =>
            items.Select(item =>
            {
                var line = document.Lines.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == item.GetValue<int>("WMSLineNum"));
                var receiving = new SubBusinessItemContainer { Properties = new BusinessProperties(item.Properties) };
                receiving.SetValue("WhsCode", line?.GetValue<string>("WhsCode") ?? document.GetValue<string>("ToWhsCode"));
                binLocation.Set(receiving, line == null ? 0 : binLocation.Get(line));
                return receiving;
            }).ToList();

        private static bool Init(ObjectIdentifier identifier, bool destination, Action<List<SubBusinessItemContainer>> check, int status)
        {
            var connection = ConnectionResolver.Connection;
            check(AllocationItems(connection, identifier, destination));
            return connection.ExecuteScalar<int>("WITH u AS (UPDATE \"OWTR\" SET \"U_WMS_Status\" = @p0 WHERE \"DocEntry\" = @p1 RETURNING 1) SELECT COUNT(*) FROM u",
                WMSConnection.Args(status, int.Parse(identifier.DocEntry))) > 0;
        }

        private static List<SubBusinessItemContainer> AllocationItems(WMSConnection connection, ObjectIdentifier identifier, bool destination)
        {
            var lineIds = (identifier.LineIds ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            var rows = connection.ExecuteList("SELECT l.\"LineNum\" AS \"WMSLineNum\", l.\"ItemCode\", " + (destination ? "l.\"WhsCode\"" : "l.\"FromWhsCod\"") + " AS \"WhsCode\", "
                + "b.\"BatchNum\" AS \"BatchNumber\", COALESCE(b.\"Quantity\", l.\"Quantity\") AS \"Quantity\" FROM \"WTR1\" l "
                + "LEFT JOIN \"IBT1\" b ON b.\"BaseType\" = 67 AND b.\"DocEntry\" = l.\"DocEntry\" AND b.\"LineNum\" = l.\"LineNum\" "
                + "WHERE l.\"DocEntry\" = @p0 ORDER BY l.\"LineNum\"", WMSConnection.Args(int.Parse(identifier.DocEntry)), out int count);
            return rows.Where(r => lineIds.Count == 0 || lineIds.Contains(r.GetValue<int>("WMSLineNum")))
                .Select(r => new SubBusinessItemContainer { Properties = new BusinessProperties(r.Header) }).ToList();
        }
    }
}
