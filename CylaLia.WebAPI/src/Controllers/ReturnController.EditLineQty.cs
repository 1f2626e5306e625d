/*
 * Handles a request to change the quantity of one sub-line (a batch, serial or bin entry) in a
 * return document that the request carries. The first business item is the document and the second
 * is the edited sub-line. The code finds the document line by WMSLineNum, then the sub-line and
 * its bin allocation by LineId. It checks catch weight, open quantity and stock, and asks for
 * confirmation before a zero quantity deletes the sub-line. It then either starts a serialization
 * workflow, or updates or removes the sub-line, adjusts the line total, runs checkpoint
 * validation, recalculates quantities, prints a catch-weight label and returns the whole document.
 */
using CylaLia.Base.CatchWeight;
using System;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.UDF;
using CylaLia.Base.CheckPointValidation;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http;

using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

using CylaLia.Base.Serialization;
namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// ignoreQuestion skips the zero-quantity confirmation, so deletion happens only on a call
        /// where it is true; printerName is passed only to catch-weight label printing.
        /// </summary>
        [Route("api/Return/EditLineQty")]
        [HttpPut]
        public HttpResponseMessage EditLineQty(BusinessItemPlaceholder value, bool ignoreQuestion = false, string printerName = "")
        {
            WMSConnection company = Request.GetWMSConnection(true);

            // The placeholder must hold at least two items: index 0 is the document and index 1 is
            // the edited sub-line.
            var sapDoc = value.BusinessItems[0];
            BusinessItem item = value.BusinessItems[1];
            string itemCode = item.Header["ItemCode"];
            int subLineNum = item.Header["SubLineNum"];
            string allocationType = item.Header["Type"];
            bool fromBaseDoc = item.Header["FromBaseDoc"];
            // The sub-line and bin allocation below come from this same document line, matched by
            // LineId equal to SubLineNum; allocationItem is null when the sub-line has no bin
            // allocation.
            var wmsLine = sapDoc.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]);
            SubBusinessItemContainer linePropertiesItem = sapDoc.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]).SubLines.FirstOrDefault(prp => prp["LineId"] == subLineNum);
            SubBusinessItemContainer allocationItem = sapDoc.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]).BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLineNum);

            double quantity = item["Quantity"];
            // The difference uses the old sub-line quantity, so it must be taken before that
            // quantity is overwritten further down; for example, old 5 and new 8 gives +3, which
            // is later added to the line total.
            double qtyDifference = quantity - linePropertiesItem["Quantity"];
            double openQuantity = linePropertiesItem["OpenQuantity"];
            HttpResponseMessage result;
            // For catch-weight items, QuantityCatchWeight must be a whole number; for example, 2.5
            // is rejected.
            if (ItemsExtensions.IsCatchWeightItem(Connection, itemCode) && !CommonTools.Manager.IsInteger(item.GetValue<double>("QuantityCatchWeight")))
            {
                string validationMessage = base.Translator.Translate("Partial Inventory Unit invalid. Please enter a whole-number in the {0} field");
                result = ResponseTools.GetErrorResponse(string.Format(validationMessage, item["UoMCatchWeight"]));
            }
            else if (fromBaseDoc && (decimal)quantity > (decimal)openQuantity)
            {
                // This cap applies only to lines copied from a base document; both doubles are
                // converted to decimal before comparing, which rounds them to 15 significant
                // digits.
                result = ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Cannot pick more than {0}"), openQuantity));
            }
            else
            {
                double onHandQty = item["StockQuantity"];
                // The stock check is skipped only when the allocation type is "None", compared
                // without regard to case.
                if (!allocationType.Equals("None", StringComparison.InvariantCultureIgnoreCase) && quantity > onHandQty)
                {
                    result = ResponseTools.GetErrorResponse(base.Translator.Translate("Not enough stock quantity"));
                }
                else if (quantity == 0 && !ignoreQuestion)
                {
                    // Returns a yes/no confirmation instead of saving, and the document is left
                    // unchanged.
                    string message = Translator.Translate(string.Format("Are you sure to delete batch '{0}' from the list ?", item["DistNumber"]));

                    string no = base.Translator.Translate("No");
                    string yes = base.Translator.Translate("yes");

                    result = ResponseTools.GetConfirmationResponse(message, yes, no);
                }
                else
                {
                    // Raising a batch quantity while serialization is enabled but no serialization
                    // data is selected returns a workflow response early, so nothing below runs
                    // and the document is not updated.
                    if (qtyDifference > 0 && allocationType.Equals("BN", StringComparison.InvariantCultureIgnoreCase) && item.Header.GetValue<bool>("SerializationEnabled") && !item.Header.GetValue<bool>("SerializationDataSelected"))
                    {
                        try
                        {
                            // The item takes the document's TransactionWMS only if it lacks its
                            // own.
                            if (!item.Header.Exists(prp => prp.Equals("TransactionWMS")))
                            {
                                item["TransactionWMS"] = sapDoc["TransactionWMS"];
                            }

                            var sericeLayerConnection = ServiceLayerConnection.GetSericeLayerConnection(base.Connection, base.Session);
                            // Keys already chosen on this line are passed to the workflow together
                            // with the item.
                            IEnumerable<object> alreayChoosenKeys = GetAlreadySelected(item, wmsLine);

                            var workflow = CylaLia.Base.Serialization.SerializationTool.GetStandardSerializationWorkflow(this, item, alreayChoosenKeys);

                            ChangeToBaseBinAbsWhenDifferent(item, workflow);

                            result = Tools.ResponseTools.GetWorkflowResponse(workflow);
                            return result;
                        }
                        catch
                        {
                            // On any exception, serialization is switched off for this item and
                            // the edit continues as a plain quantity change.
                            item.Header["SerializationEnabled"] = false;
                        }
                    }

                    SerializationTool.VerifySerializationDataFullSelection(item, wmsLine, false);

                    // A positive quantity updates the sub-line, while zero or a negative value
                    // removes the sub-line and its bin allocation.
                    if (quantity > 0)
                    {
                        // A serial-number sub-line can hold at most 1; this type check is
                        // case-sensitive, unlike the others.
                        if (allocationType.Equals("SN") && quantity > 1)
                        {
                            result = ResponseTools.GetErrorResponse("Quantity cannot be bigger from 1");
                            return result;
                        }

                        // UDF auto-selection and the required-UDF check run on the line before any
                        // sub-line values are written.
                        UDFAutoSelectManager.Manager.Execute(Request, company, sapDoc, UDFConfigReader.ConfigTransactionType.Return, wmsLine);
                        HelperUDF.Manager.CheckRequiredUDF(company, UDFConfigReader.ConfigTransactionType.Return, wmsLine);

                        linePropertiesItem["Quantity"] = quantity;
                        linePropertiesItem["QuantityCatchWeight"] = item.GetValue<double>("QuantityCatchWeight");
                        if (allocationType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Serialization data is copied onto a batch sub-line only when
                            // verification returns true.
                            if (SerializationTool.VerifySerializationData(linePropertiesItem, item))
                                SerializationTool.CopySerializationData(linePropertiesItem, item);
                        }

                        // An existing allocation always takes the new quantity; its bin, and the
                        // sub-line Location that mirrors the bin code, change only for a positive
                        // BinAbsEntry.
                        if (allocationItem != null)
                        {
                            int binAbsEntry = item["BinAbsEntry"];
                            allocationItem["Quantity"] = quantity;
                            if (binAbsEntry > 0)
                            {
                                allocationItem["BinAbsEntry"] = binAbsEntry;
                                allocationItem["BinCode"] = WarehouseExtensions.BinCode(company, binAbsEntry);
                                linePropertiesItem["Location"] = allocationItem["BinCode"];
                            }
                        }
                        else
                        {
                            // Without an existing allocation, a new one with the same LineId is
                            // added only when ShowBinSelection is set.
                            if (item["ShowBinSelection"])
                            {
                                int binAbsEntry = item["BinAbsEntry"];
                                var binAllocation = new SubBusinessItemContainer();
                                binAllocation["BinAbsEntry"] = binAbsEntry;
                                binAllocation["BinCode"] = WarehouseExtensions.BinCode(company, binAbsEntry);
                                binAllocation["Quantity"] = quantity;
                                binAllocation["LineId"] = subLineNum;
                                sapDoc.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]).BinAllocations.Add(binAllocation);
                                linePropertiesItem["Location"] = binAllocation["BinCode"];
                            }
                        }

                        // Sub-lines flagged InDb show "quantity/open", for example "3/5"; other
                        // sub-lines show the quantity alone, both using the SAP quantity number
                        // format.
                        if (linePropertiesItem.GetValue<bool>("InDb"))
                        {
                            linePropertiesItem["DisplayQty"] = string.Format("{0}/{1}", linePropertiesItem["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), linePropertiesItem["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                        }
                        else
                        {
                            linePropertiesItem["DisplayQty"] = linePropertiesItem["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                        }
                    }
                    else
                    {
                        // The allocation is removed from the same line's list; a null
                        // allocationItem is passed as it is.
                        sapDoc.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]).BinAllocations.Remove(allocationItem);
                        wmsLine.SubLines.Remove(linePropertiesItem);
                    }

                    // The line total moves by the difference computed before the edit; for
                    // example, deleting a sub-line of 4 gives -4.
                    wmsLine["Quantity"] += qtyDifference;
                    // Validation runs after the line and totals are updated, so it sees the new
                    // state. It is typed as a return.
                    CheckPointValidationManager.Manager.ExecuteValidation(company,
                       Request,
                       TransactionWMS.Return,
                       CheckPointValidationManager.Manager.GetCheckPointPickedType(allocationType),
                       sapDoc,
                       item,
                       wmsLine,
                       wmsLine.UserFields);

                    // An empty license-plate list is passed, and HelperQty then recalculates the
                    // quantity properties of the line.
                    var licensePlateList = new List<LicensePlate>();
                    HelperQty helperQty = new HelperQty(sapDoc, wmsLine.Properties, Connection, wmsLine.Properties["ItemCode"], wmsLine.Properties.GetValue<int>("WMSLineNum"), licensePlateList);
                    helperQty.SetQuantityProperty();
                    // Printing uses the sub-line values after the update, the "16_CatchWeight"
                    // label, and a catch weight of 1 when none is set.
                    CatchWeightManager.Manager.PrintingCatchWeightLabel(company, "16_CatchWeight", printerName, itemCode, linePropertiesItem["Quantity"], linePropertiesItem.GetValue<double>("QuantityCatchWeight", 1), linePropertiesItem["DistNumber"], sapDoc["CardCode"]);

                    // The response carries the whole updated document as JSON, not just the edited
                    // line.
                    HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
                    response.Content = new ObjectContent<BusinessItem>(sapDoc, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

                    result = response;
                }
            }
            return result;
        }
    }
}
