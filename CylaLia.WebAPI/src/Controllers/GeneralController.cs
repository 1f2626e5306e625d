/*
 * Applies one scanned item to a document held by the client and returns the updated document as
 * JSON. The request carries the document first and the scan second. The endpoint finds the
 * matching document line and adds the scanned quantity to it. It records the batch, serial or
 * plain quantity, bin allocation and license-plate placement, then copies user-defined fields. No
 * state is kept between calls, so the client must send back the returned document on its next scan
 * for quantities to keep adding up.
 */
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base.Tools;
using System.Net.Http;
using System.Net;
using System.Net.Http.Formatting;
using CylaLia.SAP;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.Base;
    using System.IO;

    [TimeActionFilter]
    public partial class GeneralController : BaseController
    {
        /// <summary>
        /// Expects at least two business items: index 0 is the document being built and index 1 is
        /// the scan. The response is either that document with 200 or a plain text message with
        /// 500.
        /// </summary>
        [HttpPut]
        [Route("api/general/processworkflow")]
        public HttpResponseMessage ProcessItemWorkflow([FromBody] BusinessItemPlaceholder items)
        {
            var document = items.BusinessItems[0];
            var scannedItem = items.BusinessItems[1];
            // When the scan is flagged as not savable, the document goes back untouched with 200,
            // so the client sees no change and no error.
            var canSave = scannedItem["CanSave"];
            if (canSave == false)
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ObjectContent<BusinessItem>(document, new JsonMediaTypeFormatter()) };

            var itemCode = (string)scannedItem["ItemCode"];
            // License-plate scans are only accepted for warehouse items; the check runs here,
            // before the document is touched, so a rejected scan leaves the document unchanged.
            if (scannedItem.Header.GetValue<bool>("LplEnabled"))
            {
                if (!CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.IsWarehouseItem(this.Connection, itemCode))
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("On license plate must be only warehouse items") };
                }
            }
            // The header item code is cleared on every request that reaches this point, including
            // when no line matches below.
            document.Header["ItemCode"] = "";
            // User-defined field names come from the first child business object's properties
            // flagged IsUdf; without any child object this stays null and the copy at the end is
            // skipped.
            IEnumerable<string> udfProperties = null;
            if (document.BusinessObject.Childs.Count > 0)
                udfProperties = document.BusinessObject.Childs[0].Properties.Where(pi => pi.IsUdf).Select(pi => pi.Name);
            var wmsLineNum = (int)scannedItem["WMSLineNum"];
            SubBusinessItemContainer targetLine = null;
            // A WMSLineNum of -1 means the scan names no line, so the first line with the same
            // item code, ignoring case, is used; otherwise the line is matched by its number. If
            // nothing matches, the document is returned with 200 and only the header item code
            // changed.
            if (wmsLineNum == -1)
                targetLine = document.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(scannedItem.Header["ItemCode"], System.StringComparison.InvariantCultureIgnoreCase));
            else
                targetLine = document.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);

            if (targetLine != null)
            {
                double docQty = targetLine.Properties["Quantity"];
                bool binEnabled = scannedItem.Header["BinEnabled"];
                double qty = 0;
                string distNum = "";
                int lineId = 0;

                // This container describes the scan as a sub-line and ends up either on the
                // document line or on a license-plate line. If Type is none of None, BN or SN, it
                // stays empty with qty 0 and lineId 0 and is still attached.
                SubBusinessItemContainer batch = new SubBusinessItemContainer();
                // Items without batch or serial management add the scanned quantity directly;
                // lineId -1 marks that there is no batch or serial entry to tie bin allocations
                // to.
                if (scannedItem.Header["Type"].ToString().Equals("None", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    qty = scannedItem.Header["Quantity"];
                    docQty += qty;
                    batch["Quantity"] = qty;
                    batch["DistNumber"] = "";
                    batch["AbsEntry"] = 0;
                    lineId = -1;
                }
                else if (scannedItem.Header["Type"].ToString().Equals("BN", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    qty = scannedItem.Header["Quantity"];
                    docQty += qty;
                    string batchNumber = (string)scannedItem.Header["BatchNumber"];
                    // The batch number is also stored on the document as its last batch, so the
                    // client can see the most recent batch used.
                    document["DocumentLastBatch"] = batchNumber;
                    string supplierBatch = scannedItem["SupplierBatch"];
                    var vendorMnfDate = scannedItem["VendorMnfDate"];
                    distNum = batchNumber;
                    batch = new SubBusinessItemContainer();
                    batch["DistNumber"] = batchNumber;
                    batch["Quantity"] = qty;
                    batch["SupplierBatch"] = supplierBatch;
                    batch["VendorMnfDate"] = vendorMnfDate;

                    // The extended batch attributes are copied only when the PF flag is set on the
                    // connection and the scan header carries a ConsumeDate property.
                    if (Connection.IsPFInstalled && scannedItem.Header.Count(p => p.Name.Equals("ConsumeDate", System.StringComparison.InvariantCultureIgnoreCase)) > 0)
                    {
                        batch["ExtendedBatches"] = true;
                        batch["ConsumeDate"] = scannedItem["ConsumeDate"];
                        batch["ExpiryDate"] = scannedItem["ExpiryDate"];
                        batch["ExpiryTime"] = scannedItem["ExpiryTime"];
                        batch["InspectionDate"] = scannedItem["InspectionDate"];
                        batch["LastInspectionDate"] = scannedItem["LastInspectionDate"];
                        batch["NextInspectionDate"] = scannedItem["NextInspectionDate"];
                        batch["QCStatus"] = scannedItem["QCStatus"];
                        batch["QCStatusStr"] = scannedItem["QCStatusStr"];
                        batch["Revision"] = scannedItem["Revision"];
                        batch["RevisionDscription"] = scannedItem["RevisionDscription"];
                        batch["SAPStatus"] = scannedItem["SAPStatus"];
                        batch["Status"] = scannedItem["Status"];
                        batch["StatusStr"] = scannedItem["StatusStr"];
                        batch["WarningConsumeDate"] = scannedItem["WarningConsumeDate"];
                        batch["WarningExpiryDate"] = scannedItem["WarningExpiryDate"];
                    }
                    lineId = targetLine.SubLines.Count - 1;
                    batch["LineId"] = lineId;

                    // Batches are merged by number, ignoring case. Scanning batch B twice with
                    // quantities 4 and 6 leaves one entry of 10 and reuses its LineId. Only a new
                    // number appends an entry.
                    SubBusinessItemContainer currentBatch =
                                        targetLine.BatchNumbers.FirstOrDefault(b => b["DistNumber"].Equals(batchNumber, System.StringComparison.InvariantCultureIgnoreCase));
                    if (currentBatch != null)
                    {
                        lineId = currentBatch["LineId"];
                        double lineQty = currentBatch["Quantity"];
                        lineQty += qty;
                        currentBatch["Quantity"] = lineQty;
                    }
                    else
                    {
                        SubBusinessItemContainer newBatchCont = new SubBusinessItemContainer();
                        newBatchCont["DistNumber"] = batchNumber;
                        newBatchCont["Quantity"] = qty;
                        newBatchCont["SupplierBatch"] = supplierBatch;
                        newBatchCont["VendorMnfDate"] = vendorMnfDate;
                        if (Connection.IsPFInstalled && scannedItem.Header.Count(p => p.Name.Equals("ConsumeDate", System.StringComparison.InvariantCultureIgnoreCase)) > 0)
                        {
                            newBatchCont["ExtendedBatches"] = true;
                            newBatchCont["ConsumeDate"] = scannedItem["ConsumeDate"];
                            newBatchCont["ExpiryDate"] = scannedItem["ExpiryDate"];
                            newBatchCont["ExpiryTime"] = scannedItem["ExpiryTime"];
                            newBatchCont["InspectionDate"] = scannedItem["InspectionDate"];
                            newBatchCont["LastInspectionDate"] = scannedItem["LastInspectionDate"];
                            newBatchCont["NextInspectionDate"] = scannedItem["NextInspectionDate"];
                            newBatchCont["QCStatus"] = scannedItem["QCStatus"];
                            newBatchCont["QCStatusStr"] = scannedItem["QCStatusStr"];
                            newBatchCont["Revision"] = scannedItem["Revision"];
                            newBatchCont["RevisionDscription"] = scannedItem["RevisionDscription"];
                            newBatchCont["SAPStatus"] = scannedItem["SAPStatus"];
                            newBatchCont["Status"] = scannedItem["Status"];
                            newBatchCont["StatusStr"] = scannedItem["StatusStr"];
                            newBatchCont["WarningConsumeDate"] = scannedItem["WarningConsumeDate"];
                            newBatchCont["WarningExpiryDate"] = scannedItem["WarningExpiryDate"];
                        }
                        targetLine.BatchNumbers.Add(newBatchCont);
                        // A new batch's lineId is its index in BatchNumbers: with two batches
                        // already present, the added one gets 2.
                        lineId = targetLine.BatchNumbers.Count - 1;
                        newBatchCont["LineId"] = lineId;
                    }
                }
                else if (scannedItem.Header["Type"].ToString().Equals("SN", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    // A serial scan always counts exactly one unit, whatever Quantity the header
                    // holds, and appends a new serial entry whose index becomes lineId.
                    docQty += 1;
                    qty = 1;
                    var serial = (string)scannedItem.Header["SerialNumber"];
                    distNum = serial;
                    SubBusinessItemContainer serialNumber = new SubBusinessItemContainer();
                    serialNumber["SerialNumber"] = serial;
                    targetLine.SerialNumbers.Add(serialNumber);
                    lineId = targetLine.SerialNumbers.Count - 1;
                    serialNumber["LineId"] = lineId;
                }

                targetLine.Properties["Quantity"] = docQty;
                // The line is marked completed once the running quantity reaches the open
                // quantity; with OpenQuantity 5, scans of 2 and 3 give 5 and set Completed to "1".
                if (docQty >= targetLine.GetValue<double>("OpenQuantity"))
                {
                    targetLine["Completed"] = "1";
                }
                // DisplayQty shows progress as counted over open, for example "3/5", with both
                // numbers formatted using the SAP quantity settings.
                targetLine.Properties["DisplayQty"] = string.Format("{0}/{1}", docQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), targetLine["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));

                if (binEnabled)
                {
                    // When the warehouse uses a receiving bin and the scan names no bin
                    // (BinAbsEntry 0 or less), no bin allocation is recorded, presumably leaving
                    // placement to the receiving bin.
                    var receivingBinEnabled = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.ReceivingBinEnabled(Connection, (string)scannedItem["WhsCode"]);
                    var binAbs = scannedItem.Header.GetValue<int>("BinAbsEntry");
                    if (!receivingBinEnabled || binAbs > 0)
                    {
                        // Allocations are keyed by bin and lineId, so the same batch scanned into
                        // the same bin accumulates. A different bin or batch adds a separate
                        // allocation carrying qty and lineId.
                        var BinAllocation = CylaLia.Base.Tools.BusinessItemTools.GetBinFromLine(targetLine, binAbs, lineId);
                        if (BinAllocation != null)
                        {
                            double binQty = BinAllocation["Quantity"];
                            binQty += qty;
                            BinAllocation["Quantity"] = binQty;
                        }
                        else
                        {
                            var batchC = new SubBusinessItemContainer();
                            batchC["BinAbsEntry"] = scannedItem.Header["BinAbsEntry"];
                            batchC["Quantity"] = qty;
                            batchC["LineId"] = lineId;
                            targetLine.BinAllocations.Add(batchC);
                        }
                    }
                }
                var onSu = scannedItem.Header.GetValue<bool>("LplEnabled");
                if (onSu)
                {
                    if (!CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.IsWarehouseItem(this.Connection, itemCode))
                    {
                        return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("On license plate must be only warehouse items") };
                    }
                    // Only one plate is filled at a time: the first plate whose Status is "O",
                    // ignoring case. A new plate is created and added to the document only when
                    // none is open.
                    LicensePlate lp = document.LicensePlates.FirstOrDefault(bb => bb["Status"].ToString().Equals("O", System.StringComparison.InvariantCultureIgnoreCase));
                    bool generateSSCC = false;
                    if (lp == null)
                    {
                        // An SSCC is requested for the new plate only if the scan header has an
                        // SSCC property with a non-empty value; that value is then stored on the
                        // plate.
                        generateSSCC = scannedItem.Header.Count(p => p.Name.Equals("SSCC", System.StringComparison.InvariantCultureIgnoreCase)) > 0;
                        generateSSCC = generateSSCC && !string.IsNullOrEmpty(scannedItem["SSCC"].ToString());
                        lp = LicensePlateManager.GetNewLicensePlate(Connection, generateSSCC, "CT_WMS_OSTU", whsCode: scannedItem["WhsCode"]);
                        lp["WhsCode"] = scannedItem["WhsCode"];
                        lp["BinAbs"] = scannedItem["BinAbsEntry"];
                        // The bin code is resolved from the scanned BinAbsEntry through the
                        // connection, alongside the raw absolute entry stored just above.
                        lp["BinCode"] = Connection.BinCode(scannedItem.Header.GetValue<int>("BinAbsEntry"));
                        // Each new plate gets a random file name from Path.GetRandomFileName.
                        lp["FileName"] = System.IO.Path.GetRandomFileName();
                        if (scannedItem.Header.Count(p => p.Name.Equals("SSCC", System.StringComparison.InvariantCultureIgnoreCase)) > 0 && !string.IsNullOrEmpty(scannedItem["SSCC"].ToString()))
                            lp["SSCC"] = scannedItem["SSCC"];
                        document.LicensePlates.Add(lp);
                    }

                    // A plate holds one line per item code, matched ignoring case. The first scan
                    // of an item creates a line with quantity 0 and the scan's management type,
                    // and every scan then adds qty to it.
                    var plateLine = lp.Childs[0].Properties.FirstOrDefault(ll => ll["ItemCode"].Equals(itemCode, System.StringComparison.InvariantCultureIgnoreCase));
                    if (plateLine == null)
                    {
                        plateLine = new SubBusinessItemContainer();
                        plateLine["ItemCode"] = targetLine["ItemCode"];
                        plateLine["Quantity"] = 0;
                        plateLine["ManType"] = scannedItem.Header["Type"];
                        lp.Childs[0].Properties.Add(plateLine);
                    }
                    plateLine["Quantity"] += qty;
                    // On a plate, the batch sub-line goes onto the plate line instead of the
                    // document line. The document line's Quantity was still increased above, so
                    // totals include plated stock.
                    plateLine.SubLines.Add(batch);
                }
                else
                {
                    targetLine.SubLines.Add(batch);
                }
                // The OnSU flag is set after the container has been attached; it records whether
                // this scan went onto a license plate.
                batch["OnSU"] = onSu;

                if (udfProperties != null)
                {
                    // Each user-defined field is copied from the scan header onto the matched
                    // line, so later scans overwrite earlier values.
                    foreach (var pName in udfProperties)
                        targetLine.Properties[pName] = scannedItem.Header[pName];
                }
            }

            // The whole document, including lines, batches, serials, bin allocations and license
            // plates, is serialized back as JSON for the client to send on its next scan.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ObjectContent<BusinessItem>(document, new JsonMediaTypeFormatter()) };
        }
    }
}
