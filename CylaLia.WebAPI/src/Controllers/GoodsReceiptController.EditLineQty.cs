/*
 * Changes the quantity of one batch or serial sub-line in a goods receipt and returns the whole
 * updated receipt as JSON. The request body holds the receipt first and the edited line second;
 * the handler finds the receipt line by WMSLineNum, then its sub-line and bin allocation by
 * LineId. A zero quantity first returns a confirmation question, then removes the sub-line once
 * the call is repeated with ignoreQuestion set. A positive quantity updates the sub-line in place,
 * or rebuilds it for catch-weight items. All later steps (custom fields, checkpoint validation,
 * quantity totals) work on the same receipt object before it is serialized.
 */
using CylaLia.Base.CatchWeight;
using System;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.UDF;
using CylaLia.Base.CheckPointValidation;
using System.Web.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using Exception = System.Exception;
using HttpGetAttribute = System.Web.Http.HttpGetAttribute;
using HttpPutAttribute = System.Web.Http.HttpPutAttribute;
using RouteAttribute = System.Web.Http.RouteAttribute;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {

        [Route("api/GoodsReceipt/EditLineQty")]
        [HttpPut]
        public HttpResponseMessage EditLineQty([FromBody] BusinessItemPlaceholder value, bool ignoreQuestion = false, string printerName = "")
        {
            var connection = Request.GetWMSConnection();
            // Index 0 is the receipt and index 1 is the edited line, so the body must carry both
            // in this order.
            var businessItem = value.BusinessItems[0];
            var item = value.BusinessItems[1];
            string itemCode = item["ItemCode"];
            int subLineNum = item.Header["SubLineNum"];
            string itemType = item.Header["Type"];
            var isCatchWeightItem = connection.IsCatchWeightItem(itemCode);
            var batchSubLine = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]);
            // The sub-line and the bin allocation below both share the edited sub-line's LineId,
            // which ties them to the same entry.
            var serialSubLine = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]).SubLines.FirstOrDefault(prp => prp["LineId"] == subLineNum);
            var batchBinSubLine = businessItem.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]).BinAllocations.FirstOrDefault(prp => prp["LineId"] == subLineNum);
            double qty = item["Quantity"];
            // Taken before the sub-line is overwritten, so it holds the change: an old sub-line
            // quantity of 5 with a new quantity of 3 gives -2.
            double difference = qty - serialSubLine["Quantity"];

            var response = new HttpResponseMessage(HttpStatusCode.OK);

            #region Confirmation question

            // The client is expected to repeat the request with ignoreQuestion=true after the user
            // agrees; until then nothing is changed.
            if (qty == 0 && !ignoreQuestion)
            {
                string message = Translator.Translate(string.Format("Are you sure to delete batch '{0}' from the list ?", item["DistNumber"]));
                var no = Translator.Translate("No");
                var yes = Translator.Translate("yes");
                return ResponseTools.GetConfirmationResponse(message, yes, no);
            }

            #endregion Confirmation question

            #region Bindin Updating

            if (qty > 0)
            {
                // UDF auto-selection and the required-UDF check run only when the sub-line is
                // kept, not when it is removed.
                UDFAutoSelectManager.Manager.Execute(Request, connection, businessItem, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.GoodsReceiptQuery, batchSubLine);
                HelperUDF.Manager.CheckRequiredUDF(connection, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.GoodsReceiptQuery, batchSubLine);

                if (isCatchWeightItem)
                {
                    // For catch-weight items the old allocation and sub-line are dropped, and
                    // AddSubLineReceiptTransaction builds the replacement, with AddNewSubLine
                    // passed in as the callback that creates it.
                    batchSubLine.BinAllocations.Remove(batchBinSubLine);
                    batchSubLine.SubLines.Remove(serialSubLine);
                    CatchWeightManager.Manager.AddSubLineReceiptTransaction(connection, businessItem, item, batchSubLine, AddNewSubLine, printerName, Translator);
                }
                else
                {
                    serialSubLine["Quantity"] = qty;
                    serialSubLine["DisplayQty"] = qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);

                    // Bin data is touched only when the item is bin-enabled and a bin code was
                    // sent; otherwise only the quantity changes.
                    if (item["BinEnabled"] && !string.IsNullOrEmpty(item["BinCode"]))
                    {
                        var binAbsEntry = connection.BinAbsEntry(item.Header.GetValue<string>("BinCode"), item.Header.GetValue<string>("WhsCode"));
                        // An existing allocation is rewritten with the new quantity and bin, and
                        // the sub-line's Location is kept in step with it.
                        if (batchBinSubLine != null)
                        {
                            batchBinSubLine["Quantity"] = qty;
                            batchBinSubLine["BinAbsEntry"] = binAbsEntry;
                            batchBinSubLine["BinCode"] = item["BinCode"];
                            serialSubLine["Location"] = item["BinCode"];
                            serialSubLine["BinAbsEntry"] = binAbsEntry;
                        }
                        else
                        {
                            // Without an existing allocation, one is created only when bin
                            // selection is shown; it reuses the sub-line's LineId so later edits
                            // can find it.
                            if (item["ShowBinSelection"])
                            {
                                var binAllocationSubLine = new SubBusinessItemContainer();
                                binAllocationSubLine["Quantity"] = qty;
                                binAllocationSubLine["LineId"] = subLineNum;
                                binAllocationSubLine["BinAbsEntry"] = binAbsEntry;
                                binAllocationSubLine["BinCode"] = item["BinCode"];
                                batchSubLine.BinAllocations.Add(binAllocationSubLine);
                                serialSubLine["Location"] = binAllocationSubLine["BinCode"];
                            }
                        }
                    }
                }
            }
            else // Batch Item has been removed
            {
                batchSubLine.BinAllocations.Remove(batchBinSubLine);
                batchSubLine.SubLines.Remove(serialSubLine);
            }

            // Batch ("BN") and serial ("SN") items run the same custom-field checks and updates
            // with the matching field type; other types skip this step.
            if (itemType.Equals("BN"))
            {
                var reader = new CustomFieldWorkflowReader(connection, TransactionWMS.GoodsReceipt, CustomFieldItemTypeEnum.Batch);
                reader.CheckRequiredFields(item);
                reader.UpdateSubLine(connection, serialSubLine, item);
            }
            else if (itemType.Equals("SN"))
            {
                var reader = new CustomFieldWorkflowReader(connection, TransactionWMS.GoodsReceipt, CustomFieldItemTypeEnum.Serial);
                reader.CheckRequiredFields(item);
                reader.UpdateSubLine(connection, serialSubLine, item);
            }

            // Moves the line total by the same amount as the sub-line: a line quantity of 10 with
            // a difference of -2 becomes 8. On removal, qty is 0, so the whole old sub-line
            // quantity is subtracted.
            batchSubLine["Quantity"] += difference;

            #endregion Bindin Updating

            #region CheckPoint Validation

            // The checkpoint type comes from the item type, and the transaction argument is the
            // enum's default value.
            CheckPointValidationManager.Manager.ExecuteValidation(connection, Request, default(TransactionWMS), CheckPointValidationManager.Manager.GetCheckPointPickedType(itemType), businessItem, item, batchSubLine, batchSubLine.UserFields);

            #endregion CheckPoint Validation

            // Runs after all sub-line changes, so the quantity it sets reflects the edited
            // receipt.
            var helper = new HelperQty(businessItem, batchSubLine.Properties, Connection, item["ItemCode"], item["WMSLineNum"]);
            helper.SetQuantityProperty();

            response.Content = new ObjectContent<BusinessItem>(businessItem, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
