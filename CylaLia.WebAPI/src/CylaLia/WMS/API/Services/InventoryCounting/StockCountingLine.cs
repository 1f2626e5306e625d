namespace CylaLia.WMS.API.Services.InventoryCounting
{
    /// A storage unit's line of a WMS stock counting: where it is, the unit it is inside, whether its content is counted when saving.
    public class StockCountingLine
    {
        public string SUCode { get; set; }
        public string MasterSUCode { get; set; }
        public string Whs { get; set; }
        public string BinAbs { get; set; }
        public bool AutoFillSUContent { get; set; }
    }
}
