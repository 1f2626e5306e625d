/*
 * Handles a PUT that reports, for one item on one bin location, the available stock and the
 * quantity already entered, and returns the updated item as JSON. The body carries a parent
 * business item and the item being edited. Batch lines deduct quantities already allocated in the
 * item's first child from the batch's on-hand amount. Lines of type "None" add the selected
 * quantities from license plates on the bin and compute an open quantity. Both paths then take the
 * entered quantity from the parent's matching line.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools.Documents;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        [HttpPut]
        [Route("api/PickAndPack/SetStockQtyForBin")]
        public System.Net.Http.HttpResponseMessage SetStockQtyOnBinLocation([FromBody]BusinessItemPlaceholder items)
        {
            System.Net.Http.HttpResponseMessage response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            // The body must hold at least two business items: index 0 is the parent, index 1 the
            // item; fewer throws.
            BusinessItem parent = items.BusinessItems[0];
            BusinessItem item = items.BusinessItems[1];

            int binAbs = item.Header["BinAbsEntry"];
            string itemCode = item.Header["ItemCode"];
            string distNumber = item.Header["DistNumber"];
            string type = item.Header["Type"];
            int pickAbsEntry = item.GetValue<int>("PickAbsEntry");
            int pickListLineNum = item.GetValue<int>("PickLineNum");

            // Any other type, or a batch line with no batch number, leaves StockQuantity unchanged
            // and only gets the quantity lookup below.
            if(type.Equals("BN") && !string.IsNullOrEmpty(distNumber))
            {
                double allocatedBatchQty = 0;
                if (item.Childs[0] != null)
                    allocatedBatchQty = item.Childs[0].Properties.Where(prp => (prp.Properties.Exists(r => r.Name.EqualsICIC("BinAbs")) && prp["BinAbs"] == binAbs || prp.Properties.Exists(r => r.Name.EqualsICIC("BinAbsEntry")) && prp["BinAbsEntry"] == binAbs) && prp["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).Sum(prp => (double)prp.Properties["Quantity"] - (prp.Properties.Exists((k => k.Name.EqualsICIC("DbQty"))) ? (double)prp.Properties["DbQty"] : 0));
                item.Header["StockQuantity"] = 
                    WarehouseExtensions.BatchOnHandQuantityForBin(Connection, TransactionWMS.INCOMING_PAYMENT, distNumber, itemCode, binAbs) - allocatedBatchQty;
            }
            else if (type.Equals("None"))
            {
                double orderedQuantity = PickAndPackUnassignedManager.GetOrderedForLine(parent, pickAbsEntry, pickListLineNum);
                double relQty = PickAndPackUnassignedManager.GetRelQuantityForLine(parent, pickAbsEntry, pickListLineNum);
                double relQtyBin = 0;
                // The bin-specific released quantity is only looked up for a positive bin entry;
                // otherwise it stays 0.
                if (binAbs > 0)
                    relQtyBin = PickAndPackUnassignedManager.GetRelQuantityForLineAndBin(parent, pickAbsEntry, pickListLineNum, binAbs);
                double pickedQty = PickAndPackUnassignedManager.GetPickedQuantityForLine(parent, pickAbsEntry, pickListLineNum);
                double numPerMsr = item.GetValue<double>("NumPerMsr");               
                
                item.Header["StockQuantity"] = 
                    WarehouseExtensions.ItemOnHandQuantityForBin(Connection, binAbs, itemCode, numPerMsr);
                    // Adds the SelectedQty of every property with ManageType "N" across all
                    // license plates on this bin.
                    double fullSelectedQty = parent.LicensePlates.Where(whs => whs["BinAbs"] == binAbs)
                                        .SelectMany(w => w.Childs).SelectMany(e => e.Properties)
                                        .Where(w => w.GetValue<string>("ManageType").EqualsICIC("N"))
                                        .Sum(it => it.GetValue<double>("SelectedQty"));
                item.Header["StockQuantity"] += fullSelectedQty;

                // The released quantity for this bin is added back. Ordered 10, picked 3, released
                // 4, of which 1 is on this bin, gives 10 - (3 + 4 - 1) = 4.
                double openQty = orderedQuantity - (pickedQty + relQty - relQtyBin);


                item["OpenQuantity"] = openQty;
            }
            // Matches on item code, bin, pick list entry and pick list line together.
            SubBusinessItemContainer subline = parent.Childs[0].Properties
            .FirstOrDefault(line => line.Properties["ItemCode"] == itemCode && 
                                                    line["PKL2BinAbs"] == binAbs && 
                                                    line.Properties["PickAbsEntry"] == pickAbsEntry && 
                                                    line.Properties["PickLineNum"] == pickListLineNum);
            // Quantity and PreviousQuantity always get the same value, which is 0 when no parent
            // line matches.
            if (subline != null)
            {
                item["Quantity"] = subline["Quantity"];
                item["PreviousQuantity"] = subline["Quantity"];
            }
            else
            {
                item["Quantity"] = 0d;
                item["PreviousQuantity"] = 0d;
            }
            // Responds with status 200 and the modified item serialized as JSON.
            response.Content = new System.Net.Http.ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
