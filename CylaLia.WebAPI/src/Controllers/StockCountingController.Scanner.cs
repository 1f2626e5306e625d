/*
 * Handles stock-counting requests: it lists the license-plate codes linked to a counting document
 * one page at a time, and turns scanned barcode data into counted lines. Each scanner method first
 * calls Parse on the Decoder and only then reads quantity, batch, item identifier or serial number
 * from it. The item code is found through a chain of database lookups that ends with the raw scan
 * text. The filled business item then goes to AddNewItem, to a Workflow step, or to
 * AddSUToStockCount when the scan is a license plate.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingController : BaseController
    {
        /// <summary>
        /// Pages through the distinct U_LplCode values of the rows whose header targets this
        /// docEntry with the given U_TrgDocType. WhsCode and SSCC are returned as empty strings.
        /// </summary>
        [HttpGet]
        [Route("api/stockcountig/{docEntry}/sulist", Name = "SCSUlist")]
        public HttpResponseMessage CountedSUs(int docEntry, int page = 0, int pageSize = 10)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            var totalRows = 0;
            var totalPages = 0;

            // ExecuteList returns totalRows and totalPages through out parameters, and the header
            // below uses both. The offset is page * pageSize, so page 2 with pageSize 10 skips 20
            // rows and takes 10.
            var listOfSUs = Connection.ExecuteList(
                (string.Format(
                    "SELECT DISTINCT T1.\"U_LplCode\" AS Code, '' AS \"WhsCode\", '' AS \"SSCC\" FROM \"@CT_WMS_OIRG\" T0 INNER JOIN \"@CT_WMS_IRG1\" T1 ON T0.\"Code\" = T1.\"Code\" WHERE  T0.\"U_TrgDocEnt\" = {0} AND T0.\"U_TrgDocType\" = 1470000065"
                    , docEntry)),
                    out totalRows, out totalPages, page * pageSize, pageSize);

            // The header is built from the route name "SCSUlist", so this string must stay equal
            // to the Name in the Route attribute above.
            ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(Request, "SCSUlist", page, pageSize, totalPages, totalRows));

            response.Content = new ObjectContent<SimpleBusinessItem[]>(
                    listOfSUs.ToArray()
                    , new JsonMediaTypeFormatter());

            return response;
        }
        #region Scanner
        /// <summary>
        /// When the business item already carries an ItemCode, the scan only supplies the quantity.
        /// Otherwise the item code is resolved from the scan, and an unresolvable scan throws.
        /// </summary>
        [HttpPut]
        [Route("api/stockcounting/ScannerAddItem")]
        public HttpResponseMessage ScannerAddItem(ScannerPlaceholder scannerData) {
            var decoder = Decoder;
            var parseResult = decoder.Parse(new string(scannerData.ScannerData.RawData));

            var businessItem = scannerData.BusinessItem;
            // Quantity is always overwritten with the decoded value, even when the item code was
            // sent by the client.
            businessItem["Quantity"] = decoder.GetQuantity();
            string batch = "";
            string itemCode = businessItem["ItemCode"];
            if (string.IsNullOrEmpty(itemCode))
            {
                // The decoded batch is stored as DistNumber and also kept in a local, because the
                // fallbacks below depend on it.
                batch = businessItem["DistNumber"] = decoder.GetBatch();
                itemCode = decoder.GetItemCodeIdentifier();
                // The decoded identifier is mapped to an item code first. If that fails and a
                // batch exists, the batch itself is looked up instead.
                itemCode = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemCode(Connection, itemCode);
                if (string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(batch))
                    itemCode = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemCode(Connection, batch);
                // With no batch decoded, the raw text replaces any item code found from the
                // identifier. DistNumber is set only if the raw text is a known batch number.
                if (string.IsNullOrEmpty(batch))
                { // Try Parse Text
                    itemCode = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemCode(Connection, decoder.RawData);
                    businessItem["DistNumber"] = Connection.IsBatchNumber(decoder.RawData) ? decoder.RawData : "";
                }
                if (string.IsNullOrEmpty(itemCode)) throw new Exception(Translator.Translate("Invalid barcode"));
            }
            // The document entry and the warehouse are read from the header of the business item.
            return AddNewItem(businessItem, businessItem.Header["DocEntry"], itemCode, businessItem.Header["WhsCode"]);
        }
        /// <summary>
        /// Tries the scan as an item first, then as a license plate, and finally as a warehouse or
        /// bin location.
        /// </summary>
        [HttpPut]
        [Route("api/stockcounting/scanner")]
        public HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var decoder = Decoder;
            var decoderResult = decoder.Parse(new string(scannerData.ScannerData.RawData));
            var helperScanner = new HelperScanner(decoder, Connection);
            // Supplies the WhsCode and BinCode fallbacks used whenever the header has no
            // warehouse.
            var findWhsCodeResult = helperScanner.FindWhsCode(scannerValue);
            var checkAutomaticallyChooseBinForBatch = CustomConfiguration.ReadBoolValue("StockCountingCheckAutomaticallyChooseBinForBatch");

            var businessItem = scannerData.BusinessItem;
            var itemCode = decoder.GetItemCodeIdentifier();
            itemCode = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemCode(Connection, itemCode);
            string batch = decoder.GetBatch();
            businessItem["Quantity"] = decoder.GetQuantity();
            // Unlike itemCode, this keeps the unresolved identifier, falling back to the whole raw
            // scan. It is matched against the UoM barcodes.
            var ItemCodeIdentifier = decoder.GetItemCodeIdentifier();
            if (string.IsNullOrEmpty(ItemCodeIdentifier)) ItemCodeIdentifier = decoder.RawData;


            var ItemUOMGroupEntry = ItemsExtensions.GetItemUomGroupEntry(Connection, itemCode);
            // The UoM block runs only when the group lookup returns a value above -1. A decoded
            // quantity of 0 is then replaced by the default quantity of the matching UoM barcode.
            if (ItemUOMGroupEntry > -1)
            {
                if (businessItem["Quantity"] == 0) 
                    businessItem["Quantity"] = ItemsExtensions.GetItemDefaultQtyFromUomBarcode(Connection, itemCode, ItemCodeIdentifier, ItemUOMGroupEntry);

                // A matching UoM barcode sets both UoM and BarCode. Without a match, the inventory
                // UoM is used and BarCode is left as it was.
                var ItemUoM = ItemsExtensions.GetItemUomCodeFromUomBarcode(Connection, itemCode, ItemCodeIdentifier, ItemUOMGroupEntry);
                if (!string.IsNullOrEmpty(ItemUoM))
                {
                    businessItem["UoM"] = ItemUoM;
                    businessItem["BarCode"] = ItemCodeIdentifier;
                }
                else
                {
                    var defUoM = ItemsExtensions.GetInventoryUoM(Connection, itemCode);
                    businessItem["UoM"] = defUoM;
                }
            }

            // The serial-number branch is reached only when no batch was decoded. Its lookup uses
            // Request.GetWMSConnection() rather than Connection.
            if (string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(batch)) {
                itemCode = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemCode(Connection, batch);
                businessItem["DistNumber"] = batch;
                
            } else if (!string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(batch))
                businessItem["DistNumber"] = batch;
            else if (decoder.HasValue(SupportedApplicationIdentifier.SerialNumber))
            {
                string serialNumber = decoder.GetValue(SupportedApplicationIdentifier.SerialNumber);
                itemCode = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemCode(Request.GetWMSConnection(), serialNumber);
                if (!string.IsNullOrEmpty(itemCode))
                    businessItem["DistNumber"] = serialNumber;
            }

            // This is the last resort. It also overwrites any DistNumber set above, either with
            // the raw text when that is a batch number or with an empty string.
            if (string.IsNullOrEmpty(itemCode))
            { // Try Parse Text
                itemCode = CylaLia.WebAPI.Tools.Extensions.ItemsExtensions.GetItemCode(Connection, decoder.RawData);
                businessItem["DistNumber"] = Connection.IsBatchNumber(decoder.RawData) ? decoder.RawData : "";
            }

            int binAbsEntry;
            string whsCode, binCode;

            if (!string.IsNullOrEmpty(itemCode)) {
                // ScanWhs runs only when the configuration flag is on. Its response is not used
                // here.
                if (checkAutomaticallyChooseBinForBatch) ScanWhs(businessItem, scannerData.ScannerData.RawDataString);
                businessItem["ItemCode"] = itemCode;
                businessItem["ScanAction"] = true;
                whsCode = businessItem.Header["WhsCode"];
                if (string.IsNullOrEmpty(whsCode)) whsCode = findWhsCodeResult["WhsCode"];
                // When neither the header nor the scanned value names a warehouse, the item goes
                // to the "scannerwhs" workflow step instead of being added.
                if (string.IsNullOrEmpty(whsCode)) return Workflow(businessItem, "scannerwhs", -1);

                if (WarehouseExtensions.BinEnabled(Connection, whsCode))
                {
                    binCode = findWhsCodeResult["BinCode"];
                    businessItem.Header["BinCode"] = binCode;
                    string withNoLock = Connection.GetWithNoLock();
                    // Single quotes in the bin code are doubled before it is embedded in the SQL.
                    binAbsEntry = Connection.ExecuteScalar<int>(string.Format("SELECT \"AbsEntry\" FROM \"OBIN\" {1} WHERE \"BinCode\" = '{0}' ", binCode?.Replace("'", "''"), withNoLock));
                    businessItem.Header["BinAbsEntry"] = binAbsEntry;

                    // A result of 0 is treated as no matching bin and also goes to "scannerwhs".
                    if (binAbsEntry == 0) return Workflow(businessItem, "scannerwhs", -1);
                }
                // DocEntry is taken from the item fields here, not from the header as in
                // ScannerAddItem.
                return AddNewItem(businessItem, Convert.ToInt32(businessItem["DocEntry"]), itemCode, whsCode);

            }
            // Reached only when no item code was resolved, so the scan is tried as a license
            // plate.
            string suCode = LicensePlateManager.GetSUCodeFromScanner(decoder, decoder.RawData, Connection, false);
            if (!string.IsNullOrEmpty(suCode))
            {
                if (LicensePlateManager.SUExists(Connection, suCode))
                { // It's not a barcode just a license place
                    int docEntrySU;

                    // If DocEntry is not numeric, TryParse leaves docEntrySU at 0.
                    int.TryParse(businessItem["DocEntry"], out docEntrySU);

                    AddSUToStockCount(docEntrySU, suCode);
                }
            }
            else
            {
                // Treats the scan as a location. The header WhsCode is filled only when it was
                // empty.
                whsCode = businessItem.Header["WhsCode"];
                if (string.IsNullOrEmpty(whsCode)) whsCode = findWhsCodeResult["WhsCode"];
                if (string.IsNullOrEmpty(businessItem.Header["WhsCode"]) && !string.IsNullOrEmpty(whsCode)) businessItem.Header["WhsCode"] = whsCode;
                binCode = findWhsCodeResult["BinCode"];
                if (WarehouseExtensions.BinEnabled(Connection, whsCode))
                {
                    businessItem.Header["BinCode"] = binCode;
                    string withNoLock = Connection.GetWithNoLock();
                    binAbsEntry = Connection.ExecuteScalar<int>(string.Format("SELECT \"AbsEntry\" FROM \"OBIN\" {1} WHERE \"BinCode\" = '{0}' ", binCode?.Replace("'", "''"), withNoLock));
                    businessItem.Header["BinAbsEntry"] = binAbsEntry;
                }
                // With neither a warehouse nor a bin code found, the scan is rejected.
                if (string.IsNullOrEmpty(whsCode) && string.IsNullOrEmpty(binCode)) return ResponseTools.GetErrorResponse("Invalid barcode");

                return Workflow(businessItem, "additem", -1);
            }

            // Reached only from the license-plate branch, whether or not the plate existed.
            response.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/stockcounting/scanwhsaction")]
        public HttpResponseMessage ScannnerWhsAction(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            // Converts the raw character array to a string and delegates all work to ScanWhs.
            return ScanWhs(scannerData.BusinessItem, new string(scannerData.ScannerData.RawData));
        }
        #endregion
    }
}
