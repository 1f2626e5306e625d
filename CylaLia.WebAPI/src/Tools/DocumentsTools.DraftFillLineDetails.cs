/*
 * Turns one draft document line into sub-lines and bin allocations inside a container, as the
 * Draft part of DocumentsTools. FillLineDetails first reads the item's manage type, whether the
 * line's warehouse uses bins, and a unit factor. It then stamps the container with document keys
 * and takes one of three branches: batch, serial, or neither. Each sub-line it adds gets a LineId
 * equal to its index in container.SubLines. Each bin allocation it builds carries that same
 * LineId, which is what ties the two lists together. EscapeSqlLiteral prepares the text values
 * placed inside the one inline SQL query used by the batch branch.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core.DI.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.CatchWeight;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            /// <summary>
            /// Appends to container rather than clearing it, so every sub-line and allocation index
            /// is relative to whatever the container already holds. When usePurchaseUom is true,
            /// quantities are divided by the line's units-of-measure factor. Otherwise they are
            /// divided by 1 and pass through unchanged.
            /// </summary>
            public void FillLineDetails(WMSConnection connection, Document_Lines lines, SubBusinessItemContainer container, BoObjectTypes docType,
                                        bool usePurchaseUom)
            {

                string itemCode = lines.ItemCode;
                // The result is compared case-insensitively with "B" and "S" below. Any other
                // value, including an empty one, falls through to the final branch.
                string manageType = ItemUtils.GetItemManageType(connection.Token, lines.ItemCode);
                bool binEnabled = connection.BinEnabled(lines.WarehouseCode);
                // Shared by all branches. It is always reassigned to SubLines.Count - 1 right
                // after an add, so it names the sub-line just created.
                int lineId = 0;

                double unitPrice = lines.UnitPrice;
                // Example: a batch quantity of 12 with a factor of 6 becomes 2 in the sub-line.
                // With usePurchaseUom false the factor is 1, so 12 stays 12.
                double uomValue = usePurchaseUom ? lines.UnitsOfMeasurment : 1D;

                // The price is stored as read from the line and is not scaled by uomValue.
                container.Properties["UnitPrice"] = unitPrice;

                container["OnDocument"] = true;
                container["DocLineNum"] = lines.LineNum;
                container["DocEntry"] = lines.DocEntry;
                // Called after the document keys are set on the container and before any sub-line
                // is built.
                LoadRevisionForLine(connection, container);
                var isCatchWeight = connection.IsCatchWeightItem(itemCode);

                // Batch branch: each non-empty batch row yields either catch-weight box sub-lines
                // or one plain sub-line.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    BatchNumbers batchNumbers = lines.BatchNumbers;
                    for (int i = 0; i < batchNumbers.Count; ++i)
                    {

                        batchNumbers.SetCurrentLine(i);
                        // Batch rows without a batch number add nothing and leave lineId
                        // unchanged.
                        if (string.IsNullOrEmpty(batchNumbers.BatchNumber))
                        {
                            continue;
                        }

                        if (isCatchWeight)
                        {
                            var baseDocEntry = lines.BaseEntry;
                            var baseLine = lines.BaseLine;
                            // The row index i is passed along with the line number and batch. The
                            // result is used only when it is zero or more.
                            int baseBin = GetLineBinAbs(connection, lines, lines.LineNum, batchNumbers.BatchNumber, i);


                            // This is the same object as container, not a copy, so sub-lines and
                            // allocations added through either name land in the same lists.
                            var containerWithBox = container;
                            var pickedBoxes = CatchWeightManager.Manager.GetPickedBoxForSalesOrder(connection, baseDocEntry, baseLine, batchNumbers.BatchNumber);
                            // Set even when no picked boxes are found for the batch. In that case
                            // no sub-line is added for this row.
                            containerWithBox["SalesUoMFromBaseDocument"] = true;
                            if (pickedBoxes.Count > 0)
                            {

                                double batchQuantity = batchNumbers.Quantity;
                                pickedBoxes.ForEach(box =>
                                                    {
                                                        var boxHeader = box.Header;
                                                        // Flips the sign of every box header quantity in
                                                        // place, for example -4 becomes 4. The loop below
                                                        // then works with these flipped values.
                                                        boxHeader["Quantity"] *= -1;
                                                    });

                                foreach (var box in pickedBoxes)
                                {
                                    // The box quantity is converted to document units. For
                                    // example, 4 with a factor of 2 gives 2, which becomes both
                                    // the sub-line quantity and the allocation quantity.
                                    var itemsQuantity = box.Header["Quantity"] / uomValue;
                                    // Boxes are taken in list order while they still fit into the
                                    // remaining batch quantity. The comparison is done in decimal.
                                    // Example: batch 10 with boxes of 4, 4 and 4: 10-4=6 takes the
                                    // first, 6-4=2 takes the second, 2-4<0 skips the third.
                                    if (((decimal)batchQuantity - (decimal)box.Header["Quantity"]) >= 0)
                                    {
                                        AddSubLine(containerWithBox, batchNumbers.BatchNumber, itemsQuantity, 0, uomValue);
                                        batchQuantity -= box.Header["Quantity"];
                                        // Reads back the last sub-line after AddSubLine and
                                        // numbers it with its index. This gives the allocation
                                        // below the same LineId.
                                        var subLine = container.SubLines.LastOrDefault();
                                        lineId = container.SubLines.Count - 1;
                                        subLine["LineId"] = lineId;

                                        if (binEnabled)
                                        {
                                            // A bin is assigned only when GetLineBinAbs returned
                                            // zero or more. Otherwise no allocation is added, even
                                            // when bins are enabled.
                                            if (baseBin >= 0)
                                            {
                                                var binAllocation = new SubBusinessItemContainer();
                                                binAllocation["BinAbsEntry"] = baseBin;
                                                binAllocation["Quantity"] = itemsQuantity;
                                                binAllocation["DocQuantity"] = itemsQuantity;
                                                binAllocation["OnDocument"] = true;
                                                binAllocation["LineId"] = lineId;
                                                binAllocation["DistNumber"] = batchNumbers.BatchNumber;
                                                containerWithBox.BinAllocations.Add(binAllocation);
                                                subLine["BinAbs"] = baseBin;
                                            }
                                        }

                                        // With bins enabled, the location comes from the
                                        // sub-line's BinAbs. Otherwise it is the container's
                                        // warehouse code.
                                        subLine["Location"] = binEnabled ? connection.BinCode(subLine.GetValue<int>("BinAbs")) : container["WhsCode"];
                                    }
                                }
                                // Sets the flag on every sub-line in the container, including
                                // those added for earlier batch rows or present before this call.
                                containerWithBox.SubLines.ForEach(k => k["QuantityCatchWeight"] = 1);
                            }
                        }
                        else
                        {
                            // Example with QtyPrecision 0: a batch quantity of 5 and a factor of 2
                            // gives 2.5, which rounds away from zero to 3.
                            double lineQuantity = Math.Round(batchNumbers.Quantity / uomValue, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                            var newSubline = new SubBusinessItemContainer();
                            newSubline["DistNumber"] = batchNumbers.BatchNumber;
                            newSubline["Quantity"] = lineQuantity;
                            // The sub-line records the draft quantity as already on the document,
                            // with nothing left open.
                            newSubline["OpenQuantity"] = 0;
                            newSubline["DisplayQty"] = lineQuantity.ToString();
                            newSubline["DocQuantity"] = lineQuantity;
                            newSubline["OnDocument"] = true;
                            // -1 means no bin is assigned yet. The allocation loop below may
                            // replace it.
                            newSubline["BinAbs"] = -1;

                            // The extra batch attributes and custom fields are copied only for
                            // these two document types.
                            if (docType == BoObjectTypes.oPurchaseDeliveryNotes || docType == BoObjectTypes.oInventoryGenEntry)
                            {
                                newSubline["ExtendedBatches"] = true;
                                newSubline["MnfSerial"] = batchNumbers.ManufacturerSerialNumber;
                                newSubline["LotNumber"] = batchNumbers.InternalSerialNumber;
                                newSubline["ExpDate"] = batchNumbers.ExpiryDate;
                                newSubline["MnfDate"] = batchNumbers.ManufacturingDate;
                                newSubline["InDate"] = batchNumbers.AddmisionDate;
                                newSubline["Notes"] = batchNumbers.Notes;

                                var reader = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(connection, GetWMSTransaction(docType),
                                                                                                                                  CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.Batch);
                                var fieldsToDisplay = reader.GetDisplayField().ToList();
                                foreach (var fieldId in fieldsToDisplay)
                                {
                                    // A field listed for display is copied only if it exists as a
                                    // user field on the batch table. Its value is read from the
                                    // batch row under the "U_" prefixed name.
                                    if (connection.UDFExistInTable("OBTN", fieldId))
                                    {
                                        newSubline.UserFields[fieldId] = batchNumbers.UserFields.Fields.Item("U_" + fieldId).Value;
                                    }
                                }
                            }

                            // Added before LineId is set, so lineId equals this sub-line's index.
                            container.SubLines.Add(newSubline);
                            lineId = container.SubLines.Count - 1;
                            newSubline["LineId"] = lineId;

                            if (binEnabled)
                            {
                                DocumentLinesBinAllocations allocations = lines.BinAllocations;
                                // Every allocation of the draft line is checked against this
                                // batch, so one batch can receive several allocations.
                                for (int allocationLine = 0; allocationLine < allocations.Count; ++allocationLine)
                                {
                                    allocations.SetCurrentLine(allocationLine);

                                    // -1 means the allocation is not tied to a batch row. Any
                                    // other value is matched against this batch's row index.
                                    int var = allocations.SerialAndBatchNumbersBaseLine;
                                    switch (var)
                                    {
                                        case -1:
                                            {
                                                // Bin lookup without a row link: the bin is resolved
                                                // only when the batch sits in exactly one bin of the
                                                // warehouse. The query returns the bin holding
                                                // positive on-hand stock of that batch. Each
                                                // allocation with -1 adds its own entry with the
                                                // full lineQuantity.
                                                if (connection.BatchBinLocationOnWhsCount(lines.WarehouseCode, lines.ItemCode, batchNumbers.BatchNumber) == 1)
                                                {
                                                    var binAllocation = new SubBusinessItemContainer();
                                                    binAllocation["BinAbsEntry"] =
                                                        connection.ExecuteScalar<int>(string.Format("SELECT T0.\"AbsEntry\" FROM \"OBIN\" T0 INNER JOIN \"OBBQ\" T1 ON T0.\"AbsEntry\" = T1.\"BinAbs\" INNER JOIN \"OBTN\" T2 ON T2.\"AbsEntry\" = T1.\"SnBMDAbs\" WHERE T1.\"WhsCode\" = N'{0}' AND T1.\"ItemCode\" = N'{1}'  AND  T1.\"OnHandQty\" > 0 AND T2.\"DistNumber\" = N'{2}'",
                                                                                                      EscapeSqlLiteral(lines.WarehouseCode),
                                                                                                      EscapeSqlLiteral(lines.ItemCode), EscapeSqlLiteral(batchNumbers.BatchNumber)));
                                                    // Uses the sub-line's rounded quantity, not the
                                                    // allocation's own quantity.
                                                    binAllocation["Quantity"] = lineQuantity;
                                                    binAllocation["DocQuantity"] = lineQuantity;
                                                    binAllocation["OnDocument"] = true;
                                                    binAllocation["LineId"] = lineId;
                                                    newSubline["BinAbs"] = binAllocation["BinAbsEntry"];
                                                    container.BinAllocations.Add(binAllocation);
                                                }
                                                break;
                                            }
                                        default:
                                            {
                                                // The allocation refers to the draft's batch row
                                                // index, so it is matched against i, while the
                                                // allocation itself points at this sub-line's
                                                // index in the container through lineId.
                                                if (var == i)
                                                {
                                                    // Same conversion as the sub-line quantity, applied
                                                    // to just the quantity allocated to this bin.
                                                    double binAllocatedQty = Math.Round(allocations.Quantity / uomValue, FormattingSapSettings.Manager.QtyPrecision,
                                                                                        MidpointRounding.AwayFromZero);
                                                    var binAllocation = new SubBusinessItemContainer();
                                                    binAllocation["BinAbsEntry"] = allocations.BinAbsEntry;
                                                    binAllocation["Quantity"] = binAllocatedQty;
                                                    binAllocation["DocQuantity"] = binAllocatedQty;
                                                    binAllocation["OnDocument"] = true;
                                                    binAllocation["LineId"] = lineId;
                                                    // If several allocations match, the last one decides
                                                    // the sub-line's BinAbs and therefore its Location.
                                                    newSubline["BinAbs"] = binAllocation["BinAbsEntry"];
                                                    container.BinAllocations.Add(binAllocation);
                                                }
                                                break;
                                            }
                                    }
                                }
                            }

                            // A sub-line whose BinAbs is still -1 is passed to BinCode as -1 when
                            // bins are enabled.
                            newSubline["Location"] = binEnabled ? connection.BinCode(newSubline.GetValue<int>("BinAbs")) : container["WhsCode"];

                        }

                    }
                }


                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Serial branch: one sub-line of quantity 1 per serial row.
                    SerialNumbers serialNumbers = lines.SerialNumbers;
                    for (int i = 0; i < serialNumbers.Count; ++i)
                    {
                        serialNumbers.SetCurrentLine(i);
                        // A serial row with an empty internal number is skipped, unless the item
                        // manages serials on release only. In that case it still yields a sub-line
                        // with an empty DistNumber.
                        if (string.IsNullOrEmpty(serialNumbers.InternalSerialNumber) && !connection.GetManageSerialMethodOnReleaseOnly(itemCode))
                        {
                            continue;
                        }

                        var newSubline = new SubBusinessItemContainer();
                        newSubline["Quantity"] = 1;
                        newSubline["DistNumber"] = serialNumbers.InternalSerialNumber;
                        newSubline["DisplayQty"] = "1";
                        newSubline["OpenQuantity"] = 0;
                        newSubline["BinAbs"] = -1;

                        // Same two document types as in the batch branch. The serial attributes
                        // come from the serial row, and custom fields are checked against the
                        // serial table.
                        if (docType == BoObjectTypes.oPurchaseDeliveryNotes || docType == BoObjectTypes.oInventoryGenEntry)
                        {
                            newSubline["MnfSerial"] = serialNumbers.ManufacturerSerialNumber;
                            newSubline["LotNumber"] = serialNumbers.InternalSerialNumber;
                            newSubline["ExpDate"] = serialNumbers.ExpiryDate;
                            newSubline["MnfDate"] = serialNumbers.ManufactureDate;
                            newSubline["InDate"] = serialNumbers.ReceptionDate;
                            newSubline["Notes"] = serialNumbers.Notes;

                            var reader = new CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(connection, GetWMSTransaction(docType),
                                                                                                                              CylaLia.Tools.Documents.Enums.CustomFieldItemTypeEnum.Serial);
                            var fieldsToDisplay = reader.GetDisplayField().ToList();
                            foreach (var fieldId in fieldsToDisplay)
                            {
                                if (connection.UDFExistInTable("OSRN", fieldId))
                                {
                                    newSubline.UserFields[fieldId] = serialNumbers.UserFields.Fields.Item("U_" + fieldId).Value;
                                }
                            }
                        }


                        container.SubLines.Add(newSubline);
                        // For serials, lineId is also the value that allocations must carry to
                        // match below.
                        lineId = container.SubLines.Count - 1;
                        newSubline["LineId"] = lineId;

                        if (binEnabled)
                        {
                            DocumentLinesBinAllocations binAllocation = lines.BinAllocations;
                            for (int j = 0; j < binAllocation.Count; ++j)
                            {
                                binAllocation.SetCurrentLine(j);
                                // An allocation matches when it belongs to this document line and
                                // its batch/serial row index equals lineId, the sub-line's index
                                // in container. This differs from the batch branch, which compares
                                // against the loop index i.
                                if (binAllocation.BaseLineNumber == lines.LineNum && binAllocation.SerialAndBatchNumbersBaseLine == lineId)
                                {
                                    var newBinAllocation = new SubBusinessItemContainer();
                                    newBinAllocation["BinAbsEntry"] = binAllocation.BinAbsEntry;
                                    // The raw allocation quantity is copied without dividing by
                                    // uomValue. DocQuantity and OnDocument are not set here.
                                    newBinAllocation["Quantity"] = binAllocation.Quantity;
                                    newBinAllocation["LineId"] = lineId;
                                    newSubline["BinAbs"] = newBinAllocation["BinAbsEntry"];
                                    container.BinAllocations.Add(newBinAllocation);
                                }
                            }

                        }

                        // The location is resolved after the allocation loop, so it reflects the
                        // last matching bin, or -1 if none matched.
                        newSubline["Location"] = binEnabled ? connection.BinCode(newSubline.GetValue<int>("BinAbs")) : container["WhsCode"];

                    }
                }


                else
                {
                    // Final branch for items that are neither batch- nor serial-managed.
                    bool isInventoryItem = connection.IsInventoryItem(itemCode);
                    if (binEnabled && isInventoryItem)
                    {
                        // Only for inventory items
                        DocumentLinesBinAllocations binAllocation = lines.BinAllocations;
                        // One sub-line is created per allocation of this document line, so a line
                        // spread over three bins yields three sub-lines.
                        for (int j = 0; j < binAllocation.Count; ++j)
                        {
                            binAllocation.SetCurrentLine(j);
                            if (binAllocation.BaseLineNumber != lines.LineNum)
                            {
                                continue;
                            }

                            var lineBinAllocation = new SubBusinessItemContainer();
                            var newSubline = new SubBusinessItemContainer();
                            // Allocations with BinAbsEntry 0 create neither a sub-line nor an
                            // allocation.
                            if (binAllocation.BinAbsEntry != 0)
                            {
                                double itemQty = Math.Round(binAllocation.Quantity / uomValue, FormattingSapSettings.Manager.QtyPrecision,
                                                            MidpointRounding.AwayFromZero);
                                // Assigns the same bin entry to both the allocation and the
                                // sub-line in one statement.
                                lineBinAllocation["BinAbsEntry"] = newSubline["BinAbs"] = binAllocation.BinAbsEntry;
                                lineBinAllocation["Quantity"] = itemQty;
                                lineBinAllocation["DocQuantity"] = itemQty;
                                lineBinAllocation["OnDocument"] = true;
                                container.BinAllocations.Add(lineBinAllocation);

                                // The item code stands in as DistNumber, since there is no batch
                                // or serial number here.
                                newSubline["DistNumber"] = itemCode;
                                newSubline["Quantity"] = itemQty;
                                newSubline["DisplayQty"] = itemQty.ToString();
                                newSubline["OpenQuantity"] = 0;
                                newSubline["OnDocument"] = true;
                                // Resolved right away because BinAbs is already set.
                                newSubline["Location"] = connection.BinCode(newSubline.GetValue<int>("BinAbs"));
                                container.SubLines.Add(newSubline);
                                lineId = container.SubLines.Count - 1;
                                // LineId is set on both objects after the add, so it equals the
                                // sub-line's index.
                                lineBinAllocation["LineId"] = lineId;
                                newSubline["LineId"] = lineId;
                            }
                        }

                    }
                    else
                    {
                        // Without bins, or for non-inventory items, the quantity is read from the
                        // line's U_NoItmQtyDrf user field instead of from allocations. It is then
                        // converted and rounded like the other quantities.
                        double qty = Math.Round(lines.UserFields.Fields.Item("U_NoItmQtyDrf").Value / uomValue, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                        var newSubline = new SubBusinessItemContainer();
                        newSubline["DistNumber"] = itemCode;
                        newSubline["OpenQuantity"] = 0;
                        newSubline["Quantity"] = qty;
                        newSubline["DisplayQty"] = newSubline["Quantity"].ToString();
                        newSubline["OnDocument"] = true;
                        newSubline["BinAbs"] = -1;
                        newSubline["OpenQuantity"] = 0D;
                        // There is no bin, so the location is the container's warehouse code.
                        newSubline["Location"] = container["WhsCode"];
                        container.SubLines.Add(newSubline);
                        lineId = container.SubLines.Count - 1;
                        newSubline["LineId"] = lineId;
                    }
                }
            }

            /// <summary>
            /// Doubles every single quote so the value can sit inside an N'...' SQL literal. For
            /// example, O'Neil becomes O''Neil. A null input returns null.
            /// </summary>
            private static string EscapeSqlLiteral(string value)
            {
                return value?.Replace("'", "''");
            }
        }


    }
}
