/*
 * Auto-creates a requested number of batch or serial entries for one goods receipt line and
 * returns the updated document as JSON. The posted placeholder holds the document header and the
 * item being created. The action rejects bad quantities, checks open quantity, expiry date and
 * over-receipt against the base document, then passes the whole placeholder to the batch or serial
 * generator with ProcessItemWorkflow as the callback. Afterwards it finds the document line again,
 * may switch to the matching line inside a license plate, runs checkpoint validation and
 * recalculates quantities through HelperQty before setting title info.
 */
using CylaLia.Base;
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.PopUpOptions;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using Force.DeepCloner;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using BatchGenerator = CylaLia.Base.Tools.BatchTools.Generator;
using SerialGenerator = CylaLia.Base.Tools.SerialTools.Generator;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/GoodsReceiptPO/DoAutomaticCreation")]
        public HttpResponseMessage DoAutomaticCreation(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;

            // Index 0 is read as the document header and index 1 as the item being created, so the
            // placeholder must carry at least two entries.
            var docHeader = items.BusinessItems[0];
            var item = items.BusinessItems[1];
            SubBusinessItemContainer docLine = null;

            if (item.Header["Quantity"] <= 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("Quantity must be greater than zero"));
            if (item.Header["NoOfCreate"] <= 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("No. Of Create must be greater than zero"));

            // The open-quantity cap applies only to the GoodsReceiptPOItem workflow when the
            // header has BaseDocumentType equal to 18.
            if (item.WorkflowID.Equals("GoodsReceiptPOItem", System.StringComparison.InvariantCultureIgnoreCase) &&
                (docHeader.Header.Any(k => k.Name.Equals("BaseDocumentType")) && docHeader.Header["BaseDocumentType"] == 18))
            {
                var quantityPerPallet = 0d;
                // The quantity already on the item is the sum of Quantity over every property in
                // its first child collection, or zero when there are no children.
                if (item.Childs.Count > 0)
                    quantityPerPallet = item.Childs[0].Properties.Sum(prp => (double)prp.Properties["Quantity"]);

                // Existing quantity plus NoOfCreate times Quantity may not exceed OpenQuantity;
                // for example 5 + 3 × 10 = 35 against an OpenQuantity of 30 returns an error.
                if (quantityPerPallet + (double)item["NoOfCreate"] * (double)item.Header["Quantity"] > (double)item.Header["OpenQuantity"])
                    return ResponseTools.GetErrorResponse(Translator.Translate(string.Format("Quantity must be less or equal to {0}", item.Header["OpenQuantity"])));
            }
            int wmsLineNum = item["WMSLineNum"];
            var itemCode = (string)item["ItemCode"];
            var serTypeStr = (string)item["Type"];
            var uom = (string)item["UoM"];
            var classification = (string)item["Classification"];
            var revision = (string)item["Revision"];
            var revisionName = (string)item["RevisionName"];
            // NoOfCreate is read as a double and truncated, so 2.7 becomes 2 entries.
            var count = (int)item.Header.GetValue<double>("NoOfCreate");
            // Expiry validation runs only when the item has an ExpDate property, and a non-OK
            // result is returned to the caller as is, with ignoreQuestion forwarded.
            if (item.Header.Exists(prp => prp.Name.Equals("ExpDate", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                var validationResult = PopUpAction.Manager.ValidationExpiryDateItem(connection, TransactionWMS.None, item, ignoreQuestion);
                if (!validationResult.StatusOK)
                    return validationResult.MessageReturn;
            }

            if (docHeader.Childs != null && docHeader.Childs.Count > 0)
            {
                // The document line is matched to the item by WMSLineNum.
                docLine = docHeader.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);

                // For a base-document line that still has open quantity, the projected line total
                // is checked against UpQty; for example a line Quantity of 4 plus 2 × 3 gives 10.
                if (docHeader["BaseDocumentType"] > 0 && docLine != null && docLine["OpenQuantity"] > 0)
                {
                    PopUpOptionsMessage upQtyResult = PopUpAction.Manager.ValidationUpQtyFromBaseDocument(
                        connection,
                        TransactionWMS.None,
                        ignoreQuestion,
                        docLine["UpQty"],
                        docLine.Properties["Quantity"] + item.Header["Quantity"] * item.Header["NoOfCreate"]);
                    if (!upQtyResult.StatusOK)
                        return upQtyResult.MessageReturn;
                }
            }

            // Type "BN" selects batch generation, which also receives the revision fields, and any
            // other Type goes to serial generation; both work on the same items placeholder under
            // the request's lock object.
            if (serTypeStr.Equals("BN"))
                BatchGenerator.Manager.GenerateBatchNumberAutoCreation(
                    connection,
                    BaseController.LockObject(Request),
                    items,
                    true,
                    ProcessItemWorkflow,
                    itemCode,
                    count,
                    classification,
                    revision,
                    revisionName,
                    printerName: printerName);
            else
                SerialGenerator.Manager.GenerateSerialNumberAutoCreation(
                    connection,
                    BaseController.LockObject(Request),
                    items,
                    true,
                    ProcessItemWorkflow,
                    itemCode,
                    count,
                    classification,
                    printerName);
            
            // The line is looked up again after generation, which works on the same items. Unlike
            // the earlier lookup, Childs is not guarded here, and originalLine keeps a reference
            // to the document-level line.
            docLine = docHeader.Childs[0].Properties.FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum);
            var originalLine = docLine;
            
            // With an enabled area and a non-empty EnableAreaCode, serialized items are rejected
            // when serialization is installed. docLine is then redirected to the line with the
            // same WMSLineNum inside the license plate found for that code, if one exists.
            if (docHeader.Header.Exists(k => k.Name.EqualsICIC("EnableArea")) && docHeader.Header["EnableArea"] && docHeader.Header.Exists(k => k.Name.EqualsICIC("EnableAreaCode")) && !string.IsNullOrEmpty(docHeader.Header["EnableAreaCode"]))
            {
                if (connection.IsSerializationInstalled && connection.IsSerializedItem(docLine.GetValue<string>("ItemCode")))
                    return ResponseTools.GetErrorResponse(Translator.Translate("Serialization item is not supported in New SU"));
                LicensePlate findedLPPallet = DocumentsTools.FindLicencePlate(docHeader, docHeader.Header.GetValue<string>("EnableAreaCode"));

                if (findedLPPallet != null)
                {
                    var findedLine = findedLPPallet.Childs[0].Properties.Where(k => k.GetValue<int>("WMSLineNum") == docLine.GetValue<int>("WMSLineNum")).FirstOrDefault();
                    if (findedLine != null)
                        docLine = findedLine;
                }
            }
            
            // Checkpoint validation sees docLine, which may be the license-plate line rather than
            // the document line.
            CheckPointValidationManager.Manager.ExecuteValidation(connection,
                    Request,
                    TransactionWMS.None,
                    CheckPointValidationManager.Manager.GetCheckPointPickedType(serTypeStr),
                    docHeader,
                    null,
                    docLine,
                    null);

            // The Completed flag is captured before quantities are recalculated so that a change
            // to completed can be detected afterwards.
            bool updateCompleted = originalLine.Properties["Completed"] == "1";
            SUTools suTools = new SUTools();

            // The first recalculation works on the document-level line against all of the
            // document's license plates.
            var helper = new HelperQty(
                    docHeader,
                    originalLine.Properties,
                    connection,
                    item["ItemCode"],
                    wmsLineNum,
                    docHeader.LicensePlates,
                    uom: uom,
                    useWMSLineNumInSU: true,
                    doNotUseSelected: true);
            helper.SetQuantityProperty();

            helper.SetQuantityInSU();

            // Extra field values of docLine are saved before LoadExtraFieldsValueToLine overwrites
            // them, falling back to an empty string when the property is absent.
            object extraFieldOne = docLine.Properties.Exists(k => k.Name.EqualsICIC("ExtraFieldOne")) ? (object)docLine.Properties["ExtraFieldOne"] : string.Empty;
            object extraFieldTwo = docLine.Properties.Exists(k => k.Name.EqualsICIC("ExtraFieldTwo")) ? (object)docLine.Properties["ExtraFieldTwo"] : string.Empty;
            ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GoodsReceiptPO, docHeader, docLine, connection);

            // The line moves to the bottom only when it changed from not completed to completed
            // during this request.
            if (!updateCompleted && originalLine.Properties["Completed"] == "1")
                DocumentsTools.MoveItemToBottom(docHeader, originalLine);

            // When docLine is a license-plate line, the freshly loaded extra fields are copied to
            // the document line and the license-plate line gets its previous values back.
            if (!originalLine.Equals(docLine))
            {
                originalLine.Properties["ExtraFieldOne"] = docLine.Properties["ExtraFieldOne"];
                originalLine.Properties["ExtraFieldTwo"] = docLine.Properties["ExtraFieldTwo"];
               
                docLine.Properties["ExtraFieldOne"] = extraFieldOne;
                docLine.Properties["ExtraFieldTwo"] = extraFieldTwo;
               
                // The plate to recalculate comes from the item's SUCode, or else from the header's
                // EnableAreaCode; with neither, all document plates are used.
                string enableAreaCode = item.GetValue("SUCode", string.Empty);
                if (string.IsNullOrEmpty(enableAreaCode) && docHeader.Header.Exists(k => k.Name.EqualsICIC("EnableAreaCode")))
                {
                    enableAreaCode = (string)docHeader["EnableAreaCode"];
                }

                List<LicensePlate> lp;

                if (string.IsNullOrEmpty(enableAreaCode))
                    lp = docHeader.LicensePlates.ToList();
                else
                {
                    lp = new List<LicensePlate>();
                    lp.Add(DocumentsTools.FindLicencePlate(docHeader, enableAreaCode).DeepClone());
                }

                // The list is deep-cloned before nested plates are cleared from its first element,
                // so the document's own plates keep their children.
                lp = lp.DeepClone();
                lp.FirstOrDefault().LicensePlates.Clear();

                // The second recalculation targets the license-plate line, counting only
                // quantities held in storage units.
                helper = new HelperQty(
                    docHeader,
                    docLine.Properties,
                    connection,
                    item["ItemCode"],
                    wmsLineNum,
                    suTools.GetLicensePlateFromShortValue(connection, lp, true),
                    uom: uom,
                    doNotUseQtyWithoutSU: true,
                    useWMSLineNumInSU: true,
                    doNotUseSelected: true);

                helper.SetQuantityProperty();
            }

            // Title info is refreshed last so it reflects all quantity changes before the header
            // is serialized as the response body.
            DocumentsTools.SetTitleInfo(docHeader);

            result.Content = new ObjectContent<BusinessItem>(docHeader, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
