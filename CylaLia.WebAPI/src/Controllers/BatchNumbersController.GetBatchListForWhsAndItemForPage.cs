/*
 * Builds one page of batch rows for a single item and warehouse, or for a single bin when a bin
 * entry is given. The second-to-last business item supplies the transaction and the last supplies
 * the header fields. Header values are written first so the custom query can use them, then the
 * paged result is passed to ItemQuantityTools to set available quantities. Unless the receipt-only
 * setting applies, quantities already allocated in the business items and their license plates are
 * subtracted from matching batch and location rows, and rows that reach zero are dropped. Last,
 * quantities are divided by the line's NumPerMsr for items that are not catch-weight.
 */
using CylaLia.Base.BatchManager;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Tools;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model.Placeholders;
using OpenNETCF.IoC;
using CylaLia.WMS.API.BOCache;
using System;

namespace CylaLia.WebAPI.Controllers {

    public partial class BatchNumbersController : Base.BaseController {

        /// <summary>
        /// Needs at least two business items. The last one must hold ItemCode, WhsCode and either
        /// BinAbsEntry or BinAbs. totalRecords and totalPages come unchanged from the paged query,
        /// so rows removed later for zero stock are still counted in them.
        /// </summary>
        private List<SimpleBusinessItem> GetBatchListForWhsAndItemForPage(BusinessItemPlaceholder objects, int page, int pageSize, out int totalPages, out int totalRecords) {
            var binAbsEntryBI = objects.BusinessItems[objects.BusinessItems.Count - 1];
            // BinAbsEntry wins over BinAbs. The value is read from the incoming item before the
            // session refresh and is written back into the header further down, so the query gets
            // it even when the session copy lacks it.
            int binAbsEntry = binAbsEntryBI.Header.Exists(prp => prp.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)) ? binAbsEntryBI.Header["BinAbsEntry"] : binAbsEntryBI.Header["BinAbs"];

            if (objects != null)
            {
                for (int i = 0; i < objects.BusinessItems.Count; i++)
                {
                    // Each item is replaced by its session copy, looked up by WorkflowID, when one
                    // exists; otherwise the incoming item is kept.
                    var businessItem = base.Session.Get<BusinessItem>(objects.BusinessItems[i].WorkflowID);
                    if (businessItem != null)
                        objects.BusinessItems[i] = businessItem;
                }
            }

            var connection = base.Connection;
            var boCache = RootWorkItem.Services.Get<IBOCacheService>();
            // The transaction item is swapped for its cached version before transBI is read, so
            // transBI refers to the cached object.
            objects.BusinessItems[objects.BusinessItems.Count - 2] = boCache.GetCachedBO(objects.BusinessItems[objects.BusinessItems.Count - 2]);

            var transBI = objects.BusinessItems[objects.BusinessItems.Count - 2];
            var headerBI = objects.BusinessItems[objects.BusinessItems.Count - 1];

            // -1 means no line number. subLineBI then stays null and numPerMsr stays 1.
            int wmsLineNum = -1;

