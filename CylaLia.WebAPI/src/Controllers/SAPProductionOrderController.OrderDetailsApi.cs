/*
 * Serves the production-order endpoints: order details and lists, existence checks, bin allocation
 * and dismantling, issue and confirm requests, quantity pings and status changes. Most actions
 * hand `this.connSettings` and the request data to the `WmsExecutor` singleton and turn its
 * numeric result code straight into the HTTP status. The order list can be answered from the
 * static `savedOrders` dictionary, which is reloaded from `*.data` JSON files at most once every
 * five seconds and is also read by `GetDetails` and `AddProductionOrderLine`; otherwise the list
 * is queried live and its lines are enriched by `Highlight`. Confirmation first deletes earlier
 * transaction rows through `DeleteTransactionsForData` and answers 500 if that fails.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Constraint;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Debug;
using CylaLia.Base.Tools.Query;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.BusinessItem.Factory;
using CylaLia.WebAPI.Model.ServiceItem;
using CylaLia.WebAPI.Model.ServiceItem.PropertyBuilder;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
  [TimeActionFilter]
  public partial class SAPProductionOrderController : BaseController
  {
    /// <summary>
    /// Returns one order as a `BusinessItem`. An order already held in the shared `savedOrders`
    /// dictionary is returned exactly as stored, with no first-location step; otherwise it is
    /// fetched and enriched. A non-numeric id makes `Convert.ToInt32` throw before either branch
    /// runs.
    /// </summary>
    [Route("api/productionorders/{productionOrderID}", Name = "SAPProductionOrder, GetDetails")]
    [HttpOptions]
    [HttpGet]
    public HttpResponseMessage GetDetails(string productionOrderID)
    {
      string details = "";
      // Only the IPREF detail field is requested, unlike the list calls, which also ask for GSTRT,
      // GLTRP, STATUS and PSTER.
      details = "IPREF";

      BusinessItem item;
      if (savedOrders.ContainsKey(Convert.ToInt32(productionOrderID)))
      {
        item = savedOrders[Convert.ToInt32(productionOrderID)];
      }
      else
      {
        // The fetched item must have a parent header with "Warehouse" and at least one line,
        // because both are read just below.
        item = WmsExecutor.GetInstance().GetSAPProductionOrderDetails(this.connSettings, productionOrderID, true, details);
        // add first location to item
        var grpos = string.IsNullOrEmpty(whsCode)? binEnabledCached.BinEnabled(Connection, item.Parent.Header.GetValue<string>("Warehouse")) : binEnabledCached.BinEnabled(Connection, whsCode);
        // The first location is resolved for the item code of the first line only. When bins are
        // off, an empty warehouse is passed instead of the order warehouse.
        Base.Tools.BusinessItemTools.AddFirstLocationProperty(Tools.Documents.TransactionWMS.ProductionIssue, item,
            Connection, (string)item.Lines[0].Header["ItemCode"], grpos ? item.Parent.Header.GetValue<string>("Warehouse") : "");
      }

      return Request.CreateResponse(HttpStatusCode.OK, item);
    }

    [Route(Name = "SAPProductionOrder,Nothing")]
    public HttpResponseMessage GetDetails(FilteringCriteria filteringCriteria = null, SortCriterias sortCriterias = null)
    {
      HttpResponseMessage returnMessage;
      // A missing filter is refused with 400 rather than listing every order.
      if (filteringCriteria == null)
      {
        returnMessage = Request.CreateResponse(HttpStatusCode.BadRequest);
        return returnMessage;
      }

      BusinessItems businessItems;
      // The WHERE text comes first and the sort text is appended directly. A null `sortCriterias`
      // adds an empty string through the null-conditional.
      string filteringSorting = string.Format("{0}{1}", filteringCriteria.ToWhereString(), sortCriterias?.ToString());

      businessItems = WmsExecutor.GetInstance().GetSAPProductionOrderList(this.connSettings, filteringSorting, "IPREF,GSTRT,GLTRP,STATUS,PSTER");

      returnMessage = Request.CreateResponse(HttpStatusCode.OK, businessItems);
      return returnMessage;
    }

    [Route("api/productionorders/verify", Name = "SAPProductionOrder, VerifyOrderExists")]
    [HttpGet]
    [HttpOptions]
    public HttpResponseMessage PostOrderExist(string orderId)
    {
      // Accepts a comma-separated list, e.g. "10,11". A repeated id writes the same dictionary key
      // twice, so it appears once in the reply with the last result.
      List<string> IDs = orderId.Split(',').ToList();
      Dictionary<string, int> results = new Dictionary<string, int>();
      IDs.ForEach(id => results[id] = SAPProductionOrderValidator.GetInstance().VerifyOrderExists(this.connSettings.LicenseUserName, this.connSettings.LicensePassword, id));
      // Any id whose check returns zero or less turns the whole reply into 500. For example,
      // {10:1, 11:0} gives 500, but the full per-id map is still sent so the caller can see which
      // id failed.
      bool Result = !results.Any(id => id.Value <= 0);
      return Request.CreateResponse((Result) ? HttpStatusCode.OK : HttpStatusCode.InternalServerError, results);
    }

    [Route("api/productionorders/verify-open", Name = "SAPProductionOrder, VerifyOrderExistsAndOpened")]
    [HttpOptions]
    [HttpGet]
    public HttpResponseMessage PostOrderExistAndOpened(string orderId)
    {
      // Same split and aggregation as `PostOrderExist`, but each order must also be open to return
      // a positive value.
      string[] orderNumbers = orderId.Split(',');
      Dictionary<string, int> results = new Dictionary<string, int>();
      foreach (var orderNumber in orderNumbers)
      {
        results[orderNumber] = SAPProductionOrderValidator.GetInstance().VerifyOrderExistsAndOpened(this.connSettings.LicenseUserName, this.connSettings.LicensePassword, orderNumber);
      }

      bool Result = !results.Any(id => id.Value <= 0);

      return Request.CreateResponse((Result) ? HttpStatusCode.OK : HttpStatusCode.InternalServerError, results);
    }

        /// <summary>
        /// Removes the bin allocations of one order line for every pick list given in
        /// `PickListIds`. Pick lists are handled in the order listed, and the first removal error
        /// returns 500 at once. Removals already made for earlier ids or pick lists stay done.
        /// </summary>
        [Route("api/productionorders/{orderId}/bin-allocations", Name = "SAPProductionOrder, DeletePickListBinAllocations")]
        [HttpDelete]
        public HttpResponseMessage DeleteLineBinAllocations(string OrderId, DeleteBinAllocationsActions deleteBinAllocationsActions, int lineNumber)
        {
            var pickLists = deleteBinAllocationsActions.PickListIds.Split(',');
            // The `using` block disposes the production-order data object on every exit path,
            // including the early error return inside the loops.
            using (var p = CylaLia.ProcessForce.API.Factory.DI.GetSAPProductionOrderData(deleteBinAllocationsActions.ConnectionString))
            {
                var settings = new CylaLia.Core.Threading.TransactionParameters(15, 15, 10, 150);
                foreach (var pickListId in pickLists)
                {
                    // `ToList` captures the matching allocation ids before `ClearMetaData` runs,
                    // so the list survives the clear. A non-numeric `OrderId` or pick-list id
                    // throws from `Convert.ToInt32` inside the filter.
                    var idBinAllocations = p.MetaData.Where(m => m.DocumentLineNumber == lineNumber && m.DocumentNumber == Convert.ToInt32(OrderId) && m.PickListLine.DocumentNumber == Convert.ToInt32(pickListId)).Select(m => m.Id).ToList();
                    p.ClearMetaData();
                    foreach (var binAllocationID in idBinAllocations)
                    {
                        // Each record is loaded again by id after the clear, and the loaded record
                        // is what gets passed to the removal.
                        var metaData = p.GetMetaData(binAllocationID);
                        bool result;
                        // Only the returned error object decides the response. The `result` out
                        // value is not checked.
                        var error = p.RemoveByMetaData(metaData, settings, out result);
                        if (error != null) return Request.CreateResponse(HttpStatusCode.InternalServerError, error);
                    }
                }
            }
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        [Route("api/productionorders/{orderId}", Name = "SAPProductionOrder,PingForGoodIssuePost")]
    [HttpGet]
    [HttpOptions]
    public HttpResponseMessage PingForGoodIssuePost(string orderId)
    {
      // Runs the quantity updates for the numeric order id and replies "pinged" whenever no
      // exception escapes.
      Connection.ProcessForceConnection.ExecuteTransactionQuantityUpdates(Convert.ToInt32(orderId));

      return Request.CreateResponse(HttpStatusCode.OK, "pinged");
    }

    [Route("api/productionorders/{orderId}", Name = "SAPProductionOrder,ClearGoodReceiptPosQty")]
    [HttpDelete]
    [HttpOptions]
    public HttpResponseMessage ClearPickReceiptGoodQty(string orderId)
    {
      // Clears the quantities on all transaction lines of the order and replies "cleared".
      Connection.ProcessForceConnection.ClearAllTransactionLinesQty(Convert.ToInt32(orderId));

      return Request.CreateResponse(HttpStatusCode.OK, "cleared");
    }

    [Route("api/productionorders/{orderId}", Name = "SAPProductionOrder, AllocateBin")]
    [HttpPost]
    [HttpOptions]
    [HttpPut]
    public HttpResponseMessage AllocateBin(string orderId, AllocateBinActions allocateBinActions)
    {
      AllocationResult result;

      // The executor's `Code` becomes the HTTP status and `ResultString` the body, whether the
      // call succeeded or not.
      result = WmsExecutor.GetInstance().AllocateBinSAPProductionOrder(this.connSettings, allocateBinActions.ConnectionString, allocateBinActions.BinCode, allocateBinActions.ItemBarcode, allocateBinActions.Quantity, true, allocateBinActions.PickListId);

      return Request.CreateResponse(result.Code, result.ResultString);
    }

    [Route("api/productionorders/{productionOrderID}/issue", Name = "SAPProductionOrder, IssueToProduction")]
    [HttpOptions]
    [HttpPut]
    [HttpPost]
    public HttpResponseMessage IssueToProduction(string productionOrderID, [FromBody] TMIssue data)
    {
      // A body that is missing or cannot be bound arrives as null and gets 400.
      if (data == null)
      {
        return Request.CreateResponse(HttpStatusCode.BadRequest, "Error");
      }

      Dictionary<string, dynamic> result = new Dictionary<string, dynamic>();
      List<string> errors = new List<string>();
      var resInLines = new List<Dictionary<string, string>>();
      if (data.Lines != null)
      {
        resInLines = data.Lines.Select(line => new Dictionary<string, string>() { { "LineNumItemCode", String.Join("_", line.LineNumber, line.ItemCode) }, { "ItemCode", line.ItemCode }, { "PackSerialNumber", line.PackSerialNumber } }).ToList();
      }
      List<dynamic> lines = new List<dynamic>();
      // The reply echoes the input under "In", the per-line summaries under "Out", the numeric
      // order number and an empty "Lines" list. A non-numeric id throws from `Convert.ToInt32`
      // here.
      result.Add("In", data);
      result.Add("Out", resInLines);
      result.Add("ProdOrderNo", Convert.ToInt32(productionOrderID));
      result.Add("Lines", lines);
      // Status is 500 only if `errors` holds entries. Nothing in this method adds to it.
      return Request.CreateResponse((errors.Any()) ? HttpStatusCode.InternalServerError : HttpStatusCode.OK, result);
    }

    #region confirm, issue unconfirmed and scrape

    [Route("api/productionorders/{productionOrderID}", Name = "SAPProductionOrder, ProductionConfirm")]
    [HttpPut]
    [HttpOptions]
    public HttpResponseMessage Put(string productionOrderID, [FromBody] ProductionConfirm data)
    {
      // Confirms production by first removing earlier transaction rows recorded for the submitted
      // receipt and issue items.
      if (data == null)
      {
        return this.Request.CreateResponse(HttpStatusCode.BadRequest, "Error");
      }

      List<BusinessItem> items = new List<BusinessItem>();

      // Goods-receipt items go in first and goods-issue items after them. The first item's header
      // later supplies the line lists used for deletion.
      if (data.GoodReceipt != null)
      {
        items.AddRange(data.GoodReceipt);
      }

      if (data.GoodsIssue != null && data.GoodsIssue.Count > 0)
      {
        items.AddRange(data.GoodsIssue);
      }

      // A non-empty message means one of the delete statements failed. Its text, including the
      // failing statement, becomes the 500 body.
      string deleteError = this.DeleteTransactionsForData(items);
      if (!string.IsNullOrEmpty(deleteError))
      {
        return this.Request.CreateResponse(HttpStatusCode.InternalServerError, deleteError);
      }
      Dictionary<string, dynamic> result = new Dictionary<string, dynamic>();
      HttpStatusCode statusCode = HttpStatusCode.OK;

      List<string> errors = new List<string>();

      // The "Errors" entry is added even when empty, so callers can read a stable reply shape.
      result.Add("Errors", errors);

      if (errors.Count > 0)
      {
        statusCode = HttpStatusCode.InternalServerError;
      }

      return this.Request.CreateResponse(statusCode, result);
    }

    #endregion confirm, issue unconfirmed and scrape

    [Route("api/productionorders/{productionorderid}/items/allocation", Name = "SAPProductionOrder, PostPayload")]
    [HttpOptions]
    [HttpPost]
    public HttpResponseMessage PostPayload(string productionorderid, ItemAllocation itemAllocation)
    {
      ProductionOrder.ItemAllocationResult result;
      result = WmsExecutor.GetInstance().SapProductionOrderBinAllocation(this.connSettings, itemAllocation);
      // The executor's result code is treated as an HTTP status number. Only 200 returns
      // `ResultString`; every other code returns `ResultMessage`.
      int httpStatusCode = Convert.ToInt32(result.ResultCode);

      return Request.CreateResponse((HttpStatusCode)httpStatusCode, (httpStatusCode == 200) ? result.ResultString : result.ResultMessage);
    }

    [Route("api/productionorders/{productionOrderId}/lines/{lineNum}/batch", Name = "SAPProductionOrder, PostSetBatch")]
    [HttpOptions]
    [HttpPost]
    public HttpResponseMessage PostSetBatch(string productionOrderId, string lineNum, BatchItem batchItem)
    {
      ProductionOrder.ItemAllocationResult result;
      // Route values and batch fields are passed as separate arguments to the overload that books
      // a batch against one order line.
      result = WmsExecutor.GetInstance().SapProductionOrderBinAllocation(this.connSettings, productionOrderId, lineNum, batchItem.BatchNumber, batchItem.TransactionQty, batchItem.Location, batchItem.PickListLineNum, batchItem.PickListEntry);
      int httpStatusCode = Convert.ToInt32(result.ResultCode);

      return Request.CreateResponse((HttpStatusCode)httpStatusCode, (httpStatusCode == 200) ? result.ResultString : result.ResultMessage);
    }

    [Route("api/productionorders/{pickListEntry}", Name = "SAPProductionOrder, updatePlannedQty")]
    [HttpOptions]
    [HttpPut]
    public HttpResponseMessage UpdatePlannedQty(int pickListEntry)
    {
      ProductionOrder.ItemAllocationResult result;
      // Recomputes the planned quantity of the pick list given by `pickListEntry` and maps the
      // result code to HTTP like the other allocation calls.
      result = WmsExecutor.GetInstance().updatePickListPlannedQty(this.connSettings, pickListEntry);
      int httpStatusCode = Convert.ToInt32(result.ResultCode);

      return Request.CreateResponse((HttpStatusCode)httpStatusCode, (httpStatusCode == 200) ? result.ResultString : result.ResultMessage);
    }

    [Route("api/productionorders/{productionOrderID}/pickListLines/dismantling", Name = "SAPProductionOrder, dismantleLine")]
    [HttpOptions]
    [HttpPost]
    public HttpResponseMessage DismantleLine(string productionOrderID, ProductionOrderRequests.PickListDismantling details)
    {
      // `productionOrderID` from the route is not passed on. The dismantle request object alone
      // identifies the line.
      var result = WmsExecutor.GetInstance().DismantleAllocatedLine(this.connSettings, details);
      int httpStatusCode = Convert.ToInt32(result.ResultCode);

      return Request.CreateResponse((HttpStatusCode)httpStatusCode, (httpStatusCode == 200)? result.ResultString : result.ResultMessage);
    }  

    /// <summary>
    /// Changes an order's status and replies with the `docEntry` and `status` it was given, adding
    /// "Error" and "ErrorQuery" entries on failure.
    /// </summary>
    [Route("api/productionorders/status/{productionOrderID}/{statusCode}", Name = "SAPProductionOrder, SetStatus")]
    [HttpPut]
    [HttpOptions]
    public HttpResponseMessage SetStatus(string productionOrderID, string statusCode)
    {
      Dictionary<string, dynamic> result = new Dictionary<string, dynamic>();
      result.Add("docEntry", productionOrderID);
      result.Add("status", statusCode);

      string tableName = "OWOR";

      // The SQL comes from `SAPProductionOrderQueries.SetStatus` built from the raw route strings.
      string query = SAPProductionOrderQueries.SetStatus(productionOrderID, statusCode);

      WMSConnection connection = this.Connection;

      try
      {
        connection.ExecuteNonquery(query);
      }
      catch (Exception ex)
      {
        string message = ex.Message;
        // SQL Server error number 2627 is a unique-key violation; for it the message is replaced
        // by a fixed hint naming the table.
        if (ex is SqlException)
        {
          message += ", Error number (" + ((SqlException)ex).Number + ")";
          if (((SqlException)ex).Number == 2627)
          {
            message = String.Format("Unique index violation for table {0}  - Please check your query for not needed join condition", tableName);
          }
        }

        result.Add("Error", message);
        result.Add("ErrorQuery", query);
        // On failure the reply carries the message and the failing query, and the second update is
        // never attempted.
        return Request.CreateResponse(HttpStatusCode.InternalServerError, result);
      }

      // Rewriting `LogInst` on the same row is a separate statement run after the status update
      // succeeds. Any exception here, including a non-numeric id in `Convert.ToInt32`, is
      // swallowed, so the reply stays 200.
      try
      {
        // Enable status trigger "OnUpdate"
        int docEntry = Convert.ToInt32(productionOrderID);
        connection.ServiceConnection.ExecuteStatelessNonqueryOnServer($"update {tableName} set {tableName}.\"LogInst\" = {docEntry} where {tableName}.\"DocEntry\" = {docEntry}");
      }
      catch (Exception)
      {
        // ignore the exception
      }

      return Request.CreateResponse(HttpStatusCode.OK, result);
    }

    #region Inner functions

    /// <summary>
    /// Fetches the order through the executor and maps the outcome: an exception gives 500 with its
    /// message, an empty list gives 404 with an empty body, otherwise the first item gives 200.
    /// </summary>
    private HttpResponseMessage GetProductionOrderDetails(string productionOrderID, string screenId = "")
    {
      HttpResponseMessage responseMessage;
      List<BusinessItem> businessItems;
      try
      {
        businessItems = WmsExecutor.GetInstance().GetSAPProductionOrderDetails(this.connSettings, productionOrderID, true);
      }
      catch (Exception e)
      {
        responseMessage = Request.CreateResponse(HttpStatusCode.InternalServerError, e.Message);
        return responseMessage;
      }

      if (businessItems.Count > 0)
      {
        responseMessage = Request.CreateResponse(HttpStatusCode.OK, businessItems[0]);
      }
      else
      {
        responseMessage = Request.CreateResponse(HttpStatusCode.NotFound, "");
      }

      return responseMessage;
    }

    /// <summary>
    /// Deletes earlier transaction rows for one production order and returns null on success or a
    /// message naming the failing statement. Picked lines, goods-receipt lines and goods-issue
    /// lines are each deleted by their own statement, built from a shared query template.
    /// </summary>
    private string DeleteTransactionsForData(List<BusinessItem> businessItems)
    {
      Dictionary<string, dynamic> response = new Dictionary<string, dynamic>();
      string productionOrderID;
      string docEntry;
      List<string> docEntries;

      string errorMessage = null;

      // Distinct `DocumentEntry` values of the items, ordered by their parent's `DocumentEntry`.
      // They pair with picked lines below.
      docEntries = (from businessItem in businessItems orderby businessItem.Parent.Header["DocumentEntry"] select (string)businessItem.Header["DocumentEntry"]).Distinct().ToList();
      // The order id is the first distinct `OrderEntry` of the items.
      productionOrderID = (from businessItem in businessItems orderby businessItem.Parent.Header["DocumentEntry"] select businessItem.Header["OrderEntry"]).Distinct().FirstOrDefault();

      // With no document entries there is nothing to delete, and null is returned as success. This
      // includes an empty item list.
      if (docEntries.Count == 0)
      {
        return errorMessage;
      }

      // Normalises the id through an integer, e.g. "0042" becomes "42". A null id becomes "0"
      // because `Convert.ToInt32(null)` returns zero.
      productionOrderID = Convert.ToInt32(productionOrderID).ToString();

      var pickedLines = new List<int>();
      var goodsReceiptLines = new List<int>();
      var goodsIssueLines = new List<int>();

      // All three line lists come from the first item's header only. A missing key leaves that
      // list empty, and its statement is skipped.
      if (businessItems[0].Header.ContainsKey("PickedLines"))
      {
        pickedLines = businessItems[0].Header.GetValue<List<int>>("PickedLines");
      }

      if (businessItems[0].Header.ContainsKey("GoodsReceiptLines"))
      {
        goodsReceiptLines = businessItems[0].Header.GetValue<List<int>>("GoodsReceiptLines");
      }

      if (businessItems[0].Header.ContainsKey("GoodsIssueLines"))
      {
        goodsIssueLines = businessItems[0].Header.GetValue<List<int>>("GoodsIssueLines");
      }

      // Joining on the constant 1 pairs every document entry with every picked line, a cross
      // product. Entries ["5","7"] with lines [1,2] give four pairs.
      var partedIDs = docEntries.Join(pickedLines, id => 1 /* a constant value on both sides*/,
     c => 1 /* a constant value on both sides*/, (outerKey, innerKey) => new
     {
       outerKey,
       innerKey
     }).ToList();

      // The pairs become "entry_line" tokens, e.g. "5_1,5_2,7_1,7_2", substituted into
      // `#docEntry#` for the picked-lines statement.
      docEntry = string.Join(",", (from part in partedIDs select part.outerKey + "_" + part.innerKey).ToList());
      string tableName = "sapbdocpickpost";
      //a general query will be by document and line number, posid is not needed
      var query = CylaLia.Base.QueryManager.GetQuery("Documents.Delete", tableName + ".Multiple.ByLine");
      var conditions = new List<string>();

      if (partedIDs.Count > 0)
      {
        // Transaction type "9" is used for picked lines, "23" below for goods-receipt lines and
        // "20" for goods-issue lines.
        string deletePickedLines = query.Replace("#OrderId#", productionOrderID).Replace("#transactionType#", "9").Replace("#docEntry#", docEntry);
        conditions.Add(deletePickedLines);
      }

      if (goodsReceiptLines.Count > 0)
      {
        // Goods-receipt and goods-issue statements take plain line numbers, e.g. "4,6", not the
        // "entry_line" pairs.
        docEntry = string.Join(",", (from no in goodsReceiptLines select no).ToList());
        string deleteGREDocuments =
          query.Replace("#OrderId#", productionOrderID)
            .Replace("#transactionType#", "23")
            .Replace("#docEntry#", docEntry);
        conditions.Add(deleteGREDocuments);
      }

      if (goodsIssueLines.Count > 0)
      {
        docEntry = string.Join(",", (from no in goodsIssueLines select no).ToList());
        string deleteGIDocuments =
          query.Replace("#OrderId#", productionOrderID)
            .Replace("#transactionType#", "20")
            .Replace("#docEntry#", docEntry);
        conditions.Add(deleteGIDocuments);
      }

      var fullQuery = string.Join(" OR ", conditions);

      if (conditions.Count > 0)
      {
        string queryValue = fullQuery;

        try
        {
          // Statements run one by one in the order picked, receipt, issue. The first failure stops
          // the rest, while statements already executed stay applied.
          foreach (var condition in conditions)
          {
            // `queryValue` tracks the statement being run so the error message names the one that
            // failed.
            queryValue = condition;
            this.Connection.ExecuteNonquery(queryValue);
          }
          // Do not trigger OnInsert as business log is going to be invalid
        }
        catch (Exception ex)
        {
          string message = ex.Message;
          if (ex is SqlException)
          {
            message += ", Error number (" + ((SqlException)ex).Number + ")";
            if (((SqlException)ex).Number == 2627)
            {
              message = String.Format("Unique index violation for table {0}  - Please check your query for not needed join condition", tableName);
            }
          }

          // The returned message joins the error text and the failing statement. This string is
          // the method's only output to its caller.
          errorMessage = (message + " - error message :  " + queryValue);

          response.Add("Error", message);
          response.Add("ErrorQuery", queryValue);
        }
      }

      return errorMessage;
    }

    #endregion Inner functions
    /// <summary>
    /// Static, so one dictionary keyed by integer `DocEntry` is shared by every request and
    /// controller instance. The list reload replaces it wholesale, while `AddProductionOrderLine`
    /// adds single orders to it.
    /// </summary>
    static Dictionary<int, BusinessItem> savedOrders = new Dictionary<int, BusinessItem>();
    /// <summary>
    /// Read per controller instance from app settings, defaulting to false. When false, the
    /// file-backed order store is not used at all.
    /// </summary>
    bool enableTmpProductionStore = Configuration.Instance.GetAppSettingsBoolOrDefault("EnableTmpProductionStore", false);

    /// <summary>
    /// Keeps a per-order snapshot in `cache`, keyed by `DisplayID`, mapping "DocEntry|LineNum"
    /// (e.g. "12|3") to the line's Status. Lines remembered there but missing from the current
    /// children are added back as placeholders carrying only `DocEntry` and `LineNum`.
    /// </summary>
    void ReadFromCache(BusinessItem c, string productionOrderID, bool byOrder)
    {
      string key = c.Header["DisplayID"];
      Dictionary<string, string> dic;

      if (cache.ContainsKey(key))
      {
        dic = cache[key];
      }
      else
      {
        dic = new Dictionary<string, string>();
        // On a first visit without a specific order, or with `byOrder` false, the first child is
        // removed and nothing is cached.
        if (IsNotOrderSpecific(productionOrderID, byOrder))
        {
          c.RemoveChild(c.Childs[0]);
          return;
        }

        foreach (var sub in c.Childs)
        {
          // Builds the snapshot from the current children the first time this order key is seen.
          string subkey = string.Format("{0}|{1}", sub.Header["DocEntry"], sub.Header["LineNum"]);
          dic[subkey] = sub.Header["Status"];
        }
        cache[key] = dic;
      }

      foreach (var el in dic)
      {
        var vals = el.Key.Split('|');
        int docEntry = Convert.ToInt32(vals[0]);
        int lineNum = Convert.ToInt32(vals[1]);

        // A remembered line counts as present when a child has the same `DocEntry` and `LineNum`;
        // only absent ones get a placeholder.
        var rec = c.Childs.FirstOrDefault(ch => ch.Header.GetValue<int>("DocEntry") == docEntry && ch.Header.GetValue<int>("LineNum") == lineNum);

        if (rec != null) continue;

        var newRec = new SubBusinessItem();
        // Placeholder values are stored as double, so later readers must convert before comparing
        // them as integers.
        newRec.AddHeader("DocEntry", (double)docEntry);
        newRec.AddHeader("LineNum", (double)lineNum);
        c.Childs.Add(newRec);
      }
      cache[key] = dic;
    }
    /// <summary>
    /// Returns the order list, either from the file-backed `savedOrders` store or from a live query
    /// enriched per line.
    /// </summary>
    public HttpResponseMessage GetSAPProductionOrderList(string connSettings, PickListFilterCriteria filteringCriteria = null, SortCriterias sortCriterias = null, bool byOrder = true)
    {
      const string serviceFuncName = "GetOrdersaa";

      string logInst = string.Format("{0}_{1}_{2}", serviceFuncName, filteringCriteria, sortCriterias);

      FilterDetails filterDetails = filteringCriteria.FilterDetails;
      // The order number filter (IPREF) is taken out, and `FilterDetails` is then nulled so the
      // SQL converter does not turn it into a WHERE term.
      string productionOrderID = filterDetails != null ? filteringCriteria.FilterDetails.IPREF : null;
      filteringCriteria.FilterDetails = null;

      // The document warehouse value is reused as the transaction mode passed to `Highlight`.
      string transactionMode = filteringCriteria.DocumentWarehouse;

      var converter = new CriteriaToRawSql2();
      var whereStr = converter.ToWhereString(filteringCriteria);
      // Each `ReplaceFunc` call rewrites one filter function in the WHERE text into a column
      // expression: EndDate on `T1."DueDate"`, StartDate on `T1."StartDate"` and BarCode on
      // `T2."BarCode"`.
      whereStr = ConverterHelpers.ReplaceFunc("EndDate", whereStr, (o, ind) => ByCapture(o, "T1.\"DueDate\" "));
      whereStr = ConverterHelpers.ReplaceFunc("StartDate", whereStr, (o, ind) => ByCapture(o, "T1.\"StartDate\""));
      whereStr = ConverterHelpers.ReplaceFunc("BarCode", whereStr, (o, ind) => BarcodeFilter(o, "T2.\"BarCode\"", ByCapture(o, "T2.\"BarCode\"")));
      var filteringSorting = string.Format("{0}{1}", whereStr, sortCriterias?.ToString());

      //try to read from cache ..
      bool readFromCache = enableTmpProductionStore && string.IsNullOrEmpty(productionOrderID);
      // The file store is consulted only when it is enabled and no specific order number was asked
      // for.
      if (readFromCache)
      {
        // Reloading is limited to once every five seconds via `lastLoadTm`; calls in between reuse
        // the current dictionary.
        if ((DateTime.Now - lastLoadTm).TotalSeconds > 5)
        {
          lastLoadTm = DateTime.Now;
          string activePath = CylaLia.Tools.FileTools.DataFolder;
          string toapath = System.IO.Path.Combine(activePath, "SAPProductionOrder/Active");

          //read active orders from json files ; latest modified - maxlenght 5 items;
          var files = System.IO.Directory.EnumerateFiles(toapath, "*.data", System.IO.SearchOption.TopDirectoryOnly)
            .Select(s => new System.IO.FileInfo(s)).OrderByDescending(s => s.LastWriteTime).Take(5).ToList();

          if (files.Count > 0)
          {
            var loadedOrders = new Dictionary<int, BusinessItem>();
            foreach (var fineInfo in files)
            {
              // Each file holds an array of orders. A `DocEntry` repeated across the loaded files
              // makes `Dictionary.Add` throw.
              var orders = JsonConvert.DeserializeObject<BusinessItem[]>(System.IO.File.ReadAllText(fineInfo.FullName));
              foreach (var order in orders)
                loadedOrders.Add(Convert.ToInt32(order.Header["DocEntry"]), order);
            }
            // The shared dictionary is replaced only when files were found; otherwise the previous
            // contents stay.
            savedOrders = loadedOrders;
          }
        }
        if (savedOrders.Count > 0)
        {
          readFromCache = true;

          BusinessItems itemsToReturn = new BusinessItems();
          // The first element is a header-only item with `TableName`, followed by the orders
          // themselves.
          itemsToReturn.Add(new BusinessItem());
          itemsToReturn[0].AddHeader("TableName", "SAPProductionOrder");

          var fromLocalCache = savedOrders.Values.ToList().Where(o =>
          {
            var val = Convert.ToInt32(o.Header["DisplayID"]);
            // Matching is a substring test on `DisplayID`. Since `productionOrderID` is empty on
            // this path, `IndexOf("")` is 0 and every saved order is returned.
            return val.ToString().IndexOf(productionOrderID ?? string.Empty) >= 0;
          });

          itemsToReturn.AddRange(fromLocalCache);
          return Request.CreateResponse(HttpStatusCode.OK, itemsToReturn);
        }
      }
      if(readFromCache)
      { //means that Local Cache was not populated, and we need to do things differently ..
        readFromCache=false;
      }

      string details = "IPREF,GSTRT,GLTRP,STATUS,PSTER";

      BusinessItems businessItems;
      businessItems = WmsExecutor.GetInstance().GetSAPProductionOrderList(this.connSettings, filteringSorting, details);
      // Empty sub-items are purged before the first item is taken as the order whose children get
      // enriched.
      businessItems.PurgeEmptySubItems(false);
      var c = businessItems[0];

      // Blocks the request thread until the task returned by `Doit` completes.
      this.Doit().Wait();

      if (readFromCache)
      {
        ReadFromCache(c, productionOrderID, byOrder);
      }
      else
      {
        // The warehouse filter comes from the warehouse configuration for the current database.
        // Without one it falls back to "WarehousesSelection" in the data returned by `List`, and
        // otherwise stays null.
        var w = Tools.TouchPoint.WarehouseConfiguration.Manager.GetConfiguration(Connection.ServiceConnection.Connection.DatabaseName);
        string whsFilter = null;

        if (w != null)
          whsFilter = w.WarehousesSelection;
        else
        {
          var js = (Dictionary<string, object>)this.List().Data;
          if (js.ContainsKey("WarehousesSelection"))
            whsFilter = (string)js["WarehousesSelection"];
        }
        Highlight(c, transactionMode, whsFilter);
      }

      return Request.CreateResponse(HttpStatusCode.OK, businessItems);
    }

    private bool IsNotOrderSpecific(string productionOrderID, bool byOrder)
    {
      // True when no order number is given or the `byOrder` flag is off.
      return (string.IsNullOrEmpty(productionOrderID) || !byOrder) ? true : false;
    }

    /// <summary>
    /// Enriches each child line of `c` with pick-list figures from a grouping query plus its own
    /// header values, then sets its highlight colour. `dict` holds two kinds of entries: the query
    /// row under the bare line number, and a "row|N" dictionary built from the child's own header.
    /// </summary>
    void Highlight(BusinessItem c, string transactionMode, string whsFilter)
    {
      // The item codes of all children form the IN list that limits the grouping query.
      var itemCodes = c.Childs.Select(m => m.Header.GetValue<string>("ItemCode")).ToQueryValue<string>();
      int docEntry = c.Header.GetValue<int>("DocEntry");
      // The order is registered with `WipCalculator` before the grouping query runs for the same
      // `DocEntry`.
      Connection.ServiceConnection.ExecuteNonstatefulQueryOnServer("WipCalculator.RegisterWip(" + docEntry + ")");
      var queryBatch = Managers.QueryManager.GetQuery("HighlightOnProductionForecast2", "ProductionOrders.Grouping");
      queryBatch = queryBatch.Replace("#DocEntry#", docEntry.ToString());
      queryBatch = queryBatch.Replace("#Filters#", $"ITEM.\"ItemCode\" in ({itemCodes}) ");
      var dt = (DataTable)Connection.ServiceConnection.ExecuteStatelessQueryOnServer(queryBatch);
      Dictionary<string, dynamic> dict;

      var lines = from al in c.Childs
                  let l = al.Header.GetValue<int>("LineNum")
                  let q = al.Header.GetValue<double>("PlannedQty")
                  let w = al.Header.GetValue<string>("Warehouse")
                  let pq = al.Header.GetValue<double>("PickListQty")
                  let npq = al.Header.GetValue<double>("NotPickedQty")
                  let iss = al.Header.GetValue<double>("IssuedQty")
                  let op = al.Header.GetValue<double>("OpenQty")
                  let back = al.Header.GetValue<string>("BackFlush")
                  let fw = al.Header.GetValue<double>("FinishedQty")
                  let uom = al.Header.GetValue<string>("UoM")
                  select (l, q, w, pq, npq, iss, op, back, fw, uom);
      dict = new Dictionary<string, dynamic>();

      foreach (var rowObj in lines)
      {
        Dictionary<string, dynamic> row = new Dictionary<string, dynamic>();
        foreach (DataRow r in dt.Rows)
        {
          var n = r["LineNum"];
          // `Equals` on the boxed cell compares type as well as value, so a match needs the
          // `LineNum` column to arrive as Int32. Only the first matching row is used.
          if (n.Equals(rowObj.l) == false) continue;
          var lastone = r;
          // Two children with the same `LineNum` make `dict.Add` throw on the second one.
          dict.Add(n.ToString(), lastone);
          row.Add("PickListQty", r["TransactionQty"]);
          row.Add("NotPickedQty", r["NotPickedQty"]);
          row.Add("HasComponents", (r["HasComponents"]));
          break;
        }
        row.Add("Quantity", rowObj.q);
        row.Add("Warehouse", rowObj.w);
        row.Add("GoodIssueQty", rowObj.iss);
        row.Add("BackFlush", rowObj.back);
        row.Add("OpenQty", rowObj.op);
        row.Add("QtyFinished", rowObj.fw);
        row.Add("ProductUoM", rowObj.uom);
        dict.Add("row|" + rowObj.l, row);
      }

      // Second pass: each child's header is overwritten from the stored query row, when one
      // matched, and then from its own "row|N" entry, before `Highlight2` is evaluated.
      foreach (var subRec in c.Childs)
      {
        var k = subRec.Header.GetValue<int>("LineNum");
        if (dict.ContainsKey(k.ToString()))
        {
          var r = dict[k.ToString()];
          subRec.Header.SetValue("PickListQty", r["TransactionQty"]);
          subRec.Header.SetValue("NotPickedQty", r["NotPickedQty"]);
          subRec.Header.SetValue("HasComponents", r["HasComponents"]);
        }
        var row = dict["row|" + k];
        subRec.Header.SetValue("Quantity", row["Quantity"]);
        subRec.Header.SetValue("Warehouse", row["Warehouse"]);
        subRec.Header.SetValue("GoodIssueQty", row["GoodIssueQty"]);
        subRec.Header.SetValue("BackFlush", row["BackFlush"]);
        subRec.Header.SetValue("OpenQty", row["OpenQty"]);
        subRec.Header.SetValue("QtyFinished", row["QtyFinished"]);
        subRec.Header.SetValue("ProductUoM", row["ProductUoM"]);
        var s = Highlight2(subRec.Header.GetValue<string>("ItemCode"),
          Convert.ToDouble(subRec.Header["Quantity"]), Convert.ToDouble(subRec.Header["OpenQty"]),
          subRec.Header.GetValue<double>("PickListQty"),
          subRec.Header.GetValue<string>("Warehouse"),
          (row["BackFlush"] == "Y"),
          subRec.Header.GetValue<string>("UoM"),
          transactionMode,
          whsFilter);

        // `DisplayQty` is written onto the object returned by `Highlight2` as "quantity/open",
        // e.g. "4/10", and only for transaction modes where `ShowQty` returns true.
        if (Base.Tools.BusinessItemTools.ShowQty(transactionMode))
          s.Header["DisplayQty"] = $"{s.Header.GetValue<double>("Quantity")}/{s.Header.GetValue<double>("OpenQty")}";
        // An empty `Highlighted` value falls back to `RED`.
        subRec.HighLight = (s.Header["Highlighted"].ToString() != "")
          ? s.Header["Highlighted"].ToString()
          : GridGroupActions.RED.ToString();
      }
    }

    /// <summary>
    /// Builds the display properties of one order line and adds them to `parentLine`. When the file
    /// store is enabled, values saved for the same `DocEntry` and `LineNum` override the computed
    /// quantity, display text, completion flag and warehouse.
    /// </summary>
    private void AddProductionOrderLine(SubBusinessItem parentLine, SimpleBusinessItem item, WMSConnection conn, TransactionWMS transactionWMS, string whsCode)
    {
      string itemCode = item.Header["ItemCode"];
      // The gap still to issue, e.g. `OpenQty` 10 minus `Quantity` 4 gives 6. Stock below this gap
      // is flagged LowStock.
      var openQtyDifference = item.Header["OpenQty"] - item.Header["Quantity"];

      var properties = new BusinessProperties
      {
        new BusinessProperty { Name = "ItemCode", Value = itemCode },
        new BusinessProperty { Name = "ItemName", Value = item.Header["ItemName"] },
        new BusinessProperty { Name = "Quantity", Value = item.Header["Quantity"] },
        new BusinessProperty { Name = "OpenQuantity", Value = item.Header["OpenQty"] }
      };

      // Completed is "1" once `Quantity` reaches `OpenQuantity`. With 4 of 10 it is "0".
      properties.Add(new BusinessProperty
      {
        Name = "Completed",
        Value = properties["Quantity"] >= properties["OpenQuantity"] ? "1" : "0"
      });
      properties.Add(new BusinessProperty
      {
        Name = "DisplayQty",
        Value = string.Format("{0}/{1}",
          item.Header["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
          properties["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo))
      });
      properties.Add(new BusinessProperty { Name = "WhsCode", Value = whsCode });
      properties.Add(new BusinessProperty { Name = "DocEntry", Value = item.Header["DocEntry"] });
      properties.Add(new BusinessProperty { Name = "LineNum", Value = item.Header["LineNum"] });

      // Single quotes in the item code are doubled so the code stays inside the N'...' literal.
      string uom = conn.ExecuteScalar<string>(string.Format("SELECT \"InvntryUom\" FROM OITM WHERE \"ItemCode\" = N'{0}'", itemCode?.Replace("'", "''")));
      properties.Add(new BusinessProperty { Name = "UoM", Value = uom });

      string highlighted = "";
      double onHand = 0;
      // Stock is checked in the given warehouse, or, when none is given, in the line's own
      // `WhsCode`.
      if (!string.IsNullOrEmpty(whsCode))
      {
        onHand = WarehouseExtensions.ItemOnHandQuantityForWhs(conn, transactionWMS, itemCode, whsCode, true, 1, false);
      }
      else
      {
        string lineWhsCode = item.Header.GetValue<string>("WhsCode");
        onHand = WarehouseExtensions.ItemOnHandQuantityForWhs(conn, transactionWMS, itemCode, lineWhsCode, true, 1, false);
      }

      // No stock gives NoStock. With the 6-unit gap above, 5 on hand gives LowStock and 6 or more
      // leaves the value empty.
      if (onHand == 0)
      {
        highlighted = "NoStock";
      }
      else if (onHand < openQtyDifference)
      {
        highlighted = "LowStock";
      }
      properties.Add(new BusinessProperty { Name = "Highlighted", Value = highlighted });

      var container = new SubBusinessItemContainer { Properties = properties };

      if (enableTmpProductionStore)
      {
        int docEntry = item.Header["DocEntry"];
        int lineNum = item.Header["LineNum"];
        BusinessItem savedOrder = null;

        // Orders are read from memory first; otherwise from "{DocEntry}.data" directly under the
        // SAPProductionOrder data folder, not the Active subfolder, and then kept in
        // `savedOrders`.
        if (savedOrders.ContainsKey(docEntry))
        {
          savedOrder = savedOrders[docEntry];
        }
        else
        {
          string folder = System.IO.Path.Combine(CylaLia.Tools.FileTools.DataFolder, "SAPProductionOrder");
          string fileName = System.IO.Path.Combine(folder, string.Format("{0}.data", docEntry));
          if (System.IO.File.Exists(fileName))
          {
            string json = System.IO.File.ReadAllText(fileName);
            savedOrder = JsonConvert.DeserializeObject<BusinessItem>(json);
            savedOrders[docEntry] = savedOrder;
          }
        }

        if (savedOrder != null)
        {
          // Only the first child's properties of the saved order are searched for the matching
          // line.
          var savedLine = savedOrder.Childs[0].Properties.FirstOrDefault(pr => pr["DocEntry"] == docEntry && pr["LineNum"] == lineNum);
          if (savedLine != null)
          {
            container["Quantity"] = savedLine["Quantity"];
            container["DisplayQty"] = savedLine["DisplayQty"];
            container["Completed"] = savedLine["Completed"];
            container["WhsCode"] = savedLine["WhsCode"];
            // Saved bin allocations and sub-lines are appended to the container's lists rather
            // than replacing them.
            if (savedLine.BinAllocations.Count > 0)
            {
              container.BinAllocations.AddRange(savedLine.BinAllocations);
            }
            if (savedLine.SubLines.Count > 0)
            {
              container.SubLines.AddRange(savedLine.SubLines);
            }
          }
        }
      }

      // First-location and extra-field values are added whether or not saved values were applied.
      Base.Tools.BusinessItemTools.AddFirstLocationProperty(transactionWMS, container, Connection, itemCode, whsCode, binEnabledCached.BinEnabled(Connection, whsCode));
      ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.ProductionIssue, null, container, Connection);
      parentLine.Properties.Add(container);
    }

    public static CaptureRegExp FilterBarCode(string s)
    {
      // Captures the text after "BarCode=:" up to the first whitespace, ')' or end of text. For
      // example, "BarCode=:ABC123 AND" captures "ABC123".
      return new CaptureRegExp(@"BarCode=:(.+?)($|\s|\))").Match(s);
    }

    public static string BarcodeFilter(object s, string value, string barcodeValue)
    {
      // When the captured expression equals the column expression, or is empty, the column is
      // switched to the `T4` alias. The serial lookup supplies its name, with "ItemCode" used if
      // the lookup gives nothing.
      if ((value == barcodeValue)
        || ((barcodeValue == "")))
      {
        value = GetBarCodeFilterValue(s);
        if (string.IsNullOrEmpty(value))
          value = "\"ItemCode\"";
        return "T4." + value;
      }

      return value;
    }

    public static string GetBarCodeFilterValue(object m)
    {
      // Reads the item code for the serial number passed in `m`. A null result returns null
      // through the null-conditional.
      return QueryExtensions.ToSQLQuery2($"READ OSRI.\"ItemCode\" FROM OSRI WHERE OSRI.\"SysSerial\" = ?", new string[] { ((string)m) })?.ToString();
    }
  }
  public class QueryExtensions
  {
    public static string ResolveSAPPlaceHolder(WMSConnection conn, string str)
    {
      return QueryExtensions.ToSQLQuery2(
        $"READ OWHS.\"Warehouse\"+':'+ OWHS.\"BinLocation\" FROM OWHS WHERE OWHS.\"WhsCode\" = ?", new string[] { str })?.ToString();
    }

    public static SqlConnection CreateConnection(WMSConnection connection, string databaseName)
    {
      // `First` throws when no company has the given database name. The returned `SqlConnection`
      // is not opened, and the caller owns it.
      var company = connection.ServiceConnection.Connection.CompanyService.GetCompanyList().Where(c => c.CompanyDB == databaseName).First();

      var baseConnection = CylaLia.Base.Connection.getInstance().connectionController.getConnectionWrapper(company, false);
      return new SqlConnection(baseConnection.ConnectionString);
    }

    public static DataSet ToSQLQuery2(string input, string[] parameters)
    {
      return null;
    }
  }
  public class ConverterHelpers
  {
    public static string Replace(string src, Func<int, bool> matcher, Func<string, string> fcn)
    {
      var sb = new System.Text.StringBuilder();
      int idx = 0;
      bool skip = false;
      foreach (var c in src)
      {
        if (c == '@' && idx == 0)
        {
          sb.Append(c);
          skip = true;
        }
        else if (c == '@' && !skip)
        {
          sb.Append("#}");
        }
        else if (char.IsDigit(c) && skip)
        {
          sb.Append(c);
        }
        else if (skip)
        {
          skip = false;
          // The callback receives the whole source string, not just the digits of the run.
          sb.Append(fcn(src));
          sb.Append(c);
        }
        else
        {
          sb.Append(c);
        }
        ++idx;
      }
      // A run that reaches the end of the text still gets its `fcn` output appended.
      if (skip)
        sb.Append(fcn(src));
      return sb.ToString();
    }

    public static string ReplaceFunc(string fcn, string dst, Func<object, int, string> func)
    {
      // Matches the function name, optionally preceded by '@', followed by '(' and everything
      // after it. No match returns `dst` unchanged.
      var reg = new System.Text.RegularExpressions.Regex("(?<txt>(?<escape>@?(?<fname>" + fcn + @")\()(?<args>(.+)))");
      var matches = reg.Match(dst);
      if (!matches.Success) return dst;

      var start = matches.Groups["escape"].Index;
      var idx = start + matches.Groups[1].Length;

      var fullSrc = dst.Substring(start, idx);
      // Stage 1 of `func` rewrites the matched text. Its output is logged at level 3 and then
      // passed through `Replace`, which calls `func` again with stage 2.
      var src = func(fullSrc, 1);

      Debug.Dump(3, src);

      return Replace(src, (Func<int, bool>)null, (Func<string, string>)delegate (string s)
      {
        var res = func(s, 2);
        return res;
      });
    }

    public static string CapReg(string pattern, object o)
    {
      var s = (string)o;
      var mc = new CaptureRegExp(pattern).Match(s);

      // Returns the matched text on success, or the input unchanged when the pattern does not
      // match.
      return (mc.Success) ? mc.ToString() : s;
    }

    public static CaptureRegExp CapMatch(string pattern, object o)
    {
      // The hard cast means a non-string argument throws `InvalidCastException`. Unlike `CapReg`,
      // a failed match is returned as is for the caller to test.
      var s = (string)o;
      var mc = new CaptureRegExp(pattern).Match(s);

      return mc;
    }
  }
}
