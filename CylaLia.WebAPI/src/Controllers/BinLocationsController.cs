/*
 * Resolves scanned bin codes to bin entries and bin entries back to bin codes on a business item.
 * ScanBin decodes the scan, takes the location-ID value or the whole raw text, and counts matching
 * OBIN rows, optionally limited to the item's WhsCode. With exactly one match it writes that bin's
 * AbsEntry into BinAbsEntry and BinAbs and returns the item as JSON. ResolveBinAbsToBoncode reads
 * BinAbs, or else BinAbsEntry, from the header or from one line and writes the matching BinCode
 * back.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Linq;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public class BinLocationsController : BaseController
    {
        [HttpPut]
        [TimeActionFilter]
        [Route("api/binlocations/scanbin", Name = "scanbin")]
        [SupportedScanningSegments(new String[] { "BinOrWhs" })]
        public HttpResponseMessage ScanBin(ScannerPlaceholder scannerData, string scannerValue)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            // The decoder is chosen per request from the scanner data, token and HANA flag, and
            // must parse the text before HasValue or GetValue are used.
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            string rawText = new string(scannerData.ScannerData.RawData);
            decoder.Parse(rawText);

            string raw = "";

            // A plain bin code with no location-ID identifier falls back to the decoder's whole
            // raw text.
            if (decoder.HasValue(SupportedApplicationIdentifier.LocationID_7))
                raw = decoder.GetValue(SupportedApplicationIdentifier.LocationID_7);
            else
                raw = decoder.RawData;

            string whsCode = "";

            BusinessItem row = scannerData.BusinessItem;

            // WhsCode is looked up case-insensitively first, so a header without it leaves the
            // filter empty and all warehouses are searched.
            if (row.Header.Count(p => p.Name.Equals("WhsCode", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                whsCode = row["WhsCode"];
            }

            // Doubling single quotes keeps each value within its SQL string literal; a null value
            // stays null and is interpolated as empty text.
            string safeRaw = raw == null ? raw : raw.Replace("'", "''");
            string safeWhsCode = whsCode == null ? whsCode : whsCode.Replace("'", "''");

            // The parentheses keep the BinCode/BarCode alternative grouped, so the warehouse
            // condition appended below applies to both.
            string sql = $"SELECT COUNT(*) FROM \"OBIN\" T0 WHERE (T0.\"BinCode\" = '{safeRaw}' OR T0.\"BarCode\" = '{safeRaw}')";

            if (!string.IsNullOrEmpty(whsCode))
            {
                sql += $" AND T0.\"WhsCode\" = '{safeWhsCode}'";
            }

            int binCount = Connection.ExecuteScalar<int>(sql);

            // Exactly one match is required; for example, a barcode shared by bins in two
            // warehouses with no WhsCode counts 2 and gets the ambiguity error.
            if (binCount == 0)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid Bin Code or barcode"));
            }
            else if (binCount > 1)
            {
                return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("This barcode({0}) is attached to more than one bin location."), raw));
            }
            else
            {
                // Uses the same filter as the count query, so it returns the one row just counted.
                sql = $"SELECT \"AbsEntry\" FROM \"OBIN\" T0 WHERE (T0.\"BinCode\" = '{safeRaw}' OR T0.\"BarCode\" = '{safeRaw}')";
                if (!string.IsNullOrEmpty(whsCode))
                {
                    sql += $" AND T0.\"WhsCode\" = '{safeWhsCode}'";
                }

                row["BinAbsEntry"] = Connection.ExecuteScalar<int>(sql);
                // Both names are written because the fill endpoint reads BinAbs first and
                // BinAbsEntry second.
                row["BinAbs"] = row["BinAbsEntry"];

                response.Content = new ObjectContent<BusinessItem>(row, new JsonMediaTypeFormatter());
                return response;
            }
        }

        [HttpPut]
        [Route("api/binlocations/fillbincode", Name = "binlocationfilbincode")]
        public IHttpActionResult ResolveBinAbsToBoncode(BusinessItem bi, int wmsLineNum = -1)
        {
            // The default of -1 selects the header; any other value selects a line by its
            // WMSLineNum.
            if (wmsLineNum == -1)
            {
                int binAbs = 0;

                // BinAbs wins over BinAbsEntry; if neither exists, binAbs stays 0 and the lookup
                // still runs with 0.
                if (bi.Header.Count(pr => pr.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    binAbs = bi.Header.GetValue<int>("BinAbs");
                }
                else
                {
                    if (bi.Header.Count(pr => pr.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)) > 0)
                    {
                        binAbs = bi.Header.GetValue<int>("BinAbsEntry");
                    }
                }

                bi["BinCode"] = Connection.BinCode(binAbs);
            }
            else
            {
                if (bi.Childs.Count > 0)
                {
                    // Only the first child collection is searched, and only its first line with a
                    // matching WMSLineNum is changed; with no match the item is returned
                    // unchanged.
                    var lineContainer = bi.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == wmsLineNum);
                    if (lineContainer != null)
                    {
                        int binAbs = 0;

                        if (lineContainer.Properties.Count(pr => pr.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)) > 0)
                        {
                            binAbs = lineContainer.GetValue<int>("BinAbs");
                        }
                        else
                        {
                            if (lineContainer.Properties.Count(pr => pr.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)) > 0)
                            {
                                binAbs = lineContainer.GetValue<int>("BinAbsEntry");
                            }
                        }

                        lineContainer["BinCode"] = Connection.BinCode(binAbs);
                    }
                        
                }
            }

            return Content(HttpStatusCode.OK, bi);
        }



    }
}
