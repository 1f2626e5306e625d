/*
 * Processes one barcode scan against a stock-transfer document held as a `BusinessItem`, and
 * answers with an error, a question, or the updated document as JSON. The scan is first broken
 * into item, batch, serial, quantity, bin and storage-unit (SU) values, with serialization data
 * filling gaps when a serial is scanned. Control then goes down one branch: an SU already saved in
 * the database, an SU created in this document, a database SU added whole through an SU
 * transaction, a scan with no item, or an item scan. An item scan finds or adds a document line
 * and either records a subline directly or hands off to `LoadWorkFlowTransferItem`. The document
 * `value` is changed in place throughout. Most paths that return it first store it in
 * `boCacheService` and then return a thinned copy.
 */
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Managers;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.UDF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using System.Net.Http;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using System.Net;
using CylaLia.Base;
using Hangfire.Annotations;
using CylaLia.Tools.CustomQuery.Configuration;
using System.Data;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Web.Http.Results;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Managers;
using CylaLia.Base.SU;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Serialization.Extensions;
using CylaLia.AppEngine.SerializationPlugin.Models.Models.SerializationMasterData;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.Helper;
using OpenNETCF.IoC;
using CylaLia.WMS.API.Services.SU;
using Newtonsoft.Json;
using System.IO;
using CylaLia.WMS.API.BOCache;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// Decodes one scan and applies it to the transfer document. A null `preferredDecoder`
        /// falls back to the controller's `Decoder`. `steps`, `scannerAdditionalInfo` and
        /// `ignoreQuestion` carry the client's answers from earlier responses of this same method,
        /// such as a chosen line number or a confirmed FIFO question.
        /// </summary>
        private System.Net.Http.HttpResponseMessage scanner([System.Web.Http.FromBody] BusinessItem value,
                BarcodeDecoder preferredDecoder,
                CylaLia.WMS.API.BOCache.IBOCacheService boCacheService,
                string scannerValue = "", string whsCode = "", string itmCode = "",
                bool ignoreQuestion = false, string steps = "", string scannerAdditionalInfo = "",
                string printerName = "", bool scannerSource = false, int wmsLineNum_ = -1)
        {
            // Starts as 200 OK and is reused by the branches that return the document itself as
            // JSON.
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Request.GetWMSConnection();
            BarcodeDecoder decoder = (preferredDecoder == null) ? Decoder : preferredDecoder;
            HelperScanner helperScanner = new HelperScanner(decoder, connection);
            TransactionWMS transaction = value.GetTransactionWMS();
            // The decoder is parsed before anything reads `decoder.RawData` or its identifiers
            // below.
            decoder.Parse(scannerValue);
            var itemCode = helperScanner.GetItemCode(scannerValue, "");
            var batchNumber = helperScanner.GetBatchNumber(scannerValue);

            // When the raw scan text equals the item code and the extracted batch is not a known
            // batch, the batch is cleared. For example, scanning "A100" for item A100 might also
            // yield "A100" as a batch; this check stops that from being treated as a batch number.
            if (!String.IsNullOrEmpty(itemCode) && !connection.IsBatchNumber(batchNumber) && itemCode.EqualsICIC(decoder.RawData))
                batchNumber = String.Empty;

            var serialNumber = helperScanner.GetSerialNumber(scannerValue);
            var quantity = helperScanner.GetQuantity(scannerValue);
            var binCode = helperScanner.GetBinOrWhsCode(scannerValue);
            var revision = String.Empty;
            var uoM = String.Empty;
            var itemUomGroupEntry = -1;
            // With this flag on, a UoM barcode still sets the UoM, but the quantity is not taken
            // from the barcode, and the item's sales UoM is preferred as the fallback.
            bool useSalesUoMWhenScanningUoM = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(connection).ReadBoolValue("StockTransferUseSalesUoM");
            // Stays -1 unless a new line is added further down; it is passed on to
            // `LoadWorkFlowTransferItem`.
            int wmsLineNum = -1;

            // Catch-weight items are refused while the header is in area (new SU) mode.
            if (!string.IsNullOrEmpty(itemCode) && connection.IsCatchWeightItem(itemCode) && value.Header.GetValue<bool>("EnableArea"))
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));

            // Deleting if last sublines is from scan - there could be multisn from mesh
            var subBusinessItemContainer = (value.Childs.Count > 0) ? value.Childs[0].Properties.Where(k => k.Properties.Exists(z => z.Name.EqualsICIC("ScannedLineNumber"))).LastOrDefault() : null;
            // Only the last sub-container carrying a `ScannedLineNumber` property is removed; any
            // earlier ones stay.
            if (subBusinessItemContainer != null)
                value.Childs[0].Properties.Remove(subBusinessItemContainer);

            // A zero quantity means the scan carried none, so the quantity and UoM are looked up
            // from the item's UoM barcodes.
            if (quantity == 0)
            {
                itemUomGroupEntry = connection.GetItemUomGroupEntry(itemCode);
                // If the full raw data does not match a UoM barcode (the lookup returns 0), the
                // decoder's item-code identifier is tried instead. If that identifier is empty,
                // the raw data is used after all.
                double qFromUomBarcode = connection.GetItemDefaultQtyFromUomBarcode(itemCode, decoder.RawData, itemUomGroupEntry);
                string rawData = (qFromUomBarcode == 0) ? decoder.GetItemCodeIdentifier() : String.Empty;
                if (String.IsNullOrEmpty(rawData))
                    rawData = decoder.RawData;
                // A value above -1 means the item has a UoM group, so the barcode can map to a UoM
                // code.
                if (itemUomGroupEntry > -1)
                {
                    // With the sales-UoM flag set, `quantity` stays 0 here.
                    if (!useSalesUoMWhenScanningUoM)
                        quantity = connection.GetItemDefaultQtyFromUomBarcode(itemCode, rawData, itemUomGroupEntry);
                    string uomCode = connection.GetItemUomCodeFromUomBarcode(itemCode, rawData, itemUomGroupEntry);
                    if (!String.IsNullOrEmpty(uomCode))
                        uoM = uomCode;
                }
            }

            // When no UoM was found from a barcode, it comes from the item master. `RealSalesUoM`
            // is used when the flag is set, and `UoM` is used whenever that comes back empty.
            if (String.IsNullOrEmpty(uoM) && !String.IsNullOrEmpty(itemCode))
            {
                SimpleBusinessItem item = connection.GetItemDetails(itemCode);
                if (item != null)
                {
                    if (useSalesUoMWhenScanningUoM)
                        uoM = item.Header["RealSalesUoM"];
                    else
                        uoM = item.Header["UoM"];
                    if (String.IsNullOrEmpty(uoM))
                        uoM = item.Header["UoM"];
                }
            }

            // The warehouse of the first line holding this item overrides the `whsCode` argument.
            // The header `WhsCode` is used only if the result is still empty.
            if (!String.IsNullOrEmpty(itemCode) && value.Childs.Count > 0)
            {
                var mainSub = value.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode)).FirstOrDefault();
                if (mainSub != null)
                    whsCode = mainSub["WhsCode"];
            }

            if (String.IsNullOrEmpty(whsCode))
                whsCode = value["WhsCode"];

            // The item's default revision is read only when ProcessForce is installed; otherwise
            // `revision` stays empty.
            if (connection.IsPFInstalled)
            {
                CylaLia.ProcessForce.API.Tools.CodeDescriptionContainer defaultRevision = CylaLia.ProcessForce.API.Tools.ItemUtils.ItemDetails.GetDefaultRevision(connection.Token, itemCode);
                revision = defaultRevision.Code;
            }

            // Guarantees that `Childs[0]` exists, because the code below indexes it without
            // checking.
            if (value.Childs.Count == 0)
                value.Childs.Add(new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItem());
            var documentLines = value.Childs[0];

            var subFromSu = String.Empty;

            // True means the quantity must be confirmed by hand, which sends an item scan to
            // `LoadWorkFlowTransferItem` instead of recording a subline directly. The serial
            // branches below may override it.
            bool confirmQty = base.CustomConfiguration.ReadBoolValue("CommonConfirmQtyWhenScanData") || base.CustomConfiguration.ReadBoolValue("StockTransferForceManualQty");

            // 0 means no bin has been resolved yet. It may be set from serialization data, from a
            // line's `FromBinCode`, or from `binCode`.
            int binabs = 0;
            // Search criteria passed to `SerializationDataForItem`. An extracted serial goes under
            // key "21"; otherwise the raw data goes under the empty key if it is a known serial
            // number.
            Dictionary<String, String> dictionary = new Dictionary<string, string>();

            if (!String.IsNullOrEmpty(serialNumber))
            {
                dictionary["21"] = serialNumber;
                // A serial number always stands for a single unit.
                quantity = 1;
            }
            else
            {
                // With no extracted serial, the whole raw scan is tried as a serial number.
                if (!String.IsNullOrEmpty(decoder.RawData) && connection.IsSerialNumber(decoder.RawData))
                {
                    serialNumber = decoder.RawData;
                }
                dictionary[""] = serialNumber;
            }

            string lplCode;
            // The SU code is read from the scan unless the configuration hides SUs, in which case
            // it stays empty.
            if (!CustomConfiguration.ReadBoolValue("StockTransferHideSU"))
                lplCode = LicensePlateManager.GetSUCodeFromScanner(decoder, decoder.RawData, connection);
            else
                lplCode = string.Empty;
            // The batch is preferred; otherwise the serial is used. This becomes the `DistNumber`
            // of the recorded subline.
            var batchSerialOrSerial = String.IsNullOrEmpty(batchNumber) ? serialNumber : batchNumber;

            // Compared with "S" further down to decide whether serial validation by custom query
            // runs.
            String manageType = connection.GetManageType(itemCode);
            //Lets check if entered code is SU

            var suSuccesfullyScanned = LicensePlateManager.SUExists(connection, lplCode, true);

            // The serialization lookup runs only for a non-SU scan with a serial and serialization
            // enabled. The scan must also have no item, or an item that is serialized with
            // serialization installed.
            if (!suSuccesfullyScanned && !String.IsNullOrEmpty(serialNumber) && CustomConfiguration.ReadBoolValue("SerializationEnabled") && (String.IsNullOrEmpty(itemCode) || (connection.IsSerializationInstalled && connection.IsSerializedItem(itemCode))))
            {
                // Filled when the client answers the options question returned below and repeats
                // the scan.
                var serialType = Request.GetQueryString("serialType");
                bool isSerialNumber = false;
                bool isBathcSerialNumber = false;
                List<SerializationMasterData> list = new List<SerializationMasterData>();

                if (!String.IsNullOrEmpty(serialType))
                {
                    // "Serial" forces the scan to be handled as a standard serial number.
                    if (serialType.Equals("Serial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        isSerialNumber = true;
                    }
                    else if (serialType.Equals("BatchSerial", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // "BatchSerial" looks up the serialization record; `isBathcSerialNumber`
                        // is set only if the record is found.
                        var serviceLayerConnection = ServiceLayerConnection.GetSericeLayerConnection(base.Connection, base.Session);
                        list = SerializationExtensions.Manager.SerializationDataForItem(serviceLayerConnection, "", "", dictionary, CylaLia.Base.Enums.Serialization.SearchOption.Equal, 0, 1);
                        if (list.Count > 0)
                            isBathcSerialNumber = true;
                    }
                    else
                    {
                        // Any other answer, such as "Cancel", ends the scan with 204 No Content.
                        return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NoContent);
                    }
                }
                else
                {
                    // With no answer yet, both readings are tested: as a standard serial number
                    // and as a serialization record.
                    isSerialNumber = connection.IsSerialNumber(serialNumber);

                    var serviceLayerConnection = ServiceLayerConnection.GetSericeLayerConnection(base.Connection, base.Session);

                    list = SerializationExtensions.Manager.SerializationDataForItem(serviceLayerConnection, "", "", dictionary, CylaLia.Base.Enums.Serialization.SearchOption.Equal, 0, 1);

                    isBathcSerialNumber = list.Count > 0;

                    // A serialized item with no matching serialization record needs a manual
                    // quantity.
                    if (!isBathcSerialNumber && !String.IsNullOrEmpty(itemCode) && connection.IsSerializationInstalled && connection.IsSerializedItem(itemCode))
                        confirmQty = true;
                }

                // When the scan matches both a standard serial and a serialization record, the
                // user is asked to choose. The choice comes back as `serialType`.
                if (String.IsNullOrEmpty(serialType) && list.Count > 0 && isSerialNumber)
                {
                    return ResponseTools.GetOptionsResponse("Select serial",
                        "serialType",
                        new KeyValuePair<string, string>("Serial", "Serial Number"),
                        new KeyValuePair<string, string>("BatchSerial", "Batch Serialization"),
                        new KeyValuePair<string, string>("Cancel", "Cancel"));
                }
                else if (isSerialNumber)
                {
                    // Finds the item and a warehouse holding the serial with positive stock. The
                    // serial is then carried in `batchNumber` and `serialNumber` is cleared, so
                    // line matching uses it as the distribution number.
                    var item = connection.ExecuteMultiFieldQuery(String.Format(@"SELECT T0.""ItemCode"", T0.""SysNumber"", T1.""WhsCode"" FROM ""OSRN""  T0
INNER JOIN ""OSRQ"" T1 ON T0.""ItemCode"" = T1.""ItemCode"" AND T0.""SysNumber"" = T1.""SysNumber""
where T0.""DistNumber"" = '{0}' and T1.""Quantity"" > 0", serialNumber.Replace("'", "''")));

                    itemCode = item.Header.GetValue<string>("ItemCode");
                    whsCode = item.Header.GetValue<string>("WhsCode");
                    batchNumber = serialNumber;
                    confirmQty = false;
                    serialNumber = "";
                }
                else if (isBathcSerialNumber)
                {
                    // The serialization record supplies the item, warehouse, SSCC, serial code,
                    // bin and distribution number. The quantity is fixed at one and no
                    // confirmation is asked.
                    itemCode = list[0].U_ItemCode;
                    whsCode = list[0].U_WhsCode;
                    subFromSu = list[0].U_SSCC;
                    serialNumber = list[0].Code;
                    binabs = connection.BinAbsEntry(list[0].U_BinCode, whsCode);
                    batchNumber = list[0].U_DistNumber;
                    batchSerialOrSerial = batchNumber;
                    confirmQty = false;
                    quantity = 1;
                }
            }

            // SSCC decoded from the scan, matched against the document's license plates below.
            var subssc = decoder.GetSUSSCC();

            // The SU code is chosen in this order: the SSCC from a serialization record, then a
            // document license plate whose SSCC matches the decoded one, then the code read from
            // the scanner earlier.
            if (!string.IsNullOrEmpty(subFromSu))
                lplCode = subFromSu;
            else
            {
                var su = value.LicensePlates.Where(s => ((string)s["SSCC"]).Equals(subssc, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (su != null)
                    lplCode = su["SUCode"];
            }

            // An SU is in the document and already saved in the database (`InDB`), so its own
            // workflow takes over.
            bool isExistingSu = value.LicensePlates.Count(s => ((string)s["SUCode"]).Equals(lplCode, StringComparison.InvariantCultureIgnoreCase) && (bool)s["InDB"]) > 0;

            if (isExistingSu)
            {
                return StartExistingSUWorkflow(value, lplCode, whsCode, "");
            }
            else
            {
                // An SU is in the document but not yet in the database, meaning it was created
                // during this transfer.
                bool isNewSu = value.LicensePlates.Count(s => ((string)s["SUCode"]).Equals(lplCode, StringComparison.InvariantCultureIgnoreCase) && !(bool)s["InDB"]) > 0;
                if (isNewSu)
                {
                    // Puts the header in area mode for this SU. Later item scans check
                    // `EnableArea`, `UseArea` and `EnableAreaCode` to place items inside it.
                    value["EnableArea"] = true;
                    value["UseArea"] = true;
                    value["EnableAreaCode"] = lplCode;
                    var lp = value.LicensePlates.Where(k => k.Header.GetValue<string>("SUCode").EqualsICIC(lplCode)).FirstOrDefault();
                    var batchesToSelect = new SubBusinessItemContainer();
                    // The SU header is copied into a container, so the configured new-SU header
                    // values can be loaded into the document header.
                    batchesToSelect.Properties.AddRange(lp.Header);
                    TransactionWMS TransactionWMS = (TransactionWMS)value.Header.GetValue<int>("TransactionWMS");
                    NewSUHeaderConfigReader.LoadNewSUHeaderValueToHeader(TransactionWMS, value, batchesToSelect, connection, lp.UserFields);
                    // A default area caption is set only when the header loader left `AreaInfo`
                    // empty.
                    if (String.IsNullOrEmpty(value["AreaInfo"]))
                        value["AreaInfo"] = String.Format("SU: {0}", lplCode);

                    // The full document is cached before `ThinnerBO` reduces what is sent back.
                    boCacheService.UpdateBO(value);
                    value = boCacheService.ThinnerBO(value);

                    result.Content =
                        new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return result;
                }
                else
                {
                    // Whole-SU transfer needs the SU to exist in the database and to be available
                    // for this operation.
                    bool isAddToSu = suSuccesfullyScanned && LicensePlateManager.IsSUAvailbleForOperation(connection, lplCode, false);

                    if (isAddToSu)
                    {
                        SUManager manager = new SUManager(Request.GetWMSConnection());
                        SUTools suTools = new SUTools();
                        suTools.Connection = connection;
                        CylaLia.WebAPI.Model.BusinessItem.LicensePlate lp = manager.GetSU(lplCode);
                        // The SU-scanned checkpoint runs before the warehouse check. When `lp` is
                        // null, the block below is skipped, and execution continues to the sort
                        // and return at the end.
                        CheckPointValidationManager.Manager.ExecuteValidation(connection, Request, (TransactionWMS)value["TransactionWMS"], CheckPointTypeEnum.SUScanned, value, lp, null, null);
                        //validate for warehouse code
                        if (lp != null)
                        {
                            //get whscode for lines
                            bool anyLineInSuWarehouse = value.Childs[0].Properties.Any(k => k["WhsCode"].Equals(lp["WhsCode"], StringComparison.InvariantCultureIgnoreCase));
                            // Rejects the SU only when the header has a warehouse, no line is in
                            // the SU's warehouse, and the header warehouse differs too. Example:
                            // header WH01, SU in WH02, all lines in WH01 gives a 500 response.
                            if (!String.IsNullOrEmpty(value["WhsCode"]) && !anyLineInSuWarehouse && !value["WhsCode"].Equals(lp["WhsCode"], StringComparison.InvariantCultureIgnoreCase))
                            {
                                var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                response.Content = new StringContent(Translator.Translate("Selected storage unit warehouse do not match selected warehouse: ") + value["WhsCode"]);
                                return response;
                            }

                            // Holds the SU codes of the document's license plates, passed to the
                            // FIFO check.
                            var lpWhs = value.LicensePlates.Select(su1 => (string)su1["SUCode"].ToString()).ToArray();

                            // A semicolon-separated list of warehouses, for example "W1;W2". An
                            // empty list applies the FIFO check to every warehouse.
                            string suBlockingWarehouses = CustomConfiguration.ReadValue("SUFIFOAuthorizationOnlyWhs");
                            string[] suBlockingWhs = suBlockingWarehouses.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                            // The FIFO question is asked only for a pure SU scan with no item,
                            // authorization enabled, and an SU that is not first by FIFO.
                            // Repeating the scan with `ignoreQuestion` true skips it.
                            if (!ignoreQuestion &&
                                !string.IsNullOrEmpty(whsCode) &&
                                (suBlockingWhs.Count() == 0 || suBlockingWhs.Contains(whsCode)) &&
                                String.IsNullOrEmpty(itemCode) &&
                                CustomConfiguration.ReadBoolValue("BatchQueueUseAuthorization") && !LicensePlateManager.IsSUFIFOFirst(connection, whsCode, itmCode, lplCode, lpWhs))
                            {
                                string message = Translator.Translate("Are you sure to select not based on FIFO ?");
                                string noText = Translator.Translate("No");
                                string yesText = Translator.Translate("Yes");
                                return ResponseTools.GetConfirmationResponse(message, yesText, noText, CustomConfiguration.ReadValue("BatchQueueBreakconfimationLogin"));
                            }
                            // With move-only-index, only the SU's items are added and the SU is
                            // given "None" as its new parent. Otherwise the whole SU is added.
                            bool isMoveOnlyIndex = false;
                            isMoveOnlyIndex = CustomConfiguration.ReadBoolValue("StockTransferMoveOnlyIndex");
                            if (isMoveOnlyIndex)
                            {
                                lp["ActionAtTransactionEnd"] = "AddOnlyItems";
                                lp = CylaLia.WMS.API.Tools.ExistingSUActionTools.SetNewParentSU("None", lp, "AddOnlyItems");
                            }
                            else
                            {
                                lp["ActionAtTransactionEnd"] = "AddSU";
                            }

                            // A throwaway wrapper, so the item iterator can walk the SU's
                            // contents.
                            BusinessItem addToSu = new BusinessItem();
                            addToSu.Childs.Add(new SubBusinessItem());
                            addToSu.LicensePlates.Add(lp);

                            // Change UoM to base UoM
                            DocumentsTools.ChangeUoMsToInventory(value, lp);

                            // Save WmsLineNum to LicensePlate Items
                            DocumentsTools.ChangeWmsLineNumToSU(lp);

                            List<SubBusinessItemContainer> suItemLines = null;
                            // Collects every item line in the SU, leaving out nested SU rows.
                            suItemLines = DocumentsTools.IterateActionOverItemsLicencePlates(addToSu, suItemLines, kk => kk["ItemType"] != "SU");

                            // Selecting the full quantity on every line and subline moves the
                            // whole SU content.
                            suItemLines.ForEach(item =>
                            {
                                item.Properties["SelectedQty"] = item.Properties["Quantity"];

                                item.SubLines.ForEach(sub =>
                                {
                                    sub["SelectedQty"] = sub["Quantity"];
                                });
                            });

                            // The transaction is registered first so its GUID can be stored on the
                            // document. The SU is then attached and the transaction completed; the
                            // response from `Complete` is returned as is.
                            var suTransactionService = OpenNETCF.IoC.RootWorkItem.Services.Get<ISUTransactionService>();
                            string transactionGuid = String.Empty;
                            var suTransaction = new AddOrDeleteExistingSUTransaction(TransactionWMS.HandlingUnitTransfer, value);
                            transactionGuid = suTransactionService.RegisterTransaction(suTransaction);
                            value["SUTransactionGUID"] = transactionGuid;
                            suTransaction.LicensePlates.Add(lp);
                            suTransaction.IsDelete = false;
                            return suTransactionService.Complete(transactionGuid, connection, Translator, CustomConfiguration);
                        }
                    }
                    else
                    {

                        // A scan with no item code and no usable SU ends here with an error or a
                        // passthrough.
                        if (String.IsNullOrEmpty(itemCode))
                        {
                            // A non-empty message means the SU's status blocks the action.
                            string blockComunicate = LicensePlateManager.BlockSUActionByStatus(connection, lplCode, false);
                            if (!String.IsNullOrEmpty(blockComunicate))
                            {
                                return ResponseTools.GetErrorResponse(Translator.Translate(blockComunicate));
                            }
                            // In the warehouse-code step, the document is returned unchanged.
                            if (steps.Equals("WhsCodeWorkFlow", StringComparison.InvariantCultureIgnoreCase))
                            {
                                result.Content =
                                new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                                return result;

                            }
                            else if (!String.IsNullOrEmpty(lplCode) || !String.IsNullOrEmpty(subssc))
                            {
                                // An SU code or SSCC was decoded but matched no SU that could be
                                // used.
                                result.StatusCode = HttpStatusCode.InternalServerError;
                                return ResponseTools.GetErrorResponse(Translator.Translate(("Incorrect SU Code or SSCC")));
                            }
                            else
                            {
                                return ResponseTools.GetErrorResponse("Invalid barcode");
                            }
                        }
                        else
                        {
                            int scannedLineNum = -1;
                            // A numeric `scannerAdditionalInfo` is the line number the user
                            // already picked, so the line search is skipped.
                            if (String.IsNullOrEmpty(scannerAdditionalInfo) || !Int32.TryParse(scannerAdditionalInfo, out scannedLineNum))
                            {
                                // Picks the line finder that can ask which line to use when the
                                // item appears on several lines.
                                bool askWhenMultipleType = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(base.Connection).ReadBoolValue("StockTransferAskWhenMulitipleItem");
                                HttpResponseMessage findLineResponse;
                                if (!askWhenMultipleType)
                                    findLineResponse = helperScanner.FindLineInDocument(value, itemCode, out scannedLineNum, whsCode, batchNumber, serialNumber, uoM);
                                else
                                    findLineResponse = helperScanner.FindLineInDocumentWithContinue(value, itemCode, out scannedLineNum, whsCode, batchNumber, serialNumber, uoM);
                                // A non-null response, such as a question to the user, is returned
                                // after the document is cached.
                                if (findLineResponse != null)
                                {
                                    boCacheService.UpdateBO(value);
                                    return findLineResponse;
                                }
                            }
                            // -2 marks a continue-with-next-line choice. The finder is called
                            // again with its final flag, and the line found is marked `Confirmed`
                            // "2".
                            if (scannedLineNum == -2)
                            {
                                helperScanner.FindLineInDocumentWithContinue(value, itemCode, out scannedLineNum, whsCode, batchNumber, serialNumber, uoM, true);
                                var lineToConfirm = ((List<SubBusinessItemContainer>)value.Childs[0].Properties).FirstOrDefault(ln => ln["WMSLineNum"] == scannedLineNum);
                                if (lineToConfirm != null)
                                    lineToConfirm["Confirmed"] = "2";
                            }
                            int source = -1;
                            // Finds the line by WMS line number, along with its index in the list.
                            // When no line matches, the index query yields 0.
                            var currLine = ((List<SubBusinessItemContainer>)value.Childs[0].Properties).FirstOrDefault(ln => ln["WMSLineNum"] == scannedLineNum);
                            source = ((List<SubBusinessItemContainer>)value.Childs[0].Properties).Select((x, i) => new { Item = x, Index = i }).Where(ln => ln.Item["WMSLineNum"] == scannedLineNum).Select(x => x.Index).FirstOrDefault();
                            if (currLine == null)
                            {
                                // No line matched, so a new line is added and then found again by
                                // item code and UoM. Its WMS line number is kept for the workflow
                                // call.
                                value = AddNewItem(value, itemCode, "", uoM);
                                currLine = ((List<SubBusinessItemContainer>)value.Childs[0].Properties).FirstOrDefault(ln => ln["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && ln["UoM"].Equals(uoM, StringComparison.InvariantCultureIgnoreCase));
                                source = ((List<SubBusinessItemContainer>)value.Childs[0].Properties).Select((x, i) => new { Item = x, Index = i }).Where(ln => ln.Item["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && ln.Item["UoM"].Equals(uoM, StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Index).FirstOrDefault();
                                scannedLineNum = currLine.GetValue<int>("WMSLineNum");
                                wmsLineNum = scannedLineNum;
                            }

                            // Stores the index of the scanned line in the list, not its WMS line
                            // number.
                            value["ScannedLineNumber"] = source;

                            // After an explicit line choice, every line's `Confirmed` is reset to
                            // "0". The chosen line gets "1" if it is not completed and "2"
                            // otherwise.
                            if (!string.IsNullOrEmpty(scannerAdditionalInfo) && !scannerAdditionalInfo.EqualsICIC("-2"))
                            {
                                if (currLine != null)
                                {
                                    ((List<SubBusinessItemContainer>)value.Childs[0].Properties).ForEach(k => k["Confirmed"] = "0");
                                    currLine["Confirmed"] = (currLine["Completed"] == "0") ? "1" : "2";

                                }
                            }
                            // Keeps the document line, since in area mode `currLine` is switched
                            // to the item row inside the SU.
                            var sourcelineSu = currLine;

                            // In area mode, the scanned item goes into the SU named by
                            // `EnableAreaCode`. Serialized items are refused there.
                            if (value.Header.Exists(k => k.Name.EqualsICIC("EnableArea")) && value.Header["EnableArea"] && value.Header["UseArea"] && !string.IsNullOrEmpty(value.Header["EnableAreaCode"]))
                            {
                                if (connection.IsSerializationInstalled && connection.IsSerializedItem(itemCode))
                                    return ResponseTools.GetErrorResponse(Translator.Translate("Serialization item is not supported in New SU"));
                                currLine = SelectOrAddEmptyItemFromSU(value, null, currLine, SUCodeFromItem: value.Header["EnableAreaCode"]);
                            }

                            // For serial-managed items, the scanned serial must pass the
                            // configured query. The query type depends on whether ProcessForce is
                            // installed.
                            if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                QueryTypeEnum queryType = connection.IsPFInstalled ? QueryTypeEnum.ProcessForce_Pallet_Allocation_Confirmation : QueryTypeEnum.Inventory_Operations_PickList_LoadSeriesForItem;
                                value["IncludePickAlloc"] = !connection.DisplayBatchAllocatedFromPFPickOrderQuery(transaction);
                                value["SerialAllocQty"] = SerialTools.GetAllocValueSQL(transaction, connection);

                                if (!string.IsNullOrEmpty(serialNumber))
                                {
                                    if (!CustomQueryManager.Manager.ValidScannerValue(serialNumber, connection, Request, TransactionWMS.HandlingUnitTransfer, queryType, value, null, currLine, null))
                                        return ResponseTools.GetErrorResponse(Translator.Translate("Incorrect Serial Number"));
                                }
                            }

                            string qtyUnit = "from";
                            // For lines copied from a base document, the line's `FromBinCode` sets
                            // the bin, replacing any bin taken from serialization data.
                            var baseDocEntry = currLine.GetValue<double>("BaseDocEntry");
                            if (baseDocEntry > 0)
                            {
                                string fromBinCode = (((List<BusinessProperty>)currLine.Properties).Exists(prp => prp.Name.Equals("FromBinCode", StringComparison.InvariantCultureIgnoreCase)) ? currLine["FromBinCode"] : string.Empty);
                                if (!string.IsNullOrEmpty(fromBinCode))
                                {
                                    binabs = connection.BinAbsEntry(fromBinCode, whsCode);
                                }
                            }
                            // `DefaultBinCode` from the header is used when the scan has no bin.
                            // The bin entry is resolved only if none is set yet and the warehouse
                            // is bin-enabled.
                            if (String.IsNullOrEmpty(binCode) && value.Header.Exists(k => k.Name.EqualsICIC("DefaultBinCode")) && !String.IsNullOrEmpty(value.Header["DefaultBinCode"]))
                                binCode = value.Header["DefaultBinCode"];
                            if (binabs <= 0 && !String.IsNullOrEmpty(binCode) && !String.IsNullOrEmpty(whsCode) && connection.BinEnabled(whsCode))
                                binabs = connection.BinAbsEntry(binCode, whsCode);
                            // Total quantity already handled for this line: the line quantity plus
                            // any quantity in an SU. Example: Quantity 3 and QtyInSU 2 give 5.
                            var qtyCurr = sourcelineSu.GetValue<double>("Quantity") + (sourcelineSu.Properties.Exists(k => k.Name.EqualsICIC("QtyInSU")) ? sourcelineSu.GetValue<double>("QtyInSU") : 0);
                            var qtyInit = currLine.GetValue<double>("Quantity");

                            // A subline is recorded directly only when no confirmation is needed
                            // and `AddSubLineFromScan` reports success; otherwise control goes to
                            // the transfer workflow.
                            if (!confirmQty && BusinessItemTools.AddSubLineFromScan(transaction, connection, currLine, batchSerialOrSerial, quantity, binabs, serialNumber, 1, null, qtyUnit))
                            {
                                var qtyAfterScan = currLine.GetValue<double>("Quantity");
                                // Adds the increase from this scan to the total. Example: 5 plus a
                                // diff of 1 gives 6. With Ordered 5 and the block flag on, that
                                // returns "Cannot pick more than 5".
                                var diff = qtyAfterScan - qtyInit;
                                qtyCurr += diff;
                                var bdLineNum = sourcelineSu.GetValue<double>("BaseDocLineNum");
                                if (baseDocEntry > 0 && bdLineNum > -1 && base.CustomConfiguration.ReadBoolValue("StockTransferBlockTransferMoreThanOnRequest"))
                                {
                                    var ordered = sourcelineSu.GetValue<double>("Ordered");
                                    // The values are compared as decimals, so double rounding
                                    // cannot let an equal quantity pass as larger.
                                    if ((decimal)qtyCurr > (decimal)ordered)
                                        return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), ordered));
                                }
                                // Carries the scanned distribution number, quantity and bin for
                                // the picked checkpoint and the label print.
                                var props = new BusinessItem();
                                props["DistNumber"] = batchSerialOrSerial;
                                props["Quantity"] = quantity;
                                props["BinAbs"] = binabs;
                                props["BinCode"] = connection.BinCode(binabs);

                                CheckPointValidationManager.Manager.ExecuteValidation(
                                connection, Request, TransactionWMS.HandlingUnitTransfer, CheckPointValidationManager.Manager.GetCheckPointPickedType(manageType), value, props, currLine, ((CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase)value).UserFields);
                                CatchWeightManager.Manager.PrintingCatchWeightLabel(connection, "67_CatchWeight", printerName, currLine["ItemCode"], props["Quantity"], 1, props["DistNumber"], "");
                                var toolSU = new SUTools();
                                // Recalculates the quantity properties of the document line after
                                // the scan.
                                var helperQty_ = new CylaLia.WebAPI.Model.Helper.HelperQty(value, sourcelineSu.Properties, base.Connection, itemCode, scannedLineNum, toolSU.GetLicensePlateFromShortValue(connection, value.LicensePlates, true), -1, false, uoM);
                                helperQty_.SetQuantityProperty();

                                // Saves the line's extra fields before
                                // `LoadExtraFieldsValueToLine` overwrites them.
                                var extraFieldOne = ((List<BusinessProperty>)currLine.Properties).Exists(k => k.Name.EqualsICIC("ExtraFieldOne")) ? currLine.Properties["ExtraFieldOne"] : string.Empty;
                                var extraFieldTwo = ((List<BusinessProperty>)currLine.Properties).Exists(k => k.Name.EqualsICIC("ExtraFieldTwo")) ? currLine.Properties["ExtraFieldTwo"] : string.Empty;
                                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.HandlingUnitTransfer, value, currLine, connection);

                                // When the scan landed on an SU row, the freshly loaded values
                                // move to the document line, and the SU row gets its earlier extra
                                // fields back.
                                if (!sourcelineSu.Equals(currLine))
                                {
                                    sourcelineSu.Properties["ExtraFieldOne"] = currLine.Properties["ExtraFieldOne"];
                                    sourcelineSu.Properties["ExtraFieldTwo"] = currLine.Properties["ExtraFieldTwo"];
                                    sourcelineSu.Properties["PickNumber"] = currLine.Properties["PickNumber"];
                                    sourcelineSu.Properties["LineCount"] = currLine.Properties["LineCount"];

                                    currLine.Properties["ExtraFieldOne"] = extraFieldOne;
                                    currLine.Properties["ExtraFieldTwo"] = extraFieldTwo;

                                    string SUCode = String.Empty;
                                    if (value.Header.Exists(k => k.Name.EqualsICIC("EnableAreaCode")))
                                    {
                                        SUCode = value["EnableAreaCode"];
                                    }
                                    if (!String.IsNullOrEmpty(SUCode))
                                    {
                                        // The SU's own row in the lines is flagged to display its
                                        // quantity.
                                        var item = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"] == SUCode);
                                        if (item != null)
                                            item["DIsplayQty"] = "1";
                                    }
                                    var UoM = uoM;
                                    UoM = currLine["UoM"];
                                    // Recalculates the SU row's quantities, using only the license
                                    // plates of the area SU when one is set.
                                    var helperQty2_ = new CylaLia.WebAPI.Model.Helper.HelperQty(value, currLine.Properties, base.Connection, itemCode, scannedLineNum, toolSU.GetLicensePlateFromShortValue(base.Connection, value.LicensePlates.Where(z => String.IsNullOrEmpty(SUCode) || z["SUCode"] == SUCode).ToList(), true), -1, false, UoM, false, true);
                                    helperQty2_.SetQuantityProperty();
                                }
                            }
                            else
                            {
                                // The item-scanned checkpoint runs before the manual-quantity or
                                // selection workflow takes over.
                                CheckPointValidationManager.Manager.ExecuteValidation(
                                connection, Request, (TransactionWMS)value["TransactionWMS"], CheckPointTypeEnum.ItemScanned, value, null, currLine, ((CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase)value).UserFields);

                                return LoadWorkFlowTransferItem(value, connection, itemCode, scannedLineNum, decoder, scannerValue, ignoreQuestion, scannerSource, wmsLineNum);
                            }
                        }

                    }
                    bool isMoveFullyPickedLinesBottom = false;
                    // Optionally moves fully picked lines to the end of the list before the
                    // document is returned.
                    isMoveFullyPickedLinesBottom = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(connection).ReadBoolValue("StockTransferMoveFullyPickedLinesToTheBottomOfTheList");
                    if (isMoveFullyPickedLinesBottom)
                        SortLines(value.Childs[0]);

                    // The title is refreshed and the full document cached before the thinned copy
                    // is returned.
                    DocumentsTools.SetTitleInfo(value);

                    boCacheService.UpdateBO(value);
                    value = boCacheService.ThinnerBO(value);

                    result.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return result;
                }
            }
        }
    }
}
