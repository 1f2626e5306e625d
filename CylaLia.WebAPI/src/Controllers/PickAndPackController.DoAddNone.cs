/*
 * Handles a PUT that prepares the scanning item for a none-quantity entry on one pick-list line.
 * It takes the pick list item and the scanning item from the placeholder and looks up the line's
 * ordered, rel and picked quantities. If those quantities leave nothing open, it returns a
 * translated error. Otherwise it returns the scanning item with its quantities zeroed, as JSON.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        [HttpPut]
        [Route("api/PickAndPack/DoAddNone")]
        public HttpResponseMessage DoAddNone(BusinessItemPlaceholder bis)
        {
            HttpResponseMessage Response = new HttpResponseMessage(HttpStatusCode.OK);
            // Index 0 must be the pick list and index 1 the scanning item, so fewer than two items
            // throws.
            BusinessItem PickAndPackBusinessItem = bis.BusinessItems[0];
            BusinessItem PickAndPackBusinessItemScanning = bis.BusinessItems[1];
            if (PickAndPackBusinessItemScanning["BinEnabled"]) {
                PickAndPackBusinessItemScanning["ShowBinSelection"] = true;
                PickAndPackBusinessItemScanning["EditNoneQty"] = false;
            }
            var pickAbsEntry = PickAndPackBusinessItemScanning.Header.GetValue<int>("PickAbsEntry");
            var pickLineNum = PickAndPackBusinessItemScanning.Header.GetValue<int>("PickLineNum");
            double Quantity = PickAndPackUnassignedManager.GetOrderedForLine(PickAndPackBusinessItem, pickAbsEntry, pickLineNum);
            double relQty = PickAndPackUnassignedManager.GetRelQuantityForLine(PickAndPackBusinessItem, pickAbsEntry, pickLineNum);
            double pickQty = PickAndPackUnassignedManager.GetPickedQuantityForLine(PickAndPackBusinessItem, pickAbsEntry, pickLineNum, "");
            // Without bins the rel quantity is ignored. For example, ordered 10, picked 6 and rel
            // 4 gives an error with bins (10 >= 10) but passes without them (6 < 10).
            if (!PickAndPackBusinessItemScanning.Header["BinEnabled"]) relQty = 0;
            if ((pickQty + relQty) >= Quantity)
                return ResponseTools.GetErrorResponse(Translator.Translate("Cannot pick more than is in pick list"));
            // Both the current and previous quantity start again from zero.
            PickAndPackBusinessItemScanning["Quantity"] = 0;
            PickAndPackBusinessItemScanning["PreviousQuantity"] = 0;
            Response.Content = new ObjectContent<BusinessItem>(PickAndPackBusinessItemScanning, new JsonMediaTypeFormatter());
            return Response;
        }
    }
}
