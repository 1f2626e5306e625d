/*
 * Handles storage-unit disassembly requests. A scanned value is resolved to a storage-unit code,
 * the unit's content lines with a quantity above zero are queried, and the caller's business item
 * is returned with a "Source" child filled with those lines and an emptied "Target" child. The
 * details2 route picks a barcode decoder from the scanner payload and passes it, with the raw scan
 * text, into the shared private overload. The details route passes no decoder, so the controller's
 * Decoder is used. Every value placed inside SQL text here is first passed through
 * EscapeSqlLiteral.
 */
#region List of namespaces
using System;
using System.Data;
using System.Web.Http;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using NLog;
using System.Text;
using CylaLia.WebAPI.Model.TimeActionFilter;
#endregion

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        #region private methods
        /// <summary>
        /// Does nothing when c is null. ToWhsCode, ToBinCode and SSCC are copied only when the
        /// header has the property and its value is non-empty. ToBinAbs is copied whenever the
        /// property exists, even if its value is empty.
        /// </summary>
        private static void CopyLocationDataFromChild(BusinessItem child, LicensePlate c)
        {
            if (c != null)
            {

                if ((child.Header as List<BusinessProperty>).Exists(k => k.Name.EqualsICIC("ToWhsCode")))
                {
                    if (!string.IsNullOrEmpty(child.Header["ToWhsCode"]))
                        c["ToWhsCode"] = child.Header["ToWhsCode"];

                }

                if ((child.Header as List<BusinessProperty>).Exists(k => k.Name.EqualsICIC("ToBinAbs")))
                    c["ToBinAbs"] = child.Header["ToBinAbs"];


                if ((child.Header as List<BusinessProperty>).Exists(k => k.Name.EqualsICIC("ToBinCode")))
                {
                    if (!string.IsNullOrEmpty(child.Header["ToBinCode"]))
                        c["ToBinCode"] = child.Header["ToBinCode"];

                }

                if ((child.Header as List<BusinessProperty>).Exists(k => k.Name.EqualsICIC("SSCC")))
                {
                    if (!string.IsNullOrEmpty(child.Header["SSCC"]))
                        c["SSCC"] = child.Header["SSCC"];

                }

            }


        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; for example,
        /// A'B becomes A''B. Null is returned as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }


        #endregion
        #region version 2





        /// <summary>
        /// Echoes the posted business item back unchanged with status 200.
        /// </summary>
        [HttpPut]
        [Route("api/su/disassembly/reloadvoid")]
        public HttpResponseMessage ReloadVoid([FromBody] ScannerPlaceholder bi)
        {
            HttpResponseMessage retVal = new HttpResponseMessage(HttpStatusCode.OK);
            retVal.Content = new ObjectContent<BusinessItem>(bi.BusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return retVal;
        }


        [HttpPut]
        [Route("api/su/disassembly/details2")]
        [SupportedScanningSegments(new[] {"SUCode", "SSCC"})]
        public HttpResponseMessage SUDissasemblyDetails2([FromBody] ScannerPlaceholder scannerData, string scannerValue = "")
        {


            // The decoder is chosen from the scanner payload together with the connection token
            // and the HANA flag.
            var decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);

            // The raw scan characters are turned into a string and decoded with the chosen
            // decoder.
            return SUDissasemblyDetails(scannerData.BusinessItem, decoder, new string(scannerData.ScannerData.RawData));
        }


        [HttpPut]
        [Route("api/su/disassembly/details", Name = "sudisassembly")]

        public HttpResponseMessage SUDissasemblyDetails([FromBody] CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi, string scannerValue = "", string names = "", bool decodeBarcode = true)
        {
            // A null decoder makes GetSUCodeFromScanner fall back to the controller's Decoder.
            return SUDissasemblyDetails(bi, null, scannerValue, names, decodeBarcode);
        }

        private HttpResponseMessage SUDissasemblyDetails(CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi, BarcodeDecoder preferredDecoder, string scannerValue = "", string names = "", bool decodeBarcode = true)
        {
            HttpResponseMessage retVal = new HttpResponseMessage();
            string suCode = GetSUCodeFromScanner(scannerValue, decodeBarcode, preferredDecoder);
            // The resolved code is written onto the item so the client sees which unit was loaded.
            bi["SUCode"] = suCode;
            // Joins the unit header to its lines on Code and filters by the unit's U_Code, keeping
            // only lines with a positive quantity. DistNumber is read from the batch table when
            // ManageType is B, from the serial table when it is S, and is otherwise an empty
            // string.
            string sql = string.Format(@"SELECT 
	T0.""U_ItemCode"" AS ""ItemCode"", 
	T1.""ItemName"", 
	T0.""U_Quantity"" AS ""Quantity"", 
	T1.""InvntryUom"" AS ""UoM"",
T0.""U_ManageType"" AS ""ManType"",
	CASE
		WHEN (T0.""U_ManageType"" = 'B') THEN T2.""DistNumber""
		WHEN (T0.""U_ManageType"" = 'S') THEN T3.""DistNumber""
		ELSE ''
	END AS ""DistNumber"",
    T0.""U_SnOrBtnAbs"" AS ""SnOrBtnAbs"",
    T0.""U_ItemType""
	FROM ""@CT_WMS_OSTU"" T4
INNER JOIN ""@CT_WMS_STU1"" T0 ON T0.""Code"" = T4.""Code""
LEFT JOIN ""OITM"" T1 ON T0.""U_ItemCode"" = T1.""ItemCode""
LEFT JOIN ""OBTN"" T2 ON T0.""U_SnOrBtnAbs"" = T2.""AbsEntry""
LEFT JOIN ""OSRN"" T3 ON T0.""U_SnOrBtnAbs"" = T3.""AbsEntry""

WHERE T4.""U_Code"" = N'{0}' and T0.""U_Quantity"">0", EscapeSqlLiteral(suCode));
            int recordCount;
            var resultList = Connection.ExecuteList(sql, out recordCount);

            // An unknown unit and a unit whose lines all have zero quantity both end here with the
            // same error.
            if (recordCount == 0)
            {
                retVal = ResponseTools.GetErrorResponse("SU was not found");
                return retVal;
            }
            else
            {
                SubBusinessItem source = null;
                SubBusinessItem target = null;


                // Childs[0] is treated as Source and Childs[1] as Target, whatever their Id.
                // Missing children are created: with no children, Source is added at index 0, the
                // count becomes 1, and Target is then added at index 1.
                if (bi.Childs.Count == 0)
                {
                    source = new SubBusinessItem() { Id = "Source" };
                    bi.Childs.Add(source);
                }
                else
                {
                    source = bi.Childs[0];
                }

                // Both children are cleared so repeated calls replace the lines instead of
                // appending to them.
                source.Properties.Clear();

                if (bi.Childs.Count == 1)
                {
                    target = new SubBusinessItem() { Id = "Target" };
                    bi.Childs.Add(target);
                }
                else
                {
                    target = bi.Childs[1];
                }

                target.Properties.Clear();

                // Each row's columns are copied into its own container.
                for (int i = 0; i < resultList.Count; i++)
                {
                    SimpleBusinessItem x = (SimpleBusinessItem)resultList[i];
                    SubBusinessItemContainer prop = new SubBusinessItemContainer();
                    foreach (BusinessProperty f in x.Header)
                    {
                        prop[f.Name] = f.Value;

                    }

                    // WMSLineNum is the zero-based row index; for example, the third row gets 2.
                    prop["WMSLineNum"] = i;
                    source.Properties.Add(prop);
                }

                // A new HttpResponseMessage defaults to status 200.
                retVal.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                return retVal;
            }

        }



        /// <summary>
        /// When decoding, an SU code is checked before an SSCC, and each is confirmed against the
        /// storage-unit table. If neither is found, the raw scan is returned as the code without a
        /// lookup. Without decoding, the scan is looked up directly by U_SSCC or U_Code, depending
        /// on useSSCC.
        /// </summary>
        private string GetSUCodeFromScanner(string scannerValue, bool decodeBarcode, BarcodeDecoder preferredDecoder, bool useSSCC = false)
        {
            string suCode = "";
            if (decodeBarcode)
            {
                // Parse is called on the chosen decoder instance, so its state reflects this scan
                // afterwards.
                var decoder = preferredDecoder ?? Decoder;
                decoder.Parse(scannerValue);
                if (decoder.HasValue(SupportedApplicationIdentifier.SUCode))
                    suCode = Connection.ExecuteScalar<string>($@"SELECT ""U_Code"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{EscapeSqlLiteral(decoder.GetValue(SupportedApplicationIdentifier.SUCode))}'");
                else if (decoder.HasValue(SupportedApplicationIdentifier.SSCC))
                    suCode = Connection.ExecuteScalar<string>($@"SELECT ""U_Code"" FROM ""@CT_WMS_OSTU"" WHERE ""U_SSCC"" = '{EscapeSqlLiteral(decoder.GetValue(SupportedApplicationIdentifier.SSCC))}'");
                else suCode = scannerValue;
            }
            else
            {
                if (useSSCC)
                {
                    suCode = Connection.ExecuteScalar<string>($@"SELECT ""U_Code"" FROM ""@CT_WMS_OSTU"" WHERE ""U_SSCC"" = '{EscapeSqlLiteral(scannerValue)}'");
                }
                else
                {
                    suCode = Connection.ExecuteScalar<string>($@"SELECT ""U_Code"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{EscapeSqlLiteral(scannerValue)}'");
                }
            }
            return suCode;
        }
        /// <summary>
        /// Returns the decoded SU code, or else the SSCC, or else the raw scan, with no database
        /// check. Without decoding it returns an empty string.
        /// </summary>
        private string GetSSCCCodeFromScanner(string scannerValue, bool decodeBarcode)
        {
            if (decodeBarcode)
            {
                var decoder = Decoder;
                decoder.Parse(scannerValue);
                if (decoder.HasValue(SupportedApplicationIdentifier.SUCode))
                    return decoder.GetValue(SupportedApplicationIdentifier.SUCode);
                else if (decoder.HasValue(SupportedApplicationIdentifier.SSCC))
                    return decoder.GetValue(SupportedApplicationIdentifier.SSCC);
                else return scannerValue;
            }
            return "";
        }
        #endregion
    }
}
