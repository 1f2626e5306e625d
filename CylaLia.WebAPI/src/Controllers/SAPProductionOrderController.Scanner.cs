/*
 * Handles one barcode scan during issue of components to a production order, and returns the
 * updated business item as JSON or an error response. The raw scan is decoded first, and from it
 * come the item code, the management type ("B" for batch, "S" for serial, otherwise none), the
 * quantity and the SU code. If an item code resolves, the scan is matched to an order line in
 * busItem.Childs[0], checked against the issue limit and bin, and then either added as a subline
 * in place or passed through validation into Workflow. If no item code resolves, the scan is
 * treated as a license plate, and each of its content lines is copied onto the matching order line
 * as a subline with a bin allocation. Both paths reorder the order lines so that open lines come
 * before completed ones.
 */
#region Using directives
using CylaLia.Base;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.SU;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions.BusinessItem;
using CylaLia.Connection;
#endregion
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WMS.API.Services.Barcoder;
using CylaLia.Tools.Documents;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class SAPProductionOrderController : BaseController
    {
        /// <summary>
        /// Flow: decode the scan, derive the item, quantity and SU values, then branch on whether
        /// an item code resolved. An error can be returned at several checks, and an invalid bin
        /// throws an exception instead.
        /// </summary>
        [HttpPut]
        [Route("api/productionorders/scanner")]
        [SupportedScanningSegments("ItemCode", "Quantity", "SUCode", "SSCC", "BatchNumber", "SerialNumber", "BinOrWhs")]
        public HttpResponseMessage scanner([FromBody] ScannerPlaceholder scannerData, string scannerValue = "", string printerName = "")
        {
            // The default response is OK with the business item as its body; error checks below
            // replace ret and return early.
            HttpResponseMessage ret = new HttpResponseMessage(HttpStatusCode.OK);

            BusinessItem busItem = scannerData.BusinessItem;
            // The WMS transaction object is used only when a scanned item is added as a subline.
            var grpo = busItem.GetTransactionWMS();
            ret.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(busItem, new JsonMediaTypeFormatter());

            BarcodeDecoder decoder = BarcoderSelector.SelectBarcoder(Decoder,
                scannerData,
                Connection.Token,
                Connection.IsHana);


            // Parse must run before the helper is built and before any decoder getter is called,
            // since every value below is read from the parsed result.
            decoder.Parse(scannerData.ScannerData.RawData);
            var wmsConnection = Request.GetWMSConnection(true);
            HelperScanner helper = new HelperScanner(decoder, wmsConnection);

            // This is only a first guess at the item code; it is resolved again through Connection
            // at 100.
            string itemCode = helper.GetItemCode(scannerData.ScannerData.RawDataString, "");
            var manag = wmsConnection.GetManageType(itemCode);

            // manVal stays empty for items that are not batch- or serial-managed, so later calls
            // get an empty batch/serial value.
            string manVal = string.Empty;
            if (manag.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                manVal = decoder.GetBatch();
            else
            {
                if (manag.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    manVal = decoder.GetSerial();
            }
            double quantity = decoder.GetQuantity();
            string sucode = decoder.GetSUIdentifier();
            string sscc = decoder.GetSUSSCC();

            // If the decoded SU identifier is not a known license plate, it is mapped through
            // GetSUCodeAnyStatus to an SU code.
            if (LicensePlateManager.GetLicensePlate(Request.GetWMSConnection(true), sucode, false) == null)
                sucode = SUExtensions.GetSUCodeAnyStatus(Connection, sucode);

            string uomCode = string.Empty;
            int binabs = 0;
            // A quantity of 0 means the barcode carried none. The code then tries the item's UoM
            // barcodes: if the scan matches one with a default quantity of 12, for example,
            // quantity becomes 12 and uomCode becomes that UoM's code.
            if (quantity == 0)
            {
                var rawData = decoder.GetItemCodeIdentifier();
                // The item-code identifier is preferred as the UoM barcode key; the whole raw data
                // is used when no such identifier was decoded.
                if (string.IsNullOrEmpty(rawData))
                    rawData = decoder.RawData;
                var uomGroup = Connection.GetItemUomGroupEntry(itemCode);
                // A group entry of -1 means the item has no UoM group, so quantity stays 0.
                if (uomGroup > -1)
                {
                    quantity = Connection.GetItemDefaultQtyFromUomBarcode(itemCode, rawData, uomGroup);
                    var uomSapCode = Connection.GetItemUomCodeFromUomBarcode(itemCode, rawData, uomGroup);
                    if (!string.IsNullOrEmpty(uomSapCode))
                    {
                        uomCode = uomSapCode;
                    }
                }
            }

            // If the decoded value does not resolve to an item, the whole raw scan is tried as an
            // item code.
            itemCode = Connection.GetItemCode(itemCode);
            if (string.IsNullOrEmpty(itemCode))
            {
                itemCode = Connection.GetItemCode(decoder.RawData);
            }

            // A resolved item code selects the item path; otherwise the scan is handled as a
            // license plate.
            if (!string.IsNullOrEmpty(itemCode))
            {
                //code to scan items
                //scan item

                //1 prerequisites
                SubBusinessItemContainer prerequsiitesContainer = null;
                // found is set true when there is no matching order line, or no lines at all, and
                // it triggers the "Item not found" error at 130.
                bool found = false;
                if (busItem.Childs != null && busItem.Childs.Count > 0)
                {
                    // Only the first line whose ItemCode matches, ignoring case, receives the
                    // scan; any later lines for the same item are left untouched.
                    prerequsiitesContainer = busItem.Childs[0].Properties.FirstOrDefault(pr => pr.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                    if (prerequsiitesContainer == null)
                    {
                        found = true;
                    }
                }
                else
                {
                    found = true;
                }


                if (!string.IsNullOrEmpty(uomCode) && prerequsiitesContainer != null)
                    prerequsiitesContainer.Properties["UoM"] = uomCode;
                if (found)
                {
                    ret = ResponseTools.GetErrorResponse("Item not found on the list");
                    return ret;
                }
                // With this setting on, remaining = OpenQuantity - Quantity. For example, with 10
                // open and 7 already issued, remaining is 3, so scanning 4 is refused. The decimal
                // casts apply to the comparison only.
                if (CustomConfiguration.ReadBoolValue("SAPProductionIssueBlockIssueMoreThanOnOrder"))
                {
                    var remaining = prerequsiitesContainer.GetValue<double>("OpenQuantity") - prerequsiitesContainer.GetValue<double>("Quantity");
                    if ((decimal)quantity > (decimal)remaining)
                    {
                        ret = ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), remaining));
                        return ret;
                    }
                }
                //2 check bins
                if (decoder.HasValue(SupportedApplicationIdentifier.LocationNo))
                {
                    // A location value is used as a bin only when the header warehouse is
                    // bin-enabled and the value is a bin; otherwise binabs stays 0.
                    var val = decoder.GetValue(SupportedApplicationIdentifier.LocationNo);
                    string warehouseId = busItem.Header.GetValue<string>("WhsCode");
                    if (Connection.BinEnabled(warehouseId) && Connection.IsBin(val))
                    {
                        binabs = Connection.BinAbsEntry(val, warehouseId);
                        string code = Connection.BinCode(val, warehouseId);
                        // BinCode is written to the item before the empty check, so an unresolved
                        // bin both clears it and throws.
                        busItem["BinCode"] = code;
                        if (string.IsNullOrEmpty(code))
                            throw new Exception(Translator.Translate("Incorrect BinCode"));
                    }
                }

                // When CommonConfirmQtyWhenScanData is on, AddSubLineFromScan is not called at
                // all, and the scan always goes through the validation and Workflow branch. When
                // the setting is off, that branch is also taken if the add returns false.
                if (!CustomConfiguration.ReadBoolValue("CommonConfirmQtyWhenScanData") &&
                    grpo.AddSubLineFromScan(Connection, prerequsiitesContainer, manVal, quantity,
                        binabs))
                    {
                        // For items with no batch or serial management whose sublines carry SU
                        // codes, the newest subline is moved to the front and the lines are
                        // renumbered, so the latest scan is listed first.
                        if (manag.EqualsICIC("N") && prerequsiitesContainer.SubLines.Count > 1 &&
                            prerequsiitesContainer.SubLines.First().Properties
                                .Exists(k => k.Name.EqualsICIC("SUCode")))
                        {
                            var lastSubLine = prerequsiitesContainer.SubLines.Last();
                            prerequsiitesContainer.SubLines.Remove(lastSubLine);
                            prerequsiitesContainer.SubLines.Insert(0, lastSubLine);
                            prerequsiitesContainer.SubLines.RenumerateLines();
                        }


                        // The picked check-point type is derived from the management type, so
                        // batch, serial and unmanaged items can be validated differently.
                        CheckPointValidationManager.Manager.ExecuteValidation(wmsConnection, Request,
                            TransactionWMS.gtIssueItem,
                            CheckPointValidationManager.Manager.GetCheckPointPickedType(manag), busItem, null,
                            prerequsiitesContainer, prerequsiitesContainer.UserFields);
                        // Prints a catch-weight label for this scan, using the given printer name,
                        // the scanned quantity and the batch or serial value.
                        CatchWeightManager.Manager.PrintingCatchWeightLabel(wmsConnection,
                            "CT_WMS_SAPPRODUCTIONISSUE_CatchWeight", printerName, prerequsiitesContainer["ItemCode"],
                            quantity, 1, manVal, "");


                        // HelperQty recomputes the quantity properties of the matched line after
                        // the subline was added.
                        HelperQty helperQty = new HelperQty(busItem, prerequsiitesContainer.Properties, Connection, itemCode);
                        helperQty.SetQuantityProperty();

                        var detailGroup = busItem.Childs[0];


                        // The order lines are sorted by Completed, then by FirstLocation. ToList
                        // must run before Clear, because Clear empties the same list that the
                        // query reads.
                        var orderedList = detailGroup.Properties.OrderBy(prp => prp.Properties["Completed"])
                            .ThenBy(prp => prp.Properties["FirstLocation"]).ToList();

                        detailGroup.Properties.Clear();
                        detailGroup.Properties.AddRange(orderedList);
                        ret.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(busItem, new JsonMediaTypeFormatter());
                    }
                    else
                    {
                        // This path validates against the business item's own transaction type and
                        // lets Workflow produce the response instead of editing the line here.
                        CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)busItem["TransactionWMS"],
                            CheckPointTypeEnum.AddItemToInventory, busItem, null, prerequsiitesContainer,
                            busItem.UserFields);
                        // If the scan carried no quantity and the UoM lookup gave none, the line's
                        // current Quantity is sent on to Workflow.
                        if (quantity == 0)
                            quantity = prerequsiitesContainer["Quantity"];

                        //RESULT
                        ret = Workflow(busItem, "issueitem",
                            itemCode,
                            quantity,
                            prerequsiitesContainer.GetValue<string>("WhsCode"),
                            prerequsiitesContainer.GetValue<double>("OpenQuantity"),
                            prerequsiitesContainer.GetValue<int>("DocEntry"),
                            prerequsiitesContainer.GetValue<int>("LineNum"),
                            prerequsiitesContainer.GetValue<int>("WMSLineNum"));
                    }
            }
            else
            {
                //code to scan su

                var licencePlate = LicensePlateManager.GetLicensePlate(Request.GetWMSConnection(true), sucode, false);
                // If the SU code found no plate, the scannerValue query parameter is tried. When
                // it matches, sucode is taken from that plate, so the duplicate check and the
                // subline SU codes use it.
                if (licencePlate == null)
                {
                    licencePlate = LicensePlateManager.GetLicensePlate(Request.GetWMSConnection(true), scannerValue, false);
                    if (licencePlate != null)
                        sucode = licencePlate["SUCode"];
                }

                // A plate already on the list, matched by SUCode ignoring case, is refused with
                // status 500 instead of being added twice.
                var exist = !string.IsNullOrEmpty(sucode) && busItem.LicensePlates.Any(s => s.GetValue<string>("SUCode").EqualsICIC(sucode));
                if (licencePlate != null)
                {
                    if (exist == false)
                        busItem.LicensePlates.Add(licencePlate);
                    else
                    {
                        ret = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                        { Content = new StringContent("This SU already exists on the list") };
                        return ret;
                    }
                    // licencePlateWhsCode holds the plate's BinCode. It is combined with the
                    // plate's warehouse to get a bin entry, and 0 means no bin allocations are
                    // written below.
                    string licencePlateWhsCode = licencePlate["BinCode"];
                    string sucodeWhsCode = licencePlate["WhsCode"];
                    int licencePlateSuAbsEntry = wmsConnection.BinAbsEntry(licencePlateWhsCode, sucodeWhsCode);
                    foreach (var item in licencePlate.Childs[0].Properties)
                    {
                        // Each content line of the plate must match an order line by ItemCode; the
                        // first one that does not returns an error.
                        var prerequisiteItem = busItem.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].Equals(item["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                        if (prerequisiteItem == null)
                        {
                            ret = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                            { Content = new StringContent("License Plate cannot contain items, which are not referenced by production order") };
                            return ret;
                        }

                        if (prerequisiteItem != null)
                        {
                            var qty = (double)prerequisiteItem.Properties["Quantity"];
                            var toAdd = (double)item["Quantity"];
                            // The warehouse check applies only when the order line names a
                            // warehouse; an empty WhsCode accepts any plate warehouse.
                            if (!string.IsNullOrEmpty((string)prerequisiteItem["WhsCode"]) &&
                                !((string)prerequisiteItem["WhsCode"]).Equals(sucodeWhsCode, StringComparison.InvariantCultureIgnoreCase))
                            {
                                var error = new HttpResponseMessage(HttpStatusCode.InternalServerError)
                                { Content = new StringContent("Selected license plate warehouse do not match warehouse for item: " + prerequisiteItem["ItemCode"]) };
                                return error;
                            }

                            // Applies the same issue limit as the item path, using the plate
                            // line's quantity as the amount to add.
                            if (CustomConfiguration.ReadBoolValue("SAPProductionIssueBlockIssueMoreThanOnOrder"))
                            {
                                var remaining = prerequisiteItem.GetValue<double>("OpenQuantity") - prerequisiteItem.GetValue<double>("Quantity");
                                if ((decimal)toAdd > (decimal)remaining)
                                {
                                    ret = ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), remaining));
                                    return ret;
                                }
                            }
                            // Each management branch adds one subline and, when the plate has a
                            // bin, a bin allocation with the same LineId. The LineId is the new
                            // subline's index: with two existing sublines, both get LineId 2.
                            if (item["ManType"].ToString().Equals("N", StringComparison.InvariantCultureIgnoreCase))
                            {
                                qty += toAdd;
                                SubBusinessItemContainer subline = new SubBusinessItemContainer();
                                subline["DistNumber"] = itemCode;
                                subline["Quantity"] = toAdd;
                                prerequisiteItem.SubLines.Add(subline);
                                subline["LineId"] = prerequisiteItem.SubLines.Count - 1;
                                if (licencePlateSuAbsEntry != 0)
                                {
                                    SubBusinessItemContainer binSubline = new SubBusinessItemContainer();
                                    binSubline["BinAbsEntry"] = licencePlateSuAbsEntry;
                                    binSubline["Quantity"] = toAdd;
                                    binSubline["LineId"] = prerequisiteItem.SubLines.Count - 1;
                                    prerequisiteItem.BinAllocations.Add(binSubline);
                                }
                            }
                            else if (item["ManType"].ToString().Equals("B", StringComparison.InvariantCultureIgnoreCase))
                            {
                                qty += toAdd;
                                // For batch items, ManByAbs is resolved to the batch number, which
                                // becomes the subline's DistNumber.
                                int absEntry = item["ManByAbs"];
                                string batch = wmsConnection.BatchDistNumber(absEntry);
                                SubBusinessItemContainer subline = new SubBusinessItemContainer();
                                subline["DistNumber"] = batch;
                                subline["Quantity"] = toAdd;
                                prerequisiteItem.SubLines.Add(subline);
                                subline["LineId"] = prerequisiteItem.SubLines.Count - 1;
                                if (licencePlateSuAbsEntry != 0)
                                {
                                    SubBusinessItemContainer binSubline = new SubBusinessItemContainer();
                                    binSubline["BinAbsEntry"] = licencePlateSuAbsEntry;
                                    binSubline["Quantity"] = toAdd;
                                    binSubline["LineId"] = prerequisiteItem.SubLines.Count - 1;
                                    prerequisiteItem.BinAllocations.Add(binSubline);
                                }
                            }
                            else if (item["ManType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A serial line counts as exactly one unit, whatever its Quantity
                                // field holds.
                                qty++;
                                int absEntry = item["ManByAbs"];
                                string serial = wmsConnection.SerialNumber(absEntry);
                                SubBusinessItemContainer subline = new SubBusinessItemContainer();
                                subline["DistNumber"] = serial;
                                subline["Quantity"] = 1;
                                prerequisiteItem.SubLines.Add(subline);
                                subline["LineId"] = prerequisiteItem.SubLines.Count - 1;
                                if (licencePlateSuAbsEntry != 0)
                                {
                                    SubBusinessItemContainer binSubline = new SubBusinessItemContainer();
                                    binSubline["BinAbsEntry"] = licencePlateSuAbsEntry;
                                    binSubline["Quantity"] = 1;
                                    binSubline["LineId"] = prerequisiteItem.SubLines.Count - 1;
                                    prerequisiteItem.BinAllocations.Add(binSubline);
                                }
                            }

                            // The SU code is written to the subline that was added last; if
                            // ManType matched none of N, B or S, that is an earlier subline.
                            if (!string.IsNullOrEmpty(sucode))
                                prerequisiteItem.SubLines[prerequisiteItem.SubLines.Count - 1].Properties["SUCode"] =
                                    sucode;
                            // Completed becomes "1" once Quantity reaches OpenQuantity. For
                            // example, 5 issued of 8 open gives Completed "0" and DisplayQty
                            // "5/8", formatted with the configured quantity format.
                            prerequisiteItem.Properties["Quantity"] = qty;
                            prerequisiteItem["Completed"] =
                                prerequisiteItem["Quantity"] >= prerequisiteItem["OpenQuantity"]
                                ? "1"
                                : "0";
                            prerequisiteItem.Properties["DisplayQty"] = $"{qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{prerequisiteItem.Properties["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                            var helperQty = new HelperQty(busItem, prerequisiteItem.Properties, Connection,
                                item.GetValue<string>("ItemCode"));
                            helperQty.SetQuantityProperty();
                        }
                    }

                    // The plate is marked as fully picked, since every one of its content lines
                    // was copied onto the order.
                    licencePlate["SUFullyPicked"] = true;
                    var preItems = busItem.Childs[0];
                    var orderedList = preItems.Properties.OrderBy(prp => prp.Properties["Completed"])
                        .ThenBy(prp => prp.Properties["FirstLocation"]).ToList();
                    preItems.Properties.Clear();
                    preItems.Properties.AddRange(orderedList);
                }



                // This sort also runs when no plate was found; in that case the business item is
                // returned unchanged apart from the line order. It assumes busItem has at least
                // one child group.
                var lineGroup = busItem.Childs[0];


                var sortedLines = lineGroup.Properties.OrderBy(prp => prp.Properties["Completed"])
                    .ThenBy(prp => prp.Properties["FirstLocation"]).ToList();

                lineGroup.Properties.Clear();
                lineGroup.Properties.AddRange(sortedLines);
                // The body is rebuilt so the response carries the reordered lines and any added
                // plate.
                ret.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(busItem, new JsonMediaTypeFormatter());

            }

            // ret still holds the OK response created at the start, unless a later step replaced
            // it, such as the item path at 194 or the Workflow result.
            return ret;
        }
    }
}
