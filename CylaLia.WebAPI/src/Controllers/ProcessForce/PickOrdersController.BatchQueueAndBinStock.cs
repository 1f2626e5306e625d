/*
 * These pick-order endpoints take business items posted by the client, set or adjust fields such
 * as quantity, bin entry or stock quantity, and send the changed item back as JSON with status OK.
 * Stock figures come from warehouse on-hand lookups minus quantities already allocated on the
 * matching line of the order, so the client sees what is still free to pick. The scanner endpoint
 * decodes a barcode into a document number, looks up an open pick order and passes it to
 * GetOpenPickOrderDetails. When no order is found, it returns the item with filter text or an
 * error.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
namespace CylaLia.WebAPI.Controllers.ProcessForce {
    [TimeActionFilter]
    public partial class PickOrdersController : BaseController {
        [HttpPut]
        [Route("api/pickorders/enableBatchQueue")]
        public HttpResponseMessage enableBatchQueue(BusinessItem bi) {
            // Only this flag is set; the item is otherwise echoed unchanged.
            bi["ShowBatchQueue"] = true;
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/pickorders/setbatchandlocation")]
        public HttpResponseMessage setbatchandlocation(BusinessItem bi, string batch = "", string location = "", string qty = "") {
            var con = Request.GetWMSConnection(true);
            string WhsCode = bi["WhsCode"];
            // BinAbsEntry is resolved from the location only for bin-managed warehouses; otherwise
            // the incoming value is kept.
            if (WarehouseExtensions.BinEnabled(con, WhsCode))
                bi["BinAbsEntry"] = WarehouseExtensions.BinAbsEntry(con, location, WhsCode);
            // The quantity can only be lowered, never raised: a quantity of 10 with qty "4"
            // becomes 4, while qty "12" leaves 10. An empty qty skips the check.
            if (!string.IsNullOrEmpty(qty)) {
                double biDblQty = bi["Quantity"];
                double biPickQty = NumberParser.ParseToDouble(qty);
                if (biDblQty > biPickQty)
                    bi["Quantity"] = biPickQty;
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/pickorders/setMaxBatchQty")]
        public HttpResponseMessage setMaxBatchQty(BusinessItem bi, string qty = "") {
            // This is the same cap as in setbatchandlocation, but it applies only when this
            // configuration flag is on.
            var copyAvailableQuantities = CustomConfiguration.ReadBoolValue("PFCopyAvailableQuantitiesPickOrder");
            if (!string.IsNullOrEmpty(qty) && copyAvailableQuantities) {
                double biDblQty = bi["Quantity"];
                double biPickQty = NumberParser.ParseToDouble(qty);
                if (biDblQty > biPickQty)
                    bi["Quantity"] = biPickQty;
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/PickOrders/SetStockQtyOnBinLocation")]
        public HttpResponseMessage SetStockQtyOnBinLocation(BusinessItemPlaceholder items) {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The placeholder must carry the order at index 0 and the edited position at index 1.
            var orderBusinessItem = items.BusinessItems[0];
            var posBusinessItem = items.BusinessItems[1];
            var tr = posBusinessItem.GetTransactionWMS();
            var con = Connection;
            int wmsLineNum = posBusinessItem.Header["WMSLineNum"];
            int binAbs = posBusinessItem.Header["BinAbsEntry"];
            string itemCode = posBusinessItem.Header["ItemCode"];
            string whsCode = posBusinessItem.Header["WhsCode"];
            string type = posBusinessItem.Header["Type"];
            double otherAllocatedQty = 0d;
            // Finds the order's pick line with the same WMSLineNum. When none matches, it is null
            // and nothing is subtracted from on-hand stock.
            var pickLinesForStockCalc = orderBusinessItem.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == wmsLineNum);
            // A BinAbsEntry of 0 means no bin, so no BinCode is looked up.
            if (binAbs != 0) posBusinessItem.Header["BinCode"] = WarehouseExtensions.BinCode(con, binAbs);
            // "None" is compared case-sensitively and "BN" case-insensitively. Any other type
            // leaves StockQuantity as it came.
            if (type.Equals("None")) {
                if (binAbs != 0) {
                    // Allocations of the same line to this bin are subtracted. For example, 20 on
                    // hand in the bin with allocations of 5 and 3 gives a stock quantity of 12.
                    if (pickLinesForStockCalc != null) otherAllocatedQty = pickLinesForStockCalc.BinAllocations.Where(prp => prp.Properties["BinAbsEntry"] == binAbs).Sum(prp => (double)prp.Properties["Quantity"]);
                    posBusinessItem.Header["StockQuantity"] = WarehouseExtensions.ItemOnHandQuantityForBin(Connection, binAbs, itemCode, 1, false) - otherAllocatedQty;
                } else {
                    // Without a bin, the quantities of all sublines of the line are subtracted
                    // from the warehouse on-hand quantity.
                    if (pickLinesForStockCalc != null) otherAllocatedQty = pickLinesForStockCalc.SubLines.Sum(prp => (double)prp.Properties["Quantity"]);
                    posBusinessItem.Header["StockQuantity"] = WarehouseExtensions.ItemOnHandQuantityForWhs(Connection, tr, itemCode, whsCode, false, 1, false) - otherAllocatedQty;
                }
            } else if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase)) {
                string distNumber = posBusinessItem.Header["DistNumber"];
                bool showBatchQueue = posBusinessItem.GetValue("ShowBatchQueueOption", false);
                // With the batch queue option on, no stock quantity is computed here.
                if (showBatchQueue == false) {
                    // For a positive bin entry, allocations are subtracted. The warehouse-level
                    // batch figure on the other branch is returned without subtracting any
                    // allocations.
                    if (binAbs > 0) {
                        // Only allocations in the same bin whose batch matches DistNumber count,
                        // with the batch compared ignoring case.
                        if (pickLinesForStockCalc != null) otherAllocatedQty = pickLinesForStockCalc.BinAllocations.Where(prp => prp["BinAbsEntry"] == binAbs && prp.GetValue("DistNumber", string.Empty).EqualsICIC(distNumber)).Sum(prp => (double)prp.Properties["Quantity"]);
                        posBusinessItem.Header["StockQuantity"] = WarehouseExtensions.BatchOnHandQuantityForBin(Connection, tr, distNumber, itemCode, binAbs, 1, -1, true, true, -1, "", true) - otherAllocatedQty;
                    } else
                        posBusinessItem.Header["StockQuantity"] = WarehouseExtensions.BatchOnHandQuantityForWhs(Connection, tr, distNumber, itemCode, whsCode, 1, -1, "");
                }
            }
            response.Content = new ObjectContent<BusinessItem>(posBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/PickOrder/ScannerPickOrder")]
        [SupportedScanningSegments("DocNumber")]
        public HttpResponseMessage ScannerPickOrder(ScannerPlaceholder scannerData) {
            HttpResponseMessage response = new HttpResponseMessage();
            // The decoder is chosen for this scan and connection. GetDocNumber and GetFilterText
            // below read what Parse extracted.
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            var con = Connection;
            BusinessItem bi = scannerData.BusinessItem;
            TransactionWMS tr = (TransactionWMS)bi["TransactionWMS"];
            decoder.Parse(scannerData.ScannerData.RawData);
            string DocNum = decoder.GetDocNumber();
            string filterText = decoder.GetFilterText();
            int docNumber;
            // If the scanned number doesn't parse, the lookup at 123 is skipped and DocEntry stays
            // 0.
            bool validDocNumber = int.TryParse(DocNum, out docNumber);
            // Only pick orders whose status is not 'C' can match.
            string sql = "SELECT \"DocEntry\" FROM \"@CT_PF_OPOR\" WHERE \"U_Status\" <> 'C' AND ";
            // This setting decides whether the scanned number is matched against DocNum or
            // DocEntry.
            if (CustomConfiguration.ReadBoolValue("PFPickOrderScanDocNumBaseDocument")) {
                sql += string.Format("\"DocNum\" = {0}", docNumber);
            } else {
                sql += string.Format("\"DocEntry\" = {0}", docNumber);
            }
            int DocEntry = validDocNumber ? con.ExecuteScalar<int>(sql) : 0;
            // The order must exist and also pass the custom scanner query for pick orders before
            // its details are loaded.
            if (DocEntry != 0 && CustomQueryManager.Manager.ValidScannerValue(DocEntry.ToString(), con, base.Request, tr,
                                                                              QueryTypeEnum.PickOrder, bi,
                                                                              null, null, bi.UserFields, false)) {
                bi["DocEntry"] = DocEntry;
                return GetOpenPickOrderDetails(bi, DocEntry.ToString());
            } else {
                // An unmatched scan that carries filter text is not treated as an error; the item
                // is returned with FilterText set.
                if (!string.IsNullOrEmpty(filterText)) {
                    bi["FilterText"] = filterText;
                    response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    response.StatusCode = HttpStatusCode.OK;
                } else {
                    // Without an order or filter text, a translated error response is returned.
                    response = ResponseTools.GetErrorResponse(Translator.Translate("Not valid Pick Order number scanned"));
                }
                return response;
            }
        }
    }
}
