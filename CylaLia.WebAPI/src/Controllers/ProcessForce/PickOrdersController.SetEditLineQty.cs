/*
 * Prepares one sub-line of a pick order item for quantity editing and returns the item to the
 * client. The sub-line is looked up by LineId in the first child collection. Its batch or serial
 * number, quantity and open quantity are copied onto the item. Flags are set that choose the edit
 * mode and whether bin selection is shown. For batches, available stock comes from the
 * connection's on-hand figure, adjusted by the quantities already assigned on this item.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using NLog;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [Model.TimeActionFilter.TimeActionFilter]
    public partial class PickOrdersController : BaseController
    {
        [HttpPut]
        [Route("api/pickorders/SetEditLineQty1")]
        public HttpResponseMessage SetEditLineQty1(BusinessItem item, int subLineNum)
        {
            WMSConnection localConnection = this.Request.GetWMSConnection(true);
            // Only the first child collection is searched, and the first sub-line whose LineId
            // equals subLineNum is used.
            var selectedLine = item.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["LineId"] == subLineNum);
            string ItemCode = item["ItemCode"];
            string batchOrSerial = item.Header["Type"];
            string CardCode = item["CardCode"];
            string distNumber = selectedLine["DistNumber"];
            double quantity = selectedLine["Quantity"];
            double openQuantity = selectedLine["OpenQuantity"];
            // Totals all sub-lines sharing this batch or serial number, compared
            // case-insensitively, including the selected line itself.
            double sumOfQuantity = item.Childs[0]
                .Properties
                .Where(prp => prp.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase))
                .Sum(pr => (double)pr.Properties["Quantity"]);
            // Bin selection is shown only when bins are enabled and the line has no location yet.
            if (item["BinEnabled"] && string.IsNullOrEmpty(selectedLine["Location"]))
            {
                item["ShowBinSelection"] = true;
            }
            else { item["ShowBinSelection"] = false; }
            if (batchOrSerial.Equals("BN"))
            {
                item["EditBatchQty"] = true;
                // Stock allocated elsewhere on this item is removed, but this line's own share is
                // added back: on hand 10, sum 6 including this line's 2, gives 10 - 6 + 2 = 6.
                item["StockQuantity"] = (localConnection.ReturnAvailableBatchOnHandQTy(ItemCode, CardCode, distNumber) - sumOfQuantity) + quantity;
            }
            else if (batchOrSerial.Equals("SN"))
            {
                item["EditSerialQty"] = true;
                // A serial number is a single unit, so at most 1 can be picked.
                item["StockQuantity"] = 1;
            }
            else { item["EditNoneQty"] = true; }
            item["DistNumber"] = distNumber;
            item["Quantity"] = quantity;
            item["PreviousQuantity"] = quantity;
            // Clamped at zero: open 5 with quantity 2 gives 3, and open 5 with quantity 7 gives 0.
            item["OpenQuantity"] = openQuantity - quantity > 0 ? openQuantity - quantity : 0;
            item["QuantityCatchWeight"] = selectedLine.GetValue<double>("QuantityCatchWeight", 0d);
            item["EditQty"] = true;
            item["SubLineNum"] = subLineNum;

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
