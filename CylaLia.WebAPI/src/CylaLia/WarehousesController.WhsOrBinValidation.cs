/*
 * Resolves scanned or posted warehouse, bin and item codes for the warehouse endpoints and checks
 * them against stock or custom queries. Each action then returns the business item as JSON,
 * returns an error response, or passes on to whsorbinscan, Workflow or SelectWhs. whsorbinscan2
 * and ScannerItem pick a decoder per request through BarcoderSelector, while
 * ScannerWhsCodeForItemWithQty parses with the controller's own Decoder. ValidateWhsOrBinData2
 * swaps the posted item for its cached copy before it delegates, so the validation runs on cached
 * field values.
 */
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json;
using NLog;

using OpenNETCF.IoC;

using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Xml.Serialization;

namespace CylaLia
{
    public partial class WarehousesController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Static, so the serializer is built once for its type and shared by all requests and
        /// controller instances.
        /// </summary>
        private static XmlSerializer serWorkflow = new XmlSerializer(typeof(CylaLia.WebAPI.Model.UI.Workflows.Workflow));
        private static XmlSerializer serBusinessobject = new XmlSerializer(typeof(CylaLia.WebAPI.Model.BO.BusinessObject));
        private static NLog.Logger _log = NLog.LogManager.GetLogger("CylaLia WMS Server");


        [HttpPut]

        [Route("api/warehouses/scan/whsorbinscan")]
        [SupportedScanningSegments(new string[] { "BinOrWhs" })]
        public HttpResponseMessage whsorbinscan2([FromBody] ScannerPlaceholder scannerData, string scannerValue = "")
        {

            // Stays empty when the scan carries no raw characters, so whsorbinscan gets "" rather
            // than null.
            string scannerRaw = "";
            if (scannerData.ScannerData.RawData != null && scannerData.ScannerData.RawData.Length > 0)
            {
                scannerRaw = new string(scannerData.ScannerData.RawData);
            }

            // The decoder is chosen from the controller's default decoder, the scan, the
            // connection token and the HANA flag.
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            return whsorbinscan(scannerData.BusinessItem, decoder, scannerRaw);

        }

