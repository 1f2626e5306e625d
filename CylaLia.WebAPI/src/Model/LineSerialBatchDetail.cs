namespace CylaLia.WebAPI.Model
{
    /// One serial or batch number of a transfer detail and its quantity.
    public class LineSerialBatchDetail
    {
        public string DistNumber { get; set; }
        public double Quantity { get; set; }
    }
}
