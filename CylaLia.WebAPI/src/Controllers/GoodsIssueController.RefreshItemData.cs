/*
 * Resets one goods-issue line and rebuilds its child data from storage-unit license plates. The
 * first posted item is the base document and the second is the line being refreshed, matched to
 * the base's first child list by WMSLineNum. The line's quantity is taken out of its stock
 * quantity and zeroed, and its child list is replaced by one built through GetChildsLine and
 * GetSelectedItemSUs. The updated line is returned as JSON with status OK.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        [HttpPut]
        [Route("api/goodsIssue/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            var connection            = Connection;
            // BusinessItems needs at least two entries: index 0 is the base, index 1 the line.
            var baseBusinessItem      = bItems.BusinessItems[0];
            var businessItem          = bItems.BusinessItems[1];
            int businessItemWMSLineNum = businessItem["WMSLineNum"];
            // Only the base's first child list is searched.
            var childSubBusinessItem = ((List<SubBusinessItem>)baseBusinessItem.Childs)[0].Properties
                .FirstOrDefault(l => l["WMSLineNum"] == businessItemWMSLineNum);

            // With stock 10 and quantity 4, the line ends with stock 6 and quantity 0.
            businessItem["StockQuantity"] -= businessItem["Quantity"];
            businessItem["Quantity"] = 0;
            businessItem["DisplayQty"] = childSubBusinessItem["DisplayQty"];
            businessItem["QuantityCatchWeight"] = 1.0;

            ((List<SubBusinessItem>)businessItem.Childs).Clear();
            var childsLine = GetChildsLine(connection, childSubBusinessItem);
            string itemCode = childSubBusinessItem["ItemCode"];
            string whsCode  = childSubBusinessItem["WhsCode"];
            var suTools  = new SUTools();
            // Keeps only the base's license plates that hold this item in this warehouse.
            var selectedItemLicensePlates = suTools
                .GetLicensePlateFromShortValue(connection, baseBusinessItem.LicensePlates, true)
                .Where(lpl => lpl.IsItemInSU(itemCode, whsCode, true))
                .ToList();

            // childsLine is added to the cleared Childs list only after this call.
            GetSelectedItemSUs(baseBusinessItem, childSubBusinessItem["ItemCode"], whsCode, childsLine, Connection,
                selectedItemLicensePlates);
            ((List<SubBusinessItem>)businessItem.Childs).Add(childsLine);
            response.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());

            return response;
        }
    }
}
