/*
 * Serves warehouse endpoints for a scanning client. They check whether a warehouse uses bin
 * locations, build a warehouse-info workflow for batch- or serial-managed items, and turn a typed
 * or scanned warehouse or bin code into the business item sent back. Scanned data goes through a
 * barcode decoder picked per request. Bin codes are mapped to their owning warehouse, and the
 * result must pass the custom-query warehouse validation. ScannerWhsCode finishes by calling
 * SelectWhs, which adds the warehouse name, while WhsScanner sends every successful outcome
 * through SetWhsCode, which writes the item to the BO cache and returns a thinned copy.
 */
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer.DI;
using CylaLia.Barcode.Decoder;
using CylaLia.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BO;
using BusinessObject = CylaLia.WebAPI.Model.BO.BusinessObject;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.UI;
using System.Xml;
using System.Xml.Serialization;

namespace CylaLia
{
    public partial class WarehousesController : BaseController
    {
        /// <summary>
        /// Sets Header["ShowBinEntry"] to whether the header's warehouse uses bins and returns the
        /// whole item as JSON with 200, or a 500 carrying a translated message when the code is
        /// null or empty.
        /// </summary>
        [HttpPut]
        [Route("api/warehouses/hasbinlocations")]
        public HttpResponseMessage CheckWhsHasBinLocations([FromBody]WebAPI.Model.BusinessItem.BusinessItem item)
        {
            bool error = false;
            string whsCode = item.Header["WhsCode"];
            if (String.IsNullOrEmpty(whsCode))
                error = true;
            else
            {
                // The display field gets the bare code here, whereas SelectWhs builds "code:
                // name".
                item["WhsDisplay"] = whsCode;
                var connection = Request.GetWMSConnection();
                if (connection.BinEnabled(whsCode))
                    item.Header["ShowBinEntry"] = true;
                else
                    item.Header["ShowBinEntry"] = false;
            }
            // The error flag is only raised by an empty or missing warehouse code; the bin lookup
            // itself is not guarded.
            if (error)
            {
                var response = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                response.Content = new StringContent(Translator.Translate("Warehouse cannot be empty"));
                return response;
            }
            else
            {
                var responseOk = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(item))
                };
                return responseOk;
            }
        }

        /// <summary>
        /// Builds the warehouse-info workflow for one item. Batch-managed items get
        /// WarehouseInfoBatches.xml with the "batches" child of BOWarehouseInfo.xml, and
        /// serial-managed items get the serials pair. Any other item, or a code GetByKey cannot
        /// find, yields 204. The batch flag is tested first, so an item flagged for both takes the
        /// batch path.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/warehouses/Workflow/{id}", Name = "warehousesworkflow")]
        public HttpResponseMessage Workflow(string id, string itemCode = "", string whsCode = "", string binAbs = "")
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            Workflow workflow = new Workflow();
            string workflow_path = "";
            var boFileName = "";
            // A missing bin becomes an empty string so that the BinAbsEntry default below is ""
            // rather than null.
            if (binAbs == null) binAbs = "";

            BusinessObject bo = null;

            id = id.ToLower(CultureInfo.InvariantCulture); 

            Dictionary<string, object> predialogproperties = new Dictionary<string, object>();
            // Seeded before the branch so it becomes the default of a header property named
            // TransactionWMS whenever the chosen header has one.
            predialogproperties["TransactionWMS"] = TransactionWMS.IssueFromProduction;

            var connection = Request.GetWMSConnection();
         
            // This business object is released at the end of the method once the response is
            // built.
            Items item = connection.Company.GetBusinessObject(BoObjectTypes.oItems);
            
            if (item.GetByKey(itemCode))
            {
                if (item.ManageBatchNumbers == BoYesNoEnum.tYES)
                {
                    workflow_path = Path.Combine(FileTools.GetWorkflowFolder(10,10), "warehouseinfo\\WarehouseInfoBatches.xml");
                    boFileName = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOWarehouseInfo.xml");


                    predialogproperties["ItemCode"] = itemCode;
                    predialogproperties["WhsCode"] = whsCode;
                    predialogproperties["BinAbsEntry"] = binAbs;


                    // Only the batch path reads the "CommonShowPrintngButtons" setting; the serial
                    // path adds no ShowPrintButton entry.
                    var showButtons = CustomConfigurationManager.GetReader(connection).ReadBoolValue("CommonShowPrintngButtons");
                    predialogproperties["ShowPrintButton"] = showButtons;

                    using (XmlReader reader = XmlReader.Create(boFileName))
                    {
                        bo = serBusinessobject.Deserialize(reader) as BusinessObject;
                    }

                    // Replaces the deserialized object with a new one whose header is the property
                    // list of the child named "batches", compared ignoring case; the rest of the
                    // file is dropped.
                    bo = new BusinessObject()
                    {
                        Header = bo.Childs.FirstOrDefault(c => c.Name.Equals("batches", StringComparison.InvariantCultureIgnoreCase)).Properties
                    };

                }
                else if (item.ManageSerialNumbers == BoYesNoEnum.tYES)
                {
                    workflow_path = Path.Combine(FileTools.GetWorkflowFolder(10,10), "warehouseinfo\\WarehouseInfoSerials.xml");
                    boFileName = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOWarehouseInfo.xml");


                    predialogproperties["ItemCode"] = itemCode;
                    predialogproperties["WhsCode"] = whsCode;
                    predialogproperties["BinAbsEntry"] = binAbs;

                    using (XmlReader reader = XmlReader.Create(boFileName))
                    {
                        bo = serBusinessobject.Deserialize(reader) as BusinessObject;
                    }

                    // Same reshaping as the batch path, but taking the "serials" child's
                    // properties as the header.
                    bo = new BusinessObject()
                    {
                        
                        Header = bo.Childs.FirstOrDefault(c => c.Name.Equals("serials", StringComparison.InvariantCultureIgnoreCase)).Properties
                    };
                }
                else
                {
                    // workflow_path stays empty here, so the binding block is skipped and the 204
                    // response still gets the empty Workflow created at the start.
                    response.StatusCode = System.Net.HttpStatusCode.NoContent;
                }
                if (!String.IsNullOrEmpty(workflow_path))
                {

                    // Each entry whose key matches a header property name ignoring case becomes
                    // that property's DefaultValue, e.g. key "WhsCode" fills a property "whscode"
                    // with the query's whsCode; keys with no matching property are ignored.
                    if (predialogproperties.Count > 0)
                    {
                        foreach (var entry in predialogproperties)
                        {
                            PropertyInfo prop = bo.Header.FirstOrDefault(pp => pp.Name.Equals(entry.Key, StringComparison.InvariantCultureIgnoreCase));
                            if (prop != null)
                                prop.DefaultValue = entry.Value;
                        }
                    }

                    using (XmlReader reader = XmlReader.Create(workflow_path))
                    {

                        workflow = (Workflow)serWorkflow.Deserialize(reader);

                        // Defaults are written into the header before it is wrapped, so the bound
                        // business item is built from the filled-in properties.
                        var businessItem = new BusinessItem(bo);
                        workflow.DataBinding.Object = businessItem;
                    }
                    // Translation runs after binding, on the fully deserialized workflow.
                    WorkflowTranslator.TranslateWorkflow(workflow, Translator);
                }

                // Content is attached on both the workflow and the 204 paths of a found item.
                response.Content = new ObjectContent<Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            else
            {
                response.StatusCode = System.Net.HttpStatusCode.NoContent;
            }
            item.Dispose();
            item = null;
            return response;
        }

        /// <summary>
        /// Accepts the code only if an active warehouse (Inactive = 'N') has it; then WhsDisplay
        /// becomes "code: name", e.g. "01: Main", and the item is echoed back. Otherwise a
        /// translated "Incorrect WhsCode" error response is returned.
        /// </summary>
        [HttpPut]
        [Route("api/warehouses/SelectWhs")]
        public HttpResponseMessage SelectWhs(WebAPI.Model.BusinessItem.BusinessItem value)
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var wmsConnection = Request.GetWMSConnection();

            string whsCode = value["WhsCode"];
            // Doubles single quotes so the code stays inside the N'...' literal, e.g. O'K becomes
            // O''K; a null code interpolates as empty text.
            string safeWhsCode = whsCode?.Replace("'", "''");
            var count = wmsConnection.ExecuteScalar<int>($"SELECT COUNT(*) FROM \"OWHS\" WHERE \"Inactive\" = 'N' AND \"WhsCode\" = N'{safeWhsCode}'");
            if (count > 0)
            {
                value["WhsCode"] = whsCode;
                // The name query has no Inactive filter, but it only runs after the count
                // confirmed an active match.
                var whsName = wmsConnection.ExecuteScalar<string>($"SELECT \"WhsName\" FROM \"OWHS\" WHERE \"WhsCode\" = N'{safeWhsCode}'");
                value["WhsDisplay"] = $"{whsCode}: {whsName}";

                response.Content = new ObjectContent<WebAPI.Model.BusinessItem.BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            }
            else
                response = ResponseTools.GetErrorResponse(Translator.Translate("Incorrect WhsCode"));

            return response;
        }

        /// <summary>
        /// Uses the decoded Bin identifier when parsing succeeds and one is present, converting it
        /// through WhsCodeFromBinOrBarOrWhsCode; otherwise the plain scanned value is taken as the
        /// code.
        /// </summary>
        [HttpPut]
        [Route("api/warehouses/Scanner/WhsCode")]
        [SupportedScanningSegments(new[] { "Whscode" })]
        public HttpResponseMessage ScannerWhsCode(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            var wmsConnection = Request.GetWMSConnection();
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, wmsConnection.Token, wmsConnection.IsHana);

            var isOk = decoder.Parse(scannerData.ScannerData.RawDataString);
            string whsCode = "";

            if (isOk && decoder.HasValue(SupportedApplicationIdentifier.Bin))
                whsCode = wmsConnection.WhsCodeFromBinOrBarOrWhsCode(decoder.GetValue(SupportedApplicationIdentifier.Bin));
            else
                whsCode = scannerData.ScannerData.ScannerValue;

            string binCode = "";
            int absEntry = 0;
            // When the code is a bin, the bin code, its abs entry and its owning warehouse replace
            // it; otherwise binCode stays "" and absEntry 0.
            if (wmsConnection.IsBin(whsCode))
            {
                SimpleBusinessItem binItem = wmsConnection.BinData(whsCode);
                binCode = binItem.Header["BinCode"];
                absEntry = binItem.Header["BinAbs"];
                whsCode = binItem.Header["WhsCode"];
            }

            BusinessItem value = null;
            BusinessItem headerValue = null;
            // With a placeholder, business item 0 is the line being edited and item 1 the header;
            // without one, the same item serves as both.
            if (scannerData.PlaceHolder != null)
            {
                value = scannerData.PlaceHolder.BusinessItems[0];
                headerValue = scannerData.PlaceHolder.BusinessItems[1];
            }
            else
            {
                value = scannerData.BusinessItem;
                headerValue = scannerData.BusinessItem;
            }

            // The transaction type comes from the line item, while the header item supplies the
            // user fields for validation.
            TransactionWMS logisticProcess = (TransactionWMS)value["TransactionWMS"];
            // A failed validation throws here, unlike SetWhsCode, which returns an error response.
            if (!CustomQueryManager.Manager.ValidScannerValue(whsCode, wmsConnection, Request, logisticProcess, QueryTypeEnum.Warehouse, value,  headerValue, null, headerValue.UserFields))
                throw new Exception(Translator.Translate("Incorrect WhsCode"));

            headerValue["WhsCode"] = whsCode;
            // BinAbs and BinAbsEntry always receive the same value.
            headerValue["BinAbs"] = absEntry;
            headerValue["BinAbsEntry"] = absEntry;
            headerValue["BinCode"] = binCode;

            // Only ever sets the flag to true; a value already on the header is left as is for
            // warehouses without bins.
            if (wmsConnection.BinEnabled(whsCode))
                headerValue["ShowBinEntry"] = true;            

            // SelectWhs then re-checks that the resolved warehouse is active and adds its display
            // name.
            return SelectWhs(headerValue);
        }

        /// <summary>
        /// With "CommonCheckBatchOrSerialWhenScanItem" off, the scanned text must resolve to a bin
        /// or warehouse code. With it on, item, batch and serial are read from the same scan, and
        /// the warehouse comes from where the stock sits. A serial takes precedence over a batch.
        /// </summary>
        [HttpPut]
        [Route("api/warehouses/Scanner/WhsScanner")]
        [SupportedScanningSegments(new[] { "Whscode", "BatchNumber", "SerialNumber" })]
        public HttpResponseMessage WhsScanner(ScannerPlaceholder scannerData)
        {
            var connection = Connection;
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, connection.Token, connection.IsHana);
            var scanner = new HelperScanner(decoder, connection);

            var validate = CustomConfigurationManager.GetReader(connection).ReadBoolValue("CommonCheckBatchOrSerialWhenScanItem");

            string scannerValue = scannerData.ScannerData.RawDataString;
            string whsCode = scanner.GetBinOrWhsCode(scannerValue);
            WebAPI.Model.BusinessItem.BusinessItem value = scannerData.BusinessItem;
            // The incoming item is swapped for its cached version before any field is changed;
            // SetWhsCode writes it back.
            IBOCacheService boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            value = boCacheService.GetCachedBO(value);

            if (!validate)
            {
                if (!connection.IsBin(whsCode) && !connection.IsWarehouse(whsCode))
                    return ResponseTools.GetErrorResponse(Translator.Translate("Incorrect WhsCode"));
                return SetWhsCode(value, whsCode);
            }
            else
            {
                string itemCode = scanner.GetItemCode(scannerValue);
                string batchNumber = scanner.GetBatchNumber(scannerValue);
                string serialNumber = scanner.GetSerialNumber(scannerValue);

                // The item code is stored before the lookups so it travels back even on the serial
                // and batch paths.
                value["ItemCode"] = itemCode;

                if (!String.IsNullOrEmpty(serialNumber))
                {
                    if (!connection.SerialExists(serialNumber))
                        return ResponseTools.GetErrorResponse(Translator.Translate("Serial not found"));

                    // The serial's own warehouse replaces the scanned location.
                    whsCode = connection.GetWarehouseForSerialNumber(itemCode ,serialNumber);
                    if (connection.BinEnabled(whsCode))
                    {
                        // The default bin is looked up only when that warehouse uses bins.
                        int absEntry = connection.GetBinAbsSerialNumber(itemCode, serialNumber, whsCode);
                        value["DefaultBinCode"] = connection.BinCode(absEntry);
                    }


                    return SetWhsCode(value, whsCode);
                }
                else if (!String.IsNullOrEmpty(batchNumber))
                {
                    var warehouses = connection.GetWarehouseListForBatchNumber(itemCode, batchNumber);
                    int count = warehouses.Count;
                    // Exactly one warehouse must hold the batch: none or two or more give an
                    // error, e.g. the batch found in two warehouses is rejected.
                    if (count == 0)
                        return ResponseTools.GetErrorResponse(Translator.Translate("Batch doesn't exist in any Warehouse"));
                    if (count > 1)
                        return ResponseTools.GetErrorResponse(Translator.Translate("Batch exists in more than one Warehouse"));
                    whsCode = warehouses[0].Header["WhsCode"];

                    if (connection.BinEnabled(whsCode))
                    {
                        int countWhere = connection.CountBinWhereItemBatchInWhs(itemCode, batchNumber, whsCode);
                        // A default bin is only set when the batch sits in exactly one bin of that
                        // warehouse; with several, DefaultBinCode is left alone.
                        if (countWhere == 1)
                        {
                            int absEntry = connection.GetIsOneBinAbsBatchNumber(itemCode, batchNumber, whsCode);
                            value["DefaultBinCode"] = connection.BinCode(absEntry);
                        }
                    }
                }
                // Reached after the batch path and when the scan had neither serial nor batch; in
                // the latter case the code from GetBinOrWhsCode is passed on without the
                // bin-or-warehouse check of the other branch.
                return SetWhsCode(value, whsCode);
            }
        }

        /// <summary>
        /// A warehouse code is stored directly. A bin code must match exactly one bin, whose
        /// warehouse and bin code are stored, and the code is then swapped for that warehouse so
        /// validation sees a warehouse. A code that is neither leaves the item unchanged but is
        /// still validated.
        /// </summary>
        private HttpResponseMessage SetWhsCode(WebAPI.Model.BusinessItem.BusinessItem value, string whsOrBinCode)
        {
            var connection = Connection;
            if (connection.IsWarehouse(whsOrBinCode))
                value["WhsCode"] = whsOrBinCode;
            else if (connection.IsBin(whsOrBinCode))
            {
                List<SimpleBusinessItem> bins = connection.BinDataList(whsOrBinCode);
                int count = bins.Count;
                // Zero matches or two or more matches both end in the bin error response.
                if (count == 1)
                {
                    value["WhsCode"] = bins[0].Header["WhsCode"];
                    value["DefaultBinCode"] = bins[0].Header["BinCode"];
                    whsOrBinCode = bins[0].Header["WhsCode"];
                }
                else
                    return ResponseTools.GetErrorResponse(Translator.Translate("Incorrect Bin Code or Bin BarCode"));
            }

            TransactionWMS logisticProcess = (TransactionWMS)value["TransactionWMS"];
            
            // No separate header item is passed here; the item's own user fields are used.
            if (!CustomQueryManager.Manager.ValidScannerValue(whsOrBinCode, connection, Request, logisticProcess, QueryTypeEnum.Warehouse, value, null, null, value.UserFields))
                return ResponseTools.GetErrorResponse(Translator.Translate("Incorrect WhsCode"));

            IBOCacheService boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            // The full item is written to the cache first, and only the thinned copy is sent back,
            // so the cache keeps every field.
            boCacheService.UpdateBO(value);
            value = boCacheService.ThinnerBO(value);
            return ResponseTools.GetResponse<WebAPI.Model.BusinessItem.BusinessItem>(value);
            
        }
    }
}
