/*
 * Holds one source stock position of a transfer line and where its quantity goes: the bin, batch
 * or serial it comes from, quantities in plain and converted units of measure, source and target
 * storage units and license plates, containers, and per-number serial or batch quantities.
 * IsNotTransfable reads only Quantity and BinActionEnabled to tell whether the detail moves
 * anything.
 */
using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    /// One stock position a transfer line takes its quantity from (warehouse, bin, batch/serial, SU) and what goes where.
    public class LineDetail
    {
        public string ItemCode { get; set; }
        public string Warehouse { get; set; }
        public string WarehouseName { get; set; }
        public int? BinAbsEntry { get; set; }
        public string BinCode { get; set; }
        /// The bin operation of the detail ("-" none, "bd" the document's).
        public string BinActionEnabled { get; set; }
        public string DistNumber { get; set; }
        /// <summary>
        /// A null Quantity counts as 0 in IsNotTransfable, so such a detail moves nothing; 0 or -2
        /// likewise move nothing, while 0.5 with a bin operation other than "-" does move.
        /// </summary>
        public double? Quantity { get; set; }
        public double? RequiredQuantity { get; set; }
        public double? CurrentQuantity { get; set; }
        public string CurrentQuantityUoM { get; set; }
        public double? CurrentQuantityUoMQuantity { get; set; }
        public string Uom { get; set; }
        public string FromUoM { get; set; }
        public string FromUoMCode { get; set; }
        public int? FromUoMAbsEntry { get; set; }
        public double? FromUoMQuantity { get; set; }
        public string SUCode { get; set; }
        public string FromSUCode { get; set; }
        public string LicensePlateId { get; set; }
        public string FromLicensePlateId { get; set; }
        /// <summary>
        /// Unlike SUPallets, MetaDataContainers and SerialBatchDetails, these two lists and
        /// Containers start as null, so readers must check them before iterating.
        /// </summary>
        public List<InventoryTransferLineLicensePlate> FromLicensePlates { get; set; }
        public List<InventoryTransferLineLicensePlate> LicensePlates { get; set; }
        public List<MetadataContainerPallet> SUPallets { get; set; } = new List<MetadataContainerPallet>();
        public List<MetadataContainer> MetaDataContainers { get; set; } = new List<MetadataContainer>();
        public List<SubBusinessItemContainer> Containers { get; set; }
        public ManagedBy ManagedBy { get; set; }
        public string ItemSerials { get; set; }
        public string ItemSerialsFromTo { get; set; }
        public string MfrSerialNumbers { get; set; }
        public List<LineSerialBatchDetail> SerialBatchDetails { get; set; } = new List<LineSerialBatchDetail>();
        public double? UnitPrice { get; set; }
        public int? ProductionOrderId { get; set; }
        public int? ProductionOrderLineId { get; set; }

        /// A detail moves nothing when its quantity is not positive or its bin operation is "-" (none).
        public bool IsNotTransfable() => (Quantity ?? 0) <= 0 || BinActionEnabled == "-";
    }
}
