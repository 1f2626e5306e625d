/*
 * Serves a paged list of batches that can be returned for one item and warehouse. It picks the
 * line and header from the posted business items and adds query fragments to the header: batch
 * queue ordering, a revision filter and an optional business partner filter. The header and line
 * are passed to the custom batch query, which runs with paging. Each returned batch's on-hand
 * quantity is then reduced by the quantities in the first posted item's sub-lines, and batches
 * that drop to zero are removed. Pagination details go into an X-Pagination header and the batches
 * into a JSON body.
 */
namespace CylaLia.WebAPI.Controllers
{
  using CylaLia.Base;
  using CylaLia.Base.CustomQuery;
  using CylaLia.Base.Extensions;
  using CylaLia.Base.Tools;
  using static CylaLia.Base.Tools.BatchTools;
  using CylaLia.Connection;
  using CylaLia.Tools.CustomQuery.Configuration;
  using CylaLia.Tools.Documents;
  using CylaLia.WebAPI.Model.BusinessItem;
  using CylaLia.WebAPI.Model.BusinessItem.Base;
  using CylaLia.WebAPI.Model.Placeholders;
  using CylaLia.WebAPI.Model.TimeActionFilter;
  using CylaLia.WebAPI.Tools;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Net.Http;
  using System.Web.Http;

