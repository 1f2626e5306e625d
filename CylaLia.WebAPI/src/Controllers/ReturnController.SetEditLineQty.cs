/*
 * Prepares a return line for quantity editing through an HTTP PUT. The sub-line whose LineId
 * equals subLineNum is taken from the item's first child. The code copies its batch or serial
 * number and quantities onto the item and sets flags choosing the edit mode from the header Type.
 * For batches it also asks the warehouse connection for available stock. The changed item is sent
 * back as JSON with status OK.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Transactions;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        [Route("api/Return/SetEditLineQty")]
        [HttpPut]
        public HttpResponseMessage SetEditLineQty(BusinessItem item, int subLineNum)
        {
            var warehouseconnection = this.Request.GetWMSConnection(true);
            // If no sub-line has that LineId, subcontainer is null and the indexer reads below
            // fail, so subLineNum must match an existing LineId.
            SubBusinessItemContainer subcontainer = item.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["LineId"] == subLineNum);

            // Editing is refused only for base-document lines whose OpenQuantity equals Quantity.
            if (item["FromBaseDoc"] && subcontainer["OpenQuantity"] == subcontainer["Quantity"])
                throw new Exception(this.Translator.Translate(string.Format("This line is already picked", Array.Empty<object>())));

            string itemCode = item["ItemCode"];
            string type = ((BusinessItemBase)item).Header["Type"];
            string cardCode = item["CardCode"];
            string distNumber = subcontainer["DistNumber"];
            double qty = subcontainer["Quantity"];
            double openQty = subcontainer["OpenQuantity"];
            // Adds up the Quantity of every sub-line in the first child that carries the same
            // DistNumber, ignoring case.
            double sumQty = item.Childs[0].Properties.Where(prp => prp.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).Sum(pr => (double)pr.Properties["Quantity"]);

            // Bin selection is offered only when bins are enabled and this sub-line has no
            // Location yet.
            if (item["BinEnabled"] && string.IsNullOrEmpty(subcontainer["Location"])) item["ShowBinSelection"] = true; else item["ShowBinSelection"] = false;

            if (type.Equals("BN"))
            {
                item["EditBatchQty"] = true;
                item["StockQuantity"] = warehouseconnection.ReturnAvailableBatchOnHandQTy(itemCode, cardCode, distNumber) - sumQty + qty;
            }
            else if (type.Equals("SN"))
            {
                item["EditSerialQty"] = true;
                item["StockQuantity"] = 1;
            }
            else
            {
                item["EditNoneQty"] = true;
            }
            
            item["DistNumber"] = distNumber;
            item["Quantity"] = qty;
            item["PreviousQuantity"] = qty;
            // The result is clamped at zero: open 5 and qty 2 gives 3, while open 2 and qty 5
            // gives 0.
            item["OpenQuantity"] = (openQty - qty > 0) ? (double)openQty - (double)qty : 0;
            item["QuantityCatchWeight"] = subcontainer.GetValue<double>("QuantityCatchWeight", 0.0);
            item["EditQty"] = true;
            item["SubLineNum"] = subLineNum;
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = (HttpContent)new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
