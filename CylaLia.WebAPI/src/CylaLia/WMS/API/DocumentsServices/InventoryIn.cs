using System.Collections.Generic;
using CylaLia.Connection;
using Newtonsoft.Json;

namespace CylaLia.WMS.API.DocumentsServices
{
    /// The put-away of a receipt pallet: its rows, and once posted the stock transfer (DocEntry) that moved them.
    public class InventoryIn
    {
        public InventoryIn(WMSConnection connection, int receiptPalletDocEntry, List<InventoryInRow> rows)
        {
            Connection = connection;
            ReceiptPalletDocEntry = receiptPalletDocEntry;
            Rows = rows;
        }

        [JsonIgnore]
        public WMSConnection Connection { get; }
        public int DocEntry { get; set; }
        public int ReceiptPalletDocEntry { get; }
        public List<InventoryInRow> Rows { get; }
    }
}
