/*
 * Applies one scan to one pick receipt line: it reads quantity, bin, dates and a serial or batch
 * number from the raw scanner string, then either submits the "PickItem" workflow at once or
 * returns the workflow form for the user to complete. Decoded values go both into the workflow's
 * bound business item and into the line's properties. Direct submission is tried only when
 * configuration does not force quantity confirmation and the item is serial-managed or has a
 * positive quantity. In every other case, or when submission cannot go ahead, a workflow response
 * goes back to the client.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickReceiptsController : BaseController
    {
        /// <summary>
        /// Returns null when no line is given; otherwise returns either the result of
        /// ProcessItemWorkflow or a workflow response for the client.
        /// </summary>
        private HttpResponseMessage ActionDoWithLine(BusinessItem value, SubBusinessItemContainer line, BarcodeDecoder preferredDecoder, string scannerRawDataString, bool ignoreQuestion = false, string printerName = "")
        {
            if (line == null)
            {
                return null;
            }

            // Uses the controller's Decoder when the caller passes no preferred decoder.
            BarcodeDecoder decoder = preferredDecoder == null ? Decoder : preferredDecoder;
            HelperScanner helper = new HelperScanner(decoder, Connection);

            string itemCode = line.GetValue<string>("ItemCode");
            int lineNum = line.GetValue<int>("WMSLineNum");
            // The manage type picks what becomes distNumber: "S" takes the serial, "B" takes the
            // batch, and any other value takes the item code itself.
            string manageType = Connection.GetManageType(itemCode);
            double qty = 0;          
            string distNumber = "";
            string binCode = "";
            string UoM = string.Empty;
            // DateTime.MinValue marks a date that was not scanned; the later checks treat only a
            // year above year 1 as a real date.
            DateTime BnMnfDate = DateTime.MinValue;
            DateTime BnExpDate = DateTime.MinValue;
            DateTime BnBestBefDate = DateTime.MinValue;

            // With an empty scan string, qty stays 0 and distNumber stays empty, so no direct
            // submission can happen further down.
            if (!string.IsNullOrEmpty(scannerRawDataString))
            {
                decoder.Parse(scannerRawDataString);
                qty = decoder.GetQuantity();
                binCode = decoder.GetBinOrWhsCode();
                var culture = CylaLia.Base.Tools.DateTools.GetCultureInfoForScannedDateParsing(CustomConfiguration);

                if (decoder.HasValue(SupportedApplicationIdentifier.ApiManufacturingDate))
                {
                    string manufacturingDateString = decoder.GetValue(SupportedApplicationIdentifier.ApiManufacturingDate);
                    DateTime manufacturingDate;
                    // The dates use the format "yyMMdd", parsed with a culture taken from
                    // configuration; for example "250131" gives 31 January of a "25" year. A value
                    // that fails to parse leaves the date at MinValue.
                    if (DateTime.TryParseExact(manufacturingDateString, "yyMMdd", culture, System.Globalization.DateTimeStyles.None, out manufacturingDate))
                    {
                        BnMnfDate = manufacturingDate;
                    }
                }

                if (decoder.HasValue(SupportedApplicationIdentifier.ApiExpirationDate))
                {
                    string expirationDateString = decoder.GetValue(SupportedApplicationIdentifier.ApiExpirationDate);
                    DateTime expirationDate;
                    if (DateTime.TryParseExact(expirationDateString, "yyMMdd", culture, System.Globalization.DateTimeStyles.None, out expirationDate))
                    {
                        BnExpDate = expirationDate;
                    }
                }

                if (decoder.HasValue(SupportedApplicationIdentifier.UseByDate))
                {
                    string useByDateString = decoder.GetValue(SupportedApplicationIdentifier.UseByDate);
                    DateTime useByDate;
                    if (DateTime.TryParseExact(useByDateString, "yyMMdd", culture, System.Globalization.DateTimeStyles.None, out useByDate))
                    {
                        BnBestBefDate = useByDate;
                    }
                }

                if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    distNumber = decoder.GetSerial();
                }
                else if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    distNumber = decoder.GetBatch();
                }
                else
                {
                    distNumber = itemCode;
                }

                // A decoded bin code is dropped unless Connection recognizes it as a bin, so a
                // warehouse code never reaches BinCode.
                if (!Connection.IsBinCode(binCode)) binCode = "";

                // When the barcode carries no quantity, the item identifier (or the whole raw data
                // if there is none) is looked up as a UoM barcode. A group entry of -1 skips this,
                // and qty may still end up at 0.
                if(qty <= 0)
                {
                    string item = decoder.GetItemCodeIdentifier();
                    if (string.IsNullOrEmpty(item)) item = decoder.RawData;

                    int UomGroup = Connection.GetItemUomGroupEntry(itemCode);
                    if (UomGroup > -1)
                    {
                        qty = Connection.GetItemDefaultQtyFromUomBarcode(itemCode, item, UomGroup);
                        var lineUoMCode = Connection.GetItemUomCodeFromUomBarcode(itemCode, item, UomGroup);

                        if (!string.IsNullOrEmpty(lineUoMCode))
                            UoM = lineUoMCode;
                    }
                }
            }

            // The direct path needs both confirmation settings off, and also needs either a
            // serial-managed item (where qty may be 0) or a positive quantity.
            if (!(CustomConfiguration.ReadBoolValue("CommonConfirmQtyWhenScanData")
            || CustomConfiguration.ReadBoolValue("PFPickReceiptForceManualQuantityConfirmation"))
                && (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase) || qty > 0))
            {
                // The SSCC taken from the raw scan goes to the workflow builder together with the
                // line number.
                string sscc = helper.GetSSCC(scannerRawDataString);
                var workflow = Workflow(value, "PickItem", lineNum, sscc);
                // If the response does not carry ObjectContent<Workflow>, control skips to the
                // fallback workflow at the end.
                var ownedObjectContent = workflow.Content as ObjectContent<Workflow>;
                if (ownedObjectContent != null)
                {
                    Workflow responseWorkflow = ownedObjectContent.Value as Workflow;
                    var bi = responseWorkflow.DataBinding.Object;
                    // Quantity is written only when positive, so a serial item scanned without a
                    // quantity keeps the workflow's own value.
                    if (qty > 0)
                        bi["Quantity"] = qty;
                    bi["DistNumber"] = distNumber;

                    // The scanned bin fills BinCode only when bin selection is shown and no
                    // default bin exists.
                    if (bi.GetValue<bool>("ShowBinSelection", false) && string.IsNullOrEmpty(bi["DefaultBinCode"]))
                        bi["BinCode"] = binCode;

                    // The UoM found through the UoM barcode lookup is stored on the line, not on
                    // the workflow object.
                    if (!string.IsNullOrEmpty(UoM))
                        line.Properties["UoM"] = UoM;

                    if (BnMnfDate.Year > DateTime.MinValue.Year)
                    {
                        //Used for confirmation screen
                        line.Properties["BnMnfDate"] = BnMnfDate;

                        //Used to update UI
                        responseWorkflow.DataBinding.Object["BnMnfDate"] = BnMnfDate;
                    }

                    if (BnExpDate.Year > DateTime.MinValue.Year)
                    {
                        //Used for confirmation screen
                        line.Properties["BnExpDate"] = BnExpDate;

                        //Used to update UI
                        responseWorkflow.DataBinding.Object["BnExpDate"] = BnExpDate;
                    }

                    if (BnBestBefDate.Year > DateTime.MinValue.Year)
                    {
                        //Used for confirmation screen
                        line.Properties["BnBestBefDate"] = BnBestBefDate;

                        //Used to update UI
                        responseWorkflow.DataBinding.Object["BnBestBefDate"] = BnBestBefDate;
                    }

                    // Submission needs a distribution number, plus a bin whenever bin selection is
                    // shown; otherwise the filled form is returned.
                    if (!string.IsNullOrEmpty(bi["DistNumber"]) && (!bi["ShowBinSelection"] || (bi["ShowBinSelection"] && !string.IsNullOrEmpty(bi["BinCode"]))))
                    {
                        try
                        {
                            // The placeholder carries the header item first and then the line's
                            // bound object.
                            var result = ProcessItemWorkflow(new BusinessItemPlaceholder()
                            {
                                BusinessItems = new List<BusinessItem>() { value, responseWorkflow.DataBinding.Object }
                            }, ignoreQuestion: ignoreQuestion, printerName: printerName);

                            return result;
                        }
                        catch (Exception ex)
                        {
                            // The two marker messages are swallowed, so control reaches the return
                            // of the prepared workflow form; any other exception is rethrown.
                            if (ex.InnerException != null && (ex.InnerException.Message.Equals("UDF_Filled") || ex.InnerException.Message.Equals("Required_Filled")))
                            {
                                //UDF_Filled is special response form server when on WFDef there is item seen before (i.e. in case of: printer selection or bin/lot/serial/location selection )
                                //because of type logic we need to open workflow form one more time individually for this particular case
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                    }
                    // Returns the workflow with the scanned values already bound, so the client
                    // only completes what is missing.
                    return workflow;
                }
            }

            // The fallback passes the decoder and raw scan string with an empty SSCC, so the
            // workflow is built from the scan itself.
            return Workflow(value, "PickItem", decoder, lineNum, "", scannerRawDataString);           
        }
    }
}
