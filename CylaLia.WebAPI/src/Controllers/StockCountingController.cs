/*
 * Builds the stock counting workflow screens and the paged list of counts. Workflow picks a branch
 * by id; each branch loads a section of the stock counting business-object file, fills it from the
 * request, and returns the matching workflow definition. The itemdetails branch alone reads the
 * count line through GetItemDetailsQuery and uses the result to choose the unit of measure and the
 * entry fields shown. StockCountingList runs a configured custom query and returns one page of
 * rows with a pagination header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Managers;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Core.DI.Tools;

using CylaLia.Base.CatchWeight;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StockCountingController : BaseController
    {
        [HttpPut]
        [Route("api/stockcounting/workflow/{id}", Name = "stockcountingworkflow")]
        public HttpResponseMessage Workflow(BusinessItem bi, string id, int lineNum = -1)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            id = id.ToLower(CultureInfo.InvariantCulture);

            // Matching is case-insensitive, so "ItemDetails" and "itemdetails" reach the same
            // branch; an id that matches no branch returns an empty 200 response.
            if (id.Equals("itemdetails", StringComparison.InvariantCultureIgnoreCase))
            {
                string boPath = Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");

                string wfDetailPath = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(0, 0, ""), "StockCounting/ItemDetails.xml");

                // The count line must exist: with no matching row, biValues is empty and the
                // biValues[0] reads below throw.
                string query = GetItemDetailsQuery(bi["DocEntry"].ToString(), lineNum);

                int returnCode = 0;

                List<CylaLia.WebAPI.Model.BusinessItem.SimpleBusinessItem> biValues = Connection.ExecuteList(query, out returnCode);

                Dictionary<string, object> launchData = new Dictionary<string, object>();

                launchData["ItemCode"] = (string)biValues[0].Header["ItemCode"];
                launchData["ItemName"] = (biValues[0].Header["ItemDesc"]);
                launchData["DocEntry"] = int.Parse(bi["DocEntry"].ToString());
                launchData["LineNum"] = lineNum;
                // TotalSerials starts at 0 and is replaced only in the serial branch.
                launchData["TotalSerials"] = 0;



                launchData["Quantity"] = bi["Quantity"];
                launchData["ForceManualQty"] = CustomConfiguration.ReadBoolValue("StockCountingForceManualQty");

                string invUom = biValues[0].Header["InvUoM"];
                string invntryUom = biValues[0].Header["InvntryUom"];
				string purchaseUoM = biValues[0].Header["UomCode"];

                launchData["NumPerMsr"] = biValues[0].Header["NumPerMsr"];
                launchData["InvUoM"] = invUom;

                // Unit choice: InvUoM "Y" gives the inventory unit; otherwise the line's UomCode,
                // or the inventory unit when UomCode is empty. E.g. InvUoM "N", UomCode "BOX",
                // InvntryUom "PCS" gives "BOX".
                if (invUom.Equals("Y", StringComparison.InvariantCultureIgnoreCase))
                    launchData["ItemUoM"] = invntryUom;
                else
                    launchData["ItemUoM"] = (!string.IsNullOrEmpty(purchaseUoM)) ? purchaseUoM : invntryUom;

                // A UoM sent by the client overrides both choices above.
                string customUoM = bi.GetValue<string>("UoM");
                if (!String.IsNullOrEmpty(customUoM))
                    launchData["ItemUoM"] = customUoM;

                string barCode = bi.GetValue<string>("BarCode");
                if (!String.IsNullOrEmpty(barCode))
                    launchData["BarCode"] = barCode;


                // Both calls write into launchData, so they run before the manage-type fields and
                // before the business object is built from it.
                ReturnWorkFlowManager.Manager.SetReturnWorkflowSteps(Connection, launchData, "StockCountingSelectWorkflowItemDetailsReturn");
                CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(Connection, launchData, bi, Request);

                // "B" takes the batch path, "S" the serial path, and any other value the plain
                // quantity path.
                var manageType = ItemUtils.GetItemManageType(Connection.Token, ItemCode: (string)launchData["ItemCode"]);

                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A batch already named in the request skips the batch entry field and shows
                    // what has been counted for that batch; with no DistNumber, the user enters
                    // the batch.
                    string serialSuggestBatch = bi.Header.Exists(prp => prp.Name.Equals("DistNumber")) ? bi["DistNumber"] : "";

                    if (!String.IsNullOrEmpty(serialSuggestBatch))
                    {
                        var dbo = Connection.GetWithNoLock();
                        string escapedBatch = serialSuggestBatch.Replace("'", "''");
                        // Same two sources as the batches endpoint: batches joined through OBTN
                        // (rows with DrfWObjAbs -1) and through ODBN. The batch value is escaped
                        // because it goes straight into the SQL literal.
                        var query2 = string.Format(@$"
SELECT T0.""Quantity"" 
FROM ""INC3"" T0 {dbo}
    INNER JOIN ""OBTN"" T1 {dbo} ON T0.""ObjAbs"" = T1.""AbsEntry"" 
WHERE 
    T0.""DocEntry"" = '{bi["DocEntry"]}' 
    AND T0.""LineNum"" = '{lineNum}' 
    AND T0.""DrfWObjAbs"" = -1
    AND T1.""DistNumber"" = N'{escapedBatch}'
UNION ALL 
SELECT T0.""Quantity"" 
FROM ""INC3"" T0 {dbo}
    INNER JOIN ""ODBN"" T1 {dbo} ON T0.""ObjAbs"" = T1.""AbsEntry"" 
WHERE 
    T0.""DocEntry"" = '{bi["DocEntry"]}' 
    AND T0.""LineNum"" = '{lineNum}' 
    AND T1.""DistNumber"" = N'{escapedBatch}'
");

                        // The counted value is the raw INC3 quantity, not divided by
                        // items-per-unit as in the batches list.
                        double counted = Connection.ExecuteScalar<double>(query2);

                        launchData["DistNumber"] = serialSuggestBatch;
                        launchData["DisplayCounted"] = $"{Translator.Translate("Counted")}: {counted}";
                    }
                    else
                    {
                        launchData["ShowBatchEntry"] = true;
                    }

                    launchData["ShowBatchQuantity"] = true;

                    // Catch-weight preparation runs only for batch items.
                    CatchWeightManager.Manager.PrepareWorkflowObject(Connection, launchData, itemCode: (string)launchData["ItemCode"]);
                }
                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    launchData["ShowSerialEntry"] = true;
                    launchData["ShowSerialAdd"] = true;
                    // For serial items the serial total is the line's UoM count quantity, not the
                    // 0 set earlier.
                    launchData["TotalSerials"] = biValues[0].Header["CountQty"];

                }
				else
				{
                    // A missing ScanAction counts as false. After a scan only the second quantity
                    // field is shown; otherwise both are.
                    bool scanAction = bi.Header.Exists(prp => prp.Name.Equals("ScanAction", StringComparison.InvariantCultureIgnoreCase)) ? bi.Header["ScanAction"] : false;
                    if (scanAction)
                    {
                        launchData["ShowQuantityEntryOne"] = false;
                        launchData["ShowQuantityEntryTwo"] = true;
                    }
                    else
                    {
                        launchData["ShowQuantityEntryOne"] = true;
                        launchData["ShowQuantityEntryTwo"] = true;
                    }
				}

            // launchData becomes the business object's values, so every key must be set before
            // this line.
            var businessObject = GetBusinessObject(boPath, launchData, "itemdetails");
            var detailItem = new BusinessItem(businessObject);
            Workflow workflow = GetWorkflow(wfDetailPath, detailItem);
            // The builder is created and run before the response is built from the workflow.
            CylaLia.Base.WorkflowStepSettings.Tools.WorkflowBuilder builder = new CylaLia.Base.WorkflowStepSettings.Tools.WorkflowBuilder(workflow, CylaLia.Tools.Documents.TransactionWMS.StockCountingUnknown, Connection);
            builder.Execute();
                response = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("addsu", StringComparison.InvariantCultureIgnoreCase))
            {
                string boPath = Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");
                string wfDetailPath = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(0, 0, ""), "StockCounting/AddSU.xml");


                // Add-SU and counted-SU screens start with empty launch data; only DocEntry is
                // copied from the request.
                Dictionary<string, object> launchData = new Dictionary<string, object>();
                var businessObject = GetBusinessObject(boPath, launchData, "addsu");
                var detailItem = new BusinessItem(businessObject);
                detailItem["DocEntry"] = bi["DocEntry"];
                Workflow workflow = GetWorkflow(wfDetailPath, detailItem);

                response = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("countedsu", StringComparison.InvariantCultureIgnoreCase))
            {
                string boPath = Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");
                string wfDetailPath = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(0, 0, ""), "StockCounting/CountedSU.xml");


                Dictionary<string, object> launchData = new Dictionary<string, object>();
                var businessObject = GetBusinessObject(boPath, launchData, "countedsu");
                var detailItem = new BusinessItem(businessObject);
                detailItem["DocEntry"] = bi["DocEntry"];
                Workflow workflow = GetWorkflow(wfDetailPath, detailItem);

                response = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("additem", StringComparison.InvariantCultureIgnoreCase))
            {
                string boPath = Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");
                string wfDetailPath = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(0, 0, ""), "StockCounting/AddItem.xml");


                Dictionary<string, object> launchData = new Dictionary<string, object>();
                var businessObject = GetBusinessObject(boPath, launchData, "additem");
				
                var detailItem = new BusinessItem(businessObject);
				string whsCode = bi["WhsCode"];

                detailItem["WhsCode"] = whsCode;
                detailItem["Quantity"] = bi["Quantity"];
                // The warehouse picker is shown only when the request names no warehouse.
                detailItem["ShowWarehouses"] = String.IsNullOrEmpty(whsCode);
                detailItem["DocEntry"] = bi["DocEntry"];

                // The bin step applies only to bin-enabled warehouses. A BinAbsEntry of 0 means no
                // bin was given, so the bin entry field is shown; any other value is passed on and
                // the field hidden.
                if (CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(this.Connection, whsCode))
                {
                    int binAbsEntry = bi.Header.GetValue<int>("BinAbsEntry");
                    if (binAbsEntry != 0)
                    {
                        detailItem["BinAbsEntry"] = binAbsEntry;
                        detailItem["ShowBinEntry"] = false;
                    }
                    else
                    {
                        detailItem["ShowBinEntry"] = true;
                    }
                }
                
                // TransactionWMS is carried forward so later calls know which transaction started
                // the flow.
                detailItem["TransactionWMS"] = bi["TransactionWMS"];

                Workflow workflow = GetWorkflow(wfDetailPath, detailItem);

                response = ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("scannerwhs", StringComparison.InvariantCultureIgnoreCase))
            {
                string boPath = Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");
                string wfDetailPath = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(0, 0, ""), "StockCounting/SelectWhs.xml");


                Dictionary<string, object> launchData = new Dictionary<string, object>();
                // The scanner path reuses the "additem" section of the business object but opens
                // the warehouse selection workflow.
                var businessObject = GetBusinessObject(boPath, launchData, "additem");

                var detailItem = new BusinessItem(businessObject);
				
                string whsCode = bi["WhsCode"];
				string itemCode = bi["ItemCode"];
				
                detailItem["DocEntry"] = bi["DocEntry"];
                detailItem["ItemCode"] = itemCode;
                detailItem["DistNumber"] = "";
                detailItem["Quantity"] = bi["Quantity"];
                detailItem["ScanAction"] = bi["ScanAction"];
                detailItem["TransactionWMS"] = bi["TransactionWMS"];

                // DistNumber stays empty unless the item is batch-managed; only then is the
                // scanned batch carried over.
                if (Connection.GetManageType(itemCode).Equals("B", StringComparison.InvariantCultureIgnoreCase)) detailItem["DistNumber"] = bi["DistNumber"];

                detailItem["ShowWarehouses"] = String.IsNullOrEmpty(whsCode);
                // UoM and BarCode are copied only when the request carries them, so the
                // item-details step can apply them later.
                if (bi.Header.Exists(prp => prp.Name.Equals("UoM"))) detailItem["UoM"] = bi["UoM"];
                if (bi.Header.Exists(prp => prp.Name.Equals("BarCode"))) detailItem["BarCode"] = bi["BarCode"];

                // With a known warehouse, the warehouse is preset and the bin field is shown for
                // bin-enabled warehouses.
                if (!String.IsNullOrEmpty(whsCode))
                {
                    detailItem["WhsCode"] = whsCode;

                    if (CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(this.Connection, whsCode))
                        detailItem["ShowBinEntry"] = true;
                }
                
                Workflow workflow = GetWorkflow(wfDetailPath, detailItem);

                response = ResponseTools.GetWorkflowResponse(workflow);
            }

            return response;
        }

        private string GetItemDetailsQuery(string docEntry, int lineNum)
        {
            var dbo = Connection.GetWithNoLock();
            // A non-numeric docEntry leaves docEntryNumber at 0, so only an integer is placed into
            // the SQL.
            int docEntryNumber;
            int.TryParse(docEntry, out docEntryNumber);
            // UomQty is returned as CountQty, and NumPerMsr falls back to 1 when there is no
            // matching UoM group row, as in the details list.
            var query = string.Format(@"SELECT I1.""ItemCode"", I1.""ItemDesc"", O1.""InvntryUom"", I1.""InvUoM"", I1.""UomCode"", I1.""UomQty"" as ""CountQty"", COALESCE(T2.""BaseQty"", 1) AS ""NumPerMsr""
FROM ""INC1"" I1 {0}
JOIN OITM O1 {1} ON I1.""ItemCode"" = O1.""ItemCode""
LEFT JOIN ""OUOM"" T3 {2} ON T3.""UomCode"" = I1.""UomCode""
LEFT JOIN ""UGP1"" T2 {3} ON T2.""UgpEntry""  = I1.""UgpEntry"" AND T3.""UomEntry"" = T2.""UomEntry""
WHERE I1.""DocEntry"" = {4} AND I1.""LineNum"" = {5}", dbo, dbo, dbo, dbo, docEntryNumber, (object)lineNum);

            return query;
        }

        [HttpPut]
        [Route("api/stockcounting/list", Name = "StockCountingList")]
        public HttpResponseMessage StockCountingList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            // The transaction type in the body chooses which configured custom query is used.
            var transaction = (CylaLia.Tools.Documents.TransactionWMS)value["TransactionWMS"];

            string query = CylaLia.Base.CustomQuery.CustomQueryManager.Manager.GetQuery(Connection, Request, transaction, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.StockCountingList, pBusinessItem: value, pUserFields: value.UserFields);

            var returnCode = 0;
            var totalCount = 0;

            // page is zero-based: the skip count is page * pageSize, e.g. page 1 with size 10
            // skips 10 rows.
            var data = Connection.ExecuteList(query, out returnCode, out totalCount, page * pageSize, pageSize);

            // The pagination header is added directly as X-Pagination, using the total from the
            // query and the returned row count.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "StockCountingList", page, pageSize, totalCount, returnCode));

            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), data.ToArray(), new JsonMediaTypeFormatter());

            return response;
        }
    }
}
