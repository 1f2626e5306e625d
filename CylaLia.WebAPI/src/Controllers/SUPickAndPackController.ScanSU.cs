/*
 * Storage-unit pick-and-pack endpoints. ScanSU resolves a scanned SU code and sends it, with the
 * current and source workflow positions, to the storage-unit manager. PartialSUItemListScan
 * decodes an item, batch or serial scan and matches it to a line in the SU business item's first
 * child list. It then returns an error or a line-selection prompt, or it raises the line's
 * SelectedQty and either saves at once or hands off to EditSUPartialLineQty. Business items are
 * shared through the session, keyed by WorkflowID or biUid, with the pick order under
 * "PFPICKORDER". PrepareListItemFromBaseDoc lets the manager fill the list item from the order and
 * returns it as JSON.
 */
using CylaLia.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : BaseController
    {
        [HttpPut]
        [Route("api/supickandpack/scanaddsu")]
        [SupportedScanningSegments(new string[] { "SUCode",
            "SSCC" })]
        public IHttpActionResult ScanSU(ScannerPlaceholder scannerData)
        {
            // Parse must run before any of the barcoder's getters, which read the parsed segments.
            var barcoder = BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, this.Connection.Token, this.Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawData);

            var suCode = barcoder.GetSUIdentifier();
            // The decoded identifier is mapped to an SU code through the connection; if that gives
            // nothing, the raw scanner value is used instead.
            suCode = CylaLia.Base.Extensions.SU.SUExtensions.GetSUCode(this.Connection, suCode);

            if (string.IsNullOrEmpty(suCode))
                suCode = scannerData.ScannerData.ScannerValue;

            if (scannerData.BusinessItem == null)
                scannerData.BusinessItem = scannerData.PlaceHolder.BusinessItems[0];

            var position = scannerData.BusinessItem.WorkflowID;
            // In both branches this takes the WorkflowID of the last placeholder item, which is
            // the second item when there are two; with a single item it equals position.
            var sourcePosition = scannerData?.PlaceHolder?.BusinessItems?.Count == 2 ? scannerData.PlaceHolder.BusinessItems[1].WorkflowID : scannerData?.PlaceHolder?.BusinessItems?.LastOrDefault().WorkflowID;

            if (string.IsNullOrEmpty(sourcePosition))
                sourcePosition = scannerData.BusinessItem.GetValue<string>("WorkflowParentID", string.Empty);

            var resp = ControllerTools.StorageUnit.Manager.ProcessSuDetails(this.Connection, this.Request, scannerData.BusinessItem, suCode, position, sourcePosition, "3", -1, this.Session);

            return Content(HttpStatusCode.OK, resp);
        }


        [HttpPut]
        [Route("api/supickandpack/scansuitemlist")]
        [SupportedScanningSegments(new string[] { "ItemCode",
            "BatchNumber",
            "SerialNumber",
            "Quantity" })]
        public IHttpActionResult PartialSUItemListScan(ScannerPlaceholder scannerData, string biUid)
        {
            // -1 means no line has been chosen yet, which triggers the lookup below; a client
            // choosing from the options prompt comes back with wmsLineNum in the query string.
            int lineid = -1;

            // If no item is posted, the session copy under biUid is used; otherwise the session
            // copy under its WorkflowID is preferred, falling back to the posted item.
            var value = scannerData.BusinessItem;
            if (value == null)
                value = Session.Get<BusinessItem>(biUid);
            else
                value = Session.Get<BusinessItem>(value.WorkflowID) ?? value;

            // The same key is passed to the select-line response, so the client's chosen line
            // returns under this name; int.Parse throws on a non-numeric value.
            var qryStrWMSLine = "wmsLineNum";
            var qryStrVal = Request.GetQueryString(qryStrWMSLine);
            if (!string.IsNullOrEmpty(qryStrVal))
                lineid = int.Parse(qryStrVal);

            double suPackedQty = 0;
            double selectedQty = 0;
            var autoBaseDoc = false;
            SubBusinessItemContainer selectedBILine = null;
            var barcoder = BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, this.Connection.Token, this.Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawData);
            var itemCode = barcoder.GetItemCodeIdentifier();
            itemCode = this.Connection.GetItemCode(itemCode, "");

            selectedQty = barcoder.GetQuantity();
            var batchNumber = barcoder.GetBatch();

            // A serial number is kept in batchNumber and forces the quantity to 1, since one
            // serial is one unit.
            if (string.IsNullOrEmpty(batchNumber))
            {
                batchNumber = barcoder.GetSerial();

                if (!string.IsNullOrEmpty(batchNumber))
                    selectedQty = 1;
            }

            // Because of the else-if, the raw value is tried as a batch only when it was not taken
            // as an item code; BatchAbs > 0 means it matches a batch of itemCode.
            if (string.IsNullOrEmpty(itemCode) && this.Connection.ItemExists(scannerData.ScannerData.ScannerValue))
                itemCode = scannerData.ScannerData.ScannerValue;
            else if (string.IsNullOrEmpty(batchNumber) && this.Connection.BatchAbs(itemCode, scannerData.ScannerData.ScannerValue) > 0)
                batchNumber = scannerData.ScannerData.ScannerValue;

            // When the line comes from the query string, this block is skipped, so selectedBILine
            // stays null and autoBaseDoc stays false.
            if (lineid == -1)
            {
                var rows = GetLinesFromScan(value, itemCode, batchNumber);

                if (rows.Count() == 0)
                {
                    return ResponseMessage(ResponseTools.GetErrorResponse("Item not found"));
                }
                else
                {
                    // With a single match, its line number is used and any missing item code or
                    // batch is filled from that row.
                    if (rows.Count() == 1)
                    {
                        lineid = rows.First()["WMSLineNum"];

                        if (string.IsNullOrEmpty(itemCode))
                            itemCode = rows.First()["ItemCode"];

                        if (string.IsNullOrEmpty(batchNumber))
                            batchNumber = rows.First()["DistNumber"];

                    }
                    else
                    {
                        // With several matches, the client gets a prompt listing line number, item
                        // name and batch, and must call again with wmsLineNum.
                        var resp = ResponseTools.GetOptionsSelectLineItemResponse(
                            this.Translator,
                            rows,
                            qryStrWMSLine,
                            this.Translator.Translate("Select line:"),
                            "WMSLineNum", "ItemName", "DistNumber");
                        return ResponseMessage(resp);

                    }

                    selectedBILine = value.Childs[0].Properties[lineid];
                    // A scanned batch must match the line's DistNumber, compared ignoring case.
                    if (!string.IsNullOrEmpty(batchNumber) && !selectedBILine.GetValue<string>("DistNumber").EqualsICIC(batchNumber))
                        return ResponseMessage(ResponseTools.GetErrorResponse(this.Translator.Translate("The selected Batch is not in this SU")));

                    // The old quantity is kept so the catch block below can restore it if saving
                    // fails.
                    selectedBILine["BeforeSelectedQty"] = selectedBILine["SelectedQty"];

                    // A scan without a quantity selects the whole line quantity; otherwise the
                    // scan adds to it, e.g. SelectedQty 2 plus a scanned 3 gives 5.
                    selectedBILine["SelectedQty"] = selectedQty == 0 ? selectedBILine["Quantity"] : selectedBILine["SelectedQty"] + selectedQty;
                    suPackedQty = selectedBILine["SelectedQty"];

                    // Saving happens at once only when item, batch or serial, and a non-zero
                    // quantity are all known; serial scans meet the quantity part through the
                    // forced 1.
                    autoBaseDoc = !string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(batchNumber) && selectedQty != 0;
                }




            }

            // The order goes at index 0 and the SU item at index 1, the same layout
            // PrepareListItemFromBaseDoc reads.
            var ph = new BusinessItemPlaceholder();
            ph.BusinessItems.Add(Session.Get<BusinessItem>("PFPICKORDER"));
            ph.BusinessItems.Add(value);
            ph.BusinessItems[1]["GoNextAfterScan"] = !autoBaseDoc;
            if (autoBaseDoc)
            {
                try
                {
                    value["WMSLineNum"] = lineid;
                    // The line number is stored on the item before saving, so the save step can
                    // find which line to update.
                    SaveEditSUPartialLineQty(ph, biUid, suPackedQty);
                }
                catch (Exception)
                {
                    // On failure, SelectedQty is restored and the temporary property is removed
                    // before rethrowing, leaving the session item as it was.
                    if (selectedBILine.Properties.Exists(k => k.Name.EqualsICIC("BeforeSelectedQty")))
                    {
                        selectedBILine["SelectedQty"] = selectedBILine["BeforeSelectedQty"];
                        selectedBILine.Properties.RemoveAll(k => k.Name.EqualsICIC("BeforeSelectedQty"));
                    }
                    throw;
                }
                // The placeholder slot is reloaded from the session after the save; the response
                // body is the edited item itself.
                ph.BusinessItems[1] = Session.Get<BusinessItem>(biUid);
                return Content(HttpStatusCode.OK, value);
            }
            else
                return EditSUPartialLineQty(ph, biUid, lineid, "", selectedQty);
        }

        /// <summary>
        /// Filters the first child list by ItemCode and/or DistNumber, ignoring case; if both are
        /// empty, every line is returned. The result is a lazy query, so each Count or First call
        /// enumerates it again.
        /// </summary>
        private static IEnumerable<SubBusinessItemContainer> GetLinesFromScan(BusinessItem value, string itemCode, string distNumber)
        {
            IEnumerable<SubBusinessItemContainer> rows = null;
            if (!string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(distNumber))
                rows = value.Childs[0].Properties.Where(
                    ln => ln["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) == true
                         && ln["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase) == true);
            else if (!string.IsNullOrEmpty(itemCode) && string.IsNullOrEmpty(distNumber))
                rows = value.Childs[0].Properties.Where(
                    ln => ln["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) == true);
            else if (string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(distNumber))
                rows = value.Childs[0].Properties.Where(
                    ln => ln["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase) == true);

            else
                rows = value.Childs[0].Properties;

            return rows;
        }


        [HttpPut]
        [Route("api/SUPickAndPack/ScannerPrepareListItemFromBaseDoc")]
        public HttpResponseMessage ScannerPrepareListItemFromBaseDoc(ScannerPlaceholder scannerData)
        {
            // Takes only the placeholder from the scanner payload and handles it like the plain
            // endpoint.
            return PrepareListItemFromBaseDoc(scannerData.PlaceHolder);
        }

        [HttpPut]
        [Route("api/SUPickAndPack/PrepareListItemFromBaseDoc")]
        public HttpResponseMessage PrepareListItemFromBaseDoc(BusinessItemPlaceholder bi)
        {
            var retVal = new HttpResponseMessage();

            var validItmGrpList = this.Connection;

            // At least two items are required: the order at index 0 and the list at index 1.
            var biSUPickAndPackOrder = bi.BusinessItems[0];
            var biSUPickAndPackList = bi.BusinessItems[1];

            // The manager fills the list item in place, and that item is then serialized with the
            // default 200 status.
            ControllerTools.StorageUnit.Manager.PrepareListItemFromBaseDocSUPickAndPack(validItmGrpList, biSUPickAndPackOrder, biSUPickAndPackList);

            retVal.Content = new ObjectContent<BusinessItem>(biSUPickAndPackList, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return retVal;
        }
    }
}
