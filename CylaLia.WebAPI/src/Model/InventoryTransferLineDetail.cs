/*
 * Carries one stock position of a transfer line: where it sits, its batch or serial number, its
 * quantities and units, and the detail lists below it. It holds data only.
 */
using System.Collections.Generic;

namespace CylaLia.WebAPI.Model
{
    /// A stock position of a transfer line as the movement view shows it.
    public class InventoryTransferLineDetail
    {
        public int LineId { get; set; }
        public string ItemCode { get; set; }
        public string Warehouse { get; set; }
        public int StockSqlId { get; set; }
        public string StockCode { get; set; }
        public string BinOperationType { get; set; }
        public string DistNumber { get; set; }
        /// <summary>
        /// The nullable quantities can be left unset, unlike LineId and StockSqlId, which read 0
        /// when no value is given.
        /// </summary>
        public double? CurrentQuantity { get; set; }
        public string CurrentQuantityUoM { get; set; }
        public double? CurrentQuantityUoMQuantity { get; set; }
        public double? BaseCurrentQuantity { get; set; }
        public double? RequiredQuantity { get; set; }
        public string Uom { get; set; }
        /// <summary>
        /// Uoms and the other initialized lists start empty, so items can be added without a null
        /// check.
        /// </summary>
        public List<InventoryTransferLineUoM> Uoms { get; set; } = new List<InventoryTransferLineUoM>();
        public List<LineSerialBatchDetail> SerialBatchDetails { get; set; } = new List<LineSerialBatchDetail>();
        public string FromSUCode { get; set; }
        public string FromLicensePlateId { get; set; }
        public string MfrSerialNumbers { get; set; }
        public string ItemSerials { get; set; }
        public string ItemSerialsFromTo { get; set; }
        public int? ProductionOrderId { get; set; }
        public int? ProductionOrderLineId { get; set; }
        public List<MetadataContainer> MetaDataContainers { get; set; } = new List<MetadataContainer>();
        public List<InventoryTransferLineLicensePlate> LicensePlates { get; set; } = new List<InventoryTransferLineLicensePlate>();
        /// <summary>
        /// FromLicensePlates has no initializer and starts null, unlike LicensePlates.
        /// </summary>
        public List<InventoryTransferLineLicensePlate> FromLicensePlates { get; set; }
    }
}