  public partial class BatchNumbersController : BaseController
  {
    [HttpGet, HttpPut, Route("api/batchnumbers/GetReturnBatchListForWhsAndItem", Name = "ReturnBatchListForWhsAndItem")]
    public HttpResponseMessage GetReturnBatchListForWhsAndItem(BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
    {
      HttpResponseMessage httpResponse = new HttpResponseMessage();
      WMSConnection connection = Connection;
      BusinessItem documentLine = null;
      BusinessItem documentHeader = null;
      // With three items the header is the third and the middle item is skipped; otherwise it is
      // the second. At least two items must be posted.
      if (objects.BusinessItems.Count() == 3)
      {
        documentLine = objects.BusinessItems[0];
        documentHeader = objects.BusinessItems[2];
      }
      else
      {
        documentLine = objects.BusinessItems[0];
        documentHeader = objects.BusinessItems[1];
      }

      string ItemCode = documentHeader["ItemCode"];
      string WhsCode = documentHeader["WhsCode"];
      var TransactionWMS = (TransactionWMS)documentLine["TransactionWMS"];

      // The ordering fragment is built for table alias T2 and stored on the header, which is
      // passed to the query below.
      documentHeader["WMSSettingQueueByBatch"] = BatchTools.Manager.GetOrderByQueryBatchQueue(connection, ItemCode, "T2");

      if (connection.IsRevisionBasedPicking())
      {
        // Uses the first child's entry whose WMSLineNum matches the header's WMSLineNum (default
        // 0). With no children there is no base line, so the revision becomes empty.
        SubBusinessItemContainer baseSubLine = documentLine.Childs.Count > 0 ? documentLine.Childs[0].Properties.FirstOrDefault(pr => pr.GetValue<int>("WMSLineNum") == documentHeader.GetValue<int>("WMSLineNum", 0)) : null;

        string baseRevision = baseSubLine?.GetValue<string>("Revision", "");

        if (baseRevision == null)
          baseRevision = string.Empty;

        documentHeader["RevisionPickingBasedOnBaseDoc"] = CylaLia.Base.BatchManager.BatchManager.Manager.BatchQuery.PreparingQueryRevisionPickingBasedOnBaseDoc(connection, ItemCode, baseRevision, "T2");
      }
      else
        documentHeader["RevisionPickingBasedOnBaseDoc"] = "";

      switch (CustomConfiguration.ReadEnumValue<DisplayDeliveryBatches>("ReturnDisplayBatches"))
      {
        case DisplayDeliveryBatches.OnlyFromBPLSelected:
          // Single quotes in CardCode are doubled before being placed in the SQL literal, so
          // O'Neil becomes O''Neil.
          documentHeader["DisplayDeliveryBatches"] = string.Format(@"AND T0.""CardCode"" = '{0}'", Convert.ToString((object)documentHeader["CardCode"]).Replace("'", "''"));
          break;
        default:
          documentHeader["DisplayDeliveryBatches"] = "";
          break;
      }

      var query = CustomQueryManager.Manager.GetQuery(connection, Request, TransactionWMS,
        QueryTypeEnum.PickListBatchesQuery, documentLine, documentHeader,
        null, documentHeader.UserFields, false);
      int count = 0;
      int pageCount = 0;
      // Rows are skipped by page * pageSize, so page 2 with size 10 starts at row 20. The count
      // and pageCount values come back through the ref arguments.
      List<SimpleBusinessItem> businessItems = connection.ExecuteList(query, ref count, ref pageCount, page * pageSize, pageSize);

      if (objects != null)
      {
        var documentLines = new List<BusinessItem>();
        // Only the first posted item's sub-lines are used to reduce quantities.
        documentLines.Add(objects.BusinessItems[0]);
        foreach (BusinessItem documentSubLine in documentLines)
        {
          if (documentSubLine.Childs == null || documentSubLine.Childs.Count == 0)
            continue;

          // Takes the child named "Items" (any case) or the child with an empty Id, whichever
          // comes first.
          var ChildItems = documentSubLine.Childs.FirstOrDefault((SubBusinessItem c) => { return c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(c.Id); });

          if (ChildItems == null)
            continue;

          var subLines = ChildItems.Properties.Where(prp => prp["ItemCode"].Equals(ItemCode, StringComparison.InvariantCultureIgnoreCase) && prp.SubLines.Count > 0);

          if (subLines.Count() == 0)
            continue;

          var batches = new List<SimpleBusinessItem>();
          foreach (var subLine in subLines)
          {
            foreach (SubBusinessItemContainer subsubLine in subLine.SubLines)
            {
              SimpleBusinessItem batch = new SimpleBusinessItem();
              batch.Header["DistNumber"] = subsubLine["DistNumber"];
              batch.Header["Quantity"] = subsubLine["Quantity"];
              batches.Add(batch);
            }
          }

          // Lists the fields that are overwritten with the reduced quantity.
          var ListFieldsNameToChangeQty = ItemQuantityTools.ListFieldsNameToChangeQty(businessItems);

          var toRemove = new List<SimpleBusinessItem>();
          foreach (var batch in batches)
          {
            // Batches are matched by exact DistNumber, and the first match wins.
            SimpleBusinessItem batchToChange = businessItems.FirstOrDefault<SimpleBusinessItem>((SimpleBusinessItem sbi) => { return sbi.Header.GetValue<string>("DistNumber").Equals(batch.Header.GetValue<string>("DistNumber")); });
            if (batchToChange != null)
            {
              var newQty = batch.Header.GetValue<double>("Quantity");
              double OriginalOnHandQty = batchToChange.Header["OnHandQty"];
              // With OnHandQty 10 and a sub-line quantity of 4, the result is 6 and each listed
              // field is set to 6. A quantity of 10 gives exactly 0 and marks the batch for
              // removal. A negative result stays in the list.
              var newOnHandQty = OriginalOnHandQty - newQty;

              batchToChange.Header["OnHandQty"] = newOnHandQty;

              if (newOnHandQty == 0)
                toRemove.Add(batchToChange);
              else
                foreach (var item in ListFieldsNameToChangeQty)
                  batchToChange.Header[item] = newOnHandQty;
            }
          }

          // After removal a page can hold fewer than pageSize entries, while count and pageCount
          // still reflect the query.
          toRemove.ForEach((SimpleBusinessItem sbi) => {
            businessItems.Remove(sbi);
          });
        }
      }

      httpResponse.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "ReturnBatchListForWhsAndItem", page, pageSize, pageCount, count));
      httpResponse.Content = new ObjectContent(typeof(SimpleBusinessItem[]), businessItems.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
      return httpResponse;
    }
  }
}
