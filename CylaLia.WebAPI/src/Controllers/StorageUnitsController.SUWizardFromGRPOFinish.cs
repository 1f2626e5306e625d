/*
 * Exposes two PUT endpoints of the storage-unit wizard. The finish endpoint reads two business
 * items: the first is the document that is returned to the client, and the second holds the
 * license plates filled in by the wizard. For each plate it sets an SSCC if the plate has none,
 * runs before-save checkpoint validation, adds the plate as an "STU" line to the document's first
 * child, saves it through SUManager and IRManager, and renumbers its sub lines. It then adds
 * missing items from the first plate and recomputes quantities for non-STU lines. The scan
 * endpoint reads an SSCC from AI 00, rejects it when ValidationSSCC returns true, stores it in the
 * second item's header and delegates to SUWizardSetSSCCForSU.
 */
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Item = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;
using SimpleItem = CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem;
using Barcoder = CylaLia.Barcode.Decoder.BarcodeDecoder;
using TransactionWMS = CylaLia.Tools.Documents.TransactionWMS;
using CylaLia.Barcode.Decoder;

#region FS


#endregion

using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CheckPointValidation.Configuration;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.Tools.SSCC;
using CylaLia.Core;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        [Route("api/su/SUWizard/FromGRPOFinish")]
        [HttpPut]
        public HttpResponseMessage SUWizardFromGRPOFinish(BusinessItemPlaceholder bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;
            SSCCTools sscctools = new SSCCTools();
            // Index 0 is the document and index 1 is the wizard fill data, so a placeholder with
            // fewer than two items throws here.
            Item result = bi.BusinessItems[0];
            Item fillBI = bi.BusinessItems[1];
            result["DocumentLastBatch"] = fillBI["DocumentLastBatch"];

            foreach (LicensePlate lp in fillBI.LicensePlates)
            {
                // Only plates with a null or empty SSCC get a generated one, built from the
                // document entry, card code and the plate's warehouse.
                if (string.IsNullOrEmpty(lp["SSCC"]))
                    lp["SSCC"] = sscctools.GenerateSSCC(connection, "20", result["DocEntry"], result["CardCode"], lp["WhsCode"]);
                // Validation runs after the SSCC is set, so validators see the final value, and it
                // runs for every plate before any plate is saved.
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, this.Request, (TransactionWMS)result["TransactionWMS"],
                    CheckPointTypeEnum.Before_Su_Save, result, lp,null,null);
            }
            // Appending the plates here makes the returned document carry them.
            result.LicensePlates.AddRange(fillBI.LicensePlates);
            SubBusinessItem docHeaderDetails = null;
            // Guarantees that Childs[0] exists, since it is used as the container for the plate
            // lines and later for the quantity pass.
            if (result.Childs.Count == 0)
                result.Childs.Add(new SubBusinessItem());
            docHeaderDetails = result.Childs[0];
            var suManager = new SUManager(Connection);
            var suiManager = new IRManager(Connection);
            foreach (LicensePlate lp in fillBI.LicensePlates)
            {
                // Adds one line per plate from its SUCode, SSCC and warehouse with UoM "STU"; the
                // quantity loop below skips these lines.
                CylaLia.Base.Tools.BusinessItemTools.AddLineToBusinessItem(docHeaderDetails, lp["SUCode"], lp["SSCC"],
                    lp["WhsCode"], lp["WhsCode"], "", "1", "STU", "SU", -1, -1, 1, -1, 1, "0", "1");
                foreach (SubBusinessItemContainer line in lp.Childs[0].Properties)
                {
                    // For example, Quantity 5 and OpenQuantity 12 give "5/12".
                    line["DisplayQty"] = string.Format("{0}/{1}", line["Quantity"], line["OpenQuantity"]);
                }
                lp["FromWizzard"] = true;
                var suiLines = new List<SimpleItem>();
                // SaveSU returns the lines that are passed straight to the inventory register, so
                // each plate is fully saved before the next one is processed.
                suiLines.AddRange(suManager.SaveSU(lp));
                suiManager.SaveInventoryRegister(suiLines);
                foreach (var subContainer in lp.Childs[0].Properties)
                {
                    // Line numbers are reset after the save, for both sub lines and bin
                    // allocations.
                    CylaLia.WebAPI.Tools.DocumentsTools.RenumerateLines(subContainer.SubLines);
                    CylaLia.WebAPI.Tools.DocumentsTools.RenumerateLines(subContainer.BinAllocations);
                }
            }
            // Only the first plate is passed; with no plates, FirstOrDefault hands over null.
            CylaLia.WebAPI.Tools.DocumentsTools.AddMissingItemsFromSU(connection, result, fillBI.LicensePlates.FirstOrDefault(), docHeaderDetails, true);
            foreach (SubBusinessItemContainer line in result.Childs[0].Properties)
            {
                // ToString throws if a line has no UoM value.
                if (!line["UoM"].ToString().Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                {
                    var helperQty = new HelperQty(result, line.Properties, connection, line.Properties["ItemCode"], line.Properties["WMSLineNum"], uom: line.Properties["UoM"], useWMSLineNumInSU: true);
                    helperQty.SetQuantityProperty();
                }
            }
            CylaLia.WebAPI.Tools.DocumentsTools.SetTitleInfo(result);
            // The document is sent back as JSON with status OK.
            response.Content = new ObjectContent<Item>(result, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [Route("api/su/SUWizard/ScanSetSSCCForSU")]
        [SupportedScanningSegments(new[] { "SSCC" })]
        [HttpPut]
        public HttpResponseMessage ScanSUWizardSetSSCCForSU(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            Barcoder barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawDataString);
            string mySSCC = "";
            // Only the AI 00 segment is accepted; a barcode without it yields an error response.
            if(barcoder.HasValue(SupportedApplicationIdentifier.AI_00))
                mySSCC = barcoder.GetValue(SupportedApplicationIdentifier.AI_00);
            else
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid barcode"));

            // A true result means the number is already in use, and the request stops here.
            if (ValidationSSCC(Connection, scannerData.PlaceHolder.BusinessItems[0], mySSCC))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("This unique number is already used"));
            }
            // The SSCC is written to the second business item's header before delegating to
            // SUWizardSetSSCCForSU, which then works with that value.
            scannerData.PlaceHolder.BusinessItems[1].Header["SSCC"] = mySSCC;
            return SUWizardSetSSCCForSU(scannerData.PlaceHolder);
        }
    }
}
