/*
 * Resets one return line after an edit and sends it back as JSON. It finds the line's matching
 * entry in the document by WMSLineNum and resets quantities one way for catch-weight items and
 * another way for all other items. Its children are then replaced by a single "BinData" group
 * holding that entry's sublines, each flagged Highlighted. DisplayPackQty is recomputed as done
 * over total, leaving out "STU" entries.
 */
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/Return/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems )
        {
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Connection;
            // The placeholder must carry the document at index 0 and the edited line at index 1.
            BusinessItem businessItem = bItems.BusinessItems[0];
            BusinessItem lineItem = bItems.BusinessItems[1];
            int wmsLineNum = lineItem["WMSLineNum"];
            // Searches only the document's first child; this is null when no entry shares the
            // line's WMSLineNum.
            SubBusinessItemContainer subBusinessItemContainer = businessItem.Childs[0].Properties.FirstOrDefault((SubBusinessItemContainer l) => l["WMSLineNum"] == wmsLineNum);
            string itemCode = lineItem["ItemCode"];
            if (ItemsExtensions.IsCatchWeightItem(connection, itemCode))
            {
                // The entered Quantity moves out of stock into PreviousQuantity and is taken off
                // OpenQuantity. For example, Stock 10, Previous 2, Open 5 and Quantity 3 give 7, 5
                // and 2.
                lineItem["StockQuantity"] -= lineItem["Quantity"];
                lineItem["PreviousQuantity"] += lineItem["Quantity"];
                lineItem["OpenQuantity"] -= lineItem["Quantity"];
                // An open amount that went negative is clamped to zero, e.g. Open 2 minus Quantity
                // 3.
                if ((decimal)lineItem["OpenQuantity"] < 0m)
                {
                    lineItem["OpenQuantity"] = 0.0;
                }
                lineItem["Quantity"] = 0;
                lineItem["DisplayQty"] = subBusinessItemContainer["DisplayQty"];
                lineItem["QuantityCatchWeight"] = 1.0;
            }
            else
            {
                // Other items: DistNumber is cleared, editing is turned off, Quantity is restored
                // from the matching entry, and the default return bin is looked up for the
                // warehouse and item.
                lineItem["DistNumber"] = "";
                lineItem["EditQty"] = false;
                lineItem["PreviousQuantity"] = 0.0;
                lineItem["Quantity"] = subBusinessItemContainer["Quantity"];
                lineItem["QuantityCatchWeight"] = 1.0;
                lineItem["DisplayQty"] = subBusinessItemContainer["DisplayQty"];
                lineItem["BinAbsEntry"] = Return.Manager.GetDefaultBinAbsToReturn(connection, lineItem["WhsCode"], lineItem["ItemCode"]);
            }
            SubBusinessItem subBusinessItem = new SubBusinessItem
            {
                Id = "BinData"
            };
            subBusinessItem.Properties.AddRange(subBusinessItemContainer.SubLines);
            subBusinessItem.Properties.ForEach(delegate (SubBusinessItemContainer itm)
            {
                // Highlighted is added only when missing, so an existing value is kept.
                if (!itm.Properties.Exists((BusinessProperty prp) => prp.Name.Equals("Highlighted")))
                {
                    itm.Properties.Add(new BusinessProperty
                    {
                        Name = "Highlighted",
                        Value = true
                    });
                }
            });
            // Clearing first leaves the line with the BinData group as its only child.
            lineItem.Childs.Clear();
            lineItem.Childs.Add(subBusinessItem);
            IEnumerable<SubBusinessItemContainer> queryable = from prp in subBusinessItem.Properties
                                where prp.Properties["DisplayQty"] != "STU"
                                select prp;
            double lineCount = queryable.Count();
            // An entry counts as done when OpenQuantity is at most Quantity. With four entries,
            // one of them "STU" and two done, the result is "2/3".
            double doneCount = (from prp in subBusinessItem.Properties
                           where prp.Properties["OpenQuantity"] <= prp.Properties["Quantity"] && prp.Properties["DisplayQty"] != "STU"
                           select prp).Count();
            lineItem["DisplayPackQty"] = string.Format("{0}/{1}", doneCount, lineCount);
            httpResponseMessage.Content = new ObjectContent<BusinessItem>(lineItem, new JsonMediaTypeFormatter());
            return httpResponseMessage;
        }
    }
}
