/*
 * Serves the detail views of one inventory counting document over HTTP: a paged list of its lines,
 * the batches, serials or plain counted total of a single line, and the adding of an item to the
 * count. The line and batch lists are read with direct SQL through the shared Connection. Serials,
 * non-managed totals and line creation go through the company service's InventoryCountingsService,
 * which loads the whole document by its DocEntry. Each action builds an HttpResponseMessage, adds
 * a pagination header and returns a SimpleBusinessItem array as JSON. AddNewItem looks for an
 * existing line and hands off to GetItemDetailsWorkflow; if none exists, it adds the line under a
 * lock and calls itself again so the same lookup then finds it.
 */
using System;
using CylaLia.WMS.API.Services.InventoryCounting;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Http;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Dynamic;

using CylaLia.WebAPI.Attributes;
using CylaLia.WebAPI.Model;
using CylaLia.WMS.API;
using Newtonsoft.Json.Serialization;


namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingController : BaseController
    {
        /// <summary>
        /// Returns one page of the lines of counting document docEntry, ordered by the Counted
        /// column and then LineNum. The SQL skips pageSize * page rows, so page 2 with pageSize 10
        /// starts after the first 20 lines.
        /// </summary>
        [HttpPut]
        [HttpGet]
        [Route("api/stockcounting/details/{docEntry}", Name = "stockcountdetails")]
        public HttpResponseMessage StockCountingDetails(BusinessItem bi, int docEntry, int pageSize = 10, int page = 0)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection con = Connection;
            // When this configuration flag is true, DisplayInWhsQty is set to an empty string on
            // every row instead of showing the in-warehouse quantity.
            var ignoreWhInfo = this.CustomConfiguration.ReadBoolValue("StockCountingHideInWhsQtyInfo");
            string itemCondition = string.Empty;
            // The composed where-text only tests whether the request carries any filter; the SQL
            // below uses just the ItemCode filter value, not this text.
            string paramValue = RequestTools.ComposeWhereQuery(this.Request);
            if (!string.IsNullOrEmpty(paramValue))
            {
                // Single quotes are doubled so the value stays inside the N'...' literal. The
                // value is then matched case-insensitively as a substring of warehouse, item code,
                // description or bin code, so "a1" matches a line whose bin code contains "A1".
                string filterValue = Convert.ToString(RequestTools.GetFilterValues(this.Request)["ItemCode"])?.Replace("'", "''");
                itemCondition = $" AND (UPPER(T0.\"WhsCode\") LIKE UPPER(N'%{filterValue}%') OR UPPER(T0.\"ItemCode\") LIKE UPPER(N'%{filterValue}%') OR UPPER(T0.\"ItemDesc\") LIKE UPPER(N'%{filterValue}%') OR UPPER(T1.\"BinCode\") LIKE UPPER(N'%{filterValue}%'))";
            }
            // The hint text returned here is inserted after every table name in the query below.
            string noLockForResults = con.GetWithNoLock();
            // CountQty takes CountQty when UgpEntry is -1 and UomQty otherwise. Loc is the
            // warehouse code for lines without a bin (BinEntry null or '0') and the bin code
            // otherwise. NumPerMsr falls back to 1 when no UGP1 row matches the line's unit.
            string query = $@"SELECT 
CASE T0.""Counted"" WHEN 'Y' THEN '1' ELSE '0' END AS ""Completed""
, T0.""ItemCode""
, T0.""ItemDesc"" AS ""ItemName""
, T0.""UomCode"" AS ""UoM""
, T0.""LineNum""
, T0.""InWhsQty""
, CASE WHEN T0.""UgpEntry"" = -1 THEN T0.""CountQty"" ELSE T0.""UomQty"" END as ""CountQty""
, T0.""Difference"" AS ""DisplayQty""
, CASE WHEN T0.""BinEntry"" IS NULL OR T0.""BinEntry"" = '0' THEN T0.""WhsCode"" ELSE T1.""BinCode"" END AS ""Loc""
, T0.""InvUoM""
, COALESCE(T2.""BaseQty"", 1) AS ""NumPerMsr""
FROM ""INC1"" T0 {noLockForResults}
LEFT JOIN ""OBIN"" T1 {noLockForResults} ON T0.""BinEntry"" = T1.""AbsEntry""
LEFT JOIN ""OUOM"" T3 {noLockForResults} ON T3.""UomCode"" = T0.""UomCode""
LEFT JOIN ""UGP1"" T2 {noLockForResults} ON T2.""UgpEntry""  = T0.""UgpEntry"" AND T3.""UomEntry"" = T2.""UomEntry""
WHERE 
""DocEntry"" = {docEntry} {itemCondition}
ORDER BY T0.""Counted"", T0.""LineNum""";
            int recordCount = 0;
            int totalCount = 0;
            // The skip and take arguments come from page and pageSize. recordCount and totalCount
            // are returned through ref; totalCount bounds the next-page link built below.
            var results = con.ExecuteList<SimpleBusinessItem>(query, ref recordCount, ref totalCount, pageSize * page, pageSize);

            if (results.Count > 0)
            {
                for (int i = 0; i < results.Count; i++)
                {
                    SimpleBusinessItem result =  results[i];
                    // Both quantities come from the row itself. The display strings join a
                    // translated label with the number, for example the translated "Counted" label
                    // followed by ": 5".
                    Double inWhsQty    = result.Header.GetValue<Double>("InWhsQty");
                    Double countedQty  = result.Header.GetValue<Double>("CountQty");
                    result.Header["DisplayCounted"] = $"{this.Translator.Translate("Counted")}: {countedQty}";
                    result.Header["DisplayInWhsQty"] = ignoreWhInfo? "" : $"{this.Translator.Translate("InWhs")}: {inWhsQty}";
                    // Each row carries the document key and its own line number as BaseDocEntry
                    // and BaseDocLineNum, so it refers back to its source line.
                    result.Header["BaseDocEntry"] = docEntry;
                    result.Header["BaseDocLineNum"] = result.Header["LineNum"];
                    // Extra fields configured for stock counting are written into the row's Header
                    // through a container wrapping it, so they reach the client in the same JSON
                    // object.
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.StockCounting, bi, new SubBusinessItemContainer() { Properties = result.Header }, con);
                }
            }
            
            // The previous and next link parameters are derived from page and pageSize, and
            // totalCount limits the next link.
            Dictionary<string, object> prevParams = ResponseTools.GetPrevParams(page, pageSize);
            Dictionary<string, object> nextParams = ResponseTools.GetNextParams(page, pageSize, totalCount);

            // The route name passed here must match the Name in this action's Route attribute for
            // the links to resolve.
            ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(this.Request, "stockcountdetails", prevParams, nextParams, totalCount, recordCount));


            // The rows are serialized as a JSON array, which is empty when no line matched.
            response.Content = new ObjectContent<SimpleBusinessItem[]>(results.ToArray(), new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Lists the batches recorded on one counting line. The first SELECT reads rows joined to
        /// OBTN and restricted to DrfWObjAbs = -1; the second reads rows joined to ODBN. UNION ALL
        /// keeps duplicates, so a row that matches both parts appears twice.
        /// </summary>
        [HttpGet]
        [Route("api/stockcounting/details/{docEntry}/{lineNum}/batches", Name="StockCountingBatches")]
        public HttpResponseMessage StockCountingBatches(int docEntry, int lineNum, int pageSize = 10, int pageNum = 0)
        {
            Console.WriteLine("get batches");
            HttpResponseMessage response = new HttpResponseMessage();
            List<SimpleBusinessItem> batchItems = new List<SimpleBusinessItem>();
            // QtyPrecision is used as the number of decimal places in ROUND. For example, a
            // quantity of 24 with ItmsPerUnt 12 gives 2, and with no INC2 row the divisor is 1.
            var uomPrecision = FormattingSapSettings.Manager.QtyPrecision;
            string noLockForResults = Connection.GetWithNoLock();
            string query = $@"SELECT T1.""DistNumber"", T0.""Quantity"", ROUND(T0.""Quantity"" / COALESCE(T2.""ItmsPerUnt"", 1), {uomPrecision}) as ""UomQty"" FROM ""INC3"" T0 {noLockForResults}
INNER JOIN ""OBTN"" T1 {noLockForResults} ON T0.""ObjAbs"" = T1.""AbsEntry"" 
LEFT JOIN ""INC2"" T2 {noLockForResults} ON T2.""DocEntry"" = T0.""DocEntry"" AND T2.""LineNum"" = T0.""LineNum""
WHERE T0.""DocEntry"" = '{docEntry}' and T0.""LineNum"" = '{lineNum}' AND T0.""DrfWObjAbs"" = -1
UNION ALL 
SELECT T1.""DistNumber"", T0.""Quantity"", ROUND(T0.""Quantity"" / COALESCE(T2.""ItmsPerUnt"", 1), {uomPrecision}) as ""UomQty"" FROM ""INC3"" T0 {noLockForResults}
INNER JOIN ""ODBN"" T1 {noLockForResults} ON T0.""ObjAbs"" = T1.""AbsEntry"" 
LEFT JOIN ""INC2"" T2 {noLockForResults} ON T2.""DocEntry"" = T0.""DocEntry"" AND T2.""LineNum"" = T0.""LineNum""
WHERE T0.""DocEntry"" = '{docEntry}' and T0.""LineNum"" = '{lineNum}' ";
            int totalCount = 0;
            // The whole result is read at once, and the pagination header below reports a single
            // page that holds all totalCount rows.
            var results = Connection.ExecuteList<SimpleBusinessItem>(query, ref totalCount);
            foreach (var row in results)
            {
                SimpleBusinessItem bi = new SimpleBusinessItem();
                bi.Header["DistNumber"] = row.Header["DistNumber"];
                // The client receives the unit-converted UomQty under the name Quantity, not the
                // raw Quantity column.
                bi.Header["Quantity"] = row.Header["UomQty"];
                batchItems.Add(bi);
            }
            ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(this.Request, "StockCountingBatches", 0, totalCount, 1, totalCount));
            response.Content = new ObjectContent<SimpleBusinessItem[]>(batchItems.ToArray(), new JsonMediaTypeFormatter());
            return response;
        }
        /// <summary>
        /// Loads the full counting document through the service and takes the serial numbers of the
        /// first line whose LineNumber equals lineNum, one row per serial. When no line matches,
        /// the array is empty and no pagination header is added.
        /// </summary>
        [HttpGet]
        [Route("api/stockcounting/details/{docEntry}/{lineNum}/serials", Name ="StockCountingSerials")]
        public HttpResponseMessage StockCountingSerials(int docEntry, int lineNum, int pageSize = 10, int pageNum = 0)
        {
            HttpResponseMessage response = new HttpResponseMessage();
           
            // The using block disposes the CompanyService once the response content has been built
            // inside it.
            using (CompanyService service = Connection.Company.GetCompanyService())
            {
                InventoryCountingsService documentService = service.GetBusinessService(ServiceTypes.InventoryCountingsService);
                InventoryCountingParams documentParams = documentService.GetDataInterface(InventoryCountingsServiceDataInterfaces.icsInventoryCountingParams);
                documentParams.DocumentEntry = docEntry;
                InventoryCounting document = documentService.Get(documentParams);
                InventoryCountingLines lines = document.InventoryCountingLines;
                List<SimpleBusinessItem> serialItems = new List<SimpleBusinessItem>();
                // The line count is read once into i before the scan starts.
                for (int i = lines.Count, x = 0; x < i; x++)
                {
                    InventoryCountingLine line = lines.Item(x);
                    if (line.LineNumber == lineNum)
                    {
                        InventoryCountingSerialNumbers serials = line.InventoryCountingSerialNumbers;
                        int countSerial = serials.Count;
                        for (int j = 0; j < countSerial; j++)
                        {
                            InventoryCountingSerialNumber serial = serials.Item(j);
                            SimpleBusinessItem sbi = new SimpleBusinessItem();
                            sbi.Header["SerialNumber"] = serial.InternalSerialNumber;
                            sbi.Header["Quantity"] = serial.Quantity;
                            serialItems.Add(sbi);
                        }
                        // The header reports one page that holds all countSerial rows of the
                        // matched line.
                        ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(this.Request, "StockCountingSerials", 0, countSerial, 1, countSerial));
                        break;
                    }
                }
                response.Content = new ObjectContent<SimpleBusinessItem[]>(serialItems.ToArray(), new JsonMediaTypeFormatter());
            }
            return response;
        }
        /// <summary>
        /// Returns a single row for a line with neither batches nor serials: a translated "Total
        /// counted:" label and the line's counted quantity. If no line matches, the array is empty.
        /// </summary>
        [HttpGet]
        [Route("api/stockcounting/details/{docEntry}/{lineNum}/NonManaged", Name = "StockCountingNonManaged")]
        public HttpResponseMessage StockCountingNonManaged(int docEntry, int lineNum, int pageSize = 10, int pageNum = 0)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            using (CompanyService service = Connection.Company.GetCompanyService())
            {
                InventoryCountingsService documentService = service.GetBusinessService(ServiceTypes.InventoryCountingsService);
                InventoryCountingParams documentParams = documentService.GetDataInterface(InventoryCountingsServiceDataInterfaces.icsInventoryCountingParams);
                documentParams.DocumentEntry = docEntry;
                InventoryCounting document = documentService.Get(documentParams);
                InventoryCountingLines lines = document.InventoryCountingLines;
                List<SimpleBusinessItem> serialItems = new List<SimpleBusinessItem>();
                for (int i = lines.Count, x = 0; x < i; x++)
                {
                    InventoryCountingLine line = lines.Item(x);
                    if (line.LineNumber == lineNum)
                    {
                        SimpleBusinessItem sbi = new SimpleBusinessItem();
                        sbi.Header["QtyText"] = Translator.Translate("Total counted:");
                        Double countedQty = line.CountedQuantity;
                        Double uomCountedQty = line.UoMCountedQuantity;
                        // The unit-of-measure quantity is preferred; the base CountedQuantity is
                        // used only when the UoM value is zero and the base value is not. For
                        // example, 6 and 0 give 6, while 6 and 0.5 give 0.5.
                        if (uomCountedQty == 0 && countedQty != 0)
                            sbi.Header["Quantity"] = countedQty;
                        else
                            sbi.Header["Quantity"] = uomCountedQty;

                        serialItems.Add(sbi);
                        ResponseTools.AddPaginationHeader(response, ResponseTools.GetPaginationHeaderString(this.Request, "StockCountingNonManaged", 0, 1, 1, 1));
                        break;
                    }
                }
                response.Content = new ObjectContent<SimpleBusinessItem[]>(serialItems.ToArray(), new JsonMediaTypeFormatter());
            }
            return response;
        }
        /// <summary>
        /// Opens an item's line in the count, or adds one first. A line is matched by document,
        /// item and warehouse, and also by bin when the warehouse uses bins.
        /// </summary>
        [HttpPost]
        [Route("api/stockcounting")]
        public HttpResponseMessage AddNewItem(BusinessItem bi, int docEntry, string itemCode, string whsCode)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.Created);
            var query = "";
            int binAbsEntry = 0;
            // The bin check decides both whether the lookup filters by BinEntry and whether the
            // new line receives the bin from the request.
            bool BinEnabled = WarehouseExtensions.BinEnabled(this.Connection, whsCode);
            string noLockForResults = Connection.GetWithNoLock();
            if (BinEnabled)
            {
                binAbsEntry = bi.Header.GetValue<int>("BinAbsEntry");
                // MIN(LineNum) picks the lowest matching line, and COALESCE turns "no match" into
                // -1.
                query = $"SELECT COALESCE(MIN(\"LineNum\"), -1) FROM \"INC1\" {noLockForResults} WHERE \"DocEntry\" = '{docEntry}' AND \"ItemCode\" = N'{itemCode?.Replace("'", "''")}' AND \"WhsCode\" = N'{whsCode?.Replace("'", "''")}' AND \"BinEntry\" = {binAbsEntry}";
            }
            else
            {
                query = $"SELECT COALESCE(MIN(\"LineNum\"), -1) FROM \"INC1\" {noLockForResults} WHERE \"DocEntry\" = '{docEntry}' AND \"ItemCode\" = N'{itemCode?.Replace("'", "''")}' AND \"WhsCode\" = N'{whsCode?.Replace("'", "''")}'";
            };

            int lineNum = Connection.ExecuteScalar<int>(query);
            // A found line, including line 0, counts as "already in the count": the existing line
            // is opened instead of adding a duplicate. The lookup yields -1 when no line matches.
            if (lineNum >= 0)
            {
                //If its an edit op clean the WhsCode Values for being in the response
                bi["WhsCode"] = "";
                bi["BinAbsEntry"] = -1;
                // GetItemDetailsWorkflow builds the response from the existing line, using the
                // adjusted bi.
                return GetItemDetailsWorkflow(bi, lineNum);
            }


            // The OnItemCodeEnter validation runs only when a new line is about to be added,
            // before the document is loaded or changed.
            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.StockCounting, CheckPointTypeEnum.OnItemCodeEnter, bi);

            // Requests that receive the same lock object run the load, add and update one at a
            // time, so two additions cannot each save a copy of the document that lacks the
            // other's line.
            lock (LockObject(Request))
            {
                using (CompanyService service = Connection.Company.GetCompanyService())
                {
                    InventoryCountingsService documentService = service.GetBusinessService(ServiceTypes.InventoryCountingsService);
                    InventoryCountingParams documentParams = documentService.GetDataInterface(InventoryCountingsServiceDataInterfaces.icsInventoryCountingParams);
                    documentParams.DocumentEntry = docEntry;
                    InventoryCounting document = documentService.Get(documentParams);
                    InventoryCountingLines lines = document.InventoryCountingLines;
                    InventoryCountingLine line = lines.Add();
                    line.ItemCode = itemCode;
                    line.WarehouseCode = whsCode;
                    if (BinEnabled)
                        line.BinEntry = binAbsEntry;

                    // SetDimensions receives the new line and returns its dimensions or null. Only
                    // a non-null result in a bin warehouse leads to updating the other rows for
                    // the same item, warehouse and bin.
                    InventoryCountingDimensions dimensions = InventoryCountingSerivice.SetDimensions(Connection.Token, Connection.IsHana, line);

                    if (dimensions != null && BinEnabled)
                    {
                        InventoryCountingSerivice.UpdateDimensionsForOtherRows(Connection.Token, Connection.IsHana, docEntry, itemCode, whsCode, binAbsEntry, lines, line, dimensions);
                    }
                    // The added line exists only in the loaded object until Update saves the whole
                    // document.
                    documentService.Update(document);
                }
                // Recursion re-runs the line lookup, which should now find the added line and go
                // down the edit path; if the lookup can still find no line after the update, this call
                // keeps adding lines.
                return AddNewItem(bi, docEntry, itemCode, whsCode);
            }
        }
    }
}
