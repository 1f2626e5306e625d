/*
 * Serves inventory transfer request endpoints for scanner put-away, a paged production order list,
 * building request lines from a MorDocEntry, and a stock check on entered lines. ScannerPutAway
 * decodes a barcode to an item code, resolves it to a WMSLineNum in the first child collection,
 * and passes that line to Workflow. GetProductionOrderList and GetDetailsDocFromMor each pick
 * their query by whether PF is installed; the second also picks HANA or EXEC call syntax.
 * CheckIfAllLineQuanityIsAvailable filters and validates the lines the client sends and echoes the
 * filtered item back.
 */
using CylaLia.WebAPI.Model.Scanner;
using static CylaLia.Base.UDF.UDFConfigReader;
using CylaLia.Base.CustomQuery;
namespace CylaLia.WebAPI.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Web.Http;
    using CylaLia.Base;
    using CylaLia.Barcode.Decoder;
    using CylaLia.Base.Extensions.Http;
    using CylaLia.Connection;
    using CylaLia.Tools.CustomQuery;
    using CylaLia.Tools.CustomQuery.Configuration;
    using CylaLia.Tools.Documents;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Tools;
    using CylaLia.WebAPI.Model.Helper;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.WMS.API.Services.Barcoder;
    using CylaLia.WMS.API.Attributes.Barcoder;

    public partial class InventoryTransferRequestController : BaseController
    {
        /// <summary>
        /// The client may call twice: first with scannerAdditionalInfo empty, so the line is found
        /// by ItemCode; if several lines match, the options response lets the user pick one and the
        /// client calls again with that line number in scannerAdditionalInfo.
        /// </summary>
        [HttpPut]
        [Route("api/InventoryTransferRequest/ScannerPutAway")]
        [SupportedScanningSegments("ItemCode")]
        public HttpResponseMessage ScannerPutAway(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "")
        {
            BusinessItem bItem = scannerData.BusinessItem;
            // The barcoder is chosen from the scanner data, connection token and HANA flag, and
            // the helper combines it with the connection to extract the item code.
            BarcodeDecoder barcoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, this.Connection.Token, this.Connection.IsHana);
            HelperScanner hScanner = new HelperScanner(barcoder, this.Connection);

            string itemCode = hScanner.GetItemCode(scannerData.ScannerData.RawDataString);
            if (!string.IsNullOrEmpty(itemCode))
            {
                IEnumerable<SubBusinessItemContainer> items = new List<SubBusinessItemContainer>();
                // -1 is only a starting value; every path that reaches Workflow assigns a real
                // line number first.
                int putAwayDocLine = -1;
                if (string.IsNullOrEmpty(scannerAdditionalInfo))
                {
                    // Matching is case-insensitive on ItemCode within Childs[0]; the query is
                    // lazy, so each Count() below re-runs the filter.
                    items = bItem.Childs[0].Properties.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                    if (items.Count() == 0) return ResponseTools.GetErrorResponse("Item not found on the list");
                    if (items.Count() > 1)
                        return ResponseTools.GetOptionsSelectLineItemToEditResponse(items, this.Translator);
                    // The filter runs again here, and FirstOrDefault cannot be null because
                    // exactly one match was confirmed above. The line is identified by its
                    // WMSLineNum, not by its position in the list.
                    putAwayDocLine = bItem.Childs[0].Properties.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase))
                        .FirstOrDefault().Properties.GetValue<int>("WMSLineNum");
                }
                else
                {
                    // The value supplied by the client is parsed as-is; non-numeric text makes
                    // int.Parse throw FormatException.
                    putAwayDocLine = int.Parse(scannerAdditionalInfo);
                }

                return Workflow(bItem, "PutAwayItem", putAwayDocLine);
            }
            else
            {
                // An undecodable barcode yields status 500 with translated text, not the
                // ResponseTools error helper used for the other failures.
                HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(this.Translator.Translate("Invalid barCode"));
                return response;
            }
        }

        /// <summary>
        /// Accepts both GET and PUT; the route name "ProductionOrderList" is the same name passed
        /// to the pagination header builder, so the generated links point back to this route.
        /// </summary>
        [Route("api/InventoryTransferRequest/GetProductionOrderList", Name = "ProductionOrderList")]
        [HttpGet]
        [HttpPut]
        public HttpResponseMessage GetProductionOrderList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            WMSConnection con = this.Connection;
            // The stored TransactionWMS entry is cast directly, so any other type throws
            // InvalidCastException.
            TransactionWMS tr = (TransactionWMS)value["TransactionWMS"];
            QueryTypeEnum queryType = con.IsPFInstalled ? QueryTypeEnum.WtrInventoryTransferRequestGetProductionOrder_PF : QueryTypeEnum.WtrInventoryTransferRequestGetProductionOrder_SAP;
            var query = CustomQueryManager.Manager.GetQuery(con, this.Request, tr, queryType, value, null, null, value.UserFields);
            int total;
            int pageCount;
            // page is zero-based and becomes a row offset: page 2 with pageSize 10 skips 20 rows
            // and returns up to 10, while total and pageCount feed the X-Pagination header.
            List<SimpleBusinessItem> list = con.ExecuteList(query, out total, out pageCount, page * pageSize, pageSize);
            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(this.Request, "ProductionOrderList", page, pageSize, pageCount, total));

            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), list.ToArray(), new JsonMediaTypeFormatter());
            return response;
        }


        /// <summary>
        /// Get details doc from Manufacturing order Doc
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/InventoryTransferRequest/GetDetailsDocFromMor")]
        public HttpResponseMessage GetDetailsDocFromMor(BusinessItem value)
        {

            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            SubBusinessItem lines = new SubBusinessItem() { Id = "Items" };
            WMSConnection con = this.Request.GetWMSConnection();

            // The header value MorDocEntry is read as an int and written into the procedure call
            // text below.
            int entry =  value.Header.GetValue<int>("MorDocEntry");

            string query = "";
            // Four variants: PF or SAP procedure, each called with CALL and a quoted name plus
            // parenthesised argument on HANA, or with EXEC otherwise.
            if (con.IsPFInstalled)
            {
                if (con.IsHana)
                    query = $"CALL \"CT_WMS_RequestFromMorPF\" ({entry})";
                else
                    query = $"EXEC CT_WMS_RequestFromMorPF {entry}";
            }
            else
            {
                if (con.IsHana)
                    query = $"CALL \"CT_WMS_RequestFromMorSAP\" ({entry})";
                else
                    query = $"EXEC CT_WMS_RequestFromMorSAP {entry}";
            }
            int pageCount;
            var list = con.ExecuteList(query, out pageCount);

            // An empty result is reported as requests already existing for this order rather than
            // as a missing order.
            if (list.Count == 0)
                return ResponseTools.GetErrorResponse(string.Format(
                    "Manufacturing order has already created requests"));

            // Each procedure row becomes one line. Quantity is copied to both Quantity and
            // QuantityBaseUnits with NumPerMsr fixed at 1, so the two quantities match; WhsCode
            // becomes ToWhsCode and a display label made of the translated "To Whs:" text, a space
            // and the code.
            list.ForEach(item =>
            {
                SubBusinessItemContainer row = new SubBusinessItemContainer();
                row.Properties.Add(new BusinessProperty() { Name = "ItemCode", Value = item.Header["ItemCode"] });
                row.Properties.Add(new BusinessProperty() { Name = "ItemName", Value = item.Header["ItemName"] });
                row.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = item.Header["Quantity"] });
                row.Properties.Add(new BusinessProperty() { Name = "QuantityBaseUnits", Value = item.Header["Quantity"] });
                row.Properties.Add(new BusinessProperty() { Name = "ToWhsCode", Value = item.Header["WhsCode"] });
                var toWhs = row.Properties;
                var bussinessField = new BusinessProperty { Name = "DisplayToWhs", Value = string.Format("{0} {1}", this.Translator.Translate("To Whs:"), item.Header["WhsCode"]) };
                toWhs.Add(bussinessField);
                row.Properties.Add(new BusinessProperty() { Name = "MorLineNum", Value = item.Header["MorLineNum"] });
                row.Properties.Add(new BusinessProperty() { Name = "UoM", Value = item.Header["UoM"] });
                row.Properties.Add(new BusinessProperty() { Name = "NumPerMsr", Value = 1 });
                row.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = item.Header["WMSLineNum"] });

                lines.Properties.Add(row);
            });

            // Any lines the client sent are discarded; the response is the same item with its
            // header untouched and a single "Items" collection.
            value.Childs.Clear();
            value.Childs.Add(lines);

            responseMessage.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());

            return responseMessage;
        }

        /// <summary>
        /// chech stock quantity from line
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        [HttpPut]
        [Route("api/InventoryTransferRequest/CheckIfAllLineQuanityIsAvailable")]
        public HttpResponseMessage CheckIfAllLineQuanityIsAvailable(BusinessItem value)
        {
            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection con = this.Request.GetWMSConnection();

            // Zero-quantity lines are removed in place, so they are also missing from the item
            // returned on success.
            value.Childs[0].Properties.RemoveAll(prp => prp.Properties["Quantity"] == 0);

            // With no lines left there is nothing to transfer, so the call fails with status 500.
            if (value.Childs[0].Properties.Count == 0)
            {
                responseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                responseMessage.Content = new StringContent(Translator.Translate("There must be at least one item with quantity greater than 0."));
                return responseMessage;
            }

            foreach (SubBusinessItemContainer line in value.Childs[0].Properties)
            {
                // Required user fields are checked for each line under the
                // InventoryTransferRequestLine configuration before its stock highlight is
                // examined.
                HelperUDF.Manager.CheckRequiredUDF(con, ConfigTransactionType.InventoryTransferRequestLine, line);

                string highLight = line["Highlighted"];
                // The loop stops at the first line marked NoStock or LowStock (case-insensitive)
                // and names its item in the error; later lines are not checked.
                if (highLight.Equals("NoStock", StringComparison.InvariantCultureIgnoreCase) || highLight.Equals("LowStock", StringComparison.InvariantCultureIgnoreCase))
                    return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Not enough stock quantity for Item {0}"), line["ItemCode"]));
            }

            // Only reached when every remaining line passed, returning the filtered item as JSON.
            responseMessage.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());

            return responseMessage;
        }
    }
}