        /// <summary>
        /// Fills the bin flags and StockQuantity on the posted item and returns it with 200, or
        /// returns an error response when the item has no stock at the chosen bin or warehouse.
        /// </summary>
        [HttpPut]
        [Route("api/warehouses/validatewhsorbindata", Name = "WarehousesValidateWhsOrBinData")]
         public HttpResponseMessage ValidateWhsOrBinData(BusinessItem bi)
        {


            int binAbs = bi["BinAbs"];
            string whsCode = bi["WhsCode"];
            string itemCode = bi["ItemCode"];
            string distNumber = bi["DistNumber"];
            var transactionWMS = bi.GetTransactionWMS();
            HttpResponseMessage _returnMessage;
            

            if (WarehouseExtensions.BinEnabled(this.Connection, whsCode))
            {
                // A positive BinAbs means a bin is already known, so stock is checked in that bin.
                // With 0 the warehouse uses bins but none is chosen yet, so no stock check runs.
                if (binAbs > 0)
                {
                    bi["ShowBinEntry"] = false;
                    bi["BinEnabled"] = true;
                    bi["FromBinEnabled"] = true;
                    bi["DefaultBinCode"] = WarehouseExtensions.BinCode(this.Connection, binAbs);
                    string type = "";
                    // Type is read only when the header has a property named Type in any letter
                    // case. Otherwise it stays "" and the item-level bin quantity is used.
                    if (bi.Header.Exists(prp => prp.Name.Equals("Type", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        type = bi.Header["Type"];
                    }
                    double itemOnHand = 0.0;
                    // Batch quantity is used only for type "BN" with a non-empty DistNumber. For
                    // example, BN with an empty DistNumber falls back to the item quantity for the
                    // bin.
                    if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(distNumber))

                        itemOnHand = this.Connection.BatchOnHandQuantityForBin(transactionWMS, distNumber, itemCode, binAbs, 1.0);
                    else
                        itemOnHand = this.Connection.ItemOnHandQuantityForBin(binAbs, itemCode, 1.0, false);
                    bool itemExists = WarehouseExtensions.ItemExistsInBin(this.Connection, itemCode, binAbs);
                    // The item must both exist in the bin and have a quantity other than exactly
                    // 0.0. For example, an item listed in the bin with 0.0 on hand still gets the
                    // error.
                    if (!itemExists || itemOnHand == 0.0)
                    {
                        _returnMessage = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(string.Format(this.Translator.Translate("Item '{0}' is not available in bin location '{1}'"), itemCode, WarehouseExtensions.BinCode(this.Connection, binAbs)));
                        return _returnMessage;
                    }
                    // StockQuantity is written only on the success path. Error returns leave it
                    // unchanged.
                    bi["StockQuantity"] = itemOnHand;
                }
                else
                {
                    //Bins enabled, all info from scanning; it default it will mark that it has to show bin (even if its not true!)
                    bi["ShowBinEntry"] = true;
                    bi["BinEnabled"] = true;
                    bi["FromBinEnabled"] = true;
                }
            }
            else
            {
                // The warehouse has no bins, so all three bin flags are cleared and stock is
                // checked for the whole warehouse instead.
                bi["ShowBinEntry"] = false;
                bi["BinEnabled"] = false;
                bi["FromBinEnabled"] = false;

                //Bins not enabled; Get the WhsCode & Quantity
                double itemOnHandWhs = WarehouseExtensions.ItemOnHandQuantityForWhs(this.Connection, transactionWMS, itemCode, whsCode);
                bool itemExistsWhs = WarehouseExtensions.ItemExistsInWhs(this.Connection, itemCode, whsCode);
                if (!itemExistsWhs || itemOnHandWhs == 0.0)
                {
                    _returnMessage = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(string.Format(this.Translator.Translate("Item '{0}' is not available in warehouse '{1}'"), itemCode, whsCode));
                    return _returnMessage;
                }

                bi["StockQuantity"] = itemOnHandWhs;
            }
            // The item changed above goes back as the JSON body with status 200.
            _returnMessage = new HttpResponseMessage(HttpStatusCode.OK);
            _returnMessage.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return _returnMessage;

        }
        [HttpPut]
        [Route("api/warehouses/scan/validatewhsorbindata", Name = "scanWarehousesValidateWhsOrBinData")]
        public HttpResponseMessage ValidateWhsOrBinData2(ScannerPlaceholder scannerData)
        {
            // The cached version replaces the posted item before validation, so the checks read
            // the cached field values.
            IBOCacheService boservice = RootWorkItem.Services.Get<IBOCacheService>();
            scannerData.BusinessItem = boservice.GetCachedBO(scannerData.BusinessItem);
            return ValidateWhsOrBinData(scannerData.BusinessItem);
        }

        [HttpPut]
        [Route("api/warehouses/WhsInfo/ScannerItem")]
        [SupportedScanningSegments(new string[] { "ItemCode" })]
        public HttpResponseMessage ScannerItem(ScannerPlaceholder scannerData)
        {
            // Starts as 200 and is changed to 500 only when an error message is set.
            HttpResponseMessage _responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = this.Request.GetWMSConnection();


            var decoder = BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, Connection.Token, Connection.IsHana);
            CylaLia.WebAPI.Model.Scanner.HelperScanner helper = new WebAPI.Model.Scanner.HelperScanner(decoder, connection);

            // An empty or null item code from the helper skips all checks and goes to the "Invalid
            // Item Code" branch.
            string itemCode = helper.GetItemCode(scannerData.ScannerData.RawDataString);
            string errorMessage = "";
            bool error = false;
            if (!string.IsNullOrEmpty(itemCode))
            {
                var bi = scannerData.BusinessItem;
                TransactionWMS transactionType = bi["TransactionWMS"];

                int binAbsEntry = bi["BinAbsEntry"];
                // An item that fails the stock query is not looked up below; the error message
                // set here is sent instead of the workflow response.
                var valid = CustomQueryManager.Manager.ValidScannerValue(itemCode, connection, Request, transactionType, QueryTypeEnum.ItemOnHand, bi, null, null, null, false);
                if (!valid)
                {
                    if(binAbsEntry > 0)
                    {
                        error = true;
                        errorMessage = this.Translator.Translate("Item not exists in bin location");

                    }
                    else
                    {
                        error = true;
                        errorMessage = this.Translator.Translate("Item not exists in warehouse");

                    }
                }


                if (error)
                {
                    _responseMessage.Content = new StringContent(errorMessage);
                    _responseMessage.StatusCode = HttpStatusCode.InternalServerError;
                    return _responseMessage;
                }

                // The bin entry is read from the header as an int and sent as text. For example, 0
                // becomes "0".
                HttpResponseMessage response = Workflow("itemDetails", itemCode, bi["WhsCode"], bi.Header.GetValue<int>("BinAbsEntry").ToString());
                // A NoContent reply from the workflow becomes 200, and the body is the item with
                // Filter set to the scanned item code.
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    response.StatusCode = HttpStatusCode.OK;
                    bi["Filter"] = itemCode;
                    response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
                }

                return response;
            }
            else
            {
                // Reached only when no item code was resolved from the scan.
                error = true;
                errorMessage = Translator.Translate("Invalid Item Code");
            }

