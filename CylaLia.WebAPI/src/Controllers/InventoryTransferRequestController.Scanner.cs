/*
 * Handles barcode scans for inventory transfer requests. Each action picks a barcoder for the
 * incoming scan through BarcoderSelector, using the shared Decoder and Connection. It then pulls
 * one segment from the scan (item code, document number or warehouse) and checks that value
 * against the database or the custom query and checkpoint validators. The business item it updates
 * is passed to other members of this partial class, such as AddNewItem, GetDetailsDocFromMor,
 * SelectFromWhs and ActionDoWithLine, which build the reply. Failures come back as a translated
 * message, either thrown or inside an HTTP 500 response.
 */
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CustomQuery;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Web.Http;
using System.Collections.Generic;
using System.Dynamic;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools.Documents;
using CustomQuery = CylaLia.Tools.CustomQuery;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransferRequestController : BaseController
    {
        /// <summary>
        /// Adds the scanned item as a new line. The unit of measure comes from configuration, and
        /// an empty item code throws instead of returning an error response.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransferRequest/ScannerAddNewItem")]
        [SupportedScanningSegments("ItemCode")]
        public BusinessItem ScannerAddNewItem(ScannerPlaceholder scannerData)
        {
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var scanner = new HelperScanner(barcoder, Connection);
            var itemCode = scanner.GetItemCode(scannerData.ScannerData.RawDataString);
            string uomCode = string.Empty;
            if (!string.IsNullOrEmpty(itemCode))
            {
                var item = ItemsExtensions.GetItemDetails(this.Connection, itemCode);
                if (item != null)
                {
                    // When StockTransferUseSalesUoM is true the sales UoM is tried first;
                    // otherwise the inventory UoM is used directly.
                    var isSU = CustomConfigurationManager.GetReader(Connection).ReadBoolValue("StockTransferUseSalesUoM");
                    if (isSU)
                        uomCode = item.Header["RealSalesUoM"];
                    else
                        uomCode = item.Header["UoM"];

                    // Example: with the flag on and an empty RealSalesUoM, the code falls back to
                    // the item's UoM header value.
                    if (string.IsNullOrEmpty(uomCode))
                    {
                        uomCode = item.Header["UoM"];
                    }
                }
                // Reached even when GetItemDetails returns null, in which case uomCode is still
                // the empty string.
                return AddNewItem(scannerData.BusinessItem, itemCode, uomCode);
            }
            else
                throw new Exception(Translator.Translate("Invalid barcode"));
        }

        /// <summary>
        /// Resolves a scanned manufacturing order number to a DocEntry, validates it, and loads the
        /// request details from that order.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransferRequest/ScannerMor")]
        [SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannerMor(ScannerPlaceholder scannerData)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var scanner = this.Connection;
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            barcoder.Parse(scannerData.ScannerData.RawDataString);
            var bo = scannerData.BusinessItem;
            var docNumber = barcoder.GetDocNumber();
            int docNumberValue;
            // A non-numeric doc number leaves docNumberValue at 0, but the query is then skipped
            // at the docEntry step.
            var isDocNumberValid = int.TryParse(docNumber, out docNumberValue);
            var transactionWMS = (TransactionWMS)bo["TransactionWMS"];
            string query = string.Empty;
            // The same query type picks the table queried below and is passed to
            // ValidScannerValue, so both steps always agree on the order source.
            CustomQuery.Configuration.QueryTypeEnum queryType = this.Connection.IsPFInstalled ? CustomQuery.Configuration.QueryTypeEnum.ProductionOrder : CustomQuery.Configuration.QueryTypeEnum.SAPProductionOrder;
            if (queryType == CustomQuery.Configuration.QueryTypeEnum.ProductionOrder)
            {
                // Only orders whose U_Status is RL or ST can match in this table.
                query = "SELECT \"DocEntry\" FROM \"@CT_PF_OMOR\" WHERE (\"U_Status\" = 'RL' OR \"U_Status\" = 'ST') And ";
                // The config flag decides whether the scan is matched against DocNum or DocEntry.
                // For example, a scanned "1050" matches DocNum = 1050 when the flag is on and
                // DocEntry = 1050 when it is off. The appended value is the parsed integer, not
                // the raw text.
                if (CustomConfiguration.ReadBoolValue("StockTransferScanDocNumBaseDocument"))
                    query += "\"DocNum\" = " + docNumberValue;
                else
                    query += "\"DocEntry\" = " + docNumberValue;
            }
            else
            {
                // In OWOR, only rows with Status 'R' can match.
                query = "SELECT \"DocEntry\" FROM \"OWOR\" WHERE \"Status\" = 'R' And ";

                if (CustomConfiguration.ReadBoolValue("StockTransferScanDocNumBaseDocument"))
                    query += "\"DocNum\" = " + docNumberValue;
                else
                    query += "\"DocEntry\" = " + docNumberValue;
            }


            // A docEntry of 0, from an unparsable number or a zero scalar, goes to the not-found
            // response without calling the validator.
            var docEntry = isDocNumberValid ? scanner.ExecuteScalar<int>(query) : 0;
            if (docEntry != 0 && CustomQueryManager.Manager
                .ValidScannerValue(docEntry.ToString(), scanner, Request, transactionWMS, queryType, bo, null, null, bo.UserFields, false))
            {
                // Stores the entry on the business item so GetDetailsDocFromMor can read which
                // order to load.
                bo["MorDocEntry"] = docEntry;
                return GetDetailsDocFromMor(bo);
            }
            else
            {
                // The failure is reported through the response status and body, not by throwing.
                result.StatusCode = HttpStatusCode.InternalServerError;
                result.Content = new StringContent(Translator.Translate("Manufacturing Order was not found"));
                return result;
            }
        }

        /// <summary>
        /// The id argument chooses which warehouse field the scanned warehouse fills and which
        /// follow-up action runs. The comparison ignores case.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransferRequest/ScannerWhsCode")]
        [SupportedScanningSegments("WhsCode")]
        public HttpResponseMessage ScannerWhsCode(ScannerPlaceholder scannerData, string id)
        {
            var scanner = this.Connection;
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, scanner.Token, scanner.IsHana);
            var helperScanner = new HelperScanner(barcoder, Connection);
            var warehouse = helperScanner.GetWarehouse(scannerData.ScannerData.RawDataString);
            BusinessItem headerCost = null;
            BusinessItem headerWM = null;
            if (scannerData.PlaceHolder != null)
            {
                // With a placeholder, at least two business items are needed. The first supplies
                // only TransactionWMS; the second receives the writes and the validation.
                headerCost = scannerData.PlaceHolder.BusinessItems[0];
                headerWM = scannerData.PlaceHolder.BusinessItems[1];
            }
            else
            {
                // Without a placeholder, one object plays both roles.
                headerCost = scannerData.BusinessItem;
                headerWM = scannerData.BusinessItem;
            }
            var transactionWMS = (TransactionWMS)headerCost["TransactionWMS"];
            // An empty WhsCode, or a warehouse rejected by the custom query validator, gives the
            // same error as an unknown id.
            if (!string.IsNullOrEmpty(warehouse.WhsCode)
                && CustomQueryManager.Manager.ValidScannerValue(warehouse.WhsCode, scanner, Request, transactionWMS,
                    CustomQuery.Configuration.QueryTypeEnum.Warehouse, headerWM, null, null, headerWM.UserFields, false))
            {
                if (id.Equals("FromWhsDoc", StringComparison.InvariantCultureIgnoreCase))
                {
                    headerWM["WhsCode"] = warehouse.WhsCode;
                    headerWM["WhsDisplay"] = warehouse.WhsName;
                    // FromWhsDoc writes to headerWM and passes the same object on.
                    return SelectFromWhs(headerWM);
                }
                else if (id.Equals("FromWhsLine", StringComparison.InvariantCultureIgnoreCase))
                {
                    // For a line, only WhsCode is set and stock quantities are refreshed, with no
                    // display name.
                    headerWM["WhsCode"] = warehouse.WhsCode;
                    return RefreshStockQuantityFromWhs(headerWM);
                }
                else if (id.Equals("ToWhsDoc", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Both to-warehouse variants write ToWhsCode instead of WhsCode.
                    headerWM["ToWhsCode"] = warehouse.WhsCode;
                    return SelectToWhs(headerWM);
                }
                else if (id.Equals("ToWhsLine", StringComparison.InvariantCultureIgnoreCase))
                {
                    // This branch reads PlaceHolder directly, so it needs the placeholder form of
                    // the request and passes the whole placeholder on.
                    headerWM = scannerData.PlaceHolder.BusinessItems[1];
                    headerWM["ToWhsCode"] = warehouse.WhsCode;
                    return SelectToWhsLine(scannerData.PlaceHolder);
                }
                else
                {
                    // Any other id value is rejected with the same message used for an invalid
                    // warehouse.
                    var result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                    result.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
                    return result;
                }
            }
            else
            {
                var result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                result.Content = new StringContent(Translator.Translate("Incorrect WhsCode"));
                return result;
            }
        }

        /// <summary>
        /// Main item scan. It resolves the item and its barcode UoM, finds or creates the matching
        /// line, runs the InventoryTransferWhs checkpoint validation, and then applies the scan to
        /// that line. A scannerAdditionalInfo value names the target WMSLineNum directly and skips
        /// matching by item code.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransferRequest/Scanner")]
        [SupportedScanningSegments("ItemCode", "Quantity")]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "")
        {
            var bo = scannerData.BusinessItem;
            var barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            HelperScanner scanner = new HelperScanner(barcoder, Connection);
            bool parseResult = barcoder.Parse(scannerData.ScannerData.ScannerValue);
            var itemCode = scanner.GetItemCode(scannerData.ScannerData.RawDataString);
            // Catch weight items are refused when the header has EnableArea set.
            if (!string.IsNullOrEmpty(itemCode) && ItemsExtensions.IsCatchWeightItem(Connection, itemCode) && bo.Header.GetValue<bool>("EnableArea"))
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));

            if (!string.IsNullOrEmpty(itemCode))
            {
                var uom = string.Empty;
                IEnumerable<SubBusinessItemContainer> rows;
                SubBusinessItemContainer container;
                var uomGroupEntry = ItemsExtensions.GetItemUomGroupEntry(Connection, itemCode);
                // A group entry of -1 or less skips barcode UoM lookup and leaves uom empty.
                // Otherwise the item code identifier, or the raw barcode when that is empty, is
                // looked up as a UoM barcode.
                if (uomGroupEntry > -1)
                {
                    string defaultIdentifier = barcoder.GetItemCodeIdentifier();
                    if (string.IsNullOrEmpty(defaultIdentifier))
                        defaultIdentifier = barcoder.RawData;
                    var value = ItemsExtensions.GetItemUomCodeFromUomBarcode(
                        Connection, itemCode, defaultIdentifier, uomGroupEntry);
                    if (!string.IsNullOrEmpty(value))
                        uom = value;
                }
                
                // Guarantees Childs[0] exists, so the line lookups below can index it.
                if (bo.Childs.Count == 0)
                    bo.Childs.Add(new SubBusinessItem());



                rows = new List<SubBusinessItemContainer>();
                int wmsLineNum = -1;
                if (string.IsNullOrEmpty(scannerAdditionalInfo))
                {
                    // rows is a deferred LINQ query, so each Count() enumerates the properties
                    // collection again.
                    rows = bo.Childs[0].Properties.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                    if (rows.Count() == 0)
                    {
                        // In the manufacturing order workflow, lines come from the order, so an
                        // unknown item is refused rather than added.
                        if (bo.WorkflowID.Equals("InventoryTransferRequestFromMor", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return ResponseTools.GetErrorResponse("Item not found on the list");
                        }
                        else
                        {
                            bo = AddNewItem(bo, itemCode, uom);
                        }
                    }

                    // More than one line with this item asks the user to pick a line instead of
                    // editing any of them.
                    if (rows.Count() > 1)
                        return ResponseTools.GetOptionsSelectLineItemToEditResponse(rows, Translator);
                    // Takes WMSLineNum from the first row with this item code in bo, which after
                    // AddNewItem is the returned item.
                    wmsLineNum = bo.Childs[0].Properties.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault().Properties.GetValue<int>("WMSLineNum");
                }
                else
                    wmsLineNum = int.Parse(scannerAdditionalInfo);
                container = bo.Childs[0].Properties.Where(prp => prp["WMSLineNum"] == wmsLineNum).FirstOrDefault();
                if (container != null)
                {

                    // Validation runs against the chosen line before ActionDoWithLine changes it.
                    CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, (TransactionWMS)bo["TransactionWMS"], CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.InventoryTransferWhs, bo, null, container, bo.UserFields);
                    return ActionDoWithLine(bo, container, barcoder, scannerData.ScannerData.RawDataString, false);
                }
                else
                {
                    return ResponseTools.GetErrorResponse("Item not found on the list");
                }
            }
            else
            {
                // An empty item code from the scan ends here with a 500 response.
                var result = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                result.Content = new StringContent(Translator.Translate("Invalid barCode"));
                return result;
            }
        }
    }
}
