/*
 * Handles a scan against one inventory transfer request line. It picks a barcode decoder and works
 * out a quantity, either from the scanned data or from the item's unit-of-measure barcode. When it
 * has a quantity, or the line is serial-managed, it opens the "InvReqDetails" workflow for the
 * line, writes the quantity into the workflow's bound item and tries to save through
 * UpdateLineQty. Otherwise it returns that workflow so the details can be entered by hand.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools.Extensions;
using NLog;
using System;
using System.Net.Http;
using System.Web.Http;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class InventoryTransferRequestController : CylaLia.Base.BaseController
    {
        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        private HttpResponseMessage ActionDoWithLine(BusinessItem value, SubBusinessItemContainer line, BarcodeDecoder preferredDecoder, string scanValueRawData = "", bool ignoreQuestion = false)
        {
            if (line != null)
            {
                // A decoder passed by the caller takes precedence over the controller's own
                // Decoder for this one call.
                BarcodeDecoder decoder = preferredDecoder == null ? this.Decoder : preferredDecoder;

                string itemCode = line.Properties["ItemCode"];
                int wmsLineNum = (int)(line.Properties["WMSLineNum"]);
                string UoM = string.Empty;
                // Zero means no quantity has been found yet, and later branches treat any value of
                // zero or less that way.
                double quantity = 0;
                if (!string.IsNullOrEmpty(scanValueRawData))
                {
                    decoder.Parse(scanValueRawData);
                    quantity = decoder.GetQuantity();
                    // Serial-managed lines ("S") count one unit per scan, so a scan that carries
                    // no quantity becomes 1.
                    if (line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase) && quantity == 0)
                        quantity = 1;
                }
                // For batch-managed lines ("B") with no quantity from the scan, the quantity comes
                // from the barcode defined for the item's unit of measure.
                if (quantity <= 0 && line["ManageType"].ToString().Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    // If the decoder finds no item identifier, the whole raw scan is used as the
                    // barcode.
                    string barcode = decoder.GetItemCodeIdentifier();
                    if (string.IsNullOrEmpty(barcode))
                        barcode = decoder.RawData;
                    int uomGroupEntry = this.Connection.GetItemUomGroupEntry(itemCode);
                    // A group entry below zero means no unit-of-measure group was found, so
                    // quantity stays 0 and UoM stays empty.
                    if (uomGroupEntry > -1)
                    {
                        quantity = this.Connection.GetItemDefaultQtyFromUomBarcode(itemCode, barcode, uomGroupEntry);
                        var uom = this.Connection.GetItemUomCodeFromUomBarcode(itemCode, barcode, uomGroupEntry);
                        if (!string.IsNullOrEmpty(uom))
                            UoM = uom;
                    }
                }
                // Serial-managed lines always go on to the detail workflow; other lines go on only
                // with a positive quantity, for example 12 taken from a case barcode.
                if (line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase) || quantity > 0)
                {
                    var response = Workflow(value, "InvReqDetails", wmsLineNum);
                    var content = response.Content as ObjectContent<Model.UI.Workflows.Workflow>;
                    if (content != null)
                    {
                        Model.UI.Workflows.Workflow workflow = content.Value as Model.UI.Workflows.Workflow;
                        Model.BusinessItem.BusinessItem subItem = workflow.DataBinding.Object;
                        // A serial line that arrived without scan data still has quantity 0 here,
                        // so its Quantity is left unchanged.
                        if (quantity > 0)
                            subItem["Quantity"] = quantity;
                        else if (!line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //check quantity
                            string barcode = decoder.GetItemCodeIdentifier();
                            if (string.IsNullOrEmpty(barcode))
                                barcode = decoder.RawData;
                            int uomGroupEntry = this.Connection.GetItemUomGroupEntry(itemCode);
                            if (uomGroupEntry > -1)
                            {
                                subItem["Quantity"] = this.Connection.GetItemDefaultQtyFromUomBarcode(itemCode, barcode, uomGroupEntry);
                            }
                        }
                        // The unit of measure matched from the barcode is copied onto the line
                        // itself, not onto the workflow item.
                        if (!string.IsNullOrEmpty(UoM))
                            line.Properties["UoM"] = UoM;

                        try
                        {
                            // UpdateLineQty receives the header item and the workflow's bound item
                            // together in one placeholder.
                            return UpdateLineQty(new Model.Placeholders.BusinessItemPlaceholder() { BusinessItems = new System.Collections.Generic.List<Model.BusinessItem.BusinessItem>() { value, workflow.DataBinding.Object } }, true);
                        }
                        catch (Exception ex)
                        {
                            // An inner message of "UDF_Filled" or "Required_Filled" is swallowed,
                            // and the workflow response is returned so the remaining fields can be
                            // filled. Any other exception is rethrown.
                            if (ex.InnerException == null || !(ex.InnerException.Message.Equals("UDF_Filled") || ex.InnerException.Message.Equals("Required_Filled")))
                            {
                                throw ex;
                            }
                        }
                        return response;
                    }
                }
                // Reached when a non-serial line has no positive quantity, or when the response
                // does not carry a Workflow. The detail workflow is shown for manual entry.
                return Workflow(value, "InvReqDetails", wmsLineNum);
            }
            // A null line is reported as a translated "Line was not found" error, not returned as
            // a response.
            throw new Exception(this.Translator.Translate("Line was not found"));
        }
    }
}
