/*
 * Endpoints that take business items posted by the client, adjust or check them, and either return
 * them as JSON or reject them by throwing. RefreshItemData finds the sub-item in the first posted
 * item whose WMSLineNum matches the second item's, copies its quantities into the second item and
 * rebuilds that item's children. ValidateClickNextNewSubLine returns no content when the item
 * passes the checks for its type. The two Show endpoints set button-visibility flags in the
 * header.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionReceiptController : BaseController
    {
        [HttpPut]
        [Route("api/SAPProductionReceipt/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Connection;

            // At least two items are required: index 0 supplies the sub-items and index 1 is the
            // row that is refreshed and returned.
            BusinessItem FirstItmRow = bItems.BusinessItems[0];
            BusinessItem ItmRowAdd = bItems.BusinessItems[1];

            int wmsLineNum = (int) ItmRowAdd["WMSLineNum"];

            // Only the first child's properties are searched. If no entry has a matching
            // WMSLineNum the result is null, and the copying below throws.
            SubBusinessItemContainer oQuantitySubItemFound = FirstItmRow.Childs[0].Properties
                .FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);

            ItmRowAdd["Quantity"] = oQuantitySubItemFound["Quantity"];
            ItmRowAdd["DisplayQty"] = oQuantitySubItemFound["DisplayQty"];

            // This runs after the quantities are copied, so it sees the updated values.
            BeforeAddNewSubLine(ItmRowAdd);

            // Clearing first leaves the row with exactly one child, built from the matched
            // sub-item.
            ItmRowAdd.Childs.Clear();
            ItmRowAdd.Childs.Add(GetChildsLine(connection, oQuantitySubItemFound));

            response.Content = new ObjectContent<BusinessItem>(ItmRowAdd, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/SAPProductionReceipt/ValidateClickNextNewSubLine")]
        public HttpResponseMessage ValidateClickNextNewSubLine(BusinessItem value)
        {
            // A 204 response means the checks passed; a failed check surfaces as a thrown
            // exception instead.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);
            WMSConnection connection = Connection;

            string itemType = (string) ((BusinessItemBase) value).Header["Type"];

            bool hasDistNumber = !string.IsNullOrEmpty(value["DistNumber"]);
            bool hasQuantity = value.Header["Quantity"] > 0;
            bool hasNoOfCreate = value.Header["NoOfCreate"] > 0;

            // Each type checks its own fields. For example, BN with Quantity 5 throws, while SN
            // with the same quantity passes because SN ignores Quantity. Types other than BN, SN
            // and None never throw.
            if (itemType.Equals("BN") && (hasDistNumber || hasQuantity || hasNoOfCreate))
                throw new Exception(Translator.Translate("You must pick last Item"));
            if ((itemType.Equals("SN") && (hasDistNumber || hasNoOfCreate)))
                throw new Exception(Translator.Translate("You must pick last Item"));
            if ((itemType.Equals("None") && (hasQuantity)))
                throw new Exception(Translator.Translate("You must pick last Item"));

            return response;
        }

        [HttpPut]
        [Route("api/SAPProductionReceipt/ShowBtnAutoCreation")]
        public HttpResponseMessage ShowBtnAutoCreation(BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Connection;

            value.Header["ShowBtnAutoCreation"] = true;
            value.Header["ShowBtnGoToNewSubLine"] = false;
            // The generate-last-batch option is only offered when Type compares equal to "BN".
            value.Header["ShowGenLastBatch"] = value.GetValue("Type", "").EqualsICIC("BN");

            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/SAPProductionReceipt/ShowBtnGoToNewSubLine")]
        public HttpResponseMessage ShowBtnGoToNewSubLine(BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Connection;

            bool itemWithCatchWeight = ItemsExtensions.IsCatchWeightItem(connection, value.GetValue("ItemCode", ""));

            value.Header["DistNumber"] = "";
            value.Header["ShowBtnGoToNewSubLine"] = true;
            value.Header["ShowBtnAutoCreation"] = false;
            value.Header["ShowGenLastBatch"] = false;
            // Only catch-weight items get this value. It is set on the item itself rather than in
            // the header.
            if (itemWithCatchWeight)
                value["QuantityCatchWeight"] = 1;

            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
