/*
 * Answers a PUT carrying two business items, the request document and a batch result line, and
 * returns that result line as JSON with the batch figures filled in. It totals the quantity
 * already entered for the batch and bin and reads on-hand stock by bin or by warehouse. It then
 * subtracts what the request's lines already use, sets the default quantity from configuration and
 * can clear serialization data.
 */
using System;
using CylaLia.Base.Extensions.Warehouse;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;

using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {

        #region SetSerialBatchNumbers

        [HttpPut]
        [Route("api/ReturnPO/SetBatchQty")]
        public HttpResponseMessage SetBatchQty(BusinessItemPlaceholder bi)
        {
            HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.OK);

            var wmsConnection = Request.GetWMSConnection();

            // The body must hold at least two items: index 0 is the request document, index 1 the
            // line sent back.
            BusinessItem requestBi = bi.BusinessItems[0];
            BusinessItem result = bi.BusinessItems[1];

            var transaction = requestBi.GetTransactionWMS();

            string whsCode = result["WhsCode"];
            string cardCode = result["CardCode"];
            string itemCode = result["ItemCode"];
            string distNumber = result["DistNumber"];
            int binAbs = result["BinAbsEntry"];
            var binEnabled = wmsConnection.BinEnabled(whsCode);

            // Needs at least one child on the result; sums matching entries, e.g. 3 and 2 give 5.
            var prevQty = result.Childs[0].Properties.Where(prp => prp.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase) && prp.Properties["BinAbs"] == binAbs).Sum(pr => (double)pr.Properties["Quantity"]);

            result["PreviousQuantity"] = prevQty;



            double stockQty = 0;


            // The stock source depends on whether the warehouse uses bins.
            if (binEnabled)
            {
                stockQty = wmsConnection.BatchOnHandQuantityForBin(transaction, distNumber, itemCode, binAbs);
            }
            else
            {
                stockQty = wmsConnection.BatchOnHandQuantityForWhs(transaction, distNumber, itemCode, whsCode);
            }

            // On-hand stock of 10 with 4 already in lines leaves 6.
            if (requestBi.Childs.Count > 0)
                stockQty -= BatchTools.Manager.BatchQtyExistInLines(requestBi, itemCode, whsCode, distNumber, binAbs, false);


            result["StockQuantity"] = stockQty;
            // Quantity becomes the available stock or zero, depending on this setting.
            if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                result["Quantity"] = result["StockQuantity"];
            else
                result["Quantity"] = 0;
            if (CustomConfiguration.ReadBoolValue("SerializationEnabled"))
            {
                SerializationTool.ClearSerializationData(result);
            }

            message.Content = new ObjectContent<BusinessItem>(result, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return message;
        }
        #endregion SetSerialBatchNumbers

    }
}
