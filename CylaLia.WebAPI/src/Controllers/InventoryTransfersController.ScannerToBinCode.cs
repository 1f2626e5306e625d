/*
 * Backs inventory-transfer endpoints that return one business item as JSON, plus two helpers that
 * write straight to the OWTQ and OWTR tables. CleanFilterText clears the header's filter text.
 * ScannerToBinCode decodes a scan, resolves it to a bin in the row's target warehouse, checks it
 * against custom queries and stores the bin entry on the row. RefreshItemData moves the row's
 * entered quantity into picked and lowers stock and open quantities. The endpoints read
 * BusinessItems[0] as the header and [1] as the row.
 */
using CylaLia.Base.CustomQuery;
namespace CylaLia.WebAPI.Controllers
{
  #region Imports
  using CylaLia.Base;
  using CylaLia.Base.HttpTools;
  using CylaLia.Connection;
  using CylaLia.BaseLayer.DI;
  using CylaLia.WMS.API;
  using CylaLia.WMS.API.BOCache;
  using CylaLia.WMS.API.Services.Barcoder;
  using CylaLia.WebAPI.Model.Placeholders;
  using CylaLia.WebAPI.Model.TimeActionFilter;
  using System;
  using System.Linq;
  using System.Net;
  using System.Net.Http;
  using System.Net.Http.Formatting;
  using System.Web.Http;
  using System.Data;
  using System.Net.Http.Headers;
  using CylaLia.WebAPI.Model.BusinessItem;
  using OpenNETCF.IoC;
  using System.Dynamic;
  using Newtonsoft.Json;
  using NLog;
  using CylaLia.Base.Extensions.Http;
  using CylaLia.Base.Extensions;
  using CylaLia.Base.Extensions.Warehouse;
  using CylaLia.Tools.CustomQuery.Configuration;
  #endregion

