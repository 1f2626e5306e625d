/*
 * Handles a PUT scan of a bin label for pick-and-pack. It decodes the raw scanner data, preferring
 * a GTIN-14 element, and looks the value up as a bin code or bin barcode in OBIN, filtered by
 * warehouse when the second business item carries one. Exactly one match is required; zero or
 * several give an error response. On a match, the bin's AbsEntry is written onto the second
 * business item, stock quantities are refreshed, and that item is returned as JSON.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        [HttpPut]
        [TimeActionFilter]
        [Route("api/PickAndPack/ScanBinCode")]
        public HttpResponseMessage ScanBinCode(ScannerPlaceholder scannerData, string scannerValue)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            BarcodeDecoder barcodeDecoder = Decoder;
            // Parse must run before HasValue and GetValue, which read the decoder's parsed state.
            barcodeDecoder.Parse(new string(scannerData.ScannerData.RawData));
            string barcode = "";
            if (barcodeDecoder.HasValue(SupportedApplicationIdentifier.GTIN14))
                barcode = barcodeDecoder.GetValue(SupportedApplicationIdentifier.GTIN14);
            else
                barcode = barcodeDecoder.RawData;
            // Doubling single quotes lets the value sit inside the quoted SQL literals below; a
            // null barcode becomes an empty string.
            string sqlBarcode = (barcode ?? "").Replace("'", "''");
            string whsCode = "";
            // Both indexes are read without a length check, so fewer than two business items
            // throws here.
            var source = scannerData.PlaceHolder.BusinessItems[0];
            var materialBusinessItem = scannerData.PlaceHolder.BusinessItems[1];
            var bin = materialBusinessItem;
            // The warehouse filter is used only if the header has a WhsCode column, matched
            // case-insensitively.
            if(bin.Header.Count(p => p.Name.Equals("WhsCode", StringComparison.InvariantCultureIgnoreCase)) > 0)
                whsCode = bin["WhsCode"];
            string sql = string.Format("SELECT COUNT(*) FROM \"OBIN\" T0 WHERE (T0.\"BinCode\" = '{0}' OR T0.\"BarCode\" = '{0}')", sqlBarcode);
            if (!string.IsNullOrEmpty(whsCode))
            {
                sql += string.Format(" AND T0.\"WhsCode\" = '{0}'", whsCode.Replace("'", "''"));
            }

            int count = Connection.ExecuteScalar<int>(sql);

            if (count == 0)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid Bin Code or barcode"));
            }
            else if (count > 1)
            {
                var errorResponse =
                    ResponseTools.GetErrorResponse(string.Format(
                        Translator.Translate("This barcode({0}) is attached to more than one bin location."), barcode));
                return errorResponse;
            }

            // Repeats the filter of the count query, so it reads the single row just counted.
            string binAbsEntrySql = string.Format(
                "SELECT \"AbsEntry\" FROM \"OBIN\" T0 WHERE (T0.\"BinCode\" = '{0}' OR T0.\"BarCode\" = '{0}')", sqlBarcode);
            if (!string.IsNullOrEmpty(whsCode))
            {
                binAbsEntrySql += string.Format(" AND T0.\"WhsCode\" = '{0}'", whsCode.Replace("'", "''"));
            }

            bin["BinAbsEntry"] = Connection.ExecuteScalar<int>(binAbsEntrySql);
            bin["BinAbs"] = bin["BinAbsEntry"];

            // Passes the source and bin items in the same order as the request.
            var businessItemForQty = new BusinessItemPlaceholder();
            businessItemForQty.BusinessItems.Add(source);
            businessItemForQty.BusinessItems.Add(materialBusinessItem);

            SetStockQtyOnBinLocation(businessItemForQty);

            response.Content = new ObjectContent<BusinessItem>(bin, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
