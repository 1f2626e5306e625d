namespace CylaLia.WMS.API.Barcoder
{
    /// Which decoder a user (empty: every user) scans with in a transaction and form (empty: all) (@CT_WMS_BDC1).
    public class BarcodeDecoderAssignment
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string DecoderCode { get; set; }
        public string UserCode { get; set; }
        public string Transaction { get; set; }
        public string FormId { get; set; }
    }
}
