/*
 * Lets a receipt pallet query string filter or sort by DocEntry, SUCode, WhsCode or CardCode, each
 * mapped to a storage unit column.
 */
using System.Collections.Generic;

namespace CylaLia.WMS.API.Filters
{
    public class ReceiptPalletQuery : SubQuery
    {
        protected override Dictionary<string, string> Fields => new Dictionary<string, string> { ["DocEntry"] = FilterConsts.ReceiptPallet.Fields.DocEntry, ["SUCode"] = FilterConsts.ReceiptPallet.Fields.SUCode, ["WhsCode"] = FilterConsts.ReceiptPallet.Fields.WhsCode, ["CardCode"] = FilterConsts.ReceiptPallet.Fields.CardCode };
    }
}
