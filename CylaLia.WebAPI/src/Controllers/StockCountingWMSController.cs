/*
 * Serves the stock counting part of the WMS web API. The Workflow endpoint picks a workflow
 * definition by id and fills it with values from the posted item. The other endpoints return a
 * paged list of counts, create a count header, return paged count lines, and clear or fill the bin
 * code on a posted item. Each workflow branch loads BOStockCountingWMS.xml and builds a new item
 * from one named part of it. It copies request fields onto that item, runs a workflow file from
 * the StockCountingWMS folder and returns the response built from it. Bin codes are looked up
 * through the controller's Connection from BinAbsEntry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Tools.Http;
using System.IO;
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.WMS.API.BusinessObjects.InventoryCounting.Header;
using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StockCountingWMSController : BaseController
    {

        /// <summary>
        /// Sends the request to one branch by id, compared without regard to case. An id that
        /// matches no branch leaves the response empty, with status 200 OK.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/workflow/{id}", Name = "stockcountingwmsworkflow")]
        public HttpResponseMessage Workflow(BusinessItem bi, string id)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            id = id.ToLower(CultureInfo.InvariantCulture);
            #region tworzenie parametrów dla BO
            // Every GetBusinessObject call below gets this same dictionary, so each branch builds
            // its business object with TransactionWMS set to 9, whatever the request carries.
            var parameters = new Dictionary<string, object>
            {
                { "TransactionWMS", 9 }
            };
            #endregion
            // This branch reads no fields from bi; the new header item comes only from the
            // business object and the fixed parameters.
            if (id.Equals("addheader", StringComparison.InvariantCultureIgnoreCase))
            {
                var businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
                var wfPath = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/AddHeader.xml");
                // The third argument names the part of the business object file to build. Several
                // branches below reuse "additem" or "sulist" instead of their own id, so changing
                // those parts affects more than one workflow.
                var bo = GetBusinessObject(businessObjectPath, parameters, "addheader");
                var workflowItem = new BusinessItem(bo);
                var wf = GetWorkflow(wfPath, workflowItem);
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            else if (id.Equals("additem", StringComparison.InvariantCultureIgnoreCase))
            {
                var businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
                var wfPath = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/AddItem.xml");
                var bo = GetBusinessObject(businessObjectPath, parameters, "additem");
                var workflowItem = new BusinessItem(bo);
                // A null or empty WhsCode sets ShowWarehouses to true; any other value sets it to
                // false and is passed on as is.
                string whsCode = bi["WhsCode"];
                if (String.IsNullOrEmpty(whsCode))
                    workflowItem["ShowWarehouses"] = true;
                else
                    workflowItem["ShowWarehouses"] = false;
                workflowItem["TransactionWMS"] = bi["TransactionWMS"];
                workflowItem["Code"] = bi["Code"];
                workflowItem["WhsCode"] = whsCode;
                workflowItem["BinAbsEntry"] = bi["BinAbsEntry"];
                // BinAbsEntry must be present and convert to int for this cast. The bin code shown
                // in the workflow is looked up from it, not taken from the request.
                workflowItem["BinCode"] = Connection.BinCode((int)bi["BinAbsEntry"]);
                workflowItem["ShowUDFLine"] = bi["ShowUDFLine"];
                var wf = GetWorkflow(wfPath, workflowItem);
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            else if (id.Equals("scannerwhs", StringComparison.InvariantCultureIgnoreCase))
            {
                // Unlike additem, this branch always sets ShowWarehouses to true and also carries
                // over the scanned item, batch or serial number, quantity and scan action.
                var businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
                var wfPath = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/ScannerSelectWhs.xml");
                var bo = GetBusinessObject(businessObjectPath, parameters, "additem");
                var workflowItem = new BusinessItem(bo);
                workflowItem["ShowWarehouses"] = true;
                workflowItem["TransactionWMS"] = bi["TransactionWMS"];
                workflowItem["Code"] = bi["Code"];
                workflowItem["WhsCode"] = bi["WhsCode"];
                workflowItem["BinAbsEntry"] = bi["BinAbsEntry"];
                workflowItem["BinCode"] = Connection.BinCode((int)bi["BinAbsEntry"]);
                workflowItem["ItemCode"] = bi["ItemCode"];
                workflowItem["DistNumber"] = bi["DistNumber"];
                workflowItem["Quantity"] = bi["Quantity"];
                // Checks the Header for a property named exactly SUCode (case-sensitive) before
                // reading it. When there is none, the workflow gets null.
                workflowItem["SUCode"] = bi.Header.Exists(prp => prp.Name.Equals("SUCode")) ? bi["SUCode"] : null;
                workflowItem["ScanAction"] = bi["ScanAction"];
                workflowItem["ShowUDFLine"] = bi["ShowUDFLine"];
                var wf = GetWorkflow(wfPath, workflowItem);
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            #region SU
            else if (id.Equals("addsu", StringComparison.InvariantCultureIgnoreCase) || id.Equals("addsutosu", StringComparison.InvariantCultureIgnoreCase))
            {
                // addsu and addsutosu share this branch: the id picks only the workflow file and
                // MasterSUCode, and both build the "addsu" business object.
                var wfName = string.Empty;
                var businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
                if (id.Equals("addsu", StringComparison.InvariantCultureIgnoreCase))
                    wfName = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/AddSU.xml");
                else
                    wfName = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/AddSUToSU.xml");
                var bo = GetBusinessObject(businessObjectPath, parameters, "addsu");
                var workflowItem = new BusinessItem(bo);
                workflowItem["Code"] = bi["Code"];
                workflowItem["TransactionWMS"] = bi["TransactionWMS"];
                workflowItem["ShowAddSU"] = true;
                // When the request already has a non-empty SUCodeOrSSCC, it is passed on and
                // ShowAddSU becomes false. A null or "" value leaves ShowAddSU true.
                var suCodeorsscc = bi.GetValue("SUCodeOrSSCC", (string)null);
                if (!String.IsNullOrEmpty(suCodeorsscc))
                {
                    workflowItem["SUCodeOrSSCC"] = suCodeorsscc;
                    workflowItem["ShowAddSU"] = false;
                }
                string whsCode = bi["WhsCode"];
                if (String.IsNullOrEmpty(whsCode))
                    workflowItem["ShowWarehouses"] = true;
                else
                    workflowItem["ShowWarehouses"] = false;
                workflowItem["WhsCode"] = whsCode;
                workflowItem["BinAbsEntry"] = bi["BinAbsEntry"];
                workflowItem["BinCode"] = Connection.BinCode((int)bi["BinAbsEntry"]);
                // For addsu the new unit has no master; for addsutosu the request's SUCode becomes
                // the master of the unit being added.
                if (id.Equals("addsu", StringComparison.InvariantCultureIgnoreCase))
                    workflowItem["MasterSUCode"] = null;
                else
                    workflowItem["MasterSUCode"] = bi["SUCode"];
                var wf = GetWorkflow(wfName, workflowItem);
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            else if (id.Equals("sulist", StringComparison.InvariantCultureIgnoreCase))
            {
                var businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
                var wfPath = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/SUList.xml");
                var bo = GetBusinessObject(businessObjectPath, parameters, "sulist");
                var workflowItem = new BusinessItem(bo);
                workflowItem["Code"] = bi["Code"];
                workflowItem["TransactionWMS"] = bi["TransactionWMS"];
                workflowItem["WhsCode"] = bi["WhsCode"];
                workflowItem["BinAbsEntry"] = bi["BinAbsEntry"];
                workflowItem["BinCode"] = Connection.BinCode((int)bi["BinAbsEntry"]);
                workflowItem["ShowUDFLine"] = bi["ShowUDFLine"];
                var wf = GetWorkflow(wfPath, workflowItem);
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            else if (id.Equals("additemtosu", StringComparison.InvariantCultureIgnoreCase))
            {
                // Always shows warehouses and, unlike additem, carries the SUCode the item is to
                // be added to.
                var businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
                var wfPath = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/AddItemToSU.xml");
                var bo = GetBusinessObject(businessObjectPath, parameters, "additem");
                var workflowItem = new BusinessItem(bo);
                workflowItem["ShowWarehouses"] = true;
                workflowItem["TransactionWMS"] = bi["TransactionWMS"];
                workflowItem["Code"] = bi["Code"];
                workflowItem["SUCode"] = bi["SUCode"];
                workflowItem["WhsCode"] = bi["WhsCode"];
                workflowItem["BinAbsEntry"] = bi["BinAbsEntry"];
                workflowItem["BinCode"] = Connection.BinCode((int)bi["BinAbsEntry"]);
                workflowItem["ShowUDFLine"] = bi["ShowUDFLine"];
                var wf = GetWorkflow(wfPath, workflowItem);
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            #endregion
            #region change whs
            else if (id.Equals("changewhsforsu", StringComparison.InvariantCultureIgnoreCase))
            {
                // Builds the "sulist" business object and passes the SUCode whose warehouse is
                // being changed.
                var businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
                var wfPath = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/ChangeWhsForSU.xml");
                var bo = GetBusinessObject(businessObjectPath, parameters, "sulist");
                var workflowItem = new BusinessItem(bo);
                workflowItem["TransactionWMS"] = bi["TransactionWMS"];
                workflowItem["Code"] = bi["Code"];
                workflowItem["SUCode"] = bi["SUCode"];
                workflowItem["WhsCode"] = bi["WhsCode"];
                workflowItem["BinAbsEntry"] = bi["BinAbsEntry"];
                workflowItem["BinCode"] = Connection.BinCode((int)bi["BinAbsEntry"]);
                var wf = GetWorkflow(wfPath, workflowItem);
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            else if (id.Equals("changewhs", StringComparison.InvariantCultureIgnoreCase))
            {
                // Same fields as changewhsforsu but without SUCode, using the "additem" business
                // object.
                var businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
                var wfPath = Path.Combine(FileTools.GetWorkflowFolder(0, 0), "StockCountingWMS/ChangeWhs.xml");
                var bo = GetBusinessObject(businessObjectPath, parameters, "additem");
                var workflowItem = new BusinessItem(bo);
                workflowItem["TransactionWMS"] = bi["TransactionWMS"];
                workflowItem["Code"] = bi["Code"];
                workflowItem["WhsCode"] = bi["WhsCode"];
                workflowItem["BinAbsEntry"] = bi["BinAbsEntry"];
                workflowItem["BinCode"] = Connection.BinCode((int)bi["BinAbsEntry"]);
                var wf = GetWorkflow(wfPath, workflowItem);
                response = ResponseTools.GetWorkflowResponse(wf);
            }
            #endregion
            return response;
        }


        /// <summary>
        /// Builds a custom query for the transaction in the posted item and runs it one page at a
        /// time. It returns the rows as JSON, with an X-Pagination header built from the page, page
        /// size and the counts the query reports.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/list", Name = "StockCountingWMSList")]
        public HttpResponseMessage StockCountingList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            var response = new HttpResponseMessage();
            var connection = Connection;
            // The posted item must carry TransactionWMS in a form that casts to the enum; it
            // selects which configured query is used.
            var currentTransaction = (TransactionWMS)value["TransactionWMS"];
            var query = CustomQueryManager.Manager.GetQuery(
                connection,
                Request,
                currentTransaction,
                QueryTypeEnum.StockCountingWMSList,
                value,
                null,
                null,
                value.UserFields
                );

            int pageCount = 0, totalRowCount = 0;
            // The offset is page * pageSize, so with page 2 and pageSize 10 the first 20 rows are
            // skipped. pageCount and totalRowCount are filled by ExecuteList through the ref
            // arguments.
            var dataList = Connection.ExecuteList(query, ref pageCount, ref totalRowCount, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "StockCountingWMSList", page, pageSize, totalRowCount, pageCount));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), dataList.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }


        /// <summary>
        /// On success it returns 201 Created with no body. It returns an error response when
        /// headerName is null or empty, or when the service reports a message.
        /// </summary>
        [HttpPost]
        [Route("api/stockcountingwms/addheader")]
        public HttpResponseMessage AddNewHeader(BusinessItem bi, string headerName)
        {
            var response = new HttpResponseMessage(HttpStatusCode.Created);
            if (String.IsNullOrEmpty(headerName))
                return ResponseTools.GetErrorResponse(Translator.Translate("Stock counting name cannot be empty"));
            var connection = Connection;
            StockCountingHeaderService countingHeaderService = InventoryCountingServiceManager.GetStockCountingHeaderService();
            // The new header starts with status InProcess. The service returns a message string,
            // and only a null or empty string is treated as success.
            string t = countingHeaderService.CreateNewStockCountingHeader(connection.Token, connection.IsHana, headerName, StatusType.InProcess, Translator);
            if (!String.IsNullOrEmpty(t))
                return ResponseTools.GetErrorResponse(t);
            return response;
        }

        /// <summary>
        /// Returns one page of the count lines for the count given by Code. It accepts both PUT and
        /// GET; a GET carries no bi, and the stock counting transaction is then used.
        /// </summary>
        [HttpPut]
        [HttpGet]
        [Route("api/stockcountingwms/details/{Code}", Name = "stockcountwmsdetails")]
        public HttpResponseMessage StockCountingDetails(BusinessItem bi, string Code, int pageSize = 10, int page = 0)
        {
            // When GetItemsInfo returns null, this response goes back with no content and no
            // pagination header.
            var response = new HttpResponseMessage();
            var Connection = this.Connection;
            var transaction = bi == null ? TransactionWMS.StockCounting : (TransactionWMS)bi["TransactionWMS"];
            // Rows are hidden by the zero filter only when the batch display setting for this
            // transaction is off; the flag is the negation of that setting.
            var filterHideZero = !BatchExtensions.DisplayBatchAllocatedFromPFPickOrderQuery(Connection, transaction);
            var hideInfo = this.CustomConfiguration.ReadBoolValue("StockCountingHideInWhsQtyInfo");
            // The counting service is bound to the given Code; it supplies both the full line list
            // and the page slice, so the totals below and the returned page come from the same
            // data.
            var countingSerivice = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, Connection);
            var filters = RequestTools.GetFilterValues(this.Request);
            var data = countingSerivice.GetItemsInfo(Translator, hideInfo, filterHideZero, filters);
            if (data == null)
                return response;
            int totalPages = 0;
            int totalRows = 0;
            totalRows = data.Count;
            // Pages are rounded up: 25 rows with pageSize 10 give 3 pages, and the last page holds
            // 5 rows.
            totalPages = (int)Math.Ceiling(totalRows / (double)pageSize);
            var prevParams = ResponseTools.GetPrevParams(page, pageSize);
            var nextParams = ResponseTools.GetNextParams(page, pageSize, totalPages);
            var pageData = countingSerivice.GetPageAsArray(data, pageSize, page);
            ResponseTools.AddPaginationHeader(
                response,
                ResponseTools.GetPaginationHeaderString(Request, "stockcountwmsdetails", prevParams, nextParams, totalPages, totalRows)
                );
            response.Content = new ObjectContent<SimpleBusinessItem[]>(pageData, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;


        }

        /// <summary>
        /// Returns the posted item with its bin cleared: BinCode is set to an empty string and
        /// BinAbsEntry to -1. Nothing is looked up or saved.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/clearBinCode")]
        public HttpResponseMessage ClearBinCode(BusinessItem bi)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            bi["BinCode"] = String.Empty;
            bi["BinAbsEntry"] = -1;
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }

        /// <summary>
        /// Fills BinCode from BinAbsEntry and echoes the item back. Only values above 0 are looked
        /// up, so the -1 set by ClearBinCode leaves BinCode as it is.
        /// </summary>
        [HttpPut]
        [Route("api/stockcountingwms/fillBinAbs")]
        public HttpResponseMessage FillBinAbs(BusinessItem bi)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = this.Connection;
            // The item's value is converted to int here; it must be present and numeric.
            int binAbsEntry = bi["BinAbsEntry"];
            if (binAbsEntry > 0)
                bi["BinCode"] = connection.BinCode(binAbsEntry);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }
    }
}
