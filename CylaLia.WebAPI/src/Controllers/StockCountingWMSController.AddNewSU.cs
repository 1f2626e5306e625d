using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools.Http;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.Connection;
using CylaLia.Core.DI.Tools;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingWMSController:BaseController
    {
        /// <summary>
        /// Add new SU to stock counting
        /// </summary>
        /// <param name="bi">
        /// 1. SUCodeOrSSCC - required - the code of SU to counting or SSCC code.
        /// 2. WhsCode - required - warehouse code
        /// 3. BinAbsEntry - optional - if bin is not used, please omit that property.
        /// 4. Code - required - the code of open stock counting document. 
        /// 5. MasterSUCode - optional - when the SU to count is a part of another SU (not a top level SU).
        /// </param>
        [Route("api/stockcountingwms/addSU")]
        [HttpPost]
        public HttpResponseMessage AddNewSU(BusinessItem bi)
        {
            // Created is returned on success; the validation failures return an error response
            // instead.
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.Created);
            WMSConnection connection = Connection;
            string code = bi["Code"];
            string SUCode = bi["SUCodeOrSSCC"];
            string masterSUCode = bi["MasterSUCode"];
            string whsCode = bi["WhsCode"];
            int binAbsEntryI = bi["BinAbsEntry"];
            // A bin entry of zero or less means bins are not used, and null is passed on in that
            // case. The create call still gets the raw integer.
            string binAbsEntry = (binAbsEntryI > 0 ? binAbsEntryI.ToString() : null);

            InventoryCountingSerivice inventoryCountingService = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, connection);
            InventoryCountingQueries queries = new InventoryCountingQueries(connection.IsHana);

            // With no SU code, a new SU is created in the given warehouse and bin. The duplicate
            // checks below then apply only to codes the caller sends.
            if (string.IsNullOrEmpty(SUCode)) // new SU
            {
                SUCode = LicensePlateManager.CreateNewSUFromStockCounting(connection, whsCode, binAbsEntryI, masterSUCode);
            }
            else //check sucode
            {
                // The code is rejected if it is already a line in this count, or if it already
                // sits in another open count. An SU must never be counted twice at the same time.
                StockCountingLine suInfo = inventoryCountingService.GetSUInfo(SUCode);

                if (suInfo != null)
                    return ResponseTools.GetErrorResponse(Translator.Translate("This SU already exists on the list"));

                bool suExistsInStockCounting = queries.SUExistsInStockCounting(connection.Token, SUCode);

                if (suExistsInStockCounting)
                    return ResponseTools.GetErrorResponse(Translator.Translate("This SU already exists in another open stock counting"));

            }

            // After a new SU is created the code can still be empty. In that case nothing is
            // added, and the response is still 201 Created.
            if ((!string.IsNullOrEmpty(SUCode)))
            {
                bool autoAddSuContent = CustomConfiguration.ReadBoolValue("StockCountingAutoAddSUContent");
                bool stockCountingFillSUContentDuringSavingToSAP = CustomConfiguration.ReadBoolValue("StockCountingFillSUContentDuringSavingToSAP");
                AddSUAction addNewSUAction = new AddSUAction(SUCode, whsCode, binAbsEntry, masterSUCode, stockCountingFillSUContentDuringSavingToSAP);
                inventoryCountingService.Execute(addNewSUAction, connection.Token);

                // Contents are added now only when saving to SAP will not fill them. If both
                // settings were on, every item would be counted twice.
                if (autoAddSuContent && (!stockCountingFillSUContentDuringSavingToSAP))
                {
                    AddSuContent(SUCode, whsCode, binAbsEntry, inventoryCountingService, queries, code, connection.Token, connection.IsHana);
                }
            }

            return result;
        }

        /// <summary>
        /// Scanner entry point that unwraps the scanned business item and runs the same add logic.
        /// </summary>
        [Route("api/stockcountingwms/addSUScanner")]
        [HttpPost]
        public HttpResponseMessage AddNewSUScanner(ScannerPlaceholder scannerData)
        {
            BusinessItem bi = scannerData.BusinessItem;
            return AddNewSU(bi);
        }
      
        /// <summary>
        /// Adds the recorded contents of an SU to the count, one action per line. Items are added
        /// by manage type: "N" by quantity, "B" by batch and "S" by serial number. An item line
        /// with any other manage type is skipped. A nested SU is added under suCode and then walked
        /// the same way, so the depth of nesting sets the depth of recursion. If the content list
        /// is empty, nothing is added.
        /// </summary>
        private void AddSuContent(string suCode, string whs, string binAbs, InventoryCountingSerivice service, InventoryCountingQueries queries, string code, string token, bool isHana)
        {
            List<SUContent> content = queries.GetSUContent(token, suCode);

            foreach (SUContent sc in content)
            {
                if (sc.ItemType.Equals("IT", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (sc.ManageType.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                    {
                        AddNonManagedItemAction action = new AddNonManagedItemAction(sc.ItemCode, whs, binAbs, suCode, sc.Quantity, code, token, isHana);
                        service.Execute(action, token);
                    }
                    else if (sc.ManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        AddBatchManagedItemAction action = new AddBatchManagedItemAction(sc.ItemCode, whs, binAbs, sc.DistNumber, suCode, sc.Quantity, code, token, isHana);
                        service.Execute(action, token);
                    }
                    else if (sc.ManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        AddSerialManagedItemAction action = new AddSerialManagedItemAction(sc.ItemCode, whs, binAbs, sc.DistNumber, null, suCode, sc.Quantity, code, token, isHana);
                        service.Execute(action, token);
                    }
                }
                else if (sc.ItemType.Equals("SU", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The last argument is false, so content filling at save time is never
                    // requested for nested SUs added here.
                    AddSUAction action = new AddSUAction(sc.ItemCode, whs, binAbs, suCode,false);
                    service.Execute(action, token);

                    // The child SU must be added before its own contents, because those contents
                    // name it as their parent SU.
                    AddSuContent(sc.ItemCode, whs, binAbs, service, queries, code, token, isHana);
                }
            }
        }

        /// <summary>
        /// Gets the list of SU used in stock counting
        /// </summary>
        /// <param name="value">
        /// <para>1. Code -  required - the code of open stock counting document</para>
        /// <para>2. TransactionWMS - required - default value 9 - stock counting</para>
        /// </param>
        /// <param name="pageSize">optional - page size for pagination. Default 10</param>
        /// <param name="page">optional - page index fro pagination. Default 0</param>
        /// <returns>
        /// Response header with pagination
        /// 1. X-Pagination - information about pagination - total pages, number of records
        /// 2. X-Prev, X-Next - links to previous and next page
        /// 
        /// Response body (JSON):
        /// 1. LineId - id of the line
        /// 2. SUCode - code of the SU
        /// 3. WhsCode - warehouse code
        /// 4. WhsName - warehouse name
        /// 5. BinAbsEntry - bin absolute entry
        /// 6. BinCode - bin code
        /// 7. MasterSUCode - code of the master SU
        /// 8. LineStatus - line status
        /// </returns>
        [Route("api/stockcountingwms/sulist", Name = "stockcountwmssulist")]
        [HttpGet]
        [HttpPut]
        public HttpResponseMessage StockCountingSUList(BusinessItem value,int pageSize = 10, int page = 0)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection connection = Connection;

            string code = value["Code"];
            TransactionWMS transactionWMS = value["TransactionWMS"];

            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, connection);

            Dictionary<string, string> filter = CylaLia.Base.Tools.Http.RequestTools.GetFilterValues(Request);
            List<SimpleBusinessItem> sulist = service.GetSUList(filter);

            // A null list returns an empty 200 response with no pagination header.
            if (sulist == null)
                return response;

            int pageCount = 0;
            int recordCount = 0;

            // The service returns the full filtered list. Only the count goes into the pagination
            // header, and only the requested page is written to the body.
            recordCount = sulist.Count;

            // Worked example: 23 records with a page size of 10 give Math.Ceiling(2.3) = 3 pages.
            // A page size of zero makes the division infinite, and the cast to int then gives an
            // undefined result.
            pageCount = (int)Math.Ceiling(recordCount/(double)pageSize);

            Dictionary<string, object> prevParams = ResponseTools.GetPrevParams(page, pageSize);
            Dictionary<string, object> nextParams = ResponseTools.GetNextParams(page, pageSize, pageCount);
             
            // The route name must match the Name in the Route attribute, or the prev and next
            // links cannot be built.
            ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(Request, "stockcountwmssulist", prevParams, nextParams, pageCount, recordCount));

            response.Content = new ObjectContent<SimpleBusinessItem[]>(sulist.Skip(page * pageSize).Take(pageSize).ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Show modal with SU details
        /// </summary>
        /// <param name="bi">
        /// <para>1. Code - required - the code of open stock counting document.</para>
        /// <para>2. SUCode - required - the code of scanned/choosen SU</para>
        /// <para>3. TransactionWMS - required - default value 9 - stock counting</para>
        /// <para>4. WorkflowID required - the ID of current workflow during document processing</para>
        /// <para>5. ShowUDFLine - optional - default False - should show document level UDF or not</para>
        /// </param>
        [Route("api/stockcountingwms/showsudetails")]
        [HttpPut]
        [HttpPost]
        public HttpResponseMessage ShowSUDetails(BusinessItem bi, string whsCode, string binAbs)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            WMSConnection connection = Connection;

            string businessObjectFilePath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
            string workflowfilePath = Path.Combine(FileTools.GetWorkflowFolder(), "StockCountingWMS/SUDocumentDetails.xml");
            Dictionary<string, object> additionalParameters = new Dictionary<string, object>();
            BusinessObject nodeBo = GetBusinessObject(businessObjectFilePath, additionalParameters, "additem");

            string code = bi["Code"];
            string SUCode = bi["SUCode"];
            BusinessItem nodebi = new BusinessItem(nodeBo);
            nodebi["Code"] = code;
            nodebi["SUCode"] = SUCode;
            nodebi["TransactionWMS"] = bi["TransactionWMS"];
            nodebi["WhsCode"] = whsCode;
            nodebi["BinAbsEntry"] = binAbs;
            nodebi["ShowUDFLine"] = bi["ShowUDFLine"];

            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, connection);

            StockCountingLine scLine = service.GetSUInfo(SUCode);

            // Only SUs that are already lines in this count can be shown.
            if (scLine == null)
                return ResponseTools.GetErrorResponse(Translator.Translate("Not valid SU code"));

            // An SU nested in a master SU keeps its master's location, so changing the warehouse
            // is turned off.
            if (!string.IsNullOrEmpty(scLine.MasterSUCode))
                nodebi["AllowWhsChange"] = false;


            Workflow nodeWorkflow = GetWorkflow(workflowfilePath, nodebi);
            // A fresh GUID is appended so each opened modal gets its own Uid.
            nodeWorkflow.Uid = nodeWorkflow.Uid + Guid.NewGuid().ToString();
            result = ResponseTools.GetWorkflowResponse(nodeWorkflow);

            return result;
        }

        /// <summary>
        /// Open modal to counting new item 
        /// </summary>
        /// <param name="bi">
        /// <para>Barcode - required - the barcode for scanned items</para>
        /// <para>1. Code - required - the code of open stock counting document.</para>
        /// <para>2. TransactionWMS - required - default value 9 - stock counting</para>
        /// <para>3. WorkflowID required - the ID of current workflow during document processing</para>
        /// <para>4. ShowUDFLine - optional - default False - should show document level UDF or not</para>
        /// <para>5. DistNumber - optional - used only when modal form is loaded by scanner - the scanned lot or serial number</para>
        /// <para>6. Quantity - optional - used only when modal form is loaded by scanner - the scanned quantity with GS1 128</para>
        /// </param>
        [Route("api/stockcountingwms/newitemdetailssu")]
        [HttpPut]
        [HttpPost]
        public HttpResponseMessage OpenNewItemDetailsSU(BusinessItem bi, string code, string SUCode, string itemCode, string whsCode, string binAbs, bool isSU = false)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            TransactionWMS ot = bi["TransactionWMS"];
            WMSConnection connection = Connection;
            // The result of the pick-order query is negated: PF batches are shown only when that
            // query returns false.
            bool displayPFBatches = !connection.DisplayBatchAllocatedFromPFPickOrderQuery(ot);
            string businessObjectFilePath = string.Empty;
            string workflowfilePath = string.Empty;
            Dictionary<string, object> additionalParameters = new Dictionary<string, object>();

            bool catchWeight = connection.IsCatchWeightItem((string)itemCode);
            bool setValuesForCatchWeightItem = false;

            switch (bi.WorkflowID)
            {
                case "ADDITEMTOSU":
                    setValuesForCatchWeightItem =  true;
                    break;
                default:
                    setValuesForCatchWeightItem = false;
                    break;
            }

            // Catch-weight items cannot be added inside an SU, so only the ADDITEMTOSU workflow
            // raises this error.
            if (catchWeight && setValuesForCatchWeightItem)
                throw new Exception(Translator.Translate("Adding Catch Weight item to SU is forbidden - (" + itemCode + ")"));

            businessObjectFilePath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
            if (!isSU)
                workflowfilePath = Path.Combine(FileTools.GetWorkflowFolder(), "StockCountingWMS/ItemDetailsSU.xml");
            else
            {
                // The scanned code is moved into SUCode, because ShowSUDetails reads the SU from
                // that field.
                bi["SUCode"] = itemCode;
                return ShowSUDetails(bi, whsCode, binAbs);
            }

            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, connection);

            IItemDetails itemDetails =  service.GetItemDetails(itemCode, displayPFBatches);

            additionalParameters["ItemCode"] = itemCode;
            additionalParameters["ItemName"] = itemDetails != null ? itemDetails.ItemName : string.Empty;
            additionalParameters["Code"] = code;
            additionalParameters["SUCode"] = SUCode;
            additionalParameters["WhsCode"] = whsCode;
            additionalParameters["ShowUDFLine"] = bi["ShowUDFLine"];
            string BinAbsEntryScanner = bi["BinAbsEntryScanner"] != null ? bi["BinAbsEntryScanner"].ToString() : string.Empty;
            // A bin from the scanner is used only when no bin came in the query string.
            if (!string.IsNullOrEmpty(BinAbsEntryScanner) && string.IsNullOrEmpty(binAbs))
                binAbs = BinAbsEntryScanner;
            // binAbs must be empty or an integer string; any other text makes int.Parse throw.
            // Empty maps to 0, meaning no bin.
            additionalParameters["BinAbsEntry"] = string.IsNullOrEmpty(binAbs) ? 0 : int.Parse(binAbs);
            additionalParameters["ItemUoM"] = itemDetails != null ? itemDetails.Uom : string.Empty;
            additionalParameters["Quantity"] = 0;
            additionalParameters["ForceManualQty"] = CustomConfiguration.ReadBoolValue("StockCountingForceManualQty");
            additionalParameters["DisplayWhsCode"] = string.Format("{0}: {1}", Translator.Translate("Warehouse"), whsCode);
            additionalParameters["DisplayBinCode"] = string.IsNullOrEmpty(binAbs) || itemDetails == null ? string.Empty : itemDetails.GetBinCode(binAbs);
            ReturnWorkFlowManager.Manager.SetReturnWorkflowSteps(Connection, additionalParameters, "StockCountingSelectWorkflowItemDetailsReturn");
            CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(Connection, additionalParameters,bi,Request);

            string ItemSysType = ItemUtils.GetItemManageType(Connection.Token, itemCode);
            // When these header fields are missing, defaults are used: no scan, an empty number
            // and zero quantity. Only the ScanAction lookup ignores case. DistNumber and Quantity
            // must match their names exactly.
            bool scanAction = bi.Header.Exists(prp => prp.Name.Equals("ScanAction", StringComparison.InvariantCultureIgnoreCase)) ? (bool)bi.Header["ScanAction"]: false;
            string scanDistNumber = bi.Header.Exists(prp => prp.Name.Equals("DistNumber"))? (string)bi["DistNumber"] :"";
            double scanQuantity = bi.Header.Exists(prp => prp.Name.Equals("Quantity")) ? (double)bi["Quantity"]:0;
            // A scan pre-fills the number and quantity and hides the manual entry field. Without a
            // scan the entry field is shown. "B" marks a batch item and "S" a serial item;
            // anything else is counted by quantity only.
            if (ItemSysType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                additionalParameters["DisplayCounted"] = string.Format("{0}: {1}", Translator.Translate("Counted"), 0);
                if (!scanAction)
                    additionalParameters["ShowBatchEntry"] = true;
                else
                {
                    additionalParameters["ShowBatchEntry"] = false;
                    additionalParameters["DistNumber"] = scanDistNumber;
                    additionalParameters["Quantity"] = scanQuantity;
                }
                additionalParameters["ShowBatchQuantity"] = true;
                CatchWeightManager.Manager.PrepareWorkflowObject(Connection, additionalParameters, itemCode);
            }
            else if (ItemSysType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!scanAction)
                    additionalParameters["ShowSerialEntry"] = true;
                else
                {
                    additionalParameters["ShowSerialEntry"] = false;
                    // The scanned quantity is not used for serial items; only the serial number is
                    // passed on.
                    additionalParameters["SerialNumber"] = scanDistNumber;
                }
                additionalParameters["ShowSerialAdd"] = true;
            }
            else
            {
                if (!scanAction)
                    additionalParameters["ShowQuantityEntryOne"] = true;
                else
                {
                    additionalParameters["ShowQuantityEntryOne"] = false;
                    additionalParameters["Quantity"] = scanQuantity;
                }
                additionalParameters["ShowQuantityEntryTwo"] = true;
            }

            BusinessObject nodeBo = GetBusinessObject(businessObjectFilePath, additionalParameters, "itemdetails");
            BusinessItem nodebi = new BusinessItem(nodeBo);


            Workflow nodeWorkflow = GetWorkflow(workflowfilePath, nodebi);
            CylaLia.Base.WorkflowStepSettings.Tools.WorkflowBuilder workflowBuilder = new CylaLia.Base.WorkflowStepSettings.Tools.WorkflowBuilder(nodeWorkflow, CylaLia.Tools.Documents.TransactionWMS.StockCounting, Connection);
            workflowBuilder.Execute();
            result = ResponseTools.GetWorkflowResponse(nodeWorkflow);

            return result;
        }
    }
}
