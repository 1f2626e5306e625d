/*
 * Serves batch lists for returns to a purchase order, plus two scanner batch lookups and a helper
 * that blanks a batch number. The main endpoint reads warehouse, item and bin from the request's
 * data item and fills query parameters: batch queue ordering, batch status filter, revision filter
 * and an optional business-partner filter. It then builds and runs a paged custom query and
 * recalculates real available quantities at bin or warehouse level. Finally it subtracts
 * quantities already taken by batch sub-lines in the same request, dropping batches that reach
 * exactly zero. The scanner endpoints choose a query type by whether PF is installed, then
 * delegate to ScannerBatchQueueWithAndNextLoc.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.BOCache;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class BatchNumbersController : Base.BaseController
    {
        [System.Web.Http.Route("api/batchnumbers/GetReturnPOBatchListForWhsAndItem", Name = "ReturnPOBatchListForWhsAndItem")]
        [System.Web.Http.HttpPut, System.Web.Http.HttpGet]
        public HttpResponseMessage GetReturnPOBatchListForWhsAndItem(Model.Placeholders.BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            var result = new HttpResponseMessage();
            WMSConnection mainConnection = Connection;
            BusinessItem childElements = null;
            BusinessItem innerElements = null;

            // With any count other than three, the data item is read from index 1, so at least two
            // business items are required.
            if (objects.BusinessItems.Count() == 3) //detailView transformed to list by changing data structure
            {
                childElements = objects.BusinessItems[0]; // transaction settings with ProdUoM and Prod param
                innerElements = objects.BusinessItems[2]; // actual data 
            }
            else 
            {
                childElements = objects.BusinessItems[0]; // transaction settings with ProdUoM and Prod param
                innerElements = objects.BusinessItems[1]; // actual data                 
            }
            
            string whsCode = innerElements["WhsCode"];
            string itemCode = innerElements["ItemCode"];
            // A bin entry of 0 means no bin was given, which switches the availability step below
            // to warehouse level.
            int binAbsEntry = innerElements["BinAbsEntry"];

            TransactionWMS transactionWMS = (TransactionWMS)childElements["TransactionWMS"];

            // The PF variant of the batch-bin query is used whenever the connection reports PF
            // installed.
            QueryTypeEnum queryTypeEnum = mainConnection.IsPFInstalled ? QueryTypeEnum.BatchBinListPF : QueryTypeEnum.BatchBinList;

            // These query fragments use the alias "T0", matching the alias in the business-partner
            // filter below.
            innerElements["WMSSettingQueueByBatch"] = Base.Tools.BatchTools.Manager.GetOrderByQueryBatchQueue(mainConnection, itemCode, "T0");
            innerElements["StatusBatchForTransaction"] = Base.BatchManager.BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(mainConnection, transactionWMS, "T0");

            if (mainConnection.IsRevisionBasedPicking())
            {
                // Looks in the first child's lines for the one whose WMSLineNum equals the data
                // item's (default 0); if no child or no match exists, the revision becomes empty.
                var mainTransaction = childElements.Childs.Count > 0 ? childElements.Childs[0].Properties.FirstOrDefault(pr => pr.GetValue<int>("WMSLineNum") == innerElements.GetValue<int>("WMSLineNum", 0)) : null; //SUB-BusinessItem
                string revision = mainTransaction != null ? mainTransaction.GetValue<string>("Revision", "") : null;
                if (revision == null)
                    revision = string.Empty;
                innerElements["RevisionPickingBasedOnBaseDoc"] = Base.BatchManager.BatchManager.Manager.BatchQuery.PreparingQueryRevisionPickingBasedOnBaseDoc(mainConnection, itemCode, revision, "T0");
            }
            else
                innerElements["RevisionPickingBasedOnBaseDoc"] = "";

            DisplayDeliveryBatches deliveryBatches = CustomConfiguration.ReadEnumValue<DisplayDeliveryBatches>("ReturnPODisplayBatches");
            if (deliveryBatches == DisplayDeliveryBatches.OnlyFromBPLSelected)
            {
                string cardCode = innerElements["CardCode"];
                // Single quotes are doubled so the card code is a valid SQL literal, e.g. A'B
                // becomes 'A''B'; a null card code formats as an empty literal.
                innerElements["DisplayDeliveryBatches"] = string.Format("AND T0.\"CardCode\" = '{0}'", cardCode != null ? cardCode.Replace("'", "''") : null);
            }
            else
                innerElements["DisplayDeliveryBatches"] = "";

            String query = Base.CustomQuery.CustomQueryManager.Manager.GetQuery(mainConnection, Request, transactionWMS, queryTypeEnum, childElements, innerElements, null, innerElements.UserFields, false);


            int totalRecords = 0;
            int totalPages = 0;

            // Paging is passed as an offset and a size, e.g. page 2 with pageSize 10 skips 20 rows
            // and takes 10; the totals come back through the ref arguments.
            List<SimpleBusinessItem> list = mainConnection.ExecuteList(query, ref totalRecords, ref totalPages, page * pageSize, pageSize);


            var details = Base.WorkflowStepSettings.WorkflowStepSettings.Manager.GetItemDetailsBatchWorkflowEnum(mainConnection, transactionWMS);

            // Bin-level availability also receives the workflow batch details; the warehouse-level
            // call does not.
            if (binAbsEntry != 0)
                Base.Tools.ItemQuantityTools.ManageBatch.Manager.PrepareListBatchForBinRealAvailableQty(transactionWMS, mainConnection, list, itemCode, whsCode, binAbsEntry, null, -1, "", details);
            else
                Base.Tools.ItemQuantityTools.ManageBatch.Manager.PrepareListBatchForWhsRealAvailableQty(transactionWMS, mainConnection, list, itemCode, whsCode, null, -1, "");

            //reductre qty on list
            if (objects != null)
            {
                List<BusinessItem> mbisForFEFO = objects.BusinessItems;
                // Each request item is processed in turn, so the same result list can be reduced
                // several times.
                foreach (BusinessItem mbi in mbisForFEFO)
                {
                    if (mbi.Childs == null || mbi.Childs.Count == 0)
                        continue;

                    // The lines container is the first child with Id "Items" (any case) or with an
                    // empty Id.
                    var mainElement = mbi.Childs.FirstOrDefault(c => c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(c.Id));
                    if (mainElement == null)
                        continue;
                    // Only lines for the requested item that already carry batch sub-lines can
                    // consume quantity.
                    var batchesTransaction = mainElement.Properties.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && prp.SubLines.Count > 0);
                    if (batchesTransaction.Count() == 0)
                        continue;
                   
                    List<SimpleBusinessItem> batchesToRemove = new List<SimpleBusinessItem>();
                    List<SimpleBusinessItem> distinctBatchesToRemove = new List<SimpleBusinessItem>();
                    foreach (var batchTransaction in batchesTransaction)
                    {
                        if (!batchTransaction.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase))
                            continue;
                        // Sub-lines count only when their bin matches the requested one; with
                        // binAbsEntry 0 this selects sub-lines whose BinAbs is 0.
                        foreach (var correctionBatchLine in batchTransaction.SubLines.Where(prp => prp.Properties["BinAbs"] == binAbsEntry))
                        {
                            SimpleBusinessItem batch = new SimpleBusinessItem();
                            batch.Header["DistNumber"] = correctionBatchLine["DistNumber"];
                            batch.Header["Quantity"] = correctionBatchLine["Quantity"];
                            batchesToRemove.Add(batch);
                        }
                    }
                    // Column names are taken once per request item from the current list and
                    // receive the reduced quantity for each batch that stays.
                    IEnumerable<string> changeColumns = Base.Tools.ItemQuantityTools.ListFieldsNameToChangeQty(list);
                    foreach (var batch in batchesToRemove)
                    {
                        // Batches are matched by DistNumber with an exact, case-sensitive
                        // comparison; the first match is used.
                        SimpleBusinessItem foundBatch = list.FirstOrDefault(sbi => sbi.Header.GetValue<string>("DistNumber").Equals(batch.Header.GetValue<string>("DistNumber")));
                        if (foundBatch == null)
                            continue;

                        double batchQty = batch.Header.GetValue<double>("Quantity");
                        double onHandQty = foundBatch.Header["OnHandQty"];
                        // E.g. OnHandQty 10 with 4 already taken gives 6, which is written to
                        // OnHandQty and to every changeable quantity column.
                        double newOnHandQty = onHandQty - batchQty;
                        foundBatch.Header["OnHandQty"] = newOnHandQty;

                        // Only an exact zero queues the batch for removal; any other result,
                        // negative included, stays in the list.
                        if (newOnHandQty == 0)
                            distinctBatchesToRemove.Add(foundBatch);
                        else
                        {
                            foreach (var column in changeColumns)
                                foundBatch.Header[column] = newOnHandQty;
                        }
                    }
                    // Removal happens after all sub-lines of this request item are applied, so a
                    // batch hit by several sub-lines is still found for each.
                    distinctBatchesToRemove.ForEach(sbi => { list.Remove(sbi); });
                }
            }
            // The pagination header uses the totals from the query, so it reflects rows before the
            // quantity reductions and removals.
            result.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "ReturnPOBatchListForWhsAndItem", page, pageSize, totalPages, totalRecords));
            result.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [System.Web.Http.Route("api/BatchNumbers/CleanDistNumberValue")]
        [System.Web.Http.HttpPut]
        public HttpResponseMessage CleanDistNumberValue(CylaLia.WebAPI.Model.BusinessItem.BusinessItem value)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            // Clears the batch number on the posted item and echoes the whole item back as JSON
            // with status 200.
            value.Header["DistNumber"] = "";

            response.Content = new System.Net.Http.ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }


        [System.Web.Http.Route("api/BatchNumbers/Scanner/BatchNextBin")]
        [System.Web.Http.HttpPut]
        public HttpResponseMessage ScannerBatchNextBin(Model.Placeholders.ScannerPlaceholder scannerData)
        {

            WMSConnection mainConnection = Request.GetWMSConnection(true);
            // Uses the PF queue query whenever PF is installed; result building is shared with the
            // bin-list endpoint through ScannerBatchQueueWithAndNextLoc.
            QueryTypeEnum queryType = mainConnection.IsPFInstalled ? QueryTypeEnum.BatchNextBinByQueuePF : QueryTypeEnum.BatchNextBinByQueue;
            return ScannerBatchQueueWithAndNextLoc(scannerData, queryType);
        }

        [System.Web.Http.Route("api/BatchNumbers/Scanner/BatchWithBin")]
        [System.Web.Http.HttpPut]
        public HttpResponseMessage ScannerBatchWithBin(Model.Placeholders.ScannerPlaceholder scannerData)
        {
            WMSConnection mainConnection = Request.GetWMSConnection(true);
            IBOCacheService BOCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            QueryTypeEnum queryType = mainConnection.IsPFInstalled ? QueryTypeEnum.BatchBinListByQueuePF : QueryTypeEnum.BatchBinListByQueue;
            // The first placeholder item is swapped for its version from the business object cache
            // before the shared handler runs.
            scannerData.PlaceHolder.BusinessItems[0] = BOCacheService.GetCachedBO(scannerData.PlaceHolder.BusinessItems[0]);
            return ScannerBatchQueueWithAndNextLoc(scannerData, queryType);
        }
    }
}
