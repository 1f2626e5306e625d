/*
 * Writes an inventory transfer as a transfer request instead of posting it. Each transferable
 * detail of each model line becomes one request line into the model's warehouse. The new request's
 * DocEntry is returned, and a failed add throws ValidationException with the DI API's error text.
 */
using System;
using System.Linq;
using CylaLia.Base.Session;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core;

namespace CylaLia.ProcessForce.API
{
    /// The movement path: the transfer's movements are not posted at once but written as an inventory transfer
    /// request (OWTQ/WTQ1), one line per detail, for the warehouse to carry out.
    public class InventoryTransferBLLInventoryMovements : InventoryTransferBLLValidator
    {
        public InventoryTransferBLLInventoryMovements(WMSConnection company, string suCode, ApiConfiguration configuration) : base(company, suCode, configuration) { }

        /// The DocEntry of the request written.
        public int CreateDocument(CylaLia.Core.InventoryTransfer model)
        {
            var request = (StockTransfer)company.Company.GetBusinessObject(BoObjectTypes.oInventoryTransferRequest);
            // An unset DocumentDate (DateTime default) falls back to today.
            request.DocDate = model.DocumentDate == default(DateTime) ? DateTime.Today : model.DocumentDate;
            request.Comments = model.Remarks;
            request.ToWarehouse = model.Warehouse;
            foreach (var line in model.Lines)
                foreach (var detail in line.Details.Where(d => !d.IsNotTransfable()))
                {
                    // A detail's own warehouse wins over its line's, and the header's source
                    // warehouse is the first detail's.
                    var fromWhs = detail.Warehouse ?? line.Warehouse;
                    if (string.IsNullOrEmpty(request.FromWarehouse))
                        request.FromWarehouse = fromWhs;
                    request.Lines.ItemCode = detail.ItemCode ?? line.ItemCode;
                    // A detail with no quantity is written as 0.
                    request.Lines.Quantity = detail.Quantity ?? 0;
                    request.Lines.FromWarehouseCode = fromWhs;
                    request.Lines.WarehouseCode = model.Warehouse;
                    // Lines.Add moves to a new line, so the next detail does not overwrite this
                    // one.
                    request.Lines.Add();
                }
            if (request.Add() != 0)
                throw new ValidationException(company.Company.GetLastErrorDescription());
            return int.Parse(company.Company.GetNewObjectKey());
        }
    }
}
