/*
 * Works out how much of an item is available in the source bin or warehouse for an inventory
 * transfer, stores that figure on the workflow item, and rejects the request when stock is short.
 * It reads the warehouse, batch, item, batch type and unit factor from the item header. It hides
 * storage-unit options when no open unit record holds the batch. It then picks a bin-level or
 * warehouse-level query depending on whether the warehouse uses bins and how the item is managed.
 * The quantity already claimed is subtracted before the result is written to StockQuantity.
 */
using CylaLia.Core;
using System;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.Base.HttpTools;
using CylaLia.Base;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        private void CheckFromBinStock([FromBody]BusinessItem item, bool fromPickAndPack = false)
        {
            var oCompany = Request.GetWMSConnection();
            string whsCode = (string)item.Header["WhsCode"];
            string binEntry = (string)item.Header["DistNumber"];
            string itemCode = (string)item.Header["ItemCode"];
            string batchType = (string)item.Header["Type"];
            double numPerMsr = (double)item.Header["NumPerMsr"];
            double qtyInBin = 0;


            // Counts open ("O") unit headers that have a positive-quantity line for this
            // DistNumber; single quotes are doubled so the value stays inside the SQL literal.
            var query = $@"
SELECT COUNT(*) FROM ""@CT_WMS_OSTU"" T0 {oCompany.GetWithNoLock()}
INNER JOIN ""@CT_WMS_STU1"" T1 {oCompany.GetWithNoLock()} ON T1.""Code"" = T0.""Code""
WHERE T1.""U_DistNumber"" = '{binEntry?.Replace("'", "''")}' AND T1.""U_Quantity"" > 0 AND T0.""U_Status"" = 'O'
";
            // A zero count turns ShowSUOptions off; a nonzero count leaves whatever value is
            // already there.
            if (oCompany.ExecuteScalar<int>(query) == 0)
                item["ShowSUOptions"] = false;

            if (oCompany.BinEnabled(whsCode))
            {
                int binAbs;
                // The issueItem workflow carries the bin under BinAbsEntry, while every other
                // workflow uses BinAbs.
                if (string.Equals(item.WorkflowID, "issueItem", StringComparison.InvariantCultureIgnoreCase))
                    binAbs = item.Header["BinAbsEntry"];
                else
                    binAbs = item.Header["BinAbs"];

                // With no bin chosen, the method returns before StockQuantity is set and before
                // the stock check runs.
                if (binAbs == 0)
                    return;
                if (oCompany.GetManageType(itemCode).Equals("B", StringComparison.InvariantCultureIgnoreCase) )
                {
                    // Batch-managed items are counted per batch when a DistNumber is given,
                    // otherwise as the whole item in the bin.
                    if(!string.IsNullOrEmpty(binEntry))
                        qtyInBin = oCompany.BatchOnHandQuantityForBin(TransactionWMS.INVENTORY_TRANSFER, binEntry, itemCode, binAbs, numPerMsr,
               -1, true, true, -1, "", true);
                    else
                        qtyInBin = oCompany.ItemOnHandQuantityForBin(binAbs, itemCode, numPerMsr);
                }
                else
                {
                    if (fromPickAndPack && oCompany.GetManageType(itemCode).Equals("N", StringComparison.InvariantCultureIgnoreCase))
                    {
                        qtyInBin = oCompany.ItemOnHandQuantityForBin(binAbs, itemCode, numPerMsr, true);
                        // For pick-and-pack items with manage type "N", the picked quantity
                        // becomes the existing quantity, so the subtraction below takes it off the on-hand
                        // figure.
                        item.Header["ExistItemQuantity"] =item.Header["PickedQuantity"];
                    }
                    else
                        qtyInBin = oCompany.ItemOnHandQuantityForBin(binAbs, itemCode, numPerMsr);
                }
            }
            else
            {
                // Without bins, the batch query is used only for batch-managed items that have a
                // DistNumber.
                if (oCompany.GetManageType(itemCode).Equals("B", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(binEntry))
                    qtyInBin = oCompany.BatchOnHandQuantityForWhs(TransactionWMS.INVENTORY_TRANSFER, binEntry, itemCode, whsCode, numPerMsr);
                else
                    qtyInBin = oCompany.ItemOnHandQuantityForWhs(TransactionWMS.INVENTORY_TRANSFER, itemCode, whsCode, false, numPerMsr);
            }
            // Example: 10 on hand with ExistItemQuantity 4 gives a StockQuantity of 6.
            qtyInBin -= item.Header["ExistItemQuantity"];
            item["StockQuantity"] = qtyInBin;

            if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                item["Quantity"] = item["StockQuantity"];

            // Throws only when nothing remains, a nonzero Quantity is requested, and either the
            // batch type isn't None or negative inventory is blocked; if Quantity was overwritten
            // above, a stock of exactly 0 makes it 0 and skips this.
            if (qtyInBin <= 0 && item.GetValue("Quantity", 0.0) != 0 && (!batchType.EqualsICIC("None") || oCompany.IsBlockNegativeInventoryBy()))
            {
                // The message names the batch when one was given, otherwise the item code.
                if (!string.IsNullOrEmpty(binEntry))
                    throw new Exception(string.Format(Translator.Translate("Not enough stock quantity for batch: {0}"), binEntry));

                throw new Exception(string.Format(Translator.Translate("Not enough stock quantity for item: {0}"), itemCode));
            }
        }
    }
}
