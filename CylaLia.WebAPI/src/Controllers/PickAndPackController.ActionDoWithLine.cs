/*
 * Handles one scan against a pick-list line. The raw scan is decoded into a bin, a batch and a
 * quantity, and the code then either returns the "pickitem" workflow for the user to finish or,
 * when a batch is known, saves the pick straight away and returns the parent document. When the
 * barcode carries no quantity, the quantity comes from the item's unit-of-measure barcode instead.
 * Pick-list status letters are also mapped to translated text, and the customer code is cleared
 * when the customer-selection step is left.
 */
using CylaLia.Base.Tools;
using CylaLia.Base;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Core2;
using CylaLia.ProcessForce.API;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using CylaLia.Base.Extensions.Http;
using CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        #region PickAndPack

        /// <summary>
        /// Returns either a workflow response or, after an automatic save, the parent item with
        /// status 200; a null line raises an exception instead of returning.
        /// </summary>
        private HttpResponseMessage ActionDoWithLine(WMSConnection conn, BusinessItem parent, SubBusinessItemContainer line, BarcodeDecoder preferredDecoder, string scannerAdditionalInfo = "", string scanValueRawData = "", string printerName = "")
        {
            if (line is object)
            {
                string itemCode = line.Properties["ItemCode"];
                var pickListType = line.Properties.GetValue<string>("Type");
                var whsCode = line.Properties.GetValue<string>("WhsCode");
                var unitMsr = line.Properties.GetValue<string>("unitMsr");
                double numPerMsr = line.Properties.GetValue<double>("NumPerMsr");
                string distNumber = string.Empty;
                int pickLineNum = (int)line.Properties["WMSLineNum"];
                double quantityFromDecoder = 0;
                double scannedQty = 0;
                // The value -1 means no bin has been found yet; every later bin lookup runs only
                // while this sentinel is still in place.
                int absEntry = -1;
                bool binEnabled = WarehouseExtensions.BinEnabled(conn, whsCode);
                string foundUomCode = string.Empty;
                // When the caller passes no decoder, the controller's own Decoder parses the scan.
                BarcodeDecoder decoder = preferredDecoder is null ? Decoder : preferredDecoder;
                // With no raw scan data, nothing is parsed and quantityFromDecoder stays 0, so
                // only an "SN" line can still take the automatic path below.
                if (!string.IsNullOrEmpty(scanValueRawData))
                {
                    decoder.Parse(scanValueRawData);
                    scannedQty = decoder.GetQuantity();
                    quantityFromDecoder = scannedQty;
                    HelperScanner helperScanner = new HelperScanner(decoder, conn);
                    // The scanned value may name a bin; if it does, that bin takes priority over
                    // the line's sub-lines.
                    string binOrWhsCode = helperScanner.GetBinOrWhsCode(scanValueRawData);
                    if (WarehouseExtensions.IsBinCode(conn, binOrWhsCode))
                        absEntry = WarehouseExtensions.BinAbsEntry(conn, binOrWhsCode);
                    if (decoder.HasValue(SupportedApplicationIdentifier.Batch))
                        distNumber = decoder.GetBatch();
                    // When the scan named no bin and the line type is not "None", the bin is taken
                    // from a matching sub-line.
                    if (absEntry == -1 && !pickListType.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string key = "ItemCode";
                        // The match key falls back to DistNumber only when the line has sub-lines
                        // and none of them has an "ItemCode" value.
                        if (line.SubLines.Count > 0)
                        {
                            if (!line.SubLines.Exists(prp => !string.IsNullOrEmpty(prp.GetValue<string>("ItemCode"))))
                                key = "DistNumber";
                        }
                        // A sub-line is matched first on the item code and then on the scanned
                        // batch. When the key is DistNumber, a sub-line whose batch equals "A1"
                        // matches a scanned batch "A1" on the second lookup.
                        var withMatchItem = line.SubLines.Where(k => k.GetValue<string>(key).Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                        if (withMatchItem == null)
                            withMatchItem = line.SubLines.Where(k => k.GetValue<string>(key).Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                        if (withMatchItem is object)
                            absEntry = withMatchItem.GetValue<int>("BinAbs");
                    }
                    // When the barcode itself carries no quantity, the quantity is looked up from
                    // the item's unit-of-measure barcodes, using the item identifier or, failing
                    // that, the whole raw scan.
                    if (scannedQty == 0)
                    {
                        string itemBarcode = decoder.GetItemCodeIdentifier();
                        if (string.IsNullOrEmpty(itemBarcode))
                            itemBarcode = decoder.RawData;

                        int uomGroupEntry = Connection.GetItemUomGroupEntry(itemCode);
                        if (uomGroupEntry > -1)
                        {
                            quantityFromDecoder = Connection.GetItemDefaultQtyFromUomBarcode(itemCode, itemBarcode, uomGroupEntry);
                            string uomCode = Connection.GetItemUomCodeFromUomBarcode(itemCode, itemBarcode, uomGroupEntry);
                            if (!string.IsNullOrEmpty(uomCode))
                            {
                                foundUomCode = uomCode;
                                // The default quantity is converted into the line's unit. For
                                // example, a default of 24 with NumPerMsr 12 gives 2, rounded half
                                // away from zero to the configured quantity precision.
                                quantityFromDecoder = Math.Round(quantityFromDecoder / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                            }
                        }
                    }
                }
                // In a bin-enabled warehouse, a line of type "None" with no known bin must not be
                // filled in automatically, so it goes to the plain workflow.
                bool shouldPrompForQty = true;
                if (binEnabled && absEntry == -1 && pickListType.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                    shouldPrompForQty = false;
                // The automatic path runs only when manual quantity entry is not forced, a
                // quantity was found or the line is "SN", and the previous check allows it.
                if (((!CustomConfiguration.ReadBoolValue("PickAndPackForceManualQty")) && (quantityFromDecoder > 0 || pickListType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))) && shouldPrompForQty)
                {
                    HttpResponseMessage response = Workflow(parent, "pickitem", decoder, pickLineNum, scannerAdditionalInfo, scanValueRawData);
                    // If the workflow response carries no Workflow content, it is returned
                    // unchanged.
                    ObjectContent<Workflow> ContentByType = response.Content as ObjectContent<Workflow>;
                    if (ContentByType is object)
                    {
                        BusinessItem itemValue = (ContentByType.Value as Workflow).DataBinding.Object;

                        distNumber = itemValue["DistNumber"];
                        string whsCodeInLine = itemValue["WhsCode"];
                        // A decoded quantity overrides the quantity that the workflow proposes.
                        if (quantityFromDecoder > 0)
                            itemValue["Quantity"] = quantityFromDecoder;

                        // Stock is checked only when a batch is known and the item exposes
                        // StockQuantity. For example, a quantity of 5 against a stock of 3 for
                        // batch "A1" is rejected.
                        if (itemValue.Header.Exists(k => k.Name.EqualsICIC("StockQuantity")) && itemValue["Quantity"] > itemValue["StockQuantity"] && !string.IsNullOrEmpty(distNumber))
                            return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Not enough stock quantity for batch: {0}"), distNumber));
                        itemValue["PreviousQuantity"] = 0;

                        // For batch lines in a bin-enabled warehouse with no bin yet, the first
                        // bin holding that batch under the outgoing queue rule is used; results of
                        // 0 or less are ignored.
                        if (absEntry == -1 && WarehouseExtensions.BinEnabled(conn, whsCodeInLine))
                        {
                            if (pickListType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                            {
                                int batchFirstBinAbs = ItemQuantityTools.ManageBatch.Manager.GetFirstBinAbsForBatchBasedOnQueueType(TransactionWMS.Outgoing, conn, itemCode, distNumber, whsCodeInLine, parent);
                                if (batchFirstBinAbs > 0)
                                    absEntry = batchFirstBinAbs;
                            }
                        }
                        // The bin is written only when one was found and it differs from the
                        // item's current bin.
                        if (absEntry != -1 && itemValue["BinAbsEntry"] != absEntry)
                            itemValue["BinAbsEntry"] = absEntry;

                        // A known batch means nothing is left to ask, so the pick is saved
                        // directly and the parent is returned as JSON.
                        if (!string.IsNullOrEmpty(distNumber))
                        {
                            // The SaveAllContent flag chooses between full item-workflow
                            // processing and a plain pick-list update.
                            if (itemValue["SaveAllContent"])
                                ProcessItemWorkflow(new BusinessItemPlaceholder() { BusinessItems = new List<BusinessItem>() { parent, itemValue } }, printerName);
                            else UpdatePickList(new BusinessItemPlaceholder() { BusinessItems = new List<BusinessItem>() { parent, itemValue } }, printerName, "", false);
                            response = new HttpResponseMessage(HttpStatusCode.OK);
                            response.Content = new ObjectContent<BusinessItem>(parent, new JsonMediaTypeFormatter());
                            return response;
                        }
                        // Without a batch, the prepared workflow goes back to the client for the
                        // user to complete.
                        return response;
                    }
                }
                // Every case that skips the automatic path ends here, and the scanner's additional
                // info is not passed on.
                return Workflow(parent, "pickitem", decoder, pickLineNum, "", scanValueRawData);
            }
            throw new Exception(Translator.Translate("Line was not found"));
        }

        #endregion

        /// <summary>
        /// Maps pick-list status codes "R", "Y", "P" and "D" to translated labels; any other code,
        /// including null, gives an empty string.
        /// </summary>
        string TranslateStatusPickList(string status)
        {
            switch (status)
            {
                case "R":
                    return (Translator.Translate("Released"));
                case "Y":
                    return (Translator.Translate("Picked"));
                case "P":
                    return (Translator.Translate("Partially Picked"));
                case "D":
                    return (Translator.Translate("Partially Delivered"));
                default:
                    return "";
            }
        }

        #region BackPressed

        /// <summary>
        /// Perform back action on 'Select Customer' WorkflowItem
        /// </summary>
        [HttpPut, Route("api/PickAndPack/CustomerSelectionBackPressed")]
        public HttpResponseMessage CustomerSelectionBackPressed(BusinessItem item)
        {
            // The customer code is cleared so that the item returns to the previous step with no
            // customer selected; the rest of the item is sent back unchanged.
            item["CardCode"] = string.Empty; 
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
            return response;
        }

        #endregion
    }
}
