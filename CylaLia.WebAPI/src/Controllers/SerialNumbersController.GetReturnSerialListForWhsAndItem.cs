/*
 * Builds the serial and batch selection results for document lines, merging rows saved in the
 * session with what the client sends. The return-list action picks a header and a child item from
 * the posted placeholder, asks CustomQueryManager for the AvailableRows query, and runs one page
 * of it. It then subtracts the quantities already placed on the header's matching lines. Rows that
 * reach zero are dropped, and the pagination count is lowered to match. The accept and
 * empty-serial actions look up the stored item by WorkflowID and return it, or the posted one when
 * nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Net;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Data;
using CylaLia.Base;
using CylaLia.Tools;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.TimeActionFilter;


namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController : BaseController
    {
        /// <summary>
        /// Wraps a query so that all rows with a null DistNumber collapse into one summed row,
        /// while non-null rows pass through unchanged via UNION ALL. Both branches must yield
        /// AbsEntry, DistNumber, OnHandQty, Field1, Field2 in that order, so the inner query's
        /// columns must match that shape.
        /// </summary>
        private static string AddGroupByEmptyDistNumber(string query, bool isHana)
        {
            // Field2 carries the summed quantity as text, and isHana picks the to_varchar form
            // over the CAST-to-varchar form.
            var sumField = isHana ? @"to_varchar(CAST(SUM(T10.""OnHandQty"") AS INTEGER))" : @"CAST(CAST(SUM(T10.""OnHandQty"") AS INTEGER) as varchar(100))";
            query = @"select * from( " +
                @" select MIN(T10.""AbsEntry"") as ""AbsEntry"", MIN(T10.""DistNumber"") as ""DistNumber"",	SUM(T10.""OnHandQty"") AS ""OnHandQty"", MIN(T10.""Field1"") as ""Field1"",	" + sumField + @" as ""Field2"" from( " + query + @") T10 where ""DistNumber"" is null group by T10.""DistNumber"" " +
            @"UNION ALL " +
            @"SELECT * from (" + query + @" ) as qr01 where ""DistNumber"" is not null ) as T1000";
            return query;
        }
        [HttpPut, Route("api/serialnumbers/accept")]
        public IHttpActionResult AcceptSerializationSelection(BusinessItemPlaceholder placeholder, bool ignoreQuestion = false, string printerName = "")
        {
            // Indexing [1] needs at least two items in the placeholder.
            var bi = placeholder.BusinessItems[0]; // selected
            var processedItem = placeholder.BusinessItems[1]; // processed

            // A session entry under the selected item's WorkflowID replaces the posted item in the
            // response.
            var storedBusinessObject = Session.Get<BusinessItem>(bi.WorkflowID);
            if (storedBusinessObject != null)
                bi = storedBusinessObject;

            return Content(HttpStatusCode.OK, bi);
        }

        [HttpPut, Route("api/SerialNumbers/AssingEmptySerials")]
        public IHttpActionResult AssingEmptySerials(BusinessItemPlaceholder placeholder)
        {
            var selected = placeholder.BusinessItems[0];
            var processed = placeholder.BusinessItems[1];

            // Here the session key is the processed item's WorkflowID, so the appended child lands
            // on the stored object when one exists.
            var storedBusinessObject = Session.Get<BusinessItem>(processed.WorkflowID);
            if (storedBusinessObject != null)
                processed = storedBusinessObject;
            // The first selected child is appended, and the blanking below is applied to that
            // appended child.
            processed.Childs.Add(selected.Childs[0]);
            processed.Childs[processed.Childs.Count - 1].Properties.ForEach(k => k["DistNumber"] = string.Empty);
            SetInfoEmptySerials(processed);


            return Content(HttpStatusCode.OK, processed);
        }

        [HttpGet, HttpPut, Route("api/serialnumbers/GetReturnSerialListForWhsAndItem", Name = "ReturnSerialListForWhsAndItem")]
        public HttpResponseMessage GetReturnSerialListForWhsAndItem(BusinessItemPlaceholder objects, int page = 0, int pageSize = 10, bool displayAll = false)
        {

            int totalRecords;

            var response = new HttpResponseMessage();
            var conn = Connection;

            BusinessItem headerObject = null;
            BusinessItem childObject = null;

            // A three-item placeholder takes its child from index 2, and any other count takes
            // index 1.
            if (objects.BusinessItems.Count() == 3) // in case of document serial/batch transfer
            {
                headerObject = objects.BusinessItems[0];
                childObject = objects.BusinessItems[2];
            }
            else
            {
                headerObject = objects.BusinessItems[0];
                childObject = objects.BusinessItems[1];
            }

            string query = "";

            string itemCode = childObject["ItemCode"];
            CylaLia.Tools.Documents.TransactionWMS transactionWMS = headerObject["TransactionWMS"];
            // The AvailableRows query is built from the transaction type, the header, the child
            // and the child's user fields.
            query = CustomQueryManager.Manager.GetQuery(conn, Request, transactionWMS, CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.AvailableRows, headerObject, childObject, null, childObject.UserFields, false);

            // displayAll passes -1 as the page size, and the row offset is page * pageSize, for
            // example page 2 with size 10 skips 20 rows.
            if (displayAll)
                pageSize = -1;
            int processId;
            var resultList = conn.ExecuteList(query, out totalRecords, out processId, page * pageSize, pageSize);



            if (objects != null) //in case of document transfer
            {
                // Only the header item, BusinessItems[0], is checked for quantities already
                // assigned.
                var bis = new List<BusinessItem>();
                bis.Add(objects.BusinessItems[0]);
                foreach (var bo in bis)
                {
                    if (bo.Childs == null || bo.Childs.Count == 0)
                        continue;

                    // Document lines come from the first child whose Id is "Items" (any case) or
                    // empty.
                    var lines = bo.Childs.FirstOrDefault(c => c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(c.Id))?.Properties;
                    if (lines == null)
                        continue;
                    // ItemCode is matched without regard to case, and only lines that already
                    // carry sublines count.
                    var itemsWithDistNumber = lines.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) &&
                                                                                        prp.SubLines.Count > 0);
                    if (itemsWithDistNumber.Count() == 0)
                        continue;
                    var generatedBatches = new List<SimpleBusinessItem>();
                    var batchesToRemove = new List<SimpleBusinessItem>();
                    foreach (var items in itemsWithDistNumber)
                    {
                        foreach (var subline in items.SubLines)
                        {
                            var batch = new SimpleBusinessItem();
                            batch.Header["DistNumber"] = subline["DistNumber"];
                            batch.Header["Quantity"] = subline["Quantity"];
                            generatedBatches.Add(batch);
                        }

                    }


                    foreach (var batch in generatedBatches)
                    {
                        // Each assigned subline reduces the result row with the same DistNumber,
                        // compared case-sensitively. Sublines with no matching row are ignored.
                        var existingBatch = resultList.FirstOrDefault(sbi => sbi.Header.GetValue<string>("DistNumber").Equals(batch.Header.GetValue<string>("DistNumber")));
                        if (existingBatch != null)
                        {
                            double batchQty = batch.Header.GetValue<double>("Quantity");
                            double available = existingBatch.Header["OnHandQty"];
                            // For example, OnHandQty 5 with 2 already assigned leaves 3, while 5
                            // with 5 assigned leaves 0.
                            double qty = available - batchQty;
                            existingBatch.Header["OnHandQty"] = qty;
                            // Only an exact zero marks the row for removal.
                            if (qty == 0)
                                batchesToRemove.Add(existingBatch);
                        }
                    }
                    // Rows are removed after the loop so resultList is not changed while it is
                    // being searched. Each removal also lowers totalRecords so the pagination
                    // header matches.
                    batchesToRemove.ForEach(sbi =>
                    {
                        resultList.Remove(sbi);
                        totalRecords--;
                    });

                }
            }
            // The pagination header uses the possibly reduced totalRecords together with the
            // processId returned by ExecuteList.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "ReturnSerialListForWhsAndItem", page, pageSize, processId, totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), resultList.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
