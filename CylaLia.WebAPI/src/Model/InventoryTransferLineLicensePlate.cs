/*
 * Holds, as plain settable properties with no logic, one on-stock license plate row that a
 * transfer line draws its quantity from.
 */
namespace CylaLia.WebAPI.Model
{
    /// A license plate (on stock) a transfer detail takes its quantity from.
    public class InventoryTransferLineLicensePlate
    {
        /// <summary>
        /// This id is nullable, so a row can exist without an on-stock plate, while LineId is an
        /// int that defaults to 0.
        /// </summary>
        public int? OnStockLicensePlateId { get; set; }
        public int LineId { get; set; }
        public string ItemCode { get; set; }
        public string ItemDescription { get; set; }
        public int? ProductionOrderId { get; set; }
        public int? ProductionOrderLineId { get; set; }
        public double Quantity { get; set; }
        public string LicensePlateId { get; set; }
        public string FullLicensePlateName { get; set; }
        public double SystemQuantity { get; set; }
        /// <summary>
        /// Null, unlike 0, leaves the required quantity unset; Quantity and SystemQuantity have no
        /// such unset state.
        /// </summary>
        public double? RequiredQuantity { get; set; }
        public int? FromUoMAbsEntry { get; set; }
        public double? FromUoMQuantity { get; set; }
        public string FromUoM { get; set; }
        public string FromUoMCode { get; set; }
        public string FromLicensePlateId { get; set; }
        public int StockSqlId { get; set; }
        public string StockCode { get; set; }
        public string DistNumber { get; set; }
        public string BinOperationType { get; set; }
    }
}
