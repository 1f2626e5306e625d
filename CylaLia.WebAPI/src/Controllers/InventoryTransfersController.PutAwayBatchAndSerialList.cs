/*
 * Three PUT endpoints support put-away in an inventory transfer by comparing a source line
 * (Childs[0]) with its target line (Childs[1]), both matched on WMSLineNum, to find what is still
 * left to place. The list endpoints swap the posted business object for the copy held by
 * IBOCacheService. PutAwayBatchList sums the source batch quantities per DistNumber and subtracts
 * what the target already holds. PutAwaySerialList returns the source serials not yet on the
 * target. ScannerPutAwaySerial decodes a scan, accepts it only when it names one of those
 * remaining serials, and writes it into the target item.
 */
using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Tools.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
  public partial class InventoryTransfersController : BaseController
  {
    #region Random Put Away

    #region RandomPutAwayBatchList

    /// <summary>
    /// Returns one row per batch with a quantity still to put away, narrowed by an optional
    /// DistNumber filter from the request.
    /// </summary>
    [HttpPut]
    [Route("api/inventorytransfers/PutAwayBatchList", Name = "PutAwayBatchList")]
    public HttpResponseMessage PutAwayBatchList([FromBody]BusinessItem value, [FromUri]int wmsLineNum = -1)
    {
      HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
      IBOCacheService iBOCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
      // Everything below reads Childs from the cached copy, not from the posted body.
      value = iBOCacheService.GetCachedBO(value);
      List<SimpleBusinessItem> data = new List<SimpleBusinessItem>();

      var lineFrom = value.Childs[0].Properties.FirstOrDefault((p) => p.Properties.GetValue<int>("WMSLineNum") == wmsLineNum);
      var lineTo = value.Childs[1].Properties.FirstOrDefault((p) => p.Properties.GetValue<int>("WMSLineNum") == wmsLineNum);

      var filters = RequestTools.GetFilterValues(Request);
      var distNumberFilterValue = filters.ContainsKey("DistNumber") ? filters["DistNumber"] : "";
      if (!string.IsNullOrEmpty(distNumberFilterValue))
      {
        // The filter is a case-insensitive substring match. The narrowed list is assigned back to
        // lineFrom.SubLines, so the grouping below only sees matching batches.
        var newData = lineFrom.SubLines.Where((btn) => btn.Properties.GetValue<string>("DistNumber").IndexOf(distNumberFilterValue, StringComparison.InvariantCultureIgnoreCase) >= 0);
        var newList = new SubBusinessItemContainers();
        newList.AddRange(newData);
        lineFrom.SubLines = newList;
      }
      // Each source subline is reduced to a DistNumber and Quantity row and then grouped by
      // DistNumber, so repeated sublines for one batch merge into a single row.
      var groupedDistNumber = lineFrom.SubLines.Select((subLine) =>
                {
                  var subLineRow = new SimpleBusinessItem();
                  subLineRow.Header.Add(new BusinessProperty() { Name = "DistNumber", Value = subLine.Properties.GetValue<string>("DistNumber") });
                  subLineRow.Header.Add(new BusinessProperty() { Name = "Quantity", Value = subLine.Properties.GetValue<double>("Quantity") });
                  return subLineRow;
                })
                .GroupBy((ss) => ss.Header.GetValue<string>("DistNumber"));
      foreach (var item in groupedDistNumber)
      {
        var batchRow = new SimpleBusinessItem();
        batchRow.Header.Add(new BusinessProperty() { Name = "DistNumber", Value = item.Key });

        // For example, source sublines B1:5, B1:3 and B2:2 with target B1:6 give B1 8−6=2 and B2
        // 2.
        var remainingQty = item.Sum((s) => s.Header.GetValue<double>("Quantity"));

        var alreadySent = lineTo.SubLines.Where(tsbi => tsbi.Properties.GetValue<string>("DistNumber").Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
        if (alreadySent != null)
        {
          var usedQty = alreadySent.Sum((ssbi) => ssbi.Properties.GetValue<double>("Quantity"));
          remainingQty -= usedQty;
        }
        // Batches with zero or negative remainders, such as fully placed ones, are left out of the
        // result.
        if (remainingQty > 0)
        {
          batchRow.Header.Add(new BusinessProperty() { Name = "Quantity", Value = remainingQty });
          data.Add(batchRow);
        }
      }
      // The pagination header describes a single page that holds every row.
      responseMessage.AddPaginationHeader(ResponseTools.GetPaginationHeaderString(Request, "PutAwayBatchList", 0, data.Count, 1, data.Count));
      responseMessage.Content = new ObjectContent<SimpleBusinessItem[]>(data.ToArray(), new JsonMediaTypeFormatter());
      return responseMessage;
    }

    /// <summary>
    /// Checks a scanned serial against the serials still to place on the target's line and returns
    /// the target item with that serial set.
    /// </summary>
    [HttpPut]
    [Route("api/inventorytransfers/Scanner/PutAwaySerial")]
    [SupportedScanningSegments("SerialNumber")]
    public HttpResponseMessage ScannerPutAwaySerial(ScannerPlaceholder scannerData)
    {
      HttpResponseMessage responseMessage = new HttpResponseMessage();
      BarcodeDecoder barcodeDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
      var connection = Connection;
      BusinessItem from = scannerData.PlaceHolder.BusinessItems[0];

      IBOCacheService service = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
      // Only the source item is replaced by its cached copy. The target item is used as posted: it
      // supplies WMSLineNum and receives the result.
      from = service.GetCachedBO(from);

      BusinessItem to = scannerData.PlaceHolder.BusinessItems[1];

      barcodeDecoder.Parse(scannerData.ScannerData.RawData);
      // When the barcode yields no serial, the scanner's plain value is used as the serial
      // instead.
      var distNumber = barcodeDecoder.GetSerial();

      if (string.IsNullOrEmpty(distNumber))
        distNumber = scannerData.ScannerData.ScannerValue;

      // The line number comes from the posted target item, not from a query parameter.
      SubBusinessItemContainer lineFrom = from.Childs[0].Properties.FirstOrDefault(p => p.Properties.GetValue<int>("WMSLineNum") == to["WMSLineNum"]);
      SubBusinessItemContainer lineTo = from.Childs[1].Properties.FirstOrDefault(p => p.Properties.GetValue<int>("WMSLineNum") == to["WMSLineNum"]);
      // A source serial counts as remaining while no target subline has exactly the same
      // SerialNumber (case-sensitive).
      var remaining = lineFrom.SubLines.Where(prp => !lineTo.SubLines.Exists(pr => prp.Properties.GetValue<string>("SerialNumber").Equals(pr.Properties.GetValue<string>("SerialNumber"))));

      // Unlike the remaining check, the scanned value is compared case-insensitively.
      var x = remaining.Any(prp => prp.Properties.GetValue<string>("SerialNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));
      if (!x)
        return ResponseTools.GetErrorResponse("Invalid barcode");
      // The accepted serial goes into the target's DistNumber, which is the same field name the
      // list endpoints use for serials.
      to["DistNumber"] = distNumber;
      responseMessage.Content = new ObjectContent<BusinessItem>(to, new JsonMediaTypeFormatter());
      return responseMessage;
    }

    /// <summary>
    /// Lists the serials still to put away on one line. Each row has the same DistNumber shape as
    /// the batch list but carries no quantity.
    /// </summary>
    [HttpPut]
    [Route("api/inventorytransfers/PutAwaySerialList", Name = "PutAwaySerialList")]
    public HttpResponseMessage PutAwaySerialList([FromBody] BusinessItem value, [FromUri]int wmsLineNum = -1, [FromUri]bool displayAll = false)
    {
      HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
      IBOCacheService iBOCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
      value = iBOCacheService.GetCachedBO(value);
      List<SimpleBusinessItem> data = new List<SimpleBusinessItem>();


      SubBusinessItemContainer lineFrom = value.Childs[0].Properties.FirstOrDefault(p => p.Properties.GetValue<int>("WMSLineNum") == wmsLineNum);
      SubBusinessItemContainer lineTo = value.Childs[1].Properties.FirstOrDefault(p => p.Properties.GetValue<int>("WMSLineNum") == wmsLineNum);
      var remaining = lineFrom.SubLines.Where(prp => !lineTo.SubLines.Exists(pr => prp.Properties.GetValue<string>("SerialNumber").Equals(pr.Properties.GetValue<string>("SerialNumber"))));
      var filters = RequestTools.GetFilterValues(Request);
      var distNumberFilterValue = filters.ContainsKey("DistNumber") ? filters["DistNumber"] : "";
      if (!string.IsNullOrEmpty(distNumberFilterValue))
      {
        // The DistNumber filter value is matched as a case-insensitive substring of SerialNumber.
        remaining = remaining.Where(prp => prp.Properties.GetValue<string>("SerialNumber").IndexOf(distNumberFilterValue, StringComparison.InvariantCultureIgnoreCase) >= 0);
      }
      var newData = remaining.Select((serialLine) =>
      {
        var serialRow = new SimpleBusinessItem();
        serialRow.Header.Add(new BusinessProperty() { Name = "DistNumber", Value = serialLine.Properties.GetValue<string>("SerialNumber") });
        return serialRow;
      });
      data.AddRange(newData);

      // As in the batch list, the header describes one page that holds all rows.
      responseMessage.AddPaginationHeader(ResponseTools.GetPaginationHeaderString(Request, "PutAwaySerialList", 0, data.Count, 1, data.Count));
      responseMessage.Content = new ObjectContent<SimpleBusinessItem[]>(data.ToArray(), new JsonMediaTypeFormatter());
      return responseMessage;
    }

    #endregion RandomPutAwayBatchList

    #endregion Random Put Away
  }
}
