/*
 * Maps one pallet content row from InventoryInService's query. The source fields are read-only,
 * while Quantity and the targets are set afterwards from the put-away model.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.DocumentsServices
{
    /// A put-away: one content line of a receipt pallet moved from the pallet's place to its target.
    public class InventoryInRow
    {
        public InventoryInRow(SimpleBusinessItem row)
        {
            ReceiptPalletDocEntry = row.GetValue("ReceiptPalletDocEntry", 0);
            SUCode = row.GetValue("SUCode", "");
            LineId = row.GetValue("LineId", 0);
            ItemCode = row.GetValue("ItemCode", "");
            DistNumber = row.GetValue("DistNumber", "");
            // ManageType defaults to "N" and Quantity to 0 when the column is missing.
            ManageType = row.GetValue("ManageType", "N");
            Quantity = row.GetValue("Quantity", 0d);
            FromWhsCode = row.GetValue("FromWhsCode", "");
            FromBinAbs = row.GetValue("FromBinAbs", 0);
        }

        public int ReceiptPalletDocEntry { get; }
        public string SUCode { get; }
        public int LineId { get; }
        public string ItemCode { get; }
        public string DistNumber { get; }
        public string ManageType { get; }
        public double Quantity { get; set; }
        public string FromWhsCode { get; }
        public int FromBinAbs { get; }
        /// <summary>
        /// The constructor leaves these unset. InventoryInService fills them in, falling back to
        /// the source warehouse and the item's default bin.
        /// </summary>
        public string ToWhsCode { get; set; }
        public int ToBinAbs { get; set; }
    }
}
