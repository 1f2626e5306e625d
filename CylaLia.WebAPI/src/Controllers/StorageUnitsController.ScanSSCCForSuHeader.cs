/*
 * Handles scanned SSCC codes for storage-unit headers and prepares storage-unit contents for
 * transfer. Both scan endpoints pick a decoder for the request, parse the raw scan and extract the
 * SSCC through the scanner helper. A code that ValidationSuHeaderSSCC reports as used gets an
 * error response; otherwise it is written into the target item, which is returned.
 * PrepareSUInfoSaveSUContent walks license plates, collecting content lines into caller-supplied
 * lists and transferring each unit to the target warehouse and bin.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Base.Extensions.SU;
using CylaLia.WebAPI.Model.Scanner;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController: BaseController
    {
        /// <summary>
        /// Fills two caller-owned lists: toTtransfer with content lines and
        /// irtransferredSUsIrRegister with what TransferSU returns. Nested plates are visited only
        /// when a unit's warehouse differs from the target's, and that recursion runs before the
        /// parent's own TransferSU call.
        /// </summary>
        private void PrepareSUInfoSaveSUContent(SUManager sumanager, BusinessItem suToSave, IEnumerable<LicensePlate> susToTransfer, List<SubBusinessItemContainer> toTtransfer, List<SimpleBusinessItem> irtransferredSUsIrRegister)
        {
            foreach(LicensePlate suToT in susToTransfer)
            {
                // Every content line takes the bin of the unit it sits in, whatever the warehouse.
                suToT.Childs[0].Properties.ForEach(pr => pr["BinAbsEntry"] = suToT["BinAbs"]);
                if(!suToT.GetValue<string>("WhsCode").Equals(suToSave["WhsCode"]))
                {
                    foreach(var line in suToT.Childs[0].Properties)
                    {
                        // Lines whose UoM is "STU", in any letter case, are left out of the
                        // cross-warehouse list.
                        if(!line.GetValue<string>("UoM").Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Records the source warehouse on each line before it is collected.
                            line["FromWhsCode"] = suToT["WhsCode"];
                            toTtransfer.Add(line);
                        }
                    }
                    PrepareSUInfoSaveSUContent(sumanager, suToSave, suToT.LicensePlates, toTtransfer, irtransferredSUsIrRegister);
                }
                else
                {
                    // In the same warehouse, all lines are collected as they are and nested plates
                    // are not walked.
                    toTtransfer.AddRange(suToT.Childs[0].Properties);
                }
                if(suToT["SUFullyPicked"])
                {
                    // For a fully picked unit, sublines whose Quantity equals the line's
                    // SelectedQty get SelectedQty 0. For example, a line with SelectedQty 5 and
                    // sublines of 5 and 3 zeroes only the first.
                    suToT.Childs[0].Properties.ForEach(line =>
                    {
                        (line.SubLines as List<SubBusinessItemContainer>).Where(prp => (decimal)prp.Properties["Quantity"] == (decimal)line.Properties["SelectedQty"]).ToList().ForEach(subLine => subLine.Properties["SelectedQty"] = 0);
                    });
                    // Compares against the first subline only, so each line needs at least one
                    // subline. The first pass never changes the line's own SelectedQty, so this
                    // test sees the original value.
                    suToT.Childs[0].Properties.ForEach(line =>
                    {
                        if ((decimal)line.Properties["SelectedQty"] == (decimal)(line.SubLines as List<SubBusinessItemContainer>)[0].Properties["Quantity"])
                            line.Properties["SelectedQty"] = 0;
                    });
                }
                // Moves the unit to the target's warehouse, bin entry and bin code.
                irtransferredSUsIrRegister.AddRange(sumanager.TransferSU(suToT, suToSave["WhsCode"], suToSave["BinAbs"], suToSave["BinCode"]));
            }
        }

        [HttpPut]
        [Route("api/su/ScanSSCCForSuHeader")]
        [SupportedScanningSegments("SSCC")]
        public HttpResponseMessage ScanSSCCForSuHeader(ScannerPlaceholder scannerData)
        {
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            decoder.Parse(scannerData.ScannerData.RawData);
            HelperScanner helper = new HelperScanner(decoder, Connection);
            string sscc = helper.GetSSCC(scannerData.ScannerData.RawDataString);

            // If the scan yields no SSCC, the item is returned unchanged with a normal response.
            if (!string.IsNullOrEmpty(sscc))
            {
                if (ValidationSuHeaderSSCC(Connection, scannerData.BusinessItem, sscc))
                    return ResponseTools.GetErrorResponse(Translator.Translate("This unique number is already used"));

                scannerData.BusinessItem.Header["SSCC"] = sscc;
            }

            return ResponseTools.GetResponse(scannerData.BusinessItem);
        }

        [HttpPut]
        [Route("api/su/ScanSSCCForSuHeaderWizard")]
        [SupportedScanningSegments("SSCC")]
        public HttpResponseMessage ScanSSCCForSuHeaderWizard(ScannerPlaceholder scannerData, string scannerValue = "")
        {
            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder, scannerData, Connection.Token, Connection.IsHana);
            decoder.Parse(scannerData.ScannerData.RawData);
            HelperScanner helper = new HelperScanner(decoder, Connection);
            string sscc = helper.GetSSCC(scannerData.ScannerData.RawDataString);
            // The first item is checked for duplicates, and the second receives the SSCC and is
            // returned.
            var value = scannerData.PlaceHolder.BusinessItems[0];
            var table = scannerData.PlaceHolder.BusinessItems[1];
            if (!string.IsNullOrEmpty(sscc))
            {
                if (ValidationSuHeaderSSCC(Connection, value, sscc))
                    return ResponseTools.GetErrorResponse(Translator.Translate("This unique number is already used"));

                table["SSCC"] = sscc;
            }

            return ResponseTools.GetResponse(table);
        }

        /// <summary>
        /// Returns true when sscc is already taken and false for an empty code.
        /// </summary>
        private bool ValidationSuHeaderSSCC(WMSConnection conn, BusinessItem value, string sscc)
        {
            if (string.IsNullOrEmpty(sscc))
                return false;

            bool result = false;
            // Header SSCC values may hold several codes joined by semicolons. Joining and
            // splitting flattens them, so headers "A;B" and "C" give [A, B, C] with empty pieces
            // dropped.
            var ssccLines = value.LicensePlates.Where(prp => !string.IsNullOrEmpty(prp.Header["SSCC"])).Select(prp => prp.Header["SSCC"]);
            var joinSSCC = string.Join(";", ssccLines);
            var list = joinSSCC.Trim(new char[] { ';' }).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Matches the plates' own SSCC values and the flattened header list, ignoring letter
            // case. SSCCCodeOpenExist is called only when neither local check finds the code.
            if (!(value.LicensePlates.FirstOrDefault(bb => bb["SSCC"].Equals(sscc, StringComparison.InvariantCultureIgnoreCase)) == null
                &&
                !list.Exists(prp => prp.Equals(sscc, StringComparison.InvariantCultureIgnoreCase)))
                || conn.SSCCCodeOpenExist(sscc))
                result = true;

            return result;
        }
    }
}
