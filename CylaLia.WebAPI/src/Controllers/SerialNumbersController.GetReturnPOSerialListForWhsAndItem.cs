/*
 * Returns a paged list of serial-selection rows for a return-PO, filtered by warehouse and item,
 * after taking away quantities already picked in the request. The header and line items come from
 * the posted placeholder, and a configured query is fetched for them and run with paging.
 * Sub-lines in each business item's items section whose item code and warehouse match then reduce
 * OnHandQty on rows with the same DistNumber, and rows that reach zero are dropped. The pagination
 * header and JSON body are built from the adjusted list and count.
 */
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Transactions;
using System.Web.Http;
using System.Web.UI;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class SerialNumbersController: BaseController
    {
        [System.Web.Http.HttpGet, System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/serialnumbers/GetReturnPOSerialListForWhsAndItem", Name = "ReturnPOSerialListForWhsAndItem")]
        public HttpResponseMessage GetReturnPOSerialListForWhsAndItem(BusinessItemPlaceholder objects, int page = 0, int pageSize = 10, bool displayAll = false)
        {
            var totalRecords = 0;
            var response = new HttpResponseMessage();
            var connection = Connection;
            BusinessItem header = null;
            BusinessItem line = null;
            // The header is always the first business item; the line is the third when exactly
            // three are sent, otherwise the second, so at least two are expected.
            if (objects.BusinessItems.Count() == 3)
            {
                header = objects.BusinessItems[0];
                line = objects.BusinessItems[2];
            }
            else
            {
                header = objects.BusinessItems[0];
                line = objects.BusinessItems[1];
            }
            var query = "";
            string whsCode = line["WhsCode"];
            string itemCode = line["ItemCode"];
            int binAbsEntry = line["BinAbsEntry"];
            TransactionWMS tType = (TransactionWMS)header["TransactionWMS"];
            query = CustomQueryManager.Manager.GetQuery(connection, Request, tType, QueryTypeEnum.WMS_SerialSelectionState_ReturnPO, header, line, null, line.UserFields, false);
            // The -1 page size is also passed on to ExecuteList and the pagination header.
            if (displayAll)
                pageSize = -1;
            var executionTime = 0;
            // The row offset is page times pageSize; for example, page 2 with size 10 skips 20
            // rows. The total count and execution time come back through the ref arguments.
            var listOfLines = connection.ExecuteList(query, ref totalRecords, ref executionTime, page * pageSize, pageSize);
            if (objects != null)
            foreach (var bi in objects.BusinessItems)

                {
                    if (bi.Childs == null || bi.Childs.Count == 0)
                        continue;
                    // The items section is the first child whose Id is "Items" in any case, or has
                    // no Id.
                    var itemsSection = bi.Childs.FirstOrDefault(c =>
                        c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(c.Id));
                    if (itemsSection == null)
                        continue;
                    var items = itemsSection.Properties.Where(prp =>
                    {
                        return (prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) &&
                                prp.SubLines.Count > 0);
                    });
                    if (items.Count() == 0) continue;
                    var selectedBatches = new List<SimpleBusinessItem>();
                    var batchesToRemove = new List<SimpleBusinessItem>();
                    foreach (var item in items)
                    {
                        // Sub-lines from other warehouses are not counted as selected.
                        if (item.Properties["WhsCode"] != whsCode) continue;
                        foreach (SubBusinessItemContainer subLine in item.SubLines)
                        {
                            var selectedBatch = new SimpleBusinessItem();
                            selectedBatch.Header["DistNumber"] = subLine["DistNumber"];
                            selectedBatch.Header["Quantity"] = subLine["Quantity"];
                            selectedBatches.Add(selectedBatch);

                        }

                    }

                    foreach (var selectedBatch in selectedBatches)
                    {
                        // Matching is on the exact DistNumber text, and only the first matching
                        // row is adjusted.
                        var listedBatch = listOfLines.FirstOrDefault(sbi =>
                            sbi.Header.GetValue<string>("DistNumber").Equals(selectedBatch.Header.GetValue<string>("DistNumber")));
                        if (listedBatch != null)
                        {
                            var addQty = selectedBatch.Header.GetValue<double>("Quantity");
                            double onHandQty = listedBatch.Header["OnHandQty"];
                            // For example, OnHandQty 5 with 2 selected leaves 3 and the row stays;
                            // with 5 selected it reaches 0 and the row is queued for removal. A
                            // negative result stays listed.
                            var onHandRest = onHandQty - addQty;
                            listedBatch.Header["OnHandQty"] = onHandRest;
                            if (onHandRest == 0) batchesToRemove.Add(listedBatch);
                        }
                    }

                    // Removal runs after the lookups so the list is not changed while being
                    // searched, and totalRecords drops by one per removed row so the pagination
                    // header matches.
                    batchesToRemove.ForEach(sbi =>{
                        listOfLines.Remove(sbi);
                        totalRecords--;
                    });

                }

            // The route name lets the header build page links back to this action.
            response.Headers.Add("X-Pagination",
                ResponseTools.GetPaginationHeaderString(Request, "ReturnPOSerialListForWhsAndItem", page, pageSize,
                    executionTime,
                    totalRecords));
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), listOfLines.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
