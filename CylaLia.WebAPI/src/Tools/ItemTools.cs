using System;
using System.Globalization;
using System.Linq;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    /// Items of a document found from scanned data.
    public class ItemTools
    {
        public const string ItemListGroup = "WMSItemList";

        private readonly WMSConnection connection;

        public ItemTools(WMSConnection connection)
        {
            this.connection = connection;
        }

        /// Adds to the goods receipt PO's item list (WMSItemList) the item of the GS1 barcode in its header's U_GS1: the item whose
        /// bar code is the GTIN (AI 01/02), the quantity (AI 30/37, else 1), the batch (AI 10) or serial (AI 21) and the expiry date (AI 17).
        /// An unknown item or a barcode without a GTIN is reported in the item's errors.
        public BusinessItem AddItemsToGRPO(BusinessItem item)
        {
            string scan = Convert.ToString(item.Main["U_GS1"]);
            var decoder = new BarcodeDecoder(DecoderType.CylaLia, "", "", null);
            decoder.Parse(scan);
            string gtin = decoder.IsGS1 ? decoder.GetValue(SupportedApplicationIdentifier.GTIN14) ?? decoder.GetValue((SupportedApplicationIdentifier)2) : null;
            if (string.IsNullOrEmpty(gtin))
            {
                item.AddMessage(BusinessItem.ErrorsGroup, "No item (GTIN) in the GS1 barcode " + scan);
                return item;
            }
            // The GTIN also without its leading zeros, unless it is only zeros.
            string shortGtin = gtin.TrimStart('0');
            var found = connection.ExecuteMultiFieldQuery(
                "SELECT T0.\"ItemCode\", T0.\"ItemName\" FROM \"OITM\" T0 WHERE T0.\"CodeBars\" = @p0 OR T0.\"CodeBars\" = @p1 " +
                "OR T0.\"ItemCode\" IN (SELECT B.\"ItemCode\" FROM \"OBCD\" B WHERE B.\"BcdCode\" = @p0 OR B.\"BcdCode\" = @p1) ORDER BY T0.\"ItemCode\"",
                WMSConnection.Args(gtin, shortGtin.Length > 0 ? shortGtin : gtin));
            string itemCode = found?.GetValue<string>("ItemCode");
            if (string.IsNullOrEmpty(itemCode))
            {
                item.AddMessage(BusinessItem.ErrorsGroup, "No item has the bar code " + gtin);
                return item;
            }
            var list = item.Childs.FirstOrDefault(c => string.Equals(c.Id, ItemListGroup, StringComparison.InvariantCultureIgnoreCase));
            if (list == null) item.Childs.Add(list = new SubBusinessItem { Id = ItemListGroup });
            var line = new SubBusinessItemContainer();
            line["WMSLineNum"] = list.Properties.Select(l => l.GetValue<int>("WMSLineNum")).DefaultIfEmpty(-1).Max() + 1;
            line["ItemCode"] = itemCode;
            line["ItemName"] = found.GetValue<string>("ItemName");
            double quantity = decoder.GetQuantity();
            line["Qty"] = quantity > 0 ? quantity : 1.0;
            line["DistNumber"] = decoder.GetValue(SupportedApplicationIdentifier.BatchNumber) ?? decoder.GetSerial() ?? "";
            // A day of 00 is the month's last day.
            string expiry = decoder.GetValue(SupportedApplicationIdentifier.ExpirationDate);
            if (expiry != null && expiry.Length == 6 && DateTime.TryParseExact(expiry.Substring(0, 4) + "01", "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month))
                line["ExpDate"] = expiry.EndsWith("00") ? month.AddMonths(1).AddDays(-1) : month.AddDays(int.Parse(expiry.Substring(4), CultureInfo.InvariantCulture) - 1);
            list.Properties.Add(line);
            return item;
        }
    }
}
