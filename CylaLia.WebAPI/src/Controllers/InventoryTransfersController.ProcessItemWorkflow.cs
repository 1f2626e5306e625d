/*
 * Adds a scanned quantity to a cached inventory transfer document and returns the updated document
 * as JSON. The public PUT action unwraps the scanner payload and passes it to the private
 * overload. That overload loads the cached document, checks the quantity against stock, and finds
 * or creates the matching line. When a storage unit code is present, it moves to that plate's
 * line, then records sublines through the WMS transaction. It then raises the line quantities,
 * recomputes derived quantities and title info, writes the document back to the cache and returns
 * a thinned copy.
 */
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
using CylaLia.Base.Tools;
using CylaLia.Base.Extensions.Http;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using SAPbobsCOM;
using Formatting = Newtonsoft.Json.Formatting;
using static System.Net.WebUtility;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController :
        BaseController
    {
        /// <summary>
        /// Finds the line for the same item under the license plate whose SUCode matches. The code
        /// comes from the argument or, failing that, from the scanned item's header. With no code
        /// or no matching plate, the given line is returned unchanged.
        /// </summary>
        private static SubBusinessItemContainer SelectOrAddEmptyItemFromSU(
            BusinessItem to, BusinessItem from, SubBusinessItemContainer itm, string SUCodeFromItem = "")
        {
            if (string.IsNullOrEmpty(SUCodeFromItem) && from.Header.Exists(k => k.Name.EqualsICIC("SUCode")) &&
                !string.IsNullOrEmpty(from.Header["SUCode"]))
                SUCodeFromItem = from.Header["SUCode"];

            if (!string.IsNullOrEmpty(SUCodeFromItem))
            {
                var licensePlate = to.LicensePlates.Where(k => k["SUCode"] == SUCodeFromItem).FirstOrDefault();
                if (licensePlate != null)
                {
                    string itemCode = from?["ItemCode"] ?? itm["ItemCode"];
                    long wmslinenum = from?["WMSLineNum"] ?? itm["WMSLineNum"];
                    // A plate line matches only when both WMSLineNum and ItemCode agree, with
                    // ItemCode compared case-insensitively, within the plate's first child.
                    var suLine = licensePlate.Childs[0].Properties
                        .Where(k => k.GetValue<int>("WMSLineNum") == wmslinenum &&
                                    k.GetValue<string>("ItemCode").EqualsICIC(itemCode)).FirstOrDefault();
                    if (suLine != null)
                    {
                        itm = suLine;
                        itm["ItemFromSU"] = true;
                    }
                    else
                    {
                        // With no matching plate line, the cloned line gets zero quantities and no
                        // bins, sublines or batches, so the scan's quantity is the only amount it
                        // will carry.
                        itm = (SubBusinessItemContainer) itm.Clone();
                        itm["ItemType"] = "IT";
                        itm["Quantity"] = .0;
                        itm["QuantityBaseUnits"] = .0;
                        itm.BinAllocations.Clear();
                        itm.SubLines.Clear();
                        itm.BatchNumbers.Clear();
                        licensePlate.Childs[0].Properties.Add(itm);

                        // Returns the entry now stored on the plate, so the caller's later updates
                        // land on the plate line.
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
            // No document number is passed on this route.
            return ProcessItemWorkflow(scannerData.PlaceHolder, printerName, "");
        }

        /// <summary>
        /// Adds the result of the TransferItem workflow to the transfer: BusinessItems[0] is the document, [1] the
        /// scanned item (Type None/BN/SN, Quantity in the line's unit, DistNumber, source BinAbs). Returns the document.
        /// </summary>
        private HttpResponseMessage ProcessItemWorkflow(BusinessItemPlaceholder items, string printerName, string documentNbr)
        {
            var conn = Request.GetWMSConnection();
            var cacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            var value = cacheService.GetCachedBO(items.BusinessItems[0]);
            var item = items.BusinessItems[1];
            string type = item.GetValue("Type", "None");
            string itemCode = item["ItemCode"];
            // For serials, DistNumber holds semicolon-separated values with empty entries dropped;
            // "A;;B;" yields two serials and a quantity of 2.
            var serials = type.EqualsICIC("SN") ? item.GetValue("DistNumber", "").Split(';').Where(k => k.Length > 0).ToList() : null;
            double qty = serials != null ? serials.Count : item.GetValue("Quantity", 0d);
            if (qty <= 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be greater than zero"));
            if (qty > item.GetValue("StockQuantity", 0d))
                return ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
            int wmsLineNum = item.GetValue("WMSLineNum", -1);
            // The document's first child holds the lines; both line number and item code must
            // match.
            var line = value.Childs.FirstOrDefault()?.Properties.FirstOrDefault(k => k.GetValue<int>("WMSLineNum") == wmsLineNum && k.GetValue<string>("ItemCode").EqualsICIC(itemCode));
            // An item not yet on the document (the add-item workflow) gets its line first.
            if (line == null)
            {
                // The warehouse comes from the scanned item, falling back to the document's
                // WhsCode.
                value = AddNewItem(value, itemCode, item.GetValue("WhsCode", (string)value.GetValue("WhsCode", "")), item.GetValue("UoM", ""));
                line = value.Childs[0].Properties.First();
                // Updated so the quantity helper below targets the new line.
                wmsLineNum = line.GetValue<int>("WMSLineNum");
            }
            line = SelectOrAddEmptyItemFromSU(value, item, line);
            // A source bin is used only when FromBinEnabled is set; otherwise -1 means no bin.
            int binAbs = item.GetValue("FromBinEnabled", false) ? item.GetValue("BinAbs", -1) : -1;
            double numPerMsr = line.GetValue("NumPerMsr", 1d);
            var transaction = BusinessItemTools.GetTransactionWMS(value);
            // Read before sublines are added, so the new total is the earlier quantity plus this
            // scan.
            double lineQty = line.GetValue("Quantity", 0d);
            // Each serial is added as its own subline with quantity 1 and no batch. For other
            // types, a failed add with a real bin falls back to changing the line's bin allocation
            // directly.
            if (serials != null)
                serials.ForEach(serial => transaction.AddSubLineFromScan(conn, line, "", 1, binAbs, serial));
            else if (!transaction.AddSubLineFromScan(conn, line, item.GetValue("DistNumber", ""), qty, binAbs) && binAbs > 0)
                BusinessItemTools.ModifyLineBinAllocations(line, qty, binAbs, -1);
            line["Quantity"] = lineQty + qty;
            // Base units scale by NumPerMsr, e.g. 2 scanned with NumPerMsr 12 adds 24.
            line["QuantityBaseUnits"] = line.GetValue("QuantityBaseUnits", 0d) + qty * numPerMsr;
            line.SetPickNumer(qty, qty);
            new HelperQty(value, line.Properties, conn, itemCode, wmsLineNum, value.LicensePlates).SetQuantityProperty();
            DocumentsTools.SetTitleInfo(value);
            // The cache is updated before responding, so the next scan starts from this state.
            cacheService.UpdateBO(value);
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(cacheService.ThinnerBO(value), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
