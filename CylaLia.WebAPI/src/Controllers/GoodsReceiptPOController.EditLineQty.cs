/*
 * Handles a PUT that changes the received quantity of one sub-line in a goods receipt being built
 * on the client. The request carries the whole document as its first business item and the edited
 * line as its second. The method finds the matching document line, sub-line and bin allocation,
 * and may redirect them to an item held in a storage unit. A zero quantity first returns a yes/no
 * prompt. Otherwise the method updates the line, runs the expiry, quantity and checkpoint
 * validations, recalculates totals and returns the changed document as JSON; a failed validation
 * returns a message or throws after earlier edits were already made in memory.
 */
using CylaLia.Base.CatchWeight;
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.UDF;
using CylaLia.Base.PopUpOptions;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer;
using CylaLia.Configuration;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Tools.UDF;
using Force.DeepCloner;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.ComponentModel.DataAnnotations;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// ignoreQuestion is true when the client has already answered a prompt. It skips the
        /// delete confirmation and is passed on to the pop-up validations. printerName is used only
        /// when a catch-weight sub-line is added.
        /// </summary>
        [HttpPut]
        [Route("api/GoodsReceiptPO/EditLineQty")]
        public HttpResponseMessage EditLineQty(BusinessItemPlaceholder value, bool ignoreQuestion = false, string printerName = "")
        {
            var connection = Request.GetWMSConnection();
            // Index 0 is the full document and index 1 is the edited line, so the placeholder
            // needs at least two items.
            var cfBusinessItem = value.BusinessItems[0];
            var businessItem = value.BusinessItems[1];

            string itemCode = businessItem["ItemCode"];
            string uomCode = businessItem["UoM"];
            bool binEnabled = businessItem["BinEnabled"];
            // The bin entry is resolved from the edited line's header BinCode and WhsCode, not
            // from its body properties.
            var binAbsEntry = connection.BinAbsEntry(((CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase)(businessItem)).Header.GetValue<string>("BinCode"), ((CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase)(businessItem)).Header.GetValue<string>("WhsCode"));
            int subLineNum = ((CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase)(businessItem)).Header["SubLineNum"];
            string checkPointPickedType = ((CylaLia.WebAPI.Model.BusinessItem.Base.BusinessItemBase)(businessItem)).Header["Type"];
            // Catch-weight handling applies only when the item is catch-weight and the parent
            // workflow is GOODSRECEIPTPO, compared case-insensitively; a missing ParentWorkflowID
            // defaults to empty and turns it off.
            var isCatchWeight = ItemsExtensions.IsCatchWeightItem(connection, itemCode) && businessItem.GetValue<string>("ParentWorkflowID", "").EqualsICIC("GOODSRECEIPTPO");

            // The document line is matched by WMSLineNum. Its sub-line and bin allocation are
            // matched by LineId equal to the header SubLineNum, and the allocation may be null,
            // which is handled below.
            SubBusinessItemContainer cfSubLine = cfBusinessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == businessItem["WMSLineNum"]);
            SubBusinessItemContainer subLine = cfBusinessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == businessItem["WMSLineNum"]).SubLines.FirstOrDefault(prp => prp["LineId"] == subLineNum);
            SubBusinessItemContainer cfSubLineBinAllocation = cfBusinessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == businessItem["WMSLineNum"]).BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLineNum);
            // Keeps the line as found before any storage-unit redirect. The Equals check near the
            // end compares it with cfSubLine to tell whether a redirect happened.
            SubBusinessItemContainer plainSubLine = cfSubLine;
            // May replace all three references with the item's lines inside a storage unit. Later
            // code treats an empty returned item code as no redirect.
            var prevItemCode = ChangeToItemFromSUWhenInSU(cfBusinessItem, businessItem, ref cfSubLine, ref subLine, ref cfSubLineBinAllocation);


            double newQty = businessItem["Quantity"];
            // Delta against the stored sub-line quantity, e.g. 5 changed to 8 gives 3. It is later
            // added to the line total.
            double addQty = newQty - subLine["Quantity"];

            bool isInSU = (businessItem.GetValue<string>("BinCode", null) ?? string.Empty).TrimStart().StartsWith("In SU:");

            // A zero quantity without a prior answer only returns a prompt. The client confirms by
            // resending with ignoreQuestion set to true, which reaches the removal branch.
            if (newQty == 0 && !ignoreQuestion)
            {
                // Lines of Type None get the plain wording; any other type is described as a
                // batch.
                string message = businessItem.GetValue<string>("Type", null).EqualsICIC("None") ? Translator.Translate(string.Format("Are you sure to delete '{0}' from the list ?", businessItem["DistNumber"])) : Translator.Translate(string.Format("Are you sure to delete batch '{0}' from the list ?", businessItem["DistNumber"]));
                var no = Translator.Translate("No");
                var yes = Translator.Translate("yes");
                return ResponseTools.GetConfirmationResponse(message, yes, no);
            }
            else
            {
                // set new total quantity

                SubBusinessItemContainer details;
                // The pick number is set on the unredirected line before any validation runs.
                BusinessItemTools.SetPickNumer(plainSubLine, newQty, addQty);

                if (newQty != 0)
                {
                    // UDFs shown on the main screen are mapped onto the line (PDN1), auto-selected
                    // and checked for required values before the quantity is stored.
                    UDFControllerTools.MapUdfShowedInMainToUdf(connection, businessItem, cfSubLine, "PDN1");
                    UDFAutoSelectManager.Manager.Execute(Request, connection, cfBusinessItem, UDFConfigReader.ConfigTransactionType.ReceiptTransactionSubline, cfSubLine, null, UDFAutoSelectManager.ConfigShowType.ShowInMainAndInitialTab);
                    Model.Helper.HelperUDF.Manager.CheckRequiredUDF(connection, UDFConfigReader.ConfigTransactionType.ReceiptTransactionSubline, cfSubLine, null);
                    // For catch-weight items the old sub-line and allocation are removed and
                    // CatchWeightManager builds the replacement, with AddNewSubLine passed as the
                    // callback.
                    if (isCatchWeight)
                    {
                        cfSubLine.BinAllocations.Remove(cfSubLineBinAllocation);
                        cfSubLine.SubLines.Remove(subLine);
                        CatchWeightManager.Manager.AddSubLineReceiptTransaction(connection, cfBusinessItem, businessItem, cfSubLine, AddNewSubLine, printerName, Translator);
                    }
                    else
                    {
                        subLine["Quantity"] = newQty;
                        // The display text uses the configured quantity number format so it
                        // matches the rest of the document.
                        subLine["DisplayQty"] = newQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);

                        // Bin allocation is touched only for bin-enabled items with a non-empty
                        // BinCode.
                        var useBinLocationAllocation = binEnabled && !string.IsNullOrEmpty(businessItem["BinCode"]);
                        if (useBinLocationAllocation)
                        {
                            // An existing allocation is updated in place. A new one is created
                            // only when bin selection is shown, with LineId tying it to the
                            // sub-line.
                            if (cfSubLineBinAllocation != null)
                            {
                                cfSubLineBinAllocation["Quantity"] = newQty;
                                cfSubLineBinAllocation["BinAbsEntry"] = binAbsEntry;
                                cfSubLineBinAllocation["BinCode"] = businessItem["BinCode"];
                                subLine["Location"] = businessItem["BinCode"];
                                subLine["BinAbsEntry"] = binAbsEntry;
                            }
                            else
                            {
                                if (businessItem["ShowBinSelection"])
                                {
                                    details = new SubBusinessItemContainer();
                                    details["Quantity"] = newQty;
                                    details["LineId"] = subLineNum;
                                    details["BinAbsEntry"] = binAbsEntry;
                                    details["BinCode"] = businessItem["BinCode"];
                                    cfSubLine.BinAllocations.Add(details);
                                    subLine["Location"] = details["BinCode"];
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Confirmed zero: the allocation and sub-line are removed, and LineCount is
                    // reset to the remaining sub-line count.
                    cfSubLine.BinAllocations.Remove(cfSubLineBinAllocation);
                    cfSubLine.SubLines.Remove(subLine);
                    cfSubLine["LineCount"] = cfSubLine.SubLines.Count;
                }

                string autoGeneratedDistNumber;

                // For batches (BN) and serials (SN), the sub-line's user fields are replaced by
                // the edited item's. Required fields are then checked before the sub-line is
                // updated.
                if (checkPointPickedType.Equals("BN"))
                {
                    subLine.UserFields.Clear();
                    subLine.UserFields.AddRange(businessItem.UserFields);
                    var validator = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(connection, TransactionWMS.WMS, CustomFieldItemTypeEnum.ReceiptTransactionSubline);
                    validator.CheckRequiredFields(businessItem);
                    validator.UpdateSubLine(connection, subLine, businessItem);
                    // A non-empty batch number from the client overwrites the sub-line's
                    // DistNumber; an empty one leaves it unchanged.
                    autoGeneratedDistNumber = businessItem["DistNumber"];
                    if (!string.IsNullOrEmpty(autoGeneratedDistNumber))
                        subLine["DistNumber"] = autoGeneratedDistNumber;
                }
                else if (checkPointPickedType.Equals("SN"))
                {
                    subLine.UserFields.Clear();
                    subLine.UserFields.AddRange(businessItem.UserFields);
                    var validator = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(connection, TransactionWMS.WMS, CustomFieldItemTypeEnum.ReceiptTransactionSublineSerial);
                    validator.CheckRequiredFields(businessItem);
                    validator.UpdateSubLine(connection, subLine, businessItem);
                }

                // The line total gets the delta, not newQty, because it sums all sub-lines. For
                // example, a total of 10 with one sub-line changed from 5 to 8 becomes 13.
                cfSubLine["Quantity"] += addQty;

                #region Expiry Date

                // Expiry validation runs only when the sub-line carries an ExpDate property. It
                // may return a pop-up response instead of the document.
                if (subLine.Properties.Exists(prp => prp.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase)))
                {
                    var validate = PopUpAction.Manager.ValidationExpiryDateItem(connection, TransactionWMS.WMS, businessItem, ignoreQuestion);
                    if (!validate.StatusOK)
                        return validate.MessageReturn;
                }

                #endregion


                // UpQty is true when the document has a base document type and the line still has
                // open quantity. The over-quantity check below runs only when it is false.
                var UpQty = (cfBusinessItem.GetValue<int>("BaseDocumentType", 0)) > 0 && (cfSubLine["OpenQuantity"] > 0);
                if (!UpQty)
                {
                    PopUpOptionsMessage validate = PopUpAction.Manager.ValidationUpQtyFromBaseDocument(connection, TransactionWMS.WMS, ignoreQuestion, cfSubLine["UpQty"], cfSubLine.Properties["Quantity"]);
                    if (!validate.StatusOK)
                        return validate.MessageReturn;

                    // With negative quantities enabled for unmanaged items, the sign must match
                    // the open quantity. For example, open 5 with quantity -2 throws.
                    if (checkPointPickedType.Equals("None") && base.CustomConfiguration.ReadBoolValue("GRPOEnableNegativeQuantityForUnmanagedItem"))
                    {
                        if (cfSubLine["OpenQuantity"] > 0 && cfSubLine["Quantity"] < 0)
                            throw new Exception(Translator.Translate(string.Format("Postive quantity cannot be changed to negative")));

                        if (cfSubLine["OpenQuantity"] < 0 && cfSubLine["Quantity"] > 0)
                            throw new Exception(Translator.Translate(string.Format("Negative quantity cannot be changed to positive")));

                    }
                }


                // The transaction type comes from the header's TransactionWMS when present,
                // otherwise WMS.
                var transaction = (TransactionWMS)(cfBusinessItem.Header.Count(pr => pr.Name.Equals("TransactionWMS", StringComparison.InvariantCultureIgnoreCase)) > 0 ? cfBusinessItem.Header.GetValue<int>("TransactionWMS") : (int)TransactionWMS.WMS);
                CheckPointValidationManager.Manager.ExecuteValidation(connection, Request, transaction,
                CheckPointValidationManager.Manager.GetCheckPointPickedType(checkPointPickedType), cfBusinessItem, businessItem, cfSubLine, cfSubLine.UserFields);

                // Same condition as the sign check above; it lets HelperQty accept negative
                // totals.
                bool allowNegativeQuantity = false;
                if (checkPointPickedType.Equals("None") && base.CustomConfiguration.ReadBoolValue("GRPOEnableNegativeQuantityForUnmanagedItem"))
                    allowNegativeQuantity = true;

                // Snapshot taken before the recalculation, so a line that becomes completed by
                // this edit can be detected and moved to the bottom.
                var completed = plainSubLine.Properties["Completed"] == "1";

                SUTools SuTools = new SUTools();
                // Recalculates the unredirected line's quantities and storage-unit quantities
                // against all license plates of the document.
                var helperQty = new CylaLia.WebAPI.Model.Helper.HelperQty(cfBusinessItem, plainSubLine.Properties, Connection, businessItem["ItemCode"], businessItem["WMSLineNum"], cfBusinessItem.LicensePlates, uom: uomCode, useWMSLineNumInSU: true, allowNegativeQuantity: allowNegativeQuantity);
                helperQty.SetQuantityProperty();
                helperQty.SetQuantityInSU();
                // The line's current extra fields are saved because LoadExtraFieldsValueToLine
                // overwrites them. They are restored on the redirected line below.
                var extraFieldOne = ((List<BusinessProperty>)cfSubLine.Properties).Exists(k => k.Name.EqualsICIC("ExtraFieldOne")) ? cfSubLine.Properties["ExtraFieldOne"] : string.Empty;
                var extraFieldTwo = ((List<BusinessProperty>)cfSubLine.Properties).Exists(k => k.Name.EqualsICIC("ExtraFieldTwo")) ? cfSubLine.Properties["ExtraFieldTwo"] : string.Empty;
                Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.WMSSubLevel, cfBusinessItem, cfSubLine, connection);

                if (!completed && plainSubLine.Properties["Completed"] == "1")
                    DocumentsTools.MoveItemToBottom(cfBusinessItem, plainSubLine);

                // After a storage-unit redirect, the newly loaded extra fields go to the original
                // line, and the storage-unit line gets its saved values back.
                if (!plainSubLine.Equals(cfSubLine))
                {
                    plainSubLine.Properties["ExtraFieldOne"] = cfSubLine.Properties["ExtraFieldOne"];
                    plainSubLine.Properties["ExtraFieldTwo"] = cfSubLine.Properties["ExtraFieldTwo"];
                    cfSubLine.Properties["ExtraFieldOne"] = extraFieldOne;
                    cfSubLine.Properties["ExtraFieldTwo"] = extraFieldTwo;
                    List<LicensePlate> LicensePlates;
                    // Without a previous item code all document plates are used; otherwise only a
                    // deep clone of the previous item's plate.
                    if (String.IsNullOrEmpty(prevItemCode))
                        LicensePlates = cfBusinessItem.LicensePlates.ToList();
                    else
                    {
                        LicensePlates = new List<LicensePlate>();
                        LicensePlates.Add(DocumentsTools.FindLicencePlate(cfBusinessItem, prevItemCode).DeepClone());
                    }

                    var LicencePlateToAdd = LicensePlates;
                    // The list is cloned again so that clearing nested plates does not touch the
                    // document's own plates.
                    LicencePlateToAdd = LicencePlateToAdd.DeepClone();
                    LicencePlateToAdd.FirstOrDefault().LicensePlates.Clear();
                    // When a storage-unit item is deleted and the quantities on its plate's first
                    // child sum to zero, the unit's display quantity in the document lines is set
                    // to "0".
                    if (!String.IsNullOrEmpty(prevItemCode) && newQty == 0)
                    {
                        var sum = LicencePlateToAdd.FirstOrDefault().Childs[0].Properties.Sum(x => x.GetValue<double>("Quantity"));
                        if (sum == 0)
                            DocumentsTools.EditSUDisplayQtyInDocumentLines(cfBusinessItem, prevItemCode, "0");
                    }
                    // The storage-unit line is recalculated against the rebuilt plates only, with
                    // quantities outside a storage unit excluded.
                    helperQty = new CylaLia.WebAPI.Model.Helper.HelperQty(cfBusinessItem, cfSubLine.Properties, Connection, businessItem["ItemCode"], businessItem["WMSLineNum"], SuTools.GetLicensePlateFromShortValue(Connection, LicencePlateToAdd, true), uom: uomCode, doNotUseQtyWithoutSU: true, useWMSLineNumInSU: true, allowNegativeQuantity: allowNegativeQuantity);
                    helperQty.SetQuantityProperty();
                }
                // The title info is refreshed before the whole document is serialized back, so the
                // client replaces its copy with this one.
                DocumentsTools.SetTitleInfo(cfBusinessItem);
                var responseQty = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                responseQty.Content = new ObjectContent<BusinessItem>(cfBusinessItem, new JsonMediaTypeFormatter());
                return responseQty;
            }
        }
           
    }
}
