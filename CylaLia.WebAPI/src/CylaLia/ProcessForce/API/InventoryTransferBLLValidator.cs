/*
 * Each line of a transfer is checked in turn: unless filter is off, details with no positive
 * quantity are dropped. The remaining details are grouped into stock positions (item, warehouse,
 * bin, batch or serial), and each position's requested total is compared with what OnHand reads
 * from the ERP. All shortages of all lines are gathered before a single ItemsAvailabilityException
 * is thrown, so one call reports every short position at once.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.Core;
using CylaLia.WebAPI.Model;
using SAPbobsCOM;

namespace CylaLia.ProcessForce.API
{
    /// Checks that every stock position a transfer takes from holds the quantity asked of it (ERP on-hand of the
    /// warehouse, bin, batch or serial); fills each detail's CurrentQuantity.
    public class InventoryTransferBLLValidator
    {
        protected readonly WMSConnection company;
        protected readonly string suCode;
        protected readonly ApiConfiguration configuration;

        public InventoryTransferBLLValidator(WMSConnection company, string suCode, ApiConfiguration configuration)
        {
            this.company = company;
            this.suCode = suCode;
            this.configuration = configuration;
        }

        /// filter drops the details that move nothing; copyModel checks a copy and leaves the model as it is.
        public void Validate(CylaLia.Core.InventoryTransfer model, bool filter = true, bool copyModel = false)
        {
            // Without copyModel, the filtering below removes details from the caller's own model.
            var transfer = copyModel ? model.Clone() : model;
            var validations = new List<ItemAvailabilityValidation>();
            foreach (var line in transfer.Lines)
            {
                if (filter)
                    line.Details.RemoveAll(d => (d.Quantity ?? 0) <= 0);
                // A detail's own item and warehouse override the line's. A missing bin becomes 0
                // and a missing batch or serial becomes "", the values OnHand reads as "none". For
                // example, two details of one batch in one bin (4 and 6) form one position asking
                // for 10.
                foreach (var position in line.Details.GroupBy(d => new { Item = d.ItemCode ?? line.ItemCode, Whs = d.Warehouse ?? line.Warehouse, Bin = d.BinAbsEntry ?? 0, Dist = d.DistNumber ?? "" }))
                {
                    double required = position.Sum(d => d.Quantity ?? 0);
                    double current = OnHand(position.Key.Item, position.Key.Whs, position.Key.Bin, position.Key.Dist);
                    foreach (var detail in position)
                        detail.CurrentQuantity = current;
                    if (required > current)
                    {
                        // Only the first detail of a short position gets RequiredQuantity and is
                        // named by the error.
                        var detail = position.First();
                        detail.RequiredQuantity = required;
                        validations.Add(new ItemAvailabilityValidation
                        {
                            Message = $"Quantity ({required}) of item {position.Key.Item} exceeds the quantity on hand ({current}) in warehouse {position.Key.Whs}" + (position.Key.Bin > 0 ? $", bin {position.Key.Bin}" : "") + (position.Key.Dist != "" ? $", {position.Key.Dist}" : ""),
                            MessageCode = "ItemsAvailability",
                            Severity = "Error",
                            Detail = detail
                        });
                    }
                }
            }
            // Nothing is thrown when every position has enough, which includes a transfer with no
            // details left.
            if (validations.Count > 0)
                throw new ItemsAvailabilityException(validations);
        }

        /// <summary>
        /// With no batch or serial, it reads the bin's quantity when a bin is given, otherwise the
        /// warehouse's. A serial-managed item sums that serial's OSRQ quantities in the warehouse,
        /// ignoring the bin, with 0 when there are no rows. Any other item is read as a batch of
        /// the bin or the warehouse. The serial check goes through ItemCache, which throws when the
        /// item does not exist.
        /// </summary>
        private double OnHand(string itemCode, string whsCode, int binAbs, string distNumber)
        {
            if (distNumber == "")
                return binAbs > 0 ? company.ItemSAPOnHandQuantityForBin(binAbs, itemCode) : company.ItemSAPOnHandQuantityForWhs(itemCode, whsCode);
            if (ItemCache.Instance.GetItemDetails(company, itemCode, false).Item.ManageSerialNumbers == BoYesNoEnum.tYES)
                return company.ExecuteScalar<double>("SELECT COALESCE(SUM(Q.\"Quantity\"), 0) FROM \"OSRQ\" Q INNER JOIN \"OSRN\" N ON N.\"AbsEntry\" = Q.\"MdAbsEntry\" WHERE N.\"ItemCode\" = @p0 AND N.\"DistNumber\" = @p1 AND Q.\"WhsCode\" = @p2",
                    WMSConnection.Args(itemCode, distNumber, whsCode));
            return binAbs > 0 ? company.BatchSAPOnHandQtyForBin(distNumber, itemCode, binAbs) : company.BatchSAPOnHandQtyforWhs(distNumber, itemCode, whsCode);
        }
    }
}
