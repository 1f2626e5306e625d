/*
 * Adds one scanned quantity to a goods receipt document held in the request and returns the
 * updated document as JSON. The request carries the document at index 0 and the scanned line at
 * index 1. The scanned line is checked for zero, open-quantity and catch-weight rules. The
 * matching document line is then found or created, or swapped for a license-plate (SU) line when
 * an area is active. After the UDF and checkpoint checks, the quantity is booked into a sub line,
 * a bin allocation and the line total. HelperQty then recalculates the document line, and also the
 * SU line when one is in use.
 */
using CylaLia.Base.CatchWeight;
using System;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Base.Managers;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.SU;
using CylaLia.Base.UDF;
using CylaLia.Base.PopUpOptions;
using CylaLia.Base.CheckPointValidation;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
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
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Tools.UDF;
using Force.DeepCloner;
namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {

        /// <summary>
        /// Callers send ignoreQuestion to the expiry-date and base-document quantity prompts, which
        /// can return a question response in place of the document. printerName is passed only on
        /// the catch-weight path.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/GoodsReceiptPO/ProcessWorkflow")]
        public HttpResponseMessage ProcessItemWorkflow(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            WMSConnection wmsConnection = Request.GetWMSConnection(true);
            // items.BusinessItems must hold at least two entries: index 0 is the whole document
            // and index 1 is the scanned line.
            var documentBusinessItem = items.BusinessItems[0];
            var lineBusinessItem = items.BusinessItems[1];
            // This check runs before anything is read or changed, so a zero quantity returns
            // without touching the document.
            if (((BusinessItemBase)lineBusinessItem).Header["Quantity"] == 0)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be diffrent than zero"));
            }
            // The open-quantity limit applies only to GoodsReceiptPOItem lines whose document has
            // a BaseDocumentType of 18. The Any check comes first so that reading a missing header
            // key is avoided.
            if (lineBusinessItem.WorkflowID.Equals("GoodsReceiptPOItem", StringComparison.InvariantCultureIgnoreCase)
                && ((BusinessItemBase)documentBusinessItem).Header.Any(k => k.Name.Equals("BaseDocumentType"))
                && ((BusinessItemBase)documentBusinessItem).Header["BaseDocumentType"] == 18)
            {
                // Sums Quantity over every entry in the line's first child collection, or gives 0
                // when there are no children.
                var realQuantity = lineBusinessItem.Childs.Count > 0 ? lineBusinessItem.Childs[0].Properties.Sum(prp => (double)prp.Properties["Quantity"]) : 0;
                // Takes the larger of NoOfCreate and Quantity. For example, child quantities 3 and
                // 2 give 5, and NoOfCreate 1 with Quantity 4 gives 4. The total of 9 fails against
                // an OpenQuantity of 8 but passes at 9, because equality is allowed.
                var noOfCreated = Math.Max((double)lineBusinessItem["NoOfCreate"], (double)((BusinessItemBase)lineBusinessItem).Header["Quantity"]);
                if ((realQuantity + noOfCreated) > (double)((BusinessItemBase)lineBusinessItem).Header["OpenQuantity"])
                {
                    return ResponseTools.GetErrorResponse(Translator.Translate(string.Format("Quantity must be less or equal to {0}", ((BusinessItemBase)lineBusinessItem).Header["OpenQuantity"])));
                }
            }

            #region WMSLineNum
            int wmsLineNum = (int)lineBusinessItem["WMSLineNum"];
            string itmCode = (string)lineBusinessItem["ItemCode"];
            string whsCode = (string)lineBusinessItem["WhsCode"];
            string FlagType = (string)lineBusinessItem["Type"];
            string UoM = (string)lineBusinessItem["UoM"];//used for decimal items - we need to process qty values in given unit of measure
            bool binEnabled = (bool)lineBusinessItem["BinEnabled"];
            // Catch-weight handling needs both a catch-weight item and a ParentWorkflowID of
            // GOODSRECEIPTPO. isManagedItem below uses only the item check and drives the SU
            // prohibition.
            var _IsCatchWeightItem = wmsConnection.IsCatchWeightItem(itmCode) && lineBusinessItem.GetValue("ParentWorkflowID", "").EqualsICIC("GOODSRECEIPTPO");
            var isManagedItem = wmsConnection.IsCatchWeightItem(itmCode);
            var manageMethodOnReleaseOnly = lineBusinessItem.GetValue("ManageMethodOnReleaseOnly", false);
            // Serial-number lines always count as one unit, whatever quantity was sent.
            double quantity = FlagType.Equals("SN") ? 1 : (double)lineBusinessItem["Quantity"];
            if (_IsCatchWeightItem)
            {
                // type is true only when the header has InvUoM set to false and BaseDocumentType
                // is "22". When true, Quantity must be whole and QuantityCatchWeight nonzero;
                // otherwise the roles swap. For example, with type false a QuantityCatchWeight of
                // 2.5 fails and the message names UoMCatchWeight.
                var type = (((BusinessItemBase)lineBusinessItem).Header.Exists(k => k.Name.EqualsICIC("InvUoM")) && !(bool)((BusinessItemBase)lineBusinessItem).Header["InvUoM"])
                   && (((BusinessItemBase)lineBusinessItem).Header.Exists(k => k.Name.EqualsICIC("BaseDocumentType")) && ((BusinessItemBase)lineBusinessItem).Header.GetValue<string>("BaseDocumentType").EqualsICIC(22.ToString()));
                string nameQty = type ? "Quantity" : "QuantityCatchWeight";
                if (!CommonTools.Manager.IsInteger(((BusinessItemBase)lineBusinessItem).Header.GetValue<double>(nameQty)))
                {
                    return ResponseTools.GetErrorResponse(string.Format(Translator.Translate("Partial Inventory Unit invalid. Please enter a whole-number in the {0} field"), lineBusinessItem[type ? "UoM" : "UoMCatchWeight"]));
                }
                string nameNonZeroQty = type ? "QuantityCatchWeight" : "Quantity";
                if (((BusinessItemBase)lineBusinessItem).Header[nameNonZeroQty] == 0)
                {
                    return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be diffrent than zero"));
                }
            }

            SubBusinessItemContainer itm = null;
            SubBusinessItemContainer subLine = null;
            // A WMSLineNum of -1 or below switches the lookup from the line number to DistNumber.
            if (wmsLineNum > -1)
            {
                // An empty child container is added so that the lookup below always has a list to
                // search.
                if (documentBusinessItem.Childs.Count == 0)
                    documentBusinessItem.Childs.Add(new SubBusinessItem());

                itm = documentBusinessItem.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);


                if (itm == null)
                {
                    // AddNewItem returns the document with the new line and writes the new line
                    // number into wmsLineNum. The later lookup and both HelperQty calls use that
                    // updated number.
                    documentBusinessItem = CylaLia.WebAPI.Tools.ControllerTools.GoodsReceiptPO.Manager.AddNewItem(Request, documentBusinessItem, ((BusinessItemBase)lineBusinessItem).Header["ItemCode"], ((BusinessItemBase)lineBusinessItem).Header["WhsCode"], wmsConnection, out wmsLineNum, uomGroup: ((BusinessItemBase)lineBusinessItem).Header["UoM"]);
                    itm = documentBusinessItem.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);
                    DocumentsTools.SynchronizeSUExistingItemWithNewAdded(documentBusinessItem, wmsLineNum, ((BusinessItemBase)lineBusinessItem).Header["ItemCode"]);
                }

            }
            else
            {
                // This branch compares each line's DistNumber with the scanned ItemCode, ignoring
                // case. It requires the document to already hold a child container.
                itm = documentBusinessItem.Childs[0].Properties.FirstOrDefault(p => p.Properties.GetValue<string>("DistNumber").Equals(itmCode, StringComparison.InvariantCultureIgnoreCase));
            }
            var isCatchWeightInArea = isManagedItem && ((BusinessItemBase)documentBusinessItem).Header.GetValue<bool>("EnableArea");
            // Catch-weight items are refused when the document has EnableArea set, or when its
            // workflow is SUWIZARDGRPO.
            if (isCatchWeightInArea || (isManagedItem && documentBusinessItem["WorkflowID"].Equals("SUWIZARDGRPO", StringComparison.InvariantCultureIgnoreCase)))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));
            }
            // documentLine keeps the document line even if itm is later redirected to a
            // license-plate line. The later documentLine.Equals(itm) checks rely on this to tell
            // whether an SU line is in use.
            var documentLine = itm;
            #endregion

            // The SU branch runs only when EnableArea is true and EnableAreaCode is non-empty.
            if (((BusinessItemBase)documentBusinessItem).Header.Exists(k => k.Name.EqualsICIC("EnableArea")) && ((BusinessItemBase)documentBusinessItem).Header["EnableArea"]
                && ((BusinessItemBase)documentBusinessItem).Header.Exists(k => k.Name.EqualsICIC("EnableAreaCode")) && !string.IsNullOrEmpty(((BusinessItemBase)documentBusinessItem).Header["EnableAreaCode"]))
            {
                #region SerializationSU
                if (wmsConnection.IsSerializationInstalled && wmsConnection.IsSerializedItem(itm.GetValue<string>("ItemCode")))
                {
                    return ResponseTools.GetErrorResponse(Translator.Translate("Serialization item is not supported in New SU"));
                }
                #endregion

                #region ChangeSUCreated
                var enableAreaCode = ((BusinessItemBase)documentBusinessItem).Header.GetValue<string>("EnableAreaCode");
                // When no plate matches the area code, itm stays the document line and the rest of
                // the method works on it.
                var licPlate = DocumentsTools.FindLicencePlate(documentBusinessItem, enableAreaCode);
                if (licPlate != null)
                {
                    // A warehouse mismatch is resolved by adopting the plate's warehouse. This is
                    // refused once the line already has sub lines, because they were booked under
                    // the old warehouse.
                    if (itm["WhsCode"] != ((BusinessItem)licPlate)["WhsCode"])
                    {
                        if (itm.SubLines.Any())
                        {
                            return ResponseTools.GetErrorResponse(Translator.Translate("Change not allowed"));
                        }
                        itm["WhsCode"] = ((BusinessItem)licPlate)["WhsCode"]; //New SU has to have the correct whs code - even if created from batch
                    }
                    DocumentsTools.EditSUDisplayQtyInDocumentLines(documentBusinessItem, enableAreaCode, "1");

                    // An existing plate line is reused when both WMSLineNum and ItemCode match, so
                    // repeated scans into the same SU add to one line.
                    var subLineParent = ((BusinessItem)licPlate)
                                  .Childs[0]
                                  .Properties.Where(k => k["WMSLineNum"] == itm["WMSLineNum"] && k["ItemCode"] == itm["ItemCode"])
                                  .FirstOrDefault();
                    if (subLineParent != null)
                    {
                        itm = subLineParent;
                    }
                    else
                    {
                        // The new plate line starts as a clone of the document line. Its
                        // quantities are zeroed and its bin allocations, sub lines and batches are
                        // emptied, so it accumulates only what is received into this SU.
                        itm = (CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer)itm.Clone();

                        itm["ItemType"] = "IT";
                        itm["Quantity"] = 0;
                        itm["QuantityBaseUnits"] = 0;
                        itm.BinAllocations.Clear();
                        itm.SubLines.Clear();
                        itm.BatchNumbers.Clear();
                        ((BusinessItem)licPlate).Childs[0].Properties.Add(itm);
                        // The added entry is read back from the plate's list, and the plate's line
                        // numbers are renumbered after the insertion.
                        itm = ((BusinessItem)licPlate).Childs[0].Properties.LastOrDefault();

                        SUPickAndPackTools.RenumerateWMSLineNumSU(licPlate);
                    }
                }
                #endregion
            }

            // The UDF selection, mapping, required-field check and validation all act on itm,
            // which may be the SU line rather than the document line.
            UDFAutoSelectManager.Manager.Execute(Request, wmsConnection, documentBusinessItem, UDFConfigReader.ConfigTransactionType.ConfigCommon, itm);
            UDFControllerTools.MapUdfShowedInMainToUdf(wmsConnection, lineBusinessItem, itm, "PDN1");

            HelperUDF.Manager.CheckRequiredUDF(wmsConnection, UDFConfigReader.ConfigTransactionType.ConfigCommon, itm);

            UDFChecking.Manager.ValidatingUDFData(wmsConnection, UDFConfigReader.ConfigTransactionType.ConfigCommon, itm.UserFields);

            int lineId = 0;

            // The bin entry is resolved from BinCode and WhsCode and also stored back into the
            // scanned line's header. Later calls that receive lineBusinessItem see the resolved
            // value.
            Int32 binAbsEntry = ((BusinessItemBase)lineBusinessItem).Header["BinAbsEntry"] = wmsConnection.BinAbsEntry(((BusinessItemBase)lineBusinessItem).Header.GetValue<string>("BinCode"), ((BusinessItemBase)lineBusinessItem).Header.GetValue<string>("WhsCode"));
            string distNumber = (string)((BusinessItemBase)lineBusinessItem).Header["DistNumber"];

            // AddLineWithoutBin stays false when the document header lacks that key.
            bool addLineWithoutBin = false;
            if (((BusinessItemBase)documentBusinessItem).Header.Where(pr => pr.Name.Equals("AddLineWithoutBin", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                addLineWithoutBin = ((BusinessItemBase)documentBusinessItem).Header.GetValue<bool>("AddLineWithoutBin");

            bool isOpenArea = DocumentsTools.IsOpenArea(documentBusinessItem);
            // DistNumber is required unless ManageMethodOnReleaseOnly is set. The inner exception
            // carries the marker "Required_Filled".
            if (String.IsNullOrEmpty(distNumber) && !manageMethodOnReleaseOnly)
            {

                throw new Exception(Translator.Translate(string.Format("DistNumber cannot be empty")), new Exception("Required_Filled"));
            }
            // A bin is required only outside an open area, for bin-enabled items, when the bin
            // entry did not resolve to a positive value, and when neither the configuration flag
            // nor the header allows an empty bin.
            if (!isOpenArea && binEnabled && binAbsEntry <= 0 && !CustomConfiguration.ReadBoolValue("GRPOEnableAddingItemWithEmptyBinCode") && !addLineWithoutBin)
            {
                throw new Exception(Translator.Translate(string.Format("BinCode cannot be empty")), new Exception("Required_Filled"));
            }

            // A sub line with the same DistNumber and bin is reused. With
            // ManageMethodOnReleaseOnly, subLine stays null, so a new sub line is always created.
            if (!manageMethodOnReleaseOnly)
                subLine = BusinessItemTools.GetExistingSubLine(itm, distNumber, binAbsEntry);

            SUAreaTools.SetDefaultWhsAndLocationOnFirst(wmsConnection, documentBusinessItem, lineBusinessItem, whsCode, binAbsEntry);


            #region Catchweight
            if (_IsCatchWeightItem)
            {
                // managedItem refers to the same object as lineBusinessItem, so the running
                // catch-weight sum is kept on the scanned line.
                BusinessItem managedItem = lineBusinessItem;

                managedItem["QuantityCatchWeightSum"] += lineBusinessItem["QuantityCatchWeight"];
            }
            #endregion
            // The transaction type comes from the TransactionWMS header when present and defaults
            // to PDN otherwise.
            int transaction = ((BusinessItemBase)documentBusinessItem).Header.Where(pr => pr.Name.Equals("TransactionWMS", StringComparison.InvariantCultureIgnoreCase)).Count() > 0 ? ((BusinessItemBase)documentBusinessItem).Header.GetValue<int>("TransactionWMS") : (int)TransactionWMS.PDN;
            CheckPointValidationManager.Manager.ExecuteValidation(wmsConnection, Request, (TransactionWMS)transaction, CheckPointValidationManager.Manager.GetCheckPointPickedType(FlagType),
                  documentBusinessItem, lineBusinessItem, itm, itm.UserFields);

            if (_IsCatchWeightItem)
            {
                // Catch-weight sub lines are created by the manager through AddNewSubLine. The
                // last sub line on itm is then taken as the one just added, which requires at
                // least one sub line to exist.
                CatchWeightManager.Manager.AddSubLineReceiptTransaction(wmsConnection, documentBusinessItem, lineBusinessItem, itm, AddNewSubLine, printerName, Translator);
                subLine = itm.SubLines.Last();
            }
            else
            {
                if (subLine == null)
                {
                    // For serial numbers, a new sub line is checked against the rest of the
                    // document so the same serial cannot be received twice.
                    subLine = AddNewSubLine(wmsConnection, documentBusinessItem, lineBusinessItem, itm);
                    if (FlagType.Equals("SN") && !string.IsNullOrEmpty((string)subLine["DistNumber"]))
                    {
                        var isAlreadyPickedDistNumber = IsAlreadyPickedDistNumber(documentBusinessItem, subLine, distNumber);
                        if (isAlreadyPickedDistNumber)
                        {
                            throw new Exception(Translator.Translate(string.Format("This serial already picked")));
                        }
                    }

                    itm.SubLines.Add(subLine);
                    // LineId ties the sub line to its bin allocation below.
                    lineId = (int)subLine["LineId"];
                }
                else
                {
                    // For example, a serial sub line already at Quantity 1 becomes 2 here, which
                    // triggers the duplicate-serial exception below.
                    subLine["Quantity"] += quantity;
                    subLine["DisplayQty"] = subLine["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                    lineId = (int)subLine["LineId"];
                    if (FlagType.Equals("SN") && subLine["Quantity"] > 1)
                    {
                        throw new Exception(Translator.Translate(string.Format("This serial already picked")));
                    }
                    // Batch lines have their required custom fields checked and then copied onto
                    // the existing sub line.
                    if (FlagType.Equals("BN"))
                    {
                        var customFieldReader = new CustomFieldWorkflowReader(wmsConnection, TransactionWMS.PDN, CustomFieldItemTypeEnum.Batch);
                        customFieldReader.CheckRequiredFields(lineBusinessItem);
                        customFieldReader.UpdateSubLine(wmsConnection, subLine, lineBusinessItem);
                    }
                    // A sub line whose quantity reaches 0, for instance after a negative scan, is
                    // removed.
                    if (subLine["Quantity"] == 0)
                        itm.SubLines.Remove(subLine);
                }

                // This block is skipped on the catch-weight path. An allocation with the same bin
                // and LineId is increased; otherwise a new one is created only when a bin was
                // resolved, so no allocation is added for bin entry 0.
                if (binEnabled)
                {
                    var existingBinAllocationInLine = BusinessItemTools.GetBinFromLine(itm, binAbsEntry, lineId);
                    if (existingBinAllocationInLine != null)
                    {
                        existingBinAllocationInLine["Quantity"] += quantity;
                    }
                    else if (binAbsEntry != 0)
                    {
                        var binAllocation = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
                        binAllocation["BinAbsEntry"] = binAbsEntry;
                        binAllocation["BinCode"] = lineBusinessItem["BinCode"];
                        binAllocation["Quantity"] = quantity;
                        binAllocation["LineId"] = lineId;
                        itm.BinAllocations.Add(binAllocation);
                    }
                }

            }

            // The expiry prompt runs only when the sub line has an ExpDate property, and it may
            // return a question response.
            if (subLine.Properties.Exists(prp => prp.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase)))
            {
                PopUpOptionsMessage msgExpDate = PopUpAction.Manager.ValidationExpiryDateItem(wmsConnection, TransactionWMS.PDN, lineBusinessItem, ignoreQuestion);
                if (!msgExpDate.StatusOK)
                    return msgExpDate.MessageReturn;
            }

            // oldqty lets SetPickNumer receive both the scanned quantity and the change actually
            // applied to itm.
            double oldqty = (double)itm.Properties["Quantity"];

            itm.Properties["Quantity"] += quantity;

            if (!string.IsNullOrEmpty(UoM))
                itm.Properties["UoM"] = UoM;

            documentLine.SetPickNumer(quantity, (double)itm.Properties["Quantity"] - oldqty);
            // When an SU line is in use, it copies the pick number and line count calculated on
            // the document line.
            if (!documentLine.Equals(itm))
            {
                itm["PickNumber"] = documentLine["PickNumber"];
                itm["LineCount"] = documentLine["LineCount"];
            }
            // Negative quantities are allowed only for unmanaged items ("None") when the
            // configuration flag is on.
            bool enableNegativeQuantity = false;
            if (FlagType.Equals("None") && CustomConfiguration.ReadBoolValue("GRPOEnableNegativeQuantityForUnmanagedItem"))
                enableNegativeQuantity = true;


            // The base-document checks apply only when BaseDocumentType is above 0 and the line
            // has a nonzero OpenQuantity. For example, with OpenQuantity 5, a running Quantity of
            // -1 throws when negative quantities are enabled.
            if (((BusinessItemBase)documentBusinessItem).Header.Exists(k => k.Name.EqualsICIC("BaseDocumentType")) && documentBusinessItem["BaseDocumentType"] > 0 &&
                itm["OpenQuantity"] != 0)
            {
                PopUpOptionsMessage msg = PopUpAction.Manager.ValidationUpQtyFromBaseDocument(wmsConnection, TransactionWMS.PDN, ignoreQuestion, itm["UpQty"], itm.Properties["Quantity"]);
                if (!msg.StatusOK)
                    return msg.MessageReturn;
                if (enableNegativeQuantity)
                {
                    if (itm["OpenQuantity"] > 0 && itm["Quantity"] < 0)
                        throw new Exception(Translator.Translate(string.Format("Postive quantity cannot be changed to negative")));
                    if (itm["OpenQuantity"] < 0 && itm["Quantity"] > 0)
                        throw new Exception(Translator.Translate(string.Format("Negative quantity cannot be changed to positive")));
                }

            }
            // Copies every header field whose name starts with OcrCode onto itm as dimensions.
            BusinessItemTools.CopyDimensions(itm, ((BusinessItemBase)lineBusinessItem).Header.Where(pr => pr.Name.StartsWith("OcrCode")));

            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PDN, documentBusinessItem, itm, wmsConnection);
            // The completion state is taken before HelperQty runs, so the check below can detect a
            // line that became completed during this call.
            var isCompleted = documentLine.Properties["Completed"] == "1";
            var SUtoolsLocal = new CylaLia.Base.SU.SUTools();

            // The first HelperQty pass recalculates the document line's quantities against all of
            // the document's license plates.
            HelperQty qtyHelper = new HelperQty(documentBusinessItem, documentLine.Properties, Connection, lineBusinessItem["ItemCode"], wmsLineNum, documentBusinessItem.LicensePlates,
                uom: UoM, useWMSLineNumInSU: true, allowNegativeQuantity: enableNegativeQuantity, doNotUseSelected: true);
            qtyHelper.SetQuantityProperty();
            qtyHelper.SetQuantityInSU();
            // itm's extra fields are captured now, before HelperQty runs, so they can be restored
            // onto the SU line afterwards.
            var suExtraFieldOne = itm.Properties.Exists(k => k.Name.EqualsICIC("ExtraFieldOne")) ? itm.Properties["ExtraFieldOne"] : string.Empty;
            var suExtraFieldTwo = itm.Properties.Exists(k => k.Name.EqualsICIC("ExtraFieldTwo")) ? itm.Properties["ExtraFieldTwo"] : string.Empty;
            // Only a line that turns completed during this call is moved to the bottom.
            if (!isCompleted && documentLine.Properties["Completed"] == "1")
            {
                DocumentsTools.MoveItemToBottom(documentBusinessItem, documentLine);
            }
            if (!documentLine.Equals(itm))
            {
                // The document line takes itm's current extra field values, while itm gets back
                // the values captured before the recalculation.
                documentLine.Properties["ExtraFieldOne"] = itm.Properties["ExtraFieldOne"];
                documentLine.Properties["ExtraFieldTwo"] = itm.Properties["ExtraFieldTwo"];
                itm.Properties["ExtraFieldOne"] = suExtraFieldOne;
                itm.Properties["ExtraFieldTwo"] = suExtraFieldTwo;
                // The SU to recalculate comes from the scanned line's SUCode, or from
                // EnableAreaCode when SUCode is empty.
                var sel = lineBusinessItem.GetValue("SUCode", string.Empty);

                if (string.IsNullOrEmpty(sel) && ((BusinessItemBase)documentBusinessItem).Header.Exists(k => k.Name.EqualsICIC("EnableAreaCode")))
                {
                    sel = documentBusinessItem["EnableAreaCode"];
                }
                // With no SU code, every plate is used; otherwise only a deep copy of the matching
                // plate is used.
                var QuantityInUpdateLicPlate = string.IsNullOrEmpty(sel) ? documentBusinessItem.LicensePlates.ToList() : new List<LicensePlate>()
                {
                    CylaLia.WebAPI.Tools.DocumentsTools.FindLicencePlate(documentBusinessItem,sel).DeepClone()
                };
                // The list is deep-copied so that clearing nested plates on the next line does not
                // change the document's own plates.
                QuantityInUpdateLicPlate = QuantityInUpdateLicPlate.DeepClone();

                ((BusinessItem)QuantityInUpdateLicPlate.FirstOrDefault()).LicensePlates.Clear();

                // The second HelperQty pass works on the SU line's properties. It uses the plates
                // converted from the copied list and does not count quantity that sits outside an
                // SU.
                qtyHelper = new HelperQty(documentBusinessItem, itm.Properties, Connection, lineBusinessItem["ItemCode"], wmsLineNum, SUtoolsLocal.GetLicensePlateFromShortValue(Connection, QuantityInUpdateLicPlate, true),
                    uom: UoM, doNotUseQtyWithoutSU: true, useWMSLineNumInSU: true, allowNegativeQuantity: enableNegativeQuantity, doNotUseSelected: true);
                qtyHelper.SetQuantityProperty();
            }
            // The response body is the whole updated document, serialized as JSON.
            DocumentsTools.SetTitleInfo(documentBusinessItem);
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new ObjectContent<BusinessItem>(documentBusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }




    }
}