  public partial class InventoryTransfersController : BaseController
  {
    /// <summary>
    /// Does nothing unless the dismiss setting is on, and returns silently when docEntryInvReq is
    /// not numeric; the request is closed only when a second setting is also on and its status is
    /// not already "C".
    /// </summary>
    private void SaveDismassValue(WMSConnection conn, string docEntryInvReq)
    {
      if (CustomConfiguration.ReadBoolValue("DismissInventoryTransferRequestBeforeCloseDocument"))
      {
        if (!int.TryParse(docEntryInvReq, out int docEntry))
          return;
        conn.ExecuteQuery($@"UPDATE ""OWTQ"" SET ""U_Dismiss"" = '1' WHERE ""DocEntry"" = {docEntry}");
        if (CustomConfiguration.ReadBoolValue("STCloseDismissInventoryTransferRequestDocument"))
        {
          string docStatus = conn.ExecuteScalar<string>($@"SELECT ""DocStatus"" FROM ""OWTQ"" WHERE ""DocEntry"" = {docEntry}");
          if (!docStatus.Equals("C", StringComparison.InvariantCultureIgnoreCase))
          {
            using (StockTransfer stockTransfer = conn.Company.GetBusinessObject(BoObjectTypes.oInventoryTransferRequest))
            {
              // Failures while loading or closing are only logged, so the U_Dismiss flag set above
              // stays written even when the close fails.
              try
              {
                stockTransfer.GetByKey(int.Parse(docEntryInvReq));
                stockTransfer.Close();
              }
              catch (Exception e)
              {
                _log.Error(e, e.Message);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Doubles single quotes so the value fits inside the SQL literal; a null prjCode interpolates
    /// as an empty string, storing an empty project.
    /// </summary>
    private void SaveProjectCodeValue(WMSConnection conn, int docEntry, string prjCode)
    {
      string sql = $@"UPDATE ""OWTR"" SET ""Project"" = '{prjCode?.Replace("'", "''")}' WHERE ""DocEntry"" = {docEntry}";
      conn.ExecuteQuery(sql);
    }
    #region CleanFilterText_OverrideGET

    [HttpPut]
    [Route("api/inventorytransfers/CleanFilterText")]
    public HttpResponseMessage CleanFilterText(BusinessItem value)
    {
      var response = new HttpResponseMessage(HttpStatusCode.OK);

      // The same item comes back with 200 and only the FilterText header value blanked.
      value.Header["FilterText"] = "";

      response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
      response.StatusCode = HttpStatusCode.OK;

      return response;
    }
    #endregion

    

    #region ScannerToBinCode_Override PUT
    
    [HttpPut]
    [Route("api/inventorytransfers/Scanner/ToBinCode")]
    public HttpResponseMessage ScannerToBinCode(ScannerPlaceholder scannerData)
    {
      var response = new HttpResponseMessage(HttpStatusCode.OK);

      WMSConnection conn = Request.GetWMSConnection(true);

      var boCache = RootWorkItem.Services.Get<IBOCacheService>();
      // The header is swapped for its cached copy before the decoder is chosen, since the selector
      // receives the whole scannerData.
      scannerData.PlaceHolder.BusinessItems[0] = boCache.GetCachedBO(scannerData.PlaceHolder.BusinessItems[0]);
      CylaLia.Barcode.Decoder.BarcodeDecoder decoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
      decoder.Parse(scannerData.ScannerData.RawDataString);

      BusinessItem item = scannerData.PlaceHolder.BusinessItems[0];
      BusinessItem row = scannerData.PlaceHolder.BusinessItems[1];
      string toWhsCode = row["ToWhsCode"];
      string scannedValue;
      int binAbsEntry = 0;
      // When the barcode carries no bin-code identifier, the whole raw scan is treated as the bin
      // code.
      if (decoder.HasValue(CylaLia.Barcode.Decoder.SupportedApplicationIdentifier.BinCode))
        scannedValue = decoder.GetValue(CylaLia.Barcode.Decoder.SupportedApplicationIdentifier.BinCode);
      else
        scannedValue = decoder.RawData;
      // binAbsEntry is assigned only when IsBin succeeds; an entry of 0 for the row's ToWhsCode
      // counts as not found and yields a 500 with "Incorrect BinCode".
      if (conn.IsBin(scannedValue) && (binAbsEntry = conn.BinAbsEntry(scannedValue, toWhsCode)) != 0)
      {
        // A bin rejected by the custom location query throws instead of returning the 500 response
        // built below.
        if (!CustomQueryManager.Manager.ValidScannerValue(binAbsEntry.ToString(), conn, Request, CylaLia.Tools.Documents.TransactionWMS.InventoryTransfers, QueryTypeEnum.LocationEntry, item, row, null, item.UserFields, false))
          throw new Exception(Translator.Translate("Incorrect Bin Location"));
        row["ToBinAbs"] = binAbsEntry;
        // Only the thinned row is returned, not the header.
        row = boCache.ThinnerBO(row);
        response.Content = new ObjectContent<BusinessItem>(row, new JsonMediaTypeFormatter());
      }
      else
      {
        response.StatusCode = HttpStatusCode.InternalServerError;
        response.Content = new StringContent(Translator.Translate("Incorrect BinCode"));
      }

      return response;
    }
    #endregion


    #region RefreshItemData_OverrideGET

    [HttpPut]
    [Route("api/inventorytransfers/RefreshItemData")]
    public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
    {
      var response = new HttpResponseMessage(HttpStatusCode.OK);
      WMSConnection conn = Connection;

      BusinessItem item = bItems.BusinessItems[0];
      var boCache = RootWorkItem.Services.Get<IBOCacheService>();
      item = boCache.GetCachedBO(item);

      BusinessItem row = bItems.BusinessItems[1];

      int wmsLineNum = row["WMSLineNum"];
      // The matching child line of the cached header is needed because its DisplayQty is copied
      // onto the row below.
      SubBusinessItemContainer subBItem = item.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);

      // Example: Stock 10, Picked 2, Open 5, Quantity 3 gives Stock 7, Picked 5, Open 2; Quantity
      // 7 against Open 5 would give -2, clamped to 0. DeletedItem is true only when Quantity was
      // 0.
      row["DeletedItem"] = row["Quantity"] == 0;
      row["StockQuantity"] -= row["Quantity"];
      row["PickedQuantity"] += row["Quantity"];
      row["OpenQuantity"] -= row["Quantity"];
      if ((decimal)row["OpenQuantity"] < 0)
        row["OpenQuantity"] = 0d;
      // After the move, the row carries no pending quantity and a catch-weight quantity of 1.
      row["Quantity"] = 0;
      row["DisplayQty"] = subBItem["DisplayQty"];
      row["QuantityCatchWeight"] = 1d;

      response.Content = new ObjectContent<BusinessItem>(row, new JsonMediaTypeFormatter());

      return response;
    }
    #endregion
  }
}
