/*
 * Handles an edit request for a pick-list line and returns that line recalculated as JSON. The
 * first business item carries the pick-list context (license plates and line data that the
 * PickAndPackUnassignedManager lookups read), and the second is the line being edited. The method
 * finds the matching bin row and hands off to the existing storage-unit workflow when that row's
 * master license plate is flagged as existing. Otherwise it refreshes the line's stock, quantity
 * and open-quantity fields from the bin row, on-hand stock, minimum-stock settings and the context
 * lookups.
 */
using CylaLia.Base;
using CylaLia.Core2;
using Hangfire;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.Extensions.Warehouse;
using static CylaLia.WebAPI.Tools.Extensions.ItemsExtensions;
using CylaLia.Tools.WMSConfiguration;
using Newtonsoft.Json;
using static CylaLia.WebAPI.Tools.DocumentsTools;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class PickAndPackController : BaseController
    {
        [HttpPut]
        [Route("api/pickandpack/EditPickListsNone")]
        public HttpResponseMessage EditPickListsNone(BusinessItemPlaceholder items, int wmsLineNum = -1, double scannerQty = 0, int lineId = -1)
        {
            var retParams = items.BusinessItems[0];
            var item = items.BusinessItems[1];
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var Connection = this.Connection;
            // Takes the first row of the "BinData" child whose WMSLineNum equals wmsLineNum; a
            // negative lineId skips the LineId check, so the first row with that WMSLineNum wins.
            var bin = item.Childs.FirstOrDefault(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum && (lineId < 0 || l.GetValue<int>("LineId") == lineId));

            // suCode stays empty when no row matched or the row has no SUCode property, which
            // skips the license-plate check below.
            string suCode = bin == null || !bin.Properties.Exists(x => x.Name.EqualsICIC("SUCode")) ? string.Empty : bin["SUCode"];

            if (!string.IsNullOrEmpty(suCode))
            {
                var lpe = DocumentsTools.GetMasterLicensePlate(retParams.LicensePlates, suCode);

                if (lpe != null)
                {
                    var existingSU = lpe.Header.GetValue<bool>("ExistingSU");

                    // An existing storage unit returns the workflow's response at once, so none of
                    // the recalculation below runs.
                    if (existingSU)
                    {
                        return StartExistingSUWorkflow(retParams, lpe["SUCode"], null, "PickAndPack");
                    }
                }
            }


            UpdateSUItem(retParams, item, bin);

            var quantity = (double)(CustomConfiguration.ReadBoolValue("PickAndPackEnableOverPickingToBaseDocumentOpenQuantity") ? item["OrderedBaseDoc"] : 0);

            var relQtty = (double)bin["Quantity"];
            var pickQtty = 0.0;

            if ((bool)bin["InDb"])
            {
                pickQtty = bin.GetValue<double>("RelQtty") + quantity;
            }

            // The bin key is read from BinAbsEntry when the row has it, else from BinAbs; a value
            // above zero selects the bin-level paths below.
            var binId = bin.Properties.Exists(k => k.Name.EqualsICIC("BinAbsEntry"))
                ? bin.GetValue<int>("BinAbsEntry")
                : bin.GetValue<int>("BinAbs");

            var dN = (string)bin["DistNumber"];
            var stockQuantity = 0.0;

            var itemCode = (string)item["ItemCode"];
            var whsCode = (string)item["WhsCode"];

            var transactionWMS = BusinessItemTools.GetTransactionWMS(item);
            
            if (binId > 0)
            { 
                stockQuantity = Connection.ItemOnHandQuantityForBin(binId, itemCode);
            
            }
            else
            {
                stockQuantity = Connection.ItemOnHandQuantityForWhs(transactionWMS, itemCode, whsCode);
            }

            var salesUoM = CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
            var numPerMsr = item.GetValue<double>("NumPerMsr", 1);

            // Converts on-hand stock into sales units; e.g. 24 on hand with NumPerMsr 12 gives 2,
            // rounded to the configured quantity precision with midpoints away from zero.
            if (salesUoM)
            {
                stockQuantity = Math.Round(stockQuantity / numPerMsr,
                    FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
            }

            // Both branches add the row's RelQtty, so the stock shown includes what is already
            // released to this row.
            if (salesUoM)
            {
                item["StockQuantity"] = stockQuantity + bin["RelQtty"];
            }
            else
            {
                item["StockQuantity"] = stockQuantity + bin["RelQtty"];
            }

            item["RelQtty"] = bin["RelQtty"];
            item["PickQtty"] = bin["PickQtty"];
            // PreviousQuantity keeps the row's PickQtty as it was before this edit.
            item["PreviousQuantity"] = bin["PickQtty"];
            item["DistNumber"] = bin["DistNumber"];
            item["BinAbsEntry"] = binId;

            // Only lines without a bin key check minimum-stock attributes.
            if (binId <= 0)
            {
                var minAttributes = Connection.GetMinimumStockAttributes(itemCode);

                if (minAttributes.Header["BlockZeroQ"].ToString().Equals("N") && minAttributes.Header["ByWh"].ToString().Equals("N"))
                {
                    var currentStock = item.GetValue<double>("StockQuantity");
                    var minStock = (double)minAttributes.Header["MinLevel"];
                    // When zero-quantity blocking and per-warehouse settings are both "N", stock
                    // becomes the distance to MinLevel; e.g. MinLevel 5 and current 8 gives -3,
                    // stored as 3.
                    var stock = (double)((decimal)minAttributes.Header["MinLevel"] - (decimal)currentStock);

                    item["StockQuantity"] = stock < 0 ? stock * -1 : stock;
                }
            }

            // A nonzero scanner quantity overrides the row's PickQtty as the edited quantity.
            if (scannerQty != 0)
            {
                item["Quantity"] = scannerQty;
            }
            else
            {

                item["Quantity"] = item["PickQtty"];
            }
            item["EditNoneQty"] = true;
            item["DisplayQty"] = bin["DisplayQty"];

            // Pkl2LinNum is -1 when the bin row has no such property.
            if (bin.Properties.Count(pr => pr.Name == "Pkl2LinNum") > 0)
                item["Pkl2LinNum"] = bin.GetValue<double>("Pkl2LinNum");
            else
                item["Pkl2LinNum"] = -1;

            int pickAbsEntry = item.GetValue<int>("PickAbsEntry");
            int pickLineNum = item.GetValue<int>("PickLineNum");


            // These totals are looked up in retParams by pick entry and pick line number.
            double ordered = PickAndPackUnassignedManager.GetOrderedForLine(retParams, pickAbsEntry, pickLineNum);


            double quantityfromline = PickAndPackUnassignedManager.GetRelQuantityForLine(retParams, pickAbsEntry, pickLineNum);


            double quantityfromlineandbin = 0;
            if (binId > 0)
            {
                quantityfromlineandbin = PickAndPackUnassignedManager.GetRelQuantityForLineAndBin(retParams, pickAbsEntry, pickLineNum, binId);
            }

            double packedQuntityForLine = PickAndPackUnassignedManager.GetPickedQuantityForLine(retParams, pickAbsEntry, pickLineNum, "");


            double openquantity = 0;
            if (binId > 0)
            {

                openquantity = ordered - ((packedQuntityForLine + quantityfromline) - quantityfromlineandbin);


            }
            else
            {
                // Without a bin, the open quantity is just the line's released quantity.
                openquantity = quantityfromline;
            }


            item["OpenQuantity"] = openquantity;

            // The updated item goes back with status OK, serialized by the JSON formatter.
            response.Content = new ObjectContent<BusinessItem>(item, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
