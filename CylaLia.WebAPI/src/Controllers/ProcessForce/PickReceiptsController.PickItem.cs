/*
 * Records picks against a ProcessForce pick receipt from scanned or entered line data.
 * HandleAddingItemToDocumentAndWorkflow takes one scanned value, adds it to the pick receipt and
 * the line, and updates the line's running quantity, completion flag and display text. PickItem
 * posts a whole line at once and picks batch, serial or plain handling from the item's manage
 * type. Both methods find the required item by the line's LineNum and increase its U_PickedQty.
 * GetChildsLine packs a line's sublines into a BinData child item tagged with the parent id.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Tools.WMSConfiguration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Adds one scanned value to the pick receipt and the line. Only the types None and SN
        /// reach the pick receipt here. Any other type skips both branches and only gets the line
        /// totals, UDFs and bin allocations below. With automaticCreation, the line's Quantity is
        /// kept and a serial is not added to the line as a sub line.
        /// </summary>
        private void HandleAddingItemToDocumentAndWorkflow(Model.BusinessItem.BusinessItem parent, Model.BusinessItem.BusinessItem value, Model.BusinessItem.SubBusinessItemContainer line, IPickReceipt pick, string distNumber, out double pickedQuantity, out int subLineId, bool automaticCreation = false)
        {
            subLineId = -1;
            var type = value.GetValue("Type", null as string);
            var baseLineNum = line.GetValue<int>("LineNum");
            var lineItemQuantity = line.Properties.GetValue<double>("Quantity");
            var reqItem = pick.RequiredItems.Where(p => p.U_LineNum == baseLineNum).FirstOrDefault();
            // A serial always counts as one unit. Other types take the value's Quantity, which
            // defaults to 0.
            pickedQuantity = type.Equals("SN", StringComparison.InvariantCultureIgnoreCase) ? 1.00 : value.GetValue("Quantity", 0.0);
            // Example: a line Quantity of 3 and a scan of 2 give 5. With automaticCreation the
            // total stays 3, but pickedQuantity is still 2 and is still added to U_PickedQty
            // below.
            var totalscanned = lineItemQuantity + pickedQuantity;
            if (automaticCreation) totalscanned = lineItemQuantity;
            if (type.Equals("None", StringComparison.InvariantCultureIgnoreCase))
            {
                // Non-managed items have no batch or serial, so the item code is stored as the
                // distribution number.
                value["DistNumber"] = value.GetValue<string>("ItemCode");
                Tools.DocumentsTools.PFPickReceipt.Manager.AddNonManagedToPickReceipt(pick, reqItem, pickedQuantity);
                Tools.ControllerTools.PFPickReceipt.Manager.AddItemToLine(Connection, value, line, pickedQuantity, out subLineId);
            }
            else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
            {

                // A serial is rejected before anything is added if it is already picked on this
                // receipt (case-insensitive) or already exists for the item in the database.
                if (pick.PickedItems.Where(pi => pi.U_SnDistNumber.Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).Count() > 0 || Connection.SerialExists(distNumber, value.GetValue<string>("ItemCode")))
                    throw new Exception(Translator.Translate("This serial number entry already exists"));
                var mnf = value.GetValue("MnfSerial", null as string);
                var lot = value.GetValue("LotNumber", null as string);
                if (!automaticCreation)
                    Tools.ControllerTools.PFPickReceipt.Manager.AddItemToLine(Connection, value, line, pickedQuantity, out subLineId);
                // reqItem.U_LineNum equals baseLineNum, because reqItem was matched on it.
                Tools.DocumentsTools.PFPickReceipt.Manager.AddSerialToPickReceipt(pick, reqItem.U_LineNum, value, distNumber, mnf, lot);

                Model.Helper.HelperUDF.Manager.SaveUDFForBatchOrSerialWithPF(pick.PickedItems, value.UserFields);


                var connection = this.Connection;

                var transactionType = TransactionWMS.PickReceipt;
                // Required custom fields are checked against the value and may throw. They are
                // then copied into a fresh sub line, whose properties and user fields are saved to
                // the picked items as well.
                var cfWorkflowReader = new CustomFieldWorkflowReader(connection, transactionType, CustomFieldItemTypeEnum.Batch);
                cfWorkflowReader.CheckRequiredFields(value);
                var subLine = new Model.BusinessItem.SubBusinessItemContainer();
                cfWorkflowReader.UpdateSubLine(connection, subLine, value);

                Model.Helper.HelperUDF.Manager.SaveUDFForBatchOrSerialWithPF(pick.PickedItems, subLine.Properties);
                Model.Helper.HelperUDF.Manager.SaveUDFForBatchOrSerialWithPF(pick.PickedItems, subLine.UserFields);
            }
            Model.Helper.HelperUDF.Manager.SaveUDFForPickReceiptLine(reqItem, line.UserFields);
            line.Properties["Quantity"] = totalscanned;
            // The line is marked completed once the running total reaches or exceeds OpenQuantity,
            // for example 5 scanned of 5 open.
            if ((double)line.GetValue<double>("OpenQuantity") <= (double)line.Properties["Quantity"])
                line["Completed"] = "1";
            reqItem.U_PickedQty = reqItem.U_PickedQty + pickedQuantity;
            // DisplayQty shows scanned over open, such as "5/5", in the SAP quantity format.
            line.Properties["DisplayQty"] = string.Format("{0}/{1}", totalscanned.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), line["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
            Tools.ControllerTools.PFPickReceipt.Manager.AddUDFsToLine(parent, value, line);
            // Bin allocation runs for the picked quantity for every type, including types that
            // skipped both branches above.
            Tools.DocumentsTools.PFPickReceipt.Manager.HandleBinAllocations(Connection, pick, value, pickedQuantity, -1, true);
        }

        /// <summary>
        /// Posts a whole line to the pick receipt in one step. A line with zero or negative
        /// Quantity returns at once and adds nothing.
        /// </summary>
        private void PickItem(Model.BusinessItem.SubBusinessItemContainer line, IPickReceipt pick)
        {
            if (line.GetValue<double>("Quantity") <= 0)
                return;

            var baseLineNum = line.GetValue<int>("LineNum");
            var reqItem = pick.RequiredItems.Where(p => p.U_LineNum == baseLineNum).FirstOrDefault();
            Model.Helper.HelperUDF.Manager.SaveUDFForPickReceiptLine(reqItem, line.UserFields);

            var classification = line.GetValue<string>("Classification");
            // These values feed only the batch generator lookup for batch items.
            var morDocNum = line.GetValue<int>("MorDocNum");
            var morLineNum = line.GetValue<int>("MorLineNum");
            var revision = line.GetValue("Revision", "");
            var revisionname = line.GetValue<string>("RevisionName");
            var docNum = line.GetValue<int>("DocNum");
            var itemCode = line.GetValue<string>("ItemCode");

            // Bin handling below runs only when the line's warehouse has bins enabled.
            bool binOn = WarehouseExtensions.BinEnabled(Connection, line.GetValue<string>("WhsCode"));
            var manage = ItemsExtensions.GetManageType(Connection, itemCode);

            IEnumerable<Model.BusinessItem.SubBusinessItemContainer> lns = null;
            if (manage.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                // For batch items, sublines with the same DistNumber merge into one entry with the
                // summed Quantity and the first subline's LineId. This is a deferred query, so
                // each Count() and the later foreach rebuild it from SubLines. Example: sublines
                // A:2, A:3, B:1 become A:5 and B:1.
                lns = line.SubLines.GroupBy(slne => slne.GetValue<string>("DistNumber")).Select(c1 => new Model.BusinessItem.SubBusinessItemContainer()
                {
                    Properties = new BusinessProperties()
                        {
                            new BusinessProperty() {Value = c1.Key, Name ="DistNumber"},
                            new BusinessProperty() {
                                Value = c1.Sum(s => (double)s["Quantity"]), Name ="Quantity" },
                            new BusinessProperty() {Value = c1.FirstOrDefault().GetValue<int>("LineId"),
                                Name ="LineId"},
                    }
                });
                // sublines grouped by batch number but not by bins (strg)
                if (lns.Count() < line.SubLines.Count)
                {
                    // When merging removed sublines, bin allocations are merged the same way by
                    // bin and batch, with their quantities summed. Example: (bin 10, A):2, (bin
                    // 10, A):3 and (bin 11, B):1 become two entries.
                    var binAllocationLines = line.BinAllocations.GroupBy(slne => new { BinAbsEntry = slne.GetValue<int>("BinAbsEntry"), DistNumber = slne.GetValue<string>("DistNumber") }).Select(c1 => new Model.BusinessItem.SubBusinessItemContainer()
                    {
                        Properties = new BusinessProperties()
                        {
                            new BusinessProperty() {Value = c1.Key.BinAbsEntry, Name ="BinAbsEntry"},
                            new BusinessProperty() {
                                Value = c1.Sum(s => (double)s["Quantity"]), Name ="Quantity" },
                            new BusinessProperty() {Value = c1.FirstOrDefault().GetValue<int>("LineId"),
                                Name ="LineId"},
                    }
                    }).ToList();

                    // With no more bin groups than batch groups, the line's allocations are
                    // replaced by the merged ones. Otherwise the merged view is dropped and the
                    // original sublines are posted one by one, for example when a batch sits in
                    // more than one bin.
                    if (binAllocationLines.Count <= lns.Count())
                    {
                        line.BinAllocations.RemoveRange(0, line.BinAllocations.Count);
                        line.BinAllocations.AddRange(binAllocationLines);
                    }
                    else
                        lns = line.SubLines;
                }
                else
                {
                    // Nothing merged, so the sublines are posted as they are.
                    lns = line.SubLines;
                }
            }
            else
                lns = line.SubLines;

            if (manage.Equals("B", StringComparison.InvariantCultureIgnoreCase) || manage.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (var sublne in lns)
                {
                    if (manage.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The batch generator details are fetched again for every subline, from
                        // the line's classification, revision and document numbers.
                        var batch = ProcessForceTools.Manager.GetBatchGeneratorPropertyDetails(Connection.Token, itemCode, classification, revision, revisionname, morDocNum.ToString(), docNum.ToString());
                        Tools.DocumentsTools.PFPickReceipt.Manager.AddBatchToPickReceipt(pick, reqItem.U_LineNum, batch, itemCode, sublne.GetValue<string>("DistNumber"), sublne.GetValue<double>("Quantity"));
                        Model.Helper.HelperUDF.Manager.SaveUDFForBatchOrSerialWithPF(pick.PickedItems, sublne.UserFields);
                    }
                    else if (manage.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var distNumber = sublne.GetValue<string>("DistNumber");
                        // Same duplicate-serial check as for a single scan. Sublines earlier in
                        // the loop are already added to the pick when a duplicate stops the post.
                        if (pick.PickedItems.Where(pi => pi.U_SnDistNumber.Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).Count() > 0 || Connection.SerialExists(distNumber, line.GetValue<string>("ItemCode")))
                            throw new Exception(Translator.Translate("This serial number entry already exists"));

                        // The serial is added with the line as its source and an empty
                        // manufacturer serial and lot.
                        Tools.DocumentsTools.PFPickReceipt.Manager.AddSerialToPickReceipt(pick, reqItem.U_LineNum, line, distNumber, "", "");
                        Model.Helper.HelperUDF.Manager.SaveUDFForBatchOrSerialWithPF(pick.PickedItems, line.UserFields);
                    }
                    // Each posted entry's quantity, merged or not, is added to the required item's
                    // picked total.
                    reqItem.U_PickedQty = reqItem.U_PickedQty + (double)sublne.GetValue<double>("Quantity");

                    if (binOn)
                        Tools.DocumentsTools.PFPickReceipt.Manager.HandleBinAllocationsForSubLine(pick, line, sublne);
                }
            }
            else
            {
                // Any other manage type is posted as one non-managed entry with the total of all
                // sublines, for example 2 + 3 = 5.
                var sum = line.SubLines.Sum(q => (double)q["Quantity"]);
                Tools.DocumentsTools.PFPickReceipt.Manager.AddNonManagedToPickReceipt(pick, reqItem, sum);
                reqItem.U_PickedQty = reqItem.U_PickedQty + sum;
                if (binOn)
                    Tools.DocumentsTools.PFPickReceipt.Manager.HandleBinAllocationsForLine(pick, line);
            }
        }

        /// <summary>
        /// Wraps the line's sublines in a child item with the Id BinData. Each subline gets a
        /// property named by Global.ParentIdFieldName that carries the line's own value of that
        /// field.
        /// </summary>
        private Model.BusinessItem.SubBusinessItem GetChildsLine(Model.BusinessItem.SubBusinessItemContainer line)
        {
            var result = new Model.BusinessItem.SubBusinessItem()
            {
                Id = "BinData"
            };
            result.Properties.AddRange(line.SubLines);
            result.Properties.ForEach(p => p.Properties.Add(new BusinessProperty { Name = Global.ParentIdFieldName, Value = line.GetValue<int>(Global.ParentIdFieldName) }));
            return result;
        }
    }
}
