/*
 * Resolves a pick-and-pack scan to one serial number and prepares the line item for picking. The
 * public PUT endpoint selects a barcode decoder and hands it to the private overload. That
 * overload first runs DoAddSerial as a quantity check and reset, then decodes the raw scan into a
 * serial, falling back to a bin code matched against the item's child serial rows. A serial
 * already present in those rows goes to EditPickListsSerial; any other serial is filled in with
 * quantity 1 and its bin, validated by the custom query manager, and returned as JSON.
 */
#region

using CylaLia.Base.Extensions.Batches;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

#endregion

namespace CylaLia.WebAPI.Controllers
{
  public partial class PickAndPackController : BaseController
  {
    [HttpPut]
    [Route("api/PickAndPack/ScanSerialInfo")]
    [SupportedScanningSegments(new string[] { "SerialNumber" })]
    public HttpResponseMessage ScanSerialInfo(ScannerPlaceholder scannerData)
    {
      // The choice depends on the connection token and whether the database is HANA; a null result
      // is handled by the overload's fallback.
      var selectedDecoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
      return ScanSerialInfo(scannerData, selectedDecoder);
    }

    private HttpResponseMessage ScanSerialInfo(ScannerPlaceholder scannerData, BarcodeDecoder preferredDecoder)
    {
      var result = new HttpResponseMessage(HttpStatusCode.OK);

      // A null preferred decoder falls back to the controller's default Decoder.
      var scanedDecoder = preferredDecoder == null ? Decoder : preferredDecoder;

      WMSConnection connection = Connection;

      // The order is fixed: the scan template comes first and the picked line item second, so
      // fewer than two items throws here.
      var scanTemplate = scannerData.PlaceHolder.BusinessItems[0];
      var businessItem = scannerData.PlaceHolder.BusinessItems[1];

      var transaction = (TransactionWMS)scanTemplate["TransactionWMS"];

      // This query type is used only by the custom query validation at the end.
      var qt = connection.IsPFInstalled ? QueryTypeEnum.SerialForPick : QueryTypeEnum.SerialForWMSLine;

      // DoAddSerial reads its two items by index, so the template must be added before the line
      // item.
      var addPlaceholder = new BusinessItemPlaceholder();
      addPlaceholder.BusinessItems.Add(scanTemplate);
      addPlaceholder.BusinessItems.Add(businessItem);
      // An error response from DoAddSerial, such as for a full pick list, stops the scan.
      // That call also sets Quantity and PreviousQuantity to 0 and clears DistNumber on
      // businessItem before the scan fills them.
      var addResponse = DoAddSerial(addPlaceholder);
      if (!addResponse.IsSuccessStatusCode)
        return addResponse;

      string serialNumber = "";
      string itemCode = (string)businessItem["ItemCode"];
      scanedDecoder.Parse(scannerData.ScannerData.RawData);
      // A decoded SerialNumber identifier is tried first, then the whole raw scan if the
      // connection recognises it as a serial number.
      if (scanedDecoder.HasValue(SupportedApplicationIdentifier.SerialNumber))
        serialNumber = scanedDecoder.GetValue(SupportedApplicationIdentifier.SerialNumber);
      else if (connection.IsSerialNumber(scanedDecoder.RawData))
        serialNumber = scanedDecoder.RawData;

      HelperScanner helper = new HelperScanner(scanedDecoder, connection);

      if (string.IsNullOrEmpty(serialNumber))
      {
        //BinCode
        string binCode = string.Empty;
        if (scanedDecoder.HasValue(SupportedApplicationIdentifier.BinCode))
        {
          binCode = scanedDecoder.GetValue(SupportedApplicationIdentifier.BinCode);
        }
        else
        {
          binCode = scanedDecoder.RawData; //przypisujemy raw data, jak nie znalezlismy odpowiednich informacji
        }
        if (!string.IsNullOrEmpty(binCode))
        {
          // The first child row whose Location matches the scanned bin code, ignoring case,
          // supplies the serial. For example, scanning "a-01" matches a row with Location "A-01"
          // and takes that row's DistNumber.
          var serialByScan = businessItem.Childs[0].Properties
            .Where(bt => bt.GetValue<string>("Location").ToString().Equals(binCode, StringComparison.InvariantCultureIgnoreCase))
            .FirstOrDefault();
          if (serialByScan != null)
          {
            serialNumber = serialByScan["DistNumber"];
          }
        }
      }
      // An unresolved scan returns an error response instead of throwing.
      if (string.IsNullOrEmpty(serialNumber))
        return ResponseTools.GetErrorResponse("Serial not found");

      businessItem["DistNumber"] = serialNumber;

      // A serial always counts as exactly one unit.
      businessItem["Quantity"] = 1;
      businessItem["StockQuantity"] = 1;

      if (businessItem["BinEnabled"])
      {
        // For bin-enabled items, the serial's abs entry is used to read its bin from OSBQ, and the
        // filter below compares that BinAbsEntry against the line's bin allocations.
        var serialAbs = connection.SerialAbs(itemCode, serialNumber);
        var binAbs = connection.ExecuteScalar<int>(string.Format("SELECT \"BinAbs\" FROM \"OSBQ\" WHERE \"SnBMDAbs\" = {0}", serialAbs));
        businessItem["BinAbsEntry"] = binAbs;
      }

      bool contains = true;

      // The existing serial rows are matched case-insensitively. A matching row with a nonzero
      // Quantity throws, and any other matching row is handed to EditPickListsSerial with its
      // WMSLineNum, which skips every later step.
      var linesPosition = businessItem.Childs[0].Properties.FirstOrDefault(ln => ln.GetValue<string>("DistNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase));

      if (linesPosition == null && !contains && businessItem["BinEnabled"])
        throw new Exception(string.Format(Translator.Translate("Serial '{0}' was not found on the list"), serialNumber));

      if (linesPosition != null && linesPosition["Quantity"] != 0)
        throw new Exception(string.Format(Translator.Translate("This Serial already picked")));

      if (linesPosition != null)
        return EditPickListsSerial(scannerData.PlaceHolder, linesPosition.Properties.GetValue<int>("WMSLineNum"));

      #region Filter

      if (linesPosition == null && businessItem["BinEnabled"])
      {
        // Only template lines for the same item that are allocated in the serial's bin and hold
        // the serial as a sub-line count here; a missing BinAbsEntry compares as 0.
        var linePositionForItem =
          scanTemplate.Childs[0].Properties.FirstOrDefault(ln => ln.GetValue<string>("ItemCode").EqualsICIC(itemCode) && 
          ln.BinAllocations.Any(b=>b.GetValue<double>("BinAbsEntry") == businessItem.GetValue<double>("BinAbsEntry", 0))  
          && ln.SubLines.Any(s => s.GetValue<string>("DistNumber").Equals(serialNumber, StringComparison.InvariantCultureIgnoreCase)));

        if (linePositionForItem != null && linePositionForItem.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(serialNumber))["Quantity"] != 0)
          throw new Exception(string.Format(Translator.Translate("This Serial already picked")));
      }

      // IncludePickAlloc is the inverse of whether allocated batches are shown from the pick order
      // query.
      businessItem["IncludePickAlloc"] = !connection.DisplayBatchAllocatedFromPFPickOrderQuery(transaction);
      businessItem["SerialAllocQty"] = SerialTools.GetAllocValueSQL(transaction, connection);


      // A failed validation throws instead of returning an error response.
      if (!CustomQueryManager.Manager.ValidScannerValue(serialNumber, connection, Request, TransactionWMS.PickAndPack, qt, scanTemplate, businessItem, null, businessItem.UserFields, false))
        throw new Exception(Translator.Translate("Incorrect Serial Number"));

      #endregion

      result.Content = new ObjectContent(typeof(BusinessItem), businessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

      return result;
    }

    [HttpPut]
    [Route("api/pickandpack/DoAddSerial")]
    public HttpResponseMessage DoAddSerial(BusinessItemPlaceholder bis)
    {
      var result = new HttpResponseMessage(HttpStatusCode.OK);
      var binBatch = bis.BusinessItems[0];
      var item = bis.BusinessItems[1];
      // DistNumber is cleared before the quantity check, so even a rejected call leaves it empty.
      item["DistNumber"] = "";

      // These header values identify the pick list entry and line that key the three quantity
      // lookups.
      int absEntry = item.Header.GetValue<int>("PickAbsEntry");
      int lineNum = item.Header.GetValue<int>("PickLineNum");

      // The add is refused once picked plus released reaches the ordered quantity. For example,
      // ordered 10, released 3 and picked 7 gives 10 >= 10 and is refused, while picked 6 passes.
      double qtyOrdered = PickAndPackUnassignedManager.GetOrderedForLine(binBatch, absEntry, lineNum);
      double qtyRelease = PickAndPackUnassignedManager.GetRelQuantityForLine(binBatch, absEntry, lineNum);
      double qtyPicked = PickAndPackUnassignedManager.GetPickedQuantityForLine(binBatch, absEntry, lineNum, "");

      //Checking if something wasnt added by the other user
      if (qtyPicked + qtyRelease >= qtyOrdered)
        return ResponseTools.GetErrorResponse(Translator.Translate("Cannot pick more than is in pick list"));


      // Bin-enabled items get bin selection turned on and serial quantity editing turned off.
      if (item["BinEnabled"])
      {
        item["ShowBinSelection"] = true;
        item["EditSerQty"] = false;
      }
      // Both quantities start at zero so the scan that follows sets them.
      item["Quantity"] = 0;
      item["PreviousQuantity"] = 0;

      result.Content = new ObjectContent(typeof(BusinessItem), item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
      return result;
    }
  }
}
