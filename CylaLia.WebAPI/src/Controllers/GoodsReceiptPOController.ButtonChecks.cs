/*
 * Three PUT endpoints each take a BusinessItem, set display flags and some field values on it, and
 * return that same item as a JSON body with status 200. CheckForAutoPick sets AllowAutoPick from
 * the header Type code and whether a batch number, quantity or creation count is present. The
 * other two switch between the auto-creation and new-sub-line button states, each setting its own
 * flag true and the other false.
 */
using CylaLia.Base;
using System.Web.Mvc;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;


namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        [System.Web.Http.HttpPut, System.Web.Http.Route("api/GoodsReceiptPO/CheckForAutoPick")]
        public HttpResponseMessage CheckForAutoPick(BusinessItem value)
        {
            // Only "BN", "SN" and "None" can allow auto-pick; any other Type yields false. For
            // example, Type "SN" with only a nonzero Quantity gives false, because SN ignores
            // quantity.
            string managedBatch = value.Header["Type"];
            bool hasBatch = !string.IsNullOrEmpty(value["DistNumber"]);
            bool hasQty = value.Header["Quantity"] != 0;
            bool hasNoOfCreations = value.Header["NoOfCreate"] > 0;
            if (managedBatch.Equals("BN") && (hasBatch || hasQty || hasNoOfCreations))
                value["AllowAutoPick"] = true;
            else if (managedBatch.Equals("SN") && (hasBatch || hasNoOfCreations))
                value["AllowAutoPick"] = true;
            else if (managedBatch.Equals("None") && hasQty)
                value["AllowAutoPick"] = true;
            else
                value["AllowAutoPick"] = false;

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // The JSON formatter is passed in directly, so the body is serialized as JSON rather
            // than by content negotiation.
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }

        [System.Web.Http.HttpPut, System.Web.Http.Route("api/GoodsReceiptPO/ShowBtnAutoCreation")]
        public HttpResponseMessage ShowBtnAutoCreation(BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;

            value.Header["ShowBtnAutoCreation"] = true;
            value.Header["ShowBtnGoToNewSubLine"] = false;
            // For SN items ShowGenLastBatch is not reset here, so it keeps whatever value it
            // arrived with.
            if (value.Header["Type"] != "SN")
                value.Header["ShowGenLastBatch"] = true;

            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }
        [System.Web.Http.HttpPut, System.Web.Http.Route("api/GoodsReceiptPO/ShowBtnGoToNewSubLine")]
        public HttpResponseMessage ShowBtnGoToNewSubLine(BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;
            // Both conditions must hold: the connection reports the item as catch weight, and the
            // parent workflow matches "GOODSRECEIPTPO" through EqualsICIC.
            var isCatchWeightItem = conn.IsCatchWeightItem(value.GetValue<string>("ItemCode", ""))
                                && value.GetValue<string>("ParentWorkflowID", "").EqualsICIC("GOODSRECEIPTPO");
            string transUoM = value["UoM"];
            // Clears the header batch number and gives the button flags the reverse of
            // ShowBtnAutoCreation's settings, so the next sub-line starts with one creation.
            value.Header["DistNumber"] = "";
            value.Header["ShowBtnGoToNewSubLine"] = true;
            value.Header["ShowBtnAutoCreation"] = false;
            value.Header["ShowGenLastBatch"] = false;
            value["NoOfCreate"] = 1;
            if (isCatchWeightItem)
            {
                // If the transaction UoM differs from the item's inventory UoM, Quantity becomes
                // 1; otherwise QuantityCatchWeight does. Items that are not catch weight keep
                // their quantities.
                if (!transUoM.EqualsICIC(conn.GetInventoryUoM(value.GetValue<string>("ItemCode", ""))))
                    value["Quantity"] = 1;
                else
                    value["QuantityCatchWeight"] = 1;

            }

            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }
    }
}
