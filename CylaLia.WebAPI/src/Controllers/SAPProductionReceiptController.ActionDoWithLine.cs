/*
 * Handles one scan or selection against a production receipt line. It first works out a quantity,
 * either from the barcode itself or from the item's unit-of-measure barcode default. It then opens
 * the "SAPProductionReceiptItem" workflow with the same decoder it parsed. When that workflow's
 * item already carries a batch or serial number and a usable bin, it submits at once; otherwise it
 * returns the workflow for the user to complete.
 */
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using System.Collections.Generic;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionReceiptController : BaseController
    {
        HttpResponseMessage ActionDoWithLine(BusinessItem value, SubBusinessItemContainer line, BarcodeDecoder preferredDecoder, string scanValueRawData = "", string printerName = "")
        {
            if (line != null)
            {
                var itemCode = (string)line.Properties["ItemCode"];
                var lineNum = (int)line.Properties["WMSLineNum"];
                bool isCatchWeightItem = this.Connection.IsCatchWeightItem(itemCode);
                double quantity = 0;
                // The chosen decoder keeps the parsed scan as state, so the same instance must be
                // passed on to Workflow below.
                var decoder = preferredDecoder == null ? this.Decoder : preferredDecoder;

				if (!string.IsNullOrEmpty(scanValueRawData))
                {
                    decoder.Parse(scanValueRawData);
                    quantity = decoder.GetQuantity();
                    // A barcode without its own quantity falls back to the UoM barcode table; for
                    // example, a scanned pack code whose default quantity is 12 gives quantity 12
                    // and sets the line's UoM to that code.
                    if (quantity <= 0)
                    {
                        var itemIdentifier = decoder.GetItemCodeIdentifier();
                        // With no item identifier in the scan, the whole raw barcode is used as
                        // the lookup key.
                        if(string.IsNullOrEmpty(itemIdentifier)) itemIdentifier = decoder.RawData;
                        var uomGroupEntry = this.Connection.GetItemUomGroupEntry(itemCode);
                        // A UoM group entry of -1 or less skips the lookup, so quantity stays 0.
                        if (uomGroupEntry > -1)
                        {
                            quantity = this.Connection.GetItemDefaultQtyFromUomBarcode(itemCode, itemIdentifier, uomGroupEntry);
                            var uomCode = this.Connection.GetItemUomCodeFromUomBarcode(itemCode, itemIdentifier, uomGroupEntry);
                            if(!string.IsNullOrEmpty(uomCode)) line.Properties["UoM"] = uomCode;
                        }
                    }
                }


                // Shortcut path: when manual quantity entry is not forced, it runs for lines whose
                // ManageType is "S" (case-insensitive) or when a quantity greater than zero was
                // found; everything else falls through to a plain workflow at the end.
                if (!this.CustomConfiguration.ReadBoolValue("SAPProductionReceiptForceManualQty") && (line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase) || quantity > 0))
                {
                    var workflowResponse = Workflow(value, "SAPProductionReceiptItem", decoder, lineNum, scanValueRawData);
                    var objectContent = workflowResponse.Content as ObjectContent<Workflow>;
                    if (objectContent != null)
                    {
                        var workflow = objectContent.Value as Workflow;
                        var item = (BusinessItem)workflow.DataBinding.Object;

                        // A quantity found from the scan overrides the quantity the workflow
                        // proposed.
                        if (quantity > 0) item["Quantity"] = quantity;
                        else
                        {
                            if (!line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var itemIdentifier = base.Decoder.GetItemCodeIdentifier();
                                if(string.IsNullOrEmpty(itemIdentifier)) itemIdentifier = base.Decoder.RawData;
                                var uomGroupEntry = this.Connection.GetItemUomGroupEntry(itemCode);
                                if (uomGroupEntry > -1) item["Quantity"] = this.Connection.GetItemDefaultQtyFromUomBarcode(itemCode, itemIdentifier, uomGroupEntry);
                            }
                        }

                        // Auto-submit needs a non-catch-weight item and a DistNumber. If bins are
                        // enabled, it also needs a BinCode or the setting that allows an empty
                        // bin.
                        if (!isCatchWeightItem && !string.IsNullOrEmpty(item["DistNumber"]) && (!item["BinEnabled"] || (item["BinEnabled"] && (!string.IsNullOrEmpty(item["BinCode"]) || base.CustomConfiguration.ReadBoolValue("SAPProductionReceiptEnableAddingItemWithEmptyBinCode")))))
                        {
                            try
                            {
                                return ProcessItemWorkflow(new BusinessItemPlaceholder() { BusinessItems = new List<BusinessItem>() { value, workflow.DataBinding.Object as BusinessItem } }, false, printerName);
                            }
                            catch (Exception ex)
                            {
                                // Only "UDF_Filled" or "Required_Filled" inner messages are
                                // swallowed, so the user gets the workflow to fill those fields;
                                // any other failure is rethrown.
                                if (ex.InnerException == null || (!ex.InnerException.Message.Equals("UDF_Filled") && !ex.InnerException.Message.Equals("Required_Filled"))) throw ex;
                            }
                        }

                        return workflowResponse;
                    }
                }

                // This fresh workflow uses the decoder state left by any parse above.
                return Workflow(value, "SAPProductionReceiptItem", decoder, lineNum, scanValueRawData);
            }
            else throw new Exception(Translator.Translate("Line was not found"));
        }
    }
}
