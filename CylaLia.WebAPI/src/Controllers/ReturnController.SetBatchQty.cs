/*
 * Two PUT actions of the return workflow each take a business item, set flags or quantities on it,
 * and send it back as JSON with status 200. DoAddNone checks a line before it is added, while
 * SetBatchQty works out how much of one batch can still be entered. SetBatchQty reads the source
 * document and the current line from positions 0 and 1 of the placeholder's item list.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        #region Documents Actions

        [HttpPut]
        [Route("api/Return/DoAddNone")]
        public HttpResponseMessage DoAddNone(BusinessItem bi)
        {
            var returnValue = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;
            // Cleared on every call before the checks below.
            bi["EditNoneQty"] = false;

            // A default return bin of 0 means none is set for this warehouse and item, so the
            // client is asked to pick a bin.
            if (bi["BinEnabled"] && Return.Manager.GetDefaultBinAbsToReturn(connection, bi["WhsCode"], bi["ItemCode"]) == 0)
                bi["ShowBinSelection"] = true;

            // A line copied from a base document is rejected once its open quantity equals its
            // quantity.
            if (bi["FromBaseDoc"] && bi["OpenQuantity"] == bi["Quantity"])
                throw new Exception(Translator.Translate($"This line is already picked"));

            returnValue.Content = new ObjectContent(typeof(BusinessItem), bi, new JsonMediaTypeFormatter());
            return returnValue;
        }

        [HttpPut]
        [Route("api/Return/SetBatchQty")]
        public HttpResponseMessage SetBatchQty(BusinessItemPlaceholder bi)
        {
            var returnValue = new HttpResponseMessage(HttpStatusCode.OK);

            // A new connection is forced rather than reusing an existing one.
            var wmsConnection = Request.GetWMSConnection(forceNewConnection: true);

            var sourceBI = bi.BusinessItems[0];

            var currentBusinessItem = bi.BusinessItems[1];

            var item = (string)currentBusinessItem["CardCode"];
            var itemcod = (string)currentBusinessItem["ItemCode"];
            var distNumber = (string)currentBusinessItem["DistNumber"];
            var whs = (string)currentBusinessItem["WhsCode"];

            // Sums Quantity over the first child's entries whose DistNumber matches
            // case-insensitively; with no match the sum is 0.
            double availableQtyOnHand = 0, qtyFromLines = currentBusinessItem.Childs[0].Properties.Where(prp => prp.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).Sum(pr => (double)pr.Properties["Quantity"]);

            availableQtyOnHand = wmsConnection.ReturnAvailableBatchOnHandQTy(itemcod, item, distNumber);
            // Quantity already used in the source document's lines is subtracted, e.g. 10 on hand
            // minus 4 gives 6.
            availableQtyOnHand -= CylaLia.Base.Tools.BatchTools.Manager.BatchQtyExistInLines(sourceBI, itemcod, whs, distNumber);

            currentBusinessItem["PreviousQuantity"] = qtyFromLines;
            currentBusinessItem["StockQuantity"] = availableQtyOnHand;

            // The configuration flag decides whether Quantity starts at the available stock or at
            // zero.
            if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                currentBusinessItem["Quantity"] = currentBusinessItem["StockQuantity"];
            else currentBusinessItem["Quantity"] = 0;
            returnValue.Content = new ObjectContent(typeof(BusinessItem), currentBusinessItem, new JsonMediaTypeFormatter());
            return returnValue;
        }
        #endregion
    }
}
