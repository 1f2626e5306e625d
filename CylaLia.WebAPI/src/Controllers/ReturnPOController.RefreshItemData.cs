/*
 * Reloads one return purchase order line from data the client sends and returns the updated line
 * as JSON. The first business item is the header, and the second is the line. The line's
 * WMSLineNum picks the matching serial/batch entry from the header's first child. Quantities are
 * reset one way for catch-weight items and another way for all other items. The line's children
 * are then replaced by a single "BinData" sub-item built from that entry's sub-lines, and a
 * done/total pack counter is computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        #region HttpPut
        [HttpPut]
        [Route("api/ReturnPO/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The payload needs at least two business items: index 0 is the header and index 1 is
            // the line.
            var headerLine = bItems.BusinessItems[0];
            var item = bItems.BusinessItems[1];
            int wmsLineNum = item["WMSLineNum"];

            var serialBatch = headerLine.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
            string itmCode = item["ItemCode"];
            if (Connection.IsCatchWeightItem(itmCode))
            {
                // Moves the entered quantity into PreviousQuantity. For example, Stock 10,
                // Quantity 3, Open 2 gives Stock 7, Previous +3 and Open −1, which the check below
                // raises to 0.
                item["StockQuantity"] -= item["Quantity"];
                item["PreviousQuantity"] += item["Quantity"];
                item["OpenQuantity"] -= item["Quantity"];
                if ((decimal)item["OpenQuantity"] < 0)
                    item["OpenQuantity"] = 0.0;
                item["Quantity"] = 0;
                item["DisplayQty"] = serialBatch["DisplayQty"];
                item["QuantityCatchWeight"] = 1.0;
            }
            else
            {
                item["DistNumber"] = "";
                item["EditQty"] = false;
                item["PreviousQuantity"] = 0.0;
                item["Quantity"] = serialBatch["Quantity"];
                item["OpenQuantity"] = serialBatch["OpenQuantity"];
                item["DisplayQty"] = serialBatch["DisplayQty"];
                if (item["BinEnabled"])
                {
                    // Clears the chosen bin so the client must pick a bin again.
                    item["BinAbsEntry"] = 0;
                    item["ShowBinSelection"] = true;
                }
            }

            SubBusinessItem subBusinessItem = new SubBusinessItem()
            {
                Id = "BinData"
            };
            subBusinessItem.Properties.AddRange((IEnumerable<SubBusinessItemContainer>)(serialBatch.SubLines));
            subBusinessItem.Properties.ForEach(itm =>
            {
                // Adds Highlighted only when it is missing, so a sub-line never carries the
                // property twice.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                    itm.Properties.Add(new BusinessProperty()
                    {
                        Name = "Highlighted",
                        Value = true
                    });
            });
            // Clearing first leaves BinData as the line's only child.
            item.Childs.Clear();
            item.Childs.Add(subBusinessItem);

            double OpenCnt = subBusinessItem.Properties.Where(prp => prp.GetValue("DisplayQty", "") != "STU").Count();
            // Sub-lines whose DisplayQty is "STU" are left out of both counts. For example, three
            // other sub-lines with two of them fully picked give "2/3".
            double Cnt = subBusinessItem.Properties.Where(prp => prp.GetValue("OpenQuantity", 0.0) <= prp.Properties["Quantity"] && prp.GetValue("DisplayQty", "") != "STU").Count();

            item["DisplayPackQty"] = string.Format("{0}/{1}", Cnt, OpenCnt);
            response.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/ReturnPO/SetEditLineQty")]
        [SupportedScanningSegments(new string[] { "Quantity" })]
        public HttpResponseMessage SetEditLineQty(BusinessItem item, int subLineNum, string scanValueRawData = "") => SetEditLineQty(item, subLineNum, null, scanValueRawData);
        #endregion
    }
}
