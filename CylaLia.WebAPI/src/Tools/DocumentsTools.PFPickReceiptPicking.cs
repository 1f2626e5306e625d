/*
 * Builds and edits ProcessForce pick receipts: it appends picked item lines for serial-numbered or
 * unmanaged items, writes bin allocations that point back to picked lines through U_SnAndBnLine,
 * links required and picked lines through Relations, adjusts picked quantities, and undoes recent
 * picks. Most methods work through each collection's current-line cursor: they move to the last
 * row, reuse it if it is still blank, or call Add to start a new one, then fill its fields. The
 * bin and relation methods read pick.PickedItems.U_LineNum, so they must run while the picked line
 * they refer to is current. UndoLastPick loads the receipt itself, removes rows and saves it with
 * Update.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WMS.API.Tools;
using Hangfire.States;
using NLog;
using System;
using System.Linq;
using CylaLia.ProcessForce.API;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        #region Pick Receipt PF
        /// <summary>
        /// Metody przydatne do pracy z Pick Raecpit
        /// </summary>
        internal partial class PFPickReceipt
        {
            private Logger _logger = LogManager.GetLogger("WMS");
            public void AddSerialToPickReceipt(IPickReceipt pick, int lineNum, dynamic serialDetials, string serial, string mnfSerialNumber = "", string lotNumber = "")
            {
                // The last picked row is reused only when it has no item code and is not marked
                // receipted ("Y", case-insensitive); otherwise a new row is appended, so filled or
                // receipted lines are never overwritten.
                pick.PickedItems.SetCurrentLine(pick.PickedItems.Count - 1);
                if (!string.IsNullOrEmpty(pick.PickedItems.U_ItemCode) || string.Equals(pick.PickedItems.U_Receipted, "Y", StringComparison.InvariantCultureIgnoreCase))
                    pick.PickedItems.Add();

                // serialDetials is dynamic, so the "ItemCode" and "RevisionCode" keys are resolved
                // only at runtime. Each serial gets its own line with quantity 1.
                pick.PickedItems.U_ItemCode = serialDetials["ItemCode"];
                pick.PickedItems.U_SnDistNumber = serial;
                pick.PickedItems.U_SnLotNumber = lotNumber;
                pick.PickedItems.U_SnMnfNumber = mnfSerialNumber;
                pick.PickedItems.U_Quantity = 1;
                pick.PickedItems.U_ReqItmLn = lineNum;
                pick.PickedItems.U_Revision = serialDetials["RevisionCode"];
            }
            public void AddNonManagedToPickReceipt(IPickReceipt pick, IPickReceiptRequiredItems pickLine, double quantity)
            {
                pick.PickedItems.SetCurrentLine(pick.PickedItems.Count - 1);
                if (!string.IsNullOrEmpty(pick.PickedItems.U_ItemCode) || string.Equals(pick.PickedItems.U_Receipted, "Y", StringComparison.InvariantCultureIgnoreCase))
                    pick.PickedItems.Add();

                pick.PickedItems.U_ItemCode = pickLine.U_ItemCode;
                // The quantity is added to what the current row already holds rather than
                // assigned.
                pick.PickedItems.U_Quantity += quantity;
                pick.PickedItems.U_ReqItmLn = pickLine.U_LineNum;
            }
            public void HandleBinAllocations(WMSConnection connection, IPickReceipt pick, Model.BusinessItem.BusinessItem value, double quantity, int binRefLineId = -1, bool updateExisting = true)
            {
                // Bin allocations are written only when the item has bin selection enabled;
                // otherwise nothing changes.
                if (!value.GetValue<bool>("ShowBinSelection"))
                    return;

                string type = value.GetValue<string>("Type");
                int binAbsEntry = value.Header.GetValue<int>("BinAbsEntry");

                // A header bin of -1 is resolved from the header's BinCode and WhsCode, but only
                // when both are non-empty.
                if (binAbsEntry == -1 && !string.IsNullOrEmpty(value.Header.GetValue<string>("BinCode")) && !string.IsNullOrEmpty(value.Header.GetValue<string>("WhsCode")))
                    binAbsEntry = connection.BinAbsEntry(value.Header.GetValue<string>("BinCode"), value.Header.GetValue<string>("WhsCode"));

                // With updateExisting, the match must have both the same bin and the current
                // picked line. Without it, any allocation that references binRefLineId matches,
                // whatever its bin.
                var binLine = updateExisting ? pick.BinAllocations.FirstOrDefault(b => b.U_BinAbsEntry == binAbsEntry && b.U_SnAndBnLine == pick.PickedItems.U_LineNum) : pick.BinAllocations.FirstOrDefault(b => b.U_SnAndBnLine == binRefLineId);

                if (binLine != null)
                {
                    // In accumulate mode the quantities add up. In update mode the quantity is
                    // replaced and the bin is looked up again from the item's own BinCode, with an
                    // empty warehouse.
                    if (!updateExisting)
                        binLine.U_Quantity += quantity;
                    else
                    {
                        binLine.U_Quantity = quantity;
                        binLine.U_BinAbsEntry = connection.BinAbsEntry(value.GetValue<string>("BinCode", null), "");
                    }
                    return;
                }

                // When no allocation matches, the last row is reused if its bin entry is not
                // positive, which is the state of the trailing row left by the Add at the end of
                // the previous call.
                pick.BinAllocations.SetCurrentLine(pick.BinAllocations.Count - 1);
                if (pick.BinAllocations.U_BinAbsEntry > 0)
                    pick.BinAllocations.Add();

                // A bin entry that is still zero or negative falls back to a lookup by the item's
                // BinCode with an empty warehouse.
                if (binAbsEntry <= 0)
                    binAbsEntry = connection.BinAbsEntry(value.GetValue<string>("BinCode", null), "");
                pick.BinAllocations.U_BinAbsEntry = binAbsEntry;
                pick.BinAllocations.U_Quantity = quantity;
                // A binRefLineId of -1 means the allocation belongs to the currently selected
                // picked line.
                pick.BinAllocations.U_SnAndBnLine = binRefLineId != -1 ? binRefLineId : pick.PickedItems.U_LineNum;
                pick.BinAllocations.Add();
            }

            public void HandleBinAllocationsForSubLine(IPickReceipt pick, Model.BusinessItem.SubBusinessItemContainer line, Model.BusinessItem.SubBusinessItemContainer subLine)
            {
                int binRefLineId = pick.PickedItems.U_LineNum;
                int lineId = subLine.GetValue<int>("LineId");
                // The line must hold a bin allocation whose LineId equals the sub-line's LineId,
                // because binline is used without a null check.
                var binline = line.BinAllocations.FirstOrDefault(prp => prp.GetValue<int>("LineId") == lineId);
                int binabs = binline.GetValue<int>("BinAbsEntry");

                var binLine = pick.BinAllocations.FirstOrDefault(bn => bn.U_SnAndBnLine == binRefLineId && bn.U_BinAbsEntry == binabs);
                if (binLine != null)
                {
                    binLine.U_Quantity += binline.GetValue<double>("Quantity");
                }
                else
                {
                    // Unlike the other bin methods, the cursor is not moved to the last row first,
                    // so this relies on it still sitting where the previous Add left it.
                    if (pick.BinAllocations.U_BinAbsEntry > 0)
                        pick.BinAllocations.Add();

                    pick.BinAllocations.U_BinAbsEntry = binabs;
                    pick.BinAllocations.U_Quantity = binline.GetValue<double>("Quantity");
                    pick.BinAllocations.U_SnAndBnLine = pick.PickedItems.U_LineNum;
                    pick.BinAllocations.Add();
                }
            }

            public void HandleBinAllocationsForLine(IPickReceipt pick, Model.BusinessItem.SubBusinessItemContainer line)
            {
                // The loop counter is matched against each allocation's LineId, which assumes the
                // line's allocations are numbered 0 to Count-1. For example, allocations 0 and 2
                // in bin 7 with quantities 2 and 3 become a single allocation of 5 for the current
                // picked line.
                for (int lineId = 0; lineId < line.BinAllocations.Count; lineId++)
                {
                    int binRefLineId = pick.PickedItems.U_LineNum;
                    var binline = line.BinAllocations.FirstOrDefault(prp => prp.GetValue<int>("LineId") == lineId);
                    int binabs = binline.GetValue<int>("BinAbsEntry");

                    var binLine = pick.BinAllocations.FirstOrDefault(bn => bn.U_SnAndBnLine == binRefLineId && bn.U_BinAbsEntry == binabs);
                    if (binLine != null)
                    {
                        binLine.U_Quantity += binline.GetValue<double>("Quantity");
                    }
                    else
                    {
                        if (pick.BinAllocations.U_BinAbsEntry > 0)
                            pick.BinAllocations.Add();

                        pick.BinAllocations.U_BinAbsEntry = binabs;
                        pick.BinAllocations.U_Quantity = binline.GetValue<double>("Quantity");
                        pick.BinAllocations.U_SnAndBnLine = pick.PickedItems.U_LineNum;
                        pick.BinAllocations.Add();
                    }
                }
            }

            public void HandleOverwritePickedBinAllocations(WMSConnection connection, IPickReceipt pick, Model.BusinessItem.BusinessItem value, double quantity, int binRefLineId)
            {
                if (!value.GetValue<bool>("ShowBinSelection"))
                    return;

                // Unlike HandleBinAllocations, the bin here is read from the item itself with a
                // default of 0, and only -1 triggers the header lookup.
                int binAbsEntry = value.GetValue<int>("BinAbsEntry", 0);

                if (binAbsEntry == -1 && !string.IsNullOrEmpty(value.Header.GetValue<string>("BinCode")) && !string.IsNullOrEmpty(value.Header.GetValue<string>("WhsCode")))
                    binAbsEntry = connection.BinAbsEntry(value.Header.GetValue<string>("BinCode"), value.Header.GetValue<string>("WhsCode"));

                // If an allocation already exists for this picked line and bin, its quantity is
                // simply replaced.
                var binLine = pick.BinAllocations.FirstOrDefault(bn => bn.U_SnAndBnLine == binRefLineId && bn.U_BinAbsEntry == binAbsEntry);

                if (binLine != null)
                {
                    binLine.U_Quantity = quantity;
                    return;
                }

                // Otherwise every allocation of this picked line is deleted, walking backwards so
                // that deleting a row does not shift indices not yet visited. For example, a line
                // moving from 3 units in bin 10 to 5 units in bin 12 loses its bin 10 row and gets
                // one new row for bin 12.
                for (int i = pick.BinAllocations.Count - 1; i >= 0; i--)
                {
                    pick.BinAllocations.SetCurrentLine(i);
                    if (pick.BinAllocations.U_SnAndBnLine == binRefLineId)
                        pick.BinAllocations.DelRowAtPos(i);
                }

                pick.BinAllocations.SetCurrentLine(pick.BinAllocations.Count - 1);

                if (pick.BinAllocations.U_BinAbsEntry > 0)
                    pick.BinAllocations.Add();

                pick.BinAllocations.U_BinAbsEntry = binAbsEntry;
                pick.BinAllocations.U_Quantity = quantity;
                pick.BinAllocations.U_SnAndBnLine = binRefLineId;
                pick.BinAllocations.Add();
            }

            public void HandlePickReceiptRelations(IPickReceipt pick, IPickReceiptRequiredItems pickLine)
            {
                pick.Relations.SetCurrentLine(pick.Relations.Count - 1);
                // The last relation row is reused unless both of its line numbers are positive.
                if (pick.Relations.U_PickItemLineNo > 0 && pick.Relations.U_ReqItemLineNo > 0)
                    pick.Relations.Add();

                pick.Relations.U_ReqItemLineNo = pickLine.U_LineNum;
                pick.Relations.U_PickItemLineNo = pick.PickedItems.U_LineNum;
                // PickedItems.Add runs after the picked line number has been recorded, so the
                // picked line must be fully filled before this call, and the next pick starts on a
                // fresh row.
                pick.PickedItems.Add();
                pick.Relations.Add();
            }

            public void SetQuantityAndBatchNumberForPickedAndRequiredLine(IPickReceiptPickedItems existingPickedLine, IPickReceiptRequiredItems requiredLine, double quantity, string batchNumber, bool overwritePicked = false)
            {
                if (overwritePicked)
                {
                    double prevQty = existingPickedLine.U_Quantity;
                    // diff is the old quantity minus the new one, and it is taken off the required
                    // line. For example, going from 5 to 3 lowers U_PickedQty by 2, and going from
                    // 5 to 7 raises it by 2.
                    double diff = prevQty - quantity;
                    requiredLine.U_PickedQty -= diff;
                    // The batch number is written only in overwrite mode; in additive mode the
                    // batch number is left as it is.
                    existingPickedLine.U_BnDistNumber = batchNumber;
                    existingPickedLine.U_Quantity = quantity;
                }
                else
                {
                    requiredLine.U_PickedQty += quantity;
                    existingPickedLine.U_Quantity += quantity;
                }

            }

            public void UndoLastPick(WMSConnection connection, Model.BusinessItem.BusinessItem parent, Model.BusinessItem.BusinessItem value, Model.BusinessItem.SubBusinessItemContainer line, int numOfCreates, out double sumPickedQuantity)
            {
                var pickReceipt = (connection.PFCompany as IProcessForceCompany).CreatePFObject(ObjectTypes.otPickReceipt) as IPickReceipt;
                // The receipt is reloaded by key, so the undo works on the saved document rather
                // than on any object held in memory.
                pickReceipt.GetByKey(line["DocEntry"].ToString());

                int baseLineNum = line.GetValue<int>("LineNum");
                var reqItemLine = pickReceipt.RequiredItems.Where<IPickReceiptRequiredItems>(p => p.U_LineNum == baseLineNum).FirstOrDefault();

                sumPickedQuantity = 0;
                var pickedQuantity = 0.0;

                for (int idx = 0; idx < numOfCreates; idx++)
                {
                    int lastPickLineNum = pickReceipt.PickedItems.Count - 1;
                    pickReceipt.PickedItems.SetCurrentLine(lastPickLineNum);
                    // Trailing rows with zero quantity are skipped, stopping at index 0. For
                    // example, with quantities [2, 3, 0], the row holding 3 is deleted and 3 is
                    // added to sumPickedQuantity.
                    while (lastPickLineNum > 0 && pickReceipt.PickedItems.U_Quantity == 0)
                    {
                        lastPickLineNum--;
                        pickReceipt.PickedItems.SetCurrentLine(lastPickLineNum);
                    }

                    pickedQuantity = pickReceipt.PickedItems.U_Quantity;

                    sumPickedQuantity += pickedQuantity;

                    pickReceipt.PickedItems.DelRowAtPos(lastPickLineNum);

                    // reqItemLine must exist for the line's LineNum, since it is used without a
                    // null check.
                    reqItemLine.U_PickedQty -= pickedQuantity;

                    // The in-memory line is trimmed in step with the document, by one bin
                    // allocation and one sub-line per undone pick, while any remain.
                    if (line.BinAllocations.Count > 0)
                        line.BinAllocations.RemoveAt(line.BinAllocations.Count - 1);

                    if (line.SubLines.Count > 0)
                        line.SubLines.RemoveAt(line.SubLines.Count - 1);
                }

                // All removals are saved with a single Update after the loop.
                pickReceipt.Update();

                if (value.Header.GetValue<bool>("LplEnabled"))
                {
                    // Only the first license plate with status "O" is trimmed.
                    var pallet = parent.LicensePlates.FirstOrDefault(su => su.GetValue<string>("Status").Equals("O", StringComparison.InvariantCultureIgnoreCase));

                    if (pallet != null)
                    {
                        // The last property of that pallet's first child is removed once per
                        // undone pick, while any remain.
                        for (int i = 0; i < numOfCreates && pallet.Childs[0].Properties.Count > 0; i++)
                        {
                            int v = pallet.Childs[0].Properties.Count - 1;
                            pallet.Childs[0].Properties.RemoveAt(v);
                        }
                    }
                }
                // The parent records the receipt's DocEntry as its last document.
                parent["LastDocEntry"] = pickReceipt.DocEntry;
            }
        }
        #endregion
    }
}
