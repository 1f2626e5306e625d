/*
 * Serves the pick receipt screens that handle storage units (license plates) and scanned batch
 * values, building workflow responses and messages from the posted business item.
 * SelectByMorDocEntry resolves a scanned value to a manufacturing order, either directly or
 * through pick receipt batch lines, then opens the "pickitem" workflow for the matching line with
 * the batch and quantity prefilled. SUDetails and SaveSUDetails form a pair: the first shows the
 * first license plate in an XML-defined workflow, and the second copies the entered weights and
 * SSCC back onto that plate. DoSUActionBeforePickItem applies a configured storage unit action
 * before picking, and ShowMessageAfterUpdate words the final confirmation.
 */
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Managers;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : CylaLia.Base.BaseController
    {
        private HttpResponseMessage SelectByMorDocEntry(BusinessItem value, string scannerValue, double quantity)
        {
            // Single quotes are doubled because the value is placed inside a quoted SQL literal; a
            // null scanner value stays null.
            var safeScannerValue = scannerValue == null ? null : scannerValue.Replace("'", "''");
            var morDocEntry = Connection.ExecuteScalar<int>(string.Format("SELECT T0.\"DocEntry\" FROM \"@CT_PF_OMOR\" T0 WHERE T0.\"U_DistNumber\" = '{0}'", safeScannerValue));
            var pickEntry = -1;
            var pickLineNum = -1;

            // A result of 0 means no order carries this distribution number, so the value is
            // looked up as a batch on pick receipt lines instead, which also yields the pick entry
            // and line.
            if (morDocEntry == 0)
            {
                int rowCount = 0;
                // PRE3 links a requested item line (PRE1) to a pick item line (PRE2); only the
                // first returned row is used.
                var list = Connection.ExecuteList(string.Format(@"SELECT DISTINCT T1.""DocEntry"", T1.""U_LineNum"", T1.""U_BaseEntry"" FROM ""@CT_PF_OPRE"" T0 INNER JOIN ""@CT_PF_PRE1"" T1 ON T0.""DocEntry"" = T1.""DocEntry"" INNER JOIN ""@CT_PF_PRE2"" T2 ON T0.""DocEntry"" = T2.""DocEntry"" INNER JOIN ""@CT_PF_PRE3"" T3 ON T0.""DocEntry"" = T3.""DocEntry"" AND T1.""U_LineNum"" = T3.""U_ReqItemLineNo"" AND T2.""U_LineNum"" = T3.""U_PickItemLineNo"" WHERE T2.""U_BnDistNumber"" = '{0}'", safeScannerValue), ref rowCount);
                if (list.Count > 0)
                {
                    morDocEntry = (int)list[0].Header["U_BaseEntry"];
                    pickEntry = (int)list[0].Header["DocEntry"];
                    pickLineNum = (int)list[0].Header["U_LineNum"];
                }
            }

            // Both lookups failed (or gave a non-positive entry), so the client gets an empty
            // response rather than an error.
            if (morDocEntry <= 0)
                return ResponseTools.GetNoContentResponse();

            var morLineNum = value.Childs[0].Properties.FirstOrDefault(pr => pr["DocEntry"] == pickEntry && pr["LineNum"] == pickLineNum);
            if (morLineNum == null)
                morLineNum = value.Childs[0].Properties.FirstOrDefault(pr => pr["MorDocEntry"] == morDocEntry && pr["MorLineNum"] == 0);

            if (morLineNum != null)
            {
                // The workflow object inside the returned content is changed in place, so the
                // edits below reach the client in this same response.
                HttpResponseMessage response = Workflow(value, "pickitem", morLineNum.GetValue<int>("WMSLineNum"), "", "", value.Header.GetValue<bool>("EnableTimer"));
                var workflowContent = response.Content as ObjectContent<Workflow>;
                var workflow = workflowContent.Value as Workflow;
                workflow.DataBinding.Object["DistNumber"] = scannerValue;
                // The batch comes from the scan, so its field is locked while the line stays
                // editable.
                workflow.DataBinding.Object["EditableBatchField"] = false;
                workflow.DataBinding.Object["EditLine"] = true;
                workflow.DataBinding.Object["Quantity"] = quantity;
                return response;
            }
            else
            {
                return ResponseTools.GetErrorResponse("This MOR was not found on pick receipt");
            }
        }

        [HttpPut]
        [Route("api/PickReceipts/SUDetails", Name = "SUDetails")]
        public HttpResponseMessage SUDetails(BusinessItem value)
        {
            // A storage unit must already exist on the item; only the first license plate is
            // shown.
            if (!value.LicensePlates.Any())
            {
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse("SU not created");
            }
            // The SUDetails.xml workflow definition is read from the workflow folder under
            // PFPickReceipt.
            string fileName = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(10, 10), "PFPickReceipt/SUDetails.xml");
            var workflow = new Workflow();
            using (XmlReader reader = XmlReader.Create(fileName))
            {
                var lpl = value.LicensePlates.FirstOrDefault();
                lpl["ShowSSCC"] = true;
                lpl["TransactionWMS"] = TransactionWMS.ReceiptToProduction;
                ICustomConfigReaderDB reader2 = CustomConfigurationManager.GetReader(Connection);
                lpl["ShowPrintButton"] = reader2.ReadBoolValue("CommonShowPrintngButtons");
                // The deserialized workflow is bound to the plate itself, so the flags set above
                // travel with the data.
                workflow = (Workflow)serWorkflow.Deserialize(reader);
                workflow.DataBinding.Object = lpl;
            }
            WorkflowTranslator.TranslateWorkflow(workflow, Translator);
            return CylaLia.WebAPI.Tools.ResponseTools.GetWorkflowResponse(workflow);
        }

        [HttpPut]
        [Route("api/PickReceipts/SaveSUDetails", Name = "SaveSUDetails")]
        public HttpResponseMessage SaveSUDetails(BusinessItemPlaceholder items)
        {
            // The placeholder must hold the entered values at index 0 and the receipt item at
            // index 1; First throws if the item has no license plate.
            var instruction = items.BusinessItems[0];
            var item = items.BusinessItems[1];
            var lpl = item.LicensePlates.First();
            lpl["GrossWgt"] = instruction["GrossWgt"];
            lpl["NetWgt"] = instruction["NetWgt"];
            lpl["SSCC"] = instruction["SSCC"];
            return ResponseTools.GetResponse(item);
        }


        [HttpPut]
        [Route("api/PickReceipts/DoSUActionBeforePickItem")]
        public HttpResponseMessage DoSUActionBeforePickItem(BusinessItem value, int wmsLineNum)
        {
            value["WMSLineNum"] = wmsLineNum;
            // When SkipSUOptions is absent or false, the item returns with only WMSLineNum set,
            // leaving the storage unit choice to the user.
            if (!value.GetValue<bool>("SkipSUOptions", false))
            {
                return ResponseTools.GetResponse(value);
            }
            // Enum values not handled below leave the item unchanged apart from WMSLineNum.
            var action = this.CustomConfiguration.ReadEnumValue<PFPickReceiptSUDefaultAction>("PFPickReceiptSUDefaultAction");
            switch (action)
            {
                case PFPickReceiptSUDefaultAction.MakeStatusActive:
                    ChangeSUStatusToProduction(value);
                    break;
                case PFPickReceiptSUDefaultAction.MakeStatusActiveAndSaveTemplate:
                    ChangeSUStatusToProduction(value);
                    // After the status change, the first plate with status "O" that is not yet in
                    // the database is saved as a temporary plate and its status is set to "O"
                    // again.
                    var newLpl = value.LicensePlates.FirstOrDefault(lpl => lpl.GetValue<string>("Status").Equals("O", StringComparison.InvariantCultureIgnoreCase));
                    if (newLpl != null && newLpl["InDb"] != true)
                    {
                        LicensePlateManager.SaveTmpLpl(this.Connection, newLpl);
                        newLpl["Status"] = "O";
                    }
                    break;
                case PFPickReceiptSUDefaultAction.DoNotChangeStatus:
                    // The license plate is not changed; it is only disabled for the following
                    // steps.
                    value["LplEnabled"] = false;
                    break;
            }
            return ResponseTools.GetResponse(value);
        }

        [HttpPut]
        [Route("api/PickReceipts/ShowMessageAfterUpdate")]
        public HttpResponseMessage ShowMessageAfterUpdate(BusinessItem value)
        {
            // LastDocEntry holds semicolon-separated entries; the trailing separator is removed
            // first, so "12;13;" becomes "12;13".
            string lastDocEntry = value.GetValue<string>("LastDocEntry").TrimEnd(';');
            string message = "";
            if (CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(this.Connection))
            {
                // Continuing the example, "12;13" splits into two entries and is shown as "12, 13"
                // in the plural message; a single entry uses the singular text.
                var lastIds = lastDocEntry.Split(';').ToList();
                if (lastIds.Count > 1)
                {
                    lastDocEntry = string.Join(", ", lastIds);
                    message = string.Format(Translator.Translate("Production receipts {0} were successfully created"), lastDocEntry);
                }
                else
                {
                    message = string.Format(Translator.Translate("Production receipt {0} was successfully created"), lastDocEntry);
                }
            }
            else
            {
                // Without automatic receipts, the entries are shown as they were stored, only
                // trimmed.
                message = string.Format(Translator.Translate("Pick Receipt {0} was successfully updated"), lastDocEntry);
            }
            return ResponseTools.GetMessageAndContinueResponse(message);
        }
    }
}