            if (headerBI.Header.Where(pr => pr.Name.Equals("WMSLineNum", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                wmsLineNum = (int)headerBI.Header["WMSLineNum"];

            // Finds the transaction line whose WMSLineNum matches, searching only the first child
            // collection of the transaction item.
            var subLineBI = wmsLineNum > -1 ? transBI.Childs.Count > 0 ? transBI.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum) : null : null;

            var itemCode = (string)headerBI.Header["ItemCode"];
            var whsCode = (string)headerBI.Header["WhsCode"];

            // Decides further down whether allocations are matched against bin rows (Loc is a bin
            // code) or warehouse rows (Loc is the warehouse code).
            var binLocationEnabled = WarehouseExtensions.BinEnabled(connection, whsCode);
            bool salesUoMFromBaseDocument = headerBI.GetValue<bool>("SalesUoMFromBaseDocument", false);
            // Falls back to 1, which turns off both the base-unit recalculation and the final
            // division. With 12, for example, every quantity is divided by 12 at the end.
            double numPerMsr = subLineBI != null ? subLineBI.GetValue<double>("NumPerMsr", 1) : 1;

            headerBI.Header["BinAbsEntry"] = binAbsEntry;
            var transactionWMS = (TransactionWMS)transBI["TransactionWMS"];
            var queryType = connection.IsPFInstalled ? CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.BatchesFromPFWithBaseDocument : CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.BatchesCommon;


            // Pick-and-pack based on an SUPickAndPackSalesOrder document is treated as Receipt
            // from here on. This affects the status filter, the query, the quantity preparation
            // and the receipt-only check.
            if (transactionWMS == TransactionWMS.PickAndPack && headerBI.Header.Exists(k => k.Name.EqualsICIC("BaseDocType")) && headerBI.Header.GetValue<string>("BaseDocType").EqualsICIC("SUPickAndPackSalesOrder"))
                transactionWMS = TransactionWMS.Receipt;
            // These header entries are query fragments built for alias T0. They must be set before
            // GetQuery is called.
            headerBI.Header["StatusBatchForTransaction"] = BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(connection, transactionWMS, "T0");
            headerBI.Header["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(connection, itemCode, "T0");

            // IncludePickAlloc is the negation of the check for showing batches allocated from
            // pick orders.
            headerBI.Header["IncludePickAlloc"] = !BatchExtensions.DisplayBatchAllocatedFromPFPickOrderQuery(connection, transactionWMS);

            if (connection.IsRevisionBasedPicking())
            {
                // Revision is empty when there is no matching line or it has no Revision value.
                string rev = subLineBI?.GetValue<string>("Revision", "") ?? string.Empty;
                headerBI.Header["RevisionPickingBasedOnBaseDoc"] = BatchManager.Manager.BatchQuery.PreparingQueryRevisionPickingBasedOnBaseDoc(connection, itemCode, rev, "T0");
            }
            else
                headerBI.Header["RevisionPickingBasedOnBaseDoc"] = "";

            string query = CustomQueryManager.Manager.GetQuery(connection, base.Request, transactionWMS, queryType, transBI, headerBI, subLineBI, headerBI.UserFields, false);

            // The third argument is page * pageSize; for page 3 with pageSize 20 it is 60.
            var ret = connection.ExecuteList(query, out totalRecords, out totalPages, page * pageSize, pageSize);

            int baseDocEntry = -1;
            string baseDocType = string.Empty;

            // A base document entry and type are passed only for transfers whose base type is
            // 1250000001. In all other cases -1 and an empty string are passed.
            if (transactionWMS == TransactionWMS.Transfers)
            {
                if (transBI != null && transBI.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry")) && transBI.Header.Exists(k => k.Name.EqualsICIC("BaseDocType")) && transBI.Header.GetValue<string>("BaseDocType").EqualsICIC("1250000001"))
                {
                    baseDocEntry = transBI.Header["BaseDocEntry"];
                    baseDocType = "1250000001";
                }
            }
            var itemDetailsBatchWorkflowEnum = CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.GetItemDetailsBatchWorkflowEnum(connection, transactionWMS);

            // A non-zero bin uses the bin variant, which also receives the batch workflow setting.
            // Zero uses the warehouse variant.
            if (binAbsEntry != 0)
                ItemQuantityTools.ManageBatch.Manager.PrepareListBatchForBinRealAvailableQty(transactionWMS, connection, ret, itemCode, whsCode, binAbsEntry, transBI, baseDocEntry, baseDocType, itemDetailsBatchWorkflowEnum);
            else
                ItemQuantityTools.ManageBatch.Manager.PrepareListBatchForWhsRealAvailableQty(transactionWMS, connection, ret, itemCode, whsCode, transBI, baseDocEntry, baseDocType);

            // Names of the result columns that get overwritten later with recalculated quantities.
            var fields = ItemQuantityTools.ListFieldsNameToChangeQty(ret);

            var isListAllowedToChange = true;
            // Taken together, allocations are left unsubtracted only for Receipt when
            // PickAndPackAllowOnlyAllocated is true.
            if (transactionWMS != TransactionWMS.Issue && (transactionWMS == TransactionWMS.Receipt && base.CustomConfiguration.ReadBoolValue("PickAndPackAllowOnlyAllocated")))
                isListAllowedToChange = false;


            if (objects != null && isListAllowedToChange)
            {
                // The business items plus their license plates for this item, so allocations held
                // on license plates also lower the shown stock.
                List<BusinessItem> bis = new List<BusinessItem>();
                bis.AddRange(objects.BusinessItems);
                objects.BusinessItems.ForEach(bi => bis.AddRange(DocumentsTools.GetLicensePlatesByItemCode(bi.LicensePlates.ToList(), itemCode)));
                foreach (var businessItem in bis)
                {
                    if (businessItem.Childs == null || businessItem.Childs.Count == 0) continue;

                    // The allocation node is the first child whose Id is "Items" or empty.
                    var allocations = businessItem.Childs.FirstOrDefault(c => c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(c.Id));
                    if (allocations == null) continue;
                    // Only lines for this item code that have sublines contribute.
                    var itemLines = allocations.Properties.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && prp.SubLines.Count > 0);
                    if (itemLines.Count() == 0)
                    {
                        continue;
                    }

                    List<SimpleBusinessItem> batchesToChange = new List<SimpleBusinessItem>();
                    List<SimpleBusinessItem> batchesWithZeroOnHand = new List<SimpleBusinessItem>();

                    foreach (var subLineNode in itemLines)
                    {
                        // For Issue, sublines are used as they are. Otherwise they are grouped by
                        // DistNumber, summing Quantity, QuantityBaseUnits and QuantityCatchWeight
                        // and taking InDb, DbQty and LineId from the first member. For example,
                        // two B1 sublines of 3 and 2 become one B1 line of 5 that carries the
                        // first line's LineId for bin matching.
                        var subLines = transactionWMS == TransactionWMS.Issue ? subLineNode.SubLines : subLineNode.SubLines.GroupBy(slne => slne.GetValue<string>("DistNumber")).Select((c1) =>
                        {
                            SubBusinessItemContainer bi = new SubBusinessItemContainer();
                            bi.Properties = new BusinessProperties { new BusinessProperty { Value = c1.Key, Name = "DistNumber" }, new BusinessProperty { Value = c1.Sum(s => s.GetValue<double>("Quantity")), Name = "Quantity" }, new BusinessProperty { Value = c1.Sum(s => s.GetValue<double>("QuantityBaseUnits")), Name = "QuantityBaseUnits" }, new BusinessProperty { Value = c1.Sum(s => s.GetValue<double>("QuantityCatchWeight")), Name = "QuantityCatchWeight" }, new BusinessProperty { Value = c1.FirstOrDefault().GetValue<bool>("InDb"), Name = "InDb" }, new BusinessProperty { Value = c1.FirstOrDefault().GetValue<double>("DbQty"), Name = "DbQty" }, new BusinessProperty { Value = c1.FirstOrDefault().GetValue<int>("LineId", -1), Name = "LineId" } };
                            return bi;
                        });
                        foreach (var subline in subLines)
                        {
                            // In the PickAndPack workflow, lines already stored (InDb) have DbQty
                            // removed, so only the rest is subtracted. For example, Quantity 10
                            // with DbQty 4 leaves 6.
                            if (businessItem.WorkflowID != null && businessItem.WorkflowID.Equals("PickAndPack", StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (subline.Properties.Exists(prp => prp.Name.Equals("InDb", StringComparison.InvariantCultureIgnoreCase)) && subline.Properties["InDb"] == true)
                                {
                                    subline["Quantity"] -= subline["DbQty"];
                                }
                            }

                            // trueQty stays 0, meaning no override, unless numPerMsr is not 1 and
                            // the line has no non-zero QuantityBaseUnits. In that case it is
                            // Quantity × numPerMsr rounded away from zero, e.g. 2.5 × 12 = 30.
                            double trueQty = 0;
                            if (numPerMsr != 1)
                            {
                                if (subline.GetValue("QuantityBaseUnits", (double)0) == 0)
                                {
                                    trueQty = subline["Quantity"] * numPerMsr;
                                    trueQty = Math.Round(trueQty, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                                }
                            }

                            if (binLocationEnabled)
                            {
                                // One row is produced per bin allocation sharing the line's
                                // LineId, each carrying the full line quantity and that bin's code
                                // as Loc. No matching bin allocation means no row.
                                var lineId = subline["LineId"];
                                var subLinesBin = subLineNode.BinAllocations.Where(b => b["LineId"] == lineId);
                                foreach (var binLine in subLinesBin)
                                {
                                    SimpleBusinessItem newSBI = new SimpleBusinessItem();
                                    newSBI.Header["DistNumber"] = subline["DistNumber"];
                                    newSBI.Header["Quantity"] = subline["Quantity"];
                                    if (subline.Properties.Exists(prp => prp.Name.Equals("QuantityBaseUnits", StringComparison.InvariantCultureIgnoreCase)))
                                        newSBI.Header["QuantityBaseUnits"] = subline["QuantityBaseUnits"];
                                    else
                                        newSBI.Header["QuantityBaseUnits"] = subline["Quantity"];

                                    if (trueQty != 0)
                                        newSBI.Header["QuantityBaseUnits"] = trueQty;

                                    if (salesUoMFromBaseDocument)
                                        newSBI.Header["QuantityCatchWeight"] = subline["QuantityCatchWeight"];

                                    newSBI.Header["Loc"] = WarehouseExtensions.BinCode(connection, binLine.GetValue<int>("BinAbsEntry"));

                                    // In Distributed mode with a positive RelQtty, rows below
                                    // RelQtty are skipped and otherwise reduced by it. For
                                    // example, Quantity 8 with RelQtty 3 gives 5, and
                                    // QuantityBaseUnits is reduced by the same 3.
                                    if (itemDetailsBatchWorkflowEnum == ItemDetailsBatchWorkflowEnum.Distributed && subline.Properties.Exists(k => k.Name.EqualsICIC("RelQtty")) && subline.GetValue<double>("RelQtty") > 0)
                                    {
                                        if ((newSBI.Header["Quantity"] < subline.GetValue<double>("RelQtty")))
                                            continue;

                                        newSBI.Header["Quantity"] = newSBI.Header["Quantity"] - subline.GetValue<double>("RelQtty");
                                        newSBI.Header["QuantityBaseUnits"] = newSBI.Header["QuantityBaseUnits"] - subline.GetValue<double>("RelQtty");
                                    }

                                    batchesToChange.Add(newSBI);
                                }
                            }
                            else
                            {
                                SimpleBusinessItem newSBI = new SimpleBusinessItem();
                                newSBI.Header["DistNumber"] = subline["DistNumber"];
                                newSBI.Header["Quantity"] = subline["Quantity"];
                                if (subline.Properties.Exists(prp => prp.Name.Equals("QuantityBaseUnits", StringComparison.InvariantCultureIgnoreCase)))
                                    newSBI.Header["QuantityBaseUnits"] = subline["QuantityBaseUnits"];
                                else
                                    newSBI.Header["QuantityBaseUnits"] = subline["Quantity"];
                                if (trueQty != 0)
                                    newSBI.Header["QuantityBaseUnits"] = trueQty;

                                if (salesUoMFromBaseDocument)
                                    newSBI.Header["QuantityCatchWeight"] = subline["QuantityCatchWeight"];

                                // Without bins, Loc is the line's WhsCode, so it matches
                                // warehouse-level result rows.
                                newSBI.Header["Loc"] = subLineNode.GetValue<string>("WhsCode", string.Empty);

                                batchesToChange.Add(newSBI);
                            }
                        }
                    }

                    foreach (var batch in batchesToChange)
                    {
                        // Matches on DistNumber and Loc, ignoring case. Batches with no matching
                        // row are ignored.
                        var itemBatchQty = ret.FirstOrDefault(sbi => sbi.Header.GetValue<string>("DistNumber").Equals(batch.Header.GetValue<string>("DistNumber"), StringComparison.InvariantCultureIgnoreCase) && sbi.Header.GetValue<string>("Loc").Equals(batch.Header.GetValue<string>("Loc"), StringComparison.InvariantCultureIgnoreCase));
                        if (itemBatchQty != null)
                        {
                            // The amount to subtract starts as QuantityCatchWeight when
                            // SalesUoMFromBaseDocument is set and as Quantity
                            // otherwise. Lines 225-226 then replace it with the base-unit quantity
                            // for transfers, or whenever a non-zero base-unit quantity exists.
                            var quantityToSubtract = batch.Header.GetValue<double>(salesUoMFromBaseDocument ? "QuantityCatchWeight" : "Quantity");
                            var baseUnitsToSubtract = batch.Header.GetValue<double>("QuantityBaseUnits");

                            if (transactionWMS == TransactionWMS.Transfers || baseUnitsToSubtract != 0)
                                quantityToSubtract = baseUnitsToSubtract;

                            var onHandQty = itemBatchQty.Header.GetValue<double>("OnHandQty");
                            // For example, OnHandQty 10 minus 4 base units gives 6.
                            var newCalculatedQty = onHandQty - quantityToSubtract;

                            itemBatchQty.Header["OnHandQty"] = newCalculatedQty;

                            // The rounded value is compared, but the unrounded one is kept in
                            // OnHandQty. Rows at or below zero are only collected here and their
                            // other quantity fields are left unchanged.
                            if (Math.Round(newCalculatedQty, FormattingSapSettings.Manager.QtyPrecision) <= 0)
                            {
                                batchesWithZeroOnHand.Add(itemBatchQty);
                                continue;
                            }

                            // The fields use base units or Quantity, never catch weight. So when
                            // base units are zero outside transfers, the zero check above may have
                            // used QuantityCatchWeight while the fields subtract Quantity.
                            if (transactionWMS == TransactionWMS.Transfers || baseUnitsToSubtract != 0)
                                newCalculatedQty = onHandQty - baseUnitsToSubtract;
                            else
                                newCalculatedQty = onHandQty - batch.Header.GetValue<double>("Quantity");

                            foreach (var field in fields)
                            {
                                itemBatchQty.Header[field] = newCalculatedQty;
                            }
                        }
                    }

                    // Removal happens once per business item after all its batches are handled, so
                    // later business items can no longer match removed rows.
                    batchesWithZeroOnHand.ForEach(sbi => ret.Remove(sbi));
                }
            }
            // Catch-weight items keep their quantities as they are. For others, OnHandQty stays
            // numeric and is rounded away from zero, while the listed fields are rounded with
            // default midpoint handling and stored as strings in the configured number format. For
            // example, 30 / 12 gives 2.5.
            if (numPerMsr != 1 && !base.Connection.IsCatchWeightItem(itemCode))
            {
                ret.ForEach(item =>
                {
                    item.Header["OnHandQty"] = Math.Round(item.Header["OnHandQty"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                    foreach (var field in fields)
                    {
                        item.Header[field] = Math.Round(item.Header[field] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                    }
                });
            }

            return ret;
        }
    }
}
