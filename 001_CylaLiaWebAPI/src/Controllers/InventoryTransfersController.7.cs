using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using Formatting = Newtonsoft.Json.Formatting;
using static System.Net.WebUtility;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController :
        BaseController
    {
        /// <summary>
        /// Returns itm untouched when no unit code is known.
        /// </summary>
        private static SubBusinessItemContainer SelectOrAddEmptyItemFromSU(
            BusinessItem to, BusinessItem from, SubBusinessItemContainer itm, string SUCodeFromItem = "")
        {
            // An explicit unit code wins; the source header's SUCode is used only when none was
            // passed and the header value is non-empty.
            if (string.IsNullOrEmpty(SUCodeFromItem) && from.Header.Exists(k => k.Name.EqualsICIC("SUCode")) &&
                !string.IsNullOrEmpty(from.Header["SUCode"]))
                SUCodeFromItem = from.Header["SUCode"];

            if (!string.IsNullOrEmpty(SUCodeFromItem))
            {
                // Only a unit whose SUCode matches exactly is used; with no match the incoming
                // item is returned unchanged.
                var licensePlate = to.LicensePlates.Where(k => k["SUCode"] == SUCodeFromItem).FirstOrDefault();
                if (licensePlate != null)
                {
                    string itemCode = from?["ItemCode"] ?? itm["ItemCode"];
                    long wmslinenum = from?["WMSLineNum"] ?? itm["WMSLineNum"];
                    var itm1 = licensePlate.Childs[0].Properties
                        .Where(k => k.GetValue<int>("WMSLineNum") == wmslinenum &&
                                    k.GetValue<string>("ItemCode").EqualsICIC(itemCode)).FirstOrDefault();
                    if (itm1 != null)
                    {
                        itm = itm1;
                        // Marks the line as found inside the storage unit rather than newly added.
                        itm["ItemFromSU"] = true;
                    }
                    else
                    {
                        // The clone is an empty line for this unit: zero quantities and no bins,
                        // sublines or batches, so nothing is counted twice from the source line.
                        itm = (SubBusinessItemContainer) itm.Clone();
                        itm["ItemType"] = "IT";
                        itm["Quantity"] = .0;
                        itm["QuantityBaseUnits"] = .0;
                        itm.BinAllocations.Clear();
                        itm.SubLines.Clear();
                        itm.BatchNumbers.Clear();
                        licensePlate.Childs[0].Properties.Add(itm);

                        // The item handed back is the last one in the unit's list after the add,
                        // so callers get the entry stored there rather than the clone variable.
                        itm = licensePlate.Childs[0].Properties.LastOrDefault();
                    }
                }
            }

            return itm;
        }


        [HttpPut]
        [Route("api/inventoryTransfers/scan/processworkflow")]
        public HttpResponseMessage ProcessItemWorkflow([FromBody] ScannerPlaceholder scannerData,
            string printerName = "")
        {
            return ProcessItemWorkflow(scannerData.PlaceHolder, printerName, "");
        }
    }
}
