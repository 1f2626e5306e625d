/*
 * Serves an HTTP endpoint that lists the bin locations holding one item in one warehouse, with the
 * quantity still available in each. The first business item in the request is the document,
 * swapped for its cached copy, and the last is the line whose item code, distribution number,
 * warehouse and bin type drive the query. A custom query chosen by bin type is run page by page.
 * Each page's rows go to a batch, serial or none manager to compute real available quantities,
 * then are reduced by quantities the document already allocates to those bins. Results may be
 * converted to the sales unit and are returned as JSON with a pagination header.
 */
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WMS.API.BOCache;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools.Extensions;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using static CylaLia.Base.Tools.ItemQuantityTools;

namespace CylaLia
{
    public partial class WarehousesController : BaseController
    {
        [HttpGet, HttpPut]
        [Route("api/warehouses/GetBinLocationListForWhsItem", Name = "BinLocationListForWhsItem")]
        public HttpResponseMessage GetBinLocationListForWhsItem(BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            var result = new HttpResponseMessage();
            var conn = Connection;
            List<SimpleBusinessItem> items;
            // The document is the first element. The line is the last element and is not taken
            // from the cache, so with a single element mainItem is the uncached original of
            // businessItem.
            var businessItem = objects.BusinessItems[0];
            var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            businessItem = boCacheService.GetCachedBO(businessItem); ;
            var mainItem = objects.BusinessItems.LastOrDefault();
            string itemCode = mainItem["ItemCode"];
            string distNumber = mainItem["DistNumber"];
            string warehouseCode = mainItem["WhsCode"];
            string binType = mainItem["Type"];
            // NumPerMsr defaults to 1.0 when the line does not supply it, so the unit conversions
            // further down have no effect.
            double numPerMsr = mainItem != null ? mainItem.GetValue<double>("NumPerMsr", 1.0) : 1.0;
            bool isCatchWeight = conn.IsCatchWeightItem(itemCode);

            string query = "";

            var type = (TransactionWMS)businessItem["TransactionWMS"];
            QueryTypeEnum customQuery;
            bool usePickForceInstalled = conn.IsPFInstalled;

            // True only when the configuration flag is set, the item is not catch-weight and the
            // line's UoM differs from the item's inventory UoM; otherwise quantities stay in
            // inventory units.
            bool salesUoMFromBaseDocument = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument") && !isCatchWeight ? !((string)mainItem["UoM"]).EqualsICIC(conn.GetInventoryUoM(itemCode)) : false;
            // Requires both header fields to exist before they are read, with MngMethod equal to
            // "R" and IssuePriBy equal to 1.
            var issuePriorityOnRelease = mainItem.Header.Exists(z => z.Name.EqualsICIC("MngMethod")) && mainItem.Header.Exists(z => z.Name.EqualsICIC("IssuePriBy")) && mainItem["MngMethod"].Equals("R") && mainItem["IssuePriBy"].Equals(1);
            bool allowFIFO = true;
            // allowFIFO can only become false for items whose bin type is "None"; batch and serial
            // items always keep it true.
            if (binType.EqualsICIC("None"))
                allowFIFO = conn.IsBlockNegativeInventoryBy();
            // Batch and serial items each get a query variant when conn.IsPFInstalled is true; any
            // other bin type uses the none query.
            if (binType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                customQuery = usePickForceInstalled ? QueryTypeEnum.GetBatchRestQuery : QueryTypeEnum.GetBatchQuery;
            else if (binType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                customQuery = usePickForceInstalled ? QueryTypeEnum.GetSerialRestQuery : QueryTypeEnum.GetSerialQuery;
            else customQuery = QueryTypeEnum.GetNoneQuery;

            // Set before GetQuery because mainItem is passed into the query builder.
            mainItem["IncludePickAlloc"] = !conn.DisplayBatchAllocatedFromPFPickOrderQuery(type);

            if (isCatchWeight)
                mainItem["DistNumber"] = distNumber;

            query = CustomQueryManager.Manager.GetQuery(conn, Request, type, customQuery, businessItem, mainItem, null, mainItem.UserFields, false);

            // Applied only when allowFIFO is false, which requires bin type "None".
            if (!allowFIFO)
                query = ModifyQueryToNonBlockNegativeInventory(query);
            int totalRows = 0, totalPages = 0;
            // Pages are fetched until one yields at least one bin after filtering, or no further
            // page remains; the page sent in the pagination header is the last one fetched.
            do
            {
                // The row offset is page * pageSize, so page 2 with pageSize 10 skips 20 rows.
                items = conn.ExecuteList(query, ref totalRows, ref totalPages, page * pageSize, pageSize);

                // Depends only on values that do not change between passes, so it gives the same
                // result on every page. It is true only when issuePriorityOnRelease holds and
                // either BinEnabled or FromBinEnabled exists in the header and is set.
                var binEnabled = issuePriorityOnRelease && ((mainItem.Header.Exists(k => k.Name.EqualsICIC("BinEnabled")) && mainItem["BinEnabled"])
                    || (mainItem.Header.Exists(k => k.Name.EqualsICIC("FromBinEnabled")) && mainItem["FromBinEnabled"]));
                var allowEmptyBin = binEnabled && conn.IsAllowPickListWithEmptyBinLocation();

                // When empty bins are allowed, serial items use the none manager with allowFIFO
                // forced to true. For receipts nothing is prepared in this branch.
                if (binType.Equals("SN") && allowEmptyBin)
                {
                    if (type != TransactionWMS.Receipt)
                        ManageNone.Manager.PrepareListLocationRealAvailableQty(type, conn, items, itemCode, warehouseCode, businessItem, true);
                }
                else
                {
                    if (binType.Equals("BN"))
                        ManageBatch.Manager.PrepareListLocationRealAvailableQty(type, conn, items, itemCode, warehouseCode, distNumber, businessItem);
                    else if (binType.Equals("SN"))
                        ManageSerial.Manager.PrepareListLocationRealAvailableQty(type, conn, items, itemCode, warehouseCode, businessItem);
                    else
                        ManageNone.Manager.PrepareListLocationRealAvailableQty(type, conn, items, itemCode, warehouseCode, businessItem, allowFIFO);
                }

                // When no bin, or a single bin with zero on hand, survives, the page is replaced
                // by the item's default bin and counted as one row. totalPages is left as it was.
                if (!allowFIFO && (items.Count == 0 || (items.Count == 1 && items[0].Header["OnHandQty"] == 0)))
                {
                    items.Clear();
                    FillDefaultBin(conn, itemCode, warehouseCode, items);
                    totalRows = 1;
                }

                // The document's allocations are deducted only for non-receipt transactions and
                // only when the document has child lines.
                if (businessItem != null && businessItem.Childs.Count > 0 && type != TransactionWMS.Receipt)
                {
                    // Collects every bin allocation from the document's child lines for this item
                    // code, compared case-insensitively.
                    var childBinAllocations = businessItem.Childs[0].Properties
                        .Where(pr =>
                            pr.GetValue<string>("ItemCode")
                                .Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).SelectMany(pr =>
                            pr.BinAllocations);
                    // With a distribution number, only allocations whose LineId matches a line
                    // holding a subline with that batch or serial number are kept.
                    if (!string.IsNullOrEmpty(distNumber))
                    {
                        var distNumberLines = businessItem.Childs[0].Properties
                            .Where(pr => pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                            .SelectMany(pr => pr.SubLines.Where(prp =>
                                prp.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)));
                        var groups = distNumberLines.GroupBy(pr => (int)pr.Properties["LineId"]);
                        var allLineIds = groups.Select(pr => pr.Key);
                        childBinAllocations = childBinAllocations.Where(pr => allLineIds.Contains((int)pr.Properties["LineId"]));
                    }
                    // Keyed by the allocation objects themselves, so an amount is deducted only
                    // from the exact allocation it was added to.
                    var dbQtyDeduction = new Dictionary<object, double>();
                    // In the PickAndPack workflow, the DbQty of sublines flagged InDB is summed
                    // onto the first allocation with the same LineId.
                    if (businessItem.WorkflowID.Equals("PickAndPack", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var parentSerials = businessItem.Childs[0].Properties
                            .Where(pr => pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                            .SelectMany(pr => pr.SubLines
                                .Where(prp => prp.Properties.Exists(p => p.Name.Equals("InDB", StringComparison.InvariantCultureIgnoreCase)) &&
                                    prp.Properties["InDb"] == true &&
                                    prp.Properties.Exists(p => p.Name.Equals("DbQty", StringComparison.InvariantCultureIgnoreCase)))
                            );
                        foreach (var subLine in parentSerials)
                        {
                            var line = childBinAllocations.FirstOrDefault(prp => prp.Properties["LineId"] == subLine["LineId"]);
                            if (line != null)
                            {
                                dbQtyDeduction[line] = (dbQtyDeduction.ContainsKey(line) ? dbQtyDeduction[line] : 0) + (subLine.Properties.Exists(x => x.Name.EqualsICIC("DbQty")) ? (double)subLine["DbQty"] : 0);
                            }
                        }
                    }
                    
                    // Allocations are grouped per bin so that each bin's allocated quantities can
                    // be summed.
                    var bins = childBinAllocations.GroupBy(gsbi => (int)gsbi["BinAbsEntry"]);
                    var allbinAbs = bins.Select(b => b.Key);
                    //remove all bins which was not in the child
                    var itemsList = items.Where(sbi => allbinAbs.Contains((int)sbi.Header["AbsEntry"])).ToList();
                    // Header fields that receive the adjusted quantity together with OnHandQty.
                    var availableItemCodes = ListFieldsNameToChangeQty(items);
                    var toRemove = new List<SimpleBusinessItem>();
                    itemsList.ForEach(sbi =>
                    {
                        int binabs = sbi.Header["AbsEntry"];
                        var onBin = bins.First(b => b.Key == binabs);
                        double quantity = 0;
                        // Example: allocations of 4 and 6 with a PickAndPack deduction of 2 and
                        // numPerMsr 12 give (4 + 6 - 2) * 12 = 96. Inventory transactions sum
                        // QuantityBaseUnits instead.
                        if (type != TransactionWMS.Inventory)
                            quantity = onBin.Sum(gsbi => (double)gsbi["Quantity"] - (dbQtyDeduction.ContainsKey(gsbi) ? dbQtyDeduction[gsbi] : 0)) * (salesUoMFromBaseDocument ? numPerMsr : 1.0);
                        else
                            quantity = onBin.Sum(gsbi => (double)gsbi["QuantityBaseUnits"]);

                        double onHand = sbi.Header["OnHandQty"];
                        // salesUoMFromBaseDocument is false for catch-weight items, so this
                        // multiplication and the one above never both apply.
                        if (isCatchWeight && type == TransactionWMS.Delivery)
                            quantity = quantity * numPerMsr;
                        // Example: 100 on hand minus 96 allocated leaves 4.
                        double realOnHand = onHand - quantity;
                        SubBusinessItemContainer onthatBin = null;
                        if (binabs > 0 && mainItem.Childs.Any())
                        {
                            onthatBin = mainItem.Childs[0].Properties
                                .FirstOrDefault(k => k.GetValue("BinAbs", 0) == binabs);
                        }
                        // When the line's own child for this bin has a released quantity, only the
                        // unreleased part is deducted. Quantity 10 and RelQtty 4 deduct 6, so 100
                        // becomes 94. In that case OnHandQty in the header keeps its original
                        // value.
                        if (onthatBin != null && onthatBin.GetValue("RelQtty", 0.0) > 0)
                        {
                            var poQty = Math.Max(onthatBin.GetValue("Quantity", 0.0) - onthatBin.GetValue("RelQtty", 0.0), 0);
                            realOnHand = sbi.Header["OnHandQty"] - poQty;
                        }
                        else
                            sbi.Header["OnHandQty"] = realOnHand;
                        // Only an exact zero removes the bin; a negative result is kept and
                        // written to the quantity fields.
                        if (realOnHand == 0)
                            toRemove.Add(sbi);
                        else
                        {
                            foreach (var itemCodeName in availableItemCodes)
                            {
                                sbi.Header[itemCodeName] = realOnHand;
                            }
                        }
                    });
                    // Removal from items happens after the pass over itemsList, which is a
                    // separate list.
                    toRemove.ForEach(sbi =>
                    {
                        items.Remove(sbi);
                    });

                }
            }
            while (items.Count == 0 && page + 1 < totalPages && ++page > 0);

            //need to load available quantity only on UoM, if SalesUoMFromBaseDocument enabled
            var availableItemCodesForUoM = ListFieldsNameToChangeQty(items);
            // Runs once after paging and covers every returned bin, adjusted or not. Example: 96
            // on hand with numPerMsr 12 becomes 8, rounded to the configured quantity precision
            // with midpoints away from zero.
            if (numPerMsr != 1 && salesUoMFromBaseDocument)
            {
                items.ForEach(item =>
                {
                    var header = item.Header;
                    header["OnHandQty"] = Math.Round((double)item.Header["OnHandQty"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    foreach (var itemCodeName in availableItemCodesForUoM)
                    {
                        item.Header[itemCodeName] = item.Header["OnHandQty"];
                    }
                });
            }
            // Reports the last page actually fetched, which may be later than the page requested.
            result.Headers.Add("X-Pagination", CylaLia.WebAPI.Tools.ResponseTools.GetPaginationHeaderString(Request, "BinLocationListForWhsItem", page, pageSize, totalPages, totalRows));
            result.Content = new ObjectContent(typeof(SimpleBusinessItem[]), items.ToArray(), new JsonMediaTypeFormatter());
            return result;
        }
    }
}