            if (error)
            {
                _responseMessage.Content = new StringContent(errorMessage);
                _responseMessage.StatusCode = HttpStatusCode.InternalServerError;
            }
            return _responseMessage;
        }



        /// <summary>
        /// Sets the warehouse and bin on the input item from a scan, checks them with the
        /// Warehouses custom query, and then hands the input to SelectWhs.
        /// </summary>
        [HttpPut]
        [Route("api/warehouses/Scanner/ScannerWhsCodeForItemWithQty")]
        public HttpResponseMessage ScannerWhsCodeForItemWithQty(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage _responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = this.Request.GetWMSConnection();
            var decoder = this.Decoder;
            var parsed = decoder.Parse(scannerData.ScannerData.RawDataString);
            string whsCode = "";
            // A parsed scan with a Warehouse identifier is resolved through the connection. Any
            // other scan falls back to the plain ScannerValue, which is used as typed.
            if (parsed && decoder.HasValue(SupportedApplicationIdentifier.Warehouse))
                whsCode = connection.WhsCodeFromBinOrBarOrWhsCode(decoder.GetValue(SupportedApplicationIdentifier.Warehouse));
            else whsCode = scannerData.ScannerData.ScannerValue;

            string binCode = "";
            int binAbs = 0;
            // When the code is a bin, it is split into bin code, bin entry and the bin's own
            // warehouse, so whsCode then holds the warehouse rather than the bin.
            if (connection.IsBin(whsCode))
            {
                var bin = connection.BinData(whsCode);
                binCode = bin.Header["BinCode"];
                binAbs = bin.Header["BinAbs"];
                whsCode = bin.Header["WhsCode"];
            }
            BusinessItem bi;
            BusinessItem input;
            // With a placeholder, the first item gives the transaction context and the second
            // receives the results, so at least two items are needed. Without one, both names
            // refer to the same item.
            if (scannerData.PlaceHolder != null)
            {
                bi = scannerData.PlaceHolder.BusinessItems[0];
                input = scannerData.PlaceHolder.BusinessItems[1];
            }
            else
            {
                bi = scannerData.BusinessItem;
                input = scannerData.BusinessItem;
            }
            TransactionWMS transactionType = bi["TransactionWMS"];
            // Validation also uses the input item's user fields. A failure throws an exception
            // instead of returning an error response.
            var valid = CustomQueryManager.Manager.ValidScannerValue(whsCode, connection, this.Request, transactionType, QueryTypeEnum.Warehouses, bi, input, null, input.UserFields, false);
            if (!valid)
                throw new Exception(this.Translator.Translate("Incorrect WhsCode"));
            input["WhsCode"] = whsCode;
            // BinAbs and BinAbsEntry get the same value. For a plain warehouse code they are set
            // to 0 and BinCode to "", which overwrites any earlier bin on the input.
            input["BinAbs"] = binAbs;
            input["BinAbsEntry"] = binAbs;
            input["BinCode"] = binCode;

            // The input item, now holding the warehouse and bin fields, is handed on to SelectWhs.
            return this.SelectWhs(input);
        }




    }
}
