/*
 * Removes one serial number from a line of a cached inventory transfer document and returns the
 * updated document as JSON. The request carries two items: the document, and a serial item giving
 * item code, WMS line number, serial, unit of measure and an optional storage unit code. The
 * document is swapped for its cached copy and the target line is located. Unless ignoreQuestion is
 * true, the caller gets a confirmation prompt instead, so removal takes a second call. That call
 * drops the serial, renumbers the remaining lines, recalculates quantities and writes the document
 * back to the cache.
 */
using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Net;
using CylaLia.Base.Extensions;
using OpenNETCF.IoC;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Controllers {
    public partial class InventoryTransfersController : BaseController {

        [HttpPut]
        [Route("api/inventoryTransfers/RemoveSerial")]
        public HttpResponseMessage RemoveSerial([FromBody] BusinessItemPlaceholder items, bool ignoreQuestion = false) {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var itemFromBinding = items.BusinessItems[0];
            var boCache = RootWorkItem.Services.Get<IBOCacheService>();
            // Edits are made on the cached instance, so the later UpdateBO stores them.
            itemFromBinding = boCache.GetCachedBO((BusinessItem)itemFromBinding);
            var serialItem = items.BusinessItems[1];
            string itemCode = serialItem["ItemCode"];
            int wmsLineNum = serialItem.Header.GetValue<int>("WMSLineNum");
            string serial = serialItem["DistNumber"];
            string uom = serialItem["UoM"];
            string SUCode = serialItem.Header.Exists(k => k.Name.EqualsICIC("SUCode")) ? serialItem["SUCode"] : string.Empty;
            SubBusinessItemContainer line = null;

            // A negative WMSLineNum skips this lookup; a failed or skipped match falls back to the
            // first line with the same item code and unit of measure.
            if (wmsLineNum > -1)
                line = itemFromBinding.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum && p.Properties["ItemCode"] == itemCode);

            if (line == null)
                line = ((BusinessItem)itemFromBinding).Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"] == itemCode && p.Properties["UoM"] == uom);

            if (line == null) {
                Log.Error($"api/inventoryTransfers/RemoveItem - item not found {wmsLineNum}");
                return ResponseTools.GetErrorResponse("Item not found");
            }

            // Nothing is changed or cached on this path; the client must repeat the call with
            // ignoreQuestion set to proceed.
            if (!ignoreQuestion) {
                string message = string.Format(Translator.Translate("Are you sure to delete serial '{0}'?"), serial);
                string noButtonMessage = Translator.Translate("No");
                string yesButtonMessage = Translator.Translate("Yes");
                return ResponseTools.GetConfirmationResponse(message, yesButtonMessage, noButtonMessage);
            }

            if (line != null) {
                var oldLine = line;
                // When the serial names a storage unit new to the document's license plates, work
                // moves to a line chosen or added for that unit; oldLine keeps the first match so
                // both can be recalculated.
                if (serialItem.Header.Exists(k => k.Name.EqualsICIC("SUCode")) &&
                    !string.IsNullOrEmpty(serialItem.Header["SUCode"]) &&
                    DocumentsTools.IsNewSU(itemFromBinding.LicensePlates, serialItem.Header["SUCode"]))
                    line = SelectOrAddEmptyItemFromSU(itemFromBinding, null, line, SUCodeFromItem: serialItem.Header["SUCode"]);

                // If no serial matches (case-insensitively), nothing is removed, yet the document
                // is still cached and returned.
                var serialLine = line.SubLines.Where(x => x["SerialNumber"].Equals(serial, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (serialLine != null) {
                    var serialId = serialLine["LineId"];
                    if (line.BinAllocations.Count > 0) {
                        // The bin allocation belonging to the serial shares its LineId.
                        var binLine = line.BinAllocations.Where(x => x["LineId"] == serialId).FirstOrDefault();
                        if (binLine != null) {
                            // Higher LineIds shift down by one to stay contiguous, e.g. removing 2
                            // from 0..4 leaves 0..3; the removed entry itself is not shifted.
                            line.BinAllocations.Where(k => k["LineId"] > binLine["LineId"]).ToList().ForEach(z => { z["LineId"] -= 1; });
                            line.BinAllocations.Remove(binLine);
                        }
                    }
                    line.SubLines.Where(k => k["LineId"] > serialLine["LineId"]).ToList().ForEach(z => { z["LineId"] -= 1; });
                    line.SubLines.Remove(serialLine);
                    // Each serial counts as one unit, so both quantities drop by exactly one.
                    line["Quantity"] = line["Quantity"] - 1;
                    line["QuantityBaseUnits"] = line["QuantityBaseUnits"] - 1;

                    var suTools = new SUTools();
                    // License plates are limited to the given SUCode, or all of them when none was
                    // sent.
                    var helperQty = new HelperQty(itemFromBinding, line.Properties, Connection, itemCode,
                        wmsLineNum, suTools.GetLicensePlateFromShortValue(Connection, itemFromBinding.LicensePlates.Where(z => string.IsNullOrEmpty(SUCode) || z["SUCode"] == SUCode).ToList(), true),
                        -1, false, uom);
                    helperQty.SetQuantityProperty();

                    // A line switched at the SU step leaves the original line to be recalculated
                    // too, this time against all license plates.
                    if (!oldLine.Equals(line)) {
                        helperQty = new HelperQty(itemFromBinding, oldLine.Properties, Connection, itemCode,
                                wmsLineNum, suTools.GetLicensePlateFromShortValue(Connection, itemFromBinding.LicensePlates, true), -1, false, uom);
                        helperQty.SetQuantityProperty();
                    }

                    // Inventory transfers title
                    DocumentsTools.SetTitleInfo(itemFromBinding);
                }
            }

            // The full document is cached before thinning, so only the response is reduced.
            boCache.UpdateBO(itemFromBinding);
            itemFromBinding = boCache.ThinnerBO(itemFromBinding);
            response.Content = new ObjectContent<BusinessItem>(itemFromBinding, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
