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
        /// <summary>
        /// Refreshes one pick-and-pack line after a scan or edit and returns the updated line with
        /// its bin/storage-unit rows and packing counters. Expects BusinessItems[0] to be the sub
        /// document and BusinessItems[1] the pick-and-pack line; fewer items throws.
        /// </summary>
        [HttpPut]
        [Route("api/pickandpack/refreshItemData")]
        public HttpResponseMessage refreshItemData(BusinessItemPlaceholder bItems, bool scanned = false)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Request.GetWMSConnection();
            BusinessItem item = bItems.BusinessItems[0];// sub doc
            BusinessItem item2 = bItems.BusinessItems[1];// pick and pack


            var WMSLineNum = item2.GetValue<int>("WMSLineNum", -1);

            // A header value OverriteWMSLineNum on the sub document takes precedence over the line
            // number sent on the pick-and-pack item.
            if (item.Header.Exists(k => k.Name.EqualsICIC("OverriteWMSLineNum")))
                WMSLineNum = item["OverriteWMSLineNum"];

            // With no line number there is nothing to refresh, so the pick-and-pack item is echoed
            // back unchanged.
            if (WMSLineNum == -1)
            {
                result.Content = new ObjectContent<BusinessItem>(item2, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return result;
            }

            var isCatchWeight = item2.Header.Exists(k => k.Name.EqualsICIC("WorkflowFromSU")) ? item2["WorkflowFromSU"] : false;
            var selectedLine = item.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == WMSLineNum);
            // With no matching line the item code is empty, so the catch-weight check runs against
            // an empty code.
            string itemCode = selectedLine != null ?  selectedLine["ItemCode"] : string.Empty; //WE DO NOT KNOW IF IT IS FROM OPEN QTY OR BATCH CW
            
            if (Tools.Extensions.ItemsExtensions.IsCatchWeightItem(this.Connection, itemCode)) //CW
            {

                // When the sales unit comes from the base document, the entered quantity is
                // converted to base units before stock and open quantities are reduced, e.g. 12
                // with NumPerMsr 6 becomes 2.
                var baseValues = item2.GetValue<bool>("SalesUoMFromBaseDocument", false);
                if (baseValues)
                {
                    var numPerMsr = item2.GetValue<double>("NumPerMsr", 1);
                    if (baseValues && numPerMsr != 0)
                        item2["Quantity"] = Math.Round(item2["Quantity"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                }

                BusinessItem zz = item2;
                // Catch-weight lines consume the whole entered quantity at once, so
                // PreviousQuantity is reset rather than used as a delta.
                zz["StockQuantity"] -= item2["Quantity"];

                item2["PreviousQuantity"] = 0.0;

                BusinessItem xx = item2;
                xx["OpenQuantity"] -= item2["Quantity"];

                // Open quantity is floored at zero so over-picking a catch-weight line never shows
                // a negative remainder.
                if((decimal)item2["OpenQuantity"] < 0)
                    item2["OpenQuantity"] = 0.0;

                item2["Quantity"] = 0;
                item2["DisplayQty"] = selectedLine["DisplayQty"];
                item2["QuantityCatchWeight"] = 1.0;

                if(baseValues)
                    UpdateValuesFromBase(item2);

            }
            else //NOT CATCH WEIGHT
            {
                if (selectedLine == null)
                {
                    result.Content = new ObjectContent<BusinessItem>(item2, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return result;
                }
                // A scan reduces stock and open quantity only by the difference since the previous
                // quantity, so repeated scans of the same line are not counted twice.
                if (scanned)
                {
                    BusinessItem zzzz = item2;
                    zzzz["StockQuantity"] -= (item2["Quantity"] - item2["PreviousQuantity"]);

                    BusinessItem vvvvv = item2;
                    vvvvv["OpenQuantity"] -= (item2["Quantity"] - item2["PreviousQuantity"]);
                    item2["QuantityCatchWeight"] = 1.0;
                    item2["OrderedBaseDoc"] = selectedLine["OrderedBaseDoc"];
                    item2["scanned"] = scanned;
                    item2["PreviousQuantity"] = selectedLine.Properties["Quantity"];
                }
                else
                {
                    // A manual edit clears the quantity edit flags and takes the open quantity
                    // from the document line instead of recalculating it.
                    item2["EditBatchQty"] = false;
                    item2["EditSerQty"] = false;
                    item2["EditNoneQty"] = false;

                    BusinessItem vvvvvv = item2;
                    vvvvvv["StockQuantity"] -= item2["Quantity"];
                    item2["Quantity"] = 0;
                    item2["QuantityCatchWeight"] = 1.0;
                    item2["OpenQuantity"] = selectedLine["OpenQuantity"];
                    item2["OrderedBaseDoc"] = selectedLine["OrderedBaseDoc"];
                    item2["scanned"] = scanned;
                    item2["PreviousQuantity"] = selectedLine.Properties["Quantity"];
                }
            }

            var bindata = new SubBusinessItem
            {
                Id = "BinData"
            };

            // For catch-weight workflows only bin rows whose WMSLineNum appears among the
            // pick-and-pack child rows are kept; rows without a WMSLineNum are dropped.
            if (!isCatchWeight)
                bindata.Properties.AddRange(selectedLine.SubLines);
            else
            {
                var allowed = item2.Childs[0].Properties.Select(w => w.GetValue<int>("WMSLineNum")).ToList();


                bindata.Properties.AddRange(selectedLine.SubLines.Where(k => k.Properties.Exists(r => r.Name.Equals("WMSLineNum", StringComparison.InvariantCultureIgnoreCase)) && allowed.Contains(k.GetValue<int>("WMSLineNum"))));
            }

            // Rows that already carry Highlighted keep their value; only missing ones are set to
            // true.
            bindata.Properties.ForEach(itm =>
                {
                    if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                        itm.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                }
            );

            // Area filtering applies when both UseArea and EnableArea are set, or whenever a
            // line-level area code exists; the header area code wins over the line one.
            if(item2.GetValue<bool>("UseArea", false) && item2.GetValue<bool>("EnableArea", false) || !string.IsNullOrEmpty(item2.GetValue<string>("EnableAreaCodeLine", string.Empty)))
            {
                var enableAreaCode = item2.GetValue<string>("EnableAreaCode", string.Empty);
                if(string.IsNullOrEmpty(enableAreaCode))
                    enableAreaCode = item2.GetValue<string>("EnableAreaCodeLine", string.Empty);

                if(!string.IsNullOrEmpty(enableAreaCode))
                    bindata.Properties.RemoveAll(k => k.Properties.Exists(z => z.Name.EqualsICIC("SUCode")) && !k.GetValue<string>("SUCode").EqualsICIC(enableAreaCode));
            }

            // Rows with zero quantity are removed only if they also have a RelQtty of zero; rows
            // lacking RelQtty stay.
            bindata.Properties.RemoveAll(k => k.GetValue<double>("Quantity") == 0 && k.Properties.Exists(w => w.Name.EqualsICIC("RelQtty") && k.GetValue<double>("RelQtty") == 0));

            item2.Childs.Clear();
            item2.Childs.Add(bindata);


            if(item2.Childs != null)
            {
                // Packed count is rows not yet in the database plus stored rows with nothing left
                // to release, e.g. 2 new and 1 released of 5 rows shows "3/5".
                var gggg = bindata.Properties.Count;
                var aaaaa = bindata.Properties.Where(prp => prp.Properties["InDb"] == true && prp["RelQtty"] == 0).Count();
                var bbbb = bindata.Properties.Where(prp => prp.Properties["InDb"] == false).Count();

                item2["DisplayPackQty"] = string.Format("{0}/{1}", aaaaa + bbbb, gggg);
                item2["DisplayQty"] = selectedLine["DisplayQty"];
                item2["DisplayQtyTotal"] = selectedLine.Properties.Exists(p=>p.Name.EqualsICIC("DisplayQtyTotal")) ? selectedLine["DisplayQtyTotal"] :  item2["DisplayQty"];

            }

            result.Content = new ObjectContent<BusinessItem>(item2, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
