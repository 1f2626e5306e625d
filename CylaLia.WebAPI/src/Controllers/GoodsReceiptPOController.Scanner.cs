/*
 * Handles a barcode scan on a goods receipt PO document sent by the client and returns either the
 * updated document, a workflow, an options prompt or an error. The scan is decoded once, and the
 * item code, batch, storage unit (SU) code, SSCC and warehouse or bin are read from it. A scan
 * that names an SU on the document switches the header into SU area mode and returns. A scan with
 * an item code is matched to an existing line, where it may ask the user to pick one, or else
 * leads to adding a new item. A scan carrying only an SSCC finds, creates or starts a wizard for
 * an SU.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.SU;
using CylaLia.Base.Managers;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.PopUpOptions;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CheckPointValidation;
using CylaLia.WebAPI.Model.Scanner;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.SAP;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools.StorageUnit;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WMS.API.Services.Barcoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using static CylaLia.WebAPI.Tools.ControllerTools;

using System.Web.Http;
using System.Web.Http.Results;
using CylaLia.Barcode.Decoder;
using static CylaLia.WebAPI.Tools.ControllerTools.Common;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.UI.Workflows;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController :
        CylaLia.Base.BaseController
    {
        /// <summary>
        /// Funkcja skanujƒÖca dla GRPO
        /// </summary>
        /// <param name="scannerData">Dane wej≈õciowe</param>
        /// <param name="scannerAdditionalInfo">Dodatkowe informacje ukryte dla u≈ºytkownika w wysy≈Çane z aplikacji; np. TaskLine do probierania</param>
        /// <param name="ignoreQuestion">Okre≈õla czy mo≈ºna wy≈õwietlaƒá wiadomo≈õci w procesie.</param>
        /// <param name="printerName">Wskazuje nazwƒô drukarki wybranej w aplikacji.</param>
        [HttpPut]
        [Route("api/GoodsReceiptPO/Scanner")]
        [SupportedScanningSegments("ItemCode", "WhsCode", "BatchNumber", "SerialNumber", "SUCode","SSCC")]
        public System.Net.Http.HttpResponseMessage Scanner(ScannerPlaceholder scannerData, string scannerAdditionalInfo = "", bool ignoreQuestion = false, string printerName = "")
        {
            // A single OK response object is filled with the document as JSON by each branch that
            // returns the document itself.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            var wConnection = Connection;
            // Every later barcode read goes through this decoder, except the SSCC read at the SU
            // lookup below, which uses the controller's Decoder property.
            var decoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(Decoder, scannerData, wConnection.Token, wConnection.IsHana);
            var helper = new HelperScanner(decoder, wConnection);
            var document = scannerData.BusinessItem;

            // The header is checked for a DocumentType property before it is compared, and SU-type
            // documents are sent back untouched without any scan processing.
            if (document.Header.Exists(k => k.Name.EqualsICIC("DocumentType")) && document["DocumentType"] == "SU")
            {
                response.Content = new ObjectContent<BusinessItem.BusinessItem>(document, new JsonMediaTypeFormatter());
                return response;
            }

            var bPCardCode = (string)document["CardCode"];
            // The item code comes from the raw scan string and depends on the document's business
            // partner, so the same barcode can resolve differently per card code.
            string itemCode = helper.GetItemCode(scannerData.ScannerData.RawDataString, bPCardCode);

            string batchNumber = decoder.GetBatch();
            bool isBasedOn = Tools.ControllerTools.Common.Manager.IsBasedOn(document);
            // The unit of measure is read from the barcode only for documents based on another
            // document; otherwise it stays empty and all UoM filtering below is skipped.
            string uomGroup = isBasedOn ? Connection.GetItemUomCodeFromBarCode(scannerData.ScannerData.ScannerValue): string.Empty;
            // When the whole raw scan equals the item code and the batch read is not a known batch
            // number, that batch value is dropped so it is not treated as a batch in line
            // matching.
            if (!string.IsNullOrEmpty(itemCode) && !wConnection.IsBatchNumber(batchNumber) && itemCode.EqualsICIC(decoder.RawData))
                batchNumber = string.Empty;
            string whsCode = string.Empty;
            bool InsBin = false;

            string SUSSCCCode = string.Empty;
            string susSSCC = string.Empty;
            #region SU Scanning
            ///////////// SCAN No of SU ///////////////////////
            SUSSCCCode = LicensePlateManager.GetSUCodeFromScanner(decoder, scannerData.ScannerData.RawDataString, wConnection, true);

            // Catch weight items are rejected while the header has EnableArea set, before any SU
            // or line handling runs.
            if (!string.IsNullOrEmpty(itemCode) && wConnection.IsCatchWeightItem(itemCode) && document.Header.GetValue<bool>("EnableArea"))
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));
            }

            susSSCC = Decoder.GetSUSSCC();
            // An SU already on the document with the scanned SSCC takes priority, and its SUCode
            // replaces the code read from the scanner.
            var existingSU = document.LicensePlates.Where(s => ((BusinessItem.BusinessItem)s)["SSCC"].Equals(susSSCC, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            {
                if (existingSU != null)
                {
                    SUSSCCCode = (string)((BusinessItem.BusinessItem)existingSU)["SUCode"];
                }
            }
            // Only an SU code that is non-empty, found by LicensePlateManager.SUExists and not yet
            // on the document is added from the scan.
            if (!string.IsNullOrEmpty(SUSSCCCode) && LicensePlateManager.SUExists(wConnection, SUSSCCCode, true, true, false) &&
                DocumentsTools.FindLicencePlate(document, SUSSCCCode) == null)
            {
                var addSuResult = AddSUFromScan(document, SUSSCCCode, InsBin, (string)document["CardCode"], scannerAdditionalInfo);

                // AddSUFromScan either produces a response to return at once, such as an error or
                // prompt, or an updated document that replaces the local one.
                if (addSuResult.ContentType == AddSUReturnTypeContentType.Response)
                {
                    return addSuResult.Content;
                }
                else
                {
                    document = addSuResult.Content;
                }
                // The newly added SU is marked as highlighted so the client can show which SU the
                // scan hit.
                HighlightExistingSU(document, SUSSCCCode);
            }
            whsCode = decoder.GetBinOrWhsCode();
            #endregion
            // Sets default warehouse and bin after the scan; the returned flag is only used at the
            // end, to return the document instead of an "Invalid barcode" error.
            bool assignSUToLine = SUAreaTools.SetDefaultWhsBinAfterScan(wConnection, document, itemCode, whsCode);

            #region find whcode on SU
            var su = DocumentsTools.FindLicencePlate(document, SUSSCCCode);
            // The scan named an SU on the document, so the header enters SU area mode with that SU
            // code, and the scan ends here without touching item lines.
            if (su != null)
            {
                document["EnableArea"] = true;
                document["UseArea"] = true;
                document["EnableAreaCode"] = SUSSCCCode;
                ((CylaLia.WebAPI.Model.BusinessItem.BusinessItem)su)["ShowUDF"] = false;
                ((CylaLia.WebAPI.Model.BusinessItem.BusinessItem)su)["NetWgt"] = 0f;
                ((CylaLia.WebAPI.Model.BusinessItem.BusinessItem)su)["GrossWgt"] = 0f;
                // Loads configured new-SU header values using the SU's header properties and user
                // fields, chosen by the document's TransactionWMS.
                var subheader = new SubBusinessItemContainer();
                subheader.Properties.AddRange(su.Header);
                var transactionWMS = (TransactionWMS)document.Header.GetValue<int>("TransactionWMS");
                Base.Managers.NewSUHeaderConfigReader.LoadNewSUHeaderValueToHeader(transactionWMS, document, subheader, wConnection, su.UserFields);
                // AreaInfo is filled only if empty, so existing text is kept; for SU code "SU001"
                // it becomes "SU: SU001".
                if (String.IsNullOrEmpty(document["AreaInfo"]))
                    document["AreaInfo"] = String.Format("SU: {0}", SUSSCCCode);
                response.Content = new ObjectContent<BusinessItem.BusinessItem>(document, new JsonMediaTypeFormatter());
                return response;
            }
            else
            {
                // Line matching uses this warehouse: the header WhsCode, else the CTSPWhsCode user
                // field, else the active area SU's warehouse as set below.
                var headerWhsCode = document.GetValue<string>("WhsCode");

                if (string.IsNullOrEmpty(headerWhsCode) && document.UserFields.Exists(k => k.Name.EqualsICIC("CTSPWhsCode")))
                {
                    headerWhsCode = (string)document.UserFields["CTSPWhsCode"];
                }
                // The flags chain: EnableArea counts only if UseArea exists and is true, and
                // UseArea is false when the property is missing.
                var bPUseAreaProperty = document.Header.Exists(k => k.Name.EqualsICIC("UseArea"));
                var bPUseArea = bPUseAreaProperty && document.Header["UseArea"];
                var bPEnableArea = bPUseArea && document.Header["EnableArea"];

                if (bPEnableArea)
                {
                    var enableAreaCode = document.GetValue<string>("EnableAreaCode");

                    if (!string.IsNullOrEmpty(enableAreaCode))
                    {
                        // In area mode the active SU's root license plate decides the warehouse,
                        // overriding the header value.
                        var areaLicensePlate = DocumentsTools.FindLicencePlateRoot(document, enableAreaCode);
                        if (areaLicensePlate != null)
                        {
                            headerWhsCode = (string)((BusinessItem.BusinessItem)areaLicensePlate)["WhsCode"];
                        }
                    }
                }
                #endregion
                #region Add new Item
                if (!string.IsNullOrEmpty(itemCode))
                {
                    if (document.Childs != null && document.Childs.Count > 0)
                    {
                        // -1 means no line has been chosen; any value above -1 selects a line by
                        // WMSLineNum further down.
                        var wmslinenum = -1;
                        SubBusinessItemContainer matchingLine;
                        // An empty scannerAdditionalInfo means a first scan; a non-empty one is
                        // the line number the user picked from an earlier options prompt.
                        if (string.IsNullOrEmpty(scannerAdditionalInfo))
                        {
                            // Candidates are lines of the first child collection with the scanned
                            // item code and the resolved warehouse, both compared
                            // case-insensitively.
                            var matchingLines = document.Childs[0].Properties.Where(p => p.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && p.Properties.GetValue<string>("WhsCode").Equals(headerWhsCode, StringComparison.InvariantCultureIgnoreCase));
                            if (!string.IsNullOrEmpty(uomGroup) && matchingLines.Any())
                            {
                                var matchingLinesUoM = matchingLines.Where(k => k.GetValue<string>("UoM").EqualsICIC(uomGroup));
                                if (isBasedOn)
                                {
                                    // For a based-on document where no candidate has the scanned
                                    // UoM, the first candidate's line number is used, so the scan
                                    // goes to that line.
                                    if (!matchingLinesUoM.Any())
                                    {
                                        var firstLineNum = matchingLines.FirstOrDefault()["WMSLineNum"];
                                        matchingLines = matchingLines.Where(k => k["WMSLineNum"] == firstLineNum);
                                        if (matchingLines.Any())
                                        {
                                            wmslinenum = matchingLines.FirstOrDefault()["WMSLineNum"];
                                        }
                                    }
                                    else
                                    {
                                        matchingLines = matchingLinesUoM;
                                    }
                                }
                                else
                                {
                                    matchingLines = matchingLinesUoM;
                                }
                            }
                            // Several candidates need disambiguation: with a batch, lines holding
                            // that batch in their sublines are tried first; without one, the user
                            // is asked to choose a line.
                            if (matchingLines.Count() > 1)
                            {
                                if (!string.IsNullOrEmpty(batchNumber))
                                {
                                    var edited = matchingLines.Where(pr => pr.SubLines.Exists(prp => prp.Properties.GetValue<string>("DistNumber").Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase)));
                                    if (edited.Count() == 1)
                                    {
                                        wmslinenum = edited.First().Properties["WMSLineNum"];
                                    }
                                    else if (edited.Count() > 1)
                                        return ResponseTools.GetOptionsSelectLineItemToEditResponse(edited, Translator);
                                    // If the batch matched no line, the user is asked to choose
                                    // among all candidates.
                                    if (wmslinenum <= 0)
                                    {
                                        if (string.IsNullOrEmpty(scannerAdditionalInfo))
                                        {
                                            return ResponseTools.GetOptionsSelectLineItemToEditResponse(matchingLines, Translator);
                                        }
                                    }
                                }
                                else
                                {
                                    return ResponseTools.GetOptionsSelectLineItemToEditResponse(matchingLines, Translator);
                                }
                            }
                        }
                        else
                        {
                            // The client returns the chosen WMSLineNum as text, e.g. "3" selects
                            // the line whose WMSLineNum is 3; a non-numeric value throws
                            // FormatException.
                            wmslinenum = int.Parse(scannerAdditionalInfo);

                        }
                        // The default pick is the first line matching item, warehouse and, when a
                        // UoM was read, that UoM. An explicit line number below replaces it, even
                        // with null if no line has that number.
                        matchingLine = document.Childs[0].Properties.FirstOrDefault(pr => pr.Properties.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && pr.Properties.GetValue<string>("WhsCode").Equals(headerWhsCode, StringComparison.InvariantCultureIgnoreCase)&&(String.IsNullOrEmpty(uomGroup) || pr.Properties.GetValue<string>("UoM").Equals(uomGroup, StringComparison.InvariantCultureIgnoreCase)));
                        if (wmslinenum > -1)
                            matchingLine = document.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmslinenum);

                        // For based-on documents in area mode, a line with no match in the current
                        // warehouse can still be taken through GetLineToChangeWhs.
                        if (matchingLine == null && isBasedOn && bPEnableArea)
                        {
                            matchingLine = GetLineToChangeWhs(document, itemCode, uomGroup);
                        }

                        ///Gdy ustawiona kontrola wymiaru SU mozliwosc blokowania dodawania nowych linii pozycji to wybranego SU
                        var bPEnableAreaProperty = matchingLine != null && document.Header.Exists(k => k.Name.EqualsICIC("EnableArea"));
                        // With area mode on and an area SU code set, the line is redirected to an
                        // item line inside that SU, found or added empty by
                        // SelectOrAddEmptyItemFromSU.
                        if (bPEnableAreaProperty && document.Header["EnableArea"])
                        {

                            var bPEnableAreaCodeProperty = document.Header.Exists(k => k.Name.EqualsICIC("EnableAreaCode"));
                            var bPEnableAreaCode = bPEnableAreaCodeProperty && !string.IsNullOrEmpty(document.Header["EnableAreaCode"]);

                            if (bPEnableAreaCode)
                            {
                                // Serialized items are refused for SU lines only when
                                // serialization is installed.
                                if (wConnection.IsSerializationInstalled && wConnection.IsSerializedItem(itemCode))
                                    return ResponseTools.GetErrorResponse(Translator.Translate("Serialization item is not supported in New SU"));

                                matchingLine = SelectOrAddEmptyItemFromSU(document, null, matchingLine, SUCodeFromItem: document.Header["EnableAreaCode"]);

                            }
                        }
                        if (matchingLine != null)
                        {
                            // Item checkpoint validation runs against the chosen line before the
                            // scan is applied to it by ActionDoWithLine.
                            CheckPointValidationManager.Manager.ExecuteValidation(Connection,
                                                            Request,
                                                            (TransactionWMS)document["TransactionWMS"],
                                                            CheckPointTypeEnum.Items,
                                                            document,
                                                            null,
                                                            matchingLine,
                                                            document.UserFields);
                            return ActionDoWithLine(document, matchingLine, scannerData.ScannerData.RawDataString, ignoreQuestion, "", decoder);
                        }
                    }


                    // Reached when no existing line was found. Documents with a base document ask
                    // the user before adding an item that is not in the base document; with
                    // ignoreQuestion the popup manager decides without showing the question.
                    if (document["BaseDocumentType"] > 0)
                    {
                        PopUpOptionsMessage result = PopUpAction.Manager.AddingNewItemWhenUsingBaseDocument(Connection, 0, ignoreQuestion);
                        if (!result.StatusOK)
                        {
                            return result.MessageReturn;
                        }
                    }
                    // The warehouse for a new line is the resolved header warehouse, falling back
                    // to the document's WhsCode.
                    string whscode = !string.IsNullOrEmpty(headerWhsCode) ? headerWhsCode : document["WhsCode"];
                    // With no warehouse, or when the GRPOEnableAddingItemDifferentWarehouse
                    // setting is on, the item is added through a workflow where it can be chosen;
                    // otherwise it is added directly in the known warehouse.
                    if (string.IsNullOrEmpty(whscode) || CustomConfiguration.ReadBoolValue("GRPOEnableAddingItemDifferentWarehouse"))
                    {
                        document["ItemCode"] = itemCode;
                        return Workflow(document, "AddDocumentItemWorkflow", decoder, -1, scannerData.ScannerData.RawDataString, true);
                    }
                    else
                    {
                        return AddNewItem(document, itemCode, whscode, scannerData.ScannerData.RawDataString, printerName, decoder, uomGroup);
                    }
                }
                else
                {
                    // Without an item code, the scan is treated as an SU label and the SSCC
                    // application identifier is read if present.
                    string sscc = "";
                    if(decoder.HasValue(SupportedApplicationIdentifier.SerialShippingContainerCode))
                        sscc = decoder.GetValue(SupportedApplicationIdentifier.SerialShippingContainerCode);

                    if (!string.IsNullOrEmpty(sscc))
                    {
                        // A scanned SSCC of an SU already on the document opens the item workflow
                        // for the line whose ItemCode equals that SU's SUCode.
                        var scannedSU = document.LicensePlates.FirstOrDefault(prp => prp.Header["SSCC"].Equals(sscc, StringComparison.InvariantCultureIgnoreCase));
                        if(scannedSU != null)
                        {
                            var item = document.Childs[0].Properties.FirstOrDefault( prp => prp.Properties["ItemCode"].Equals(( (BusinessItem.BusinessItem)scannedSU)["SUCode"], StringComparison.InvariantCultureIgnoreCase) );
                            CheckPointValidationManager.Manager.ExecuteValidation(Connection,
                                                            Request,
                                                            (TransactionWMS)document["TransactionWMS"],
                                                            CheckPointTypeEnum.Items,
                                                            document,
                                                            null,
                                                            item,
                                                            document.UserFields);
                            return Workflow(document, "GoodsReceiptPOItem", decoder, item.GetValue<int>("WMSLineNum"), "", false);
                        }
                        // An SSCC not on the document but already recorded through the connection
                        // cannot be reused for a new SU.
                        if (wConnection.SSCCCodeExist(sscc))
                        {
                            return ResponseTools.GetErrorResponse(Translator.Translate("This unique number is already used"));
                        }

                        // default
                        bool skipDetails = CustomConfiguration.ReadBoolValue("GRPOSkipStorageUnitDetails");
                        // checkWhsCode stays true only when a CTSPWhsCode is set and it is not the
                        // case that its warehouse is bin-enabled while CTSPBinCode exists but is
                        // empty. Example: GRPOSkipStorageUnitDetails on and CTSPWhsCode "W01"
                        // without bins gives a direct SU add.
                        bool checkWhsCode = true;
                        if (skipDetails)
                        {
                            var whsCode_User = document.UserFields.Exists(k => k.Name.EqualsICIC("CTSPWhsCode")) ? document.UserFields.GetValue<string>("CTSPWhsCode") : string.Empty;

                            if (string.IsNullOrEmpty(whsCode_User))
                            {
                                checkWhsCode = false;
                            }
                            else 
                            {
                                if (wConnection.BinEnabled(whsCode_User) &&
                                    document.UserFields.Exists(k => k.Name.EqualsICIC("CTSPBinCode")) &&
                                     string.IsNullOrEmpty(document.UserFields.GetValue<string>("CTSPBinCode"))
                                   )
                                {
                                    checkWhsCode = false;
                                }
                            }
                        }
                        // The new-SU wizard runs when details are not skipped or when the
                        // warehouse or bin is still missing; the WMSContentType header tells the
                        // client the body is a workflow.
                        if (!skipDetails || !checkWhsCode)
                        {
                            var workflow = StorageUnit.Manager.PrepareWorkFlowCreateNewSUINSUWitchSUWizard(wConnection, document, GetWorkflow, "0", "", sscc);
                            response.Content = new ObjectContent<Workflow>(workflow, new JsonMediaTypeFormatter());
                            response.Headers.Add("WMSContentType", "Workflow");
                            return response;
                        }

                        // The direct add returns the updated document inside its content, which is
                        // unwrapped and sent back; a null response or content falls through to the
                        // final check.
                        var responseAddNewItemSU = AddNewItemSU(document, "", "", sscc, "", "");
                        if(responseAddNewItemSU != null && responseAddNewItemSU.Content != null)
                        {
                            document = (BusinessItem.BusinessItem)((ObjectContent)responseAddNewItemSU.Content).Value;
                            response.Content = new ObjectContent<BusinessItem.BusinessItem>(document, new JsonMediaTypeFormatter());
                            return response;
                        }
                    }
                    // Nothing matched the scan, so the document is returned only if the default
                    // warehouse and bin step reported an SU assignment; otherwise the barcode is
                    // rejected.
                    if (assignSUToLine)
                    {
                        response.Content = new ObjectContent<BusinessItem.BusinessItem>(document, new JsonMediaTypeFormatter());
                        return response;
                    }
                    else
                        return ResponseTools.GetErrorResponse("Invalid barcode");
                }
                #endregion
            }
        }
    }
}
