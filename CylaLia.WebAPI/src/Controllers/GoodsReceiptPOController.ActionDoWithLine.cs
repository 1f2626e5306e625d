/*
 * Handles one purchase-order line during a goods receipt. It parses an optional raw scan to find a
 * quantity. When manual quantity is not forced and the line is serial-managed or a quantity was
 * found, it builds the item workflow, writes the quantity and may post the item at once. Otherwise
 * it opens the item workflow with its last flag false. If posting fails with inner message
 * "UDF_Filled" or "Required_Filled", the prepared workflow response is returned instead.
 */
using System;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Description;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        private HttpResponseMessage ActionDoWithLine(BusinessItem value, SubBusinessItemContainer line, string scanValueRawData = "", bool ignoreQuestion = false, string printerName = "", BarcodeDecoder preferredDecoder = null)
        {
            if (line != null)
            {
                string itemCode = line.Properties["ItemCode"];
                var lineNumber = (int)line.Properties["WMSLineNum"];
                string uom = line.Properties["UoM"];
                var isCatchWeightItem = this.Connection.IsCatchWeightItem(itemCode) && value.WorkflowID.EqualsICIC("GOODSRECEIPTPO");
                // Position of the line within the first child's property list; List.IndexOf gives
                // -1 when the line is not in that list.
                value["ScannedLineNumber"] = ((List<SubBusinessItemContainer>)value.Childs.First().Properties).IndexOf(line);
                BarcodeDecoder decoder = preferredDecoder == null ? this.Decoder : preferredDecoder;
                double qty = 0;

                if (!String.IsNullOrEmpty(scanValueRawData))
                {
                    decoder.Parse(scanValueRawData);
                    // The barcode quantity is used only when the scanned code does not resolve to
                    // this line's item code, so scanning the item itself leaves qty at 0.
                    if (!itemCode.EqualsICIC(this.Connection.GetItemCode(decoder.RawData)))
                        qty = decoder.GetQuantity();
                    // For lines whose ManageType is "N", a configuration flag lets a plain scan
                    // with no quantity count as one unit.
                    if (qty == 0 && line.Properties["ManageType"].ToString().Equals("N", StringComparison.InvariantCultureIgnoreCase) && base.CustomConfiguration.ReadBoolValue("GRPOScanQuantityForNoneManagedWithoutOpenForm"))
                        qty = 1;
                }
                // GRPOForceManualQty turns this path off entirely, so every scan then reaches the
                // fallback Workflow call at the end.
                if (!base.CustomConfiguration.ReadBoolValue("GRPOForceManualQty") && (line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase) || (qty > 0)))
                {
                    HttpResponseMessage response = this.Workflow(value, "GoodsReceiptPOItem", decoder, lineNumber, scanValueRawData, true);

                    System.Net.Http.ObjectContent<Workflow> responseObject = response.Content as System.Net.Http.ObjectContent<Workflow>;
                    // If the response does not carry a Workflow object, control falls through and
                    // Workflow is called a second time with its last flag false.
                    if (responseObject != null)
                    {
                        Workflow workflow = ((ObjectContent)responseObject).Value as Workflow;
                        var row = workflow.DataBinding.Object;

                        if (qty > 0)
                        {
                            // Catch-weight handling applies only to the GOODSRECEIPTPO workflow
                            // (see isCatchWeightItem). When the line UoM differs from the
                            // inventory UoM, the scanned quantity goes to QuantityCatchWeight.
                            // These quantities are written to the document, not to the workflow
                            // row.
                            if (isCatchWeightItem)
                            {
                                if (!uom.EqualsICIC(Connection.GetInventoryUoM(itemCode)))
                                    value["QuantityCatchWeight"] = qty;
                                else
                                    value["Quantity"] = qty;
                            }
                            else
                            {
                                value["Quantity"] = qty;
                            }
                        }
                        else
                        {
                            // With no quantity and no serial management, the row's default
                            // quantity comes from a UoM barcode lookup. That lookup runs only when
                            // the item has a UoM group, meaning the entry is -1 or greater than -1
                            // as checked below.
                            if (!line.Properties["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var identifier = decoder.GetItemCodeIdentifier();
                                // Falls back to the whole raw scan when the decoder finds no
                                // item-code identifier.
                                if (String.IsNullOrEmpty(identifier))
                                    identifier = decoder.RawData;
                                var uomGroupEntry = this.Connection.GetItemUomGroupEntry(itemCode);
                                if (uomGroupEntry > -1)
                                {
                                    row["Quantity"] = this.Connection.GetItemDefaultQtyFromUomBarcode(itemCode, identifier, uomGroupEntry);
                                }
                            }
                        }
                        // Area mode needs both header fields to exist and both to be true. Reading
                        // them without the Exists checks could fail on documents that lack them.
                        var useArea = ((BusinessItemBase)value).Header.Exists(k => k.Name.EqualsICIC("EnableArea")) && ((BusinessItemBase)value).Header.Exists(k => k.Name.EqualsICIC("UseArea")) && value["EnableArea"] && value["UseArea"];
                        // Immediate posting needs a non-catch-weight item with a DistNumber. If
                        // bins are enabled, it also needs a bin code, or configuration that allows
                        // an empty bin code.
                        var addItem = !isCatchWeightItem && !string.IsNullOrEmpty(row["DistNumber"]) && (!row["BinEnabled"] || (row["BinEnabled"] && (!string.IsNullOrEmpty(row["BinCode"]) || base.CustomConfiguration.ReadBoolValue("GRPOEnableAddingItemWithEmptyBinCode"))));
                        if (addItem || useArea)
                        {
                            try
                            {
                                if (useArea)
                                {
                                    var openArea = DocumentsTools.GetRootSUOpenArea(value);
                                    if (openArea != null)
                                    {
                                        // Warehouse and bin of the open root area override
                                        // whatever the row held before posting.
                                        row["WhsCode"] = ((BusinessItem)openArea)["WhsCode"];
                                        row["BinCode"] = ((BusinessItem)openArea)["BinCode"];
                                    }
                                }
                                // Posts the document and the prepared row together as one
                                // placeholder.
                                HttpResponseMessage result = this.ProcessItemWorkflow(new BusinessItemPlaceholder() { BusinessItems = new List<BusinessItem>() { value, workflow.DataBinding.Object } }, ignoreQuestion, printerName);
                                // The index is computed again after processing.
                                value["ScannedLineNumber"] = ((List<SubBusinessItemContainer>)value.Childs.First().Properties).IndexOf(line);
                                return result;
                            }
                            catch (Exception ex)
                            {
                                // Only those two exact inner messages are swallowed. Any other
                                // exception, or one without an inner exception, is rethrown.
                                if (ex.InnerException == null || !ex.InnerException.Message.Equals("UDF_Filled") && !ex.InnerException.Message.Equals("Required_Filled"))
                                    throw ex;
                            }
                        }
                        return response;
                    }
                }
                return this.Workflow(value, "GoodsReceiptPOItem", decoder, lineNumber, scanValueRawData, false);
            }
            else
                throw new Exception(this.Translator.Translate("Line was not found"));
        }
    }
}
