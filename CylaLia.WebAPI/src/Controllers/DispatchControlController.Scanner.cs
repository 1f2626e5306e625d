/*
 * Handles dispatch-control scans. Scanner decodes the raw scan and first tests whether it names an
 * existing SU; if so, it checks the SU against the current document and returns the updated
 * business item. Otherwise it resolves an item code and either hands a single matching line to
 * Workflow or returns a choice of lines. ScannerBatchList turns a scan into a batch number, finds
 * the matching line and passes the business item to SetQuantity.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json.Serialization;
using System;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using static CylaLia.WebAPI.Tools.ResponseTools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class DispatchControlController : BaseController
    {
        [HttpPut]
        [Route("api/dispatchcontrol/scanner")]
        [SupportedScanningSegments(new string[] { "ItemCode", "BatchNumber", "SerialNumber", "SUCode", "SSCC" })]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "")
        {
            var businessItem = scannerData.BusinessItem;
            var decoder = BarcoderSelector.SelectBarcoder(base.Decoder, scannerData, Connection.Token, Connection.IsHana);
            var conn = Connection;
            string cardCode = businessItem["CardCode"];
            var batchNumber = "";
            // Parsing comes before every lookup below, so the SU code, batch and item identifier
            // are all read from this scan.
            decoder.Parse(scannerData.ScannerData.RawData);
            var suCode = LicensePlateManager.GetSUCodeFromScanner(decoder, decoder.RawData, conn);

            if (LicensePlateManager.SUExists(conn, suCode))
            {
                // An already confirmed SU is rejected before any field on the business item is
                // changed.
                if (DispatchControl.Manager.CheckIfSUAlreadyConfirmmed(conn, suCode)) { return GetErrorResponse("This SU already checked"); }
                DispatchControl.Manager.ClearSULogicFields(businessItem, CustomConfiguration);
                var lpManager = new CylaLia.Base.SU.SUManager(conn);
                var palette = lpManager.GetSU(suCode, true);
                string suItemCode;
                // The return value is stored as FirstItemCode, while the out value suItemCode is
                // what gets checked against the document.
                string itemName=VDAController.FindFirstItemInSU(palette,out suItemCode);
                businessItem["SUCode"] = suCode;
                businessItem["FirstItemCode"] = itemName;
                    // The SU fields are already written at this point, but on failure only an
                    // error goes back, not the changed item.
                    if (!DispatchControl.Manager.CheckIfSUExistInCurrentDocument(conn, suItemCode, businessItem["DocEntry"].ToString()))
                        return GetErrorResponse("SU not exist on current document");


                // SU scans end here and never reach the batch or item lookups below.
                var response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
                return response;

            }




            if (decoder.HasValue(SupportedApplicationIdentifier.Batch))
                batchNumber = decoder.GetBatch();


            // The item code is tried in order: decoded identifier with the card code, then the raw
            // scan, then the batch number, and the first non-empty result wins.
            var itemByIB = decoder.GetItemCodeIdentifier();
            var itemCode = ItemsExtensions.GetItemCode(Connection, itemByIB, cardCode);
            if (string.IsNullOrEmpty(itemCode))
                itemCode = ItemsExtensions.GetItemCode(Connection, decoder.RawData);
            if (string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(batchNumber))
                itemCode = ItemsExtensions.GetItemCode(conn, batchNumber);

            // With no resolved code or no child collection, control falls through to "Item not
            // found".
            if (!string.IsNullOrEmpty(itemCode) && businessItem.Childs.Count > 0)
            {
                // A non-empty value is parsed as the line number and skips all matching;
                // non-numeric text makes Int32.Parse throw.
                if (!string.IsNullOrEmpty(scannerAdditionalInfo))
                    return Workflow(businessItem, Int32.Parse(scannerAdditionalInfo));

                // Only the first child collection is searched, with a case-insensitive ItemCode
                // match.
                var editableLine = businessItem.Childs[0].Properties.Where<SubBusinessItemContainer>((pr) => { return pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase); });
                if (editableLine.Count() == 1)
                {
                    int WMSLineNum = editableLine.First().Properties["WMSLineNum"];
                    return Workflow(businessItem, WMSLineNum);
                }
                else if (editableLine.Count() > 1)
                {
                    // Several lines share the item, so they are narrowed to those with a sub-line
                    // whose DistNumber equals the batch; if none match, control falls through to
                    // "Item not found".
                    if (!string.IsNullOrEmpty(batchNumber))
                    {
                        var batchNumberLines = editableLine.Where(pr => pr.SubLines.Exists(prp => prp.Properties["DistNumber"].Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase)));
                        if (batchNumberLines.Count() == 1)
                            return Workflow(businessItem, batchNumberLines.First().Properties["WMSLineNum"]);
                        else if (batchNumberLines.Count() > 1)
                            return GetOptionsSelectLineItemToEditResponse(batchNumberLines, Translator);
                    }
                    else
                    {
                        // With no batch to narrow by, every line with this item is offered for
                        // selection.
                        return GetOptionsSelectLineItemToEditResponse(editableLine, Translator);
                    }
                }
            }

            return GetErrorResponse(Translator.Translate("Item not found"));
        }

        [HttpPut]
        [Route("api/dispatchcontrol/ScannerBatchList")]
        public HttpResponseMessage ScannerBatchList(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var businessItem = scannerData.BusinessItem;
            // The base decoder is used as is, without the BarcoderSelector step that Scanner uses.
            var decoder = base.Decoder;
            var conn = base.Connection;
            var batchNumber = "";
            decoder.Parse(scannerData.ScannerData.RawData);

            // A decoded batch identifier takes priority; the plain ScannerValue is used only if
            // the connection recognises it as a batch number.
            if (decoder.HasValue(SupportedApplicationIdentifier.Batch))
                batchNumber = decoder.GetBatch();
            else if (WarehouseExtensions.IsBatchNumber(conn, scannerData.ScannerData.ScannerValue))
                batchNumber = scannerData.ScannerData.ScannerValue;

            // Only the first child collection is searched, and the first case-insensitive
            // DistNumber match is used.
            var editableLine = businessItem.Childs[0].Properties.FirstOrDefault<SubBusinessItemContainer>((prp) => { return prp.Properties["DistNumber"].Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase); });
            if (editableLine == null)
            {
                return GetErrorResponse(Translator.Translate("Batch not found"));
            }
            else
            {
                // DistNumber is stored on the business item before SetQuantity receives it.
                businessItem["DistNumber"] = batchNumber;
                return SetQuantity(businessItem);
            }

        }
    }
}
