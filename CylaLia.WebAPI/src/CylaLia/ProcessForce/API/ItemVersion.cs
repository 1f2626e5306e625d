using SAPbobsCOM;

namespace CylaLia.ProcessForce.API
{
    /// The item master values a transfer needs, and the item's barcode metadata.
    public class ItemVersion
    {
        public ItemMaster Item { get; set; } = new ItemMaster();
        public ItemMetadata MetadataBusinessItem { get; set; } = new ItemMetadata();

        public class ItemMaster
        {
            public string ItemCode { get; set; }
            public int NumInSale { get; set; }
            public BoYesNoEnum ManageSerialNumbers { get; set; }
            public BoYesNoEnum ManageBatchNumbers { get; set; }
        }

        /// The item's barcode (OITM.CodeBars) as its metadata code.
        public class ItemMetadata
        {
            public string Code { get; set; }
        }
    }
}
