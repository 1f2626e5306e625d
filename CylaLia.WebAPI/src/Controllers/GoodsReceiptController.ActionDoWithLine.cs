/*
 * Runs a goods-receipt action for one document line. It optionally decodes a scan for a quantity
 * and opens the "GoodsReceiptItem" workflow for the line. It then sets that workflow's quantity
 * and, when the batch item has enough data, posts the header and item together through
 * ProcessItemWorkflow. Otherwise the item workflow response goes back to the client to be
 * completed by hand.
 */
namespace CylaLia.WebAPI.Controllers
{
    using CylaLia.Barcode.Decoder;
    using System.Web.Mvc;
    using CylaLia.Base;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Model.UI.Workflows;
    using CylaLia.WebAPI.Tools.Extensions;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Web.Http;
    using System.Web.SessionState;

    [TimeActionFilter]
    [SessionState(SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {
        private HttpResponseMessage ActionDoWithLine(BusinessItem value, SubBusinessItemContainer line, BarcodeDecoder preferredDecoder, string scanValueRawData = "", string printerName = "")
        {
            if (line == null)
                throw new Exception(this.Translator.Translate("Line was not found"));
            else
            {
                string itemCode = line.Properties["ItemCode"];
                int wMSLineNum = (int)line.Properties["WMSLineNum"];
                bool isCatchWeightItem = this.Connection.IsCatchWeightItem(itemCode);

                // Uses the controller's own Decoder when the caller passes none.
                BarcodeDecoder decoder = preferredDecoder == null ? this.Decoder : preferredDecoder;
                double qty = 0;
                // Without raw scan data, qty stays 0, so the automatic path below can only be
                // taken for lines whose ManageType is "S".
                if (!string.IsNullOrEmpty(scanValueRawData))
                {
                    decoder.Parse(scanValueRawData);
                    qty = decoder.GetQuantity();
                }

                // A true GoodsReceiptForceManualQty setting skips the automatic path and always
                // returns a plain item workflow.
                if (!this.CustomConfiguration.ReadBoolValue("GoodsReceiptForceManualQty") && (line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase) || qty > 0))
                {
                    var headerResponse = this.Workflow(value, "GoodsReceiptItem", decoder, wMSLineNum, scanValueRawData);
                    // Any other content type falls through to the final return, which calls
                    // Workflow again with the same arguments.
                    if (headerResponse.Content is ObjectContent<Workflow> content)
                    {
                        var headerDocWorkflow = content.Value as Workflow;
                        BusinessItem BatchItem = headerDocWorkflow.DataBinding.Object;
                        // A positive scanned quantity wins. Otherwise only non-"S" lines get a
                        // quantity here, and "S" lines keep what the workflow set.
                        if (qty > 0)
                        {
                            BatchItem["Quantity"] = qty;
                        }
                        else
                        {
                            if (!line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Prefers the decoded item identifier and falls back to the whole
                                // raw scan text for the UOM barcode lookup.
                                string scannedValue = decoder.GetItemCodeIdentifier();
                                if (String.IsNullOrEmpty(scannedValue))
                                    scannedValue = decoder.RawData;

                                var uomGroupEntry = this.Connection.GetItemUomGroupEntry(itemCode);
                                BatchItem["Quantity"] = this.Connection.GetItemDefaultQtyFromUomBarcode(itemCode, scannedValue, uomGroupEntry);
                            }
                        }

                        // Auto-posts only for non-catch-weight items that have a DistNumber. The
                        // bin must also be disabled, have a BinCode, or be allowed empty by
                        // GoodsReceipEnableAddingItemWithEmptyBinCode.
                        if (!isCatchWeightItem && !string.IsNullOrEmpty(BatchItem["DistNumber"]) && (!BatchItem["BinEnabled"] || (BatchItem["BinEnabled"] && (!string.IsNullOrEmpty(BatchItem["BinCode"]) || this.CustomConfiguration.ReadBoolValue("GoodsReceipEnableAddingItemWithEmptyBinCode")))))
                        {
                            try
                            {
                                var headerAndBatchItemResposne = this.ProcessItemWorkflow(new BusinessItemPlaceholder { BusinessItems = new List<BusinessItem>() { value, headerDocWorkflow.DataBinding.Object } }, false, printerName);
                                return headerAndBatchItemResposne;
                            }
                            catch (Exception e)
                            {
                                // These two inner messages turn a failed post into the item
                                // workflow response, so the user can fill the fields instead of
                                // getting an error.
                                if (e.InnerException != null && (e.InnerException.Message.Equals($"UDF_Filled") || e.InnerException.Message.Equals($"Required_Filled")))
                                {
                                    return headerResponse;
                                }
                                else
                                {
                                    throw e;
                                }
                            }
                        }
                        return headerResponse;
                    }
                }
                return this.Workflow(value, "GoodsReceiptItem", decoder, wMSLineNum, scanValueRawData);
            }
        }

    }
}
