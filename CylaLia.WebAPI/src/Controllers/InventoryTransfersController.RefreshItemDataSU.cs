/*
 * Three PUT actions edit a document through the business-object cache service: each swaps the
 * posted item for the one GetCachedBO returns, changes it and sends it back as JSON. The first two
 * receive a two-item list, the document first and an operation item second, whose WMSLineNum picks
 * a line in the document's first child collection. RefreshItemDataSU recomputes that line's
 * quantities and answers 204 No Content unless DocumentType is SU. RenumerateAfterDeleteItem
 * renumbers the line's sub-collections, and ClearFilter blanks the scanner filter; both store the
 * item with UpdateBO and return ThinnerBO's result.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API;
using CylaLia.WMS.API.BOCache;
using OpenNETCF;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// Writes one posted sub-quantity into the chosen line, rebuilds the line total and display
        /// text, and returns the whole document.
        /// </summary>
        [HttpPut]
        [Route("api/inventorytransfers/RefreshItemDataSU")]
        public HttpResponseMessage RefreshItemDataSU(BusinessItemPlaceholder bItems)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var wmsConnection = Connection;
            var editedBusinessItem = bItems.BusinessItems[0];
            var BOCache = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            editedBusinessItem = BOCache.GetCachedBO(editedBusinessItem);
            var operationInfo = bItems.BusinessItems[1];
            int wmsLineNum = operationInfo["WMSLineNum"];

            var docLine = editedBusinessItem.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);

            // A missing DocumentType defaults to an empty string, which fails the EqualsICIC check
            // and leads to the NoContent reply.
            if (editedBusinessItem.GetValue<string>("DocumentType", String.Empty).EqualsICIC("SU"))
            {
                var manageType = docLine.GetValue<string>("ManageType");
                var whsCode = docLine.GetValue<string>("WhsCode");
                // BinEnabled on the line's warehouse decides whether bin allocations are edited as
                // well.
                var warehouseCase = wmsConnection.BinEnabled(whsCode);
                SubBusinessItemContainer SubLine = null;

                // With ManageType N the quantity is held per bin, or directly on the line when
                // bins are off.
                if (manageType.EqualsICIC("N"))
                {
                    var Qty = operationInfo.GetValue<double>("Quantity",0);
                    double totalSubLineQty = 0;

                    if (warehouseCase)
                    {
                        SubLine = docLine.BinAllocations.FirstOrDefault(k => k["BinAbsEntry"] == operationInfo["BinAbs"]);
                        SubLine["Quantity"] = Qty;
                        // The line total is the sum over all bin allocations. For example, bins at
                        // 2 and 5 with the first edited to 4 give a line quantity of 9.
                        totalSubLineQty = docLine.BinAllocations.Sum(k => k.GetValue<double>("Quantity"));
                    }
                    else
                        totalSubLineQty = Qty;

                    // Without bins, the posted quantity becomes the line quantity as it is.
                    docLine["Quantity"] = totalSubLineQty;
                }
                else
                {
                    // For other manage types, SubLineNum, which defaults to 0, selects the
                    // sub-line by LineId.
                    int subLineNum = operationInfo.GetValue<int>("SubLineNum",0);
                    var SubLines = docLine.SubLines.FirstOrDefault(k => k["LineId"] == subLineNum);
                    var Qty = operationInfo.GetValue<double>("Quantity", 0);
                    SubLines["Quantity"] = Qty;

                    if (warehouseCase)
                    {
                        // The bin allocation is matched by the same LineId number as the sub-line.
                        SubLine = docLine.BinAllocations.FirstOrDefault(k => k["LineId"] == subLineNum);
                        SubLine["Quantity"] = Qty;
                    }
                    // In this branch the total comes from sub-lines, not bin allocations.
                    var totalSubLinesQty = docLine.SubLines.Sum(k => k.GetValue<double>("Quantity"));

                    docLine["Quantity"] = totalSubLinesQty;
                }
                // DisplayQty reads quantity over ordered, both in the configured quantity format.
                // For example, 3 and 10 give "3/10", and a missing Ordered shows as 0.
                docLine["DisplayQty"] = string.Format("{0}/{1}",
                    docLine.GetValue<double>("Quantity").ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo),
                    docLine.GetValue<double>("Ordered",0).ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)
                    );
            }
            else
            {
                return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NoContent);
            }

            response.Content = new ObjectContent<BusinessItem>(editedBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }

        /// <summary>
        /// Renumbers the chosen line's sub-lines, batch numbers and bin allocations with
        /// DocumentsTools.RenumerateLines, then stores the document.
        /// </summary>
        [HttpPut]
        [Route("api/inventorytransfers/RenumerateAfterDeleteItem")]
        public HttpResponseMessage RenumerateAfterDeleteItem(BusinessItemPlaceholder bItems)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var wmsConnection = Connection;
            var editedBusinessItem = bItems.BusinessItems[0];
            var BOCache = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            editedBusinessItem = BOCache.GetCachedBO(editedBusinessItem);
            var operationInfo = bItems.BusinessItems[1];
            int wmsLineNum = operationInfo["WMSLineNum"];
            var docLine = editedBusinessItem.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
            DocumentsTools.RenumerateLines(docLine.SubLines);
            DocumentsTools.RenumerateLines(docLine.BatchNumbers);
            DocumentsTools.RenumerateLines(docLine.BinAllocations);
            // UpdateBO receives the item before ThinnerBO runs; only the response carries
            // ThinnerBO's result.
            BOCache.UpdateBO(editedBusinessItem);
            editedBusinessItem = BOCache.ThinnerBO(editedBusinessItem);
            response.Content = new ObjectContent<BusinessItem>(editedBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/inventorytransfer/clearfilter")]
        public HttpResponseMessage ClearFilter([FromBody]BusinessItem value)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var BOCache = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            value = BOCache.GetCachedBO(value);
            // Takes no operation item, so only this document-level field changes before the item
            // is stored.
            value["FilterValueFromScanner"] = "";
            BOCache.UpdateBO(value);
            value = BOCache.ThinnerBO(value);
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
