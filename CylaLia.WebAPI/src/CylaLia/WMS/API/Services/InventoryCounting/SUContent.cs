namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// One line of a storage unit's content (@CT_WMS_STU1): an item (IT, with its manage type N/B/S and batch or serial) or a unit inside it (SU).
    public class SUContent
    {
        public string ItemType { get; set; }
        public string ItemCode { get; set; }
        public string ManageType { get; set; }
        public string DistNumber { get; set; }
        public decimal Quantity { get; set; }
    }
}
