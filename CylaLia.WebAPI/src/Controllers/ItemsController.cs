/*
 * Serves the HTTP endpoints that let warehouse clients add an item to a workflow, validate scanned
 * item codes, and fetch paged lookup lists of items and units of measure. Most list actions follow
 * one pattern: read a transaction type from the posted business item, choose a query type, set
 * filter placeholders on the data item, build SQL through CustomQueryManager, run it with paging,
 * and return a JSON array with an X-Pagination header. The scanner actions decode a barcode and
 * reject catch-weight items in SU transactions. They then validate the code with a custom query.
 * ScannerAddItem then calls Workflow directly, so both run against the same request's query
 * string. addnewitem appends a new line container to the first child of the header item, gives it
 * the next WMSLineNum, and runs check-point validation on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Net.Http;
using System.Net;
using System.IO;
using CylaLia.Tools;
using CylaLia.Connection;
using CylaLia.WMS.API.BOCache;
using CylaLia.Base;
using CylaLia.Base.Tools.Http;
using CylaLia.Base.Extensions.Http;
using CylaLia.WMS.API.Services;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model;
using OpenNETCF.IoC;
using CylaLia.Barcode.Decoder;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.WebAPI.Attributes;
using CylaLia.Base.CheckPointValidation;
using static CylaLia.Base.Tools.ItemQuantityTools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;


namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// Every action reads the database session from the inherited Connection property, and the
    /// scanner actions also use the inherited Decoder; neither is created in this class.
    /// </summary>
    [Model.TimeActionFilter.TimeActionFilter]
    public class ItemsController : BaseController
    {
        /// <summary>
        /// Builds the add-item workflow screen; any id other than "additem" (compared
        /// case-insensitively) returns an empty 200 OK response.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/items/workflow/{id}", Name = "itemsworkflow")]
        public HttpResponseMessage Workflow(BusinessItem value, string id)
        {
            // The posted item is passed by ref, so the translated fields are the ones read into
            // the router below.
            Translator.TranslateFields(ref value);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var router = new Dictionary<string, object>();
            var connection = this.Connection;

            if (id.Equals("additem", StringComparison.InvariantCultureIgnoreCase))
            {
                // The business-object definition and the dependent workflow are both read from the
                // MenuTree subfolder of their configured folders.
                var boName = Path.Combine(FileTools.GetBusinessObjectsFolder(), "MenuTree/BOAddNewItem.xml");
                var menuDependentName = Path.Combine(FileTools.GetWorkflowFolder(), "MenuTree/addItemList.xml");

                var whsCode = this.Request.GetQueryString("whsCode");
                var showQuantity = this.Request.GetQueryString("showQuantity");
                var onHandOnly = this.Request.GetQueryString("onHandOnly");
                var showItemList = this.Request.GetQueryString("showItemList");
                var displayItemList = false;
                // A missing or unparsable showQuantity leaves displayItemList false, because
                // TryParse writes false on failure.
                bool.TryParse(showQuantity, out displayItemList);
                var itemList = true;
                // TryParse also writes false on failure, so this reset makes a missing or
                // unparsable showItemList default to true, unlike showQuantity.
                if (!bool.TryParse(showItemList, out itemList))
                    itemList = true;

                // The warehouse chooser is shown only when the caller gave no whsCode, e.g.
                // "?whsCode=01" hides it.
                router["ShowWarehouses"] = string.IsNullOrEmpty(whsCode);
                router["ShowQuantity"] = displayItemList;
                // onHandOnly is stored as the raw query-string text, not parsed to a bool like the
                // other flags.
                router["OnHandOnly"] = onHandOnly;
                router["WhsCode"] = whsCode;
                // The cast assumes the posted item carries a TransactionWMS value convertible to
                // the enum.
                router["TransactionWMS"] = (TransactionWMS)value["TransactionWMS"];
                router["ItemCode"] = value["ItemCode"];
                router["ShowItemList"] = itemList;

                // Receives the router after all other keys are set, together with the posted item
                // and the request.
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(connection, router, value, this.Request);

                // The router values feed the business-object definition, which is wrapped as a
                // BusinessItem and then drives the workflow XML.
                var businessObjectRepl = GetBusinessObject(boName, router);
                var businessItem = new BusinessItem(businessObjectRepl);
                var workflow = GetWorkflow(menuDependentName, businessItem);
                response = ResponseTools.GetWorkflowResponse(workflow);
            }

            return response;
        }

        [HttpPut]
        [Route("api/Items/Scanner/AddItem")]
        [SupportedScanningSegmentsAttribute(new string[] { "ItemCode" })]
        public HttpResponseMessage ScannerAddItem(CylaLia.WebAPI.Model.Placeholders.ScannerPlaceholder scannerData)
        {
            // The barcoder is chosen per request from the injected decoder, the scanned payload,
            // the session token and the IsHana flag.
            var currDecoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, this.Connection.Token, this.Connection.IsHana);
            var connection = this.Connection;
            var scanner = new HelperScanner(currDecoder, connection);
            var bItem = scannerData.BusinessItem;
            // The raw scanned string is turned into an item code by the chosen decoder; the result
            // may be empty.
            var itemcode = scanner.GetItemCode(scannerData.ScannerData.RawDataString);

            var transactionWMS = (CylaLia.Tools.Documents.TransactionWMS)bItem["TransactionWMS"];
            // The same item-with-quantity query family is picked as in the inventory lists,
            // depending on IsPFInstalled.
            var queryType = (connection.IsPFInstalled) ? QueryTypeEnum.OPWZ_ItemWithQuantity : QueryTypeEnum.OWMS_ItemWithQuantity;
            var isCatchWeightItem = connection.IsCatchWeightItem(itemcode);
            var catchWeightConnectSUTrnasactionTypes = SUCatchWeightItemValidationTools.WMSTransactionCatchWeightSU();
            // The transaction types that forbid catch-weight items come from
            // SUCatchWeightItemValidationTools rather than from a workflow ID check as in
            // addnewitem.
            var isCatchWeightSuTransaction = catchWeightConnectSUTrnasactionTypes.Contains(transactionWMS);
            // Both conditions must hold; a catch-weight item scanned in any transaction outside
            // that list passes this check.
            if (isCatchWeightItem && isCatchWeightSuTransaction)
                return ResponseTools.GetErrorResponse(message: connection.Translator().Translate($"Adding Catch Weight item to SU is forbidden - ({itemcode})"));
            // The validation query runs against a fresh buffer item holding only the warehouse
            // code copied from the posted header.
            var newBufer = new BusinessItem();
            newBufer.Header["WhsCode"] = bItem.Header["WhsCode"];
            // Validation is done by the configured custom query for this transaction and query
            // type; a false result rejects the scan before the item is touched.
            var queryIsValid = CustomQueryManager.Manager.ValidScannerValue(itemcode, connection, this.Request, transactionWMS, queryType, bItem, newBufer, userFields: bItem.UserFields);
            if (!queryIsValid)
                return ResponseTools.GetErrorResponse(message: connection.Translator().Translate(text: "Incorrect Item Code"));

            // The item code is written only when decoding produced one, so an empty decode that
            // still passed validation keeps whatever code the item already had.
            if (!String.IsNullOrEmpty(itemcode))
                bItem["ItemCode"] = itemcode;
            // Workflow is called as a plain method, so it reads whsCode, showQuantity and the
            // other flags from this scanner request's query string.
            var workflowResponse = Workflow(bItem, "additem");
            // The EXP data of the posted item is serialized into a response header after the
            // workflow is built.
            workflowResponse.Headers.TryAddWithoutValidation("EXP", BusinessItem.EXPConversion.Serialize(bItem.EXP));
            return workflowResponse;
        }

        [HttpPut]
        [Route("api/Items/Scanner/SelectItem")]
        [SupportedScanningSegmentsAttribute(new string[] { "ItemCode" })]
        public HttpResponseMessage ScannerSelectItem(CylaLia.WebAPI.Model.Placeholders.ScannerPlaceholder scannerData)
        {
            // Same decoding and validation steps as ScannerAddItem, but the placeholder holds two
            // items: index 0 supplies the transaction and warehouse, index 1 is validated and
            // returned.
            var currDecoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(this.Decoder, scannerData, this.Connection.Token, this.Connection.IsHana);
            var connection = this.Connection;
            var scanner = new HelperScanner(currDecoder, connection);
            var bItemHeader = scannerData.PlaceHolder.BusinessItems[0];
            var bItemData = scannerData.PlaceHolder.BusinessItems[1];
            var itemcode = scanner.GetItemCode(scannerData.ScannerData.RawDataString);
            var transactionWMS = (CylaLia.Tools.Documents.TransactionWMS)bItemHeader["TransactionWMS"];
            var queryType = (connection.IsPFInstalled) ? QueryTypeEnum.OPWZ_ItemWithQuantity : QueryTypeEnum.OWMS_ItemWithQuantity;
            var isCatchWeightItem = connection.IsCatchWeightItem(itemcode);
            var catchWeightConnectSUTrnasactionTypes = SUCatchWeightItemValidationTools.WMSTransactionCatchWeightSU();
            var isCatchWeightSuTransaction = catchWeightConnectSUTrnasactionTypes.Contains(transactionWMS);
            if (isCatchWeightItem && isCatchWeightSuTransaction)
                return ResponseTools.GetErrorResponse(message: connection.Translator().Translate($"Adding Catch Weight item to SU is forbidden - ({itemcode})"));
            var newBufer = new BusinessItem();
            newBufer.Header["WhsCode"] = bItemHeader.Header["WhsCode"];
            // Validation uses the data item at index 1 and its user fields, while the buffer gets
            // the warehouse from the header item at index 0.
            var queryIsValid = CustomQueryManager.Manager.ValidScannerValue(itemcode, connection, this.Request, transactionWMS, queryType, bItemData, newBufer, userFields: bItemData.UserFields);
            if (!queryIsValid)
                return ResponseTools.GetErrorResponse(message: connection.Translator().Translate(text: "Incorrect Item Code"));

            if (!String.IsNullOrEmpty(itemcode))
                bItemData["ItemCode"] = itemcode;
            // Unlike ScannerAddItem, no workflow is built; the updated data item itself is
            // returned as JSON.
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bItemData, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            response.Headers.TryAddWithoutValidation("EXP", BusinessItem.EXPConversion.Serialize(bItemData.EXP));
            return response;
        }

        /// <summary>
        /// Expects two items: index 0 is the header whose first child collects lines, index 1
        /// carries the item code, warehouse and quantity chosen by the user.
        /// </summary>
        [HttpPut]
        [Route("api/items/operations/addnewitem")]
        public HttpResponseMessage addnewitem(Model.Placeholders.BusinessItemPlaceholder items)
        {
            // Field translation runs on the whole placeholder before any value is read from it.
            Translator.TranslateFields(ref items);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var con = this.Connection;
            var header = items.BusinessItems[0];
            var workflowLine = items.BusinessItems[1];
            string whsCode = workflowLine["WhsCode"];
            string itemCode = workflowLine["ItemCode"];
            var qty = default(double);
            // Quantity is read from the line item's header, not through the indexer used for
            // WhsCode and ItemCode.
            qty = workflowLine.Header.GetValue<double>("Quantity");
            var isCatchWeightItem = con.IsCatchWeightItem(itemCode);
            // The catch-weight restriction here applies only when the workflow ID is
            // SUASSEMBLYWIZARD, compared case-insensitively.
            var isSUOperation = header["WorkflowID"].Equals("SUASSEMBLYWIZARD", StringComparison.InvariantCultureIgnoreCase);

            // IF THE ITEM IS CATCH WEIHT ITEM, USER IS NOT ABLE TO ADD SUCH ITEM AS A PART OF SU ASSEMBLY WIZARD.
            if (isCatchWeightItem && isSUOperation)
                return ResponseTools.GetErrorResponse(message: Translator.Translate("Adding Catch Weight item to SU is forbidden"));

            // Zero and negative quantities are both rejected, and this check runs after the
            // catch-weight check, so that error wins when both apply.
            if (qty <= 0)
                return ResponseTools.GetErrorResponse(message: con.Translator().Translate(text: "Quantity must be greater than zero"));

            // A header with no children gets one empty child, so the first child can be used as
            // the line list from here on.
            if (header.Childs.Count == 0)
                header.Childs.Add(new SubBusinessItem());

            // Duplicate check is case-insensitive, so "a100" is rejected when "A100" is already
            // listed.
            var line = header.Childs[0];
            var anyExist = line.Properties.Exists(pp => pp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
            if (anyExist)
                return ResponseTools.GetErrorResponse(message: con.Translator().Translate(text: "Item is already on the list"));

            // ADD CONTAINER 
            BusinessProperties buffor = new BusinessProperties();
            // The new line starts uncompleted, with DocEntry and LineNum -1 since it is not tied
            // to a source document line.
            buffor.Add(new BusinessProperty() { Name = "Completed", Value = "0" });
            buffor.Add(new BusinessProperty() { Name = "DocEntry", Value = -1 });
            buffor.Add(new BusinessProperty() { Name = "LineNum", Value = -1 });
            buffor.Add(new BusinessProperty() { Name = "ItemCode", Value = itemCode });
            // The item name is looked up by code through the session token rather than taken from
            // the request.
            buffor.Add(new BusinessProperty() { Name = "ItemName", Value = CylaLia.Core.DI.Tools.ItemUtils.GetItemName(this.Connection.Token, itemCode) });
            // Quantity starts at 0 and the requested amount goes into OpenQuantity.
            buffor.Add(new BusinessProperty() { Name = "Quantity", Value = 0 });
            buffor.Add(new BusinessProperty() { Name = "OpenQuantity", Value = qty });
            buffor.Add(new BusinessProperty() { Name = "WhsCode", Value = whsCode });
            // The display text is done/open; for qty 5 it reads "0/5", with the number formatted
            // by the configured quantity format.
            buffor.Add(new BusinessProperty() { Name = "DisplayQty", Value = String.Format("{0}/{1}", 0, qty.ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)) });

            // The line's UoM is the item's inventory unit, whatever unit the caller worked in.
            var inventoryUoM = this.Connection.GetInventoryUoM(itemCode);
            buffor.Add(new BusinessProperty() { Name = "UoM", Value = inventoryUoM });

            // The next number is the last container's WMSLineNum plus one, e.g. 3 gives 4; an
            // empty list gives 0, and the last entry is used, not the largest.
            var lineNum = 0;
            if (line.Properties.Count > 0)
                lineNum = (int)line.Properties[line.Properties.Count - 1]["WMSLineNum"] + 1;
            buffor.Add(new BusinessProperty() { Name = "WMSLineNum", Value = lineNum, DataType = PropertyDataType.NumericValue });
            // The container must be added before validation, because the validator is handed
            // line.Properties.Last(), which is this new container.
            line.Properties.Add(new SubBusinessItemContainer() { Properties = buffor });


            // Runs the AddNewItem check points for the header's transaction, passing the header,
            // the user's line item and the new container.
            CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, (TransactionWMS)header["TransactionWMS"], CheckPointTypeEnum.AddNewItem, header, workflowLine, line.Properties.Last());
            
            // The EXP entry added here is serialized into the response header below along with the
            // rest of EXP.
            header.EXP.Add("RO", "AssemblyTo");

            // The SU screen details on the header are refreshed after the new line is in place and
            // before the header is returned.
            CylaLia.WebAPI.Model.BusinessItem.ScreenManager.GetScreenXMLManager().UpdateSUScreenXMLDetails(header);

            response.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(header, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            response.Headers.TryAddWithoutValidation("EXP", BusinessItem.EXPConversion.Serialize(header.EXP));
            return response;
        }

        /// <summary>
        /// Lists items with quantities for a warehouse; index 0 supplies the transaction and is
        /// swapped for its cached copy, index 1 supplies the warehouse and receives filter
        /// placeholders.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/Items/GetListInventoryItems", Name = "ListInventoryItems")]
        public HttpResponseMessage GetListInventoryItems(CylaLia.WebAPI.Model.Placeholders.BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            // The start time is passed to BusinessLoggingData once the query has run.
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var connection = this.Connection;
            var _bo = objects.BusinessItems[0];
            var IBOCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            // The posted header is replaced by the cached business object, so values set on it
            // below go to what the cache service returned.
            _bo = IBOCacheService.GetCachedBO(_bo);
            var _wd = objects.BusinessItems[1];

            var _to = (TransactionWMS)_bo["TransactionWMS"];
            var queryType = (connection.IsPFInstalled) ? QueryTypeEnum.OPWZ_ItemWithQuantity : QueryTypeEnum.OWMS_ItemWithQuantity;

            // The warehouse on the data item overrides any warehouse on the header before the
            // query is built.
            _bo["WhsCode"] = _wd["WhsCode"];
            // IncludePickAlloc is the negation of DisplayBatchAllocatedFromPFPickOrderQuery for
            // this connection and transaction.
            _bo["IncludePickAlloc"] = !BatchExtensions.DisplayBatchAllocatedFromPFPickOrderQuery(connection, _to);

            // These keys are written to _wd, which is passed to GetQuery; each case sets only the
            // key it needs, and the default clears both.
            switch (_to)
            {
                case TransactionWMS.InventoryProductionIssueWizard:
                case TransactionWMS.ProductionReceiptWizard:
                    // The serialization filter keeps rows whose U_CTSRSerialization is 'N' or
                    // null; without IsPFInstalled no filter is added.
                    if (connection.IsPFInstalled)
                        _wd["SerializationFilter"] = "AND COALESCE(T0.\"U_CTSRSerialization\", 'N') = 'N'";
                    else
                        _wd["SerializationFilter"] = "";
                    break;
                case TransactionWMS.InventoryTransferWizard:
                    // With negative inventory blocked, every listed item must have positive stock,
                    // through HAVING on summed quantity or OnHand depending on IsPFInstalled.
                    if (connection.IsBlockNegativeInventoryBy())
                        _wd["InventoryTransferExistsCondition"] = connection.IsPFInstalled ? "HAVING SUM(T0.\"Qty\") > 0" : @"AND T1.""OnHand"" > 0";
                    else
                        if (connection.IsPFInstalled)
                        _wd["InventoryTransferExistsCondition"] = @"HAVING((SUM(T0.""Qty"") > 0 and not(T0.""ManBtchNum"" = 'N' and T0.""ManSerNum"" = 'N'))) OR (T0.""ManBtchNum"" = 'N' and T0.""ManSerNum"" = 'N')";
                    else
                        _wd["InventoryTransferExistsCondition"] = @" and ((T1.""OnHand"" > 0 and not(T0.""ManBtchNum"" = 'N' and T0.""ManSerNum"" = 'N')) OR(T0.""ManBtchNum"" = 'N' and T0.""ManSerNum"" = 'N'))";
                    break;
                default:
                    _wd["SerializationFilter"] = "";
                    _wd["InventoryTransferExistsCondition"] = "";
                    break;
            }

            // The same header and data items feed the query builder, together with the header's
            // user fields.
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, _to, queryType, _bo, _wd, null, userFields: _bo.UserFields);

            int totalRecords, foundRecords; //for pager
            // Paging passes page * pageSize as the start, e.g. page 2 with size 10 passes 20, plus
            // pageSize; totalRecords and foundRecords come back for the pager.
            var list = connection.ExecuteList(query, out totalRecords, out foundRecords,page * pageSize, pageSize);

            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            // The pagination header uses the route name, so its links point back at this action
            // with the same paging values.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ListInventoryItems", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Same flow as GetListInventoryItems, but the header and data items are at indexes 2 and 3
        /// of the placeholder and the header is not replaced by a cached copy.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/Items/GetListInventoryItemsForSU", Name = "ListInventoryItemsForSU")]
        public HttpResponseMessage GetListInventoryItemsForSU(CylaLia.WebAPI.Model.Placeholders.BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var connection = this.Connection;
            var _bo = objects.BusinessItems[2];
            var _wd = objects.BusinessItems[3];

            var _to = (TransactionWMS)_bo["TransactionWMS"];
            var queryType = (connection.IsPFInstalled) ? QueryTypeEnum.OPWZ_ItemWithQuantity : QueryTypeEnum.OWMS_ItemWithQuantity;

            _bo["WhsCode"] = _wd["WhsCode"];
            _bo["IncludePickAlloc"] = !BatchExtensions.DisplayBatchAllocatedFromPFPickOrderQuery(connection, _to);

            // GoodsReceipt also gets the serialization filter here, and no
            // InventoryTransferExistsCondition is set for any transaction.
            switch (_to)
            {
                case TransactionWMS.GoodsReceipt:
                case TransactionWMS.InventoryProductionIssueWizard:
                case TransactionWMS.ProductionReceiptWizard:
                    if (connection.IsPFInstalled)
                        _wd["SerializationFilter"] = "AND COALESCE(T0.\"U_CTSRSerialization\", 'N') = 'N'";
                    else
                        _wd["SerializationFilter"] = "";
                    break;
                default:
                    _wd["SerializationFilter"] = "";
                    break;
            }

            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, _to, queryType, _bo, _wd, null, userFields: _bo.UserFields);

            int totalRecords, foundRecords; //for pager
            var list = connection.ExecuteList(query, out totalRecords, out foundRecords, page * pageSize, pageSize);

            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ListInventoryItemsForSU", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists purchasable items with the PurchaseProduct query type; IsPFInstalled affects only
        /// the serialization filter.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/Items/GetListPurchaseItems", Name = "ListPurchaseItems")]
        public HttpResponseMessage GetListPurchaseItems(CylaLia.WebAPI.Model.Placeholders.BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var connection = this.Connection;
            var _bo = objects.BusinessItems[0];
            var _wd = objects.BusinessItems[1];
            _bo["WhsCode"] = _wd["WhsCode"];

            var _to = (TransactionWMS)_bo["TransactionWMS"];

            // Only GoodsReceipt with IsPFInstalled gets a filter; every other case sets an empty
            // filter.
            switch (_to)
            {
                case TransactionWMS.GoodsReceipt:
                    if (connection.IsPFInstalled)
                        _wd["SerializationFilter"] = "AND COALESCE(T0.\"U_CTSRSerialization\", 'N') = 'N'";
                    else
                        _wd["SerializationFilter"] = "";
                    break;
                default:
                    _wd["SerializationFilter"] = "";
                    break;
            }

            // When the data item also carries a TransactionWMS field (name matched
            // case-insensitively), its value replaces the header's for building the query; the
            // filter above was still chosen from the header's value.
            if (_wd.Header.Count(pr => pr.Name.Equals("TransactionWMS", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                _to = (TransactionWMS)_wd["TransactionWMS"];
            }

            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, _to, QueryTypeEnum.PurchaseProduct, _bo, _wd, null, userFields: _bo.UserFields);

            int totalRecords, foundRecords; //for pager

            var list = connection.ExecuteList(query, out totalRecords, out foundRecords, page * pageSize, pageSize);

            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ListPurchaseItems", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }


        /// <summary>
        /// Lists sellable items; the query type is SalesItemUsingOPWZ when IsPFInstalled and
        /// SalesProduct otherwise.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/Items/GetListSalesItems", Name = "ListSalesItems")]
        public HttpResponseMessage GetListSalesItems(CylaLia.WebAPI.Model.Placeholders.BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var connection = this.Connection;
            var _bo = objects.BusinessItems[0];
            var _wd = objects.BusinessItems[1];

            var _to = (TransactionWMS)_bo["TransactionWMS"];
            var queryType = (connection.IsPFInstalled) ? QueryTypeEnum.SalesItemUsingOPWZ : QueryTypeEnum.SalesProduct;

            _bo["WhsCode"] = _wd["WhsCode"];
            _bo["IncludePickAlloc"] = !BatchExtensions.DisplayBatchAllocatedFromPFPickOrderQuery(connection, _to);

            // Both branches set an empty filter, so the serialization filter is always empty for
            // sales items.
            switch (_to)
            {
                case TransactionWMS.GoodsIssue:
                    _wd["SerializationFilter"] = "";
                    break;
                default:
                    _wd["SerializationFilter"] = "";
                    break;
            }

            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, _to, queryType, _bo, _wd, null, userFields: _bo.UserFields);

            int totalRecords, foundRecords; //for pager
          
            var list = connection.ExecuteList(query, out totalRecords, out foundRecords, page * pageSize, pageSize);

            // Transfer requests post-process the page that was just fetched, after paging and
            // before logging.
            if (_to == TransactionWMS.TransferRequest)
            {
                foreach (SimpleBusinessItem line in list)
                {
                    // OnHandQty is copied from the query's Field2 column; the whole list is passed
                    // to PrepareListForWhsRealAvailableQty once for each line, with that line's
                    // item code and the header's warehouse.
                    line.Header["OnHandQty"] = line.Header["Field2"];
                    CylaLia.Base.Tools.ItemQuantityTools.ManageBatch.Manager.PrepareListForWhsRealAvailableQty(_to, connection, list, line.Header["itemCode"], _bo["WhsCode"], _bo);
                }
            }

            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ListSalesItems", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Takes a single business item whose TransactionWMS selects the BatchSerializationItems
        /// query; no data item is passed to the builder.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/Items/GetListBatchSerializationItems", Name = "ListBatchSerializationItems")]
        public HttpResponseMessage GetListBatchSerializationItems(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var connection = this.Connection;
            var transactionWMS = (TransactionWMS)value["TransactionWMS"];
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, transactionWMS, QueryTypeEnum.BatchSerializationItems, value, null, null, userFields: value.UserFields);

            int totalRecords, foundRecords; //for pager
            var list = connection.ExecuteList(query, out totalRecords, out foundRecords, page * pageSize, pageSize);

            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ListBatchSerializationItems", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Same single-item flow as the batch/serialization list, using the ItemsForRevisionBatch
        /// query type.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/Items/GetListRevisionItems", Name = "ListRevisionItems")]
        public HttpResponseMessage GetListRevisionItems(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var connection = this.Connection;
            var transactionWMS = (TransactionWMS)value["TransactionWMS"];
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, transactionWMS, QueryTypeEnum.ItemsForRevisionBatch, value, null, null, userFields: value.UserFields);

            int totalRecords, foundRecords; //for pager
            var list = connection.ExecuteList(query, out totalRecords, out foundRecords, page * pageSize, pageSize);

            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ListRevisionItems", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Lists distinct item codes and descriptions from MOR3 lines whose OMOR header status is
        /// 'RL' or 'ST', using fixed SQL rather than a custom query.
        /// </summary>
        [HttpGet]
        [Route("api/items/moritems", Name = "moritems")]
        public HttpResponseMessage GetMorItems(int page = 0, int pageSize = 10)
        {
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var query = "SELECT DISTINCT T0.\"U_ItemCode\" AS \"ItemCode\", T0.\"U_Description\" AS \"ItemName\" FROM \"@CT_PF_MOR3\" T0 INNER JOIN \"@CT_PF_OMOR\" T1 ON T0.\"DocEntry\" = T1.\"DocEntry\" WHERE (T1.\"U_Status\" = 'RL' OR T1.\"U_Status\" = 'ST')";

            // The extra filter is built from the request with alias T0, so it can only refer to
            // columns of the line table.
            var whereClause = RequestTools.ComposeWhereQuery(this.Request, "T0");
            if (!string.IsNullOrEmpty(whereClause))
            {
                // The composed filter is wrapped in parentheses so any OR inside it cannot escape
                // the status condition.
                query += " AND (" + whereClause + ")";
            }

            int totalRecords, foundRecords;
            var list = this.Connection.ExecuteList(query, out totalRecords, out foundRecords, page * pageSize, pageSize);

            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "moritems", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Builds the ItemWithQtyForSerialization query without user fields and loosens its stock
        /// condition when negative inventory is allowed.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/Items/GetListItemsWithQuantities", Name = "ListItemsWithQuantities")]
        public HttpResponseMessage GetListItemsWithQuantities(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var connection = this.Connection;
            var transactionWMS = (TransactionWMS)value["TransactionWMS"];
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, transactionWMS, QueryTypeEnum.ItemWithQtyForSerialization, value, null, null, userFields: null);
            var isBlockNegativeInventory = connection.IsBlockNegativeInventoryBy();
            // Only when negative inventory is not blocked is the query text rewritten, so items
            // with negative stock are also returned.
            if (!isBlockNegativeInventory)
                query = ModifyQueryForAllowNegativeInventory(query);
            int totalRecords, foundRecords; //for pager
            var list = connection.ExecuteList(query, out totalRecords, out foundRecords, page * pageSize, pageSize);

            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ListItemsWithQuantities", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Plain text replacement: it changes only the exact text T1."OnHand" &gt; 0, e.g. a query
        /// holding T1."OnHand"&gt;0 without spaces is returned unchanged.
        /// </summary>
        private static string ModifyQueryForAllowNegativeInventory(string query)
        {
            return query.Replace("T1.\"OnHand\" > 0", "T1.\"OnHand\" <> 0");
        }

        /// <summary>
        /// Lists substitutes for the parent's transaction, dropping any substitute already present
        /// on the parent's first child.
        /// </summary>
        [HttpGet, HttpPut]
        [Route("api/Items/GetListSubstitutesItem", Name = "ListSubstitutesItem")]
        public HttpResponseMessage GetListSubstitutesItem(CylaLia.WebAPI.Model.Placeholders.BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            var queryStartTime = DateTime.Now;

            var response = new HttpResponseMessage();
            var connection = this.Connection;
            var parent = objects.BusinessItems[0];
            var data = objects.BusinessItems[1];

            var transactionWMS = (TransactionWMS)parent["TransactionWMS"];
            int totalRecords, foundRecords; //for pager
            // GetQuery is called here with an extra false argument and null user fields, unlike
            // the other list actions.
            var query = CustomQueryManager.Manager.GetQuery(connection, this.Request, transactionWMS, QueryTypeEnum.SubstitutesItem, parent, data, null, null, false);

            var list = connection.ExecuteList(query, out totalRecords, out foundRecords, page * pageSize, pageSize);
            // A result is removed when its U_SItemCode matches, by EqualsICIC, the ItemCode of any
            // container in the parent's first child; this assumes the parent has at least one
            // child.
            list.RemoveAll(k => parent.Childs[0].Properties.Any(w => w.GetValue<string>("ItemCode").EqualsICIC(k.Header.GetValue<string>("U_SItemCode"))));

            // Removal happens after paging, so a page can hold fewer than pageSize rows while
            // totalRecords and foundRecords still count the removed ones.
            response.BusinessLoggingData(list?.Count ?? 0, queryStartTime);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ListItemsWithQuantities", page, pageSize, foundRecords, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Returns the units of measure for an item, either the three fixed units from the item
        /// master or the rows of its UoM group.
        /// </summary>
        [HttpGet]
        [Route("api/items/uoms", Name = "uomitems")]
        public IHttpActionResult ItemUoms(string itemCode, string uomType = "")
        {
            // The group lookup gets the raw item code; single quotes are doubled only afterwards,
            // for the SQL built below.
            var uomGroup = this.Connection.GetItemUomGroupEntry(itemCode);
            itemCode = itemCode?.Replace("'", "''");

            var list = new List<SimpleBusinessItem>();
            // A group entry of -1 means the item has no UoM group, so sale, purchase and inventory
            // units are built from OITM columns.
            if (uomGroup == -1)
            {
                var value = this.Connection.ExecuteMultiFieldQuery($"SELECT \"BuyUnitMsr\", \"NumInBuy\", \"SalUnitMsr\", \"NumInSale\", \"InvntryUom\" FROM \"OITM\" WHERE \"ItemCode\" = N'{itemCode}'");
                var saleunit = new SimpleBusinessItem();
                // Code and name are both set from the unit text, since OITM stores only that text
                // for each unit.
                saleunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.StringValue, Name = "UomCode", Value = value.Header.GetValue<string>("SalUnitMsr") });
                saleunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.StringValue, Name = "UomName", Value = value.Header.GetValue<string>("SalUnitMsr") });
                // The negative entries -1, -2 and -3 tell the sale, purchase and inventory units
                // apart, since they have no OUOM entry.
                saleunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.NumericValue, Name = "UomEntry", Value = -1 });
                saleunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.DoubleValue, Name = "AltQty", Value = 1 });
                // BaseQty carries the items-per-unit factor with AltQty 1, e.g. NumInSale 12 means
                // one sale unit equals 12 inventory units.
                saleunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.DoubleValue, Name = "BaseQty", Value = value.Header.GetValue<double>("NumInSale") });

                var buyunit = new SimpleBusinessItem();
                buyunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.StringValue, Name = "UomCode", Value = value.Header.GetValue<string>("BuyUnitMsr") });
                buyunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.StringValue, Name = "UomName", Value = value.Header.GetValue<string>("BuyUnitMsr") });
                buyunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.NumericValue, Name = "UomEntry", Value = -2 });
                buyunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.DoubleValue, Name = "AltQty", Value = 1 });
                buyunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.DoubleValue, Name = "BaseQty", Value = value.Header.GetValue<double>("NumInBuy") });

                var invntryunit = new SimpleBusinessItem();
                invntryunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.StringValue, Name = "UomCode", Value = value.Header.GetValue<string>("InvntryUom") });
                invntryunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.StringValue, Name = "UomName", Value = value.Header.GetValue<string>("InvntryUom") });
                invntryunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.NumericValue, Name = "UomEntry", Value = -3 });
                invntryunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.DoubleValue, Name = "AltQty", Value = 1 });
                // The inventory unit is the base, so both of its factors are 1.
                invntryunit.Header.Add(new BusinessProperty() { DataType = PropertyDataType.DoubleValue, Name = "BaseQty", Value = 1 });


                list.Add(saleunit);
                list.Add(buyunit);
                list.Add(invntryunit);
            }
            else
            {
                // Joins the item's UoM rows with OUOM for code and name and with UGP1 for the
                // conversion factors, limited to the item's group.
                var usersql = $@"SELECT DISTINCT T2.""BaseQty"", T2.""AltQty"", T1.""UomEntry"", T1.""UomCode"", T1.""UomName"" FROM ""ITM12"" T0 INNER JOIN ""OUOM"" T1 ON T0.""UomEntry"" = T1.""UomEntry"" INNER JOIN ""UGP1"" T2 ON T0.""UomEntry"" = T2.""UomEntry"" WHERE T0.""ItemCode"" = N'{itemCode}' AND T2.""UgpEntry"" = {uomGroup}";
                // An optional uomType adds a filter on ITM12.UomType, with single quotes doubled.
                if (!string.IsNullOrEmpty(uomType))
                    usersql += " AND T0.\"UomType\" = '" + uomType.Replace("'", "''") + "' ";
                int totalrecord = 0;
                // This branch has no paging; the whole result is returned.
                list = this.Connection.ExecuteList(usersql, out totalrecord);
            }

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The pager reports one page holding every row, with page size and total both equal to
            // the list count.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "uomitems", 1, list.Count, 1, list.Count));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            response.BusinessLoggingData(list.Count);

            return this.ResponseMessage(response);
        }
    }
}
