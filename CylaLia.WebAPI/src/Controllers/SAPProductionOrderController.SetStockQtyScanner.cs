/*
 * Handles a scanner PUT by copying the first two business items from the scanned placeholder into
 * a new placeholder and passing that to SetStockQty.
 */
namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.Base;
    using CylaLia.WebAPI.Model.Placeholders;
    using System.Web.Http;

    public partial class SAPProductionOrderController : BaseController
    {
        [HttpPut]
        [Route("api/SAPProductionOrder/setstockqtyscanner")]
        public IHttpActionResult SetStockQtyScanner(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            var placeHolders = new BusinessItemPlaceholder();
            // The payload needs at least two items; only the first two are copied, in their
            // original order, and any later ones are dropped.
            var businessItem = scannerData.PlaceHolder.BusinessItems[0];
            placeHolders.BusinessItems.Add(businessItem);
            var businessItemTo = scannerData.PlaceHolder.BusinessItems[1];
            placeHolders.BusinessItems.Add(businessItemTo);

            return SetStockQty(placeHolders);
        }
    }
}
