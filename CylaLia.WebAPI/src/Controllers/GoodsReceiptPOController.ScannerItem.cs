/*
 * Exposes the goods receipt PO scanner endpoints, which apply a parsed barcode scan to a document
 * business item and return that item as JSON. A barcode decoder is chosen for each request and
 * given the raw scan, and then HandleScan updates the document. The client sends the last broken
 * item at index 0 and the document at index 1, or at index 2 when three items are sent. The
 * storage info endpoint first lets the user pick an existing batch or serial line, then either
 * opens that line for editing or adds a new subline. A static helper resolves an item inside a
 * licence plate (SU), or appends an empty copy of it there.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Web.Http;
using System.Data;

using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;

using CylaLia.WebAPI.Tools;

using CylaLia.WMS.API.Services;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;



using CylaLia.Barcode.Decoder;


using CylaLia.Base.Extensions;

using NLog;
using Logger = NLog.Logger;
using CylaLia.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Method tries to get item from SU or adds: new line, quantity is 0 and not from SU!
        /// </summary>
        private static SubBusinessItemContainer SelectOrAddEmptyItemFromSU(BusinessItem to, BusinessItem from, SubBusinessItemContainer itm, string SUCodeFromItem = "")
        {
            // get SU Code of Item from or param
            if (string.IsNullOrEmpty(SUCodeFromItem) && from.Header.Exists(k => k.Name.EqualsICIC("SUCode")) && !string.IsNullOrEmpty((string)from.Header["SUCode"]))
                SUCodeFromItem = (string)from.Header["SUCode"];

            // Without an SU code, from the parameter or from the source header, itm is returned
            // unchanged.
            if (!string.IsNullOrEmpty(SUCodeFromItem))
            {
                // If no licence plate with that code is found in the target, itm is returned
                // unchanged.
                var su = DocumentsTools.FindLicencePlate(to, SUCodeFromItem);
                if (su != null)
                {
                    // Values on the source item win, and itm's values are used only when the
                    // source's value is null.
                    string itemCode = from?["ItemCode"] ?? itm["ItemCode"];
                    long wmslinenum = from?["WMSLineNum"] ?? itm["WMSLineNum"];

                    // A line matches only when both WMSLineNum and ItemCode (case-insensitive)
                    // agree, and the first match is taken.
                    var filteredLinmes = su.Childs[0].Properties.Where(k => k.GetValue<int>("WMSLineNum") == wmslinenum && k.GetValue<string>("ItemCode").EqualsICIC(itemCode)).FirstOrDefault();

                    if (filteredLinmes != null)
                    {
                        // The caller now works on the line stored inside the SU, and the flag
                        // marks it as coming from there.
                        itm = filteredLinmes;
                        itm["ItemFromSU"] = true;
                    }
                    else
                    {
                        // The copy leaves the caller's itm untouched, and resetting quantities and
                        // clearing allocations, sublines and batches makes the new SU line start
                        // empty.
                        itm = (SubBusinessItemContainer)itm.Clone();
                        itm["ItemType"] = "IT";
                        itm["Quantity"] = 0d;
                        itm["QuantityBaseUnits"] = 0d;
                        itm.BinAllocations.Clear();
                        itm.SubLines.Clear();
                        itm.BatchNumbers.Clear();
                        su.Childs[0].Properties.Add(itm);
                        // The element is re-read from the collection, so the returned reference is
                        // the one the SU holds.
                        itm = su.Childs[0].Properties.LastOrDefault();

                        // Renumbering after the add gives the appended line a WMSLineNum in
                        // sequence with the other lines of the SU.
                        SUPickAndPackTools.RenumerateWMSLineNumSU(su);
                    }
                }
            }

            return itm;
        }
        #region Scanner
        [HttpPut]
        [Route("api/GoodsReceiptPO/Scanner/NewSubLine")]
        [SupportedScanningSegments(new string[] { "BatchNumber", "SerialNumber", "ProductionDate", "ExpiryDate", "BestBefore",
                        "BinOrWhs", "AdditionalItemIdentification", "Quantity" })]
        public HttpResponseMessage ScannerNewSubLine(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = this.Connection;

            // The decoder must parse the raw data before HandleScan reads its segments.
            var Barcoder = BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, conn.Token, conn.IsHana);
            Barcoder.Parse(scannerData.ScannerData.RawData);

            var lastBrokenBI = scannerData.PlaceHolder.BusinessItems[0];
            var documentBI = scannerData.PlaceHolder.BusinessItems[1];

            HandleScan(conn, Barcoder, lastBrokenBI, documentBI, scannerData.ScannerData.RawDataString);
            // The body is the document item after HandleScan has changed it, not the last broken
            // item.
            resp.Content = new ObjectContent<BusinessItem>(documentBI, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/GoodsReceiptPO/Scanner/StorageInfo")]
        [SupportedScanningSegments(new string[] { "BatchNumber", "SerialNumber", "BinOrWhs" })]
        public HttpResponseMessage ScannnerStorageInfo(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "")
        {
            // The public overload only picks the decoder and hands it on.
            var _Barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            return ScannnerStorageInfo(scannerData, _Barcoder, scannerAdditionalInfo);
        }


        private HttpResponseMessage ScannnerStorageInfo(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder, string scannerAdditionalInfo = "")
        {
            HttpResponseMessage resp = new HttpResponseMessage(HttpStatusCode.OK);

            // A null decoder falls back to the controller's own Decoder.
            var _Decoder = preferredDecoder == null ? this.Decoder : preferredDecoder;
            var conn = this.Connection;

            /*
             * [0] Last Broken business Item - Placeholder.BusinessItems
             * [1] Document Business Item - Placeholder.BusinessItems
             * 
             * [2] If exists - Structure I
             */

            // Document Business Item
            BusinessItem DocumentBusinessItem = null;

            // With three items, index 2 is used as the document, while index 0 stays the last
            // broken item below.
            if (scannerData.PlaceHolder.BusinessItems.Count() == 3)
            {
                // Document Business Item
                DocumentBusinessItem = scannerData.PlaceHolder.BusinessItems[2];
            }
            else
            {
                // Document Business Item
                DocumentBusinessItem = scannerData.PlaceHolder.BusinessItems[1];
            }

            string type = (string)DocumentBusinessItem["Type"];

            string distNumber = "";

            // Resolves DistNumber
            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                distNumber = _Decoder.GetBatch();
            else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                distNumber = _Decoder.GetSerial();
            else distNumber = scannerData.ScannerData.ScannerValue;

            var ItemCode = (string)DocumentBusinessItem["ItemCode"];

            // A scan equal to the item code is the item itself, so the empty dist number matches
            // lines that have none.
            if (!string.IsNullOrEmpty(ItemCode)
                && ItemCode.EqualsICIC(_Decoder.RawData))
                distNumber = string.Empty;

            // The query is lazy and runs again on each Count call, matching dist numbers
            // case-insensitively.
            var rowsWithDistNumber = DocumentBusinessItem.Childs[0].Properties.Where(
                                    bt => bt.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));

            // ASK FOR ADDITIONAL INFO
            if (string.IsNullOrEmpty(scannerAdditionalInfo))
            {
                bool addNew = false;

                // Because addNew is set for exactly one match, one match or several both lead to
                // the options response, and only zero matches fall through.
                if (rowsWithDistNumber.Count() == 1)
                {
                    addNew = true;
                }

                if (rowsWithDistNumber.Count() > 1 || addNew)
                {
                    // The client is asked to choose a line, and its choice comes back as
                    // scannerAdditionalInfo, keyed by LineId.
                    return ResponseTools.GetOptionsSelectLineBatchToEditResponse("LineId", rowsWithDistNumber, Translator);
                }
            }
            else if (!scannerAdditionalInfo.Equals("AddNew"))
            {
                // Any value other than "AddNew" is taken as a line id, so non-numeric text throws
                // a FormatException here.
                int lineId = int.Parse(scannerAdditionalInfo);

                // The chosen line is opened for editing (SetEditLineQty takes the line, not the scan's values).
                return SetEditLineQty(DocumentBusinessItem, lineId);
            }

            // This step is reached when nothing matched or "AddNew" was chosen, and
            // BeforeAddNewSubLine runs before the scan is applied.
            BeforeAddNewSubLine(DocumentBusinessItem);
            HandleScan(Connection, _Decoder, scannerData.PlaceHolder.BusinessItems[0], DocumentBusinessItem, scannerData.ScannerData.RawDataString);
            resp.Content = new ObjectContent<BusinessItem>(DocumentBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        [HttpPut]
        [Route("api/GoodsReceiptPO/Scanner/ProcessItemWorkflow")]
        public HttpResponseMessage ScannnerProcessItemWorkflow(ScannerPlaceholder scannerData, bool ignoreQuestion = false, string printerName = "")
        {
            try
            {
                // Both a non-success status and any exception are replaced by an error response
                // with an empty message, so no details reach the client.
                HttpResponseMessage response = ProcessItemWorkflow(scannerData.PlaceHolder, ignoreQuestion, printerName);

                if (!response.IsSuccessStatusCode)
                    response = ResponseTools.GetErrorResponse("");

                return response;
            }
            catch (Exception)
            {
                HttpResponseMessage errorResponse = ResponseTools.GetErrorResponse("");
                return errorResponse;
            }
        }

        [HttpPut]
        [Route("api/GoodsReceiptPO/Scanner/RefreshItemData")]
        public HttpResponseMessage ScannnerRefreshItemData(ScannerPlaceholder scannerData)
        {
            // This call passes the placeholder straight to RefreshItemData and returns its
            // response unchanged.
            return RefreshItemData(scannerData.PlaceHolder);
        }
        #endregion
    }
}
