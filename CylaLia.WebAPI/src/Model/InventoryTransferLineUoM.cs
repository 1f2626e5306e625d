/*
 * A transfer line's unit of measure, with an optional required quantity.
 */
namespace CylaLia.WebAPI.Model
{
    public class InventoryTransferLineUoM
    {
        public string UomCode { get; set; }
        public int UomEntry { get; set; }
        public double? RequiredQuantity { get; set; }
    }
}
