/*
 * Handles PUT requests for production order quantity screens. It checks that a posted document
 * carries some quantity or license plates, recalculates a line's stock and open quantities after
 * an entry, and fills a line's extra field from a configurable SQL query. Both refresh endpoints
 * take a placeholder whose first business item is the parent document and whose second is the
 * edited line, which is matched to the parent's first child lines by WMSLineNum.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.SQL;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Xml.Serialization;
using NLog;
using System.Net.Http.Formatting;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class SAPProductionOrderController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Static, so one serializer per type is built once and shared by all controller instances
        /// and requests.
        /// </summary>
        private static XmlSerializer serWorkflow = new XmlSerializer(typeof(Workflow));
        private static XmlSerializer serBusinessobject = new XmlSerializer(typeof(BusinessObject));

        private static NLog.Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        [HttpPut]
        [Route("api/productionorders/checkdocdetails")]
        public HttpResponseMessage CheckDocDetails([FromBody] BusinessItem item)
        {
            WMSConnection businessConnection = this.Connection;

            // Only the first child's lines are checked, and an item without them is rejected
            // before the loop indexes Childs[0].
            if (item.Childs.Count == 0 || item.Childs[0].Properties.Count == 0)
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(Translator.Translate("There is no item available")) };

            bool val = true;
            // Validation passes once any line's sublines sum to a positive Quantity. If none do,
            // the document still passes when it carries at least one license plate.
            foreach (var prp in item.Childs[0].Properties)
            {
                if (prp.SubLines.Sum(x => (double)x.Properties["Quantity"]) > 0)
                {
                    val = false;
                    break;
                }
            }

            if (val)
                val = item.LicensePlates.Count == 0;

            if (val)
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(Translator.Translate("There must be at least one item with quantity greater than 0.")) };

            return new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter()) };
        }

        [HttpPut]
        [Route("api/productionorders/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
        {
            HttpResponseMessage res = new HttpResponseMessage(HttpStatusCode.OK);

            WMSConnection businessConnection = this.Connection;
            // Index 0 is the parent document and index 1 is the edited line. The parent line with
            // the same WMSLineNum supplies DisplayQty below.
            CylaLia.WebAPI.Model.BusinessItem.BusinessItem target = bItems.BusinessItems[0];
            CylaLia.WebAPI.Model.BusinessItem.BusinessItem source = bItems.BusinessItems[1];

            int wmsLineNum = source["WMSLineNum"];
            SubBusinessItemContainer prpSource = target.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
            
            // The entered quantity is booked off both stock and open quantity. Example: stock 10,
            // open 4 and quantity 6 give stock 4 and open -2, which the check below clamps to 0,
            // and Quantity then resets to 0 for the next entry.
            source["StockQuantity"] -= source["Quantity"];
            source["OpenQuantity"] -= source["Quantity"];

            if ((decimal)source["OpenQuantity"] < 0)
                source["OpenQuantity"] = 0d;

            source["Quantity"] = 0;
            source["DisplayQty"] = prpSource["DisplayQty"];
            source["QuantityCatchWeight"] = 1d;

            res.Content = new ObjectContent<BusinessItem>(source, new JsonMediaTypeFormatter());

            return res;
        }

        [HttpPut]
        [Route("api/productionorders/RefreshExtraField")]
        public HttpResponseMessage RefreshExtraField(BusinessItemPlaceholder bItems)
        {
            SetExtraFieldOnQtyScreen(bItems.BusinessItems[0], bItems.BusinessItems[1]);
            return bItems.BusinessItems[1].GetResponse(HttpStatusCode.OK);
        }

        private void SetExtraFieldOnQtyScreen(BusinessItem parent, BusinessItem value)
        {
            WMSConnection businessConnection = this.Connection;
            var queryString = this.CustomConfiguration.ReadValue("SAPProdIssuePickQtyExtraFieldSqlQuery");
            SubBusinessItemContainer rItem = parent.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == value.Header["WMSLineNum"]);
            // With no query configured, ExtraField is left as posted.
            if (!string.IsNullOrEmpty(queryString))
            {
                // Placeholders in the configured query are filled from the edited item, the
                // parent, the matched line and its user fields, and the single scalar result
                // becomes ExtraField.
                queryString = SQLTools.Manager.GetSQLQuery(businessConnection, queryString, value, parent, rItem, rItem.UserFields);
                value["ExtraField"] = businessConnection.ExecuteScalar<object>(queryString);
            }
        }
    }
}
