/*
 * Two PUT endpoints for production orders: one writes a supplied quantity into a business item's
 * header and echoes the item back as JSON, and the other wraps a manually entered scan value with
 * the item and passes it to the controller's shared scanner method.
 */
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using System.Web.UI.WebControls;
using CylaLia.Core2;
using CylaLia.WebAPI.Model.Placeholders;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {
        [HttpPut]
        [Route("api/productionorders/setissuemaxqty")]
        public HttpResponseMessage UpdateAvailableStockQty([FromBody] BusinessItem value,double availableQty)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            // Set through the header indexer, so the JSON response carries availableQty under
            // StockQuantity.
            value.Header["StockQuantity"] = availableQty;
            response.Content = new ObjectContent(value.GetType(), value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/productionorders/ManualScanner")]
        public HttpResponseMessage ManualClickScanner([FromBody] BusinessItem value, string scannerValue = "")
        {
            // The typed value reaches scanner twice, as RawData characters and as the second
            // argument, and WMSFormId is fixed to manualClick.
            return scanner(new ScannerPlaceholder
            {
                BusinessItem = value,
                ScannerData = new ScannerData
                {
                    RawData = scannerValue.ToCharArray(),
                    WMSTransaction = -1,
                    WMSFormId = "manualClick"

                }

            }, scannerValue, "");
        }
    }
}
