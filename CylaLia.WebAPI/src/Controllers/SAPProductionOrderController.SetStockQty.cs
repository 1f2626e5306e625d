/*
 * Computes how much of an item is still available at a bin or warehouse, optionally for one batch,
 * by taking the on-hand quantity from the warehouse extensions and subtracting what the request's
 * material document already allocates. The result is written into the allocation item's
 * StockQuantity and that item is returned.
 */
using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using System;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {
        /// <summary>
        /// Expects at least two business items: index 0 is the material document and index 1 is the
        /// allocation whose header holds BinAbs, ItemCode, DistNumber and WhsCode.
        /// </summary>
        [HttpPut]
        [Route("api/SAPProductionOrder/setstockqty")]
        public IHttpActionResult SetStockQty([FromBody]BusinessItemPlaceholder value)
        {
            BusinessItem bnalloc = value.BusinessItems[1];
            BusinessItem material = value.BusinessItems[0];
            // Built from the material item and passed only to the batch and warehouse queries
            // below.
            TransactionWMS docSAP = BusinessItemTools.GetTransactionWMS(material);

            int binabs = bnalloc.Header["BinAbs"];
            string itemcode = bnalloc.Header["ItemCode"];
            string distNumber = bnalloc.Header["DistNumber"];
            string whs = bnalloc.Header["WhsCode"];
            // Holds the quantity the document has already allocated, which is subtracted from
            // on-hand stock so earlier lines are not counted twice.
            double totalstocks = 0;

            // A BinAbs of 0 selects the warehouse-level branch; any other value queries that bin.
            if (binabs != 0)
            {
                if (!string.IsNullOrEmpty(distNumber))
                {
                    // Takes the first line of Childs[0] whose ItemCode matches case-insensitively
                    // and collects the LineIds of its sub-lines for this batch.
                    var batchesLineIds = material.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals( itemcode, StringComparison.InvariantCultureIgnoreCase)).SubLines.Where(p => p.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).Select(p => p.GetValue<int>("LineId"));
                    var lines = material.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemcode, StringComparison.InvariantCultureIgnoreCase)).BinAllocations.Where<SubBusinessItemContainer>(bn => ((bn["BinAbsEntry"] == binabs)) && batchesLineIds.Contains(bn.GetValue<int>("LineId")));
                    // Only bin allocations in this bin whose LineId belongs to one of those batch
                    // lines are counted; for example, on-hand 10 with allocations of 3 and 2 gives
                    // a StockQuantity of 5.
                    totalstocks = lines.Sum(pr => (double)pr.Properties["Quantity"]);
                    bnalloc.Header["StockQuantity"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchOnHandQuantityForBin(Connection, docSAP, distNumber, itemcode, binabs, 1, -1, true, true, -1, "", true) - totalstocks;
                }
                else
                {
                    // Without a batch, every sub-line of the matching item contributes its LineId.
                    var lineIds = material.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemcode, StringComparison.InvariantCultureIgnoreCase)).SubLines.Select(p => p.GetValue<int>("LineId"));
                    var lines = material.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemcode, StringComparison.InvariantCultureIgnoreCase)).BinAllocations.Where<SubBusinessItemContainer>(bn => ((bn["BinAbsEntry"] == binabs)) && lineIds.Contains(bn.GetValue<int>("LineId")));
                    totalstocks = lines.Sum(pr => (double)pr.Properties["Quantity"]);
                    bnalloc.Header["StockQuantity"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.ItemOnHandQuantityForBin(Connection, binabs, itemcode, 1, false) - totalstocks;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(distNumber))
                {
                    // At warehouse level, sub-line quantities for the batch are summed directly
                    // instead of bin allocations.
                    var lines = material.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemcode, StringComparison.InvariantCultureIgnoreCase)).SubLines.Where(prp => prp.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));
                    totalstocks = lines.Sum(pr => (double)pr.Properties["Quantity"]);
                    bnalloc.Header["StockQuantity"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchOnHandQuantityForWhs(Connection,docSAP,distNumber, itemcode,whs,1,-1,"") - totalstocks;
                }
                else
                {
                    // With no bin and no batch, all sub-lines of the item count.
                    var lines = material.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemcode, StringComparison.InvariantCultureIgnoreCase)).SubLines;
                    totalstocks = lines.Sum(pr => (double)pr.Properties["Quantity"]);
                    bnalloc.Header["StockQuantity"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.ItemOnHandQuantityForWhs(Connection,docSAP,itemcode,whs,false,1,false) - totalstocks;
                }
            }
           // Returns the allocation item with StockQuantity updated in its header.
           return Ok(bnalloc);
        }
    }
}
