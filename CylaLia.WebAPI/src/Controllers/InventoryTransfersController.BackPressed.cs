/*
 * Two PUT endpoints handle back navigation in an inventory transfer by resetting fields on the
 * posted BusinessItem and returning it as JSON with status OK. Neither reads nor writes storage;
 * the item itself carries the screen state between calls.
 */
using CylaLia.Base;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Extensions.Http;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Net.Http.Formatting;
using System.Web.Http.Description;
using CylaLia.Base.HttpTools;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter, SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut, Route("api/inventorytransfers/EditQtyBackPressed")]
        public HttpResponseMessage EditQtyBackPressed(BusinessItem item)
        {
            var wmsConnection = Request.GetWMSConnection();
            // Outside edit mode the item is returned unchanged.
            if (item["EditMode"])
            {
                // Restores the visibility flags saved under the matching Before keys.
                item["ShowSUOptions"] = item["ShowSUOptionsBefore"];
                item["ShowBinEntry"] = item["ShowBinEntryBefore"];
                item["ShowDistNumberSelection"] = item["ShowDistNumberSelectionBefore"];
                item["EditMode"] = false;
                item["ShowSerialEdit"] = false;
                // Clears the bin and distribution number choices so the next entry starts empty.
                item["BinCode"] = string.Empty;
                item["BinAbs"] = -1;
                item["DefaultBinCode"] = string.Empty;
                item["DistNumber"] = string.Empty;

            }
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // An explicit JSON formatter sends JSON whatever the request's Accept header says.
            result.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
            return result;
        }
        [HttpPut, Route("api/inventorytransfers/PutItemsBackPressed")]
        public HttpResponseMessage PutItemsBackPressed(BusinessItem item)
        {
            // Only the target bin is reset; every other field is echoed back as posted.
            item["ToBinAbs"] = -1;
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            result.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
            return result;
        }
    }
}
