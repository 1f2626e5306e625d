using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WMS.API.BaseInfo;
using CylaLia.WMS.API.Filters;
using CylaLia.WMS.API.Transactions;

namespace CylaLia.WMS.API.DocumentsServices
{
    /// Put-aways of receipt pallets: their item lines (@CT_WMS_STU1) matched with a PutAwayModel, and the transactions that post them.
    public class InventoryInService : IInventoryInService
    {
        private readonly WMSConnection connection;

        public InventoryInService(WMSConnection connection)
        {
            this.connection = connection;
        }

        /// The pallet lines the model puts away (all when it names none), each with its target: the model line's, else the model's,
        /// else the item's default bin in the pallet's warehouse.
        public List<InventoryInRow> GetMatchingInventoryInPutaway(Filter filter, Sorter sorter, PutAwayModel model)
        {
            model = model ?? new PutAwayModel();
            var args = new Dictionary<string, object>();
            var rows = connection.ExecuteList("SELECT T0.\"DocEntry\" AS \"ReceiptPalletDocEntry\", T0.\"U_Code\" AS \"SUCode\", T1.\"LineId\", T1.\"U_ItemCode\" AS \"ItemCode\", "
                + "T1.\"U_DistNumber\" AS \"DistNumber\", T1.\"U_ManageType\" AS \"ManageType\", T1.\"U_Quantity\" AS \"Quantity\", T0.\"U_WhsCode\" AS \"FromWhsCode\", "
                + "T0.\"U_BinAbs\" AS \"FromBinAbs\" FROM \"@CT_WMS_OSTU\" T0 JOIN \"@CT_WMS_STU1\" T1 ON T1.\"Code\" = T0.\"Code\" AND T1.\"U_ItemType\" = 'IT' WHERE "
                + ReceiptPallet.Condition + filter.ToSql(args) + (sorter ?? new Sorter()).ToSql("T1.\"LineId\""), args, out int count);
            var putaways = new List<InventoryInRow>();
            foreach (var row in filter.Paged(rows).Select(r => new InventoryInRow(r)))
            {
                var line = model.Lines?.FirstOrDefault(l => l.LineId == row.LineId);
                if (model.Lines?.Count > 0 && line == null) continue;
                row.ToWhsCode = new[] { line?.ToWhsCode, model.ToWhsCode, row.FromWhsCode }.First(w => !string.IsNullOrEmpty(w));
                row.ToBinAbs = line?.ToBinAbs > 0 ? line.ToBinAbs : model.ToBinAbs > 0 ? model.ToBinAbs : connection.GetDfltBinForItem(row.ToWhsCode, row.ItemCode);
                if (line?.Quantity > 0) row.Quantity = line.Quantity;
                putaways.Add(row);
            }
            return putaways;
        }

        /// The transaction that would post the put-aways; with doTest it is posted and rolled back, Succeeded telling whether it went through.
        public TransactionWMS GetMatchingInventoryInPutawayTransactions(Filter filter, PutAwayModel model, bool doTest)
        {
            var document = new InventoryIn(connection, 0, GetMatchingInventoryInPutaway(filter, null, model));
            var transaction = new TransactionWMS();
            document.Rows.ForEach(r => transaction.Create(document, r, DocumentType.InventoryIn));
            if (doTest) transaction.PostTransaction(true);
            return transaction;
        }

        public InventoryIn CreateMatchingInventoryInPutaway(int receiptPalletDocEntry, PutAwayModel model) =>
            new InventoryIn(connection, receiptPalletDocEntry, GetMatchingInventoryInPutaway(
                new Filter().Add(FilterConsts.InventoryInPutaway.Fields.ReceiptPalletDocEntry, receiptPalletDocEntry), null, model));

        public void Dispose()
        {
        }
    }
}
