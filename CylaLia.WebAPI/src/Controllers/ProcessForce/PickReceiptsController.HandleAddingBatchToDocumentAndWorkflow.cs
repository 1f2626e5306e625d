/*
 * Records a picked batch on a ProcessForce pick receipt and mirrors the result on the client-side
 * line. The PUT endpoint takes a header item and a batch item, validates quantity, batch number,
 * bin location and user fields, adds the item, and may run storage-unit actions. The private
 * helper either tops up an unreceipted picked line that already holds the same batch, or settles a
 * batch number, adds a new picked batch with bin allocations and user fields, and raises the
 * required line's picked quantity. Both update the passed business items in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Tools;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.ProcessForce.API.Generators;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.UDF;
using Newtonsoft.Json.Linq;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : BaseController
    {

        /// <summary>
        /// Works on two layers at once: the pick document and the client line with its sub-lines.
        /// subLineId reports which picked sub-line the batch went to.
        /// </summary>
        private void HandleAddingBatchToDocumentAndWorkflow(BusinessItem value, SubBusinessItemContainer line, IPickReceipt pick,
            string batchNumber, out int subLineId, bool automaticCreation = false)
        {
            var connection = Connection;
            var baseLineNum = line.GetValue<int>("LineNum");
            var requiredLine = pick.RequiredItems.Where(p => p.U_LineNum == baseLineNum).FirstOrDefault();
            HelperUDF.Manager.SaveUDFForPickReceiptLine(requiredLine, line.UserFields);
            var quantity = value.GetValue("Quantity", 0.0);
            var itemCode = value.GetValue<string>("ItemCode");
            // An existing picked line is reused only if it belongs to this required line, is not
            // flagged "Y" as receipted, and has the same item code and batch number, all compared
            // case-insensitively.
            var pickedLine = pick.PickedItems.FirstOrDefault(pl => pl.U_ReqItmLn == requiredLine.U_LineNum && !pl.U_Receipted.Equals("Y", StringComparison.InvariantCultureIgnoreCase) && pl.U_ItemCode.Equals(value["ItemCode"], StringComparison.InvariantCultureIgnoreCase) && pl.U_BnDistNumber.Equals(batchNumber, StringComparison.InvariantCultureIgnoreCase));
            var doNotGenBatchNumber = CustomConfiguration.ReadBoolValue("DoNotGenBatchOnPickReceiptOnSave");
            var overwriteBinAllocations = CustomConfiguration.ReadBoolValue("PFPickReceiptOverwriteAlreadyPickedBatchesBinAllocations");
            // Stays -1 when a new batch is added with automaticCreation set, because AddItemToLine
            // is then skipped.
            subLineId = -1;
            if (pickedLine != null)
            {
                subLineId = pickedLine.U_LineNum;
                var documentQuantity = line.GetValue<double>("Quantity");
                DocumentsTools.PFPickReceipt.Manager.SetQuantityAndBatchNumberForPickedAndRequiredLine(pickedLine, requiredLine, quantity, batchNumber, overwriteBinAllocations);
                DocumentsTools.PFPickReceipt.Manager.HandleBinAllocations(connection, pick, value, quantity, subLineId, overwriteBinAllocations);
                // The overwrite setting decides whether a rescan replaces or adds. For example, a
                // line quantity of 5 and a scan of 3 gives 8 when adding and 3 when overwriting.
                if(!overwriteBinAllocations)
                    line["Quantity"] += quantity;
                else
                    line["Quantity"] = quantity;

                var existingSubLine = line.SubLines.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(batchNumber)).FirstOrDefault();
                if (existingSubLine != null)
                {
                    if(!overwriteBinAllocations)
                        existingSubLine["Quantity"] += quantity;
                    else
                        existingSubLine["Quantity"] = quantity;
                }
                // Shown as picked over open quantity, both formatted with the quantity format, for
                // example "8/10".
                line["DisplayQty"] = string.Format("{0}/{1}", requiredLine.U_PickedQty.ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo), line["OpenQuantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));
                // The line counts as completed once the picked quantity reaches or passes the open
                // quantity.
                if (requiredLine.U_PickedQty >= line.GetValue<double>("OpenQuantity"))
                    line["Completed"] = "1";
                value["DistNumber"] = batchNumber;
                // The merge path returns here, so no batch is generated, no new picked line is
                // added and the custom-field workflow does not run.
                return;
            }

            var morDocNum = (long)line.Properties["MorDocNum"];
            var revision = line.GetValue("Revision", "");
            var revisionName = line.GetValue<string>("RevisionName");
            var docNum = (long)line.Properties["DocNum"];
            var classif = value.GetValue<string>("Classification");

            // For a line whose MorLineNum is 0 in a manual scan, the batch recorded at production
            // start for the order replaces the scanned number. This happens only when batch
            // generation is allowed and such a batch exists.
            if (line.GetValue<int>("MorLineNum") == 0 && !automaticCreation)
            {
                var MorDocEntry = value.GetValue<int>("MorDocEntry");
                var existingBatch = DocumentsTools.GetMORBatchAtProductionStart(connection, MorDocEntry);
                if (!string.IsNullOrEmpty(existingBatch) && !doNotGenBatchNumber)
                    batchNumber = existingBatch;
            }

            // A batch number is generated only when generation is enabled and no number came from
            // the scan or the production start.
            if (!doNotGenBatchNumber && string.IsNullOrEmpty(batchNumber))
            {
                BatchNumberGeneratedResults result = DocumentsTools.GenBatchNumber(connection, itemCode, classif, revision, revisionName, false, morDocNum.ToString(), docNum.ToString());
                batchNumber = result.DistNumber;
                value["DistNumber"] = batchNumber;
            }
            // The generator property details are fetched even when no number was generated,
            // because AddBatchToPickReceipt always takes them.
            Dictionary<string, Object> details = ProcessForceTools.Manager.GetBatchGeneratorPropertyDetails(
                connection.Token, itemCode, classif, revision, revisionName, morDocNum.ToString(), docNum.ToString());

            // A missing VendorMnfDate becomes default(DateTime) wrapped in a nullable, so a value
            // is always passed.
            DocumentsTools.PFPickReceipt.Manager.AddBatchToPickReceipt(pick, requiredLine.U_LineNum, details, itemCode, batchNumber, quantity,
                new DateTime?(value.GetValue("VendorMnfDate", default(DateTime))));
            // Passes -1 and false because this is a new batch line, so there is nothing to
            // overwrite.
            DocumentsTools.PFPickReceipt.Manager.HandleBinAllocations(connection, pick, value, quantity, -1, false);

            // Automatic creation changes only the document and leaves the client line and its
            // sub-lines as they are.
            if (!automaticCreation)
            {
                CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.AddItemToLine(connection, value, line, quantity, out subLineId);
                CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.UpdateLineQuantity(line, quantity);
            }

            HelperUDF.Manager.SaveUDFForBatchOrSerialWithPF(pick.PickedItems, value.UserFields);


            // Required batch custom fields for this transaction are checked first. They are then
            // mapped into a scratch sub-line whose properties and user fields are saved onto the
            // picked items.
            var wfReader = new CustomFieldWorkflowReader(
                connection,
                TransactionWMS.PFR,
                CustomFieldItemTypeEnum.Batch
            );
            wfReader.CheckRequiredFields(value);
            var sub = new SubBusinessItemContainer();
            wfReader.UpdateSubLine(connection, sub, value);
            HelperUDF.Manager.SaveUDFForBatchOrSerialWithPF(pick.PickedItems, sub.Properties);
            HelperUDF.Manager.SaveUDFForBatchOrSerialWithPF(pick.PickedItems, sub.UserFields);
            // On this path the picked quantity is raised here, so a scan of 3 on a required line
            // at 5 leaves it at 8.
            requiredLine.U_PickedQty += quantity;
            value["DistNumber"] = batchNumber;
        }

        [System.Web.Http.HttpPut, System.Web.Http.Route("api/PickReceipts/ProcessBatchManagedItemWorkflowAddBatchToPick")]
        public HttpResponseMessage ProcessItemWorkflowAddItemToPick(BusinessItemPlaceholder items, string printerName = "")
        {
            // Index 0 is the document item and index 1 is the scanned batch, so the placeholder
            // needs at least two items.
            BusinessItem b = items.BusinessItems[0];
            BusinessItem value = items.BusinessItems[1];
            string itemCode = value.GetValue<string>("ItemCode");
            double quantity = value.GetValue<double>("Quantity");
            string distNumber = value.GetValue<string>("DistNumber");
            var line = GetExistingLineFromDocument(items);
            this.ValidateQuantityAndDistNumber(b, value);
            this.ValidateBinLocation(b, value);
            UDFControllerTools.MapUdfShowedInMainToUdf(this.Connection, value, line, "@CT_PF_PRE1");
            CheckRequiredUDFWithPopUpTimerAndSimilarSapTransact(b, value, line);
            
            int subLineId;
            AddItemToDocument(value, itemCode, quantity, line, distNumber, out subLineId);
            // A non-empty SUAction on the scanned item is what triggers storage-unit processing.
            var distNumberChanged = !string.IsNullOrEmpty(value.GetValue<string>("SUAction"));
            if (distNumberChanged)
            {
                // A SUAction stored on the matching document child, found by item code and
                // LineNum, takes precedence over the scanned item's value.
                SubBusinessItemContainer subLine = b.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").Equals(value.GetValue<string>("ItemCode"), StringComparison.InvariantCultureIgnoreCase) &&
                                                                     k.GetValue<int>("LineNum").Equals(value.GetValue<int>("LineNum"))).FirstOrDefault();
                if (subLine != null && subLine.Properties.Exists(k => k.Name.Equals("SUAction", StringComparison.InvariantCultureIgnoreCase)))
                    value["SUAction"] = subLine["SUAction"];

                ProcessSUAction(items, line, subLineId);
                SetQuantityDisplayedForLineAfterAddingSU(b, value, line);
            }
            b["AllowLastEntryDelete"] = true;
            b["DocumentLastBatch"] = distNumber;
            // Each call appends "DocEntry;" to the header, building a semicolon-separated list of
            // document entries.
            b["LastDocEntry"] += value.GetValue<int>("DocEntry") + ";";

            return ResponseTools.GetResponse(b, HttpStatusCode.OK);
        }

        
    }
}
