/*
 * Refreshes one pick-and-pack line after a quantity change. The request body holds two business
 * items: the first is the sub document and the second is the pick-and-pack item. The sub document
 * line with the matching WMSLineNum drives quantity updates, which differ for catch-weight items,
 * scanned input and manual edits. The item's children are then replaced by a single "BinData" list
 * of bin sublines, filtered by line number, area code and zero quantities, and display counters
 * are recomputed. Each return path answers 200 with the pick-and-pack item as JSON.
 */
using System;
using System.Collections.Generic;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools.Extensions;
using System.Xml;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class PickAndPackController : BaseController
    {
        [HttpPut]
        [Route("api/pickandpack/refreshItemData")]
        public HttpResponseMessage refreshItemData(BusinessItemPlaceholder bItems, bool scanned = false)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Request.GetWMSConnection();
            BusinessItem subDocument = bItems.BusinessItems[0];// sub doc
            BusinessItem pickAndPackItem = bItems.BusinessItems[1];// pick and pack


            // The default of -1 means no line number; an OverriteWMSLineNum header on the sub
            // document takes precedence when present.
            var WMSLineNum = pickAndPackItem.GetValue<int>("WMSLineNum", -1);

            if (subDocument.Header.Exists(k => k.Name.EqualsICIC("OverriteWMSLineNum")))
                WMSLineNum = subDocument["OverriteWMSLineNum"];

            // Without a line number nothing can be matched, so the item is returned unchanged.
            if (WMSLineNum == -1)
            {
                result.Content = new ObjectContent<BusinessItem>(pickAndPackItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return result;
            }

            // This flag comes from the WorkflowFromSU header and is false when absent; later it
            // decides how bin sublines are filtered, independently of the item-master catch-weight
            // check below.
            var isCatchWeight = pickAndPackItem.Header.Exists(k => k.Name.EqualsICIC("WorkflowFromSU")) ? pickAndPackItem["WorkflowFromSU"] : false;
            // Only the first child of the sub document is searched; no match leaves an empty item
            // code.
            var selectedLine = subDocument.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == WMSLineNum);
            string itemCode = selectedLine != null ?  selectedLine["ItemCode"] : string.Empty; //WE DO NOT KNOW IF IT IS FROM OPEN QTY OR BATCH CW
            
            if (Tools.Extensions.ItemsExtensions.IsCatchWeightItem(this.Connection, itemCode)) //CW
            {

                // When the sales unit comes from the base document, Quantity is divided by
                // NumPerMsr and rounded away from zero to QtyPrecision, e.g. 12 / 6 = 2; a zero
                // factor skips the conversion.
                var baseValues = pickAndPackItem.GetValue<bool>("SalesUoMFromBaseDocument", false);
                if (baseValues)
                {
                    var numPerMsr = pickAndPackItem.GetValue<double>("NumPerMsr", 1);
                    if (baseValues && numPerMsr != 0)
                        pickAndPackItem["Quantity"] = Math.Round(pickAndPackItem["Quantity"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                }

                // The picked quantity leaves stock and open quantity, and the open quantity is
                // clamped at zero. Quantity is then reset so the next entry starts from zero.
                pickAndPackItem["StockQuantity"] -= pickAndPackItem["Quantity"];

                pickAndPackItem["PreviousQuantity"] = 0.0;

                pickAndPackItem["OpenQuantity"] -= pickAndPackItem["Quantity"];

                if((decimal)pickAndPackItem["OpenQuantity"] < 0)
                    pickAndPackItem["OpenQuantity"] = 0.0;

                pickAndPackItem["Quantity"] = 0;
                pickAndPackItem["DisplayQty"] = selectedLine["DisplayQty"];
                pickAndPackItem["QuantityCatchWeight"] = 1.0;

                if(baseValues)
                    UpdateValuesFromBase(pickAndPackItem);

            }
            else //NOT CATCH WEIGHT
            {
                // Non-catch-weight lines need a matched line, otherwise the item is returned
                // unchanged.
                if (selectedLine == null)
                {
                    result.Content = new ObjectContent<BusinessItem>(pickAndPackItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return result;
                }
                // Scanned input deducts only the change since the last refresh: Quantity 5 with
                // PreviousQuantity 3 lowers stock and open quantity by 2 each. PreviousQuantity
                // then takes the line's Quantity for the next delta.
                if (scanned)
                {
                    pickAndPackItem["StockQuantity"] -= (pickAndPackItem["Quantity"] - pickAndPackItem["PreviousQuantity"]);

                    pickAndPackItem["OpenQuantity"] -= (pickAndPackItem["Quantity"] - pickAndPackItem["PreviousQuantity"]);
                    pickAndPackItem["QuantityCatchWeight"] = 1.0;
                    pickAndPackItem["OrderedBaseDoc"] = selectedLine["OrderedBaseDoc"];
                    pickAndPackItem["scanned"] = scanned;
                    pickAndPackItem["PreviousQuantity"] = selectedLine.Properties["Quantity"];
                }
                else
                {
                    // On manual edits the edit flags are cleared and the full Quantity leaves
                    // stock. Open quantity is copied from the selected line instead of being
                    // computed.
                    pickAndPackItem["EditBatchQty"] = false;
                    pickAndPackItem["EditSerQty"] = false;
                    pickAndPackItem["EditNoneQty"] = false;

                    pickAndPackItem["StockQuantity"] -= pickAndPackItem["Quantity"];
                    pickAndPackItem["Quantity"] = 0;
                    pickAndPackItem["QuantityCatchWeight"] = 1.0;
                    pickAndPackItem["OpenQuantity"] = selectedLine["OpenQuantity"];
                    pickAndPackItem["OrderedBaseDoc"] = selectedLine["OrderedBaseDoc"];
                    pickAndPackItem["scanned"] = scanned;
                    pickAndPackItem["PreviousQuantity"] = selectedLine.Properties["Quantity"];
                }
            }

            var bindata = new SubBusinessItem
            {
                Id = "BinData"
            };

            if (!isCatchWeight)
                bindata.Properties.AddRange(selectedLine.SubLines);
            else
            {
                // The allowed line numbers are read from the item's current first child before
                // Childs is cleared below; only sublines carrying one of them are kept.
                var allowed = pickAndPackItem.Childs[0].Properties.Select(w => w.GetValue<int>("WMSLineNum")).ToList();


                bindata.Properties.AddRange(selectedLine.SubLines.Where(k => k.Properties.Exists(r => r.Name.Equals("WMSLineNum", StringComparison.InvariantCultureIgnoreCase)) && allowed.Contains(k.GetValue<int>("WMSLineNum"))));
            }

            // A row that already has a Highlighted property keeps its value.
            bindata.Properties.ForEach(itm =>
                {
                    if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                        itm.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                }
            );

            // The && binds tighter than ||, so filtering runs when both UseArea and EnableArea are
            // true, or when EnableAreaCodeLine is set. EnableAreaCode is preferred; rows with
            // another SUCode are dropped, and rows without SUCode stay.
            if(pickAndPackItem.GetValue<bool>("UseArea", false) && pickAndPackItem.GetValue<bool>("EnableArea", false) || !string.IsNullOrEmpty(pickAndPackItem.GetValue<string>("EnableAreaCodeLine", string.Empty)))
            {
                var enableAreaCode = pickAndPackItem.GetValue<string>("EnableAreaCode", string.Empty);
                if(string.IsNullOrEmpty(enableAreaCode))
                    enableAreaCode = pickAndPackItem.GetValue<string>("EnableAreaCodeLine", string.Empty);

                if(!string.IsNullOrEmpty(enableAreaCode))
                    bindata.Properties.RemoveAll(k => k.Properties.Exists(z => z.Name.EqualsICIC("SUCode")) && !k.GetValue<string>("SUCode").EqualsICIC(enableAreaCode));
            }

            // Rows are dropped only when Quantity is zero and a RelQtty property of zero exists;
            // rows lacking RelQtty stay even at zero quantity.
            bindata.Properties.RemoveAll(k => k.GetValue<double>("Quantity") == 0 && k.Properties.Exists(w => w.Name.EqualsICIC("RelQtty") && k.GetValue<double>("RelQtty") == 0));

            // The item ends up with BinData as its only child.
            pickAndPackItem.Childs.Clear();
            pickAndPackItem.Childs.Add(bindata);


            if(pickAndPackItem.Childs != null)
            {
                // Packed rows are rows in the database with RelQtty 0 plus rows not yet in the
                // database. For example, 2 such released and 1 new out of 5 rows gives "3/5".
                var rowCount = bindata.Properties.Count;
                var releasedCount = bindata.Properties.Where(prp => prp.Properties["InDb"] == true && prp["RelQtty"] == 0).Count();
                var newCount = bindata.Properties.Where(prp => prp.Properties["InDb"] == false).Count();

                pickAndPackItem["DisplayPackQty"] = string.Format("{0}/{1}", releasedCount + newCount, rowCount);
                pickAndPackItem["DisplayQty"] = selectedLine["DisplayQty"];
                // Falls back to DisplayQty when the selected line has no DisplayQtyTotal.
                pickAndPackItem["DisplayQtyTotal"] = selectedLine.Properties.Exists(p=>p.Name.EqualsICIC("DisplayQtyTotal")) ? selectedLine["DisplayQtyTotal"] :  pickAndPackItem["DisplayQty"];

            }

            result.Content = new ObjectContent<BusinessItem>(pickAndPackItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
