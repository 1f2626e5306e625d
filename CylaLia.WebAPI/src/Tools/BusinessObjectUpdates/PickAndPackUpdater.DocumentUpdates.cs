using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Core2;
using CylaLia.Core2.Data;
using CylaLia.Core2.DI;
using CylaLia.Log4Net.Interface;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Enums;
using CylaLia.WebAPI.Tools.Constants;
using CylaLia.WebAPI.Tools.Constants.MethodConstants;
using CylaLia.WebAPI.Tools.Logger;
using CylaLia.WMS.API.Services.SUAction;
using SAPbobsCOM;
using ProcessForceTypeConstants = CylaLia.ProcessForce.API.ProcessForceTypeConstants;
using WMSTypeConstants = CylaLia.WMS.API.WmsTypeConstants;
using CylaLia.ProcessForce.API.CustomDataStructures;
using CylaLia.ProcessForce.API.Documents.Receipts.Product;
using CylaLia.ProcessForce.API.Documents.Resources.IssueForResource;
using CylaLia.ProcessForce.API.Documents.Resources.IssueForResourceReturn;
using CylaLia.ProcessForce.API.Documents.Subcontracting.Receipt;
using CylaLia.ProcessForce.API.Documents.Subcontracting.Return;
using CylaLia.WMS.API.Interfaces;
using CylaLia.WMS.API.Services.ReportDocuments;
using CylaLia.WMS.API.Services.ReportDocuments.Models;
using CylaLia.WMS.API.Services.ReportDocuments.Models.ReportTypes;
using IWmsTransaction = CylaLia.WMS.API.Services.IWmsTransaction;
using CylaLia.WebAPI.Tools.Constants.Binding;
using CylaLia.WebAPI.Tools.Translations;
using CylaLia.WebAPI.Tools.LogConfiguration;
using CylaLia.WebAPI.Tools.PickAndPack.CompletionPipeline;
using WmsTypeConstants = CylaLia.WMS.API.WmsTypeConstants;
using CylaLia.ProcessForce.API.Documents.WastedMaterial.Issue;
using CylaLia.ProcessForce.API.Services.Implemented;
using CylaLia.WMS.API.Items;
using DocumentTypeConstants = CylaLia.ProcessForce.API.DocumentTypeConstants;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class PickAndPackUpdater : BusinessObjectUpdater
    {
        #region Delivery (Sales)

        /// <summary>
        /// Maps ProcessFlags.dlnType to the SAPbobsCOM DocumentType used for the delivery. Only the
        /// two sales delivery business types are mapped explicitly.
        /// </summary>
        public DocumentType GetDeliveryType()
        {
            switch (ProcessFlags.dlnType)
            {
                // A standard sales delivery maps to the delivery document type.
                case BusinessType.StandardSalesDeliveryDocuments:
                    return DocumentType.dDocument_Delivery;

                // A service delivery maps to the service document type rather than the delivery
                // type.
                case BusinessType.StandardSalesServiceDeliveryDocuments:
                    return DocumentType.dDocument_Service;

                // Any other dlnType value, including unset ones, falls back to dDocument_Items.
                default:
                    return DocumentType.dDocument_Items;
            }
        }
        /// <summary>
        /// Adds quantityAdded to one batch entry of the delivery. The entry must sit on the first
        /// delivery line carrying itemCode, have a BatchNumber equal to batchOrSerial[0], and have
        /// a BaseLineNumber equal to the base line held in headerBI. For example, a batch entry at
        /// 3 with quantityAdded 2 becomes 5. The change is in place, so nothing reaches the
        /// database until the DoAction update at the end.
        /// </summary>
        public void UpdateDeliveryItem(CommonParams cp, string itemCode, double quantityAdded, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // The configured value is a key name, not a number: headerBI is later indexed with it
            // to read the delivery's base line number.
            var documentLineNum = GetValueFromIniConfiguration(@"DeliveryLineValues", @"awp_deliverylinenum", 0);

            // The document is loaded by the DocEntry held in headerBI. All edits below mutate this
            // object and take effect only through the update at the end.
            var dln = baseProxy.GetDocument(DocumentType.dDocument_Delivery, headerBI[BinPropertyTypeNames.DocEntry, string.Empty].ToString());

            for (int i = 0; i < dln.Properties.GetProperty<List<BusinessItem>>("DocumentLines").Count; i++)
            {
                // Lines whose ItemCode differs are skipped with an ordinal, case-sensitive Equals.
                if (!(dln.Properties.GetProperty<List<BusinessItem>>("DocumentLines")[i].GetValue<string>("ItemCode")
                      .Equals(itemCode)))
                    continue;
                var line = dln.Properties.GetProperty<List<BusinessItem>>("DocumentLines")[i];
                // A non-empty batchOrSerial selects the BatchNumbers list. Otherwise the
                // SerialNumbers list is searched.
                if (!batchOrSerial.IsEmpty())
                {
                    for (int j = 0; j < line.Properties.GetProperty<List<BusinessItem>>("BatchNumbers").Count; j++)
                    {
                        var batch = line.Properties.GetProperty<List<BusinessItem>>("BatchNumbers")[j];
                        // Both conditions must hold. The same batch number on a different base
                        // line is left untouched, because BaseLineNumber has to equal the line
                        // number read from headerBI.
                        if (batch.GetValue<string>("BatchNumber").EqualsICIC(batchOrSerial[0]) && batch.GetValue<int>("BaseLineNumber") == GetInt(headerBI[documentLineNum]))
                        {
                            // The quantity is incremented, not overwritten. Repeated calls for the
                            // same batch and line accumulate: 3 + 2 gives 5, and a further call
                            // adding 1 gives 6.
                            line.Properties.GetProperty<List<BusinessItem>>("BatchNumbers")[j]
                                .UpdateValue(BPP.Quantity, batch.GetValue<double>(BPP.Quantity) + quantityAdded);
                            // Only the first matching batch entry is increased.
                            break;
                        }
                    }
                }
                else
                {
                    for (int j = 0; j < line.Properties.GetProperty<List<BusinessItem>>("SerialNumbers").Count; j++)
                    {
                        var batch = line.Properties.GetProperty<List<BusinessItem>>("SerialNumbers")[j];
                        // Serial entries are matched with the same BatchNumber and BaseLineNumber
                        // test as the batch branch.
                        if (batch.GetValue<string>("BatchNumber").EqualsICIC(batchOrSerial[0]) && batch.GetValue<int>("BaseLineNumber") == GetInt(headerBI[documentLineNum]))
                        {
                            // As with batches, the serial entry's Quantity grows by quantityAdded
                            // rather than being replaced.
                            line.Properties.GetProperty<List<BusinessItem>>("SerialNumbers")[j]
                                .UpdateValue("Quantity",
                                    batch.GetValue<double>("Quantity") + quantityAdded);
                            break;
                        }
                    }
                }
                // This break sits outside both inner loops. Only the first line with itemCode is
                // examined, even when no batch or serial entry on it matched and a later line
                // carries the same item.
                break;
            }

            // The whole delivery is sent back as an update, including lines this method did not
            // change.
            var result = baseProxy.DoAction(dln, ActionType.Update);
            // A failed update raises an exception here. Unlike the other updaters in this class,
            // this method does not call AssignIDProperties afterwards.
            baseProxy.ThrowExceptionIfResultHaveError(result);
        }

        /// <summary>
        /// Sets the bin allocation quantity on the delivery for one WMS line. Allocations on a line
        /// with itemCode whose WMSLineNum equals headerBI's value get docQuantity, and their
        /// related batch is adjusted. A line with the item but no such allocation instead gets a
        /// new allocation built from the SU action.
        /// </summary>
        public void UpdateDeliveryItemLocation(CommonParams cp, string itemCode, double docQuantity, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // This configured key names the header field holding the delivery's line number. It is
            // read here but the bin matching below uses the WMS line key.
            var documentLineNum = GetValueFromIniConfiguration(@"DeliveryLineValues", @"awp_deliverylinenum", 0);
            // This key names the headerBI field that carries the WMS line number used to pick
            // allocations.
            var WMSLineNum = GetValueFromIniConfiguration(@"DeliveryLineValues", @"awp_wmslinenum", 0);

            var dln = baseProxy.GetDocument(DocumentType.dDocument_Delivery, headerBI[BinPropertyTypeNames.DocEntry, string.Empty].ToString());

            // The SU action supplies the data for new allocations and for the batch check. GetInt
            // converts the header's SUActionID before the lookup.
            var suactionLine = cp.AuthInfo._wmsProxy.GetSUActionById(GetInt(headerBI[BinPropertyTypeNames.SUActionID]));

            for (int i = 0; i < dln.Properties.GetProperty<List<BusinessItem>>("DocumentLines").Count; i++)
            {
                if (!(dln.Properties.GetProperty<List<BusinessItem>>("DocumentLines")[i].GetValue<string>("ItemCode")
                      .Equals(itemCode)))
                    continue;
                var line = dln.Properties.GetProperty<List<BusinessItem>>("DocumentLines")[i];
                // The inner Properties.Exists guard means an allocation must actually own a
                // WMSLineNum property before it can match. Allocations without that field never
                // match.
                if (line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Exists(w =>
                    w.Properties.Exists(q => q.Name.EqualsICIC("WMSLineNum") && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[WMSLineNum]))))
                {
                    // Every allocation matching the WMS line is rewritten, not only the first.
                    foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations")
                        .Where(w =>
                            w.Properties.Exists(q => q.Name.EqualsICIC("WMSLineNum") &&
                                w.GetValue<int>("WMSLineNum") == GetInt(headerBI[WMSLineNum]))))
                    {
                        // The quantity is overwritten because docQuantity is the total for this
                        // WMS line. An allocation at 4 with docQuantity 6 ends at 6, not 10.
                        bin[BinPropertyTypeNames.Quantity] = docQuantity;
                        // CheckIfItemIsBatch returns the batch or serial code tied to the
                        // allocation and the SU action. An empty result means the related batch
                        // update is skipped.
                        var batchOrSerialCode = CheckIfItemIsBatch(bin, suactionLine);
                        if (!string.IsNullOrEmpty(batchOrSerialCode))
                            UpdateDocumentBatchRelatedToBinAllocation(bin, docQuantity, batchOrSerialCode);
                    }
                    // Once an allocation for this WMS line has been updated, no further delivery
                    // lines are visited.
                    break;
                }

                // This line carries the item but has no allocation for the WMS line, so a new one
                // is appended. The loop then goes on, and each later line with the same item and
                // no match also receives one.
                AppendAllocationToExistingDocument(line, suactionLine, docQuantity, batchOrSerial);
            }

            var result = baseProxy.DoAction(dln, ActionType.Update);
            // TryParseError reads an error out of the update result. Its message and numeric code
            // become a WebApiException, with the code cast to StatusCode.
            if(CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            // Only reached on success. It copies identifiers from the update result onto dln so
            // the caller's object reflects the saved document.
            baseProxy.AssignIDProperties(result, dln);
        }
        #endregion
        #region WMS WorkOrder Picking
        /// <summary>
        /// Adds quantityAdded to PickedQuantity on the issue-for-resource line whose ItemCode
        /// equals itemCode and whose LineId equals the header's resource receipt line id. For
        /// example, PickedQuantity 2 plus 3 becomes 5.
        /// </summary>
        public void UpdateWorkOrderLinePicking(CommonParams cp, string itemCode, double quantityAdded, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // Both header values are kept as raw objects. lineId is compared with object equality
            // below, not converted with GetInt.
            var lineId = headerBI[BinPropertyTypeNames.ResourceReceiptLineId];
            var baseEntry = headerBI[BinPropertyTypeNames.ResourceReceiptEntry];

            // The issue for resource is loaded by the resource receipt entry held in headerBI.
            var iss = baseProxy.GetDocument(ProcessForce.API.DocumentTypeConstants.IssueForResource, baseEntry);

            for (int i = 0; i < iss.Properties.GetProperty<List<BusinessItem>>("Lines").Count; i++)
            {
                if (!(iss.Properties.GetProperty<List<BusinessItem>>("Lines")[i].GetValue<string>("ItemCode").Equals(itemCode)))
                    continue;

                var line = iss.Properties.GetProperty<List<BusinessItem>>("Lines")[i];

                // Value.Equals(lineId) is object equality. The header value must have the same
                // runtime type as the stored LineId, or the line is skipped; a boxed int never
                // equals a string.
                if (line.Properties.Exists(w => w.Name.Equals("LineId") && w.Value.Equals(lineId)))
                {
                    // The picked quantity accumulates across calls. The line's Quantity is not
                    // touched here.
                    line.UpdateValue("PickedQuantity", line.GetValue<double>("PickedQuantity") + quantityAdded);

                    // The first line matching both item and LineId is updated and the search
                    // stops. A line with the right item but another LineId is passed over.
                    break;
                }
            }
            var result = baseProxy.DoAction(iss, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            // Reached only when the update reported no error.
            baseProxy.AssignIDProperties(result, iss);
        }

        /// <summary>
        /// For the issue-for-resource line matching itemCode and LineId, first copies
        /// PickedQuantity into the line's Quantity. It then either appends a first bin allocation
        /// or sets every existing allocation on that line to quantity.
        /// </summary>
        public void UpdateWorkOrderLinePickingLocation(CommonParams cp, string itemCode, double quantity, BusinessItem headerBI, string[] batchOrSerial)
        {
            var baseProxy = cp.AuthInfo._baseProxy;


            var lineId = headerBI[BinPropertyTypeNames.ResourceReceiptLineId];
            var baseEntry = headerBI[BinPropertyTypeNames.ResourceReceiptEntry];

            // Unlike UpdateWorkOrderLinePicking, the entry is converted with ToString before the
            // lookup.
            var iss = baseProxy.GetDocument(ProcessForce.API.DocumentTypeConstants.IssueForResource, baseEntry.ToString());

            for (int i = 0; i < iss.Properties.GetProperty<List<BusinessItem>>("Lines").Count; i++)
            {
                if (!(iss.Properties.GetProperty<List<BusinessItem>>("Lines")[i].GetValue<string>("ItemCode")
                    .Equals(itemCode)))
                    continue;
                var line = iss.Properties.GetProperty<List<BusinessItem>>("Lines")[i];
                // The same object-equality match on LineId as in UpdateWorkOrderLinePicking
                // applies, so the header value type must match.
                if (line.Properties.Exists(w => w.Name.Equals("LineId") && w.Value.Equals(lineId)))
                {
                    // The line total is aligned with what has been picked. Called after
                    // UpdateWorkOrderLinePicking has saved a PickedQuantity of 5, the line
                    // Quantity becomes 5.
                    line[BinPropertyTypeNames.Quantity] = line.GetValue<double>(BinPropertyTypeNames.PickedQuantity);

                    // An empty allocation list gets a new allocation. Here the loaded issue
                    // document itself is the source passed to AppendAllocationToExistingDocument,
                    // not an SU action.
                    if (line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Count <= 0)
                    {
                        AppendAllocationToExistingDocument(line, iss, quantity, batchOrSerial);
                    }
                    else foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations"))
                        {
                            // Every allocation on the line receives the same quantity, with no
                            // WMSLineNum filter. Two allocations both end at the value passed in.
                            bin[BinPropertyTypeNames.Quantity] = quantity;
                        }
                    // Processing stops at the first line matching both item and LineId.
                    break;
                }
            }

            var result = baseProxy.DoAction(iss, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            baseProxy.AssignIDProperties(result, iss);
        }


        #endregion
        #region WMSPicking

        /// <summary>
        /// Adds quantityAdded to QuantityPicked on pick list lines whose ItemCode equals itemCode
        /// and whose LineNumber equals the line number held in headerBI. There is no break, so
        /// every line meeting both conditions is incremented.
        /// </summary>
        public void UpdateWMSPickingLine(CommonParams cp, string itemCode, double quantityAdded, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // The configured value names the headerBI field holding the pick list line number.
            var pickListIdLineNum = GetValueFromIniConfiguration(@"WMSPickingLineValues", @"awp_documentlinenum", 0);
            var baseEntry = headerBI[BinPropertyTypeNames.PickListEntry];

            // The pick list is loaded through its own API document type with the PickListEntry
            // held in headerBI.
            var pickList = baseProxy.GetDocument(DocumentPickListAPIConstants.DocumentType, baseEntry);

            var pickListLines = pickList.Properties.GetProperty<List<BusinessItem>>("Lines");
            for (int i = 0; i < pickListLines.Count; i++)
            {
                // ItemCode is compared case-sensitively here. UpdateWMSPickingLineLocation uses
                // EqualsICIC for the same check.
                if (!(pickListLines[i].GetValue<string>("ItemCode").Equals(itemCode) && pickListLines[i].GetValue<int>("LineNumber").Equals(GetInt(headerBI[pickListIdLineNum]))))
                    continue;

                // The picked quantity accumulates: a line at 4 with quantityAdded 1 becomes 5.
                pickListLines[i][BinPropertyTypeNames.QuantityPicked] = pickListLines[i].GetValue<double>(BinPropertyTypeNames.QuantityPicked) + quantityAdded;
            }

            var result = baseProxy.DoAction(pickList, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            baseProxy.AssignIDProperties(result, pickList);
        }


        /// <summary>
        /// Finds the pick list line by item (via EqualsICIC) and line number. It increases
        /// QuantityPicked on that line's first allocation for the WMS line, then sets the matching
        /// batch or serial entry to the allocation's new picked total. When no allocation carries
        /// the WMS line, one is appended using the line's QuantityPicked.
        /// </summary>
        public void UpdateWMSPickingLineLocation(CommonParams cp, string itemCode, double quantityAdded, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            var pickListIdLineNum = GetValueFromIniConfiguration(@"WMSPickingLineValues", @"awp_documentlinenum", 0);
            // This key names the headerBI field carrying the WMS line number that selects the bin
            // allocation.
            var WMSLineNum = GetValueFromIniConfiguration(@"WMSPickingLineValues", @"awp_wmslinenum", 0);

            // The pick list is loaded straight from the header's PickListEntry.
            var pickList = baseProxy.GetDocument(DocumentPickListAPIConstants.DocumentType, headerBI[BinPropertyTypeNames.PickListEntry]);

            var pickListLines = pickList.Properties.GetProperty<List<BusinessItem>>("Lines");
            for (int i = 0; i < pickListLines.Count; i++)
            {
                if (pickListLines[i].GetValue<string>("ItemCode").EqualsICIC(itemCode)
                    && pickListLines[i].GetValue<int>("LineNumber").Equals(GetInt(headerBI[pickListIdLineNum])))
                {
                    var line = pickListLines[i];

                    foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations"))
                    {
                        // Both nested checks look for the same WMSLineNum property. An allocation
                        // matches when it has that property and its value equals the header's WMS
                        // line number.
                        if (bin.Properties.Exists(w => w.Name.Equals(BinPropertyTypeNames.WMSLineNum) && bin.Properties.Exists(q => q.Name.Equals(BinPropertyTypeNames.WMSLineNum) && bin.GetValue<int>(BinPropertyTypeNames.WMSLineNum) == GetInt(headerBI[WMSLineNum]))))
                        {
                            // The allocation's picked quantity grows by quantityAdded: 2 + 1
                            // becomes 3.
                            bin[BinPropertyTypeNames.QuantityPicked] = bin.GetValue<double>(BinPropertyTypeNames.QuantityPicked) + quantityAdded;
                            // batchOrSerial[0] is read directly, so the array must hold at least
                            // one element. An empty first value leaves batch and serial entries
                            // untouched.
                            if (!string.IsNullOrEmpty(batchOrSerial[0]))
                            {
                                // The presence of a Batches property on the allocation decides the
                                // branch. An allocation without it is handled as serial-managed.
                                if (bin.Properties.Exists(w => w.Name.EqualsICIC("Batches")))
                                {
                                    // The batch must both own a BatchNumber property and match
                                    // batchOrSerial[0] in an EqualsICIC comparison.
                                    var batch = bin.Properties
                                        .GetProperty<List<BusinessItem>>("Batches")
                                        .FirstOrDefault(w => w.Properties.Exists(q => q.Name.EqualsICIC("BatchNumber") && w.GetValue<string>("BatchNumber").EqualsICIC(batchOrSerial[0])));

                                    if (batch != null)
                                    {
                                        // The batch quantity is set to the allocation's running
                                        // total, not incremented. With the numbers above it
                                        // becomes 3, staying equal to the allocation.
                                        batch[BinPropertyTypeNames.Quantity] = bin.GetValue<double>(BinPropertyTypeNames.QuantityPicked);
                                    }
                                }
                                else
                                {
                                    // Serials are matched by InternalSerialNumber rather than by a
                                    // batch number.
                                    var serial = bin.Properties
                                        .GetProperty<List<BusinessItem>>("Serials")
                                        .FirstOrDefault(w => w.Properties.Exists(q => q.Name.EqualsICIC("InternalSerialNumber") && w.GetValue<string>("InternalSerialNumber").EqualsICIC(batchOrSerial[0])));

                                    if (serial != null)
                                    {
                                        // The serial entry is also aligned to the allocation's new
                                        // QuantityPicked.
                                        serial[BinPropertyTypeNames.Quantity] = bin.GetValue<double>(BinPropertyTypeNames.QuantityPicked);
                                    }
                                }
                            }
                            // Only the first allocation for the WMS line is updated.
                            break;
                        }
                    }

                    // The loop above never adds allocations. This test is therefore true only when
                    // no allocation for the WMS line existed.
                    if (!line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Exists(w => w.Properties.Exists(q => q.Name.Equals(BinPropertyTypeNames.WMSLineNum) && w.GetValue<int>(BinPropertyTypeNames.WMSLineNum) == GetInt(headerBI[WMSLineNum]))))
                    {
                        // The new allocation takes the line's QuantityPicked, which this method
                        // has not changed. It is the value stored on the pick list when it was
                        // loaded.
                        AppendAllocationToExistingDocument(line, pickList, line.GetValue<double>(BinPropertyTypeNames.QuantityPicked), batchOrSerial);
                    }

                    // Only the first line matching item and line number is processed.
                    break;
                }
            }

            var result = baseProxy.DoAction(pickList, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);

            baseProxy.AssignIDProperties(result, pickList);
        }
        #endregion
        #region Sales Order
        /// <summary>
        /// Adds quantityAdded to DeliveredQuantity on the sales order lines whose ItemCode equals
        /// itemCode and whose LineNum equals the target line number in headerBI. A line is closed
        /// once Quantity minus DeliveredQuantity is exactly zero.
        /// </summary>
        public void UpdateSalesOrderLineDelivered_Quantity(CommonParams cp, string itemCode, double quantityAdded, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // The key comes from the delivery section of the configuration. It names the headerBI
            // field holding the order's line number, not the delivery's.
            var orderLineNum = GetValueFromIniConfiguration(@"DeliveryLineValues", @"awp_targetdocument_linenum", 0);
            var orderEntry = headerBI[BinPropertyTypeNames.SalesOrderEntry];

            // The order is loaded as an items document by the SalesOrderEntry held in headerBI.
            var order = baseProxy.GetDocument(DocumentType.dDocument_Items, orderEntry.ToString());

            for (int i = 0; i < order.Properties.GetProperty<List<BusinessItem>>("DocumentLines").Count; i++)
            {
                var line = order.Properties.GetProperty<List<BusinessItem>>("DocumentLines")[i];
     
                if (!line.GetValue<string>("ItemCode").Equals(itemCode))
                    continue;
                // There is no break, so every line matching both item and LineNum is updated.
                if (line.GetValue<int>("LineNum") == GetInt(headerBI[orderLineNum]))
                {
                    var quantity = line.GetValue<double>("Quantity");
                    // Example: Quantity 10, DeliveredQuantity 7, quantityAdded 3 gives
                    // DeliveredQuantity 10.
                    line.UpdateValue("DeliveredQuantity", line.GetValue<double>("DeliveredQuantity") + quantityAdded);
                    // With the numbers above, 10 - 10 is 0 and the line is closed. Adding 2
                    // instead leaves 1 and the line stays open. A DeliveredQuantity above Quantity
                    // gives a negative difference, so the line is not closed here.
                    if((quantity - line.GetValue<double>("DeliveredQuantity")) == 0)
                    {
                        // LineStatus is written as the string form of the Closed member's integer
                        // value.
                        line.UpdateValue("LineStatus", ((int)BusinessItemClosedStatus.Closed).ToString());
                    }
                }
            }

            var result = baseProxy.DoAction(order, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            baseProxy.AssignIDProperties(result, order);
        }
        #endregion

        /// <summary>
        /// Removes from the stock transfer what the given quantity accounts for and returns the
        /// updated document produced by DoAction. A line whose per-unit quantity equals quantity is
        /// removed whole. A larger line loses the first allocation for the WMS line when
        /// GetAllocationMached recognises it, and the line itself is removed once no allocations
        /// remain.
        /// </summary>
        public BusinessItem UpdateStockTransferLocation(CommonParams cp, string itemCode, double quantity, BusinessItem headerBI, string[] batchOrSerial)
        {
            // The new BusinessItem is replaced immediately by the loaded document on the next
            // assignment.
            var wh = new BusinessItem();

            // The cast requires the proxy to be a CompanyBase at run time; any other type throws
            // InvalidCastException.
            var baseProxy = (CompanyBase)cp.AuthInfo._baseProxy;
            // The header key is built from DocEntry's string form, and the header value is passed
            // on as a string.
            wh = baseProxy.GetDocument(DocumentType.dDocument_StockTransfer, headerBI[BinPropertyTypeNames.DocEntry.ToString()].ToString());
            var stcLines = wh.Properties.GetProperty<List<BusinessItem>>("DocumentLines");
            // The SU action is passed to GetAllocationMached to decide which allocation belongs to
            // this action.
            var suactionLine = cp.AuthInfo._wmsProxy.GetSUActionById(GetInt(headerBI[BinPropertyTypeNames.SUActionID]));
            var distNumberInSU = suactionLine.BinAllocationProperties.Exists(q => q.Name.EqualsICIC("DistNumber")) == true ? suactionLine.BinAllocationProperties.GetValue<string>("DistNumber") : string.Empty;

            for (int i = 0; i < stcLines.Count; i++)
            {
                if (!(stcLines[i].GetValue<string>("ItemCode").Equals(itemCode)))
                    continue;

                // The document quantity is divided by NumPerMsr to compare in the caller's unit.
                // Quantity 12 with NumPerMsr 6 gives 2. A NumPerMsr of 0 makes the double division
                // return Infinity or NaN, which meets neither test below.
                var quantityDocumentLine = stcLines[i].GetValue<double>("Quantity") / stcLines[i].GetValue<double>("NumPerMsr");

                // An exact double comparison. With a quantity of 2 and the example above, the
                // whole line is removed.
                if (quantityDocumentLine == quantity)
                {
                    // Removing the line and breaking at once avoids walking the list after its
                    // indexes have shifted.
                    stcLines.RemoveAt(i);
                    break;
                }

                // A line holding more than quantity keeps its other allocations. A line holding
                // less is left as it is.
                if (quantityDocumentLine > quantity)
                {
                    // ToList takes a copy, so removing an allocation inside the loop does not
                    // disturb the enumeration.
                    var allocations = stcLines[i]
                        .Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations")
                        .Where(q =>
                            q.Properties.Exists(w => w.Name.EqualsICIC("WMSLineNum")) &&
                            q.GetValue<int>("WMSLineNum") == GetInt(headerBI[BinPropertyTypeNames.WMSLineNum])).ToList();

                    foreach (var property in allocations)
                    {
                        // A non-null result means this allocation matches the SU action and
                        // batchOrSerial, so it is dropped from the line.
                        var whl = GetAllocationMached(suactionLine, property, batchOrSerial);
                        if (whl != null)
                        {
                            stcLines[i].Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Remove(property);
                        }

                        // The break is unconditional. Only the first allocation for the WMS line
                        // is examined, whether or not it matched.
                        break;
                    }
                    // A line left with no allocations is removed from the document's
                    // DocumentLines.
                    if (stcLines[i].Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Count == 0)
                        wh.Properties.GetProperty<List<BusinessItem>>("DocumentLines").RemoveAt(i);
                }
            }

            // wh is replaced with the result of the update. No TryParseError check is made here,
            // so the caller receives the result as returned.
            wh = baseProxy.DoAction(wh, ActionType.Update);
            cp.AuthInfo._baseProxy.AssignIDProperties(wh);
            return wh;
        }

        /// <summary>
        /// Sets the allocation quantity for one WMS line on the production receipt and aligns the
        /// matching batch or serial entry with it. When a line carrying itemCode has no allocation
        /// for that WMS line, a new one is appended from the SU action.
        /// </summary>
        public void UpdateProductReceiptLocation(CommonParams cp, string itemCode, double docQuantity, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // The receipt entry is read from headerBI as an object and converted with ToString
            // before the lookup.
            var pr = baseProxy.GetDocument(ProcessForce.API.DocumentTypeConstants.ProductReceipt, headerBI.GetValue<object>(BinPropertyTypeNames.ProductionReceiptEntry, string.Empty).ToString());
            var suactionLine = cp.AuthInfo._wmsProxy.GetSUActionById(GetInt(headerBI[BinPropertyTypeNames.SUActionID]));
            var distNumberInSU = suactionLine.BinAllocationProperties.Exists(q => q.Name.EqualsICIC("DistNumber")) == true ? suactionLine.BinAllocationProperties.GetValue<string>("DistNumber") : string.Empty;

            for (int i = 0; i < pr.Properties.GetProperty<List<BusinessItem>>("Lines").Count; i++)
            {
                if (!(pr.Properties.GetProperty<List<BusinessItem>>("Lines")[i].GetValue<string>("ItemCode").Equals(itemCode)))
                    continue;
                var line = pr.Properties.GetProperty<List<BusinessItem>>("Lines")[i];
                // The WMS line number comes from headerBI under MethodConstants.WMSLineNum rather
                // than a configured key.
                if (line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Exists(w => w.Properties.Exists(q => q.Name.Equals("WMSLineNum") && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[MethodConstants.WMSLineNum]))))
                {
                    foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Where(w => w.Properties.Exists(q => q.Name.Equals("WMSLineNum") && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[MethodConstants.WMSLineNum]))))
                    {
                        // The quantity is overwritten with the total for this WMS line, not added
                        // to.
                        bin[BPP.Quantity] = docQuantity;
                        // Batch and serial entries are changed only when batchOrSerial is not
                        // empty.
                        if (!batchOrSerial.IsEmpty())
                        {
                            // The branch is chosen by whether the line has a Batches property,
                            // while the batch list itself is read from the allocation.
                            if (line.Properties.Exists(b => b.Name.EqualsICIC("Batches")))
                            {
                                var batch = bin
                                    .Properties
                                    .GetProperty<List<BusinessItem>>("Batches")
                                    .FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("BatchNumber")) && b.GetValue<string>("BatchNumber").EqualsICIC(batchOrSerial[0]));

                                // A batch entry that is not found is skipped without error.
                                if (batch != null) batch[BPP.Quantity] = docQuantity;
                            }
                            else
                            {
                                // A serial entry must own a BatchNumber property and have an
                                // InternalSerialNumber matching batchOrSerial[0] in an EqualsICIC
                                // comparison.
                                var serial = bin
                                    .Properties
                                    .GetProperty<List<BusinessItem>>("Serials")
                                    .FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("BatchNumber")) && b.GetValue<string>("InternalSerialNumber").EqualsICIC(batchOrSerial[0]));

                                if (serial != null) serial[BPP.Quantity] = docQuantity;
                            }
                        }
                    }
                    // After an existing allocation is updated, no later lines are visited. The
                    // append branch has no break, so later lines with the same item can each
                    // receive an allocation.
                    break;
                }
                else
                {
                    //add new allocation
                    AppendAllocationToExistingDocument(line, suactionLine, docQuantity, batchOrSerial);
                }
            }

            // The receipt is saved once, after all line edits.
            var result = baseProxy.DoAction(pr, ActionType.Update);

            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            baseProxy.AssignIDProperties(result, pr);
        }

        /// <summary>
        /// Reduces a goods issue, or its material reservation lines, by quantity and returns either
        /// null or the result of adding a document built from the WastedMaterialIssue model in x.
        /// The first pass removes a line whose quantity equals quantity, or subtracts quantity from
        /// allocations and entries matching the SU action's DistNumber. The second pass prunes
        /// allocations for the header's bin from x's lines. The issue is then updated, and x is
        /// added only when it still has lines.
        /// </summary>
        public BusinessItem UpdateGoodsIssue(CommonParams cp, string itemCode, double quantity, BusinessItem headerBI, string[] batchOrSerial)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // The default collection is DocumentLines. The reservation case below switches every
            // lookup to InventoryMaterialReservationLines.
            var ilType = CallingApplication.WMSGoodsIssue;
            // A header with the IM value assigned marks the goods issue as tied to a material
            // reservation.
            var isMaterialReservationRelatedToGI = headerBI.IsValueAssigned(BinPropertyTypeNames.IM);
            if (isMaterialReservationRelatedToGI)
            {
                ilType = CallingApplication.InventoryMaterialReservation;
            }
            // The document is loaded through the generic model overload, using the literal model
            // type name and table code with the header's DocEntry.
            var issueModel = baseProxy.GetDocument("CylaLia.Core2.BusinessModels.ModelBusinessItemData", "OIGE", headerBI[BinPropertyTypeNames.DocEntry]);
            var suactionLine = cp.AuthInfo._wmsProxy.GetSUActionById(GetInt(headerBI[BinPropertyTypeNames.SUActionID]));
            // The DistNumber is empty when the SU action carries none. The allocation adjustments
            // below then do nothing.
            var distNumberInSU = suactionLine.BinAllocationProperties.Exists(q => q.Name.EqualsICIC("DistNumber")) == true ? suactionLine.BinAllocationProperties.GetValue<string>("DistNumber") : string.Empty;

            // x is created from a model description rather than loaded, so its lines start from
            // whatever that model supplies.
            var x = new BusinessItem(new GetModelDescriptionRequest() { Type = ProcessForce.API.DocumentTypeConstants.WastedMaterialIssue });

            // The collection name is re-evaluated from ilType on every access, so all lookups in
            // this loop address the same list.
            for (int i = 0; i < issueModel.Properties.GetProperty<List<BusinessItem>>(ilType == CallingApplication.WMSGoodsIssue ? "DocumentLines" : "InventoryMaterialReservationLines").Count; i++)
            {
                if (!(issueModel.Properties.GetProperty<List<BusinessItem>>(ilType == CallingApplication.WMSGoodsIssue ? "DocumentLines" : "InventoryMaterialReservationLines")[i].GetValue<string>(BPP.ItemCode).Equals(itemCode)))
                    continue;

                var il = issueModel.Properties.GetProperty<List<BusinessItem>>(ilType == CallingApplication.WMSGoodsIssue ? "DocumentLines" : "InventoryMaterialReservationLines")[i];
                // Reservation lines are compared by RequiredQuantity, plain issue lines by
                // Quantity. For example, RequiredQuantity 5 with quantity 5 removes the line.
                var quantityDocumentLine = isMaterialReservationRelatedToGI ? il.GetValue<double>(BPP.RequiredQuantity) : il.GetValue<double>(BPP.Quantity);

                if (quantityDocumentLine == quantity)
                {
                    // A line fully covered by quantity is removed and the search stops.
                    issueModel.Properties.GetProperty<List<BusinessItem>>(ilType == CallingApplication.WMSGoodsIssue ? "DocumentLines" : "InventoryMaterialReservationLines").RemoveAt(i);
                    break;
                }

                // Only a line holding more than quantity has its allocations reduced. A smaller
                // line is left alone.
                if (quantityDocumentLine > quantity)
                {
                    foreach (var property in issueModel.Properties.GetProperty<List<BusinessItem>>(ilType == CallingApplication.WMSGoodsIssue ? "DocumentLines" : "InventoryMaterialReservationLines")[i].Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations"))
                    {
                        // Without a DistNumber from the SU action, no allocation on the line is
                        // changed.
                        if (distNumberInSU != string.Empty)
                        {
                            if (isMaterialReservationRelatedToGI)
                            {
                                // For a reservation, the allocation's Quantity is reduced first: 5
                                // minus 2 leaves 3.
                                var prop = property.Properties.FirstOrDefault(w => w.Name == "Quantity");
                                var pickedQuantity = property.GetValue<double>(BPP.Quantity);
                                pickedQuantity -= quantity;
                                prop.Value = pickedQuantity;

                                // When the allocation's BatchCode equals the DistNumber, every
                                // entry in its Batches list is reduced by quantity, not only a
                                // matching one.
                                if (property.Properties.Exists(q => q.Name.EqualsICIC("BatchCode")) && property.Properties.GetValue<string>("BatchCode") == distNumberInSU)
                                {
                                    var dlnbt = property.Properties.GetProperty<List<BusinessItem>>("Batches");
                                    foreach (var prop2 in dlnbt)
                                    {
                                        var propPickedQuantity = prop2.GetValue<double>("Quantity");
                                        propPickedQuantity -= quantity;
                                        prop2.UpdateValue("Quantity", propPickedQuantity);
                                    }
                                }

                                // The same reduction is applied to all Serials entries when
                                // SerialCode equals the DistNumber.
                                if (property.Properties.Exists(q => q.Name.EqualsICIC("SerialCode")) && property.Properties.GetValue<string>("SerialCode") == distNumberInSU)
                                {
                                    var dlnsn = property.Properties.GetProperty<List<BusinessItem>>("Serials");
                                    foreach (var prop3 in dlnsn)
                                    {
                                        var propPickedQuantity = prop3.GetValue<double>("Quantity");
                                        propPickedQuantity -= quantity;
                                        prop3.UpdateValue("Quantity", propPickedQuantity);
                                    }
                                }
                            }

                            // This check runs independently of the reservation block. When both
                            // match, the allocation Quantity is reduced once in each: 5 becomes 3
                            // and then 1 for a quantity of 2.
                            if (property.Properties.Exists(q => q.Name.EqualsICIC("Batches")) == true && property.GetValue<List<BusinessItem>>("Batches").Exists(q => q.GetValue<string>("BatchNumber") == distNumberInSU))
                            {
                                var prop = property.Properties.FirstOrDefault(w => w.Name == "Quantity");
                                var pickedQuantity = property.GetValue<double>(BPP.Quantity);
                                pickedQuantity -= quantity;
                                prop.Value = pickedQuantity;

                                foreach (var zm in property.Properties.GetProperty<List<BusinessItem>>("Batches"))
                                {
                                    // Only batch entries whose BatchNumber equals the DistNumber
                                    // are changed here.
                                    if (zm.Properties.Exists(q => q.Name.EqualsICIC("BatchNumber") && q.Value == distNumberInSU))
                                    {
                                        if (isMaterialReservationRelatedToGI)
                                        {
                                            // For a reservation, ReservedQuantity is set to the
                                            // allocation's remaining quantity before the batch
                                            // Quantity itself is reduced.
                                            zm.UpdateValue("ReservedQuantity", pickedQuantity);
                                        }

                                        var pickedQuantityLot = zm.GetValue<double>("Quantity");
                                        pickedQuantityLot -= quantity;
                                        zm.UpdateValue("Quantity", pickedQuantityLot);
                                    }
                                }
                            }

                            // Serial allocations are matched by InternalSerialNumber against the
                            // DistNumber.
                            if (property.Properties.Exists(q => q.Name.EqualsICIC("Serials")) == true && property.GetValue<List<BusinessItem>>("Serials").Exists(q => q.GetValue<string>("InternalSerialNumber") == distNumberInSU))
                            {
                                var prop = property.Properties.FirstOrDefault(w => w.Name == "Quantity");
                                var pickedQuantity = property.GetValue<double>(BPP.Quantity);
                                pickedQuantity -= quantity;
                                prop.Value = pickedQuantity;

                                foreach (var zm in property.Properties.GetProperty<List<BusinessItem>>("Serials"))
                                {
                                    if (zm.Properties.Exists(q => q.Name.EqualsICIC("InternalSerialNumber") && q.Value == distNumberInSU))
                                    {
                                        if (isMaterialReservationRelatedToGI)
                                        {
                                            zm.UpdateValue("ReservedQuantity", pickedQuantity);
                                        }

                                        // The serial path reduces ReservedQuantity rather than
                                        // Quantity. For a reservation it was just set to the
                                        // remaining allocation quantity, so 3 becomes 1 with a
                                        // quantity of 2.
                                        var pickedQuantitySerial = zm.GetValue<double>("ReservedQuantity");
                                        pickedQuantitySerial -= quantity;
                                        zm.UpdateValue("ReservedQuantity", pickedQuantitySerial);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The second pass walks x's DocumentLines but uses the same index i to reach the
            // issue's line collection.
            for (int i = 0; i < x.Properties.GetProperty<List<BusinessItem>>("DocumentLines").Count; i++)
            {
                if (x.Properties.GetProperty<List<BusinessItem>>("DocumentLines")[i].GetValue<string>("ItemCode").Equals(itemCode))
                {
                    // Selects allocations whose BinAbs equals the header's bin entry, provided
                    // some issue line carries the header's WMSLineNum.
                    foreach (
                        var item in
                            issueModel.Properties.GetProperty<List<BusinessItem>>(ilType == CallingApplication.WMSGoodsIssue ? "DocumentLines" : "InventoryMaterialReservationLines")[i].Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations")
                                .Where(w => w.Properties.Exists(q => q.Name.Equals("BinAbs") && w.GetValue<int>("BinAbs") == GetInt(headerBI[BinPropertyTypeNames.BinAbsEntry.ToString()]))
                                    && issueModel.Properties.GetProperty<List<BusinessItem>>(ilType == CallingApplication.WMSGoodsIssue ? "DocumentLines" : "InventoryMaterialReservationLines").Exists(q => q.Properties.Exists(r => r.Name.Equals("WMSLineNum") && r.GetValue<int>("WMSLineNum") == GetInt(headerBI[MethodConstants.WMSLineNum])))))

                    {
                        var prods = issueModel.Properties.GetProperty<List<BusinessItem>>(ilType == CallingApplication.WMSGoodsIssue ? "DocumentLines" : "InventoryMaterialReservationLines")[i].Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations");
                        // The first selected allocation is removed from the issue line.
                        prods.Remove(item);

                        // When that line has no allocations left, line i is removed from x.
                        if (prods.IsEmpty())
                        {
                            x.Properties.GetProperty<List<BusinessItem>>("DocumentLines").RemoveAt(i);
                        }
                        // Only one allocation is removed, and after this the outer loop stops at
                        // the first x line with itemCode.
                        break;
                    }
                    break;
                }
            }

            // The issue is saved with its reduced or removed lines. This result is not passed
            // through TryParseError.
            issueModel = baseProxy.DoAction(issueModel, ActionType.Update);

            // An x with no remaining lines produces no new document and the method returns null.
            return x.Properties.GetProperty<List<BusinessItem>>("DocumentLines").IsEmpty() ? null : baseProxy.DoAction(x, ActionType.Add);
        }

        /// <summary>
        /// Sets the allocation quantity for one WMS line on the issue for resource. Lot or serial
        /// entries are matched against the SU action's DistNumber rather than batchOrSerial. A line
        /// carrying itemCode with no allocation for the WMS line gets a new one appended.
        /// </summary>
        public void UpdateIssueForResourceLocation(CommonParams cp, string itemCode, double docQuantity, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            var resourceReceiptEntry = headerBI[BinPropertyTypeNames.ResourceReceiptEntry];
            // The issue is loaded by the resource receipt entry held in headerBI.
            var ir =  baseProxy.GetDocument(DocumentTypeConstants.IssueForResource, resourceReceiptEntry);

            var suactionLine = cp.AuthInfo._wmsProxy.GetSUActionById(GetInt(headerBI[BinPropertyTypeNames.SUActionID]));
            // An SU action without a DistNumber leaves this empty, so no lot or serial entry can
            // match a non-empty number below.
            var distNumberInSU = suactionLine.BinAllocationProperties.Exists(q => q.Name.EqualsICIC("DistNumber")) == true ? suactionLine.BinAllocationProperties.GetValue<string>("DistNumber") : string.Empty;

            var lls = ir.Properties.GetProperty<List<BusinessItem>>("Lines");

            for (int i = 0; i < lls.Count; i++)
            {
                if (!(lls[i].GetValue<string>("ItemCode").Equals(itemCode)))
                    continue;
                var line = lls[i];

                // The allocation must own WMSLineNum and equal the header's value under
                // MethodConstants.WMSLineNum.
                if (line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Exists(w => w.Properties.Exists(q => q.Name.Equals("WMSLineNum") && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[MethodConstants.WMSLineNum]))))
                {
                    foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations").Where(w => w.Properties.Exists(q => q.Name.Equals("WMSLineNum") && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[MethodConstants.WMSLineNum]))))
                    {
                        // The allocation quantity is overwritten with docQuantity.
                        bin[BPP.Quantity] = docQuantity;
                        // batchOrSerial only gates the lot and serial update here. The value
                        // searched for is distNumberInSU.
                        if (!batchOrSerial.IsEmpty())
                        {
                            // A LotNumbers property on the line selects the lot branch, otherwise
                            // SerialNumbers is searched.
                            if (line.Properties.Exists(b => b.Name.EqualsICIC("LotNumbers")))
                            {
                                var batch = bin.Properties.GetProperty<List<BusinessItem>>("LotNumbers").FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("LotNumber")) && b.GetValue<string>("LotNumber").EqualsICIC(distNumberInSU));
                                if (batch != null) batch[BPP.Quantity] = docQuantity;
                            }
                            else
                            {
                                var serial = bin.Properties.GetProperty<List<BusinessItem>>("SerialNumbers").FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("SerialNumber")) && b.GetValue<string>("SerialNumber").EqualsICIC(distNumberInSU));
                                if (serial != null) serial[BPP.Quantity] = docQuantity;
                            }
                        }
                    }
                    // The loop stops after updating the first line that has an allocation for the
                    // WMS line.
                    break;
                }
                else
                {
                    //add new allocation
                    AppendAllocationToExistingDocument(line, suactionLine, docQuantity, batchOrSerial);
                    // The append branch also stops the loop. Either way, only the first line with
                    // itemCode is processed.
                    break;
                }
            }
            var result1 = baseProxy.DoAction(ir, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result1, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            // On success, IDs from the update result are copied back onto ir.
            baseProxy.AssignIDProperties(result1, ir);
        }

        /// <summary>
        /// For issue-for-resource lines matching itemCode and the header's LineId, sets every bin
        /// allocation to docQuantity. It then sets the matching lot or serial entry, found by
        /// batchOrSerial[0], to the same value. There is no WMSLineNum filter here.
        /// </summary>
        public void UpdateIssueForResourceBatchLocationInfo(CommonParams cp, string itemCode, double docQuantity, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            var resourceReceiptEntry = headerBI[BinPropertyTypeNames.ResourceReceiptEntry];
            var resourceReceiptLineId = headerBI[BinPropertyTypeNames.ResourceReceiptLineId]; 
            var ir = baseProxy.GetDocument(DocumentTypeConstants.IssueForResource, resourceReceiptEntry);
            var lls = ir.Properties.GetProperty<List<BusinessItem>>("Lines");

            for (int i = 0; i < lls.Count; i++)
            {
                // The LineId is compared after converting the header value with GetInt, unlike the
                // object equality used in the work order picking methods.
                if (!(lls[i].GetValue<string>("ItemCode").Equals(itemCode) && lls[i].GetValue<int>("LineId").Equals(GetInt(resourceReceiptLineId))))
                    continue;
 
                var line = lls[i];

                // Every allocation on the line is rewritten, so two allocations both end at
                // docQuantity.
                foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineBinAllocations"))
                {
                    bin[BPP.Quantity] = docQuantity;
                    if (!batchOrSerial.IsEmpty())
                    {
                        // As in UpdateIssueForResourceLocation, the line decides between lot and
                        // serial handling while the entries are read from the allocation.
                        if (line.Properties.Exists(b => b.Name.EqualsICIC("LotNumbers")))
                        {

                            var batch = bin.Properties.GetProperty<List<BusinessItem>>("LotNumbers").FirstOrDefault(b =>
                                    b.Properties.Exists(w => w.Name.Equals("LotNumber")) &&
                                    b.GetValue<string>("LotNumber").EqualsICIC(batchOrSerial[0]));
                                // A missing lot entry is skipped, leaving only the allocation
                                // quantity changed.
                                if (batch !=
                                    null) batch[BPP.Quantity] = docQuantity;
                        }
                        else
                        {
                            var serial = bin.Properties.GetProperty<List<BusinessItem>>("SerialNumbers").FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("SerialNumber")) && b.GetValue<string>("SerialNumber").EqualsICIC(batchOrSerial[0]));
                            // Serials are matched by SerialNumber against batchOrSerial[0].
                            if (serial != null) serial[BPP.Quantity] = docQuantity;
                        }
                    }
                }
            }

            // There is no break in the loop, so all lines matching item and LineId are changed
            // before this single update.
            var result1 = baseProxy.DoAction(ir, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result1, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            baseProxy.AssignIDProperties(result1, ir);
        }

        /// <summary>
        /// Updates allocations on the subcontracting return for one WMS line and line type. Item
        /// lines get quantity and lot or serial updates. Parameter lines also get batchOrSerial[0]
        /// stored as their ParameterValue. A line of the right item and type without a matching
        /// allocation gets a new item or parameter allocation.
        /// </summary>
        public void UpdateSubcontractingReturnLocation(CommonParams cp, string itemCode, double docQuantity, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // The return is loaded by the header's operation material movement entry, read as an
            // object and converted with ToString.
            var pr = baseProxy.GetDocument(DocumentTypeConstants.SubcontractingReturn, headerBI.GetValue<object>(BinPropertyTypeNames.OperationMaterialMovementEntry, string.Empty).ToString());
            var suactionLine = cp.AuthInfo._wmsProxy.GetSUActionById(GetInt(headerBI[BinPropertyTypeNames.SUActionID]));
            var distNumberInSU = suactionLine.BinAllocationProperties.Exists(q => q.Name.EqualsICIC("DistNumber")) == true ? suactionLine.BinAllocationProperties.GetValue<string>("DistNumber") : string.Empty;
            // The header's integer line type is cast to ActionLineType to choose the document's
            // line-type code.
            var lTypWMSVal = headerBI.GetValue<int>(BinPropertyTypeNames.ActionLineType);
            var lTyp = (ActionLineType)lTypWMSVal;
            var lType = string.Empty;

            // Only Item and Parameters are mapped. For any other value lType stays empty, so only
            // lines whose LineType is an empty string can match below.
            switch (lTyp)
            {
                case ActionLineType.Item:
                    {
                        lType = ProcessForce.API.DocumentPropertyConstants.OperationMaterialMovementItemLineType;
                        break;
                    }
                case ActionLineType.Parameters:
                    {
                        lType = ProcessForce.API.DocumentPropertyConstants.OperationMaterialMovementParametersLineType;
                        break;
                    }
            }

            var lines = pr.Properties.GetProperty<List<BusinessItem>>("Lines");
            for (int i = 0; i < lines.Count; i++)
            {
                // A line must match both the item and the mapped line type.
                if (!(lines[i].GetValue<string>("ItemCode").Equals(itemCode) && lines[i].GetValue<string>("LineType").Equals(lType)))
                    continue;
                var line = lines[i];
                // An allocation matches when it owns WMSLineNum or LineType, its WMSLineNum equals
                // the header's and its LineType equals lType. This method uses
                // DocumentLineAllocations rather than DocumentLineBinAllocations.
                if (line.Properties.GetProperty<List<BusinessItem>>("DocumentLineAllocations").Exists(w => w.Properties.Exists(q => (q.Name.Equals("WMSLineNum") || q.Name.Equals("LineType")) && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[BinPropertyTypeNames.WMSLineNum]) && w.GetValue<string>("LineType").Equals(lType))))
                {
                    foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineAllocations").Where(w => w.Properties.Exists(q => (q.Name.Equals("WMSLineNum") || q.Name.Equals("LineType")) && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[BinPropertyTypeNames.WMSLineNum]) && w.GetValue<string>("LineType").Equals(lType))))
                    {
                        // The quantity is overwritten on parameter allocations as well as item
                        // allocations.
                        bin[BPP.Quantity] = docQuantity;
                        if (!batchOrSerial.IsEmpty())
                        {
                            switch (lTyp)
                            {
                                case ActionLineType.Item:
                                    {
                                        // For item lines, a LotNumbers property on the line
                                        // selects the lot branch.
                                        if (line.Properties.Exists(b => b.Name.EqualsICIC("LotNumbers")))
                                        {
                                            var batch = bin.Properties.GetProperty<List<BusinessItem>>("LotNumbers").FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("LotNumber")) && b.GetValue<string>("LotNumber").EqualsICIC(batchOrSerial[0]));
                                            if (batch != null) batch[BPP.Quantity] = docQuantity;
                                        }
                                        else
                                        {
                                            var serial = bin.Properties.GetProperty<List<BusinessItem>>("SerialNumbers").FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("SerialNumber")) && b.GetValue<string>("SerialNumber").EqualsICIC(batchOrSerial[0]));
                                            if (serial != null) serial[BPP.Quantity] = docQuantity;
                                        }
                                        break;
                                    }

                                case ActionLineType.Parameters:
                                    {
                                        // Parameter allocations store the first batchOrSerial
                                        // value as their ParameterValue instead of adjusting lot
                                        // or serial entries.
                                        bin[BPP.ParameterValue] = batchOrSerial[0];
                                        break;
                                    }
                            }
                        }
                    }
                    // Processing stops after the first line that had a matching allocation.
                    break;
                }
                else
                {
                    //add new allocation
                    switch (lTyp)
                    {
                        case ActionLineType.Item:
                            {
                                // An item line without a matching allocation receives one built
                                // from the SU action and docQuantity.
                                AppendAllocationToExistingDocument(line, suactionLine, docQuantity, batchOrSerial);
                                break;
                            }
                        case ActionLineType.Parameters:
                            {
                                // A parameter line receives an allocation carrying
                                // batchOrSerial[0]. The loop continues afterwards, so later lines
                                // of the same item and type can also receive one.
                                AppendAllocationToParameter(line, suactionLine, batchOrSerial[0]);
                                break;
                            }
                    }
                }
            }

            var result = baseProxy.DoAction(pr, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            baseProxy.AssignIDProperties(result, pr);
        }

        /// <summary>
        /// Follows the same steps as UpdateSubcontractingReturnLocation, but for the subcontracting
        /// receipt. The document is loaded by the operation labor movement entry, and the
        /// labor-movement line-type codes are used.
        /// </summary>
        public void UpdateSubcontractingReceiptLocation(CommonParams cp, string itemCode, double docQuantity, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            // The receipt entry is read from headerBI as an object and converted with ToString
            // before loading.
            var pr = baseProxy.GetDocument(DocumentTypeConstants.SubcontractingReceipt, headerBI.GetValue<object>(BinPropertyTypeNames.OperationLaborMovementEntry, string.Empty).ToString());
            var suactionLine = cp.AuthInfo._wmsProxy.GetSUActionById(GetInt(headerBI[BinPropertyTypeNames.SUActionID]));
            var distNumberInSU = suactionLine.BinAllocationProperties.Exists(q => q.Name.EqualsICIC("DistNumber")) == true ? suactionLine.BinAllocationProperties.GetValue<string>("DistNumber") : string.Empty;
            var lTypWMSVal = headerBI.GetValue<int>(BinPropertyTypeNames.ActionLineType);
            var lTyp = (ActionLineType)lTypWMSVal;
            var lType = string.Empty;

            // Item and Parameters map to the labor-movement line types. Other values leave lType
            // empty.
            switch (lTyp)
            {
                case ActionLineType.Item:
                    {
                        lType = ProcessForce.API.DocumentPropertyConstants.OperationLaborMovementItemLineType;
                        break;
                    }
                case ActionLineType.Parameters:
                    {
                        lType = ProcessForce.API.DocumentPropertyConstants.OperationLaborMovementParametersLineType;
                        break;
                    }
            }

            var lines = pr.Properties.GetProperty<List<BusinessItem>>("Lines");
            for (int i = 0; i < lines.Count; i++)
            {
                if (!(lines[i].GetValue<string>("ItemCode").Equals(itemCode) && lines[i].GetValue<string>("LineType").Equals(lType)))
                    continue;
                var line = lines[i];
                // An allocation must carry the header's WMSLineNum and the mapped LineType to be
                // updated.
                if (line.Properties.GetProperty<List<BusinessItem>>("DocumentLineAllocations").Exists(w => w.Properties.Exists(q => (q.Name.Equals("WMSLineNum") || q.Name.Equals("LineType")) && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[BinPropertyTypeNames.WMSLineNum]) && w.GetValue<string>("LineType").Equals(lType))))
                {
                    foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineAllocations").Where(w => w.Properties.Exists(q => (q.Name.Equals("WMSLineNum") || q.Name.Equals("LineType")) && w.GetValue<int>("WMSLineNum") == GetInt(headerBI[BinPropertyTypeNames.WMSLineNum]) && w.GetValue<string>("LineType").Equals(lType))))
                    {
                        // The allocation quantity is overwritten with docQuantity.
                        bin[BPP.Quantity] = docQuantity;
                        if (!batchOrSerial.IsEmpty())
                        {
                            switch (lTyp)
                            {
                                case ActionLineType.Item:
                                    {
                                        if (line.Properties.Exists(b => b.Name.EqualsICIC("LotNumbers")))
                                        {
                                            var batch = bin.Properties.GetProperty<List<BusinessItem>>("LotNumbers").FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("LotNumber")) && b.GetValue<string>("LotNumber").EqualsICIC(batchOrSerial[0]));
                                            if (batch != null) batch[BPP.Quantity] = docQuantity;
                                        }
                                        else
                                        {
                                            var serial = bin.Properties.GetProperty<List<BusinessItem>>("SerialNumbers").FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("SerialNumber")) && b.GetValue<string>("SerialNumber").EqualsICIC(batchOrSerial[0]));
                                            if (serial != null) serial[BPP.Quantity] = docQuantity;
                                        }
                                        break;
                                    }

                                case ActionLineType.Parameters:
                                    {
                                        // On parameter allocations, the first batchOrSerial value
                                        // becomes the ParameterValue.
                                        bin[BPP.ParameterValue] = batchOrSerial[0];
                                        break;
                                    }
                            }
                        }
                    }
                    // Only the first line with a matching allocation is updated.
                    break;
                }
                else
                {
                    //add new allocation
                    switch (lTyp)
                    {
                        case ActionLineType.Item:
                            {
                                // Item lines without a matching allocation get one from the SU
                                // action.
                                AppendAllocationToExistingDocument(line, suactionLine, docQuantity, batchOrSerial);
                                break;
                            }
                        case ActionLineType.Parameters:
                            {
                                // Parameter lines without a matching allocation get one carrying
                                // batchOrSerial[0].
                                AppendAllocationToParameter(line, suactionLine, batchOrSerial[0]);
                                break;
                            }
                    }
                }
            }

            var result = baseProxy.DoAction(pr, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            baseProxy.AssignIDProperties(result, pr);
        }

        /// <summary>
        /// Updates every allocation on the first receipt line that matches item, DocEntry and line
        /// type, with no WMSLineNum filter. Each allocation's quantity becomes docQuantity. On item
        /// lines the lot or serial entry matching batchOrSerial[0] is also set, and on parameter
        /// lines ParameterValue is set.
        /// </summary>
        public void UpdateSubcontractingReceiptBatchLocationInfo(CommonParams cp, string itemCode, double docQuantity, BusinessItem headerBI, string[] batchOrSerial = null)
        {
            var baseProxy = cp.AuthInfo._baseProxy;
            var pr = baseProxy.GetDocument(DocumentTypeConstants.SubcontractingReceipt, headerBI.GetValue<object>(BinPropertyTypeNames.OperationLaborMovementEntry, string.Empty).ToString());
            var suactionLine = cp.AuthInfo._wmsProxy.GetSUActionById(GetInt(headerBI[BinPropertyTypeNames.SUActionID]));
            var distNumberInSU = suactionLine.BinAllocationProperties.Exists(q => q.Name.EqualsICIC("DistNumber")) == true ? suactionLine.BinAllocationProperties.GetValue<string>("DistNumber") : string.Empty;
            var lTypWMSVal = headerBI.GetValue<int>(BinPropertyTypeNames.ActionLineType);
            var lTyp = (ActionLineType)lTypWMSVal;
            var lType = string.Empty;

            switch (lTyp)
            {
                case ActionLineType.Item:
                    {
                        lType = ProcessForce.API.DocumentPropertyConstants.OperationLaborMovementItemLineType;
                        break;
                    }
                case ActionLineType.Parameters:
                    {
                        lType = ProcessForce.API.DocumentPropertyConstants.OperationLaborMovementParametersLineType;
                        break;
                    }
            }

            var lines = pr.Properties.GetProperty<List<BusinessItem>>("Lines");
            // The header's labor movement entry is read as an int and must equal the line's
            // DocEntry for the line to be selected.
            var opLaborMovementEntry = headerBI.GetValue<int>(BPP.OperationLaborMovementEntry);

            for (int i = 0; i < lines.Count; i++)
            {
                // All three conditions must hold: item, DocEntry and mapped line type.
                if (!(lines[i].GetValue<string>("ItemCode").Equals(itemCode) && lines[i].GetValue<int>("DocEntry").Equals(opLaborMovementEntry) && lines[i].GetValue<string>("LineType").Equals(lType)))
                    continue;
                var line = lines[i];

                // Every allocation on the line is rewritten.
                foreach (var bin in line.Properties.GetProperty<List<BusinessItem>>("DocumentLineAllocations"))
                {
                    bin[BPP.Quantity] = docQuantity;

                    // batchOrSerial[0] is read directly, so the array must hold an element. An
                    // empty first value leaves only the quantity changed.
                    if (!string.IsNullOrEmpty(batchOrSerial[0]))
                    {
                        switch (lTyp)
                        {
                            case ActionLineType.Item:
                                {
                                    // For item lines, a LotNumbers property on the line selects
                                    // lot handling, otherwise serials are searched.
                                    if (line.Properties.Exists(b => b.Name.EqualsICIC("LotNumbers")))
                                    {
                                        var batch = bin.Properties.GetProperty<List<BusinessItem>>("LotNumbers").FirstOrDefault(b =>
                                                b.Properties.Exists(w => w.Name.Equals("LotNumber")) &&
                                                b.GetValue<string>("LotNumber").EqualsICIC(batchOrSerial[0]));
                                        // A lot entry that is not found is skipped.
                                        if (
                                            batch !=
                                            null) batch[BPP.Quantity] = docQuantity;
                                    }
                                    else
                                    {
                                        var serial = bin.Properties.GetProperty<List<BusinessItem>>("SerialNumbers").FirstOrDefault(b => b.Properties.Exists(w => w.Name.Equals("SerialNumber")) && b.GetValue<string>("SerialNumber").EqualsICIC(batchOrSerial[0]));
                                        if (serial != null) serial[BPP.Quantity] = docQuantity;
                                    }
                                    break;
                                }

                            case ActionLineType.Parameters:
                                {
                                    // Parameter allocations take the first batchOrSerial value as
                                    // their ParameterValue.
                                    bin[BPP.ParameterValue] = batchOrSerial[0];
                                    break;
                                }
                        }
                    }
                }
                // The loop stops after the first matching line whether or not any allocation
                // existed.
                break;
            }

            // The receipt is saved once. An error result becomes a WebApiException, and on success
            // the returned IDs are copied onto pr.
            var result = baseProxy.DoAction(pr, ActionType.Update);
            if (CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException.TryParseError(result, out CylaLia.WebAPI.Tools.ExceptionHandling.WebAPIErrorContainer errMsg))
                throw new CylaLia.WebAPI.Tools.ExceptionHandling.WebApiException(errMsg.message, (StatusCode)errMsg.errorCode);
            baseProxy.AssignIDProperties(result, pr);
        }
    }
}
