
/*
 * Two PUT endpoints that take business items from the client, adjust a few fields and return one
 * item as JSON. backShowWarehouses makes sure the item's ShowWarehouses header flag is true.
 * setputqty takes a parent document and a child item. It swaps the parent for its copy in the
 * business-object cache, then finds the line with the given WMSLineNum in the parent's first two
 * Childs collections. From those lines' batch sublines it fills the child's quantity fields.
 */
using FormattingSapSettings = CylaLia.Tools.WMSConfiguration.FormattingSapSettings;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : CylaLia.Base.BaseController
    {
        [HttpPut, Route("api/inventorytransfers/backShowWarehouses")]
        public HttpResponseMessage backShowWarehouses(BusinessItem value)
        {
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);

            // The flag is written only when it reads false, so the item always returns with
            // ShowWarehouses true and its other header values untouched.
            if (!((BusinessItemBase)value).Header["ShowWarehouses"])
                ((BusinessItemBase)value).Header["ShowWarehouses"] = true;

            httpResponseMessage.Content = (HttpContent)new ObjectContent<BusinessItem>(value, (MediaTypeFormatter)new JsonMediaTypeFormatter());
            
            return httpResponseMessage;
        }

        [HttpPut, Route("api/inventorytransfers/putbatches/setqty", Name = "putbatchessetqty")]
        public HttpResponseMessage setputqty(BusinessItemPlaceholder bItems, int wmsLineNum, string batch, double availableQty)
        {
            // Index 0 must be the parent document and index 1 the item that is updated and
            // returned.
            BusinessItem parent = bItems.BusinessItems[0];

            var cacheService = RootWorkItem.Services.Get<IBOCacheService>();

            // Line lookups below read the cached document, not the copy the client sent.
            parent = cacheService.GetCachedBO(parent);

            BusinessItem child = bItems.BusinessItems[1];
            // Childs[0] supplies the to-pick batch totals and Childs[1] the open-document batch
            // totals, both matched on the same WMSLineNum.
            SubBusinessItemContainer parentLine = ((List<SubBusinessItem>)parent.Childs)[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);

            SubBusinessItemContainer childLine = ((List<SubBusinessItem>)parent.Childs)[1]
                .Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
            // StockQuantity is set even when no line matches.
            child["StockQuantity"] = (object)availableQty;
            if (childLine != null)
            {
                var batches = childLine.SubLines.Where(btn => btn["DistNumber"].Equals(batch, StringComparison.InvariantCultureIgnoreCase));
                // Batch numbers match ignoring case, and all matching sublines' Quantity values
                // are summed.
                double qtyToPickByParentBatch = parentLine.SubLines.Where(btn => btn["DistNumber"].Equals(batch, StringComparison.InvariantCultureIgnoreCase)).Sum(bt => bt.Properties.GetValue<double>("Quantity"));
                if (batches != null)
                {
                    double openDocBatchQty = batches.Sum(btn => btn.Properties.GetValue<double>("Quantity"));
                    WMSConnection connection = Request.GetWMSConnection(true);
                    // With open batch quantities 3 and 2 against a to-pick total of 8, DisplayQty
                    // becomes "5/8", formatted with the configured quantity format.
                    child["DisplayQty"] = $"{openDocBatchQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{qtyToPickByParentBatch.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                    child["OpenQuantity"] = openDocBatchQty;
                }
            }
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ObjectContent<BusinessItem>(child, (MediaTypeFormatter)new JsonMediaTypeFormatter())
            };
        }
    }
}
