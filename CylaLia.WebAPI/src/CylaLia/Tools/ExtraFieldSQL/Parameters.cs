/*
 * Each field pairs a placeholder token (Key) with a label (Value). The fields are static readonly,
 * so the pairs are fixed for the process. Every Key starts with "@" and no two Keys are equal.
 */
using System.Collections.Generic;

namespace CylaLia.Tools.ExtraFieldSQL
{
    /// The placeholders a configured SQL may use (Key, filled with the transaction's value before it runs) and their descriptions.
    public static class Parameters
    {
        /// <summary>
        /// Item, business partner and warehouse codes are text values of the transaction.
        /// </summary>
        public static readonly KeyValuePair<string, string> ItemCode = new KeyValuePair<string, string>("@ItemCode", "Item Code");
        public static readonly KeyValuePair<string, string> CardCode = new KeyValuePair<string, string>("@CardCode", "Business Partner Code");
        public static readonly KeyValuePair<string, string> WhsCode = new KeyValuePair<string, string>("@WhsCode", "Warehouse Code");
        /// <summary>
        /// The entry names the base document; together with the line number it names one line of
        /// that document.
        /// </summary>
        public static readonly KeyValuePair<string, string> BaseDocEntry = new KeyValuePair<string, string>("@BaseDocEntry", "Base Document Entry");
        public static readonly KeyValuePair<string, string> BaseDocLineNum = new KeyValuePair<string, string>("@BaseDocLineNum", "Base Document Line Number");
        /// <summary>
        /// A transaction's Guid lets a query tie its rows to one run of the transaction.
        /// </summary>
        public static readonly KeyValuePair<string, string> Guid = new KeyValuePair<string, string>("@Guid", "Transaction Guid");
        public static readonly KeyValuePair<string, string> TransactionWMS = new KeyValuePair<string, string>("@TransactionWMS", "WMS Transaction");
        /// <summary>
        /// The user appears three ways: a numeric id, the ERP user name and the WMS user name.
        /// </summary>
        public static readonly KeyValuePair<string, string> UserId = new KeyValuePair<string, string>("@UserId", "User Id");
        public static readonly KeyValuePair<string, string> UserNameSAP = new KeyValuePair<string, string>("@UserNameSAP", "SAP User Name");
        public static readonly KeyValuePair<string, string> UserNameWMS = new KeyValuePair<string, string>("@UserNameWMS", "WMS User Name");
        public static readonly KeyValuePair<string, string> DeviceId = new KeyValuePair<string, string>("@DeviceId", "Device Id");
        public static readonly KeyValuePair<string, string> DocumentSeries = new KeyValuePair<string, string>("@DocumentSeries", "Document Series");
        /// <summary>
        /// Pick order and pick receipt are the manufacturing add-on's documents. Each has an entry
        /// here and a line number further down.
        /// </summary>
        public static readonly KeyValuePair<string, string> PFPickOrderDocEntry = new KeyValuePair<string, string>("@PFPickOrderDocEntry", "PF Pick Order Entry");
        public static readonly KeyValuePair<string, string> PFPickReceiptDocEntry = new KeyValuePair<string, string>("@PFPickReceiptDocEntry", "PF Pick Receipt Entry");
        public static readonly KeyValuePair<string, string> MorDocEntry = new KeyValuePair<string, string>("@MorDocEntry", "Manufacturing Order Entry");
        public static readonly KeyValuePair<string, string> MorLineNum = new KeyValuePair<string, string>("@MorLineNum", "Manufacturing Order Line Number");
        public static readonly KeyValuePair<string, string> PFPickOrderLineNum = new KeyValuePair<string, string>("@PFPickOrderLineNum", "PF Pick Order Line Number");
        public static readonly KeyValuePair<string, string> PFPickReceiptLineNum = new KeyValuePair<string, string>("@PFPickReceiptLineNum", "PF Pick Receipt Line Number");
        public static readonly KeyValuePair<string, string> Quantity = new KeyValuePair<string, string>("@Quantity", "Quantity");
        public static readonly KeyValuePair<string, string> SapObjType = new KeyValuePair<string, string>("@SapObjType", "SAP Object Type");
    }
}
