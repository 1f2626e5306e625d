namespace CylaLia.WMS.API.Queries.Items
{
    /// An item in a warehouse with its management type (B, S or N), the key of the FIFO-bin look-ups.
    public class ItemWhsManage
    {
        public string ItemCode { get; set; }
        public string WhsCode { get; set; }
        public string ManageType { get; set; }
    }
}
