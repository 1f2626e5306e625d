/*
 * Handles a PUT that drops a temporary line from a cached business object and returns the result
 * as JSON. The first posted item is swapped for its cached copy through the cache service, and the
 * second may carry a TmpItemWmsLineNum header naming the line to drop. The line is looked up by
 * its WMSLineNum in the first child's property list, and the object is then written back to the
 * cache.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using HttpTools = CylaLia.Base.HttpTools;


namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPut]
        [Route("api/inventoryTransfers/ClearTmpItem")]
        public HttpResponseMessage ClearTmpItem([FromBody] BusinessItemPlaceholder items)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            BusinessItem bid = items.BusinessItems[0];
            BusinessItem biBridgeInventoryTransferWmsCacheData = items.BusinessItems[1];
            var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            bid = boCacheService.GetCachedBO(bid);
            // -1 means no line number was sent; in that case nothing is removed, but the object is
            // still written back and returned.
            int tmpItemWmsLineNum = -1;
            if (biBridgeInventoryTransferWmsCacheData.Header.Exists(k => k.Name.EqualsICIC("TmpItemWmsLineNum")))
            {
                tmpItemWmsLineNum = biBridgeInventoryTransferWmsCacheData["TmpItemWmsLineNum"];
            }
            if (tmpItemWmsLineNum != -1)
            {
                // Only the first line whose WMSLineNum matches is removed; if none matches, the
                // object is left as it was.
                SubBusinessItemContainer tmpLine = bid.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == tmpItemWmsLineNum);

                if (tmpLine != null) bid.Childs[0].Properties.Remove(tmpLine);

            }

            // The cache is updated before ThinnerBO runs, so it stores the object before it is
            // thinned for the response.
            boCacheService.UpdateBO(bid);
            bid = boCacheService.ThinnerBO(bid);
            response.Content = new ObjectContent<BusinessItem>(bid, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
