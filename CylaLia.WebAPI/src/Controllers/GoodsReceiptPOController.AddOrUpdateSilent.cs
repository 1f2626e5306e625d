/*
 * Accepts a posted business item, optionally refreshes its batch quantities and recalculates line
 * totals, strips user-field properties and DocEntry and DocNum from its children, then passes it
 * to the handler for its object type for a silent add-or-update.
 */
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.SAP;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        [HttpPost]
        [ActionName("AddOrUpdateSilent")]
        public dynamic Post(BusinessItem value, bool recalculate = false, bool refreshBatch = false)
        {
            // Both flags default to false, so by default the item is saved as posted apart from
            // the stripping below.
            if (refreshBatch) value.RefreshAllLinesBatchQuantityFromBatchesLine();
            if (recalculate) value.CalculateAndRefreshTotalLineQuantity();
            var handler = BusinessItemProperties.GetBusinessItemHandler(value.ObjectType);

            // Only child properties are stripped; the item's own top-level properties are left
            // unchanged.
            value.Childs.ForEach(p =>
            {
                p.Properties.ForEach(x =>
                {
                    x.RemoveAllKnownUserFieldProperties();
                    x.RemoveProperty("DocEntry");
                    x.RemoveProperty("DocNum");
                });
            });
            // The handler's result is returned as is.
            var returnValue = handler.AddOrUpdateBusinessItemSilent(value);
            return returnValue;
        }
    }
}
