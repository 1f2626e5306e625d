/*
 * Edits the quantity of one received batch or serial sub-line on a production receipt document
 * held by the client, then returns the updated document as JSON. The request carries two business
 * items: the document itself and a pick-list item. The pick-list item names the document line
 * (WMSLineNum), the sub-line (SubLineNum), its new quantity and its bin data. A zero quantity
 * first returns a yes/no confirmation. Once confirmed, or for a negative quantity, the sub-line
 * and its bin allocation are removed; a positive quantity updates them. The line total then moves
 * by the difference, and custom-field, checkpoint and quantity helpers run on the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions.Http;
using System.Net.Http;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.CheckPointValidation;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.UDF;
using CylaLia.Base.CatchWeight;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Base;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class SAPProductionReceiptController : BaseController
    {

        /// <summary>
        /// When ignoreQuestion is false, a zero quantity stops at the confirmation and leaves the
        /// document untouched; printerName is only passed on for catch-weight items.
        /// </summary>
        [HttpPut]
        [Route("api/SAPProductionReceipt/EditLineQty")]
        public HttpResponseMessage EditLineQty(BusinessItemPlaceholder value, bool ignoreQuestion = false, string printerName = "")
        {
            var conn = Request.GetWMSConnection();

            var businessItem = value.BusinessItems[0];

            var pickListItem = value.BusinessItems[1];

            string ItemCode = pickListItem["ItemCode"];

            int subLineNum = pickListItem.Header["SubLineNum"];

            string type = pickListItem.Header["Type"];


            bool isCatchWeightItem = ItemsExtensions.IsCatchWeightItem(conn, ItemCode);

            // The document line, the sub-line and the bin allocation are all found under the first
            // child collection by WMSLineNum; the sub-line and the bin allocation share the LineId
            // that the pick-list header gives as SubLineNum.
            var subLine = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == pickListItem["WMSLineNum"]);

            var childLine = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == pickListItem["WMSLineNum"])
                        .SubLines.FirstOrDefault(prp => prp["LineId"] == subLineNum);

            var binAllocation = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == pickListItem["WMSLineNum"])
                        .BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLineNum);



            double qty = pickListItem["Quantity"];

            // Despite its name, this is the change in quantity, not the previous one: new 5 over a
            // stored 3 gives 2, and new 0 over a stored 3 gives -3. It is added to the line total
            // further down.
            double oldQty = qty - childLine["Quantity"];

            // The translated yes/no strings go out with the question; nothing below runs on this
            // path.
            if (qty == 0 && !ignoreQuestion)
            {
                string message = Translator.Translate(String.Format("Are you sure to delete batch '{0}' from the list ?", pickListItem["DistNumber"]));
                var noStr = Translator.Translate("No");
                var yesStr = Translator.Translate("yes");

                return ResponseTools.GetConfirmationResponse(message, yesStr, noStr);
            }

            if (qty > 0)
            {
                // The check is optional and compares as decimal: a line at 8 with 10 open and a
                // change of 3 gives 11 > 10 and throws.
                if (CustomConfiguration.ReadBoolValue("ProductionReceiptDoNotAllowQtyMoreThanOnOrder"))
                    if ((decimal)(oldQty + subLine["Quantity"]) > (decimal)subLine["OpenQuantity"])
                        throw new Exception(Translator.Translate("Cannot receipt more than planned"));


                // UDF values are auto-filled on the document line before the required-UDF check,
                // so filled values count as present.
                UDFAutoSelectManager.Manager.Execute(this.Request, conn, businessItem, UDFConfigReader.ConfigTransactionType.ProductionReceipt, subLine);

                HelperUDF.Manager.CheckRequiredUDF(conn, UDFConfigReader.ConfigTransactionType.ProductionReceipt, subLine);


                if (isCatchWeightItem)
                {
                    // For catch-weight items the old sub-line and allocation are dropped and the
                    // receipt helper builds a replacement through AddNewSubLine, instead of
                    // editing them in place.
                    subLine.BinAllocations.Remove(binAllocation);
                    subLine.SubLines.Remove(childLine);

                    CatchWeightManager.Manager.AddSubLineReceiptTransaction(conn, businessItem, pickListItem, subLine, AddNewSubLine, printerName, Translator);
                }
                else
                {
                    childLine["Quantity"] = qty;
                    childLine["DisplayQty"] = qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);

                    // A bin is written only when bins are enabled and a bin code is given;
                    // otherwise just the quantity changes.
                    var binCode = pickListItem["BinEnabled"] && !String.IsNullOrEmpty(pickListItem["BinCode"]);

                    if (binCode)
                    {
                        var binAbsEntry = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinAbsEntry(conn, pickListItem.Header.GetValue<string>("BinCode"), pickListItem.Header.GetValue<string>("WhsCode"));

                        if (binAllocation != null)
                        {
                            binAllocation["Quantity"] = qty;
                            binAllocation["BinAbsEntry"] = binAbsEntry;
                            binAllocation["BinCode"] = pickListItem["BinCode"];
                            childLine["Location"] = pickListItem["BinCode"];
                            childLine["BinAbsEntry"] = binAbsEntry;
                        }
                        else
                        {
                            // With no existing allocation, one is added only when bin selection is
                            // shown, keyed by the same LineId so later edits find it.
                            if (pickListItem["ShowBinSelection"])
                            {
                                var newBinAllocation = new SubBusinessItemContainer();
                                newBinAllocation["Quantity"] = qty;
                                newBinAllocation["LineId"] = subLineNum;
                                newBinAllocation["BinAbsEntry"] = binAbsEntry;
                                newBinAllocation["BinCode"] = pickListItem["BinCode"];

                                subLine.BinAllocations.Add(newBinAllocation);
                                childLine["Location"] = newBinAllocation["BinCode"];
                            }

                        }
                    }
                }
            }
            else
            {
                // Reached for a zero quantity after confirmation and for negative quantities; the
                // change computed earlier then subtracts the whole stored quantity from the line.
                subLine.BinAllocations.Remove(binAllocation);
                subLine.SubLines.Remove(childLine);
            }



            // Batch (BN) and serial (SN) types read custom fields for their own transaction kind;
            // required fields are checked on the pick-list item before they are copied onto the
            // sub-line.
            if (type.Equals("BN"))
            {
                CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader customFieldReader = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(conn, CylaLia.Tools.Documents.TransactionWMS.TPT1, CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.BatchTransactions);

                customFieldReader.CheckRequiredFields(pickListItem);
                customFieldReader.UpdateSubLine(conn, childLine, pickListItem);
            }
            else if (type.Equals("SN"))
            {
                CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader customFieldReader = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(conn, CylaLia.Tools.Documents.TransactionWMS.TPT1, CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.SerialTransactions);

                customFieldReader.CheckRequiredFields(pickListItem);
                customFieldReader.UpdateSubLine(conn, childLine, pickListItem);
            }

            // Add real value
            subLine["Quantity"] += oldQty;

            // Checkpoint validation runs after the line total is updated, so it sees the new
            // quantity.
            CheckPointValidationManager.Manager.ExecuteValidation(conn, Request, TransactionWMS.TPT1, CheckPointValidationManager.Manager.GetCheckPointPickedType(type),
                                                                  businessItem, pickListItem, subLine, subLine.UserFields);

            // HelperQty recalculates the quantity properties of the document line from its updated
            // properties.
            var result = new HelperQty(businessItem, subLine.Properties, Connection, pickListItem["ItemCode"], pickListItem["WMSLineNum"]);
            result.SetQuantityProperty();

            var msg = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            msg.Content = new ObjectContent<BusinessItem>(businessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return msg;
        }

    }
}
