/*
 * Serves two PUT endpoints for inventory transfer lines, each receiving a parent document and one
 * line as BusinessItems[0] and [1], with the parent replaced by its cached copy. SetNewLineQty
 * works out available stock for lines of type "None", converts it to the line's unit of measure,
 * then sets or clears the line's Quantity according to configuration and returns the line as JSON.
 * SetConfirmed clears the Confirmed flag of the matching cached line, saves the parent back to the
 * cache and returns it. The two private helpers read stock quantities from license plates or from
 * bins and warehouses.
 */
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
  [CylaLia.WebAPI.Model.TimeActionFilter.TimeActionFilter]
  [SemaphorFilterActions]
  public partial class InventoryTransfersController : BaseController
  {
    /// <summary>
    /// Sums the Quantity of every subline carrying an OutFromSU property, over items whose ItemType
    /// is "IT" and ManageType is "N", under the first child of each license plate of parent. The
    /// total builds up in a captured local, not from the iteration's result.
    /// </summary>
    private double GetQuantityOutFromSU(CylaLia.WebAPI.Model.BusinessItem.BusinessItem parent)
    {
      var tmp = new CylaLia.WebAPI.Model.BusinessItem.BusinessItem();
      // Iteration runs over a new item holding only the parent's license plates, so the parent's
      // other content is not walked.
      tmp.LicensePlates.AddRange(parent.LicensePlates);
      List<LicensePlate> processed = null;
      var quantityOutFromSU = 0.0;
      DocumentsTools.IterateActionOverItemsLicencePlates(tmp, processed, (stu) =>
      {
        var subItems = stu.Childs[0].Properties.Where(lpl => lpl.Properties.GetValue<string>("ItemType").EqualsICIC("IT")
                                                            && lpl.Properties.GetValue<string>("ManageType")
                                                            .EqualsICIC("N")).ToList();

        subItems.ForEach(w =>
        {
          quantityOutFromSU +=
          w.SubLines.Where(k => k.Properties.Exists(j => j.Name.EqualsICIC("OutFromSU"))).ToList()
            .Sum(s => (double)s["Quantity"]);
        });

        // Returning false from the callback is what the iteration receives for each plate; ToList
        // materialises that sequence, which is then discarded.
        return false;
      }
      ).ToList();
      return quantityOutFromSU;
    }
    /// <summary>
    /// Reads on-hand stock for a batch when distNumber is given, otherwise for the item, from the
    /// bin when binAbsEntry &gt; -1, else from the warehouse. It then divides by NumPerMsr (1 if
    /// the header lacks it) and rounds half away from zero to the configured precision. Example: 25
    /// on hand, NumPerMsr 12, precision 2 gives 2.08 in Header["StockQuantity"].
    /// </summary>
    private static void SetStockQuantity(CylaLia.Connection.WMSConnection conn, CylaLia.WebAPI.Model.BusinessItem.BusinessItem parent, CylaLia.WebAPI.Model.BusinessItem.BusinessItem item, string itemCode, string distNumber, string whsCode, int binAbsEntry, bool useBatchAllocated = false)
    {
      var OnHand = 0.0;
      var StockQuantity = 0.0;
      double numberOfUoM = item.Header.Exists(prp => prp.Name.Equals("NumPerMsr", StringComparison.InvariantCultureIgnoreCase)) ? item.Header["NumPerMsr"] : 1;

      if (!string.IsNullOrEmpty(distNumber))
      {
        // Guarantees parent.Childs[0] exists on the batch path.
        if (parent.Childs.Count == 0)
          parent.Childs.Add(new SubBusinessItem());
        if (binAbsEntry > -1)
          OnHand =
            conn.BatchOnHandQuantityForBin(CylaLia.Tools.Documents.TransactionWMS.Inventory, distNumber,
              itemCode, binAbsEntry, 1, -1,
              forceBinLocationVerySpecificCheck: true, useBatchAllocated: useBatchAllocated);
        else
          OnHand = conn.BatchOnHandQuantityForWhs(CylaLia.Tools.Documents.TransactionWMS.Inventory, distNumber,
            itemCode, whsCode, 1, -1);

        StockQuantity = Math.Round(OnHand / numberOfUoM,
          CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision,
          MidpointRounding.AwayFromZero);
        item.Header["StockQuantity"] = StockQuantity;
      }
      else
      {
        var skip = CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonSkipNoneItemAllocationQuantity");
        // A pick bin on the parent (PickAbsEntry > 0) sets the skip flag only for the bin query;
        // the warehouse query gets the configuration flag alone.
        var isPickBin = parent.GetValue<int>("PickAbsEntry", -1) > 0;
        if (binAbsEntry > -1)
          OnHand =
            conn.ItemOnHandQuantityForBin(binAbsEntry, itemCode, 1, skip || isPickBin);
        else
          OnHand = conn.ItemOnHandQuantityForWhs(CylaLia.Tools.Documents.TransactionWMS.Inventory, itemCode,
            whsCode, false, 1, skip);

        StockQuantity = Math.Round(OnHand / numberOfUoM,
          CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision,
          MidpointRounding.AwayFromZero);
        item.Header["StockQuantity"] = StockQuantity;
      }
    }

    [HttpPut]
    [Route("api/inventorytransfers/SetNewLineQty")]
    public HttpResponseMessage SetNewLineQty([FromBody] BusinessItemPlaceholder value)
    {
      var wmsConn = Request.GetWMSConnection(true);
      var parent = value.BusinessItems[0];
      var cacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
      // The parent's values are read from the cached copy; this endpoint never writes it back.
      parent = cacheService.GetCachedBO(parent);

      var item = value.BusinessItems[1];

      string itemCode = item["ItemCode"];
      string whsCode = item["WhsCode"];
      // Unlike SetStockQuantity there is no default of 1, and a double divide by 0 yields infinity
      // or NaN rather than an exception.
      double numberOfUoM = item["NumPerMsr"];

      if (item["Type"].ToString().Equals("None", StringComparison.InvariantCultureIgnoreCase))
      {
        // The LineId 0 entry's base-unit quantity is subtracted from on-hand stock. Example: 100
        // on hand, 40 on the line, NumPerMsr 6, precision 2 gives (100 - 40) / 6 = 10.
        var line = item.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["LineId"] == 0);
        double qtyFromLine = line != null ? line["QuantityBaseUnits"] : 0.0;
        int binAbsEntry = item.GetValue<int>("BinAbs", -1);
        bool isPickBin = parent.GetValue<int>("PickAbsEntry", -1) > 0;
        double stockQuantity = 0;
        // The bin query is used only when the warehouse is bin-enabled and a bin is given;
        // otherwise the warehouse total is read with allocations counted.
        if (WarehouseExtensions.BinEnabled(wmsConn, whsCode) && binAbsEntry > -1)
          stockQuantity = WarehouseExtensions.ItemOnHandQuantityForBin(wmsConn, binAbsEntry, itemCode, 1, isPickBin);
        else
          stockQuantity = WarehouseExtensions.ItemOnHandQuantityForWhs(wmsConn, CylaLia.Tools.Documents.TransactionWMS.Inventory,
              itemCode, whsCode, false, 1, forceIgnorebAllocationQuantity: false);

        stockQuantity -= qtyFromLine;
        stockQuantity = Math.Round(stockQuantity / numberOfUoM,
          CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision,
          MidpointRounding.AwayFromZero);

        item["StockQuantity"] = stockQuantity;
      }

      var val = item["Type"];
      var tmp = val.ToString().Equals("None", StringComparison.InvariantCultureIgnoreCase);
      // For "None" lines the configuration can copy stock into Quantity. In all other cases
      // Quantity and QuantityBaseUnits are zeroed, unless the parent has a BaseDocEntry above 0
      // and base-document auto-populate is on, which keeps the incoming Quantity.
      if (tmp && this.CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
        item["Quantity"] = item["StockQuantity"];
      else
      {
        var autoPopulateQtyFromBaseDoc = false;
        var baseDocEntry = parent.GetValue<int>("BaseDocEntry", 0);
        if (baseDocEntry > 0)
          if (CustomConfiguration.ReadBoolValue("StockTransferAutoPopulateQtyFromBaseDoc"))
            autoPopulateQtyFromBaseDoc = true;
        if (!autoPopulateQtyFromBaseDoc)
        {
          item["Quantity"] = 0;
          item["QuantityBaseUnits"] = 0;
        }
      }
      var result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
      result.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
      return result;
    }

    [HttpPut]
    [Route("api/inventorytransfers/SetConfirmed")]
    public HttpResponseMessage SetConfirmed([FromBody] BusinessItemPlaceholder value)
    {
      var wmsConn = Request.GetWMSConnection(true);

      var cacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
      var parent = value.BusinessItems[0];
      parent = cacheService.GetCachedBO(parent);

      var item = value.BusinessItems[1];

      var WMSLineNum = (int)item["WMSLineNum"];
      // Only the first line with a matching WMSLineNum is changed; with no match the parent is
      // still saved and returned unchanged.
      var linePropertiesContainer = parent.Childs[0].Properties.Where(k => k.GetValue<int>("WMSLineNum") == WMSLineNum).FirstOrDefault();
      if (linePropertiesContainer != null)
        linePropertiesContainer["Confirmed"] = "0";

      // The cache receives the full parent before ThinnerBO produces the object sent in the
      // response.
      cacheService.UpdateBO(parent);
      parent = cacheService.ThinnerBO(parent);
      var result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
      result.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(parent, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
      return result;
    }
  }
}
