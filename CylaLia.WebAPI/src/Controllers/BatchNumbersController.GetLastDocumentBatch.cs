/*
 * Two batch-number endpoints. GetLastDocumentBatch takes a header and a line item, copies the
 * header's last created batch onto the line, fills the line's custom fields from the last sub-line
 * of the matching header row using a reader chosen by workflow, and returns the line as JSON.
 * GetBatchListForWhsAndItem returns one page of batch items and adds an X-Pagination header built
 * from the helper's totals.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Connection;

using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Tools.Documents;

namespace CylaLia.WebAPI.Controllers
{
    public partial class BatchNumbersController : BaseController
    {
        /// <summary>
        /// Returns last created batches for recept screen.
        /// </summary>
        [HttpPut]
        [Route("api/BatchNumbers/document/getLastBatch")]
        public HttpResponseMessage GetLastDocumentBatch([FromBody]BusinessItemPlaceholder items)
        {
            // The body must hold at least two business items, with the header at index 0 and the
            // line at index 1.
            var header = items.BusinessItems[0];
            var line = items.BusinessItems[1];

            WMSConnection connection = Request.GetWMSConnection(true);

            // A missing value reads as an empty string, so it returns the error below before the
            // line is changed.
            string docBatch = header.GetValue("DocumentLastBatch", string.Empty);

            if (String.IsNullOrEmpty(docBatch))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("No batch was yet created."));
            }

            // BatchNumber and DistNumber always receive the same batch value.
            line["BatchNumber"] = line["DistNumber"] = docBatch;

            // GoodsReceiptPO is the fallback for any unmatched workflow ID. WorkflowID must not be
            // null, because Equals is called on it.
            var reader = new CustomFieldWorkflowReader(connection, CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO);
            if (header.WorkflowID.Equals("GoodsReceipt", StringComparison.InvariantCultureIgnoreCase)) reader = new CustomFieldWorkflowReader(connection, CylaLia.Tools.Documents.TransactionWMS.GoodsReceipt);
            else if (header.WorkflowID.Equals("GoodsReceiptPO", StringComparison.InvariantCultureIgnoreCase)) reader = new CustomFieldWorkflowReader(connection, CylaLia.Tools.Documents.TransactionWMS.GoodsReceiptPO);
            else if (header.WorkflowID.Equals("SAPProductionReceipt", StringComparison.InvariantCultureIgnoreCase)) reader = new CustomFieldWorkflowReader(connection, CylaLia.Tools.Documents.TransactionWMS.SAPProductionReceipt);

            // Matches by WMSLineNum against the rows of the header's first child. If no row
            // matches, null reaches LoadSubLine. A matched row with no sub-lines makes Last()
            // throw.
            var selectedLine = header.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == line["WMSLineNum"]);
            reader.LoadSubLine(selectedLine?.SubLines.Last(),line);
                       
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent(typeof(BusinessItem), line, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Reachable by GET or PUT. Paging defaults to page 0 with 100 records per page.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/BatchNumbers/GetBatchListForWhsAndItem", Name = "GetBatchListForWhsAndItem")]
        public HttpResponseMessage GetBatchListForWhsAndItem(BusinessItemPlaceholder objects, int page = 0, int pageSize = 100)
        {

            int totalRecords, totalPages;
            List<SimpleBusinessItem> businessItemList = new List<SimpleBusinessItem>();
            // The parameterless constructor leaves the status at 200 OK.
            HttpResponseMessage response = new HttpResponseMessage();
            var recordsPage = GetBatchListForWhsAndItemForPage(objects, page, pageSize, out totalRecords, out totalPages);
            businessItemList.AddRange(recordsPage);
            // Passes this action's route name, which matches the Name in its Route attribute,
            // together with the counts returned by the helper.
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "GetBatchListForWhsAndItem", page, pageSize, totalRecords, totalPages));

            // An empty page serializes as an empty JSON array.
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), businessItemList.ToArray(), new JsonMediaTypeFormatter());
            return response;
        }
    }
}
