/*
 * Handles storage unit edit steps from a scanning client. Each endpoint receives a business item,
 * changes some of its properties and returns the same object as JSON. The scan endpoint decodes
 * raw barcode data and copies an SSCC into the item. The quantity save endpoint checks a new line
 * quantity against stock and manage-type rules, records the line's first quantity once, and clears
 * the edit flag; cancel only clears that flag. The sub-unit endpoint swaps in a child unit's data
 * inside the parent's license plate list when its code is already there.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Tools.Documents;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// Scan SSCC And Add To SU
        /// </summary>
        [HttpPut]
        [Route("api/su/scan/addsssccscan")]
        [SupportedScanningSegments(new[] { "SSCC", })]
        public HttpResponseMessage ScanSSCCANdAddToSU(ScannerPlaceholder scannerData)
        {
            BusinessItem bi = scannerData.BusinessItem;
            // The barcoder is chosen from the decoder, the scanner data and the connection's token
            // and database kind, and Parse must run before any HasValue or GetValue call.
            var scanner = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            scanner.Parse(scannerData.ScannerData.RawData);
            // When the scan holds no SSCC, the item goes back unchanged.
            if (scanner.HasValue(SupportedApplicationIdentifier.SSCC))
                bi["SSCC"] = scanner.GetValue(SupportedApplicationIdentifier.SSCC);

            HttpResponseMessage res = new HttpResponseMessage();
            res.Content = new ObjectContent(bi.GetType(), bi, new JsonMediaTypeFormatter());
            return res;
        }

        /// <summary>
        /// Save SU Info Edit
        /// </summary>
        [HttpPut]
        [Route("api/su/suinfo/saveeditqty")]
        public HttpResponseMessage SaveSuInfoQtyEdit(BusinessItem bi)
        {
            HttpResponseMessage res = new HttpResponseMessage(HttpStatusCode.OK);
            double qty = bi.Header.GetValue<double>("Quantity");
            int wmsLineNum = bi.Header.GetValue<int>("WMSLineNum");

            // The edited line is the entry in the first child collection whose WMSLineNum matches
            // the header value.
            var line = bi.Childs[0].Properties.FirstOrDefault(pr => pr["WMSLineNum"] == wmsLineNum);
            // The base is the remembered OriginalQty when it is nonzero, else the current
            // Quantity; for example, OriginalQty 0 and Quantity 10 give a base of 10, so a new
            // quantity of 7 gives a difference of -3.
            double lineQty = line.GetValue<double>("OriginalQty", 0) != 0 ? line.GetValue<double>("OriginalQty", 0) : line.GetValue<double>("Quantity");
            decimal quantityDiff = (decimal)qty - (decimal)lineQty;
            string manageType = line.GetValue<string>("ManageType");
            // StockQuantity falls back to 0, so with no stock value any positive quantity is
            // refused.
            double StockQuantity = bi.GetValue<double>("StockQuantity", 0);
            if (qty > StockQuantity)
                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), StockQuantity));

            // Lines managed as "S", matched case-insensitively, may hold at most 1; they skip the
            // stock lookup.
            if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                if (qty > 1)
                    return ResponseTools.GetErrorResponse(Translator.Translate("Quantity cannot be greater than") + " 1");
            }
            else if (Connection.IsBlockNegativeInventoryBy())
            {
                // A shortage here throws an exception instead of returning an error response like
                // the checks above.
                CheckAvailableQuantity(bi, line, manageType, quantityDiff);
            }

            // OriginalQty is stored only on the first edit, so later edits still measure from it:
            // edit 10 to 7 stores 10, then edit 7 to 12 checks a difference of 2, not 5.
            if (line.GetValue<double>("OriginalQty", 0) == 0)
                line["OriginalQty"] = line["Quantity"];
            line["Quantity"] = qty;

            // The first sub-line keeps its own OriginalQty the same way and gets the same new
            // quantity.
            if (line.SubLines[0].GetValue<double>("OriginalQty", 0) == 0)
                line.SubLines[0]["OriginalQty"] = line.SubLines[0]["Quantity"];
            line.SubLines[0]["Quantity"] = qty;

            bi["EditQty"] = false;
            bi["CanSave"] = true;

            res.Content = new ObjectContent(bi.GetType(), bi, new JsonMediaTypeFormatter());
            return res;
        }

        /// <summary>
        /// Chooses one of four on-hand lookups by whether the line's warehouse uses bins and
        /// whether the line is batch-managed ("B"), then compares the result with the quantity
        /// difference.
        /// </summary>
        private void CheckAvailableQuantity(BusinessItem bi, SubBusinessItemContainer line, string manageType, decimal quantityDiff)
        {
            string WhsCode = line.GetValue<string>("WhsCode");
            string itemCode = line.GetValue<string>("ItemCode");
            TransactionWMS transaction = bi.GetValue<TransactionWMS>("TransactionWMS", default(TransactionWMS));
            double availableStock;
            if (Connection.BinEnabled(WhsCode))
            {
                int AbsEntry = bi.GetValue<int>("BinAbs", 0);
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    string dimNumber = line.GetValue<string>("DistNumber");
                    availableStock = Connection.BatchOnHandQuantityForBin(transaction, dimNumber, itemCode, AbsEntry);
                }
                else
                {
                    availableStock = Connection.ItemOnHandQuantityForBin(AbsEntry,  itemCode);
                }
            }
            else
            {
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    string dimNumber = line.GetValue<string>("DistNumber");
                    availableStock = Connection.BatchOnHandQuantityForWhs(transaction, dimNumber, itemCode, WhsCode);
                }
                else
                {
                    availableStock = Connection.ItemOnHandQuantityForWhs(transaction, itemCode, WhsCode);
                }
            }

            // With 2 on hand and a difference of 3 this throws; a drop in quantity passes whenever
            // on-hand stock is zero or more.
            if ((decimal)availableStock < quantityDiff)
                throw new Exception(Translator.Translate("Not enough stock quantity"));
        }

        /// <summary>
        /// Cancel SU Info Edit
        /// </summary>
        [HttpPut]
        [Route("api/su/suinfo/canceleditqty")]
        public HttpResponseMessage CancelSuInfoQtyEdit(BusinessItem bi)
        {
            HttpResponseMessage res = new HttpResponseMessage(HttpStatusCode.OK);
            // Quantities already written to the lines stay as they are.
            bi["EditQty"] = false;
            res.Content = new ObjectContent(bi.GetType(), bi, new JsonMediaTypeFormatter());
            return res;
        }

     /// <summary>
     /// Save SU to SubSU relation
     /// </summary>
     [HttpPut]
        [Route("api/su/suinfo/savesubsu")]
        public HttpResponseMessage SaveSubSUInfoEdit(BusinessItemPlaceholder sus, string printerName, bool ignoreQuestion = false)
        {
            // The parent unit is expected first and the child unit second.
            BusinessItem suParent = sus.BusinessItems[0];
            BusinessItem su = sus.BusinessItems[1];
            // Units are matched by SUCode, ignoring case.
            LicensePlate existsSu = suParent.LicensePlates.FirstOrDefault(s => ((BusinessItem)s)["SUCode"].Equals(su["SUCode"], StringComparison.InvariantCultureIgnoreCase));
            // A child not already in the list is not added, and the parent is returned as is.
            if (existsSu != null)
            {
                LicensePlate newSU = new LicensePlate(su);
                // Every entry with that code is removed before one new entry built from the child
                // is appended.
                suParent.LicensePlates.RemoveAll(l => ((BusinessItem)l)["SUCode"].Equals(su["SUCode"], StringComparison.InvariantCultureIgnoreCase));
                suParent.LicensePlates.Add(newSU);
            }
           
            var res = new HttpResponseMessage(HttpStatusCode.OK);
            res.Content = new ObjectContent(suParent.GetType(), suParent, new JsonMediaTypeFormatter());
            return res;
        }
    }
}
