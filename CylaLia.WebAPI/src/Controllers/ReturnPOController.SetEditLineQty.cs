/*
 * Prepares a return line for quantity editing. It finds the sub-line matching subLineNum and
 * rejects a base-document line whose open quantity still equals its quantity. It then sets stock
 * for batch or serial items, optionally reads a quantity from scanned raw data, and copies the
 * sub-line's batch number and quantities onto the item before returning it as JSON.
 */
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Net.Http.Formatting;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Base;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Tools;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.Documents;

using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        private HttpResponseMessage SetEditLineQty(CylaLia.WebAPI.Model.BusinessItem.BusinessItem item, int subLineNum, BarcodeDecoder preferredDecoder, string scanValueRawData = "")
        {
            CylaLia.Connection.WMSConnection wmsConnection = Request.GetWMSConnection(true);
            // Only the first child is searched, and the first property whose LineId equals
            // subLineNum supplies all later sub-line values.
            var subBusinessLine = item.Childs[0].Properties.Where(prp => prp.Properties["LineId"] == subLineNum).FirstOrDefault();
            var transaction = item.GetTransactionWMS();

            // The check needs both conditions: the line came from a base document and its open
            // quantity still equals its full quantity.
            if (item["FromBaseDoc"] && (item["OpenQuantity"] == item["Quantity"]))
            {
                throw new Exception(Translator.Translate($"This line is already picked"));
            }
            string itemCode = item["ItemCode"];
            string itemType = ((BusinessItemBase)item).Header["Type"];
            string cardCode = item["CardCode"];
            string distNumber = subBusinessLine["DistNumber"];
            double subLineQuantity = subBusinessLine["Quantity"];
            double subLineOpenQuantity = subBusinessLine["OpenQuantity"];
            double enteredScanQuantity = 0;

            if (itemType.Equals("BN"))
            {
                item["EditBatchQty"] = true;
                // Batch stock is the on-hand quantity for this batch, read per bin using the
                // sub-line's BinAbs when bins are enabled, otherwise per warehouse using the
                // header's WhsCode.
                if (item["BinEnabled"])
                    item["StockQuantity"] = wmsConnection.BatchOnHandQuantityForBinsWithSU(transaction, distNumber, itemCode, subBusinessLine.Properties.GetValue<int>("BinAbs"), 1d);
                else
                    item["StockQuantity"] = wmsConnection.BatchOnHandQuantityForWhsWithSU(transaction, distNumber, itemCode, ((BusinessItemBase)item).Header.GetValue<string>("WhsCode"), 1d);
            }
            else if (itemType.Equals("SN"))
            {
                item["EditSerialQty"] = true;
                // A serial number always counts as a single unit of stock.
                item["StockQuantity"] = 1;
            }

            if (!string.IsNullOrEmpty(scanValueRawData))
            {
                // Falls back to the controller's Decoder when no preferred decoder is given.
                var decoder = (preferredDecoder == null ? Decoder : preferredDecoder);
                decoder.Parse(scanValueRawData);
                enteredScanQuantity = decoder.GetQuantity();
            }

            item["DistNumber"] = distNumber;
            item["Quantity"] = (subLineQuantity == 0 ? enteredScanQuantity : subLineQuantity);
            item["QuantityCatchWeight"] = subBusinessLine.GetValue<double>("QuantityCatchWeight", 1);
            item["PreviousQuantity"] = subLineQuantity;
            // Remaining open quantity after taking out the sub-line's quantity, floored at zero:
            // open 10 and quantity 4 give 6, while open 2 and quantity 4 give 0.
            item["OpenQuantity"] = (subLineOpenQuantity - subLineQuantity > 0) ? (subLineOpenQuantity - subLineQuantity) : 0;
            item["EditQty"] = true;
            item["SubLineNum"] = subLineNum;
            if (CustomConfiguration.ReadBoolValue("SerializationEnabled"))
            {
                // Serialization data on the item is cleared only when the SerializationEnabled
                // setting is true.
                SerializationTool.ClearSerializationData(item);
            }
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // The item is always written with the JSON formatter, whatever content type the
            // request asked for.
            result.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(item, new JsonMediaTypeFormatter());

            return result;

        }
    }
}
