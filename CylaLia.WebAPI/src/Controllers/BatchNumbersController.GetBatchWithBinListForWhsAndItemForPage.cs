/*
 * Builds one page of batch rows for an item in a warehouse, with bin locations where the warehouse
 * uses bins, and reduces their quantities by what the submitted items already hold. Each incoming
 * business item is first replaced by its session copy if there is one. The first item is taken as
 * the document and replaced by its cached version, and the second is the line holding the item and
 * warehouse codes. The line is filled with query values, the custom query runs with paging, and
 * then the batches already assigned in the submitted items and their license plates without InDB
 * are subtracted. Finally, quantities are divided by the unit factor when that factor is not 1.
 */
using CylaLia.Base.BatchManager;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Core2;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class BatchNumbersController : Base.BaseController
    {
        /// <summary>
        /// Expects at least two business items: index 0 is the document and index 1 is the line.
        /// The page number is zero-based because the start row is page * pageSize, so page 2 with
        /// pageSize 20 starts at row 40.
        /// </summary>
        private List<SimpleBusinessItem> GetBatchWithBinListForWhsAndItemForPage(BusinessItemPlaceholder objects, int page, int pageSize, out int totalPages, out int totalRecords)
        {
            if (objects != null)
            {
                // An item whose WorkflowID has a session entry is replaced by that entry, so the
                // later steps work on the session copy rather than on the object that came in with
                // the request.
                for (int i = 0; i < objects.BusinessItems.Count; i++)
                {
                    var sessionObject = Session.Get<BusinessItem>(objects.BusinessItems[i].WorkflowID);
                    if (sessionObject != null)
                        objects.BusinessItems[i] = sessionObject;
                }
            }
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = Connection;
            var document = objects.BusinessItems[0];
            var CahceService = RootWorkItem.Services.Get<IBOCacheService>();
            // The cached object is also written back into index 0 further down, so the header
            // handed to the query builder is the cached one.
            document = CahceService.GetCachedBO(document);
            CylaLia.WebAPI.Model.BusinessItem.BusinessItem item = objects.BusinessItems[1];
            string query = "";
            string itemCode = item["ItemCode"];
            string warehouseCode = item["WhsCode"];
            bool binEnabled = connection.BinEnabled(warehouseCode);
            // The field is read only when the header has it; an empty value means no bin filter is
            // applied.
            string binCodeFiltered = item.Header.Exists(k => k.Name.EqualsICIC("BinCodeFiltered")) ? item["BinCodeFiltered"] : string.Empty;
            if (objects != null && objects.BusinessItems.Any())
                objects.BusinessItems[0] = document;
            var TransactionType = (CylaLia.Tools.Documents.TransactionWMS)document["TransactionWMS"];
            // The query variant depends on whether PF is installed on the connection.
            QueryTypeEnum queryType = connection.IsPFInstalled ? QueryTypeEnum.GetBatchesInWhsForItemCodePF : QueryTypeEnum.GetBatchesInWhsForItemCode;
            var showSelectedBatches = item.GetValue<bool>("ShowSelectedBatches");
            // The following values are stored on the line item, and that item is passed as the
            // lines argument to the query builder, so the values go with it.
            item["StatusBatchForTransaction"] = BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(connection, TransactionType, nameOfTable: "T0");
            item["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(connection, itemCode, "T0");
            item["BinEnabled"] = binEnabled;
            // IncludePickAlloc is true when allocated batches from the PF pick order are not
            // displayed for this transaction type.
            item["IncludePickAlloc"] = !connection.DisplayBatchAllocatedFromPFPickOrderQuery(TransactionType);

            if (connection.IsRevisionBasedPicking())
            {
                // With revision picking, the revision comes from the line in the first child
                // collection whose WMSLineNum matches the item's. With no children or no match, an
                // empty revision is used.
                var line = document.Childs.Count > 0 ? document.Childs[0].Properties.FirstOrDefault(pr => pr.GetValue<int>("WMSLineNum") == item.GetValue<int>("WMSLineNum")) : null;
                var Revision = line?.GetValue<string>("Revision", "") ?? string.Empty;
                item["RevisionPickingBasedOnBaseDoc"] = BatchManager.Manager.BatchQuery.PreparingQueryRevisionPickingBasedOnBaseDoc(connection, itemCode, Revision, nameOfTable: "T0");
            }
            else
            {
                // An empty string keeps the field present when revision picking is off.
                item["RevisionPickingBasedOnBaseDoc"] = "";
            }
            
            query = CustomQueryManager.Manager.GetQuery(connection: connection, request: this.Request, documentType: TransactionType, queryType: queryType, header: document, lines: item, userFields: item.UserFields);
            if(showSelectedBatches)
                query = EnableOnlySelectedBatches(item, query);

            var list = connection.ExecuteList(query, out totalRecords, out totalPages, startRow:page * pageSize, pageSize:pageSize);
            // The bin filter compares Loc without regard to case and runs on the rows of the
            // fetched page, after totalRecords and totalPages have already been set.
            if(!string.IsNullOrEmpty(binCodeFiltered))
                list = list.Where((x) => ((SimpleBusinessItem)x).Header.GetValue<string>("Loc").EqualsICIC(binCodeFiltered)).ToList();


            // Available quantities are prepared on the list before the user's own allocations are
            // subtracted below.
            ItemQuantityTools.ManageBatch.Manager.PrepareListBatchForWhsRealAvailableQty((CylaLia.Tools.Documents.TransactionWMS)TransactionType, connection, list, itemCode, warehouseCode);

            if (objects != null)
            {
                var addedBatches = new List<BusinessItem>();
                addedBatches.AddRange(objects.BusinessItems);
                // License plates without InDB set are added to the scan, so their batch lines also
                // reduce the quantities shown.
                objects.BusinessItems.ForEach(bi => addedBatches.AddRange(bi.LicensePlates.Where(lpl => !lpl.GetValue<bool>("InDB"))));

                foreach (var businessItem in addedBatches)
                {
                    if (businessItem.Childs == null || businessItem.Childs.Count == 0)
                        continue;
                    // Only the first child whose Id is Items or empty is used as the lines
                    // collection.
                    var subBusinessItem = businessItem.Childs.FirstOrDefault(c => c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(c.Id));
                    if (subBusinessItem == null)
                        continue;
                    // Only positions for the requested item that have batch sublines contribute.
                    var positions = subBusinessItem.Properties.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                    && prp.SubLines.Count > 0);

                    if (positions.Count() == 0)
                        continue;

                    var userBatchNumbers = new List<SimpleBusinessItem>();
                    var toRemove = new List<SimpleBusinessItem>();

                    foreach (var position in positions)
                    {
                        foreach (var batchLine in position.SubLines)
                        {
                            // For PickAndPack items, a batch line already in the database has
                            // DbQty taken off its own Quantity, so Quantity 10 with DbQty 4 leaves
                            // 6. The non-bin branch below uses that reduced Quantity, while the
                            // bin branch takes its quantities from the bin allocations.
                            if (businessItem.WorkflowID != null && businessItem.WorkflowID.Equals("PickAndPack", StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (batchLine.Properties.Exists(prp => prp.Name.Equals("InDb", StringComparison.InvariantCultureIgnoreCase))
                                && batchLine.Properties["InDb"] == true)
                                {
                                    var correspondingBatch = batchLine;
                                    correspondingBatch["Quantity"] -= batchLine["DbQty"];
                                }
                            }
                            // With bins, each bin allocation linked by LineId becomes one entry
                            // whose Loc is the bin code. Without bins, the batch line becomes one
                            // entry whose Loc is the position's warehouse code. Either way the
                            // entry can then be matched against the Loc of the query rows.
                            if (binEnabled)
                            {
                                var lineId = batchLine["LineId"];
                                var binAllocations = position.BinAllocations.Where(b => b["LineId"] == lineId);
                                foreach (var binAllocationCC in binAllocations)
                                {
                                    var tmpBasket = new SimpleBusinessItem();
                                    tmpBasket.Header["DistNumber"] = batchLine["DistNumber"];
                                    tmpBasket.Header["Quantity"] = binAllocationCC["Quantity"];
                                    tmpBasket.Header["Loc"] = connection.BinCode((int)binAllocationCC.GetValue<int>("BinAbsEntry"));
                                    userBatchNumbers.Add(tmpBasket);
                                }
                            }
                            else
                            {
                                var tmpBasket = new SimpleBusinessItem();
                                tmpBasket.Header["DistNumber"] = batchLine["DistNumber"];
                                tmpBasket.Header["Quantity"] = batchLine["Quantity"];
                                tmpBasket.Header["Loc"] = position.GetValue<string>("WhsCode");
                                userBatchNumbers.Add(tmpBasket);
                            }
                        }
                    }
                    // The quantity fields named by ListFieldsNameToChangeQty are updated together
                    // with OnHandQty.
                    var listFieldsToChangeQty = ItemQuantityTools.ListFieldsNameToChangeQty(list);

                    foreach (var batch in userBatchNumbers)
                    {
                        // A row matches on DistNumber, compared with case, and on Loc by exact
                        // equality.
                        var simpleBusinessItem = list.FirstOrDefault(sbi => sbi.Header.GetValue<string>("DistNumber").Equals(batch.Header.GetValue<string>("DistNumber"))
                        && sbi.Header.GetValue<string>("Loc") == batch.Header.GetValue<string>("Loc"));
                        if (simpleBusinessItem != null)
                        {
                            var difference = batch.Header.GetValue<double>("Quantity");
                            var previousValue = simpleBusinessItem.Header.GetValue<double>("OnHandQty");
                            // For example, OnHandQty 12 with 5 already chosen leaves 7, which is
                            // written to OnHandQty and to each quantity field. OnHandQty 12 with
                            // 12 chosen gives 0, so the row is queued for removal and its other
                            // fields are left as they were.
                            var calculatedValue = previousValue - difference;
                            simpleBusinessItem.Header["OnHandQty"] = calculatedValue;
                            if (calculatedValue <= 0)
                            {
                                toRemove.Add(simpleBusinessItem);
                                continue;
                            }
                            foreach (var queryField in listFieldsToChangeQty)
                            {
                                simpleBusinessItem.Header[queryField] = calculatedValue;
                            }
                        }
                    }
                    // Removal happens once per business item, so a row dropped here can no longer
                    // be matched by the entries of later business items.
                    toRemove.ForEach(sbi => { list.Remove(sbi); });
                }
            }

            // NumPerMsr defaults to 1. Any other factor divides OnHandQty and every quantity
            // field, rounded to the configured quantity precision with midpoints away from zero,
            // so 25 with factor 12 and precision 2 gives 2.08.
            double numPerMsr = item.GetValue<double>("NumPerMsr", 1);
            if (numPerMsr != 1)
            {
                var listFieldsToChangeQty = ItemQuantityTools.ListFieldsNameToChangeQty(list);
                list.ForEach(item2 =>
                {
                    item2.Header["OnHandQty"] = Math.Round(item2.Header["OnHandQty"] / numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    foreach (var queryField in listFieldsToChangeQty)
                    {
                        item2.Header[queryField] = Math.Round(item2.Header[queryField] / numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    }
                });
            }
            return list;
        }
    }
}
